/*
 * Blazor page for chatting with an AI in two modes, "tutor" and "constructor", rendered by hand
 * through RenderTreeBuilder inside an AuthGate. On start, Cargar asks the API whether constructor
 * mode is allowed, then loads the conversation list and opens the first conversation, or creates
 * one if there are none. All state lives in the fields below. The event handlers (select, new,
 * delete, mode, send, run plan) change these fields, and the next render reads them. A reply can
 * carry a plan of actions, which EjecutarPlan sends back to the API and whose per-action results
 * are then listed.
 */
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace telmerix.Components.Pages;

[Route("/chat-ia")]
public class ChatIa : ComponentBase
{
    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private AuthService Auth { get; set; } = default!;

    [Inject]
    private ZenvaRioApi Api { get; set; } = default!;

    /// <summary>
    /// Holds the options of the conversation select; it is reloaded from the API after each create,
    /// delete and send.
    /// </summary>
    private List<ChatConversacionDto> conversaciones = new();
    /// <summary>
    /// Null means no conversation is selected; it is then sent as null in Enviar and the delete
    /// button is hidden.
    /// </summary>
    private int? conversacionId;
    private List<ChatMensajeDto> mensajes = new();
    private string texto = "";
    /// <summary>
    /// True while a message is in flight; it disables the textarea and send button, shows the
    /// typing bubble, and makes Enviar return early.
    /// </summary>
    private bool enviando;
    private bool ejecutandoPlan;
    /// <summary>
    /// Set only from the PuedeModoConstructorAsync response; it stays false if that call fails.
    /// </summary>
    private bool puedeConstructor;
    private bool puedeEjecutarPlan;
    private string? error;
    /// <summary>
    /// Holds either "tutor" or "constructor", the values passed by the two mode buttons; it picks
    /// the titles and placeholder and is sent with each message.
    /// </summary>
    private string modo = "tutor";
    /// <summary>
    /// Starts true so the first render shows the skeleton until Cargar finishes.
    /// </summary>
    private bool loading = true;
    private ElementReference _scrollRef;
    private List<AccionIaItemDto> planAcciones = new();
    private List<ResultadoAccionIaDto> resultadosPlan = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page content is passed to AuthGate as its ChildContent fragment, so AuthGate decides
        // whether and when it is rendered.
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderContenido);
        builder.CloseComponent();
    }

    private void RenderContenido(RenderTreeBuilder b)
    {
        b.OpenElement(2, "section");
        b.AddAttribute(3, "class", "pe-page pe-chat");
        // Access needs either the chat permission or the constructor capability from the API. With
        // neither, this branch is shown instead of the chat.
        if (!Auth.PuedeUsarIaChat() && !puedeConstructor)
        {
            // If Cargar stored an error, the fixed denial text is dropped and only the alert with
            // that error is shown.
            if (error == null)
                b.AddMarkupContent(4, "<div class=\"pe-glass-card\"><p class=\"mb-0\">No tienes permiso para usar el tutor IA.</p></div>");
            b.OpenComponent<PeAlert>(109);
            b.AddComponentParameter(110, "Message", error);
            b.CloseComponent();
        }
        else if (loading)
        {
            RenderEsqueleto(b);
        }
        else
        {
            RenderCabecera(b);
            RenderMensajes(b);
            RenderPlan(b);
            RenderEntrada(b);
            b.AddMarkupContent(106, "\r\n            ");
            b.OpenComponent<PeAlert>(107);
            b.AddComponentParameter(108, "Message", error);
            b.CloseComponent();
        }
        b.CloseElement();
    }

    private static void RenderEsqueleto(RenderTreeBuilder b)
    {
        b.OpenComponent<PeSkeleton>(5);
        b.AddComponentParameter(6, "Class", "pe-skeleton-card mb-3");
        b.CloseComponent();
        b.AddMarkupContent(7, "\r\n            ");
        b.OpenComponent<PeSkeleton>(8);
        b.AddComponentParameter(9, "Class", "pe-skeleton-line");
        b.CloseComponent();
        b.AddMarkupContent(10, "\r\n            ");
        b.OpenComponent<PeSkeleton>(11);
        b.AddComponentParameter(12, "Class", "pe-skeleton-line short");
        b.CloseComponent();
    }

    private void RenderCabecera(RenderTreeBuilder b)
    {
        var esConstructor = modo == "constructor";

        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "pe-chat-header pe-fade-in");

        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "d-flex justify-content-between align-items-start gap-2");
        b.OpenElement(17, "div");
        b.OpenElement(18, "h1");
        b.AddAttribute(19, "class", "h5 mb-1");
        b.AddMarkupContent(20, "<i class=\"bi bi-stars text-info\"></i> ");
        b.AddContent(21, esConstructor ? "Constructor IA" : "Tutor IA");
        b.CloseElement();
        b.AddMarkupContent(22, "\r\n                        ");
        b.OpenElement(23, "p");
        b.AddAttribute(24, "class", "small text-muted mb-0");
        b.AddContent(25, esConstructor ? "Crea cursos y contenido con IA" : "Pregunta sobre tus cursos");
        b.CloseElement();
        b.CloseElement();
        if (Auth.PuedeVerAnalisisIa())
        {
            b.AddMarkupContent(26, "<a href=\"/ia/analisis\" class=\"btn btn-sm pe-btn-outline\">Análisis</a>");
        }
        b.CloseElement();

        // The mode switch only appears when the API granted constructor mode; otherwise modo keeps
        // its "tutor" default.
        if (puedeConstructor)
        {
            b.OpenElement(27, "div");
            b.AddAttribute(28, "class", "pe-chat-mode mt-2");
            RenderBotonModo(b, "tutor", "Tutor");
            b.AddMarkupContent(34, "\r\n                        ");
            RenderBotonModo(b, "constructor", "Constructor");
            b.CloseElement();
        }

        b.OpenElement(40, "div");
        b.AddAttribute(41, "class", "pe-chat-conv-bar mt-2");
        b.OpenElement(42, "select");
        b.AddAttribute(43, "class", "form-select form-select-sm pe-input");
        b.AddAttribute(44, "value", BindConverter.FormatValue(conversacionId));
        // The binder parses the selected option value into an int?, stores it in conversacionId,
        // and then loads that conversation's messages.
        b.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder<int?>(this, async valor =>
        {
            conversacionId = valor;
            await OnConversacionChange();
        }, conversacionId));
        // Tells the renderer that onchange writes back the "value" attribute, which completes the
        // two-way binding of the select.
        b.SetUpdatesAttributeName("value");
        foreach (var c in conversaciones)
        {
            b.OpenElement(46, "option");
            b.AddAttribute(47, "value", c.Id);
            b.AddContent(48, c.Titulo);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(49, "\r\n                    ");
        b.OpenElement(50, "button");
        b.AddAttribute(51, "type", "button");
        b.AddAttribute(52, "class", "btn btn-sm pe-btn-outline");
        b.AddAttribute(53, "title", "Nueva conversación");
        b.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NuevaConversacion));
        b.AddMarkupContent(55, "<i class=\"bi bi-plus-lg\"></i>");
        b.CloseElement();
        if (conversacionId.HasValue)
        {
            b.OpenElement(56, "button");
            b.AddAttribute(57, "type", "button");
            b.AddAttribute(58, "class", "btn btn-sm btn-outline-danger");
            b.AddAttribute(59, "title", "Eliminar");
            b.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EliminarConversacion));
            b.AddMarkupContent(61, "<i class=\"bi bi-trash\"></i>");
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Both calls emit the same sequence numbers 29–33 as siblings, as a loop body would. The
    /// button whose valor equals modo gets the primary style.
    /// </summary>
    private void RenderBotonModo(RenderTreeBuilder b, string valor, string etiqueta)
    {
        b.OpenElement(29, "button");
        b.AddAttribute(30, "type", "button");
        b.AddAttribute(31, "class", "btn btn-sm " + (modo == valor ? "pe-btn-primary" : "pe-btn-outline"));
        // The lambda captures valor, so each button switches to its own mode.
        b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarModo(valor)));
        b.AddContent(33, etiqueta);
        b.CloseElement();
    }

    private void RenderMensajes(RenderTreeBuilder b)
    {
        b.OpenElement(62, "div");
        b.AddAttribute(63, "class", "pe-chat-messages pe-fade-in");
        b.AddElementReferenceCapture(64, referencia => _scrollRef = referencia);
        foreach (var m in mensajes)
        {
            b.OpenElement(65, "div");
            // Any role other than "user" is styled as an assistant bubble, including the local
            // plan summaries added by EjecutarPlan.
            b.AddAttribute(66, "class", "pe-chat-bubble " + (m.Rol == "user" ? "user" : "assistant"));
            b.AddContent(67, m.Contenido);
            b.CloseElement();
        }
        if (enviando)
        {
            b.AddMarkupContent(68, "<div class=\"pe-chat-bubble assistant pe-chat-typing\"><span class=\"pe-dot\"></span><span class=\"pe-dot\"></span><span class=\"pe-dot\"></span></div>");
        }
        b.CloseElement();
    }

    private void RenderPlan(RenderTreeBuilder b)
    {
        // The card is hidden when there are no actions, or when the plan can't be run and there
        // are no results to show. After a run, puedeEjecutarPlan is false but the results list is
        // filled, so the card stays visible with its button disabled.
        if (planAcciones.Count == 0 || (!puedeEjecutarPlan && resultadosPlan.Count == 0))
            return;

        b.OpenElement(69, "div");
        b.AddAttribute(70, "class", "pe-glass-card mb-2 pe-chat-plan");
        b.OpenElement(71, "div");
        b.AddAttribute(72, "class", "small fw-semibold mb-1");
        b.AddMarkupContent(73, "<i class=\"bi bi-lightning\"></i> Plan listo (");
        b.AddContent(74, planAcciones.Count);
        b.AddContent(75, " acciones)");
        b.CloseElement();
        b.AddMarkupContent(76, "\r\n                    ");
        b.OpenElement(77, "button");
        b.AddAttribute(78, "type", "button");
        b.AddAttribute(79, "class", "btn pe-btn-primary btn-sm w-100");
        // The button is disabled while a run is in progress or when the server did not allow
        // execution.
        b.AddAttribute(80, "disabled", ejecutandoPlan || !puedeEjecutarPlan);
        b.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EjecutarPlan));
        b.AddContent(82, ejecutandoPlan ? "Ejecutando…" : "Ejecutar plan en el LMS");
        b.CloseElement();
        if (resultadosPlan.Any())
        {
            b.OpenElement(83, "ul");
            b.AddAttribute(84, "class", "small mt-2 mb-0 ps-3");
            foreach (var r in resultadosPlan)
            {
                b.OpenElement(85, "li");
                b.AddAttribute(86, "class", r.Ok ? "text-success" : "text-danger");
                b.AddContent(87, r.Op);
                b.AddContent(88, ": ");
                b.AddContent(89, r.Mensaje);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderEntrada(RenderTreeBuilder b)
    {
        b.OpenElement(90, "div");
        b.AddAttribute(91, "class", "pe-chat-input-wrap");
        b.OpenElement(92, "textarea");
        b.AddAttribute(93, "class", "form-control pe-input pe-chat-input");
        b.AddAttribute(94, "rows", "2");
        b.AddAttribute(95, "placeholder", modo == "constructor" ? "Describe qué quieres crear…" : "Escribe tu pregunta…");
        b.AddAttribute(96, "maxlength", "4000");
        b.AddAttribute(97, "disabled", enviando);
        b.AddAttribute(98, "value", BindConverter.FormatValue(texto));
        // texto is updated on the textarea's change event, not on every keystroke. The send
        // button's disabled state below reads this bound value.
        b.AddAttribute(99, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => { texto = valor; }, texto));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(100, "\r\n                ");
        b.OpenElement(101, "button");
        b.AddAttribute(102, "class", "btn pe-btn-primary pe-chat-send");
        b.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Enviar));
        // Whitespace-only text keeps the button disabled, matching the guard at the start of
        // Enviar.
        b.AddAttribute(104, "disabled", enviando || string.IsNullOrWhiteSpace(texto));
        b.AddMarkupContent(105, "<i class=\"bi bi-send-fill\"></i>");
        b.CloseElement();
        b.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await Cargar();
    }

    /// <summary>
    /// ApiExceptions with status 0 or 500 and above are saved to error. Any other failure of the
    /// capability call is swallowed, leaving puedeConstructor false. If access is denied, the
    /// method stops before any conversation is loaded.
    /// </summary>
    private async Task Cargar()
    {
        loading = true;
        try
        {
            var c = await Api.PuedeModoConstructorAsync();
            puedeConstructor = c.PuedeConstructor;
        }
        catch (ApiException ex) when (ex.StatusCode is 0 or >= 500)
        {
            error = ex.Message;
        }
        catch { }

        if (!Auth.PuedeUsarIaChat() && !puedeConstructor)
        {
            loading = false;
            return;
        }

        loading = true;
        try
        {
            // When there are conversations, the first one returned is opened; with none, a new one
            // is created, so the page never opens on an empty selection. Only ApiException is
            // caught, and loading is cleared in either case.
            conversaciones = await Api.ListarConversacionesChatAsync();
            if (conversaciones.Any())
            {
                conversacionId = conversaciones.First().Id;
                await CargarMensajes(conversacionId.Value);
            }
            else
            {
                await NuevaConversacion();
            }
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// Replaces the message list with the server's copy and drops any plan state from the previous
    /// conversation. API errors propagate to the caller, and each caller catches ApiException.
    /// </summary>
    private async Task CargarMensajes(int id)
    {
        var detalle = await Api.ObtenerConversacionChatAsync(id);
        // The id reported by the server is kept rather than the requested one.
        conversacionId = detalle.Id;
        mensajes = detalle.Mensajes;
        planAcciones = new List<AccionIaItemDto>();
        puedeEjecutarPlan = false;
        resultadosPlan = new List<ResultadoAccionIaDto>();
    }

    private async Task OnConversacionChange()
    {
        // A null selection is ignored, so nothing is fetched.
        if (conversacionId is not { } id)
            return;
        error = null;
        try
        {
            await CargarMensajes(id);
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
    }

    private async Task NuevaConversacion()
    {
        error = null;
        try
        {
            // The new conversation's title depends on the current mode.
            var titulo = modo == "constructor" ? "Constructor móvil" : "Tutor móvil";
            var nueva = await Api.CrearConversacionChatAsync(new { Titulo = titulo });
            // The list is fetched again after creation so the select contains the new id before it
            // is selected.
            conversaciones = await Api.ListarConversacionesChatAsync();
            conversacionId = nueva.Id;
            mensajes = nueva.Mensajes;
            // Emptying planAcciones is enough to hide the plan card, because RenderPlan returns
            // when the count is zero.
            planAcciones = new List<AccionIaItemDto>();
            resultadosPlan = new List<ResultadoAccionIaDto>();
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
    }

    /// <summary>
    /// After a successful delete, the first remaining conversation is opened, or a new one is
    /// created when none remain, so a conversation is still selected afterward.
    /// </summary>
    private async Task EliminarConversacion()
    {
        if (conversacionId is not { } id)
            return;
        error = null;
        try
        {
            await Api.EliminarConversacionChatAsync(id);
            conversaciones = await Api.ListarConversacionesChatAsync();
            if (conversaciones.Any())
            {
                conversacionId = conversaciones.First().Id;
                await CargarMensajes(conversacionId.Value);
            }
            else
            {
                await NuevaConversacion();
            }
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
    }

    /// <summary>
    /// Switching mode discards any pending plan and its results but keeps the current conversation
    /// and messages.
    /// </summary>
    private void CambiarModo(string nuevo)
    {
        modo = nuevo;
        planAcciones = new List<AccionIaItemDto>();
        puedeEjecutarPlan = false;
        resultadosPlan = new List<ResultadoAccionIaDto>();
    }

    private async Task Enviar()
    {
        // This guard blocks empty text and a second send while one is pending.
        if (string.IsNullOrWhiteSpace(texto) || enviando)
            return;
        enviando = true;
        error = null;
        planAcciones = new List<AccionIaItemDto>();
        puedeEjecutarPlan = false;
        resultadosPlan = new List<ResultadoAccionIaDto>();
        // The message is trimmed, the input is cleared, and the user bubble is appended before the
        // request, so the user sees it immediately.
        var msg = texto.Trim();
        texto = "";
        mensajes.Add(new ChatMensajeDto { Rol = "user", Contenido = msg });

        try
        {
            // conversacionId may be null here; the response's ConversacionId is then adopted as
            // the current one.
            var resp = await Api.EnviarMensajeChatAsync(new
            {
                Mensaje = msg,
                ConversacionId = conversacionId,
                Modo = modo
            });
            conversacionId = resp.ConversacionId;
            mensajes.Add(new ChatMensajeDto { Rol = "assistant", Contenido = resp.Respuesta });
            planAcciones = resp.PlanAcciones;
            puedeEjecutarPlan = resp.PuedeEjecutarPlan;
            // The list is reloaded after the reply so the select reflects the server's current
            // conversations.
            conversaciones = await Api.ListarConversacionesChatAsync();
        }
        catch (ApiException ex)
        {
            error = ex.Message;
            // The list is never empty here because the user message was just added. The message is
            // removed and the text restored only if the user bubble is still last. If the reload
            // of the list fails after the assistant reply was added, both bubbles stay and only
            // the error is shown.
            if (mensajes[^1].Rol == "user")
            {
                mensajes.RemoveAt(mensajes.Count - 1);
                texto = msg;
            }
        }
        finally
        {
            enviando = false;
        }
    }

    /// <summary>
    /// Sends the whole plan back to the API and shows the per-action results from the response. It
    /// then sets puedeEjecutarPlan to false, so the same plan can't be run again from the card.
    /// </summary>
    private async Task EjecutarPlan()
    {
        if (!planAcciones.Any())
            return;
        ejecutandoPlan = true;
        error = null;
        try
        {
            var exec = await Api.EjecutarPlanChatAsync(new
            {
                Acciones = planAcciones
            });
            resultadosPlan = exec.Resultados;
            puedeEjecutarPlan = false;
            // The summary bubble is added only to the local list, and it is built from the success
            // and failure counts in the response.
            mensajes.Add(new ChatMensajeDto
            {
                Rol = "assistant",
                Contenido = $"Plan ejecutado: {exec.Exitosas} exitosas, {exec.Fallidas} fallidas."
            });
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            ejecutandoPlan = false;
        }
    }
}

/*
 * Settings page that lets the user change the API server address when Settings allows it, toggle
 * four push notification preferences, and sign out. On load it copies the current base URL into a
 * local field and, only for an authenticated user, fetches the push preferences from the API. The
 * render tree reads that local state plus the mensaje and error fields. Each click handler clears
 * those two fields, does its work, then sets one of them, so each action shows only its own
 * outcome.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/ajustes")]
public class Ajustes : ComponentBase
{
    [Inject] private ApiSettings Settings { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private PushNotificationService Push { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    /// <summary>
    /// Edited copy of the server address. It only reaches Settings when GuardarServidor runs, so
    /// typing alone changes nothing.
    /// </summary>
    private string baseUrl = "";
    /// <summary>
    /// Stays null for anonymous users or when loading fails, which keeps the preferences card from
    /// rendering.
    /// </summary>
    private PreferenciasPushDto? prefs;
    private string? error;
    private string? mensaje;

    protected override async Task OnInitializedAsync()
    {
        // Read before the authentication check so the server field is filled even when nobody is
        // signed in.
        baseUrl = Settings.BaseUrl;
        if (!Auth.IsAuthenticated) return;
        // An ApiException becomes the page's error text instead of failing initialization. Other
        // exception types are not caught here.
        try { prefs = await Api.ObtenerPreferenciasPushAsync(); }
        catch (ApiException ex) { error = ex.Message; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddComponentParameter(1, "AllowAnonymous", true);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(3, "section");
            content.AddAttribute(4, "class", "pe-page");
            content.AddMarkupContent(5, "<h1>Ajustes</h1>");

            if (Settings.CanEditBaseUrl)
            {
                content.OpenElement(6, "div");
                content.AddAttribute(7, "class", "pe-glass-card mb-3");
                content.AddMarkupContent(8, "<label class=\"form-label\">Servidor API</label>");
                content.OpenElement(9, "input");
                content.AddAttribute(10, "class", "form-control pe-input");
                content.AddAttribute(11, "type", "url");
                content.AddAttribute(12, "value", baseUrl);
                // The binder writes the input's new text into baseUrl on change, turning null into
                // an empty string. Settings is not touched until Guardar is clicked.
                content.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, v => baseUrl = v ?? "", baseUrl));
                content.CloseElement();
                content.OpenElement(14, "button");
                content.AddAttribute(15, "type", "button");
                content.AddAttribute(16, "class", "btn pe-btn-primary btn-sm mt-2");
                content.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarServidor));
                content.AddContent(18, "Guardar");
                content.CloseElement();
                content.CloseElement();
            }

            content.OpenComponent<PeAlert>(19);
            content.AddComponentParameter(20, "Message", mensaje);
            content.AddComponentParameter(21, "Type", "success");
            content.CloseComponent();
            content.OpenComponent<PeAlert>(22);
            content.AddComponentParameter(23, "Message", error);
            content.CloseComponent();

            // Requires both a session and loaded preferences. The prefs! in GuardarPreferencias
            // relies on its button existing only inside this block.
            if (Auth.IsAuthenticated && prefs != null)
            {
                content.OpenElement(30, "div");
                content.AddAttribute(31, "class", "pe-glass-card mb-3 pe-preferencias");
                content.AddMarkupContent(32, "<h2 class=\"h6 text-muted mb-2\">Notificaciones push</h2>");
                // Each toggle's lambda writes straight into the prefs object, so changes stay
                // local until Guardar preferencias sends the whole object.
                Interruptor(content, 33, "Nueva evaluación", prefs.EvaluacionNueva, v => prefs.EvaluacionNueva = v);
                Interruptor(content, 34, "Certificado disponible", prefs.CertificadoDisponible, v => prefs.CertificadoDisponible = v);
                Interruptor(content, 35, "Rendimiento bajo", prefs.RendimientoBajo, v => prefs.RendimientoBajo = v);
                Interruptor(content, 36, "Respuestas de la IA", prefs.IaRespuesta, v => prefs.IaRespuesta = v);
                content.OpenElement(37, "button");
                content.AddAttribute(38, "type", "button");
                content.AddAttribute(39, "class", "btn pe-btn-primary btn-sm mt-2");
                content.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarPreferencias));
                content.AddContent(41, "Guardar preferencias");
                content.CloseElement();
                content.CloseElement();
            }

            if (Auth.IsAuthenticated)
            {
                content.OpenElement(24, "button");
                content.AddAttribute(25, "type", "button");
                content.AddAttribute(26, "class", "btn pe-btn-outline w-100 mt-3");
                content.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CerrarSesion));
                content.AddMarkupContent(28, "<i class=\"bi bi-box-arrow-right\"></i> Cerrar sesión");
                content.CloseElement();
            }
            else
            {
                content.AddMarkupContent(29, "<p class=\"small text-center mt-3\"><a href=\"/login\">Volver al login</a></p>");
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one labelled checkbox switch. The region lets the inner sequence numbers restart at
    /// 0, so the four calls, each given its own seq from 33 to 36, do not collide.
    /// </summary>
    private void Interruptor(RenderTreeBuilder b, int seq, string etiqueta, bool valor, Action<bool> asignar)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "form-check form-switch");
        b.OpenElement(2, "input");
        b.AddAttribute(3, "type", "checkbox");
        b.AddAttribute(4, "class", "form-check-input");
        b.AddAttribute(5, "checked", valor);
        // CreateBinder parses the checkbox change into a bool and hands it to asignar.
        b.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, asignar, valor));
        b.CloseElement();
        b.AddContent(7, etiqueta);
        b.CloseElement();
        b.CloseRegion();
    }

    private async Task GuardarPreferencias()
    {
        error = null;
        mensaje = null;
        try
        {
            // The server's reply replaces the local object, so the toggles re-render with whatever
            // the server stored.
            prefs = await Api.ActualizarPreferenciasPushAsync(prefs!);
            mensaje = "Preferencias guardadas.";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
    }

    private void GuardarServidor()
    {
        error = null;
        mensaje = null;
        try
        {
            // SetBaseUrl signals a rejected address with ArgumentException, whose message becomes
            // the error. On success the field is reloaded from Settings so it shows the value as
            // Settings now holds it.
            Settings.SetBaseUrl(baseUrl);
            baseUrl = Settings.BaseUrl;
            mensaje = "Servidor guardado.";
        }
        catch (ArgumentException ex)
        {
            error = ex.Message;
        }
    }

    private async Task CerrarSesion()
    {
        // Push unregistration is awaited first, while the session is still open. Then the session
        // is closed and the user is sent to the login page.
        await Push.DesregistrarAsync();
        await Auth.LogoutAsync();
        Nav.NavigateTo("/login");
    }
}

/*
 * A Blazor page, wrapped in AuthGate, where a user applies for a teacher profile. On init it loads
 * the user's teacher-validation state from the API. It then renders either that state, when the
 * server reports that no new request may be made, or a form with seven text fields and two
 * document attachments. Attachments come from DocumentPickerService into fileMineduc and
 * fileCedula. Enviar requires both attachments, posts a multipart form with the trimmed fields and
 * the files, clears the attachments and reloads the state, which can switch the page to the status
 * view. The flags loading, enviando and pickerBusy decide what is drawn and which buttons are
 * disabled, while error and msgOk feed the two alerts.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/perfil/solicitud-docente")]
public class SolicitudDocente : ComponentBase
{
    [Microsoft.AspNetCore.Components.Inject] private NavigationManager Nav { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private DocumentPickerService DocPicker { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private ZenvaRioApi Api { get; set; } = default!;

    /// <summary>
    /// Null until loaded. If loading fails it stays null and the form is shown, because only a
    /// non-null state with PuedeSolicitar false selects the status view.
    /// </summary>
    private MiEstadoDocenteDto? estado;
    /// <summary>
    /// Starts true so the first render shows the spinner before the awaited load in
    /// OnInitializedAsync completes.
    /// </summary>
    private bool loading = true;
    private bool enviando;
    /// <summary>
    /// While a picker dialog is open, this disables both attach buttons and the submit button.
    /// </summary>
    private bool pickerBusy;
    private string? error;
    private string? msgOk;

    private string nombres = "";
    private string cedula = "";
    private string emailInst = "";
    private string telefono = "";
    private string especialidad = "";
    private string institucion = "";
    private string registroMineduc = "";

    /// <summary>
    /// Both must be set before Enviar will post. Both are reset to null after a successful send.
    /// </summary>
    private PickedDocument? fileMineduc;
    private PickedDocument? fileCedula;

    /// <summary>
    /// The page content is passed as AuthGate's ChildContent, so AuthGate decides whether it
    /// appears.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(RenderContent));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "pe-page");
        b.AddMarkupContent(2, "<div class=\"d-flex align-items-center gap-2 mb-3\"><a href=\"/perfil\" class=\"pe-icon-btn\"><i class=\"bi bi-arrow-left\"></i></a>\r\n            <h1 class=\"h5 mb-0\">Solicitud perfil docente</h1></div>");

        // Three cases: the spinner while loading, the read-only status when the server forbids a
        // new request, and otherwise the form, including when estado is null.
        if (loading)
        {
            b.OpenComponent<PeLoading>(3);
            b.AddComponentParameter(4, "Text", "Cargando estado…");
            b.CloseComponent();
        }
        else if (estado != null && !estado.PuedeSolicitar)
        {
            // Regions give the helper its own sequence numbering, so its numbers, which start
            // again at 0, do not clash with this method's.
            b.OpenRegion(5);
            RenderEstado(b, estado);
            b.CloseRegion();
        }
        else
        {
            b.OpenRegion(6);
            RenderFormulario(b);
            b.CloseRegion();
        }

        b.CloseElement();
    }

    /// <summary>
    /// Shows the server's validation state, its optional message and, if there is an active
    /// request, its id, state and date in local time as dd/MM/yyyy.
    /// </summary>
    private static void RenderEstado(RenderTreeBuilder b, MiEstadoDocenteDto actual)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pe-glass-card");

        b.OpenElement(2, "p");
        b.AddAttribute(3, "class", "mb-2");
        b.AddContent(4, "Estado: ");
        b.OpenElement(5, "strong");
        b.AddContent(6, actual.EstadoValidacion);
        b.CloseElement();
        b.CloseElement();

        if (!string.IsNullOrEmpty(actual.Mensaje))
        {
            b.OpenElement(7, "p");
            b.AddAttribute(8, "class", "text-muted small mb-0");
            b.AddContent(9, actual.Mensaje);
            b.CloseElement();
        }

        var solicitud = actual.SolicitudActiva;
        if (solicitud != null)
        {
            b.AddMarkupContent(10, "<hr>\r\n                    ");
            b.OpenElement(11, "p");
            b.AddAttribute(12, "class", "small mb-0");
            b.AddMarkupContent(13, "\r\n                        Solicitud #");
            b.AddContent(14, solicitud.Id);
            b.AddMarkupContent(15, " — ");
            b.AddContent(16, solicitud.Estado);
            b.AddMarkupContent(17, "\r\n                        (");
            // When FechaSolicitud is null the null-conditional yields null and nothing is written
            // between the parentheses.
            b.AddContent(18, solicitud.FechaSolicitud?.ToLocalTime().ToString("dd/MM/yyyy"));
            b.AddMarkupContent(19, ")\r\n                    ");
            b.CloseElement();
        }

        b.CloseElement();
    }

    private void RenderFormulario(RenderTreeBuilder b)
    {
        b.OpenComponent<PeAlert>(0);
        b.AddComponentParameter(1, "Message", error);
        b.CloseComponent();
        b.AddMarkupContent(2, "\r\n            ");

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "pe-glass-card");
        b.AddMarkupContent(5, "<p class=\"small text-muted\">Adjunta documentos PDF o imagen (MINEDUC y cédula), máx. 5 MB cada uno.</p>\r\n                ");

        // Each field passes a setter lambda so one generic helper can write back to its own
        // string. Sequence numbers step by two, leaving the odd ones for the whitespace markup.
        RenderCampo(b, 6, "Nombres completos", null, nombres, v => nombres = v);
        b.AddMarkupContent(7, "\r\n                ");
        RenderCampo(b, 8, "Cédula", null, cedula, v => cedula = v);
        b.AddMarkupContent(9, "\r\n                ");
        RenderCampo(b, 10, "Email institucional", "email", emailInst, v => emailInst = v);
        b.AddMarkupContent(11, "\r\n                ");
        RenderCampo(b, 12, "Teléfono", null, telefono, v => telefono = v);
        b.AddMarkupContent(13, "\r\n                ");
        RenderCampo(b, 14, "Especialidad", null, especialidad, v => especialidad = v);
        b.AddMarkupContent(15, "\r\n                ");
        RenderCampo(b, 16, "Institución del título", null, institucion, v => institucion = v);
        b.AddMarkupContent(17, "\r\n                ");
        RenderCampo(b, 18, "Nº registro MINEDUC", null, registroMineduc, v => registroMineduc = v);
        b.AddMarkupContent(19, "\r\n                ");

        RenderAdjunto(b, 20, "mb-2", "Documento MINEDUC", PickMineducAsync, fileMineduc);
        b.AddMarkupContent(21, "\r\n                ");
        RenderAdjunto(b, 22, "mb-3", "Copia cédula", PickCedulaAsync, fileCedula);
        b.AddMarkupContent(23, "\r\n                ");

        b.OpenElement(24, "button");
        b.AddAttribute(25, "class", "btn pe-btn-primary w-100");
        b.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Enviar));
        // Disabled while sending or picking, so the attachments cannot change during a send and a
        // double click cannot post twice.
        b.AddAttribute(27, "disabled", enviando || pickerBusy);
        b.AddContent(28, enviando ? "Enviando…" : "Enviar solicitud");
        b.CloseElement();
        b.AddMarkupContent(29, "\r\n                ");

        // msgOk is only drawn inside the form. If the reload after a send switches to the status
        // view, this success alert is not shown.
        b.OpenComponent<PeAlert>(30);
        b.AddComponentParameter(31, "Message", msgOk);
        b.AddComponentParameter(32, "Type", "success");
        b.CloseComponent();

        b.CloseElement();
    }

    /// <summary>
    /// Hand-written two-way binding. The input shows the current value, the onchange binder passes
    /// the new string to asignar, and SetUpdatesAttributeName tells the renderer that the event
    /// updates "value". The region keeps the inner sequence numbers 0–7 apart from the caller's.
    /// </summary>
    private void RenderCampo(RenderTreeBuilder b, int sequence, string etiqueta, string? tipo, string valor, Action<string> asignar)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "mb-2");
        b.AddMarkupContent(2, "<label class=\"form-label small\">" + etiqueta + "</label>\r\n                    ");
        b.OpenElement(3, "input");
        b.AddAttribute(4, "class", "form-control pe-input");
        // The type attribute is set only when given, for example "email" for the institutional
        // email. Otherwise the browser's default text input is used.
        if (tipo != null)
            b.AddAttribute(5, "type", tipo);
        b.AddAttribute(6, "value", BindConverter.FormatValue(valor));
        b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, asignar, valor));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// One attach row: a pick button that is disabled while pickerBusy, plus a green check and the
    /// file name once archivo is set.
    /// </summary>
    private void RenderAdjunto(RenderTreeBuilder b, int sequence, string margen, string etiqueta, Func<Task> seleccionar, PickedDocument? archivo)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", margen);
        b.AddMarkupContent(2, "<label class=\"form-label small\">" + etiqueta + "</label>\r\n                    ");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "d-flex align-items-center gap-2 flex-wrap");

        b.OpenElement(5, "button");
        b.AddAttribute(6, "type", "button");
        b.AddAttribute(7, "class", "btn btn-sm pe-btn-outline");
        b.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, seleccionar));
        b.AddAttribute(9, "disabled", pickerBusy);
        b.AddMarkupContent(10, "<i class=\"bi bi-paperclip\"></i> Seleccionar archivo\r\n                        ");
        b.CloseElement();

        if (archivo != null)
        {
            b.OpenElement(11, "span");
            b.AddAttribute(12, "class", "small text-success");
            b.AddMarkupContent(13, "<i class=\"bi bi-check-circle\"></i> ");
            b.AddContent(14, archivo.FileName);
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        await Cargar();
    }

    /// <summary>
    /// Also called after a successful send to refresh the state. On an ApiException only error is
    /// set and estado keeps its previous value. The finally block always clears loading.
    /// </summary>
    private async Task Cargar()
    {
        loading = true;
        try
        {
            estado = await Api.EstadoDocenteValidacionAsync();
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

    private async Task PickMineducAsync() => await PickFileAsync(mineduc: true);

    private async Task PickCedulaAsync() => await PickFileAsync(mineduc: false);

    /// <summary>
    /// Clears any earlier error before opening the picker. A null result means the picker returned
    /// nothing, and it leaves any existing selection in place. InvalidOperationException messages
    /// are shown as they are, and other exceptions get a prefix. The finally block resets
    /// pickerBusy in every case.
    /// </summary>
    private async Task PickFileAsync(bool mineduc)
    {
        pickerBusy = true;
        error = null;
        try
        {
            var title = mineduc ? "Documento MINEDUC" : "Copia de cédula";
            // ConfigureAwait(true) resumes on the captured context, so the field assignments after
            // the await run there.
            var picked = await DocPicker.PickDocAsync(title).ConfigureAwait(true);
            if (picked == null)
                return;

            if (mineduc)
                fileMineduc = picked;
            else
                fileCedula = picked;
        }
        catch (InvalidOperationException iex)
        {
            error = iex.Message;
        }
        catch (Exception ex)
        {
            error = "No se pudo adjuntar el archivo: " + ex.Message;
        }
        finally
        {
            pickerBusy = false;
        }
    }

    private async Task Enviar()
    {
        // Only the attachments are checked. Empty text fields are still sent, as empty trimmed
        // strings.
        if (fileMineduc == null || fileCedula == null)
        {
            error = "Debes adjuntar ambos documentos (MINEDUC y copia de cédula).";
            return;
        }

        enviando = true;
        error = null;
        try
        {
            // The form, and the contents added to it, are disposed when the try block ends, after
            // the awaited post.
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(nombres.Trim()), "nombres_completos");
            form.Add(new StringContent(cedula.Trim()), "cedula");
            form.Add(new StringContent(emailInst.Trim()), "email_institucional");
            form.Add(new StringContent(telefono.Trim()), "telefono");
            form.Add(new StringContent(especialidad.Trim()), "especialidad");
            form.Add(new StringContent(institucion.Trim()), "institucion_titulo");
            form.Add(new StringContent(registroMineduc.Trim()), "numero_registro_mineduc");

            AddFile(form, fileMineduc, "archivo_mineduc");
            AddFile(form, fileCedula, "archivo_cedula");

            await Api.EnviarSolicitudDocenteAsync(form);
            msgOk = "Solicitud enviada. Te notificaremos cuando sea revisada.";
            // Clearing the attachments before the reload means a second submit needs both files
            // picked again.
            fileMineduc = null;
            fileCedula = null;
            await Cargar();
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            enviando = false;
        }
    }

    /// <summary>
    /// Wraps the picked bytes as a form part, with the document's content type and its file name.
    /// For example, the MINEDUC document is added under the part name "archivo_mineduc".
    /// </summary>
    private static void AddFile(MultipartFormDataContent form, PickedDocument file, string name)
    {
        var content = new ByteArrayContent(file.Bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
        form.Add(content, name, file.FileName);
    }
}

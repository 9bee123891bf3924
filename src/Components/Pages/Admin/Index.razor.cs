/*
 * Edits the SMTP mail settings at /admin/configuraciones/correo, behind the same AuthGate and
 * "sistema:configurar" PermisoGate wrapping as the hub. On initialization Cargar fetches the
 * current settings into private fields and then clears loading, which swaps the loading indicator
 * for the form. Each input is bound two-way to one field through CreateBinder. Guardar and Probar
 * read those fields, call the API and report the outcome through two PeAlert components fed by
 * error and ok. The stored password is never loaded, only a flag saying one exists.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages.Admin;

[Route("/admin/configuraciones/correo")]
public class ConfigCorreo : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    private string host = "";
    /// <summary>
    /// The defaults, port 587 and encryption "tls", stay in the form if Cargar fails before
    /// assigning them.
    /// </summary>
    private int port = 587;
    private string user = "";
    private string pwd = "";
    private bool activo;
    /// <summary>
    /// Set from the server's PasswordConfigurada flag and used only to append "(configurada)" to
    /// the password label. pwd itself starts empty and Cargar does not fill it.
    /// </summary>
    private bool pwdConfig;
    private string encryption = "tls";
    private string fromEmail = "";
    private string fromName = "";
    private string pruebaEmail = "";
    /// <summary>
    /// loading starts true so the first render shows PeLoading. guardando and probando disable
    /// their buttons while the matching request is awaited.
    /// </summary>
    private bool loading = true, guardando, probando;
    private string? error, ok;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(auth =>
        {
            auth.OpenComponent<PermisoGate>(2);
            auth.AddComponentParameter(3, "Permiso", "sistema:configurar");
            auth.AddAttribute(4, "ChildContent", (RenderFragment)RenderPagina);
            auth.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderPagina(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "pe-page");

        b.OpenElement(2, "button");
        b.AddAttribute(3, "type", "button");
        b.AddAttribute(4, "class", "btn btn-link pe-back-btn mb-2");
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/admin/configuraciones")));
        b.AddMarkupContent(6, "<i class=\"bi bi-arrow-left\"></i> Configuraciones");
        b.CloseElement();

        b.AddMarkupContent(7, "<h1 class=\"h5 mb-3\">Correo SMTP</h1>");

        if (loading)
        {
            b.OpenComponent<PeLoading>(8);
            b.CloseComponent();
        }
        else
        {
            b.OpenElement(9, "div");
            b.AddAttribute(10, "class", "pe-glass-card");

            CampoTexto(b, 11, "Host SMTP", null, host, (string v) => host = v);

            // Each region gives its field block its own sequence-number scope, so the inner
            // numbering can restart at 0 without colliding with the outer sequence numbers.
            b.OpenRegion(12);
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "mb-2");
            b.AddMarkupContent(2, "<label class=\"form-label\">Puerto</label>");
            b.OpenElement(3, "input");
            b.AddAttribute(4, "type", "number");
            b.AddAttribute(5, "class", "form-control pe-input");
            // Port is formatted and parsed with the invariant culture, so the number input's text
            // does not depend on the current culture.
            b.AddAttribute(6, "value", BindConverter.FormatValue(port, CultureInfo.InvariantCulture));
            b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => port = v, port, CultureInfo.InvariantCulture));
            // Marks value as the attribute the onchange binder updates, the same pairing @bind
            // generates, so the renderer keeps the DOM value in step with port.
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.CloseRegion();

            CampoTexto(b, 13, "Usuario SMTP", null, user, (string v) => user = v);

            b.OpenRegion(14);
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "mb-2");
            b.OpenElement(2, "label");
            b.AddAttribute(3, "class", "form-label");
            b.AddContent(4, "Contraseña SMTP ");
            // The marker appears only when the loaded settings report a saved password. The input
            // below stays empty either way.
            b.AddContent(5, pwdConfig ? "(configurada)" : "");
            b.CloseElement();
            b.OpenElement(6, "input");
            b.AddAttribute(7, "type", "password");
            b.AddAttribute(8, "class", "form-control pe-input");
            b.AddAttribute(9, "placeholder", "Dejar vacío para no cambiar");
            b.AddAttribute(10, "value", BindConverter.FormatValue(pwd));
            b.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => pwd = v, pwd));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.CloseRegion();

            b.OpenRegion(15);
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "mb-2");
            b.AddMarkupContent(2, "<label class=\"form-label\">Cifrado</label>");
            b.OpenElement(3, "select");
            b.AddAttribute(4, "class", "form-select pe-input");
            b.AddAttribute(5, "value", BindConverter.FormatValue(encryption));
            b.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => encryption = v, encryption));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(7, "option");
            b.AddAttribute(8, "value", "tls");
            b.AddContent(9, "TLS");
            b.CloseElement();
            b.OpenElement(10, "option");
            b.AddAttribute(11, "value", "ssl");
            b.AddContent(12, "SSL");
            b.CloseElement();
            b.OpenElement(13, "option");
            // The "Ninguno" option stores the literal string "null" in encryption, not a C# null,
            // and Guardar sends that string as smtp_encryption.
            b.AddAttribute(14, "value", "null");
            b.AddContent(15, "Ninguno");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseRegion();

            CampoTexto(b, 16, "Email remitente", "email", fromEmail, (string v) => fromEmail = v);
            CampoTexto(b, 17, "Nombre remitente", null, fromName, (string v) => fromName = v);

            b.OpenRegion(18);
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "form-check mb-3");
            b.OpenElement(2, "input");
            b.AddAttribute(3, "class", "form-check-input");
            b.AddAttribute(4, "type", "checkbox");
            b.AddAttribute(5, "id", "smtpActivo");
            // For a checkbox the bound attribute is checked rather than value, and the binder
            // parses the event value as bool.
            b.AddAttribute(6, "checked", BindConverter.FormatValue(activo));
            b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => activo = v, activo));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(8, "<label class=\"form-check-label\" for=\"smtpActivo\">SMTP activo</label>");
            b.CloseElement();
            b.CloseRegion();

            b.OpenRegion(19);
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "mb-3");
            b.AddMarkupContent(2, "<label class=\"form-label\">Probar envío a</label>");
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "d-flex gap-2");
            b.OpenElement(5, "input");
            b.AddAttribute(6, "type", "email");
            b.AddAttribute(7, "class", "form-control pe-input");
            b.AddAttribute(8, "value", BindConverter.FormatValue(pruebaEmail));
            b.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => pruebaEmail = v, pruebaEmail));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.OpenElement(10, "button");
            b.AddAttribute(11, "type", "button");
            b.AddAttribute(12, "class", "btn pe-btn-outline btn-sm");
            b.AddAttribute(13, "disabled", probando);
            // Probar is wrapped as Func<Task> so the EventCallback awaits it. With this as
            // receiver, the component re-renders when the handler first yields, showing the
            // disabled button, and again when it finishes.
            b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Probar)));
            b.AddContent(15, "Probar");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseRegion();

            // Both alerts are always emitted. Guardar and Probar reset error and ok to null before
            // their request, so only the latest outcome is passed in.
            b.OpenComponent<PeAlert>(20);
            b.AddComponentParameter(21, "Message", error);
            b.CloseComponent();

            b.OpenComponent<PeAlert>(22);
            b.AddComponentParameter(23, "Message", ok);
            b.AddComponentParameter(24, "Type", "success");
            b.CloseComponent();

            b.OpenElement(25, "button");
            b.AddAttribute(26, "type", "button");
            b.AddAttribute(27, "class", "btn pe-btn-primary btn-sm");
            b.AddAttribute(28, "disabled", guardando);
            b.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Guardar)));
            b.AddContent(30, "Guardar");
            b.CloseElement();

            b.CloseElement();
        }

        b.CloseElement();
    }

    /// <summary>
    /// Renders one labelled input inside its own region at sequence seq, so several calls can share
    /// the inner numbering 0–7. etiqueta is inserted as raw markup, so callers pass fixed label
    /// text. When tipo is null no type attribute is written, e.g. "Email remitente" gets
    /// type="email" while "Host SMTP" gets none. asignar writes the changed value back to the
    /// caller's field.
    /// </summary>
    private void CampoTexto(RenderTreeBuilder b, int seq, string etiqueta, string? tipo, string valor, Action<string> asignar)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "mb-2");
        b.AddMarkupContent(2, $"<label class=\"form-label\">{etiqueta}</label>");
        b.OpenElement(3, "input");
        if (tipo != null)
        {
            b.AddAttribute(4, "type", tipo);
        }
        b.AddAttribute(5, "class", "form-control pe-input");
        b.AddAttribute(6, "value", BindConverter.FormatValue(valor));
        b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, asignar, valor));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    protected override async Task OnInitializedAsync() => await Cargar();

    /// <summary>
    /// Copies the fetched settings into the form fields, and a null SmtpUser becomes "". On an
    /// ApiException every field keeps its default and the message goes to error. The finally still
    /// clears loading, so the form renders with the alert.
    /// </summary>
    private async Task Cargar()
    {
        try
        {
            var r = await Api.ObtenerConfigCorreoAsync();
            host = r.SmtpHost;
            port = r.SmtpPort;
            user = r.SmtpUser ?? "";
            encryption = r.SmtpEncryption;
            fromEmail = r.EmailFromAddress;
            fromName = r.EmailFromName;
            activo = r.Activo;
            pwdConfig = r.PasswordConfigurada;
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { loading = false; }
    }

    /// <summary>
    /// Builds a snake_case dictionary from the current fields and sends it to
    /// ActualizarConfigCorreoAsync. On success ok gets a fixed confirmation, and on an ApiException
    /// error gets its message.
    /// </summary>
    private async Task Guardar()
    {
        guardando = true;
        error = null;
        ok = null;
        try
        {
            var datos = new Dictionary<string, object?>
            {
                ["smtp_host"] = host,
                ["smtp_port"] = port,
                ["smtp_user"] = user,
                ["smtp_encryption"] = encryption,
                ["email_from_address"] = fromEmail,
                ["email_from_name"] = fromName,
                ["activo"] = activo,
            };
            // An empty pwd omits smtp_password, matching the placeholder that blank keeps the
            // current password. With pwd "" the dictionary has seven keys, and with any typed
            // value it has eight.
            if (!string.IsNullOrEmpty(pwd))
            {
                datos["smtp_password"] = pwd;
            }
            await Api.ActualizarConfigCorreoAsync(datos);
            ok = "Configuración guardada.";
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { guardando = false; }
    }

    /// <summary>
    /// Sends only pruebaEmail to the API, none of the form's unsaved fields, and shows the returned
    /// Mensaje as the success alert.
    /// </summary>
    private async Task Probar()
    {
        probando = true;
        error = null;
        ok = null;
        try
        {
            var r = await Api.ProbarConfigCorreoAsync(pruebaEmail);
            ok = r.Mensaje;
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { probando = false; }
    }
}

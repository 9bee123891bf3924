/*
 * A certificate-check page that AuthGate lets anonymous users see. A code can arrive in the route
 * /certificados/verificar/{Codigo}, in which case verification runs as soon as parameters are set.
 * A code can also be typed into the input and checked with the button. Verificar clears the
 * previous error and result, sends the trimmed code to the API and stores the returned DTO.
 * RenderResultado shows that DTO either as a valid certificate or as an invalid message. The
 * closing link goes to the panel for signed-in users and to the login page otherwise.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Layout;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/certificados/verificar")]
[Microsoft.AspNetCore.Components.Route("/certificados/verificar/{Codigo}")]
[Microsoft.AspNetCore.Components.Layout(typeof(AuthLayout))]
public class VerificarCertificado : ComponentBase
{
    /// <summary>
    /// Filled from the route. It is copied into codigo only when it is not blank.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public string? Codigo { get; set; }

    [Microsoft.AspNetCore.Components.Inject] private NavigationManager Nav { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private AuthService Auth { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private ZenvaRioApi Api { get; set; } = default!;

    /// <summary>
    /// Backs the input box, kept apart from the route parameter so typing never changes Codigo.
    /// </summary>
    private string codigo = "";
    /// <summary>
    /// While true, the button is disabled and reads "Verificando…".
    /// </summary>
    private bool loading;
    private string? error;
    private VerificarCertificadoDto? resultado;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        // Passed as true so the page also renders for visitors who are not signed in.
        builder.AddComponentParameter(1, "AllowAnonymous", true);
        builder.AddAttribute(2, "ChildContent", new RenderFragment(RenderContent));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "pe-page");
        b.AddMarkupContent(2, "<h1 class=\"h5 mb-3\"><i class=\"bi bi-patch-check\"></i> Verificar certificado</h1>\r\n\r\n        ");

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "pe-glass-card mb-3");
        b.AddMarkupContent(5, "<label class=\"form-label small\">Código del certificado</label>\r\n            ");
        b.OpenElement(6, "input");
        b.AddAttribute(7, "class", "form-control pe-input mb-2");
        b.AddAttribute(8, "placeholder", "PE-XXXX-...");
        // Same manual binding as the teacher form: the value is formatted from codigo and the
        // change binder writes it back.
        b.AddAttribute(9, "value", BindConverter.FormatValue(codigo));
        b.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, v => codigo = v, codigo));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(11, "\r\n            ");
        b.OpenElement(12, "button");
        b.AddAttribute(13, "class", "btn pe-btn-primary w-100");
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Verificar));
        b.AddAttribute(15, "disabled", loading);
        b.AddContent(16, loading ? "Verificando…" : "Verificar");
        b.CloseElement();
        b.CloseElement();

        if (resultado != null)
        {
            b.OpenRegion(17);
            RenderResultado(b, resultado);
            b.CloseRegion();
        }

        b.OpenComponent<PeAlert>(18);
        b.AddComponentParameter(19, "Message", error);
        b.CloseComponent();

        // Chooses the closing link by sign-in state: /panel for signed-in users, /login for
        // everyone else.
        if (Auth.IsAuthenticated)
            b.AddMarkupContent(20, "<a href=\"/panel\" class=\"btn pe-btn-ghost w-100 mt-3\">Volver al panel</a>");
        else
            b.AddMarkupContent(21, "<a href=\"/login\" class=\"btn pe-btn-ghost w-100 mt-3\">Iniciar sesión</a>");

        b.CloseElement();
    }

    /// <summary>
    /// A valid result adds border-success and shows the student, the course and, if present, the
    /// issue date in local time as "dd MMM yyyy". An invalid result shows the server's Mensaje, or
    /// a fixed fallback text when Mensaje is null.
    /// </summary>
    private static void RenderResultado(RenderTreeBuilder b, VerificarCertificadoDto res)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pe-glass-card " + (res.Valido ? "border-success" : ""));

        if (res.Valido)
        {
            b.AddMarkupContent(2, "<p class=\"text-success fw-semibold mb-2\"><i class=\"bi bi-check-circle\"></i> Certificado válido</p>\r\n                    ");
            b.OpenElement(3, "p");
            b.AddAttribute(4, "class", "mb-1");
            b.OpenElement(5, "strong");
            b.AddContent(6, res.EstudianteNombre);
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(7, "\r\n                    ");
            b.OpenElement(8, "p");
            b.AddAttribute(9, "class", "small text-muted mb-1");
            b.AddContent(10, res.CursoNombre);
            b.CloseElement();

            if (res.FechaEmision.HasValue)
            {
                b.OpenElement(11, "p");
                b.AddAttribute(12, "class", "small mb-0");
                b.AddContent(13, "Emitido: ");
                b.AddContent(14, res.FechaEmision.Value.ToLocalTime().ToString("dd MMM yyyy"));
                b.CloseElement();
            }
        }
        else
        {
            b.OpenElement(15, "p");
            b.AddAttribute(16, "class", "text-danger mb-0");
            b.AddContent(17, res.Mensaje ?? "Certificado no válido o no encontrado.");
            b.CloseElement();
        }

        b.CloseElement();
    }

    /// <summary>
    /// Runs every time parameters are set, so navigating to a route with a different code verifies
    /// again. A blank or missing Codigo leaves the typed code alone and triggers no call.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!string.IsNullOrWhiteSpace(Codigo))
        {
            codigo = Codigo;
            await Verificar();
        }
    }

    private async Task Verificar()
    {
        // A blank or whitespace-only code returns silently, without setting an error.
        if (string.IsNullOrWhiteSpace(codigo)) return;
        loading = true;
        error = null;
        // Cleared before the call so a stale result is hidden while waiting. After an ApiException
        // it stays null and only the message is shown.
        resultado = null;
        try
        {
            resultado = await Api.VerificarCertificadoAsync(codigo.Trim());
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
}

/*
 * Renders a page that takes an email address and asks AuthService to send a new account-activation
 * email. Everything sits inside AuthGate with AllowAnonymous passed as true. Inside it the page
 * shows either the email form or, once a request has succeeded, the returned message and a link to
 * /login. Enviar sets the fields that BuildRenderTree reads: loading drives the button, enviado
 * switches the view, and error or mensaje feed the PeAlert components.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using telmerix.Components.Layout;
using telmerix.Components.Shared;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Layout(typeof(AuthLayout))]
[Route("/reenviar-verificacion")]
public class ResendVerification : ComponentBase
{
    /// <summary>
    /// Bound model for EditForm: the InputText writes Email through ValueChanged, and Enviar reads
    /// it when the form is submitted.
    /// </summary>
    private readonly EmailForm _form = new();
    private bool loading;
    private bool enviado;
    private string? error;
    private string? mensaje;

    [Inject]
    private AuthService Auth { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddComponentParameter(1, "AllowAnonymous", true);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(gate =>
        {
            gate.AddMarkupContent(3, "<div class=\"pe-login-header\"><h1>Reenviar verificación</h1>\r\n        <p class=\"text-muted\">Correo de activación de cuenta</p></div>");
            // Once enviado is true, the early return means the form is never rendered again,
            // leaving only the success alert and the login link.
            if (enviado)
            {
                gate.OpenComponent<PeAlert>(4);
                gate.AddComponentParameter(5, "Message", mensaje);
                gate.AddComponentParameter(6, "Type", "success");
                gate.CloseComponent();
                gate.AddMarkupContent(7, "\r\n        ");
                gate.AddMarkupContent(8, "<a href=\"/login\" class=\"btn pe-btn-primary w-100 mt-2\">Volver al login</a>");
                return;
            }

            gate.OpenComponent<EditForm>(9);
            gate.AddComponentParameter(10, "Model", _form);
            gate.AddComponentParameter(11, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Enviar));
            gate.AddAttribute(12, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenElement(13, "div");
                form.AddAttribute(14, "class", "mb-3");
                form.AddMarkupContent(15, "<label class=\"form-label\">Correo</label>\r\n                ");
                form.OpenComponent<InputText>(16);
                form.AddComponentParameter(17, "class", "form-control pe-input");
                form.AddComponentParameter(18, "type", "email");
                // Value, ValueChanged and ValueExpression together make the two-way binding.
                // ValueExpression lets the EditContext identify the Email field for validation
                // state.
                form.AddComponentParameter(19, "Value", _form.Email);
                form.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _form.Email = value));
                form.AddComponentParameter(21, "ValueExpression", (Expression<Func<string>>)(() => _form.Email));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(22, "\r\n            ");
                form.OpenComponent<PeAlert>(23);
                form.AddComponentParameter(24, "Message", error);
                form.CloseComponent();
                form.AddMarkupContent(25, "\r\n            ");
                form.OpenElement(26, "button");
                form.AddAttribute(27, "class", "btn pe-btn-primary w-100");
                // While a request is in flight the button is disabled and reads Enviando…, so the
                // user sees progress.
                form.AddAttribute(28, "disabled", loading);
                form.AddContent(29, loading ? "Enviando…" : "Reenviar");
                form.CloseElement();
            }));
            gate.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs only after EditForm reports a valid submit. Blazor re-renders when the awaited call
    /// yields and again when the handler finishes, so the loading state is visible during the
    /// request. The finally block clears it on every path.
    /// </summary>
    private async Task Enviar()
    {
        loading = true;
        try
        {
            var r = await Auth.ResendVerificationAsync(_form.Email.Trim());
            mensaje = r.Mensaje;
            enviado = true;
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { loading = false; }
    }

    private class EmailForm { public string Email { get; set; } = ""; }
}

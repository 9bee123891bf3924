/*
 * Shows a password-recovery form that takes an email address and asks AuthService to send a reset
 * link; AuthGate is told to allow anonymous users. The render switches on enviado. While it is
 * false, an EditForm is bound to a private EmailForm model. Once it is true, the server's message
 * appears as a success alert with a link back to /login. Enviar runs only on a valid submit, trims
 * the address, and stores either the reply message or the ApiException text.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using telmerix.Components.Layout;
using telmerix.Components.Shared;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/olvide-contrasena")]
[Layout(typeof(AuthLayout))]
public class ForgotPassword : ComponentBase
{
    private bool loading;
    private bool enviado;
    private string? error;
    private string? mensaje;
    /// <summary>
    /// One readonly instance is passed as Model on every render, so EditForm keeps working with the
    /// same object.
    /// </summary>
    private readonly EmailForm _form = new();

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private AuthService Auth { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddComponentParameter(1, "AllowAnonymous", true);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderContenido);
        builder.CloseComponent();
    }

    private void RenderContenido(RenderTreeBuilder b)
    {
        b.AddMarkupContent(3, "<div class=\"pe-login-header\"><h1>Recuperar contraseña</h1>\r\n        <p class=\"text-muted\">Te enviaremos un enlace a tu correo</p></div>");

        if (enviado)
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "pe-glass-card");
            b.OpenComponent<PeAlert>(6);
            b.AddComponentParameter(7, "Message", mensaje);
            b.AddComponentParameter(8, "Type", "success");
            b.CloseComponent();
            b.AddMarkupContent(9, "\r\n            ");
            b.AddMarkupContent(10, "<a href=\"/login\" class=\"btn pe-btn-primary w-100 mt-2\">Volver al login</a>");
            b.CloseElement();
        }
        else
        {
            b.OpenComponent<EditForm>(11);
            b.AddComponentParameter(12, "Model", _form);
            b.AddComponentParameter(13, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Enviar));
            // The EditContext argument is ignored; every call returns the same fragment, which
            // reads and writes _form directly.
            b.AddAttribute(14, "ChildContent", (RenderFragment<EditContext>)(context => RenderFormulario));
            b.CloseComponent();
        }

        // Rendered in both states, so the success card and this footer each offer a link to
        // /login.
        b.AddMarkupContent(32, "<p class=\"small text-center mt-3\"><a href=\"/login\">Volver al login</a></p>");
    }

    private void RenderFormulario(RenderTreeBuilder b)
    {
        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "mb-3");
        b.AddMarkupContent(17, "<label class=\"form-label\">Correo registrado</label>\r\n                ");
        b.OpenComponent<InputText>(18);
        b.AddComponentParameter(19, "class", "form-control pe-input");
        b.AddComponentParameter(20, "type", "email");
        b.AddComponentParameter(21, "Value", _form.Email);
        // The handler writes typed text back into the model, and ValueExpression tells InputText
        // which field it edits, as EditForm input components require.
        b.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valor) => { _form.Email = valor; }));
        b.AddComponentParameter(23, "ValueExpression", (Expression<Func<string>>)(() => _form.Email));
        b.CloseComponent();
        b.CloseElement();

        b.AddMarkupContent(24, "\r\n            ");
        b.OpenComponent<PeAlert>(25);
        b.AddComponentParameter(26, "Message", error);
        b.CloseComponent();

        b.AddMarkupContent(27, "\r\n            ");
        // The button has no type attribute, so inside the form it acts as a submit button and
        // triggers OnValidSubmit, which calls Enviar.
        b.OpenElement(28, "button");
        b.AddAttribute(29, "class", "btn pe-btn-primary w-100");
        b.AddAttribute(30, "disabled", loading);
        b.AddContent(31, loading ? "Enviando…" : "Enviar enlace");
        b.CloseElement();
    }

    private async Task Enviar()
    {
        loading = true;
        error = null;
        try
        {
            // The address is trimmed, so pasted surrounding spaces are not sent to the server.
            var r = await Auth.ForgotPasswordAsync(_form.Email.Trim());
            mensaje = r.Mensaje;
            // Set only after a successful reply, so on ApiException the form stays visible with
            // the error alert filled in.
            enviado = true;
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

    private sealed class EmailForm
    {
        public string Email { get; set; } = "";
    }
}

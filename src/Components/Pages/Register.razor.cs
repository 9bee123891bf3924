/*
 * Student sign-up page. A form bound field by field to a RegisterRequestDto collects name,
 * surname, username, email and password. A valid submit calls Registrar, which sends a trimmed
 * copy through AuthService. On success the server's message, or a fallback, is stored in mensaje,
 * and from then on the page renders a success card with a login link instead of the form. On an
 * API error the message appears above the submit button and the form stays editable.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using telmerix.Components.Layout;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/register")]
[Layout(typeof(AuthLayout))]
public class Register : ComponentBase
{
    private bool loading;
    private string? error;
    private string? mensaje;
    /// <summary>
    /// Form model that the EditForm validates and the inputs write into. It is never sent as is,
    /// since Registrar builds a trimmed copy.
    /// </summary>
    private readonly RegisterRequestDto _form = new();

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
        b.AddMarkupContent(3, "<div class=\"pe-login-header\"><h1>Crear cuenta</h1>\r\n        <p class=\"text-muted\">Cuenta de estudiante</p></div>");

        // Once registration has succeeded the method returns here, so neither the form nor the 'Ya
        // tengo cuenta' link is rendered any more.
        if (mensaje != null)
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "pe-glass-card");
            b.OpenComponent<PeAlert>(6);
            b.AddComponentParameter(7, "Message", mensaje);
            b.AddComponentParameter(8, "Type", "success");
            b.CloseComponent();
            b.AddMarkupContent(9, "<a href=\"/login\" class=\"btn pe-btn-primary w-100 mt-2\">Iniciar sesión</a>");
            b.CloseElement();
            return;
        }

        b.OpenComponent<EditForm>(10);
        b.AddComponentParameter(11, "Model", _form);
        b.AddComponentParameter(12, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Registrar));
        b.AddAttribute(13, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            Campo(form, 14, "Nombre", "text", _form.Nombre, v => _form.Nombre = v, () => _form.Nombre);
            Campo(form, 15, "Apellido", "text", _form.Apellido, v => _form.Apellido = v, () => _form.Apellido);
            Campo(form, 16, "Usuario", "text", _form.Username, v => _form.Username = v, () => _form.Username);
            Campo(form, 17, "Correo", "email", _form.Email, v => _form.Email = v, () => _form.Email);
            Campo(form, 18, "Contraseña", "password", _form.Password, v => _form.Password = v, () => _form.Password);

            form.AddMarkupContent(19, "<p class=\"small text-muted\">Al crear tu cuenta aceptas los <a href=\"/legal/terminos\">Términos</a> y la <a href=\"/legal/privacidad\">Privacidad</a>.</p>");
            form.OpenComponent<PeAlert>(20);
            form.AddComponentParameter(21, "Message", error);
            form.CloseComponent();
            // With no type attribute the button defaults to submit inside the form, which makes
            // EditForm validate and then raise OnValidSubmit.
            form.OpenElement(22, "button");
            form.AddAttribute(23, "class", "btn pe-btn-primary w-100 mt-2");
            // Disabled while a request is in flight, so the button cannot be clicked again until
            // the request ends.
            form.AddAttribute(24, "disabled", loading);
            form.AddContent(25, loading ? "Creando…" : "Crear cuenta");
            form.CloseElement();
        }));
        b.CloseComponent();

        b.AddMarkupContent(26, "<p class=\"small text-center mt-3\"><a href=\"/login\">Ya tengo cuenta</a></p>");
    }

    /// <summary>
    /// Renders one labelled InputText inside its own region. ValueChanged writes the typed text
    /// back through asignar. InputText requires ValueExpression and uses it to identify the model
    /// field for validation.
    /// </summary>
    private void Campo(RenderTreeBuilder b, int sequence, string etiqueta, string tipo, string valor,
        Action<string> asignar, Expression<Func<string>> expresion)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "mb-3");
        b.OpenElement(2, "label");
        b.AddAttribute(3, "class", "form-label");
        b.AddContent(4, etiqueta);
        b.CloseElement();
        b.OpenComponent<InputText>(5);
        b.AddComponentParameter(6, "class", "form-control pe-input");
        b.AddComponentParameter(7, "type", tipo);
        b.AddComponentParameter(8, "Value", valor);
        b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, asignar));
        b.AddComponentParameter(10, "ValueExpression", expresion);
        b.CloseComponent();
        b.CloseElement();
        b.CloseRegion();
    }

    private async Task Registrar()
    {
        loading = true;
        error = null;
        try
        {
            // Name, surname, username and email are trimmed before sending, so ' ana ' becomes
            // 'ana'. The password is sent exactly as typed.
            var r = await Auth.RegisterAsync(new RegisterRequestDto
            {
                Nombre = _form.Nombre.Trim(),
                Apellido = _form.Apellido.Trim(),
                Username = _form.Username.Trim(),
                Email = _form.Email.Trim(),
                Password = _form.Password
            });
            // Falls back to a fixed text when the server returns no message.
            mensaje = r.Mensaje ?? "Cuenta creada.";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Reset in finally so the button comes back after both success and failure.
            loading = false;
        }
    }
}

/*
 * Renders the sign-in form and sends the user to /panel once a login succeeds, or at once if they
 * are already signed in. Form fields are bound two-way to a private LoginForm. EditForm calls
 * Entrar only on a valid submit, and Entrar passes the credentials to AuthService and keeps the
 * loading and error flags that the button and alert read. Links to registration, password
 * recovery, the legal pages and, when the settings allow it, the server URL page sit below the
 * form.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Layout;
using telmerix.Components.Shared;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Layout(typeof(AuthLayout))]
[Route("/login")]
public class Login : ComponentBase
{
    [Inject] private ApiSettings Settings { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    /// <summary>
    /// A single instance lives for the component's lifetime. EditForm is given it as Model, and the
    /// inputs write into it on each change.
    /// </summary>
    private readonly LoginForm _form = new();
    private bool loading;
    private string? error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddComponentParameter(1, "AllowAnonymous", true);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(3, "<div class=\"pe-login-header\"><img src=\"images/logo_zenvario.png\" alt=\"ZenvaRio\" class=\"pe-login-logo-img\" width=\"72\" height=\"72\">\r\n        <h1>ZenvaRio</h1>\r\n        <p class=\"text-muted\">Estudiante · Docente · Administrador</p></div>\r\n\r\n    ");

            content.OpenComponent<EditForm>(4);
            content.AddComponentParameter(5, "Model", _form);
            // EditForm runs validation first and only invokes Entrar when the model passes.
            content.AddComponentParameter(6, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Entrar));
            content.AddAttribute(7, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenElement(8, "div");
                form.AddAttribute(9, "class", "mb-3");
                form.AddMarkupContent(10, "<label class=\"form-label\">Usuario o correo</label>\r\n            ");
                form.OpenComponent<InputText>(11);
                form.AddComponentParameter(12, "class", "form-control pe-input");
                form.AddComponentParameter(13, "autocomplete", "username");
                form.AddComponentParameter(14, "placeholder", "usuario o correo@ejemplo.com");
                // Value, ValueChanged and ValueExpression together are what @bind-Value expands
                // to. The expression tells EditContext which field this input belongs to.
                form.AddComponentParameter(15, "Value", _form.Username);
                form.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _form.Username = value));
                form.AddComponentParameter(17, "ValueExpression", (Expression<Func<string>>)(() => _form.Username));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(18, "\r\n        ");

                form.OpenElement(19, "div");
                form.AddAttribute(20, "class", "mb-3");
                form.AddMarkupContent(21, "<label class=\"form-label\">Contraseña</label>\r\n            ");
                form.OpenComponent<InputText>(22);
                form.AddComponentParameter(23, "type", "password");
                form.AddComponentParameter(24, "class", "form-control pe-input");
                form.AddComponentParameter(25, "autocomplete", "current-password");
                form.AddComponentParameter(26, "Value", _form.Password);
                form.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _form.Password = value));
                form.AddComponentParameter(28, "ValueExpression", (Expression<Func<string>>)(() => _form.Password));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(29, "\r\n        ");

                form.OpenComponent<PeAlert>(30);
                form.AddComponentParameter(31, "Message", error);
                form.CloseComponent();
                form.AddMarkupContent(32, "\r\n        ");

                // This button has no type attribute, so inside the form it acts as the submit
                // button and triggers OnValidSubmit.
                form.OpenElement(33, "button");
                form.AddAttribute(34, "class", "btn pe-btn-primary w-100 mt-2");
                // Disabled while Entrar runs, which blocks a second submit and shows the Entrando…
                // label.
                form.AddAttribute(35, "disabled", loading);
                form.AddContent(36, loading ? "Entrando…" : "Iniciar sesión");
                form.CloseElement();
            }));
            content.CloseComponent();

            content.AddMarkupContent(37, "\r\n\r\n    ");
            content.AddMarkupContent(38, "<p class=\"small text-muted text-center mt-3 mb-1\"><a href=\"/register\">Crear cuenta</a> ·\r\n        <a href=\"/olvide-contrasena\">¿Olvidaste tu contraseña?</a></p>\r\n    ");

            content.OpenElement(39, "p");
            content.AddAttribute(40, "class", "small text-center mt-2 mb-0 pe-legal-footer");
            content.OpenElement(41, "a");
            content.AddAttribute(42, "href", "/legal/terminos");
            // Stopping the browser's default navigation lets NavigationManager handle the link
            // inside the app, while the href still works for opening in a new tab.
            content.AddEventPreventDefaultAttribute(43, "onclick", true);
            content.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/legal/terminos")));
            content.AddMarkupContent(45, "Términos");
            content.CloseElement();
            content.AddMarkupContent(46, " ·\r\n        ");
            content.OpenElement(47, "a");
            content.AddAttribute(48, "href", "/legal/privacidad");
            content.AddEventPreventDefaultAttribute(49, "onclick", true);
            content.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/legal/privacidad")));
            content.AddContent(51, "Privacidad");
            content.CloseElement();
            content.CloseElement();

            // The server URL link appears only when ApiSettings allows the base URL to be edited.
            if (Settings.CanEditBaseUrl)
            {
                content.AddMarkupContent(52, "<p class=\"small text-muted text-center mb-0\"><a href=\"/ajustes\">Configurar URL del servidor</a></p>");
            }
        }));
        builder.CloseComponent();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // This check runs only after the first render, so a user who already has a session sees
        // the form for a moment before being sent to /panel.
        if (firstRender && Auth.IsAuthenticated)
            Nav.NavigateTo("/panel", replace: true);
    }

    private async Task Entrar()
    {
        loading = true;
        error = null;
        try
        {
            // Only the username is trimmed. The password is sent exactly as typed, because spaces
            // can be part of it.
            await Auth.LoginAsync(_form.Username.Trim(), _form.Password);
            // replace: true puts /panel in place of /login in history, so Back does not return to
            // the login form.
            Nav.NavigateTo("/panel", replace: true);
        }
        catch (ApiException ex)
        {
            // Only ApiException is shown to the user. Any other exception still clears loading in
            // the finally block and then propagates.
            error = ex.Message;
        }
        finally
        {
            loading = false;
        }
    }

    private sealed class LoginForm
    {
        /// <summary>
        /// Both fields default to an empty string, so Trim in Entrar has a value to work on even if
        /// the user never types.
        /// </summary>
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
}

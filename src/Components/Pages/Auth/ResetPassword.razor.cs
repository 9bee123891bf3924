/*
 * Renders a password-reset page that takes a token and a new password and submits them through
 * AuthService. OnInitialized runs before the first render and copies the token query parameter
 * into the form, so a link that carries it opens with the field already filled. BuildRenderTree
 * reads the loading, exito and error fields that Restablecer sets. The form is shown until a reset
 * succeeds, after which a fixed success alert and a link to /login replace it.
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
[Route("/restablecer-contrasena")]
public class ResetPassword : ComponentBase
{
    /// <summary>
    /// Shared model: OnInitialized may write Token, the two InputText fields write Token and
    /// Password, and Restablecer reads both.
    /// </summary>
    private readonly ResetForm _form = new();
    private bool loading;
    private bool exito;
    private string? error;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private AuthService Auth { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddComponentParameter(1, "AllowAnonymous", true);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(gate =>
        {
            gate.AddMarkupContent(3, "<div class=\"pe-login-header\"><h1>Nueva contraseña</h1>\r\n        <p class=\"text-muted\">Ingresa el token del correo y tu nueva clave</p></div>");
            // After success the early return skips the EditForm entirely, leaving only the card
            // with the alert and the login link.
            if (exito)
            {
                gate.OpenElement(4, "div");
                gate.AddAttribute(5, "class", "pe-glass-card");
                gate.OpenComponent<PeAlert>(6);
                gate.AddComponentParameter(7, "Message", "Contraseña actualizada. Ya puedes iniciar sesión.");
                gate.AddComponentParameter(8, "Type", "success");
                gate.CloseComponent();
                gate.AddMarkupContent(9, "\r\n            ");
                gate.AddMarkupContent(10, "<a href=\"/login\" class=\"btn pe-btn-primary w-100 mt-2\">Ir al login</a>");
                gate.CloseElement();
                return;
            }

            gate.OpenComponent<EditForm>(11);
            gate.AddComponentParameter(12, "Model", _form);
            gate.AddComponentParameter(13, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Restablecer));
            gate.AddAttribute(14, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenElement(15, "div");
                form.AddAttribute(16, "class", "mb-2");
                form.AddMarkupContent(17, "<label class=\"form-label small\">Token del correo</label>\r\n                ");
                form.OpenComponent<InputText>(18);
                form.AddComponentParameter(19, "class", "form-control pe-input");
                // Because this binding reads _form.Token, a token set by OnInitialized shows in
                // the field on first render.
                form.AddComponentParameter(20, "Value", _form.Token);
                form.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _form.Token = value));
                form.AddComponentParameter(22, "ValueExpression", (Expression<Func<string>>)(() => _form.Token));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(23, "\r\n            ");
                form.OpenElement(24, "div");
                form.AddAttribute(25, "class", "mb-3");
                form.AddMarkupContent(26, "<label class=\"form-label small\">Nueva contraseña</label>\r\n                ");
                form.OpenComponent<InputText>(27);
                // Rendering the input with type password makes the browser mask what is typed.
                form.AddComponentParameter(28, "type", "password");
                form.AddComponentParameter(29, "class", "form-control pe-input");
                form.AddComponentParameter(30, "Value", _form.Password);
                form.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _form.Password = value));
                form.AddComponentParameter(32, "ValueExpression", (Expression<Func<string>>)(() => _form.Password));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(33, "\r\n            ");
                form.OpenComponent<PeAlert>(34);
                form.AddComponentParameter(35, "Message", error);
                form.CloseComponent();
                form.AddMarkupContent(36, "\r\n            ");
                form.OpenElement(37, "button");
                form.AddAttribute(38, "class", "btn pe-btn-primary w-100");
                // The button is disabled and reads Guardando… while Restablecer awaits the
                // service.
                form.AddAttribute(39, "disabled", loading);
                form.AddContent(40, loading ? "Guardando…" : "Restablecer");
                form.CloseElement();
            }));
            gate.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Parses the query of the current address by hand. The leading ? is dropped and pairs are
        // split on &, with empty pieces skipped, so "?&token=x" still yields one pair.
        foreach (var p in Nav.ToAbsoluteUri(Nav.Uri).Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting into at most two parts keeps any = inside the value, so "token=ab=cd"
            // gives "ab=cd". A pair with no = has length 1 and is ignored. If token appears more
            // than once, the last occurrence wins. UnescapeDataString turns %2B into + but leaves
            // a literal + unchanged.
            var kv = p.Split('=', 2);
            if (kv.Length == 2 && kv[0] == "token") _form.Token = Uri.UnescapeDataString(kv[1]);
        }
    }

    private async Task Restablecer()
    {
        // Clearing error first removes the message left by a previous failed attempt before the
        // new request starts.
        loading = true; error = null;
        try
        {
            // The token is trimmed but the password is sent exactly as typed, so leading or
            // trailing spaces stay part of the new password. Only ApiException becomes alert text.
            // Other exceptions propagate after finally resets loading.
            await Auth.ResetPasswordAsync(_form.Token.Trim(), _form.Password);
            exito = true;
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { loading = false; }
    }

    private class ResetForm { public string Token { get; set; } = ""; public string Password { get; set; } = ""; }
}

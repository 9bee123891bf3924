/*
 * Renders one form that either creates a user or edits an existing one, depending on whether the
 * route supplied UsuarioId. OnParametersSetAsync fills the role list and, in edit mode, the form
 * fields from the API. Change binders on the inputs write back into private fields, and Guardar
 * reads those fields to build the request. Create mode sends all fields as one object, while edit
 * mode sends a dictionary that includes the password only when one was typed. A successful save
 * navigates back to the user list; an ApiException is shown through PeAlert and keeps the admin on
 * the form.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;
namespace telmerix.Components.Pages;
/// <summary>
/// The 'nuevo' route carries no UsuarioId, so the parameter keeps its default of 0, which EsNuevo
/// reads as create mode; the int constraint on the second route keeps non-numeric ids from
/// matching.
/// </summary>
[Route("/admin/usuarios/nuevo")]
[Route("/admin/usuarios/{UsuarioId:int}/editar")]
public class AdminUsuarioEditar : ComponentBase
{
    [Parameter] public int UsuarioId { get; set; }
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;
    /// <summary>
    /// Reloaded on every parameter set; the select renders one option per entry, so it has no
    /// options until that load finishes.
    /// </summary>
    private List<RolDto> roles = new();
    private string nombre = "", apellido = "", email = "", username = "", password = "";
    /// <summary>
    /// 0 means no role picked yet; OnParametersSetAsync then defaults it to the first listed role.
    /// </summary>
    private int rolId;
    /// <summary>
    /// guardando is true while a save request is in flight and disables the Guardar button once the
    /// page re-renders; activo is only editable through the checkbox shown in edit mode.
    /// </summary>
    private bool activo = true, guardando;
    private string? error;
    private bool EsNuevo => UsuarioId == 0;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The whole form is passed to AuthGate as its ChildContent fragment; sequence numbers are
        // fixed per source position so the renderer can diff successive renders.
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenElement(2, "section");
            page.AddAttribute(3, "class", "pe-page");

            page.OpenElement(4, "button");
            page.AddAttribute(5, "type", "button");
            page.AddAttribute(6, "class", "btn btn-link pe-back-btn mb-2");
            page.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/admin/usuarios")));
            page.AddMarkupContent(8, "<i class=\"bi bi-arrow-left\"></i> Usuarios\r\n        ");
            page.CloseElement();
            page.AddMarkupContent(9, "\r\n        ");

            page.OpenElement(10, "h1");
            page.AddAttribute(11, "class", "h5 mb-3");
            page.AddContent(12, EsNuevo ? "Nuevo usuario" : "Editar usuario");
            page.CloseElement();
            page.AddMarkupContent(13, "\r\n        ");

            page.OpenElement(14, "div");
            page.AddAttribute(15, "class", "pe-glass-card");

            page.OpenElement(16, "div");
            page.AddAttribute(17, "class", "mb-2");
            page.AddMarkupContent(18, "<label class=\"form-label\">Nombre</label>\r\n                ");
            page.OpenElement(19, "input");
            page.AddAttribute(20, "class", "form-control pe-input");
            // Each input pairs a formatted value attribute with an onchange binder that writes the
            // entered text back into its field. SetUpdatesAttributeName tells the renderer that
            // the event changes 'value', so the DOM and the field stay in step. Fields update on
            // change, not on each keystroke.
            page.AddAttribute(21, "value", BindConverter.FormatValue(nombre));
            page.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => nombre = value, nombre));
            page.SetUpdatesAttributeName("value");
            page.CloseElement();
            page.CloseElement();
            page.AddMarkupContent(23, "\r\n            ");

            page.OpenElement(24, "div");
            page.AddAttribute(25, "class", "mb-2");
            page.AddMarkupContent(26, "<label class=\"form-label\">Apellido</label>\r\n                ");
            page.OpenElement(27, "input");
            page.AddAttribute(28, "class", "form-control pe-input");
            page.AddAttribute(29, "value", BindConverter.FormatValue(apellido));
            page.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => apellido = value, apellido));
            page.SetUpdatesAttributeName("value");
            page.CloseElement();
            page.CloseElement();
            page.AddMarkupContent(31, "\r\n            ");

            page.OpenElement(32, "div");
            page.AddAttribute(33, "class", "mb-2");
            page.AddMarkupContent(34, "<label class=\"form-label\">Email</label>\r\n                ");
            page.OpenElement(35, "input");
            page.AddAttribute(36, "type", "email");
            page.AddAttribute(37, "class", "form-control pe-input");
            page.AddAttribute(38, "value", BindConverter.FormatValue(email));
            page.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => email = value, email));
            page.SetUpdatesAttributeName("value");
            page.CloseElement();
            page.CloseElement();
            page.AddMarkupContent(40, "\r\n            ");

            page.OpenElement(41, "div");
            page.AddAttribute(42, "class", "mb-2");
            page.AddMarkupContent(43, "<label class=\"form-label\">Usuario</label>\r\n                ");
            page.OpenElement(44, "input");
            page.AddAttribute(45, "class", "form-control pe-input");
            page.AddAttribute(46, "value", BindConverter.FormatValue(username));
            page.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => username = value, username));
            page.SetUpdatesAttributeName("value");
            page.CloseElement();
            page.CloseElement();
            page.AddMarkupContent(48, "\r\n            ");

            page.OpenElement(49, "div");
            page.AddAttribute(50, "class", "mb-2");
            page.AddMarkupContent(51, "<label class=\"form-label\">Rol</label>\r\n                ");
            page.OpenElement(52, "select");
            page.AddAttribute(53, "class", "form-select pe-input");
            // Option values are role ids, and the binder parses the chosen string back to int; for
            // example, picking the option with value '3' sets rolId to 3.
            page.AddAttribute(54, "value", BindConverter.FormatValue(rolId));
            page.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => rolId = value, rolId));
            page.SetUpdatesAttributeName("value");
            foreach (var rol in roles)
            {
                page.OpenElement(56, "option");
                page.AddAttribute(57, "value", rol.Id);
                page.AddContent(58, rol.Nombre);
                page.CloseElement();
            }
            page.CloseElement();
            page.CloseElement();

            // Create mode shows a plain password field; edit mode shows an optional replacement
            // password plus the active checkbox, since a new user is always sent as active.
            if (EsNuevo)
            {
                page.OpenElement(59, "div");
                page.AddAttribute(60, "class", "mb-2");
                page.AddMarkupContent(61, "<label class=\"form-label\">Contraseña</label>\r\n                    ");
                page.OpenElement(62, "input");
                page.AddAttribute(63, "type", "password");
                page.AddAttribute(64, "class", "form-control pe-input");
                page.AddAttribute(65, "value", BindConverter.FormatValue(password));
                page.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => password = value, password));
                page.SetUpdatesAttributeName("value");
                page.CloseElement();
                page.CloseElement();
            }
            else
            {
                page.OpenElement(67, "div");
                page.AddAttribute(68, "class", "mb-2");
                page.AddMarkupContent(69, "<label class=\"form-label\">Nueva contraseña (opcional)</label>\r\n                    ");
                page.OpenElement(70, "input");
                page.AddAttribute(71, "type", "password");
                page.AddAttribute(72, "class", "form-control pe-input");
                // password is never loaded from the server, so in edit mode this field starts
                // blank and stays blank unless the admin types a new one.
                page.AddAttribute(73, "value", BindConverter.FormatValue(password));
                page.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => password = value, password));
                page.SetUpdatesAttributeName("value");
                page.CloseElement();
                page.CloseElement();
                page.AddMarkupContent(75, "\r\n                ");

                page.OpenElement(76, "div");
                page.AddAttribute(77, "class", "form-check mb-2");
                page.OpenElement(78, "input");
                page.AddAttribute(79, "class", "form-check-input");
                page.AddAttribute(80, "type", "checkbox");
                page.AddAttribute(81, "id", "uActivo");
                // The checkbox binds through 'checked' rather than 'value', so the bool binder
                // receives the checked state.
                page.AddAttribute(82, "checked", BindConverter.FormatValue(activo));
                page.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => activo = value, activo));
                page.SetUpdatesAttributeName("checked");
                page.CloseElement();
                page.AddMarkupContent(84, "\r\n                    ");
                page.AddMarkupContent(85, "<label class=\"form-check-label\" for=\"uActivo\">Activo</label>");
                page.CloseElement();
            }

            // PeAlert receives the last ApiException message, or null after Guardar clears it at
            // the start of a save.
            page.OpenComponent<PeAlert>(86);
            page.AddComponentParameter(87, "Message", error);
            page.CloseComponent();
            page.AddMarkupContent(88, "\r\n            ");

            page.OpenElement(89, "button");
            page.AddAttribute(90, "type", "button");
            page.AddAttribute(91, "class", "btn pe-btn-primary btn-sm");
            // The disabled state reflects guardando at render time.
            page.AddAttribute(92, "disabled", guardando);
            page.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
            page.AddContent(94, "Guardar");
            page.CloseElement();

            page.CloseElement();
            page.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on first load and again whenever route parameters change. Roles load first so the
    /// select has options. The default role applies only while rolId is still 0, and in edit mode
    /// the loaded user's own RolId then overwrites it. An ApiException from either call skips the
    /// remaining steps and becomes the error.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        try
        {
            roles = await Api.ListarRolesAsync();
            if (rolId == 0 && roles.Any()) rolId = roles.First().Id;
            if (!EsNuevo)
            {
                // For example, UsuarioId 7 fetches user 7 and copies its fields into the form
                // state, replacing whatever the inputs held.
                var u = await Api.ObtenerUsuarioAsync(UsuarioId);
                nombre = u.Nombre; apellido = u.Apellido; email = u.Email; username = u.Username;
                rolId = u.RolId; activo = u.Activo;
            }
        }
        catch (ApiException ex) { error = ex.Message; }
    }

    private async Task Guardar()
    {
        // The old error is cleared before the call, so a message from an earlier failure
        // disappears while saving; the finally block re-enables the button on both success and
        // failure.
        guardando = true; error = null;
        try
        {
            // The create payload uses the snake_case key rol_id and always sends activo = true,
            // whatever the activo field holds.
            if (EsNuevo)
                await Api.CrearUsuarioAsync(new { nombre, apellido, email, username, rol_id = rolId, password, activo = true });
            else
            {
                // A dictionary is used in edit mode so the password key can be added or left out
                // depending on the input.
                var cambios = new Dictionary<string, object?>
                {
                    ["nombre"] = nombre,
                    ["apellido"] = apellido,
                    ["email"] = email,
                    ["username"] = username,
                    ["rol_id"] = rolId,
                    ["activo"] = activo,
                };
                // An empty password leaves the key out of the request entirely, so the update
                // carries no password change; typing 'x' adds password = 'x'.
                if (!string.IsNullOrEmpty(password)) cambios["password"] = password;
                await Api.ActualizarUsuarioAsync(UsuarioId, cambios);
            }
            // This line is reached only when the API call did not throw, so a failed save keeps
            // the admin on the form with the error shown.
            Nav.NavigateTo("/admin/usuarios");
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { guardando = false; }
    }
}

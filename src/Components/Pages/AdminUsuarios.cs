/*
 * Lists every user returned by the API as a clickable card that links to that user's editor page.
 * The page is nested inside AuthGate and a PermisoGate given 'usuarios:leer', and the create link
 * sits inside a further PermisoGate given 'usuarios:crear'. OnInitializedAsync loads the list once
 * through Cargar. Until that finishes, loading shows a spinner in place of the cards, and an
 * ApiException is shown through PeAlert while the list stays empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;
namespace telmerix.Components.Pages;
[Route("/admin/usuarios")]
public class AdminUsuarios : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;
    private List<UsuarioAdminDto> usuarios = new();
    /// <summary>
    /// Starts true so the very first render, before Cargar completes, shows PeLoading instead of an
    /// empty list.
    /// </summary>
    private bool loading = true;
    private string? error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(gate =>
        {
            // The permission string is passed to PermisoGate as-is, with the whole page body as
            // its ChildContent.
            gate.OpenComponent<PermisoGate>(2);
            gate.AddComponentParameter(3, "Permiso", "usuarios:leer");
            gate.AddAttribute(4, "ChildContent", (RenderFragment)(page =>
            {
                page.OpenElement(5, "section");
                page.AddAttribute(6, "class", "pe-page");

                page.OpenElement(7, "div");
                page.AddAttribute(8, "class", "d-flex justify-content-between align-items-center mb-2");
                page.OpenElement(9, "button");
                page.AddAttribute(10, "type", "button");
                page.AddAttribute(11, "class", "btn btn-link pe-back-btn p-0");
                page.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/panel")));
                page.AddMarkupContent(13, "<i class=\"bi bi-arrow-left\"></i> Panel\r\n                ");
                page.CloseElement();
                page.AddMarkupContent(14, "\r\n                ");
                // The create permission wraps only the '+ Usuario' link; the back button and the
                // list sit outside this inner gate.
                page.OpenComponent<PermisoGate>(15);
                page.AddComponentParameter(16, "Permiso", "usuarios:crear");
                page.AddAttribute(17, "ChildContent", (RenderFragment)(crear =>
                {
                    crear.AddMarkupContent(18, "<a href=\"/admin/usuarios/nuevo\" class=\"btn pe-btn-primary btn-sm\">+ Usuario</a>");
                }));
                page.CloseComponent();
                page.CloseElement();
                page.AddMarkupContent(19, "\r\n            ");
                page.AddMarkupContent(20, "<h1 class=\"h5 mb-3\">Usuarios</h1>");

                // While loading, no cards render; after loading, an empty list renders nothing,
                // with no placeholder text.
                if (loading)
                {
                    page.OpenComponent<PeLoading>(21);
                    page.AddComponentParameter(22, "Text", "Cargando usuarios…");
                    page.CloseComponent();
                }
                else
                {
                    foreach (var usuario in usuarios)
                    {
                        page.OpenElement(23, "a");
                        // For example, Id 42 gives /admin/usuarios/42/editar, which matches the
                        // editor's int-constrained route.
                        page.AddAttribute(24, "href", "/admin/usuarios/" + usuario.Id.ToString() + "/editar");
                        page.AddAttribute(25, "class", "pe-glass-card mb-2 d-block text-decoration-none");
                        page.OpenElement(26, "div");
                        page.AddAttribute(27, "class", "d-flex justify-content-between align-items-start");
                        page.OpenElement(28, "div");
                        page.OpenElement(29, "strong");
                        page.AddAttribute(30, "class", "text-light");
                        page.AddContent(31, usuario.Nombre);
                        page.AddContent(32, " ");
                        page.AddContent(33, usuario.Apellido);
                        page.CloseElement();
                        page.AddMarkupContent(34, "\r\n                                ");
                        page.OpenElement(35, "div");
                        page.AddAttribute(36, "class", "small text-muted");
                        page.AddContent(37, usuario.Username);
                        page.AddMarkupContent(38, " · ");
                        page.AddContent(39, usuario.Email);
                        page.CloseElement();
                        page.CloseElement();
                        page.AddMarkupContent(40, "\r\n                            ");
                        page.OpenElement(41, "span");
                        // Inactive users get the extra pe-badge-muted class; for active users the
                        // class string ends in a space, which has no effect.
                        page.AddAttribute(42, "class", "pe-badge " + (usuario.Activo ? "" : "pe-badge-muted"));
                        page.AddContent(43, usuario.RolNombre);
                        page.CloseElement();
                        page.CloseElement();
                        page.CloseElement();
                    }
                }

                // PeAlert renders in both states, after the list, and receives null when no load
                // has failed.
                page.OpenComponent<PeAlert>(44);
                page.AddComponentParameter(45, "Message", error);
                page.CloseComponent();
                page.CloseElement();
            }));
            gate.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync() => await Cargar();
    /// <summary>
    /// loading is set before the request and cleared in finally, so the spinner goes away whether
    /// the request succeeded or threw an ApiException.
    /// </summary>
    private async Task Cargar()
    {
        loading = true;
        try { usuarios = await Api.ListarUsuariosAsync(); }
        catch (ApiException ex) { error = ex.Message; }
        finally { loading = false; }
    }
}

/*
 * Renders an admin page that lists roles fetched once from the API service when the component
 * initializes. The render tree nests the page inside AuthGate and then PermisoGate with the
 * "roles:leer" permission, passing the page as child content at each level. While the fetch runs a
 * loading component is shown. Afterwards each role becomes a card with its name, optional system
 * badge, description, permission count and a short list of permission codes. Any API error message
 * is kept in a field and handed to PeAlert.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/admin/roles")]
public class AdminRoles : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    private List<RolDto> roles = new();
    private bool loading = true;
    private string? error;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Only ApiException is caught, and its message is stored for display. The finally
            // block clears loading in every case, so after a failure the page shows an empty list
            // instead of spinning forever.
            roles = await Api.ListarRolesAsync();
        }
        catch (ApiException e) { error = e.Message; }
        finally { loading = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        // Sequence numbers stay fixed per source position because Blazor's diffing matches on
        // them. Loop iterations reuse 15–32, which works because every card has the same shape.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(gate =>
        {
            gate.OpenComponent<PermisoGate>(2);
            gate.AddComponentParameter(3, "Permiso", "roles:leer");
            gate.AddAttribute(4, "ChildContent", (RenderFragment)RenderPage);
            gate.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder b)
    {
        b.OpenElement(5, "section");
        b.AddAttribute(6, "class", "pe-page");

        b.OpenElement(7, "button");
        b.AddAttribute(8, "type", "button");
        b.AddAttribute(9, "class", "btn btn-link pe-back-btn mb-2");
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/panel")));
        b.AddMarkupContent(11, "<i class=\"bi bi-arrow-left\"></i> Panel\n");
        b.CloseElement();

        b.AddMarkupContent(12, "\n");
        b.AddMarkupContent(13, "<h1 class=\"h5 mb-3\">Roles</h1>");

        if (loading)
        {
            b.OpenComponent<PeLoading>(14);
            b.CloseComponent();
        }
        else
        {
            // An empty list renders no cards and no placeholder text.
            foreach (var rol in roles)
            {
                b.OpenElement(15, "div");
                b.AddAttribute(16, "class", "pe-glass-card mb-2");

                b.OpenElement(17, "strong");
                b.AddContent(18, rol.Nombre);
                b.CloseElement();

                if (rol.EsSistema)
                {
                    b.AddMarkupContent(19, "<span class=\"pe-badge ms-1\">Sistema</span>");
                }

                b.OpenElement(20, "div");
                b.AddAttribute(21, "class", "small text-muted");
                b.AddContent(22, rol.Descripcion);
                b.CloseElement();

                b.AddMarkupContent(23, "\n");

                b.OpenElement(24, "div");
                b.AddAttribute(25, "class", "small mt-1");
                b.AddContent(26, rol.PermisoCodigos.Count);
                b.AddContent(27, " permiso(s)");
                b.CloseElement();

                if (rol.PermisoCodigos.Any())
                {
                    b.OpenElement(28, "div");
                    b.AddAttribute(29, "class", "small text-muted mt-1");
                    b.AddAttribute(30, "style", "word-break:break-all");
                    // With 10 codes, the first 8 are joined by ", " and "…" is appended. With
                    // exactly 8 codes, no ellipsis appears.
                    b.AddContent(31, string.Join(", ", rol.PermisoCodigos.Take(8)));
                    b.AddContent(32, rol.PermisoCodigos.Count > 8 ? "…" : "");
                    b.CloseElement();
                }

                b.CloseElement();
            }
        }

        // PeAlert sits outside the loading branch, so it receives the current error in both
        // states.
        b.OpenComponent<PeAlert>(33);
        b.AddComponentParameter(34, "Message", error);
        b.CloseComponent();

        b.CloseElement();
    }
}

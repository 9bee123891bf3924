/*
 * Renders only a loading indicator at the root path. After the first render, it redirects to
 * /panel when the user is authenticated and to /login otherwise.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using telmerix.Components.Layout;
using telmerix.Components.Shared;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/")]
[Layout(typeof(AuthLayout))]
public class Index : ComponentBase
{
    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private AuthService Auth { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PeLoading>(0);
        builder.AddComponentParameter(1, "Text", "Cargando…");
        builder.CloseComponent();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender)
            return;
        // replace: true overwrites this history entry, so going back does not land on the redirect
        // page again.
        Nav.NavigateTo(Auth.IsAuthenticated ? "/panel" : "/login", forceLoad: false, replace: true);
    }
}

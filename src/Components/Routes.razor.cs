/*
 * Starts the application's routing. It shows a full-page loader until authentication has
 * initialized, then renders the router inside an error boundary. Deep links arrive two ways: a
 * pending route read once after startup, and later routes raised through
 * DeepLinkService.RouteChanged. Both navigate only for an authenticated user. The error screen's
 * retry button recovers the boundary through a captured reference.
 */
using Microsoft.AspNetCore.Components.Routing;
using telmerix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using telmerix.Components.Layout;

namespace telmerix.Components;

public class Routes : ComponentBase, IDisposable
{
    [Inject] private PushNotificationService Push { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private DeepLinkService DeepLinks { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;

    /// <summary>
    /// False until Auth.InitializeAsync completes; while false only the loader renders, so routed
    /// pages never render before auth initialization.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Assigned only by the reference capture when the boundary renders, so it stays null during
    /// the loading phase.
    /// </summary>
    private ErrorBoundary? _boundary;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_ready)
        {
            builder.AddMarkupContent(0, "<div class=\"pe-loading\" style=\"min-height:100vh\"><div class=\"pe-spinner\"></div>\r\n        <p class=\"text-muted small\">Cargando ZenvaRio…</p></div>");
            return;
        }

        builder.OpenComponent<ErrorBoundary>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(routerBuilder =>
        {
            routerBuilder.OpenComponent<Router>(3);
            routerBuilder.AddComponentParameter(4, "AppAssembly", typeof(MauiProgram).Assembly);
            // Matched routes render through RouteView with MainLayout as default; unmatched ones
            // get AuthLayout with a short message.
            routerBuilder.AddAttribute(5, "Found", (RenderFragment<RouteData>)(routeData => viewBuilder =>
            {
                viewBuilder.OpenComponent<RouteView>(6);
                viewBuilder.AddComponentParameter(7, "RouteData", routeData);
                viewBuilder.AddComponentParameter(8, "DefaultLayout", typeof(MainLayout));
                viewBuilder.CloseComponent();
            }));
            routerBuilder.AddAttribute(9, "NotFound", (RenderFragment)(layoutBuilder =>
            {
                layoutBuilder.OpenComponent<LayoutView>(10);
                layoutBuilder.AddComponentParameter(11, "Layout", typeof(AuthLayout));
                layoutBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(contentBuilder =>
                    contentBuilder.AddMarkupContent(13, "<p class=\"text-center\">Página no encontrada.</p>")));
                layoutBuilder.CloseComponent();
            }));
            routerBuilder.CloseComponent();
        }));
        builder.AddAttribute(14, "ErrorContent", (RenderFragment<Exception>)(error => errorBuilder =>
        {
            errorBuilder.OpenElement(15, "div");
            errorBuilder.AddAttribute(16, "class", "pe-glass-card m-3");
            errorBuilder.AddMarkupContent(17, "<h2 class=\"h5\">Error inesperado</h2>\r\n                ");
            errorBuilder.OpenElement(18, "p");
            errorBuilder.AddAttribute(19, "class", "small text-muted");
            errorBuilder.AddContent(20, error.Message);
            errorBuilder.CloseElement();
            errorBuilder.AddMarkupContent(21, "\r\n                ");
            errorBuilder.OpenElement(22, "button");
            errorBuilder.AddAttribute(23, "class", "btn pe-btn-primary btn-sm");
            errorBuilder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Recuperar));
            errorBuilder.AddContent(25, "Reintentar");
            errorBuilder.CloseElement();
            errorBuilder.CloseElement();
        }));
        builder.AddComponentReferenceCapture(26, r => _boundary = (ErrorBoundary)r);
        builder.CloseComponent();
    }

    /// <summary>
    /// Order matters: auth initializes before _ready lets the router render, the deep-link handler
    /// is attached before push setup awaits, and the pending link is read last, once
    /// IsAuthenticated reflects the initialized session.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Auth.InitializeAsync();
        DeepLinks.RouteChanged += OnDeepLink;
        _ready = true;
        await Push.InitializeAsync();
        NavigatePending();
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so navigation is marshalled through
    /// InvokeAsync and the returned task is discarded. Empty routes, or routes arriving while
    /// signed out, are ignored rather than stored.
    /// </summary>
    private void OnDeepLink(string route)
    {
        _ = InvokeAsync(() =>
        {
            if (Auth.IsAuthenticated && !string.IsNullOrEmpty(route))
                Nav.NavigateTo(route, forceLoad: false);
        });
    }

    private void NavigatePending()
    {
        // The pending value is read even when signed out, but navigation happens only for an
        // authenticated user with a non-empty route.
        var pending = DeepLinks.ConsumePending();
        if (Auth.IsAuthenticated && !string.IsNullOrEmpty(pending))
            Nav.NavigateTo(pending, forceLoad: false);
    }

    public void Dispose()
    {
        DeepLinks.RouteChanged -= OnDeepLink;
    }

    private void Recuperar()
    {
        // Recover clears the boundary's error so its child content renders again.
        _boundary?.Recover();
        Auth.NotifyAuthChanged();
    }
}

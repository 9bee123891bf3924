/*
 * Guards its child content behind authentication. It shows a loader until AuthService is
 * initialized. After that it renders the children, or, for protected content with no signed-in
 * user, a redirect message while it navigates to /login. It re-renders on AuthChanged and
 * re-checks after every render, so a later sign-out also sends the user to login.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using telmerix.Services;
using telmerix.Components.Shared;

namespace telmerix.Components.Shared;

public class AuthGate : ComponentBase, IDisposable
{
    [Parameter] public bool AllowAnonymous { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;

    private bool _ready;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_ready)
        {
            builder.OpenComponent<PeLoading>(0);
            builder.AddComponentParameter(1, "Text", "Iniciando sesión…");
            builder.CloseComponent();
            return;
        }

        if (!AllowAnonymous && !Auth.IsAuthenticated)
        {
            builder.OpenComponent<PeLoading>(2);
            builder.AddComponentParameter(3, "Text", "Redirigiendo al login…");
            builder.CloseComponent();
            return;
        }

        builder.AddContent(4, ChildContent);
    }

    protected override async Task OnInitializedAsync()
    {
        Auth.AuthChanged += OnAuthChanged;
        // Initialization is skipped when a user is already authenticated or a token already
        // exists.
        if (!Auth.IsAuthenticated && Auth.Token == null)
            await Auth.InitializeAsync();

        _ready = true;
        RedirectIfNeeded();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Runs after every render, including those triggered by OnAuthChanged, so losing
        // authentication at any time triggers the redirect.
        RedirectIfNeeded();
    }

    private void RedirectIfNeeded()
    {
        if (!_ready)
            return;
        if (!AllowAnonymous && !Auth.IsAuthenticated)
            Nav.NavigateTo("/login");
    }

    private void OnAuthChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Auth.AuthChanged -= OnAuthChanged;
    }
}

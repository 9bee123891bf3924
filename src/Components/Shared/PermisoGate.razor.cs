/*
 * Renders its child content only when the current user passes both optional checks, a permission
 * and a comma-separated role list; a check left null or empty always passes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Services;

namespace telmerix.Components.Shared;

public class PermisoGate : ComponentBase
{
    [Parameter] public string? Permiso { get; set; }
    [Parameter] public string? Roles { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private AuthService Auth { get; set; } = null!;

    /// <summary>
    /// Role entries are trimmed and matched case-insensitively against the user's role, so "Admin,
    /// docente" admits a user whose role is "DOCENTE"; with no user loaded, no role matches.
    /// </summary>
    private bool Visible =>
        (string.IsNullOrEmpty(Permiso) || Auth.TienePermiso(Permiso)) &&
        (string.IsNullOrEmpty(Roles) || Roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(r => string.Equals(Auth.Usuario?.Rol, r, StringComparison.OrdinalIgnoreCase)));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Visible)
            builder.AddContent(0, ChildContent);
    }
}

/*
 * Renders the administrator home panel: a greeting header with optional user-count stats, followed
 * by a grid of navigation cards. Six cards sit inside PermisoGate, so each one appears only when
 * the signed-in user holds the permission string it is given. The last two cards render for
 * everyone. The greeting name is read from AuthService at render time, and the counts come from
 * the parent through parameters, so the panel holds no state of its own and loads nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Services;

namespace telmerix.Components.Panels;

public class PanelAdmin : ComponentBase
{
    /// <summary>
    /// Total user count supplied by the parent; it also decides whether the stats block appears at
    /// all.
    /// </summary>
    [Parameter] public int UsuariosTotal { get; set; }
    /// <summary>
    /// Shown next to the total, but only when the total is positive; with UsuariosTotal 0 and
    /// UsuariosActivos 3, neither number renders.
    /// </summary>
    [Parameter] public int UsuariosActivos { get; set; }
    [Inject] private AuthService Auth { get; set; } = null!;

    /// <summary>
    /// Sequence numbers passed to the builder are fixed literals that the renderer uses to match
    /// frames between renders. Keep each one unique within its fragment, and don't compute them or
    /// renumber them casually when editing, or diffing may rebuild or mismatch elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-hero pe-fade-in");
        builder.AddMarkupContent(2, "<span class=\"pe-eyebrow\"><i class=\"bi bi-shield-check\"></i> Administración</span>\r\n    ");
        builder.OpenElement(3, "h1");
        builder.AddMarkupContent(4, "¡Hola, ");
        // Falls back to "Admin" when no user is loaded or the name is null. The panel does not
        // subscribe to auth changes, so a new name shows only when the panel re-renders.
        builder.AddContent(5, Auth.Usuario?.Nombre ?? "Admin");
        builder.AddContent(6, "!");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    ");
        builder.AddMarkupContent(8, "<p class=\"pe-hero-sub\">Gestión del sistema ZenvaRio.</p>\r\n    ");
        builder.AddMarkupContent(9, "<div class=\"pe-hero-badges\"><span class=\"pe-badge\"><i class=\"bi bi-shield-lock\"></i> Administrador</span></div>");
        // A zero or negative total hides the whole stats row, including the active count.
        if (UsuariosTotal > 0)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "pe-hero-stats");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "pe-mini-stat");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "pe-mini-val");
            builder.AddContent(16, UsuariosTotal);
            builder.CloseElement();
            builder.AddMarkupContent(17, "\r\n                ");
            builder.AddMarkupContent(18, "<div class=\"pe-mini-label\">Usuarios</div>");
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n            ");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "pe-mini-stat");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "pe-mini-val");
            builder.AddContent(24, UsuariosActivos);
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n                ");
            builder.AddMarkupContent(26, "<div class=\"pe-mini-label\">Activos</div>");
            builder.CloseElement();

            // Closes the stats row; the CloseElement after the if block closes the hero div, which
            // stays open across the conditional block.
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n\r\n");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "pe-path-grid pe-stagger mb-4");

        // Each gate receives its permission string and a child fragment holding the card link; the
        // numbers inside that fragment belong to the fragment's own frame list.
        builder.OpenComponent<PermisoGate>(30);
        builder.AddComponentParameter(31, "Permiso", "usuarios:leer");
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(gate =>
            gate.AddMarkupContent(33, "<a href=\"/admin/usuarios\" class=\"pe-path-card\"><i class=\"bi bi-people\"></i>\r\n            <span>Usuarios</span></a>")));
        builder.CloseComponent();
        builder.AddMarkupContent(34, "\r\n    ");

        builder.OpenComponent<PermisoGate>(35);
        builder.AddComponentParameter(36, "Permiso", "roles:leer");
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(gate =>
            gate.AddMarkupContent(38, "<a href=\"/admin/roles\" class=\"pe-path-card\"><i class=\"bi bi-shield-lock\"></i>\r\n            <span>Roles</span></a>")));
        builder.CloseComponent();
        builder.AddMarkupContent(39, "\r\n    ");

        builder.OpenComponent<PermisoGate>(40);
        builder.AddComponentParameter(41, "Permiso", "permisos:leer");
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(gate =>
            gate.AddMarkupContent(43, "<a href=\"/admin/permisos\" class=\"pe-path-card\"><i class=\"bi bi-key\"></i>\r\n            <span>Permisos</span></a>")));
        builder.CloseComponent();
        builder.AddMarkupContent(44, "\r\n    ");

        builder.OpenComponent<PermisoGate>(45);
        builder.AddComponentParameter(46, "Permiso", "sistema:configurar");
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(gate =>
            gate.AddMarkupContent(48, "<a href=\"/admin/configuraciones\" class=\"pe-path-card\"><i class=\"bi bi-gear\"></i>\r\n            <span>Configuraciones</span></a>")));
        builder.CloseComponent();
        builder.AddMarkupContent(49, "\r\n    ");

        builder.OpenComponent<PermisoGate>(50);
        builder.AddComponentParameter(51, "Permiso", "docente:validar:leer");
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(gate =>
            gate.AddMarkupContent(53, "<a href=\"/admin/validacion-docentes\" class=\"pe-path-card\"><i class=\"bi bi-mortarboard\"></i>\r\n            <span>Validar docentes</span></a>")));
        builder.CloseComponent();
        builder.AddMarkupContent(54, "\r\n    ");

        builder.OpenComponent<PermisoGate>(55);
        builder.AddComponentParameter(56, "Permiso", "ia:configurar");
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(gate =>
            gate.AddMarkupContent(58, "<a href=\"/admin/ia\" class=\"pe-path-card\"><i class=\"bi bi-robot\"></i>\r\n            <span>IA sistema</span></a>")));
        builder.CloseComponent();
        builder.AddMarkupContent(59, "\r\n    ");

        // These two cards are outside any PermisoGate and are always rendered, whatever the user's
        // permissions.
        builder.AddMarkupContent(60, "<a href=\"/certificados/verificar\" class=\"pe-path-card\"><i class=\"bi bi-patch-check\"></i>\r\n        <span>Verificar certificado</span></a>\r\n    ");
        builder.AddMarkupContent(61, "<a href=\"/ajustes\" class=\"pe-path-card\"><i class=\"bi bi-sliders\"></i>\r\n        <span>Servidor API</span></a>");
        builder.CloseElement();
    }
}

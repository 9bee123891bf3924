/*
 * Main app layout: a static top bar, the routed page in the main area, and a bottom tab bar whose
 * tabs depend on the role and permissions read from AuthService. The layout subscribes to
 * AuthChanged on init and re-renders whenever it fires, so tabs appear or vanish as the auth state
 * changes. It unsubscribes in Dispose so the service drops its handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using telmerix.Services;

namespace telmerix.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private AuthService Auth { get; set; } = default!;

    protected override void OnInitialized() => Auth.AuthChanged += OnAuth;

    /// <summary>
    /// InvokeAsync queues StateHasChanged on the renderer's context, whatever thread raises the
    /// event. The returned task is discarded.
    /// </summary>
    private void OnAuth() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Must pair with the subscription in OnInitialized. Without it, the service would keep calling
    /// into a disposed layout.
    /// </summary>
    public void Dispose() => Auth.AuthChanged -= OnAuth;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-app");

        // The static header, with the brand link to the panel and the settings button, does not
        // depend on auth state.
        builder.AddMarkupContent(2, "<header class=\"pe-topbar\"><a href=\"/panel\" class=\"pe-brand pe-brand-logo\"><img src=\"images/logo_zenvario.png\" alt=\"ZenvaRio\" class=\"pe-logo-header\" width=\"32\" height=\"32\">\r\n\r\n            <span>ZenvaRio</span></a>\r\n\r\n        <a href=\"/ajustes\" class=\"pe-icon-btn\"><i class=\"bi bi-gear\"></i></a></header>\r\n\r\n    ");
        builder.OpenElement(3, "main");
        builder.AddAttribute(4, "class", "pe-main");
        
        builder.AddContent(5, Body);
        builder.CloseElement();

        builder.AddMarkupContent(6, "\r\n\r\n    ");
        builder.OpenElement(7, "nav");
        builder.AddAttribute(8, "class", "pe-bottom-nav");
        builder.OpenComponent<NavLink>(9);
        builder.AddComponentParameter(10, "class", "pe-tab");
        builder.AddComponentParameter(11, "href", "/panel");
        // Match All makes the Panel tab active only on an exact match, not on every route beneath
        // it.
        builder.AddComponentParameter(12, "Match", NavLinkMatch.All);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content => {
            content.AddMarkupContent(14, "<i class=\"bi bi-house\"></i>");
            content.AddMarkupContent(15, "<span>Panel</span>");
        }
        ));
        builder.CloseComponent();

        if (Auth.EsAdmin)
        {
            builder.OpenComponent<NavLink>(16);
            builder.AddComponentParameter(17, "class", "pe-tab");
            builder.AddComponentParameter(18, "href", "/admin/usuarios");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(content => {
                content.AddMarkupContent(20, "<i class=\"bi bi-shield-lock\"></i>");
                content.AddMarkupContent(21, "<span>Admin</span>");
            }
            ));
            builder.CloseComponent();

        }
        // Non-admins always see Cursos, while admins see it only with cursos:leer. For example, an
        // admin without that permission gets Panel, Admin, Avisos and Perfil.
        if (!Auth.EsAdmin || Auth.TienePermiso("cursos:leer"))
        {
            builder.OpenComponent<NavLink>(22);
            builder.AddComponentParameter(23, "class", "pe-tab");
            builder.AddComponentParameter(24, "href", "/cursos");
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(content => {
                content.AddMarkupContent(26, "<i class=\"bi bi-journal-bookmark\"></i>");
                content.AddMarkupContent(27, "<span>Cursos</span>");
            }
            ));
            builder.CloseComponent();

        }
        // Notas needs both the teacher role and calificaciones:leer.
        if (Auth.EsDocente && Auth.TienePermiso("calificaciones:leer"))
        {
            builder.OpenComponent<NavLink>(28);
            builder.AddComponentParameter(29, "class", "pe-tab");
            builder.AddComponentParameter(30, "href", "/calificaciones");
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(content => {
                content.AddMarkupContent(32, "<i class=\"bi bi-clipboard-data\"></i>");
                content.AddMarkupContent(33, "<span>Notas</span>");
            }
            ));
            builder.CloseComponent();

        }
        // The IA tab is never shown to admins. Others see it if chat is allowed for them or they
        // hold ia:constructor:usar.
        if (!Auth.EsAdmin && (Auth.PuedeUsarIaChat() || Auth.TienePermiso("ia:constructor:usar")))
        {
            builder.OpenComponent<NavLink>(34);
            builder.AddComponentParameter(35, "class", "pe-tab");
            builder.AddComponentParameter(36, "href", "/chat-ia");
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(content => {
                content.AddMarkupContent(38, "<i class=\"bi bi-stars\"></i>");
                content.AddMarkupContent(39, "<span>IA</span>");
            }
            ));
            builder.CloseComponent();

        }
        // Avisos and Perfil are shown unconditionally and close out the tab bar.
        builder.OpenComponent<NavLink>(40);
        builder.AddComponentParameter(41, "class", "pe-tab");
        builder.AddComponentParameter(42, "href", "/notificaciones");
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(content => {
            content.AddMarkupContent(44, "<i class=\"bi bi-bell\"></i>");
            content.AddMarkupContent(45, "<span>Avisos</span>");
        }
        ));
        builder.CloseComponent();

        builder.AddMarkupContent(46, "\r\n\r\n        ");
        builder.OpenComponent<NavLink>(47);
        builder.AddComponentParameter(48, "class", "pe-tab");
        builder.AddComponentParameter(49, "href", "/perfil");
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(content => {
            content.AddMarkupContent(51, "<i class=\"bi bi-person\"></i>");
            content.AddMarkupContent(52, "<span>Perfil</span>");
        }
        ));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }
}

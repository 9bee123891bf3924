using Microsoft.AspNetCore.Components;
using telmerix.Services;

namespace telmerix.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private AuthService Auth { get; set; } = default!;

    protected override void OnInitialized() => Auth.AuthChanged += OnAuth;

    private void OnAuth() => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => Auth.AuthChanged -= OnAuth;

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pe-app");

        __builder.AddMarkupContent(2, "<header class=\"pe-topbar\"><a href=\"/panel\" class=\"pe-brand pe-brand-logo\"><img src=\"images/logo_zenvario.png\" alt=\"ZenvaRio\" class=\"pe-logo-header\" width=\"32\" height=\"32\">\r\n\r\n            <span>ZenvaRio</span></a>\r\n\r\n        <a href=\"/ajustes\" class=\"pe-icon-btn\"><i class=\"bi bi-gear\"></i></a></header>\r\n\r\n    ");
        __builder.OpenElement(3, "main");
        __builder.AddAttribute(4, "class", "pe-main");
        
        __builder.AddContent(5, Body);
        __builder.CloseElement();

        __builder.AddMarkupContent(6, "\r\n\r\n    ");
        __builder.OpenElement(7, "nav");
        __builder.AddAttribute(8, "class", "pe-bottom-nav");
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(9);
        __builder.AddComponentParameter(10, "class", "pe-tab");
        __builder.AddComponentParameter(11, "href", "/panel");
        __builder.AddComponentParameter(12, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
        __builder.AddAttribute(13, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddMarkupContent(14, "<i class=\"bi bi-house\"></i>");
            __builder2.AddMarkupContent(15, "<span>Panel</span>");
        }
        ));
        __builder.CloseComponent();

        if (Auth.EsAdmin)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(16);
            __builder.AddComponentParameter(17, "class", "pe-tab");
            __builder.AddComponentParameter(18, "href", "/admin/usuarios");
            __builder.AddAttribute(19, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.AddMarkupContent(20, "<i class=\"bi bi-shield-lock\"></i>");
                __builder2.AddMarkupContent(21, "<span>Admin</span>");
            }
            ));
            __builder.CloseComponent();

        }
        if (!Auth.EsAdmin || Auth.TienePermiso("cursos:leer"))
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(22);
            __builder.AddComponentParameter(23, "class", "pe-tab");
            __builder.AddComponentParameter(24, "href", "/cursos");
            __builder.AddAttribute(25, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.AddMarkupContent(26, "<i class=\"bi bi-journal-bookmark\"></i>");
                __builder2.AddMarkupContent(27, "<span>Cursos</span>");
            }
            ));
            __builder.CloseComponent();

        }
        if (Auth.EsDocente && Auth.TienePermiso("calificaciones:leer"))
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(28);
            __builder.AddComponentParameter(29, "class", "pe-tab");
            __builder.AddComponentParameter(30, "href", "/calificaciones");
            __builder.AddAttribute(31, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.AddMarkupContent(32, "<i class=\"bi bi-clipboard-data\"></i>");
                __builder2.AddMarkupContent(33, "<span>Notas</span>");
            }
            ));
            __builder.CloseComponent();

        }
        if (!Auth.EsAdmin && (Auth.PuedeUsarIaChat() || Auth.TienePermiso("ia:constructor:usar")))
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(34);
            __builder.AddComponentParameter(35, "class", "pe-tab");
            __builder.AddComponentParameter(36, "href", "/chat-ia");
            __builder.AddAttribute(37, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.AddMarkupContent(38, "<i class=\"bi bi-stars\"></i>");
                __builder2.AddMarkupContent(39, "<span>IA</span>");
            }
            ));
            __builder.CloseComponent();

        }
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(40);
        __builder.AddComponentParameter(41, "class", "pe-tab");
        __builder.AddComponentParameter(42, "href", "/notificaciones");
        __builder.AddAttribute(43, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddMarkupContent(44, "<i class=\"bi bi-bell\"></i>");
            __builder2.AddMarkupContent(45, "<span>Avisos</span>");
        }
        ));
        __builder.CloseComponent();

        __builder.AddMarkupContent(46, "\r\n\r\n        ");
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(47);
        __builder.AddComponentParameter(48, "class", "pe-tab");
        __builder.AddComponentParameter(49, "href", "/perfil");
        __builder.AddAttribute(50, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddMarkupContent(51, "<i class=\"bi bi-person\"></i>");
            __builder2.AddMarkupContent(52, "<span>Perfil</span>");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();
    }
}

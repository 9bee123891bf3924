/*
 * Renders the settings hub at /admin/configuraciones, with a back button to /panel, a heading and
 * a grid of link cards to the mail, LAN and teacher-validation pages. The page body is passed as
 * ChildContent to a PermisoGate with permission "sistema:configurar", and that PermisoGate is
 * itself the ChildContent of an AuthGate, so whether anything appears depends on both gates, outer
 * one first.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;

namespace telmerix.Components.Pages.Admin;

[Route("/admin/configuraciones")]
public class ConfiguracionesHub : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(auth =>
        {
            auth.OpenComponent<PermisoGate>(2);
            auth.AddComponentParameter(3, "Permiso", "sistema:configurar");
            auth.AddAttribute(4, "ChildContent", (RenderFragment)RenderPagina);
            auth.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the body handed to the gates. The teacher-validation card is nested in a second
    /// PermisoGate with "docente:validar:leer", so showing that card also depends on that
    /// permission, on top of the one guarding the page.
    /// </summary>
    private void RenderPagina(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "pe-page");

        b.OpenElement(2, "button");
        b.AddAttribute(3, "type", "button");
        b.AddAttribute(4, "class", "btn btn-link pe-back-btn mb-2");
        // The back button navigates in code through NavigationManager, while the cards are plain
        // anchors with href.
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/panel")));
        b.AddMarkupContent(6, "<i class=\"bi bi-arrow-left\"></i> Panel");
        b.CloseElement();

        b.AddMarkupContent(7, "<h1 class=\"h5 mb-3\">Configuraciones</h1>");

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "pe-path-grid");
        b.AddMarkupContent(10, "<a href=\"/admin/configuraciones/correo\" class=\"pe-path-card\"><i class=\"bi bi-envelope\"></i><span>Correo SMTP</span></a>");
        b.AddMarkupContent(11, "<a href=\"/admin/configuraciones/red-local\" class=\"pe-path-card\"><i class=\"bi bi-wifi\"></i><span>Red local (LAN)</span></a>");
        b.OpenComponent<PermisoGate>(12);
        b.AddComponentParameter(13, "Permiso", "docente:validar:leer");
        b.AddAttribute(14, "ChildContent", (RenderFragment)(docentes =>
        {
            docentes.AddMarkupContent(15, "<a href=\"/admin/validacion-docentes\" class=\"pe-path-card\"><i class=\"bi bi-mortarboard\"></i><span>Validación docentes</span></a>");
        }));
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();
    }
}

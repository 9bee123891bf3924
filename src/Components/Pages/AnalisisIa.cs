/*
 * Lists the courses the current user may analyse with AI, each one linking to /ia/analisis/{Id}.
 * OnInitializedAsync fetches every course once through the API and filters the result into cursos.
 * The loading and error fields then decide which branch RenderContenido draws. The page content is
 * passed as ChildContent to PermisoGate with the permission "ia:analisis:leer", nested inside
 * AuthGate, so what reaches the screen depends on those two components.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages
{
    [Route("/ia/analisis")]
    public class AnalisisIa : ComponentBase
    {
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private AuthService Auth { get; set; } = default!;
        [Inject] private ZenvaRioApi Api { get; set; } = default!;

        private List<CursoDto> cursos = new();
        private bool loading = true;
        private string? error;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are hand-written constants tied to each source position, and the
            // renderer uses them to diff trees. Keep them unique per call site and unchanged;
            // don't compute them, and expect them to repeat inside loops.
            builder.OpenComponent<AuthGate>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(gate =>
            {
                gate.OpenComponent<PermisoGate>(2);
                gate.AddComponentParameter(3, "Permiso", "ia:analisis:leer");
                gate.AddAttribute(4, "ChildContent", (RenderFragment)RenderContenido);
                gate.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderContenido(RenderTreeBuilder b)
        {
            b.OpenElement(5, "section");
            b.AddAttribute(6, "class", "pe-page");

            b.OpenElement(7, "button");
            b.AddAttribute(8, "type", "button");
            b.AddAttribute(9, "class", "btn btn-link pe-back-btn mb-2");
            b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/panel")));
            b.AddMarkupContent(11, "<i class=\"bi bi-arrow-left\"></i> Panel\r\n            ");
            b.CloseElement();

            b.AddMarkupContent(12, "\r\n            ");
            b.AddMarkupContent(13, "<h1 class=\"h5 mb-1\"><i class=\"bi bi-stars\"></i> Análisis con IA</h1>\r\n            ");
            b.AddMarkupContent(14, "<p class=\"small text-muted mb-3\">Diagnóstico pedagógico por curso y estudiante</p>");

            // Blazor renders once while OnInitializedAsync is still awaiting, so loading starts
            // true to show the spinner on that first pass.
            if (loading)
            {
                b.OpenComponent<PeLoading>(15);
                b.CloseComponent();
            }
            else if (!cursos.Any())
            {
                // Reached both when the filter leaves nothing and when the API call failed,
                // because cursos then keeps its empty initial list; in that case the alert below
                // also shows the error.
                b.AddMarkupContent(16, "<div class=\"pe-glass-card\"><p class=\"mb-0 small text-muted\">No hay cursos disponibles para analizar.</p></div>");
            }
            else
            {
                foreach (var c in cursos)
                {
                    b.OpenElement(17, "a");
                    // The link target is built from the course Id, e.g. Id 42 gives
                    // /ia/analisis/42.
                    b.AddAttribute(18, "href", "/ia/analisis/" + c.Id.ToString());
                    b.AddAttribute(19, "class", "pe-course-card mb-2 d-block text-decoration-none");
                    b.OpenElement(20, "div");
                    b.AddAttribute(21, "class", "pe-course-body");
                    b.OpenElement(22, "strong");
                    b.AddContent(23, c.Nombre);
                    b.CloseElement();
                    b.AddMarkupContent(24, "\r\n                            ");
                    b.OpenElement(25, "div");
                    b.AddAttribute(26, "class", "small text-muted");
                    b.AddContent(27, c.DocenteNombre);
                    b.CloseElement();
                    b.CloseElement();
                    b.AddMarkupContent(28, "\r\n                        <i class=\"bi bi-chevron-right text-muted\"></i>");
                    b.CloseElement();
                }
            }

            // Drawn on every branch with the current error, which stays null unless loading the
            // courses threw an ApiException.
            b.OpenComponent<PeAlert>(29);
            b.AddComponentParameter(30, "Message", error);
            b.CloseComponent();

            b.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            try
            {
                var all = await Api.ListarCursosAsync();
                // Keeps a course when the user can edit it, or when the user is a student enrolled
                // in it. For example, a course with PuedeEditar false and Inscrito true is kept
                // only if Auth.EsEstudiante is true.
                cursos = all.Where(c => c.PuedeEditar || (Auth.EsEstudiante && c.Inscrito)).ToList();
            }
            catch (ApiException ex)
            {
                error = ex.Message;
            }
            finally
            {
                // Cleared in finally so the spinner is replaced even after a failure; exceptions
                // other than ApiException still propagate out of the method.
                loading = false;
            }
        }
    }
}

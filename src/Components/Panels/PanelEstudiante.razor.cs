/*
 * Student dashboard body built from values its parent passes in: the course list, progress keyed
 * by course id, an average progress figure and a count of completed evaluations. The hero greets
 * the signed-in user by name and shows three stats through PanelDocente's static RenderMiniStat
 * helper. The course section then renders one linked card per course with its cover image, teacher
 * and a progress bar looked up from Progresos.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Panels;

public class PanelEstudiante : ComponentBase
{
    [Inject] private AuthService Auth { get; set; } = default!;

    [Parameter] public List<CursoDto> Cursos { get; set; } = new();
    /// <summary>
    /// Keyed by course id. A course with no entry is shown at 0% progress.
    /// </summary>
    [Parameter] public Dictionary<int, ProgresoCursoDto> Progresos { get; set; } = new();
    [Parameter] public double PromedioAvance { get; set; }
    [Parameter] public int EvalCompletadas { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderHero(builder);
        RenderCursos(builder);
    }

    private void RenderHero(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-hero pe-fade-in");
        builder.AddMarkupContent(2, "<span class=\"pe-eyebrow\"><i class=\"bi bi-mortarboard\"></i> Panel estudiante</span>");
        builder.OpenElement(3, "h1");
        // Falls back to 'Estudiante' when no user is loaded.
        builder.AddContent(4, $"¡Hola, {Auth.Usuario?.Nombre ?? "Estudiante"}!");
        builder.CloseElement();
        builder.AddMarkupContent(5, "<p class=\"pe-hero-sub\">Continúa tus cursos y evaluaciones.</p>");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pe-hero-stats");
        PanelDocente.RenderMiniStat(builder, 8, Cursos.Count.ToString(), "Cursos");
        // Format '0' rounds to a whole number, so 66.6 is shown as '67%'.
        PanelDocente.RenderMiniStat(builder, 9, PromedioAvance.ToString("0") + "%", "Avance promedio");
        PanelDocente.RenderMiniStat(builder, 10, EvalCompletadas.ToString(), "Evaluaciones");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCursos(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(20, "<div class=\"pe-section-title\">Tus cursos</div>");
        // With an empty list only this invitation card appears, since the loop below then runs
        // zero times.
        if (!Cursos.Any())
        {
            builder.AddMarkupContent(21,
                "<div class=\"pe-glass-card\"><p class=\"mb-2 small text-muted\">Aún no estás inscrito en ningún curso.</p> "
                + "<a href=\"/cursos\" class=\"btn pe-btn-primary btn-sm\">Inscribirme con un código</a></div>");
        }

        foreach (var curso in Cursos)
        {
            // PorcentajeAvance is used directly as a percentage, both in the text and as the bar
            // width.
            var avance = Progresos.TryGetValue(curso.Id, out var p) ? p.PorcentajeAvance : 0;
            builder.OpenElement(22, "a");
            builder.AddAttribute(23, "href", "/cursos/" + curso.Id);
            builder.AddAttribute(24, "class", "pe-course-card mb-2 d-block text-decoration-none pe-fade-in");

            builder.OpenComponent<PeAuthImage>(25);
            builder.AddComponentParameter(26, "Url", curso.PortadaUrl);
            builder.AddComponentParameter(27, "Class", "pe-course-img");
            builder.AddComponentParameter(28, "Loading", "lazy");
            builder.CloseComponent();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "pe-course-body");
            builder.OpenElement(31, "strong");
            builder.AddContent(32, curso.Nombre);
            builder.CloseElement();
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "small text-muted");
            builder.AddContent(35, curso.DocenteNombre);
            builder.AddMarkupContent(36, " · ");
            builder.AddContent(37, avance.ToString("0") + "% completado");
            builder.CloseElement();
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "pe-progress");
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "pe-progress-bar");
            // Invariant culture keeps a dot as the decimal separator in the CSS width. For
            // example, 42.5 gives width:42.5% even where the current culture writes 42,5, which
            // CSS does not accept as a number.
            builder.AddAttribute(42, "style", "width:" + avance.ToString(CultureInfo.InvariantCulture) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}

/*
 * Renders a teacher dashboard directly into a Blazor render tree, with no Razor markup.
 * BuildRenderTree calls four section builders in a fixed order: a greeting hero with optional
 * summary figures, a grid of navigation links filtered by the signed-in user's permissions, up to
 * five performance alerts, and up to six course cards. Each section uses its own range of sequence
 * numbers (0–12, 20–28, 40–52, 60–77), so the numbers never overlap across sections. The data
 * comes from three parameters and the injected AuthService, which supplies the user's name and the
 * permission checks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Panels;

public class PanelDocente : ComponentBase
{
    [Inject] private AuthService Auth { get; set; } = default!;

    [Parameter] public List<CursoDto> Cursos { get; set; } = new();
    [Parameter] public CalificacionResumenDto? Resumen { get; set; }
    [Parameter] public List<NotificacionRiesgoDto> Alertas { get; set; } = new();

    /// <summary>
    /// Counts every course passed in, not just the six that RenderCursos shows.
    /// </summary>
    private int CursosCount => Cursos.Count;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderHero(builder);
        RenderAccesos(builder);
        RenderAlertas(builder);
        RenderCursos(builder);
    }

    private void RenderHero(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-hero pe-fade-in");
        builder.AddMarkupContent(2, "<span class=\"pe-eyebrow\"><i class=\"bi bi-easel\"></i> Panel docente</span>");
        builder.OpenElement(3, "h1");
        // Falls back to "Docente" when there is no user or the user has no name.
        builder.AddContent(4, $"¡Hola, {Auth.Usuario?.Nombre ?? "Docente"}!");
        builder.CloseElement();
        builder.AddMarkupContent(5, "<p class=\"pe-hero-sub\">Gestiona tus cursos, evaluaciones y calificaciones.</p>");
        builder.AddMarkupContent(6, "<div class=\"pe-hero-badges\"><span class=\"pe-badge\"><i class=\"bi bi-person-workspace\"></i> Docente</span></div>");

        // The whole stats strip, including the course count, is skipped when no summary is
        // supplied.
        if (Resumen != null)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "pe-hero-stats");
            RenderMiniStat(builder, 9, CursosCount.ToString(), "Cursos");
            RenderMiniStat(builder, 10, Resumen.TotalIntentos.ToString(), "Intentos");
            // The "0" format rounds to a whole number, so an average of 72.6 is shown as "73%".
            RenderMiniStat(builder, 11, Resumen.PromedioPorcentaje.ToString("0") + "%", "Promedio");
            // The warning figure appears only when at least one result is below 60%; a count of
            // zero adds nothing.
            if (Resumen.Bajo60 > 0)
            {
                RenderMiniStat(builder, 12, Resumen.Bajo60.ToString(), "Bajo 60%", "pe-mini-val text-warning");
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Emits one labelled figure. The caller passes a distinct sequence for each call (9–12) and
    /// may override the value's CSS class. The method is static, so it depends only on its
    /// arguments.
    /// </summary>
    internal static void RenderMiniStat(RenderTreeBuilder builder, int sequence, string valor, string etiqueta, string claseValor = "pe-mini-val")
    {
        // The region gives the inner sequence numbers 0–7 their own scope, so they do not clash
        // with the caller's numbers.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-mini-stat");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", claseValor);
        builder.AddContent(4, valor);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "pe-mini-label");
        builder.AddContent(7, etiqueta);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderAccesos(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "pe-path-grid pe-stagger mb-4");
        builder.AddMarkupContent(22, PathCard("/cursos", "bi-journal-plus", "Mis cursos", "Crear y editar"));

        // The grades link is not added directly. It is handed to PermisoGate as ChildContent
        // together with the permission string "calificaciones:leer".
        builder.OpenComponent<PermisoGate>(23);
        builder.AddComponentParameter(24, "Permiso", "calificaciones:leer");
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(gate =>
            gate.AddMarkupContent(0, PathCard("/calificaciones", "bi-clipboard-data", "Calificaciones"))));
        builder.CloseComponent();

        if (Auth.PuedeVerAnalisisIa())
        {
            builder.AddMarkupContent(26, PathCard("/ia/analisis", "bi-graph-up-arrow", "Análisis IA"));
        }
        // The assistant link appears if either the chat check or the constructor permission
        // passes.
        if (Auth.PuedeUsarIaChat() || Auth.TienePermiso("ia:constructor:usar"))
        {
            builder.AddMarkupContent(27, PathCard("/chat-ia", "bi-stars", "Asistente IA"));
        }
        builder.AddMarkupContent(28, PathCard("/perfil", "bi-person", "Mi perfil"));
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the link markup as a string. Without detalle, PathCard("/perfil","bi-person","Mi
    /// perfil") gives &lt;a href="/perfil" class="pe-path-card"&gt;&lt;i class="bi
    /// bi-person"&gt;&lt;/i&gt; &lt;span&gt;Mi perfil&lt;/span&gt;&lt;/a&gt;. A non-null detalle
    /// adds a &lt;small&gt; element after the span.
    /// </summary>
    private static string PathCard(string href, string icono, string titulo, string? detalle = null) =>
        $"<a href=\"{href}\" class=\"pe-path-card\"><i class=\"bi {icono}\"></i> <span>{titulo}</span>"
        + (detalle is null ? "" : $" <small>{detalle}</small>")
        + "</a>";

    private void RenderAlertas(RenderTreeBuilder builder)
    {
        // With no alerts, even the section title is left out.
        if (Alertas.Count == 0)
            return;

        builder.AddMarkupContent(40, "<div class=\"pe-section-title\">Alertas de rendimiento</div>");
        // Only the first five alerts in list order are shown; any further alerts are ignored.
        foreach (var alerta in Alertas.Take(5))
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "pe-glass-card mb-2 pe-alert-warning-soft");
            builder.OpenElement(43, "strong");
            builder.AddContent(44, alerta.EstudianteNombre);
            builder.CloseElement();
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "small");
            builder.AddContent(47, alerta.Curso);
            // The separator is added as markup between the two encoded text values.
            builder.AddMarkupContent(48, " · ");
            builder.AddContent(49, alerta.Evaluacion);
            builder.CloseElement();
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "small text-warning");
            // The percentage is rounded the same way as the hero average, e.g. 48.2 becomes "48%".
            builder.AddContent(52, alerta.Porcentaje.ToString("0") + "%");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderCursos(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(60, "<div class=\"pe-section-title\">Tus cursos</div>");
        // The empty message is followed by the loop below, which then adds nothing.
        if (!Cursos.Any())
        {
            builder.AddMarkupContent(61,
                "<div class=\"pe-glass-card\"><p class=\"mb-2 small text-muted\">Aún no tienes cursos asignados como docente.</p> "
                + "<a href=\"/cursos\" class=\"btn pe-btn-primary btn-sm\">Ir a cursos</a></div>");
        }

        // At most six courses are shown, in list order.
        foreach (var curso in Cursos.Take(6))
        {
            builder.OpenElement(62, "a");
            // The link is built from the course Id, e.g. Id 42 gives "/cursos/42".
            builder.AddAttribute(63, "href", "/cursos/" + curso.Id);
            builder.AddAttribute(64, "class", "pe-course-card mb-2 d-block text-decoration-none pe-fade-in");

            // The cover image is rendered by PeAuthImage, which receives the URL, a CSS class and
            // lazy loading.
            builder.OpenComponent<PeAuthImage>(65);
            builder.AddComponentParameter(66, "Url", curso.PortadaUrl);
            builder.AddComponentParameter(67, "Class", "pe-course-img");
            builder.AddComponentParameter(68, "Loading", "lazy");
            builder.CloseComponent();

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "pe-course-body");
            builder.OpenElement(71, "strong");
            builder.AddContent(72, curso.Nombre);
            builder.CloseElement();
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "small text-muted");
            builder.AddContent(75, curso.Nivel);
            builder.AddMarkupContent(76, " · ");
            // Shows the course's edit flag as a label only; the link target is the same either
            // way.
            builder.AddContent(77, curso.PuedeEditar ? "Editable" : "Solo lectura");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}

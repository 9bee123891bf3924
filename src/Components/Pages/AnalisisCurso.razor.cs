/*
 * Renders a course's AI analysis page behind an authentication gate and a permission gate for
 * "ia:analisis:leer", building the render tree by hand. OnParametersSetAsync calls Cargar, which
 * loads the course and then, depending on Auth.EsEstudiante, either the signed-in student's own
 * analysis or the list of students with their analysis status. Button handlers call the API to
 * generate the user's own analysis, one student's or the whole course's, to view a student's
 * analysis, or to download a PDF. The handlers share the generando and descargando flags and the
 * error and ok messages shown by the two alerts at the bottom, and each clears both messages first
 * so only the latest outcome is shown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

/// <summary>
/// The int constraint means a non-numeric course segment does not match this route at all.
/// </summary>
[Route("/ia/analisis/{CursoId:int}")]
public class AnalisisCurso : ComponentBase
{
    [Parameter] public int CursoId { get; set; }

    [Inject] private ApiSettings Settings { get; set; } = null!;
    [Inject] private FileDownloadService Files { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private ZenvaRioApi Api { get; set; } = null!;

    /// <summary>
    /// Stays null until Cargar succeeds, so the heading falls back to "Análisis IA" while loading
    /// or after a failure.
    /// </summary>
    private CursoDto? curso;
    private List<EstudianteAnalisisItemDto> estudiantes = new();
    /// <summary>
    /// Used only by the student view, while analisisSeleccionado is used only by the course view.
    /// </summary>
    private AnalisisIaDto? analisisEstudiante;
    private AnalisisIaDto? analisisSeleccionado;
    /// <summary>
    /// Starts true so the first render shows PeLoading instead of an empty student or course view
    /// before Cargar finishes.
    /// </summary>
    private bool loading = true;
    private bool generando;
    private bool descargando;
    private string? error;
    private string? ok;

    /// <summary>
    /// The nesting is AuthGate, then PermisoGate, then RenderPagina, so the page content is handed
    /// down as child content through both gates. Sequence numbers are fixed per source position
    /// across all the render methods, which Blazor needs to diff renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(gate =>
        {
            gate.OpenComponent<PermisoGate>(2);
            gate.AddComponentParameter(3, "Permiso", "ia:analisis:leer");
            gate.AddAttribute(4, "ChildContent", (RenderFragment)RenderPagina);
            gate.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderPagina(RenderTreeBuilder b)
    {
        b.OpenElement(5, "section");
        b.AddAttribute(6, "class", "pe-page");

        b.OpenElement(7, "button");
        b.AddAttribute(8, "type", "button");
        b.AddAttribute(9, "class", "btn btn-link pe-back-btn mb-2");
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/ia/analisis")));
        b.AddMarkupContent(11, "<i class=\"bi bi-arrow-left\"></i> Análisis\n");
        b.CloseElement();
        b.AddMarkupContent(12, "\n");

        b.OpenElement(13, "h1");
        b.AddAttribute(14, "class", "h5 mb-1");
        b.AddContent(15, curso?.Nombre ?? "Análisis IA");
        b.CloseElement();

        // Chooses one of three bodies: the spinner while loading, the student's own view, or the
        // course-wide list for any other role.
        if (loading)
        {
            b.OpenComponent<PeLoading>(16);
            b.CloseComponent();
        }
        else if (Auth.EsEstudiante)
        {
            RenderVistaEstudiante(b);
        }
        else
        {
            RenderVistaCurso(b);
        }

        // Both alerts are added on every render after the body, receiving the current error and ok
        // values; the second is typed as success.
        b.OpenComponent<PeAlert>(65);
        b.AddComponentParameter(66, "Message", error);
        b.CloseComponent();
        b.AddMarkupContent(67, "\n");
        b.OpenComponent<PeAlert>(68);
        b.AddComponentParameter(69, "Message", ok);
        b.AddComponentParameter(70, "Type", "success");
        b.CloseComponent();

        b.CloseElement();
    }

    /// <summary>
    /// The generate button appears only when the user has the generation permission, and it stays
    /// disabled while any generation is running.
    /// </summary>
    private void RenderVistaEstudiante(RenderTreeBuilder b)
    {
        if (Auth.PuedeGenerarAnalisisIa())
        {
            b.OpenElement(17, "button");
            b.AddAttribute(18, "type", "button");
            b.AddAttribute(19, "class", "btn pe-btn-primary btn-sm mb-3");
            b.AddAttribute(20, "disabled", generando);
            b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerarPropio));
            b.AddContent(22, generando ? "Generando…" : "Generar mi análisis");
            b.CloseElement();
        }

        if (analisisEstudiante != null)
        {
            b.OpenComponent<AnalisisDetalleCard>(23);
            b.AddComponentParameter(24, "Analisis", analisisEstudiante);
            // Relies on Auth.Usuario being set for a student, and passes the current user's id so
            // the card's download callback reaches DescargarPdf with it.
            b.AddComponentParameter(25, "EstudianteId", Auth.Usuario!.Id);
            b.AddComponentParameter(26, "Descargando", descargando);
            b.AddComponentParameter(27, "OnDescargar", EventCallback.Factory.Create<int>(this, DescargarPdf));
            b.CloseComponent();
        }
        else
        {
            b.AddMarkupContent(28, "<div class=\"pe-glass-card\"><p class=\"mb-0 small text-muted\">Aún no tienes un análisis para este curso.</p></div>");
        }
    }

    /// <summary>
    /// Each student card shows "Ver análisis" only when that student already has an analysis, and
    /// "Generar" only when both the row's own flag and the user's permission allow it.
    /// </summary>
    private void RenderVistaCurso(RenderTreeBuilder b)
    {
        if (Auth.PuedeGenerarAnalisisIa())
        {
            b.OpenElement(29, "button");
            b.AddAttribute(30, "type", "button");
            b.AddAttribute(31, "class", "btn pe-btn-primary btn-sm mb-3");
            b.AddAttribute(32, "disabled", generando);
            b.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerarTodos));
            b.AddContent(34, generando ? "Generando…" : "Generar todos los análisis");
            b.CloseElement();
        }

        foreach (var e in estudiantes)
        {
            b.OpenElement(35, "div");
            b.AddAttribute(36, "class", "pe-glass-card mb-2");

            b.OpenElement(37, "strong");
            b.AddContent(38, e.NombreCompleto);
            b.CloseElement();
            b.AddMarkupContent(39, "\n");

            b.OpenElement(40, "div");
            b.AddAttribute(41, "class", "small text-muted");
            b.AddContent(42, e.Username);
            b.AddMarkupContent(43, " · ");
            b.AddContent(44, e.EvaluacionesRendidas);
            b.AddContent(45, " evaluaciones");
            b.CloseElement();
            b.AddMarkupContent(46, "\n");

            b.OpenElement(47, "div");
            b.AddAttribute(48, "class", "d-flex gap-2 mt-2 flex-wrap");
            if (e.TieneAnalisis)
            {
                b.OpenElement(49, "button");
                b.AddAttribute(50, "type", "button");
                b.AddAttribute(51, "class", "btn btn-sm pe-btn-outline");
                // foreach gives each iteration its own e, so every button's lambda targets the
                // student of its own card.
                b.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerAnalisis(e.EstudianteId)));
                b.AddMarkupContent(53, "\nVer análisis\n");
                b.CloseElement();
            }
            if (e.PuedeGenerarAnalisis && Auth.PuedeGenerarAnalisisIa())
            {
                b.OpenElement(54, "button");
                b.AddAttribute(55, "type", "button");
                b.AddAttribute(56, "class", "btn btn-sm pe-btn-primary");
                b.AddAttribute(57, "disabled", generando);
                b.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GenerarUno(e.EstudianteId)));
                b.AddMarkupContent(59, "\nGenerar\n");
                b.CloseElement();
            }
            b.CloseElement();

            b.CloseElement();
        }

        if (analisisSeleccionado != null)
        {
            b.OpenComponent<AnalisisDetalleCard>(60);
            b.AddComponentParameter(61, "Analisis", analisisSeleccionado);
            // Uses the id stored in the analysis itself, so the download matches whichever student
            // was last viewed or generated.
            b.AddComponentParameter(62, "EstudianteId", analisisSeleccionado.EstudianteId);
            b.AddComponentParameter(63, "Descargando", descargando);
            b.AddComponentParameter(64, "OnDescargar", EventCallback.Factory.Create<int>(this, DescargarPdf));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// Runs on every parameter change, so navigating to another CursoId on the same component
    /// instance reloads everything for the new course.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await Cargar();
    }

    private async Task Cargar()
    {
        loading = true;
        error = null;
        ok = null;
        // Both analyses are cleared so one from a previous course is never shown beside the new
        // course's data.
        analisisEstudiante = null;
        analisisSeleccionado = null;
        try
        {
            curso = await Api.ObtenerCursoAsync(CursoId);
            if (Auth.EsEstudiante)
            {
                // A 404 means the student has no analysis yet and leads to the empty-state card.
                // Any other ApiException falls through to the outer catch and becomes the page
                // error.
                try
                {
                    analisisEstudiante = await Api.ObtenerAnalisisEstudianteAsync(CursoId, Auth.Usuario!.Id);
                }
                catch (ApiException ex) when (ex.StatusCode == 404)
                {
                    analisisEstudiante = null;
                }
            }
            else
            {
                estudiantes = await Api.ListarEstudiantesAnalisisAsync(CursoId);
            }
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Runs even after a failure, so the page leaves the spinner and shows the error alert
            // instead.
            loading = false;
        }
    }

    private async Task GenerarPropio()
    {
        // Set before the await, so the re-render Blazor performs while the handler is pending
        // shows "Generando…" and disables the buttons.
        generando = true;
        error = null;
        ok = null;
        try
        {
            analisisEstudiante = await Api.GenerarAnalisisEstudianteAsync(CursoId, Auth.Usuario!.Id);
            ok = "Análisis generado.";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            generando = false;
        }
    }

    private async Task GenerarUno(int estudianteId)
    {
        generando = true;
        error = null;
        ok = null;
        try
        {
            // The returned analysis opens straight away in the detail card, and the list is then
            // fetched again so that student's TieneAnalisis flag and buttons are updated.
            analisisSeleccionado = await Api.GenerarAnalisisEstudianteAsync(CursoId, estudianteId);
            estudiantes = await Api.ListarEstudiantesAnalisisAsync(CursoId);
            ok = "Análisis generado.";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            generando = false;
        }
    }

    private async Task GenerarTodos()
    {
        generando = true;
        error = null;
        ok = null;
        try
        {
            // The result of the course-wide call is not used; only the reloaded student list
            // reflects the new analyses.
            await Api.GenerarAnalisisCursoAsync(CursoId);
            estudiantes = await Api.ListarEstudiantesAnalisisAsync(CursoId);
            ok = "Análisis generados para el curso.";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            generando = false;
        }
    }

    /// <summary>
    /// Does not touch generando, so viewing stays possible during a generation, and any
    /// ApiException, including a 404, is shown as an error.
    /// </summary>
    private async Task VerAnalisis(int estudianteId)
    {
        error = null;
        ok = null;
        try
        {
            analisisSeleccionado = await Api.ObtenerAnalisisEstudianteAsync(CursoId, estudianteId);
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
    }

    private async Task DescargarPdf(int estudianteId)
    {
        descargando = true;
        error = null;
        ok = null;
        try
        {
            // With CursoId 7 and student 12 the path ends in
            // "/ia/cursos/7/estudiantes/12/analisis/pdf" and the suggested name is "analisis_12".
            var url = $"{Settings.ApiV1}/ia/cursos/{CursoId}/estudiantes/{estudianteId}/analisis/pdf";
            // A false result from the download service becomes a generic message, and the catch
            // below takes every exception type, unlike the other handlers, which catch only
            // ApiException.
            if (!await Files.OpenAuthenticatedAsync(url, $"analisis_{estudianteId}"))
                error = "No se pudo descargar el PDF.";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            descargando = false;
        }
    }
}

/*
 * Lists the students enrolled in one course and lets the user add or remove students, with the
 * markup built by hand in a render tree. Each time parameters are set, Cargar fetches both the
 * enrolled list and the candidate list for CursoId. Inscribir and Desinscribir each make one API
 * call, set a success message and then call Cargar again so both lists match the server. They
 * share the loading, procesando, error and ok flags with the render code, which picks between a
 * spinner, the two lists and the alert boxes based on them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Layout;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

/// <summary>
/// The :int constraint means a non-numeric segment such as /cursos/abc/inscripciones does not match
/// this route.
/// </summary>
[Route("/cursos/{CursoId:int}/inscripciones")]
public class Inscripciones : ComponentBase
{
    [Parameter] public int CursoId { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    /// <summary>
    /// Both lists start empty, so rendering before the first fetch finishes never meets a null.
    /// </summary>
    private List<InscripcionEstudianteDto> inscritos = [];
    private List<EstudianteDisponibleDto> disponibles = [];
    /// <summary>
    /// Starts true so the first render shows the spinner rather than empty lists before Cargar
    /// finishes.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// True while an enroll or unenroll call runs; every Quitar and Inscribir button is rendered
    /// disabled from it, which stops a second click during the call.
    /// </summary>
    private bool procesando;
    private string? error;
    private string? ok;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page content is passed as ChildContent to AuthGate, and inside that to a PermisoGate
        // given the permission string cursos:editar.
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(gate =>
        {
            gate.OpenComponent<PermisoGate>(2);
            gate.AddComponentParameter(3, "Permiso", "cursos:editar");
            gate.AddAttribute(4, "ChildContent", (RenderFragment)(page =>
            {
                page.OpenElement(5, "section");
                page.AddAttribute(6, "class", "pe-page");

                page.OpenElement(7, "button");
                page.AddAttribute(8, "type", "button");
                page.AddAttribute(9, "class", "btn btn-link pe-back-btn mb-2");
                page.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/cursos/{CursoId}")));
                page.AddMarkupContent(11, "<i class=\"bi bi-arrow-left\"></i> Curso\r\n            ");
                page.CloseElement();
                page.AddMarkupContent(12, "\r\n            ");
                page.AddMarkupContent(13, "<h1 class=\"h5 mb-3\">Inscripciones</h1>");

                // Cargar sets loading again on every reload, so after each enroll or unenroll the
                // spinner briefly replaces both lists.
                if (loading)
                {
                    page.OpenComponent<PeLoading>(14);
                    page.AddComponentParameter(15, "Text", "Cargando…");
                    page.CloseComponent();
                }
                else
                {
                    page.OpenElement(16, "div");
                    page.AddAttribute(17, "class", "pe-section-title");
                    page.AddContent(18, "Inscritos (");
                    page.AddContent(19, inscritos.Count);
                    page.AddContent(20, ")");
                    page.CloseElement();

                    // Sequence numbers stay fixed literals inside the loop because Blazor matches
                    // elements by the code location they come from, not by the iteration.
                    foreach (var ins in inscritos)
                    {
                        page.OpenElement(21, "div");
                        page.AddAttribute(22, "class", "pe-glass-card mb-2 d-flex justify-content-between align-items-center");
                        page.OpenElement(23, "div");
                        page.OpenElement(24, "strong");
                        page.AddContent(25, ins.Nombre);
                        page.AddContent(26, " ");
                        page.AddContent(27, ins.Apellido);
                        page.CloseElement();
                        page.AddMarkupContent(28, "\r\n                            ");
                        page.OpenElement(29, "div");
                        page.AddAttribute(30, "class", "small text-muted");
                        page.AddContent(31, ins.Username);
                        page.AddMarkupContent(32, " · ");
                        page.AddContent(33, ins.Estado);
                        page.CloseElement();
                        page.CloseElement();
                        page.AddMarkupContent(34, "\r\n                        ");
                        page.OpenElement(35, "button");
                        page.AddAttribute(36, "type", "button");
                        page.AddAttribute(37, "class", "btn btn-outline-danger btn-sm");
                        page.AddAttribute(38, "disabled", procesando);
                        // The lambda captures this iteration's ins, so each Quitar button sends
                        // its own student's id.
                        page.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Desinscribir(ins.EstudianteId)));
                        page.AddMarkupContent(40, "\r\n                            Quitar\r\n                        ");
                        page.CloseElement();
                        page.CloseElement();
                    }

                    page.AddMarkupContent(41, "<div class=\"pe-section-title mt-4\">Agregar estudiante</div>");

                    // Only students not marked YaInscrito are offered, and at most 20 of them. For
                    // example, 30 candidates with 8 already enrolled leave 22, and the first 20 in
                    // list order are shown.
                    foreach (var est in disponibles.Where(e => !e.YaInscrito).Take(20))
                    {
                        page.OpenElement(42, "div");
                        page.AddAttribute(43, "class", "pe-glass-card mb-2 d-flex justify-content-between align-items-center");
                        page.OpenElement(44, "div");
                        page.OpenElement(45, "strong");
                        page.AddContent(46, est.Nombre);
                        page.AddContent(47, " ");
                        page.AddContent(48, est.Apellido);
                        page.CloseElement();
                        page.AddMarkupContent(49, "\r\n                            ");
                        page.OpenElement(50, "div");
                        page.AddAttribute(51, "class", "small text-muted");
                        page.AddContent(52, est.Username);
                        page.CloseElement();
                        page.CloseElement();
                        page.AddMarkupContent(53, "\r\n                        ");
                        page.OpenElement(54, "button");
                        page.AddAttribute(55, "type", "button");
                        page.AddAttribute(56, "class", "btn pe-btn-primary btn-sm");
                        page.AddAttribute(57, "disabled", procesando);
                        page.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Inscribir(est.Id)));
                        page.AddMarkupContent(59, "\r\n                            Inscribir\r\n                        ");
                        page.CloseElement();
                        page.CloseElement();
                    }
                }

                // Both alerts are always added to the tree, and each gets whichever message is
                // current, including null.
                page.OpenComponent<PeAlert>(60);
                page.AddComponentParameter(61, "Message", error);
                page.CloseComponent();
                page.AddMarkupContent(62, "\r\n            ");
                page.OpenComponent<PeAlert>(63);
                page.AddComponentParameter(64, "Message", ok);
                page.AddComponentParameter(65, "Type", "success");
                page.CloseComponent();

                page.CloseElement();
            }));
            gate.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// This runs on first load and again whenever CursoId changes, so moving to another course
    /// reloads both lists.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await Cargar();

    private async Task Cargar()
    {
        // Only error is cleared here, not ok, so a success message set before a reload stays
        // visible afterwards.
        loading = true;
        error = null;
        try
        {
            // The two calls run one after the other. If the first throws, the second is skipped
            // and disponibles keeps its earlier contents.
            inscritos = await Api.InscripcionesCursoAsync(CursoId);
            disponibles = await Api.EstudiantesDisponiblesAsync(CursoId);
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught here. Any other exception passes to the caller after the
            // finally block clears loading.
            error = ex.Message;
        }
        finally
        {
            loading = false;
        }
    }

    private async Task Inscribir(int estudianteId)
    {
        procesando = true;
        ok = null;
        try
        {
            await Api.InscribirEstudianteCursoAsync(CursoId, estudianteId);
            ok = "Estudiante inscrito.";
            // This reload clears any earlier error. If the reload itself fails, Cargar catches the
            // failure, so the success message and the new error both show.
            await Cargar();
        }
        catch (ApiException ex)
        {
            // ok was already cleared above, so after a failed call only the error shows, and the
            // lists keep their last loaded state.
            error = ex.Message;
        }
        finally
        {
            // Runs whether the call succeeds or fails, so the buttons are enabled again in both
            // cases.
            procesando = false;
        }
    }

    private async Task Desinscribir(int estudianteId)
    {
        procesando = true;
        // Clearing ok first keeps the message from the earlier action from showing while this one
        // runs.
        ok = null;
        try
        {
            await Api.DesinscribirEstudianteCursoAsync(CursoId, estudianteId);
            ok = "Estudiante desinscrito.";
            // Reloads both lists, so the removed student leaves the enrolled list and reappears
            // among the candidates if the server no longer marks them YaInscrito.
            await Cargar();
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            procesando = false;
        }
    }
}

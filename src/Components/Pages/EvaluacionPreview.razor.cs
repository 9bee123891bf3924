/*
 * Shows a teacher a read-only preview of an evaluation, inside the AuthGate component: its title,
 * its instructions and each question with its options listed. OnInitializedAsync loads the
 * evaluation once and copies its module id. The render then shows one of three states: the loading
 * indicator, an error alert, or the content. The back button uses the module id to search the
 * course list for the course that holds that module. It falls back to /cursos when the id is not
 * positive, no course matches, or an API call throws ApiException.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/evaluaciones/{EvaluacionId:int}/vista-previa")]
public class EvaluacionPreview : ComponentBase
{
    /// <summary>
    /// Stays null when the load throws ApiException; the render then shows the alert with the
    /// stored error text.
    /// </summary>
    private EvaluacionDetalleDto? evaluacion;
    private string? error;
    /// <summary>
    /// Copied from the loaded evaluation; it stays 0 when loading failed, which makes Volver go
    /// straight to /cursos.
    /// </summary>
    private int _moduloId;
    /// <summary>
    /// Starts true so that the render before OnInitializedAsync finishes shows the loading
    /// indicator, not the error alert with a null message.
    /// </summary>
    private bool loading = true;

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private ZenvaRioApi Api { get; set; } = default!;

    [Parameter]
    public int EvaluacionId { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderContenido);
        builder.CloseComponent();
    }

    private void RenderContenido(RenderTreeBuilder b)
    {
        b.OpenElement(2, "section");
        b.AddAttribute(3, "class", "pe-page");

        if (loading)
        {
            b.OpenComponent<PeLoading>(4);
            b.AddComponentParameter(5, "Text", "Cargando vista previa…");
            b.CloseComponent();
        }
        else if (evaluacion is null)
        {
            b.OpenComponent<PeAlert>(6);
            b.AddComponentParameter(7, "Message", error);
            b.CloseComponent();
        }
        else
        {
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "pe-glass-card mb-3");
            b.AddMarkupContent(10, "<span class=\"pe-badge\">Vista previa (docente)</span>\r\n                ");
            b.OpenElement(11, "h1");
            b.AddAttribute(12, "class", "h5 mt-2");
            b.AddContent(13, evaluacion.Titulo);
            b.CloseElement();
            if (!string.IsNullOrEmpty(evaluacion.Instrucciones))
            {
                b.OpenElement(14, "p");
                b.AddAttribute(15, "class", "small text-muted");
                b.AddContent(16, evaluacion.Instrucciones);
                b.CloseElement();
            }
            b.CloseElement();

            // Select pairs each question with its 1-based position, so the third question in the
            // list is shown as "3. " followed by its statement.
            foreach (var (pregunta, numero) in evaluacion.Preguntas.Select((p, idx) => (p, idx + 1)))
            {
                b.OpenElement(17, "div");
                b.AddAttribute(18, "class", "pe-glass-card mb-2");
                b.OpenElement(19, "strong");
                b.AddContent(20, numero);
                b.AddContent(21, ". ");
                b.AddContent(22, pregunta.Enunciado);
                b.CloseElement();
                b.AddMarkupContent(23, "\r\n                    ");
                b.OpenElement(24, "ul");
                b.AddAttribute(25, "class", "small mt-2 mb-0");
                foreach (var opcion in pregunta.Opciones)
                {
                    b.OpenElement(26, "li");
                    b.AddContent(27, opcion.Texto);
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
            }

            b.OpenElement(28, "button");
            b.AddAttribute(29, "type", "button");
            b.AddAttribute(30, "class", "btn pe-btn-primary btn-sm mt-2");
            b.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Volver));
            b.AddContent(32, "Volver al curso");
            b.CloseElement();
        }

        b.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            evaluacion = await Api.EvaluacionVistaPreviaAsync(EvaluacionId);
            _moduloId = evaluacion.ModuloId;
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Cleared in finally so the page leaves the loading state on success and on
            // ApiException alike.
            loading = false;
        }
    }

    private async Task Volver()
    {
        // A positive id means the evaluation loaded, so the matching course page can be searched
        // for; otherwise there is nothing to look up.
        if (_moduloId > 0)
            Nav.NavigateTo(await RutaCursoDelModulo(), forceLoad: false);
        else
            Nav.NavigateTo("/cursos", forceLoad: false);
    }

    private async Task<string> RutaCursoDelModulo()
    {
        try
        {
            // Requests the modules of each course in turn and returns the first course whose list
            // holds _moduloId, so N courses can cost up to N+1 API calls. A null course list is
            // treated as empty, and a null module list counts as no match.
            foreach (var c in await Api.ListarCursosAsync() ?? new())
                if ((await Api.ModulosAsync(c.Id))?.Any(m => m.Id == _moduloId) == true)
                    return $"/cursos/{c.Id}";
        }
        catch (ApiException) { }
        // Reached when no course holds the module or when any of the calls throws ApiException.
        return "/cursos";
    }
}

/*
 * Shows the courses returned by ListarCursosAsync inside AuthGate: skeleton placeholders while
 * loading, then one linked card per course. A create link is wrapped in a PermisoGate with the
 * cursos:crear permission, and students also get a form to enroll with a course code.
 * OnInitializedAsync loads the list through Cargar, and Inscribir sends the trimmed code, shows a
 * success message and reloads the list through the same method. Errors from either call go to a
 * shared alert.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/cursos")]
public class Cursos : ComponentBase
{
    private List<Models.CursoDto> cursos = new();
    /// <summary>
    /// Starts true so the first render, before ListarCursosAsync returns, shows the skeletons
    /// instead of an empty list.
    /// </summary>
    private bool loading = true;
    private string codigo = "";
    private bool inscribiendo;
    /// <summary>
    /// error is shown in a plain alert and msgInscripcion in a success alert; Inscribir clears both
    /// before each attempt.
    /// </summary>
    private string? error, msgInscripcion;

    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private ZenvaRioApi Api { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => RenderPagina(b)));
        builder.CloseComponent();
    }

    private void RenderPagina(RenderTreeBuilder b)
    {
        b.OpenElement(2, "section");
        b.AddAttribute(3, "class", "pe-page");
        if (loading)
        {
            b.OpenComponent<PeSkeleton>(4);
            b.AddComponentParameter(5, "Class", "pe-skeleton-line mb-2");
            b.CloseComponent();
            b.AddMarkupContent(6, "\r\n            ");
            b.OpenComponent<PeSkeleton>(7);
            b.AddComponentParameter(8, "Class", "pe-skeleton-card mb-3");
            b.CloseComponent();
            b.AddMarkupContent(9, "\r\n            ");
            b.OpenComponent<PeSkeleton>(10);
            b.AddComponentParameter(11, "Class", "pe-skeleton-card mb-3");
            b.CloseComponent();
        }
        else
        {
            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "d-flex justify-content-between align-items-center mb-2");
            b.OpenElement(14, "div");
            b.AddAttribute(15, "class", "pe-section-title mb-0");
            // Students see the heading Mis cursos and the enrollment card; other users see Cursos
            // and no card.
            b.AddContent(16, Auth.EsEstudiante ? "Mis cursos" : "Cursos");
            b.CloseElement();
            b.AddMarkupContent(17, "\r\n                ");
            b.OpenComponent<PermisoGate>(18);
            b.AddComponentParameter(19, "Permiso", "cursos:crear");
            b.AddAttribute(20, "ChildContent", (RenderFragment)(gate =>
                gate.AddMarkupContent(21, "<a href=\"/cursos/nuevo\" class=\"btn pe-btn-primary btn-sm\">+ Curso</a>")));
            b.CloseComponent();
            b.CloseElement();

            // Every iteration reuses the card's sequence numbers and no key is set, so the
            // renderer matches cards to the previous render by position.
            foreach (var c in cursos)
            {
                b.OpenElement(22, "a");
                // Each card links to /cursos/ plus the course id, e.g. id 7 gives /cursos/7, and
                // passes PortadaUrl unchanged to PeAuthImage.
                b.AddAttribute(23, "href", "/cursos/" + c.Id);
                b.AddAttribute(24, "class", "pe-course-card mb-3 d-block text-decoration-none");
                b.OpenComponent<PeAuthImage>(25);
                b.AddComponentParameter(26, "Url", c.PortadaUrl);
                b.AddComponentParameter(27, "Class", "pe-course-img");
                b.CloseComponent();
                b.AddMarkupContent(28, "\r\n                    ");
                b.OpenElement(29, "div");
                b.AddAttribute(30, "class", "pe-course-body");
                b.OpenElement(31, "strong");
                b.AddContent(32, c.Nombre);
                b.CloseElement();
                b.AddMarkupContent(33, "\r\n                        ");
                b.OpenElement(34, "div");
                b.AddAttribute(35, "class", "small text-muted");
                b.AddContent(36, c.DocenteNombre);
                b.AddMarkupContent(37, " · ");
                b.AddContent(38, c.Nivel);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }

            if (Auth.EsEstudiante)
            {
                b.OpenElement(39, "div");
                b.AddAttribute(40, "class", "pe-glass-card mt-4");
                b.AddMarkupContent(41, "<h2 class=\"h6\">Inscribirme con código</h2>\r\n                ");
                b.OpenElement(42, "input");
                b.AddAttribute(43, "class", "form-control pe-input mb-2");
                b.AddAttribute(44, "placeholder", "Código del curso");
                b.AddAttribute(45, "value", BindConverter.FormatValue(codigo));
                b.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, v => codigo = v, codigo));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.AddMarkupContent(47, "\r\n                ");
                b.OpenElement(48, "button");
                b.AddAttribute(49, "class", "btn pe-btn-primary btn-sm");
                b.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Inscribir));
                b.AddAttribute(51, "disabled", inscribiendo);
                b.AddContent(52, inscribiendo ? "Inscribiendo…" : "Inscribir");
                b.CloseElement();
                b.AddMarkupContent(53, "\r\n                ");
                b.OpenComponent<PeAlert>(54);
                b.AddComponentParameter(55, "Message", msgInscripcion);
                b.AddComponentParameter(56, "Type", "success");
                b.CloseComponent();
                b.CloseElement();
            }

            b.OpenComponent<PeAlert>(57);
            b.AddComponentParameter(58, "Message", error);
            b.CloseComponent();
        }
        b.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await Cargar();

    /// <summary>
    /// On ApiException the previous list is kept (empty on the first load) and the message goes to
    /// error; loading is cleared in finally, so the skeletons are not left in place after a
    /// failure.
    /// </summary>
    private async Task Cargar()
    {
        loading = true;
        try { cursos = await Api.ListarCursosAsync(); }
        catch (ApiException ex) { error = ex.Message; }
        finally { loading = false; }
    }

    private async Task Inscribir()
    {
        // An empty or whitespace-only code returns silently, with no request and no message.
        if (string.IsNullOrWhiteSpace(codigo)) return;
        inscribiendo = true;
        msgInscripcion = null;
        error = null;
        try
        {
            // After a successful enrollment the input is cleared and the list reloaded so the new
            // course appears; if that reload fails, error is set while the success message stays.
            await Api.InscribirAsync(codigo.Trim());
            msgInscripcion = "¡Inscripción exitosa!";
            codigo = "";
            await Cargar();
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { inscribiendo = false; }
    }
}

/*
 * Shows one course's detail page inside an AuthGate: it loads the course, optional student
 * progress, its modules and each module's materials and evaluations from ZenvaRioApi, then draws a
 * hero header, editor links, a progress bar, a certificate download and one ModuloAccordion per
 * module. OnParametersSetAsync runs Cargar, which fills the fields that RenderContenido reads, and
 * the loading flag and curso pick which of three states is drawn. Stepper buttons and accordion
 * toggles change the abiertos set. A material click stores the material in MaterialViewState
 * before navigating. The certificate button saves the PDF through FileDownloadService.
 */
using System.Globalization;
using telmerix.Components.Aula;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace telmerix.Components.Pages;

/// <summary>
/// The int constraint means a non-numeric segment does not match this route.
/// </summary>
[Route("/cursos/{CursoId:int}")]
public class CursoDetalle : ComponentBase
{
    [Parameter] public int CursoId { get; set; }
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] AuthService Auth { get; set; } = default!;
    [Inject] MaterialViewState ViewState { get; set; } = default!;
    [Inject] FileDownloadService Downloads { get; set; } = default!;
    [Inject] ZenvaRioApi Api { get; set; } = default!;

    CursoDto? curso;
    ProgresoCursoDto? progreso;
    List<ModuloDto> modulos = [];
    /// <summary>
    /// Keyed by module Id; a module whose fetch failed has no entry, and rendering substitutes an
    /// empty list.
    /// </summary>
    Dictionary<int, List<MaterialDto>> materiales = [];
    Dictionary<int, List<EvaluacionResumenDto>> evaluaciones = [];
    /// <summary>
    /// Ids of expanded modules; the stepper's is-active class and each accordion's Expanded flag
    /// both read this one set.
    /// </summary>
    HashSet<int> abiertos = [];
    bool loading = true;
    bool descargandoCert;
    string? error;
    string? heroStyle;
    /// <summary>
    /// Whole modules derived from the progress percentage, compared against 1-based step numbers to
    /// mark steps done.
    /// </summary>
    int modulosCompletados;
    string? certMsg;

    /// <summary>
    /// Whitespace markup placed between sibling elements so they keep the spacing that inline
    /// markup would give them.
    /// </summary>
    const string Separador = "\r\n\r\n                    ";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // All page content goes to AuthGate as its ChildContent fragment, so AuthGate controls
        // whether it appears.
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderContenido);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers must stay fixed per call site for Blazor's diffing, so they are literals
    /// even inside loops, where one number repeats on every iteration.
    /// </summary>
    void RenderContenido(RenderTreeBuilder b)
    {
        b.OpenElement(2, "section");
        b.AddAttribute(3, "class", "pe-page pe-curso-page");
        // Three states: still loading, loaded with no course (only the error alert), or the full
        // course view.
        if (loading)
        {
            b.OpenComponent<PeLoading>(4);
            b.AddComponentParameter(5, "Text", "Cargando curso…");
            b.CloseComponent();
        }
        else if (curso is null)
        {
            b.OpenComponent<PeAlert>(6);
            b.AddComponentParameter(7, "Message", error);
            b.CloseComponent();
        }
        else
        {
            if (curso.PuedeEditar)
            {
                b.OpenElement(8, "div");
                b.AddAttribute(9, "class", "d-flex flex-wrap gap-2 mb-2");

                b.OpenElement(10, "a");
                b.AddAttribute(11, "href", $"/cursos/{CursoId}/editar");
                b.AddAttribute(12, "class", "btn pe-btn-outline btn-sm");
                b.AddContent(13, "Editar curso");
                b.CloseElement();
                b.AddMarkupContent(14, Separador);

                b.OpenElement(15, "a");
                b.AddAttribute(16, "href", $"/cursos/{CursoId}/inscripciones");
                b.AddAttribute(17, "class", "btn pe-btn-outline btn-sm");
                b.AddContent(18, "Inscripciones");
                b.CloseElement();
                b.AddMarkupContent(19, Separador);

                b.OpenElement(20, "a");
                b.AddAttribute(21, "href", $"/cursos/{CursoId}/modulos/nuevo");
                b.AddAttribute(22, "class", "btn pe-btn-primary btn-sm");
                b.AddMarkupContent(23, "+ Módulo");
                b.CloseElement();

                b.CloseElement();
            }

            b.OpenElement(24, "div");
            b.AddAttribute(25, "class", "pe-curso-hero");
            // While heroStyle is null, Blazor omits the style attribute and the hero shows no
            // cover image.
            b.AddAttribute(26, "style", heroStyle);
            b.OpenElement(27, "div");
            b.AddAttribute(28, "class", "pe-curso-hero-overlay");

            b.OpenElement(29, "span");
            b.AddAttribute(30, "class", "pe-curso-nivel");
            b.AddContent(31, curso.Nivel);
            b.CloseElement();
            b.AddMarkupContent(32, Separador);

            b.OpenElement(33, "h1");
            b.AddAttribute(34, "class", "pe-curso-title");
            b.AddContent(35, curso.Nombre);
            b.CloseElement();
            b.AddMarkupContent(36, Separador);

            b.OpenElement(37, "p");
            b.AddAttribute(38, "class", "pe-curso-docente");
            b.AddMarkupContent(39, "<i class=\"bi bi-person\"></i> ");
            b.AddContent(40, curso.DocenteNombre);
            b.CloseElement();

            // Progress is shown only to non-editors, and only when its optional fetch succeeded.
            if (!curso.PuedeEditar && progreso is not null)
            {
                b.OpenElement(41, "div");
                b.AddAttribute(42, "class", "pe-curso-progress");
                b.OpenElement(43, "div");
                b.AddAttribute(44, "class", "d-flex justify-content-between small mb-1");
                b.AddMarkupContent(45, "<span>Progreso</span>\r\n\r\n                                ");
                b.OpenElement(46, "span");
                b.AddAttribute(47, "class", "pe-progress-pct");
                // The "0" format gives a whole-number label, while the bar width below uses the
                // invariant culture so CSS gets a period: 37.5 becomes "width:37.5%", never
                // "37,5".
                b.AddContent(48, progreso.PorcentajeAvance.ToString("0"));
                b.AddContent(49, "%");
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(50, "\r\n\r\n                            ");
                b.OpenElement(51, "div");
                b.AddAttribute(52, "class", "pe-progress pe-progress-animated");
                b.OpenElement(53, "div");
                b.AddAttribute(54, "class", "pe-progress-bar");
                b.AddAttribute(55, "style", "width:" + progreso.PorcentajeAvance.ToString(CultureInfo.InvariantCulture) + "%");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }

            // Only editors see the access code.
            if (curso.PuedeEditar && !string.IsNullOrEmpty(curso.CodigoAcceso))
            {
                b.OpenElement(56, "p");
                b.AddAttribute(57, "class", "small mt-2 mb-0");
                b.AddMarkupContent(58, "Código: ");
                b.OpenElement(59, "code");
                b.AddContent(60, curso.CodigoAcceso);
                b.CloseElement();
                b.CloseElement();
            }

            b.CloseElement();
            b.CloseElement();

            if (!curso.PuedeEditar && progreso is not null && progreso.AptoCertificado)
            {
                b.OpenElement(61, "div");
                b.AddAttribute(62, "class", "pe-glass-card mb-3");
                b.OpenElement(63, "p");
                b.AddAttribute(64, "class", "small text-success mb-2");
                b.AddContent(65, progreso.MensajeCertificado);
                b.CloseElement();
                if (!string.IsNullOrEmpty(certMsg))
                {
                    b.OpenElement(66, "p");
                    b.AddAttribute(67, "class", "small text-success mb-2");
                    b.AddContent(68, certMsg);
                    b.CloseElement();
                }
                b.OpenElement(69, "button");
                b.AddAttribute(70, "type", "button");
                b.AddAttribute(71, "class", "btn pe-btn-primary btn-sm");
                // Disabling the button while descargandoCert is true keeps a second download from
                // starting before the first finishes.
                b.AddAttribute(72, "disabled", descargandoCert);
                b.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DescargarCertificado));
                b.AddContent(74, descargandoCert ? "Descargando…" : "Descargar certificado PDF");
                b.CloseElement();
                b.CloseElement();
            }

            // The stepper appears only for non-editors with at least two modules.
            if (!curso.PuedeEditar && modulos.Count > 1)
            {
                b.OpenElement(75, "div");
                b.AddAttribute(76, "class", "pe-modulo-stepper mb-3");
                foreach (var (m, numero) in ModulosOrdenados())
                {
                    // Example: 4 modules and modulosCompletados 2 mark steps 1 and 2 as is-done.
                    var hecho = numero <= modulosCompletados;
                    // Copying Id into a local makes each lambda capture this iteration's module.
                    var id = m.Id;
                    b.OpenElement(77, "button");
                    b.AddAttribute(78, "type", "button");
                    b.AddAttribute(79, "class", "pe-step " + (hecho ? "is-done" : "") + " " + (abiertos.Contains(id) ? "is-active" : ""));
                    b.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IrModulo(id)));
                    b.AddAttribute(81, "title", m.Titulo);
                    b.AddContent(82, numero);
                    b.CloseElement();
                }
                b.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(curso.Descripcion))
            {
                b.OpenElement(83, "p");
                b.AddAttribute(84, "class", "pe-curso-desc text-muted small mb-3");
                b.AddContent(85, curso.Descripcion);
                b.CloseElement();
            }

            b.OpenElement(86, "div");
            b.AddAttribute(87, "class", "pe-section-title");
            b.AddMarkupContent(88, "Módulos (");
            b.AddContent(89, modulos.Count);
            b.AddContent(90, ")");
            b.CloseElement();

            foreach (var (m, numero) in ModulosOrdenados())
            {
                var id = m.Id;
                // TryGetValue leaves mats or evals null when that module's fetch failed, and the
                // parameters below replace null with an empty list.
                materiales.TryGetValue(id, out var mats);
                evaluaciones.TryGetValue(id, out var evals);
                b.OpenComponent<ModuloAccordion>(91);
                b.AddComponentParameter(92, "Modulo", m);
                b.AddComponentParameter(93, "CursoId", CursoId);
                b.AddComponentParameter(94, "Orden", numero);
                b.AddComponentParameter(95, "PuedeEditar", curso.PuedeEditar);
                b.AddComponentParameter(96, "Materiales", mats ?? new List<MaterialDto>());
                b.AddComponentParameter(97, "Evaluaciones", evals ?? new List<EvaluacionResumenDto>());
                b.AddComponentParameter(98, "Expanded", abiertos.Contains(id));
                b.AddComponentParameter(99, "OnToggle", EventCallback.Factory.Create(this, () => ToggleModulo(id)));
                b.AddComponentParameter(100, "OnMaterialClick", EventCallback.Factory.Create<MaterialDto>(this, new Action<MaterialDto>(VerMaterial)));
                b.CloseComponent();
            }

            // This second alert shows errors from later actions, such as the certificate download,
            // while the course stays visible.
            b.OpenComponent<PeAlert>(101);
            b.AddComponentParameter(102, "Message", error);
            b.CloseComponent();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Numbers follow position after sorting, not the Orden value: Orden 10, 20, 30 yields 1, 2, 3.
    /// OrderBy is stable, so ties keep their list order.
    /// </summary>
    IEnumerable<(ModuloDto Modulo, int Numero)> ModulosOrdenados() =>
        modulos.OrderBy(x => x.Orden).Select((m, i) => (m, i + 1));

    /// <summary>
    /// Runs on every parameter change, so moving to another CursoId on the same component instance
    /// reloads everything.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await Cargar();

    async Task Cargar()
    {
        // State is reset before fetching so the previous course's error, cover and progress are
        // not shown during the new load.
        loading = true;
        error = null;
        heroStyle = null;
        progreso = null;
        try
        {
            curso = await Api.ObtenerCursoAsync(CursoId);
            // Progress is requested only for non-editors; if it fails, progreso stays null, which
            // hides the progress bar and the certificate card.
            if (!curso.PuedeEditar)
            {
                try { progreso = await Api.ProgresoCursoAsync(CursoId); }
                catch { /* progreso opcional */ }
            }
            modulos = await Api.ModulosAsync(CursoId);
            // Cleared before refilling so entries from a previously loaded course do not remain.
            materiales.Clear();
            evaluaciones.Clear();
            foreach (var m in modulos)
            {
                // A failing module fetch is swallowed; that module still renders, just with an
                // empty list.
                try { materiales[m.Id] = await Api.MaterialesAsync(m.Id); }
                catch { /* material individual falla */ }
                try { evaluaciones[m.Id] = await Api.EvaluacionesModuloAsync(m.Id); }
                catch { /* evaluaciones por módulo */ }
            }
            // The module with the lowest Orden is added to the expanded set.
            if (modulos.Any())
                abiertos.Add(modulos.OrderBy(x => x.Orden).First().Id);

            // This step must follow the progreso and modulos assignments, because both feed the
            // calculation.
            CalcularModulosCompletados();
            await CargarPortada();
        }
        catch (ApiException ex)
        {
            // Only ApiException is handled here; setting curso to null switches the view to the
            // error alert. The finally block clears loading in every case.
            error = ex.Message;
            curso = null;
        }
        finally
        {
            loading = false;
        }
    }

    void CalcularModulosCompletados()
    {
        if (progreso is null || modulos.Count == 0)
        {
            modulosCompletados = 0;
            return;
        }

        // Example: 4 modules at 62.5% gives 2.5, and Math.Round's default to-even midpoint
        // rounding yields 2; at 75% it yields 3.
        modulosCompletados = (int)Math.Round(progreso.PorcentajeAvance / 100.0 * modulos.Count);
    }

    async Task CargarPortada()
    {
        // With no cover URL, heroStyle stays null and the hero has no background image.
        if (curso?.PortadaUrl is null)
            return;

        try
        {
            // The image is embedded as a data URL in the inline style; a null result or an
            // exception leaves the hero without a background.
            var dataUrl = await Downloads.GetDataUrlAsync(curso.PortadaUrl);
            if (dataUrl is not null)
                heroStyle = $"background-image:url('{dataUrl}')";
        }
        catch
        {
            // sin portada visible
        }
    }

    void ToggleModulo(int id)
    {
        // HashSet.Add returns false when the id is already present, so a second click removes it
        // and collapses the module.
        if (!abiertos.Add(id))
            abiertos.Remove(id);
    }

    /// <summary>
    /// Stepper clicks only expand a module; they never collapse one.
    /// </summary>
    void IrModulo(int id) => abiertos.Add(id);

    void VerMaterial(MaterialDto mat)
    {
        // The material is stored before navigating so the material page can read it from the
        // shared view state.
        ViewState.Set(mat);
        Nav.NavigateTo($"/cursos/{CursoId}/material/{mat.Id}");
    }

    async Task DescargarCertificado()
    {
        // Clears earlier messages so only this attempt's outcome is shown.
        descargandoCert = true;
        error = null;
        certMsg = null;
        try
        {
            // The middle tuple value is ignored; on failure the third value, when present, becomes
            // the error text, otherwise a fixed message is used.
            var (ok, _, path) = await Downloads.SaveToDownloadsAsync(
                $"/api/v1/cursos/{CursoId}/certificado",
                $"certificado-curso-{CursoId}");
            if (ok)
                certMsg = "Certificado PDF guardado en la carpeta Descargas.";
            else
                error = path ?? "No se pudo descargar el certificado.";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Runs even when the call throws, so the button is re-enabled.
            descargandoCert = false;
        }
    }
}

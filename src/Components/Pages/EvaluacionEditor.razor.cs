/*
 * Lets a user holding the `evaluaciones:crear` permission compose a new multiple-choice evaluation
 * for a module and submit it. The form state lives in private fields and in a list of
 * `PreguntaForm` objects. `BuildRenderTree` binds each input directly to these through change
 * binders, and the button handlers add or remove questions and options. `Guardar` validates the
 * whole form, turns the `PreguntaForm` list into nested `CrearEvaluacionRequest`,
 * `CrearPreguntaRequest` and `CrearOpcionRequest` objects, posts them for `ModuloId`, and on
 * success navigates to the preview page of the created evaluation.
 */
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace telmerix.Components.Pages;

[Route("/cursos/{CursoId:int}/modulos/{ModuloId:int}/evaluaciones/nuevo")]
public class EvaluacionEditor : ComponentBase
{
    [Parameter] public int CursoId { get; set; }
    [Parameter] public int ModuloId { get; set; }

    [Inject] private NavigationManager Nav { get; set; }
    [Inject] private ZenvaRioApi Api { get; set; }

    private string titulo = "";
    private string instrucciones = "";
    private decimal puntajeAprob = 60;
    private int? tiempoLimite;
    /// <summary>
    /// Starts with one blank question so the form is never empty. The remove button is only
    /// rendered while more than one question exists, so the list keeps at least one entry.
    /// </summary>
    private List<PreguntaForm> preguntas = new() { new PreguntaForm() };
    /// <summary>
    /// Set for the duration of the API call. It disables the submit button and swaps its label,
    /// which stops a second submission while the first is still pending.
    /// </summary>
    private bool guardando;
    private string? error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(gate =>
        {
            // Nested inside `AuthGate`, so the form content is only rendered through both gates.
            gate.OpenComponent<PermisoGate>(2);
            gate.AddComponentParameter(3, "Permiso", "evaluaciones:crear");
            gate.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(5, "section");
                content.AddAttribute(6, "class", "pe-page");

                content.OpenElement(7, "button");
                content.AddAttribute(8, "type", "button");
                content.AddAttribute(9, "class", "btn btn-link pe-back-btn mb-2");
                content.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Volver));
                content.AddMarkupContent(11, "<i class=\"bi bi-arrow-left\"></i> Curso");
                content.CloseElement();

                content.AddMarkupContent(12, "<h1 class=\"h5 mb-3\">Nueva evaluación</h1>");

                content.OpenElement(13, "div");
                content.AddAttribute(14, "class", "pe-glass-card mb-3");

                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "mb-2");
                content.AddMarkupContent(17, "<label class=\"form-label\">Título *</label>");
                content.OpenElement(18, "input");
                content.AddAttribute(19, "class", "form-control pe-input");
                content.AddAttribute(20, "value", BindConverter.FormatValue(titulo));
                // Change binders update the field only when the input fires `onchange` (on blur or
                // commit), not on every keystroke. `SetUpdatesAttributeName` tells the renderer
                // that the browser itself changes `value`.
                content.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, value => titulo = value, titulo));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(22, "div");
                content.AddAttribute(23, "class", "mb-2");
                content.AddMarkupContent(24, "<label class=\"form-label\">Instrucciones</label>");
                content.OpenElement(25, "textarea");
                content.AddAttribute(26, "class", "form-control pe-input");
                content.AddAttribute(27, "rows", "2");
                content.AddAttribute(28, "value", BindConverter.FormatValue(instrucciones));
                content.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, value => instrucciones = value, instrucciones));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(30, "div");
                content.AddAttribute(31, "class", "row g-2");

                content.OpenElement(32, "div");
                content.AddAttribute(33, "class", "col-6");
                content.AddMarkupContent(34, "<label class=\"form-label\">% Aprobación</label>");
                content.OpenElement(35, "input");
                content.AddAttribute(36, "type", "number");
                content.AddAttribute(37, "class", "form-control pe-input");
                content.AddAttribute(38, "min", "0");
                content.AddAttribute(39, "max", "100");
                content.AddAttribute(40, "value", BindConverter.FormatValue(puntajeAprob, CultureInfo.InvariantCulture));
                // Uses the invariant culture so the decimal is formatted and parsed with a dot,
                // matching what a number input sends regardless of the server culture.
                content.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, value => puntajeAprob = value, puntajeAprob, CultureInfo.InvariantCulture));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(42, "div");
                content.AddAttribute(43, "class", "col-6");
                content.AddMarkupContent(44, "<label class=\"form-label\">Tiempo (min)</label>");
                content.OpenElement(45, "input");
                content.AddAttribute(46, "type", "number");
                content.AddAttribute(47, "class", "form-control pe-input");
                content.AddAttribute(48, "min", "1");
                content.AddAttribute(49, "placeholder", "Opcional");
                content.AddAttribute(50, "value", BindConverter.FormatValue(tiempoLimite, CultureInfo.InvariantCulture));
                // `tiempoLimite` is a nullable int, so clearing the input binds null, and null is
                // passed through to the request unchanged.
                content.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, value => tiempoLimite = value, tiempoLimite, CultureInfo.InvariantCulture));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();

                content.CloseElement();
                content.CloseElement();

                content.OpenElement(52, "div");
                content.AddAttribute(53, "class", "pe-section-title");
                content.AddContent(54, "Preguntas (");
                content.AddContent(55, preguntas.Count);
                content.AddContent(56, ")");
                content.CloseElement();

                // Sequence numbers inside the loop are constants, so every question reuses the
                // same numbers for its elements, as the render tree builder expects for loops.
                for (int i = 0; i < preguntas.Count; i++)
                {
                    // Copies the loop counter because the click lambdas run later. Capturing `i`
                    // directly would make every handler see its final value, `preguntas.Count`.
                    int idx = i;
                    var p = preguntas[idx];

                    content.OpenElement(57, "div");
                    content.AddAttribute(58, "class", "pe-glass-card mb-2");

                    content.OpenElement(59, "div");
                    content.AddAttribute(60, "class", "d-flex justify-content-between mb-2");
                    content.OpenElement(61, "strong");
                    content.AddContent(62, "Pregunta ");
                    content.AddContent(63, idx + 1);
                    content.CloseElement();
                    if (preguntas.Count > 1)
                    {
                        content.OpenElement(64, "button");
                        content.AddAttribute(65, "type", "button");
                        content.AddAttribute(66, "class", "btn btn-link btn-sm text-danger p-0");
                        // Removing a question shifts the later questions down one index. Their
                        // labels and radio group names are recomputed on the next render.
                        content.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QuitarPregunta(idx)));
                        content.AddContent(68, "Quitar");
                        content.CloseElement();
                    }
                    content.CloseElement();

                    content.OpenElement(69, "textarea");
                    content.AddAttribute(70, "class", "form-control pe-input mb-2");
                    content.AddAttribute(71, "rows", "2");
                    content.AddAttribute(72, "placeholder", "Enunciado");
                    content.AddAttribute(73, "value", BindConverter.FormatValue(p.Enunciado));
                    content.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder(this, value => p.Enunciado = value, p.Enunciado));
                    content.SetUpdatesAttributeName("value");
                    content.CloseElement();

                    for (int j = 0; j < p.Opciones.Count; j++)
                    {
                        // Per-iteration copy of `j`, for the same reason as `idx`, so each radio
                        // and option binder targets its own option.
                        int oidx = j;

                        content.OpenElement(75, "div");
                        content.AddAttribute(76, "class", "d-flex gap-2 mb-1 align-items-center");

                        content.OpenElement(77, "input");
                        content.AddAttribute(78, "type", "radio");
                        // One radio group name per question, e.g. `correcta_0` and `correcta_1`,
                        // so selecting an answer in one question does not clear the selection in
                        // another.
                        content.AddAttribute(79, "name", RadioGroup(idx));
                        content.AddAttribute(80, "checked", p.CorrectaIndex == oidx);
                        // Any change event on this radio marks its option as correct. The
                        // `checked` attribute above then reflects `CorrectaIndex` on re-render.
                        content.AddAttribute(81, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => p.CorrectaIndex = oidx));
                        content.CloseElement();

                        content.OpenElement(82, "input");
                        content.AddAttribute(83, "class", "form-control form-control-sm pe-input");
                        content.AddAttribute(84, "placeholder", $"Opción {oidx + 1}");
                        content.AddAttribute(85, "value", BindConverter.FormatValue(p.Opciones[oidx]));
                        content.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, value => p.Opciones[oidx] = value, p.Opciones[oidx]));
                        content.SetUpdatesAttributeName("value");
                        content.CloseElement();

                        content.CloseElement();
                    }

                    // The add-option button disappears once a question has 5 options, which caps
                    // the options added through this form at 5.
                    if (p.Opciones.Count < 5)
                    {
                        content.OpenElement(87, "button");
                        content.AddAttribute(88, "type", "button");
                        content.AddAttribute(89, "class", "btn btn-link btn-sm p-0");
                        content.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AgregarOpcion(p)));
                        content.AddMarkupContent(91, "+ Opción");
                        content.CloseElement();
                    }

                    content.CloseElement();
                }

                content.OpenElement(92, "button");
                content.AddAttribute(93, "type", "button");
                content.AddAttribute(94, "class", "btn pe-btn-outline btn-sm mb-3");
                content.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AgregarPregunta));
                content.AddContent(96, "+ Pregunta");
                content.CloseElement();

                content.OpenComponent<PeAlert>(97);
                content.AddComponentParameter(98, "Message", error);
                content.CloseComponent();

                content.OpenElement(99, "button");
                content.AddAttribute(100, "type", "button");
                content.AddAttribute(101, "class", "btn pe-btn-primary");
                content.AddAttribute(102, "disabled", guardando);
                content.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
                content.AddContent(104, guardando ? "Creando…" : "Crear evaluación");
                content.CloseElement();

                content.CloseElement();
            }));
            gate.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void AgregarPregunta() => preguntas.Add(new PreguntaForm());
    private void QuitarPregunta(int i) => preguntas.RemoveAt(i);

    private static string RadioGroup(int idx) => $"correcta_{idx}";

    private void Volver() => Nav.NavigateTo($"/cursos/{CursoId}");

    /// <summary>
    /// Adds a blank option. Blank options are allowed while editing and are dropped when the
    /// request is built in `Guardar`.
    /// </summary>
    private static void AgregarOpcion(PreguntaForm p) => p.Opciones.Add(string.Empty);

    /// <summary>
    /// Validates before any API call and stops at the first problem, putting its message in
    /// `error`. The title comes first, then each question in order: a statement, at least two
    /// non-blank options, and a correct index that points to a non-blank option.
    /// </summary>
    private async Task Guardar()
    {
        if (string.IsNullOrWhiteSpace(titulo)) { error = "Título obligatorio."; return; }
        foreach (var p in preguntas)
        {
            if (string.IsNullOrWhiteSpace(p.Enunciado)) { error = "Completa todos los enunciados."; return; }
            if (p.Opciones.Count(o => !string.IsNullOrWhiteSpace(o)) < 2)
            { error = "Cada pregunta necesita al menos 2 opciones."; return; }
            // `ElementAtOrDefault` returns null when `CorrectaIndex` is out of range, and null
            // fails the same whitespace test. The check guarantees that exactly one option kept by
            // the blank filter below is flagged correct.
            if (string.IsNullOrWhiteSpace(p.Opciones.ElementAtOrDefault(p.CorrectaIndex)))
            { error = "Cada pregunta necesita una opción correcta con texto."; return; }
        }
        // Set only after validation passes, so a validation error never disables the button.
        guardando = true;
        try
        {
            // The title and statements are trimmed, and instructions are sent as typed. Questions
            // are numbered from 1 in list order.
            var req = new CrearEvaluacionRequest(
                titulo.Trim(),
                instrucciones,
                tiempoLimite,
                3,
                puntajeAprob,
                true,
                preguntas.Select((p, i) => new CrearPreguntaRequest(
                    p.Enunciado.Trim(),
                    i + 1,
                    1,
                    p.Opciones
                        .Select((o, k) => (Texto: o, Indice: k))
                        .Where(x => !string.IsNullOrWhiteSpace(x.Texto))
                        .Select((x, j) => new CrearOpcionRequest(
                            x.Texto.Trim(),
                            x.Indice == p.CorrectaIndex,
                            j + 1)).ToList())).ToList());
            var created = await Api.CrearEvaluacionAsync(ModuloId, req);
            // Navigation uses the id returned by the API, so it only happens after a successful
            // create.
            Nav.NavigateTo($"/evaluaciones/{created.Id}/vista-previa");
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            guardando = false;
        }
    }

    /// <summary>
    /// Mutable per-question form state edited in place by the binders. It begins with one empty
    /// option and `CorrectaIndex` 0, so the first option is selected as correct by default.
    /// </summary>
    private class PreguntaForm
    {
        public string Enunciado { get; set; } = "";
        public List<string> Opciones { get; set; } = new() { string.Empty };
        public int CorrectaIndex { get; set; }
    }
}

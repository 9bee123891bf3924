/*
 * Lets a student take an evaluation one question at a time. OnParametersSetAsync loads the
 * evaluation. The render then picks, in this order, the spinner, the result card, the error alert,
 * the start screen while intentoId is 0, or the current question. Iniciar opens an attempt on the
 * server and, when a time limit is set, starts a one-second timer whose ticks run through
 * InvokeAsync. Siguiente sends each chosen option and finishes the attempt after the last
 * question. When the countdown reaches zero, FinalizarPorTiempo sends any pending choice and
 * finishes the attempt.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/evaluaciones/{EvaluacionId:int}")]
public class EvaluacionRendir : ComponentBase, IDisposable
{
    private EvaluacionDetalleDto? evaluacion;
    private ResultadoIntentoDto? resultado;
    /// <summary>
    /// 0 means no attempt has been opened, and the render keeps showing the start screen until
    /// Iniciar stores the id returned by the server.
    /// </summary>
    private int intentoId;
    /// <summary>
    /// Zero-based position in evaluacion.Preguntas; the user sees it as indice + 1.
    /// </summary>
    private int indice;
    /// <summary>
    /// Id of the option picked for the current question; 0 means none yet, which disables the
    /// Siguiente button. It is reset to 0 on each new question.
    /// </summary>
    private int seleccion;
    /// <summary>
    /// Counts down from TiempoLimiteMinutos * 60, so a 10-minute limit starts at 600, shown as
    /// 10:00. The timer bar is drawn only while the value is positive.
    /// </summary>
    private int segundosRestantes;
    /// <summary>
    /// Its callback fires off the renderer's context, so every tick goes through InvokeAsync before
    /// it touches component state.
    /// </summary>
    private System.Threading.Timer? _timer;
    /// <summary>
    /// True while an API call is running; it disables the start and next buttons during that time.
    /// </summary>
    private bool busy;
    private string? error;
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
            b.AddComponentParameter(5, "Text", "Cargando evaluación…");
            b.CloseComponent();
        }
        else if (resultado is not null)
        {
            RenderResultado(b, resultado);
        }
        else if (evaluacion is null)
        {
            b.OpenComponent<PeAlert>(29);
            b.AddComponentParameter(30, "Message", error);
            b.CloseComponent();
        }
        else if (intentoId == 0)
        {
            RenderInicio(b, evaluacion);
        }
        else
        {
            RenderPregunta(b, evaluacion);
        }

        b.CloseElement();
    }

    private void RenderResultado(RenderTreeBuilder b, ResultadoIntentoDto r)
    {
        // Aprobado is nullable; null is shown the same as not passed.
        var aprobado = r.Aprobado == true;

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "pe-result-card text-center");
        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "pe-result-icon " + (aprobado ? "ok" : "fail"));
        b.OpenElement(10, "i");
        b.AddAttribute(11, "class", "bi " + (aprobado ? "bi-check-lg" : "bi-x-lg"));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(12, "\r\n\r\n                ");
        b.OpenElement(13, "h2");
        b.AddAttribute(14, "class", "h4");
        b.AddContent(15, aprobado ? "¡Aprobado!" : "No aprobado");
        b.CloseElement();
        b.AddMarkupContent(16, "\r\n\r\n                ");
        b.OpenElement(17, "p");
        b.AddAttribute(18, "class", "mb-0");
        // Formats the percentage with one decimal, e.g. 87.5 gives "87.5" and 80 gives "80.0"; a
        // null percentage adds nothing before the "%".
        b.AddContent(19, r.Porcentaje?.ToString("0.0"));
        b.AddMarkupContent(20, "% — ");
        b.AddContent(21, r.PuntajeObtenido);
        b.AddContent(22, " / ");
        b.AddContent(23, r.PuntajeMaximo);
        b.CloseElement();
        b.AddMarkupContent(24, "\r\n\r\n                ");
        b.OpenElement(25, "button");
        b.AddAttribute(26, "class", "btn pe-btn-primary mt-3");
        b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Volver));
        b.AddContent(28, "Volver");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderInicio(RenderTreeBuilder b, EvaluacionDetalleDto eval)
    {
        b.OpenElement(31, "h1");
        b.AddAttribute(32, "class", "h5");
        b.AddContent(33, eval.Titulo);
        b.CloseElement();

        if (!string.IsNullOrWhiteSpace(eval.Instrucciones))
        {
            b.OpenElement(34, "p");
            b.AddAttribute(35, "class", "text-muted small");
            b.AddContent(36, eval.Instrucciones);
            b.CloseElement();
        }

        b.OpenElement(37, "p");
        b.AddContent(38, eval.Preguntas.Count);
        b.AddContent(39, " preguntas");
        b.CloseElement();

        // The limit is nullable; a null or 0 limit makes the comparison false, so no limit line is
        // shown.
        if (eval.TiempoLimiteMinutos > 0)
        {
            b.OpenElement(40, "p");
            b.AddAttribute(41, "class", "small text-warning");
            b.AddMarkupContent(42, "<i class=\"bi bi-clock\"></i> Tiempo límite: ");
            b.AddContent(43, eval.TiempoLimiteMinutos);
            b.AddContent(44, " min");
            b.CloseElement();
        }

        b.OpenElement(45, "button");
        b.AddAttribute(46, "class", "btn pe-btn-primary");
        b.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Iniciar));
        b.AddAttribute(48, "disabled", busy);
        b.AddMarkupContent(49, "Comenzar evaluación");
        b.CloseElement();

        b.OpenComponent<PeAlert>(50);
        b.AddComponentParameter(51, "Message", error);
        b.CloseComponent();
    }

    private void RenderPregunta(RenderTreeBuilder b, EvaluacionDetalleDto eval)
    {
        // Siguiente only advances indice while it is below Count - 1, so the index points at an
        // existing question throughout an attempt.
        var pregunta = eval.Preguntas[indice];

        if (segundosRestantes > 0)
        {
            b.OpenElement(52, "div");
            b.AddAttribute(53, "class", "pe-timer-bar mb-2");
            b.AddMarkupContent(54, "<i class=\"bi bi-clock\"></i> ");
            b.AddContent(55, FormatTimer(segundosRestantes));
            b.CloseElement();
        }

        b.OpenElement(56, "div");
        b.AddAttribute(57, "class", "pe-quiz-progress mb-3");
        b.AddMarkupContent(58, "\r\n\r\n                Pregunta ");
        b.AddContent(59, indice + 1);
        b.AddContent(60, " de ");
        b.AddContent(61, eval.Preguntas.Count);
        b.CloseElement();

        b.OpenElement(62, "div");
        b.AddAttribute(63, "class", "pe-glass-card mb-3");
        b.OpenElement(64, "p");
        b.AddAttribute(65, "class", "fw-semibold");
        b.AddContent(66, pregunta.Enunciado);
        b.CloseElement();
        foreach (var op in pregunta.Opciones)
        {
            b.OpenElement(67, "button");
            b.AddAttribute(68, "type", "button");
            b.AddAttribute(69, "class", "pe-option " + (seleccion == op.Id ? "selected" : ""));
            // Clicking an option only stores its id and re-renders so the "selected" class moves;
            // nothing is sent until Siguiente.
            b.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { seleccion = op.Id; }));
            b.AddContent(71, op.Texto);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(72, "button");
        b.AddAttribute(73, "class", "btn pe-btn-primary w-100");
        b.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Siguiente));
        b.AddAttribute(75, "disabled", seleccion == 0 || busy);
        // The label turns to "Finalizar" on the last question, e.g. when indice is 4 of 5
        // questions.
        b.AddContent(76, indice < eval.Preguntas.Count - 1 ? "Siguiente" : "Finalizar");
        b.CloseElement();

        b.OpenComponent<PeAlert>(77);
        b.AddComponentParameter(78, "Message", error);
        b.CloseComponent();
    }

    /// <summary>
    /// Runs each time parameters are set, so a new EvaluacionId reloads the evaluation; the attempt
    /// fields such as intentoId, indice and resultado are not touched here.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await CargarEval();

    private async Task CargarEval()
    {
        loading = true;
        try
        {
            evaluacion = await Api.EvaluacionParaRendirAsync(EvaluacionId);
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            loading = false;
        }
    }

    private async Task Iniciar()
    {
        busy = true;
        error = null;
        try
        {
            var intento = await Api.IniciarIntentoAsync(EvaluacionId);
            intentoId = intento.IntentoId;
            indice = 0;
            seleccion = 0;

            // Lifted comparison: it is false when either the evaluation or its limit is null, so
            // no timer starts for untimed evaluations.
            if (evaluacion?.TiempoLimiteMinutos > 0)
            {
                segundosRestantes = evaluacion.TiempoLimiteMinutos.Value * 60;
                // Any earlier timer is disposed before it is replaced, so only one countdown runs
                // at a time.
                _timer?.Dispose();
                // First tick after 1000 ms, then one every 1000 ms; the task from InvokeAsync is
                // discarded because the timer callback cannot await it.
                _timer = new System.Threading.Timer(_ => _ = InvokeAsync(TickTimer), null, 1000, 1000);
            }
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            busy = false;
        }
    }

    private async Task TickTimer()
    {
        // Ignores ticks that arrive after the count has already reached zero, such as one queued
        // while the timed finish is still awaiting the API.
        if (segundosRestantes <= 0)
            return;
        segundosRestantes--;
        if (segundosRestantes <= 0)
            await FinalizarPorTiempo();
        // Ticks are not UI events, so the component must ask to re-render for the countdown to
        // update on screen.
        StateHasChanged();
    }

    private async Task FinalizarPorTiempo()
    {
        // The timer is stopped first so that no further ticks arrive while the attempt is being
        // closed.
        _timer?.Dispose();
        _timer = null;

        if (intentoId == 0 || evaluacion is null)
            return;

        busy = true;
        try
        {
            // Sends an option the student picked but did not confirm with Siguiente, so that
            // answer still counts; questions never reached are simply not sent.
            if (seleccion > 0 && indice < evaluacion.Preguntas.Count)
            {
                var pregunta = evaluacion.Preguntas[indice];
                await Api.ResponderAsync(intentoId, pregunta.Id, seleccion);
            }

            resultado = await Api.FinalizarIntentoAsync(intentoId);
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            busy = false;
        }
    }

    private async Task Siguiente()
    {
        if (evaluacion is null || seleccion == 0)
            return;

        busy = true;
        error = null;
        try
        {
            var pregunta = evaluacion.Preguntas[indice];
            await Api.ResponderAsync(intentoId, pregunta.Id, seleccion);

            // With 3 questions, indices 0 and 1 advance to the next question, and at index 2 the
            // attempt is finished instead.
            if (indice < evaluacion.Preguntas.Count - 1)
            {
                indice++;
                seleccion = 0;
            }
            else
            {
                // The timer is stopped before awaiting the finish request, so a tick cannot start
                // a timed finish of the same attempt while the request is pending.
                _timer?.Dispose();
                _timer = null;
                resultado = await Api.FinalizarIntentoAsync(intentoId);
            }
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            busy = false;
        }
    }

    private static string FormatTimer(int totalSec)
    {
        // Splits seconds into minutes and seconds, each padded to two digits, e.g. 125 gives
        // "02:05".
        var min = totalSec / 60;
        var sec = totalSec % 60;
        return $"{min:D2}:{sec:D2}";
    }

    private void Volver() => Nav.NavigateTo("/cursos", forceLoad: false);

    /// <summary>
    /// Stops the countdown when the component is removed, so no more ticks call InvokeAsync on it.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}

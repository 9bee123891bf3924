/*
 * Displays one AI analysis of a student as a card: the student's name, up to four text sections
 * and a PDF download button. Each section renders only when its text is not null, empty or
 * whitespace. For example, a card with only Recomendaciones filled shows just the name, that
 * section and the button. Downloading is left to the parent: the button reports the student id
 * through OnDescargar, and the parent passes the busy state back in through Descargando.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;

namespace telmerix.Components.Shared;

public class AnalisisDetalleCard : ComponentBase
{
    /// <summary>
    /// Must be non-null at render time; the renderer dereferences it with the null-forgiving
    /// operator and would throw otherwise.
    /// </summary>
    [Parameter, EditorRequired] public AnalisisIaDto? Analisis { get; set; }
    /// <summary>
    /// Passed unchanged to OnDescargar; it is not read from Analisis.
    /// </summary>
    [Parameter] public int EstudianteId { get; set; }
    /// <summary>
    /// While true the button is disabled and shows the downloading label; the card never sets this
    /// itself.
    /// </summary>
    [Parameter] public bool Descargando { get; set; }
    [Parameter] public EventCallback<int> OnDescargar { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-glass-card mt-3 pe-analisis-detalle");
        builder.OpenElement(2, "h2");
        builder.AddAttribute(3, "class", "h6");
        builder.AddContent(4, Analisis!.EstudianteNombre);
        builder.CloseElement();

        // Whitespace-only text such as "  " counts as empty and skips the section.
        if (!string.IsNullOrWhiteSpace(Analisis.Diagnostico))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "mb-2");
            builder.AddMarkupContent(7, "<strong>Diagnóstico</strong>\r\n            ");
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "small mb-0");
            builder.AddContent(10, Analisis.Diagnostico);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(Analisis.Debilidades))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "mb-2");
            builder.AddMarkupContent(13, "<strong>Debilidades</strong>\r\n            ");
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "small mb-0");
            builder.AddContent(16, Analisis.Debilidades);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(Analisis.TemasDificultad))
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "mb-2");
            builder.AddMarkupContent(19, "<strong>Temas difíciles</strong>\r\n            ");
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "small mb-0");
            builder.AddContent(22, Analisis.TemasDificultad);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(Analisis.Recomendaciones))
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "mb-2");
            builder.AddMarkupContent(25, "<strong>Recomendaciones</strong>\r\n            ");
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "class", "small mb-0");
            builder.AddContent(28, Analisis.Recomendaciones);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "btn btn-sm pe-btn-outline mt-2");
        builder.AddAttribute(32, "disabled", Descargando);
        // Forwards EstudianteId to the parent callback; if no handler is bound, invoking the empty
        // EventCallback does nothing.
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDescargar.InvokeAsync(EstudianteId)));
        builder.AddContent(34, Descargando ? "Descargando…" : "Descargar PDF");
        builder.CloseElement();
        builder.CloseElement();
    }
}

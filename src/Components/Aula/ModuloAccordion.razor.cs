/*
 * Renders one collapsible course module as a card: a header button showing the module's position
 * and title, and, when Expanded, a body with edit links, the description, material rows and
 * evaluation rows. The parent owns the open state: clicking the header only raises OnToggle, and
 * the parent passes Expanded back in. Material rows report clicks through OnMaterialClick, while
 * evaluation rows are plain links whose target and details depend on PuedeEditar. Routes are built
 * from CursoId, Modulo.Id and each item's id.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Aula;

public class ModuloAccordion : ComponentBase
{

    /// <summary>
    /// Must be set before the first render, because Titulo, Id and Descripcion are read from it
    /// without a null check.
    /// </summary>
    [Parameter, EditorRequired]
    public ModuloDto Modulo { get; set; } = default!;

    [Parameter] public int CursoId { get; set; }

    [Parameter] public bool PuedeEditar { get; set; }

    /// <summary>
    /// Only read here, never changed. The parent must flip it in response to OnToggle for the body
    /// to open or close.
    /// </summary>
    [Parameter] public bool Expanded { get; set; }

    [Parameter] public EventCallback OnToggle { get; set; }

    [Parameter] public EventCallback<MaterialDto> OnMaterialClick { get; set; }

    /// <summary>
    /// Shown as-is in the index badge. The parent supplies the position, and it is 1 when none is
    /// given.
    /// </summary>
    [Parameter] public int Orden { get; set; } = 1;

    /// <summary>
    /// Both lists default to empty and must not be null, because their Count is read before the
    /// rows are drawn.
    /// </summary>
    [Parameter] public List<MaterialDto> Materiales { get; set; } = new();

    [Parameter] public List<EvaluacionResumenDto> Evaluaciones { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // With Expanded false, the class string ends in pe-module-accordion plus a trailing space,
        // and there is no is-open class.
        builder.AddAttribute(1, "class", "pe-module-card pe-module-accordion " + (Expanded ? "is-open" : ""));
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "pe-module-head");
        // Forwards the click to the parent's OnToggle. No local state changes, so nothing opens
        // until the parent re-renders with a new Expanded.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToggle));
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pe-module-head-text");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "pe-module-index");
        builder.AddContent(10, Orden);
        builder.CloseElement();

        builder.AddMarkupContent(11, "\r\n\r\n            ");
        builder.OpenElement(12, "span");
        builder.AddContent(13, Modulo.Titulo);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(14, "\r\n\r\n        ");
        builder.OpenElement(15, "i");
        // The chevron points up when open and down when closed, mirroring Expanded.
        builder.AddAttribute(16, "class", "bi " + (Expanded ? "bi-chevron-up" : "bi-chevron-down"));
        builder.CloseElement();
        builder.CloseElement();

        // When collapsed, the body is absent from the tree, so the rows and their click handlers
        // exist only while the module is open.
        if (Expanded)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "pe-module-body pe-module-body-animated");
            // Editors get three links: edit the module, add a material and add an evaluation. Each
            // route is built from CursoId and Modulo.Id.
            if (PuedeEditar)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "d-flex flex-wrap gap-2 mb-2");
                builder.OpenElement(21, "a");
                builder.AddAttribute(22, "href", "/cursos/" + CursoId + "/modulos/" + Modulo.Id + "/editar");
                builder.AddAttribute(23, "class", "btn btn-link btn-sm p-0");
                builder.AddMarkupContent(24, "Editar módulo");
                builder.CloseElement();

                builder.AddMarkupContent(25, "\r\n\r\n                    ");
                builder.OpenElement(26, "a");
                builder.AddAttribute(27, "href", "/cursos/" + CursoId + "/modulos/" + Modulo.Id + "/materiales/nuevo");
                builder.AddAttribute(28, "class", "btn btn-link btn-sm p-0");
                builder.AddContent(29, "+ Material");
                builder.CloseElement();

                builder.AddMarkupContent(30, "\r\n\r\n                    ");
                builder.OpenElement(31, "a");
                builder.AddAttribute(32, "href", "/cursos/" + CursoId + "/modulos/" + Modulo.Id + "/evaluaciones/nuevo");
                builder.AddAttribute(33, "class", "btn btn-link btn-sm p-0");
                builder.AddMarkupContent(34, "+ Evaluación");
                builder.CloseElement();
                builder.CloseElement();

            }
            if (!string.IsNullOrWhiteSpace(Modulo.Descripcion))
            {
                builder.OpenElement(35, "p");
                builder.AddAttribute(36, "class", "pe-module-desc");
                builder.AddContent(37, Modulo.Descripcion);
                builder.CloseElement();

            }
            // The empty message appears only when both lists are empty. If there is any material
            // or evaluation, it is skipped.
            if (Materiales.Count == 0 && Evaluaciones.Count == 0)
            {
                builder.AddMarkupContent(38, "<p class=\"small text-muted mb-0\">Sin contenido en este módulo.</p>");

            }
            // Materials are sorted by Orden on each render without changing the parent's list.
            // OrderBy is stable, so rows with equal Orden keep their list order: Orden 2, 1, 1
            // renders the two 1s first, in original order, then the 2.
            foreach (var mat in Materiales.OrderBy(m => m.Orden))
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "pe-material-row-wrap");
                builder.OpenElement(41, "button");
                builder.AddAttribute(42, "type", "button");
                builder.AddAttribute(43, "class", "pe-material-row flex-grow-1");
                // Each foreach iteration has its own mat variable, so every row's lambda passes
                // its own material to OnMaterialClick.
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create(this, () => OnMaterialClick.InvokeAsync(mat)));
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "pe-material-icon pe-badge-" + mat.Tipo);
                builder.OpenElement(47, "i");
                builder.AddAttribute(48, "class", "bi bi-" + MaterialHelpers.IconoTipo(mat));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(49, "\r\n\r\n                        ");
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "pe-material-info");
                builder.OpenElement(52, "strong");
                builder.AddContent(53, mat.Titulo);
                builder.CloseElement();

                builder.AddMarkupContent(54, "\r\n\r\n                            ");
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", "pe-material-meta");
                builder.AddContent(57, MaterialHelpers.EtiquetaTipo(mat));
                builder.CloseElement();
                builder.CloseElement();
                // A mandatory material gets a dot inside its row button, just before the chevron.
                if (mat.Obligatorio)
                {
                    builder.AddMarkupContent(58, "<span class=\"pe-dot-obligatorio\" title=\"Obligatorio\"></span>");
                }
                builder.AddMarkupContent(59, "<i class=\"bi bi-chevron-right pe-material-chevron\"></i>");
                builder.CloseElement();
                // The pencil link sits beside the row button, not inside it. Clicking it goes to
                // the material's edit page instead of raising OnMaterialClick.
                if (PuedeEditar)
                {
                    builder.OpenElement(60, "a");
                    builder.AddAttribute(61, "href", "/cursos/" + CursoId + "/modulos/" + Modulo.Id + "/materiales/" + mat.Id + "/editar");
                    builder.AddAttribute(62, "class", "btn btn-link btn-sm pe-edit-link");
                    builder.AddAttribute(63, "title", "Editar");
                    builder.AddMarkupContent(64, "✎");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // Evaluations keep the order the parent gives and always render after all materials.
            foreach (var ev in Evaluaciones)
            {
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "pe-material-row-wrap");
                // Editors link to the preview page and see only the question count. Everyone else
                // links to the evaluation itself and sees the count and the pass mark, so 10
                // questions and 60 render as 10 preguntas · 60% aprobación.
                if (PuedeEditar)
                {
                    builder.OpenElement(67, "a");
                    builder.AddAttribute(68, "href", "/evaluaciones/" + ev.Id + "/vista-previa");
                    builder.AddAttribute(69, "class", "pe-eval-row flex-grow-1");
                    builder.AddMarkupContent(70, "<span class=\"pe-material-icon pe-badge-eval\"><i class=\"bi bi-ui-checks\"></i></span>\r\n\r\n                            ");
                    builder.OpenElement(71, "span");
                    builder.AddAttribute(72, "class", "pe-material-info");
                    builder.OpenElement(73, "strong");
                    builder.AddContent(74, ev.Titulo);
                    builder.CloseElement();

                    builder.AddMarkupContent(75, "\r\n\r\n                                ");
                    builder.OpenElement(76, "span");
                    builder.AddAttribute(77, "class", "pe-material-meta");
                    builder.AddContent(78, ev.TotalPreguntas);
                    builder.AddMarkupContent(79, " preg. · Vista previa");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddMarkupContent(80, "\r\n\r\n                            <i class=\"bi bi-chevron-right pe-material-chevron\"></i>");
                    builder.CloseElement();
                }
                else
                {
                    
                    builder.OpenElement(81, "a");
                    builder.AddAttribute(82, "href", "/evaluaciones/" + ev.Id);
                    builder.AddAttribute(83, "class", "pe-eval-row flex-grow-1");
                    builder.AddMarkupContent(84, "<span class=\"pe-material-icon pe-badge-eval\"><i class=\"bi bi-ui-checks\"></i></span>\r\n\r\n                            ");
                    builder.OpenElement(85, "span");
                    builder.AddAttribute(86, "class", "pe-material-info");
                    builder.OpenElement(87, "strong");
                    builder.AddContent(88, ev.Titulo);
                    builder.CloseElement();

                    builder.AddMarkupContent(89, "\r\n\r\n                                ");
                    builder.OpenElement(90, "span");
                    builder.AddAttribute(91, "class", "pe-material-meta");
                    builder.AddContent(92, ev.TotalPreguntas);
                    builder.AddMarkupContent(93, " preguntas · ");
                    builder.AddContent(94, ev.PuntajeAprobacion);
                    builder.AddMarkupContent(95, "% aprobación");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddMarkupContent(96, "\r\n\r\n                            <i class=\"bi bi-chevron-right pe-material-chevron\"></i>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // Closes the body div. The outer card closes next, whether or not the body was
            // rendered.
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

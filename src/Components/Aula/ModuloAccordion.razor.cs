using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Aula;

public class ModuloAccordion : ComponentBase
{

    [Parameter, EditorRequired]
    public ModuloDto Modulo { get; set; } = default!;

    [Parameter] public int CursoId { get; set; }

    [Parameter] public bool PuedeEditar { get; set; }

    [Parameter] public bool Expanded { get; set; }

    [Parameter] public EventCallback OnToggle { get; set; }

    [Parameter] public EventCallback<MaterialDto> OnMaterialClick { get; set; }

    [Parameter] public int Orden { get; set; } = 1;

    [Parameter] public List<MaterialDto> Materiales { get; set; } = new();

    [Parameter] public List<EvaluacionResumenDto> Evaluaciones { get; set; } = new();

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pe-module-card pe-module-accordion " + (Expanded ? "is-open" : ""));
        __builder.OpenElement(2, "button");
        __builder.AddAttribute(3, "type", "button");
        __builder.AddAttribute(4, "class", "pe-module-head");
        __builder.AddAttribute(5, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnToggle));
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "pe-module-head-text");
        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "class", "pe-module-index");
        __builder.AddContent(10, Orden);
        __builder.CloseElement();

        __builder.AddMarkupContent(11, "\r\n\r\n            ");
        __builder.OpenElement(12, "span");
        __builder.AddContent(13, Modulo.Titulo);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(14, "\r\n\r\n        ");
        __builder.OpenElement(15, "i");
        __builder.AddAttribute(16, "class", "bi " + (Expanded ? "bi-chevron-up" : "bi-chevron-down"));
        __builder.CloseElement();
        __builder.CloseElement();

        if (Expanded)
        {
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "pe-module-body pe-module-body-animated");
            if (PuedeEditar)
            {
                __builder.OpenElement(19, "div");
                __builder.AddAttribute(20, "class", "d-flex flex-wrap gap-2 mb-2");
                __builder.OpenElement(21, "a");
                __builder.AddAttribute(22, "href", "/cursos/" + CursoId + "/modulos/" + Modulo.Id + "/editar");
                __builder.AddAttribute(23, "class", "btn btn-link btn-sm p-0");
                __builder.AddMarkupContent(24, "Editar módulo");
                __builder.CloseElement();

                __builder.AddMarkupContent(25, "\r\n\r\n                    ");
                __builder.OpenElement(26, "a");
                __builder.AddAttribute(27, "href", "/cursos/" + CursoId + "/modulos/" + Modulo.Id + "/materiales/nuevo");
                __builder.AddAttribute(28, "class", "btn btn-link btn-sm p-0");
                __builder.AddContent(29, "+ Material");
                __builder.CloseElement();

                __builder.AddMarkupContent(30, "\r\n\r\n                    ");
                __builder.OpenElement(31, "a");
                __builder.AddAttribute(32, "href", "/cursos/" + CursoId + "/modulos/" + Modulo.Id + "/evaluaciones/nuevo");
                __builder.AddAttribute(33, "class", "btn btn-link btn-sm p-0");
                __builder.AddMarkupContent(34, "+ Evaluación");
                __builder.CloseElement();
                __builder.CloseElement();

            }
            if (!string.IsNullOrWhiteSpace(Modulo.Descripcion))
            {
                __builder.OpenElement(35, "p");
                __builder.AddAttribute(36, "class", "pe-module-desc");
                __builder.AddContent(37, Modulo.Descripcion);
                __builder.CloseElement();

            }
            if (Materiales.Count == 0 && Evaluaciones.Count == 0)
            {
                __builder.AddMarkupContent(38, "<p class=\"small text-muted mb-0\">Sin contenido en este módulo.</p>");

            }
            foreach (var mat in Materiales.OrderBy(m => m.Orden))
            {
                __builder.OpenElement(39, "div");
                __builder.AddAttribute(40, "class", "pe-material-row-wrap");
                __builder.OpenElement(41, "button");
                __builder.AddAttribute(42, "type", "button");
                __builder.AddAttribute(43, "class", "pe-material-row flex-grow-1");
                __builder.AddAttribute(44, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => OnMaterialClick.InvokeAsync(mat)));
                __builder.OpenElement(45, "span");
                __builder.AddAttribute(46, "class", "pe-material-icon pe-badge-" + mat.Tipo);
                __builder.OpenElement(47, "i");
                __builder.AddAttribute(48, "class", "bi bi-" + (global::telmerix.Services.MaterialHelpers.IconoTipo(mat)));
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.AddMarkupContent(49, "\r\n\r\n                        ");
                __builder.OpenElement(50, "span");
                __builder.AddAttribute(51, "class", "pe-material-info");
                __builder.OpenElement(52, "strong");
                __builder.AddContent(53, mat.Titulo);
                __builder.CloseElement();

                __builder.AddMarkupContent(54, "\r\n\r\n                            ");
                __builder.OpenElement(55, "span");
                __builder.AddAttribute(56, "class", "pe-material-meta");
                __builder.AddContent(57, global::telmerix.Services.MaterialHelpers.EtiquetaTipo(mat));
                __builder.CloseElement();
                __builder.CloseElement();
                if (mat.Obligatorio)
                {
                    __builder.AddMarkupContent(58, "<span class=\"pe-dot-obligatorio\" title=\"Obligatorio\"></span>");
                }
                __builder.AddMarkupContent(59, "<i class=\"bi bi-chevron-right pe-material-chevron\"></i>");
                __builder.CloseElement();
                if (PuedeEditar)
                {
                    __builder.OpenElement(60, "a");
                    __builder.AddAttribute(61, "href", "/cursos/" + CursoId + "/modulos/" + Modulo.Id + "/materiales/" + mat.Id + "/editar");
                    __builder.AddAttribute(62, "class", "btn btn-link btn-sm pe-edit-link");
                    __builder.AddAttribute(63, "title", "Editar");
                    __builder.AddMarkupContent(64, "✎");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            foreach (var ev in Evaluaciones)
            {
                __builder.OpenElement(65, "div");
                __builder.AddAttribute(66, "class", "pe-material-row-wrap");
                if (PuedeEditar)
                {
                    __builder.OpenElement(67, "a");
                    __builder.AddAttribute(68, "href", "/evaluaciones/" + ev.Id + "/vista-previa");
                    __builder.AddAttribute(69, "class", "pe-eval-row flex-grow-1");
                    __builder.AddMarkupContent(70, "<span class=\"pe-material-icon pe-badge-eval\"><i class=\"bi bi-ui-checks\"></i></span>\r\n\r\n                            ");
                    __builder.OpenElement(71, "span");
                    __builder.AddAttribute(72, "class", "pe-material-info");
                    __builder.OpenElement(73, "strong");
                    __builder.AddContent(74, ev.Titulo);
                    __builder.CloseElement();

                    __builder.AddMarkupContent(75, "\r\n\r\n                                ");
                    __builder.OpenElement(76, "span");
                    __builder.AddAttribute(77, "class", "pe-material-meta");
                    __builder.AddContent(78, ev.TotalPreguntas);
                    __builder.AddMarkupContent(79, " preg. · Vista previa");
                    __builder.CloseElement();
                    __builder.CloseElement();

                    __builder.AddMarkupContent(80, "\r\n\r\n                            <i class=\"bi bi-chevron-right pe-material-chevron\"></i>");
                    __builder.CloseElement();
                }
                else
                {
                    
                    __builder.OpenElement(81, "a");
                    __builder.AddAttribute(82, "href", "/evaluaciones/" + ev.Id);
                    __builder.AddAttribute(83, "class", "pe-eval-row flex-grow-1");
                    __builder.AddMarkupContent(84, "<span class=\"pe-material-icon pe-badge-eval\"><i class=\"bi bi-ui-checks\"></i></span>\r\n\r\n                            ");
                    __builder.OpenElement(85, "span");
                    __builder.AddAttribute(86, "class", "pe-material-info");
                    __builder.OpenElement(87, "strong");
                    __builder.AddContent(88, ev.Titulo);
                    __builder.CloseElement();

                    __builder.AddMarkupContent(89, "\r\n\r\n                                ");
                    __builder.OpenElement(90, "span");
                    __builder.AddAttribute(91, "class", "pe-material-meta");
                    __builder.AddContent(92, ev.TotalPreguntas);
                    __builder.AddMarkupContent(93, " preguntas · ");
                    __builder.AddContent(94, ev.PuntajeAprobacion);
                    __builder.AddMarkupContent(95, "% aprobación");
                    __builder.CloseElement();
                    __builder.CloseElement();

                    __builder.AddMarkupContent(96, "\r\n\r\n                            <i class=\"bi bi-chevron-right pe-material-chevron\"></i>");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}

/*
 * Wraps a block of HTML in a div whose classes depend on EsInfografia. The cast to MarkupString
 * makes Blazor insert Html as markup rather than as encoded text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace telmerix.Components.Aula;

public class PeHtmlViewer : ComponentBase
{

    [Parameter, EditorRequired] public string Html { get; set; } = "";

    [Parameter] public bool EsInfografia { get; set; }

    private string CssClass =>
        EsInfografia ? "pe-html-viewer pe-infografia-wrap" : "pe-html-viewer pe-material-texto";
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddContent(2, (MarkupString)Html);
        builder.CloseElement();
    }
}

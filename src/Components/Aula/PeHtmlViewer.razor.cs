using Microsoft.AspNetCore.Components;

namespace telmerix.Components.Aula;

public class PeHtmlViewer : ComponentBase
{

    [Parameter, EditorRequired] public string Html { get; set; } = "";

    [Parameter] public bool EsInfografia { get; set; }

    private string CssClass =>
        EsInfografia ? "pe-html-viewer pe-infografia-wrap" : "pe-html-viewer pe-material-texto";
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", CssClass);
        __builder.AddContent(2, (MarkupString)Html);
        __builder.CloseElement();
    }
}

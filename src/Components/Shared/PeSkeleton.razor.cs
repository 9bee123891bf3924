/*
 * Renders an empty placeholder div whose classes always include pe-skeleton plus Class, which
 * defaults to the line variant.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace telmerix.Components.Shared;

public class PeSkeleton : ComponentBase
{
    [Parameter] public string? Style { get; set; }
    [Parameter] public string Class { get; set; } = "pe-skeleton-line";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-skeleton " + Class);
        // A null Style leaves the attribute out.
        builder.AddAttribute(2, "style", Style);
        builder.CloseElement();
    }
}

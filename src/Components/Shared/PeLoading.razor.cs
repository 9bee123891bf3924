/*
 * Renders a spinner, with a caption beneath it only when Text is not null, empty or whitespace.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace telmerix.Components.Shared;

public class PeLoading : ComponentBase
{
    [Parameter] public string? Text { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-loading");
        // The spinner is always present, even with no text.
        builder.AddMarkupContent(2, "<div class=\"pe-spinner\"></div>");
        if (!string.IsNullOrWhiteSpace(Text))
        {
            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "text-muted small mb-0");
            builder.AddContent(5, Text);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

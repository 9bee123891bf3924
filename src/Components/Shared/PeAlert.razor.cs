/*
 * Renders a message as an alert box, or nothing at all when the message is null, empty or
 * whitespace.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace telmerix.Components.Shared;

public class PeAlert : ComponentBase
{
    [Parameter] public string? Message { get; set; }
    [Parameter] public string Type { get; set; } = "danger";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (string.IsNullOrWhiteSpace(Message))
            return;

        builder.OpenElement(0, "div");
        // Type is appended to the class, so "warning" yields "pe-alert pe-alert-warning mt-2"; the
        // default is "danger".
        builder.AddAttribute(1, "class", "pe-alert pe-alert-" + Type + " mt-2");
        builder.AddAttribute(2, "role", "alert");
        builder.AddContent(3, Message);
        builder.CloseElement();
    }
}

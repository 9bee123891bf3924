/*
 * Layout that places the routed page inside a scroll-enabled shell and card, with no header or
 * navigation around it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace telmerix.Components.Layout;

public class AuthLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pe-auth-shell pe-auth-shell--scroll");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "pe-auth-card pe-auth-card--scroll");
        
        builder.AddContent(4, Body);
        builder.CloseElement();
        builder.CloseElement();
        
    }
}

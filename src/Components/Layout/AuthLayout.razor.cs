using Microsoft.AspNetCore.Components;

namespace telmerix.Components.Layout;

public class AuthLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pe-auth-shell pe-auth-shell--scroll");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "pe-auth-card pe-auth-card--scroll");
        
        __builder.AddContent(4, Body);
        __builder.CloseElement();
        __builder.CloseElement();
        
    }
}

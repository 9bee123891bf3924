using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace telmerix.Tests;

/// <summary>
/// bUnit's Click/Change/Submit return as soon as the event is queued; these wait until the page's
/// handler has finished, as a user waits for the screen to answer.
/// </summary>
public static class Interaction
{
    /// <summary>
    /// GetResult rethrows the handler's exception as it is, so a failing handler fails the test at
    /// the click.
    /// </summary>
    public static void ClickAndWait(this IElement element) => element.ClickAsync(new MouseEventArgs()).GetAwaiter().GetResult();

    public static void ChangeAndWait<T>(this IElement element, T value)
        => element.ChangeAsync(new ChangeEventArgs { Value = value }).GetAwaiter().GetResult();

    public static void SubmitAndWait(this IElement element) => element.SubmitAsync().GetAwaiter().GetResult();
}

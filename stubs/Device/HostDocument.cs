// Stand-in for the phone's web view: the app's HostPage, with each root component mounted,
// interactive, in place of the element its selector names, and Blazor's web script in place of
// MAUI's blazor.webview.js.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls;

namespace ZenvaRio.Device;

/// <summary>
/// Only the page's text is copied. The webview script's autostart="false" is dropped, so
/// blazor.web.js starts on its own.
/// </summary>
public class HostDocument : ComponentBase
{
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private IWebHostEnvironment Env { get; set; } = default!;

    public static BlazorWebView WebView(IServiceProvider services)
        => (BlazorWebView)((ContentPage)services.GetRequiredService<Application>().MainPage!).Content!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var view = WebView(Services);
        var file = Env.WebRootFileProvider.GetFileInfo(Regex.Replace(view.HostPage ?? "index.html", "^wwwroot/", ""));
        using var reader = new StreamReader(file.CreateReadStream());
        var html = reader.ReadToEnd().Replace("_framework/blazor.webview.js\" autostart=\"false\"", "_framework/blazor.web.js\"")
            .Replace("_framework/blazor.webview.js", "_framework/blazor.web.js");

        var seq = 0;
        foreach (var root in view.RootComponents)
        {
            var id = Regex.Escape(root.Selector!.TrimStart('#'));
            var match = Regex.Match(html, $"(<(\\w+)[^>]*\\bid=\"{id}\"[^>]*>).*?(</\\2>)", RegexOptions.Singleline);
            builder.AddMarkupContent(seq++, html[..(match.Index + match.Groups[1].Length)]);
            builder.OpenComponent(seq++, root.ComponentType!);
            builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
            builder.CloseComponent();
            html = html[match.Groups[3].Index..];
        }
        builder.AddMarkupContent(seq, html);
    }
}

/*
 * Shows an image whose URL is fetched through FileDownloadService and rendered as a data URL, with
 * a skeleton placeholder while the fetch runs. A failed fetch leaves nothing rendered, and because
 * dataUrl stays null, the next parameter update with the same URL fetches again.
 */
using telmerix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace telmerix.Components.Shared;

public class PeAuthImage : ComponentBase
{
    [Inject] private FileDownloadService Downloads { get; set; } = null!;

    [Parameter] public string? Url { get; set; }
    [Parameter] public string Class { get; set; } = "";
    [Parameter] public string Alt { get; set; } = "";
    [Parameter] public string? Loading { get; set; }

    private string? dataUrl;
    private bool loading;
    /// <summary>
    /// URL of the most recent request. A response is applied only if it still matches, so when Url
    /// changes from A to B mid-load, A's late result and its loading reset are dropped.
    /// </summary>
    private string? loadedUrl;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (string.IsNullOrEmpty(Url))
            return;

        if (dataUrl != null)
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "src", dataUrl);
            builder.AddAttribute(2, "class", Class);
            builder.AddAttribute(3, "alt", Alt);
            // A null Loading value leaves the attribute out of the img tag.
            builder.AddAttribute(4, "loading", Loading);
            builder.CloseElement();
            return;
        }

        if (loading)
        {
            builder.OpenComponent<PeSkeleton>(5);
            builder.AddComponentParameter(6, "Class", Class + " pe-skeleton-card");
            builder.AddComponentParameter(7, "Style", "height:120px");
            builder.CloseComponent();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        if (string.IsNullOrEmpty(Url))
        {
            dataUrl = null;
            loading = false;
            loadedUrl = null;
            return;
        }

        // Skips refetching when the same URL already produced an image.
        if (Url == loadedUrl && dataUrl != null)
            return;

        loading = true;
        dataUrl = null;
        var url = loadedUrl = Url;
        try
        {
            var cargada = await Downloads.GetDataUrlAsync(url);
            if (url == loadedUrl)
                dataUrl = cargada;
        }
        catch { }
        finally
        {
            if (url == loadedUrl)
                loading = false;
        }
    }
}

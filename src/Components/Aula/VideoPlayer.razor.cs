/*
 * Chooses how to show one video material and builds its markup in code. Each time parameters
 * arrive it clears the previous result and tries, in order: a YouTube embed, a Vimeo embed, the
 * external link played directly, and finally the uploaded file fetched as a data URL through the
 * download service. Rendering then shows a loading indicator during that fetch, an alert if it
 * failed, or a wrapper holding an iframe for embeds or a video element otherwise.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Aula;

/// <summary>Video de un material: YouTube/Vimeo embebido, video directo o el archivo subido.</summary>
public class VideoPlayer : ComponentBase
{
    [Parameter] public string? EnlaceExterno { get; set; }
    [Parameter] public string? ArchivoUrl { get; set; }
    [Parameter] public int MaterialId { get; set; }
    [Parameter] public string Titulo { get; set; } = "Video";

    [Inject] private FileDownloadService Downloads { get; set; } = default!;

    private string? embedUrl;
    private string? videoSrc;
    private bool loading;
    private string? error;

    protected override async Task OnParametersSetAsync()
    {
        // All three results are reset because the parameters can switch to another material, and
        // an embed or error left over from the previous one would otherwise stay on screen.
        error = null;
        embedUrl = null;
        videoSrc = null;
        // Both ids are taken before branching, and a link that yields a YouTube id never reaches
        // the Vimeo or direct-video checks.
        var youTube = MaterialHelpers.YouTubeId(EnlaceExterno);
        var vimeo = MaterialHelpers.VimeoId(EnlaceExterno);
        if (youTube != null)
            embedUrl = $"https://www.youtube.com/embed/{youTube}";
        else if (vimeo != null)
            embedUrl = $"https://player.vimeo.com/video/{vimeo}";
        else if (MaterialHelpers.EsVideoDirecto(EnlaceExterno))
            videoSrc = EnlaceExterno;
        else
            await CargarArchivo();
    }

    private async Task CargarArchivo()
    {
        // This is set before the await so that the render Blazor performs while the download is
        // pending shows the loading indicator.
        loading = true;
        try
        {
            // A minimal material holding only Id and ArchivoUrl is built so the shared helper can
            // work out the download address.
            videoSrc = await Downloads.GetDataUrlAsync(
                MaterialHelpers.ArchivoDescarga(new MaterialDto { Id = MaterialId, ArchivoUrl = ArchivoUrl }));
            if (videoSrc == null)
                error = "No se pudo cargar el video.";
        }
        catch
        {
            error = "Error al descargar el video.";
        }
        finally
        {
            loading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (loading)
        {
            builder.OpenComponent<PeLoading>(0);
            builder.AddComponentParameter(1, "Text", "Cargando video…");
            builder.CloseComponent();
            return;
        }
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenComponent<PeAlert>(2);
            builder.AddComponentParameter(3, "Message", error);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "pe-video-wrap");
        if (embedUrl != null)
        {
            builder.OpenElement(6, "iframe");
            builder.AddAttribute(7, "src", embedUrl);
            builder.AddAttribute(8, "class", "pe-video-frame");
            builder.AddAttribute(9, "title", Titulo);
            // Passing true makes the renderer emit the bare attribute, which turns on HTML boolean
            // attributes such as allowfullscreen and controls.
            builder.AddAttribute(10, "allowfullscreen", true);
            builder.CloseElement();
        }
        else if (videoSrc != null)
        {
            builder.OpenElement(11, "video");
            builder.AddAttribute(12, "src", videoSrc);
            builder.AddAttribute(13, "class", "pe-video-frame");
            builder.AddAttribute(14, "title", Titulo);
            builder.AddAttribute(15, "controls", true);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

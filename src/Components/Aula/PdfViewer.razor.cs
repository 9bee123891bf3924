/*
 * Downloads a PDF and shows it in an iframe as a data URL, with a loading indicator and an error
 * alert around it. Every parameter set triggers Cargar, which resets the state and fetches through
 * FileDownloadService. It records either the data URL or an error message. BuildRenderTree then
 * picks what to show from the loading flag, the error and the data URL.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Aula;

public class PdfViewer : ComponentBase
{

    [Parameter] public string? ArchivoUrl { get; set; }
    [Parameter] public int MaterialId { get; set; }

    [Parameter] public string Titulo { get; set; } = "PDF";

    /// <summary>
    /// Starts true, so the first render, before the download finishes, shows the loader.
    /// </summary>
    private bool loading = true;
    private string? error;
    protected override async Task OnParametersSetAsync()
    {
        await Cargar();
    }

    private async Task Cargar()
    {
        loading = true;
        error = null;
        pdfDataUrl = null;
        try
        {
            // An explicit ArchivoUrl wins. Otherwise the material's file endpoint is built from
            // MaterialId, so MaterialId 7 with no ArchivoUrl fetches the file of material 7 from
            // the API.
            var url = !string.IsNullOrEmpty(ArchivoUrl)
                ? ArchivoUrl!
                : $"/api/v1/materiales/{MaterialId}/archivo";
            pdfDataUrl = await Downloads.GetDataUrlAsync(url);
            // A null result counts as a failed load. A thrown exception gets its own message
            // instead.
            if (pdfDataUrl == null)
                error = "No se pudo cargar el PDF.";
        }
        catch
        {
            error = "Error al descargar el PDF.";
        }
        finally
        {
            loading = false;
        }
    }

    [Inject] private FileDownloadService Downloads { get; set; } = default!;

    private string? pdfDataUrl;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (loading)
        {
            builder.OpenComponent<PeLoading>(0);
            builder.AddComponentParameter(1, "Text", "Cargando PDF…");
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
        // If the data URL is empty but not null and there is no error, nothing is rendered.
        if (!string.IsNullOrEmpty(pdfDataUrl))
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "pe-pdf-viewer-wrap");
            builder.OpenElement(6, "iframe");
            builder.AddAttribute(7, "src", pdfDataUrl);
            builder.AddAttribute(8, "class", "pe-pdf-frame");
            builder.AddAttribute(9, "title", Titulo);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}

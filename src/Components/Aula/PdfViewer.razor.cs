using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Aula;

public class PdfViewer : ComponentBase
{

    [Parameter] public string? ArchivoUrl { get; set; }
    [Parameter] public int MaterialId { get; set; }

    [Parameter] public string Titulo { get; set; } = "PDF";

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
            var url = !string.IsNullOrEmpty(ArchivoUrl)
                ? ArchivoUrl!
                : $"/api/v1/materiales/{MaterialId}/archivo";
            pdfDataUrl = await Downloads.GetDataUrlAsync(url);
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

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (loading)
        {
            __builder.OpenComponent<global::telmerix.Components.Shared.PeLoading>(0);
            __builder.AddComponentParameter(1, "Text", "Cargando PDF…");
            __builder.CloseComponent();
            return;
        }
        if (!string.IsNullOrEmpty(error))
        {
            __builder.OpenComponent<global::telmerix.Components.Shared.PeAlert>(2);
            __builder.AddComponentParameter(3, "Message", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((error)));
            __builder.CloseComponent();
            return;
        }
        if (!string.IsNullOrEmpty(pdfDataUrl))
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "pe-pdf-viewer-wrap");
            __builder.OpenElement(6, "iframe");
            __builder.AddAttribute(7, "src", pdfDataUrl);
            __builder.AddAttribute(8, "class", "pe-pdf-frame");
            __builder.AddAttribute(9, "title", Titulo);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}

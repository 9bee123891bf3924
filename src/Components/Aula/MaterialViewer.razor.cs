using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Aula;

public class MaterialViewer : ComponentBase
{

    [Parameter] public MaterialDto? Material { get; set; }

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Material == null)
        {
            __builder.OpenComponent<global::telmerix.Components.Shared.PeAlert>(0);
            __builder.AddComponentParameter(1, "Message", "Material no disponible.");
            __builder.CloseComponent();
            return;
        }

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "pe-material-viewer");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "pe-material-viewer-head");
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "pe-material-badge pe-badge-" + Material.Tipo);
        __builder.OpenElement(8, "i");
        __builder.AddAttribute(9, "class", "bi bi-" + (global::telmerix.Services.MaterialHelpers.IconoTipo(Material)));
        __builder.CloseElement();

        __builder.AddMarkupContent(10, "\r\n                ");
        __builder.AddContent(11, global::telmerix.Services.MaterialHelpers.EtiquetaTipo(Material));
        __builder.CloseElement();

        if (Material.Obligatorio)
        {
            __builder.AddMarkupContent(12, "<span class=\"pe-badge-obligatorio\">Obligatorio</span>");
        }
        __builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Material.Descripcion))
        {
            __builder.OpenElement(13, "p");
            __builder.AddAttribute(14, "class", "pe-material-desc");
            __builder.AddContent(15, Material.Descripcion);
            __builder.CloseElement();
        }

        switch (Material.Tipo)
        {
            case "texto":
                if (global::telmerix.Services.MaterialHelpers.EsInfografia(Material))
                {
                    __builder.OpenComponent<PeHtmlViewer>(16);
                    __builder.AddComponentParameter(17, "Html", Material.ContenidoTexto ?? "");
                    __builder.AddComponentParameter(18, "EsInfografia", true);
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenComponent<PeHtmlViewer>(19);
                    __builder.AddComponentParameter(20, "Html", Material.ContenidoTexto ?? "");
                    __builder.CloseComponent();
                }

                break;
            case "video":
                __builder.OpenComponent<VideoPlayer>(21);
                __builder.AddComponentParameter(22, "EnlaceExterno", Material.EnlaceExterno);
                __builder.AddComponentParameter(23, "ArchivoUrl", Material.ArchivoUrl);
                __builder.AddComponentParameter(24, "MaterialId", Material.Id);
                __builder.AddComponentParameter(25, "Titulo", Material.Titulo);
                __builder.CloseComponent();
                break;
            case "pdf":
                __builder.OpenComponent<PdfViewer>(26);
                __builder.AddComponentParameter(27, "ArchivoUrl", Material.ArchivoUrl);
                __builder.AddComponentParameter(28, "MaterialId", Material.Id);
                __builder.AddComponentParameter(29, "Titulo", Material.Titulo);
                __builder.CloseComponent();
                break;
            case "enlace":
                __builder.OpenElement(30, "div");
                __builder.AddAttribute(31, "class", "pe-enlace-card");
                __builder.OpenElement(32, "p");
                __builder.AddAttribute(33, "class", "small text-muted mb-2");
                __builder.AddContent(34, Material.EnlaceExterno);
                __builder.CloseElement();

                __builder.AddMarkupContent(35, "\r\n                    ");
                __builder.OpenElement(36, "button");
                __builder.AddAttribute(37, "type", "button");
                __builder.AddAttribute(38, "class", "btn pe-btn-primary btn-sm");
                __builder.AddAttribute(39, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AbrirEnlace));
                __builder.AddMarkupContent(40, "<i class=\"bi bi-box-arrow-up-right\"></i> Abrir enlace\r\n                    ");
                __builder.CloseElement();
                __builder.CloseElement();
                break;
            default:
                if (!string.IsNullOrEmpty(Material.EnlaceExterno))
                {
                    __builder.OpenElement(41, "div");
                    __builder.AddAttribute(42, "class", "pe-enlace-card");
                    __builder.OpenElement(43, "button");
                    __builder.AddAttribute(44, "type", "button");
                    __builder.AddAttribute(45, "class", "btn pe-btn-outline btn-sm");
                    __builder.AddAttribute(46, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AbrirEnlace));
                    __builder.AddMarkupContent(47, "\r\n                            Abrir recurso externo\r\n                        ");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (!string.IsNullOrEmpty(Material.ArchivoUrl))
                {
                    __builder.OpenComponent<PdfViewer>(48);
                    __builder.AddComponentParameter(49, "ArchivoUrl", Material.ArchivoUrl);
                    __builder.AddComponentParameter(50, "MaterialId", Material.Id);
                    __builder.AddComponentParameter(51, "Titulo", Material.Titulo);
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenComponent<global::telmerix.Components.Shared.PeAlert>(52);
                    __builder.AddComponentParameter(53, "Message", "Este material no tiene contenido visible.");
                    __builder.CloseComponent();
                }

                break;
        }
        __builder.CloseElement();
    }

    private async Task AbrirEnlace()
    {
        if (string.IsNullOrEmpty(Material?.EnlaceExterno))
            return;
        try
        {
            await global::Microsoft.Maui.ApplicationModel.BrowserExtensions.OpenAsync(global::Microsoft.Maui.ApplicationModel.Browser.Default, Material.EnlaceExterno, global::Microsoft.Maui.ApplicationModel.BrowserLaunchMode.SystemPreferred);
        }
        catch
        {
        }
    }
}

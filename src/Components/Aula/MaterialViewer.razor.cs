/*
 * Renders one course material: a header with a type badge and an optional mandatory marker, an
 * optional description, then a body chosen by the material's Tipo. Text goes to PeHtmlViewer,
 * video to VideoPlayer and PDF to PdfViewer. Link materials get a card whose button calls
 * AbrirEnlace. Other types fall back to an external link, then a file, then a notice. A null
 * Material renders only an alert, and the nested components receive the material's fields as
 * parameters.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Aula;

public class MaterialViewer : ComponentBase
{

    /// <summary>
    /// Null is allowed: BuildRenderTree shows an alert instead of the view, and AbrirEnlace does
    /// nothing.
    /// </summary>
    [Parameter] public MaterialDto? Material { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returns before the outer div is opened, so the early exit leaves no element unclosed.
        // Each call site keeps its own fixed sequence number, as Blazor's diffing expects.
        if (Material == null)
        {
            builder.OpenComponent<PeAlert>(0);
            builder.AddComponentParameter(1, "Message", "Material no disponible.");
            builder.CloseComponent();
            return;
        }

        // The outer wrapper opened here closes only after the switch, so every branch below
        // renders inside it.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "pe-material-viewer");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "pe-material-viewer-head");
        builder.OpenElement(6, "span");
        // Tipo is appended raw to the badge class, so a Tipo of pdf gives pe-badge-pdf, and a null
        // Tipo leaves just the pe-badge- prefix.
        builder.AddAttribute(7, "class", "pe-material-badge pe-badge-" + Material.Tipo);
        builder.OpenElement(8, "i");
        builder.AddAttribute(9, "class", "bi bi-" + MaterialHelpers.IconoTipo(Material));
        builder.CloseElement();

        builder.AddMarkupContent(10, "\r\n                ");
        builder.AddContent(11, MaterialHelpers.EtiquetaTipo(Material));
        builder.CloseElement();

        if (Material.Obligatorio)
        {
            builder.AddMarkupContent(12, "<span class=\"pe-badge-obligatorio\">Obligatorio</span>");
        }
        // Closes the header div. The mandatory badge above sits beside the type badge inside it.
        builder.CloseElement();

        // A description that is empty or only whitespace renders no paragraph.
        if (!string.IsNullOrWhiteSpace(Material.Descripcion))
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "pe-material-desc");
            builder.AddContent(15, Material.Descripcion);
            builder.CloseElement();
        }

        // A null Tipo matches no case label and lands in default.
        switch (Material.Tipo)
        {
            case "texto":
                // Both text branches pass a null ContenidoTexto as an empty string. They differ
                // only in the EsInfografia flag, which PeHtmlViewer turns into its wrapper
                // classes.
                if (MaterialHelpers.EsInfografia(Material))
                {
                    builder.OpenComponent<PeHtmlViewer>(16);
                    builder.AddComponentParameter(17, "Html", Material.ContenidoTexto ?? "");
                    builder.AddComponentParameter(18, "EsInfografia", true);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<PeHtmlViewer>(19);
                    builder.AddComponentParameter(20, "Html", Material.ContenidoTexto ?? "");
                    builder.CloseComponent();
                }

                break;
            case "video":
                // The player gets both possible sources, the external link and the file URL, along
                // with the id and title. No choice between the sources is made here.
                builder.OpenComponent<VideoPlayer>(21);
                builder.AddComponentParameter(22, "EnlaceExterno", Material.EnlaceExterno);
                builder.AddComponentParameter(23, "ArchivoUrl", Material.ArchivoUrl);
                builder.AddComponentParameter(24, "MaterialId", Material.Id);
                builder.AddComponentParameter(25, "Titulo", Material.Titulo);
                builder.CloseComponent();
                break;
            case "pdf":
                builder.OpenComponent<PdfViewer>(26);
                builder.AddComponentParameter(27, "ArchivoUrl", Material.ArchivoUrl);
                builder.AddComponentParameter(28, "MaterialId", Material.Id);
                builder.AddComponentParameter(29, "Titulo", Material.Titulo);
                builder.CloseComponent();
                break;
            case "enlace":
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "pe-enlace-card");
                builder.OpenElement(32, "p");
                builder.AddAttribute(33, "class", "small text-muted mb-2");
                // The raw link is shown as plain text above the button and is not itself
                // clickable.
                builder.AddContent(34, Material.EnlaceExterno);
                builder.CloseElement();

                builder.AddMarkupContent(35, "\r\n                    ");
                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "type", "button");
                builder.AddAttribute(38, "class", "btn pe-btn-primary btn-sm");
                // The button calls AbrirEnlace rather than navigating, so the link opens outside
                // the app's own view.
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirEnlace));
                builder.AddMarkupContent(40, "<i class=\"bi bi-box-arrow-up-right\"></i> Abrir enlace\r\n                    ");
                builder.CloseElement();
                builder.CloseElement();
                break;
            // Unknown types are tried in order: an external link button, then the file through
            // PdfViewer, then a notice. For example, a material with both a link and a file shows
            // only the link button.
            default:
                if (!string.IsNullOrEmpty(Material.EnlaceExterno))
                {
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "pe-enlace-card");
                    builder.OpenElement(43, "button");
                    builder.AddAttribute(44, "type", "button");
                    builder.AddAttribute(45, "class", "btn pe-btn-outline btn-sm");
                    builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirEnlace));
                    builder.AddMarkupContent(47, "\r\n                            Abrir recurso externo\r\n                        ");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (!string.IsNullOrEmpty(Material.ArchivoUrl))
                {
                    builder.OpenComponent<PdfViewer>(48);
                    builder.AddComponentParameter(49, "ArchivoUrl", Material.ArchivoUrl);
                    builder.AddComponentParameter(50, "MaterialId", Material.Id);
                    builder.AddComponentParameter(51, "Titulo", Material.Titulo);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<PeAlert>(52);
                    builder.AddComponentParameter(53, "Message", "Este material no tiene contenido visible.");
                    builder.CloseComponent();
                }

                break;
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The guard covers both a null Material and an empty link. The URL goes to the MAUI Browser
    /// API in system-preferred mode. Any exception from the launch is caught and dropped, so a
    /// failed open leaves the view unchanged and shows no message.
    /// </summary>
    private async Task AbrirEnlace()
    {
        if (string.IsNullOrEmpty(Material?.EnlaceExterno))
            return;
        try
        {
            await Browser.Default.OpenAsync(Material.EnlaceExterno, BrowserLaunchMode.SystemPreferred);
        }
        catch
        {
        }
    }
}

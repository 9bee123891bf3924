/*
 * Shows one course material inside an AuthGate. On each parameter set, Cargar first takes a
 * material left in MaterialViewState for this Id. If none is there, it walks the course's modules
 * and their material lists until the Id matches. Rendering shows a loader while loading, an alert
 * if nothing was found, or the title plus MaterialViewer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Aula;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;
namespace telmerix.Components.Pages;

/// <summary>Visor de material educativo.</summary>
[Route("/cursos/{CursoId:int}/material/{MaterialId:int}")]
public class MaterialVer : ComponentBase
{
    [Parameter] public int CursoId { get; set; }
    [Parameter] public int MaterialId { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private MaterialViewState ViewState { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    private MaterialDto? material;
    private bool loading = true;
    private string? error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderContenido);
        builder.CloseComponent();
    }

    private void RenderContenido(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "pe-page pe-material-page");

        b.OpenElement(2, "button");
        b.AddAttribute(3, "type", "button");
        b.AddAttribute(4, "class", "btn btn-link pe-back-btn mb-2");
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Volver));
        b.AddMarkupContent(6, "<i class=\"bi bi-arrow-left\"></i> Volver al curso");
        b.CloseElement();

        // Three states: loading, failure (material null, with error), and success.
        if (loading)
        {
            b.OpenComponent<PeLoading>(7);
            b.AddComponentParameter(8, "Text", "Cargando material…");
            b.CloseComponent();
        }
        else if (material is null)
        {
            b.OpenComponent<PeAlert>(9);
            b.AddComponentParameter(10, "Message", error);
            b.CloseComponent();
        }
        else
        {
            b.OpenElement(11, "h1");
            b.AddAttribute(12, "class", "h5 mb-3");
            b.AddContent(13, material.Titulo);
            b.CloseElement();

            b.OpenComponent<MaterialViewer>(14);
            b.AddComponentParameter(15, "Material", material);
            b.CloseComponent();
        }

        b.CloseElement();
    }

    protected override async Task OnParametersSetAsync() => await Cargar();

    private async Task Cargar()
    {
        // Resets state so a change of MaterialId shows the loader again and clears any earlier
        // error.
        loading = true;
        error = null;
        // A material already in view state avoids every API call.
        material = ViewState.Take(MaterialId);
        if (material is not null)
        {
            loading = false;
            return;
        }
        try
        {
            var modulos = await Api.ModulosAsync(CursoId);
            // Modules are queried one at a time and the loop stops at the first match. With N
            // modules and no match, that is N + 1 requests.
            foreach (var m in modulos)
            {
                var mats = await Api.MaterialesAsync(m.Id);
                material = mats.FirstOrDefault(x => x.Id == MaterialId);
                if (material is not null) break;
            }
            // A miss or an API error leaves material null, so PeAlert shows this message.
            if (material is null) error = "Material no encontrado.";
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { loading = false; }
    }

    private void Volver() => Nav.NavigateTo($"/cursos/{CursoId}");
}

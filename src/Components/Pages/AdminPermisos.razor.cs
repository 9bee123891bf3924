/*
 * Read-only list of system permissions with a module filter, behind AuthGate and a PermisoGate
 * requiring "permisos:leer". On start it loads every permission and builds the module options once
 * from that result, distinct and sorted. Picking a module reloads the list for that module through
 * Cargar, while the options stay as first built.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/admin/permisos")]
public class AdminPermisos : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    private List<PermisoDto> permisos = new();
    private List<string> modulos = new();
    private string modulo = "";
    private bool loading = true;
    private string? error;

    protected override async Task OnInitializedAsync()
    {
        await Cargar();
        modulos = permisos.Select(p => p.Modulo).Distinct().Order().ToList();
    }

    private async Task Cargar()
    {
        loading = true;
        // error is cleared on each load, so a successful retry removes an old failure message.
        error = null;
        try
        {
            // A null reply is treated as an empty list. On an ApiException the previous
            // permissions stay in place.
            permisos = await Api.ListarPermisosAsync(modulo) ?? new();
        }
        catch (ApiException e) { error = e.Message; }
        finally { loading = false; }
    }

    private async Task Filtrar(string valor)
    {
        modulo = valor;
        await Cargar();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(gate =>
        {
            gate.OpenComponent<PermisoGate>(2);
            gate.AddComponentParameter(3, "Permiso", "permisos:leer");
            gate.AddAttribute(4, "ChildContent", (RenderFragment)RenderPage);
            gate.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder b)
    {
        b.OpenElement(5, "section");
        b.AddAttribute(6, "class", "pe-page");

        b.OpenElement(7, "button");
        b.AddAttribute(8, "type", "button");
        b.AddAttribute(9, "class", "btn btn-link pe-back-btn mb-2");
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/panel")));
        b.AddMarkupContent(11, "<i class=\"bi bi-arrow-left\"></i> Panel");
        b.CloseElement();
        b.AddMarkupContent(12, "<h1 class=\"h5 mb-3\">Permisos</h1>");

        b.OpenElement(13, "select");
        b.AddAttribute(14, "class", "form-select pe-input mb-3");
        b.AddAttribute(15, "value", modulo);
        // The empty option maps back to an empty modulo, which Cargar passes on to request every
        // module.
        b.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Filtrar(e.Value?.ToString() ?? "")));
        b.OpenElement(17, "option");
        b.AddAttribute(18, "value", "");
        b.AddContent(19, "Todos los módulos");
        b.CloseElement();
        foreach (var m in modulos)
        {
            b.OpenElement(20, "option");
            b.AddAttribute(21, "value", m);
            b.AddContent(22, m);
            b.CloseElement();
        }
        b.CloseElement();

        // There is no empty-state text, so a module with no permissions shows nothing between the
        // select and the alert.
        if (loading)
        {
            b.OpenComponent<PeLoading>(23);
            b.CloseComponent();
        }
        else
        {
            foreach (var p in permisos)
            {
                b.OpenElement(24, "div");
                b.AddAttribute(25, "class", "pe-glass-card mb-2 pe-permiso");
                b.OpenElement(26, "code");
                b.AddContent(27, p.Codigo);
                b.CloseElement();
                b.OpenElement(28, "span");
                b.AddAttribute(29, "class", "pe-badge ms-1");
                b.AddContent(30, p.Modulo);
                b.CloseElement();
                b.OpenElement(31, "div");
                b.AddAttribute(32, "class", "small text-muted");
                b.AddContent(33, p.Descripcion);
                b.CloseElement();
                b.CloseElement();
            }
        }

        b.OpenComponent<PeAlert>(34);
        b.AddComponentParameter(35, "Message", error);
        b.CloseComponent();
        b.CloseElement();
    }
}

/*
 * Shows and toggles the LAN access state at /admin/configuraciones/red-local, behind the AuthGate
 * and "sistema:configurar" PermisoGate wrapping. Cargar fetches a LanEstadoDto into estado during
 * initialization. RenderPagina draws that state as a status card plus a single toggle button
 * chosen by estado.Activo. Activar and Desactivar call the API, show its message, and replace
 * estado with the returned state when one comes back, so the button flips without a reload.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages.Admin;

[Route("/admin/configuraciones/red-local")]
public class RedLocal : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    /// <summary>
    /// Holds the last state received, either from the initial load or from the latest toggle
    /// response that carried one.
    /// </summary>
    private LanEstadoDto? estado;
    private bool loading = true, procesando;
    private string? error, ok;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(auth =>
        {
            auth.OpenComponent<PermisoGate>(2);
            auth.AddComponentParameter(3, "Permiso", "sistema:configurar");
            auth.AddAttribute(4, "ChildContent", (RenderFragment)RenderPagina);
            auth.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderPagina(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "pe-page");

        b.OpenElement(2, "button");
        b.AddAttribute(3, "type", "button");
        b.AddAttribute(4, "class", "btn btn-link pe-back-btn mb-2");
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/admin/configuraciones")));
        b.AddMarkupContent(6, "<i class=\"bi bi-arrow-left\"></i> Configuraciones");
        b.CloseElement();

        b.AddMarkupContent(7, "<h1 class=\"h5 mb-3\">Red local (LAN)</h1>");

        // When estado is null after loading, for example after an ApiException in Cargar, both the
        // card and the buttons are skipped.
        if (loading)
        {
            b.OpenComponent<PeLoading>(8);
            b.CloseComponent();
        }
        else if (estado != null)
        {
            b.OpenElement(9, "div");
            b.AddAttribute(10, "class", "pe-glass-card mb-3");

            b.OpenElement(11, "p");
            b.AddAttribute(12, "class", "mb-1");
            b.AddMarkupContent(13, "<strong>Estado:</strong> ");
            b.AddContent(14, estado.Activo ? "Activo" : "Inactivo");
            b.CloseElement();

            if (!string.IsNullOrEmpty(estado.IpLocal))
            {
                b.OpenElement(15, "p");
                b.AddAttribute(16, "class", "mb-1 small");
                b.AddContent(17, "IP: ");
                b.OpenElement(18, "code");
                b.AddContent(19, estado.IpLocal);
                b.CloseElement();
                b.CloseElement();
            }

            // Each access URL gets its own paragraph, and an empty list renders none. Reusing the
            // same sequence numbers on every loop iteration is how Blazor expects repeated
            // content.
            foreach (var url in estado.UrlsAcceso)
            {
                b.OpenElement(20, "p");
                b.AddAttribute(21, "class", "small mb-0");
                b.OpenElement(22, "code");
                b.AddContent(23, url);
                b.CloseElement();
                b.CloseElement();
            }

            if (!string.IsNullOrEmpty(estado.Mensaje))
            {
                b.OpenElement(24, "p");
                b.AddAttribute(25, "class", "small text-muted mt-2");
                b.AddContent(26, estado.Mensaje);
                b.CloseElement();
            }

            if (!string.IsNullOrEmpty(estado.AdvertenciaHost))
            {
                b.OpenElement(27, "p");
                b.AddAttribute(28, "class", "small text-warning mt-2");
                b.AddContent(29, estado.AdvertenciaHost);
                b.CloseElement();
            }

            b.CloseElement();

            b.OpenElement(30, "div");
            b.AddAttribute(31, "class", "d-flex gap-2 flex-wrap");
            // Only one button is rendered: Activar when inactive, Desactivar when active. The two
            // branches use distinct sequence numbers, so the diff replaces the element instead of
            // patching one into the other.
            if (!estado.Activo)
            {
                b.OpenElement(32, "button");
                b.AddAttribute(33, "type", "button");
                b.AddAttribute(34, "class", "btn pe-btn-primary btn-sm");
                // procesando disables the button while either toggle request is in flight.
                b.AddAttribute(35, "disabled", procesando);
                b.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Activar)));
                b.AddContent(37, "Activar LAN");
                b.CloseElement();
            }
            else
            {
                b.OpenElement(38, "button");
                b.AddAttribute(39, "type", "button");
                b.AddAttribute(40, "class", "btn btn-outline-danger btn-sm");
                b.AddAttribute(41, "disabled", procesando);
                b.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Desactivar)));
                b.AddContent(43, "Desactivar LAN");
                b.CloseElement();
            }
            b.CloseElement();

            b.AddMarkupContent(44, "<p class=\"small text-muted mt-3\">Tras activar/desactivar, reinicia el servidor backend para aplicar cambios.</p>");
        }

        // The alerts sit outside the estado branch, so a load error is still shown when estado is
        // null.
        b.OpenComponent<PeAlert>(45);
        b.AddComponentParameter(46, "Message", error);
        b.CloseComponent();

        b.OpenComponent<PeAlert>(47);
        b.AddComponentParameter(48, "Message", ok);
        b.AddComponentParameter(49, "Type", "success");
        b.CloseComponent();

        b.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await Cargar();

    /// <summary>
    /// loading is set again before the call and cleared in finally, whether or not
    /// EstadoRedLocalAsync throws.
    /// </summary>
    private async Task Cargar()
    {
        loading = true;
        try { estado = await Api.EstadoRedLocalAsync(); }
        catch (ApiException ex) { error = ex.Message; }
        finally { loading = false; }
    }

    /// <summary>
    /// Clears old messages, then calls ActivarRedLocalAsync. If the response's Estado is null the
    /// previous estado is kept, so the card keeps the old status while ok carries the message.
    /// </summary>
    private async Task Activar()
    {
        procesando = true;
        error = null;
        ok = null;
        try
        {
            var r = await Api.ActivarRedLocalAsync();
            ok = r.Mensaje;
            estado = r.Estado ?? estado;
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { procesando = false; }
    }

    /// <summary>
    /// Mirrors Activar using DesactivarRedLocalAsync, with the same message reset, the same
    /// fallback to the existing estado and the same procesando flag, so the shown button stays
    /// disabled during the request.
    /// </summary>
    private async Task Desactivar()
    {
        procesando = true;
        error = null;
        ok = null;
        try
        {
            var r = await Api.DesactivarRedLocalAsync();
            ok = r.Mensaje;
            estado = r.Estado ?? estado;
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { procesando = false; }
    }
}

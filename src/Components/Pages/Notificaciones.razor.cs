/*
 * Shows the signed-in user's notification centre: the item list, the unread count, and per-item
 * actions to mark as read or delete. Cargar fetches both list and count, running at initialization
 * and again from the "Actualizar" button. Marcar and Eliminar change one notification on the
 * server and then call Cargar, so the list and count always come back from the API rather than
 * being edited locally. An ApiException from any call is placed in error and shown by PeAlert
 * below the list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Layout;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/notificaciones")]
[Layout(typeof(MainLayout))]
public class Notificaciones : ComponentBase
{
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    /// <summary>
    /// Starts true so the spinner, not the "Sin notificaciones" message, shows before the first
    /// load completes.
    /// </summary>
    private bool loading = true;
    private List<NotificacionCentroItemDto> items = new();
    private string? error;
    private int unread;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderContenido);
        builder.CloseComponent();
    }

    private void RenderContenido(RenderTreeBuilder b)
    {
        b.OpenElement(2, "section");
        b.AddAttribute(3, "class", "pe-page");
        b.AddMarkupContent(4, "<h1 class=\"h5 mb-3\">Centro de notificaciones</h1>");

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "d-flex justify-content-between align-items-center mb-2");
        b.OpenElement(7, "small");
        b.AddAttribute(8, "class", "text-muted");
        b.AddMarkupContent(9, "No leídas: ");
        b.AddContent(10, unread);
        b.CloseElement();
        b.OpenElement(12, "button");
        b.AddAttribute(13, "class", "btn btn-sm pe-btn-outline");
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cargar));
        b.AddContent(15, "Actualizar");
        b.CloseElement();
        b.CloseElement();

        // Three exclusive states: loading, loaded but empty, or the item list.
        if (loading)
        {
            b.OpenComponent<PeLoading>(16);
            b.CloseComponent();
        }
        else if (items.Count == 0)
        {
            b.AddMarkupContent(17, "<div class=\"pe-glass-card\"><p class=\"mb-0 text-muted small\">Sin notificaciones.</p></div>");
        }
        else
        {
            // Every item reuses the same sequence numbers and no key is set, so the renderer
            // matches items by position after a reload.
            foreach (var n in items)
            {
                b.OpenElement(18, "article");
                b.AddAttribute(19, "class", "pe-glass-card mb-2");
                b.OpenElement(20, "div");
                b.AddAttribute(21, "class", "d-flex justify-content-between gap-2");

                b.OpenElement(22, "div");
                b.OpenElement(23, "h2");
                b.AddAttribute(24, "class", "h6 mb-1");
                b.AddContent(25, n.Titulo);
                b.CloseElement();
                b.OpenElement(27, "p");
                b.AddAttribute(28, "class", "small mb-1");
                b.AddContent(29, n.Mensaje);
                b.CloseElement();
                b.OpenElement(31, "small");
                b.AddAttribute(32, "class", "text-muted");
                b.AddContent(33, n.Tipo);
                b.AddMarkupContent(34, " · ");
                b.AddContent(35, n.CreatedAt);
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(37, "div");
                b.AddAttribute(38, "class", "d-flex flex-column gap-1");
                if (!n.Leida)
                {
                    b.OpenElement(39, "button");
                    b.AddAttribute(40, "class", "btn btn-sm pe-btn-primary");
                    // The lambda captures this iteration's n, because each foreach iteration has
                    // its own variable, so each button acts on its own notification's Id.
                    b.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Marcar(n.Id)));
                    b.AddMarkupContent(42, "Leída");
                    b.CloseElement();
                }
                b.OpenElement(43, "button");
                b.AddAttribute(44, "class", "btn btn-sm pe-btn-ghost");
                b.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Eliminar(n.Id)));
                b.AddContent(46, "Eliminar");
                b.CloseElement();
                b.CloseElement();

                b.CloseElement();
                b.CloseElement();
            }
        }

        b.OpenComponent<PeAlert>(47);
        b.AddComponentParameter(48, "Message", error);
        b.CloseComponent();

        b.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await Cargar();

    private async Task Cargar()
    {
        // Clearing error here means a reload removes an earlier message. On failure, items and
        // unread keep their previous values.
        loading = true;
        error = null;
        try
        {
            var data = await Api.NotificacionesCentroAsync();
            items = data.Items;
            unread = data.Unread;
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// Always passes true, so this page only ever marks notifications as read, never as unread.
    /// </summary>
    private async Task Marcar(int id)
    {
        try
        {
            await Api.MarcarNotificacionLeidaAsync(id, true);
        }
        catch (ApiException ex)
        {
            error = ex.Message;
            // Returning skips the reload, so the failure message stays visible and the list is
            // left as it was.
            return;
        }
        await Cargar();
    }

    private async Task Eliminar(int id)
    {
        try
        {
            await Api.EliminarNotificacionAsync(id);
        }
        catch (ApiException ex)
        {
            error = ex.Message;
            return;
        }
        // The reload after a delete recounts unread on the server, so deleting an unread item also
        // lowers the shown count.
        await Cargar();
    }
}

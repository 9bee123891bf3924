/*
 * Provides the page that creates or edits one module of a course, and which mode it is in follows
 * from the route that matched. The "nuevo" route supplies no ModuloId, so it stays 0 and the page
 * is in create mode. In edit mode, OnParametersSetAsync loads the course's modules and copies the
 * matching one into the titulo, descripcion and orden fields. Guardar and Eliminar call the API
 * from those fields and return to the course page when the call succeeds. ApiException messages
 * are stored in error for PeAlert, and guardando disables both buttons while a call is in flight.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/cursos/{CursoId:int}/modulos/nuevo")]
[Route("/cursos/{CursoId:int}/modulos/{ModuloId:int}/editar")]
public class ModuloEditar : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    [Parameter] public int CursoId { get; set; }
    [Parameter] public int ModuloId { get; set; }

    private string titulo = "";
    private string? descripcion;
    private int orden = 1;
    private bool guardando;
    private string? error;

    /// <summary>
    /// Create mode depends only on ModuloId being 0, so an edit URL carrying id 0 would also behave
    /// as new.
    /// </summary>
    private bool EsNuevo => ModuloId == 0;

    /// <summary>
    /// Hands RenderContenido to AuthGate as its ChildContent fragment; whether and when the form
    /// appears is decided by AuthGate.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderContenido);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each builder call site has a fixed sequence number so the renderer can match frames between
    /// renders. The edit-only delete button uses its own range (54–59) so that toggling it does not
    /// shift the other frames.
    /// </summary>
    private void RenderContenido(RenderTreeBuilder b)
    {
        b.OpenElement(2, "section");
        b.AddAttribute(3, "class", "pe-page");

        b.OpenElement(4, "button");
        b.AddAttribute(5, "type", "button");
        b.AddAttribute(6, "class", "btn btn-link pe-back-btn mb-2");
        b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/cursos/{CursoId}")));
        b.AddMarkupContent(8, "<i class=\"bi bi-arrow-left\"></i> Curso");
        b.CloseElement();

        b.OpenElement(10, "h1");
        b.AddAttribute(11, "class", "h5 mb-3");
        b.AddContent(12, EsNuevo ? "Nuevo módulo" : "Editar módulo");
        b.CloseElement();

        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "pe-glass-card");

        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "mb-3");
        b.AddMarkupContent(18, "<label class=\"form-label\">Título *</label>");
        b.OpenElement(19, "input");
        b.AddAttribute(20, "class", "form-control pe-input");
        // Hand-written two-way binding: the value is formatted into the input, the onchange binder
        // writes the typed text back into titulo, and SetUpdatesAttributeName tells the renderer
        // that this event updates "value".
        b.AddAttribute(21, "value", BindConverter.FormatValue(titulo));
        b.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, v => titulo = v, titulo));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(24, "div");
        b.AddAttribute(25, "class", "mb-3");
        b.AddMarkupContent(26, "<label class=\"form-label\">Descripción</label>");
        b.OpenElement(27, "textarea");
        b.AddAttribute(28, "class", "form-control pe-input");
        b.AddAttribute(29, "rows", "2");
        b.AddAttribute(30, "value", BindConverter.FormatValue(descripcion));
        b.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, v => descripcion = v, descripcion));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "mb-3");
        b.AddMarkupContent(35, "<label class=\"form-label\">Orden</label>");
        b.OpenElement(36, "input");
        b.AddAttribute(37, "type", "number");
        b.AddAttribute(38, "class", "form-control pe-input");
        b.AddAttribute(39, "min", "1");
        // Orden is formatted and parsed with the invariant culture, so the number round-trips the
        // same way in any locale. The min="1" only constrains the browser control; Guardar sends
        // whatever integer the binder stored.
        b.AddAttribute(40, "value", BindConverter.FormatValue(orden, CultureInfo.InvariantCulture));
        b.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, v => orden = v, orden, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenComponent<PeAlert>(43);
        b.AddComponentParameter(44, "Message", error);
        b.CloseComponent();

        b.OpenElement(46, "div");
        b.AddAttribute(47, "class", "d-flex gap-2");
        b.OpenElement(48, "button");
        b.AddAttribute(49, "type", "button");
        b.AddAttribute(50, "class", "btn pe-btn-primary btn-sm");
        // Both buttons read guardando, so a second click cannot start another save or delete while
        // one is awaiting the API.
        b.AddAttribute(51, "disabled", guardando);
        b.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
        b.AddContent(53, "Guardar");
        b.CloseElement();
        if (!EsNuevo)
        {
            b.OpenElement(54, "button");
            b.AddAttribute(55, "type", "button");
            b.AddAttribute(56, "class", "btn btn-outline-danger btn-sm");
            b.AddAttribute(57, "disabled", guardando);
            b.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Eliminar));
            b.AddContent(59, "Eliminar");
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Runs again whenever parameters change, so moving to another module id reloads the form. The
    /// module is found by fetching the course's whole list and matching Id. If no module matches,
    /// only error is set and the fields keep their current values.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (EsNuevo)
            return;
        try
        {
            var modulos = await Api.ModulosAsync(CursoId);
            var m = modulos.FirstOrDefault(x => x.Id == ModuloId);
            if (m == null)
            {
                error = "Módulo no encontrado.";
                return;
            }
            titulo = m.Titulo;
            descripcion = m.Descripcion;
            orden = m.Orden;
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
    }

    private async Task Guardar()
    {
        // Validation happens before guardando is set, so an empty or whitespace-only title never
        // reaches the API, and the buttons are not disabled for it.
        if (string.IsNullOrWhiteSpace(titulo))
        {
            error = "Título obligatorio.";
            return;
        }
        guardando = true;
        try
        {
            // The title is trimmed before sending while descripcion and orden go as stored. For
            // example, "  Intro " with orden 2 is sent as titulo "Intro", orden 2.
            if (EsNuevo)
                await Api.CrearModuloAsync(CursoId, new { titulo = titulo.Trim(), descripcion, orden });
            else
                await Api.ActualizarModuloAsync(CursoId, ModuloId, new { titulo = titulo.Trim(), descripcion, orden });
            // Navigation happens only after the create or update call returns. On an ApiException
            // the user stays on the form with the message; other exception types are not caught
            // here.
            Nav.NavigateTo($"/cursos/{CursoId}");
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the buttons are enabled again even when the save
            // threw.
            guardando = false;
        }
    }

    /// <summary>
    /// Deletes without a confirmation step, then follows the same pattern as Guardar: navigate on
    /// success, show the message on ApiException, and re-enable the buttons in finally.
    /// </summary>
    private async Task Eliminar()
    {
        guardando = true;
        try
        {
            await Api.EliminarModuloAsync(CursoId, ModuloId);
            Nav.NavigateTo($"/cursos/{CursoId}");
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            guardando = false;
        }
    }
}

/*
 * Admin page for reviewing teacher applications, shown inside AuthGate and a PermisoGate requiring
 * "docente:validar:leer". Cargar fetches the list for the current status filter, which starts at
 * "pendiente". Ver loads one application into detalle, which is rendered below the list with its
 * fields and two buttons that open the attached documents. For a pending application, a second
 * gate requiring "docente:validar:revisar" adds a notes box and approve/reject buttons that call
 * Revisar. Revisar stores the server's updated detail and reloads the list with the same filter.
 * The loading, ocupado, error and mensaje fields are shared by all these actions and drive what is
 * shown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages.Admin;

[Route("/admin/validacion-docentes")]
public class ValidacionDocentes : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;
    [Inject] private FileDownloadService Downloads { get; set; } = default!;

    /// <summary>
    /// The empty value stands for every status and is passed unchanged to the list call as the
    /// filter.
    /// </summary>
    private static readonly (string Valor, string Texto)[] Estados =
    {
        ("", "Todas"),
        ("pendiente", "Pendientes"),
        ("aprobada", "Aprobadas"),
        ("rechazada", "Rechazadas")
    };

    private List<SolicitudDocenteResumenDto> solicitudes = new();
    private SolicitudDocenteDetalleDto? detalle;
    private string filtro = "pendiente";
    private string observaciones = "";
    /// <summary>
    /// ocupado disables every button drawn by Boton, including the document buttons, while a review
    /// request runs.
    /// </summary>
    private bool loading = true, ocupado;
    private string? error, mensaje;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(auth =>
        {
            auth.OpenComponent<PermisoGate>(2);
            auth.AddComponentParameter(3, "Permiso", "docente:validar:leer");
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
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/panel")));
        b.AddMarkupContent(6, "<i class=\"bi bi-arrow-left\"></i> Panel");
        b.CloseElement();
        b.AddMarkupContent(7, "<h1 class=\"h5 mb-3\">Validación docentes</h1>");

        b.OpenElement(8, "select");
        b.AddAttribute(9, "class", "form-select pe-input mb-3");
        b.AddAttribute(10, "value", filtro);
        // A plain change callback is used here because choosing a status must also clear the
        // detail and reload the list. A null value becomes the empty "Todas" filter.
        b.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Filtrar(e.Value?.ToString() ?? "")));
        foreach (var (valor, texto) in Estados)
        {
            b.OpenElement(12, "option");
            b.AddAttribute(13, "value", valor);
            b.AddContent(14, texto);
            b.CloseElement();
        }
        b.CloseElement();

        // The empty-list text appears only once loading has finished. The cards below are drawn
        // from whatever list is current.
        if (loading)
        {
            b.OpenComponent<PeLoading>(15);
            b.AddComponentParameter(16, "Text", "Cargando solicitudes…");
            b.CloseComponent();
        }
        else if (solicitudes.Count == 0)
        {
            b.AddMarkupContent(17, "<p class=\"small text-muted\">No hay solicitudes.</p>");
        }

        foreach (var s in solicitudes)
        {
            var id = s.Id;
            b.OpenElement(18, "div");
            b.AddAttribute(19, "class", "pe-glass-card mb-2 d-flex justify-content-between align-items-center pe-solicitud");
            b.OpenElement(20, "div");
            b.OpenElement(21, "strong");
            b.AddContent(22, s.NombresCompletos);
            b.CloseElement();
            b.OpenElement(23, "div");
            b.AddAttribute(24, "class", "small text-muted");
            // A missing FechaSolicitud leaves the date part empty, so application 12 with no date
            // reads "#12 · pendiente · ". Dates are shown in local time as day/month/year.
            b.AddContent(25, $"#{s.Id} · {s.Estado} · {s.FechaSolicitud?.ToLocalTime():dd/MM/yyyy}");
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(26, "button");
            b.AddAttribute(27, "type", "button");
            b.AddAttribute(28, "class", "btn pe-btn-outline btn-sm");
            b.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ver(id)));
            b.AddContent(30, "Ver");
            b.CloseElement();
            b.CloseElement();
        }

        if (detalle != null)
            RenderDetalle(b, detalle);

        b.OpenComponent<PeAlert>(31);
        b.AddComponentParameter(32, "Message", mensaje);
        b.AddComponentParameter(33, "Type", "success");
        b.CloseComponent();
        b.OpenComponent<PeAlert>(34);
        b.AddComponentParameter(35, "Message", error);
        b.CloseComponent();
        b.CloseElement();
    }

    private void RenderDetalle(RenderTreeBuilder b, SolicitudDocenteDetalleDto d)
    {
        // Region 40 lies above the numbers RenderPagina uses (up to 35), and inside the region
        // numbering restarts at 0.
        b.OpenRegion(40);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pe-glass-card mt-3 pe-solicitud-detalle");
        b.OpenElement(2, "h2");
        b.AddAttribute(3, "class", "h6");
        b.AddContent(4, $"Solicitud #{d.Id} · {d.Estado}");
        b.CloseElement();
        // Only Observaciones has a fallback. A null in any other field renders as empty text after
        // its label.
        foreach (var (etiqueta, valor) in new[]
        {
            ("Nombres", d.NombresCompletos), ("Cédula", d.Cedula), ("Email institucional", d.EmailInstitucional),
            ("Teléfono", d.Telefono), ("Especialidad", d.Especialidad), ("Institución del título", d.InstitucionTitulo),
            ("Registro MINEDUC", d.NumeroRegistroMineduc), ("Observaciones", d.Observaciones ?? "—")
        })
        {
            b.OpenElement(5, "p");
            b.AddAttribute(6, "class", "small mb-1");
            b.AddContent(7, etiqueta + ": ");
            b.OpenElement(8, "strong");
            b.AddContent(9, valor);
            b.CloseElement();
            b.CloseElement();
        }
        // The download name comes from the application id, so application 12 gives
        // "solicitud-12-mineduc" and "solicitud-12-cedula".
        Boton(b, 10, "btn pe-btn-ghost btn-sm", "Documento MINEDUC", () => AbrirDocumento(d.ArchivoMineducUrl, $"solicitud-{d.Id}-mineduc"));
        Boton(b, 11, "btn pe-btn-ghost btn-sm", "Copia de cédula", () => AbrirDocumento(d.ArchivoCedulaUrl, $"solicitud-{d.Id}-cedula"));

        // The review controls depend on the loaded detail's status, so they disappear once Revisar
        // stores a detail that is no longer pending.
        if (d.Estado == "pendiente")
        {
            b.OpenComponent<PermisoGate>(12);
            b.AddComponentParameter(13, "Permiso", "docente:validar:revisar");
            b.AddAttribute(14, "ChildContent", (RenderFragment)(gate =>
            {
                gate.OpenElement(15, "textarea");
                gate.AddAttribute(16, "class", "form-control pe-input mt-2 mb-2");
                gate.AddAttribute(17, "placeholder", "Observaciones de la revisión");
                gate.AddAttribute(18, "value", observaciones);
                gate.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, v => observaciones = v ?? "", observaciones));
                gate.CloseElement();
                Boton(gate, 20, "btn pe-btn-primary btn-sm", "Aprobar", () => Revisar("aprobada"));
                Boton(gate, 21, "btn btn-outline-danger btn-sm", "Rechazar", () => Revisar("rechazada"));
            }));
            b.CloseComponent();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Each call opens a region at the caller's seq, so several buttons can share the inner numbers
    /// 0 to 5. " me-2" is appended to the given classes.
    /// </summary>
    private void Boton(RenderTreeBuilder b, int seq, string clase, string texto, Func<Task> accion)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", clase + " me-2");
        b.AddAttribute(3, "disabled", ocupado);
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, accion));
        b.AddContent(5, texto);
        b.CloseElement();
        b.CloseRegion();
    }

    protected override async Task OnInitializedAsync() => await Cargar();

    /// <summary>
    /// error is not cleared here. On an ApiException the previous list is kept, and a null reply
    /// becomes an empty list.
    /// </summary>
    private async Task Cargar()
    {
        loading = true;
        try
        {
            solicitudes = await Api.ListarSolicitudesDocenteAsync(filtro) ?? new();
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { loading = false; }
    }

    private async Task Filtrar(string estado)
    {
        filtro = estado;
        // The open detail is dropped whenever the filter changes, before the new list is fetched.
        detalle = null;
        await Cargar();
    }

    private async Task Ver(int id)
    {
        error = mensaje = null;
        // Notes typed for a previously opened application are cleared so they are not sent with
        // this one's review.
        observaciones = "";
        // If the request fails, detalle keeps the previously opened application.
        try { detalle = await Api.DetalleSolicitudDocenteAsync(id); }
        catch (ApiException ex) { error = ex.Message; }
    }

    private async Task AbrirDocumento(string url, string nombre)
    {
        error = mensaje = null;
        // The bool result from OpenAuthenticatedAsync picks between the success alert and the
        // error alert.
        if (await Downloads.OpenAuthenticatedAsync(url, nombre))
            mensaje = "Documento guardado en Descargas.";
        else
            error = "No se pudo abrir el documento.";
    }

    private async Task Revisar(string estado)
    {
        if (detalle == null) return;
        ocupado = true;
        error = mensaje = null;
        try
        {
            // Blank notes are sent as null and other notes are trimmed, so "  ok " becomes "ok".
            detalle = await Api.RevisarSolicitudDocenteAsync(detalle.Id, estado, string.IsNullOrWhiteSpace(observaciones) ? null : observaciones.Trim());
            mensaje = estado == "aprobada" ? "Solicitud aprobada." : "Solicitud rechazada.";
            // The list is refetched after the success message is set. Cargar leaves mensaje alone,
            // so the message stays while the card shows the new status.
            await Cargar();
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { ocupado = false; }
    }
}

/*
 * Renders one course form used both to create and to edit, choosing the mode from the route
 * parameter. With no CursoId, the form starts from the field defaults. Otherwise
 * OnParametersSetAsync loads the course through ZenvaRioApi and copies its values into the private
 * fields, which the inputs bind to and which hold the form state between renders. Guardar and
 * Eliminar call the API and navigate away on success, or put the ApiException message into error,
 * which the PeAlert shows. guardando disables the buttons while a call is pending, and the whole
 * form is nested inside AuthGate and a PermisoGate given the roles docente and admin.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/cursos/nuevo")]
[Route("/cursos/{CursoId:int}/editar")]
public class CursoEditar : ComponentBase
{
    [Parameter] public int CursoId { get; set; }
    /// <summary>
    /// On /cursos/nuevo the route supplies no CursoId, so it keeps the int default 0 and the page
    /// is in create mode; an id of 0 in the edit route would select create mode as well.
    /// </summary>
    private bool EsNuevo => CursoId == 0;

    /// <summary>
    /// nivel starts as "basico", which matches the value of the first option in the select, so a
    /// new course shows and sends the same level.
    /// </summary>
    private string nombre = "", nivel = "basico";
    /// <summary>
    /// Set only in edit mode; it carries the access code shown read-only and the PuedeEditar and
    /// PuedeEliminar flags.
    /// </summary>
    private Models.CursoDto? curso;
    /// <summary>
    /// Defaults for a new course are a 60 percent minimum grade and 40 certificate hours; in edit
    /// mode OnParametersSetAsync overwrites them with the loaded values.
    /// </summary>
    private double notaMin = 60;
    private int horasCert = 40;
    private string? descripcion;
    /// <summary>
    /// activo is editable and sent only in edit mode; the create request has no active flag.
    /// </summary>
    private bool activo = true;
    /// <summary>
    /// True while a save or delete call is pending; it disables both action buttons and switches
    /// the save label to Guardando….
    /// </summary>
    private bool guardando;
    private string? error;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private ZenvaRioApi Api { get; set; } = null!;

    /// <summary>
    /// The sequence numbers are fixed per call site so the renderer can match nodes between
    /// renders; conditionally rendered blocks keep their own numbers instead of shifting the
    /// others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        // The form is a RenderFragment passed as ChildContent of PermisoGate, which is itself the
        // ChildContent of AuthGate, so it appears only if those components render their
        // ChildContent.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(gate =>
        {
            gate.OpenComponent<PermisoGate>(2);
            gate.AddComponentParameter(3, "Roles", "docente,admin");
            gate.AddAttribute(4, "ChildContent", (RenderFragment)(b => RenderFormulario(b)));
            gate.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderFormulario(RenderTreeBuilder b)
    {
        b.OpenElement(5, "section");
        b.AddAttribute(6, "class", "pe-page");

        b.OpenElement(7, "button");
        b.AddAttribute(8, "type", "button");
        b.AddAttribute(9, "class", "btn btn-link pe-back-btn mb-2");
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Volver));
        b.AddMarkupContent(11, "<i class=\"bi bi-arrow-left\"></i> Volver\r\n            ");
        b.CloseElement();
        b.AddMarkupContent(12, "\r\n            ");

        b.OpenElement(13, "h1");
        b.AddAttribute(14, "class", "h5 mb-3");
        b.AddContent(15, EsNuevo ? "Nuevo curso" : "Editar curso");
        b.CloseElement();
        b.AddMarkupContent(16, "\r\n\r\n            ");

        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "pe-glass-card");

        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "mb-3");
        b.AddMarkupContent(21, "<label class=\"form-label\">Nombre *</label>\r\n                    ");
        b.OpenElement(22, "input");
        b.AddAttribute(23, "class", "form-control pe-input");
        b.AddAttribute(24, "maxlength", "200");
        // Each bound input pairs a value attribute with an onchange binder that writes the new
        // text into the field; SetUpdatesAttributeName tells the renderer that this event changes
        // the value attribute, so its diff stays in step with what the browser already shows.
        b.AddAttribute(25, "value", BindConverter.FormatValue(nombre));
        b.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, v => nombre = v, nombre));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(27, "\r\n                ");

        b.OpenElement(28, "div");
        b.AddAttribute(29, "class", "mb-3");
        b.AddMarkupContent(30, "<label class=\"form-label\">Descripción</label>\r\n                    ");
        b.OpenElement(31, "textarea");
        b.AddAttribute(32, "class", "form-control pe-input");
        b.AddAttribute(33, "rows", "3");
        b.AddAttribute(34, "value", BindConverter.FormatValue(descripcion));
        b.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, v => descripcion = v, descripcion));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(36, "\r\n                ");

        b.OpenElement(37, "div");
        b.AddAttribute(38, "class", "mb-3");
        b.AddMarkupContent(39, "<label class=\"form-label\">Nivel</label>\r\n                    ");
        b.OpenElement(40, "select");
        b.AddAttribute(41, "class", "form-select pe-input");
        b.AddAttribute(42, "value", BindConverter.FormatValue(nivel));
        b.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, v => nivel = v, nivel));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(44, "option");
        b.AddAttribute(45, "value", "basico");
        b.AddMarkupContent(46, "Básico");
        b.CloseElement();
        b.AddMarkupContent(47, "\r\n                        ");
        b.OpenElement(48, "option");
        b.AddAttribute(49, "value", "intermedio");
        b.AddContent(50, "Intermedio");
        b.CloseElement();
        b.AddMarkupContent(51, "\r\n                        ");
        b.OpenElement(52, "option");
        b.AddAttribute(53, "value", "avanzado");
        b.AddContent(54, "Avanzado");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(55, "\r\n                ");

        b.OpenElement(56, "div");
        b.AddAttribute(57, "class", "row g-2 mb-3");
        b.OpenElement(58, "div");
        b.AddAttribute(59, "class", "col-6");
        b.AddMarkupContent(60, "<label class=\"form-label\">Nota mín. certificado %</label>\r\n                        ");
        b.OpenElement(61, "input");
        b.AddAttribute(62, "type", "number");
        b.AddAttribute(63, "class", "form-control pe-input");
        b.AddAttribute(64, "min", "0");
        b.AddAttribute(65, "max", "100");
        // Invariant culture formats and parses with a dot as decimal separator, as number inputs
        // expect; 72.5 is written as "72.5" whatever the server culture is.
        b.AddAttribute(66, "value", BindConverter.FormatValue(notaMin, CultureInfo.InvariantCulture));
        b.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(this, v => notaMin = v, notaMin, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(68, "\r\n                    ");
        b.OpenElement(69, "div");
        b.AddAttribute(70, "class", "col-6");
        b.AddMarkupContent(71, "<label class=\"form-label\">Horas certificado</label>\r\n                        ");
        b.OpenElement(72, "input");
        b.AddAttribute(73, "type", "number");
        b.AddAttribute(74, "class", "form-control pe-input");
        b.AddAttribute(75, "min", "1");
        b.AddAttribute(76, "max", "999");
        b.AddAttribute(77, "value", BindConverter.FormatValue(horasCert, CultureInfo.InvariantCulture));
        b.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, v => horasCert = v, horasCert, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The access code and active checkbox appear only in edit mode once curso has loaded;
        // while loading, or after a failed load, they are absent.
        if (!EsNuevo && curso != null)
        {
            b.OpenElement(79, "div");
            b.AddAttribute(80, "class", "mb-3");
            b.AddMarkupContent(81, "<label class=\"form-label\">Código de acceso</label>\r\n                        ");
            b.OpenElement(82, "input");
            b.AddAttribute(83, "class", "form-control pe-input");
            b.AddAttribute(84, "value", curso.CodigoAcceso);
            b.AddAttribute(85, "readonly");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(86, "\r\n                    ");
            b.OpenElement(87, "div");
            b.AddAttribute(88, "class", "form-check mb-3");
            b.OpenElement(89, "input");
            b.AddAttribute(90, "class", "form-check-input");
            b.AddAttribute(91, "type", "checkbox");
            b.AddAttribute(92, "id", "chkActivo");
            // The checkbox binds through the checked attribute, so the binder receives a bool and
            // SetUpdatesAttributeName names checked instead of value.
            b.AddAttribute(93, "checked", BindConverter.FormatValue(activo));
            b.AddAttribute(94, "onchange", EventCallback.Factory.CreateBinder(this, v => activo = v, activo));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(95, "\r\n                        ");
            b.AddMarkupContent(96, "<label class=\"form-check-label\" for=\"chkActivo\">Curso activo</label>");
            b.CloseElement();
        }

        // Load, save and delete errors all share the single error field shown here.
        b.OpenComponent<PeAlert>(97);
        b.AddComponentParameter(98, "Message", error);
        b.CloseComponent();
        b.AddMarkupContent(99, "\r\n                ");

        b.OpenElement(100, "div");
        b.AddAttribute(101, "class", "d-flex gap-2 flex-wrap");
        b.OpenElement(102, "button");
        b.AddAttribute(103, "type", "button");
        b.AddAttribute(104, "class", "btn pe-btn-primary");
        // The guardando value set before the first await in Guardar or Eliminar reaches the screen
        // because an event callback targeting this component re-renders once the handler yields
        // and again when its task completes.
        b.AddAttribute(105, "disabled", guardando);
        b.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
        b.AddContent(107, guardando ? "Guardando…" : "Guardar");
        b.CloseElement();
        // Delete is offered only in edit mode and only when the loaded course reports
        // PuedeEliminar; a null curso counts as false.
        if (!EsNuevo && (curso?.PuedeEliminar ?? false))
        {
            b.OpenElement(108, "button");
            b.AddAttribute(109, "type", "button");
            b.AddAttribute(110, "class", "btn btn-outline-danger btn-sm");
            b.AddAttribute(111, "disabled", guardando);
            b.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Eliminar));
            b.AddMarkupContent(113, "\r\n                            Eliminar curso\r\n                        ");
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Runs after every parameter assignment, so moving between edit routes reloads the course for
    /// the new CursoId. When PuedeEditar is false, the error is set and the form fields keep their
    /// current values, but curso is already assigned, so the read-only code section still renders.
    /// An ApiException becomes the error message; other exceptions are not caught here.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!EsNuevo)
        {
            try
            {
                curso = await Api.ObtenerCursoAsync(CursoId);
                if (!curso.PuedeEditar) { error = "No tienes permiso para editar este curso."; return; }
                nombre = curso.Nombre;
                descripcion = curso.Descripcion;
                nivel = curso.Nivel;
                notaMin = curso.NotaMinimaCertificado;
                horasCert = curso.HorasCertificado;
                activo = curso.Activo;
            }
            catch (ApiException ex) { error = ex.Message; }
        }
    }

    private async Task Guardar()
    {
        // A blank or whitespace-only name stops before any call and leaves guardando untouched;
        // the name is trimmed only in the request, e.g. "  Álgebra " is sent as "Álgebra".
        if (string.IsNullOrWhiteSpace(nombre)) { error = "El nombre es obligatorio."; return; }
        guardando = true;
        error = null;
        // The finally block clears guardando after success and failure alike, so after an
        // ApiException the buttons are enabled again and the message is shown.
        try
        {
            // The create request takes five values in the order name, description, level, minimum
            // grade, hours; the update request inserts activo after the level. Each path then
            // navigates to /cursos/ plus the course id, using the id the API returns when
            // creating.
            if (EsNuevo)
            {
                var creado = await Api.CrearCursoAsync(new(nombre.Trim(), descripcion, nivel, notaMin, horasCert));
                Nav.NavigateTo($"/cursos/{creado.Id}");
            }
            else
            {
                await Api.ActualizarCursoAsync(CursoId, new(nombre.Trim(), descripcion, nivel, activo, notaMin, horasCert));
                Nav.NavigateTo($"/cursos/{CursoId}");
            }
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { guardando = false; }
    }

    private async Task Eliminar()
    {
        // Reuses guardando so both buttons are disabled during the call; on success it returns to
        // the course list, otherwise the ApiException message is shown.
        guardando = true;
        try
        {
            await Api.EliminarCursoAsync(CursoId);
            Nav.NavigateTo("/cursos");
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { guardando = false; }
    }

    /// <summary>
    /// Back leads to the course list in create mode and to /cursos/{CursoId} in edit mode.
    /// </summary>
    private void Volver() => Nav.NavigateTo(EsNuevo ? "/cursos" : $"/cursos/{CursoId}");
}

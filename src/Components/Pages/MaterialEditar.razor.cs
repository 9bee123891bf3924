/*
 * Renders the form that creates or edits one material of a course module, building the render tree
 * by hand inside an AuthGate. The "nuevo" route leaves MaterialId at 0, which is how the page
 * knows it is creating rather than editing. When editing, OnParametersSetAsync copies the stored
 * material into private fields. AddCampo and AddSelect bind the inputs back to those same fields.
 * Guardar then picks a PDF upload, a creation or an update and returns to the course.
 * "infografia_ia" exists only in the form: GenerarInfografia fills contenidoHtml, and the material
 * is saved as "texto".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Aula;
using telmerix.Components.Shared;
using telmerix.Services;
namespace telmerix.Components.Pages;

/// <summary>Editor de material.</summary>
[Route("/cursos/{CursoId:int}/modulos/{ModuloId:int}/materiales/nuevo")]
[Route("/cursos/{CursoId:int}/modulos/{ModuloId:int}/materiales/{MaterialId:int}/editar")]
public class MaterialEditar : ComponentBase
{
    [Parameter] public int CursoId { get; set; }
    [Parameter] public int ModuloId { get; set; }
    [Parameter] public int MaterialId { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    /// <summary>
    /// Value/label pairs for the infographic level select; Value is what GenerarInfografia sends
    /// and Text is what the user sees.
    /// </summary>
    private static readonly (string Value, string Text)[] Niveles =
    {
        ("basico", "Básico"),
        ("intermedio", "Intermedio"),
        ("avanzado", "Avanzado")
    };

    /// <summary>
    /// Value/label pairs for the infographic length select, used the same way as Niveles.
    /// </summary>
    private static readonly (string Value, string Text)[] Extensiones =
    {
        ("corta", "Corta"),
        ("media", "Media"),
        ("larga", "Larga")
    };

    /// <summary>
    /// Form state shared by rendering, the bindings and the save and generate handlers; every edit
    /// goes through these fields.
    /// </summary>
    private string titulo = "";
    private string tipo = "texto";
    private string? contenidoHtml;
    private string? enlaceExterno;
    private bool obligatorio;
    private IBrowserFile? pdfFile;
    private bool guardando;
    private bool generandoInfo;
    private string? error;
    /// <summary>
    /// Topic and objectives start as empty strings, but the bindings can set them to null, so
    /// GenerarInfografia checks them for null and whitespace.
    /// </summary>
    private string? _infoTema = "";
    private string? _infoObjetivos = "";
    private string _infoNivel = "basico";
    private string _infoExtension = "media";

    /// <summary>
    /// The creation route has no MaterialId segment, so the parameter keeps its default of 0.
    /// </summary>
    private bool EsNuevo => MaterialId == 0;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderFormulario);
        builder.CloseComponent();
    }

    private void RenderFormulario(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "pe-page");

        b.OpenElement(2, "button");
        b.AddAttribute(3, "type", "button");
        b.AddAttribute(4, "class", "btn btn-link pe-back-btn mb-2");
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/cursos/{CursoId}")));
        b.AddMarkupContent(6, "<i class=\"bi bi-arrow-left\"></i> Curso");
        b.CloseElement();

        b.OpenElement(7, "h1");
        b.AddAttribute(8, "class", "h5 mb-3");
        b.AddContent(9, EsNuevo ? "Nuevo material" : "Editar material");
        b.CloseElement();

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "pe-glass-card");

        // The setter writes v! because the binder may hand back null; Guardar still checks the
        // title for null or whitespace.
        AddCampo(b, 12, "Título *", "input", titulo, v => titulo = v!);

        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "mb-3");
        b.AddMarkupContent(15, "<label class=\"form-label\">Tipo</label>");
        // The AI infographic option is offered only when Auth allows it; the other four types are
        // always listed, in this order.
        var tipos = new List<(string Value, string Text)> { ("texto", "Texto HTML") };
        if (Auth.PuedeGenerarInfografiasIa())
            tipos.Add(("infografia_ia", "Infografía (IA)"));
        tipos.Add(("enlace", "Enlace externo"));
        tipos.Add(("video", "Video (URL)"));
        tipos.Add(("pdf", "PDF (archivo)"));
        // The select is disabled when editing, so an existing material cannot change its type
        // here.
        AddSelect(b, 16, tipo, v => tipo = v!, !EsNuevo, tipos);
        b.CloseElement();

        // Only the fields for the current tipo are rendered; changing the select re-renders and
        // swaps this block.
        if (tipo == "texto")
        {
            AddCampo(b, 17, "Contenido HTML", "textarea", contenidoHtml, v => contenidoHtml = v, rows: "6");
        }
        else if (tipo == "infografia_ia")
        {
            AddCampo(b, 18, "Tema *", "input", _infoTema, v => _infoTema = v, placeholder: "Ej. Ciclo del agua");
            AddCampo(b, 19, "Objetivos de aprendizaje", "textarea", _infoObjetivos, v => _infoObjetivos = v, rows: "3");

            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "row g-2 mb-3");

            b.OpenElement(22, "div");
            b.AddAttribute(23, "class", "col-6");
            b.AddMarkupContent(24, "<label class=\"form-label\">Nivel</label>");
            AddSelect(b, 25, _infoNivel, v => _infoNivel = v!, false, Niveles);
            b.CloseElement();

            b.OpenElement(26, "div");
            b.AddAttribute(27, "class", "col-6");
            b.AddMarkupContent(28, "<label class=\"form-label\">Extensión</label>");
            AddSelect(b, 29, _infoExtension, v => _infoExtension = v!, false, Extensiones);
            b.CloseElement();

            b.CloseElement();

            b.OpenElement(30, "button");
            b.AddAttribute(31, "type", "button");
            b.AddAttribute(32, "class", "btn pe-btn-outline btn-sm mb-3");
            b.AddAttribute(33, "disabled", generandoInfo);
            b.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerarInfografia));
            b.AddContent(35, generandoInfo ? "Generando…" : "Generar con IA");
            b.CloseElement();

            // The preview appears once contenidoHtml has content, for example after a successful
            // generation.
            if (!string.IsNullOrEmpty(contenidoHtml))
            {
                b.OpenElement(36, "div");
                b.AddAttribute(37, "class", "mb-3 pe-infografia-preview");
                b.AddMarkupContent(38, "<label class=\"form-label\">Vista previa</label>");
                b.OpenComponent<PeHtmlViewer>(39);
                b.AddComponentParameter(40, "Html", contenidoHtml);
                b.AddComponentParameter(41, "EsInfografia", true);
                b.CloseComponent();
                b.CloseElement();
            }
        }
        else if (tipo is "enlace" or "video")
        {
            AddCampo(b, 42, "URL", "input", enlaceExterno, v => enlaceExterno = v, placeholder: "https://...");
        }
        else if (tipo == "pdf" && EsNuevo)
        {
            b.OpenElement(43, "div");
            b.AddAttribute(44, "class", "mb-3");
            b.AddMarkupContent(45, "<label class=\"form-label\">Archivo PDF</label>");
            b.OpenComponent<InputFile>(46);
            b.AddComponentParameter(47, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnPdfSelected));
            b.AddComponentParameter(48, "accept", ".pdf,application/pdf");
            b.AddComponentParameter(49, "class", "form-control pe-input");
            b.CloseComponent();
            b.CloseElement();
        }

        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "form-check mb-3");
        b.OpenElement(52, "input");
        b.AddAttribute(53, "class", "form-check-input");
        b.AddAttribute(54, "type", "checkbox");
        b.AddAttribute(55, "id", "chkObl");
        b.AddAttribute(56, "checked", BindConverter.FormatValue(obligatorio));
        // Two-way bind for the checkbox: the binder converts the change event to bool, and
        // SetUpdatesAttributeName marks "checked" as the attribute this event updates.
        b.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => obligatorio = v, obligatorio));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddMarkupContent(58, "<label class=\"form-check-label\" for=\"chkObl\">Obligatorio</label>");
        b.CloseElement();

        // PeAlert receives the current error on every render; Guardar, GenerarInfografia, Eliminar
        // and loading all report through this field.
        b.OpenComponent<PeAlert>(59);
        b.AddComponentParameter(60, "Message", error);
        b.CloseComponent();

        b.OpenElement(61, "div");
        b.AddAttribute(62, "class", "d-flex gap-2");

        b.OpenElement(63, "button");
        b.AddAttribute(64, "type", "button");
        b.AddAttribute(65, "class", "btn pe-btn-primary btn-sm");
        b.AddAttribute(66, "disabled", guardando);
        b.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
        b.AddContent(68, "Guardar");
        b.CloseElement();

        // Delete is offered only for an existing material, since there is nothing to remove while
        // creating.
        if (!EsNuevo)
        {
            b.OpenElement(69, "button");
            b.AddAttribute(70, "type", "button");
            b.AddAttribute(71, "class", "btn btn-outline-danger btn-sm");
            b.AddAttribute(72, "disabled", guardando);
            b.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Eliminar));
            b.AddContent(74, "Eliminar");
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives this helper its own sequence numbering from 0 to 8. Several calls can then
    /// sit in one parent without clashing, as long as each call passes its own seq. The label is
    /// written into markup exactly as it is passed. The rows and placeholder attributes are added
    /// only when supplied, for example rows "6" for the HTML content.
    /// </summary>
    private void AddCampo(RenderTreeBuilder b, int seq, string label, string element, string? value, Action<string?> setter,
        string? placeholder = null, string? rows = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "mb-3");
        b.AddMarkupContent(2, $"<label class=\"form-label\">{label}</label>");
        b.OpenElement(3, element);
        b.AddAttribute(4, "class", "form-control pe-input");
        if (rows is not null) b.AddAttribute(5, "rows", rows);
        if (placeholder is not null) b.AddAttribute(6, "placeholder", placeholder);
        // Binds the value both ways: FormatValue writes the current field, and the onchange binder
        // sends the edited string back through setter.
        b.AddAttribute(7, "value", BindConverter.FormatValue(value));
        b.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Uses the same region technique as AddCampo. Each option reuses sequences 5 to 7 inside the
    /// loop, which Blazor accepts for repeated content. The setter receives the option's Value, not
    /// its Text.
    /// </summary>
    private void AddSelect(RenderTreeBuilder b, int seq, string? value, Action<string?> setter, bool disabled,
        IEnumerable<(string Value, string Text)> opciones)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "select");
        b.AddAttribute(1, "class", "form-select pe-input");
        b.AddAttribute(2, "disabled", disabled);
        b.AddAttribute(3, "value", BindConverter.FormatValue(value));
        b.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        b.SetUpdatesAttributeName("value");
        foreach (var (valor, texto) in opciones)
        {
            b.OpenElement(5, "option");
            b.AddAttribute(6, "value", valor);
            b.AddContent(7, texto);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    protected override async Task OnParametersSetAsync()
    {
        // A new material keeps the field defaults: empty title and type "texto".
        if (EsNuevo) return;
        try
        {
            // Loads the whole module list and picks the material by Id, rather than fetching one
            // material.
            var list = await Api.MaterialesAsync(ModuloId);
            var mat = list.FirstOrDefault(x => x.Id == MaterialId);
            // If no item matches, only the error is set and the form keeps its defaults.
            if (mat is null) { error = "Material no encontrado."; return; }
            titulo = mat.Titulo;
            // A stored infographic is shown as "texto", so its HTML can be edited directly. Any
            // other type is taken as stored.
            tipo = MaterialHelpers.EsInfografia(mat) ? "texto" : mat.Tipo;
            contenidoHtml = mat.ContenidoTexto;
            enlaceExterno = mat.EnlaceExterno;
            obligatorio = mat.Obligatorio;
        }
        catch (ApiException ex) { error = ex.Message; }
    }

    /// <summary>
    /// Only the file reference is kept here; the file is read when Guardar runs.
    /// </summary>
    private void OnPdfSelected(InputFileChangeEventArgs e) => pdfFile = e.File;

    private async Task GenerarInfografia()
    {
        // The topic is required before any API call is made.
        if (string.IsNullOrWhiteSpace(_infoTema))
        {
            error = "Indica el tema de la infografía.";
            return;
        }
        // Disables the generate button and changes its label until finally clears the flag,
        // whether the call succeeds or fails.
        generandoInfo = true;
        error = null;
        try
        {
            // Missing objectives are sent as an empty string. Level and length are sent as the
            // Value keys chosen in the selects.
            var res = await Api.GenerarInfografiaAsync(new
            {
                ModuloId,
                Tema = _infoTema.Trim(),
                Objetivos = _infoObjetivos?.Trim() ?? "",
                Nivel = _infoNivel,
                Extension = _infoExtension
            });
            contenidoHtml = res.Html;
            // The suggested title fills the title only when the user has left it blank, so a typed
            // title is never replaced.
            if (string.IsNullOrWhiteSpace(titulo) && !string.IsNullOrWhiteSpace(res.TituloSugerido))
                titulo = res.TituloSugerido;
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            generandoInfo = false;
        }
    }

    private async Task Guardar()
    {
        // Checks run in order, title first, so the user sees one message at a time.
        if (string.IsNullOrWhiteSpace(titulo))
        {
            error = "Título obligatorio.";
            return;
        }
        if (tipo == "infografia_ia" && string.IsNullOrWhiteSpace(contenidoHtml))
        {
            error = "Genera la infografía con IA antes de guardar.";
            return;
        }
        // Disables Guardar and Eliminar. Every exit path, including the early return for a missing
        // PDF, passes through finally and clears it.
        guardando = true;
        try
        {
            // An AI infographic is stored as plain HTML text.
            var tipoGuardar = tipo == "infografia_ia" ? "texto" : tipo;
            if (EsNuevo && tipo == "pdf")
            {
                if (pdfFile is null) { error = "Selecciona un PDF."; return; }
                // Reading more than 10 * 1024 * 1024 = 10,485,760 bytes makes the stream throw
                // IOException, which is caught below as the size message.
                await using var stream = pdfFile.OpenReadStream(10 * 1024 * 1024);
                // The whole file is buffered in memory, and the position is reset to 0 so the
                // upload reads from the start.
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                ms.Position = 0;
                await Api.SubirMaterialPdfAsync(ModuloId, titulo.Trim(), ms, pdfFile.Name, null, 1, obligatorio);
            }
            else if (EsNuevo)
            {
                // ContenidoTexto is sent only for texto, which includes infographics, and
                // EnlaceExterno only for enlace or video; otherwise both are null. Orden is always
                // 1.
                await Api.CrearMaterialAsync(ModuloId, new
                {
                    Titulo = titulo.Trim(),
                    Tipo = tipoGuardar,
                    ContenidoTexto = tipoGuardar == "texto" ? contenidoHtml : null,
                    EnlaceExterno = tipo is "enlace" or "video" ? enlaceExterno : null,
                    Obligatorio = obligatorio,
                    Orden = 1
                });
            }
            else
            {
                // The update carries no Tipo, matching the type select that is locked while
                // editing.
                await Api.ActualizarMaterialAsync(ModuloId, MaterialId, new
                {
                    Titulo = titulo.Trim(),
                    ContenidoTexto = tipoGuardar == "texto" ? contenidoHtml : null,
                    EnlaceExterno = tipo is "enlace" or "video" ? enlaceExterno : null,
                    Obligatorio = obligatorio
                });
            }
            // The page leaves only after a successful call; on failure the form stays with the
            // error shown.
            Nav.NavigateTo($"/cursos/{CursoId}");
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        catch (IOException)
        {
            // Any IOException in this block is reported as the size limit.
            error = "El PDF supera el límite de 10 MB.";
        }
        finally
        {
            guardando = false;
        }
    }

    /// <summary>
    /// Deletes immediately, with no confirmation step, reusing guardando to lock both buttons
    /// during the call.
    /// </summary>
    private async Task Eliminar()
    {
        guardando = true;
        try
        {
            await Api.EliminarMaterialAsync(ModuloId, MaterialId);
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

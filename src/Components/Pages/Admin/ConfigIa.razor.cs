/*
 * Admin page for the system AI settings, rendered only inside AuthGate and then a PermisoGate
 * requiring "ia:configurar". OnInitializedAsync fetches the configuration once, and the form edits
 * that object in place through change binders. Nothing reaches the server until Guardar runs.
 * Guardar sends the provider, model and active flag, adds the API key only when one was typed, and
 * replaces the local configuration with the server's reply. The error alert and the success alert
 * are always emitted, each with whatever message is current.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages.Admin;

[Route("/admin/ia")]
public class ConfigIa : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    /// <summary>
    /// This stays null when the first load fails, which hides the whole form and leaves only the
    /// error alert.
    /// </summary>
    private ConfigIaDto? config;
    /// <summary>
    /// The server never fills this field. Only ApiKeyConfigurada tells the label whether a key
    /// exists, and a blank field means no key is sent.
    /// </summary>
    private string apiKey = "";
    private bool loading = true, guardando;
    private string? error, ok;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        // The page body is passed as nested child content, so it is built only when both gates
        // render their children.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(auth =>
        {
            auth.OpenComponent<PermisoGate>(2);
            auth.AddComponentParameter(3, "Permiso", "ia:configurar");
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
        b.AddMarkupContent(7, "<h1 class=\"h5 mb-3\">IA del sistema</h1>");

        if (loading)
        {
            b.OpenComponent<PeLoading>(8);
            b.CloseComponent();
        }
        else if (config != null)
        {
            b.OpenElement(9, "div");
            b.AddAttribute(10, "class", "pe-glass-card");
            // The setter lambdas write straight into config, so edits stay in memory until Guardar
            // posts them.
            Selector(b, 11, "Proveedor", config.Proveedor, config.ProveedoresDisponibles, v => config.Proveedor = v);
            Selector(b, 12, "Modelo", config.Modelo, config.ModelosDisponibles, v => config.Modelo = v);

            b.OpenElement(13, "div");
            b.AddAttribute(14, "class", "mb-2");
            b.OpenElement(15, "label");
            b.AddAttribute(16, "class", "form-label");
            b.AddContent(17, config.ApiKeyConfigurada ? "API key (configurada; escribe una nueva para cambiarla)" : "API key (no configurada)");
            b.CloseElement();
            b.OpenElement(18, "input");
            b.AddAttribute(19, "type", "password");
            b.AddAttribute(20, "class", "form-control pe-input");
            b.AddAttribute(21, "value", apiKey);
            // The binder updates apiKey on the input's change event rather than on every
            // keystroke, and a null value becomes an empty string.
            b.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, v => apiKey = v ?? "", apiKey));
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(23, "div");
            b.AddAttribute(24, "class", "form-check mb-3");
            b.OpenElement(25, "input");
            b.AddAttribute(26, "class", "form-check-input");
            b.AddAttribute(27, "type", "checkbox");
            b.AddAttribute(28, "id", "iaActiva");
            b.AddAttribute(29, "checked", config.Activo);
            b.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => config.Activo = v, config.Activo));
            b.CloseElement();
            b.AddMarkupContent(31, "<label class=\"form-check-label\" for=\"iaActiva\">IA activa</label>");
            b.CloseElement();

            b.OpenElement(32, "button");
            b.AddAttribute(33, "type", "button");
            b.AddAttribute(34, "class", "btn pe-btn-primary btn-sm");
            // The button is disabled while guardando is true, so a second click cannot start
            // another save during the request.
            b.AddAttribute(35, "disabled", guardando);
            b.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
            b.AddContent(37, guardando ? "Guardando…" : "Guardar");
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenComponent<PeAlert>(38);
        b.AddComponentParameter(39, "Message", error);
        b.CloseComponent();
        b.OpenComponent<PeAlert>(40);
        b.AddComponentParameter(41, "Message", ok);
        b.AddComponentParameter(42, "Type", "success");
        b.CloseComponent();
        b.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives the helper its own sequence numbering. Its fixed numbers 0 to 9 therefore
    /// do not clash with the page's, and the caller's seq (11 or 12) keeps the two selectors apart.
    /// </summary>
    private void Selector(RenderTreeBuilder b, int seq, string etiqueta, string valor, List<string> opciones, Action<string> asignar)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "mb-2");
        b.AddMarkupContent(2, $"<label class=\"form-label\">{etiqueta}</label>");
        b.OpenElement(3, "select");
        b.AddAttribute(4, "class", "form-select pe-input");
        b.AddAttribute(5, "value", valor);
        b.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => asignar(v), valor));
        foreach (var opcion in opciones)
        {
            b.OpenElement(7, "option");
            b.AddAttribute(8, "value", opcion);
            b.AddContent(9, opcion);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Only ApiException is caught. loading turns false either way, so after a failure the page
        // shows the alert without the form.
        try { config = await Api.ObtenerConfigIaAsync(); }
        catch (ApiException ex) { error = ex.Message; }
        finally { loading = false; }
    }

    private async Task Guardar()
    {
        guardando = true;
        error = ok = null;
        try
        {
            // config is non-null here because the button that calls Guardar is rendered only in
            // the branch where config is not null.
            var datos = new Dictionary<string, object?>
            {
                ["proveedor"] = config!.Proveedor,
                ["modelo"] = config.Modelo,
                ["activo"] = config.Activo,
            };
            // Input made only of whitespace counts as no key. A typed key is trimmed, so "  abc "
            // is sent as "abc".
            if (!string.IsNullOrWhiteSpace(apiKey))
                datos["api_key"] = apiKey.Trim();
            config = await Api.ActualizarConfigIaAsync(datos);
            // The field is cleared only after a successful save. On an ApiException the typed key
            // stays in the field for another try.
            apiKey = "";
            ok = "Configuración de IA guardada.";
        }
        catch (ApiException ex) { error = ex.Message; }
        finally { guardando = false; }
    }
}

/*
 * Shows a grades summary (attempt count, average percentage and the count below 60%) followed by
 * the latest attempts, and offers an Excel export. OnInitializedAsync calls Cargar, which loads
 * the summary into resumen, and the loading, resumen and error fields decide which branch
 * RenderContenido draws. ExportarExcel downloads the workbook bytes, saves them under the app
 * cache and asks the platform to open the file, using exportando to disable the button meanwhile.
 * The content is passed as ChildContent to PermisoGate with "calificaciones:leer", nested inside
 * AuthGate.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages
{
    [Route("/calificaciones")]
    public class Calificaciones : ComponentBase
    {
        [Inject] private ZenvaRioApi Api { get; set; } = default!;
        [Inject] private FileDownloadService Downloads { get; set; } = default!;

        private CalificacionResumenDto? resumen;
        private bool loading = true;
        private bool exportando;
        private string? error;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthGate>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(gate =>
            {
                gate.OpenComponent<PermisoGate>(2);
                gate.AddComponentParameter(3, "Permiso", "calificaciones:leer");
                gate.AddAttribute(4, "ChildContent", (RenderFragment)RenderContenido);
                gate.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderContenido(RenderTreeBuilder b)
        {
            b.OpenElement(5, "section");
            b.AddAttribute(6, "class", "pe-page");
            b.AddMarkupContent(7, "<h1 class=\"h5 mb-3\">Calificaciones</h1>");

            // The spinner shows during the first render pass, which happens while Cargar is still
            // awaiting the API.
            if (loading)
            {
                b.OpenComponent<PeLoading>(8);
                b.AddComponentParameter(9, "Text", "Cargando calificaciones…");
                b.CloseComponent();
            }
            else if (resumen == null)
            {
                // resumen stays null when CalificacionesResumenAsync threw an ApiException, so the
                // error is shown here in place of the stats.
                b.OpenComponent<PeAlert>(10);
                b.AddComponentParameter(11, "Message", error);
                b.CloseComponent();
            }
            else
            {
                b.OpenElement(12, "div");
                b.AddAttribute(13, "class", "pe-stat-grid mb-3");

                b.OpenElement(14, "div");
                b.AddAttribute(15, "class", "pe-stat-card");
                b.OpenElement(16, "div");
                b.AddAttribute(17, "class", "pe-stat-val");
                b.AddContent(18, resumen.TotalIntentos);
                b.CloseElement();
                b.AddMarkupContent(19, "\r\n                        ");
                b.AddMarkupContent(20, "<div class=\"pe-stat-label\">Intentos</div>");
                b.CloseElement();
                b.AddMarkupContent(21, "\r\n                    ");

                b.OpenElement(22, "div");
                b.AddAttribute(23, "class", "pe-stat-card");
                b.OpenElement(24, "div");
                b.AddAttribute(25, "class", "pe-stat-val");
                // Rounded to a whole number by the "0" format, e.g. 72.6 renders as 73; the
                // percent sign is added as separate content.
                b.AddContent(26, resumen.PromedioPorcentaje.ToString("0"));
                b.AddContent(27, "%");
                b.CloseElement();
                b.AddMarkupContent(28, "\r\n                        ");
                b.AddMarkupContent(29, "<div class=\"pe-stat-label\">Promedio</div>");
                b.CloseElement();
                b.AddMarkupContent(30, "\r\n                    ");

                b.OpenElement(31, "div");
                b.AddAttribute(32, "class", "pe-stat-card");
                b.OpenElement(33, "div");
                b.AddAttribute(34, "class", "pe-stat-val text-warning");
                b.AddContent(35, resumen.Bajo60);
                b.CloseElement();
                b.AddMarkupContent(36, "\r\n                        ");
                b.AddMarkupContent(37, "<div class=\"pe-stat-label\">Bajo 60%</div>");
                b.CloseElement();

                b.CloseElement();

                b.OpenElement(38, "button");
                b.AddAttribute(39, "type", "button");
                b.AddAttribute(40, "class", "btn pe-btn-outline btn-sm mb-3");
                // Disabled while an export runs, so repeated clicks cannot start overlapping
                // downloads that write the same file.
                b.AddAttribute(41, "disabled", exportando);
                b.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportarExcel));
                b.AddContent(43, exportando ? "Exportando…" : "Exportar Excel");
                b.CloseElement();

                b.AddMarkupContent(44, "<div class=\"pe-section-title\">Últimos intentos</div>");

                // Only the first 30 items are drawn, in the order the API returned them.
                foreach (var item in resumen.Items.Take(30))
                {
                    b.OpenElement(45, "div");
                    b.AddAttribute(46, "class", "pe-glass-card mb-2");
                    b.OpenElement(47, "strong");
                    b.AddContent(48, item.EstudianteNombre);
                    b.CloseElement();
                    b.AddMarkupContent(49, "\r\n                        ");
                    b.OpenElement(50, "div");
                    b.AddAttribute(51, "class", "small text-muted");
                    b.AddContent(52, item.Curso);
                    b.AddMarkupContent(53, " · ");
                    b.AddContent(54, item.Evaluacion);
                    b.CloseElement();
                    b.AddMarkupContent(55, "\r\n                        ");
                    b.OpenElement(56, "div");
                    b.AddAttribute(57, "class", "small");
                    // A null Porcentaje prints a dash, and the percent sign that follows is still
                    // added, giving "—%".
                    b.AddContent(58, item.Porcentaje?.ToString("0") ?? "—");
                    b.AddMarkupContent(59, "%\r\n");
                    // Aprobado is a nullable bool compared explicitly, so a null result shows
                    // neither a pass label nor a fail label.
                    if (item.Aprobado == true)
                    {
                        b.AddMarkupContent(60, "<span class=\"text-success\"> · Aprobado</span>");
                    }
                    else if (item.Aprobado == false)
                    {
                        b.AddMarkupContent(61, "<span class=\"text-danger\"> · Reprobado</span>");
                    }
                    b.CloseElement();
                    b.CloseElement();
                }
            }

            b.OpenComponent<PeAlert>(62);
            // Passes error only when resumen exists, because the null branch above already shows
            // it; export failures appear here.
            b.AddComponentParameter(63, "Message", resumen == null ? null : error);
            b.CloseComponent();

            b.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            await Cargar();
        }

        private async Task Cargar()
        {
            loading = true;
            try
            {
                resumen = await Api.CalificacionesResumenAsync();
            }
            catch (ApiException ex)
            {
                // On failure resumen keeps its previous value, which on the first load is null.
                error = ex.Message;
            }
            finally
            {
                // Cleared in finally so the page leaves the spinner on any outcome; exceptions
                // other than ApiException still escape this method.
                loading = false;
            }
        }

        private async Task ExportarExcel()
        {
            // error is cleared first, so a message from an earlier failure disappears when a new
            // export starts.
            exportando = true;
            error = null;
            try
            {
                var bytes = await Api.CalificacionesExportAsync();
                // Files go to a downloads folder under the app cache; CreateDirectory does nothing
                // when the folder already exists.
                var dir = Path.Combine(FileSystem.CacheDirectory, "downloads");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "calificaciones.xlsx");
                // The file name is fixed, so each export overwrites the previous
                // calificaciones.xlsx before it is opened.
                await File.WriteAllBytesAsync(path, bytes);
                // Launcher hands the saved file to the platform, which picks an app able to open
                // it; the button stays disabled until this call returns.
                await Launcher.Default.OpenAsync(new OpenFileRequest("Calificaciones", new ReadOnlyFile(path)));
            }
            catch (ApiException ex)
            {
                error = ex.Message;
            }
            catch
            {
                // Any other failure, such as a file-system or launcher error, gets a generic
                // message instead of the exception text.
                error = "No se pudo exportar el archivo.";
            }
            finally
            {
                // Reset in finally so the button is re-enabled whatever happened; the event
                // callback re-renders the page after the handler completes.
                exportando = false;
            }
        }
    }
}

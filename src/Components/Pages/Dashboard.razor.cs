/*
 * Loads and shows a role-dependent home panel behind an auth gate. `OnInitializedAsync` runs
 * `Cargar` once; it fills the fields that match the current user's role flags and permissions, and
 * sets `loading` to false at the end. `BuildRenderTree` reads those same fields. It shows skeleton
 * placeholders while `loading` is true, then exactly one of the admin, teacher or student panels,
 * followed by an alert carrying any API error message.
 */
using telmerix.Components.Panels;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace telmerix.Components.Pages;

[Route("/panel")]
public class Dashboard : ComponentBase
{
    private List<CursoDto> cursos = new();
    private Dictionary<int, ProgresoCursoDto> progresos = new();
    private List<NotificacionRiesgoDto> alertas = new();
    /// <summary>
    /// Starts as true so the first render, which happens before `Cargar` completes, shows skeletons
    /// instead of a panel fed with empty data.
    /// </summary>
    private bool loading = true;

    [Inject] private AuthService Auth { get; set; }
    [Inject] private ZenvaRioApi Api { get; set; }

    private CalificacionResumenDto? resumenCal;
    private int usuariosTotal;
    private int usuariosActivos;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "section");
            content.AddAttribute(3, "class", "pe-page");

            if (loading)
            {
                content.OpenComponent<PeSkeleton>(4);
                content.AddComponentParameter(5, "Class", "pe-skeleton-hero mb-3");
                content.CloseComponent();
                content.OpenComponent<PeSkeleton>(6);
                content.AddComponentParameter(7, "Class", "pe-skeleton-card mb-2");
                content.CloseComponent();
            }
            else if (Auth.EsAdmin)
            {
                content.OpenComponent<PanelAdmin>(8);
                content.AddComponentParameter(9, "UsuariosTotal", usuariosTotal);
                content.AddComponentParameter(10, "UsuariosActivos", usuariosActivos);
                content.CloseComponent();
            }
            else if (Auth.EsDocente)
            {
                content.OpenComponent<PanelDocente>(11);
                content.AddComponentParameter(12, "Cursos", cursos);
                content.AddComponentParameter(13, "Resumen", resumenCal);
                content.AddComponentParameter(14, "Alertas", alertas);
                content.CloseComponent();
            }
            else
            {
                content.OpenComponent<PanelEstudiante>(15);
                content.AddComponentParameter(16, "Cursos", cursos);
                content.AddComponentParameter(17, "Progresos", progresos);
                content.AddComponentParameter(18, "PromedioAvance", promedioAvance);
                content.AddComponentParameter(19, "EvalCompletadas", evalCompletadas);
                content.CloseComponent();
            }

            content.OpenComponent<PeAlert>(20);
            content.AddComponentParameter(21, "Message", error);
            content.CloseComponent();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await Cargar();
    }

    private string? error;
    private double promedioAvance;
    private int evalCompletadas;

    private async Task Cargar()
    {
        loading = true;
        error = null;
        try
        {
            // Without the `usuarios:leer` permission the counts keep their default of 0, and the
            // admin panel receives zeros.
            if (Auth.EsAdmin && Auth.TienePermiso("usuarios:leer"))
            {
                var users = await Api.ListarUsuariosAsync();
                usuariosTotal = users.Count;
                usuariosActivos = users.Count(u => u.Activo);
            }

            // Admins never load courses, so `cursos` stays empty for them.
            if (!Auth.EsAdmin)
            {
                cursos = await Api.ListarCursosAsync();
            }

            if (Auth.EsEstudiante)
            {
                // Cleared and reset before the loop so that calling `Cargar` again replaces the
                // earlier totals instead of adding to them.
                progresos.Clear();
                evalCompletadas = 0;
                foreach (var c in cursos)
                {
                    // A failed progress call is swallowed for that course alone. The course then
                    // has no entry in `progresos` and adds nothing to `evalCompletadas` or to the
                    // average.
                    try
                    {
                        var p = await Api.ProgresoCursoAsync(c.Id);
                        progresos[c.Id] = p;
                        evalCompletadas += p.EvaluacionesRendidas;
                    }
                    catch { }
                }
                // Averages only the courses whose progress loaded, e.g. 40 and 80 give 60.
                // `DefaultIfEmpty(0)` makes an empty set give 0 rather than throw.
                promedioAvance = progresos.Values.Select(p => p.PorcentajeAvance).DefaultIfEmpty(0).Average();
            }

            if (Auth.EsDocente && Auth.TienePermiso("calificaciones:leer"))
            {
                // Each call is swallowed on its own, so a failure leaves `resumenCal` null or
                // `alertas` as its previous list without blocking the other call.
                try { resumenCal = await Api.CalificacionesResumenAsync(); }
                catch { }
                try { alertas = await Api.CalificacionesNotificacionesAsync(); }
                catch { }
            }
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
}

/*
 * Displays the current user's profile page. Cargar fetches the profile, then turns its photo and
 * banner URLs into data URLs through FileDownloadService; the page uses these directly as img
 * sources. Rendering has three states: loading, a load error when perfil is still null, and the
 * full profile. The full profile shows banner, avatar or placeholder, name, username, role, an
 * optional description, statistics, up to five activities and action links. The link for
 * requesting a teacher profile appears only when AuthService reports the user as a student.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Route("/perfil")]
public class Perfil : ComponentBase
{
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private FileDownloadService Downloads { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    private bool loading = true;
    private PerfilDto? perfil;
    /// <summary>
    /// Data URLs produced by GetDataUrlAsync; when null or empty, no banner image is drawn and the
    /// avatar falls back to an icon placeholder.
    /// </summary>
    private string? avatarDataUrl;
    private string? bannerDataUrl;
    private string? error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderContenido);
        builder.CloseComponent();
    }

    private void RenderContenido(RenderTreeBuilder b)
    {
        b.OpenElement(2, "section");
        b.AddAttribute(3, "class", "pe-page pe-perfil");

        if (loading)
        {
            b.OpenComponent<PeLoading>(4);
            b.AddComponentParameter(5, "Text", "Cargando perfil…");
            b.CloseComponent();
        }
        else if (perfil == null)
        {
            b.OpenComponent<PeAlert>(6);
            b.AddComponentParameter(7, "Message", error);
            b.CloseComponent();
        }
        else
        {
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "pe-perfil-banner");
            if (!string.IsNullOrEmpty(bannerDataUrl))
            {
                b.OpenElement(10, "img");
                b.AddAttribute(11, "src", bannerDataUrl);
                // The single-argument overload adds alt with no text, which marks the images as
                // decorative for screen readers.
                b.AddAttribute(12, "alt");
                b.CloseElement();
            }
            b.CloseElement();

            b.OpenElement(13, "div");
            b.AddAttribute(14, "class", "pe-perfil-avatar-wrap");
            if (!string.IsNullOrEmpty(avatarDataUrl))
            {
                b.OpenElement(15, "img");
                b.AddAttribute(16, "src", avatarDataUrl);
                b.AddAttribute(17, "class", "pe-perfil-avatar");
                b.AddAttribute(18, "alt");
                b.CloseElement();
            }
            else
            {
                b.AddMarkupContent(19, "<div class=\"pe-perfil-avatar pe-perfil-avatar-ph\"><i class=\"bi bi-person-fill\"></i></div>");
            }
            b.CloseElement();

            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "pe-perfil-info");
            b.OpenElement(22, "h1");
            b.AddContent(23, perfil.NombreCompleto);
            b.CloseElement();
            b.OpenElement(25, "p");
            b.AddAttribute(26, "class", "pe-username");
            // The username is shown with an "@" prefix, for example "ana" renders as "@ana".
            b.AddContent(27, "@" + perfil.Username);
            b.CloseElement();
            b.OpenElement(29, "span");
            b.AddAttribute(30, "class", "pe-badge");
            b.AddContent(31, perfil.Rol);
            b.CloseElement();
            b.CloseElement();

            // The "Acerca de" card is skipped when the description is null, empty or only
            // whitespace.
            if (!string.IsNullOrWhiteSpace(perfil.Descripcion))
            {
                b.OpenElement(32, "div");
                b.AddAttribute(33, "class", "pe-glass-card mt-3");
                b.AddMarkupContent(34, "<h3 class=\"h6 text-muted\">Acerca de</h3>");
                b.OpenElement(35, "p");
                b.AddAttribute(36, "class", "mb-0");
                b.AddContent(37, perfil.Descripcion);
                b.CloseElement();
                b.CloseElement();
            }

            b.OpenElement(38, "div");
            b.AddAttribute(39, "class", "pe-stat-grid mt-3");
            foreach (var stat in perfil.Estadisticas)
            {
                b.OpenElement(40, "div");
                b.AddAttribute(41, "class", "pe-stat-card");
                b.OpenElement(42, "div");
                b.AddAttribute(43, "class", "pe-stat-val");
                b.AddContent(44, stat.Valor);
                b.CloseElement();
                b.OpenElement(46, "div");
                b.AddAttribute(47, "class", "pe-stat-label");
                b.AddContent(48, stat.Etiqueta);
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();

            if (perfil.Actividad.Any())
            {
                b.AddMarkupContent(49, "<div class=\"pe-section-title mt-4\">Actividad reciente</div>");
                // Shows the first five activities in the order the API returned them, with no
                // sorting here; a list of eight shows entries one to five.
                foreach (var act in perfil.Actividad.Take(5))
                {
                    b.OpenElement(50, "div");
                    b.AddAttribute(51, "class", "pe-activity-item");
                    b.AddMarkupContent(52, "<i class=\"bi bi-clock\"></i>");
                    b.OpenElement(53, "div");
                    b.OpenElement(54, "strong");
                    b.AddContent(55, act.Titulo);
                    b.CloseElement();
                    if (act.Fecha.HasValue)
                    {
                        b.OpenElement(56, "div");
                        b.AddAttribute(57, "class", "small text-muted");
                        // The time is converted to the local zone of the process running the
                        // component. The month abbreviation follows the current culture, giving
                        // something like "05 mar 2024" under a Spanish culture.
                        b.AddContent(58, act.Fecha.Value.ToLocalTime().ToString("dd MMM yyyy"));
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.CloseElement();
                }
            }

            b.OpenElement(59, "div");
            b.AddAttribute(60, "class", "pe-glass-card mt-4");
            b.AddMarkupContent(61, "<a href=\"/perfil/editar\" class=\"btn pe-btn-primary w-100 mb-2\"><i class=\"bi bi-pencil-square\"></i> Editar perfil y contraseña</a>");
            // Only this link depends on the role; the edit-profile and certificate-verification
            // links are shown to every user.
            if (Auth.EsEstudiante)
            {
                b.AddMarkupContent(62, "<a href=\"/perfil/solicitud-docente\" class=\"btn pe-btn-ghost w-100 mb-2\"><i class=\"bi bi-mortarboard\"></i> Solicitar perfil docente</a>");
            }
            b.AddMarkupContent(63, "<a href=\"/certificados/verificar\" class=\"btn pe-btn-ghost w-100\"><i class=\"bi bi-patch-check\"></i> Verificar certificado</a>");
            b.CloseElement();
        }

        b.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await Cargar();

    /// <summary>
    /// The three calls run one after another: the data URLs need perfil.FotoUrl and
    /// perfil.BannerUrl from the first call. error is not cleared, and loading is reset in finally
    /// even when a call fails.
    /// </summary>
    private async Task Cargar()
    {
        loading = true;
        try
        {
            perfil = await Api.MiPerfilAsync();
            avatarDataUrl = await Downloads.GetDataUrlAsync(perfil.FotoUrl);
            bannerDataUrl = await Downloads.GetDataUrlAsync(perfil.BannerUrl);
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

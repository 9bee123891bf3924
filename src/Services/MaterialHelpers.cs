/*
 * Classifies course materials for display, picking an icon name and label from the type or from an
 * infographic marker in text content. It also pulls YouTube or Vimeo ids out of URLs, detects
 * direct video files and builds a download path. MaterialViewState holds one material picked in a
 * list until its detail view takes it.
 */
using System.Text.RegularExpressions;
using telmerix.Models;

namespace telmerix.Services;

public static partial class MaterialHelpers
{
    /// <summary>
    /// An infographic is a text material whose content contains this marker, and it overrides the
    /// "texto" icon and label below.
    /// </summary>
    public static bool EsInfografia(MaterialDto m) =>
        m.Tipo == "texto" && (m.ContenidoTexto?.Contains("lms-infografia", StringComparison.Ordinal) ?? false);

    public static string IconoTipo(MaterialDto m) =>
        EsInfografia(m) ? "image"
        : m.Tipo switch
        {
            "texto" => "file-text",
            "enlace" => "link-45deg",
            "pdf" => "file-pdf",
            "video" => "play-btn",
            _ => "file-earmark"
        };

    public static string EtiquetaTipo(MaterialDto m) =>
        EsInfografia(m) ? "Infografía"
        : m.Tipo switch
        {
            "texto" => "Texto",
            "enlace" => "Enlace",
            "pdf" => "PDF",
            "video" => "Video",
            _ => "Material"
        };

    public static string? YouTubeId(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var match = YouTubeRegex().Match(url.Trim());
        return match.Success ? match.Groups[1].Value : null;
    }

    public static string? VimeoId(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // For example, "vimeo.com/video/12345" yields "12345".
        var match = VimeoRegex().Match(url.Trim());
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// The extension must end the URL or come right before a query, so "clip.MP4?x=1" matches but
    /// "clip.mp4/page" does not.
    /// </summary>
    public static bool EsVideoDirecto(string? url) =>
        !string.IsNullOrWhiteSpace(url) && VideoDirectoRegex().IsMatch(url);

    public static string ArchivoDescarga(MaterialDto m)
    {
        // A stored file URL takes priority. Otherwise the API route is built from the material id.
        if (!string.IsNullOrEmpty(m.ArchivoUrl))
            return m.ArchivoUrl!;
        return $"/api/v1/materiales/{m.Id}/archivo";
    }

    [GeneratedRegex(@"(?:youtube\.com/watch\?v=|youtu\.be/|youtube\.com/embed/)([\w-]{11})", RegexOptions.IgnoreCase)]
    private static partial Regex YouTubeRegex();

    [GeneratedRegex(@"vimeo\.com/(?:video/)?(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex VimeoRegex();

    [GeneratedRegex(@"\.(mp4|webm|ogg)(\?|$)", RegexOptions.IgnoreCase)]
    private static partial Regex VideoDirectoRegex();
}

/// <summary>Recuerda el material elegido en la lista para abrirlo en detalle (navegación MAUI).</summary>
public class MaterialViewState
{
    public MaterialDto? Selected { get; set; }

    public void Set(MaterialDto material) => Selected = material;

    /// <summary>
    /// The material is returned only when the ids match, and it is then cleared so a second call
    /// gives null. On a mismatch the stored material stays in place.
    /// </summary>
    public MaterialDto? Take(int materialId)
    {
        if (Selected?.Id != materialId) return null;
        var item = Selected;
        Selected = null;
        return item;
    }
}

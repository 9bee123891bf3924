/*
 * Checks static helpers for material links, role checks and API error bodies directly, with no
 * harness or server. Each case feeds one input and compares the result.
 */
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Tests;

/// <summary>The rules the jobs rest on that need no server.</summary>
public class RulesTests
{
    /// <summary>
    /// Watch, short and embed links all yield the same id, with trailing query parameters dropped;
    /// a link from another host, or null, gives null.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ&t=1", "dQw4w9WgXcQ")]
    [InlineData("https://youtu.be/dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/embed/dQw4w9WgXcQ", "dQw4w9WgXcQ")]
    [InlineData("https://vimeo.com/123456", null)]
    [InlineData(null, null)]
    public void YouTubeId_reads_watch_short_and_embed_links(string? url, string? id)
        => Assert.Equal(id, MaterialHelpers.YouTubeId(url));

    [Fact]
    public void Vimeo_and_direct_video_links_are_told_apart()
    {
        Assert.Equal("76979871", MaterialHelpers.VimeoId("https://vimeo.com/video/76979871"));
        Assert.Null(MaterialHelpers.VimeoId("https://example.com/video.mp4"));
        // Direct video detection ignores the extension's case and a query string, but the path
        // must end in the extension.
        Assert.True(MaterialHelpers.EsVideoDirecto("https://cdn.example.com/clase.MP4?x=1"));
        Assert.False(MaterialHelpers.EsVideoDirecto("https://cdn.example.com/clase.mp4.html"));
    }

    [Fact]
    public void Only_text_with_the_infographic_marker_is_an_infographic()
    {
        // Only text material whose content carries the marker class counts; the same markup in a
        // link material does not.
        var html = "<div class=\"lms-infografia\">x</div>";
        Assert.True(MaterialHelpers.EsInfografia(new MaterialDto { Tipo = "texto", ContenidoTexto = html }));
        Assert.False(MaterialHelpers.EsInfografia(new MaterialDto { Tipo = "enlace", ContenidoTexto = html }));
        Assert.False(MaterialHelpers.EsInfografia(new MaterialDto { Tipo = "texto", ContenidoTexto = "<p>Hola</p>" }));
    }

    /// <summary>
    /// Roles pass after trimming surrounding spaces and ignoring case.
    /// </summary>
    [Theory]
    [InlineData("estudiante")]
    [InlineData(" Docente ")]
    [InlineData("ADMIN")]
    public void The_three_app_roles_are_allowed(string rol) => AuthService.ValidarRolPermitido(rol);

    [Theory]
    [InlineData("invitado")]
    [InlineData(null)]
    public void Other_roles_are_refused_with_403(string? rol)
    {
        // Refusal carries both the status and a machine-readable code.
        var ex = Assert.Throws<ApiException>(() => AuthService.ValidarRolPermitido(rol));
        Assert.Equal((403, "ROL_NO_AUTORIZADO"), (ex.StatusCode, ex.Code));
    }

    /// <summary>
    /// A string detail is returned with its code; a list detail joins each msg with spaces; a
    /// non-JSON body or a JSON array gives nulls.
    /// </summary>
    [Theory]
    [InlineData("{\"detail\":\"Curso no encontrado.\",\"code\":\"NO_ENCONTRADO\"}", "Curso no encontrado.", "NO_ENCONTRADO")]
    [InlineData("{\"detail\":[{\"msg\":\"Campo requerido\"},{\"msg\":\"Correo inválido\"}]}", "Campo requerido Correo inválido", null)]
    [InlineData("<html>502</html>", null, null)]
    [InlineData("[1,2]", null, null)]
    public void ApiErrorParser_reads_detail_and_code(string body, string? detail, string? code)
        => Assert.Equal((detail, code), ApiErrorParser.Parse(body));
}

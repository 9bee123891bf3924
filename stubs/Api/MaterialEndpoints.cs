// Stand-in for ZenvaRio Web: a module's materials (text, link, video, PDF), the PDF file and the
// AI infographic, built from the request since no model is to be had.
using System.Net;
using System.Text;

namespace ZenvaRio.Api;

public static class MaterialEndpoints
{
    public record MaterialBody(string? Titulo, string? Tipo, string? ContenidoTexto, string? EnlaceExterno, bool? Obligatorio, int? Orden);
    public record InfografiaBody(int ModuloId, string? Tema, string? Objetivos, string? Nivel, string? Extension);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/modulos/{id:int}/materiales", (int id, HttpContext ctx, Store s) =>
        {
            var m = ModuloVisible(s, id, ctx.User("cursos:leer"));
            return s.Materiales.Where(x => x.ModuloId == m.Id).OrderBy(x => x.Orden).ThenBy(x => x.Id).Select(Dto);
        });

        api.MapPost("/modulos/{id:int}/materiales", (int id, MaterialBody b, HttpContext ctx, Store s) =>
        {
            var m = ModuloPropio(s, id, ctx.User("cursos:editar"));
            if (b.Tipo is not ("texto" or "enlace" or "video"))
                throw new ApiError(422, "Tipo de material no válido.", "DATOS_INVALIDOS");
            var mat = new Material { Id = Store.NextId(s.Materiales, x => x.Id), ModuloId = m.Id, Tipo = b.Tipo, Orden = b.Orden ?? 1 };
            Aplicar(mat, b);
            s.Materiales.Add(mat);
            return Results.Created($"/api/v1/modulos/{m.Id}/materiales/{mat.Id}", Dto(mat));
        });

        api.MapPost("/modulos/{id:int}/materiales/upload", async (int id, HttpRequest req, HttpContext ctx, Store s) =>
        {
            var m = ModuloPropio(s, id, ctx.User("cursos:editar"));
            var form = await req.ReadFormAsync();
            var archivo = await CursoEndpoints.LeerArchivo(req, "application/pdf");
            if (!archivo.Bytes.AsSpan().StartsWith("%PDF"u8))
                throw new ApiError(422, "El archivo no es un PDF.", "TIPO_NO_PERMITIDO");
            var mat = new Material
            {
                Id = Store.NextId(s.Materiales, x => x.Id), ModuloId = m.Id, Tipo = "pdf", Archivo = archivo,
                Descripcion = form["descripcion"].FirstOrDefault(),
                Orden = int.TryParse(form["orden"], out var o) ? o : 1
            };
            Aplicar(mat, new MaterialBody(form["titulo"], "pdf", null, null, form["obligatorio"] == "true", null));
            s.Materiales.Add(mat);
            return Results.Created($"/api/v1/modulos/{m.Id}/materiales/{mat.Id}", Dto(mat));
        }).DisableAntiforgery();

        api.MapPatch("/modulos/{id:int}/materiales/{materialId:int}", (int id, int materialId, MaterialBody b, HttpContext ctx, Store s) =>
        {
            var mat = MaterialPropio(s, id, materialId, ctx.User("cursos:editar"));
            Aplicar(mat, b);
            return Dto(mat);
        });

        api.MapDelete("/modulos/{id:int}/materiales/{materialId:int}", (int id, int materialId, HttpContext ctx, Store s) =>
        {
            s.Materiales.Remove(MaterialPropio(s, id, materialId, ctx.User("cursos:editar")));
            return Results.NoContent();
        });

        api.MapGet("/materiales/{id:int}/archivo", (int id, HttpContext ctx, Store s) =>
        {
            var u = ctx.User();
            var mat = s.Materiales.FirstOrDefault(x => x.Id == id) ?? throw ApiServer.NotFound("Material");
            var curso = CursoDe(s, mat.ModuloId);
            if (curso.DocenteId != u.Id && !CursoEndpoints.Inscrito(s, curso, u))
                throw new ApiError(403, "No tienes acceso a este material.", "SIN_ACCESO");
            return mat.Archivo is { } a ? Results.File(a.Bytes, a.ContentType, a.Nombre) : throw ApiServer.NotFound("Archivo");
        });

        api.MapPost("/ia/infografias/generar", (InfografiaBody b, HttpContext ctx, Store s) =>
        {
            var u = ctx.User();
            if (!s.Permisos(u).Contains("ia:infografias:generar") && !s.Permisos(u).Contains("ia:analisis:generar"))
                throw new ApiError(403, "No tienes permiso para generar infografías.", "SIN_PERMISO");
            var m = ModuloPropio(s, b.ModuloId, u);
            if (string.IsNullOrWhiteSpace(b.Tema))
                throw new ApiError(422, "Indica el tema de la infografía.", "DATOS_INVALIDOS");
            return new { Html = Infografia(m, b), TituloSugerido = "Infografía: " + b.Tema.Trim() };
        });
    }

    /// <summary>The infographic: the topic, its level, and one card per objective (as many as the length allows).</summary>
    public static string Infografia(Modulo m, InfografiaBody b)
    {
        var tema = WebUtility.HtmlEncode(b.Tema!.Trim());
        var maximo = b.Extension switch { "corta" => 3, "larga" => 8, _ => 5 };
        var objetivos = (b.Objetivos ?? "").Split(['\n', ';', '.'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(maximo).ToList();
        if (objetivos.Count == 0)
            objetivos = [$"Qué es {b.Tema.Trim()}", $"Por qué importa en {m.Titulo}", $"Cómo se aplica {b.Tema.Trim()}"];
        var html = new StringBuilder();
        html.Append($"<div class=\"lms-infografia lms-nivel-{WebUtility.HtmlEncode(b.Nivel ?? "basico")}\">");
        html.Append($"<h2>{tema}</h2><p class=\"lms-infografia-meta\">Módulo: {WebUtility.HtmlEncode(m.Titulo)} · Nivel {WebUtility.HtmlEncode(b.Nivel ?? "basico")}</p><ol>");
        foreach (var o in objetivos)
            html.Append($"<li class=\"lms-infografia-card\"><strong>{WebUtility.HtmlEncode(o)}</strong></li>");
        html.Append("</ol></div>");
        return html.ToString();
    }

    private static void Aplicar(Material mat, MaterialBody b)
    {
        if (string.IsNullOrWhiteSpace(b.Titulo))
            throw new ApiError(422, "El título es obligatorio.", "DATOS_INVALIDOS");
        if (mat.Tipo is "enlace" or "video" && !Uri.TryCreate(b.EnlaceExterno, UriKind.Absolute, out _))
            throw new ApiError(422, "Indica una URL válida.", "DATOS_INVALIDOS");
        mat.Titulo = b.Titulo.Trim();
        mat.ContenidoTexto = b.ContenidoTexto;
        mat.EnlaceExterno = b.EnlaceExterno;
        mat.Obligatorio = b.Obligatorio ?? mat.Obligatorio;
    }

    private static object Dto(Material m) => new
    {
        m.Id, m.ModuloId, m.Tipo, m.Titulo, m.Descripcion, m.ContenidoTexto, m.EnlaceExterno,
        ArchivoUrl = m.Archivo == null ? null : $"/api/v1/materiales/{m.Id}/archivo", m.Obligatorio, m.Orden
    };

    public static Curso CursoDe(Store s, int moduloId)
    {
        var m = s.Modulos.FirstOrDefault(x => x.Id == moduloId) ?? throw ApiServer.NotFound("Módulo");
        return s.Cursos.First(c => c.Id == m.CursoId);
    }

    public static Modulo ModuloVisible(Store s, int moduloId, Usuario u)
    {
        CursoEndpoints.Visible(s, CursoDe(s, moduloId).Id, u);
        return s.Modulos.First(x => x.Id == moduloId);
    }

    public static Modulo ModuloPropio(Store s, int moduloId, Usuario u)
        => CursoEndpoints.ModuloPropio(s, CursoDe(s, moduloId).Id, moduloId, u);

    private static Material MaterialPropio(Store s, int moduloId, int materialId, Usuario u)
    {
        var m = ModuloPropio(s, moduloId, u);
        return s.Materiales.FirstOrDefault(x => x.Id == materialId && x.ModuloId == m.Id) ?? throw ApiServer.NotFound("Material");
    }
}

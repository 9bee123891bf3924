// Stand-in for ZenvaRio Web: courses, enrolment by code, progress, cover, modules and enrolments.
using System.Security.Cryptography;

namespace ZenvaRio.Api;

public static class CursoEndpoints
{
    public record CodigoBody(string? CodigoAcceso);
    public record CursoBody(string? Nombre, string? Descripcion, string? Nivel, bool? Activo, double? NotaMinimaCertificado, int? HorasCertificado);
    public record ModuloBody(string? Titulo, string? Descripcion, int? Orden);
    public record EstudianteBody(int EstudianteId);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/cursos", (HttpContext ctx, Store s) =>
        {
            var u = ctx.User("cursos:leer");
            return s.Cursos.Where(c => s.Rol(u).Nombre switch
            {
                "docente" => c.DocenteId == u.Id,
                "estudiante" => Inscrito(s, c, u),
                _ => true
            }).Select(c => Dto(s, c, u));
        });

        api.MapGet("/cursos/{id:int}", (int id, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("cursos:leer");
            return Dto(s, Visible(s, id, u), u);
        });

        api.MapPost("/cursos/inscribir", (CodigoBody b, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("evaluaciones:rendir");
            var c = s.Cursos.FirstOrDefault(x => x.Activo && string.Equals(x.CodigoAcceso, b.CodigoAcceso?.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new ApiError(404, "El código de acceso no corresponde a ningún curso activo.", "CODIGO_INVALIDO");
            if (Inscrito(s, c, u))
                throw new ApiError(409, "Ya estás inscrito en este curso.", "YA_INSCRITO");
            s.Inscripciones.Add(new Inscripcion(c.Id, u.Id, DateTime.UtcNow));
            return Dto(s, c, u);
        });

        api.MapGet("/cursos/{id:int}/progreso", (int id, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("cursos:leer");
            return Progreso(s, Visible(s, id, u), u.Id);
        });

        api.MapPost("/cursos", (CursoBody b, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("cursos:crear");
            var c = new Curso { Id = Store.NextId(s.Cursos, x => x.Id), DocenteId = u.Id, CodigoAcceso = NuevoCodigo(s) };
            Aplicar(c, b);
            s.Cursos.Add(c);
            return Results.Created($"/api/v1/cursos/{c.Id}", Dto(s, c, u));
        });

        api.MapPatch("/cursos/{id:int}", (int id, CursoBody b, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("cursos:editar");
            var c = Propio(s, id, u);
            Aplicar(c, b);
            return Dto(s, c, u);
        });

        api.MapDelete("/cursos/{id:int}", (int id, HttpContext ctx, Store s) =>
        {
            var c = Propio(s, id, ctx.User("cursos:editar"));
            var modulos = s.Modulos.Where(m => m.CursoId == c.Id).Select(m => m.Id).ToHashSet();
            s.Modulos.RemoveAll(m => m.CursoId == c.Id);
            s.Evaluaciones.RemoveAll(e => modulos.Contains(e.ModuloId));
            s.Materiales.RemoveAll(x => modulos.Contains(x.ModuloId));
            s.Inscripciones.RemoveAll(i => i.CursoId == c.Id);
            s.Cursos.Remove(c);
            return Results.NoContent();
        });

        api.MapPost("/cursos/{id:int}/portada", async (int id, HttpRequest req, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("cursos:editar");
            var c = Propio(s, id, u);
            c.Portada = await LeerArchivo(req, "image/");
            return Dto(s, c, u);
        }).DisableAntiforgery();

        api.MapGet("/cursos/{id:int}/portada", (int id, HttpContext ctx, Store s) =>
        {
            var c = Visible(s, id, ctx.User());
            return c.Portada is { } p ? Results.File(p.Bytes, p.ContentType) : throw ApiServer.NotFound("Portada");
        });

        api.MapGet("/cursos/{id:int}/modulos", (int id, HttpContext ctx, Store s) =>
        {
            var c = Visible(s, id, ctx.User("cursos:leer"));
            return s.Modulos.Where(m => m.CursoId == c.Id).OrderBy(m => m.Orden).ThenBy(m => m.Id);
        });

        api.MapPost("/cursos/{id:int}/modulos", (int id, ModuloBody b, HttpContext ctx, Store s) =>
        {
            var c = Propio(s, id, ctx.User("cursos:editar"));
            var m = new Modulo { Id = Store.NextId(s.Modulos, x => x.Id), CursoId = c.Id };
            AplicarModulo(m, b, s.Modulos.Count(x => x.CursoId == c.Id) + 1);
            s.Modulos.Add(m);
            return Results.Created($"/api/v1/cursos/{c.Id}/modulos/{m.Id}", m);
        });

        api.MapPatch("/cursos/{id:int}/modulos/{moduloId:int}", (int id, int moduloId, ModuloBody b, HttpContext ctx, Store s) =>
        {
            var m = ModuloPropio(s, id, moduloId, ctx.User("cursos:editar"));
            AplicarModulo(m, b, m.Orden);
            return m;
        });

        api.MapDelete("/cursos/{id:int}/modulos/{moduloId:int}", (int id, int moduloId, HttpContext ctx, Store s) =>
        {
            var m = ModuloPropio(s, id, moduloId, ctx.User("cursos:editar"));
            s.Evaluaciones.RemoveAll(e => e.ModuloId == m.Id);
            s.Materiales.RemoveAll(x => x.ModuloId == m.Id);
            s.Modulos.Remove(m);
            return Results.NoContent();
        });

        api.MapGet("/cursos/{id:int}/inscripciones", (int id, HttpContext ctx, Store s) =>
        {
            var c = Propio(s, id, ctx.User("cursos:editar"));
            return s.Inscripciones.Where(i => i.CursoId == c.Id).Select(i => Inscrito(s, i));
        });

        api.MapGet("/cursos/{id:int}/estudiantes-disponibles", (int id, HttpContext ctx, Store s) =>
        {
            var c = Propio(s, id, ctx.User("cursos:editar"));
            return s.Usuarios.Where(x => x.Activo && s.Rol(x).Nombre == "estudiante")
                .Select(x => new { x.Id, x.Nombre, x.Apellido, x.Username, YaInscrito = Inscrito(s, c, x) });
        });

        api.MapPost("/cursos/{id:int}/inscripciones", (int id, EstudianteBody b, HttpContext ctx, Store s) =>
        {
            var c = Propio(s, id, ctx.User("cursos:editar"));
            var e = s.Usuarios.FirstOrDefault(x => x.Id == b.EstudianteId && s.Rol(x).Nombre == "estudiante")
                ?? throw ApiServer.NotFound("Estudiante");
            if (Inscrito(s, c, e))
                throw new ApiError(409, "El estudiante ya está inscrito en este curso.", "YA_INSCRITO");
            var i = new Inscripcion(c.Id, e.Id, DateTime.UtcNow);
            s.Inscripciones.Add(i);
            return Inscrito(s, i);
        });

        api.MapDelete("/cursos/{id:int}/inscripciones/{estudianteId:int}", (int id, int estudianteId, HttpContext ctx, Store s) =>
        {
            var c = Propio(s, id, ctx.User("cursos:editar"));
            if (s.Inscripciones.RemoveAll(i => i.CursoId == c.Id && i.EstudianteId == estudianteId) == 0)
                throw ApiServer.NotFound("Inscripción");
            return Results.NoContent();
        });
    }

    public static bool Inscrito(Store s, Curso c, Usuario u) => s.Inscripciones.Any(i => i.CursoId == c.Id && i.EstudianteId == u.Id);

    /// <summary>A course the user teaches, is enrolled in, or (admin) may read; else 404/403.</summary>
    public static Curso Visible(Store s, int id, Usuario u)
    {
        var c = s.Cursos.FirstOrDefault(x => x.Id == id) ?? throw ApiServer.NotFound("Curso");
        if (c.DocenteId != u.Id && !Inscrito(s, c, u) && s.Rol(u).Nombre != "admin")
            throw new ApiError(403, "No tienes acceso a este curso.", "SIN_ACCESO");
        return c;
    }

    /// <summary>A course the user teaches; else 404/403.</summary>
    public static Curso Propio(Store s, int id, Usuario u)
    {
        var c = s.Cursos.FirstOrDefault(x => x.Id == id) ?? throw ApiServer.NotFound("Curso");
        if (c.DocenteId != u.Id)
            throw new ApiError(403, "Solo el docente del curso puede modificarlo.", "SIN_ACCESO");
        return c;
    }

    public static Modulo ModuloPropio(Store s, int cursoId, int moduloId, Usuario u)
    {
        var c = Propio(s, cursoId, u);
        return s.Modulos.FirstOrDefault(m => m.Id == moduloId && m.CursoId == c.Id) ?? throw ApiServer.NotFound("Módulo");
    }

    public static IEnumerable<Evaluacion> EvaluacionesDe(Store s, Curso c)
    {
        var modulos = s.Modulos.Where(m => m.CursoId == c.Id).Select(m => m.Id).ToHashSet();
        return s.Evaluaciones.Where(e => modulos.Contains(e.ModuloId) && e.Activa);
    }

    /// <summary>Each evaluation's best finished attempt of the student.</summary>
    private static List<Intento> Mejores(Store s, List<Evaluacion> evaluaciones, int estudianteId)
        => evaluaciones.Select(e => s.Intentos.Where(i => i.EvaluacionId == e.Id && i.EstudianteId == estudianteId && i.Fin != null)
            .OrderByDescending(i => i.Porcentaje).FirstOrDefault()).Where(i => i != null).Select(i => i!).ToList();

    /// <summary>Apt for the certificate: every evaluation passed and the average at or above the course's minimum.</summary>
    public static bool Apto(Store s, Curso c, int estudianteId)
    {
        var evaluaciones = EvaluacionesDe(s, c).ToList();
        var mejores = Mejores(s, evaluaciones, estudianteId);
        return evaluaciones.Count > 0 && mejores.Count(i => i.Aprobado == true) == evaluaciones.Count
            && mejores.Average(i => i.Porcentaje ?? 0) >= c.NotaMinimaCertificado;
    }

    /// <summary>Progress: the share of the course's evaluations passed (0 while it has none).</summary>
    public static object Progreso(Store s, Curso c, int estudianteId)
    {
        var evaluaciones = EvaluacionesDe(s, c).ToList();
        var mejores = Mejores(s, evaluaciones, estudianteId);
        var aprobadas = mejores.Count(i => i.Aprobado == true);
        var apto = Apto(s, c, estudianteId);
        return new
        {
            PorcentajeAvance = evaluaciones.Count == 0 ? 0 : Math.Round(100.0 * aprobadas / evaluaciones.Count, 1),
            EvaluacionesRendidas = mejores.Count,
            AptoCertificado = apto,
            MensajeCertificado = apto
                ? "¡Felicitaciones! Ya puedes descargar tu certificado."
                : $"Aprueba todas las evaluaciones con un promedio de al menos {c.NotaMinimaCertificado:0}% para obtener tu certificado."
        };
    }

    public static object Dto(Store s, Curso c, Usuario u)
    {
        var docente = s.Usuarios.FirstOrDefault(x => x.Id == c.DocenteId);
        return new
        {
            c.Id, c.Nombre, c.Descripcion, c.Nivel, c.NotaMinimaCertificado, c.HorasCertificado, c.Activo,
            CodigoAcceso = c.DocenteId == u.Id ? c.CodigoAcceso : null,
            DocenteNombre = docente?.NombreCompleto ?? "",
            PortadaUrl = c.Portada == null ? null : $"/api/v1/cursos/{c.Id}/portada",
            PuedeEditar = c.DocenteId == u.Id,
            PuedeEliminar = c.DocenteId == u.Id,
            Inscrito = Inscrito(s, c, u)
        };
    }

    public static async Task<Archivo> LeerArchivo(HttpRequest req, string tipo)
    {
        var form = await req.ReadFormAsync();
        var f = form.Files["archivo"] ?? throw new ApiError(422, "Falta el archivo.", "DATOS_INVALIDOS");
        if (!f.ContentType.StartsWith(tipo))
            throw new ApiError(422, "Tipo de archivo no permitido.", "TIPO_NO_PERMITIDO");
        using var ms = new MemoryStream();
        await f.CopyToAsync(ms);
        return new Archivo(ms.ToArray(), f.ContentType, f.FileName);
    }

    private static object Inscrito(Store s, Inscripcion i)
    {
        var e = s.Usuarios.First(x => x.Id == i.EstudianteId);
        return new { EstudianteId = e.Id, e.Nombre, e.Apellido, e.Username, Estado = "activa" };
    }

    private static void Aplicar(Curso c, CursoBody b)
    {
        if (string.IsNullOrWhiteSpace(b.Nombre))
            throw new ApiError(422, "El nombre es obligatorio.", "DATOS_INVALIDOS");
        if (b.Nivel is not (null or "basico" or "intermedio" or "avanzado"))
            throw new ApiError(422, "Nivel no válido.", "DATOS_INVALIDOS");
        if (b.NotaMinimaCertificado is < 0 or > 100)
            throw new ApiError(422, "La nota mínima debe estar entre 0 y 100.", "DATOS_INVALIDOS");
        c.Nombre = b.Nombre.Trim();
        c.Descripcion = b.Descripcion;
        c.Nivel = b.Nivel ?? c.Nivel;
        c.Activo = b.Activo ?? c.Activo;
        c.NotaMinimaCertificado = b.NotaMinimaCertificado ?? c.NotaMinimaCertificado;
        c.HorasCertificado = b.HorasCertificado ?? c.HorasCertificado;
    }

    private static void AplicarModulo(Modulo m, ModuloBody b, int ordenPorDefecto)
    {
        if (string.IsNullOrWhiteSpace(b.Titulo))
            throw new ApiError(422, "El título es obligatorio.", "DATOS_INVALIDOS");
        m.Titulo = b.Titulo.Trim();
        m.Descripcion = b.Descripcion;
        m.Orden = b.Orden ?? ordenPorDefecto;
    }

    private static string NuevoCodigo(Store s)
    {
        string codigo;
        do codigo = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
        while (s.Cursos.Any(c => c.CodigoAcceso == codigo));
        return codigo;
    }
}

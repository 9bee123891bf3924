// Stand-in for ZenvaRio Web: evaluations, attempts and their score, grades (summary, risk alerts,
// .xlsx export), the course certificate PDF and its public verification.
using System.Security.Cryptography;
using ClosedXML.Excel;

namespace ZenvaRio.Api;

public static class EvaluacionEndpoints
{
    public record OpcionBody(string? Texto, bool EsCorrecta, int? Orden);
    public record PreguntaBody(string? Enunciado, int? Orden, decimal? Puntaje, List<OpcionBody>? Opciones);
    public record EvaluacionBody(string? Titulo, string? Instrucciones, int? TiempoLimiteMinutos, int? IntentosPermitidos,
        decimal? PuntajeAprobacion, bool? Activa, List<PreguntaBody>? Preguntas);
    public record RespuestaBody(int PreguntaId, int OpcionId);

    public const double UmbralRiesgo = 60;

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/modulos/{id:int}/evaluaciones", (int id, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("cursos:leer");
            var m = MaterialEndpoints.ModuloVisible(s, id, u);
            var propio = MaterialEndpoints.CursoDe(s, m.Id).DocenteId == u.Id;
            return s.Evaluaciones.Where(e => e.ModuloId == m.Id && (e.Activa || propio))
                .Select(e => new { e.Id, e.Titulo, TotalPreguntas = e.Preguntas.Count, e.PuntajeAprobacion });
        });

        api.MapPost("/modulos/{id:int}/evaluaciones", (int id, EvaluacionBody b, HttpContext ctx, Store s) =>
        {
            var m = MaterialEndpoints.ModuloPropio(s, id, ctx.User("evaluaciones:crear"));
            var e = new Evaluacion { Id = Store.NextId(s.Evaluaciones, x => x.Id), ModuloId = m.Id };
            Aplicar(s, e, b, nueva: true);
            s.Evaluaciones.Add(e);
            var curso = MaterialEndpoints.CursoDe(s, m.Id);
            if (e.Activa)
                foreach (var i in s.Inscripciones.Where(i => i.CursoId == curso.Id))
                    NotificacionEndpoints.Crear(s, i.EstudianteId, "evaluacion_nueva", "Nueva evaluación",
                        $"Hay una nueva evaluación en {curso.Nombre}: {e.Titulo}.", $"/evaluaciones/{e.Id}");
            return Results.Created($"/api/v1/evaluaciones/{e.Id}", Detalle(e, conRespuestas: true));
        });

        api.MapGet("/evaluaciones/{id:int}", (int id, bool? rendir, bool? vista_previa, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("cursos:leer");
            var e = s.Evaluaciones.FirstOrDefault(x => x.Id == id) ?? throw ApiServer.NotFound("Evaluación");
            var curso = MaterialEndpoints.CursoDe(s, e.ModuloId);
            if (curso.DocenteId == u.Id)
                return Detalle(e, conRespuestas: vista_previa == true);
            if (!CursoEndpoints.Inscrito(s, curso, u) || !e.Activa)
                throw new ApiError(403, "No tienes acceso a esta evaluación.", "SIN_ACCESO");
            return Detalle(e, conRespuestas: false);
        });

        api.MapPatch("/evaluaciones/{id:int}", (int id, EvaluacionBody b, HttpContext ctx, Store s) =>
        {
            var e = Propia(s, id, ctx.User("evaluaciones:crear"));
            Aplicar(s, e, b, nueva: false);
            return Detalle(e, conRespuestas: true);
        });

        api.MapDelete("/evaluaciones/{id:int}", (int id, HttpContext ctx, Store s) =>
        {
            var e = Propia(s, id, ctx.User("evaluaciones:crear"));
            s.Intentos.RemoveAll(i => i.EvaluacionId == e.Id);
            s.Evaluaciones.Remove(e);
            return Results.NoContent();
        });

        api.MapPost("/evaluaciones/{id:int}/intentos/iniciar", (int id, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("evaluaciones:rendir");
            var e = s.Evaluaciones.FirstOrDefault(x => x.Id == id && x.Activa) ?? throw ApiServer.NotFound("Evaluación");
            if (!CursoEndpoints.Inscrito(s, MaterialEndpoints.CursoDe(s, e.ModuloId), u))
                throw new ApiError(403, "No estás inscrito en este curso.", "SIN_ACCESO");
            if (s.Intentos.Count(i => i.EvaluacionId == e.Id && i.EstudianteId == u.Id) >= e.IntentosPermitidos)
                throw new ApiError(409, $"Ya usaste los intentos permitidos de esta evaluación ({e.IntentosPermitidos}).", "SIN_INTENTOS");
            var intento = new Intento { Id = Store.NextId(s.Intentos, x => x.Id), EvaluacionId = e.Id, EstudianteId = u.Id };
            s.Intentos.Add(intento);
            return new { IntentoId = intento.Id, e.TiempoLimiteMinutos };
        });

        api.MapPost("/intentos/{id:int}/responder", (int id, RespuestaBody b, HttpContext ctx, Store s) =>
        {
            var intento = Abierto(s, id, ctx.User("evaluaciones:rendir"));
            var e = s.Evaluaciones.First(x => x.Id == intento.EvaluacionId);
            var p = e.Preguntas.FirstOrDefault(x => x.Id == b.PreguntaId) ?? throw ApiServer.NotFound("Pregunta");
            if (p.Opciones.All(o => o.Id != b.OpcionId))
                throw new ApiError(422, "La opción no pertenece a la pregunta.", "DATOS_INVALIDOS");
            intento.Respuestas[p.Id] = b.OpcionId;
            return new { Registrada = true };
        });

        api.MapPost("/intentos/{id:int}/finalizar", (int id, HttpContext ctx, Store s) =>
        {
            var intento = Abierto(s, id, ctx.User("evaluaciones:rendir"));
            var e = s.Evaluaciones.First(x => x.Id == intento.EvaluacionId);
            var curso = MaterialEndpoints.CursoDe(s, e.ModuloId);
            var eraApto = CursoEndpoints.Apto(s, curso, intento.EstudianteId);
            intento.PuntajeMaximo = e.Preguntas.Sum(p => p.Puntaje);
            intento.PuntajeObtenido = e.Preguntas
                .Where(p => intento.Respuestas.TryGetValue(p.Id, out var o) && p.Opciones.Any(x => x.Id == o && x.EsCorrecta))
                .Sum(p => p.Puntaje);
            intento.Porcentaje = intento.PuntajeMaximo == 0 ? 0 : Math.Round((double)(100 * intento.PuntajeObtenido / intento.PuntajeMaximo), 1);
            intento.Aprobado = intento.Porcentaje >= (double)e.PuntajeAprobacion;
            intento.Fin = DateTime.UtcNow;
            var estudiante = s.Usuarios.First(x => x.Id == intento.EstudianteId);
            if (intento.Porcentaje < UmbralRiesgo)
                NotificacionEndpoints.Crear(s, curso.DocenteId, "rendimiento_bajo", "Rendimiento bajo",
                    $"{estudiante.NombreCompleto} obtuvo {intento.Porcentaje:0}% en {e.Titulo} ({curso.Nombre}).", "/calificaciones");
            if (!eraApto && CursoEndpoints.Apto(s, curso, estudiante.Id))
                NotificacionEndpoints.Crear(s, estudiante.Id, "certificado_disponible", "Certificado disponible",
                    $"Ya puedes descargar tu certificado de {curso.Nombre}.", $"/cursos/{curso.Id}");
            return new { intento.Aprobado, intento.Porcentaje, intento.PuntajeObtenido, intento.PuntajeMaximo };
        });

        api.MapGet("/calificaciones/resumen", (int? curso_id, HttpContext ctx, Store s) =>
        {
            var items = Finalizados(s, ctx.User("calificaciones:leer"), curso_id).ToList();
            return new
            {
                TotalIntentos = items.Count,
                PromedioPorcentaje = items.Count == 0 ? 0 : Math.Round(items.Average(i => i.Intento.Porcentaje ?? 0), 1),
                bajo_60 = items.Count(i => i.Intento.Porcentaje < UmbralRiesgo),
                Items = items.OrderByDescending(i => i.Intento.Fin).Select(i => new
                {
                    EstudianteNombre = i.Estudiante.NombreCompleto, Curso = i.Curso.Nombre, Evaluacion = i.Evaluacion.Titulo,
                    i.Intento.Porcentaje, i.Intento.Aprobado
                })
            };
        });

        api.MapGet("/calificaciones/notificaciones", (HttpContext ctx, Store s) =>
            Finalizados(s, ctx.User("calificaciones:leer"), null).Where(i => i.Intento.Porcentaje < UmbralRiesgo)
                .OrderByDescending(i => i.Intento.Fin)
                .Select(i => new { EstudianteNombre = i.Estudiante.NombreCompleto, Curso = i.Curso.Nombre, Evaluacion = i.Evaluacion.Titulo, i.Intento.Porcentaje }));

        api.MapGet("/calificaciones/export.xlsx", (int? curso_id, HttpContext ctx, Store s) =>
        {
            using var libro = new XLWorkbook();
            var hoja = libro.Worksheets.Add("Calificaciones");
            string[] cabecera = ["Estudiante", "Curso", "Evaluación", "Porcentaje", "Aprobado", "Fecha"];
            for (var c = 0; c < cabecera.Length; c++) hoja.Cell(1, c + 1).Value = cabecera[c];
            var fila = 2;
            foreach (var i in Finalizados(s, ctx.User("calificaciones:leer"), curso_id).OrderBy(i => i.Intento.Fin))
            {
                hoja.Cell(fila, 1).Value = i.Estudiante.NombreCompleto;
                hoja.Cell(fila, 2).Value = i.Curso.Nombre;
                hoja.Cell(fila, 3).Value = i.Evaluacion.Titulo;
                hoja.Cell(fila, 4).Value = i.Intento.Porcentaje ?? 0;
                hoja.Cell(fila, 5).Value = i.Intento.Aprobado == true ? "Sí" : "No";
                hoja.Cell(fila, 6).Value = i.Intento.Fin!.Value;
                fila++;
            }
            using var ms = new MemoryStream();
            libro.SaveAs(ms);
            return Results.File(ms.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "calificaciones.xlsx");
        });

        api.MapGet("/cursos/{id:int}/certificado", (int id, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("cursos:leer");
            var curso = CursoEndpoints.Visible(s, id, u);
            if (!CursoEndpoints.Apto(s, curso, u.Id))
                throw new ApiError(403, "Aún no cumples los requisitos del certificado.", "NO_APTO");
            var cert = s.Certificados.FirstOrDefault(c => c.CursoId == curso.Id && c.EstudianteId == u.Id);
            if (cert == null)
            {
                cert = new Certificado(RandomNumberGenerator.GetHexString(12), curso.Id, u.Id, DateTime.UtcNow);
                s.Certificados.Add(cert);
            }
            var pdf = Pdf.Documento("Certificado de aprobación",
            [
                "ZenvaRio certifica que", u.NombreCompleto, $"aprobó el curso \"{curso.Nombre}\"" +
                (curso.HorasCertificado > 0 ? $" ({curso.HorasCertificado} horas)" : ""),
                $"Fecha de emisión: {cert.FechaEmision:dd/MM/yyyy}", $"Código de verificación: {cert.Codigo}"
            ]);
            return Results.File(pdf, "application/pdf", $"certificado-{cert.Codigo}.pdf");
        });

        api.MapGet("/certificados/verificar/{codigo}", (string codigo, Store s) =>
        {
            var cert = s.Certificados.FirstOrDefault(c => string.Equals(c.Codigo, codigo.Trim(), StringComparison.OrdinalIgnoreCase));
            if (cert == null)
                return (object)new { Valido = false, Mensaje = "No existe un certificado con ese código." };
            return new
            {
                Valido = true, Mensaje = "Certificado válido.",
                EstudianteNombre = s.Usuarios.FirstOrDefault(u => u.Id == cert.EstudianteId)?.NombreCompleto,
                CursoNombre = s.Cursos.FirstOrDefault(c => c.Id == cert.CursoId)?.Nombre, cert.FechaEmision
            };
        });
    }

    private record Fila(Intento Intento, Evaluacion Evaluacion, Curso Curso, Usuario Estudiante);

    /// <summary>The finished attempts in the teacher's courses (all courses for other readers).</summary>
    private static IEnumerable<Fila> Finalizados(Store s, Usuario u, int? cursoId) =>
        from i in s.Intentos
        where i.Fin != null
        let e = s.Evaluaciones.First(x => x.Id == i.EvaluacionId)
        let c = MaterialEndpoints.CursoDe(s, e.ModuloId)
        where (c.DocenteId == u.Id || s.Rol(u).Nombre != "docente") && (cursoId == null || c.Id == cursoId)
        select new Fila(i, e, c, s.Usuarios.First(x => x.Id == i.EstudianteId));

    private static Evaluacion Propia(Store s, int id, Usuario u)
    {
        var e = s.Evaluaciones.FirstOrDefault(x => x.Id == id) ?? throw ApiServer.NotFound("Evaluación");
        MaterialEndpoints.ModuloPropio(s, e.ModuloId, u);
        return e;
    }

    private static Intento Abierto(Store s, int id, Usuario u)
    {
        var i = s.Intentos.FirstOrDefault(x => x.Id == id && x.EstudianteId == u.Id) ?? throw ApiServer.NotFound("Intento");
        if (i.Fin != null)
            throw new ApiError(409, "El intento ya fue finalizado.", "INTENTO_CERRADO");
        return i;
    }

    private static void Aplicar(Store s, Evaluacion e, EvaluacionBody b, bool nueva)
    {
        if (nueva || b.Titulo != null)
        {
            if (string.IsNullOrWhiteSpace(b.Titulo))
                throw new ApiError(422, "El título es obligatorio.", "DATOS_INVALIDOS");
            e.Titulo = b.Titulo.Trim();
        }
        if (nueva || b.Preguntas != null)
        {
            var preguntas = b.Preguntas ?? [];
            if (preguntas.Count == 0)
                throw new ApiError(422, "La evaluación necesita al menos una pregunta.", "DATOS_INVALIDOS");
            if (preguntas.Any(p => string.IsNullOrWhiteSpace(p.Enunciado) || (p.Opciones?.Count ?? 0) < 2 || p.Opciones!.Count(o => o.EsCorrecta) != 1))
                throw new ApiError(422, "Cada pregunta necesita enunciado, al menos 2 opciones y una correcta.", "DATOS_INVALIDOS");
            e.Preguntas = preguntas.Select((p, i) => new Pregunta
            {
                Id = s.NuevoId(), Enunciado = p.Enunciado!.Trim(), Orden = p.Orden ?? i + 1, Puntaje = p.Puntaje ?? 1,
                Opciones = p.Opciones!.Select((o, j) => new Opcion { Id = s.NuevoId(), Texto = o.Texto?.Trim() ?? "", EsCorrecta = o.EsCorrecta, Orden = o.Orden ?? j + 1 }).ToList()
            }).OrderBy(p => p.Orden).ToList();
        }
        if (b.PuntajeAprobacion is < 0 or > 100)
            throw new ApiError(422, "El puntaje de aprobación debe estar entre 0 y 100.", "DATOS_INVALIDOS");
        e.Instrucciones = b.Instrucciones ?? e.Instrucciones;
        e.TiempoLimiteMinutos = b.TiempoLimiteMinutos is > 0 ? b.TiempoLimiteMinutos : nueva ? null : e.TiempoLimiteMinutos;
        e.IntentosPermitidos = b.IntentosPermitidos is > 0 ? b.IntentosPermitidos.Value : e.IntentosPermitidos;
        e.PuntajeAprobacion = b.PuntajeAprobacion ?? e.PuntajeAprobacion;
        e.Activa = b.Activa ?? e.Activa;
    }

    private static object Detalle(Evaluacion e, bool conRespuestas) => new
    {
        e.Id, e.ModuloId, e.Titulo, e.Instrucciones, e.TiempoLimiteMinutos, e.IntentosPermitidos, e.PuntajeAprobacion, e.Activa,
        Preguntas = e.Preguntas.Select(p => new
        {
            p.Id, p.Enunciado, p.Orden, p.Puntaje,
            Opciones = p.Opciones.Select(o => conRespuestas ? (object)new { o.Id, o.Texto, o.Orden, o.EsCorrecta } : new { o.Id, o.Texto, o.Orden })
        })
    };
}

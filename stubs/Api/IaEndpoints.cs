// Stand-in for ZenvaRio Web's AI: no model is to be had, so the tutor answers from the text of the
// user's course materials, the constructor turns a course description into a plan of LMS actions,
// and the analyses are worked out from the student's attempts. Also the AI settings.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenvaRio.Api;

public static class IaEndpoints
{
    public record ConversacionBody(string? Titulo);
    public record MensajeBody(string? Mensaje, int? ConversacionId, string? Modo);
    public record PlanBody(List<JsonElement>? Acciones);
    public record AnalisisBody(int CursoId, int EstudianteId);
    public record ConfigIaBody(string? Proveedor, string? Modelo, bool? Activo, string? ApiKey);

    private static readonly Dictionary<string, string[]> Modelos = new()
    {
        ["openai"] = ["gpt-4o-mini", "gpt-4o"],
        ["anthropic"] = ["claude-3-5-haiku", "claude-3-5-sonnet"],
        ["gemini"] = ["gemini-1.5-flash", "gemini-1.5-pro"]
    };

    private static readonly HashSet<string> Vacias =
        ["como", "cómo", "cual", "cuál", "cuales", "donde", "para", "pero", "porque", "que", "qué", "sobre", "esta", "este", "estos", "entre", "tiene", "tengo", "quiero", "saber", "explica", "explicame", "puedes", "desde", "hasta", "cuando", "cuándo"];

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/ia/chat/conversaciones", (HttpContext ctx, Store s) =>
        {
            var u = Chat(ctx, s);
            return s.Conversaciones.Where(c => c.UsuarioId == u.Id).OrderByDescending(c => c.Actualizada).ThenByDescending(c => c.Id)
                .Select(c => new { c.Id, c.Titulo });
        });

        api.MapPost("/ia/chat/conversaciones", (ConversacionBody b, HttpContext ctx, Store s) =>
        {
            var c = Nueva(s, Chat(ctx, s), string.IsNullOrWhiteSpace(b.Titulo) ? "Conversación" : b.Titulo.Trim());
            return Results.Created($"/api/v1/ia/chat/conversaciones/{c.Id}", Detalle(c));
        });

        api.MapGet("/ia/chat/conversaciones/{id:int}", (int id, HttpContext ctx, Store s) => Detalle(Propia(s, id, Chat(ctx, s))));

        api.MapDelete("/ia/chat/conversaciones/{id:int}", (int id, HttpContext ctx, Store s) =>
        {
            s.Conversaciones.Remove(Propia(s, id, Chat(ctx, s)));
            return Results.NoContent();
        });

        api.MapGet("/ia/chat/puede-constructor", (HttpContext ctx, Store s) =>
            new { PuedeConstructor = s.Permisos(ctx.User()).Contains("ia:constructor:usar") });

        api.MapPost("/ia/chat/mensajes", (MensajeBody b, HttpContext ctx, Store s) =>
        {
            var u = Chat(ctx, s);
            var texto = b.Mensaje?.Trim() ?? "";
            if (texto.Length == 0)
                throw new ApiError(422, "Escribe un mensaje.", "DATOS_INVALIDOS");
            var constructor = b.Modo == "constructor";
            if (constructor && !s.Permisos(u).Contains("ia:constructor:usar"))
                throw new ApiError(403, "No tienes permiso para usar el modo constructor.", "SIN_PERMISO");
            var c = b.ConversacionId is { } id ? Propia(s, id, u) : Nueva(s, u, "Conversación");
            if (c.Mensajes.Count == 0)
                c.Titulo = texto.Length > 40 ? texto[..40] + "…" : texto;
            var (respuesta, plan) = constructor ? Plan(texto) : (Responder(s, u, texto), new List<object>());
            c.Mensajes.Add(new MensajeChat("user", texto));
            c.Mensajes.Add(new MensajeChat("assistant", respuesta));
            c.Actualizada = DateTime.UtcNow;
            return new { ConversacionId = c.Id, Respuesta = respuesta, PlanAcciones = plan, PuedeEjecutarPlan = plan.Count > 0 };
        });

        api.MapPost("/ia/chat/ejecutar-plan", (PlanBody b, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("ia:constructor:usar");
            var refs = new Dictionary<string, int>();
            var resultados = (b.Acciones ?? []).Select(a => Ejecutar(s, u, a, refs)).ToList();
            return new { Resultados = resultados, Exitosas = resultados.Count(r => r.Ok), Fallidas = resultados.Count(r => !r.Ok) };
        });

        api.MapGet("/ia/cursos/{id:int}/estudiantes-analisis", (int id, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("ia:analisis:leer");
            var c = CursoEndpoints.Propio(s, id, u);
            var evaluaciones = CursoEndpoints.EvaluacionesDe(s, c).Select(e => e.Id).ToHashSet();
            return s.Inscripciones.Where(i => i.CursoId == c.Id).Select(i => s.Usuarios.First(x => x.Id == i.EstudianteId)).Select(e =>
            {
                var rendidas = s.Intentos.Where(i => i.EstudianteId == e.Id && i.Fin != null && evaluaciones.Contains(i.EvaluacionId))
                    .Select(i => i.EvaluacionId).Distinct().Count();
                return new
                {
                    EstudianteId = e.Id, e.NombreCompleto, e.Username, EvaluacionesRendidas = rendidas,
                    TieneAnalisis = s.Analisis.Any(a => a.CursoId == c.Id && a.EstudianteId == e.Id),
                    PuedeGenerarAnalisis = rendidas > 0 && s.Permisos(u).Contains("ia:analisis:generar")
                };
            });
        });

        api.MapGet("/ia/cursos/{id:int}/analisis", (int id, HttpContext ctx, Store s) =>
        {
            var u = ctx.User("ia:analisis:leer");
            var c = CursoEndpoints.Visible(s, id, u);
            return s.Analisis.Where(a => a.CursoId == c.Id && (c.DocenteId == u.Id || a.EstudianteId == u.Id)).Select(a => Dto(s, a));
        });

        api.MapGet("/ia/cursos/{id:int}/estudiantes/{estudianteId:int}/analisis", (int id, int estudianteId, HttpContext ctx, Store s)
            => Dto(s, Leer(s, ctx, id, estudianteId)));

        api.MapGet("/ia/cursos/{id:int}/estudiantes/{estudianteId:int}/analisis/pdf", (int id, int estudianteId, HttpContext ctx, Store s) =>
        {
            var a = Leer(s, ctx, id, estudianteId);
            var pdf = Pdf.Documento($"Análisis IA: {s.Usuarios.First(x => x.Id == a.EstudianteId).NombreCompleto}",
            [
                $"Curso: {s.Cursos.First(x => x.Id == a.CursoId).Nombre}", $"Fecha: {a.Fecha:dd/MM/yyyy}", "",
                "Diagnóstico: " + a.Diagnostico, "", "Debilidades: " + a.Debilidades, "",
                "Temas con dificultad: " + a.TemasDificultad, "", "Recomendaciones: " + a.Recomendaciones
            ]);
            return Results.File(pdf, "application/pdf", $"analisis-{a.EstudianteId}.pdf");
        });

        api.MapPost("/ia/cursos/{id:int}/analisis/generar", (int id, HttpContext ctx, Store s) =>
        {
            var c = CursoEndpoints.Propio(s, id, ctx.User("ia:analisis:generar"));
            var evaluaciones = CursoEndpoints.EvaluacionesDe(s, c).Select(e => e.Id).ToHashSet();
            return s.Inscripciones.Where(i => i.CursoId == c.Id)
                .Where(i => s.Intentos.Any(x => x.EstudianteId == i.EstudianteId && x.Fin != null && evaluaciones.Contains(x.EvaluacionId)))
                .Select(i => Dto(s, Generar(s, c, s.Usuarios.First(x => x.Id == i.EstudianteId)))).ToList();
        });

        api.MapPost("/ia/analisis/generar-estudiante", (AnalisisBody b, HttpContext ctx, Store s) =>
        {
            var c = CursoEndpoints.Propio(s, b.CursoId, ctx.User("ia:analisis:generar"));
            var e = s.Usuarios.FirstOrDefault(x => x.Id == b.EstudianteId && CursoEndpoints.Inscrito(s, c, x)) ?? throw ApiServer.NotFound("Estudiante");
            return Dto(s, Generar(s, c, e));
        });

        api.MapGet("/ia/config", (HttpContext ctx, Store s) =>
        {
            ctx.User("ia:configurar");
            return Config(s.Ia);
        });

        api.MapPut("/ia/config", (ConfigIaBody b, HttpContext ctx, Store s) =>
        {
            ctx.User("ia:configurar");
            var proveedor = b.Proveedor ?? s.Ia.Proveedor;
            var modelo = b.Modelo ?? s.Ia.Modelo;
            if (!Modelos.TryGetValue(proveedor, out var modelos) || !modelos.Contains(modelo))
                throw new ApiError(422, "Proveedor o modelo no válido.", "DATOS_INVALIDOS");
            (s.Ia.Proveedor, s.Ia.Modelo, s.Ia.Activo) = (proveedor, modelo, b.Activo ?? s.Ia.Activo);
            if (!string.IsNullOrWhiteSpace(b.ApiKey))
                s.Ia.ApiKey = b.ApiKey.Trim();
            return Config(s.Ia);
        });
    }

    private static object Config(ConfigIa c) => new
    {
        c.Proveedor, c.Modelo, c.Activo, ApiKeyConfigurada = !string.IsNullOrEmpty(c.ApiKey),
        ModelosDisponibles = Modelos.Values.SelectMany(m => m), ProveedoresDisponibles = Modelos.Keys
    };

    private static Usuario Chat(HttpContext ctx, Store s)
    {
        var u = ctx.User();
        var p = s.Permisos(u);
        if (!p.Contains("ia.chat") && !p.Contains("evaluaciones:rendir") && !p.Contains("ia:analisis:leer") && !p.Contains("ia:constructor:usar"))
            throw new ApiError(403, "No tienes permiso para usar el asistente IA.", "SIN_PERMISO");
        return u;
    }

    private static Conversacion Nueva(Store s, Usuario u, string titulo)
    {
        var c = new Conversacion { Id = Store.NextId(s.Conversaciones, x => x.Id), UsuarioId = u.Id, Titulo = titulo };
        s.Conversaciones.Add(c);
        return c;
    }

    private static Conversacion Propia(Store s, int id, Usuario u)
        => s.Conversaciones.FirstOrDefault(c => c.Id == id && c.UsuarioId == u.Id) ?? throw ApiServer.NotFound("Conversación");

    private static object Detalle(Conversacion c) => new { c.Id, c.Titulo, c.Mensajes };

    private static string Normalizar(string texto)
    {
        var sb = new StringBuilder();
        foreach (var ch in texto.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return sb.ToString();
    }

    private static string TextoPlano(string? html) => WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<[^>]+>", " "));

    /// <summary>The tutor: the sentences of the user's course materials that share the most words with the question.</summary>
    public static string Responder(Store s, Usuario u, string pregunta)
    {
        var palabras = Regex.Split(Normalizar(pregunta), @"[^\p{L}\p{N}]+").Where(w => w.Length >= 4 && !Vacias.Contains(w)).Distinct().ToList();
        var cursos = s.Cursos.Where(c => c.DocenteId == u.Id || CursoEndpoints.Inscrito(s, c, u)).ToList();
        var fuentes =
            from c in cursos
            from m in s.Modulos.Where(m => m.CursoId == c.Id)
            from mat in s.Materiales.Where(x => x.ModuloId == m.Id)
            let texto = mat.Titulo + ". " + TextoPlano(mat.ContenidoTexto)
            let aciertos = palabras.Count(p => Normalizar(texto).Contains(p))
            where aciertos > 0
            orderby aciertos descending
            select (Curso: c, Material: mat, Texto: texto);
        var mejores = fuentes.Take(2).ToList();
        if (palabras.Count == 0 || mejores.Count == 0)
            return $"No encontré contenido de tus cursos sobre «{pregunta}». Prueba con otras palabras o revisa los materiales de tus módulos.";
        return string.Join("\n", mejores.Select(f =>
        {
            var oracion = Regex.Split(f.Texto, @"(?<=[.!?])\s+|\n").Select(o => o.Trim()).Where(o => o.Length > 0)
                .OrderByDescending(o => palabras.Count(p => Normalizar(o).Contains(p))).First();
            return $"Según «{f.Material.Titulo}» ({f.Curso.Nombre}): {oracion}";
        }));
    }

    /// <summary>The constructor: a course, its modules and a reading per module, from a description of the course.</summary>
    public static (string Respuesta, List<object> Plan) Plan(string mensaje)
    {
        var nombre = Regex.Match(mensaje, @"curso\s+(?:de|sobre|llamado)\s+(.+?)(?=\s+con\b|\s+para\b|[,.:;]|$)", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
        if (nombre.Length == 0)
            return ("Describe el curso que quieres crear, por ejemplo: «Crea un curso de Astronomía con módulos: Sistema solar, Estrellas».", []);
        var lista = Regex.Match(mensaje, @"m[oó]dulos?\s*(?:de|sobre|:)?\s*(.+)$", RegexOptions.IgnoreCase).Groups[1].Value;
        var modulos = Regex.Split(lista, @",|;|\s+y\s+").Select(m => m.Trim(' ', '.')).Where(m => m.Length > 0).ToList();
        if (modulos.Count == 0)
            modulos = [$"Introducción a {nombre}", $"Conceptos clave de {nombre}", $"Práctica de {nombre}"];
        var nivel = Regex.IsMatch(mensaje, "avanzad", RegexOptions.IgnoreCase) ? "avanzado"
            : Regex.IsMatch(mensaje, "intermedi", RegexOptions.IgnoreCase) ? "intermedio" : "basico";
        var plan = new List<object> { new { op = "crear_curso", @ref = "curso", nombre, nivel, descripcion = $"Curso de {nombre} creado con el constructor IA." } };
        for (var i = 0; i < modulos.Count; i++)
        {
            plan.Add(new { op = "crear_modulo", @ref = $"m{i + 1}", curso_ref = "curso", titulo = modulos[i], orden = i + 1 });
            plan.Add(new
            {
                op = "crear_material", modulo_ref = $"m{i + 1}", titulo = $"Lectura: {modulos[i]}", tipo = "texto",
                contenido_texto = $"<p>En este módulo del curso {WebUtility.HtmlEncode(nombre)} se estudia {WebUtility.HtmlEncode(modulos[i])}.</p>"
            });
        }
        return ($"Propongo crear el curso «{nombre}» (nivel {nivel}) con {modulos.Count} módulos: {string.Join(", ", modulos)}; cada uno con una lectura. Revisa el plan y ejecútalo.", plan);
    }

    public record Resultado(bool Ok, string Op, string? Mensaje);

    private static Resultado Ejecutar(Store s, Usuario u, JsonElement a, Dictionary<string, int> refs)
    {
        string? Texto(string nombre) => a.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var op = Texto("op") ?? "";
        try
        {
            switch (op)
            {
                case "crear_curso":
                    var curso = new Curso
                    {
                        Id = Store.NextId(s.Cursos, x => x.Id), DocenteId = u.Id, Nombre = Texto("nombre") ?? throw new ArgumentException("falta el nombre"),
                        Descripcion = Texto("descripcion"), Nivel = Texto("nivel") ?? "basico", CodigoAcceso = "IA" + Store.NewToken()[..6].ToUpperInvariant()
                    };
                    s.Cursos.Add(curso);
                    refs[Texto("ref") ?? "curso"] = curso.Id;
                    return new Resultado(true, op, $"Curso «{curso.Nombre}» creado.");
                case "crear_modulo":
                    var c = CursoEndpoints.Propio(s, refs.GetValueOrDefault(Texto("curso_ref") ?? ""), u);
                    var modulo = new Modulo
                    {
                        Id = Store.NextId(s.Modulos, x => x.Id), CursoId = c.Id, Titulo = Texto("titulo") ?? throw new ArgumentException("falta el título"),
                        Orden = a.TryGetProperty("orden", out var o) && o.TryGetInt32(out var orden) ? orden : 1
                    };
                    s.Modulos.Add(modulo);
                    refs[Texto("ref") ?? $"m{modulo.Id}"] = modulo.Id;
                    return new Resultado(true, op, $"Módulo «{modulo.Titulo}» creado.");
                case "crear_material":
                    var m = MaterialEndpoints.ModuloPropio(s, refs.GetValueOrDefault(Texto("modulo_ref") ?? ""), u);
                    var material = new Material
                    {
                        Id = Store.NextId(s.Materiales, x => x.Id), ModuloId = m.Id, Tipo = "texto", Orden = 1,
                        Titulo = Texto("titulo") ?? throw new ArgumentException("falta el título"), ContenidoTexto = Texto("contenido_texto")
                    };
                    s.Materiales.Add(material);
                    return new Resultado(true, op, $"Material «{material.Titulo}» creado.");
                default:
                    return new Resultado(false, op, "Acción desconocida.");
            }
        }
        catch (Exception e) when (e is ApiError or ArgumentException)
        {
            return new Resultado(false, op, e.Message);
        }
    }

    private static Analisis Leer(Store s, HttpContext ctx, int cursoId, int estudianteId)
    {
        var u = ctx.User("ia:analisis:leer");
        var c = CursoEndpoints.Visible(s, cursoId, u);
        if (c.DocenteId != u.Id && estudianteId != u.Id)
            throw new ApiError(403, "Solo puedes ver tu propio análisis.", "SIN_ACCESO");
        return s.Analisis.LastOrDefault(a => a.CursoId == c.Id && a.EstudianteId == estudianteId)
            ?? throw new ApiError(404, "Aún no hay un análisis para este estudiante.", "NO_ENCONTRADO");
    }

    private static object Dto(Store s, Analisis a) => new
    {
        a.EstudianteId, EstudianteNombre = s.Usuarios.FirstOrDefault(x => x.Id == a.EstudianteId)?.NombreCompleto ?? "",
        a.Diagnostico, a.Debilidades, a.TemasDificultad, a.Recomendaciones, a.Fecha
    };

    /// <summary>An analysis worked out from the student's finished attempts in the course.</summary>
    public static Analisis Generar(Store s, Curso c, Usuario e)
    {
        var evaluaciones = CursoEndpoints.EvaluacionesDe(s, c).ToList();
        var intentos = s.Intentos.Where(i => i.EstudianteId == e.Id && i.Fin != null && evaluaciones.Any(x => x.Id == i.EvaluacionId)).ToList();
        if (intentos.Count == 0)
            throw new ApiError(422, "El estudiante aún no rindió evaluaciones en este curso.", "SIN_DATOS");
        var mejores = evaluaciones.Select(ev => (Evaluacion: ev, Mejor: intentos.Where(i => i.EvaluacionId == ev.Id).MaxBy(i => i.Porcentaje))).ToList();
        var rendidas = mejores.Where(m => m.Mejor != null).ToList();
        var promedio = rendidas.Average(m => m.Mejor!.Porcentaje ?? 0);
        var estado = promedio >= 80 ? "un rendimiento alto" : promedio >= 60 ? "un rendimiento aceptable" : "un rendimiento en riesgo";
        var diagnostico = $"{e.NombreCompleto} rindió {rendidas.Count} de {evaluaciones.Count} evaluaciones del curso con un promedio de {promedio:0}%, {estado}.";

        var desaprobadas = rendidas.Where(m => m.Mejor!.Aprobado != true).ToList();
        var debilidades = desaprobadas.Count == 0 ? "No tiene evaluaciones desaprobadas."
            : "Evaluaciones no aprobadas: " + string.Join(", ", desaprobadas.Select(m => $"{m.Evaluacion.Titulo} ({m.Mejor!.Porcentaje:0}%)")) + ".";

        var falladas = (from i in intentos
                        let ev = evaluaciones.First(x => x.Id == i.EvaluacionId)
                        from p in ev.Preguntas
                        where !(i.Respuestas.TryGetValue(p.Id, out var o) && p.Opciones.Any(x => x.Id == o && x.EsCorrecta))
                        group p by p.Enunciado into g
                        orderby g.Count() descending
                        select g.Key).Take(3).ToList();
        var temas = falladas.Count == 0 ? "Respondió correctamente todas las preguntas." : string.Join("; ", falladas) + ".";

        var recomendaciones = new List<string>();
        foreach (var m in desaprobadas)
        {
            var modulo = s.Modulos.First(x => x.Id == m.Evaluacion.ModuloId);
            var lecturas = s.Materiales.Where(x => x.ModuloId == modulo.Id).Select(x => $"«{x.Titulo}»").ToList();
            recomendaciones.Add($"Repasa el módulo «{modulo.Titulo}»" + (lecturas.Count > 0 ? $" ({string.Join(", ", lecturas)})" : "") + $" y vuelve a rendir {m.Evaluacion.Titulo}.");
        }
        var pendientes = mejores.Where(m => m.Mejor == null).Select(m => m.Evaluacion.Titulo).ToList();
        if (pendientes.Count > 0)
            recomendaciones.Add("Rinde las evaluaciones pendientes: " + string.Join(", ", pendientes) + ".");
        if (recomendaciones.Count == 0)
            recomendaciones.Add("Mantén el ritmo y profundiza con los materiales opcionales del curso.");

        var analisis = new Analisis(c.Id, e.Id, diagnostico, debilidades, temas, string.Join(" ", recomendaciones), DateTime.UtcNow);
        s.Analisis.RemoveAll(a => a.CursoId == c.Id && a.EstudianteId == e.Id);
        s.Analisis.Add(analisis);
        return analisis;
    }
}

// Stand-in for ZenvaRio Web: the user's profile (data, statistics, activity, avatar and banner,
// password, e-mail change by mail, account deletion) and the teacher application with its review.
using Microsoft.AspNetCore.Mvc;

namespace ZenvaRio.Api;

public static class PerfilEndpoints
{
    public record PerfilBody(string? Nombre, string? Apellido, string? Username, string? Descripcion, string? Telefono, string? Ciudad,
        string? Institucion, string? SitioWeb, string? Visibilidad, Dictionary<string, string>? RedesSociales);
    public record PasswordBody(string? PasswordActual, string? PasswordNueva);
    public record EmailBody(string? NuevoEmail, string? Password);
    public record EliminarBody(string? Password, string? ConfirmarTexto);
    public record RevisionBody(string? Estado, string? ObservacionesRevision);

    private static readonly string[] CamposSolicitud =
        ["nombres_completos", "cedula", "email_institucional", "telefono", "especialidad", "institucion_titulo", "numero_registro_mineduc"];

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/perfil/yo", (HttpContext ctx, Store s) => Perfil(s, ctx.User()));

        api.MapPatch("/perfil/yo", (PerfilBody b, HttpContext ctx, Store s) =>
        {
            var u = ctx.User();
            if (string.IsNullOrWhiteSpace(b.Nombre) || string.IsNullOrWhiteSpace(b.Username))
                throw new ApiError(422, "Nombre y usuario son obligatorios.", "DATOS_INVALIDOS");
            if (s.Usuarios.Any(x => x.Id != u.Id && string.Equals(x.Username, b.Username.Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, "El nombre de usuario ya está en uso.", "USERNAME_EN_USO");
            if (b.Visibilidad is not (null or "publico" or "institucional" or "privado"))
                throw new ApiError(422, "Visibilidad no válida.", "DATOS_INVALIDOS");
            (u.Nombre, u.Apellido, u.Username) = (b.Nombre.Trim(), b.Apellido?.Trim() ?? "", b.Username.Trim());
            (u.Descripcion, u.Telefono, u.Ciudad, u.Institucion, u.SitioWeb) = (b.Descripcion, b.Telefono, b.Ciudad, b.Institucion, b.SitioWeb);
            u.Visibilidad = b.Visibilidad ?? u.Visibilidad;
            u.RedesSociales = b.RedesSociales;
            return Perfil(s, u);
        });

        foreach (var tipo in new[] { "avatar", "banner" })
        {
            api.MapPost($"/perfil/yo/{tipo}", async (HttpRequest req, HttpContext ctx, Store s) =>
            {
                var u = ctx.User();
                var archivo = await CursoEndpoints.LeerArchivo(req, "image/");
                if (tipo == "avatar") u.Foto = archivo; else u.Banner = archivo;
                return Perfil(s, u);
            }).DisableAntiforgery();

            api.MapDelete($"/perfil/yo/{tipo}", (HttpContext ctx, Store s) =>
            {
                var u = ctx.User();
                if (tipo == "avatar") u.Foto = null; else u.Banner = null;
                return Perfil(s, u);
            });

            api.MapGet($"/perfil/{{id:int}}/{tipo}", (int id, HttpContext ctx, Store s) =>
            {
                ctx.User();
                var u = s.Usuarios.FirstOrDefault(x => x.Id == id) ?? throw ApiServer.NotFound("Usuario");
                return (tipo == "avatar" ? u.Foto : u.Banner) is { } a ? Results.File(a.Bytes, a.ContentType) : throw ApiServer.NotFound("Imagen");
            });
        }

        api.MapPost("/perfil/yo/cambiar-contrasena", (PasswordBody b, HttpContext ctx, Store s) =>
        {
            var u = ctx.User();
            ComprobarPassword(u, b.PasswordActual);
            if ((b.PasswordNueva ?? "").Length < 8)
                throw new ApiError(422, "La contraseña debe tener al menos 8 caracteres.", "PASSWORD_DEBIL");
            u.PasswordHash = Store.Hash(b.PasswordNueva!);
            return new { Mensaje = "Contraseña actualizada." };
        });

        api.MapPost("/perfil/yo/cambiar-email", (EmailBody b, HttpContext ctx, Store s) =>
        {
            var u = ctx.User();
            ComprobarPassword(u, b.Password);
            var nuevo = b.NuevoEmail?.Trim() ?? "";
            if (!nuevo.Contains('@'))
                throw new ApiError(422, "Indica un correo válido.", "DATOS_INVALIDOS");
            if (s.Usuarios.Any(x => string.Equals(x.Email, nuevo, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, "El correo ya está registrado.", "EMAIL_EN_USO");
            s.Outbox.Send(nuevo, "Confirma tu nuevo correo",
                $"Hola {u.Nombre}, confirma el cambio de tu correo de ZenvaRio a {nuevo} con este código: {Store.NewToken()[..8].ToUpperInvariant()}");
            return new { Mensaje = $"Te enviamos un correo a {nuevo} para confirmar el cambio." };
        });

        api.MapPost("/perfil/yo/eliminar-cuenta", (EliminarBody b, HttpContext ctx, Store s) =>
        {
            var u = ctx.User();
            ComprobarPassword(u, b.Password);
            if (b.ConfirmarTexto != "ELIMINAR")
                throw new ApiError(422, "Confirma escribiendo ELIMINAR.", "DATOS_INVALIDOS");
            s.Usuarios.Remove(u);
            s.Inscripciones.RemoveAll(i => i.EstudianteId == u.Id);
            foreach (var t in s.Tokens.Where(kv => kv.Value == u.Id).Select(kv => kv.Key).ToList())
                s.Tokens.Remove(t);
            return new { Mensaje = "Tu cuenta fue eliminada." };
        });

        api.MapGet("/perfil/docente-validacion/estado", (HttpContext ctx, Store s) => Estado(s, ctx.User()));

        api.MapPost("/perfil/docente-validacion", async (HttpRequest req, HttpContext ctx, Store s) =>
        {
            var u = ctx.User();
            if (s.Rol(u).Nombre != "estudiante" || s.Solicitudes.Any(x => x.UsuarioId == u.Id && x.Estado == "pendiente"))
                throw new ApiError(409, "No puedes enviar una nueva solicitud.", "SOLICITUD_NO_PERMITIDA");
            var form = await req.ReadFormAsync();
            var datos = CamposSolicitud.ToDictionary(c => c, c => form[c].ToString().Trim());
            if (datos.Values.Any(v => v.Length == 0))
                throw new ApiError(422, "Completa todos los datos de la solicitud.", "DATOS_INVALIDOS");
            var sol = new SolicitudDocente
            {
                Id = Store.NextId(s.Solicitudes, x => x.Id), UsuarioId = u.Id, Datos = datos,
                ArchivoMineduc = await Documento(form, "archivo_mineduc"), ArchivoCedula = await Documento(form, "archivo_cedula")
            };
            s.Solicitudes.Add(sol);
            return Results.Created($"/api/v1/perfil/docente-validacion/{sol.Id}", Resumen(s, sol));
        }).DisableAntiforgery();

        var admin = api.MapGroup("/admin/configuraciones/validacion-docentes");
        admin.MapGet("", (string? estado, HttpContext ctx, Store s) =>
        {
            ctx.User("docente:validar:leer");
            return s.Solicitudes.Where(x => estado == null || x.Estado == estado).OrderByDescending(x => x.FechaSolicitud).Select(x => Resumen(s, x));
        });

        admin.MapGet("/{id:int}", (int id, HttpContext ctx, Store s) =>
        {
            ctx.User("docente:validar:leer");
            return Detalle(s, Solicitud(s, id));
        });

        admin.MapGet("/{id:int}/documentos/{doc}", (int id, string doc, HttpContext ctx, Store s) =>
        {
            ctx.User("docente:validar:leer");
            var sol = Solicitud(s, id);
            var a = Path.GetFileNameWithoutExtension(doc) switch
            {
                "mineduc" => sol.ArchivoMineduc, "cedula" => sol.ArchivoCedula, _ => throw ApiServer.NotFound("Documento")
            };
            return Results.File(a.Bytes, a.ContentType, a.Nombre);
        });

        admin.MapPatch("/{id:int}", (int id, RevisionBody b, HttpContext ctx, Store s) =>
        {
            ctx.User("docente:validar:revisar");
            var sol = Solicitud(s, id);
            if (b.Estado is not ("aprobada" or "rechazada"))
                throw new ApiError(422, "El estado debe ser aprobada o rechazada.", "DATOS_INVALIDOS");
            if (sol.Estado != "pendiente")
                throw new ApiError(409, "La solicitud ya fue revisada.", "YA_REVISADA");
            sol.Estado = b.Estado;
            sol.Observaciones = b.ObservacionesRevision;
            var u = s.Usuarios.FirstOrDefault(x => x.Id == sol.UsuarioId);
            if (u != null && sol.Estado == "aprobada")
                u.RolId = s.Roles.First(r => r.Nombre == "docente").Id;
            if (u != null)
                NotificacionEndpoints.Crear(s, u.Id, "solicitud_docente", "Solicitud docente revisada",
                    $"Tu solicitud para ser docente fue {sol.Estado}." + (string.IsNullOrWhiteSpace(sol.Observaciones) ? "" : " " + sol.Observaciones),
                    "/perfil/solicitud-docente");
            return Detalle(s, sol);
        });
    }

    private static void ComprobarPassword(Usuario u, string? password)
    {
        if (u.PasswordHash != Store.Hash(password ?? ""))
            throw new ApiError(400, "La contraseña actual es incorrecta.", "PASSWORD_INCORRECTA");
    }

    private static async Task<Archivo> Documento(IFormCollection form, string campo)
    {
        var f = form.Files[campo] ?? throw new ApiError(422, "Adjunta el documento MINEDUC y la copia de la cédula.", "DATOS_INVALIDOS");
        if (f.ContentType is not ("application/pdf" or "image/jpeg" or "image/png"))
            throw new ApiError(422, "Formato no permitido. Use PDF, JPG o PNG.", "TIPO_NO_PERMITIDO");
        using var ms = new MemoryStream();
        await f.CopyToAsync(ms);
        return new Archivo(ms.ToArray(), f.ContentType, f.FileName);
    }

    private static SolicitudDocente Solicitud(Store s, int id) => s.Solicitudes.FirstOrDefault(x => x.Id == id) ?? throw ApiServer.NotFound("Solicitud");

    private static object Estado(Store s, Usuario u)
    {
        var ultima = s.Solicitudes.Where(x => x.UsuarioId == u.Id).MaxBy(x => x.Id);
        var esDocente = s.Rol(u).Nombre != "estudiante";
        var estado = esDocente ? "aprobada" : ultima?.Estado ?? "sin_solicitud";
        return new
        {
            EstadoValidacion = estado,
            PuedeSolicitar = !esDocente && estado != "pendiente",
            Mensaje = estado switch
            {
                "pendiente" => "Tu solicitud está en revisión.",
                "rechazada" => "Tu solicitud fue rechazada. " + ultima?.Observaciones,
                "aprobada" => "Tu perfil docente está validado.",
                _ => null
            },
            SolicitudActiva = ultima == null ? null : Resumen(s, ultima)
        };
    }

    private static object Resumen(Store s, SolicitudDocente x) => new
    {
        x.Id, x.Estado, x.FechaSolicitud, NombresCompletos = x.Datos["nombres_completos"]
    };

    private static object Detalle(Store s, SolicitudDocente x) => new
    {
        x.Id, x.Estado, x.FechaSolicitud, NombresCompletos = x.Datos["nombres_completos"], Cedula = x.Datos["cedula"],
        EmailInstitucional = x.Datos["email_institucional"], Telefono = x.Datos["telefono"], Especialidad = x.Datos["especialidad"],
        InstitucionTitulo = x.Datos["institucion_titulo"], NumeroRegistroMineduc = x.Datos["numero_registro_mineduc"], x.Observaciones,
        ArchivoMineducUrl = $"/api/v1/admin/configuraciones/validacion-docentes/{x.Id}/documentos/mineduc{Path.GetExtension(x.ArchivoMineduc.Nombre)}",
        ArchivoCedulaUrl = $"/api/v1/admin/configuraciones/validacion-docentes/{x.Id}/documentos/cedula{Path.GetExtension(x.ArchivoCedula.Nombre)}"
    };

    private static object Perfil(Store s, Usuario u)
    {
        var rol = s.Rol(u).Nombre;
        var intentos = s.Intentos.Where(i => i.EstudianteId == u.Id && i.Fin != null).ToList();
        var estadisticas = rol == "docente"
            ? new[]
            {
                new { Valor = s.Cursos.Count(c => c.DocenteId == u.Id).ToString(), Etiqueta = "Cursos" },
                new { Valor = s.Inscripciones.Count(i => s.Cursos.Any(c => c.Id == i.CursoId && c.DocenteId == u.Id)).ToString(), Etiqueta = "Estudiantes" }
            }
            : new[]
            {
                new { Valor = s.Inscripciones.Count(i => i.EstudianteId == u.Id).ToString(), Etiqueta = "Cursos" },
                new { Valor = intentos.Count.ToString(), Etiqueta = "Evaluaciones" },
                new { Valor = s.Certificados.Count(c => c.EstudianteId == u.Id).ToString(), Etiqueta = "Certificados" }
            };
        var actividad = s.Inscripciones.Where(i => i.EstudianteId == u.Id)
            .Select(i => (Titulo: "Inscripción en " + s.Cursos.First(c => c.Id == i.CursoId).Nombre, Fecha: i.Fecha))
            .Concat(intentos.Select(i => (Titulo: "Rendiste " + s.Evaluaciones.First(e => e.Id == i.EvaluacionId).Titulo, Fecha: i.Fin!.Value)))
            .OrderByDescending(a => a.Fecha).Take(10).Select(a => new { a.Titulo, Fecha = (DateTime?)a.Fecha });
        return new
        {
            u.Nombre, u.Apellido, u.Username, u.Email, u.NombreCompleto, Rol = rol, u.Descripcion, u.Telefono, u.Ciudad,
            u.Institucion, u.SitioWeb, u.Visibilidad, u.RedesSociales,
            FotoUrl = u.Foto == null ? null : $"/api/v1/perfil/{u.Id}/avatar",
            BannerUrl = u.Banner == null ? null : $"/api/v1/perfil/{u.Id}/banner",
            Estadisticas = estadisticas, Actividad = actividad
        };
    }
}

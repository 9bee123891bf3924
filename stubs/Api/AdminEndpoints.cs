// Stand-in for ZenvaRio Web's administration: users, roles, permissions, SMTP settings (the test
// mail goes to the outbox) and the local-network mode, which is stored for the server's next start
// (a file) and never binds or sends anything to other hosts.
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace ZenvaRio.Api;

public static class AdminEndpoints
{
    public record UsuarioBody(string? Nombre, string? Apellido, string? Email, string? Username, int? RolId, string? Password, bool? Activo);
    public record CorreoBody(string? SmtpHost, int? SmtpPort, string? SmtpEncryption, string? SmtpUser, string? SmtpPassword,
        string? EmailFromAddress, string? EmailFromName, string? EmailPropietario, bool? Activo);
    public record DestinoBody(string? Destino);

    public static void Map(RouteGroupBuilder api, string archivoLan)
    {
        var lanAlIniciar = LeerLan(archivoLan);

        api.MapGet("/usuarios", (HttpContext ctx, Store s) =>
        {
            ctx.User("usuarios:leer");
            return s.Usuarios.Select(s.UsuarioAdmin);
        });

        api.MapGet("/usuarios/{id:int}", (int id, HttpContext ctx, Store s) =>
        {
            ctx.User("usuarios:leer");
            return s.UsuarioAdmin(Usuario(s, id));
        });

        api.MapPost("/usuarios", (UsuarioBody b, HttpContext ctx, Store s) =>
        {
            ctx.User("usuarios:crear");
            if ((b.Password ?? "").Length < 8)
                throw new ApiError(422, "La contraseña debe tener al menos 8 caracteres.", "PASSWORD_DEBIL");
            var u = new Usuario { PasswordHash = Store.Hash(b.Password!), EmailVerificado = true };
            Aplicar(s, u, b);
            u.Id = Store.NextId(s.Usuarios, x => x.Id);
            s.Usuarios.Add(u);
            return Results.Created($"/api/v1/usuarios/{u.Id}", s.UsuarioAdmin(u));
        });

        api.MapPatch("/usuarios/{id:int}", (int id, UsuarioBody b, HttpContext ctx, Store s) =>
        {
            ctx.User("usuarios:editar");
            var u = Usuario(s, id);
            Aplicar(s, u, b with { Nombre = b.Nombre ?? u.Nombre, Email = b.Email ?? u.Email, Username = b.Username ?? u.Username });
            if (!string.IsNullOrEmpty(b.Password))
            {
                if (b.Password.Length < 8)
                    throw new ApiError(422, "La contraseña debe tener al menos 8 caracteres.", "PASSWORD_DEBIL");
                u.PasswordHash = Store.Hash(b.Password);
            }
            if (!u.Activo)
                foreach (var t in s.Tokens.Where(kv => kv.Value == u.Id).Select(kv => kv.Key).ToList())
                    s.Tokens.Remove(t);
            return s.UsuarioAdmin(u);
        });

        api.MapDelete("/usuarios/{id:int}", (int id, HttpContext ctx, Store s) =>
        {
            var yo = ctx.User("usuarios:eliminar");
            var u = Usuario(s, id);
            if (u.Id == yo.Id)
                throw new ApiError(400, "No puedes eliminar tu propia cuenta.", "OPERACION_NO_PERMITIDA");
            s.Usuarios.Remove(u);
            s.Inscripciones.RemoveAll(i => i.EstudianteId == u.Id);
            return Results.NoContent();
        });

        api.MapGet("/roles", (HttpContext ctx, Store s) =>
        {
            ctx.User("roles:leer");
            return s.Roles.Select(Rol);
        });

        api.MapGet("/roles/{id:int}", (int id, HttpContext ctx, Store s) =>
        {
            ctx.User("roles:leer");
            return Rol(s.Roles.FirstOrDefault(r => r.Id == id) ?? throw ApiServer.NotFound("Rol"));
        });

        api.MapGet("/permisos", (string? modulo, HttpContext ctx, Store s) =>
        {
            ctx.User("permisos:leer");
            return s.PermisosSistema.Where(p => string.IsNullOrEmpty(modulo) || p.Modulo == modulo);
        });

        api.MapGet("/admin/configuraciones/correo", (HttpContext ctx, Store s) =>
        {
            ctx.User("sistema:configurar");
            return Correo(s.Correo);
        });

        api.MapPut("/admin/configuraciones/correo", (CorreoBody b, HttpContext ctx, Store s) =>
        {
            ctx.User("sistema:configurar");
            var c = s.Correo;
            if (b.SmtpPort is < 1 or > 65535)
                throw new ApiError(422, "Puerto SMTP no válido.", "DATOS_INVALIDOS");
            if (b.Activo == true && (string.IsNullOrWhiteSpace(b.SmtpHost) || !(b.EmailFromAddress ?? "").Contains('@')))
                throw new ApiError(422, "Para activar SMTP indica el host y un correo remitente válido.", "DATOS_INVALIDOS");
            c.SmtpHost = b.SmtpHost?.Trim() ?? c.SmtpHost;
            c.SmtpPort = b.SmtpPort ?? c.SmtpPort;
            c.SmtpEncryption = b.SmtpEncryption ?? c.SmtpEncryption;
            c.SmtpUser = b.SmtpUser ?? c.SmtpUser;
            c.SmtpPassword = string.IsNullOrEmpty(b.SmtpPassword) ? c.SmtpPassword : b.SmtpPassword;
            c.EmailFromAddress = b.EmailFromAddress?.Trim() ?? c.EmailFromAddress;
            c.EmailFromName = b.EmailFromName ?? c.EmailFromName;
            c.EmailPropietario = b.EmailPropietario ?? c.EmailPropietario;
            c.Activo = b.Activo ?? c.Activo;
            return Correo(c);
        });

        api.MapPost("/admin/configuraciones/correo/probar", (DestinoBody b, HttpContext ctx, Store s) =>
        {
            ctx.User("sistema:configurar");
            if (!s.Correo.Activo)
                throw new ApiError(400, "El envío de correo (SMTP) está inactivo. Actívalo y guarda la configuración.", "SMTP_INACTIVO");
            if (!(b.Destino ?? "").Contains('@'))
                throw new ApiError(422, "Indica un correo de destino válido.", "DATOS_INVALIDOS");
            s.Outbox.Send(b.Destino!.Trim(), "Correo de prueba de ZenvaRio",
                $"Enviado por {s.Correo.EmailFromName} <{s.Correo.EmailFromAddress}> mediante {s.Correo.SmtpHost}:{s.Correo.SmtpPort} ({s.Correo.SmtpEncryption}).");
            return new { Mensaje = $"Correo de prueba enviado a {b.Destino.Trim()}." };
        });

        api.MapGet("/admin/configuraciones/red-local", (HttpContext ctx) =>
        {
            ctx.User("sistema:configurar");
            return Lan(ctx, LeerLan(archivoLan), lanAlIniciar, null);
        });

        foreach (var (accion, activo) in new[] { ("activar", true), ("desactivar", false) })
            api.MapPost($"/admin/configuraciones/red-local/{accion}", (HttpContext ctx) =>
            {
                ctx.User("sistema:configurar");
                File.WriteAllText(archivoLan, JsonSerializer.Serialize(new { activo }));
                var mensaje = (activo ? "Modo red local activado." : "Modo red local desactivado.")
                    + " Reinicia el servidor para aplicar el cambio.";
                return new { Mensaje = mensaje, Estado = Lan(ctx, activo, lanAlIniciar, mensaje) };
            });
    }

    private static bool LeerLan(string archivo)
        => File.Exists(archivo) && JsonDocument.Parse(File.ReadAllText(archivo)).RootElement.GetProperty("activo").GetBoolean();

    /// <summary>The state: the stored setting, the mode the server started in, this machine's address and the access URLs.</summary>
    private static object Lan(HttpContext ctx, bool activo, bool enUso, string? mensaje)
    {
        var ip = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        var puerto = ctx.Request.Host.Port ?? 80;
        return new
        {
            Activo = activo, LanMode = enUso, IpLocal = ip,
            UrlsAcceso = ip == null ? new[] { $"http://localhost:{puerto}" } : [$"http://{ip}:{puerto}", $"http://localhost:{puerto}"],
            LocalhostUrl = $"http://localhost:{puerto}",
            Mensaje = mensaje ?? (activo == enUso ? null : "El cambio se aplicará al reiniciar el servidor."),
            AdvertenciaHost = activo && ip == null ? "No se encontró una dirección de red local." : null
        };
    }

    private static Usuario Usuario(Store s, int id) => s.Usuarios.FirstOrDefault(x => x.Id == id) ?? throw ApiServer.NotFound("Usuario");

    private static void Aplicar(Store s, Usuario u, UsuarioBody b)
    {
        if (string.IsNullOrWhiteSpace(b.Nombre) || string.IsNullOrWhiteSpace(b.Username) || !(b.Email ?? "").Contains('@'))
            throw new ApiError(422, "Completa nombre, usuario y un correo válido.", "DATOS_INVALIDOS");
        if (s.Usuarios.Any(x => x != u && string.Equals(x.Username, b.Username.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(409, "El nombre de usuario ya está en uso.", "USERNAME_EN_USO");
        if (s.Usuarios.Any(x => x != u && string.Equals(x.Email, b.Email!.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(409, "El correo ya está registrado.", "EMAIL_EN_USO");
        if (b.RolId is { } rol && s.Roles.All(r => r.Id != rol))
            throw new ApiError(422, "Rol no válido.", "DATOS_INVALIDOS");
        (u.Nombre, u.Apellido, u.Email, u.Username) = (b.Nombre.Trim(), b.Apellido?.Trim() ?? u.Apellido, b.Email!.Trim(), b.Username.Trim());
        u.RolId = b.RolId ?? (u.RolId == 0 ? 1 : u.RolId);
        u.Activo = b.Activo ?? u.Activo;
    }

    private static object Rol(Rol r) => new { r.Id, r.Nombre, r.Descripcion, r.EsSistema, PermisoCodigos = r.Permisos };

    private static object Correo(ConfigCorreo c) => new
    {
        c.SmtpHost, c.SmtpPort, c.SmtpEncryption, c.SmtpUser, c.EmailFromAddress, c.EmailFromName, c.EmailPropietario, c.Activo,
        PasswordConfigurada = !string.IsNullOrEmpty(c.SmtpPassword)
    };
}

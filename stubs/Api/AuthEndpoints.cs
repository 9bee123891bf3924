// Stand-in for ZenvaRio Web: /auth/*, /legal/{slug}.
namespace ZenvaRio.Api;

public static class AuthEndpoints
{
    public record LoginBody(string? Username, string? Password);
    public record RegisterBody(string? Nombre, string? Apellido, string? Username, string? Email, string? Password);
    public record EmailBody(string? Email);
    public record ResetBody(string? Token, string? Password);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/auth/login", (LoginBody b, Store s) =>
        {
            var login = b.Username?.Trim() ?? "";
            var u = s.Usuarios.FirstOrDefault(x =>
                string.Equals(x.Username, login, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Email, login, StringComparison.OrdinalIgnoreCase));
            if (u == null || u.PasswordHash != Store.Hash(b.Password ?? ""))
                throw new ApiError(401, "Usuario o contraseña incorrectos.", "CREDENCIALES_INVALIDAS");
            if (!u.Activo)
                throw new ApiError(403, "La cuenta está desactivada.", "CUENTA_INACTIVA");
            var token = Store.NewToken();
            s.Tokens[token] = u.Id;
            return new { AccessToken = token, TokenType = "bearer", Usuario = s.UsuarioAuth(u) };
        });

        api.MapGet("/auth/me", (HttpContext ctx, Store s) => s.UsuarioAuth(ctx.User()));

        api.MapPost("/auth/logout", (HttpContext ctx, Store s) =>
        {
            s.Tokens.Remove(ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
            return Results.NoContent();
        });

        api.MapPost("/auth/register", (RegisterBody b, Store s) =>
        {
            string nombre = b.Nombre?.Trim() ?? "", apellido = b.Apellido?.Trim() ?? "", username = b.Username?.Trim() ?? "",
                email = b.Email?.Trim() ?? "", password = b.Password ?? "";
            if (nombre == "" || username == "" || !email.Contains('@'))
                throw new ApiError(422, "Completa nombre, usuario y un correo válido.", "DATOS_INVALIDOS");
            if (password.Length < 8)
                throw new ApiError(422, "La contraseña debe tener al menos 8 caracteres.", "PASSWORD_DEBIL");
            if (s.Usuarios.Any(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, "El nombre de usuario ya está en uso.", "USERNAME_EN_USO");
            if (s.Usuarios.Any(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, "El correo ya está registrado.", "EMAIL_EN_USO");
            var u = s.AddUsuario(username, password, nombre, apellido, email, 1);
            u.EmailVerificado = false;
            EnviarVerificacion(s, u);
            return new { Mensaje = "Cuenta creada. Te enviamos un correo para verificar tu dirección." };
        });

        api.MapPost("/auth/forgot-password", (EmailBody b, Store s) =>
        {
            var u = s.Usuarios.FirstOrDefault(x => string.Equals(x.Email, b.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (u != null)
            {
                var token = Store.NewToken();
                s.ResetTokens[token] = (u.Id, DateTime.UtcNow.AddHours(1));
                s.Outbox.Send(u.Email, "Restablece tu contraseña",
                    $"Hola {u.Nombre}, para elegir una nueva contraseña abre:\n{s.FrontendUrl}/restablecer-contrasena?token={token}");
            }
            return new { Mensaje = "Si el correo está registrado, recibirás un enlace para restablecer tu contraseña." };
        });

        api.MapPost("/auth/reset-password", (ResetBody b, Store s) =>
        {
            if (!s.ResetTokens.TryGetValue(b.Token ?? "", out var t) || t.Expira < DateTime.UtcNow)
                throw new ApiError(400, "El enlace no es válido o ha expirado.", "TOKEN_INVALIDO");
            if ((b.Password ?? "").Length < 8)
                throw new ApiError(422, "La contraseña debe tener al menos 8 caracteres.", "PASSWORD_DEBIL");
            s.ResetTokens.Remove(b.Token!);
            var u = s.Usuarios.First(x => x.Id == t.UsuarioId);
            u.PasswordHash = Store.Hash(b.Password!);
            foreach (var k in s.Tokens.Where(kv => kv.Value == u.Id).Select(kv => kv.Key).ToList())
                s.Tokens.Remove(k);
            return new { Mensaje = "Contraseña actualizada. Ya puedes iniciar sesión." };
        });

        api.MapPost("/auth/resend-verification", (EmailBody b, Store s) =>
        {
            var u = s.Usuarios.FirstOrDefault(x => string.Equals(x.Email, b.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (u is { EmailVerificado: false })
                EnviarVerificacion(s, u);
            return new { Mensaje = "Si la cuenta existe y no está verificada, te enviamos un nuevo correo de verificación." };
        });

        api.MapGet("/legal/{slug}", (string slug, Store s) =>
            s.Legal.FirstOrDefault(d => d.Slug == slug) ?? throw ApiServer.NotFound("Documento"));
    }

    private static void EnviarVerificacion(Store s, Usuario u)
        => s.Outbox.Send(u.Email, "Verifica tu correo",
            $"Hola {u.Nombre}, confirma tu dirección de correo en ZenvaRio con este código: {Store.NewToken()[..8].ToUpperInvariant()}");
}

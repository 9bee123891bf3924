// Stand-in for ZenvaRio Web: the /api/v1 minimal API with in-memory data, client-key check,
// Bearer tokens, {"detail","code"} errors and a mail outbox folder in place of SMTP.
using System.Text.Json;

namespace ZenvaRio.Api;

/// <summary>An error answered as <c>{"detail": ..., "code": ...}</c> with its status.</summary>
public class ApiError(int status, string detail, string code) : Exception(detail)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public static class ApiServer
{
    public const string MobileClientKey = "zenvario-movil-v1";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var store = new Store(new Outbox(builder.Configuration["ZENVARIO_OUTBOX"] ?? "outbox"),
            builder.Configuration["FrontendUrl"] ?? "http://localhost:5000");
        builder.Services.AddSingleton(store);

        var app = builder.Build();
        var oneAtATime = new SemaphoreSlim(1);
        app.Use(async (ctx, next) =>
        {
            if (!ctx.Request.Path.StartsWithSegments("/api/v1"))
            {
                await next();
                return;
            }
            await oneAtATime.WaitAsync();
            try
            {
                if (ctx.Request.Headers["X-Mobile-Client-Key"] != (builder.Configuration["MobileClientKey"] ?? MobileClientKey))
                    throw new ApiError(403, "Cliente no autorizado.", "CLIENTE_NO_AUTORIZADO");
                await next();
            }
            catch (ApiError e)
            {
                ctx.Response.StatusCode = e.Status;
                await ctx.Response.WriteAsJsonAsync(new { detail = e.Message, code = e.Code });
            }
            finally
            {
                oneAtATime.Release();
            }
        });

        var api = app.MapGroup("/api/v1");
        AuthEndpoints.Map(api);
        CursoEndpoints.Map(api);
        MaterialEndpoints.Map(api);
        EvaluacionEndpoints.Map(api);
        PerfilEndpoints.Map(api);
        NotificacionEndpoints.Map(api);
        IaEndpoints.Map(api);
        AdminEndpoints.Map(api, builder.Configuration["ZENVARIO_LAN_FILE"] ?? "red-local.json");
        return app;
    }

    /// <summary>The signed-in user of the request; 401 without a valid token, 403 without the permission.</summary>
    public static Usuario User(this HttpContext ctx, string? permiso = null)
    {
        var store = ctx.RequestServices.GetRequiredService<Store>();
        var header = ctx.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header[7..] : "";
        if (!store.Tokens.TryGetValue(token, out var id) || store.Usuarios.FirstOrDefault(u => u.Id == id) is not { Activo: true } user)
            throw new ApiError(401, "Sesión no válida o expirada.", "NO_AUTENTICADO");
        if (permiso != null && !store.Permisos(user).Contains(permiso))
            throw new ApiError(403, "No tienes permiso para esta acción.", "SIN_PERMISO");
        return user;
    }

    public static ApiError NotFound(string what) => new(404, what + " inexistente.", "NO_ENCONTRADO");
}

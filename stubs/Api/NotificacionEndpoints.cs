// Stand-in for ZenvaRio Web: push devices and preferences, the notification centre, and the
// notifications that events create (new evaluation, certificate available, low score, teacher
// application reviewed). A push goes to each device of the user whose preference allows it.
using Microsoft.AspNetCore.Mvc;

namespace ZenvaRio.Api;

public static class NotificacionEndpoints
{
    public record DispositivoBody(string? TokenFcm, string? Plataforma);
    public record PreferenciasBody(bool? EvaluacionNueva, bool? CertificadoDisponible, bool? RendimientoBajo, bool? IaRespuesta);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/notificaciones/dispositivos", (DispositivoBody b, HttpContext ctx, Store s) =>
        {
            var u = ctx.User();
            if (string.IsNullOrWhiteSpace(b.TokenFcm))
                throw new ApiError(422, "Falta el token del dispositivo.", "DATOS_INVALIDOS");
            foreach (var otros in s.Dispositivos.Values) otros.Remove(b.TokenFcm);
            if (!s.Dispositivos.TryGetValue(u.Id, out var set)) s.Dispositivos[u.Id] = set = new();
            set.Add(b.TokenFcm);
            return new { Registrado = true };
        });

        api.MapDelete("/notificaciones/dispositivos", ([FromBody] DispositivoBody b, HttpContext ctx, Store s) =>
        {
            s.Dispositivos.GetValueOrDefault(ctx.User().Id)?.Remove(b.TokenFcm ?? "");
            return Results.NoContent();
        });

        api.MapGet("/notificaciones/preferencias", (HttpContext ctx, Store s) => Preferencias(s, ctx.User().Id));

        api.MapPatch("/notificaciones/preferencias", (PreferenciasBody b, HttpContext ctx, Store s) =>
        {
            var p = Preferencias(s, ctx.User().Id);
            p.EvaluacionNueva = b.EvaluacionNueva ?? p.EvaluacionNueva;
            p.CertificadoDisponible = b.CertificadoDisponible ?? p.CertificadoDisponible;
            p.RendimientoBajo = b.RendimientoBajo ?? p.RendimientoBajo;
            p.IaRespuesta = b.IaRespuesta ?? p.IaRespuesta;
            return p;
        });

        api.MapGet("/notificaciones/centro", (bool? solo_no_leidas, HttpContext ctx, Store s) =>
        {
            var mias = s.Notificaciones.Where(n => n.UsuarioId == ctx.User().Id).ToList();
            return new
            {
                Items = mias.Where(n => solo_no_leidas != true || !n.Leida).OrderByDescending(n => n.CreatedAt).ThenByDescending(n => n.Id),
                Unread = mias.Count(n => !n.Leida)
            };
        });

        api.MapPatch("/notificaciones/centro/{id:int}/leida", (int id, bool? leida, HttpContext ctx, Store s) =>
        {
            var n = Propia(s, id, ctx.User());
            n.Leida = leida ?? true;
            return n;
        });

        api.MapDelete("/notificaciones/centro/{id:int}", (int id, HttpContext ctx, Store s) =>
        {
            s.Notificaciones.Remove(Propia(s, id, ctx.User()));
            return Results.NoContent();
        });
    }

    /// <summary>A centre notification for the user, and a push to their devices when their preference for the type allows it.</summary>
    public static void Crear(Store s, int usuarioId, string tipo, string titulo, string mensaje, string? ruta)
    {
        s.Notificaciones.Add(new Notificacion
        {
            Id = Store.NextId(s.Notificaciones, x => x.Id), UsuarioId = usuarioId, Tipo = tipo, Titulo = titulo, Mensaje = mensaje, Ruta = ruta
        });
        var p = Preferencias(s, usuarioId);
        var permitido = tipo switch
        {
            "evaluacion_nueva" => p.EvaluacionNueva,
            "certificado_disponible" => p.CertificadoDisponible,
            "rendimiento_bajo" => p.RendimientoBajo,
            "ia_respuesta" => p.IaRespuesta,
            _ => true
        };
        if (permitido)
            foreach (var token in s.Dispositivos.GetValueOrDefault(usuarioId) ?? [])
                s.Pushes.Add(new PushEnviado(token, titulo, mensaje, ruta));
    }

    private static PreferenciasPush Preferencias(Store s, int usuarioId)
    {
        if (!s.Preferencias.TryGetValue(usuarioId, out var p)) s.Preferencias[usuarioId] = p = new PreferenciasPush();
        return p;
    }

    private static Notificacion Propia(Store s, int id, Usuario u)
        => s.Notificaciones.FirstOrDefault(n => n.Id == id && n.UsuarioId == u.Id) ?? throw ApiServer.NotFound("Notificación");
}

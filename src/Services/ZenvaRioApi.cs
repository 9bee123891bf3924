/*
 * Maps each operation of the remote learning platform's REST API to one method, so callers work
 * with typed DTOs and never build URLs or request bodies themselves. Every method forwards to the
 * shared ApiClient held in _api. It picks the HTTP verb, builds the path from integer ids and,
 * where needed, a query string. As the body it passes a DTO, an anonymous object with snake_case
 * property names, or null when the path alone carries the data. File uploads are wrapped as
 * multipart forms with the file under the field name archivo. The class keeps no state besides
 * _api, so the order of calls is left entirely to the caller.
 */
using System.IO;
using System.Net.Http.Headers;
using telmerix.Models;

namespace telmerix.Services;

/// <summary>
/// Cliente HTTP alineado con la API de ZenvaRio Web.
/// </summary>
public class ZenvaRioApi
{
    /// <summary>
    /// The only state. Every request in this class goes through this one client, which is supplied
    /// from outside and never replaced after construction.
    /// </summary>
    private readonly ApiClient _api;

    public ZenvaRioApi(ApiClient api) => _api = api;

    public Task<List<CursoDto>?> ListarCursosAsync() => _api.GetAsync<List<CursoDto>>("/cursos");

    public Task<CursoDto?> ObtenerCursoAsync(int id) => _api.GetAsync<CursoDto>($"/cursos/{id}");

    /// <summary>
    /// The access code goes in the body as codigo_acceso rather than in the URL, and the course it
    /// enrolls into comes back as a CursoDto.
    /// </summary>
    public Task<CursoDto?> InscribirAsync(string codigoAcceso)
        => _api.PostAsync<CursoDto>("/cursos/inscribir", new { codigo_acceso = codigoAcceso });

    public Task<ProgresoCursoDto?> ProgresoCursoAsync(int cursoId)
        => _api.GetAsync<ProgresoCursoDto>($"/cursos/{cursoId}/progreso");

    public Task<List<ModuloDto>?> ModulosAsync(int cursoId)
        => _api.GetAsync<List<ModuloDto>>($"/cursos/{cursoId}/modulos");

    public Task<List<MaterialDto>?> MaterialesAsync(int moduloId)
        => _api.GetAsync<List<MaterialDto>>($"/modulos/{moduloId}/materiales");

    public Task<List<EvaluacionResumenDto>?> EvaluacionesModuloAsync(int moduloId)
        => _api.GetAsync<List<EvaluacionResumenDto>>($"/modulos/{moduloId}/evaluaciones");

    /// <summary>
    /// Uses the same endpoint as EvaluacionVistaPreviaAsync; the two differ only in the query flag,
    /// rendir=true here and vista_previa=true there.
    /// </summary>
    public Task<EvaluacionDetalleDto?> EvaluacionParaRendirAsync(int evaluacionId)
        => _api.GetAsync<EvaluacionDetalleDto>($"/evaluaciones/{evaluacionId}?rendir=true");

    /// <summary>
    /// Sends null as the body because the evaluation id in the path is all this request needs;
    /// ResponderAsync and FinalizarIntentoAsync then address an attempt by intentoId rather than by
    /// evaluation.
    /// </summary>
    public Task<IntentoIniciarDto?> IniciarIntentoAsync(int evaluacionId)
        => _api.PostAsync<IntentoIniciarDto>($"/evaluaciones/{evaluacionId}/intentos/iniciar", null);

    /// <summary>
    /// Returns a plain Task: the response is read as object and dropped, so callers learn only that
    /// the call completed.
    /// </summary>
    public Task ResponderAsync(int intentoId, int preguntaId, int opcionId)
        => _api.PostAsync<object>($"/intentos/{intentoId}/responder", new { pregunta_id = preguntaId, opcion_id = opcionId });

    public Task<ResultadoIntentoDto?> FinalizarIntentoAsync(int intentoId)
        => _api.PostAsync<ResultadoIntentoDto>($"/intentos/{intentoId}/finalizar", null);

    public Task<PerfilDto?> MiPerfilAsync() => _api.GetAsync<PerfilDto>("/perfil/yo");

    /// <summary>
    /// Two overloads share this path; a PerfilUpdateDto argument binds to the typed one below,
    /// while anonymous objects and any other type fall to this object version.
    /// </summary>
    public Task<PerfilDto?> ActualizarPerfilAsync(object datos)
        => _api.PatchAsync<PerfilDto>("/perfil/yo", datos);

    public Task<PerfilDto?> ActualizarPerfilAsync(PerfilUpdateDto datos)
        => _api.PatchAsync<PerfilDto>("/perfil/yo", datos);

    public Task<MensajeDto?> CambiarContrasenaAsync(string passwordActual, string passwordNueva)
        => _api.PostAsync<MensajeDto>("/perfil/yo/cambiar-contrasena",
            new { password_actual = passwordActual, password_nueva = passwordNueva });

    /// <summary>
    /// Avatar and banner uploads differ only in the path; both hand the caller's stream and content
    /// type to PostFileAsync.
    /// </summary>
    public Task<PerfilDto?> SubirAvatarAsync(Stream stream, string fileName, string contentType)
        => PostFileAsync<PerfilDto>("/perfil/yo/avatar", stream, fileName, contentType);

    public Task<PerfilDto?> SubirBannerAsync(Stream stream, string fileName, string contentType)
        => PostFileAsync<PerfilDto>("/perfil/yo/banner", stream, fileName, contentType);

    /// <summary>
    /// Unlike the other deletes here, removing the avatar or banner reads a PerfilDto back, so the
    /// caller gets the profile as it stands after the removal.
    /// </summary>
    public Task<PerfilDto?> QuitarAvatarAsync() => _api.DeleteAsync<PerfilDto>("/perfil/yo/avatar");

    public Task<PerfilDto?> QuitarBannerAsync() => _api.DeleteAsync<PerfilDto>("/perfil/yo/banner");

    public Task<MensajeDto?> CambiarEmailAsync(string nuevoEmail, string password)
        => _api.PostAsync<MensajeDto>("/perfil/yo/cambiar-email",
            new { nuevo_email = nuevoEmail, password });

    /// <summary>
    /// The confirmation text is fixed to ELIMINAR here, so the caller supplies only the password.
    /// </summary>
    public Task<MensajeDto?> EliminarCuentaAsync(string password)
        => _api.PostAsync<MensajeDto>("/perfil/yo/eliminar-cuenta",
            new { password, confirmar_texto = "ELIMINAR" });

    /// <summary>
    /// EscapeDataString keeps the code a single path segment, so A/B 1 is sent as A%2FB%201. This
    /// is the only call in the class that sets allowAnonymous.
    /// </summary>
    public Task<VerificarCertificadoDto?> VerificarCertificadoAsync(string codigo)
        => _api.GetAsync<VerificarCertificadoDto>(
            "/certificados/verificar/" + Uri.EscapeDataString(codigo), allowAnonymous: true);

    public Task<MiEstadoDocenteDto?> EstadoDocenteValidacionAsync()
        => _api.GetAsync<MiEstadoDocenteDto>("/perfil/docente-validacion/estado");

    /// <summary>
    /// The caller builds the whole multipart form, unlike the other uploads here, which wrap a
    /// single stream.
    /// </summary>
    public Task<SolicitudDocenteResumenDto?> EnviarSolicitudDocenteAsync(MultipartFormDataContent form)
        => _api.PostMultipartAsync<SolicitudDocenteResumenDto>("/perfil/docente-validacion", form);

    // IA
    public Task<List<ChatConversacionDto>?> ListarConversacionesChatAsync()
        => _api.GetAsync<List<ChatConversacionDto>>("/ia/chat/conversaciones");

    public Task<ChatConversacionDetalleDto?> CrearConversacionChatAsync(object datos)
        => _api.PostAsync<ChatConversacionDetalleDto>("/ia/chat/conversaciones", datos);

    public Task<ChatConversacionDetalleDto?> ObtenerConversacionChatAsync(int id)
        => _api.GetAsync<ChatConversacionDetalleDto>($"/ia/chat/conversaciones/{id}");

    public Task<ChatIaResponseDto?> EnviarMensajeChatAsync(object datos)
        => _api.PostAsync<ChatIaResponseDto>("/ia/chat/mensajes", datos);

    public Task EliminarConversacionChatAsync(int id)
        => _api.DeleteNoContentAsync($"/ia/chat/conversaciones/{id}");

    public Task<PuedeConstructorDto?> PuedeModoConstructorAsync()
        => _api.GetAsync<PuedeConstructorDto>("/ia/chat/puede-constructor");

    public Task<ChatEjecutarPlanResponseDto?> EjecutarPlanChatAsync(object datos)
        => _api.PostAsync<ChatEjecutarPlanResponseDto>("/ia/chat/ejecutar-plan", datos);

    public Task<List<AnalisisIaDto>?> ListarAnalisisCursoAsync(int cursoId)
        => _api.GetAsync<List<AnalisisIaDto>>($"/ia/cursos/{cursoId}/analisis");

    public Task<List<EstudianteAnalisisItemDto>?> ListarEstudiantesAnalisisAsync(int cursoId)
        => _api.GetAsync<List<EstudianteAnalisisItemDto>>($"/ia/cursos/{cursoId}/estudiantes-analisis");

    public Task<AnalisisIaDto?> ObtenerAnalisisEstudianteAsync(int cursoId, int estudianteId)
        => _api.GetAsync<AnalisisIaDto>($"/ia/cursos/{cursoId}/estudiantes/{estudianteId}/analisis");

    /// <summary>
    /// The body is null because the course id in the path selects what to generate, and the result
    /// is a list of analyses rather than one.
    /// </summary>
    public Task<List<AnalisisIaDto>?> GenerarAnalisisCursoAsync(int cursoId)
        => _api.PostAsync<List<AnalisisIaDto>>($"/ia/cursos/{cursoId}/analisis/generar", null);

    /// <summary>
    /// Unlike the course variant, both ids go in the body as curso_id and estudiante_id, and the
    /// path carries neither.
    /// </summary>
    public Task<AnalisisIaDto?> GenerarAnalisisEstudianteAsync(int cursoId, int estudianteId)
        => _api.PostAsync<AnalisisIaDto>("/ia/analisis/generar-estudiante",
            new { curso_id = cursoId, estudiante_id = estudianteId });

    /// <summary>
    /// Returns raw bytes rather than a nullable DTO, as CalificacionesExportAsync does, so the
    /// caller decides how to store or open the PDF.
    /// </summary>
    public Task<byte[]> DescargarAnalisisPdfAsync(int cursoId, int estudianteId)
        => _api.GetBytesAsync($"/ia/cursos/{cursoId}/estudiantes/{estudianteId}/analisis/pdf");

    public Task<InfografiaGenerarResponseDto?> GenerarInfografiaAsync(object datos)
        => _api.PostAsync<InfografiaGenerarResponseDto>("/ia/infografias/generar", datos);

    // Notificaciones
    public Task RegistrarDispositivoPushAsync(string tokenFcm)
        => _api.PostAsync<Dictionary<string, object?>>(
            "/notificaciones/dispositivos", new { token_fcm = tokenFcm, plataforma = "android" });

    /// <summary>
    /// Registration and removal both identify the device by token_fcm. This is the only DELETE here
    /// that carries a body, and registration always reports plataforma as android.
    /// </summary>
    public Task DesregistrarDispositivoPushAsync(string tokenFcm)
        => _api.DeleteWithBodyAsync("/notificaciones/dispositivos", new { token_fcm = tokenFcm });

    public Task<PreferenciasPushDto?> ObtenerPreferenciasPushAsync()
        => _api.GetAsync<PreferenciasPushDto>("/notificaciones/preferencias");

    /// <summary>
    /// Copies only these four flags into snake_case fields, so no other member of
    /// PreferenciasPushDto is sent.
    /// </summary>
    public Task<PreferenciasPushDto?> ActualizarPreferenciasPushAsync(PreferenciasPushDto prefs)
        => _api.PatchAsync<PreferenciasPushDto>(
            "/notificaciones/preferencias",
            new
            {
                evaluacion_nueva = prefs.EvaluacionNueva,
                certificado_disponible = prefs.CertificadoDisponible,
                rendimiento_bajo = prefs.RendimientoBajo,
                ia_respuesta = prefs.IaRespuesta,
            });

    /// <summary>
    /// Booleans are written as literal lowercase text because bool.ToString would give True or
    /// False; with the default the query is solo_no_leidas=false.
    /// </summary>
    public Task<NotificacionCentroListDto?> NotificacionesCentroAsync(bool soloNoLeidas = false)
        => _api.GetAsync<NotificacionCentroListDto>(
            "/notificaciones/centro?solo_no_leidas=" + (soloNoLeidas ? "true" : "false"));

    /// <summary>
    /// The read state goes in the query string, so id 5 with leida false gives
    /// /notificaciones/centro/5/leida?leida=false, and an empty anonymous object fills the PATCH
    /// body.
    /// </summary>
    public Task MarcarNotificacionLeidaAsync(int id, bool leida = true)
        => _api.PatchAsync<Dictionary<string, object?>>(
            $"/notificaciones/centro/{id}/leida?leida={(leida ? "true" : "false")}", new { });

    public Task EliminarNotificacionAsync(int id) => _api.DeleteNoContentAsync($"/notificaciones/centro/{id}");

    // CRUD docente — Cursos
    public Task<CursoDto?> CrearCursoAsync(object datos) => _api.PostAsync<CursoDto>("/cursos", datos);
    public Task<CursoDto?> ActualizarCursoAsync(int cursoId, object datos)
        => _api.PatchAsync<CursoDto>($"/cursos/{cursoId}", datos);
    /// <summary>
    /// The typed and object overloads of create and update share the same paths; overload
    /// resolution picks the typed one for CursoCreateDto or CursoUpdateDto arguments.
    /// </summary>
    public Task<CursoDto?> CrearCursoAsync(CursoCreateDto datos) => _api.PostAsync<CursoDto>("/cursos", datos);
    public Task<CursoDto?> ActualizarCursoAsync(int cursoId, CursoUpdateDto datos)
        => _api.PatchAsync<CursoDto>($"/cursos/{cursoId}", datos);
    public Task EliminarCursoAsync(int cursoId) => _api.DeleteNoContentAsync($"/cursos/{cursoId}");
    /// <summary>
    /// The cover image goes through the same single-file upload as the avatar: field archivo with
    /// the caller's content type.
    /// </summary>
    public Task<CursoDto?> SubirPortadaCursoAsync(int cursoId, Stream stream, string fileName, string contentType)
        => PostFileAsync<CursoDto>($"/cursos/{cursoId}/portada", stream, fileName, contentType);

    public Task<List<InscripcionEstudianteDto>?> InscripcionesCursoAsync(int cursoId)
        => _api.GetAsync<List<InscripcionEstudianteDto>>($"/cursos/{cursoId}/inscripciones");

    public Task<List<EstudianteDisponibleDto>?> EstudiantesDisponiblesAsync(int cursoId)
        => _api.GetAsync<List<EstudianteDisponibleDto>>($"/cursos/{cursoId}/estudiantes-disponibles");

    public Task<InscripcionEstudianteDto?> InscribirEstudianteCursoAsync(int cursoId, int estudianteId)
        => _api.PostAsync<InscripcionEstudianteDto>($"/cursos/{cursoId}/inscripciones", new { estudiante_id = estudianteId });

    /// <summary>
    /// Enrolment sends the student id in the body, while removal puts it in the path as the last
    /// segment.
    /// </summary>
    public Task DesinscribirEstudianteCursoAsync(int cursoId, int estudianteId)
        => _api.DeleteNoContentAsync($"/cursos/{cursoId}/inscripciones/{estudianteId}");

    public Task<ModuloDto?> CrearModuloAsync(int cursoId, object datos)
        => _api.PostAsync<ModuloDto>($"/cursos/{cursoId}/modulos", datos);

    public Task<ModuloDto?> ActualizarModuloAsync(int cursoId, int moduloId, object datos)
        => _api.PatchAsync<ModuloDto>($"/cursos/{cursoId}/modulos/{moduloId}", datos);

    public Task EliminarModuloAsync(int cursoId, int moduloId)
        => _api.DeleteNoContentAsync($"/cursos/{cursoId}/modulos/{moduloId}");

    public Task<MaterialDto?> CrearMaterialAsync(int moduloId, object datos)
        => _api.PostAsync<MaterialDto>($"/modulos/{moduloId}/materiales", datos);

    public Task<MaterialDto?> ActualizarMaterialAsync(int moduloId, int materialId, object datos)
        => _api.PatchAsync<MaterialDto>($"/modulos/{moduloId}/materiales/{materialId}", datos);

    public Task EliminarMaterialAsync(int moduloId, int materialId)
        => _api.DeleteNoContentAsync($"/modulos/{moduloId}/materiales/{materialId}");

    /// <summary>
    /// If the caller omits them, orden defaults to 1 and obligatorio to false.
    /// </summary>
    public Task<MaterialDto?> SubirMaterialPdfAsync(int moduloId, string titulo, Stream stream, string fileName,
        string? descripcion = null, int orden = 1, bool obligatorio = false)
    {
        // Built here instead of through PostFileAsync because the PDF travels together with text
        // fields in the same form.
        var content = new MultipartFormDataContent();
        content.Add(new StringContent(titulo), "titulo");
        // A null or empty description is left out of the form entirely rather than sent as an
        // empty field.
        if (!string.IsNullOrEmpty(descripcion))
            content.Add(new StringContent(descripcion), "descripcion");
        content.Add(new StringContent(orden.ToString()), "orden");
        // Uses the same lowercase boolean text as the notification queries, not bool.ToString.
        content.Add(new StringContent(obligatorio ? "true" : "false"), "obligatorio");

        // StreamContent reads the stream when the request is sent, so the caller must keep it open
        // and positioned at the data until the returned task completes.
        var attachment = new StreamContent(stream);
        // The part is always labelled application/pdf, whatever the file's real type, and fileName
        // becomes the part's file name.
        attachment.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        content.Add(attachment, "archivo", fileName);

        return _api.PostMultipartAsync<MaterialDto>($"/modulos/{moduloId}/materiales/upload", content);
    }

    public Task<EvaluacionDetalleDto?> EvaluacionVistaPreviaAsync(int evaluacionId)
        => _api.GetAsync<EvaluacionDetalleDto>($"/evaluaciones/{evaluacionId}?vista_previa=true");

    public Task<EvaluacionDetalleDto?> CrearEvaluacionAsync(int moduloId, object datos)
        => _api.PostAsync<EvaluacionDetalleDto>($"/modulos/{moduloId}/evaluaciones", datos);

    public Task<EvaluacionDetalleDto?> ActualizarEvaluacionAsync(int evaluacionId, object datos)
        => _api.PatchAsync<EvaluacionDetalleDto>($"/evaluaciones/{evaluacionId}", datos);

    public Task EliminarEvaluacionAsync(int evaluacionId)
        => _api.DeleteNoContentAsync($"/evaluaciones/{evaluacionId}");

    /// <summary>
    /// A null cursoId omits the filter; 7 gives /calificaciones/resumen?curso_id=7, and integers
    /// need no escaping.
    /// </summary>
    public Task<CalificacionResumenDto?> CalificacionesResumenAsync(int? cursoId = null)
        => _api.GetAsync<CalificacionResumenDto>(
            cursoId == null ? "/calificaciones/resumen" : $"/calificaciones/resumen?curso_id={cursoId}");

    public Task<List<NotificacionRiesgoDto>?> CalificacionesNotificacionesAsync()
        => _api.GetAsync<List<NotificacionRiesgoDto>>("/calificaciones/notificaciones");

    /// <summary>
    /// Uses the same course filter as the summary, but the workbook comes back as raw bytes.
    /// </summary>
    public Task<byte[]> CalificacionesExportAsync(int? cursoId = null)
        => _api.GetBytesAsync(cursoId == null
            ? "/calificaciones/export.xlsx"
            : $"/calificaciones/export.xlsx?curso_id={cursoId}");

    // Admin — usuarios, roles, permisos
    public Task<List<UsuarioAdminDto>?> ListarUsuariosAsync()
        => _api.GetAsync<List<UsuarioAdminDto>>("/usuarios");

    public Task<UsuarioAdminDto?> ObtenerUsuarioAsync(int id)
        => _api.GetAsync<UsuarioAdminDto>($"/usuarios/{id}");

    public Task<UsuarioAdminDto?> CrearUsuarioAsync(object datos)
        => _api.PostAsync<UsuarioAdminDto>("/usuarios", datos);

    public Task<UsuarioAdminDto?> ActualizarUsuarioAsync(int id, object datos)
        => _api.PatchAsync<UsuarioAdminDto>($"/usuarios/{id}", datos);

    public Task EliminarUsuarioAsync(int id) => _api.DeleteNoContentAsync($"/usuarios/{id}");

    public Task<List<RolDto>?> ListarRolesAsync() => _api.GetAsync<List<RolDto>>("/roles");

    public Task<RolDto?> ObtenerRolAsync(int id) => _api.GetAsync<RolDto>($"/roles/{id}");

    /// <summary>
    /// Null and empty both mean no filter; a value such as a b is escaped to a%20b.
    /// </summary>
    public Task<List<PermisoDto>?> ListarPermisosAsync(string? modulo = null)
        => _api.GetAsync<List<PermisoDto>>(
            string.IsNullOrEmpty(modulo) ? "/permisos" : $"/permisos?modulo={Uri.EscapeDataString(modulo)}");

    public Task<ConfigCorreoDto?> ObtenerConfigCorreoAsync()
        => _api.GetAsync<ConfigCorreoDto>("/admin/configuraciones/correo");

    /// <summary>
    /// This and ActualizarConfigIaAsync are the only calls here that use PUT rather than PATCH.
    /// </summary>
    public Task<ConfigCorreoDto?> ActualizarConfigCorreoAsync(object datos)
        => _api.PutAsync<ConfigCorreoDto>("/admin/configuraciones/correo", datos);

    public Task<MensajeDto?> ProbarConfigCorreoAsync(string destino)
        => _api.PostAsync<MensajeDto>("/admin/configuraciones/correo/probar", new { destino });

    public Task<LanEstadoDto?> EstadoRedLocalAsync()
        => _api.GetAsync<LanEstadoDto>("/admin/configuraciones/red-local");

    /// <summary>
    /// Activation and deactivation send no body; only the last path segment differs.
    /// </summary>
    public Task<LanActivarResponseDto?> ActivarRedLocalAsync()
        => _api.PostAsync<LanActivarResponseDto>("/admin/configuraciones/red-local/activar", null);

    public Task<LanActivarResponseDto?> DesactivarRedLocalAsync()
        => _api.PostAsync<LanActivarResponseDto>("/admin/configuraciones/red-local/desactivar", null);

    public Task<List<SolicitudDocenteResumenDto>?> ListarSolicitudesDocenteAsync(string? estado = null)
        => _api.GetAsync<List<SolicitudDocenteResumenDto>>(
            string.IsNullOrEmpty(estado)
                ? "/admin/configuraciones/validacion-docentes"
                : $"/admin/configuraciones/validacion-docentes?estado={Uri.EscapeDataString(estado)}");

    public Task<SolicitudDocenteDetalleDto?> DetalleSolicitudDocenteAsync(int id)
        => _api.GetAsync<SolicitudDocenteDetalleDto>($"/admin/configuraciones/validacion-docentes/{id}");

    /// <summary>
    /// The observaciones argument is sent under the field name observaciones_revision and may be
    /// null.
    /// </summary>
    public Task<SolicitudDocenteDetalleDto?> RevisarSolicitudDocenteAsync(int id, string estado, string? observaciones)
        => _api.PatchAsync<SolicitudDocenteDetalleDto>(
            $"/admin/configuraciones/validacion-docentes/{id}",
            new { estado, observaciones_revision = observaciones });

    // Admin — configuración IA
    public Task<ConfigIaDto?> ObtenerConfigIaAsync() => _api.GetAsync<ConfigIaDto>("/ia/config");

    public Task<ConfigIaDto?> ActualizarConfigIaAsync(object datos)
        => _api.PutAsync<ConfigIaDto>("/ia/config", datos);

    /// <summary>
    /// Shared by the avatar, banner and course cover uploads. It puts one stream into a multipart
    /// form under the field name archivo, with the given content type and file name.
    /// </summary>
    private Task<T?> PostFileAsync<T>(string path, Stream stream, string fileName, string contentType)
    {
        var content = new MultipartFormDataContent();
        var attachment = new StreamContent(stream);
        // MediaTypeHeaderValue validates contentType when it is constructed, so a malformed value
        // fails here before any request is made.
        attachment.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        content.Add(attachment, "archivo", fileName);
        return _api.PostMultipartAsync<T>(path, content);
    }
}

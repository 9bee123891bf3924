/*
 * Profile, notification and preference data. PerfilDto is what the API returns for a profile,
 * including fields PerfilUpdateDto lacks, such as email, full name, role, images, stats and recent
 * activity. PerfilUpdateDto carries only the fields that are sent back. The file also holds
 * teacher-request summaries, the notification centre list with its unread count, and the four push
 * preference flags that the settings page toggles and saves as one object.
 */
using System.Text.Json.Serialization;

namespace telmerix.Models;

public class PerfilDto
{
    [JsonPropertyName("nombre")]
    public string Nombre { get; set; } = "";

    [JsonPropertyName("apellido")]
    public string Apellido { get; set; } = "";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("nombre_completo")]
    public string NombreCompleto { get; set; } = "";

    [JsonPropertyName("rol")]
    public string Rol { get; set; } = "";

    [JsonPropertyName("descripcion")]
    public string? Descripcion { get; set; }

    [JsonPropertyName("telefono")]
    public string? Telefono { get; set; }

    [JsonPropertyName("ciudad")]
    public string? Ciudad { get; set; }

    [JsonPropertyName("institucion")]
    public string? Institucion { get; set; }

    [JsonPropertyName("sitio_web")]
    public string? SitioWeb { get; set; }

    [JsonPropertyName("visibilidad")]
    public string? Visibilidad { get; set; }

    /// <summary>
    /// Null, not empty, when the JSON omits it.
    /// </summary>
    [JsonPropertyName("redes_sociales")]
    public Dictionary<string, string>? RedesSociales { get; set; }

    [JsonPropertyName("foto_url")]
    public string? FotoUrl { get; set; }

    [JsonPropertyName("banner_url")]
    public string? BannerUrl { get; set; }

    [JsonPropertyName("estadisticas")]
    public List<PerfilEstadisticaDto> Estadisticas { get; set; } = new();

    [JsonPropertyName("actividad")]
    public List<PerfilActividadDto> Actividad { get; set; } = new();
}

public class PerfilEstadisticaDto
{
    [JsonPropertyName("valor")]
    public string Valor { get; set; } = "";

    [JsonPropertyName("etiqueta")]
    public string Etiqueta { get; set; } = "";
}

public class PerfilActividadDto
{
    [JsonPropertyName("titulo")]
    public string Titulo { get; set; } = "";

    [JsonPropertyName("fecha")]
    public DateTime? Fecha { get; set; }
}

public class PerfilUpdateDto
{
    [JsonPropertyName("nombre")]
    public string Nombre { get; set; } = "";

    [JsonPropertyName("apellido")]
    public string Apellido { get; set; } = "";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("descripcion")]
    public string? Descripcion { get; set; }

    [JsonPropertyName("telefono")]
    public string? Telefono { get; set; }

    [JsonPropertyName("ciudad")]
    public string? Ciudad { get; set; }

    [JsonPropertyName("institucion")]
    public string? Institucion { get; set; }

    [JsonPropertyName("sitio_web")]
    public string? SitioWeb { get; set; }

    /// <summary>
    /// Unlike PerfilDto.Visibilidad this is non-nullable and starts as 'institucional', so an
    /// update built without setting it sends that value.
    /// </summary>
    [JsonPropertyName("visibilidad")]
    public string Visibilidad { get; set; } = "institucional";

    [JsonPropertyName("redes_sociales")]
    public Dictionary<string, string>? RedesSociales { get; set; }
}

public class SolicitudDocenteResumenDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("estado")]
    public string Estado { get; set; } = "";

    [JsonPropertyName("fecha_solicitud")]
    public DateTime? FechaSolicitud { get; set; }

    [JsonPropertyName("nombres_completos")]
    public string NombresCompletos { get; set; } = "";
}

public class NotificacionCentroListDto
{
    [JsonPropertyName("items")]
    public List<NotificacionCentroItemDto> Items { get; set; } = new();

    /// <summary>
    /// Unread count sent next to the items. It is not derived here from the Leida flags.
    /// </summary>
    [JsonPropertyName("unread")]
    public int Unread { get; set; }
}

public class NotificacionCentroItemDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("titulo")]
    public string Titulo { get; set; } = "";

    [JsonPropertyName("mensaje")]
    public string Mensaje { get; set; } = "";

    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "";

    /// <summary>
    /// Non-nullable, so a missing created_at yields DateTime's default value, while the nullable
    /// date fields in this file read as null.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("leida")]
    public bool Leida { get; set; }
}

/// <summary>
/// The settings page binds each flag to a switch, sends the whole object back on save and replaces
/// it with the server's reply.
/// </summary>
public class PreferenciasPushDto
{
    [JsonPropertyName("evaluacion_nueva")]
    public bool EvaluacionNueva { get; set; }

    [JsonPropertyName("certificado_disponible")]
    public bool CertificadoDisponible { get; set; }

    [JsonPropertyName("rendimiento_bajo")]
    public bool RendimientoBajo { get; set; }

    [JsonPropertyName("ia_respuesta")]
    public bool IaRespuesta { get; set; }
}

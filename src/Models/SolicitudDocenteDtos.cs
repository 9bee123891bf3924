/*
 * Holds the JSON shapes for a teacher validation request: MiEstadoDocenteDto reports a validation
 * state, whether a new request may be made and any active request in summary form, while
 * SolicitudDocenteDetalleDto adds the full request fields to that summary type.
 */
using System.Text.Json.Serialization;

namespace telmerix.Models
{
    public class MiEstadoDocenteDto
    {
        [JsonPropertyName("estado_validacion")]
        public string EstadoValidacion { get; set; } = "";

        [JsonPropertyName("puede_solicitar")]
        public bool PuedeSolicitar { get; set; }

        [JsonPropertyName("mensaje")]
        public string? Mensaje { get; set; }

        /// <summary>
        /// Null when no active request is sent; otherwise it is read as the declared summary type,
        /// not the detail subclass.
        /// </summary>
        [JsonPropertyName("solicitud_activa")]
        public SolicitudDocenteResumenDto? SolicitudActiva { get; set; }
    }

    /// <summary>
    /// Inherits the summary properties, so serializing a detail object writes them alongside these
    /// fields.
    /// </summary>
    public class SolicitudDocenteDetalleDto : SolicitudDocenteResumenDto
    {
        [JsonPropertyName("email_institucional")]
        public string EmailInstitucional { get; set; } = "";

        [JsonPropertyName("telefono")]
        public string Telefono { get; set; } = "";

        [JsonPropertyName("institucion_titulo")]
        public string InstitucionTitulo { get; set; } = "";

        [JsonPropertyName("numero_registro_mineduc")]
        public string NumeroRegistroMineduc { get; set; } = "";

        [JsonPropertyName("observaciones")]
        public string? Observaciones { get; set; }

        [JsonPropertyName("cedula")]
        public string Cedula { get; set; } = "";

        [JsonPropertyName("especialidad")]
        public string Especialidad { get; set; } = "";

        [JsonPropertyName("archivo_mineduc_url")]
        public string ArchivoMineducUrl { get; set; } = "";

        [JsonPropertyName("archivo_cedula_url")]
        public string ArchivoCedulaUrl { get; set; } = "";
    }
}

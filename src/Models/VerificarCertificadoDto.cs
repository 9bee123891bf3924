/*
 * Result of checking a certificate: a validity flag with an optional message, student, course and
 * issue date, each null when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace telmerix.Models
{
    public class VerificarCertificadoDto
    {
        [JsonPropertyName("valido")]
        public bool Valido { get; set; }

        [JsonPropertyName("mensaje")]
        public string? Mensaje { get; set; }

        [JsonPropertyName("estudiante_nombre")]
        public string? EstudianteNombre { get; set; }

        [JsonPropertyName("curso_nombre")]
        public string? CursoNombre { get; set; }

        [JsonPropertyName("fecha_emision")]
        public DateTime? FechaEmision { get; set; }
    }
}

/*
 * Maps the snake_case JSON of an email (SMTP) configuration onto properties through
 * JsonPropertyName attributes; the initializers give the values kept when a key is missing, such
 * as port 587 and encryption "tls".
 */
using System.Text.Json.Serialization;

namespace telmerix.Models
{
    public class ConfigCorreoDto
    {
        [JsonPropertyName("smtp_host")]
        public string SmtpHost { get; set; } = "";

        [JsonPropertyName("smtp_port")]
        public int SmtpPort { get; set; } = 587;

        [JsonPropertyName("smtp_encryption")]
        public string SmtpEncryption { get; set; } = "tls";

        [JsonPropertyName("smtp_user")]
        public string? SmtpUser { get; set; }

        [JsonPropertyName("email_from_address")]
        public string EmailFromAddress { get; set; } = "";

        [JsonPropertyName("email_from_name")]
        public string EmailFromName { get; set; } = "";

        [JsonPropertyName("email_propietario")]
        public string? EmailPropietario { get; set; }

        [JsonPropertyName("activo")]
        public bool Activo { get; set; }

        /// <summary>
        /// Only a flag says whether a password is set; no property holds the password itself.
        /// </summary>
        [JsonPropertyName("password_configurada")]
        public bool PasswordConfigurada { get; set; }
    }
}

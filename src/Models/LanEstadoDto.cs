/*
 * Describes LAN access in snake_case JSON: whether it is active and in LAN mode, the local IP, and
 * the URLs listed for reaching the service.
 */
using System.Text.Json.Serialization;

namespace telmerix.Models;

public class LanEstadoDto
{
    [JsonPropertyName("activo")]
    public bool Activo { get; set; }

    [JsonPropertyName("lan_mode")]
    public bool LanMode { get; set; }

    [JsonPropertyName("ip_local")]
    public string? IpLocal { get; set; }

    [JsonPropertyName("urls_acceso")]
    public List<string> UrlsAcceso { get; set; } = new();

    [JsonPropertyName("localhost_url")]
    public string LocalhostUrl { get; set; } = "";

    [JsonPropertyName("mensaje")]
    public string? Mensaje { get; set; }

    /// <summary>
    /// Nullable like Mensaje, so it stays null when the JSON omits it.
    /// </summary>
    [JsonPropertyName("advertencia_host")]
    public string? AdvertenciaHost { get; set; }
}

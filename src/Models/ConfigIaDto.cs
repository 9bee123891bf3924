/*
 * Carries an AI provider configuration: the chosen provider and model, plus lists of provider and
 * model names to pick from.
 */
using System.Text.Json.Serialization;

namespace telmerix.Models;

public class ConfigIaDto
{
    [JsonPropertyName("proveedor")]
    public string Proveedor { get; set; } = "openai";

    [JsonPropertyName("modelo")]
    public string Modelo { get; set; } = "";

    [JsonPropertyName("activo")]
    public bool Activo { get; set; }

    /// <summary>
    /// Reports only whether an API key is set, never the key.
    /// </summary>
    [JsonPropertyName("api_key_configurada")]
    public bool ApiKeyConfigurada { get; set; }

    [JsonPropertyName("modelos_disponibles")]
    public List<string> ModelosDisponibles { get; set; } = new();

    [JsonPropertyName("proveedores_disponibles")]
    public List<string> ProveedoresDisponibles { get; set; } = new();
}

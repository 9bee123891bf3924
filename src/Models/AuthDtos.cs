/*
 * Request and response bodies for authentication: the token reply with its embedded user, the
 * registration request and reply, a generic message reply and the API's error body.
 */
using System.Text.Json.Serialization;

namespace telmerix.Models;

public class UsuarioAuth
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("nombre")]
    public string Nombre { get; set; } = "";

    [JsonPropertyName("rol")]
    public string Rol { get; set; } = "";

    /// <summary>
    /// Permission codes of the signed-in user. The list is empty, not null, when the login reply
    /// omits them.
    /// </summary>
    [JsonPropertyName("permisos")]
    public List<string> Permisos { get; set; } = new();
}

public class TokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("usuario")]
    public UsuarioAuth Usuario { get; set; } = new();
}

/// <summary>
/// Also serves as the register form's model, with every field starting as an empty string.
/// </summary>
public class RegisterRequestDto
{
    [JsonPropertyName("nombre")]
    public string Nombre { get; set; } = "";

    [JsonPropertyName("apellido")]
    public string Apellido { get; set; } = "";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("password")]
    public string Password { get; set; } = "";
}

public class RegisterResponseDto
{
    [JsonPropertyName("mensaje")]
    public string? Mensaje { get; set; }
}

public class MensajeDto
{
    [JsonPropertyName("mensaje")]
    public string? Mensaje { get; set; }
}

/// <summary>Cuerpo de error de la API: <c>detail</c> con el mensaje.</summary>
public class ApiErrorBody
{
    [JsonPropertyName("detail")]
    public string? Mensaje { get; set; }
}

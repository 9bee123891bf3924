/*
 * Data shapes for the administration API: roles with their permission codes, the permission
 * catalogue, users with their assigned role, and the reply to a LAN activation. Each property is
 * mapped to the API's snake_case JSON name through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace telmerix.Models;

public class RolDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("nombre")]
    public string Nombre { get; set; } = "";

    [JsonPropertyName("descripcion")]
    public string? Descripcion { get; set; }

    [JsonPropertyName("es_sistema")]
    public bool EsSistema { get; set; }

    /// <summary>
    /// Starts as an empty list, so a role whose JSON has no permiso_codigos field has no codes
    /// rather than a null list.
    /// </summary>
    [JsonPropertyName("permiso_codigos")]
    public List<string> PermisoCodigos { get; set; } = new();
}

public class PermisoDto
{
    [JsonPropertyName("codigo")]
    public string Codigo { get; set; } = "";

    [JsonPropertyName("modulo")]
    public string Modulo { get; set; } = "";

    [JsonPropertyName("descripcion")]
    public string? Descripcion { get; set; }
}

public class UsuarioAdminDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("nombre")]
    public string Nombre { get; set; } = "";

    [JsonPropertyName("apellido")]
    public string Apellido { get; set; } = "";

    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("rol_id")]
    public int RolId { get; set; }

    /// <summary>
    /// Nullable while RolId is not, so the name may be absent even when the id is set.
    /// </summary>
    [JsonPropertyName("rol_nombre")]
    public string? RolNombre { get; set; }

    [JsonPropertyName("activo")]
    public bool Activo { get; set; }
}

public class LanActivarResponseDto
{
    [JsonPropertyName("mensaje")]
    public string? Mensaje { get; set; }

    [JsonPropertyName("estado")]
    public LanEstadoDto? Estado { get; set; }
}

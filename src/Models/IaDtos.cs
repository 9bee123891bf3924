/*
 * Data for the AI features: per-student analysis listings and results, chat conversations and
 * messages, a chat reply that may carry an action plan, the outcome of running that plan, a flag
 * for builder access and a generated infographic. Plan actions are kept as raw JSON so they can be
 * sent back to the server unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace telmerix.Models;

public class EstudianteAnalisisItemDto
{
    [JsonPropertyName("estudiante_id")]
    public int EstudianteId { get; set; }

    [JsonPropertyName("nombre_completo")]
    public string NombreCompleto { get; set; } = "";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("evaluaciones_rendidas")]
    public int EvaluacionesRendidas { get; set; }

    [JsonPropertyName("tiene_analisis")]
    public bool TieneAnalisis { get; set; }

    [JsonPropertyName("puede_generar_analisis")]
    public bool PuedeGenerarAnalisis { get; set; }
}

public class AnalisisIaDto
{
    [JsonPropertyName("estudiante_id")]
    public int EstudianteId { get; set; }

    [JsonPropertyName("estudiante_nombre")]
    public string EstudianteNombre { get; set; } = "";

    [JsonPropertyName("diagnostico")]
    public string? Diagnostico { get; set; }

    [JsonPropertyName("debilidades")]
    public string? Debilidades { get; set; }

    [JsonPropertyName("temas_dificultad")]
    public string? TemasDificultad { get; set; }

    [JsonPropertyName("recomendaciones")]
    public string? Recomendaciones { get; set; }
}

public class ChatConversacionDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("titulo")]
    public string Titulo { get; set; } = "";
}

public class ChatConversacionDetalleDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("mensajes")]
    public List<ChatMensajeDto> Mensajes { get; set; } = new();
}

public class ChatMensajeDto
{
    [JsonPropertyName("rol")]
    public string Rol { get; set; } = "";

    [JsonPropertyName("contenido")]
    public string Contenido { get; set; } = "";
}

public class ChatIaResponseDto
{
    /// <summary>
    /// Nullable, so a reply may come without a conversation id.
    /// </summary>
    [JsonPropertyName("conversacion_id")]
    public int? ConversacionId { get; set; }

    [JsonPropertyName("respuesta")]
    public string Respuesta { get; set; } = "";

    /// <summary>
    /// Starts empty, so a reply without a plan gives an empty list rather than null.
    /// </summary>
    [JsonPropertyName("plan_acciones")]
    public List<AccionIaItemDto> PlanAcciones { get; set; } = new();

    [JsonPropertyName("puede_ejecutar_plan")]
    public bool PuedeEjecutarPlan { get; set; }
}

/// <summary>Acción del plan del constructor: se devuelve al servidor tal como llegó.</summary>
public class AccionIaItemDto
{
    /// <summary>
    /// The class declares no other properties, so every JSON property of an action lands in this
    /// dictionary as a JsonElement. Serializing the object writes each entry back out as a
    /// top-level property, which keeps fields the client has no property for.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Datos { get; set; } = new();
}

public class ChatEjecutarPlanResponseDto
{
    [JsonPropertyName("resultados")]
    public List<ResultadoAccionIaDto> Resultados { get; set; } = new();

    /// <summary>
    /// Counts of succeeded and failed actions, sent alongside the per-action list in Resultados.
    /// </summary>
    [JsonPropertyName("exitosas")]
    public int Exitosas { get; set; }

    [JsonPropertyName("fallidas")]
    public int Fallidas { get; set; }
}

public class ResultadoAccionIaDto
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("op")]
    public string Op { get; set; } = "";

    [JsonPropertyName("mensaje")]
    public string? Mensaje { get; set; }
}

public class PuedeConstructorDto
{
    [JsonPropertyName("puede_constructor")]
    public bool PuedeConstructor { get; set; }
}

public class InfografiaGenerarResponseDto
{
    [JsonPropertyName("html")]
    public string? Html { get; set; }

    [JsonPropertyName("titulo_sugerido")]
    public string? TituloSugerido { get; set; }
}

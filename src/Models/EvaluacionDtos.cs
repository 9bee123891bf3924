/*
 * Evaluation data for both sides of the API: summaries and full detail with questions and options
 * for taking a test, the nested create request, the attempt id, an attempt's result, grade
 * summaries and low-score alerts. The create request nests questions inside the evaluation and
 * options inside each question, with its own Orden at each level. Scores use decimal while
 * percentages use double.
 */
using System.Text.Json.Serialization;

namespace telmerix.Models;

public class EvaluacionResumenDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("titulo")]
    public string Titulo { get; set; } = "";

    [JsonPropertyName("total_preguntas")]
    public int TotalPreguntas { get; set; }

    /// <summary>
    /// decimal, like the points in ResultadoIntentoDto, so pass marks and scores keep exact decimal
    /// digits.
    /// </summary>
    [JsonPropertyName("puntaje_aprobacion")]
    public decimal PuntajeAprobacion { get; set; }
}

public class EvaluacionDetalleDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("modulo_id")]
    public int ModuloId { get; set; }

    [JsonPropertyName("titulo")]
    public string Titulo { get; set; } = "";

    [JsonPropertyName("instrucciones")]
    public string? Instrucciones { get; set; }

    /// <summary>
    /// Null when the JSON gives no limit or omits the field.
    /// </summary>
    [JsonPropertyName("tiempo_limite_minutos")]
    public int? TiempoLimiteMinutos { get; set; }

    [JsonPropertyName("preguntas")]
    public List<PreguntaDto> Preguntas { get; set; } = new();
}

public class PreguntaDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("enunciado")]
    public string Enunciado { get; set; } = "";

    [JsonPropertyName("opciones")]
    public List<OpcionDto> Opciones { get; set; } = new();
}

/// <summary>
/// Only id and text are read for an option. Whether an option is correct appears only in
/// CrearOpcionRequest.
/// </summary>
public class OpcionDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("texto")]
    public string Texto { get; set; } = "";
}

/// <summary>
/// Positional record with no JsonPropertyName attributes, so its JSON names come from the
/// serializer options used when it is sent.
/// </summary>
public record CrearEvaluacionRequest(
    string Titulo,
    string Instrucciones,
    int? TiempoLimiteMinutos,
    int IntentosPermitidos,
    decimal PuntajeAprobacion,
    bool Activa,
    List<CrearPreguntaRequest> Preguntas);

public record CrearPreguntaRequest(string Enunciado, int Orden, int Puntaje, List<CrearOpcionRequest> Opciones);

public record CrearOpcionRequest(string Texto, bool EsCorrecta, int Orden);

public class IntentoIniciarDto
{
    [JsonPropertyName("intento_id")]
    public int IntentoId { get; set; }
}

public class ResultadoIntentoDto
{
    /// <summary>
    /// Both nullable, so a result without aprobado or porcentaje reads as null instead of false or
    /// 0.
    /// </summary>
    [JsonPropertyName("aprobado")]
    public bool? Aprobado { get; set; }

    [JsonPropertyName("porcentaje")]
    public double? Porcentaje { get; set; }

    [JsonPropertyName("puntaje_obtenido")]
    public decimal PuntajeObtenido { get; set; }

    [JsonPropertyName("puntaje_maximo")]
    public decimal PuntajeMaximo { get; set; }
}

public class CalificacionResumenDto
{
    [JsonPropertyName("total_intentos")]
    public int TotalIntentos { get; set; }

    [JsonPropertyName("promedio_porcentaje")]
    public double PromedioPorcentaje { get; set; }

    [JsonPropertyName("bajo_60")]
    public int Bajo60 { get; set; }

    [JsonPropertyName("items")]
    public List<CalificacionItemDto> Items { get; set; } = new();
}

public class CalificacionItemDto
{
    [JsonPropertyName("estudiante_nombre")]
    public string EstudianteNombre { get; set; } = "";

    [JsonPropertyName("curso")]
    public string Curso { get; set; } = "";

    [JsonPropertyName("evaluacion")]
    public string Evaluacion { get; set; } = "";

    [JsonPropertyName("porcentaje")]
    public double? Porcentaje { get; set; }

    [JsonPropertyName("aprobado")]
    public bool? Aprobado { get; set; }
}

public class NotificacionRiesgoDto
{
    [JsonPropertyName("estudiante_nombre")]
    public string EstudianteNombre { get; set; } = "";

    [JsonPropertyName("curso")]
    public string Curso { get; set; } = "";

    [JsonPropertyName("evaluacion")]
    public string Evaluacion { get; set; } = "";

    /// <summary>
    /// Non-nullable here, unlike CalificacionItemDto.Porcentaje, so a missing value reads as 0.
    /// </summary>
    [JsonPropertyName("porcentaje")]
    public double Porcentaje { get; set; }
}

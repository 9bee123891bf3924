/*
 * Course-related data exchanged with the API: the course with its permission flags, create and
 * update payloads, per-course progress, modules, materials, enrolled students and students
 * available for enrollment. The classes map snake_case JSON names through JsonPropertyName. The
 * two records carry no such attributes, so their JSON names depend on the serializer options used
 * to send them.
 */
using System.Text.Json.Serialization;

namespace telmerix.Models;

public class CursoDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("nombre")]
    public string Nombre { get; set; } = "";

    [JsonPropertyName("descripcion")]
    public string? Descripcion { get; set; }

    /// <summary>
    /// Defaults to 'basico' when the JSON has no nivel field.
    /// </summary>
    [JsonPropertyName("nivel")]
    public string Nivel { get; set; } = "basico";

    /// <summary>
    /// A double, so fractional minimum grades are kept, while HorasCertificado is a whole number of
    /// hours.
    /// </summary>
    [JsonPropertyName("nota_minima_certificado")]
    public double NotaMinimaCertificado { get; set; }

    [JsonPropertyName("horas_certificado")]
    public int HorasCertificado { get; set; }

    [JsonPropertyName("activo")]
    public bool Activo { get; set; }

    /// <summary>
    /// Nullable, so a course may arrive without an access code.
    /// </summary>
    [JsonPropertyName("codigo_acceso")]
    public string? CodigoAcceso { get; set; }

    [JsonPropertyName("docente_nombre")]
    public string DocenteNombre { get; set; } = "";

    [JsonPropertyName("portada_url")]
    public string? PortadaUrl { get; set; }

    [JsonPropertyName("puede_editar")]
    public bool PuedeEditar { get; set; }

    [JsonPropertyName("puede_eliminar")]
    public bool PuedeEliminar { get; set; }

    [JsonPropertyName("inscrito")]
    public bool Inscrito { get; set; }
}

/// <summary>Datos para crear un curso (POST /cursos).</summary>
public record CursoCreateDto(
    string Nombre, string? Descripcion, string Nivel, double NotaMinimaCertificado, int HorasCertificado);

/// <summary>Datos para actualizar un curso (PATCH /cursos/{id}).</summary>
public record CursoUpdateDto(
    string Nombre, string? Descripcion, string Nivel, bool Activo, double NotaMinimaCertificado, int HorasCertificado);

public class ProgresoCursoDto
{
    /// <summary>
    /// The student panel shows this value directly with a % sign and as a bar width, so it is
    /// treated as 0 to 100, not 0 to 1.
    /// </summary>
    [JsonPropertyName("porcentaje_avance")]
    public double PorcentajeAvance { get; set; }

    [JsonPropertyName("evaluaciones_rendidas")]
    public int EvaluacionesRendidas { get; set; }

    [JsonPropertyName("apto_certificado")]
    public bool AptoCertificado { get; set; }

    [JsonPropertyName("mensaje_certificado")]
    public string? MensajeCertificado { get; set; }
}

public class ModuloDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("titulo")]
    public string Titulo { get; set; } = "";

    [JsonPropertyName("descripcion")]
    public string? Descripcion { get; set; }

    [JsonPropertyName("orden")]
    public int Orden { get; set; }
}

public class MaterialDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Defaults to 'texto'. Text content, external link and file URL are separate nullable fields,
    /// each left null when the JSON omits it.
    /// </summary>
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "texto";

    [JsonPropertyName("titulo")]
    public string Titulo { get; set; } = "";

    [JsonPropertyName("descripcion")]
    public string? Descripcion { get; set; }

    [JsonPropertyName("contenido_texto")]
    public string? ContenidoTexto { get; set; }

    [JsonPropertyName("enlace_externo")]
    public string? EnlaceExterno { get; set; }

    [JsonPropertyName("archivo_url")]
    public string? ArchivoUrl { get; set; }

    [JsonPropertyName("obligatorio")]
    public bool Obligatorio { get; set; }

    [JsonPropertyName("orden")]
    public int Orden { get; set; }
}

public class InscripcionEstudianteDto
{
    /// <summary>
    /// The student's id arrives as estudiante_id here, whereas EstudianteDisponibleDto names its id
    /// simply id.
    /// </summary>
    [JsonPropertyName("estudiante_id")]
    public int EstudianteId { get; set; }

    [JsonPropertyName("nombre")]
    public string Nombre { get; set; } = "";

    [JsonPropertyName("apellido")]
    public string Apellido { get; set; } = "";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("estado")]
    public string Estado { get; set; } = "";
}

public class EstudianteDisponibleDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("nombre")]
    public string Nombre { get; set; } = "";

    [JsonPropertyName("apellido")]
    public string Apellido { get; set; } = "";

    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("ya_inscrito")]
    public bool YaInscrito { get; set; }
}

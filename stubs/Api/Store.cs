// Stand-in for ZenvaRio Web's database: the in-memory data, its seed and the mail outbox.
using System.Security.Cryptography;
using System.Text;

namespace ZenvaRio.Api;

public class Usuario
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Apellido { get; set; } = "";
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public int RolId { get; set; }
    public bool Activo { get; set; } = true;
    public bool EmailVerificado { get; set; }
    public string? Descripcion { get; set; }
    public string? Telefono { get; set; }
    public string? Ciudad { get; set; }
    public string? Institucion { get; set; }
    public string? SitioWeb { get; set; }
    public string Visibilidad { get; set; } = "institucional";
    public Dictionary<string, string>? RedesSociales { get; set; }
    public Archivo? Foto { get; set; }
    public Archivo? Banner { get; set; }

    public string NombreCompleto => $"{Nombre} {Apellido}".Trim();
}

public class Rol
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public bool EsSistema { get; set; } = true;
    public List<string> Permisos { get; set; } = new();
}

public record DocumentoLegal(string Slug, string Titulo, string Html);

public record Archivo(byte[] Bytes, string ContentType, string Nombre);

public class Curso
{
    public int Id { get; set; }
    public string Nombre { get; set; } = "";
    public string? Descripcion { get; set; }
    public string Nivel { get; set; } = "basico";
    public double NotaMinimaCertificado { get; set; } = 60;
    public int HorasCertificado { get; set; }
    public bool Activo { get; set; } = true;
    public string CodigoAcceso { get; set; } = "";
    public int DocenteId { get; set; }
    public Archivo? Portada { get; set; }
}

public class Modulo
{
    public int Id { get; set; }
    public int CursoId { get; set; }
    public string Titulo { get; set; } = "";
    public string? Descripcion { get; set; }
    public int Orden { get; set; }
}

public class Material
{
    public int Id { get; set; }
    public int ModuloId { get; set; }
    public string Tipo { get; set; } = "texto";
    public string Titulo { get; set; } = "";
    public string? Descripcion { get; set; }
    public string? ContenidoTexto { get; set; }
    public string? EnlaceExterno { get; set; }
    public Archivo? Archivo { get; set; }
    public bool Obligatorio { get; set; }
    public int Orden { get; set; }
}

public class SolicitudDocente
{
    public int Id { get; set; }
    public int UsuarioId { get; set; }
    public string Estado { get; set; } = "pendiente";
    public DateTime FechaSolicitud { get; set; } = DateTime.UtcNow;
    public Dictionary<string, string> Datos { get; set; } = new();
    public Archivo ArchivoMineduc { get; set; } = null!;
    public Archivo ArchivoCedula { get; set; } = null!;
    public string? Observaciones { get; set; }
}

public class Notificacion
{
    public int Id { get; set; }
    public int UsuarioId { get; set; }
    public string Tipo { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Mensaje { get; set; } = "";
    public string? Ruta { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool Leida { get; set; }
}

public class PreferenciasPush
{
    public bool EvaluacionNueva { get; set; } = true;
    public bool CertificadoDisponible { get; set; } = true;
    public bool RendimientoBajo { get; set; } = true;
    public bool IaRespuesta { get; set; } = true;
}

/// <summary>A push message handed to the push service for one device token.</summary>
public record PushEnviado(string TokenFcm, string Titulo, string Mensaje, string? Ruta);

public record Permiso(int Id, string Codigo, string Modulo, string Descripcion);

public class ConfigCorreo
{
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public string SmtpEncryption { get; set; } = "tls";
    public string? SmtpUser { get; set; }
    public string? SmtpPassword { get; set; }
    public string EmailFromAddress { get; set; } = "";
    public string EmailFromName { get; set; } = "ZenvaRio";
    public string? EmailPropietario { get; set; }
    public bool Activo { get; set; }
}

public record MensajeChat(string Rol, string Contenido);

public class Conversacion
{
    public int Id { get; set; }
    public int UsuarioId { get; set; }
    public string Titulo { get; set; } = "";
    public DateTime Actualizada { get; set; } = DateTime.UtcNow;
    public List<MensajeChat> Mensajes { get; } = new();
}

public record Analisis(int CursoId, int EstudianteId, string Diagnostico, string Debilidades, string TemasDificultad,
    string Recomendaciones, DateTime Fecha);

public class ConfigIa
{
    public string Proveedor { get; set; } = "openai";
    public string Modelo { get; set; } = "gpt-4o-mini";
    public bool Activo { get; set; } = true;
    public string? ApiKey { get; set; }
}

public record Inscripcion(int CursoId, int EstudianteId, DateTime Fecha);

public class Evaluacion
{
    public int Id { get; set; }
    public int ModuloId { get; set; }
    public string Titulo { get; set; } = "";
    public string? Instrucciones { get; set; }
    public int? TiempoLimiteMinutos { get; set; }
    public int IntentosPermitidos { get; set; } = 1;
    public decimal PuntajeAprobacion { get; set; } = 60;
    public bool Activa { get; set; } = true;
    public List<Pregunta> Preguntas { get; set; } = new();
}

public class Pregunta
{
    public int Id { get; set; }
    public string Enunciado { get; set; } = "";
    public int Orden { get; set; }
    public decimal Puntaje { get; set; } = 1;
    public List<Opcion> Opciones { get; set; } = new();
}

public class Opcion
{
    public int Id { get; set; }
    public string Texto { get; set; } = "";
    public bool EsCorrecta { get; set; }
    public int Orden { get; set; }
}

public record Certificado(string Codigo, int CursoId, int EstudianteId, DateTime FechaEmision);

public class Intento
{
    public int Id { get; set; }
    public int EvaluacionId { get; set; }
    public int EstudianteId { get; set; }
    public DateTime Inicio { get; set; } = DateTime.UtcNow;
    public DateTime? Fin { get; set; }
    public Dictionary<int, int> Respuestas { get; } = new();
    public decimal PuntajeObtenido { get; set; }
    public decimal PuntajeMaximo { get; set; }
    public double? Porcentaje { get; set; }
    public bool? Aprobado { get; set; }
}

/// <summary>Mails written as files to a folder, in place of the SMTP server.</summary>
public class Outbox(string folder)
{
    private int _n;

    public void Send(string to, string subject, string body)
    {
        Directory.CreateDirectory(folder);
        var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{++_n:D4}-{to.Replace('@', '_')}.txt";
        File.WriteAllText(Path.Combine(folder, name), $"To: {to}\nSubject: {subject}\n\n{body}\n");
    }
}

public class Store
{
    public Store(Outbox outbox, string frontendUrl)
    {
        Outbox = outbox;
        FrontendUrl = frontendUrl.TrimEnd('/');
        Roles.Add(new Rol { Id = 1, Nombre = "estudiante", Descripcion = "Estudiante de los cursos",
            Permisos = ["cursos:leer", "evaluaciones:rendir", "ia.chat", "ia:analisis:leer"] });
        Roles.Add(new Rol { Id = 2, Nombre = "docente", Descripcion = "Docente que crea y dicta cursos",
            Permisos = ["cursos:leer", "cursos:crear", "cursos:editar", "evaluaciones:crear", "calificaciones:leer",
                "ia.chat", "ia:analisis:leer", "ia:analisis:generar", "ia:infografias:generar", "ia:constructor:usar"] });
        Roles.Add(new Rol { Id = 3, Nombre = "admin", Descripcion = "Administrador del sistema",
            Permisos = ["usuarios:leer", "usuarios:crear", "usuarios:editar", "usuarios:eliminar", "roles:leer",
                "permisos:leer", "sistema:configurar", "docente:validar:leer", "docente:validar:revisar",
                "ia:configurar", "cursos:leer"] });
        foreach (var codigo in Roles.SelectMany(r => r.Permisos).Distinct().Order())
            PermisosSistema.Add(new Permiso(PermisosSistema.Count + 1, codigo, codigo.Split(':', '.')[0], DescribirPermiso(codigo)));
        AddUsuario("admin", "Admin123!", "Ana", "Administradora", "admin@zenvario.local", 3);
        AddUsuario("docente", "Docente123!", "Diego", "Docente", "docente@zenvario.local", 2);
        AddUsuario("estudiante", "Estudiante123!", "Elena", "Estudiante", "estudiante@zenvario.local", 1);
        Legal.Add(new DocumentoLegal("terminos", "Términos y condiciones",
            "<p>Al usar ZenvaRio aceptas usar la plataforma solo con fines educativos y respetar a los demás usuarios.</p>"));
        Legal.Add(new DocumentoLegal("privacidad", "Política de privacidad",
            "<p>ZenvaRio guarda tus datos de cuenta y tu avance académico solo para prestarte el servicio.</p>"));
    }

    public Outbox Outbox { get; }
    public string FrontendUrl { get; }
    public List<Usuario> Usuarios { get; } = new();
    public List<Rol> Roles { get; } = new();
    public List<DocumentoLegal> Legal { get; } = new();
    public Dictionary<string, int> Tokens { get; } = new();
    public Dictionary<string, (int UsuarioId, DateTime Expira)> ResetTokens { get; } = new();
    public Dictionary<int, HashSet<string>> Dispositivos { get; } = new();
    public List<Curso> Cursos { get; } = new();
    public List<Modulo> Modulos { get; } = new();
    public List<Inscripcion> Inscripciones { get; } = new();
    public List<Material> Materiales { get; } = new();
    public List<Evaluacion> Evaluaciones { get; } = new();
    public List<Intento> Intentos { get; } = new();
    public List<Certificado> Certificados { get; } = new();
    public List<SolicitudDocente> Solicitudes { get; } = new();
    public List<Notificacion> Notificaciones { get; } = new();
    public Dictionary<int, PreferenciasPush> Preferencias { get; } = new();
    public List<PushEnviado> Pushes { get; } = new();
    public List<Permiso> PermisosSistema { get; } = new();
    public ConfigCorreo Correo { get; } = new();
    public List<Conversacion> Conversaciones { get; } = new();
    public List<Analisis> Analisis { get; } = new();
    public ConfigIa Ia { get; } = new();
    private int _ultimoId;

    /// <summary>A new id for questions and options.</summary>
    public int NuevoId() => ++_ultimoId;

    public static int NextId<T>(List<T> list, Func<T, int> id) => list.Count == 0 ? 1 : list.Max(id) + 1;

    private static string DescribirPermiso(string codigo)
    {
        var partes = codigo.Split(':', '.');
        var accion = partes[^1] switch
        {
            "leer" => "Ver", "crear" => "Crear", "editar" => "Editar", "eliminar" => "Eliminar", "rendir" => "Rendir",
            "configurar" => "Configurar", "revisar" => "Revisar", "generar" => "Generar", "usar" => "Usar", "chat" => "Usar el chat de",
            _ => partes[^1]
        };
        return $"{accion} {string.Join(" ", partes[..^1])}";
    }

    public static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public Usuario AddUsuario(string username, string password, string nombre, string apellido, string email, int rolId)
    {
        var u = new Usuario
        {
            Id = NextId(Usuarios, x => x.Id), Username = username, Nombre = nombre,
            Apellido = apellido, Email = email, PasswordHash = Hash(password), RolId = rolId, EmailVerificado = true
        };
        Usuarios.Add(u);
        return u;
    }

    public Rol Rol(Usuario u) => Roles.First(r => r.Id == u.RolId);

    public List<string> Permisos(Usuario u) => Rol(u).Permisos;

    public object UsuarioAuth(Usuario u) => new
    {
        u.Id, u.Username, u.Nombre, u.Apellido, u.Email, Rol = Rol(u).Nombre, Permisos = Permisos(u)
    };

    public object UsuarioAdmin(Usuario u) => new
    {
        u.Id, u.Nombre, u.Apellido, u.Email, u.Username, u.RolId, RolNombre = Rol(u).Nombre, u.Activo
    };
}

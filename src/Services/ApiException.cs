namespace telmerix.Services;

/// <summary>Respuesta de error de la API (o fallo de red), con su mensaje para el usuario.</summary>
public class ApiException : Exception
{
    public ApiException(string message, int statusCode, string? code = null) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int StatusCode { get; }

    public string? Code { get; }
}

namespace telmerix.Services;

/// <summary>
/// Servidor de ZenvaRio Web: URL base guardada en Preferences (editable en /ajustes) y prefijo /api/v1.
/// </summary>
public class ApiSettings
{
    public const string DefaultBaseUrl = "http://localhost:8000";
    private const string BaseUrlKey = "api_base_url";

    /// <summary>Clave que identifica a la app móvil ante la API (cabecera X-Mobile-Client-Key).</summary>
    public static string MobileClientKey => "zenvario-movil-v1";

    public string BaseUrl { get; private set; } = DefaultBaseUrl;

    public string ApiV1 => BaseUrl.TrimEnd('/') + "/api/v1";

    public bool CanEditBaseUrl => true;

    public void Load() => BaseUrl = Preferences.Get(BaseUrlKey, DefaultBaseUrl);

    /// <summary>Guarda una nueva URL base; lanza <see cref="ArgumentException"/> si no es http(s) absoluta.</summary>
    public void SetBaseUrl(string url)
    {
        url = url.Trim().TrimEnd('/');
        EnsureAllowedEndpoint(url);
        Preferences.Set(BaseUrlKey, url);
        BaseUrl = url;
    }

    /// <summary>Solo se permiten URL absolutas http o https.</summary>
    public void EnsureAllowedEndpoint(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("URL no permitida: use una dirección http o https.");
    }
}

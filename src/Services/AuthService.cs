/*
 * Holds the signed-in session (bearer token plus user profile), restores it from SecureStorage,
 * checks it against the backend and exposes role and permission checks. InitializeAsync must run
 * first: it loads ApiSettings, whose ApiV1 every request URL is built from, then reads the stored
 * token and user and calls RefreshMeAsync, signing out only when the server answers 401 or 403.
 * LoginAsync, RefreshMeAsync and LogoutAsync change Token and Usuario and write or clear the two
 * SecureStorage keys; login and logout raise AuthChanged. Registration and password-recovery calls
 * send no token, leave the session alone and turn failures into ApiException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using telmerix.Models;
using Microsoft.Maui.Networking;

namespace telmerix.Services;

public class AuthService
{
    /// <summary>
    /// SecureStorage keys. The user entry holds UsuarioAuth as JSON; InitializeAsync reads it back,
    /// and RefreshMeAsync and PersistAsync rewrite it.
    /// </summary>
    private const string TokenKey = "pe_access_token";
    private const string UserKey = "pe_usuario_json";

    private readonly ApiSettings _settings;
    private readonly HttpClient _http;

    public string? Token { get; private set; }
    public UsuarioAuth? Usuario { get; private set; }

    /// <summary>
    /// Both parts are required, so a stored token whose user JSON was missing does not count as
    /// signed in.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrEmpty(Token) && Usuario != null;
    /// <summary>
    /// Role checks ignore case, so "Docente" satisfies EsDocente; with no user loaded all three are
    /// false.
    /// </summary>
    public bool EsEstudiante => string.Equals(Usuario?.Rol, "estudiante", StringComparison.OrdinalIgnoreCase);
    public bool EsDocente => string.Equals(Usuario?.Rol, "docente", StringComparison.OrdinalIgnoreCase);
    public bool EsAdmin => string.Equals(Usuario?.Rol, "admin", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// False when no user is loaded.
    /// </summary>
    public bool TienePermiso(string permiso) => Usuario?.Permisos.Contains(permiso) ?? false;

    /// <summary>
    /// Acceso al chat/RAG: permiso <c>ia.chat</c>, o permisos de evaluación o de lectura de análisis IA.
    /// </summary>
    public bool PuedeUsarIaChat() =>
        TienePermiso("ia.chat")
        || TienePermiso("evaluaciones:rendir")
        || TienePermiso("ia:analisis:leer");

    public bool PuedeVerAnalisisIa() => TienePermiso("ia:analisis:leer");
    public bool PuedeGenerarAnalisisIa() => TienePermiso("ia:analisis:generar");
    /// <summary>
    /// Holders of the analysis-generation permission may also generate infographics.
    /// </summary>
    public bool PuedeGenerarInfografiasIa() =>
        TienePermiso("ia:infografias:generar") || TienePermiso("ia:analisis:generar");

    /// <summary>
    /// Raised by LoginAsync and LogoutAsync through NotifyAuthChanged; RefreshMeAsync updates
    /// Usuario without raising it.
    /// </summary>
    public event Action? AuthChanged;

    public AuthService(ApiSettings settings, HttpClient http)
    {
        _settings = settings;
        _http = http;
    }

    public async Task InitializeAsync()
    {
        // Settings load first because ApiV1, used by RefreshMeAsync and LogoutAsync below, comes
        // from them.
        _settings.Load();
        Token = await SecureStorage.GetAsync(TokenKey);
        var userJson = await SecureStorage.GetAsync(UserKey);
        if (!string.IsNullOrEmpty(userJson))
        {
            // Default options match the property names that PersistAsync and RefreshMeAsync wrote
            // with JsonSerializer.Serialize.
            Usuario = JsonSerializer.Deserialize<UsuarioAuth>(userJson);
        }

        if (!string.IsNullOrEmpty(Token))
        {
            try
            {
                // RefreshMeAsync calls HttpClient directly, so the HttpRequestException from
                // EnsureSuccessStatusCode carries the status code that the filters below inspect.
                await RefreshMeAsync();
            }
            catch (HttpRequestException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                // Only a rejected token ends the session here; LogoutAsync clears storage and
                // raises AuthChanged.
                await LogoutAsync();
            }
            catch
            {
                // sin red o fallo transitorio: se conserva la sesión guardada
            }
        }
    }

    public async Task LoginAsync(string username, string password)
    {
        // Throws a SIN_RED ApiException with status 0 before building the request when the device
        // reports no network.
        EnsureNetwork();
        var url = $"{_settings.ApiV1}/auth/login";
        using var content = JsonContent.Create(new { username, password });
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        // No token is passed, so the login request carries no Authorization.
        MobileApiHeaders.Apply(req);
        using var response = await SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // The server's detail and code are used when present; the generic text applies only
            // when the body gives no detail.
            var (detail, code) = ApiErrorParser.Parse(body);
            throw new ApiException(detail ?? "Credenciales inválidas", (int)response.StatusCode, code);
        }

        // Accepts any property casing, and numbers sent as JSON strings, in the token response.
        var token = JsonSerializer.Deserialize<TokenResponse>(body, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
        })!;

        // Checked before anything is stored: any other role throws a 403 ApiException and Token,
        // Usuario and SecureStorage stay unchanged.
        ValidarRolPermitido(token.Usuario.Rol);

        Token = token.AccessToken;
        Usuario = token.Usuario;
        // Storage is written before AuthChanged fires, so handlers run after the session has been
        // persisted.
        await PersistAsync();
        NotifyAuthChanged();
    }

    public async Task RefreshMeAsync()
    {
        // Does nothing when signed out, so no request is made without a token.
        if (string.IsNullOrEmpty(Token)) return;
        EnsureNetwork();

        var url = $"{_settings.ApiV1}/auth/me";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        MobileApiHeaders.Apply(req, Token);
        using var response = await _http.SendAsync(req);
        // Any non-success status, including 401/403, throws HttpRequestException; InitializeAsync
        // relies on that.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync();
        Usuario = JsonSerializer.Deserialize<UsuarioAuth>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        // Only the user entry is rewritten; the stored token is left as it is.
        await SecureStorage.SetAsync(UserKey, JsonSerializer.Serialize(Usuario));
    }

    public async Task LogoutAsync()
    {
        // The server call is best effort: any exception is swallowed so the local sign-out below
        // always runs.
        if (!string.IsNullOrEmpty(Token))
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{_settings.ApiV1}/auth/logout");
                MobileApiHeaders.Apply(req, Token);
                await _http.SendAsync(req);
            }
            catch
            {
                // ignore network errors on logout
            }
        }

        // Local state is cleared whether or not the server call succeeded, and AuthChanged fires
        // even when no token was held.
        Token = null;
        Usuario = null;
        SecureStorage.Remove(TokenKey);
        SecureStorage.Remove(UserKey);
        NotifyAuthChanged();
    }

    /// <summary>
    /// Creates an account without touching the current session; errors follow the same parsing as
    /// LoginAsync.
    /// </summary>
    public async Task<RegisterResponseDto> RegisterAsync(RegisterRequestDto datos)
    {
        EnsureNetwork();
        var url = $"{_settings.ApiV1}/auth/register";
        using var content = JsonContent.Create(datos);
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        MobileApiHeaders.Apply(req);
        using var response = await SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var (detail, code) = ApiErrorParser.Parse(body);
            throw new ApiException(detail ?? "No se pudo registrar la cuenta", (int)response.StatusCode, code);
        }

        return JsonSerializer.Deserialize<RegisterResponseDto>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    public async Task<MensajeDto> ForgotPasswordAsync(string email)
    {
        EnsureNetwork();
        var url = $"{_settings.ApiV1}/auth/forgot-password";
        using var content = JsonContent.Create(new { email });
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        MobileApiHeaders.Apply(req);
        using var response = await SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // Unlike registration, the error body is ignored here and a fixed message is thrown
            // with the status.
            throw new ApiException("No se pudo enviar el correo de recuperación.", (int)response.StatusCode);
        }

        return JsonSerializer.Deserialize<MensajeDto>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    public async Task<MensajeDto> ResetPasswordAsync(string token, string password)
    {
        EnsureNetwork();
        var url = $"{_settings.ApiV1}/auth/reset-password";
        using var content = JsonContent.Create(new { token, password });
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        MobileApiHeaders.Apply(req);
        using var response = await SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // This endpoint's error body is read as ApiErrorBody with a Mensaje field, not through
            // ApiErrorParser; a body that is not valid JSON keeps the default text.
            var detail = "No se pudo restablecer la contraseña";
            try
            {
                var err = JsonSerializer.Deserialize<ApiErrorBody>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (!string.IsNullOrEmpty(err?.Mensaje)) detail = err.Mensaje!;
            }
            catch
            {
                // ignore
            }

            throw new ApiException(detail, (int)response.StatusCode);
        }

        return JsonSerializer.Deserialize<MensajeDto>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    public async Task<MensajeDto> ResendVerificationAsync(string email)
    {
        EnsureNetwork();
        var url = $"{_settings.ApiV1}/auth/resend-verification";
        using var content = JsonContent.Create(new { email });
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        MobileApiHeaders.Apply(req);
        using var response = await SendAsync(req);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // As with forgot-password, the error body is ignored and only the status is reported.
            throw new ApiException("No se pudo reenviar la verificación.", (int)response.StatusCode);
        }

        return JsonSerializer.Deserialize<MensajeDto>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    /// <summary>
    /// Public so code outside this class can raise AuthChanged.
    /// </summary>
    public void NotifyAuthChanged() => AuthChanged?.Invoke();

    internal static void ValidarRolPermitido(string? rol)
    {
        // Trims and lowercases first, so " Admin " passes; null or any role other than the three
        // checked throws a 403 ApiException coded ROL_NO_AUTORIZADO.
        var normalizado = rol?.Trim().ToLowerInvariant();
        if (normalizado is "estudiante" or "docente" or "admin")
        {
            return;
        }

        throw new ApiException(
            "Rol no autorizado en la app móvil.",
            403,
            "ROL_NO_AUTORIZADO");
    }

    private async Task PersistAsync()
    {
        // Null values are skipped rather than written, so nothing is cleared here; clearing
        // happens in LogoutAsync.
        if (Token != null) await SecureStorage.SetAsync(TokenKey, Token);
        if (Usuario != null) await SecureStorage.SetAsync(UserKey, JsonSerializer.Serialize(Usuario));
    }

    /// <summary>
    /// Turns transport failures into a SIN_RED ApiException with status 0. HTTP error statuses
    /// return normally for the caller to inspect. RefreshMeAsync and LogoutAsync call HttpClient
    /// directly and skip this wrapper.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req)
    {
        try
        {
            return await _http.SendAsync(req);
        }
        catch (HttpRequestException)
        {
            throw new ApiException("No se pudo conectar con el servidor.", 0, "SIN_RED");
        }
    }

    private static void EnsureNetwork()
    {
        // Only NetworkAccess.None blocks the request; limited or local access still lets it be
        // attempted.
        if (Connectivity.Current.NetworkAccess == NetworkAccess.None)
        {
            throw new ApiException("Sin conexión a internet.", 0, "SIN_RED");
        }
    }
}

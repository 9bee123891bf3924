/*
 * Sends requests to the server's /api/v1 prefix and returns typed results, or throws ApiException
 * for failures. Every public method goes through SendRawAsync, which builds the URL from
 * ApiSettings, adds the mobile headers and the AuthService session token, and turns connection
 * failures and non-success statuses into ApiException. SendAsync then reads the body as text and
 * deserializes it, while GetBytesAsync reads raw bytes instead. Request bodies and responses share
 * one set of JSON options, so property names are snake_case in both directions.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace telmerix.Services;

/// <summary>
/// Peticiones JSON a /api/v1 con la clave móvil y el token de la sesión; las respuestas
/// no exitosas se convierten en <see cref="ApiException"/>.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Properties map to snake_case, for example UserId to user_id. Reading ignores case and also
    /// accepts numbers sent as JSON strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    private readonly HttpClient _http;
    private readonly AuthService _auth;
    private readonly ApiSettings _settings;

    public ApiClient(HttpClient http, AuthService auth, ApiSettings settings)
    {
        _http = http;
        _auth = auth;
        _settings = settings;
    }

    /// <summary>
    /// Only GET can skip the session token.
    /// </summary>
    public Task<T?> GetAsync<T>(string path, bool allowAnonymous = false)
        => SendAsync<T>(HttpMethod.Get, path, null, allowAnonymous);

    public Task<T?> PostAsync<T>(string path, object? body) => SendAsync<T>(HttpMethod.Post, path, JsonBody(body));

    public Task<T?> PatchAsync<T>(string path, object? body) => SendAsync<T>(HttpMethod.Patch, path, JsonBody(body));

    public Task<T?> PutAsync<T>(string path, object body) => SendAsync<T>(HttpMethod.Put, path, JsonBody(body));

    public Task<T?> DeleteAsync<T>(string path) => SendAsync<T>(HttpMethod.Delete, path, null);

    /// <summary>
    /// The body is still read and deserialized as object, and the result is dropped.
    /// </summary>
    public Task DeleteNoContentAsync(string path) => SendAsync<object>(HttpMethod.Delete, path, null);

    public Task DeleteWithBodyAsync(string path, object body) => SendAsync<object>(HttpMethod.Delete, path, JsonBody(body));

    public Task<T?> PostMultipartAsync<T>(string path, HttpContent content) => SendAsync<T>(HttpMethod.Post, path, content);

    public async Task<byte[]> GetBytesAsync(string path)
    {
        using var response = await SendRawAsync(HttpMethod.Get, path, null, false);
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// The body is serialized by its runtime type, so anonymous objects and subclasses keep all
    /// their properties. A null body sends no content.
    /// </summary>
    private static HttpContent? JsonBody(object? body) => body == null ? null : JsonContent.Create(body, body.GetType(), options: Json);

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, HttpContent? content, bool allowAnonymous = false)
    {
        using var response = await SendRawAsync(method, path, content, allowAnonymous);
        var body = await response.Content.ReadAsStringAsync();
        // An empty or whitespace body gives default instead of a JSON error, for example null for
        // reference types.
        return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, Json);
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, HttpContent? content, bool allowAnonymous)
    {
        using var request = new HttpRequestMessage(method, _settings.ApiV1 + path) { Content = content };
        MobileApiHeaders.Apply(request, allowAnonymous ? null : _auth.Token);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request);
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException is mapped here, to status 0 and code SIN_RED. Other
            // exceptions, such as a timeout's TaskCanceledException, pass through unchanged.
            throw new ApiException("No se pudo conectar con el servidor.", 0, "SIN_RED");
        }

        // On success the caller owns the response and must dispose it. Both callers do this with
        // using.
        if (response.IsSuccessStatusCode)
            return response;

        using (response)
        {
            var (detail, code) = ApiErrorParser.Parse(await response.Content.ReadAsStringAsync());
            // If the body has no usable detail, the message falls back to the status, for example
            // "Error del servidor (404).".
            throw new ApiException(detail ?? $"Error del servidor ({(int)response.StatusCode}).", (int)response.StatusCode, code);
        }
    }
}

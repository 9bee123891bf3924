namespace telmerix.Services;

/// <summary>Cabeceras de las peticiones a /api/v1/* (clave móvil, agente de usuario y token opcional).</summary>
internal static class MobileApiHeaders
{
    /// <summary>
    /// Call once per request: another call appends the key and user agent again. Authorization is
    /// set only for a non-empty token.
    /// </summary>
    public static void Apply(HttpRequestMessage request, string? bearerToken = null)
    {
        request.Headers.TryAddWithoutValidation("X-Mobile-Client-Key", ApiSettings.MobileClientKey);
        request.Headers.UserAgent.ParseAdd("ZenvaRio-Mobile/1.0");
        if (!string.IsNullOrEmpty(bearerToken))
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
    }
}

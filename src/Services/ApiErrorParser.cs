/*
 * Pulls a user-facing message and an error code out of an API error body for ApiClient. Any body
 * that is not a JSON object gives (null, null), so the caller uses its own fallback message.
 */
using System.Text.Json;

namespace telmerix.Services;

/// <summary>Lee el cuerpo de error de la API: <c>{"detail": "...", "code": "..."}</c>.</summary>
public static class ApiErrorParser
{
    public static (string? Detail, string? Code) Parse(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A root that is an array, string or number carries no detail or code.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return (null, null);
            string? detail = null, code = null;
            if (doc.RootElement.TryGetProperty("detail", out var d))
            {
                detail = d.ValueKind switch
                {
                    JsonValueKind.String => d.GetString(),
                    // Errores de validación: lista de {"msg": "..."}.
                    JsonValueKind.Array => string.Join(" ", d.EnumerateArray()
                        .Select(e => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("msg", out var m) ? m.GetString() : null)
                        .Where(m => !string.IsNullOrEmpty(m))),
                    _ => null
                };
            }
            // A code that is not a string, such as a number, is ignored.
            if (doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                code = c.GetString();
            // Whitespace-only detail becomes null, so ApiClient falls back to its status message.
            return (string.IsNullOrWhiteSpace(detail) ? null : detail, code);
        }
        catch (JsonException)
        {
            // A body that is not JSON, such as an HTML error page, lands here.
            return (null, null);
        }
    }
}

/*
 * Fetches backend files over HTTP and either returns their bytes, wraps them as a data URL, writes
 * them to a cache file, or publishes them to the device's Downloads folder through Android
 * MediaStore. Each public path resolves relative paths against ApiSettings.BaseUrl, checks the URL
 * with EnsureAllowedEndpoint, and attaches the AuthService token only to backend URLs.
 * SaveToDownloadsAsync builds on DownloadAuthenticatedAsync, and OpenAuthenticatedAsync builds on
 * SaveToDownloadsAsync, falling back to opening a cached copy. A failed HTTP status gives null
 * instead of an exception.
 */
using Android;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Widget;
using Microsoft.Maui.ApplicationModel;
using AndroidX.Core.Content;

namespace telmerix.Services;

/// <summary>
/// Descarga archivos del backend con el JWT del usuario.
/// </summary>
public class FileDownloadService
{
    private readonly HttpClient _http;
    private readonly AuthService _auth;
    private readonly ApiSettings _settings;

    public FileDownloadService(HttpClient http, AuthService auth, ApiSettings settings)
    {
        _http = http;
        _auth = auth;
        _settings = settings;
    }

    /// <summary>
    /// Descarga los bytes de un archivo; envía el JWT si la URL es del backend.
    /// null si la ruta está vacía o la descarga falla.
    /// </summary>
    public async Task<byte[]?> DownloadBytesAsync(string pathOrUrl, CancellationToken ct = default)
    {
        var url = ResolveUrl(pathOrUrl);
        if (url == null) return null;
        // Checked on the resolved absolute URL, so relative paths are validated as well.
        _settings.EnsureAllowedEndpoint(url);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The token is attached only when RequiresAuth accepts the URL; other hosts get a request
        // without it.
        if (RequiresAuth(url))
            MobileApiHeaders.Apply(request, _auth.Token);
        // ResponseHeadersRead returns once headers arrive, so the status is checked before the
        // body is read.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            return null;
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Data URL (<c>data:image/jpeg;base64,…</c>) de un archivo (p. ej. portada del curso),
    /// usable directamente en un &lt;img src=…&gt;. Autenticado igual que
    /// <see cref="DownloadBytesAsync"/>; null si está vacío o la descarga falla.
    /// </summary>
    public async Task<string?> GetDataUrlAsync(string pathOrUrl, CancellationToken ct = default)
    {
        var url = ResolveUrl(pathOrUrl);
        if (url == null) return null;
        _settings.EnsureAllowedEndpoint(url);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (RequiresAuth(url))
            MobileApiHeaders.Apply(request, _auth.Token);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            return null;
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        if (bytes.Length == 0)
            return null;
        // The Content-Type header wins, and the extension guess applies only when it is missing. A
        // path containing "/portada" served as octet-stream is labelled JPEG so the image still
        // renders.
        var mime = response.Content.Headers.ContentType?.MediaType ?? GuessMime(pathOrUrl);
        if (mime == "application/octet-stream" && (pathOrUrl?.Contains("/portada", StringComparison.OrdinalIgnoreCase) ?? false))
            mime = "image/jpeg";
        return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
    }

    /// <summary>
    /// Descarga con JWT y devuelve la ruta en caché local.
    /// </summary>
    public async Task<string?> DownloadAuthenticatedAsync(string pathOrUrl, string? suggestedName = null, CancellationToken ct = default)
    {
        var url = ResolveUrl(pathOrUrl);
        if (url == null) return null;
        _settings.EnsureAllowedEndpoint(url);

        // The extension comes from the URL path, ignoring any query string: ".../file.pdf?x=1"
        // yields ".pdf", and a path without one gets ".bin".
        var ext = Path.GetExtension(new Uri(url).AbsolutePath);
        if (string.IsNullOrEmpty(ext)) ext = ".bin";
        // The name comes from suggestedName, not the URL, so two downloads with the same suggested
        // name and extension share one cache file, which File.Create truncates.
        var fileName = SanitizeFileName(suggestedName ?? "archivo") + ext;
        var localPath = Path.Combine(FileSystem.CacheDirectory, "downloads", fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (RequiresAuth(url))
            MobileApiHeaders.Apply(request, _auth.Token);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            return null;
        // A ".bin" name becomes ".pdf" when the server labels the body as PDF; other types keep
        // ".bin".
        if (ext == ".bin" && response.Content.Headers.ContentType?.MediaType == "application/pdf")
            localPath = Path.ChangeExtension(localPath, ".pdf");

        await using var fs = File.Create(localPath);
        await response.Content.CopyToAsync(fs, ct);
        return localPath;
    }

    /// <summary>
    /// Descarga con JWT y guarda siempre en la carpeta Descargas del dispositivo.
    /// </summary>
    public async Task<(bool Success, string? SavedPath, string? Error)> SaveToDownloadsAsync(
        string pathOrUrl,
        string? suggestedName = null,
        CancellationToken ct = default)
    {
        // Reports errors through the tuple instead of throwing. The error text is user-facing, and
        // SavedPath holds the cache path when only the MediaStore step failed.
        var localPath = await DownloadAuthenticatedAsync(pathOrUrl, suggestedName, ct);
        if (localPath == null)
        {
            return (false, null, "No se pudo descargar el archivo. Verifica tu conexión e intenta de nuevo.");
        }

        var fileName = Path.GetFileName(localPath);
        try
        {
            // On success, SavedPath is the display name returned by the MediaStore step, not a
            // filesystem path.
            var saved = await PlatformSaveToDownloadsAsync(localPath, fileName, ct);
            if (saved == null)
            {
                return (false, localPath, "No se pudo guardar en la carpeta Descargas.");
            }

            ShowDownloadSuccessToast(fileName);
            return (true, saved, null);
        }
        catch (Exception ex)
        {
            return (false, localPath, ex.Message);
        }
    }

    /// <summary>
    /// Guarda en Descargas; si falla, descarga a caché y abre el archivo.
    /// </summary>
    public async Task<bool> OpenAuthenticatedAsync(string pathOrUrl, string? suggestedName = null)
    {
        // If saving fails for any reason, the file is downloaded again to the cache and handed to
        // the launcher; false only when that second download also fails.
        var (ok, _, _) = await SaveToDownloadsAsync(pathOrUrl, suggestedName);
        if (!ok)
        {
            var localPath = await DownloadAuthenticatedAsync(pathOrUrl, suggestedName);
            if (localPath == null) return false;
            await Launcher.Default.OpenAsync(new OpenFileRequest(suggestedName ?? "Archivo", new ReadOnlyFile(localPath)));
            return true;
        }

        return ok;
    }

    private static Task<string?> PlatformSaveToDownloadsAsync(string localPath, string fileName, CancellationToken ct)
        => SaveToDownloadsAndroidAsync(localPath, fileName, ct);

    /// <summary>
    /// Guarda en la carpeta Descargas mediante MediaStore; null si no se pudo crear la entrada.
    /// </summary>
    private static async Task<string?> SaveToDownloadsAndroidAsync(string localPath, string fileName, CancellationToken ct)
    {
        // Falls back to the application context when no activity is current.
        var context = Platform.CurrentActivity ?? global::Android.App.Application.Context;
        var mime = GuessMime(fileName);
        var values = new ContentValues();
        values.Put("_display_name", fileName);
        values.Put("mime_type", mime);
        // MediaStore columns; relative_path places the entry under the shared Downloads directory.
        values.Put("relative_path", global::Android.OS.Environment.DirectoryDownloads);

        var resolver = context.ContentResolver!;
        var collection = MediaStore.Downloads.ExternalContentUri!;
        // Insert returning null is reported to the caller as a Downloads failure.
        var uri = resolver.Insert(collection, values);
        if (uri == null)
        {
            return null;
        }

        // The cached copy stays in place after its bytes are copied into the MediaStore entry.
        await using var input = File.OpenRead(localPath);
        await using var output = resolver.OpenOutputStream(uri);
        await input.CopyToAsync(output!, ct);
        return fileName;
    }

    private static Task<string?> SaveToDownloadsFallbackAsync(string localPath, string fileName)
    {
        var downloadsDir = Path.Combine(FileSystem.AppDataDirectory, "Downloads");
        Directory.CreateDirectory(downloadsDir);
        var destPath = Path.Combine(downloadsDir, fileName);
        File.Copy(localPath, destPath, overwrite: true);
        return Task.FromResult<string?>(destPath);
    }

    private static void ShowDownloadSuccessToast(string fileName)
    {
        var context = Platform.CurrentActivity ?? global::Android.App.Application.Context;
        // Posted to the main thread without waiting, so the caller returns before the toast shows.
        MainThread.BeginInvokeOnMainThread(() =>
            Toast.MakeText(context, $"Guardado en Descargas: {fileName}", ToastLength.Long)?.Show());
    }

    /// <summary>
    /// True for any URL containing /api/v1/, whatever its host, or starting with BaseUrl, compared
    /// without regard to case.
    /// </summary>
    private bool RequiresAuth(string url) =>
        IsApiUrl(url) || url.StartsWith(_settings.BaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    private static bool IsApiUrl(string url) =>
        url.Contains("/api/v1/", StringComparison.OrdinalIgnoreCase);

    private string? ResolveUrl(string? pathOrUrl)
    {
        // Absolute URLs starting with "http" pass unchanged. Relative ones are joined to BaseUrl
        // with exactly one slash, so "uploads/a.pdf" and "/uploads/a.pdf" both become BaseUrl
        // without its trailing slash plus "/uploads/a.pdf".
        if (string.IsNullOrWhiteSpace(pathOrUrl)) return null;
        if (pathOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return pathOrUrl;
        var baseUrl = _settings.BaseUrl.TrimEnd('/');
        return pathOrUrl.StartsWith('/') ? baseUrl + pathOrUrl : $"{baseUrl}/{pathOrUrl}";
    }

    private static string SanitizeFileName(string name)
    {
        // Replaces each invalid file-name character with '_' and keeps at most 80 characters; the
        // caller appends the extension afterwards.
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Length > 80 ? name[..80] : name;
    }

    private static string GuessMime(string? path)
    {
        // Maps by lowercased extension only; an unknown or missing extension gives
        // application/octet-stream.
        var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return ext switch
        {
            ".pdf" => "application/pdf",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".sql" => "application/sql",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Converts an absolute local path into a file URI string.
    /// </summary>
    public string ToFileUri(string localPath) => new Uri(localPath).AbsoluteUri;
}

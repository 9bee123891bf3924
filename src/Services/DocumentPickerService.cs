/*
 * Lets the user pick a PDF, JPEG or PNG, reads it fully into memory and returns its bytes with a
 * file name and MIME type derived from the content. PickDocAsync opens the platform picker on the
 * main thread and enforces the size bounds. It then passes the bytes to InferExtension, whose
 * result drives both EnsureFileName and MimeForExtension. Failures surface as
 * InvalidOperationException with a user-facing message; a cancelled pick returns null.
 */
namespace telmerix.Services;

/// <summary>Documento seleccionado: bytes listos para multipart + nombre/MIME detectados.</summary>
public sealed class PickedDocument
{
    public PickedDocument(string fileName, string contentType, byte[] bytes)
    {
        FileName = fileName;
        ContentType = contentType;
        Bytes = bytes;
    }

    public string FileName { get; }
    public string ContentType { get; }
    public byte[] Bytes { get; }
}

/// <summary>
/// Selector de documentos en Android (PDF, JPEG, PNG) con límite de 5 MB y validación de bytes.
/// </summary>
public class DocumentPickerService
{
    /// <summary>
    /// 5,242,880 bytes: a file of exactly this size is accepted, and one byte more is rejected.
    /// </summary>
    public const int MaxBytes = 5 * 1024 * 1024;

    private static readonly FilePickerFileType DocTypes = new(
        new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.Android, new[] { "application/pdf", "image/jpeg", "image/png", "image/*" } },
            { DevicePlatform.WinUI, new[] { ".pdf", ".jpg", ".jpeg", ".png" } }
        });

    /// <summary>
    /// Abre el selector, lee el archivo (máx. 5 MB) y devuelve los bytes junto con
    /// nombre y MIME detectados por firma de archivo — no se confía en la extensión
    /// que envía el selector (que a veces llega como .content o "document").
    /// </summary>
    public async Task<PickedDocument?> PickDocAsync(string title, CancellationToken ct = default)
    {
        FileResult? result;
        try
        {
            // Any failure opening the picker is rethrown as InvalidOperationException with the
            // original as InnerException.
            result = await MainThread.InvokeOnMainThreadAsync(() =>
                FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = title,
                    FileTypes = DocTypes
                }));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("No se pudo abrir el selector de archivos. Intente de nuevo.", ex);
        }

        if (result == null)
        {
            return null;
        }

        await using var stream = await result.OpenReadAsync();
        using var ms = new MemoryStream();
        // The whole file is buffered before the size check, and ct cancels only this copy, not the
        // picker.
        await stream.CopyToAsync(ms, ct);
        var bytes = ms.ToArray();
        if (bytes.Length == 0) throw new InvalidOperationException("El archivo está vacío.");
        if (bytes.Length > MaxBytes) throw new InvalidOperationException("El archivo supera el límite de 5 MB.");

        var ext = InferExtension(result.FileName, result.ContentType, bytes);
        var fileName = EnsureFileName(result.FileName, ext);
        var contentType = MimeForExtension(ext);

        return new PickedDocument(fileName, contentType, bytes);
    }

    private static string InferExtension(string? fileName, string? contentType, byte[] bytes)
    {
        // Three sources are tried in order, and each is trusted only if the leading bytes agree:
        // the name's extension, then the reported content type, then the signatures alone. For
        // example, a PNG named "scan.content" reported as application/octet-stream fails the first
        // two and comes back as ".png"; ".jpeg" becomes ".jpg".
        var rawExt = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        if (rawExt is ".pdf" or ".jpg" or ".jpeg" or ".png")
        {
            if (MagicMatches(bytes, rawExt)) return rawExt == ".jpeg" ? ".jpg" : rawExt;
        }

        // Parameters after ';', such as a charset, are dropped before matching.
        var ct = (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
        string? fromCt = ct switch
        {
            "application/pdf" => ".pdf",
            "image/jpeg" or "image/jpg" => ".jpg",
            "image/png" => ".png",
            _ => null
        };
        if (!string.IsNullOrEmpty(fromCt) && MagicMatches(bytes, fromCt)) return fromCt;

        if (MagicMatches(bytes, ".pdf")) return ".pdf";
        if (MagicMatches(bytes, ".jpg")) return ".jpg";
        if (MagicMatches(bytes, ".png")) return ".png";

        throw new InvalidOperationException("Formato no permitido. Use PDF, JPG o PNG.");
    }

    /// <summary>
    /// Compares fixed leading-byte signatures of 4, 3 and 8 bytes; shorter data or an unlisted
    /// extension gives false.
    /// </summary>
    private static bool MagicMatches(byte[] data, string ext) => ext switch
    {
        ".pdf" => data.Length >= 4 && data[0] == 0x25 && data[1] == 0x50 && data[2] == 0x44 && data[3] == 0x46, // %PDF
        ".jpg" or ".jpeg" => data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF,
        ".png" => data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47
                  && data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A,
        _ => false
    };

    private static string EnsureFileName(string? name, string ext)
    {
        // Keeps only the last path segment. A blank name, "content" or "document" becomes
        // "documento" plus ext, and a name without an extension gets ext appended, so "scan" with
        // ".pdf" gives "scan.pdf"; a name that already has an extension is kept unchanged.
        var clean = Path.GetFileName(name ?? "");
        if (string.IsNullOrWhiteSpace(clean) || clean is "content" or "document")
            return "documento" + ext;
        return string.IsNullOrEmpty(Path.GetExtension(clean)) ? clean + ext : clean;
    }

    private static string MimeForExtension(string ext) => ext switch
    {
        ".pdf" => "application/pdf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        _ => "application/octet-stream"
    };
}

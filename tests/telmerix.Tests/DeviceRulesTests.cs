/*
 * Exercises two device-side services straight from the app's container, without rendering pages:
 * the document picker and the file downloader. The picker is fed by files placed in the device
 * folder's Picker directory, and the downloader resolves paths against the harness server's base
 * URL.
 */
using telmerix.Services;

namespace telmerix.Tests;

/// <summary>Rules that run on the device: the picker's type detection and the download URLs.</summary>
public class DeviceRulesTests : IAsyncLifetime
{
    private AppHarness h = null!;

    public async Task InitializeAsync() => h = await AppHarness.StartAsync();

    public async Task DisposeAsync() => await h.DisposeAsync();

    /// <summary>
    /// Empties the Picker folder and leaves exactly one file in it, so the next pick returns that
    /// file.
    /// </summary>
    private void Pick(string name, byte[] bytes)
    {
        var dir = Directory.CreateDirectory(Path.Combine(h.DeviceDir, "Picker")).FullName;
        foreach (var f in Directory.GetFiles(dir)) File.Delete(f);
        File.WriteAllBytes(Path.Combine(dir, name), bytes);
    }

    [Fact]
    public async Task Picked_files_are_typed_by_their_signature_not_their_name()
    {
        var picker = h.Get<DocumentPickerService>();
        // With no file available the pick returns null, as for a cancelled dialog.
        Assert.Null(await picker.PickDocAsync("Documento"));

        // The picker types these bytes as PNG despite the .pdf name: the name is kept, but the
        // content type comes from the bytes.
        Pick("foto.pdf", [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1]);
        var png = await picker.PickDocAsync("Documento");
        Assert.Equal(("foto.pdf", "image/png"), (png!.FileName, png.ContentType));

        // A file without an extension is named documento.pdf, even though the label passed is x.
        Pick("content", "%PDF-1.4"u8.ToArray());
        var pdf = await picker.PickDocAsync("x");
        Assert.Equal(("documento.pdf", "application/pdf"), (pdf!.FileName, pdf.ContentType));

        Pick("notas.txt", "hola"u8.ToArray());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => picker.PickDocAsync("x"));
        Assert.Equal("Formato no permitido. Use PDF, JPG o PNG.", ex.Message);

        // An empty file is refused too, even with a .pdf name.
        Pick("vacio.pdf", []);
        await Assert.ThrowsAsync<InvalidOperationException>(() => picker.PickDocAsync("x"));
    }

    [Fact]
    public async Task Download_paths_resolve_against_the_server_base_url_with_the_client_key()
    {
        var downloads = h.Get<FileDownloadService>();
        // A path with or without a leading slash, or a full URL, must all fetch the same bytes; a
        // 404 and a blank path both give null.
        var conBarra = await downloads.DownloadBytesAsync("/api/v1/legal/terminos");
        var sinBarra = await downloads.DownloadBytesAsync("api/v1/legal/terminos");
        Assert.Contains("Términos y condiciones", System.Text.Encoding.UTF8.GetString(conBarra!));
        Assert.Equal(conBarra, sinBarra);
        Assert.Equal(conBarra, await downloads.DownloadBytesAsync(h.BaseUrl + "/api/v1/legal/terminos"));
        Assert.Null(await downloads.DownloadBytesAsync("/api/v1/legal/no-existe"));
        Assert.Null(await downloads.DownloadBytesAsync("  "));
    }
}

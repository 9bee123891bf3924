/*
 * Drives the profile page, the profile editor, the teacher application and the admin review
 * against an AppHarness whose in-memory Store holds the seeded users and is read back to check
 * what each page saved. Each test signs in through the harness, renders one page component, and
 * drives it with change, click and upload events. It then waits for an alert or markup before
 * asserting, because the pages update after asynchronous calls. File picks are served from files
 * written into a Picker folder under the harness device directory, and downloads are read back
 * from its Download folder.
 */
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components.Forms;
using telmerix.Components.Pages;
using telmerix.Components.Pages.Admin;
using telmerix.Services;
using ZenvaRio.Api;

namespace telmerix.Tests;

/// <summary>The profile, its editor, the teacher application and its review.</summary>
public class ProfileTests : IAsyncLifetime
{
    /// <summary>
    /// Fixed bytes used for every successful picture or document upload and stored picture; tests
    /// compare stored bytes against it, and it is far below every size limit checked here.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 7];
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs, which is why the field starts with
    /// the null-forgiving initializer.
    /// </summary>
    private AppHarness h = null!;

    /// <summary>
    /// xUnit creates a new instance and calls this before each test, so every test gets its own
    /// harness and store, and DisposeAsync tears it down afterwards.
    /// </summary>
    public async Task InitializeAsync() => h = await AppHarness.StartAsync();

    public async Task DisposeAsync() => await h.DisposeAsync();

    /// <summary>
    /// Matches on a text fragment, not the whole label, and returns the first hit; First throws
    /// when no button matches, which fails the test at that step.
    /// </summary>
    private static IElement Boton<T>(IRenderedComponent<T> cut, string texto) where T : Microsoft.AspNetCore.Components.IComponent
        => cut.FindAll("button").First(b => b.TextContent.Contains(texto));

    /// <summary>
    /// Looked up on each access so it reflects the store's current object; Single throws if the
    /// user is missing, which matters once the account has been deleted.
    /// </summary>
    private Usuario Estudiante => h.Store.Usuarios.Single(u => u.Username == "estudiante");

    [Fact]
    public async Task The_profile_shows_the_user_data_statistics_activity_and_pictures()
    {
        // Builds the state directly in the store before signing in: one enrolled course, and a
        // second course whose module holds one evaluation attempted with 80. Modulos.Single relies
        // on that second course being the only one that creates a module.
        var c = h.Curso("Química");
        h.Inscribir(c);
        h.Curso("Física", "Movimiento");
        h.Intento(h.Evaluacion(h.Store.Modulos.Single(), "Cinemática", "x"), 80);
        Estudiante.Descripcion = "Me gusta la ciencia.";
        Estudiante.Foto = new Archivo(Png, "image/png", "yo.png");
        Estudiante.Banner = new Archivo(Png, "image/png", "banner.png");
        await h.LoginAsync("estudiante", "Estudiante123!");

        var cut = h.Ctx.Render<Perfil>();
        // Waits because the page loads the profile asynchronously; the same data URL is expected
        // for avatar and banner since both hold the Png bytes.
        cut.WaitForAssertion(() => Assert.Equal("data:image/png;base64,iVBORw0KGgoH", cut.Find("img.pe-perfil-avatar").GetAttribute("src")));
        Assert.Contains("Elena Estudiante", cut.Find(".pe-perfil-info").TextContent);
        Assert.Equal("@estudiante", cut.Find(".pe-username").TextContent);
        Assert.Equal("estudiante", cut.Find(".pe-perfil-info .pe-badge").TextContent);
        Assert.Contains("Me gusta la ciencia.", cut.Markup);
        Assert.Contains("data:image/png;base64,iVBORw0KGgoH", cut.Find(".pe-perfil-banner").InnerHtml);
        // Statistic values in page order; with one enrollment and one attempt set up above, the
        // first two read 1 and the third 0.
        Assert.Equal(["1", "1", "0"], cut.FindAll(".pe-stat-val").Select(e => e.TextContent));
        // The attempt was made after the enrollment yet is listed first, so activity runs from the
        // latest action back.
        Assert.Collection(cut.FindAll(".pe-activity-item"),
            a => Assert.StartsWith("Rendiste Cinemática", a.TextContent.Trim()),
            a => Assert.StartsWith("Inscripción en Química", a.TextContent.Trim()));
    }

    [Fact]
    public async Task Editing_the_profile_saves_data_pictures_email_password_and_deletes_the_account()
    {
        await h.LoginAsync("estudiante", "Estudiante123!");
        var cut = h.Ctx.Render<PerfilEditar>();
        // Finds the wrapper whose label text equals the given text exactly, then its input or
        // textarea; a missing control surfaces as a null dereference because of the null-forgiving
        // operator.
        IElement Campo(string etiqueta) => cut.FindAll(".mb-2, .mb-3").First(d => d.QuerySelector("label")?.TextContent == etiqueta).QuerySelector("input, textarea")!;
        // Waiting for the first name confirms the form was filled from the loaded profile before
        // any field is changed.
        cut.WaitForAssertion(() => Assert.Equal("Elena", Campo("Nombre").GetAttribute("value")));

        Campo("Ciudad").ChangeAndWait("Cusco");
        Campo("LinkedIn").ChangeAndWait("https://linkedin.com/in/elena");
        cut.Find("select").ChangeAndWait("privado");
        Boton(cut, "Guardar perfil").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("Perfil actualizado.", cut.Find(".pe-alert-success").TextContent));
        // Social links are stored in a dictionary keyed by lowercase network name, so the link
        // field lands under that key.
        Assert.Equal(("Cusco", "privado", "https://linkedin.com/in/elena"), (Estudiante.Ciudad, Estudiante.Visibilidad, Estudiante.RedesSociales!["linkedin"]));

        // The first InputFile on the page is the avatar and the second the banner; the indexes
        // follow render order.
        cut.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromBinary(Png, "yo.png", contentType: "image/png"));
        cut.WaitForAssertion(() => Assert.Equal("Avatar actualizado.", cut.Find(".pe-alert-success").TextContent));
        Assert.Equal("data:image/png;base64,iVBORw0KGgoH", cut.Find("img.pe-perfil-avatar").GetAttribute("src"));
        cut.FindComponents<InputFile>()[1].UploadFiles(InputFileContent.CreateFromBinary(Png, "banner.png", contentType: "image/png"));
        cut.WaitForAssertion(() => Assert.Equal("Banner actualizado.", cut.Find(".pe-alert-success").TextContent));
        Assert.Equal(Png, Estudiante.Banner!.Bytes);
        Boton(cut, "Quitar avatar").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("Avatar eliminado.", cut.Find(".pe-alert-success").TextContent));
        Boton(cut, "Quitar banner").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("Banner eliminado.", cut.Find(".pe-alert-success").TextContent));
        Assert.Equal((null, null), (Estudiante.Foto, Estudiante.Banner));
        // 6 << 20 is 6 MiB, over the avatar's 5 MB limit; the 9 << 20 upload below is 9 MiB, over
        // the banner's 8 MB limit.
        cut.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromBinary(new byte[6 << 20], "grande.png", contentType: "image/png"));
        cut.WaitForAssertion(() => Assert.Equal("La imagen supera el límite de 5 MB.", cut.Find(".pe-alert-danger").TextContent));
        cut.FindComponents<InputFile>()[1].UploadFiles(InputFileContent.CreateFromBinary(new byte[9 << 20], "grande.png", contentType: "image/png"));
        cut.WaitForAssertion(() => Assert.Equal("La imagen supera el límite de 8 MB.", cut.Find(".pe-alert-danger").TextContent));
        // Both rejected uploads leave the pictures unset after they were removed above.
        Assert.Equal((null, null), (Estudiante.Foto, Estudiante.Banner));
        cut.FindComponents<InputFile>()[1].UploadFiles(InputFileContent.CreateFromBinary(Png, "banner.png", contentType: "image/png"));
        cut.WaitForAssertion(() => Assert.Equal("Banner actualizado.", cut.Find(".pe-alert-success").TextContent));
        // A later successful upload clears the earlier error alert.
        Assert.Empty(cut.FindAll(".pe-alert-danger"));

        Campo("Nuevo correo").ChangeAndWait("elena@nuevo.pe");
        Campo("Contraseña actual").ChangeAndWait("mala");
        Boton(cut, "Solicitar cambio de correo").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("La contraseña actual es incorrecta.", cut.Find(".pe-alert-danger").TextContent));
        Campo("Contraseña actual").ChangeAndWait("Estudiante123!");
        Boton(cut, "Solicitar cambio de correo").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("elena@nuevo.pe", cut.FindAll(".pe-alert-success").Last().TextContent));
        // The confirmation mail goes to the new address, found by its To header and subject text.
        Assert.Contains(h.Mails(), m => m.StartsWith("To: elena@nuevo.pe") && m.Contains("Confirma tu nuevo correo"));

        // Fills the current-password input, then the first new-password input as the new value and
        // the second as its confirmation, and submits.
        void Password(string actual, string nueva, string confirmar)
        {
            cut.FindAll("input[autocomplete=current-password]")[0].ChangeAndWait(actual);
            cut.FindAll("input[autocomplete=new-password]")[0].ChangeAndWait(nueva);
            cut.FindAll("input[autocomplete=new-password]")[1].ChangeAndWait(confirmar);
            Boton(cut, "Actualizar contraseña").ClickAndWait();
        }
        // Each call breaks one rule: mismatch, fewer than 8 characters, no letter, no digit. These
        // alerts are asserted right after the click, while the wrong current password below needs
        // a wait.
        Password("Estudiante123!", "abc12345", "abc1234");
        Assert.Equal("La confirmación no coincide.", cut.Find(".pe-alert-danger").TextContent);
        Password("Estudiante123!", "abc123", "abc123");
        Assert.Equal("La contraseña debe tener al menos 8 caracteres.", cut.Find(".pe-alert-danger").TextContent);
        Password("Estudiante123!", "12345678", "12345678");
        Assert.Equal("La contraseña debe incluir al menos una letra.", cut.Find(".pe-alert-danger").TextContent);
        Password("Estudiante123!", "abcdefgh", "abcdefgh");
        Assert.Equal("La contraseña debe incluir al menos un número.", cut.Find(".pe-alert-danger").TextContent);
        Password("Otra1234", "Nueva2026", "Nueva2026");
        cut.WaitForAssertion(() => Assert.Equal("La contraseña actual es incorrecta.", cut.Find(".pe-alert-danger").TextContent));
        Password("Estudiante123!", "Nueva2026", "Nueva2026");
        cut.WaitForAssertion(() => Assert.Equal("Contraseña actualizada.", cut.FindAll(".pe-alert-success").Last().TextContent));
        // Signing in with the new password shows the change was stored.
        await h.LoginAsync("estudiante", "Nueva2026");

        // The last password input on the page is the one confirming account deletion.
        cut.FindAll("input[type=password]").Last().ChangeAndWait("Nueva2026");
        Boton(cut, "Eliminar mi cuenta").ClickAndWait();
        cut.WaitForAssertion(() => Assert.EndsWith("/login", h.Nav.Uri));
        Assert.False(h.Get<AuthService>().IsAuthenticated);
        // Once the account is gone, the same credentials are refused with an ApiException.
        await Assert.ThrowsAsync<ApiException>(() => h.LoginAsync("estudiante", "Nueva2026"));
    }

    /// <summary>
    /// Empties the Picker folder under the device directory and writes the given files into it;
    /// with no arguments the folder stays empty, so the next pick finds nothing.
    /// </summary>
    private void Picker(params (string Nombre, byte[] Bytes)[] archivos)
    {
        var dir = Directory.CreateDirectory(Path.Combine(h.DeviceDir, "Picker")).FullName;
        foreach (var f in Directory.GetFiles(dir)) File.Delete(f);
        foreach (var (nombre, bytes) in archivos) File.WriteAllBytes(Path.Combine(dir, nombre), bytes);
    }

    [Fact]
    public async Task A_student_sends_a_teacher_application_with_picked_documents()
    {
        await h.LoginAsync("estudiante", "Estudiante123!");
        var cut = h.Ctx.Render<telmerix.Components.Pages.SolicitudDocente>();
        cut.WaitForAssertion(() => Boton(cut, "Enviar solicitud"));
        // Typed into the page's inputs by position, so this array must follow the form's field
        // order.
        string[] datos = ["Elena Estudiante", "0102030405", "elena@colegio.edu.ec", "0999999999", "Química", "Universidad Central", "MIN-123"];
        for (var i = 0; i < datos.Length; i++) cut.FindAll("input")[i].ChangeAndWait(datos[i]);

        Boton(cut, "Enviar solicitud").ClickAndWait();
        // Sending without both documents is refused with an alert.
        Assert.Equal("Debes adjuntar ambos documentos (MINEDUC y copia de cédula).", cut.Find(".pe-alert").TextContent);

        // With nothing to pick, the button becomes enabled again and no check mark appears, so
        // nothing is attached.
        Picker();
        cut.FindAll("button.pe-btn-outline")[0].ClickAndWait();
        cut.WaitForAssertion(() => Assert.False(cut.FindAll("button.pe-btn-outline")[0].HasAttribute("disabled")));
        Assert.DoesNotContain("bi-check-circle", cut.Markup);

        Picker(("notas.txt", "hola"u8.ToArray()));
        cut.FindAll("button.pe-btn-outline")[0].ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("Formato no permitido. Use PDF, JPG o PNG.", cut.Find(".pe-alert").TextContent));

        // Among the outline buttons, index 0 picks the registry document and index 1 the identity
        // copy.
        Picker(("titulo.pdf", "%PDF-1.4 mineduc"u8.ToArray()));
        cut.FindAll("button.pe-btn-outline")[0].ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("titulo.pdf", cut.Markup));
        Picker(("cedula.png", Png));
        cut.FindAll("button.pe-btn-outline")[1].ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("cedula.png", cut.Markup));
        Boton(cut, "Enviar solicitud").ClickAndWait();

        // After sending, the form gives way to the pending status and no primary button remains.
        cut.WaitForAssertion(() => Assert.Contains("pendiente", cut.Find(".pe-glass-card strong").TextContent));
        Assert.Empty(cut.FindAll("button.pe-btn-primary"));
        var sol = h.Store.Solicitudes.Single();
        // The stored data uses snake_case keys, and the identity file keeps the content type of
        // the picked file.
        Assert.Equal(("MIN-123", "image/png"), (sol.Datos["numero_registro_mineduc"], sol.ArchivoCedula.ContentType));
    }

    [Fact]
    public async Task The_admin_reviews_applications_and_an_approved_applicant_signs_in_as_teacher()
    {
        // Ids come from the store's current count, so the first application added gets 1 and the
        // second 2; id 1 appears in the downloaded file name below.
        ZenvaRio.Api.SolicitudDocente Solicitud(Usuario u, string nombre) => new()
        {
            Id = h.Store.Solicitudes.Count + 1, UsuarioId = u.Id,
            Datos = new() { ["nombres_completos"] = nombre, ["cedula"] = "1", ["email_institucional"] = "a@b.ec", ["telefono"] = "2",
                ["especialidad"] = "Física", ["institucion_titulo"] = "UCE", ["numero_registro_mineduc"] = "MIN-9" },
            ArchivoMineduc = new Archivo("%PDF-1.4"u8.ToArray(), "application/pdf", "titulo.pdf"),
            ArchivoCedula = new Archivo(Png, "image/png", "cedula.png")
        };
        var otro = h.Store.AddUsuario("otro", "Otro2026!", "Omar", "Ortiz", "omar@correo.pe", 1);
        h.Store.Solicitudes.Add(Solicitud(Estudiante, "Elena Estudiante"));
        h.Store.Solicitudes.Add(Solicitud(otro, "Omar Ortiz"));
        await h.LoginAsync("admin", "Admin123!");

        var cut = h.Ctx.Render<ValidacionDocentes>();
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".pe-solicitud").Count));
        // Opens the detail of one applicant through the button inside its list entry.
        cut.FindAll(".pe-solicitud").Single(x => x.TextContent.Contains("Elena")).QuerySelector("button")!.ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("Elena Estudiante", cut.Find(".pe-solicitud-detalle").TextContent));
        Assert.Contains("MIN-9", cut.Find(".pe-solicitud-detalle").TextContent);
        Boton(cut, "Copia de cédula").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("Documento guardado en Descargas.", cut.Find(".pe-alert-success").TextContent));
        // The document is written as solicitud-{id}-cedula.png under the device's Download folder.
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(h.DeviceDir, "Download", "solicitud-1-cedula.png")));

        cut.Find(".pe-solicitud-detalle textarea").ChangeAndWait("Documentos en regla");
        Boton(cut, "Aprobar").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("Solicitud aprobada.", cut.Find(".pe-alert-success").TextContent));
        // Approving removes the entry from the list as currently filtered.
        Assert.Single(cut.FindAll(".pe-solicitud"));
        cut.Find(".pe-solicitud button").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("Omar Ortiz", cut.Find(".pe-solicitud-detalle").TextContent));
        Boton(cut, "Rechazar").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("Solicitud rechazada.", cut.Find(".pe-alert-success").TextContent));

        // Switching the filter to approved brings the approved application back into the list.
        cut.Find("select").ChangeAndWait("aprobada");
        cut.WaitForAssertion(() => Assert.Contains("Elena Estudiante", cut.Find(".pe-solicitud").TextContent));
        // The observation typed before approving is stored with that application.
        Assert.Equal(("aprobada", "Documentos en regla", "rechazada"), (h.Store.Solicitudes[0].Estado, h.Store.Solicitudes[0].Observaciones, h.Store.Solicitudes[1].Estado));
        // Signing in again reloads the user, who now carries the teacher role.
        await h.LoginAsync("estudiante", "Estudiante123!");
        Assert.True(h.Get<AuthService>().EsDocente);
    }
}

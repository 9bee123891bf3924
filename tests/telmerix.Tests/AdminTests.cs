/*
 * Drives the administration pages end to end. Each test gets a fresh AppHarness logged in as
 * admin, renders a page through the harness's bUnit context, changes inputs and clicks buttons
 * with the waiting helpers, then checks the markup against the harness's store, its outbox or
 * files under its folder. Some tests call ZenvaRioApi directly, or point ApiSettings at an address
 * where nothing listens to see how a page reports a failed connection. Order matters within a
 * test: store edits and logins come before the render that must see them, and a test logs in again
 * before a step that needs another user.
 */
using AngleSharp.Dom;
using telmerix.Components.Pages;
using telmerix.Components.Pages.Admin;
using telmerix.Services;

namespace telmerix.Tests;

/// <summary>Administration: the admin panel, users, roles, permissions, SMTP and the local network.</summary>
public class AdminTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync; xUnit builds a new instance for each test, so no harness, store
    /// or session is shared between tests.
    /// </summary>
    private AppHarness h = null!;

    public async Task InitializeAsync()
    {
        h = await AppHarness.StartAsync();
        // Every test starts as admin; a test that needs other permissions or another user logs in
        // again.
        await h.LoginAsync("admin", "Admin123!");
    }

    public async Task DisposeAsync() => await h.DisposeAsync();

    /// <summary>
    /// A substring match that takes the first button in document order, so a longer label
    /// containing texto would also match. First throws when nothing matches, which lets
    /// WaitForAssertion use this call as a wait until the button appears.
    /// </summary>
    private static IElement Boton<T>(IRenderedComponent<T> cut, string texto) where T : Microsoft.AspNetCore.Components.IComponent
        => cut.FindAll("button").First(b => b.TextContent.Contains(texto));

    [Fact]
    public async Task The_admin_panel_counts_users_and_shows_the_cards_its_permissions_allow()
    {
        // The user is switched off before rendering so that the two counts differ: the expected
        // pair is 3 and then 2, three users with one of them inactive.
        h.Store.Usuarios[1].Activo = false;
        var cut = h.Ctx.Render<Dashboard>();
        cut.WaitForAssertion(() => Assert.Equal(["3", "2"], cut.FindAll(".pe-mini-val").Select(e => e.TextContent.Trim())));
        // Assert.Equal on sequences also checks order, so the cards must appear exactly in this
        // order.
        string[] tarjetas = ["/admin/usuarios", "/admin/roles", "/admin/permisos", "/admin/configuraciones", "/admin/validacion-docentes", "/admin/ia", "/certificados/verificar", "/ajustes"];
        Assert.Equal(tarjetas, cut.FindAll("a.pe-path-card").Select(a => a.GetAttribute("href")));

        // Dropping roles:leer and ia:configurar from this role removes exactly the roles and AI
        // cards, leaving the others in the same order.
        h.Store.Roles[2].Permisos.RemoveAll(p => p is "ia:configurar" or "roles:leer");
        // Logging in again before the second render is what lets the reduced permission set reach
        // the page.
        await h.LoginAsync("admin", "Admin123!");
        var menos = h.Ctx.Render<Dashboard>();
        menos.WaitForAssertion(() => Assert.Equal(tarjetas.Except(["/admin/roles", "/admin/ia"]), menos.FindAll("a.pe-path-card").Select(a => a.GetAttribute("href"))));
    }

    [Fact]
    public async Task The_admin_lists_creates_and_edits_users()
    {
        var lista = h.Ctx.Render<AdminUsuarios>();
        // The seeded store holds three users.
        lista.WaitForAssertion(() => Assert.Equal(3, lista.FindAll("a.pe-glass-card").Count));

        var nuevo = h.Ctx.Render<AdminUsuarioEditar>();
        // Waiting for the three role options makes sure the roles have loaded before the form is
        // filled.
        nuevo.WaitForAssertion(() => Assert.Equal(3, nuevo.FindAll("option").Count));
        string[] datos = ["Nora", "Núñez", "nora@zenvario.local", "docente"];
        // The first four inputs are filled in order; the fourth gets "docente", a username already
        // taken, so the first save must fail with the alert checked below.
        for (var i = 0; i < datos.Length; i++) nuevo.FindAll("input")[i].ChangeAndWait(datos[i]);
        nuevo.Find("select").ChangeAndWait("2");
        nuevo.Find("input[type=password]").ChangeAndWait("Nora2026!");
        Boton(nuevo, "Guardar").ClickAndWait();
        Assert.Equal("El nombre de usuario ya está en uso.", nuevo.Find(".pe-alert").TextContent);
        nuevo.FindAll("input")[3].ChangeAndWait("nora");
        Boton(nuevo, "Guardar").ClickAndWait();
        // A successful save navigates back to the user list.
        Assert.EndsWith("/admin/usuarios", h.Nav.Uri);
        var nora = h.Store.Usuarios.Single(u => u.Username == "nora");
        // The full name is first and last name joined by a space, role 2 comes from the select,
        // and a new user is active without the checkbox being touched.
        Assert.Equal(("Nora Núñez", 2, true), (nora.NombreCompleto, nora.RolId, nora.Activo));

        var editar = h.Ctx.Render<AdminUsuarioEditar>(p => p.Add(x => x.UsuarioId, nora.Id));
        // Waiting until the username field holds "nora" means the user has loaded; changing fields
        // earlier could be overwritten by the load.
        editar.WaitForAssertion(() => Assert.Equal("nora", editar.FindAll("input")[3].GetAttribute("value")));
        editar.FindAll("input")[2].ChangeAndWait("nora@colegio.pe");
        editar.Find("select").ChangeAndWait("1");
        editar.Find("input[type=password]").ChangeAndWait("Otra2026!");
        Boton(editar, "Guardar").ClickAndWait();
        Assert.Equal(("nora@colegio.pe", 1), (nora.Email, nora.RolId));
        // Logging in with the new password shows that the password typed during editing was
        // stored.
        await h.LoginAsync("nora", "Otra2026!");

        // Back to admin, because the previous step left the session as nora.
        await h.LoginAsync("admin", "Admin123!");
        var desactivar = h.Ctx.Render<AdminUsuarioEditar>(p => p.Add(x => x.UsuarioId, nora.Id));
        desactivar.WaitForAssertion(() => Assert.Equal("nora", desactivar.FindAll("input")[3].GetAttribute("value")));
        desactivar.Find("#uActivo").ChangeAndWait(false);
        Boton(desactivar, "Guardar").ClickAndWait();
        // Once the account is inactive, its login fails with an ApiException that carries the
        // message shown to the user.
        var ex = await Assert.ThrowsAsync<ApiException>(() => h.LoginAsync("nora", "Otra2026!"));
        Assert.Equal("La cuenta está desactivada.", ex.Message);
    }

    [Fact]
    public async Task ZenvaRioApi_reads_a_role_and_deletes_a_user()
    {
        // The client comes from the app's services and makes its calls as the admin logged in
        // during setup.
        var api = h.Get<ZenvaRioApi>();
        var rol = await api.ObtenerRolAsync(2);
        Assert.Equal(("docente", true), (rol!.Nombre, rol.PermisoCodigos.Contains("evaluaciones:crear")));
        // An unknown role id gives an ApiException whose StatusCode is 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.ObtenerRolAsync(9))).StatusCode);

        await api.EliminarUsuarioAsync(3);
        Assert.DoesNotContain(h.Store.Usuarios, u => u.Id == 3);
        // Deleting user 3 succeeds, but the API refuses user 1 with 400.
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => api.EliminarUsuarioAsync(1))).StatusCode);
    }

    [Fact]
    public void Roles_show_description_system_badge_and_permission_codes()
    {
        var cut = h.Ctx.Render<AdminRoles>();
        // One card per role; the first is the student role, with its description, the system badge
        // and its codes joined by comma and space.
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll(".pe-glass-card").Count));
        var estudiante = cut.FindAll(".pe-glass-card")[0];
        Assert.Contains("Estudiante de los cursos", estudiante.TextContent);
        Assert.Contains("Sistema", estudiante.TextContent);
        Assert.Contains("cursos:leer, evaluaciones:rendir, ia.chat, ia:analisis:leer", estudiante.TextContent);
        // The second role card reports 10 permissions.
        Assert.Contains("10 permiso(s)", cut.FindAll(".pe-glass-card")[1].TextContent);
    }

    [Fact]
    public void Permissions_are_listed_and_filtered_by_module()
    {
        var cut = h.Ctx.Render<AdminPermisos>();
        // With no module filter there is one entry for each system permission in the store.
        cut.WaitForAssertion(() => Assert.Equal(h.Store.PermisosSistema.Count, cut.FindAll(".pe-permiso").Count));
        Assert.Contains("ia", cut.FindAll("option").Select(o => o.TextContent));
        // Nothing listens on port 1 of the loopback address, so the filtered request fails with
        // the connection alert; the base URL is restored before the next filter.
        h.Get<ApiSettings>().SetBaseUrl("http://127.0.0.1:1");
        cut.Find("select").ChangeAndWait("ia");
        cut.WaitForAssertion(() => Assert.Equal("No se pudo conectar con el servidor.", cut.Find(".pe-alert").TextContent));
        h.Get<ApiSettings>().SetBaseUrl(h.BaseUrl);
        cut.Find("select").ChangeAndWait("usuarios");
        cut.WaitForAssertion(() => Assert.Equal(["usuarios:crear", "usuarios:editar", "usuarios:eliminar", "usuarios:leer"], cut.FindAll(".pe-permiso code").Select(c => c.TextContent)));
        // A successful load clears the earlier connection alert.
        Assert.Empty(cut.FindAll(".pe-alert"));
    }

    [Fact]
    public void SMTP_settings_save_and_send_a_test_mail_to_the_outbox()
    {
        var cut = h.Ctx.Render<ConfigCorreo>();
        // Waits until the settings have loaded and the Probar button exists.
        cut.WaitForAssertion(() => Boton(cut, "Probar"));
        cut.Find("input[type=email]").ChangeAndWait("x");
        cut.FindAll("input[type=email]").Last().ChangeAndWait("prueba@correo.pe");
        Boton(cut, "Probar").ClickAndWait();
        // SMTP is still inactive, so the test send is refused with an error that starts with the
        // inactive notice.
        Assert.StartsWith("El envío de correo (SMTP) está inactivo.", cut.Find(".pe-alert-danger").TextContent);

        // Finds a field by the exact text of its label inside an .mb-2 or .mb-3 block and returns
        // that block's input.
        IElement Campo(string etiqueta) => cut.FindAll(".mb-2, .mb-3").First(d => d.QuerySelector("label")?.TextContent == etiqueta).QuerySelector("input")!;
        Campo("Host SMTP").ChangeAndWait("smtp.zenvario.local");
        Campo("Email remitente").ChangeAndWait("no-responder@zenvario.local");
        cut.Find("input[type=password]").ChangeAndWait("secreta");
        cut.Find("#smtpActivo").ChangeAndWait(true);
        Boton(cut, "Guardar").ClickAndWait();
        Assert.Equal("Configuración guardada.", cut.Find(".pe-alert-success").TextContent);
        Assert.Equal(("smtp.zenvario.local", "secreta", true), (h.Store.Correo.SmtpHost, h.Store.Correo.SmtpPassword, h.Store.Correo.Activo));

        Boton(cut, "Probar").ClickAndWait();
        Assert.Equal("Correo de prueba enviado a prueba@correo.pe.", cut.Find(".pe-alert-success").TextContent);
        // Port 587 was never typed here, so it comes from the saved settings; the test mail lands
        // in the harness outbox addressed to the test recipient.
        Assert.Contains(h.Mails(), m => m.StartsWith("To: prueba@correo.pe") && m.Contains("smtp.zenvario.local:587"));

        var recargada = h.Ctx.Render<ConfigCorreo>();
        recargada.WaitForAssertion(() => Assert.Equal("smtp.zenvario.local", recargada.FindAll("input")[0].GetAttribute("value")));
        // After a reload the host is shown again, but the saved password must appear nowhere in
        // the markup.
        Assert.DoesNotContain("secreta", recargada.Markup);
    }

    [Fact]
    public void The_local_network_mode_is_activated_and_deactivated()
    {
        var cut = h.Ctx.Render<RedLocal>();
        cut.WaitForAssertion(() => Assert.Contains("Inactivo", cut.Markup));
        // While inactive, the page shows a localhost address with the harness's port.
        Assert.Contains($"http://localhost:{new Uri(h.BaseUrl).Port}", cut.Markup);

        Boton(cut, "Activar LAN").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("Modo red local activado.", cut.Find(".pe-alert-success").TextContent));
        Assert.Contains("Activo", cut.Markup);
        // The mode is persisted to red-local.json in the harness folder, which is read straight
        // from disk.
        Assert.Contains("true", File.ReadAllText(Path.Combine(h.Dir, "red-local.json")));

        Boton(cut, "Desactivar LAN").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("Modo red local desactivado.", cut.Find(".pe-alert-success").TextContent));
        Assert.Contains("false", File.ReadAllText(Path.Combine(h.Dir, "red-local.json")));
    }
}

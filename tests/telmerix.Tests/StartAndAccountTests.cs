/*
 * Drives the app from start through sign-in, session restore, registration, password recovery,
 * verification mail, legal pages and server settings, against a fresh AppHarness per test. Some
 * tests navigate and render Routes so routing and redirects choose the page, while others render
 * one page directly. Restart is followed by resolving a new AuthService to see what the session
 * keeps. SetBaseUrl pointed at a port with nothing listening stands for a server that cannot be
 * reached.
 */
using System.Text.RegularExpressions;
using telmerix.Components;
using telmerix.Components.Pages;
using telmerix.Models;
using telmerix.Services;

namespace telmerix.Tests;

/// <summary>The start, sign-in, session, register, password recovery, verification, legal pages and settings.</summary>
public class StartAndAccountTests : IAsyncLifetime
{
    private AppHarness h = null!;

    public async Task InitializeAsync() => h = await AppHarness.StartAsync();

    public async Task DisposeAsync() => await h.DisposeAsync();

    /// <summary>
    /// Navigates first so Routes renders whatever that address leads to; the root default lets the
    /// app pick the start page.
    /// </summary>
    private IRenderedComponent<Routes> StartApp(string url = "/")
    {
        h.Nav.NavigateTo(url);
        return h.Ctx.Render<Routes>();
    }

    /// <summary>
    /// Expects a login form with a username-autocomplete input and a single password input.
    /// </summary>
    private static void Fill(IRenderedComponent<Routes> cut, string username, string password)
    {
        cut.Find("input[autocomplete=username]").ChangeAndWait(username);
        cut.Find("input[type=password]").ChangeAndWait(password);
        cut.Find("form").SubmitAndWait();
    }

    [Fact]
    public async Task Start_opens_login_and_with_a_stored_session_the_panel_with_the_role_tabs()
    {
        var cut = StartApp();
        cut.WaitForAssertion(() => Assert.Contains("Iniciar sesión", cut.Markup));
        // Without a stored session the root redirects to login.
        Assert.EndsWith("/login", h.Nav.Uri);

        await h.LoginAsync("estudiante", "Estudiante123!");
        // After a restart the stored session is kept, so the root now leads to the panel.
        h.Restart();
        cut = StartApp();
        cut.WaitForAssertion(() => Assert.Contains("Panel estudiante", cut.Markup));
        Assert.EndsWith("/panel", h.Nav.Uri);
        Assert.Equal(["Panel", "Cursos", "IA", "Avisos", "Perfil"], cut.FindAll(".pe-tab").Select(t => t.TextContent.Trim()));
    }

    [Theory]
    [InlineData("estudiante", "Estudiante123!", "Panel estudiante")]
    [InlineData("docente", "Docente123!", "Panel docente")]
    [InlineData("admin@zenvario.local", "Admin123!", "Gestión del sistema ZenvaRio.")]
    public void Each_role_signs_in_to_its_own_panel(string username, string password, string panel)
    {
        // The admin case signs in with an email in the username field.
        var cut = StartApp("/login");
        cut.WaitForAssertion(() => Assert.Contains("Iniciar sesión", cut.Markup));
        Fill(cut, username, password);
        cut.WaitForAssertion(() => Assert.Contains(panel, cut.Markup));
        Assert.EndsWith("/panel", h.Nav.Uri);
        Assert.Empty(cut.FindAll(".pe-alert"));
    }

    [Fact]
    public void A_wrong_password_shows_the_server_message_and_stays_on_login()
    {
        var cut = StartApp("/login");
        cut.WaitForAssertion(() => Assert.Contains("Iniciar sesión", cut.Markup));
        Fill(cut, "docente", "otra-clave");
        cut.WaitForAssertion(() => Assert.Equal("Usuario o contraseña incorrectos.", cut.Find(".pe-alert").TextContent));
        Assert.EndsWith("/login", h.Nav.Uri);
        Assert.False(h.Get<AuthService>().IsAuthenticated);

        // Loopback port 1 has nothing listening, so the same form now fails with a connection
        // message instead.
        h.Get<ApiSettings>().SetBaseUrl("http://127.0.0.1:1");
        Fill(cut, "docente", "Docente123!");
        cut.WaitForAssertion(() => Assert.Equal("No se pudo conectar con el servidor.", cut.Find(".pe-alert").TextContent));
    }

    [Fact]
    public async Task The_session_survives_a_restart_and_is_refreshed_from_the_server()
    {
        await h.LoginAsync("docente", "Docente123!");
        // Renaming the user in the store after sign-in shows that restore refreshes the user from
        // the server.
        h.Store.Usuarios.Single(u => u.Username == "docente").Nombre = "Daniel";
        h.Restart();
        var auth = h.Get<AuthService>();
        await auth.InitializeAsync();
        Assert.True(auth.IsAuthenticated);
        Assert.Equal("Daniel", auth.Usuario!.Nombre);

        // With the server unreachable the stored session is still accepted.
        h.Get<ApiSettings>().SetBaseUrl("http://127.0.0.1:1");
        h.Restart();
        auth = h.Get<AuthService>();
        await auth.InitializeAsync();
        Assert.True(auth.IsAuthenticated);

        h.Get<ApiSettings>().SetBaseUrl(h.BaseUrl);
        // Clearing the server's tokens makes the stored session invalid, so restore leaves the
        // user signed out.
        h.Store.Tokens.Clear();
        h.Restart();
        auth = h.Get<AuthService>();
        await auth.InitializeAsync();
        Assert.False(auth.IsAuthenticated);
    }

    [Fact]
    public async Task Register_creates_a_student_that_signs_in_and_refuses_a_taken_username()
    {
        var cut = h.Ctx.Render<Register>();
        Assert.NotNull(cut.Find("a[href='/legal/terminos']"));
        Assert.NotNull(cut.Find("a[href='/legal/privacidad']"));
        // Typed by position: first name, last name, username, email, password.
        string[] values = ["Rosa", "Ríos", "rosa", "rosa@correo.pe", "Rosa2026!"];
        for (var i = 0; i < values.Length; i++) cut.FindAll("input")[i].ChangeAndWait(values[i]);
        cut.Find("form").SubmitAndWait();
        cut.WaitForAssertion(() => Assert.Contains("Cuenta creada", cut.Find(".pe-alert-success").TextContent));

        await h.LoginAsync("rosa", "Rosa2026!");
        Assert.Equal("estudiante", h.Get<AuthService>().Usuario!.Rol);

        var again = h.Ctx.Render<Register>();
        // Only the email changes, so the second attempt is refused for the repeated username.
        values[3] = "otra@correo.pe";
        for (var i = 0; i < values.Length; i++) again.FindAll("input")[i].ChangeAndWait(values[i]);
        again.Find("form").SubmitAndWait();
        again.WaitForAssertion(() => Assert.Equal("El nombre de usuario ya está en uso.", again.Find(".pe-alert").TextContent));
    }

    [Fact]
    public async Task Forgot_password_mails_a_link_whose_token_sets_a_new_password()
    {
        var forgot = h.Ctx.Render<ForgotPassword>();
        forgot.Find("input").ChangeAndWait("estudiante@zenvario.local");
        forgot.Find("form").SubmitAndWait();
        forgot.WaitForAssertion(() => Assert.Contains("recibirás un enlace", forgot.Markup));
        Assert.Single(h.Mails());
        // Takes the reset link from the first mail; the token is matched as a run of word
        // characters.
        var link = Regex.Match(h.Mails()[0], @"\S+/restablecer-contrasena\?token=\w+").Value;
        Assert.NotEmpty(link);

        // A made-up token is refused; the second input holds the new password.
        h.Nav.NavigateTo("/restablecer-contrasena?token=no-existe");
        var bad = h.Ctx.Render<ResetPassword>();
        bad.FindAll("input")[1].ChangeAndWait("NuevaClave1");
        bad.Find("form").SubmitAndWait();
        bad.WaitForAssertion(() => Assert.Equal("El enlace no es válido o ha expirado.", bad.Find(".pe-alert").TextContent));

        // Navigates to the path and query of the mailed link.
        h.Nav.NavigateTo(link[link.IndexOf("/restablecer")..]);
        var reset = h.Ctx.Render<ResetPassword>();
        reset.FindAll("input")[1].ChangeAndWait("NuevaClave1");
        reset.Find("form").SubmitAndWait();
        reset.WaitForAssertion(() => Assert.Empty(reset.FindAll(".pe-alert-danger")));

        // The old password no longer signs in once the reset succeeds.
        await Assert.ThrowsAsync<ApiException>(() => h.LoginAsync("estudiante", "Estudiante123!"));
        await h.LoginAsync("estudiante", "NuevaClave1");
    }

    [Fact]
    public async Task Resend_verification_mails_the_unverified_account()
    {
        // Registering already sends one verification mail, so the resend makes two.
        await h.Get<AuthService>().RegisterAsync(new RegisterRequestDto
        { Nombre = "Luis", Username = "luis", Email = "luis@correo.pe", Password = "Luis2026!" });
        var cut = h.Ctx.Render<ResendVerification>();
        cut.Find("input").ChangeAndWait("luis@correo.pe");
        cut.Find("form").SubmitAndWait();
        cut.WaitForAssertion(() => Assert.Contains("correo de verificación", cut.Markup));
        Assert.Equal(2, h.Mails().Count(m => m.Contains("Subject: Verifica tu correo") && m.Contains("luis@correo.pe")));
    }

    [Theory]
    [InlineData("terminos", "Términos y condiciones")]
    [InlineData("privacidad", "Política de privacidad")]
    [InlineData("cookies", "Documento no encontrado.")]
    public void Legal_pages_show_the_server_documents(string slug, string text)
    {
        var cut = h.Ctx.Render<Legal>(p => p.Add(x => x.Slug, slug));
        cut.WaitForAssertion(() => Assert.Contains(text, cut.Markup));
    }

    [Fact]
    public async Task Settings_save_the_server_url_used_next_and_sign_out()
    {
        var settings = h.Get<ApiSettings>();
        // Starts from an unreachable address, so the later sign-in works only if the saved URL is
        // the one used.
        settings.SetBaseUrl("http://127.0.0.1:1");
        var cut = h.Ctx.Render<Ajustes>();
        // A non-HTTP scheme is refused; the alert text is checked by fragment.
        cut.Find("input").ChangeAndWait("ftp://servidor");
        cut.Find("button").ClickAndWait();
        Assert.Contains("URL no permitida", cut.Find(".pe-alert-danger").TextContent);

        // The harness URL with a trailing slash is accepted.
        cut.Find("input").ChangeAndWait(h.BaseUrl + "/");
        cut.Find("button").ClickAndWait();
        Assert.Equal("Servidor guardado.", cut.Find(".pe-alert-success").TextContent);
        await h.LoginAsync("docente", "Docente123!");
        Assert.True(h.Get<AuthService>().IsAuthenticated);

        cut = h.Ctx.Render<Ajustes>();
        cut.WaitForAssertion(() => cut.Find(".pe-preferencias"));
        // The outline button on the settings page signs out and returns to login.
        cut.Find("button.pe-btn-outline").ClickAndWait();
        cut.WaitForAssertion(() => Assert.EndsWith("/login", h.Nav.Uri));
        Assert.False(h.Get<AuthService>().IsAuthenticated);
    }
}

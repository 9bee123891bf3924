using Plugin.Firebase.CloudMessaging;
using telmerix.Components;
using telmerix.Components.Pages;
using ZenvaRio.Api;

namespace telmerix.Tests;

/// <summary>The notification centre, push registration, tapped notifications and push preferences.</summary>
public class NotificationTests : IAsyncLifetime
{
    private AppHarness h = null!;

    public async Task InitializeAsync() => h = await AppHarness.StartAsync();

    public async Task DisposeAsync() => await h.DisposeAsync();

    /// <summary>
    /// Each call appends with Id = Count + 1, so ids stay unique only while nothing is removed from
    /// the store in between. The default user is 3, the account that signs in as "estudiante"
    /// below.
    /// </summary>
    private void Aviso(string titulo, int minutosAtras, int usuarioId = 3) => h.Store.Notificaciones.Add(new Notificacion
    {
        Id = h.Store.Notificaciones.Count + 1, UsuarioId = usuarioId, Tipo = "evaluacion_nueva", Titulo = titulo, Mensaje = titulo + "…",
        CreatedAt = DateTime.UtcNow.AddMinutes(-minutosAtras)
    });

    private string[] Titulos(IRenderedComponent<Notificaciones> cut) => cut.FindAll("h3.h6, .h6.mb-1").Select(e => e.TextContent).ToArray();

    [Fact]
    public async Task The_centre_lists_marks_read_deletes_and_reloads()
    {
        Aviso("Antigua", 60);
        Aviso("Reciente", 1);
        // This one belongs to user 2, so it must not appear in the student's centre.
        Aviso("De otro", 0, usuarioId: 2);
        await h.LoginAsync("estudiante", "Estudiante123!");
        var cut = h.Ctx.Render<Notificaciones>();
        // Newest first, even though "Antigua" was added first.
        cut.WaitForAssertion(() => Assert.Equal(["Reciente", "Antigua"], Titulos(cut)));
        Assert.Contains("No leídas: 2", cut.Markup);

        cut.FindAll("button.pe-btn-primary")[0].ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("No leídas: 1", cut.Markup));
        // The first mark-read button is on the top item, "Reciente", which is store index 1.
        Assert.True(h.Store.Notificaciones[1].Leida);

        cut.FindAll("button.pe-btn-ghost")[1].ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal(["Reciente"], Titulos(cut)));

        // A notice added on the server stays hidden until "Actualizar" reloads the list.
        Aviso("Nueva", 0);
        cut.FindAll("button").First(b => b.TextContent == "Actualizar").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal(["Nueva", "Reciente"], Titulos(cut)));

        // With the server's rows gone, both actions fail with the server message and the shown
        // list is left untouched.
        h.Store.Notificaciones.Clear();
        cut.FindAll("button.pe-btn-primary")[0].ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("Notificación inexistente.", cut.Find(".pe-alert").TextContent));
        cut.FindAll("button.pe-btn-ghost")[0].ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("Notificación inexistente.", cut.Find(".pe-alert").TextContent));
        Assert.Equal(["Nueva", "Reciente"], Titulos(cut));
    }

    [Fact]
    public async Task Signing_in_registers_the_device_token_and_signing_out_deregisters_it()
    {
        var token = await CrossFirebaseCloudMessaging.Current.GetTokenAsync();
        h.Nav.NavigateTo("/login");
        var app = h.Ctx.Render<Routes>();
        app.WaitForAssertion(() => app.Find("input[autocomplete=username]"));
        app.Find("input[autocomplete=username]").ChangeAndWait("estudiante");
        app.Find("input[type=password]").ChangeAndWait("Estudiante123!");
        app.Find("form").SubmitAndWait();
        // Token registration is not awaited by the login form, so this polls instead of asserting
        // once.
        AppHarness.Eventually(() => Assert.Equal([token], h.Store.Dispositivos.GetValueOrDefault(3) ?? []));

        var ajustes = h.Ctx.Render<Ajustes>();
        ajustes.WaitForAssertion(() => ajustes.Find(".pe-preferencias"));
        ajustes.Find("button.pe-btn-outline").ClickAndWait();
        // The user's key stays in the map after sign-out, with its token list emptied.
        Assert.Empty(h.Store.Dispositivos[3]);
        Assert.EndsWith("/login", h.Nav.Uri);
    }

    [Fact]
    public async Task A_tapped_notification_opens_its_screen_running_and_at_launch()
    {
        await h.LoginAsync("estudiante", "Estudiante123!");
        h.Restart();
        var app = h.Ctx.Render<Routes>();
        app.WaitForAssertion(() => Assert.Contains("Panel estudiante", app.Markup));
        CrossFirebaseCloudMessaging.Current.Tap(new Dictionary<string, string> { ["route"] = "/notificaciones" });
        app.WaitForAssertion(() => Assert.Contains("Centro de notificaciones", app.Markup));

        // After a restart, the tap arrives before any page renders. The route must be held and
        // applied once Routes renders, even though navigation points at "/".
        h.Restart();
        CrossFirebaseCloudMessaging.Current.Tap(new Dictionary<string, string> { ["route"] = "/perfil/editar" });
        h.Nav.NavigateTo("/");
        app = h.Ctx.Render<Routes>();
        app.WaitForAssertion(() => Assert.EndsWith("/perfil/editar", h.Nav.Uri));
        app.WaitForAssertion(() => Assert.Contains("Editar perfil", app.Markup));
    }

    [Fact]
    public async Task Push_preferences_load_from_and_save_to_the_server()
    {
        await h.LoginAsync("docente", "Docente123!");
        // Only IaRespuesta is off. The other three stay on, which gives the expected order true,
        // true, true, false.
        h.Store.Preferencias[2] = new PreferenciasPush { IaRespuesta = false };
        var cut = h.Ctx.Render<Ajustes>();
        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll(".pe-preferencias input").Count));
        Assert.Equal([true, true, true, false], cut.FindAll(".pe-preferencias input").Select(i => i.HasAttribute("checked")));

        cut.FindAll(".pe-preferencias input")[2].ChangeAndWait(false);
        cut.FindAll(".pe-preferencias input")[3].ChangeAndWait(true);
        cut.Find(".pe-preferencias button").ClickAndWait();
        Assert.Equal("Preferencias guardadas.", cut.Find(".pe-alert-success").TextContent);
        var p = h.Store.Preferencias[2];
        Assert.Equal((true, true, false, true), (p.EvaluacionNueva, p.CertificadoDisponible, p.RendimientoBajo, p.IaRespuesta));

        // A fresh render reads the saved values back from the server, not from the previous page.
        var recargada = h.Ctx.Render<Ajustes>();
        recargada.WaitForAssertion(() => Assert.Equal([true, true, false, true], recargada.FindAll(".pe-preferencias input").Select(i => i.HasAttribute("checked"))));
    }
}

/*
 * Covers evaluations from the teacher's editor and preview through the student's timed attempts,
 * grades, the teacher panel and certificates. InitializeAsync seeds one course with one module and
 * enrols the student, id 3. Attempts are added straight into the Store with their percentage,
 * while pages are driven through bUnit. Some tests call the app's API client directly, or repoint
 * its base URL at an unused loopback port to force network failures.
 */
using AngleSharp.Dom;
using ClosedXML.Excel;
using telmerix.Components.Pages;
using telmerix.Services;
using ZenvaRio.Api;

namespace telmerix.Tests;

/// <summary>Evaluations, attempts, grades, the teacher's panel and certificates.</summary>
public class EvaluationTests : IAsyncLifetime
{
    private AppHarness h = null!;
    private Curso curso = null!;
    private Modulo modulo = null!;

    public async Task InitializeAsync()
    {
        h = await AppHarness.StartAsync();
        curso = h.Curso("Matemática", "Fracciones");
        modulo = h.Store.Modulos.Single();
        h.Inscribir(curso);
    }

    public async Task DisposeAsync() => await h.DisposeAsync();

    /// <summary>
    /// Returns the first button whose text contains the given text, so a short text can match a
    /// longer label; First throws if nothing matches.
    /// </summary>
    private static IElement Boton<T>(IRenderedComponent<T> cut, string texto) where T : Microsoft.AspNetCore.Components.IComponent
        => cut.FindAll("button").First(b => b.TextContent.Contains(texto));

    [Fact]
    public async Task A_teacher_creates_an_evaluation_and_it_opens_on_the_preview()
    {
        await h.LoginAsync("docente", "Docente123!");
        var cut = h.Ctx.Render<EvaluacionEditor>(p => p.Add(x => x.CursoId, curso.Id).Add(x => x.ModuloId, modulo.Id));
        void Crear() => Boton(cut, "Crear evaluación").ClickAndWait();
        string Error() => cut.Find(".pe-alert").TextContent;

        // Each save is expected to fail on the first unmet rule, in this order: title, statement,
        // two options, then a correct option with text.
        Crear();
        Assert.Equal("Título obligatorio.", Error());
        cut.Find("input").ChangeAndWait("Suma de fracciones");
        Crear();
        Assert.Equal("Completa todos los enunciados.", Error());
        cut.Find("textarea[placeholder='Enunciado']").ChangeAndWait("¿1/2 + 1/2?");
        cut.Find("input[placeholder='Opción 1']").ChangeAndWait("1/4");
        Crear();
        Assert.Equal("Cada pregunta necesita al menos 2 opciones.", Error());
        Boton(cut, "+ Opción").ClickAndWait();
        cut.Find("input[placeholder='Opción 2']").ChangeAndWait("1");
        Boton(cut, "+ Opción").ClickAndWait();
        cut.Find("input[placeholder='Opción 3']").ChangeAndWait("2");
        // Blanking option 1, the one marked correct when the question is created, triggers the
        // correct-option rule even though three options exist.
        cut.Find("input[placeholder='Opción 1']").ChangeAndWait(" ");
        Crear();
        Assert.Equal("Cada pregunta necesita una opción correcta con texto.", Error());
        cut.Find("input[placeholder='Opción 1']").ChangeAndWait("1/4");
        // The second radio marks option 2 correct, and the second number input sets the time limit
        // to 5 minutes.
        cut.FindAll("input[type=radio]")[1].ChangeAndWait(true);
        cut.FindAll("input[type=number]")[1].ChangeAndWait("5");
        Crear();
        cut.WaitForAssertion(() => Assert.Matches(@"/evaluaciones/\d+/vista-previa$", h.Nav.Uri));

        var e = h.Store.Evaluaciones.Single();
        // The pass mark of 60 and the 3 attempts come from the editor's defaults, not from the
        // form.
        Assert.Equal(("Suma de fracciones", 60m, 5, 3), (e.Titulo, e.PuntajeAprobacion, e.TiempoLimiteMinutos, e.IntentosPermitidos));
        Assert.Equal([("1/4", false), ("1", true), ("2", false)], e.Preguntas.Single().Opciones.Select(o => (o.Texto, o.EsCorrecta)));
        Assert.EndsWith($"/evaluaciones/{e.Id}/vista-previa", h.Nav.Uri);
    }

    [Fact]
    public async Task The_preview_shows_the_teacher_the_questions_and_options()
    {
        // In the helper's evaluation, the first option of each question, ending in (sí), is the
        // correct one.
        var e = h.Evaluacion(modulo, "Repaso", "Dos mitades", "Tres tercios");
        await h.LoginAsync("docente", "Docente123!");
        var cut = h.Ctx.Render<EvaluacionPreview>(p => p.Add(x => x.EvaluacionId, e.Id));
        cut.WaitForAssertion(() => Assert.Contains("Repaso", cut.Find("h2, .h5").TextContent));
        // Questions are numbered from their Orden, and wrong options are listed too.
        Assert.Contains("2. Tres tercios", cut.Markup);
        Assert.Contains("Dos mitades (no)", cut.Markup);
        Boton(cut, "Volver al curso").ClickAndWait();
        Assert.EndsWith($"/cursos/{curso.Id}", h.Nav.Uri);
    }

    /// <summary>
    /// Renders the take page and waits for the start button, which appears once the evaluation has
    /// loaded.
    /// </summary>
    private IRenderedComponent<EvaluacionRendir> Rendir(Evaluacion e)
    {
        var cut = h.Ctx.Render<EvaluacionRendir>(p => p.Add(x => x.EvaluacionId, e.Id));
        cut.WaitForAssertion(() => Boton(cut, "Comenzar"));
        return cut;
    }

    [Fact]
    public async Task A_student_takes_an_evaluation_within_its_attempts_and_time()
    {
        var e = h.Evaluacion(modulo, "Quiz", "Uno", "Dos");
        // Two attempts are allowed; the first two runs below use both, so the third start is
        // refused.
        e.IntentosPermitidos = 2;
        await h.LoginAsync("estudiante", "Estudiante123!");

        var cut = Rendir(e);
        Boton(cut, "Comenzar").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("Uno", cut.Find(".pe-glass-card").TextContent));
        // One right and one wrong answer out of two questions gives 50.0%, shown as 1 / 2 and
        // below the pass mark.
        Boton(cut, "Uno (sí)").ClickAndWait();
        Boton(cut, "Siguiente").ClickAndWait();
        cut.WaitForAssertion(() => Boton(cut, "Dos (no)"));
        Boton(cut, "Dos (no)").ClickAndWait();
        Boton(cut, "Finalizar").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("No aprobado", cut.Markup));
        Assert.Contains("50.0", cut.Markup);
        Assert.Contains("1 / 2", cut.Markup);

        // A limit of 1 minute set on the Store object applies to the next start, which shows the
        // countdown at 01:00.
        e.TiempoLimiteMinutos = 1;
        var tiempo = Rendir(e);
        Boton(tiempo, "Comenzar").ClickAndWait();
        tiempo.WaitForAssertion(() => Assert.Contains("01:00", tiempo.Markup));
        Boton(tiempo, "Uno (sí)").ClickAndWait();
        // Setting the private countdown to 2 seconds lets the timer run out within the wait. The
        // attempt is then submitted with only the one answer given: 50.0% and one recorded
        // response.
        typeof(EvaluacionRendir).GetField("segundosRestantes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(tiempo.Instance, 2);
        tiempo.WaitForAssertion(() => Assert.Contains("No aprobado", tiempo.Markup), TimeSpan.FromSeconds(10));
        var segundo = h.Store.Intentos.Last();
        Assert.Equal((50.0, 1), (segundo.Porcentaje, segundo.Respuestas.Count));

        var agotado = Rendir(e);
        // Both allowed attempts are used, so starting again shows the limit message with the count
        // 2.
        Boton(agotado, "Comenzar").ClickAndWait();
        agotado.WaitForAssertion(() => Assert.Equal("Ya usaste los intentos permitidos de esta evaluación (2).", agotado.Find(".pe-alert").TextContent));
    }

    [Fact]
    public async Task Grades_show_attempts_average_and_export_a_real_xlsx()
    {
        var e = h.Evaluacion(modulo, "Parcial", "Uno");
        // 100 and 40 average to 70%, while the attempt at 10 belongs to another teacher's course
        // and must not count.
        h.Intento(e, 100);
        h.Intento(e, 40);
        h.Curso("Ajeno", "M").DocenteId = 99;
        h.Intento(h.Evaluacion(h.Store.Modulos.Last(), "Otro", "x"), 10);
        await h.LoginAsync("docente", "Docente123!");
        var cut = h.Ctx.Render<Calificaciones>();
        cut.WaitForAssertion(() => Assert.Equal(["2", "70%", "1"], cut.FindAll(".pe-stat-val").Select(x => x.TextContent.Trim())));
        Assert.Contains("Parcial", cut.Markup);
        Assert.DoesNotContain("Otro", cut.Markup);

        Boton(cut, "Exportar").ClickAndWait();
        // The export hands the file to the launcher, which on this device writes the opened path
        // to launcher.log; the test reads that path and opens the workbook.
        var log = Path.Combine(h.DeviceDir, "launcher.log");
        cut.WaitForAssertion(() => Assert.True(File.Exists(log)));
        using var libro = new XLWorkbook(File.ReadAllText(log).Trim());
        var hoja = libro.Worksheet(1);
        // Row 3 holds the 40% attempt and row 4 is empty, so the other teacher's attempt adds no
        // row.
        Assert.Equal(("Elena Estudiante", "Parcial", 40.0), (hoja.Cell(3, 1).GetString(), hoja.Cell(3, 3).GetString(), hoja.Cell(3, 4).GetDouble()));
        Assert.True(hoja.Cell(4, 1).IsEmpty());

        // Port 1 on loopback has no server, so loading grades fails and the page must show exactly
        // one alert.
        h.Get<ApiSettings>().SetBaseUrl("http://127.0.0.1:1");
        var sinRed = h.Ctx.Render<Calificaciones>();
        sinRed.WaitForAssertion(() => Assert.Single(sinRed.FindAll(".pe-alert")));
    }

    [Fact]
    public async Task The_teacher_panel_shows_grades_and_risk_alerts()
    {
        var e = h.Evaluacion(modulo, "Práctica", "Uno");
        h.Intento(e, 90);
        h.Intento(e, 30);
        await h.LoginAsync("docente", "Docente123!");
        var cut = h.Ctx.Render<Dashboard>();
        // Teacher panel values: one course, two attempts, an average of (90 + 30) / 2 = 60%, and a
        // final count of 1.
        cut.WaitForAssertion(() => Assert.Equal(["1", "2", "60%", "1"], cut.FindAll(".pe-mini-val").Select(x => x.TextContent)));
        // The 30% attempt raises a risk alert naming the course and the evaluation.
        var alerta = cut.Find(".pe-alert-warning-soft");
        Assert.Contains("Elena Estudiante", alerta.TextContent);
        Assert.Contains("Matemática · Práctica", alerta.TextContent);
        Assert.Contains("30%", alerta.TextContent);
    }

    [Fact]
    public async Task An_apt_student_downloads_the_certificate_and_it_verifies()
    {
        var e = h.Evaluacion(modulo, "Final", "Uno");
        // A 50% attempt is not enough for the certificate button, but the 80% one added next is.
        h.Intento(e, 50);
        await h.LoginAsync("estudiante", "Estudiante123!");
        var noApto = h.Ctx.Render<CursoDetalle>(p => p.Add(x => x.CursoId, curso.Id));
        noApto.WaitForAssertion(() => Assert.Contains("Progreso", noApto.Markup));
        Assert.DoesNotContain("Descargar certificado PDF", noApto.Markup);

        h.Intento(e, 80);
        var cut = h.Ctx.Render<CursoDetalle>(p => p.Add(x => x.CursoId, curso.Id));
        cut.WaitForAssertion(() => Boton(cut, "Descargar certificado PDF"));
        Boton(cut, "Descargar certificado PDF").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("Certificado PDF guardado en la carpeta Descargas.", cut.Markup));
        // The PDF is saved under the device's Download folder with the course id in its name, and
        // it must contain the code the server issued.
        var pdf = File.ReadAllBytes(Path.Combine(h.DeviceDir, "Download", $"certificado-curso-{curso.Id}.pdf"));
        Assert.StartsWith("%PDF-1.4", System.Text.Encoding.Latin1.GetString(pdf));
        var codigo = h.Store.Certificados.Single().Codigo;
        Assert.Contains(codigo, System.Text.Encoding.Latin1.GetString(pdf));

        h.Nav.NavigateTo($"/cursos/{curso.Id}");
        // Rendering the whole router puts the page inside the app's error handling. A failed
        // download then shows the error screen, and Reintentar must bring the page back once the
        // base URL is restored.
        var app = h.Ctx.Render<telmerix.Components.Routes>();
        app.WaitForAssertion(() => Boton(app, "Descargar certificado PDF"));
        h.Get<ApiSettings>().SetBaseUrl("http://127.0.0.1:1");
        Boton(app, "Descargar certificado PDF").ClickAndWait();
        app.WaitForAssertion(() => Assert.Contains("Error inesperado", app.Markup));
        h.Get<ApiSettings>().SetBaseUrl(h.BaseUrl);
        Boton(app, "Reintentar").ClickAndWait();
        app.WaitForAssertion(() => Boton(app, "Descargar certificado PDF"));
        Assert.DoesNotContain("Error inesperado", app.Markup);

        // Verification works without a session, and an unknown code shows the not-found message.
        await h.Get<AuthService>().LogoutAsync();
        h.Nav.NavigateTo($"/certificados/verificar/{codigo}");
        var valido = h.Ctx.Render<VerificarCertificado>(p => p.Add(x => x.Codigo, codigo));
        valido.WaitForAssertion(() => Assert.Contains("Elena Estudiante", valido.Markup));
        Assert.Contains("Matemática", valido.Markup);
        Assert.Contains(DateTime.Now.ToString("yyyy"), valido.Markup);

        var falso = h.Ctx.Render<VerificarCertificado>(p => p.Add(x => x.Codigo, "NOEXISTE"));
        falso.WaitForAssertion(() => Assert.Contains("No existe un certificado con ese código.", falso.Markup));
    }

    [Fact]
    public async Task ZenvaRioApi_updates_and_deletes_an_evaluation()
    {
        var e = h.Evaluacion(modulo, "Borrador", "Uno");
        await h.LoginAsync("docente", "Docente123!");
        var api = h.Get<ZenvaRioApi>();
        // The anonymous object's snake_case names are the fields sent; the question is kept, and
        // the Store's object becomes inactive.
        var actualizada = await api.ActualizarEvaluacionAsync(e.Id, new { titulo = "Definitiva", tiempo_limite_minutos = 15, activa = false });
        Assert.Equal(("Definitiva", 15, 1), (actualizada!.Titulo, actualizada.TiempoLimiteMinutos, actualizada.Preguntas.Count));
        Assert.False(e.Activa);

        await api.EliminarEvaluacionAsync(e.Id);
        Assert.Empty(h.Store.Evaluaciones);
        // Deleting an id that no longer exists raises ApiException with status 404.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.EliminarEvaluacionAsync(e.Id));
        Assert.Equal(404, ex.StatusCode);
    }
}

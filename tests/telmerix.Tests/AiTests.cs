/*
 * Tests the AI features against a harness seeded with one course, one module, one text material
 * and the student's enrollment. The tutor chat, the course constructor, per-student analyses with
 * their PDF, and the AI settings are each driven through their rendered pages or through
 * ZenvaRioApi, with the outcome checked in the markup, the store or files written to the device
 * folder. Tests switch between student, teacher and admin logins before rendering, because what
 * each page shows and allows depends on who is logged in. Pointing ApiSettings at an unreachable
 * address shows how a page reports a failed connection.
 */
using AngleSharp.Dom;
using telmerix.Components.Pages;
using telmerix.Components.Pages.Admin;
using telmerix.Services;
using ZenvaRio.Api;
using ConfigIaPage = telmerix.Components.Pages.Admin.ConfigIa;

namespace telmerix.Tests;

/// <summary>The AI tutor, the constructor, the analyses and the AI settings.</summary>
public class AiTests : IAsyncLifetime
{
    private AppHarness h = null!;
    /// <summary>
    /// Set in InitializeAsync to the course named Biología; its only module, Plantas, goes into
    /// modulo.
    /// </summary>
    private Curso curso = null!;
    private Modulo modulo = null!;

    public async Task InitializeAsync()
    {
        h = await AppHarness.StartAsync();
        curso = h.Curso("Biología", "Plantas");
        modulo = h.Store.Modulos.Single();
        h.Inscribir(curso);
        // Of the material's two sentences, only the second answers where photosynthesis happens,
        // so the tutor's reply shows which sentence it picked.
        h.Store.Materiales.Add(new Material
        {
            Id = 1, ModuloId = modulo.Id, Tipo = "texto", Titulo = "La fotosíntesis",
            ContenidoTexto = "<p>Las plantas absorben agua por la raíz. La fotosíntesis ocurre en los cloroplastos de las hojas.</p>"
        });
    }

    public async Task DisposeAsync() => await h.DisposeAsync();

    /// <summary>
    /// Also matches on an exact title attribute, so buttons found by their title and not by their
    /// text can be pressed.
    /// </summary>
    private static IElement Boton<T>(IRenderedComponent<T> cut, string texto) where T : Microsoft.AspNetCore.Components.IComponent
        => cut.FindAll("button").First(b => b.TextContent.Contains(texto) || b.GetAttribute("title") == texto);

    /// <summary>
    /// Types the message and then presses send; each step waits for the render, so the reply is
    /// already in the markup when this returns.
    /// </summary>
    private static void Enviar(IRenderedComponent<ChatIa> cut, string texto)
    {
        cut.Find("textarea").ChangeAndWait(texto);
        cut.Find("button.pe-chat-send").ClickAndWait();
    }

    [Fact]
    public async Task The_tutor_answers_from_the_course_materials_and_manages_conversations()
    {
        await h.LoginAsync("estudiante", "Estudiante123!");
        var cut = h.Ctx.Render<ChatIa>();
        // The student starts with a single conversation and has no mode switch, which only the
        // teacher gets below.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("option")));
        Assert.Empty(cut.FindAll(".pe-chat-mode"));

        Enviar(cut, "¿Dónde ocurre la fotosíntesis?");
        var respuesta = cut.FindAll(".pe-chat-bubble.assistant").Last().TextContent;
        // The reply quotes the material's title and course and returns the sentence about
        // chloroplasts, not the first sentence about roots; the paragraph tags of the material are
        // gone.
        Assert.Equal("Según «La fotosíntesis» (Biología): La fotosíntesis ocurre en los cloroplastos de las hojas.", respuesta);
        // The conversation takes its first question as its title.
        Assert.Equal("¿Dónde ocurre la fotosíntesis?", cut.Find("option").TextContent);

        Enviar(cut, "¿Qué es la tectónica?");
        // A question with no match in the course materials gets the fallback answer.
        Assert.StartsWith("No encontré contenido de tus cursos", cut.FindAll(".pe-chat-bubble.assistant").Last().TextContent);

        Boton(cut, "Nueva conversación").ClickAndWait();
        Assert.Equal(2, cut.FindAll("option").Count);
        Assert.Empty(cut.FindAll(".pe-chat-bubble"));
        Boton(cut, "Eliminar").ClickAndWait();
        Assert.Single(cut.FindAll("option"));
        // Deleting the new, empty conversation returns to the first one with its four bubbles, two
        // questions and two answers.
        Assert.Equal(4, cut.FindAll(".pe-chat-bubble").Count);

        // With the conversations wiped from the store, the next send fails; the draft stays in the
        // textarea and no bubble is added.
        h.Store.Conversaciones.Clear();
        Enviar(cut, "¿Y las raíces?");
        Assert.Equal("Conversación inexistente.", cut.Find(".pe-alert").TextContent);
        Assert.Equal("¿Y las raíces?", cut.Find("textarea").GetAttribute("value"));
        Assert.Equal(4, cut.FindAll(".pe-chat-bubble").Count);

        await h.LoginAsync("admin", "Admin123!");
        h.Get<ApiSettings>().SetBaseUrl("http://127.0.0.1:1");
        var sinRed = h.Ctx.Render<ChatIa>();
        sinRed.WaitForAssertion(() => Assert.Equal("No se pudo conectar con el servidor.", sinRed.Find(".pe-alert").TextContent));
        // A failed connection must be reported as such and not as a missing permission.
        Assert.DoesNotContain("No tienes permiso", sinRed.Markup);
    }

    [Fact]
    public async Task The_constructor_plans_a_course_and_runs_the_plan_in_the_LMS()
    {
        await h.LoginAsync("docente", "Docente123!");
        var cut = h.Ctx.Render<ChatIa>();
        // Only the teacher's page shows the mode switch, which is how the test knows the page has
        // loaded.
        cut.WaitForAssertion(() => Assert.NotNull(cut.Find(".pe-chat-mode")));
        Boton(cut, "Constructor").ClickAndWait();
        Enviar(cut, "Crea un curso de Astronomía con módulos: Sistema solar, Estrellas y Galaxias");
        Assert.Contains("«Astronomía»", cut.FindAll(".pe-chat-bubble.assistant").Last().TextContent);
        // The seven actions are one course, three modules and three materials, which the store
        // checks below confirm.
        Assert.Contains("Plan listo (7 acciones)", cut.Find(".pe-chat-plan").TextContent);

        Boton(cut, "Ejecutar plan en el LMS").ClickAndWait();
        Assert.Equal(7, cut.FindAll(".pe-chat-plan li.text-success").Count);
        Assert.Contains("Plan ejecutado: 7 exitosas, 0 fallidas.", cut.Markup);
        var nuevo = h.Store.Cursos.Single(c => c.Nombre == "Astronomía");
        // The new course belongs to the user who ran the plan, id 2 here.
        Assert.Equal(2, nuevo.DocenteId);
        // Ordering by Orden gives the modules in the order they were named in the request.
        Assert.Equal(["Sistema solar", "Estrellas", "Galaxias"], h.Store.Modulos.Where(m => m.CursoId == nuevo.Id).OrderBy(m => m.Orden).Select(m => m.Titulo));
        Assert.Equal(3, h.Store.Materiales.Count(m => h.Store.Modulos.Any(x => x.Id == m.ModuloId && x.CursoId == nuevo.Id)));
    }

    [Fact]
    public async Task Analyses_are_generated_from_attempts_shown_and_downloaded()
    {
        // Two questions; the attempt below answers only the first one, so the second must show up
        // as a difficulty.
        var e = h.Evaluacion(modulo, "Fotosíntesis", "¿Dónde ocurre?", "¿Qué liberan?");
        e.Preguntas.Last().Enunciado = "¿Qué liberan las plantas?";
        // Student 3 scores 50% and fails, which makes the analysis call the performance at risk.
        var intento = new Intento { Id = 1, EvaluacionId = e.Id, EstudianteId = 3, Fin = DateTime.UtcNow, Porcentaje = 50, Aprobado = false };
        intento.Respuestas[e.Preguntas[0].Id] = e.Preguntas[0].Opciones[0].Id;
        h.Store.Intentos.Add(intento);
        await h.LoginAsync("estudiante", "Estudiante123!");
        var propio = h.Ctx.Render<AnalisisCurso>(p => p.Add(x => x.CursoId, curso.Id));
        // Before the teacher generates anything the student sees no analysis.
        propio.WaitForAssertion(() => Assert.Contains("Aún no tienes un análisis para este curso.", propio.Markup));

        await h.LoginAsync("docente", "Docente123!");
        var cut = h.Ctx.Render<AnalisisCurso>(p => p.Add(x => x.CursoId, curso.Id));
        cut.WaitForAssertion(() => Assert.Contains("1 evaluaciones", cut.Markup));
        cut.FindAll("button").Single(b => b.TextContent.Trim() == "Generar").ClickAndWait();
        var detalle = cut.Find(".pe-analisis-detalle").TextContent;
        // The summary counts 1 of 1 evaluation, the 50% average and the risk label.
        Assert.Contains("Elena Estudiante rindió 1 de 1 evaluaciones del curso con un promedio de 50%, un rendimiento en riesgo.", detalle);
        Assert.Contains("Evaluaciones no aprobadas: Fotosíntesis (50%).", detalle);
        Assert.Contains("¿Qué liberan las plantas?", detalle);
        Assert.Contains("Repasa el módulo «Plantas» («La fotosíntesis»)", detalle);
        Boton(cut, "Generar todos los análisis").ClickAndWait();
        h.Get<ApiSettings>().SetBaseUrl("http://127.0.0.1:1");
        Boton(cut, "Ver análisis").ClickAndWait();
        Assert.Equal("No se pudo conectar con el servidor.", cut.Find(".pe-alert").TextContent);
        // The failed view shows exactly one alert.
        Assert.Single(cut.FindAll(".pe-alert"));
        h.Get<ApiSettings>().SetBaseUrl(h.BaseUrl);
        Boton(cut, "Ver análisis").ClickAndWait();
        Assert.NotNull(cut.Find(".pe-analisis-detalle"));
        cut.Find(".pe-analisis-detalle button").ClickAndWait();
        // The download button writes analisis_3.pdf, named after student 3, into the Download
        // folder under the harness's device folder.
        var pdf = File.ReadAllBytes(Path.Combine(h.DeviceDir, "Download", "analisis_3.pdf"));
        // Reading the bytes as Latin-1 lets the test search the PDF for the summary text.
        Assert.Contains("rendimiento en riesgo", System.Text.Encoding.Latin1.GetString(pdf));
        // Switching to another course must drop the previously shown analysis detail.
        cut.Render(p => p.Add(x => x.CursoId, h.Curso("Química").Id));
        cut.WaitForAssertion(() => Assert.Equal("Química", cut.Find("h1").TextContent));
        Assert.Empty(cut.FindAll(".pe-analisis-detalle"));

        await h.LoginAsync("estudiante", "Estudiante123!");
        var mio = h.Ctx.Render<AnalisisCurso>(p => p.Add(x => x.CursoId, curso.Id));
        // Once generated, the student sees their own analysis.
        mio.WaitForAssertion(() => Assert.Contains("Evaluaciones no aprobadas", mio.Find(".pe-analisis-detalle").TextContent));
    }

    [Fact]
    public async Task ZenvaRioApi_lists_analyses_and_downloads_their_pdf()
    {
        var e = h.Evaluacion(modulo, "Repaso", "Uno");
        // One question answered with its first option at 100%, so the analysis reports no
        // weaknesses.
        h.Intento(e, 100);
        h.Store.Intentos.Single().Respuestas[e.Preguntas[0].Id] = e.Preguntas[0].Opciones[0].Id;
        await h.LoginAsync("docente", "Docente123!");
        var api = h.Get<ZenvaRioApi>();
        // No analysis exists before generation.
        Assert.Empty((await api.ListarAnalisisCursoAsync(curso.Id))!);
        await api.GenerarAnalisisCursoAsync(curso.Id);
        var lista = await api.ListarAnalisisCursoAsync(curso.Id);
        Assert.Equal(("No tiene evaluaciones desaprobadas.", "Respondió correctamente todas las preguntas."), (lista!.Single().Debilidades, lista.Single().TemasDificultad));
        var pdf = await api.DescargarAnalisisPdfAsync(curso.Id, 3);
        Assert.StartsWith("%PDF", System.Text.Encoding.Latin1.GetString(pdf));
        // A student with no analysis, id 99, gives 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.DescargarAnalisisPdfAsync(curso.Id, 99))).StatusCode);
    }

    [Fact]
    public async Task AI_settings_save_provider_model_active_and_a_new_key_only_when_typed()
    {
        await h.LoginAsync("admin", "Admin123!");
        var cut = h.Ctx.Render<ConfigIaPage>();
        // The settings start with no API key stored.
        cut.WaitForAssertion(() => Assert.Contains("API key (no configurada)", cut.Markup));
        cut.FindAll("select")[0].ChangeAndWait("anthropic");
        cut.FindAll("select")[1].ChangeAndWait("claude-3-5-sonnet");
        cut.Find("input[type=password]").ChangeAndWait("sk-prueba");
        cut.Find("#iaActiva").ChangeAndWait(false);
        Boton(cut, "Guardar").ClickAndWait();
        Assert.Equal("Configuración de IA guardada.", cut.Find(".pe-alert-success").TextContent);
        Assert.Contains("API key (configurada", cut.Markup);
        // All four values reach the store, including the key typed in the password field.
        Assert.Equal(("anthropic", "claude-3-5-sonnet", false, "sk-prueba"), (h.Store.Ia.Proveedor, h.Store.Ia.Modelo, h.Store.Ia.Activo, h.Store.Ia.ApiKey));

        var recargada = h.Ctx.Render<ConfigIaPage>();
        recargada.WaitForAssertion(() => Assert.Contains("API key (configurada", recargada.Markup));
        // The password field comes back empty after the reload, and saving without typing keeps
        // the stored key.
        Boton(recargada, "Guardar").ClickAndWait();
        Assert.Equal("sk-prueba", h.Store.Ia.ApiKey);
        // The model select shows the saved model after the reload.
        Assert.Equal("claude-3-5-sonnet", recargada.FindAll("select")[1].GetAttribute("value"));
    }
}

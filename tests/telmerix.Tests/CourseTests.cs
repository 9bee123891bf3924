/*
 * Drives the course pages through bUnit, one fresh harness per test. Each test seeds data straight
 * into the server's Store and then checks both the rendered markup and the Store after each user
 * action. InitializeAsync starts a new server, device folder and app, and DisposeAsync tears them
 * down, so no data carries over between tests. Logins use the seed accounts: courses owned by the
 * logged-in teacher have DocenteId 2, and the enrolled student is id 3.
 */
using telmerix.Components.Pages;
using telmerix.Services;
using ZenvaRio.Api;

namespace telmerix.Tests;

/// <summary>Courses: enrolment by code, the teacher's course editor, the course page, modules, enrolments, panels.</summary>
public class CourseTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs, so the null-forgiving initial value
    /// is never read.
    /// </summary>
    private AppHarness h = null!;

    public async Task InitializeAsync() => h = await AppHarness.StartAsync();

    public async Task DisposeAsync() => await h.DisposeAsync();

    [Fact]
    public async Task A_student_enrols_with_the_course_code()
    {
        var curso = h.Curso("Historia del Perú");
        await h.LoginAsync("estudiante", "Estudiante123!");
        var cut = h.Ctx.Render<Cursos>();
        // The code box appears only after the page has loaded, so the test waits for it before
        // typing.
        cut.WaitForAssertion(() => cut.Find("input[placeholder='Código del curso']"));

        // Submitting with the box still empty must show no alert at all, not even a validation
        // message.
        cut.Find("button.pe-btn-primary").ClickAndWait();
        Assert.Empty(cut.FindAll(".pe-alert"));

        cut.Find("input").ChangeAndWait("NOEXISTE");
        cut.Find("button.pe-btn-primary").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("El código de acceso no corresponde a ningún curso activo.", cut.Find(".pe-alert-danger").TextContent));
        // A rejected code must leave the server without any enrolment.
        Assert.Empty(h.Store.Inscripciones);

        // The access code is typed in lower case, so the join is expected to match codes
        // regardless of case.
        cut.Find("input").ChangeAndWait(curso.CodigoAcceso.ToLowerInvariant());
        cut.Find("button.pe-btn-primary").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Equal("¡Inscripción exitosa!", cut.Find(".pe-alert-success").TextContent));
        Assert.Contains("Historia del Perú", cut.Find(".pe-course-card").TextContent);
        // Exactly one enrolment exists, and it belongs to the logged-in student, id 3.
        Assert.Equal(3, h.Store.Inscripciones.Single().EstudianteId);
    }

    [Fact]
    public async Task A_teacher_creates_edits_and_deletes_a_course()
    {
        await h.LoginAsync("docente", "Docente123!");
        // Navigating first gives the editor a current URI, and the later assertions check that
        // saving replaced it with the new course's page.
        h.Nav.NavigateTo("/cursos/nuevo");
        var nuevo = h.Ctx.Render<CursoEditar>();
        // The last button on the form is save, and pressing it with no name must be refused with a
        // message.
        nuevo.FindAll("button").Last().ClickAndWait();
        Assert.Equal("El nombre es obligatorio.", nuevo.Find(".pe-alert").TextContent);

        // Inputs are addressed by position: 0 is the name, and 1 and 2 are the certificate's
        // minimum grade and hours, as the tuple assertion below confirms.
        nuevo.FindAll("input")[0].ChangeAndWait("Química");
        nuevo.Find("textarea").ChangeAndWait("Enlaces y reacciones");
        nuevo.Find("select").ChangeAndWait("avanzado");
        nuevo.FindAll("input")[1].ChangeAndWait("70");
        nuevo.FindAll("input")[2].ChangeAndWait("40");
        nuevo.FindAll("button").Last().ClickAndWait();
        nuevo.WaitForAssertion(() => Assert.Matches(@"/cursos/\d+$", h.Nav.Uri));
        var c = h.Store.Cursos.Single();
        Assert.EndsWith($"/cursos/{c.Id}", h.Nav.Uri);
        // DocenteId 2 shows the course is owned by whoever was logged in, not by a value from the
        // form.
        Assert.Equal(("Química", "Enlaces y reacciones", "avanzado", 70.0, 40, 2), (c.Nombre, c.Descripcion, c.Nivel, c.NotaMinimaCertificado, c.HorasCertificado, c.DocenteId));

        var editar = h.Ctx.Render<CursoEditar>(p => p.Add(x => x.CursoId, c.Id));
        // The read-only input shows the server-generated access code, and waiting on it also waits
        // for the course to load.
        editar.WaitForAssertion(() => Assert.Equal(c.CodigoAcceso, editar.Find("input[readonly]").GetAttribute("value")));
        editar.FindAll("input")[0].ChangeAndWait("Química orgánica");
        editar.Find("#chkActivo").ChangeAndWait(false);
        editar.Find("button.pe-btn-primary").ClickAndWait();
        // Once the busy label is gone the save round trip has finished; c is the Store's own
        // instance, so its fields are expected to change in place.
        editar.WaitForAssertion(() => Assert.DoesNotContain("Guardando", editar.Markup));
        Assert.Equal(("Química orgánica", false), (c.Nombre, c.Activo));

        // Deleting must send the teacher back to the course list and remove the course from the
        // Store.
        editar.Find("button.btn-outline-danger").ClickAndWait();
        editar.WaitForAssertion(() => Assert.EndsWith("/cursos", h.Nav.Uri));
        Assert.Empty(h.Store.Cursos);
    }

    [Fact]
    public async Task The_course_page_shows_modules_in_order_cover_edit_links_and_the_student_progress()
    {
        var c = h.Curso("Física", "Cinemática", "Dinámica");
        // Moving the first module to order 3 puts it after the second one (order 2), so the page
        // must sort by Orden rather than by insertion: Dinámica, then Cinemática.
        h.Store.Modulos[0].Orden = 3;
        h.Inscribir(c);
        await h.LoginAsync("docente", "Docente123!");
        // Eight bytes are uploaded as image/png, and the page is expected to inline exactly these
        // bytes as a base64 data URL in the cover's style.
        var png = new MemoryStream([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        await h.Get<ZenvaRioApi>().SubirPortadaCursoAsync(c.Id, png, "portada.png", "image/png");

        var docente = h.Ctx.Render<CursoDetalle>(p => p.Add(x => x.CursoId, c.Id));
        docente.WaitForAssertion(() => Assert.Equal(2, docente.FindAll(".pe-module-card").Count));
        // The index badge span is excluded, so only the module titles are compared.
        Assert.Equal(["Dinámica", "Cinemática"], docente.FindAll(".pe-module-head-text span:not(.pe-module-index)").Select(e => e.TextContent.Trim()));
        Assert.Contains("background-image:url('data:image/png;base64,iVBORw0KGgo=')", docente.Markup);
        Assert.NotNull(docente.Find($"a[href='/cursos/{c.Id}/modulos/{h.Store.Modulos[1].Id}/editar']"));
        Assert.NotNull(docente.Find($"a[href='/cursos/{c.Id}/inscripciones']"));
        Assert.Contains(c.CodigoAcceso, docente.Markup);

        // Logging in again on the same app swaps the session, and a new render then shows the
        // student's view of the same course.
        await h.LoginAsync("estudiante", "Estudiante123!");
        var estudiante = h.Ctx.Render<CursoDetalle>(p => p.Add(x => x.CursoId, c.Id));
        // With no attempts yet the progress is 0%, and the stepper has one step per module.
        estudiante.WaitForAssertion(() => Assert.Equal("0%", estudiante.Find(".pe-progress-pct").TextContent));
        Assert.Equal(2, estudiante.FindAll(".pe-modulo-stepper .pe-step").Count);
        Assert.Empty(estudiante.FindAll($"a[href='/cursos/{c.Id}/editar']"));
    }

    [Fact]
    public async Task A_teacher_creates_edits_and_deletes_a_module()
    {
        var c = h.Curso("Arte");
        await h.LoginAsync("docente", "Docente123!");
        // With only CursoId set, the editor works in create mode.
        var nuevo = h.Ctx.Render<ModuloEditar>(p => p.Add(x => x.CursoId, c.Id));
        nuevo.Find("button.pe-btn-primary").ClickAndWait();
        Assert.Equal("Título obligatorio.", nuevo.Find(".pe-alert").TextContent);
        nuevo.FindAll("input")[0].ChangeAndWait("Color");
        nuevo.Find("textarea").ChangeAndWait("Teoría del color");
        // The second input is the module's order; 3 is stored as given.
        nuevo.FindAll("input")[1].ChangeAndWait("3");
        nuevo.Find("button.pe-btn-primary").ClickAndWait();
        nuevo.WaitForAssertion(() => Assert.EndsWith($"/cursos/{c.Id}", h.Nav.Uri));
        var m = h.Store.Modulos.Single();
        Assert.Equal(("Color", "Teoría del color", 3), (m.Titulo, m.Descripcion, m.Orden));

        // Passing ModuloId switches the same editor to edit mode, and the wait lasts until the
        // stored title fills the first input.
        var editar = h.Ctx.Render<ModuloEditar>(p => p.Add(x => x.CursoId, c.Id).Add(x => x.ModuloId, m.Id));
        editar.WaitForAssertion(() => Assert.Equal("Color", editar.Find("input").GetAttribute("value")));
        editar.FindAll("input")[0].ChangeAndWait("Color y luz");
        editar.FindAll("input")[1].ChangeAndWait("1");
        // The URI already ended with the course path after the create, so leaving it first makes
        // the next assertion prove that saving navigated back.
        h.Nav.NavigateTo("/");
        editar.Find("button.pe-btn-primary").ClickAndWait();
        editar.WaitForAssertion(() => Assert.EndsWith($"/cursos/{c.Id}", h.Nav.Uri));
        Assert.Equal(("Color y luz", 1), (m.Titulo, m.Orden));

        // The same reset before deleting lets the redirect be observed again.
        h.Nav.NavigateTo("/");
        editar.Find("button.btn-outline-danger").ClickAndWait();
        editar.WaitForAssertion(() => Assert.EndsWith($"/cursos/{c.Id}", h.Nav.Uri));
        Assert.Empty(h.Store.Modulos);
    }

    [Fact]
    public async Task The_teacher_adds_and_removes_enrolled_students()
    {
        var c = h.Curso("Lógica");
        // A second student enrolled before the page opens makes the list start with a count of 1.
        var otro = h.Store.AddUsuario("mario", "Mario2026!", "Mario", "Mora", "mario@correo.pe", 1);
        h.Inscribir(c, otro.Id);
        await h.LoginAsync("docente", "Docente123!");
        var cut = h.Ctx.Render<Inscripciones>(p => p.Add(x => x.CursoId, c.Id));
        cut.WaitForAssertion(() => Assert.Contains("Inscritos (1)", cut.Markup));

        // Clicking the primary button with the form as first rendered is expected to enrol the
        // seed student, id 3, raising the count to 2.
        cut.Find("button.pe-btn-primary").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("Inscritos (2)", cut.Markup));
        Assert.Contains(h.Store.Inscripciones, i => i.EstudianteId == 3);

        // The first remove button belongs to the other student, since afterwards only id 3 remains
        // enrolled.
        cut.FindAll("button.btn-outline-danger")[0].ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("Inscritos (1)", cut.Markup));
        Assert.Equal(3, h.Store.Inscripciones.Single().EstudianteId);
    }

    [Fact]
    public async Task Panels_show_the_student_and_teacher_courses()
    {
        var c = h.Curso("Geometría");
        // A course owned by another teacher (id 99) must stay off this teacher's panel.
        h.Curso("Ajeno").DocenteId = 99;
        h.Inscribir(c);
        await h.LoginAsync("estudiante", "Estudiante123!");
        var estudiante = h.Ctx.Render<Dashboard>();
        estudiante.WaitForAssertion(() => Assert.Contains("Geometría", estudiante.Find($"a[href='/cursos/{c.Id}']").TextContent));
        // The student panel's three mini values: one enrolled course, 0% progress with no
        // attempts, and a zero count.
        Assert.Equal(["1", "0%", "0"], estudiante.FindAll(".pe-mini-val").Select(e => e.TextContent));
        Assert.Empty(estudiante.FindAll(".pe-alert"));

        await h.LoginAsync("docente", "Docente123!");
        var docente = h.Ctx.Render<Dashboard>();
        docente.WaitForAssertion(() => Assert.Contains("Panel docente", docente.Markup));
        Assert.Equal(["Geometría"], docente.FindAll(".pe-course-card strong").Select(e => e.TextContent));
    }
}

/*
 * Tests materials through the teacher's editor and the student's viewer, one fresh harness per
 * test with a course holding one module. Editor renders the editor for new or existing material,
 * Nuevo fills in and saves one item through it, and Guardar saves and waits for the return to the
 * course page. What the pages store is checked in the server's Store, and links opened from the
 * viewer are checked in the device folder's browser.log.
 */
using Microsoft.AspNetCore.Components.Forms;
using telmerix.Components.Pages;
using ZenvaRio.Api;

namespace telmerix.Tests;

/// <summary>Materials: the teacher's editor for each kind, the AI infographic, and opening each kind.</summary>
public class MaterialTests : IAsyncLifetime
{
    private AppHarness h = null!;
    private Curso curso = null!;
    private Modulo modulo = null!;

    public async Task InitializeAsync()
    {
        h = await AppHarness.StartAsync();
        curso = h.Curso("Biología", "Células");
        modulo = h.Store.Modulos.Single();
    }

    public async Task DisposeAsync() => await h.DisposeAsync();

    /// <summary>
    /// Resets the URI to the root before rendering, so Guardar's wait proves that saving navigated
    /// to the course page. A non-zero id edits that material, and the wait lasts until its title
    /// fills the first input.
    /// </summary>
    private IRenderedComponent<MaterialEditar> Editor(int materialId = 0)
    {
        h.Nav.NavigateTo("/");
        var cut = h.Ctx.Render<MaterialEditar>(p => p.Add(x => x.CursoId, curso.Id).Add(x => x.ModuloId, modulo.Id).Add(x => x.MaterialId, materialId));
        if (materialId != 0) cut.WaitForAssertion(() => Assert.NotEmpty(cut.Find("input").GetAttribute("value")!));
        return cut;
    }

    /// <summary>
    /// Clicks the given button, save by default, and waits for the redirect; passing the danger
    /// button turns the call into a delete.
    /// </summary>
    private void Guardar(IRenderedComponent<MaterialEditar> cut, string? boton = "button.pe-btn-primary")
    {
        cut.Find(boton!).ClickAndWait();
        cut.WaitForAssertion(() => Assert.EndsWith($"/cursos/{curso.Id}", h.Nav.Uri));
    }

    /// <summary>
    /// The kind is chosen first, since the fields shown depend on it; the content goes to the third
    /// .pe-input, which holds the text or the URL for that kind.
    /// </summary>
    private void Nuevo(string tipo, string titulo, string? contenido = null, bool obligatorio = false)
    {
        var cut = Editor();
        cut.Find("select").ChangeAndWait(tipo);
        cut.Find("input").ChangeAndWait(titulo);
        if (contenido != null) cut.FindAll(".pe-input")[2].ChangeAndWait(contenido);
        if (obligatorio) cut.Find("#chkObl").ChangeAndWait(true);
        Guardar(cut);
    }

    [Fact]
    public async Task A_teacher_adds_edits_and_deletes_each_kind_of_material()
    {
        await h.LoginAsync("docente", "Docente123!");
        var vacio = Editor();
        vacio.Find("button.pe-btn-primary").ClickAndWait();
        Assert.Equal("Título obligatorio.", vacio.Find(".pe-alert").TextContent);

        // Text, link and video materials are saved one after another, and they must appear in the
        // Store in that order.
        Nuevo("texto", "La célula", "<p>Unidad de la vida</p>", obligatorio: true);
        Nuevo("enlace", "Atlas", "https://atlas.example.org/celula");
        Nuevo("video", "Mitosis", "https://youtu.be/dQw4w9WgXcQ");

        var pdf = Editor();
        pdf.Find("select").ChangeAndWait("pdf");
        pdf.Find("input").ChangeAndWait("Guía");
        pdf.Find("button.pe-btn-primary").ClickAndWait();
        Assert.Equal("Selecciona un PDF.", pdf.Find(".pe-alert").TextContent);
        // 11 << 20 is 11,534,336 bytes (11 MiB), just over the 10 MB limit, so the editor must
        // refuse the file.
        pdf.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[11 << 20], "grande.pdf", contentType: "application/pdf"));
        pdf.Find("button.pe-btn-primary").ClickAndWait();
        Assert.Equal("El PDF supera el límite de 10 MB.", pdf.Find(".pe-alert").TextContent);
        pdf.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary("%PDF-1.4 guía"u8.ToArray(), "guia.pdf", contentType: "application/pdf"));
        Guardar(pdf);

        // Only the text material was marked mandatory, and the PDF keeps the uploaded bytes
        // unchanged.
        Assert.Equal([("texto", "La célula", true), ("enlace", "Atlas", false), ("video", "Mitosis", false), ("pdf", "Guía", false)],
            h.Store.Materiales.Select(m => (m.Tipo, m.Titulo, m.Obligatorio)));
        Assert.Equal("<p>Unidad de la vida</p>", h.Store.Materiales[0].ContenidoTexto);
        Assert.Equal("%PDF-1.4 guía"u8.ToArray(), h.Store.Materiales[3].Archivo!.Bytes);

        var editar = Editor(h.Store.Materiales[1].Id);
        Assert.Equal("Atlas", editar.Find("input").GetAttribute("value"));
        editar.Find("input").ChangeAndWait("Atlas celular");
        Guardar(editar);
        // Editing only the title keeps the stored link.
        Assert.Equal(("Atlas celular", "https://atlas.example.org/celula"), (h.Store.Materiales[1].Titulo, h.Store.Materiales[1].EnlaceExterno));

        // The danger button deletes the video and returns to the course page.
        Guardar(Editor(h.Store.Materiales[2].Id), "button.btn-outline-danger");
        Assert.DoesNotContain(h.Store.Materiales, m => m.Titulo == "Mitosis");
    }

    [Fact]
    public async Task A_teacher_generates_an_infographic_and_saves_it_as_text()
    {
        await h.LoginAsync("docente", "Docente123!");
        var cut = Editor();
        cut.Find("select").ChangeAndWait("infografia_ia");
        // The outline button generates the infographic, and without a topic the request is
        // refused.
        cut.Find("button.pe-btn-outline").ClickAndWait();
        Assert.Equal("Indica el tema de la infografía.", cut.Find(".pe-alert").TextContent);

        cut.FindAll("input")[1].ChangeAndWait("Fotosíntesis");
        cut.Find("textarea").ChangeAndWait("Identificar los reactivos\nExplicar la fase luminosa");
        // The third select sets the length to corta.
        cut.FindAll("select")[2].ChangeAndWait("corta");
        cut.Find("button.pe-btn-outline").ClickAndWait();
        cut.WaitForAssertion(() => Assert.Contains("Explicar la fase luminosa", cut.Find(".pe-infografia-preview .pe-infografia-wrap").InnerHtml));
        // Generating fills the title from the topic.
        Assert.Equal("Infografía: Fotosíntesis", cut.Find("input").GetAttribute("value"));
        Guardar(cut);

        var mat = h.Store.Materiales.Single();
        // The infographic is stored as a text material whose HTML carries the lms-infografia
        // class, yet the viewer still labels it as an infographic.
        Assert.Equal(("texto", "Infografía: Fotosíntesis"), (mat.Tipo, mat.Titulo));
        Assert.Contains("class=\"lms-infografia", mat.ContenidoTexto);
        var ver = h.Ctx.Render<MaterialVer>(p => p.Add(x => x.CursoId, curso.Id).Add(x => x.MaterialId, mat.Id));
        ver.WaitForAssertion(() => Assert.Contains("Identificar los reactivos", ver.Find(".pe-infografia-wrap").TextContent));
        Assert.Contains("Infografía", ver.Find(".pe-material-badge").TextContent);
    }

    [Fact]
    public async Task A_student_opens_each_kind_of_material()
    {
        // Adds a material straight into the Store, with ids and order taken from the list's count,
        // so they run 1 to 7 here.
        Material Add(string tipo, string titulo, string? texto = null, string? url = null, Archivo? archivo = null)
        {
            var m = new Material { Id = h.Store.Materiales.Count + 1, ModuloId = modulo.Id, Tipo = tipo, Titulo = titulo, ContenidoTexto = texto, EnlaceExterno = url, Archivo = archivo, Orden = h.Store.Materiales.Count + 1 };
            h.Store.Materiales.Add(m);
            return m;
        }
        var texto = Add("texto", "Lectura", "<p id=\"lectura\">Las mitocondrias</p>");
        // The infographic HTML comes from the server's own MaterialEndpoints.Infografia builder
        // for this module.
        var info = Add("texto", "Infografía", MaterialEndpoints.Infografia(modulo, new(modulo.Id, "Ribosomas", "Sintetizan proteínas", "basico", "corta")));
        var yt = Add("video", "YouTube", url: "https://www.youtube.com/watch?v=dQw4w9WgXcQ");
        var vimeo = Add("video", "Vimeo", url: "https://vimeo.com/76979871");
        var directo = Add("video", "Directo", url: "https://cdn.example.org/clase.mp4");
        var pdf = Add("pdf", "Guía", archivo: new Archivo("%PDF-1.4"u8.ToArray(), "application/pdf", "guia.pdf"));
        var enlace = Add("enlace", "Atlas", url: "https://atlas.example.org/celula");
        h.Inscribir(curso);
        await h.LoginAsync("estudiante", "Estudiante123!");

        var pagina = h.Ctx.Render<CursoDetalle>(p => p.Add(x => x.CursoId, curso.Id));
        // The course page lists all seven materials, and clicking the first row opens that
        // material's route.
        pagina.WaitForAssertion(() => Assert.Equal(7, pagina.FindAll(".pe-material-row").Count));
        pagina.FindAll(".pe-material-row")[0].ClickAndWait();
        Assert.EndsWith($"/cursos/{curso.Id}/material/{texto.Id}", h.Nav.Uri);
        var desdeCurso = h.Ctx.Render<MaterialVer>(p => p.Add(x => x.CursoId, curso.Id).Add(x => x.MaterialId, texto.Id));
        desdeCurso.WaitForAssertion(() => Assert.Equal("Las mitocondrias", desdeCurso.Find(".pe-material-texto #lectura").TextContent));

        IRenderedComponent<MaterialVer> Abrir(Material m)
        {
            var cut = h.Ctx.Render<MaterialVer>(p => p.Add(x => x.CursoId, curso.Id).Add(x => x.MaterialId, m.Id));
            cut.WaitForAssertion(() => Assert.NotNull(cut.Find(".pe-material-viewer")));
            return cut;
        }
        Assert.Contains("Sintetizan proteínas", Abrir(info).Find(".pe-infografia-wrap").TextContent);
        // Watch links are expected to become their embed player URLs, while a direct file URL goes
        // into a video element unchanged.
        Assert.Equal("https://www.youtube.com/embed/dQw4w9WgXcQ", Abrir(yt).Find("iframe.pe-video-frame").GetAttribute("src"));
        Assert.Equal("https://player.vimeo.com/video/76979871", Abrir(vimeo).Find("iframe.pe-video-frame").GetAttribute("src"));
        Assert.Equal("https://cdn.example.org/clase.mp4", Abrir(directo).Find("video").GetAttribute("src"));
        var visor = Abrir(pdf);
        // The PDF is shown from a data URL holding the stored bytes in base64.
        visor.WaitForAssertion(() => Assert.Equal("data:application/pdf;base64,JVBERi0xLjQ=", visor.Find("iframe.pe-pdf-frame").GetAttribute("src")));

        var link = Abrir(enlace);
        link.Find(".pe-enlace-card button").ClickAndWait();
        // Opening the link writes the URL and a newline to browser.log in the device folder.
        link.WaitForAssertion(() => Assert.Equal("https://atlas.example.org/celula\n", File.ReadAllText(Path.Combine(h.DeviceDir, "browser.log"))));
    }
}

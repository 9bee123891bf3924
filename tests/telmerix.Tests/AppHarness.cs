using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using telmerix.Services;
using ZenvaRio.Api;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace telmerix.Tests;

/// <summary>
/// The API stand-in in-process on a free loopback port, a device folder of its own, and the app's
/// services from MauiProgram.CreateMauiApp() pointed at that server, for bUnit to render pages with.
/// </summary>
public sealed class AppHarness : IAsyncDisposable
{
    /// <summary>
    /// Every context made by Restart is kept here so DisposeAsync can dispose all of them, not only
    /// the current Ctx.
    /// </summary>
    private readonly List<BunitContext> _contexts = new();

    private AppHarness(WebApplication server, string dir)
    {
        Server = server;
        Dir = dir;
    }

    public WebApplication Server { get; }
    public string Dir { get; }
    /// <summary>
    /// The server is started on port 0, so only after StartAsync does the first URL carry the port
    /// actually bound.
    /// </summary>
    public string BaseUrl => Server.Urls.First();
    public string Outbox => Path.Combine(Dir, "outbox");
    public string DeviceDir => Path.Combine(Dir, "device");
    public Store Store => Server.Services.GetRequiredService<Store>();
    public MauiApp Maui { get; private set; } = null!;
    public BunitContext Ctx { get; private set; } = null!;

    public T Get<T>() where T : notnull => Maui.Services.GetRequiredService<T>();
    public NavigationManager Nav => Ctx.Services.GetRequiredService<NavigationManager>();

    public static async Task<AppHarness> StartAsync()
    {
        // Each harness gets a folder of its own, so no test sees another test's mails, LAN file or
        // device storage.
        var dir = Directory.CreateTempSubdirectory("zenvario-test-").FullName;
        var server = ApiServer.Build(["--urls", "http://127.0.0.1:0", "--ZENVARIO_OUTBOX=" + Path.Combine(dir, "outbox"), "--ZENVARIO_LAN_FILE=" + Path.Combine(dir, "red-local.json")]);
        await server.StartAsync();
        var h = new AppHarness(server, dir);
        // Must be set before Restart builds the app's services. Being process-wide, two harnesses
        // running at once would share it; test parallelization is off for the whole assembly.
        Environment.SetEnvironmentVariable("ZENVARIO_DEVICE_DIR", h.DeviceDir);
        h.Restart();
        // ApiSettings comes from the container Restart builds, so this call has to follow it.
        h.Get<ApiSettings>().SetBaseUrl(h.BaseUrl);
        return h;
    }

    /// <summary>A new start of the app on the same device (its storage stays).</summary>
    public void Restart()
    {
        (Maui?.Services as IDisposable)?.Dispose();
        Maui = telmerix.MauiProgram.CreateMauiApp();
        // The timeout is static and applies to every context.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        Ctx = new BunitContext();
        Ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Whatever bUnit does not register itself is resolved from the app's own container, so
        // pages get the real services.
        Ctx.Services.AddFallbackServiceProvider(Maui.Services);
        _contexts.Add(Ctx);
    }

    public async Task LoginAsync(string username, string password)
    {
        await Get<AuthService>().InitializeAsync();
        await Get<AuthService>().LoginAsync(username, password);
    }

    /// <summary>A course of the seed teacher (id 2) with its modules, straight into the server's data.</summary>
    public Curso Curso(string nombre = "Álgebra", params string[] modulos)
    {
        // Example: "Álgebra" with no courses yet gives "COD70": 7 characters, then 0 courses.
        var c = new Curso { Id = Store.NextId(Store.Cursos, x => x.Id), Nombre = nombre, DocenteId = 2, CodigoAcceso = "COD" + nombre.Length + Store.Cursos.Count };
        Store.Cursos.Add(c);
        foreach (var t in modulos)
            Store.Modulos.Add(new Modulo { Id = Store.NextId(Store.Modulos, x => x.Id), CursoId = c.Id, Titulo = t, Orden = Store.Modulos.Count(m => m.CursoId == c.Id) + 1 });
        return c;
    }

    public void Inscribir(Curso c, int estudianteId = 3) => Store.Inscripciones.Add(new Inscripcion(c.Id, estudianteId, DateTime.UtcNow));

    /// <summary>An evaluation with one point per question; the first option of each question is the right one.</summary>
    public Evaluacion Evaluacion(Modulo m, string titulo, params string[] enunciados)
    {
        var e = new Evaluacion { Id = Store.NextId(Store.Evaluaciones, x => x.Id), ModuloId = m.Id, Titulo = titulo, IntentosPermitidos = 3 };
        foreach (var t in enunciados)
            e.Preguntas.Add(new Pregunta
            {
                Id = Store.NuevoId(), Enunciado = t, Orden = e.Preguntas.Count + 1,
                Opciones = [new Opcion { Id = Store.NuevoId(), Texto = t + " (sí)", EsCorrecta = true }, new Opcion { Id = Store.NuevoId(), Texto = t + " (no)" }]
            });
        Store.Evaluaciones.Add(e);
        return e;
    }

    /// <summary>A finished attempt of the student at the given percentage.</summary>
    public void Intento(Evaluacion e, double porcentaje, int estudianteId = 3) => Store.Intentos.Add(new Intento
    {
        Id = Store.NextId(Store.Intentos, x => x.Id), EvaluacionId = e.Id, EstudianteId = estudianteId, Fin = DateTime.UtcNow,
        Porcentaje = porcentaje, Aprobado = porcentaje >= (double)e.PuntajeAprobacion
    });

    /// <summary>Retries an assertion on state that changes without a render (the app's background work).</summary>
    public static void Eventually(Action assertion)
    {
        // Only assertion failures are retried. Once the limit passes, the last failure is thrown.
        // Any other exception is thrown at once.
        var limite = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try { assertion(); return; }
            catch (Xunit.Sdk.XunitException) when (DateTime.UtcNow < limite) { Thread.Sleep(50); }
        }
    }

    /// <summary>
    /// Sorted by file name so mails can be indexed in a stable order. A missing outbox folder means
    /// no mail has been sent.
    /// </summary>
    public string[] Mails() => Directory.Exists(Outbox) ? Directory.GetFiles(Outbox).Order().Select(File.ReadAllText).ToArray() : [];

    public async ValueTask DisposeAsync()
    {
        // Contexts go first because they fall back to Maui's services.
        foreach (var c in _contexts) await c.DisposeAsync();
        (Maui.Services as IDisposable)?.Dispose();
        await Server.DisposeAsync();
        Environment.SetEnvironmentVariable("ZENVARIO_DEVICE_DIR", null);
        // A folder still in use is left behind rather than failing the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

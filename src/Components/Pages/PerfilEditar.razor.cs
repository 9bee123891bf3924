/*
 * A Blazor page for editing the signed-in user's profile, placed inside an AuthGate and built by
 * hand with RenderTreeBuilder rather than Razor markup. On start it loads the profile from the API
 * into private string fields. It then renders cards for photo and banner, personal data, email
 * change, password change and account deletion. Inputs bind two-way to those fields through Campo
 * and Entrada. Each card's button runs an async handler that sets a busy flag, clears the shared
 * error, calls the API, and stores either a success message for that card or the error shown at
 * the top of the page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Shared;
using telmerix.Models;
using telmerix.Services;
using System.Text.RegularExpressions;

namespace telmerix.Components.Pages;

/// <summary>
/// The component has no markup file, so the route is declared by attribute and all output comes
/// from the BuildRenderTree override.
/// </summary>
[Route("/perfil/editar")]
public class PerfilEditar : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Its GetDataUrlAsync result is used directly as the img src of the avatar preview.
    /// </summary>
    [Inject] private FileDownloadService Downloads { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private ZenvaRioApi Api { get; set; } = default!;

    /// <summary>
    /// Each pair is the value sent to the API and the label shown in the select, in display order.
    /// The field default "institucional" matches the second entry.
    /// </summary>
    private static readonly (string Valor, string Texto)[] Visibilidades =
    {
        ("publico", "Público"),
        ("institucional", "Institucional"),
        ("privado", "Privado")
    };

    /// <summary>
    /// guardandoPerfil is shared by the avatar upload, the banner upload and the profile save, so
    /// any upload in progress also disables the "Guardar perfil" button.
    /// </summary>
    private bool loading = true, guardandoPerfil, guardandoPass, guardandoEmail, eliminando;
    /// <summary>
    /// error is a single page-wide message rendered above every card. Each handler clears it before
    /// acting. The msg fields are per-card success notices.
    /// </summary>
    private string? error, msgPerfil, msgPass, msgEmail;

    private string nombre = "", apellido = "", username = "", email = "";
    private string descripcion = "", telefono = "", ciudad = "", institucion = "", sitioWeb = "", linkedin = "";
    private string visibilidad = "institucional";
    /// <summary>
    /// fotoUrl and bannerUrl are the server's stored URLs and only decide whether a "Quitar" link
    /// appears. avatarPreview is what the img actually displays.
    /// </summary>
    private string? fotoUrl, bannerUrl;
    private string? avatarPreview;

    private string passActual = "", passNueva = "", passConfirm = "";
    private string nuevoEmail = "", passEmail = "";
    private string passEliminar = "";
    /// <summary>
    /// Set by GuardarContrasena on each validation run and shown under the new-password field by
    /// AyudaContrasena.
    /// </summary>
    private string? passValidacion;

    /// <summary>
    /// Hands RenderPagina to AuthGate as its ChildContent, so AuthGate decides whether the page
    /// body renders at all.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderPagina);
        builder.CloseComponent();
    }

    private void RenderPagina(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "pe-page");
        b.AddMarkupContent(2, "<div class=\"d-flex align-items-center gap-2 mb-3\"><a href=\"/perfil\" class=\"pe-icon-btn\"><i class=\"bi bi-arrow-left\"></i></a><h1 class=\"h5 mb-0\">Editar perfil</h1></div>");
        // Until Cargar finishes only the spinner renders, so the forms never show the empty
        // initial field values.
        if (loading)
        {
            b.OpenComponent<PeLoading>(3);
            b.AddComponentParameter(4, "Text", "Cargando…");
            b.CloseComponent();
        }
        else
        {
            // The page-wide error goes first, above all cards. Each Render helper gets its own
            // sequence slot, 5 to 10, and opens a region there.
            Alerta(b, 5, error);
            RenderFotos(b, 6);
            RenderDatos(b, 7);
            RenderCorreo(b, 8);
            RenderContrasena(b, 9);
            RenderEliminar(b, 10);
        }
        b.CloseElement();
    }

    /// <summary>
    /// Opens a card div and writes its heading, but leaves the div open. The caller must emit the
    /// matching CloseElement after its contents, as RenderFotos and RenderDatos do. The title is
    /// inserted as raw markup, not as escaped text.
    /// </summary>
    private static void AbrirTarjeta(RenderTreeBuilder b, string titulo)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pe-glass-card mb-3");
        b.AddMarkupContent(2, $"<h2 class=\"h6 text-muted mb-3\">{titulo}</h2>");
    }

    private void RenderFotos(RenderTreeBuilder b, int seq)
    {
        // The region gives this helper its own sequence-number space, so it can reuse low numbers.
        // Numbers start at 3 because AbrirTarjeta already used 0 to 2 in this region.
        b.OpenRegion(seq);
        AbrirTarjeta(b, "Foto y banner");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "d-flex gap-3 flex-wrap mb-2");
        // The preview shows only when a data URL was obtained. After QuitarAvatar clears it, the
        // image disappears.
        if (!string.IsNullOrEmpty(avatarPreview))
        {
            b.OpenElement(5, "img");
            b.AddAttribute(6, "src", avatarPreview);
            b.AddAttribute(7, "alt", "Avatar");
            b.AddAttribute(8, "class", "pe-perfil-avatar");
            b.AddAttribute(9, "width", "72");
            b.AddAttribute(10, "height", "72");
            b.CloseElement();
        }
        // The avatar upload sits in the same flex row as the preview. The banner upload below it
        // is outside that row.
        Subida(b, 11, null, "Avatar", OnAvatar, fotoUrl, "Quitar avatar", QuitarAvatar);
        b.CloseElement();
        Subida(b, 12, "mb-2", "Banner", OnBanner, bannerUrl, "Quitar banner", QuitarBanner);
        // Closes the card div left open by AbrirTarjeta.
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderDatos(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        AbrirTarjeta(b, "Datos personales");
        // The binder passes a nullable string, hence the null-forgiving assignment into the
        // non-null field.
        Campo(b, 3, "Nombre", nombre, v => nombre = v!);
        Campo(b, 4, "Apellido", apellido, v => apellido = v!);
        Campo(b, 5, "Usuario", username, v => username = v!);
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "mb-2");
        b.AddMarkupContent(8, "<label class=\"form-label small\">Correo actual</label>");
        // The current email is shown disabled and is not bound, because it changes only through
        // the separate "Cambiar correo" card.
        b.OpenElement(9, "input");
        b.AddAttribute(10, "value", email);
        b.AddAttribute(11, "class", "form-control pe-input");
        b.AddAttribute(12, "disabled");
        b.CloseElement();
        b.CloseElement();
        Campo(b, 13, "Biografía", descripcion, v => descripcion = v!, multilinea: true);
        Campo(b, 14, "Teléfono", telefono, v => telefono = v!);
        Campo(b, 15, "Ciudad", ciudad, v => ciudad = v!);
        Campo(b, 16, "Institución", institucion, v => institucion = v!);
        Campo(b, 17, "Sitio web", sitioWeb, v => sitioWeb = v!, tipo: "url");
        Campo(b, 18, "LinkedIn", linkedin, v => linkedin = v!);
        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "mb-3");
        b.AddMarkupContent(21, "<label class=\"form-label small\">Visibilidad</label>");
        b.OpenElement(22, "select");
        b.AddAttribute(23, "class", "form-select pe-input");
        // Hand-written equivalent of @bind on the select. The value is formatted for output,
        // onchange writes back through a binder, and SetUpdatesAttributeName tells the renderer
        // that the event updates "value".
        b.AddAttribute(24, "value", BindConverter.FormatValue(visibilidad));
        b.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, (Action<string?>)(v => visibilidad = v!), visibilidad));
        b.SetUpdatesAttributeName("value");
        // Every option reuses sequence numbers 26 to 28 on each iteration, the same pattern a
        // compiled @foreach produces.
        foreach (var (valor, texto) in Visibilidades)
        {
            b.OpenElement(26, "option");
            b.AddAttribute(27, "value", valor);
            b.AddContent(28, texto);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        // Stays disabled while guardandoPerfil is true, which also covers avatar and banner
        // uploads.
        Boton(b, 29, "btn pe-btn-primary w-100", GuardarPerfil, guardandoPerfil, "Guardando…", "Guardar perfil");
        Alerta(b, 30, msgPerfil, "success");
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderCorreo(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        AbrirTarjeta(b, "Cambiar correo");
        Campo(b, 3, "Nuevo correo", nuevoEmail, v => nuevoEmail = v!, tipo: "email");
        Campo(b, 4, "Contraseña actual", passEmail, v => passEmail = v!, tipo: "password", clase: "mb-3");
        Boton(b, 5, "btn pe-btn-ghost w-100", CambiarEmail, guardandoEmail, "Enviando…", "Solicitar cambio de correo");
        Alerta(b, 6, msgEmail, "success");
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderContrasena(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        AbrirTarjeta(b, "Cambiar contraseña");
        // Positional arguments here fill tipo and autocompletar, so password managers see
        // current-password versus new-password.
        Campo(b, 3, "Contraseña actual", passActual, v => passActual = v!, "password", "current-password");
        // AyudaContrasena is passed as a RenderFragment and rendered inside the field's div, under
        // the input.
        Campo(b, 4, "Nueva contraseña", passNueva, v => passNueva = v!, "password", "new-password", despues: AyudaContrasena);
        Campo(b, 5, "Confirmar nueva", passConfirm, v => passConfirm = v!, "password", "new-password", "mb-3");
        Boton(b, 6, "btn pe-btn-primary w-100", GuardarContrasena, guardandoPass, "Actualizando…", "Actualizar contraseña");
        Alerta(b, 7, msgPass, "success");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Always shows the fixed rule text. The red line appears only while passValidacion holds a
    /// message from the last validation.
    /// </summary>
    private void AyudaContrasena(RenderTreeBuilder b)
    {
        b.AddMarkupContent(0, "<p class=\"small text-muted mb-1\">Mínimo 8 caracteres, una letra y un número.</p>");
        if (!string.IsNullOrEmpty(passValidacion))
        {
            b.OpenElement(1, "p");
            b.AddAttribute(2, "class", "small text-danger mb-0");
            b.AddContent(3, passValidacion);
            b.CloseElement();
        }
    }

    private void RenderEliminar(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        // Builds its own card instead of using AbrirTarjeta so it can use danger styling and a
        // warning paragraph. The password input has no label.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pe-glass-card border-danger");
        b.AddMarkupContent(2, "<h2 class=\"h6 text-danger mb-2\">Eliminar cuenta</h2><p class=\"small text-muted\">Esta acción es irreversible. Escribe tu contraseña para confirmar.</p>");
        Entrada(b, 3, "form-control pe-input mb-2", "password", null, passEliminar, v => passEliminar = v!);
        Boton(b, 4, "btn btn-outline-danger w-100", EliminarCuenta, eliminando, "Eliminando…", "Eliminar mi cuenta");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Renders a labelled InputFile that accepts images and calls alCambiar when a file is picked.
    /// The remove button appears only when actual, the stored URL, is non-empty.
    /// </summary>
    private void Subida(RenderTreeBuilder b, int seq, string? clase, string etiqueta,
        Func<InputFileChangeEventArgs, Task> alCambiar, string? actual, string textoQuitar, Func<Task> quitar)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        if (clase != null)
            b.AddAttribute(1, "class", clase);
        b.AddMarkupContent(2, $"<label class=\"form-label small\">{etiqueta}</label>");
        b.OpenComponent<InputFile>(3);
        // Creating the callback with this as receiver makes the component re-render after the
        // async handler completes, which is how busy states and messages reach the screen.
        b.AddComponentParameter(4, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, alCambiar));
        b.AddComponentParameter(5, "accept", "image/*");
        b.AddComponentParameter(6, "class", "form-control form-control-sm pe-input");
        b.CloseComponent();
        if (!string.IsNullOrEmpty(actual))
        {
            b.OpenElement(7, "button");
            b.AddAttribute(8, "type", "button");
            b.AddAttribute(9, "class", "btn btn-link btn-sm p-0 mt-1");
            b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, quitar));
            b.AddContent(11, textoQuitar);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Wraps Entrada in a div with a markup label. An optional fragment is placed after the input,
    /// inside the same div.
    /// </summary>
    private void Campo(RenderTreeBuilder b, int seq, string etiqueta, string valor, Action<string?> asignar,
        string? tipo = null, string? autocompletar = null, string clase = "mb-2", bool multilinea = false,
        RenderFragment? despues = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", clase);
        b.AddMarkupContent(2, $"<label class=\"form-label small\">{etiqueta}</label>");
        Entrada(b, 3, "form-control pe-input", tipo, autocompletar, valor, asignar, multilinea);
        if (despues != null)
            b.AddContent(4, despues);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Emits an input or textarea with manual two-way binding. type and autocomplete are added only
    /// when non-null. A textarea gets 3 rows and a 2000-character limit.
    /// </summary>
    private void Entrada(RenderTreeBuilder b, int seq, string clase, string? tipo, string? autocompletar,
        string valor, Action<string?> asignar, bool multilinea = false)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, multilinea ? "textarea" : "input");
        if (tipo != null)
            b.AddAttribute(1, "type", tipo);
        b.AddAttribute(2, "class", clase);
        if (autocompletar != null)
            b.AddAttribute(3, "autocomplete", autocompletar);
        if (multilinea)
        {
            b.AddAttribute(4, "rows", "3");
            b.AddAttribute(5, "maxlength", "2000");
        }
        b.AddAttribute(6, "value", BindConverter.FormatValue(valor));
        // A change binder fires on the DOM change event, so the field is updated when the control
        // loses focus or commits, not on every keystroke.
        b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, asignar, valor));
        // Without this, a re-render could reset the value the user typed back to the last rendered
        // value.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseRegion();
    }

    private void Boton(RenderTreeBuilder b, int seq, string clase, Func<Task> accion, bool ocupado,
        string textoOcupado, string texto)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", clase);
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, accion));
        // A bool attribute value makes Blazor omit "disabled" when false and emit it when true.
        b.AddAttribute(3, "disabled", ocupado);
        // The label switches to the busy text while the action runs.
        b.AddContent(4, ocupado ? textoOcupado : texto);
        b.CloseElement();
        b.CloseRegion();
    }

    private static void Alerta(RenderTreeBuilder b, int seq, string? mensaje, string? tipo = null)
    {
        b.OpenRegion(seq);
        b.OpenComponent<PeAlert>(0);
        b.AddComponentParameter(1, "Message", mensaje);
        // Type is passed only when given. Otherwise PeAlert keeps its own default, which the
        // page-level error relies on.
        if (tipo != null)
            b.AddComponentParameter(2, "Type", tipo);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The first render happens while loading is still true, so the spinner shows until Cargar
    /// returns.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Cargar();

    /// <summary>
    /// Copies the profile into the bound fields, mapping null optional values to "" so the inputs
    /// always have a string. Only the "linkedin" key of RedesSociales is read. Only ApiException is
    /// caught. finally clears loading even on failure, so the forms appear empty, with the error
    /// above them.
    /// </summary>
    private async Task Cargar()
    {
        loading = true;
        error = null;
        try
        {
            var p = await Api.MiPerfilAsync();
            nombre = p.Nombre;
            apellido = p.Apellido;
            username = p.Username;
            email = p.Email ?? "";
            descripcion = p.Descripcion ?? "";
            telefono = p.Telefono ?? "";
            ciudad = p.Ciudad ?? "";
            institucion = p.Institucion ?? "";
            sitioWeb = p.SitioWeb ?? "";
            visibilidad = p.Visibilidad ?? "institucional";
            linkedin = p.RedesSociales?.GetValueOrDefault("linkedin") ?? "";
            fotoUrl = p.FotoUrl;
            bannerUrl = p.BannerUrl;
            avatarPreview = await Downloads.GetDataUrlAsync(p.FotoUrl);
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// Only the event's single File is used. OpenReadStream caps reading at 5 * 1024 * 1024 =
    /// 5,242,880 bytes, and reading past that raises IOException, which becomes the 5 MB message.
    /// </summary>
    private async Task OnAvatar(InputFileChangeEventArgs e)
    {
        var file = e.File;
        guardandoPerfil = true;
        error = null;
        try
        {
            await using var stream = file.OpenReadStream(5 * 1024 * 1024);
            // The file is buffered fully in memory before upload, so the API call receives a
            // seekable stream.
            await using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // Rewinds after the copy. Without it, the upload would read from the end and send no
            // bytes.
            ms.Position = 0;
            var r = await Api.SubirAvatarAsync(ms, file.Name, file.ContentType);
            fotoUrl = r.FotoUrl;
            // The preview is rebuilt from the new server URL, not from the local file.
            avatarPreview = await Downloads.GetDataUrlAsync(r.FotoUrl);
            msgPerfil = "Avatar actualizado.";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        catch (IOException)
        {
            error = "La imagen supera el límite de 5 MB.";
        }
        finally
        {
            guardandoPerfil = false;
        }
    }

    /// <summary>
    /// Same flow as OnAvatar with an 8 * 1024 * 1024 = 8,388,608-byte cap. No preview is refreshed
    /// because the banner is not displayed here; bannerUrl only controls the remove link.
    /// </summary>
    private async Task OnBanner(InputFileChangeEventArgs e)
    {
        var file = e.File;
        guardandoPerfil = true;
        error = null;
        try
        {
            await using var stream = file.OpenReadStream(8 * 1024 * 1024);
            await using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            ms.Position = 0;
            var r = await Api.SubirBannerAsync(ms, file.Name, file.ContentType);
            bannerUrl = r.BannerUrl;
            msgPerfil = "Banner actualizado.";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        catch (IOException)
        {
            error = "La imagen supera el límite de 8 MB.";
        }
        finally
        {
            guardandoPerfil = false;
        }
    }

    /// <summary>
    /// No busy flag is set. Local state is cleared only after the API call succeeds, which hides
    /// both the preview and the "Quitar avatar" link.
    /// </summary>
    private async Task QuitarAvatar()
    {
        error = null;
        try
        {
            await Api.QuitarAvatarAsync();
            fotoUrl = null;
            avatarPreview = null;
            msgPerfil = "Avatar eliminado.";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
    }

    private async Task QuitarBanner()
    {
        error = null;
        try
        {
            await Api.QuitarBannerAsync();
            bannerUrl = null;
            msgPerfil = "Banner eliminado.";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
    }

    private async Task GuardarPerfil()
    {
        guardandoPerfil = true;
        msgPerfil = null;
        error = null;
        try
        {
            // Required fields are trimmed but sent even if empty. Optional fields that are blank
            // or whitespace become null. For example, linkedin "  " sends RedesSociales null,
            // while " in/x " sends {"linkedin": "in/x"}.
            var dto = new PerfilUpdateDto
            {
                Nombre = nombre.Trim(),
                Apellido = apellido.Trim(),
                Username = username.Trim(),
                Descripcion = string.IsNullOrWhiteSpace(descripcion) ? null : descripcion.Trim(),
                Telefono = string.IsNullOrWhiteSpace(telefono) ? null : telefono.Trim(),
                Ciudad = string.IsNullOrWhiteSpace(ciudad) ? null : ciudad.Trim(),
                Institucion = string.IsNullOrWhiteSpace(institucion) ? null : institucion.Trim(),
                SitioWeb = string.IsNullOrWhiteSpace(sitioWeb) ? null : sitioWeb.Trim(),
                Visibilidad = visibilidad,
                RedesSociales = string.IsNullOrWhiteSpace(linkedin)
                    ? null
                    : new Dictionary<string, string> { ["linkedin"] = linkedin.Trim() }
            };
            await Api.ActualizarPerfilAsync(dto);
            msgPerfil = "Perfil actualizado.";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            guardandoPerfil = false;
        }
    }

    private async Task CambiarEmail()
    {
        guardandoEmail = true;
        msgEmail = null;
        error = null;
        try
        {
            // The new address is trimmed but the password is sent as typed. The displayed current
            // email is not changed here.
            var r = await Api.CambiarEmailAsync(nuevoEmail.Trim(), passEmail);
            msgEmail = r.Mensaje;
            // Only the password is cleared on success. The requested address stays in its field.
            passEmail = "";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            guardandoEmail = false;
        }
    }

    private async Task GuardarContrasena()
    {
        guardandoPass = true;
        msgPass = null;
        error = null;
        // The checks run in order: confirmation, then strength rules, then the API. The early
        // returns reset guardandoPass themselves because the finally block covers only the try
        // below.
        if (passNueva != passConfirm)
        {
            error = "La confirmación no coincide.";
            guardandoPass = false;
            return;
        }
        passValidacion = ValidarPassword(passNueva);
        if (passValidacion != null)
        {
            error = passValidacion;
            guardandoPass = false;
            return;
        }
        try
        {
            var r = await Api.CambiarContrasenaAsync(passActual, passNueva);
            msgPass = r.Mensaje;
            // All three password fields are cleared only after the server accepts the change.
            passActual = passNueva = passConfirm = "";
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            guardandoPass = false;
        }
    }

    /// <summary>
    /// Returns the first failing rule's message, or null if all pass. "abc1" fails length,
    /// "abcdefgh" fails the digit rule, and "abcdefg1" passes. The letter check accepts ASCII A to
    /// Z only, so "ñññññññ1" fails it.
    /// </summary>
    private static string? ValidarPassword(string? pwd)
    {
        if (string.IsNullOrEmpty(pwd) || pwd.Length < 8)
            return "La contraseña debe tener al menos 8 caracteres.";
        if (!Regex.IsMatch(pwd, @"[A-Za-z]"))
            return "La contraseña debe incluir al menos una letra.";
        if (!Regex.IsMatch(pwd, @"\d"))
            return "La contraseña debe incluir al menos un número.";
        return null;
    }

    private async Task EliminarCuenta()
    {
        eliminando = true;
        error = null;
        try
        {
            await Api.EliminarCuentaAsync(passEliminar);
            // Logout and navigation happen only after deletion succeeds. replace: true swaps the
            // history entry, so Back does not return to this page.
            await Auth.LogoutAsync();
            Nav.NavigateTo("/login", replace: true);
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            eliminando = false;
        }
    }
}

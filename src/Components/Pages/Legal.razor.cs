/*
 * Shows a legal document chosen by the Slug route segment, and anonymous visitors can open it too.
 * OnParametersSetAsync fetches the document by slug, and the render tree shows a spinner, a
 * not-found card or the title and body, based on loading and doc. Both the back button and the
 * not-found card lead to the registration page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using telmerix.Components.Layout;
using telmerix.Components.Shared;
using telmerix.Services;

namespace telmerix.Components.Pages;

[Layout(typeof(AuthLayout))]
[Route("/legal/{Slug}")]
public class Legal : ComponentBase
{
    [Parameter] public string Slug { get; set; } = "";

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    private LegalDocDto? doc;
    private bool loading = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        // AllowAnonymous is passed as true so visitors who have not signed in can read these
        // pages.
        builder.AddComponentParameter(1, "AllowAnonymous", true);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            // The early return keeps the not-found card from flashing while the fetch is still
            // pending.
            if (loading)
            {
                content.OpenComponent<PeLoading>(3);
                content.AddComponentParameter(4, "Text", "Cargando documento…");
                content.CloseComponent();
                return;
            }

            // doc is null after any failed fetch, not just a missing slug, so network and server
            // errors also show this card.
            if (doc == null)
            {
                content.OpenElement(5, "div");
                content.AddAttribute(6, "class", "pe-glass-card");
                content.AddMarkupContent(7, "<p class=\"mb-2\">Documento no encontrado.</p>\r\n            ");
                content.OpenElement(8, "button");
                content.AddAttribute(9, "type", "button");
                content.AddAttribute(10, "class", "btn pe-btn-ghost btn-sm");
                content.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Volver));
                content.AddContent(12, "Volver");
                content.CloseElement();
                content.CloseElement();
                return;
            }

            content.OpenElement(13, "div");
            content.AddAttribute(14, "class", "pe-legal-page");
            content.OpenElement(15, "button");
            content.AddAttribute(16, "type", "button");
            content.AddAttribute(17, "class", "btn pe-btn-ghost btn-sm mb-2");
            content.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Volver));
            content.AddMarkupContent(19, "<i class=\"bi bi-arrow-left\"></i> Volver\r\n            ");
            content.CloseElement();
            content.AddMarkupContent(20, "\r\n            ");
            content.OpenElement(21, "div");
            content.AddAttribute(22, "class", "pe-glass-card pe-legal-body");
            content.OpenElement(23, "h1");
            content.AddAttribute(24, "class", "h5 mb-3");
            content.AddContent(25, doc.Titulo);
            content.CloseElement();
            content.AddMarkupContent(26, "\r\n                ");
            content.OpenElement(27, "div");
            content.AddAttribute(28, "class", "pe-legal-html");
            // Wrapping the body in MarkupString makes Blazor render the server's HTML as markup
            // instead of escaped text.
            content.AddContent(29, new MarkupString(doc.Html));
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        loading = true;
        try
        {
            // The slug goes straight into the request path, and the request is sent with
            // allowAnonymous set so it also works without a session.
            doc = await Api.GetAsync<LegalDocDto>($"/legal/{Slug}", allowAnonymous: true);
        }
        catch
        {
            doc = null;
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// This always goes to /register, wherever the reader came from.
    /// </summary>
    private void Volver() => Nav.NavigateTo("/register");

    private sealed class LegalDocDto
    {
        public string Slug { get; set; } = "";
        public string Titulo { get; set; } = "";
        public string Html { get; set; } = "";
    }
}

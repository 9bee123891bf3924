// Stand-in for .NET MAUI hosting (Microsoft.Maui.Hosting, Microsoft.Maui.Controls) and the
// BlazorWebView of Microsoft.AspNetCore.Components.WebView.Maui. The builder wraps an ASP.NET Core
// WebApplicationBuilder, so the app's services and its Blazor components run on the web host that
// stubs/Device serves in place of the phone's web view.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Maui.Hosting
{
    public sealed class MauiApp
    {
        internal MauiApp(WebApplication host) => Host = host;

        /// <summary>The web host that stands in for the device's web view (stand-in only).</summary>
        public WebApplication Host { get; }

        public IServiceProvider Services => Host.Services;

        public static MauiAppBuilder CreateBuilder() => new();
    }

    public sealed class MauiAppBuilder
    {
        /// <summary>
        /// Index 0 of the command line is the program path, so only the real arguments such as
        /// --urls reach the web host.
        /// </summary>
        private readonly WebApplicationBuilder _web =
            WebApplication.CreateBuilder(Environment.GetCommandLineArgs().Skip(1).ToArray());

        public MauiAppBuilder() => _web.WebHost.UseStaticWebAssets();

        public IServiceCollection Services => _web.Services;

        public MauiApp Build() => new(_web.Build());
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Hosting;

    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : Application
        {
            builder.Services.AddSingleton<TApp>();
            builder.Services.AddSingleton<Application>(sp => sp.GetRequiredService<TApp>());
            return builder;
        }
    }
}

namespace Microsoft.Maui.Controls
{
    public class Element { }

    public class View : Element { }

    public class Page : Element { }

    public class ContentPage : Page
    {
        public View? Content { get; set; }
    }

    public class Application : Element
    {
        public Page? MainPage { get; set; }
    }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    using Microsoft.Maui.Controls;

    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }

        public List<RootComponent> RootComponents { get; } = new();
    }

    public class RootComponent
    {
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>Blazor components with interactive server rendering, in place of the web view.</summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            services.AddRazorComponents().AddInteractiveServerComponents();
            return services;
        }
    }
}

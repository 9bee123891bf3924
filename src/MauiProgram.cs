/*
 * Builds the MAUI app. It registers App as the application, adds the Blazor WebView services that
 * App's page needs, and registers each client service as a singleton so all pages share one
 * instance of it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using telmerix.Services;

namespace telmerix;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Services.AddMauiBlazorWebView();

        // Un dispositivo, un usuario: todos los servicios viven lo que vive la app.
        builder.Services.AddSingleton<HttpClient>();
        // As singletons, services such as MaterialViewState keep their state across page
        // navigations for as long as the app runs.
        builder.Services.AddSingleton<ApiSettings>();
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<ZenvaRioApi>();
        builder.Services.AddSingleton<FileDownloadService>();
        builder.Services.AddSingleton<DocumentPickerService>();
        builder.Services.AddSingleton<DeepLinkService>();
        builder.Services.AddSingleton<MaterialViewState>();
        builder.Services.AddSingleton<PushNotificationService>();

        return builder.Build();
    }
}

// Stand-in for the phone: starts the app as MAUI would (MauiProgram.CreateMauiApp), takes the
// BlazorWebView of its main page and serves its host page, with its root components interactive,
// through ASP.NET Core server rendering. `dotnet run --project stubs/Device -- --urls http://127.0.0.1:5000`
using Microsoft.AspNetCore.Components.WebView.Maui;
using Plugin.Firebase.CloudMessaging;
using ZenvaRio.Device;

var maui = telmerix.MauiProgram.CreateMauiApp();
var app = maui.Host;
app.UseStaticFiles();
app.UseAntiforgery();
app.MapRazorComponents<HostDocument>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(HostDocument.WebView(maui.Services).RootComponents
        .Select(r => r.ComponentType!.Assembly).Distinct().ToArray());
// A tapped notification, as Android delivers its intent: POST /device/tap?route=/notificaciones
app.MapPost("/device/tap", (string route) =>
{
    CrossFirebaseCloudMessaging.Current.Tap(new Dictionary<string, string> { ["route"] = route });
    return Results.Accepted();
});
app.Run();

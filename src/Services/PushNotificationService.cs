/*
 * Registers this device's push token with the API whenever a new session appears, and unregisters
 * it before logout. InitializeAsync subscribes once to AuthService.AuthChanged and to notification
 * taps, then attempts a registration. Each later auth change retries the registration, but it is
 * sent only when the session token differs from the one last registered. A tapped notification's
 * route is queued in DeepLinkService.
 */
using Plugin.Firebase.CloudMessaging;

namespace telmerix.Services;

/// <summary>
/// Notificaciones push (FCM): registra el token del dispositivo al iniciar sesión y lleva
/// la ruta de una notificación tocada a <see cref="DeepLinkService"/>.
/// </summary>
public class PushNotificationService : IDisposable
{
    private readonly ZenvaRioApi _api;
    private readonly AuthService _auth;
    private readonly DeepLinkService _deepLinks;
    private readonly IFirebaseCloudMessaging _messaging = CrossFirebaseCloudMessaging.Current;
    /// <summary>
    /// Guards the subscriptions, so repeated InitializeAsync calls add no duplicate handlers.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// The session token under which the device token was last registered. Null means the next
    /// authenticated call registers again.
    /// </summary>
    private string? _registradoConToken;

    public PushNotificationService(ZenvaRioApi api, AuthService auth, DeepLinkService deepLinks)
    {
        _api = api;
        _auth = auth;
        _deepLinks = deepLinks;
    }

    public async Task InitializeAsync()
    {
        if (!_initialized)
        {
            _initialized = true;
            _auth.AuthChanged += OnAuthChanged;
            _messaging.NotificationTapped += OnNotificationTapped;
        }
        await RegistrarAsync();
    }

    /// <summary>Da de baja el token del dispositivo; se llama antes de cerrar sesión.</summary>
    public async Task DesregistrarAsync()
    {
        if (!_auth.IsAuthenticated) return;
        try
        {
            // ApiException is ignored so logout can go on. Other exceptions propagate.
            await _api.DesregistrarDispositivoPushAsync(await _messaging.GetTokenAsync());
        }
        catch (ApiException) { }
        // Cleared so that signing in again, even with the same session token, registers the device
        // again.
        _registradoConToken = null;
    }

    private async Task RegistrarAsync()
    {
        var sesion = _auth.Token;
        if (!_auth.IsAuthenticated || sesion == _registradoConToken) return;
        // Set before the await, so an AuthChanged during the request does not send a second
        // registration. It is reset on ApiException so that a later call retries.
        _registradoConToken = sesion;
        try
        {
            await _api.RegistrarDispositivoPushAsync(await _messaging.GetTokenAsync());
        }
        catch (ApiException)
        {
            _registradoConToken = null;
        }
    }

    public void Dispose()
    {
        _auth.AuthChanged -= OnAuthChanged;
        _messaging.NotificationTapped -= OnNotificationTapped;
    }

    /// <summary>
    /// Not awaited, so the handler returns before the registration finishes.
    /// </summary>
    private void OnAuthChanged() => _ = RegistrarAsync();

    private void OnNotificationTapped(object? sender, FCMNotificationTappedEventArgs e)
    {
        // Taps without a non-empty "route" value are ignored.
        if (e.Notification.Data.TryGetValue("route", out var route) && !string.IsNullOrEmpty(route))
            _deepLinks.SetPending(route);
    }
}

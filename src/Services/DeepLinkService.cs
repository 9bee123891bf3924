/*
 * Holds one pending navigation route from a notification, announces it through RouteChanged when
 * set, and hands it out once through ConsumePending.
 */
namespace telmerix.Services;

/// <summary>
/// Enlaces desde notificaciones (notificaciones, evaluaciones, cursos…).
/// </summary>
public class DeepLinkService
{
    public string? PendingRoute { get; private set; }

    public event Action<string>? RouteChanged;

    public void SetPending(string route)
    {
        // A newer route replaces one that was never consumed.
        PendingRoute = route;
        RouteChanged?.Invoke(route);
    }

    public string? ConsumePending()
    {
        // Returns null when nothing is pending, and null again on the next call after a route is
        // returned.
        var route = PendingRoute;
        PendingRoute = null;
        return route;
    }
}

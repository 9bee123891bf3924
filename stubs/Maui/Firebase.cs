// Stand-in for the device's push service (Firebase Cloud Messaging, Plugin.Firebase.CloudMessaging):
// a registration token made once per device folder, and an event for tapped notifications.
using Microsoft.Maui.Storage;

namespace Plugin.Firebase.CloudMessaging
{
    public class FCMNotification
    {
        public FCMNotification(IDictionary<string, string> data) => Data = data;

        public IDictionary<string, string> Data { get; }
    }

    public class FCMNotificationTappedEventArgs : EventArgs
    {
        public FCMNotificationTappedEventArgs(FCMNotification notification) => Notification = notification;

        public FCMNotification Notification { get; }
    }

    public interface IFirebaseCloudMessaging
    {
        event EventHandler<FCMNotificationTappedEventArgs>? NotificationTapped;

        Task<string> GetTokenAsync();

        /// <summary>Delivers a tapped notification to the app, as Android does with its intent (stand-in only).</summary>
        void Tap(IDictionary<string, string> data);
    }

    public static class CrossFirebaseCloudMessaging
    {
        public static IFirebaseCloudMessaging Current { get; } = new DeviceMessaging();

        private sealed class DeviceMessaging : IFirebaseCloudMessaging
        {
            private const string TokenKey = "fcm_token";

            private readonly List<IDictionary<string, string>> _pendientes = new();
            private EventHandler<FCMNotificationTappedEventArgs>? _tapped;

            /// <summary>A tap raised before the app listens (the launch intent) is delivered when it starts listening.</summary>
            public event EventHandler<FCMNotificationTappedEventArgs>? NotificationTapped
            {
                add
                {
                    _tapped += value;
                    List<IDictionary<string, string>> pendientes;
                    lock (_pendientes)
                    {
                        pendientes = [.. _pendientes];
                        _pendientes.Clear();
                    }
                    foreach (var data in pendientes)
                        value?.Invoke(this, new FCMNotificationTappedEventArgs(new FCMNotification(data)));
                }
                remove => _tapped -= value;
            }

            public Task<string> GetTokenAsync()
            {
                var token = KeyValueFile.Get("fcm.json", TokenKey);
                if (token == null)
                {
                    token = "fcm-" + Guid.NewGuid().ToString("N");
                    KeyValueFile.Set("fcm.json", TokenKey, token);
                }
                return Task.FromResult(token);
            }

            public void Tap(IDictionary<string, string> data)
            {
                if (_tapped == null)
                    lock (_pendientes) _pendientes.Add(data);
                else
                    _tapped.Invoke(this, new FCMNotificationTappedEventArgs(new FCMNotification(data)));
            }
        }
    }
}

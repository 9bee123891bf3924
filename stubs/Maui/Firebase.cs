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

            public event EventHandler<FCMNotificationTappedEventArgs>? NotificationTapped;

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
                => NotificationTapped?.Invoke(this, new FCMNotificationTappedEventArgs(new FCMNotification(data)));
        }
    }
}

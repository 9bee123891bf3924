// Stand-in for Microsoft.Maui.Essentials: storage, files, picker, launcher, browser, main thread,
// connectivity and device platform, kept in the device folder (ZENVARIO_DEVICE_DIR, else ./device-data).
using System.Text.Json;

namespace Microsoft.Maui.Storage
{
    internal static class DeviceFolder
    {
        public static string Root
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("ZENVARIO_DEVICE_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Directory.GetCurrentDirectory(), "device-data");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string Sub(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

        public static void AppendLine(string file, string line) => File.AppendAllText(Path.Combine(Root, file), line + "\n");
    }

    /// <summary>A JSON dictionary in a file of the device folder.</summary>
    internal static class KeyValueFile
    {
        private static readonly object Gate = new();

        public static string? Get(string file, string key)
        {
            lock (Gate) return Read(file).GetValueOrDefault(key);
        }

        public static bool Set(string file, string key, string? value)
        {
            lock (Gate)
            {
                var data = Read(file);
                var had = data.Remove(key);
                if (value != null) data[key] = value;
                File.WriteAllText(Path.Combine(DeviceFolder.Root, file), JsonSerializer.Serialize(data));
                return had;
            }
        }

        private static Dictionary<string, string> Read(string file)
        {
            var path = Path.Combine(DeviceFolder.Root, file);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new();
        }
    }

    public static class SecureStorage
    {
        private const string File = "secure-storage.json";

        /// <summary>
        /// Values are stored as plain JSON in the device folder, unlike MAUI's SecureStorage, which
        /// encrypts them with the platform keystore.
        /// </summary>
        public static Task<string?> GetAsync(string key) => Task.FromResult(KeyValueFile.Get(File, key));

        public static Task SetAsync(string key, string value)
        {
            KeyValueFile.Set(File, key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => KeyValueFile.Set(File, key, null);
    }

    public static class Preferences
    {
        private const string File = "preferences.json";

        public static string Get(string key, string defaultValue) => KeyValueFile.Get(File, key) ?? defaultValue;

        public static void Set(string key, string value) => KeyValueFile.Set(File, key, value);
    }

    public static class FileSystem
    {
        public static string CacheDirectory => DeviceFolder.Sub("cache");

        public static string AppDataDirectory => DeviceFolder.Sub("appdata");
    }

    public class FileBase
    {
        public FileBase(string fullPath) => FullPath = fullPath;

        public string FullPath { get; }

        public string FileName => Path.GetFileName(FullPath);

        public string ContentType => Path.GetExtension(FullPath).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            _ => "application/octet-stream"
        };

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(System.IO.File.OpenRead(FullPath));
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath) { }
    }

    public class ReadOnlyFile : FileBase
    {
        public ReadOnlyFile(string fullPath) : base(fullPath) { }
    }

    public class FilePickerFileType
    {
        public FilePickerFileType(IDictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>> fileTypes)
            => FileTypes = fileTypes;

        public IDictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>> FileTypes { get; }
    }

    public class PickOptions
    {
        public string? PickerTitle { get; set; }

        public FilePickerFileType? FileTypes { get; set; }
    }

    public interface IFilePicker
    {
        Task<FileResult?> PickAsync(PickOptions? options = null);
    }

    /// <summary>Picks the first file, by name, of the device's Picker folder; null when it is empty (a cancel).</summary>
    public static class FilePicker
    {
        public static IFilePicker Default { get; } = new PickerFolder();

        private sealed class PickerFolder : IFilePicker
        {
            public Task<FileResult?> PickAsync(PickOptions? options = null)
            {
                // The options are ignored: no title and no file-type filter, unlike MAUI's picker,
                // which shows the system dialog filtered by FileTypes.
                var first = Directory.GetFiles(DeviceFolder.Sub("Picker")).Order(StringComparer.Ordinal).FirstOrDefault();
                return Task.FromResult(first == null ? null : new FileResult(first));
            }
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    using Microsoft.Maui.Storage;

    public static class MainThread
    {
        /// <summary>
        /// Runs on the calling thread, unlike MAUI, which dispatches to the UI thread.
        /// </summary>
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => funcTask();

        /// <summary>
        /// Runs the action inline before returning, unlike MAUI, which queues it on the UI thread.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action) => action();
    }

    public class OpenFileRequest
    {
        public OpenFileRequest(string title, ReadOnlyFile file)
        {
            Title = title;
            File = file;
        }

        public string Title { get; }

        public ReadOnlyFile File { get; }
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(OpenFileRequest request);
    }

    /// <summary>Records each opened file in the device's launcher.log.</summary>
    public static class Launcher
    {
        public static ILauncher Default { get; } = new LauncherLog();

        private sealed class LauncherLog : ILauncher
        {
            public Task<bool> OpenAsync(OpenFileRequest request)
            {
                DeviceFolder.AppendLine("launcher.log", request.File.FullPath);
                // Always reports success, unlike MAUI, which returns false when no app can open
                // the file.
                return Task.FromResult(true);
            }
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred
    }

    public interface IBrowser
    {
        Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode);
    }

    /// <summary>Records each opened URL in the device's browser.log.</summary>
    public static class Browser
    {
        public static IBrowser Default { get; } = new BrowserLog();

        private sealed class BrowserLog : IBrowser
        {
            public Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode)
            {
                DeviceFolder.AppendLine("browser.log", uri.ToString());
                return Task.FromResult(true);
            }
        }
    }

    public static class BrowserExtensions
    {
        public static Task<bool> OpenAsync(this IBrowser browser, string uri, BrowserLaunchMode launchMode)
            => browser.OpenAsync(new Uri(uri), launchMode);
    }

    public static class Platform
    {
        /// <summary>No activity runs in the stand-in: callers fall back to the application context.</summary>
        public static Android.App.Activity? CurrentActivity => null;
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform(string Name)
    {
        public static DevicePlatform Android { get; } = new("Android");

        public static DevicePlatform WinUI { get; } = new("WinUI");
    }
}

namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess
    {
        None,
        Internet
    }

    public interface IConnectivity
    {
        NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        public static IConnectivity Current { get; } = new Online();

        private sealed class Online : IConnectivity
        {
            /// <summary>
            /// Always reports Internet access, unlike MAUI, which reflects the device's current
            /// network state.
            /// </summary>
            public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        }
    }
}

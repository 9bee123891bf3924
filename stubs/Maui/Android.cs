// Stand-in for the Android bindings that FileDownloadService calls: the application context, the
// MediaStore Downloads collection (files in <device>/Download) and Toast (printed to the console).
using Microsoft.Maui.Storage;

namespace Android.Content
{
    public class Context
    {
        public ContentResolver? ContentResolver { get; } = new();
    }

    public class ContentValues
    {
        private readonly Dictionary<string, string> _values = new();

        public void Put(string key, string value) => _values[key] = value;

        public string? GetAsString(string key) => _values.GetValueOrDefault(key);
    }

    public class ContentResolver
    {
        /// <summary>A new entry of the collection: a file named by <c>_display_name</c> in its folder.</summary>
        public Android.Net.Uri? Insert(Android.Net.Uri url, ContentValues values)
        {
            var name = Path.GetFileName(values.GetAsString("_display_name") ?? "");
            return name.Length == 0 ? null : new Android.Net.Uri(Path.Combine(url.Path, name));
        }

        public Stream? OpenOutputStream(Android.Net.Uri uri) => File.Create(uri.Path);
    }
}

namespace Android.Net
{
    public class Uri
    {
        public Uri(string path) => Path = path;

        public string Path { get; }
    }
}

namespace Android.App
{
    public class Activity : Android.Content.Context { }

    public static class Application
    {
        public static Android.Content.Context Context { get; } = new();
    }
}

namespace Android.OS
{
    public static class Environment
    {
        public const string DirectoryDownloads = "Download";
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public static class Downloads
        {
            public static Android.Net.Uri? ExternalContentUri =>
                new(DeviceFolder.Sub(Android.OS.Environment.DirectoryDownloads));
        }
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short,
        Long
    }

    public class Toast
    {
        private readonly string _text;

        private Toast(string text) => _text = text;

        public static Toast? MakeText(Android.Content.Context? context, string text, ToastLength duration) => new(text);

        /// <summary>
        /// Only writes to the console. Android's Toast shows on screen for the given duration, and
        /// the duration is ignored here.
        /// </summary>
        public void Show() => Console.WriteLine("[toast] " + _text);
    }
}

namespace AndroidX.Core.Content
{
    /// <summary>Present so that <c>using AndroidX.Core.Content;</c> resolves; no member is called.</summary>
    public static class ContextCompat { }
}

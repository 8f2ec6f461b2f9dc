// Stand-in for Xamarin.Essentials' device calls (the served package's netstandard build only throws
// for them): the device host sets the network access and the folders; the other calls write a
// "[device]" line to standard output and keep their last value for the host and tests to read.
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4,
    }

    public static class Connectivity
    {
        /// <summary>Set by the host (its "network on|off" command).</summary>
        public static NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
    }

    public static class MainThread
    {
        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => Device.InvokeOnMainThreadAsync(funcTask);

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => Device.InvokeOnMainThreadAsync(funcTask);
    }

    public static class FileSystem
    {
        /// <summary>The device's storage; the host may set it.</summary>
        public static string RootDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "melsarix-device");

        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(RootDirectory, "cache")).FullName;
    }

    public class ShareFile
    {
        public ShareFile(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }

        public ShareFile File { get; set; }
    }

    public static class Share
    {
        /// <summary>Where shared files are copied; the host sets and prints it.</summary>
        public static string TargetDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "melsarix-shared");

        public static string LastSharedFile { get; private set; }

        public static Task RequestAsync(ShareFileRequest request)
        {
            Directory.CreateDirectory(TargetDirectory);
            LastSharedFile = Path.Combine(TargetDirectory, Path.GetFileName(request.File.FullPath));
            File.Copy(request.File.FullPath, LastSharedFile, true);
            Console.WriteLine($"[device] share: {request.Title}: {LastSharedFile}");
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        public static string LastUri { get; private set; }

        /// <summary>False plays a device with no app for the uri: opening then fails, as on a phone.</summary>
        public static bool HasApp { get; set; } = true;

        public static Task OpenAsync(string uri)
        {
            if (!HasApp)
            {
                throw new InvalidOperationException($"No app can open {uri}");
            }
            LastUri = uri;
            Console.WriteLine($"[device] open: {uri}");
            return Task.CompletedTask;
        }

        public static async Task<bool> TryOpenAsync(Uri uri)
        {
            await OpenAsync(uri.ToString());
            return true;
        }
    }

    public static class PhoneDialer
    {
        public static string LastNumber { get; private set; }

        public static void Open(string number)
        {
            LastNumber = number;
            Console.WriteLine($"[device] dial: {number}");
        }
    }

    public static class Clipboard
    {
        private static string text;

        public static Task SetTextAsync(string text)
        {
            Clipboard.text = text;
            Console.WriteLine($"[device] clipboard: {text}");
            return Task.CompletedTask;
        }

        public static Task<string> GetTextAsync() => Task.FromResult(text);
    }

    public static class Vibration
    {
        public static TimeSpan LastDuration { get; private set; }

        public static void Vibrate(TimeSpan duration)
        {
            LastDuration = duration;
            Console.WriteLine($"[device] vibrate: {duration.TotalSeconds}s");
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }
}

namespace Xamarin.Essentials.Interfaces
{
    /// <summary>Registered by the app; nothing reads from it yet.</summary>
    public interface IAppInfo
    {
    }
}

namespace Xamarin.Essentials.Implementation
{
    public class AppInfoImplementation : Interfaces.IAppInfo
    {
    }
}

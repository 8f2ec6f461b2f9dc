// Stand-in for the App Center SDK (Microsoft.AppCenter, .Analytics, .Crashes), a telemetry service
// that is not served: each call writes what it gets to standard error.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// Start ignores appSecret and keeps no record of the services, so Analytics and Crashes
        /// print whether or not they were started, whereas the SDK drops calls to a service Start
        /// did not start.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            Console.Error.WriteLine($"[AppCenter] Start {string.Join(", ", services.Select(s => s.Name))}");
        }

        internal static string Format(IDictionary<string, string> properties)
        {
            return properties == null ? "" : string.Join("; ", properties.Select(p => $"{p.Key}={p.Value}"));
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            Console.Error.WriteLine($"[AppCenter] Event {name} {AppCenter.Format(properties)}");
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            // Crash reporting records no error without an exception.
            if (exception == null)
            {
                Console.Error.WriteLine("[AppCenter] TrackError refused: the exception is null");
                return;
            }
            Console.Error.WriteLine($"[AppCenter] Error {exception?.GetType().Name}: {exception?.Message} {AppCenter.Format(properties)} {string.Join(" ", attachments.Select(a => a?.Text))}");
        }
    }

    public class ErrorAttachmentLog
    {
        public string Text { get; private set; }

        public string FileName { get; private set; }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName)
        {
            return new ErrorAttachmentLog { Text = text, FileName = fileName };
        }
    }
}

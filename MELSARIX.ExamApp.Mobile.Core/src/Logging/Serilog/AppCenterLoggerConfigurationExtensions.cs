using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Linq;

namespace MELSARIX.ExamApp.Mobile.Core.Logging.Serilog
{
    /// <summary>
    /// Enables the logging with the Microsoft AppCenter framework.
    /// </summary>
    public static class AppCenterLoggerConfigurationExtensions
    {
        /// <summary>
        /// Registers AppCenterSink with Serilog; events below restrictedToMinimumLevel are
        /// filtered, and when levelSwitch is given, it controls the level.
        /// </summary>
        public static LoggerConfiguration AppCenter(
            this LoggerSinkConfiguration sinkConfiguration,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose,
            LoggingLevelSwitch? levelSwitch = null,
            IFormatProvider? formatProvider = null)
        {
            if (sinkConfiguration is null)
                throw new ArgumentNullException(nameof(sinkConfiguration));

            return sinkConfiguration.Sink(new AppCenterSink(formatProvider), restrictedToMinimumLevel, levelSwitch);
        }
    }

    /// <summary>
    /// Serilog sink that writes to AppCenter Analytics and Crashes.
    /// </summary>
    public sealed class AppCenterSink : ILogEventSink
    {
        /// <summary>
        /// May be null, in which case rendering uses the current culture.
        /// </summary>
        private readonly IFormatProvider? _formatProvider;


        /// <summary>
        /// Constructor for this log sink.
        /// </summary>
        /// <param name="formatProvider">Format provider.</param>
        public AppCenterSink(IFormatProvider? formatProvider)
        {
            _formatProvider = formatProvider;
        }


        /// <summary>
        /// Send log event, log event is sent as mandatory.
        /// </summary>
        /// <param name="logEvent">Event to log.</param>
        public void Emit(LogEvent logEvent)
        {
            if (logEvent is null)
            {
                throw new ArgumentNullException(nameof(logEvent));
            }

            // Verify if we have an exception
            if (logEvent.Exception != null)
            {
                // Events that carry an exception go to Crashes as errors, and all other events go
                // to Analytics as custom events.
                TrackError(logEvent);
            }
            else
            {
                TrackEvent(logEvent);
            }
        }


        /// <summary>
        /// Send a log event.
        /// </summary>
        /// <param name="logEvent">Log event to send.</param>
        private void TrackEvent(LogEvent logEvent)
        {
            string message = logEvent.RenderMessage(_formatProvider);
            var properties = GetProperties(logEvent);
            // The rendered message becomes the Analytics event name.
            Analytics.TrackEvent(message, properties);
        }


        /// <summary>
        /// Send an error log event.
        /// Will be interpreted as Error Crash in AppCenter portal.
        /// </summary>
        /// <param name="logEvent">Error log event to send.</param>
        private void TrackError(LogEvent logEvent)
        {
            var exception = logEvent.Exception!;
            var properties = GetProperties(logEvent);
            // The rendered message is sent as a text attachment because Crashes.TrackError takes
            // no message argument; no file name is given.
            var attachment = ErrorAttachmentLog.AttachmentWithText(logEvent.RenderMessage(_formatProvider), null);

            Crashes.TrackError(exception, properties, attachment);
        }


        /// <summary>
        /// Get properties of the log event.
        /// </summary>
        /// <param name="logEvent">Log event.</param>
        /// <returns>Dictionary of the log event properties.</returns>
        private System.Collections.Generic.IDictionary<string, string>? GetProperties(LogEvent logEvent)
        {
            var logEventProperties = logEvent.Properties;
            // A null property value maps to a null string instead of being left out.
            return logEventProperties?.ToDictionary(item => item.Key, item => item.Value?.ToString(null, _formatProvider));
        }
    }
}

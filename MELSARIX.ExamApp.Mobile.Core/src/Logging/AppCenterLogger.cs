/*
 * Forwards Microsoft.Extensions.Logging entries to App Center. Each enabled entry is formatted and
 * tagged with this logger's name, then sent either as an Analytics event or as a Crashes error.
 * Scope state is ignored, and BeginScope returns the shared DefaultScope.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.Logging;

namespace MELSARIX.ExamApp.Mobile.Core.Logging
{
   public class AppCenterLogger : ILogger
   {
      /// <summary>
      /// Sent with every entry under the "LoggerName" key, next to the formatted message.
      /// </summary>
      private readonly string name;

      public AppCenterLogger(string name) => this.name = name;

      public IDisposable BeginScope<TState>(TState state) => DefaultScope.Instance;

      /// <summary>
      /// Every level except None counts as enabled, so this logger sets no minimum level of its
      /// own.
      /// </summary>
      public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

      public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
      {
         if (!this.IsEnabled(logLevel))
         {
            return;
         }

         string message = formatter(state, exception);

         Dictionary<string, string> messageParams = new Dictionary<string, string>
         {
            { "LoggerName", this.name },
            { "Message", message }
         };

         // An entry with an empty message and no exception is dropped, but an exception with an
         // empty message is still sent.
         if (string.IsNullOrEmpty(message) && exception == null)
         {
            return;
         }

         // Only an Error with an exception goes to crash reporting, which takes no error without
         // one; every other entry, Critical included, becomes an event named after the level.
         if (logLevel != LogLevel.Error || exception == null)
         {
            Analytics.TrackEvent(GetLogLevelString(logLevel), messageParams);
         }
         else
         {
            Crashes.TrackError(exception, messageParams);
         }
      }

      /// <summary>
      /// Turns a level into the event name. None is never passed here from Log, because IsEnabled
      /// filters it out, but any undefined level throws.
      /// </summary>
      private static string GetLogLevelString(LogLevel logLevel)
      {
         switch (logLevel)
         {
            case LogLevel.Trace:
            {
               return "Trace";
            }

            case LogLevel.Debug:
            {
               return "Debug";
            }

            case LogLevel.Information:
            {
               return "Information";
            }

            case LogLevel.Warning:
            {
               return "Warning";
            }

            case LogLevel.Error:
            {
               return "Error";
            }

            case LogLevel.Critical:
            {
               return "Critical";
            }

            default:
            {
               throw new ArgumentOutOfRangeException(nameof(logLevel));
            }
         }
      }
   }
}

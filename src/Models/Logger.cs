/*
 * Static wrapper that writes error, information and debug messages through one shared ILogger and
 * pads each message with blank lines. RuntimeLogs is assigned in Startup.ConfigureLogging. Until
 * then every method here returns without logging.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ClientService.Models
{
    public static class Logger
    {
        public static ILogger RuntimeLogs;
        public static bool IsService = false;

        public static void LogError(string message)
        {
            EventId eventId = new EventId(10101, "Runtime Error:");
            if (RuntimeLogs != null)
                RuntimeLogs.Log(LogLevel.Error, eventId, $"\n{message}\n\n");
        }

        public static void LogInformation(string message)
        {
            EventId eventId = new EventId(10101, "Runtime Information:");
            if (RuntimeLogs != null)
                RuntimeLogs.Log(LogLevel.Information, eventId, $"\n{message}\n\n");
        }

        public static void LogDebug(string message)
        {
            // Error and information both use event id 10101, while debug uses 10102.
            EventId eventId = new EventId(10102, "Runtime Debug:");
            if (RuntimeLogs != null)
                RuntimeLogs.Log(LogLevel.Debug, eventId, $"\n{message}\n\n");
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;

namespace Reason.rsEngine
{
    internal enum LogType
    {
        /// <summary>Queued: the event waits in the logs folder.</summary>
        Event,
        /// <summary>Queued, then the helper uploads the queue now.</summary>
        SendInstant,
        /// <summary>As SendInstant, but waits for the helper, since the program is being removed.</summary>
        SendUninstall
    }

    /// <summary>
    /// Writes each event as one file into the logs folder, the queue that the logger helper
    /// uploads to the logs server. Any failure throws, so that the caller can retry.
    /// </summary>
    internal class Logger
    {
        private readonly string logsServer;
        private readonly string logsDirectory;
        private readonly string loggerExecutable;

        internal Logger(string logsServer, string logsDirectory, string loggerExecutable)
        {
            this.logsServer = logsServer;
            this.logsDirectory = logsDirectory;
            this.loggerExecutable = loggerExecutable;
        }

        internal void log(LogType type, string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                Directory.CreateDirectory(logsDirectory);
                // The name starts with the time, so the helper can upload the oldest first.
                var name = DateTime.UtcNow.Ticks.ToString("D19") + "_" + Guid.NewGuid().ToString("N") + ".log";
                File.WriteAllText(Path.Combine(logsDirectory, name), text);
            }

            if (type == LogType.Event)
            {
                return;
            }

            var helper = Process.Start(new ProcessStartInfo(loggerExecutable, "\"" + logsServer + "\" \"" + logsDirectory + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (type == LogType.SendUninstall)
            {
                helper.WaitForExit();
            }
        }
    }
}

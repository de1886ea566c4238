using System;
using System.IO;

namespace Reason.rsEngine
{
    /// <summary>
    /// The engine's own diagnostics: one text file a module, in the program's folder.
    /// </summary>
    internal static class LogManager
    {
        private static readonly object _Lock = new object();

        internal static void logError(string module, string className, string method, string tag, Exception exception)
        {
            write(module, "ERROR " + className + "." + method + " [" + tag + "] " + exception);
        }

        internal static void logDebugEvent(string module, string text)
        {
            write(module, "DEBUG " + text);
        }

        private static void write(string module, string text)
        {
            // One lock shared by all modules keeps the lines from this process whole. It doesn't
            // cover other processes.
            lock (_Lock)
            {
                // AppendAllText creates the file on first use. The times are local, to the
                // millisecond.
                File.AppendAllText(Path.Combine(Manager.CurrentDirectory, module + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
        }
    }
}

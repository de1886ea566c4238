using Microsoft.Win32.TaskScheduler;
using Reason.rsEngine;

namespace Reason.rsUtils
{
    class Constants
    {
        internal static string LOGGER_EXECUTABLE_PATH = "rsLggr.exe";

        internal static string REASON_LOGS_DIRECTORY = "Logs";
        /// <summary>
        /// The logs server and directory are chosen by product name. "BF" selects the second pair;
        /// every other product uses the Reason pair.
        /// </summary>
        internal static string REASON_LOGS_SERVER = "https://logs.vendor-one.example/event";

        internal static string BF_LOGS_DIRECTORY = "Logs";
        internal static string BF_LOGS_SERVER = "https://logs.vendor-two.example/event";

        internal static string UPDATER_EXECUTABLE_PATH = "rsUpdt.exe";
    }
}

using System;
using System.IO;
using System.Text;

namespace Reason.rsEngine
{
    /// <summary>
    /// The engine's state: which product runs it, its version and folder, and whether the program
    /// has initialized it yet.
    /// </summary>
    public static class Manager
    {
        private static bool _Initialized;

        internal static string Product { get; private set; } = "";
        internal static string CurrentVersion { get; private set; } = "";
        internal static bool DebugMode { get; private set; }

        /// <summary>
        /// The program's own folder, where the logger helper and the Logs folder sit.
        /// </summary>
        internal static string CurrentDirectory { get; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Called once by the program's start, before any other engine call.
        /// </summary>
        public static void initialize(string product, string version, bool debugMode)
        {
            Product = product;
            CurrentVersion = version;
            DebugMode = debugMode;
            _Initialized = true;
        }

        internal static bool isInitialized(bool logError, string caller)
        {
            if (!_Initialized && logError)
            {
                LogManager.logError("rsEngine", nameof(Manager), caller, "NotInitialized",
                    new InvalidOperationException("The engine is not initialized"));
            }
            return _Initialized;
        }

        /// <summary>
        /// True only for a whole executable image: the "MZ" header, and the "PE\0\0" signature at
        /// the offset that the header gives at 0x3C.
        /// </summary>
        internal static bool checkFileIntegrity(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            var image = File.ReadAllBytes(path);
            if (image.Length < 0x40 || image[0] != 'M' || image[1] != 'Z')
            {
                return false;
            }

            var peOffset = BitConverter.ToInt32(image, 0x3C);
            return peOffset > 0 && peOffset <= image.Length - 4
                && Encoding.ASCII.GetString(image, peOffset, 4) == "PE\0\0";
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Reason.rsEngine;
using Reason.rsUtils;
using Xunit;

namespace Tests
{
    [CollectionDefinition("engine")]
    public class EngineCollection : ICollectionFixture<EngineFixture>
    {
    }

    /// <summary>
    /// Does the program's start once for all tests: the engine initialized, and both logs server
    /// fields pointed at the logs server stand-in on loopback, whose output lines it collects.
    /// </summary>
    public sealed class EngineFixture : IDisposable
    {
        private readonly Process server;
        private readonly List<string> lines = new List<string>();

        public EngineFixture()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();

            server = Process.Start(new ProcessStartInfo(Path.Combine(Manager.CurrentDirectory, "LogsServer.exe"), address)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            server.OutputDataReceived += (sender, line) => { lock (lines) lines.Add(line.Data ?? ""); };
            server.BeginOutputReadLine();
            Assert.True(WaitFor(() => Received("listening")));

            Manager.initialize("RS", "1.0.0", false);
            Constants.REASON_LOGS_SERVER = address;
            Constants.BF_LOGS_SERVER = address;
        }

        internal static string LogsDirectory => Path.Combine(Manager.CurrentDirectory, Constants.REASON_LOGS_DIRECTORY);

        internal static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(100))
            {
                if (DateTime.Now > end) return false;
            }
            return true;
        }

        internal bool Received(string marker)
        {
            lock (lines) return lines.Any(line => line.Contains(marker));
        }

        /// <summary>The queued files that hold the marker.</summary>
        internal static int Queued(string marker)
        {
            return !Directory.Exists(LogsDirectory) ? 0 : Directory.GetFiles(LogsDirectory).Count(file => File.ReadAllText(file).Contains(marker));
        }

        /// <summary>
        /// Waits until the helpers have emptied the queue, so that none of them takes the files
        /// that a later test counts.
        /// </summary>
        internal static void Drain()
        {
            Assert.True(WaitFor(() => Directory.GetFiles(LogsDirectory).Length == 0));
        }

        internal static EventLogManager.EventLog Event(string eventname, string tag)
        {
            return new EventLogManager.EventLog(eventname, "test", "ok", tag, "", 0, 0, 0, 0, 0, 0, 0, "1.0.0", "");
        }

        public void Dispose()
        {
            server.Kill();
        }
    }
}

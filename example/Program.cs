using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Reason.rsEngine;
using Reason.rsUtils;

namespace Example
{
    /// <summary>
    /// Does the client program's part: initializes the engine, points the logs server at the
    /// address given first, and runs the one job named next.
    /// Usage: Example.exe &lt;logs server&gt; &lt;job&gt; [input...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Only the argument count is checked here; each job then reads its own inputs by
            // index.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe <logs server> queue|send <eventname> <tag> | flush | alive"
                    + " | register <registryKey> <taskName> <updaterServerURL> | unregister <taskName>"
                    + " | update <registryKey> | flags [n...]");
                return 2;
            }

            // This must come before any other engine call, since every new EventLog copies
            // Manager.Product.
            Manager.initialize("RS", "1.0.0", false);
            // Set before the logger is first created, which is on the first use of EventLogManager.
            Constants.REASON_LOGS_SERVER = args[0];
            Constants.BF_LOGS_SERVER = args[0];
            run(args[1], args.Skip(2).ToArray());
            return 0;
        }

        private static EventLogManager.EventLog newEventLog(string eventname, string tag)
        {
            // Only the event name and tag vary; the counts are zero, and the version matches the
            // one given to initialize.
            return new EventLogManager.EventLog(eventname, "example", "ok", tag, "", 0, 0, 0, 0, 0, 0, 0, "1.0.0", "");
        }

        private static void run(string job, string[] input)
        {
            switch (job)
            {
                // queue and send need two inputs after the job. With fewer, input[1] throws
                // IndexOutOfRangeException, because Main checks only for a server and a job.
                case "queue":
                    EventLogManager.addQueuedEventLog(newEventLog(input[0], input[1]));
                    Console.WriteLine("queued " + input[0] + " in " + Path.Combine(Manager.CurrentDirectory, Constants.REASON_LOGS_DIRECTORY));
                    break;
                case "send":
                    EventLogManager.sendEventLog(newEventLog(input[0], input[1]), false);
                    Console.WriteLine("sent " + input[0] + " to " + Constants.REASON_LOGS_SERVER);
                    break;
                case "flush":
                    EventLogManager.sendQueuedEventLogs(false);
                    Console.WriteLine("started the upload of the queue to " + Constants.REASON_LOGS_SERVER);
                    break;
                case "alive":
                    // EVNLA holds the time of the last alive event in DateTime ticks, as the tests
                    // read it.
                    EventLogManager.sendAliveEventLog(newEventLog("alive", ""), false);
                    Console.WriteLine("alive event sent unless one went within 24 hours (EVNLA = "
                        + Settings.getSettingInt64("EVNLA") + ")");
                    break;
                case "register":
                    // The updater is looked for beside this executable, not in the working
                    // directory.
                    var self = Assembly.GetEntryAssembly().Location;
                    var updater = Path.Combine(Path.GetDirectoryName(self), Constants.UPDATER_EXECUTABLE_PATH);
                    // The inputs are, in order, the registry key, the task name and the updater
                    // server address, as the usage line lists them.
                    Updater.registerUpdater(self, updater, input[1], "Updates the client", "Example", input[0], input[2], "/silent");
                    Console.WriteLine("registered the updater under " + input[0] + " and as the tasks " + input[1]);
                    break;
                case "unregister":
                    Updater.deleteUpdaterTasks(input[0]);
                    Console.WriteLine("deleted the tasks " + input[0] + " if flag 32 is on: " + FeatureFlags.smethod_10(32));
                    break;
                case "update":
                    Console.WriteLine("starting the updater if an update is pending under " + input[0]);
                    Updater.updateIfAvailable(input[0]);
                    Console.WriteLine("no update is pending");
                    break;
                case "flags":
                    // Each n sets bit n, so "flags 0 5" gives 1 | 32 = 0x21, and no n at all gives
                    // 0, with every flag off. A non-number throws FormatException. A shift of a
                    // long uses only the low six bits, so 64 sets bit 0.
                    var mask = input.Aggregate(0L, (flags, n) => flags | 1L << int.Parse(n));
                    Settings.setSetting(FeatureFlags.SettingName, mask);
                    Console.WriteLine("feature flags set to 0x" + mask.ToString("x"));
                    break;
                default:
                    Console.Error.WriteLine("unknown job " + job);
                    Environment.ExitCode = 2;
                    break;
            }
        }
    }
}

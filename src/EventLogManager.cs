using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Reason.rsEngine;
using Reason.rsEngine.Utilities;

namespace Reason.rsUtils
{
    public static partial class EventLogManager
    {
        private static string LastEventLogHash { get; set; } = "";
        private static long LastEventLogTime { get; set; } = 0;

        private static object _LoggerLock = new object();
        private static Logger _oLogger = createLogger();

        private static long _LastAliveEventLog = 0;
        private static readonly object _LastAliveEventLogLock = new object();

        private static string getLogsServer()
        {
            return Manager.Product.ToUpper() == "BF" ? Constants.BF_LOGS_SERVER : Constants.REASON_LOGS_SERVER;
        }
        private static string getLoggerExec()
        {
            return Path.Combine(Manager.CurrentDirectory, Constants.LOGGER_EXECUTABLE_PATH);
        }
        private static void trySendClientErrorLog(Exception exception)
        {
            // Random.Next(0, 1000) yields 0 to 999, so about one failure in 1000 is uploaded. A
            // single fixed value passes, so which value it is does not matter.
            var draw = new Random().Next(0, 1000);
            if (draw != 777)
            {
                return;
            }

            var logsServer = getLogsServer();
            if (string.IsNullOrEmpty(logsServer))
            {
                return;
            }

            // The report goes straight to the server with WebClient, not through the helper
            // process, so it still works when the helper is the part that failed.
            var log = new EventLog("clienterror", "", "", exception.Message, "Logger",
                0, 0, 0, 0, 0, 0, 0, Manager.CurrentVersion, "");
            var bytes = Encoding.UTF8.GetBytes(log.ToString());

            try
            {
                using (var wb = new WebClient())
                {
                    wb.UploadData(logsServer, bytes);
                }
            }
            catch (Exception)
            {
                // Silently ignore if the Logger is not all setup
            }
        }

        private static Logger createLogger()
        {
            try
            {
                // Verify first you can create it
                var logger_executable = getLoggerExec();
                if (!File.Exists(logger_executable))
                {
                    return null;
                }

                // A helper that fails the integrity check leaves the logger null. Later log calls
                // then throw and fall into the retry path.
                if (!Manager.checkFileIntegrity(logger_executable))
                {
                    return null;
                }

                // Create the logger
                if (Manager.Product.ToUpper() == "BF")
                {
                    var bfLogsDirectory = Path.Combine(Manager.CurrentDirectory, Constants.BF_LOGS_DIRECTORY);
                    return new Logger(Constants.BF_LOGS_SERVER, bfLogsDirectory, logger_executable);
                }

                var reasonLogsDirectory = Path.Combine(Manager.CurrentDirectory, Constants.REASON_LOGS_DIRECTORY);
                return new Logger(Constants.REASON_LOGS_SERVER, reasonLogsDirectory, logger_executable);
            }
            catch (Exception e)
            {
                LogManager.logError("rsEngine", "EventLogManager", "createLogger", "Wrapper", e);
            }

            return null;
        }

        /// <summary>
        /// Creation is retried on each access while the field is null, so a helper executable that
        /// appears later is picked up. The lock stops two threads from creating it at once.
        /// </summary>
        internal static Logger oLogger
        {
            get
            {
                if (_oLogger == null)
                {
                    lock (_LoggerLock)
                    {
                        if (_oLogger == null)
                            _oLogger = createLogger();
                    }
                }

                return _oLogger;
            }
        }

        /// <summary>
        /// Holds one failed write so it can be replayed on a pool thread with the same payload and
        /// log type.
        /// </summary>
        private class RetryContext
        {
            public string log;
            public LogType type;

            public RetryContext(string log, LogType logType)
            {
                this.log = log;
                this.type = logType;
            }
        }

        /// <summary>
        /// Makes up to 10 attempts, each after a 10 second pause, so a write is given up after
        /// about 100 seconds. Only the last failure is passed on for sampled reporting.
        /// </summary>
        private static void retry_send(RetryContext context)
        {
            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(10 * 1000);
                try
                {
                    oLogger.log(context.type, context.log);
                    break;
                }
                catch (Exception exception)
                {
                    if (i == 9)
                    {
                        trySendClientErrorLog(exception);
                    }
                }
            }
        }

        private static void queue_retry_send(RetryContext retryContext)
        {
            try
            {
                ThreadPool.QueueUserWorkItem(ignored =>
                {
                    retry_send(retryContext);
                });
            }
            catch (Exception)
            {
                //Who cares
            }
        }

        public static void addQueuedEventLog(string flattenedEventLog, bool async = false)
        {
            if (!Manager.isInitialized(true, nameof(addQueuedEventLog)))
            {
                return;
            }

            // Null or very short strings are ignored without retry.
            if (flattenedEventLog != null && flattenedEventLog.Length >= 10)
            {
                if (async)
                {
                    // The work is queued on a pool thread that re-enters this method
                    // synchronously, so the checks above run again on that thread.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        addQueuedEventLog(flattenedEventLog, false);
                    });
                }
                else
                {
                    try
                    {
                        oLogger.log(LogType.Event, flattenedEventLog);
                    }
                    catch
                    {
                        // If local logging fails we queue it up for a later retry
                        queue_retry_send(new RetryContext(flattenedEventLog, LogType.Event));
                    }
                }
            }
        }

        public static void addQueuedEventLog(EventLog eventLog, bool async = false)
        {
            if (!Manager.isInitialized(true, nameof(addQueuedEventLog)))
            {
                return;
            }

            // Building the key throws when the event is null. The catch lets the call go on, so
            // ToString below then raises the exception to the caller.
            try
            {
                if (Manager.DebugMode)
                {
                    LogManager.logDebugEvent("rsEngine", "EventLogManager.AddQueuedEventLog (" + eventLog.ToString().Replace("\n", "") + ")");
                }

                // Only the most recent event is remembered. A different event in between resets
                // it, so an A, B, A sequence sends all three.
                var hash = eventLog.Eventname + eventLog.Type + eventLog.Status + eventLog.Tag + eventLog.Tag2;
                // A time of 0 means nothing has been sent yet, so the first event is never treated
                // as a duplicate.
                if (LastEventLogHash == hash && LastEventLogTime > 0)
                {
                    var timeDiff = new TimeSpan(DateTime.Now.Ticks - LastEventLogTime);
                    // For example, the same event sent at 10:00 and again at 10:29 is dropped. If
                    // it comes again at 10:31, it is sent and the window restarts at 10:31.
                    if (timeDiff.TotalMinutes < 30)
                    {
                        if (Manager.DebugMode)
                        {
                            LogManager.logDebugEvent("rsEngine", "EventLogManager.AddQueuedEventLog.DuplicateIgnored (" + eventLog.ToString().Replace("\n", "") + ")");
                        }
                        return;
                    }
                }
                LastEventLogHash = hash;
                LastEventLogTime = DateTime.Now.Ticks;
            }
            catch
            {

            }

            addQueuedEventLog(eventLog.ToString(), async);
        }

        public static void sendQueuedEventLogs(bool async)
        {
            if (!Manager.isInitialized(true, nameof(sendQueuedEventLogs)))
            {
                return;
            }

            if (async)
            {
                ThreadPool.QueueUserWorkItem(o =>
                {
                    sendQueuedEventLogs(false);
                });
            }
            else
            {
                try
                {
                    // Send Queued EventLogs
                    oLogger.log(LogType.SendInstant, "");
                }
                catch (Exception e)
                {
                    LogManager.logError("rsEngine", nameof(EventLogManager), nameof(sendQueuedEventLogs), "Wrapper", e);
                }
            }
        }

        private static long LastAliveEventLog
        {
            get
            {
                lock (_LastAliveEventLogLock)
                {
                    return _LastAliveEventLog;
                }
            }
            set
            {
                lock (_LastAliveEventLogLock)
                {
                    _LastAliveEventLog = value;
                }
            }
        }

        internal static void sendAliveEventLog(EventLog eventLog, bool async)
        {
            try
            {
                // The in-memory value starts at 0, so the first call loads the time saved by an
                // earlier run. Math.Max turns a negative stored value into 0.
                if (LastAliveEventLog == 0)
                {
                    LastAliveEventLog = Math.Max(0, Settings.getSettingInt64("EVNLA"));
                }
                var now = DateTime.Now;
                // Duration makes the gap absolute, so a saved time up to 24 hours ahead of the
                // clock also suppresses the heartbeat.
                var delta = new TimeSpan(now.Ticks - LastAliveEventLog).Duration();
                if (delta.TotalHours < 24)
                    return;

                // The time is saved before sending, so a send that fails is not tried again for
                // another 24 hours.
                LastAliveEventLog = DateTime.Now.Ticks;
                Settings.setSetting("EVNLA", LastAliveEventLog);

                sendEventLog(eventLog, async);
            }
            catch (Exception e)
            {
                LogManager.logError("rsEngine", nameof(EventLogManager), nameof(sendAliveEventLog), "Wrapper", e);
            }
        }

        public static void sendEventLog(EventLog eventLog, bool async)
        {
            if (!Manager.isInitialized(true, nameof(sendEventLog)))
            {
                return;
            }


            if (async)
            {
                // Async implementation
                ThreadPool.QueueUserWorkItem(o =>
                {
                    sendEventLog(eventLog, false);
                }, null);
                return;
            }

            string logString = null;
            var priority = LogType.SendInstant;
            try
            {
                logString = eventLog.ToString();
                // Strings of 10 characters or fewer are dropped here. The string overload drops
                // only those shorter than 10.
                if (logString.Length <= 10)
                {
                    return;
                }

                if (Manager.DebugMode)
                {
                    LogManager.logDebugEvent("rsEngine", "EventLogManager.sendEventLog (" + eventLog.ToString().Replace("\n", "") + ")");
                }


                //Uploading Async
                priority = (eventLog.Eventname.Equals("Uninstall", StringComparison.OrdinalIgnoreCase) ? LogType.SendUninstall : LogType.SendInstant);
                oLogger.log(priority, logString);
            }
            catch (Exception)
            {
                // If local logging fails we queue it up for a later retry. An event that could not
                // be turned into text has nothing to retry and is dropped.
                if (logString != null)
                {
                    queue_retry_send(new RetryContext(logString, priority));
                }
            }
        }

        public partial class EventLog
        {
            internal string Eventversion;
            internal string EventLogID;
            internal DateTime Datetime;
            internal string RUserID;
            internal string Product;
            internal string Version;
            internal string OsVersion;
            internal string Eventname;
            internal string Tag;
            internal string Tag2;
            internal string Status;
            internal string Type;
            internal int Scanned;
            internal int Detected;
            internal int High;
            internal int Medium;
            internal int Low;
            internal int Suspicious;
            internal int Whitelist;
            internal string Features;
            internal string NeedleData;
            internal string NeedleH;
            internal string Aflt;
            internal string cd;
            internal string cr;

            internal string ic_uid;
            internal string i_data;

            public override string ToString()
            {
                StringBuilder sb1 = new StringBuilder("");
                sb1.Append("{");
                sb1.Append("\"Eventversion\": \"" + Eventversion + "\",");
                sb1.Append("\"EventLogID\": \"" + EventLogID + "\",");
                // The timestamp is written as epoch time, not as a formatted date.
                sb1.Append("\"Datetime\": \"" + Datetime.toEPOCHTimeTime().ToString() + "\",");
                sb1.Append("\"RUserID\": \"" + RUserID.Replace("\"", "").Replace("\n", "") + "\",");
                sb1.Append("\"Product\": \"" + Product.Replace("\"", "").Replace("\n", "") + "\",");
                // These fields appear only when they are non-empty. A null field throws here:
                // sendEventLog then drops the event, addQueuedEventLog passes the exception on.
                if (NeedleData.Length > 0)
                {
                    sb1.Append("\"NeedleData\": \"" + NeedleData.Replace("\"", "").Replace("\n", "") + "\",");
                }
                if (NeedleH.Length > 0)
                {
                    sb1.Append("\"NeedleH\": \"" + NeedleH.Replace("\"", "").Replace("\n", "") + "\",");
                }
                if (Aflt.Length > 0)
                {
                    sb1.Append("\"Aflt\": \"" + Aflt.Replace("\"", "").Replace("\n", "") + "\",");
                }
                if (cd.Length > 0)
                {
                    sb1.Append("\"cd\": \"" + cd.Replace("\"", "").Replace("\n", "") + "\",");
                }
                if (cr.Length > 0)
                {
                    sb1.Append("\"cr\": \"" + cr.Replace("\"", "").Replace("\n", "") + "\",");
                }

                if (ic_uid.Length > 0)
                {
                    sb1.Append("\"ic_uid\": \"" + ic_uid.Replace("\"", "").Replace("\n", "") + "\",");
                }
                if (i_data.Length > 0)
                {
                    sb1.Append("\"i_data\": \"" + i_data.Replace("\"", "").Replace("\n", "") + "\",");
                }

                sb1.Append("\"Version\": \"" + Version.Replace("\"", "").Replace("\n", "") + "\",");
                sb1.Append("\"OSVersion\": \"" + OsVersion.Replace("\"", "").Replace("\n", "") + "\",");
                sb1.Append("\"Eventname\": \"" + Eventname.Replace("\"", "").Replace("\n", "") + "\",");
                // The text is cut to 500 characters before backslashes become "\/". The output can
                // therefore be longer than 500 characters.
                sb1.Append("\"Tag\": \"" + StringUtils.TrimString(Tag, 500).Replace("\"", "").Replace("\n", "").Replace("\\", @"\/") + "\",");
                sb1.Append("\"Tag2\": \"" + StringUtils.TrimString(Tag2, 500).Replace("\"", "").Replace("\n", "").Replace("\\", @"\/") + "\",");
                sb1.Append("\"Status\": \"" + Status.Replace("\"", "").Replace("\n", "") + "\",");
                sb1.Append("\"Type\": \"" + Type.Replace("\"", "").Replace("\n", "") + "\",");
                // Counts are written as quoted strings, not JSON numbers.
                sb1.Append("\"Scanned\": \"" + Scanned.ToString() + "\",");
                sb1.Append("\"Detected\": \"" + Detected.ToString() + "\",");
                sb1.Append("\"High\": \"" + High.ToString() + "\",");
                sb1.Append("\"Medium\": \"" + Medium.ToString() + "\",");
                sb1.Append("\"Low\": \"" + Low.ToString() + "\",");
                sb1.Append("\"Suspicious\": \"" + Suspicious.ToString() + "\",");
                sb1.Append("\"Whitelist\": \"" + Whitelist.ToString() + "\",");
                // Features is always the last field, so it carries no trailing comma. Any optional
                // field added later must come before it.
                sb1.Append("\"Features\": \"" + Features.Replace("\"", "").Replace("\n", "") + "\"");
                sb1.Append("}");
                return sb1.ToString();
            }
        }
    }
}

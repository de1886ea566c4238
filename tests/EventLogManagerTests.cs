using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Reason.rsEngine;
using Reason.rsUtils;
using Xunit;
using static Tests.EngineFixture;

namespace Tests
{
    [Collection("engine")]
    public class EventLogManagerTests
    {
        private readonly EngineFixture server;

        public EventLogManagerTests(EngineFixture server)
        {
            this.server = server;
        }

        private static string NewMarker()
        {
            return "m" + Guid.NewGuid().ToString("N");
        }

        private static void SetStatic(string field, object value)
        {
            // GetField gives null for a name that no longer exists, so a renamed field fails here
            // with NullReferenceException.
            typeof(EventLogManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        private class ShortEventLog : EventLogManager.EventLog
        {
            /// <summary>
            /// All fields are empty and the text is 10 characters long; the send test shows that
            /// nothing of it is queued.
            /// </summary>
            public ShortEventLog() : base("", "", "", "", "", 0, 0, 0, 0, 0, 0, 0, "", "") { }

            public override string ToString() => "0123456789";
        }

        [Fact]
        public void ToStringKeepsTheFieldRules()
        {
            // For Tag, 499 a's plus "\cut" keep 500 characters, and the kept backslash is written
            // as \/. The quote in Features and the newline in cd are dropped.
            var log = new EventLogManager.EventLog("Scan", "full", "done", new string('a', 499) + @"\cut", @"b\c", 1, 2, 3, 4, 5, 6, 7, "2.0", "f\"1");
            // 2001-09-09 01:46:40 UTC is 1,000,000,000 seconds after 1970, the number checked
            // below.
            log.Datetime = new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc);
            log.cd = "c\nd";
            var text = log.ToString();

            var names = Regex.Matches(text, "\"(\\w+)\": ").Cast<Match>().Select(match => match.Groups[1].Value);
            // The field order is fixed, the counts are quoted, and the other optional fields are
            // not written.
            Assert.Equal(new[] { "Eventversion", "EventLogID", "Datetime", "RUserID", "Product", "cd", "Version", "OSVersion",
                "Eventname", "Tag", "Tag2", "Status", "Type", "Scanned", "Detected", "High", "Medium", "Low", "Suspicious",
                "Whitelist", "Features" }, names);
            Assert.Contains("\"Datetime\": \"1000000000\",", text);
            Assert.Contains("\"cd\": \"cd\",", text);
            Assert.Contains("\"Tag\": \"" + new string('a', 499) + "\\/\",", text);
            Assert.Contains("\"Tag2\": \"b\\/c\",", text);
            Assert.Contains("\"Scanned\": \"1\",\"Detected\": \"2\",\"High\": \"3\",\"Medium\": \"4\",\"Low\": \"5\",\"Suspicious\": \"6\",\"Whitelist\": \"7\",", text);
            Assert.EndsWith(",\"Features\": \"f1\"}", text);
        }

        [Fact]
        public void CheckFileIntegrityAcceptsOnlyAWholeExecutableImage()
        {
            var helper = Path.Combine(Manager.CurrentDirectory, Constants.LOGGER_EXECUTABLE_PATH);
            var path = Path.GetTempFileName();
            // The helper itself serves as a known whole image.
            Assert.True(Manager.checkFileIntegrity(helper));
            Assert.False(Manager.checkFileIntegrity(path + ".missing"));
            var cutShort = File.ReadAllBytes(helper).Take(0x80).ToArray();
            // The cases are an empty file; the first 0x80 bytes of a real image, whose signature
            // offset then points past the end; and "MZ" with filler, whose offset field reads far
            // past 200 bytes.
            foreach (var bytes in new[] { new byte[0], cutShort, Encoding.ASCII.GetBytes("MZ" + new string('x', 200)) })
            {
                File.WriteAllBytes(path, bytes);
                Assert.False(Manager.checkFileIntegrity(path));
            }
            File.Delete(path);
        }

        [Fact]
        public void AddQueuedEventLogQueuesEachNewEventOnce()
        {
            var a = NewMarker();
            var b = NewMarker();
            // A text this short is not queued.
            EventLogManager.addQueuedEventLog("too short");
            Assert.Equal(0, Queued("too short"));

            // A, A, B, A: the repeat is dropped, A after B is queued again.
            EventLogManager.addQueuedEventLog(Event("Scan", a));
            EventLogManager.addQueuedEventLog(Event("Scan", a));
            Assert.Equal(1, Queued(a));
            EventLogManager.addQueuedEventLog(Event("Scan", b));
            EventLogManager.addQueuedEventLog(Event("Scan", a));
            Assert.Equal(2, Queued(a));
            Assert.Equal(1, Queued(b));

            var pooled = NewMarker();
            // With true the write happens later, hence the wait.
            EventLogManager.addQueuedEventLog(Event("Scan", pooled), true);
            Assert.True(WaitFor(() => Queued(pooled) == 1));
        }

        [Fact]
        public void SendEventLogReachesTheServer()
        {
            var instant = NewMarker();
            EventLogManager.sendEventLog(Event("Scan", instant), false);
            Assert.True(WaitFor(() => server.Received(instant)));
            Drain();

            // An uninstall waits for the helper, so the queue is empty when the call returns.
            var uninstall = NewMarker();
            EventLogManager.sendEventLog(Event("Uninstall", uninstall), false);
            Assert.Equal(0, Queued(uninstall));
            Assert.True(WaitFor(() => server.Received(uninstall)));

            EventLogManager.sendEventLog(new ShortEventLog(), false);
            Assert.Equal(0, Queued("0123456789"));

            // An event with a null optional field can't be written as text: it is dropped, and
            // the call does not throw.
            var unwritable = Event("Scan", NewMarker());
            unwritable.cd = null;
            EventLogManager.sendEventLog(unwritable, false);
        }

        [Fact]
        public void SendQueuedEventLogsUploadsTheQueue()
        {
            var marker = NewMarker();
            EventLogManager.addQueuedEventLog("queued event " + marker);
            Assert.Equal(1, Queued(marker));
            EventLogManager.sendQueuedEventLogs(false);
            Assert.True(WaitFor(() => server.Received(marker)));
            Drain();
        }

        [Fact]
        public void SendAliveEventLogSendsOnceADayAcrossRuns()
        {
            // Both the stored time and the in-memory copy are cleared, so the first send goes out.
            Settings.setSetting("EVNLA", 0);
            SetStatic("_LastAliveEventLog", 0L);
            var first = NewMarker();
            EventLogManager.sendAliveEventLog(Event("alive", first), false);
            Assert.True(WaitFor(() => server.Received(first)));
            // EVNLA holds DateTime.Now in ticks, in local time, within a minute of the send.
            Assert.InRange(DateTime.Now.Ticks - Settings.getSettingInt64("EVNLA"), 0, TimeSpan.TicksPerMinute);
            Drain();

            // A later run starts with nothing in memory and reads the time from Settings.
            SetStatic("_LastAliveEventLog", 0L);
            var second = NewMarker();
            EventLogManager.sendAliveEventLog(Event("alive", second), false);
            // This is checked at once, since a skipped event is never queued.
            Assert.Equal(0, Queued(second));
            Assert.False(server.Received(second));
        }

        [Fact]
        public void AMissingOrDamagedHelperHandsTheWriteToTheRetry()
        {
            var helper = Path.Combine(Manager.CurrentDirectory, Constants.LOGGER_EXECUTABLE_PATH);
            var marker = NewMarker();
            // The helper is moved away so that no logger can be made, and restored in finally so
            // that later tests keep a helper.
            File.Move(helper, helper + ".whole");
            try
            {
                // Clearing the field makes the next read of oLogger try to make the logger again.
                SetStatic("_oLogger", null);
                Assert.Null(EventLogManager.oLogger);
                // An empty file fails checkFileIntegrity, so the logger is still not made.
                File.WriteAllBytes(helper, new byte[0]);
                Assert.Null(EventLogManager.oLogger);
                // Without a logger the event isn't written now but is left to the retry.
                EventLogManager.addQueuedEventLog("retried event " + marker);
                Assert.Equal(0, Queued(marker));
            }
            finally
            {
                File.Delete(helper);
                File.Move(helper + ".whole", helper);
            }

            // With the helper back, the logger is made on this read.
            Assert.NotNull(EventLogManager.oLogger);
            // The retry writes the event after its 10 second pause.
            Assert.True(WaitFor(() => Queued(marker) == 1));
        }
    }
}

using System;
using Reason.rsEngine;

namespace Reason.rsUtils
{
    public static partial class EventLogManager
    {
        public partial class EventLog
        {
            private const string CurrentEventversion = "1";

            public EventLog(string eventname, string type, string status, string tag, string tag2,
                int scanned, int detected, int high, int medium, int low, int suspicious, int whitelist,
                string version, string features)
            {
                Eventversion = CurrentEventversion;
                EventLogID = Guid.NewGuid().ToString();
                Datetime = DateTime.Now;
                RUserID = getRUserID();
                Product = Manager.Product;
                OsVersion = Environment.OSVersion.ToString();
                Eventname = eventname;
                Type = type;
                Status = status;
                Tag = tag;
                Tag2 = tag2;
                Scanned = scanned;
                Detected = detected;
                High = high;
                Medium = medium;
                Low = low;
                Suspicious = suspicious;
                Whitelist = whitelist;
                Version = version;
                Features = features;
                // Optional fields start as "" rather than null; the tests show that an event with
                // a null one is dropped when sent.
                NeedleData = NeedleH = Aflt = cd = cr = ic_uid = i_data = "";
            }

            private static readonly object _RUserIDLock = new object();
            private static string _RUserID;

            /// <summary>
            /// The install's user id: made once, then kept with Settings and read from there once
            /// a process.
            /// </summary>
            private static string getRUserID()
            {
                // The lock keeps two threads from each making and storing a different id.
                lock (_RUserIDLock)
                {
                    if (_RUserID == null)
                    {
                        var id = Settings.getSettingInt64("RUID");
                        // 0 stands for unset, since a missing setting reads 0.
                        if (id == 0)
                        {
                            // The first 8 bytes of a new GUID give the random id.
                            id = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
                            Settings.setSetting("RUID", id);
                        }
                        // This gives 16 lower-case hex digits, zero-padded. A negative id prints
                        // its two's complement, so -1 gives ffffffffffffffff.
                        _RUserID = id.ToString("x16");
                    }
                    return _RUserID;
                }
            }
        }
    }
}

using System;

namespace Reason.rsEngine.Utilities
{
    internal static class DateTimeUtils
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC.
        /// </summary>
        internal static long toEPOCHTimeTime(this DateTime time)
        {
            // Local times are made UTC first. The cast drops the fraction, so 90.9 seconds gives
            // 90.
            return (long)(time.ToUniversalTime() - Epoch).TotalSeconds;
        }
    }
}

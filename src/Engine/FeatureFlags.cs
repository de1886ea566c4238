namespace Reason.rsEngine
{
    /// <summary>
    /// The feature flags: one Int64 bitmask kept in Settings, flag n being bit n.
    /// </summary>
    internal static class FeatureFlags
    {
        internal const string SettingName = "FFLGS";

        /// <summary>
        /// Tells whether flag n is on.
        /// </summary>
        internal static bool smethod_10(int n)
        {
            return ((Settings.getSettingInt64(SettingName) >> n) & 1) != 0;
        }
    }
}

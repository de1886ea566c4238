namespace Reason.rsEngine.Utilities
{
    internal static class StringUtils
    {
        /// <summary>
        /// The text cut to at most max characters.
        /// </summary>
        internal static string TrimString(string text, int max)
        {
            return text.Length <= max ? text : text.Substring(0, max);
        }
    }
}

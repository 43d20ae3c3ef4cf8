using System.Text.RegularExpressions;

namespace Mode.Metrics
{
    /// <summary>Keeps personal data out of filed text.</summary>
    internal static class Text
    {
        private static readonly Regex Email = new(@"[\w.+-]+@[\w-]+(\.[\w-]+)+");
        // Four or more digits, single spaces, dashes or dots allowed between them.
        private static readonly Regex Number = new(@"\d([ .-]?\d){3,}");

        /// <summary>Replaces emails and long numbers, trims, and cuts to at most max characters.</summary>
        internal static string Scrub(string text, int max)
        {
            // Emails go first, so digits inside one don't become a number.
            var s = Number.Replace(Email.Replace(text, "[email]"), "[number]").Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }
    }
}

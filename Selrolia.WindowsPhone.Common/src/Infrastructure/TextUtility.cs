/*
 * Removes every run from "<" to the next ">" with at least one character between them; null input
 * yields an empty string.
 */
using System.Text.RegularExpressions;

namespace Selrolia.WindowsPhone.Infrastructure
{
    public static class TextUtility
    {
        private static Regex tagPattern = new Regex("\\<[^\\>]+\\>");

        public static string StripHtml(string input)
        {
            if (input != null)
                return tagPattern.Replace(input, string.Empty);

            return string.Empty;
        }
    }
}

/*
 * Converts Uri values to and from strings for storage, mapping null to null both ways.
 */
using System;

namespace Selrolia.WindowsPhone.Persistance
{
    public static class PersistanceUtility
    {
        public static string UriToString(Uri uri)
        {
            // OriginalString keeps the text exactly as given, so a stored address reloads
            // unchanged.
            return uri == null ? null : uri.OriginalString;
        }

        public static Uri StringToUri(string url)
        {
            // RelativeOrAbsolute accepts relative paths as well as absolute addresses, so either
            // kind of stored string rebuilds a Uri.
            return url == null ? null : new Uri(url, UriKind.RelativeOrAbsolute);
        }
    }
}

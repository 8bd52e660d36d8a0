using System;
using System.Net;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// Provides shared methods for error handling.
    /// </summary>
    public class ErrorHandling
    {
        /// <summary>
        /// Formats the exception string for display to the end user.
        /// These error messages need to be localized.
        /// </summary>
        public static string FormatExceptionMessageForDisplay(Exception ex)
        {
            // Only a WebException gets a specific message; any other type, and null, falls through
            // to the generic text.
            if (ex is WebException)
                return FormatExceptionMessageForDisplay(ex as WebException);

            return "An internal application error occurred";
        }

        /// <summary>
        /// Formats the web exception string for display to the end user.
        /// These error messages need to be localized.
        /// </summary>
        private static string FormatExceptionMessageForDisplay(WebException ex)
        {
            // Status is checked before Response, so these failures always get a fixed message.
            switch (ex.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                    return "A connection to the server could not be established";
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.TrustFailure:
                    return "A secure connection to the server could not be established";
                case WebExceptionStatus.Timeout:
                    return "A timeout occurred while waiting for the server to respond";
            }

            var response = ex.Response as HttpWebResponse;

            // "G" prints the enum name, so a 404 shows as "NotFound" rather than the number.
            if (response != null)
                return "The server returned: " + response.StatusCode.ToString("G");
            return "An unknown networking errror occurred";
        }
    }
}

/*
 * Lists the causes of a failed feed load; Server is the zero, default value.
 */
namespace Selrolia.WindowsPhone.Model
{
    public enum FeedLoadExceptionReason
    {
        Server,
        NotFound,
        Format,
        Authentication,
        UnavailableHost,
        /// <summary>
        /// These three names share values with earlier members, so a switch cannot have separate
        /// cases for an alias and its target.
        /// </summary>
        AuthenticationRequired = Authentication,
        UnsupportedFormat = Format,
        DownloadError = NotFound
    }
}

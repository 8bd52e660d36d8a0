/*
 * Lists the stages of an episode download, with None as the zero default and six distinct values
 * in all.
 */
namespace Selrolia.WindowsPhone.Model
{
    public enum DownloadStatus
    {
        None,
        Pending,
        Started,
        Downloaded,
        Failed,
        Deleted,
        /// <summary>
        /// These six names are aliases of earlier values, e.g. Completed equals Downloaded, so a
        /// switch cannot have separate cases for them.
        /// </summary>
        Queued = Pending,
        Active = Started,
        Downloading = Started,
        Complete = Downloaded,
        Completed = Downloaded,
        Cancelled = Deleted
    }
}

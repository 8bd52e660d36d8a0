namespace Selrolia.WindowsPhone.Model
{
    public enum DownloadStatus
    {
        None,
        Pending,
        Started,
        Downloaded,
        Failed,
        Deleted
    }
}

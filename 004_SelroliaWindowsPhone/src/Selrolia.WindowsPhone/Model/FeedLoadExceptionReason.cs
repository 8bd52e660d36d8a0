namespace Selrolia.WindowsPhone.Model
{
    public enum FeedLoadExceptionReason
    {
        Server,
        NotFound,
        Format,
        Authentication
    }
}

/*
 * A feed-loading failure that carries a Reason, which is also appended to the message. The cause,
 * which may be null, becomes InnerException.
 */
using System;

namespace Selrolia.WindowsPhone.Model
{
    public class FeedLoadException : Exception
    {
        public FeedLoadException(FeedLoadExceptionReason reason, Exception inner)
            : base("The feed could not be loaded: " + reason, inner)
        {
            Reason = reason;
        }

        public FeedLoadExceptionReason Reason { get; private set; }
    }
}

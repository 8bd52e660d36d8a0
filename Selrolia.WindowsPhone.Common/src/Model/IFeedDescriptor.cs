/*
 * Describes a feed's display metadata, its source address and the credential used to fetch it.
 */
using System;
using System.Net;

namespace Selrolia.WindowsPhone.Model
{
    public interface IFeedDescriptor
    {
        string Title { get; }
        string Author { get; }
        string Description { get; }
        Uri ImageUri { get; }
        Uri ThumbnailImageUri { get; }
        Uri Source { get; }
        /// <summary>
        /// Null when the source needs no authentication.
        /// </summary>
        NetworkCredential Credential { get; }
    }
}

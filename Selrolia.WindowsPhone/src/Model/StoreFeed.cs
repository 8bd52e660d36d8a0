/*
 * Describes a feed listed by a store provider and can turn it into a subscribable Feed. The
 * constructor fills a display label for the media type, and the explicit IFeedDescriptor members
 * expose the image as the thumbnail and the feed URI as the source.
 */
using System;
using System.Net;
using Selrolia.WindowsPhone.Resources;

namespace Selrolia.WindowsPhone.Model
{
    public class StoreFeed : IFeedDescriptor
    {
        public string Id { get; private set; }
        public string Title { get; private set; }
        public string Author { get; private set; }
        public string Description { get; private set; }
        public Uri FeedUri { get; set; }
        public Uri ImageUri { get; private set; }
        public IStoreProvider StoreProvider { get; private set; }
        public MediaType? MediaType { get; private set; }

        public string DisplayMediaType { get; set; }
        public NetworkCredential Credential { get; set; }

        public StoreFeed(string id, string title, string author, string description, Uri feedUri, NetworkCredential credential, Uri imageUri, MediaType? mediaType, IStoreProvider storeProvider)
        {
            this.Id = id;
            this.Title = title;
            this.Author = author;
            this.Description = description;
            this.FeedUri = feedUri;
            this.Credential = credential;
            this.ImageUri = imageUri;
            this.StoreProvider = storeProvider;
            this.MediaType = mediaType;

            // DisplayMediaType stays null when the media type is unknown; Audio maps to the audio
            // label and any other value to the video label.
            if (mediaType != null)
            {
                this.DisplayMediaType = ((mediaType ?? Model.MediaType.Audio) == Model.MediaType.Audio)
                    ? Strings.AudioTitle
                    : Strings.VideoTitle;
            }
        }

        /// <summary>
        /// Each call makes a new Feed with a fresh SubscriptionId, uses the one image for both
        /// image and thumbnail, and treats an unknown media type as Audio.
        /// </summary>
        public Feed AsFeed()
        {
            return new Feed(this.FeedUri)
            {
                SubscriptionId = Guid.NewGuid(),
                Title = this.Title,    
                Author = this.Author,
                Description = this.Description,
                ImageUri = this.ImageUri,
                ThumbnailImageUri = this.ImageUri,
                MediaType = this.MediaType ?? Model.MediaType.Audio,
            };
        }

        Uri IFeedDescriptor.ThumbnailImageUri
        {
            get { return ImageUri; }
        }

        Uri IFeedDescriptor.Source
        {
            get { return this.FeedUri; }
        }
    }
}

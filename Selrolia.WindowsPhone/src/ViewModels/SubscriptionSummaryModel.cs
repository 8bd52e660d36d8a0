/*
 * Wraps one Subscription as a row of a subscription list, exposing its title, id and a formatted
 * episode-count status, and handing out the parent list model's commands. The constructor attaches
 * OnSubscriptionPropertyChanged to the subscription's PropertyChanged through a WeakEventListener.
 * When the subscription reports that CacheSummary changed, change notifications for "Image" and
 * "Status" are raised so bindings re-read them.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Resources;
using Microsoft.Phone;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class SubscriptionSummaryModel : NotifyBase
    {
        private readonly SubscriptionListViewModel parent;

        private readonly Subscription subscription;

        /// <summary>
        /// Keeps the handler delegate referenced for the life of this model; it is the handler
        /// passed to the listener below.
        /// </summary>
        private readonly EventHandler<System.ComponentModel.PropertyChangedEventArgs> propertyChangedHandler;
        private WeakEventListener<PropertyChangedEventHandler, PropertyChangedEventArgs> subscriptionPropertyChangedListener;

        public SubscriptionSummaryModel(SubscriptionListViewModel parent, Subscription subscription)
        {
            this.parent = parent;
            this.subscription = subscription;
            propertyChangedHandler = new EventHandler<System.ComponentModel.PropertyChangedEventArgs>(OnSubscriptionPropertyChanged);
            
            // The listener gets the handler, a conversion into a PropertyChangedEventHandler, and
            // lambdas that add and remove it on the subscription's PropertyChanged event.
            this.subscriptionPropertyChangedListener = new WeakEventListener<PropertyChangedEventHandler, PropertyChangedEventArgs>(propertyChangedHandler, h => new PropertyChangedEventHandler(h.Invoke),
                                                                                                                                    h => subscription.PropertyChanged += h, h => subscription.PropertyChanged -= h);
        }

        private void OnSubscriptionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Status is derived from CacheSummary, so only that property name triggers a refresh;
            // all other names, Title included, raise nothing here.
            if (e.PropertyName == "CacheSummary")
            {
                FireStatusChanged();
            }
        }

        public Subscription Subscription
        {
            get { return subscription; }
        }

        public string Title 
        {
            get { return subscription.Title; }
        }

        public string Status 
        {
            get
            {
                // Empty when there is no summary or zero episodes. Example: 12 episodes with 3
                // unplayed gives the count label for 12, the separator, then the new-episode label
                // for 3; with 0 unplayed, only the count part.
                if (subscription.CacheSummary == null) return "";
                var count = subscription.CacheSummary.EpisodeCount;
                if (count == 0) return "";

                var unplayed = subscription.CacheSummary.UnplayedEpisodeCount;
                var builder = new System.Text.StringBuilder();
                builder.AppendFormat(Strings.EpisodeCountLabel, count);
                if (unplayed > 0)
                {
                    builder.Append(Strings.StatusLabelSeparator);
                    builder.AppendFormat(Strings.NewEpisodeCountLabel, unplayed);
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Public so callers can force both bindings to refresh.
        /// </summary>
        public void FireStatusChanged()
        {
            base.OnPropertiesChanged(new string[]{"Image", "Status"});    
        }

        public Guid SubscriptionId
        {
            get { return subscription.Guid; }
        }

        public ICommand FeedDetailsCommand 
        {
            get { return parent.FeedDetailsCommand; }
        }

        public ICommand UnsubscribeCommand
        {
            get { return parent.UnsubscribeCommand; }
        }

        public ICommand PinToStartCommand
        {
            get { return parent.PinFeedToStartCommand; }
        }
    }
}

// Stand-in for the phone's application service (Microsoft.Phone.Shell): the app's
// lifetime events, which the stand-in phone's host raises, and the state dictionary
// that survives tombstoning; and the system tray's progress indicator.
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
        public ActivatedEventArgs(bool isApplicationInstancePreserved)
        {
            IsApplicationInstancePreserved = isApplicationInstancePreserved;
        }

        public bool IsApplicationInstancePreserved { get; private set; }
    }

    public class PhoneApplicationService
    {
        private static IDictionary<string, object> tombstonedState;

        public PhoneApplicationService()
        {
            Current = this;
            State = tombstonedState ?? new Dictionary<string, object>();
            tombstonedState = null;
        }

        /// <summary>Stand-in phone: the app is tombstoned; its state is handed to the app's next instance.</summary>
        public void Tombstone()
        {
            tombstonedState = State;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IDictionary<string, object> State { get; private set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ActivatedEventArgs> Activated;

        /// <summary>Stand-in phone: the host raises Launching when it starts the app.</summary>
        public void RaiseLaunching()
        {
            if (Launching != null)
                Launching(this, new LaunchingEventArgs());
        }

        /// <summary>Stand-in phone: the host raises Closing when the user leaves the app by Back.</summary>
        public void RaiseClosing()
        {
            if (Closing != null)
                Closing(this, new ClosingEventArgs());
        }

        /// <summary>Stand-in phone: the host raises Deactivated when the user switches away.</summary>
        public void RaiseDeactivated()
        {
            if (Deactivated != null)
                Deactivated(this, new DeactivatedEventArgs());
        }

        /// <summary>Stand-in phone: the host raises Activated when the user comes back; a tombstoned app was recreated with the saved state.</summary>
        public void RaiseActivated(bool isApplicationInstancePreserved)
        {
            if (Activated != null)
                Activated(this, new ActivatedEventArgs(isApplicationInstancePreserved));
        }
    }

    public class ProgressIndicator
    {
        public bool IsIndeterminate { get; set; }

        public bool IsVisible { get; set; }

        public string Text { get; set; }
    }
}

/*
 * Read-only holder pairing an ApplicationSettings with a string-keyed state dictionary. Both
 * references are stored as given without null checks, so the dictionary is shared with whoever
 * created the message.
 */
using System.Collections.Generic;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class ApplicationStartup
    {
        private readonly ApplicationSettings applicationSettings;
        private readonly IDictionary<string, object> state;

        public ApplicationStartup(ApplicationSettings applicationSettings, IDictionary<string, object> state)
        {
            this.applicationSettings = applicationSettings;
            this.state = state;
        }

        public ApplicationSettings ApplicationSettings
        {
            get { return applicationSettings; }
        }

        public IDictionary<string, object> State
        {
            get { return state; }
        }
    }
}

/*
 * Message carrying a full ApplicationSettings instance; ApplicationSettingsController takes it as
 * the new current settings and writes it through the repository.
 */
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class ApplicationSettingsUpdated
    {
        private readonly ApplicationSettings applicationSettings;

        public ApplicationSettingsUpdated(ApplicationSettings applicationSettings)
        {
            this.applicationSettings = applicationSettings;
        }

        public ApplicationSettings ApplicationSettings
        {
            get { return applicationSettings; }
        }
    }
}

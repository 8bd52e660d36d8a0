/*
 * Holds the current application settings in memory and keeps them in step with messenger traffic.
 * It starts from ApplicationSettings.Default and replaces them with the settings from the startup
 * message. On an update message it replaces them and then persists them through the repository.
 */
using Selrolia.WindowsPhone.Messages;

using Microsoft.Runtime.CompilerServices;

namespace Selrolia.WindowsPhone.Model
{
    using System;
    using Diagnostics;

    public class ApplicationSettingsController
    {
        private readonly IApplicationSettingsRepository repository;

        public ApplicationSettingsController(
            IApplicationSettingsRepository repository,
            WindowsPhone.Messages.IMessenger messenger)
        {
            this.repository = repository;
            
            ApplicationSettings =
                ApplicationSettings.Default;

            messenger.Subscribe<ApplicationStartup>(
                m => { ApplicationSettings = m.ApplicationSettings; });

            messenger.Subscribe<ApplicationSettingsUpdated>(OnApplicationSettingsUpdated);
        }

        private async void OnApplicationSettingsUpdated(
            ApplicationSettingsUpdated applicationSettingsUpdated)
        {
            // Set before the write, so readers see the new settings at once, even while the save
            // is still running.
            ApplicationSettings = applicationSettingsUpdated.ApplicationSettings;
            await repository.Update(
                applicationSettingsUpdated.ApplicationSettings);
        }

        public ApplicationSettings ApplicationSettings
        {
            get;
            private set;
        }
    }
}

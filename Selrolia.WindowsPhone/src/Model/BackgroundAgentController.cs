using System;
using System.Collections.Generic;
using Microsoft.Phone.Scheduler;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Resources;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// Schedules the background agent as the settings say: its periodic task updates the
    /// live tiles; its resource-intensive task synchronizes the feeds and downloads episodes.
    /// </summary>
    public class BackgroundAgentController
    {
        public const string PeriodicTaskName = "Selrolia.PeriodicTask";
        public const string ResourceIntensiveTaskName = "Selrolia.ResourceIntensiveTask";

        private readonly IApplicationInformation applicationInformation;

        public BackgroundAgentController(IApplicationInformation applicationInformation, IMessenger messenger)
        {
            this.applicationInformation = applicationInformation;

            // Rescheduled at startup and on every settings change.
            messenger.Subscribe<ApplicationStartup>(m => Schedule(m.ApplicationSettings.BackgroundAgentMode));
            messenger.Subscribe<ApplicationSettingsUpdated>(m => Schedule(m.ApplicationSettings.BackgroundAgentMode));
        }

        private void Schedule(BackgroundAgentMode mode)
        {
            var tasks = new List<ScheduledTask>();
            // Low-end devices and Disabled get no tasks; Enabled gets both; any other mode gets
            // only the periodic task.
            if (!applicationInformation.IsLowEndDevice && mode != BackgroundAgentMode.Disabled)
            {
                tasks.Add(new PeriodicTask(PeriodicTaskName));
                if (mode == BackgroundAgentMode.Enabled)
                {
                    tasks.Add(new ResourceIntensiveTask(ResourceIntensiveTaskName));
                }
            }

            // Both names are removed first, so a task the mode no longer wants goes away and
            // re-adding never meets an existing name.
            foreach (var name in new[] { PeriodicTaskName, ResourceIntensiveTaskName })
            {
                if (ScheduledActionService.Find(name) != null)
                {
                    ScheduledActionService.Remove(name);
                }
            }

            foreach (var task in tasks)
            {
                // Both tasks share one description.
                task.Description = Strings.PeriodicTaskDescription;
                try
                {
                    // A failed Add leaves only that task unscheduled; the loop continues.
                    ScheduledActionService.Add(task);
                }
                catch (InvalidOperationException)
                {
                    // The user turned the app's background tasks off, or the phone runs as many as it allows.
                }
            }
        }
    }
}

using Funq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Selrolia.WindowsPhone.Diagnostics;
using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.ViewModels;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Interactivity;
using System.Windows.Navigation;
using System.Runtime.Serialization;
#if !DEBUG
using BugSense;
#endif

namespace Selrolia.WindowsPhone
{
    public partial class App : Application
    {
        private Assembly[] assembliesToPreloadForPerformance;

        private bool phoneApplicationInitialized = false;

        private Container container;

        public PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            UnhandledException += Application_UnhandledException;

            InitializeComponent();
            InitializePhoneApplication();

#if !DEBUG
            BugSenseHandler.Instance.Init(this, "YOUR_BUGSENSE_API_KEY");
#endif

            if (System.Diagnostics.Debugger.IsAttached)
            {
                Current.Host.Settings.EnableFrameRateCounter = true;
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

            assembliesToPreloadForPerformance = new[]
            {
                typeof (DataContractSerializer).Assembly,
                typeof (Coding4Fun.Phone.Controls.RoundButton).Assembly,
                typeof (Behavior).Assembly,
            };
        }

        private async void Application_Launching(object sender, LaunchingEventArgs e)
        {
            var messenger = container.Resolve<IMessenger>();
            var repository = container.Resolve<IApplicationSettingsRepository>();
            var settings = await repository.Get();
            messenger.Post(new ApplicationStartup(settings, new Dictionary<string, object>()));
        }

        private async void Application_Activated(object sender, ActivatedEventArgs e)
        {
            if (e.IsApplicationInstancePreserved)
            {
                container.Resolve<IMessenger>().Post(new ApplicationActivated());
            }
            else
            {
                var messenger = container.Resolve<IMessenger>();
                var repository = container.Resolve<IApplicationSettingsRepository>();
                var settings = await repository.Get();
                messenger.Post(new ApplicationStartup(settings, PhoneApplicationService.Current.State));
            }
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            container.Resolve<IMessenger>().Post(new ApplicationShutdown(PhoneApplicationService.Current.State));
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            container.Resolve<IMessenger>().Post(new ApplicationShutdown(PhoneApplicationService.Current.State));

            MemoryDiagnostics.LogCurrentMemoryUsage(new NullLog());
            MemoryDiagnostics.LogPeakMemoryUsage(new NullLog());
        }

        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }
        }

        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            RootFrame = new TransitionFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.Obscured += RootFrame_Obscured;
            RootFrame.Unobscured += RootFrame_Unobscured;

            container = ApplicationComposition.Create();
            container.Register<INavigationService>(new PhoneApplicationFrameNavigationService(RootFrame));
            container.Resolve<Bootstrap>().Start();
            RootFrame.UriMapper = container.Resolve<BackgroundAudioPlayerController>().UriMapper;

            Locator.Container = container;

            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
            
            phoneApplicationInitialized = true;
        }

        private void RootFrame_Unobscured(object sender, EventArgs e)
        {
            container.Resolve<IMessenger>().Post(new ApplicationUnobscured());
        }

        private void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
            container.Resolve<IMessenger>().Post(new ApplicationObscured());
        }

        private ViewModelLocator Locator
        {
            get { return (ViewModelLocator) Resources["Locator"]; }
        }

        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            RootFrame.Navigated -= CompleteInitializePhoneApplication;

        }
    }
}

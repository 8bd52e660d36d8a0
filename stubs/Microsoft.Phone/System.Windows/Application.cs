// Stand-in for Silverlight's Application and Deployment on Windows Phone: the
// current application, its resources (content files beside the app) and the UI dispatcher.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        private static Application current;

        public Application()
        {
            current = this;
        }

        public static Application Current
        {
            get { return current ?? (current = new Application()); }
        }

        public UIElement RootVisual { get; set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        public SilverlightHost Host { get; } = new SilverlightHost();

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal static void RaiseUnhandledException(Exception exception)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(exception);
            var handler = Current.UnhandledException;
            if (handler != null)
                handler(Current, args);
            // Here an exception left unhandled is only written to standard error and the program
            // goes on, whereas the phone ends the app when Handled stays false.
            if (!args.Handled)
                Console.Error.WriteLine("Unhandled exception: " + exception);
        }

        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var path = Path.Combine(AppContext.BaseDirectory, uriResource.OriginalString.TrimStart('/'));
            if (!File.Exists(path))
                return null;
            return new StreamResourceInfo(File.OpenRead(path));
        }
    }

    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        /// <summary>
        /// Setting this shows nothing in the stub, since nothing is drawn. On the phone it overlays
        /// the frame-rate counters on the screen.
        /// </summary>
        public bool EnableFrameRateCounter { get; set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex)
        {
            ExceptionObject = ex;
        }

        public Exception ExceptionObject { get; set; }

        public bool Handled { get; set; }
    }

    public class Deployment
    {
        private static readonly Deployment current = new Deployment();
        private readonly Lazy<Dispatcher> dispatcher = new Lazy<Dispatcher>(() => new Dispatcher());

        public static Deployment Current
        {
            get { return current; }
        }

        public Dispatcher Dispatcher
        {
            get { return dispatcher.Value; }
        }
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }

        public double Height { get; set; }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; private set; }
    }
}

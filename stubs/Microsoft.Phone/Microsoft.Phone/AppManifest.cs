// Stand-in phone: reads the app's WMAppManifest.xml (copied beside the app) as the
// phone does, to find the start page and the background agents it declares.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.Phone
{
    public static class AppManifest
    {
        private static XDocument document;

        public static string FileName
        {
            get { return Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml"); }
        }

        private static XElement App
        {
            get
            {
                if (document == null && File.Exists(FileName))
                    document = XDocument.Load(FileName);
                return document == null ? null : document.Descendants("App").FirstOrDefault();
            }
        }

        public static string NavigationPage
        {
            get { return (string)App.Descendants("DefaultTask").First().Attribute("NavigationPage"); }
        }

        /// <summary>Creates the agent the manifest declares with this specifier, or null.</summary>
        public static object CreateAgent(string specifier)
        {
            var agent = App == null ? null : App.Descendants("BackgroundServiceAgent")
                .FirstOrDefault(a => (string)a.Attribute("Specifier") == specifier);
            if (agent == null)
                return null;
            var assembly = Assembly.Load((string)agent.Attribute("Source"));
            return Activator.CreateInstance(assembly.GetType((string)agent.Attribute("Type"), true));
        }
    }

    public abstract class BackgroundAgent
    {
        internal event Action Completed;

        protected void NotifyComplete()
        {
            var handler = Completed;
            if (handler != null)
                handler();
        }

        internal bool Aborted { get; set; }

        /// <summary>
        /// Here Abort only sets Aborted and raises Completed. On the phone it also stops the
        /// scheduled task from running again until the app schedules it anew.
        /// </summary>
        protected void Abort()
        {
            Aborted = true;
            NotifyComplete();
        }

        protected virtual void OnCancel()
        {
        }
    }
}

using System;
using System.IO;
using System.Xml.Linq;
using Microsoft.Phone.Info;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// The application's version and product id, from its manifest, and the device's class.
    /// </summary>
    public class ApplicationInformation : IApplicationInformation
    {
        // Devices with 256 MB of memory give an application at most 90 MB, and run no background agents.
        private const long LowEndDeviceMemoryLimit = 94371840L;

        private readonly XElement app;

        public ApplicationInformation()
        {
            // Loaded once per instance; a missing manifest file throws here.
            app = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml")).Root.Element("App");
        }

        public string ApplicationVersion
        {
            // The string cast yields null when the attribute is absent.
            get { return (string)app.Attribute("Version"); }
        }

        public string ProductId
        {
            get { return (string)app.Attribute("ProductID"); }
        }

        public bool IsLowEndDevice
        {
            // In bytes: 90 * 1024 * 1024 = 94371840; a limit of exactly that is not low end.
            get { return DeviceStatus.ApplicationMemoryUsageLimit < LowEndDeviceMemoryLimit; }
        }
    }
}

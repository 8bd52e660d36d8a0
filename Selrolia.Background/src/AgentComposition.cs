/*
 * Builds the agent's container from the shared composition and registers an agent downloader and
 * an ILog that writes to agent.log.
 */
using System.Net.Browser;
using Selrolia.WindowsPhone.Diagnostics;
using Selrolia.WindowsPhone.Model;
using Funq;

namespace Selrolia.WindowsPhone.BackgroundAgent
{
    public class AgentComposition
    {
        public static Container Create()
        {
            var container = CommonComposition.Create();
            // The factory runs only at resolve time, so the downloader receives the file log
            // registered on the next line.
            container.Register<IDownloader>(c => new AgentDownloader(
                new ReadOnlyBackgroundDownloader(),
                c.Resolve<IFileSystem>(),
                WebRequestCreator.ClientHttp,
                c.Resolve<ILog>()));
            container.Register<ILog>(c => new FileSystemLog("agent.log", c.Resolve<IFileSystem>()));
            return container;
        }
    }
}

/*
 * Store browsing checks that run PhoneHost as a separate dotnet process and talk to it over
 * standard input and output. StoreCatalog.Server answers the process's proxied HTTP from a catalog
 * file and writes the CA file it is told to trust. The constructor starts a server and a process
 * for each test. Do writes one command and Read collects output lines up to the end of a page or a
 * question. Shows repeats a command until the expected text appears, since store lists load
 * asynchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Selrolia.Tests
{
    /// <summary>
    /// The store on PhoneHost, run as its user runs it: a PhoneHost process whose HTTP goes
    /// through the stand-in catalog servers, and which trusts their CA.
    /// </summary>
    public class StoreTests : IDisposable
    {
        private static readonly string CatalogFile = Path.Combine(AppContext.BaseDirectory, "catalog.json");
        /// <summary>
        /// Replaced by Open, so ITunesLeavesOutAPodcastWithoutAFeed can restart against another
        /// catalog.
        /// </summary>
        private StoreCatalog.Server catalog;
        private Process phone;
        /// <summary>
        /// Filled from the process's output event and drained by Read, so lines cross threads
        /// through it.
        /// </summary>
        private readonly BlockingCollection<string> output = new BlockingCollection<string>();

        public StoreTests()
        {
            Open(CatalogFile);
        }

        private void Open(string catalogFile)
        {
            // A fresh file name per server keeps repeated runs from sharing one CA file.
            var certificate = Path.Combine(Path.GetTempPath(), "storetests-ca-" + Guid.NewGuid().ToString("N") + ".pem");
            catalog = new StoreCatalog.Server(catalogFile, 0, certificate);
            phone = Start(catalog.Uri.ToString(), certificate);
        }

        private Process Start(string proxy, string certificate)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "PhoneHost.dll") + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Both proxies point at the catalog server so store traffic reaches it, while NO_PROXY
            // keeps loopback requests direct; SSL_CERT_FILE names the CA to trust for HTTPS.
            start.Environment["HTTP_PROXY"] = start.Environment["HTTPS_PROXY"] = proxy;
            start.Environment["NO_PROXY"] = "127.0.0.1,localhost";
            start.Environment["SSL_CERT_FILE"] = certificate;
            start.Environment["LANG"] = "en_US.UTF-8";
            var process = Process.Start(start);
            // A null Data marks the end of the stream and is skipped.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) output.Add(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>What PhoneHost printed up to the end of the next page, or its next question.</summary>
        private string Read()
        {
            var text = new StringBuilder();
            string line;
            // Stops after a line starting "  commands:", which ends a page, or "? ", which starts
            // a question; if nothing arrives for 30 seconds it returns what it has, possibly
            // empty.
            while (output.TryTake(out line, TimeSpan.FromSeconds(30)))
            {
                text.AppendLine(line);
                if (line.StartsWith("  commands:", StringComparison.Ordinal) || line.StartsWith("? ", StringComparison.Ordinal))
                    break;
            }
            return text.ToString();
        }

        private string Do(string command)
        {
            phone.StandardInput.WriteLine(command);
            return Read();
        }

        /// <summary>Repeats a command that shows the page until the page shows the text.</summary>
        private string Shows(string text, string command = "set TransitionHint ItemDetails")
        {
            var page = string.Empty;
            // Starts empty so the command runs at least once, and gives up after 20 tries; the
            // assertion then reports the last page.
            for (int i = 0; i < 20 && !page.Contains(text); i++)
                page = Do(command);
            Assert.Contains(text, page);
            return page;
        }

        /// <summary>Picks the store in Settings and opens it; returns what the phone shows.</summary>
        private string ChooseStore(int index)
        {
            // Drains the startup output first so each later Do returns the page for its own
            // command.
            Read();
            Do("tap SettingsCommand");
            Do("set SelectedStoreIndex " + index);
            Do("back");
            return Do("tap NewSubscriptionCommand");
        }

        [Fact]
        public void XboxStoreListsCategoriesAndOpensAPodcast()
        {
            ChooseStore(0);
            // ShowNewPodcasts is true for store 0, so its featured, top, new and category lists
            // sit at indexes 0 to 3.
            Assert.Contains("ShowNewPodcasts: True", Shows("FeaturedPodcasts: Brush Strokes, Radio Kernel, Pixel Workshop, Morning Brief | State: Loaded"));

            Do("set ActiveListIndex 1");
            var top = Shows("City Radio | State: Loaded");
            Assert.DoesNotContain("Market Watch", top);
            // The first page of top podcasts stops before Market Watch; loading more appends it
            // and Science Radio.
            Do("tap TopPodcasts.LoadMoreCommand");
            Shows("City Radio, Market Watch, Science Radio | State: Loaded");
            Do("set ActiveListIndex 2");
            Shows("NewPodcasts: Gallery Walk, Compiler Radio, World Report | State: Loaded");
            Do("set ActiveListIndex 3");
            Shows("Categories: Arts, Technology, News | State: Loaded");

            Do("tap SelectCommand Categories.Items/1");
            Shows("Audio: Radio Kernel, Compiler Radio, Cloud Hour, Science Radio | State: Loaded");
            Do("set ActiveListIndex 1");
            Shows("Video: Pixel Workshop | State: Loaded");
            Do("tap SelectCommand Video.Items/0");
            var details = Shows("RemoteEpisodes: 2 item(s)");
            Assert.Contains("[0] Pixel Workshop #2", details);
        }

        [Fact]
        public void ITunesStoreListsAndSearchesWithHints()
        {
            ChooseStore(1);
            // Store 1 has no new-podcasts list, so categories sit at index 2 rather than 3.
            Assert.Contains("ShowNewPodcasts: False", Shows("FeaturedPodcasts: Brush Strokes, Radio Kernel, Pixel Workshop, Morning Brief | State: Loaded"));
            Do("set ActiveListIndex 2");
            Shows("Categories: Arts, Technology, News | State: Loaded");
            Do("tap SelectCommand Categories.Items/2");
            Shows("Audio: Morning Brief, City Radio, Market Watch | State: Loaded");
            Do("back");

            Do("tap SearchCommand");
            Do("tap UpdateSearchHintCommand rad");
            Assert.Contains("[3] Science Radio", Shows("SearchHint: 4 item(s)"));
            Do("tap SearchCommand radio");
            Shows("Audio: Radio Kernel, Compiler Radio, City Radio, Science Radio | State: Loaded");
            Do("tap SelectCommand Audio.Items/2");
            Assert.Contains("[0] City Radio #2", Shows("RemoteEpisodes: 2 item(s)"));
        }

        [Fact]
        public void ITunesLeavesOutAPodcastWithoutAFeed()
        {
            // Stops the constructor's process and server, then restarts both against a copy of the
            // catalog where City Radio has an empty feedUrl.
            Dispose();
            var file = Path.Combine(Path.GetTempPath(), "storetests-catalog-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, File.ReadAllText(CatalogFile).Replace("\"title\": \"City Radio\",", "\"title\": \"City Radio\", \"feedUrl\": \"\","));
            Open(file);

            ChooseStore(1);
            Do("tap SearchCommand");
            Do("tap SearchCommand radio");

            Shows("Audio: Radio Kernel, Compiler Radio, Science Radio | State: Loaded");
        }

        [Fact]
        public void AStoreThatFailsIsReportedAndLeft()
        {
            // With the catalog server gone, the proxied store requests fail and the app asks a
            // question; answering ok returns to the subscription list.
            catalog.Dispose();

            var question = ChooseStore(0);

            Assert.Contains("? : The Store is not available offline.", question);
            Assert.Contains("== /Views/SubscriptionList.xaml", Do("ok"));
        }

        public void Dispose()
        {
            // Skips the quit command when the process has already ended.
            if (!phone.HasExited)
            {
                phone.StandardInput.WriteLine("quit");
                if (!phone.WaitForExit(10000))
                    phone.Kill();
            }
            catalog.Dispose();
        }
    }
}

/*
 * A local HTTP server for tests. The constructor finds a free loopback port, starts the listener
 * and a background accept loop. Listen hands each request to Handle on the thread pool, which
 * looks up the handler by path, runs it, records the path and status in Log and closes the
 * response. Content builds handlers that serve bytes with ETag, 304 and Range support, and Feed
 * uses Rss and Content to publish a feed and its enclosures. Both routes and Log are locked
 * because test code and request tasks use them at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Selrolia.Tests
{
    /// <summary>A small HTTP server on 127.0.0.1 serving the feeds and media a test makes.</summary>
    public class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Action<HttpListenerContext>> routes = new Dictionary<string, Action<HttpListenerContext>>();

        public TestServer()
        {
            // Binding port 0 makes the OS choose a free port. The probe is stopped so that
            // HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUri = new Uri("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add(BaseUri.ToString());
            listener.Start();
            Task.Run(Listen);
        }

        public Uri BaseUri { get; private set; }

        /// <summary>The status codes answered, in order, by path.</summary>
        public List<KeyValuePair<string, int>> Log { get; } = new List<KeyValuePair<string, int>>();

        public Uri Uri(string path)
        {
            return new Uri(BaseUri, path);
        }

        public void Route(string path, Action<HttpListenerContext> handler)
        {
            // The key gets a leading slash so it matches the request's AbsolutePath in Handle.
            // Registering a path again replaces its earlier handler.
            lock (routes) routes["/" + path] = handler;
        }

        /// <summary>Serves content with an ETag, answering 304 to a matching If-None-Match and honouring Range.</summary>
        public void Content(string path, byte[] body, string contentType, Action<HttpListenerResponse> headers = null)
        {
            // The ETag joins the body length with a rolling hash that starts at 17 and applies
            // h*31+b for each byte, wrapping on int overflow. For the body {1,2} this gives 528,
            // then 16370, so the ETag is "2-16370" in quotes.
            var etag = "\"" + body.Length + "-" + body.Aggregate(17, (h, b) => h * 31 + b) + "\"";
            Route(path, context =>
            {
                var response = context.Response;
                response.Headers["ETag"] = etag;
                // Custom headers are applied before the 304 check, so they also appear on
                // not-modified answers.
                if (headers != null)
                    headers(response);
                // The header must equal the stored ETag exactly. Lists of tags and weak tags do
                // not match.
                if (context.Request.Headers["If-None-Match"] == etag)
                {
                    response.StatusCode = 304;
                    return;
                }
                response.ContentType = contentType;
                var range = context.Request.Headers["Range"];
                long start = 0;
                if (range != null && range.StartsWith("bytes="))
                {
                    // Only the start offset is read and any end value is ignored, so the reply
                    // always runs to the last byte. For "bytes=10-" on a 100-byte body,
                    // Content-Range is "bytes 10-99/100" and 90 bytes are sent.
                    start = long.Parse(range.Substring(6).Split('-')[0]);
                    response.StatusCode = 206;
                    response.Headers["Content-Range"] = "bytes " + start + "-" + (body.Length - 1) + "/" + body.Length;
                }
                response.ContentLength64 = body.Length - start;
                response.OutputStream.Write(body, (int)start, body.Length - (int)start);
            });
        }

        public void Content(string path, string body, string contentType)
        {
            Content(path, Encoding.UTF8.GetBytes(body), contentType);
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener, the pending wait throws and the loop ends.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // The task is not awaited, so several requests can be handled at the same time.
                Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            Action<HttpListenerContext> handler;
            lock (routes)
                routes.TryGetValue(context.Request.Url.AbsolutePath, out handler);
            try
            {
                if (handler == null)
                    context.Response.StatusCode = 404;
                else
                    handler(context);
                // The entry is written after the handler runs, so it records the handler's status.
                // The path loses its slash to match the names given to Route. A handler that
                // throws leaves no entry, and its response is aborted.
                lock (Log)
                    Log.Add(new KeyValuePair<string, int>(context.Request.Url.AbsolutePath.TrimStart('/'), context.Response.StatusCode));
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }

        /// <summary>Serves a feed named after its path, with episodes "name 1".."name N" (the newest last) and their media.</summary>
        public Uri Feed(string name, int episodeCount, byte[] media, string type = "audio/wav")
        {
            // Episode i is dated i days after a fixed base, so later numbers are newer. Its media
            // path has no space: feed "news", episode 2 maps to "news2.wav".
            var items = Enumerable.Range(1, episodeCount)
                .Select(i => (name + " " + i, new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero).AddDays(i), Uri(name + i + ".wav"), type))
                .ToArray();
            Content(name, Encoding.UTF8.GetBytes(Rss(name, items)), "application/rss+xml");
            for (int i = 1; i <= episodeCount; i++)
                Content(name + i + ".wav", media, type);
            return Uri(name);
        }

        public static string Rss(string title, params (string Title, DateTimeOffset Date, Uri Enclosure, string Type)[] items)
        {
            var builder = new StringBuilder();
            builder.Append("<?xml version=\"1.0\"?><rss version=\"2.0\" xmlns:itunes=\"http://www.itunes.com/dtds/podcast-1.0.dtd\"><channel>");
            builder.AppendFormat("<title>{0}</title><itunes:author>Selrolia tests</itunes:author><description>A &lt;b&gt;test&lt;/b&gt; feed</description>", title);
            foreach (var item in items)
            {
                // The "zzz" format yields "+00:00", and removing character 29 drops its colon to
                // give the RFC 822 form "+0000".
                builder.AppendFormat("<item><title>{0}</title><pubDate>{1}</pubDate><itunes:duration>1:02</itunes:duration>", item.Title, item.Date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture).Remove(29, 1));
                if (item.Enclosure != null)
                    builder.AppendFormat("<enclosure url=\"{0}\" length=\"1234\" type=\"{1}\"/>", item.Enclosure, item.Type);
                builder.Append("</item>");
            }
            builder.Append("</channel></rss>");
            return builder.ToString();
        }

        public static byte[] Wave(int seconds)
        {
            return StoreCatalog.Catalog.Wave(seconds);
        }

        public void Dispose()
        {
            // Closing stops the listener, which also ends the Listen loop.
            listener.Close();
        }
    }
}

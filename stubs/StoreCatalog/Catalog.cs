// Stand-in for the iTunes and Xbox Music (Zune) podcast catalogs: answers each catalog
// request from a small catalog file (search, lookup, charts, genres, hubs, categories,
// search hints, podcast details, images), with the providers' own paging, and serves the
// podcasts' feeds and media itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace StoreCatalog
{
    public class Podcast
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string MediaType { get; set; }
        public bool Featured { get; set; }
        public bool New { get; set; }
        public DateTime Added { get; set; }
        public int Episodes { get; set; }
        /// <summary>Where the podcast's feed is; empty when the catalog has no feed for it.</summary>
        public string FeedUrl { get; set; }

        public string ZuneId
        {
            get { return "urn:uuid:00000000-0000-0000-0000-" + Id.PadLeft(12, '0'); }
        }
    }

    public class Category
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Response
    {
        public Response(int status, string contentType, byte[] body)
        {
            Status = status;
            ContentType = contentType;
            Body = body;
        }

        public int Status { get; private set; }
        public string ContentType { get; private set; }
        public byte[] Body { get; private set; }

        public static Response Text(string contentType, string text)
        {
            return new Response(200, contentType + "; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        public static readonly Response NotFound = new Response(404, "text/plain", Encoding.UTF8.GetBytes("not in the catalog"));
    }

    public class Catalog
    {
        private const int ZuneChunkSize = 10;
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Zune07 = "http://schemas.zune.net/catalog/music/2007/10";
        private static readonly XNamespace Zune08 = "http://schemas.zune.net/catalog/podcast/2008/3";

        private readonly List<Podcast> podcasts;
        private readonly List<Category> categories;
        private readonly string selfUri;

        public Catalog(string file, string selfUri)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var root = JsonNode.Parse(File.ReadAllText(file));
            podcasts = root["podcasts"].Deserialize<List<Podcast>>(options);
            categories = root["categories"].Deserialize<List<Category>>(options);
            this.selfUri = selfUri.TrimEnd('/');
        }

        private string FeedUrl(Podcast podcast)
        {
            return podcast.FeedUrl ?? selfUri + "/feeds/" + podcast.Id + ".xml";
        }

        /// <summary>The answer to a GET of this host, path and query.</summary>
        public Response Answer(string host, string path, IDictionary<string, string> query)
        {
            switch (host)
            {
                case "itunes.apple.com":
                    return ITunes(path, query);
                case "catalog.zune.net":
                    return Zune(path, query);
                case "cdn.marketplaceedgeservice.windowsphone.com":
                    return path == "/v8/catalog/queries" ? SearchHints(query) : Response.NotFound;
                case "image.catalog.zune.net":
                case "is1.mzstatic.com":
                    // Every path on these hosts gets status 200 and a generated one-colour
                    // 16-pixel PNG, even for an id the catalog lacks, whereas the real hosts serve
                    // stored artwork.
                    return new Response(200, "image/png", Image(path));
                default:
                    return Own(path);
            }
        }

        private static string Get(IDictionary<string, string> query, string key)
        {
            string value;
            return query.TryGetValue(key, out value) ? value : null;
        }

        private IEnumerable<Podcast> Matching(string term)
        {
            term = term ?? string.Empty;
            return podcasts.Where(p => p.Title.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                || p.Author.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                || p.Description.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // iTunes: JSON from the store services, lookups of podcasts by id.
        private Response ITunes(string path, IDictionary<string, string> query)
        {
            if (path == "/search")
            {
                // Only term and limit are read here. Other iTunes Search API parameters, such as
                // media, entity and country, are ignored, and the term is matched as a substring
                // of title, author or description.
                var limit = int.Parse(Get(query, "limit") ?? "50", CultureInfo.InvariantCulture);
                return Lookup(Matching(Get(query, "term")).Take(limit));
            }
            if (path == "/lookup")
            {
                var ids = (Get(query, "id") ?? string.Empty).Split(',');
                return Lookup(ids.Select(id => podcasts.FirstOrDefault(p => p.Id == id)).Where(p => p != null));
            }
            if (path == "/WebObjects/MZStoreServices.woa/ws/genres")
            {
                var subgenres = new JsonObject();
                foreach (var category in categories)
                    subgenres[category.Id] = new JsonObject { ["name"] = category.Name, ["id"] = category.Id };
                var root = new JsonObject { [Get(query, "id")] = new JsonObject { ["name"] = "Podcasts", ["id"] = Get(query, "id"), ["subgenres"] = subgenres } };
                return Response.Text("application/json", root.ToJsonString());
            }
            if (path == "/WebObjects/MZStoreServices.woa/ws/charts")
            {
                var group = Get(query, "g");
                var name = Get(query, "name");
                var chart = group == "1306" ? podcasts.Where(p => p.Featured)
                    : group == "26" ? podcasts
                    : podcasts.Where(p => p.Category == group && (name == "Podcasts" || (name == "VideoPodcasts") == (p.MediaType == "video")));
                var limit = int.Parse(Get(query, "limit") ?? "100", CultureInfo.InvariantCulture);
                var ids = new JsonArray(chart.Take(limit).Select(p => (JsonNode)p.Id).ToArray());
                var root = new JsonObject { ["results"] = new JsonArray(new JsonObject { ["results"] = ids }) };
                return Response.Text("application/json", root.ToJsonString());
            }
            return Response.NotFound;
        }

        private Response Lookup(IEnumerable<Podcast> found)
        {
            // Each result carries only collectionId, collectionName, artistName, feedUrl and
            // artworkUrl100, whereas real iTunes results also carry fields such as kind,
            // trackCount and artworkUrl600.
            var results = new JsonArray(found.Select(p => (JsonNode)new JsonObject
            {
                ["collectionId"] = p.Id,
                ["collectionName"] = p.Title,
                ["artistName"] = p.Author,
                ["feedUrl"] = p.FeedUrl == "" ? null : FeedUrl(p),
                ["artworkUrl100"] = "http://is1.mzstatic.com/image/" + p.Id + "/100x100.png",
            }).ToArray());
            return Response.Text("application/json", new JsonObject { ["resultCount"] = results.Count, ["results"] = results }.ToJsonString());
        }

        // Xbox Music: Atom feeds from the Zune catalog, paged by chunks.
        private Response Zune(string path, IDictionary<string, string> query)
        {
            var parts = path.Trim('/').Split('/');
            if (parts.Length < 3 || parts[0] != "v3.2")
                return Response.NotFound;
            var rest = string.Join("/", parts.Skip(2));
            var ordered = Get(query, "orderby") == "dateAdded" ? podcasts.OrderByDescending(p => p.Added).ToList() : podcasts;

            if (rest == "hubs/podcast")
                return Xml(Hub());
            if (rest == "podcastchart/zune/podcasts")
                return Xml(Page(path, query, podcasts, PodcastEntry));
            if (rest == "podcastCategories")
                return Xml(Page(path, query, categories, c => new XElement(Atom + "entry", new XElement(Atom + "id", c.Id), new XElement(Atom + "title", c.Name))));
            if (parts.Length == 5 && parts[2] == "podcastCategories" && parts[4] == "podcasts")
                return Xml(Page(path, query, ordered.Where(p => p.Category == parts[3] && p.MediaType == Get(query, "type")), PodcastEntry));
            if (rest == "podcast")
                return Xml(Page(path, query, ordered.Intersect(Matching(Get(query, "q"))), PodcastEntry));
            if (parts.Length == 4 && parts[2] == "podcast")
            {
                var podcast = podcasts.FirstOrDefault(p => p.ZuneId == "urn:uuid:" + parts[3]);
                return podcast == null ? Response.NotFound : Xml(new XElement(Atom + "entry", new XElement(Atom + "id", podcast.ZuneId), new XElement(Zune08 + "feedUrl", FeedUrl(podcast))));
            }
            return Response.NotFound;
        }

        /// <summary>The podcast hub: its lists by index, 2 the featured podcasts and 5 the new ones.</summary>
        private XElement Hub()
        {
            Func<int, IEnumerable<Podcast>, XElement> list = (index, items) => new XElement(Atom + "entry",
                new XElement(Zune07 + "index", index),
                new XElement(Zune07 + "podcasts", items.Select(p => new XElement(Zune07 + "podcast",
                    new XElement(Zune07 + "id", p.ZuneId),
                    new XElement(Zune07 + "title", p.Title),
                    new XElement(Zune07 + "shortText", p.Description),
                    new XElement(Zune07 + "author", p.Author),
                    new XElement(Zune07 + "image", new XElement(Zune07 + "id", p.ZuneId)),
                    new XElement(Zune07 + "contentType", p.MediaType)))));
            return new XElement(Atom + "feed", list(2, podcasts.Where(p => p.Featured)), list(5, podcasts.Where(p => p.New)));
        }

        private XElement PodcastEntry(Podcast p)
        {
            return new XElement(Atom + "entry",
                new XElement(Atom + "id", p.ZuneId),
                new XElement(Atom + "title", p.Title),
                new XElement(Atom + "author", new XElement(Atom + "name", p.Author)),
                new XElement(Zune08 + "shortText", p.Description),
                new XElement(Zune08 + "image", new XElement(Zune08 + "id", p.ZuneId)),
                new XElement(Zune08 + "contentType", p.MediaType));
        }

        /// <summary>A chunk of the list after the marker, with a link to the next chunk while items remain.</summary>
        private static XElement Page<T>(string path, IDictionary<string, string> query, IEnumerable<T> items, Func<T, XElement> entry)
        {
            var size = int.Parse(Get(query, "chunksize") ?? ZuneChunkSize.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            var after = int.Parse(Get(query, "afterMarker") ?? "0", CultureInfo.InvariantCulture);
            var all = items.ToList();
            var feed = new XElement(Atom + "feed", all.Skip(after).Take(size).Select(entry));
            if (after + size < all.Count)
            {
                var next = query.Where(q => q.Key != "afterMarker").Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value)).Concat(new[] { "afterMarker=" + (after + size) });
                feed.Add(new XElement(Atom + "link", new XAttribute("rel", "next"), new XAttribute("href", path + "?" + string.Join("&", next))));
            }
            return feed;
        }

        private Response SearchHints(IDictionary<string, string> query)
        {
            var prefix = Get(query, "prefix") ?? string.Empty;
            var size = int.Parse(Get(query, "chunksize") ?? "4", CultureInfo.InvariantCulture);
            var titles = podcasts.Where(p => p.Title.Split(' ').Any(word => word.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))).Take(size);
            return Xml(new XElement(Atom + "feed", titles.Select(p => new XElement(Atom + "entry", new XElement(Atom + "title", p.Title)))));
        }

        private static Response Xml(XElement root)
        {
            return Response.Text("application/atom+xml", root.ToString(SaveOptions.DisableFormatting));
        }

        // The catalog's own feeds and media.
        private Response Own(string path)
        {
            var parts = path.Trim('/').Split('/');
            var podcast = parts.Length >= 2 ? podcasts.FirstOrDefault(p => p.Id == Path.GetFileNameWithoutExtension(parts[1])) : null;
            if (podcast == null)
                return Response.NotFound;
            if (parts[0] == "feeds")
                return Response.Text("application/rss+xml", Feed(podcast));
            if (parts[0] == "media")
                return new Response(200, podcast.MediaType == "video" ? "video/mp4" : "audio/wav", Wave(30));
            return Response.NotFound;
        }

        private string Feed(Podcast podcast)
        {
            XNamespace itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";
            var items = Enumerable.Range(1, podcast.Episodes).Reverse().Select(n => new XElement("item",
                new XElement("title", podcast.Title + " #" + n),
                new XElement("description", "Episode " + n + " of " + podcast.Title),
                new XElement("pubDate", podcast.Added.AddDays(7 * n).ToString("ddd, dd MMM yyyy 09:00:00 +0000", CultureInfo.InvariantCulture)),
                new XElement(itunes + "duration", "0:30"),
                new XElement("enclosure",
                    new XAttribute("url", selfUri + "/media/" + podcast.Id + "/" + n + ".wav"),
                    new XAttribute("length", Wave(30).Length),
                    new XAttribute("type", podcast.MediaType == "video" ? "video/mp4" : "audio/wav"))));
            var rss = new XElement("rss", new XAttribute("version", "2.0"), new XAttribute(XNamespace.Xmlns + "itunes", itunes),
                new XElement("channel",
                    new XElement("title", podcast.Title),
                    new XElement(itunes + "author", podcast.Author),
                    new XElement("description", podcast.Description),
                    new XElement(itunes + "image", new XAttribute("href", "http://is1.mzstatic.com/image/" + podcast.Id + "/600x600.png")),
                    items));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + rss.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>A silent 8-bit mono WAV file of the given length, at 800 bytes a second.</summary>
        public static byte[] Wave(int seconds)
        {
            const int rate = 800;
            var data = seconds * rate;
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + data);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(rate);
            writer.Write(rate);
            writer.Write((short)1);
            writer.Write((short)8);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(data);
            writer.Write(Enumerable.Repeat((byte)128, data).ToArray());
            return output.ToArray();
        }

        /// <summary>A one-colour PNG for the podcast in the path, its colour taken from its id.</summary>
        private static byte[] Image(string path)
        {
            const int size = 16;
            var hash = path.Split('?')[0].Aggregate(7, (h, c) => h * 31 + c);
            var pixel = new[] { (byte)hash, (byte)(hash >> 8), (byte)(hash >> 16) };
            var raw = new MemoryStream();
            for (int y = 0; y < size; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < size; x++)
                    raw.Write(pixel, 0, 3);
            }
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                raw.WriteTo(zlib);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            header[3] = size;
            header[7] = size;
            header[8] = 8;
            header[9] = 2;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", compressed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(BigEndian((uint)data.Length), 0, 4);
            png.Write(typed, 0, typed.Length);
            png.Write(BigEndian(Crc32(typed)), 0, 4);
        }

        private static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        private static byte[] BigEndian(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}

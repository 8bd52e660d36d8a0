// Stand-in for the phone's Start screen tiles (Microsoft.Phone.Shell): the active
// tiles, starting with the app's primary tile, created, updated and deleted; the phone
// keeps them (navigation URI and data) in a file of its own beside the app's isolated
// storage, so they stay on Start until they are unpinned.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Phone.Shell
{
    [JsonDerivedType(typeof(StandardTileData), "standard")]
    [JsonDerivedType(typeof(CycleTileData), "cycle")]
    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public int? Count { get; set; }
        public Uri BackgroundImage { get; set; }
        public Uri BackBackgroundImage { get; set; }
        public string BackTitle { get; set; }
        public string BackContent { get; set; }
    }

    public class CycleTileData : ShellTileData
    {
        public int? Count { get; set; }
        public Uri SmallBackgroundImage { get; set; }
        public IEnumerable<Uri> CycleImages { get; set; }
    }

    public sealed class ShellTile
    {
        private const string FileName = "ShellTiles.json";
        private static readonly List<ShellTile> tiles = Load();

        [JsonConstructor]
        private ShellTile(Uri navigationUri, ShellTileData data)
        {
            NavigationUri = navigationUri;
            Data = data;
        }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { lock (tiles) return tiles.ToList(); }
        }

        public Uri NavigationUri { get; private set; }

        /// <summary>What the tile shows now.</summary>
        public ShellTileData Data { get; private set; }

        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            Create(navigationUri, initialData, false);
        }

        /// <summary>
        /// This stub ignores supportsWideTile and keeps only the URI and data, whereas on the phone
        /// the flag decides whether the tile may be resized to the wide size.
        /// </summary>
        public static void Create(Uri navigationUri, ShellTileData initialData, bool supportsWideTile)
        {
            lock (tiles)
            {
                if (tiles.Any(t => t.NavigationUri == navigationUri))
                    throw new InvalidOperationException("Tiles can only be created once for each navigation URI.");
                tiles.Add(new ShellTile(navigationUri, initialData));
                Save();
            }
        }

        public void Update(ShellTileData data)
        {
            lock (tiles)
            {
                Data = data;
                Save();
            }
        }

        public void Delete()
        {
            if (NavigationUri.OriginalString == "/")
                throw new InvalidOperationException("The application tile cannot be deleted.");
            lock (tiles)
            {
                tiles.Remove(this);
                Save();
            }
        }

        private static List<ShellTile> Load()
        {
            using (var store = IsolatedStorageFile.GetMachineStoreForApplication())
            {
                if (!store.FileExists(FileName))
                    return new List<ShellTile> { new ShellTile(new Uri("/", UriKind.Relative), null) };
                using (var file = store.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                    return JsonSerializer.Deserialize<List<ShellTile>>(file);
            }
        }

        private static void Save()
        {
            using (var store = IsolatedStorageFile.GetMachineStoreForApplication())
            using (var file = store.OpenFile(FileName, FileMode.Create, FileAccess.Write))
                JsonSerializer.Serialize(file, tiles);
        }
    }
}

// Stand-in for the POGContentLib content library, which the mod reads by reflection: its local
// manifest of network content, read from UserData/POGContentLib.txt, one content id
// ("ModId:Item") a line.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;

[assembly: MelonInfo(typeof(POGContentLib.ContentLibMod), "POGContentLib", "1.0.0", "stand-in")]

namespace POGContentLib
{
    public sealed class ContentLibMod : MelonMod { }
}

namespace POGContentLib.Items
{
    public static class Content
    {
        public static ContentParity Parity { get; } = new();
    }

    public sealed class ContentParity
    {
        public ContentManifest LocalManifest { get; } = new();
    }

    public sealed class ContentManifest
    {
        public List<ContentEntry> Entries { get; } = Read();

        private static List<ContentEntry> Read()
        {
            var file = Path.Combine(MelonEnvironment.UserDataDirectory, "POGContentLib.txt");
            return File.Exists(file)
                ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => new ContentEntry(l)).ToList()
                : new List<ContentEntry>();
        }
    }

    public sealed class ContentEntry
    {
        public string FullId { get; }
        public ContentEntry(string fullId) => FullId = fullId;
    }
}

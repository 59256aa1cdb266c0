/*
 * Finds how two mod lists differ. Both are keyed by ModEntry.Key. A required mod on only one side
 * goes to Missing or Extra. A shared mod that either side compares goes to Different when its
 * versions or hashes disagree. All three lists are then sorted by key, so both ends list their
 * rows in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneTra.ModCheck;

public static class ModCompare
{
    public static ModDiff Compare(IEnumerable<ModEntry> mine, IEnumerable<ModEntry> theirs)
    {
        var d = new ModDiff();
        var mineByKey = Index(mine);
        var theirsByKey = Index(theirs);
        foreach (var (key, e) in theirsByKey)
            if (e.Required && !mineByKey.ContainsKey(key)) d.Missing.Add(e);
        foreach (var (key, m) in mineByKey)
        {
            if (!theirsByKey.TryGetValue(key, out var t))
            { if (m.Required) d.Extra.Add(m); continue; } // A mod that only matters where it is already there
            // Compared when either side asks for it.
            if (!m.Compared && !t.Compared) continue;
            var versionDiffers = m.Version != t.Version;
            // If either hash is empty, only the version decides. Hashes compare without case, so
            // "AB12" matches "ab12".
            var hashDiffers = m.Hash.Length > 0 && t.Hash.Length > 0
                && !string.Equals(m.Hash, t.Hash, StringComparison.OrdinalIgnoreCase);
            if (versionDiffers || hashDiffers) d.Different.Add((m, t));
        }
        d.Missing.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        d.Extra.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        d.Different.Sort((a, b) => string.CompareOrdinal(a.Mine.Key, b.Mine.Key));
        return d;
    }

    internal static Dictionary<string, ModEntry> Index(IEnumerable<ModEntry> mods)
    {
        var m = new Dictionary<string, ModEntry>(StringComparer.Ordinal);
        foreach (var e in mods ?? Enumerable.Empty<ModEntry>())
        {
            // An ID with no letters or digits, such as "--", keys to "" and is dropped.
            if (e == null || e.Key.Length == 0) continue;
            if (!m.ContainsKey(e.Key)) m[e.Key] = e; // First one wins, so a duplicate cannot decide anything
        }
        return m;
    }
}

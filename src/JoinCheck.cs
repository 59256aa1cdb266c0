using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace ValneTra.ModCheck;

/// What a joining player puts in its connection data: whether it wants to be stopped, and its mods.
public sealed class JoinOffer
{
    private const string Magic = "POGMCJ1";

    // Unchecked: no list came along, so the host cannot check before loading.
    public enum Kind { Unchecked, Check, Accept }

    public Kind Mode { get; }
    public List<ModEntry> Mods { get; }

    private JoinOffer(Kind mode, List<ModEntry> mods) { Mode = mode; Mods = mods; }

    public static JoinOffer From(List<ModEntry> mods, Kind wish) => new(wish, mods);

    /// "POGMCJ1 Check" and a line break, then the list as <see cref="ModListCodec"/> writes it. A
    /// list too long for the connection data is not cut, which would hide mods: it goes as Unchecked.
    public string SerializeWithin(int maxChars)
    {
        var s = Magic + " " + Mode + "\n" + ModListCodec.Serialize(Mods);
        return s.Length <= maxChars ? s : Magic + " " + Kind.Unchecked;
    }

    public static bool TryParse(string text, out JoinOffer offer)
    {
        offer = null;
        text ??= "";
        var nl = text.IndexOf('\n');
        var head = (nl < 0 ? text : text.Substring(0, nl)).Split(' ');
        // Another header or a mode this version has no name for is a newer version's offer.
        var mode = head.Length == 2 && head[0] == Magic ? Array.IndexOf(Enum.GetNames(typeof(Kind)), head[1]) : -1;
        if (mode < 0) return false;
        var mods = new List<ModEntry>();
        if (mode != (int)Kind.Unchecked && (nl < 0 || !ModListCodec.TryParse(text.Substring(nl + 1), out mods))) return false;
        offer = new JoinOffer((Kind)mode, mods);
        return true;
    }
}

public static class JoinCheck
{
    /// By ModCompare's own rules, so the refused player finds the same differences.
    public static bool Differs(List<ModEntry> mine, JoinOffer theirs) => !ModCompare.Compare(mine, theirs.Mods).IsEmpty;
}

/// The host's list in a refused join's reason, which the player is handed as DisconnectReason.
public static class JoinRefusal
{
    private const string Magic = "POGMCR1"; // So no other reason is taken for a list

    /// Only what the player needs to find the differences: every required mod, and those both have
    /// where either side compares them. The rest would only take room in the reason.
    public static List<ModEntry> EntriesFor(List<ModEntry> mine, JoinOffer theirs)
    {
        var t = ModCompare.Index(theirs.Mods);
        return mine.Where(m => m.Required || (t.TryGetValue(m.Key, out var o) && (m.Compared || o.Compared))).ToList();
    }

    /// Null when the list does not fit: a cut list would show the player differences that are not there.
    public static string Build(List<ModEntry> entries, int maxChars)
    {
        var s = Magic + "\n" + ModListCodec.Serialize(entries);
        return s.Length <= maxChars ? s : null;
    }

    public static bool TryParse(string reason, out List<ModEntry> mods)
    {
        mods = null;
        return reason != null && reason.StartsWith(Magic + "\n", StringComparison.Ordinal)
            && ModListCodec.TryParse(reason.Substring(Magic.Length + 1), out mods);
    }
}

/// The offer inside the game's connection data, a JSON object, as one more string member.
public static class ConnectionPayload
{
    private const string Member = "POGModCheck";

    /// Null when the data is not a JSON object, so it is left as the game wrote it.
    public static string WithOffer(string data, string offer)
    {
        try
        {
            var o = string.IsNullOrEmpty(data) ? new JsonObject() : JsonNode.Parse(data) as JsonObject;
            if (o == null) return null;
            o[Member] = offer; // Replaces an earlier stamp, so a retry sends one offer
            return o.ToJsonString();
        }
        catch
        {
            return null;
        }
    }

    /// Null for no offer. The data comes from anyone joining, so data that cannot be read is no
    /// offer either.
    public static string FindOffer(string data)
    {
        try { return (JsonNode.Parse(data) as JsonObject)?[Member]?.GetValue<string>(); }
        catch { return null; }
    }
}

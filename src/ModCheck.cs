using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace ValneTra.ModCheck;

/// One mod as the check sees it. Its ID, version and hash are never null.
public sealed class ModEntry
{
    public string Id { get; }
    public string Version { get; }
    public string Hash { get; }
    public ModNeed Need { get; }

    public ModEntry(string id, string version, string hash, ModNeed need)
    {
        // Nulls become "", so comparisons and Length checks never need a null test.
        Id = id ?? "";
        Version = version ?? "";
        Hash = hash ?? "";
        Need = need;
    }

    public ModEntry(string id, string version, string hash, bool required)
        : this(id, version, hash, required ? ModNeed.Required : ModNeed.None)
    {
    }

    /// Whether the host wants this in everyone's list at all.
    public bool Required => Need == ModNeed.Required;

    /// Whether the host compares it, in any way.
    public bool Compared => Need != ModNeed.None;

    public string Key => KeyOf(Id);

    /// <summary>
    /// Only letters and digits are kept, in lower case, so "My-Mod_2" and "mymod2" are the same
    /// mod. An ID made only of punctuation gives "", which Index skips.
    /// </summary>
    public static string KeyOf(string id)
    {
        if (string.IsNullOrEmpty(id)) return "";
        var b = new StringBuilder(id.Length);
        foreach (var c in id)
            if (char.IsLetterOrDigit(c)) b.Append(char.ToLowerInvariant(c));
        return b.ToString();
    }

    public override string ToString() =>
        Id + " " + Version + (Hash.Length > 0 ? " (" + Hash + ")" : "")
           + (Need == ModNeed.Required ? " [required]" : Need == ModNeed.SameVersion ? " [same version]" : "");
}

/// How the two sides' lists are put in the connection payload and read back. No game library
/// involved, so the bad blobs a host may be handed by any other mod can be thrown at this.
public static class ModListCodec
{
    public const string Magic = "POGMC1";

    public static string Serialize(IEnumerable<ModEntry> mods)
    {
        // One entry per line after the magic, for example "POGMC1\nFoo\t1.2\tab12\t1".
        var b = new StringBuilder(Magic);
        foreach (var m in mods ?? Enumerable.Empty<ModEntry>())
            b.Append('\n').Append(Clean(m.Id)).Append('\t').Append(Clean(m.Version))
             .Append('\t').Append(Clean(m.Hash)).Append('\t').Append(Flag(m.Need));
        return b.ToString();
    }

    public static bool TryParse(string text, out List<ModEntry> mods)
    {
        mods = new List<ModEntry>();
        if (string.IsNullOrEmpty(text)) return false;
        var lines = text.Split('\n');
        // Without the magic first line the text is not a list from this codec.
        if (lines[0] != Magic) return false;
        for (var i = 1; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            var f = lines[i].Split('\t');
            // Exactly four fields, a non-empty ID and a one-character flag. The version and the
            // hash may be empty.
            if (f.Length != 4 || f[0].Length == 0 || f[3].Length != 1 || !TryNeed(f[3][0], out var need))
                return false; // One bad line and the whole list is refused; a host is not shown half of it.
            mods.Add(new ModEntry(f[0], f[1], f[2], need));
        }
        return true;
    }

    // Three flags, so a mod that matters only where it is present is told apart from one that
    // everyone needs and from one that is not compared at all.
    private static char Flag(ModNeed n) => n == ModNeed.Required ? '1' : n == ModNeed.SameVersion ? '2' : '0';

    /// Anything but the three codes is a list this build does not understand, refused whole, not
    /// read down to whatever the bits happen to mean.
    private static bool TryNeed(char c, out ModNeed need)
    {
        // None is only a placeholder for an unknown code. The false return makes the caller refuse
        // the list.
        need = c == '0' ? ModNeed.None : c == '1' ? ModNeed.Required : c == '2' ? ModNeed.SameVersion : ModNeed.None;
        return c == '0' || c == '1' || c == '2';
    }

    /// <summary>
    /// Tabs and line breaks would split a field or an entry, so they become spaces.
    /// </summary>
    private static string Clean(string s) =>
        (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
}

/// The difference between two lists, filled in at both ends.
public sealed class ModDiff
{
    public List<ModEntry> Missing { get; } = new(); // Theirs has it, mine does not
    public List<ModEntry> Extra { get; } = new();
    public List<(ModEntry Mine, ModEntry Theirs)> Different { get; } = new();

    public bool IsEmpty => Missing.Count == 0 && Extra.Count == 0 && Different.Count == 0;

    // The question the popup asks.
    public const string PopupQuestion = "Your mods differ from the host's.\nJoin anyway?";

    public List<string> Lines(string other)
    {
        var o = new List<string>();
        // Both sides need the same list, so a missing or an extra one is wrong either way - say so.
        foreach (var m in Missing) o.Add($"Missing: {m.Id} {m.Version} ({other} has it; everyone needs it)");
        foreach (var e in Extra) o.Add($"Extra: {e.Id} {e.Version} (you have it, {other} does not; everyone needs it)");
        foreach (var d in Different)
        {
            var why = Math.Max((int)d.Mine.Need, (int)d.Theirs.Need) == (int)ModNeed.Required
                ? "everyone needs the same one" : "whoever has it needs the same one";
            // Equal versions here mean only the hashes differ, since Compare adds a pair for no
            // other reason.
            o.Add(d.Mine.Version != d.Theirs.Version
                ? $"Different version: {d.Mine.Id} {d.Mine.Version}, {other} has {d.Theirs.Version} ({why})"
                : $"Different build: {d.Mine.Id} {d.Mine.Version} ({d.Mine.Hash}), {other} has {d.Theirs.Hash} ({why})");
        }
        return o;
    }
}

/// The difference as a table: the host's column first, then the player's, one colour for the kind
/// of it. Built at each end over the same <see cref="ModDiff"/>, so the same rows come out.
public sealed class ModTable
{
    public const string Absent = "—"; // For a cell whose side does not have the mod
    public const int BuildDigits = 6;  // How much of a build's hash is put up

    public string HostHeader { get; }   // The heading over the host's column
    public string PlayerHeader { get; }
    public List<Row> Rows { get; } = new();

    private ModTable(string hostHeader, string playerHeader) { HostHeader = hostHeader; PlayerHeader = playerHeader; }

    /// From the player's side: the host's list is the one that decides, so it comes first.
    public static ModTable ForPlayer(ModDiff d) => Fill(new(hostHeader: "Host", playerHeader: "You"), d, iAmHost: false);

    /// From the host's side, declining someone's join: whose column is whose, for the person asking.
    public static ModTable ForHost(ModDiff d, string player) => Fill(new(hostHeader: "You (host)", playerHeader: player), d, iAmHost: true);

    // iAmHost flips which list the missing and extra lines fall under, and which side a version or
    // build reads from, so it is settled here and not chased through the cells afterwards.
    private static ModTable Fill(ModTable t, ModDiff d, bool iAmHost)
    {
        // Add takes mine and theirs, but Row takes host and player. On the player's side the other
        // list is the host's, so the two are swapped.
        void Add(string name, string mine, string theirs, DiffKind kind) =>
            t.Rows.Add(iAmHost ? new Row(name, mine, theirs, kind) : new Row(name, theirs, mine, kind));
        // For the player, a missing mod is the host's, so the dash goes under "You". For the host,
        // the same entry is one the joining player has and the host lacks.
        foreach (var m in d.Missing) Add(m.Id, Absent, m.Version, iAmHost ? DiffKind.Extra : DiffKind.Missing);
        foreach (var e in d.Extra) Add(e.Id, e.Version, Absent, iAmHost ? DiffKind.Missing : DiffKind.Extra);
        foreach (var (mine, theirs) in d.Different)
        {
            // Where the versions agree, the start of each build's hash tells the two apart.
            if (mine.Version != theirs.Version) Add(mine.Id, mine.Version, theirs.Version, DiffKind.Version);
            else Add(mine.Id, Built(mine), Built(theirs), DiffKind.Build);
        }
        return t;
    }

    /// <summary>
    /// A version of "1.2" with the hash "abcdef1234" shows as "1.2 (abcdef)".
    /// </summary>
    private static string Built(ModEntry m) => m.Version + " (" + (m.Hash.Length > BuildDigits ? m.Hash.Substring(0, BuildDigits) : m.Hash) + ")";

    /// The same three columns in the game's rich text: each column placed at a share of the line,
    /// each cell coloured by what it shows.
    public string RichText(int maxRows, RichStyle style)
    {
        style ??= new RichStyle();
        var s = new StringBuilder();
        s.Append("<align=left>");
        s.Append(Colored(style.Dim, Rich(Cut("Mod", style.NameChars)) + $"<pos={style.HostAt}%>"
            + Rich(Cut(HostHeader, style.CellChars)) + $"<pos={style.PlayerAt}%>" + Rich(Cut(PlayerHeader, style.CellChars))));
        // At least one row. When rows are left over, the last line goes to the note: 8 rows at a
        // limit of 6 show 5 mods and "+3 more".
        var max = Math.Max(1, maxRows);
        if (Rows.Count > max) max = Math.Max(1, max - 1); // The note on the last line is not a mod
        foreach (var r in Rows.Take(max))
        {
            s.Append('\n').Append(Rich(Cut(r.Name, style.NameChars))).Append($"<pos={style.HostAt}%>")
             .Append(Cell(r.Host, style)).Append($"<pos={style.PlayerAt}%>").Append(Cell(r.Player, style));
        }
        if (Rows.Count > max)
            s.Append('\n').Append(Colored(style.Dim, $"+{Rows.Count - max} more (see the log)"));
        return s.ToString();
    }

    // A dash for a mod a side does not have, in its own colour.
    private static string Cell(string text, RichStyle style) => text == Absent
        ? Colored(style.Absent, Absent)
        : Colored(style.Cell, Rich(Cut(text, style.CellChars)));

    /// <summary>
    /// An empty colour leaves the text as it is.
    /// </summary>
    private static string Colored(string color, string text) => string.IsNullOrEmpty(color) ? text : $"<color={color}>{text}</color>";

    /// Cuts to fit, with two dots to say there is more.
    public static string Cut(string text, int chars)
    {
        text ??= "";
        // The result is never longer than chars. "LongModName" at 8 becomes "LongMo..". A limit
        // under 3 leaves the text whole.
        if (chars < 3 || text.Length <= chars) return text;
        return text.Substring(0, chars - 2).TrimEnd() + "..";
    }

    /// A mod ID is named by its author and may hold a '<'; a zero-width space after it keeps the
    /// game from reading it as a tag.
    private static string Rich(string text) => (text ?? "").Replace("<", "<\u200B");

    public sealed class Row
    {
        public string Name { get; }
        public string Host { get; }
        public string Player { get; }
        public DiffKind Kind { get; }

        public Row(string name, string host, string player, DiffKind kind)
        {
            Name = name;
            Host = host;
            Player = player;
            Kind = kind;
        }

        public override string ToString() => $"{Name} | {Host} | {Player}";
    }

    /// How the popup's table is laid out: where the host's and the player's columns start, in percent
    /// of the line, how many characters a name and a cell may take, and the colours as hex.
    /// Red and orange tell a difference's kinds apart; grey is for the headings and the note.
    public sealed class RichStyle
    {
        public int HostAt = 52, PlayerAt = 76, NameChars = 24, CellChars = 15;
        public string Dim = "#9aa0a6", Absent = "#ff6b61", Cell = "#ffc766";
    }
}

/// How much a mod matters to the other side, from least to most, so the larger of two needs is
/// the stricter one.
public enum ModNeed
{
    None,
    OwnOnly = None, // Belongs to its owner only: not compared
    SameVersion,    // Whoever has it needs the same one
    Required,       // Everyone needs the same one
}

/// What a row of <see cref="ModTable"/> shows, so each kind can have its own colour.
public enum DiffKind { Missing, Extra, Version, Build }

/// An author's own word on a mod, put on its assembly as
/// [assembly: AssemblyMetadata("POGModCheck", "required")] or "same-version".
public static class ModMarker
{
    private const string Key = "POGModCheck";

    public enum Mark { None, Required, SameVersion, Unknown }

    /// raw is the value as written, so a mark this version does not know can be named in the log.
    public static Mark Read(System.Reflection.Assembly asm, out string raw)
    {
        var a = asm == null ? null : Attribute.GetCustomAttributes(asm, typeof(System.Reflection.AssemblyMetadataAttribute))
            .Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(m => m.Key == Key);
        raw = a?.Value;
        if (a == null) return Mark.None;
        return raw == "required" ? Mark.Required : raw == "same-version" ? Mark.SameVersion : Mark.Unknown;
    }
}

/// The host's watch of joined players that send no list. No game library involved, so the timing
/// can be tested.
public sealed class PeerWatch
{
    private readonly ulong _serverId;
    private readonly float _noAnswerAfter;
    private readonly Dictionary<ulong, float> _joinedAt = new(); // The players present, first seen at
    private readonly HashSet<ulong> _done = new();                // Answered or already reported

    public PeerWatch(ulong serverId, float noAnswerAfter)
    {
        _serverId = serverId;
        _noAnswerAfter = noAnswerAfter;
    }

    public void Present(List<ulong> ids, float now)
    {
        foreach (var id in ids)
            if (id != _serverId && !_joinedAt.ContainsKey(id)) _joinedAt[id] = now;
        // Only a player seen before can have left. One that answered before it was first seen
        // keeps its answer.
        foreach (var id in _joinedAt.Keys.Where(k => !ids.Contains(k)).ToList())
        {
            _joinedAt.Remove(id);
            _done.Remove(id);
        }
    }

    public void Answered(ulong id) => _done.Add(id);

    /// A list, not a lazy sequence, so each player is marked as reported even if not all are read.
    public List<ulong> Overdue(float now)
    {
        var o = _joinedAt.Where(p => now - p.Value > _noAnswerAfter && !_done.Contains(p.Key)).Select(p => p.Key).ToList();
        _done.UnionWith(o);
        return o;
    }
}

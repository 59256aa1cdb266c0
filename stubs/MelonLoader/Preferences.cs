// Stand-in for MelonLoader's preferences: entries read from and saved to the game folder's
// UserData/MelonPreferences.cfg, in plain "[Category]" and "Identifier = value" lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelonLoader;

public static class MelonPreferences
{
    private static string _file = "MelonPreferences.cfg";

    // Set when the melons are loaded; a new file is read anew.
    internal static string File { get => _file; set { _file = value; _saved = null; } }

    // What the file holds, a category at a time, in its order; read once.
    private static List<(string Category, List<(string Id, string Value, string Description)> Entries)> _saved;

    public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);

    internal static string Read(string category, string id, string value, string description)
    {
        if (_saved == null) Load();
        var cat = _saved.FirstOrDefault(c => c.Category == category);
        if (cat.Entries == null) _saved.Add(cat = (category, new()));
        var at = cat.Entries.FindIndex(e => e.Id == id);
        if (at < 0) cat.Entries.Add((id, value, description));
        else cat.Entries[at] = (id, value = cat.Entries[at].Value, description);
        Save();
        return value;
    }

    private static void Load()
    {
        _saved = new();
        if (!System.IO.File.Exists(File)) return;
        foreach (var raw in System.IO.File.ReadAllLines(File))
        {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) _saved.Add((line[1..^1].Trim(), new()));
            else if (line.Contains('=') && !line.StartsWith("#") && _saved.Count > 0)
            {
                var eq = line.IndexOf('=');
                _saved[^1].Entries.Add((line[..eq].Trim(), line[(eq + 1)..].Trim(), null));
            }
        }
    }

    private static void Save() => System.IO.File.WriteAllLines(File, _saved.SelectMany(c =>
        new[] { "[" + c.Category + "]" }
            .Concat(c.Entries.SelectMany(e => e.Description == null ? new[] { e.Id + " = " + e.Value } : new[] { "# " + e.Description, e.Id + " = " + e.Value }))
            .Append("")));
}

public sealed class MelonPreferences_Category
{
    private readonly string _id;

    internal MelonPreferences_Category(string id) => _id = id;

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
    {
        // Values are kept as the text after the equals sign and turned into T by
        // Convert.ChangeType; MelonLoader's file is TOML, where a string is written in quotes and
        // read without them, while this stub keeps any quotes in the value.
        var text = MelonPreferences.Read(_id, identifier, default_value is bool b ? (b ? "true" : "false") : Convert.ToString(default_value), description);
        return new MelonPreferences_Entry<T> { Value = (T)Convert.ChangeType(text, typeof(T)) };
    }
}

public sealed class MelonPreferences_Entry<T>
{
    public T Value;
}

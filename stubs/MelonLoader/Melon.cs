// Stand-in for the MelonLoader mod loader: its melon types, logger and preferences, and the loading
// of every melon DLL in a game folder's Mods/ and Plugins/. Its Harmony is the real one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }

    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type; Name = name; Version = version; Author = author;
    }
}

public sealed class MelonAssembly
{
    public Assembly Assembly { get; set; }
}

public abstract class MelonBase
{
    public MelonInfoAttribute Info { get; set; }
    public MelonAssembly MelonAssembly { get; set; }
    public MelonLogger.Instance LoggerInstance { get; set; }
    public HarmonyLib.Harmony HarmonyInstance { get; set; }

    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnGUI() { }
}

public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
{
    public static List<T> RegisteredMelons { get; } = new();
}

public abstract class MelonMod : MelonTypeBase<MelonMod> { }

public abstract class MelonPlugin : MelonTypeBase<MelonPlugin> { }

public static class MelonEnvironment
{
    public static string UserDataDirectory { get; internal set; } = "UserData";
}

public static class MelonLogger
{
    // The game folder's log, beside the console; set when the melons are loaded.
    internal static string LogFile;

    public static void Msg(string text) => Write(null, text);
    public static void Warning(string text) => Write(null, "[WARNING] " + text);

    private static void Write(string melon, string text)
    {
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] " + (melon == null ? "" : $"[{melon}] ") + text;
        lock (typeof(MelonLogger))
        {
            Console.WriteLine(line);
            if (LogFile != null) File.AppendAllText(LogFile, line + Environment.NewLine);
        }
    }

    public sealed class Instance
    {
        private readonly string _name;
        public Instance(string name) => _name = name;
        public void Msg(string text) => Write(_name, text);
        public void Warning(string text) => Write(_name, "[WARNING] " + text);
    }
}

/// Loads the melons of a game folder and calls them each frame, as MelonLoader does in the game.
public static class MelonLoaderHost
{
    private static readonly List<MelonBase> Melons = new();

    public static void Load(string gameDir)
    {
        MelonEnvironment.UserDataDirectory = Directory.CreateDirectory(Path.Combine(gameDir, "UserData")).FullName;
        MelonPreferences.File = Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
        MelonLogger.LogFile = Path.Combine(gameDir, "Latest.log");
        File.WriteAllText(MelonLogger.LogFile, "");
        // Plugins first, as MelonLoader starts them before the mods.
        foreach (var (folder, plugin) in new[] { ("Plugins", true), ("Mods", false) })
        {
            var dir = Path.Combine(gameDir, folder);
            if (!Directory.Exists(dir)) continue;
            foreach (var dll in Directory.GetFiles(dir, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                var asm = Assembly.LoadFrom(dll);
                var info = asm.GetCustomAttribute<MelonInfoAttribute>();
                if (info == null) continue; // A library beside the melons
                var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
                melon.Info = info;
                melon.MelonAssembly = new MelonAssembly { Assembly = asm };
                melon.LoggerInstance = new MelonLogger.Instance(info.Name);
                // The Harmony instance is only created here and nothing is patched; MelonLoader
                // itself calls PatchAll on each melon's assembly, so Harmony patch classes in a
                // melon apply without the melon asking.
                melon.HarmonyInstance = new HarmonyLib.Harmony(asm.FullName);
                if (plugin) MelonTypeBase<MelonPlugin>.RegisteredMelons.Add((MelonPlugin)melon);
                else MelonTypeBase<MelonMod>.RegisteredMelons.Add((MelonMod)melon);
                Melons.Add(melon);
                MelonLogger.Msg($"Loaded {info.Name} v{info.Version} by {info.Author} from {folder}/{Path.GetFileName(dll)}");
            }
        }
        foreach (var m in Melons) m.OnInitializeMelon();
    }

    public static void Update()
    {
        foreach (var m in Melons) m.OnUpdate();
    }

    public static void GUI()
    {
        foreach (var m in Melons) m.OnGUI();
    }
}

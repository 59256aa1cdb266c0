using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using MelonLoader;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ValneTra.ModCheck.Tests;

/// The mod in this process, on a game folder of its own, with mods made here. One at a time, as
/// the loader's lists are shared.
public class ModTests
{
    /// <summary>
    /// The type the added mods are made of; it is never loaded from a file.
    /// </summary>
    private sealed class Other : MelonMod { }

    private static string _log;

    // No Harmony here: the game's methods stay unpatched in this process, and the hooks count as
    // not applied.
    private static ModCheckMod Start(string settings = "")
    {
        // The folder holds only UserData, so Load finds no Mods or Plugins and loads nothing, yet
        // it points preferences and log at this folder, empties Latest.log, and with the new
        // preferences file drops what an earlier test had read.
        var dir = Directory.CreateTempSubdirectory("pogmc").FullName;
        Directory.CreateDirectory(dir + "/UserData");
        File.WriteAllText(dir + "/UserData/MelonPreferences.cfg", "[POGModCheck]\n" + settings);
        MelonLoaderHost.Load(dir);
        _log = dir + "/Latest.log";
        // RegisteredMelons is static and outlives each test, so it is emptied; the mod is not
        // added to it, so the lists below hold only the mods a test adds.
        MelonTypeBase<MelonMod>.RegisteredMelons.Clear();
        // Only the logger is given; Info and MelonAssembly stay null, as Load did not make this
        // melon.
        var mod = new ModCheckMod { LoggerInstance = new MelonLogger.Instance("POG Mod Check") };
        mod.OnInitializeMelon();
        return mod;
    }

    /// An assembly of its own, with an author's mark under the key when a mark is given.
    internal static Assembly Marked(string name, string mark, string key = "POGModCheck")
    {
        // With no mark the assembly has no attributes; otherwise one AssemblyMetadata attribute
        // holds key and mark.
        var marks = mark == null ? Array.Empty<CustomAttributeBuilder>() : new[] { new CustomAttributeBuilder(
            typeof(AssemblyMetadataAttribute).GetConstructor(new[] { typeof(string), typeof(string) }), new object[] { key, mark }) };
        return AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Run, marks);
    }

    /// <summary>
    /// Every added mod is version 1.0 by author test, which is why the expected lists read 1.0
    /// throughout.
    /// </summary>
    private static void AddMod(string name, string mark = null) =>
        MelonTypeBase<MelonMod>.RegisteredMelons.Add(new Other
            { Info = new MelonInfoAttribute(typeof(Other), name, "1.0", "test"), MelonAssembly = new MelonAssembly { Assembly = Marked(name, mark) } });

    private static string Joining(ModCheckMod mod, string data)
    {
        var nm = new NetworkManager();
        nm.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(data);
        // The game's data goes in as bytes and is read back as text after BeforeStartClient, which
        // may have placed the offer inside it.
        mod.BeforeStartClient(nm);
        return Encoding.UTF8.GetString(nm.NetworkConfig.ConnectionData.ToArray());
    }

    [Fact]
    public void AHookThatCannotApplyIsLoggedAndWarned()
    {
        // Start alone must produce these lines: without Harmony the hook is not applied, and the
        // log names what each side then cannot do.
        Start();
        var log = File.ReadAllText(_log);
        Assert.Contains("Hook Patch_Approve not applied", log);
        Assert.Contains("As the host this game cannot stop a joining player whose mods differ", log);
        Assert.Contains("As a player this game cannot ask before loading", log);
    }

    [Fact]
    public void TheOwnListFollowsMarksAndSettings()
    {
        var mod = Start("Required = Configured\nSameVersion = Alike\n");
        AddMod("Marked", "required");
        AddMod("Same", "same-version");
        AddMod("Odd", "sometimes");
        AddMod("Configured");
        AddMod("Alike");
        // The mods are added after Start, so the lists asserted below can only be logged by this
        // call.
        Joining(mod, "{}");
        var log = File.ReadAllText(_log);
        // sometimes is no known mark, so it is logged and Odd is listed with no need; marks and
        // the Required and SameVersion settings give the same needs, told apart by the reason in
        // brackets.
        Assert.Contains("Odd marks itself \"POGModCheck\" = \"sometimes\"", log);
        Assert.Contains("My mods: Marked 1.0 [required]; Same 1.0 [same version]; Odd 1.0; Configured 1.0 [required]; Alike 1.0 [same version]", log);
        Assert.Contains("Every player needs: Marked (its author marks it); Configured (your config).", log);
        Assert.Contains("Whoever has them needs the same version: Same (its author marks it); Alike (your config).", log);
    }

    [Theory]
    [InlineData(30, "{}")]          // The list does not fit
    [InlineData(1, "player=Host")]  // The game's data is no JSON object, so it is left as it is
    public void AnOfferThatCannotGoAlongSaysUnchecked(int mods, string data)
    {
        var mod = Start();
        // Thirty mods with long names make the list too long for the offer.
        for (var i = 0; i < mods; i++) AddMod("A mod with a rather long name " + i);
        var sent = Joining(mod, data);
        Assert.Contains("the host will not stop me (Unchecked)", File.ReadAllText(_log));
        // With one mod the data, no JSON object, must come back as it went in; with thirty the
        // offer is there but Unchecked.
        if (mods == 1) Assert.Equal(data, sent);
        else Assert.True(JoinOffer.TryParse(ConnectionPayload.FindOffer(sent), out var o) && o.Mode == JoinOffer.Kind.Unchecked);
    }

    [Fact]
    public void TheWindowKeepsFourNotesOnePerTitleAndItsButtonClosesIt()
    {
        var w = new ModCheckWindow();
        // Worked through: after E the oldest, A, is dropped to keep four, giving B C D E; showing
        // B again moves its note to the end, giving C D E B.
        foreach (var t in new[] { "A", "B", "C", "D", "E", "B" }) w.Show(t, new List<string> { "about " + t });
        w.Draw();
        Assert.StartsWith("C\nabout C\nD\nabout D\nE\nabout E\nB\nabout B\n", GUI.TakeScreen());
        // The screen of the Draw that handles the press is taken and not checked; the Draw after
        // it must give an empty screen.
        GUI.Pressed = "Close (F10)";
        w.Draw();
        GUI.TakeScreen();
        w.Draw();
        Assert.Equal("", GUI.TakeScreen());
    }
}

/*
 * Checks ModCompare, ModTable and ModListCodec together. Two entry lists are compared, and the
 * resulting diff is rendered as text lines, as a player table and as a host table. The text list
 * form is round-tripped, and damaged input is checked for refusal.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ValneTra.ModCheck.Tests;

/// The rules both sides compare by, and the list's text form.
public class RulesTests
{
    /// <summary>
    /// The hash defaults to empty, and the argument order differs from the constructor's, which
    /// takes hash before need.
    /// </summary>
    internal static ModEntry E(string id, string version, ModNeed need, string hash = "") => new(id, version, hash, need);

    [Fact]
    public void OnlyWhatMattersDiffers()
    {
        var mine = new List<ModEntry> { E("Mine", "1", ModNeed.Required), E("Opt-Own", "1", ModNeed.OwnOnly), E("Same", "1", ModNeed.SameVersion),
            E("Case", "1", ModNeed.Required, "ABC"), E("NoHash", "1", ModNeed.Required), E("Build", "1", ModNeed.Required, "aa") };
        var theirs = new List<ModEntry> { E("Need", "2", ModNeed.Required), E("Opt", "1", ModNeed.SameVersion), E("optown", "2", ModNeed.OwnOnly),
            E("Same", "2", ModNeed.None), E("case", "1", ModNeed.Required, "abc"), E("NoHash", "1", ModNeed.Required, "cc"), E("Build", "1", ModNeed.Required, "bb") };
        // Per the asserts: Case and case match and are not reported, NoHash with an empty hash is
        // not a build difference, and the Opt, optown and Opt-Own entries produce nothing.
        var d = ModCompare.Compare(mine, theirs);
        Assert.Equal("Need", Assert.Single(d.Missing).Id);
        Assert.Equal("Mine", Assert.Single(d.Extra).Id);
        Assert.Equal(new[] { "Build", "Same" }, d.Different.Select(p => p.Mine.Id));
        Assert.Equal(new[] {
            "Missing: Need 2 (the host has it; everyone needs it)",
            "Extra: Mine 1 (you have it, the host does not; everyone needs it)",
            "Different build: Build 1 (aa), the host has bb (everyone needs the same one)",
            "Different version: Same 1, the host has 2 (whoever has it needs the same one)" }, d.Lines("the host"));
        // Player rows read id | host's value | own value, with "—" for the absent side.
        Assert.Equal(new[] { "Need | 2 | —", "Mine | — | 1", "Build | 1 (bb) | 1 (aa)", "Same | 2 | 1" }, ModTable.ForPlayer(d).Rows.Select(r => r.ToString()));
        Assert.Equal(new[] { DiffKind.Extra, DiffKind.Missing, DiffKind.Build, DiffKind.Version }, ModTable.ForHost(d, "P").Rows.Select(r => r.Kind));
    }

    [Fact]
    public void ListRoundTripsWithTabsCleaned()
    {
        // Tabs and newlines inside fields come back as spaces.
        Assert.True(ModListCodec.TryParse(ModListCodec.Serialize(new[] { E("A\tB", "1\n2", ModNeed.SameVersion, "ff") }), out var back));
        Assert.Equal("A B 1 2 (ff) [same version]", Assert.Single(back).ToString());
    }

    [Theory]
    [InlineData("POGMC2\nA\t1\t\t0")]
    [InlineData("POGMC1\nA\t1\t0")]
    [InlineData("POGMC1\n\t1\t\t0")]
    [InlineData("POGMC1\nA\t1\t\t3")]
    public void ADamagedListIsRefusedWhole(string text) => Assert.False(ModListCodec.TryParse(text, out _));

    [Fact]
    public void TheTableKeepsItsLastLineForWhatIsLeftOver()
    {
        var d = new ModDiff();
        for (var i = 0; i < 8; i++) d.Missing.Add(E("Mod" + i, "1", ModNeed.Required));
        var text = ModTable.ForPlayer(d).RichText(6, new ModTable.RichStyle { Dim = "", Absent = "", Cell = "" });
        // With a limit of 6 lines, five mods fit, so 8 − 5 leaves the "+3 more" note.
        Assert.Equal(7, text.Split('\n').Length); // The heading, 5 mods and the note
        Assert.EndsWith("+3 more (see the log)", text);
        // Cutting to 8 keeps 6 characters plus "..".
        Assert.Equal("LongMo..", ModTable.Cut("LongModName", 8));
    }
}

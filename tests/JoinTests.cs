/*
 * Calls the join-time pieces directly in this process: comparing two mod lists, a player's offer
 * and its text form, the host's refusal reason, placing the offer inside the game's JSON
 * connection data, reading an assembly's mark, and PeerWatch's timing of silent players. E,
 * brought in by the static using of RulesTests, builds one entry; L gathers entries into a list
 * and Offer wraps them as a Check offer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static ValneTra.ModCheck.Tests.RulesTests;

namespace ValneTra.ModCheck.Tests;

public class JoinTests
{
    static List<ModEntry> L(params ModEntry[] e) => e.ToList();
    static JoinOffer Offer(params ModEntry[] e) => JoinOffer.From(L(e), JoinOffer.Kind.Check);

    [Fact]
    public void OwnOnlyIsNotComparedAndRequiredIsTheLargestNeed()
    {
        // OwnOnly takes an entry out of comparing. Then one side wants SameVersion and the other
        // Required, at versions 1 and 2, and the first line is expected to say everyone needs the
        // same one, so the larger need decides.
        Assert.False(E("a", "1", ModNeed.OwnOnly).Compared);
        var d = ModCompare.Compare(L(E("a", "1", ModNeed.SameVersion)), L(E("a", "2", ModNeed.Required)));
        Assert.Contains("everyone needs the same one", d.Lines("the host")[0]);
    }

    [Fact]
    public void OfferRoundTrips()
    {
        // 600 characters hold the offer, so the Check mode and the one entry come back as built;
        // an entry's ToString reads name, version and need in brackets.
        Assert.True(JoinOffer.TryParse(Offer(E("Foo", "1.2", ModNeed.Required)).SerializeWithin(600), out var o));
        Assert.Equal(JoinOffer.Kind.Check, o.Mode);
        Assert.Equal("Foo 1.2 [required]", Assert.Single(o.Mods).ToString());
    }

    [Fact]
    public void OfferTooLongGoesUncheckedWithoutList()
    {
        // Twenty characters cannot hold the entry, so SerializeWithin keeps to the limit by
        // dropping the list and sending the Unchecked mode, which still parses, with no mods.
        var s = Offer(E("Foo", "1.2", ModNeed.Required)).SerializeWithin(20);
        Assert.True(s.Length <= 20);
        Assert.True(JoinOffer.TryParse(s, out var o));
        Assert.Equal(JoinOffer.Kind.Unchecked, o.Mode);
        Assert.Empty(o.Mods);
    }

    /// <summary>
    /// Each row must fail to parse: a header POGMCJ2, a mode Later, and a third line Foo after the
    /// header lines.
    /// </summary>
    [Theory]
    [InlineData("POGMCJ2 Check\nPOGMC1")]
    [InlineData("POGMCJ1 Later\nPOGMC1")]
    [InlineData("POGMCJ1 Check\nPOGMC1\nFoo")]
    public void OfferThisVersionCannotReadIsRefused(string text) => Assert.False(JoinOffer.TryParse(text, out _));

    /// <summary>
    /// The host side requires Foo 1.0 and the player marks it None, so the host's need decides: the
    /// same version is no difference, 2.0 is one.
    /// </summary>
    [Theory]
    [InlineData("1.0", false)]
    [InlineData("2.0", true)]
    public void DiffersByCompareRules(string version, bool differs) =>
        Assert.Equal(differs, JoinCheck.Differs(L(E("Foo", "1.0", ModNeed.Required)), Offer(E("Foo", version, ModNeed.None))));

    [Fact]
    public void RefusalCarriesRequiredAndSharedComparedEntries()
    {
        // Expected: Req, required by mine though theirs lacks it; Same and TheirsCompares, which
        // one side compares and both have. Left out are NobodyCompares, compared by neither, and
        // OnlyMine, compared by mine alone but absent from theirs. The order follows mine.
        var mine = L(E("Req", "1", ModNeed.Required), E("Same", "1", ModNeed.SameVersion), E("TheirsCompares", "1", ModNeed.None),
            E("NobodyCompares", "1", ModNeed.None), E("OnlyMine", "1", ModNeed.SameVersion));
        var theirs = Offer(E("Same", "1", ModNeed.None), E("TheirsCompares", "1", ModNeed.SameVersion), E("NobodyCompares", "1", ModNeed.None));
        var entries = JoinRefusal.EntriesFor(mine, theirs);
        Assert.Equal(new[] { "Req", "Same", "TheirsCompares" }, entries.Select(m => m.Id));
        // The chosen entries survive Build at 450 characters and TryParse, in the same order and
        // form.
        Assert.True(JoinRefusal.TryParse(JoinRefusal.Build(entries, 450), out var back));
        Assert.Equal(entries.Select(m => m.ToString()), back.Select(m => m.ToString()));
    }

    [Fact]
    public void RefusalTooLongIsNull() => Assert.Null(JoinRefusal.Build(L(E("Foo", "1.2", ModNeed.Required)), 10));

    /// <summary>
    /// A missing reason, plain text, and a text with a line Foo after the header lines all read as
    /// no refusal.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("The host closed the lobby")]
    [InlineData("POGMCR1\nPOGMC1\nFoo")]
    public void OtherReasonsAreNoRefusal(string reason) => Assert.False(JoinRefusal.TryParse(reason, out _));

    [Fact]
    public void OfferGoesIntoTheGamesDataOnce()
    {
        // The second offer replaces the first: the key appears once, the game's fields stay in
        // front, and the offer with its plus sign, line break and angle brackets comes back
        // unchanged; empty data becomes an object holding the offer alone.
        var data = ConnectionPayload.WithOffer("{\"player\":\"Host\",\"version\":\"1.0\"}", "first");
        data = ConnectionPayload.WithOffer(data, "a+b\n<c>");
        Assert.Equal("a+b\n<c>", ConnectionPayload.FindOffer(data));
        Assert.StartsWith("{\"player\":\"Host\",\"version\":\"1.0\",", data);
        Assert.Single(data.Split("POGModCheck").Skip(1));
        Assert.Equal("x", ConnectionPayload.FindOffer(ConnectionPayload.WithOffer("", "x")));
    }

    /// <summary>
    /// An array or text that is no JSON cannot hold the offer, so WithOffer gives null.
    /// </summary>
    [Theory]
    [InlineData("[1]")]
    [InlineData("not json")]
    public void DataNotAnObjectGetsNoOffer(string data) => Assert.Null(ConnectionPayload.WithOffer(data, "x"));

    [Theory]
    [InlineData("{\"player\":\"Host\"}")]
    [InlineData("not json")]
    public void NoOfferFound(string data) => Assert.Null(ConnectionPayload.FindOffer(data));

    /// <summary>
    /// Marks come from an AssemblyMetadata attribute under the POGModCheck key: another key is no
    /// mark, the two known values give their marks, and any other value is Unknown with its text
    /// handed back through raw.
    /// </summary>
    [Theory]
    [InlineData("Other", "required", ModMarker.Mark.None)]
    [InlineData("POGModCheck", "required", ModMarker.Mark.Required)]
    [InlineData("POGModCheck", "same-version", ModMarker.Mark.SameVersion)]
    [InlineData("POGModCheck", "Always", ModMarker.Mark.Unknown)]
    public void MarkIsRead(string key, string value, ModMarker.Mark mark)
    {
        // A new name for each row keeps each emitted assembly's name distinct.
        var asm = ModTests.Marked("M" + Guid.NewGuid().ToString("N"), value, key);
        Assert.Equal(mark, ModMarker.Read(asm, out var raw));
        if (mark == ModMarker.Mark.Unknown) Assert.Equal(value, raw);
    }

    [Fact]
    public void NoAssemblyNoMark() => Assert.Equal(ModMarker.Mark.None, ModMarker.Read(null, out _));

    [Fact]
    public void SilentPlayerIsOverdueOnceAndServerNever()
    {
        // By these checks 0 is the id never reported and 15 the seconds of silence allowed: player
        // 1, seen at 0, is not due at 10, is reported at 16, and is not reported again at 17.
        var w = new PeerWatch(0, 15f);
        w.Present(new List<ulong> { 0, 1 }, 0f);
        Assert.Empty(w.Overdue(10f));
        Assert.Equal(new ulong[] { 1 }, w.Overdue(16f));
        Assert.Empty(w.Overdue(17f));
    }

    [Fact]
    public void AnswerBeforeBeingSeenCounts()
    {
        var w = new PeerWatch(0, 15f);
        // An answer that comes before the player is listed still counts, so nothing is due at 16.
        w.Answered(1);
        w.Present(new List<ulong> { 1 }, 0f);
        Assert.Empty(w.Overdue(16f));
    }

    [Fact]
    public void PlayerThatLeftIsForgotten()
    {
        var w = new PeerWatch(0, 15f);
        w.Present(new List<ulong> { 1 }, 0f);
        // Listing nobody at 5 drops player 1, so nothing is due at 16.
        w.Present(new List<ulong>(), 5f);
        Assert.Empty(w.Overdue(16f));
    }
}

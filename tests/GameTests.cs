using System.Linq;
using System.Text;
using Unity.Netcode;
using Xunit;

namespace ValneTra.ModCheck.Tests;

/// The jobs as they run: a host and a player, each a stand-in game with the mod in its Mods/.
public class GameTests
{
    /// <summary>
    /// The player's flags come before the join command on its command line, so Program's argument
    /// loop reads a flag such as --no-popup and joins the rest into its first command; with no
    /// flags that command starts with a space, which Run's Trim removes.
    /// </summary>
    private static (GameRun Host, GameRun Player) Join(string host, string player, string playerFlags = "")
    {
        var port = GameRun.FreePort();
        var h = new GameRun(host, $"host {port}");
        h.WaitFor("Hosting on port");
        return (h, new GameRun(player, $"{playerFlags} join 127.0.0.1:{port}"));
    }

    [Fact]
    public void SameModsGetInAndMatch()
    {
        // Both folders get the content flag, so host and player list the same two mods and each
        // side is expected to report a match.
        var (host, player) = Join(GameRun.Folder(content: true), GameRun.Folder(content: true));
        using (host) using (player)
        {
            player.WaitFor("Mods match the host (2 mods there, 2 required).");
            host.WaitFor("Mods match player 1 (2 mods there, 2 required).");
            Assert.Contains("Every player needs: POGContentLib (network content through POGContentLib); POG Mod Check (network content through POGContentLib).", host.Output);
            Assert.Contains("the host may stop me before loading if required mods differ (2 mods, 2 required)", player.Output);
            Assert.DoesNotContain("WARNING", host.Output + player.Output); // Every hook applied
            // The host folder gets no settings text, so this line is the entry the mod created,
            // written back by the preferences' Read.
            Assert.Contains("AskBeforeJoin = true", System.IO.File.ReadAllText(host.Dir + "/UserData/MelonPreferences.cfg"));
        }
    }

    [Fact]
    public void WithoutAskingThePlayerGetsInAndSeesTheDifference()
    {
        // Only the player has the content mod and it turns AskBeforeJoin off, so it joins without
        // a question and both screens show the difference, with — in the column of the side that
        // lacks POGContentLib.
        var (host, player) = Join(GameRun.Folder(), GameRun.Folder(content: true, settings: "AskBeforeJoin = false\n"));
        using (host) using (player)
        {
            player.WaitFor("the host will not stop me (Accept)");
            host.WaitFor("Player 1 joins without being stopped");
            player.WaitFor("--- screen ---\nYour mods differ from the host's\nMod   Host   You\nPOGContentLib   —   1.0.0\n");
            host.WaitFor("--- screen ---\nPlayer 1 joined with different mods\nMod   You (host)   Player 1\nPOGContentLib   —   1.0.0\n");
            // Run offers the text to the game's popup first and otherwise to GUI.Pressed, where
            // the mod's window finds its Close button; Print then reports the empty screen as
            // closed.
            player.Send("press Close (F10)");
            player.WaitFor("--- screen: closed ---");
        }
    }

    [Fact]
    public void RefusedPlayerJoinsAnywayFromThePopup()
    {
        // The player has a mod the host lacks and keeps the default of asking, so it is refused
        // before loading and is expected to show the game's popup with the difference.
        var (host, player) = Join(GameRun.Folder(), GameRun.Folder(content: true));
        using (host) using (player)
        {
            player.WaitFor("--- popup ---\nYour mods differ from the host's.\nJoin anyway?\nMod | Host | You\nPOGContentLib | — | 1.0.0\n[Join]   [Cancel]\n");
            // Contains, not WaitFor: the host is expected to have logged the refusal before the
            // player could show the popup that follows it.
            Assert.Contains("Player 1 asks to join with different mods: not let in yet", host.Output);
            player.Send("press Join");
            // Joining anyway is expected to reach the host as Player 2, the refused attempt having
            // taken number 1.
            host.WaitFor("Player 2 joins without being stopped");
            player.WaitFor("The join's callback: in the game.");
            player.WaitFor("Your mods differ from the host's:\n");
            host.WaitFor("--- screen ---\nPlayer 2 joined with different mods");
            Assert.DoesNotContain("--- screen ---", player.Output); // Seen before joining, not again
        }
    }

    [Fact]
    public void CancelGoesBackToTheMenu()
    {
        var (host, player) = Join(GameRun.Folder(), GameRun.Folder(content: true));
        using (host) using (player)
        {
            player.WaitFor("[Join]   [Cancel]");
            // After Cancel the player stays out: no join is logged on the host and the join's
            // callback reports not joined.
            player.Send("press Cancel");
            player.WaitFor("Back to the menu.\n");
            player.WaitFor("The join's callback: not joined.");
            Assert.DoesNotContain("The online service", player.Output);
            Assert.DoesNotContain("joined", host.Output);
        }
    }

    [Fact]
    public void AnEmptyComparisonJoinsAtOnce()
    {
        // A host of the test's own that refuses once with the player's own list, so the player
        // finds no difference there.
        var nm = new NetworkManager { Port = GameRun.FreePort() };
        var refused = false;
        // The callback reads the offer from the request's connection data and answers with a
        // refusal built from that same mod list; 450 is the reason's length limit, as Build gives
        // null when the text does not fit.
        nm.ConnectionApprovalCallback = (request, response) =>
        {
            JoinOffer.TryParse(ConnectionPayload.FindOffer(Encoding.UTF8.GetString(request.Payload.ToArray())), out var offer);
            // Approved takes the flag before it is set, so only the first request is refused and
            // the retry is let in.
            response.Approved = refused;
            response.Reason = JoinRefusal.Build(offer.Mods, 450);
            refused = true;
        };
        nm.StartHost();
        using var player = new GameRun(GameRun.Folder(content: true), $"join 127.0.0.1:{nm.Port}");
        // No game loop runs for this manager, so whileWaiting steps it while the player's output
        // is awaited.
        player.WaitFor("The join's callback: in the game.", whileWaiting: nm.Update);
        nm.Shutdown();
        nm.Update();
        Assert.Contains("my exact comparison finds nothing that matters", player.Output);
        Assert.DoesNotContain("Asking the player", player.Output);
    }

    /// <summary>
    /// Each row answers the join question one way: Escape on the game's popup, which Program's key
    /// command turns into HidePopup, or, with --no-popup and so no NetworkMenu, Return or the
    /// Cancel button of the question the mod draws on its screen.
    /// </summary>
    [Theory]
    [InlineData("", "key Escape", "The popup closed without an answer: taking it as Cancel.")]
    [InlineData("--no-popup", "key Return", "The join's callback: in the game.")]
    [InlineData("--no-popup", "press Cancel", "The join's callback: not joined.")]
    public void TheQuestionIsAnsweredOrClosed(string flags, string answer, string outcome)
    {
        var (host, player) = Join(GameRun.Folder(), GameRun.Folder(content: true), flags);
        using (host) using (player)
        {
            // Waiting for [Cancel] fits both forms of the question, the popup's and the screen's.
            player.WaitFor("[Cancel]");
            player.Send(answer);
            player.WaitFor(outcome);
        }
    }
}

/// Silence takes 15 s, so it runs beside the other jobs.
public class SilenceTests
{
    [Fact]
    public void ASideWithoutTheModIsReported()
    {
        // Two pairs run crossed: the mod's player joins a host without the mod, and a player
        // without the mod joins the mod's host, so each report comes from a side that heard
        // nothing from the other.
        int bare = GameRun.FreePort(), port = GameRun.FreePort();
        using var bareHost = new GameRun(GameRun.Folder(mod: false), $"host {bare}");
        using var host = new GameRun(GameRun.Folder(settings: "Required = POG Mod Check\n"), $"host {port}");
        bareHost.WaitFor("Hosting on port");
        host.WaitFor("Hosting on port");
        using var player = new GameRun(GameRun.Folder(content: true), $"join 127.0.0.1:{bare}");
        using var barePlayer = new GameRun(GameRun.Folder(mod: false), $"join 127.0.0.1:{port}");
        // The longer wait covers the time a side stays silent before it is reported.
        player.WaitFor("--- screen ---\nHost: no mod check\nThe host sent no mod list (no POG Mod Check there?).\n", 30);
        host.WaitFor("--- screen ---\nPlayer 1: no mod check\nPlayer 1 sent no mod list (no POG Mod Check there?).\n", 30);
        // F10 reaches the mod as a key down for one frame and closes its screen.
        player.Send("key F10");
        player.WaitFor("--- screen: closed ---");
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;
using Il2CppGame.Menu;
using ValneTra.ModCheck;

[assembly: MelonInfo(typeof(ModCheckMod), "POG Mod Check", ModCheckMod.VERSION, "ValneTra")]

namespace ValneTra.ModCheck;

/// <summary>Checks that all players play with the same mods. After joining, the lists travel as
/// Netcode custom messages. Before loading, the list travels in the join's connection data.</summary>
public sealed partial class ModCheckMod : MelonMod
{
    public const string VERSION = "0.1.1";
    const string MessageName = "POGModCheck/List";
    const float NoAnswerAfter = 15f;
    const float WatchEvery = 1f;
    internal const string RetrySentinel = "POGModCheck:choice";
    const int MaxOfferChars = 600;
    const int MaxRefusalChars = 450;
    const float PopupLostAfter = 1f;

    internal static ModCheckMod Instance;

    MelonPreferences_Entry<string> _requiredCfg;
    MelonPreferences_Entry<string> _sameVersionCfg;
    MelonPreferences_Entry<bool> _showWindow;
    MelonPreferences_Entry<bool> _askBeforeJoin;

    bool _hostHook;
    bool _playerHooks;
    bool _accepted;              // chose "Join anyway": the next join is not stopped
    bool _joinedAnyway;          // joined after "Join anyway": no second window after joining
    ModDiff _choice;             // being asked (null when nothing is open)
    bool _choiceShown;
    bool _choiceInGamePopup;     // shown as the game's popup (false: fallback window)
    int _answer;                 // 0 none, 1 join, 2 cancel
    bool _joinWhenShutDown;      // "Join anyway" pressed: connect again when shut down
    bool _passThrough;           // the game's OnLostConnection, untouched
    int _idleFrames;             // frames with no join under way after "Join anyway"
    bool _unknownDataWarned;
    readonly ChoiceWindow _fallback = new();
    readonly ChoicePopup _popup = new();
    JoinOffer.Kind _offerSent = JoinOffer.Kind.Unchecked;
    float _popupGoneSince = -1f;

    // This game's own mods
    List<ModEntry> _local;
    string _localText;

    CustomMessagingManager _registeredOn;
    CustomMessagingManager.HandleNamedMessageDelegate _handler;
    bool _sent;
    float _sentAt;
    bool _answered;
    bool _noAnswerReported;
    PeerWatch _peers;
    float _nextWatch;
    bool _cannotListPlayers;

    readonly ModCheckWindow _window = new();

    public override void OnInitializeMelon()
    {
        var cat = MelonPreferences.CreateCategory("POGModCheck");
        _requiredCfg = cat.CreateEntry("Required", "",
            description: "Mods every player must have, besides those found by themselves (network content through POGContentLib, or marked by their authors). Names as in the MelonLoader console, comma-separated.");
        _sameVersionCfg = cat.CreateEntry("SameVersion", "",
            description: "Mods nobody has to have, but whoever has them must run the same version as the other side (besides those marked so by their authors). Names as in the MelonLoader console, comma-separated.");
        _showWindow = cat.CreateEntry("ShowWindow", true,
            description: "Show the window when mods differ (the log always gets the report).");
        _askBeforeJoin = cat.CreateEntry("AskBeforeJoin", true,
            description: "Check mods before a player loads into a game. As the host: a joining player whose mods differ is stopped and chooses Join anyway or Cancel (that player needs POG Mod Check too). As a player: when off, you are never stopped; the report shows after joining instead.");
        Instance = this;
        Hook();
    }

    /// <summary>Patches the game's connection flow, each patch on its own. Without the host-side
    /// one a joining player whose mods differ cannot be stopped; without the player-side ones
    /// nobody is asked before loading. Either way the report shows after joining.</summary>
    void Hook()
    {
        _hostHook = TryPatch(typeof(Patch_Approve));
        bool start = TryPatch(typeof(Patch_StartClient));
        bool lost = TryPatch(typeof(Patch_LostConnection));
        bool reconnect = TryPatch(typeof(Patch_ReconnectStep));
        bool left = TryPatch(typeof(Patch_ClientDisconnected));
        TryPatch(typeof(Patch_UpdateConnectionData));
        // Asking before loading needs all four player-side hooks. The connection-data hook is left
        // out of this check.
        _playerHooks = start && lost && reconnect && left;
        if (!_hostHook)
            LoggerInstance.Warning("As the host this game cannot stop a joining player whose mods differ (the game changed); the report shows after joining.");
        if (!_playerHooks)
            LoggerInstance.Warning("As a player this game cannot ask before loading (the game changed); the report shows after joining.");
    }

    bool TryPatch(Type patch)
    {
        try
        {
            HarmonyInstance.CreateClassProcessor(patch).Patch();
            return true;
        }
        catch (Exception e)
        {
            LoggerInstance.Warning("Hook " + patch.Name + " not applied: " + e.GetBaseException().Message);
            return false;
        }
    }

    public override void OnUpdate()
    {
        // F10 closes our window
        if (Input.GetKeyDown(KeyCode.F10)) _window.Close();

        // Each step has its own try. A failure before loading does not reset the session, but a
        // failure in Tick clears the registration and sending state so they start over.
        try { TickJoin(); }
        catch (Exception e) { LoggerInstance.Warning("Mod check before loading: " + e.GetType().Name + ": " + e.Message); }

        try { Tick(); }
        catch (Exception e)
        {
            LoggerInstance.Warning("Mod check: " + e.GetType().Name + ": " + e.Message);
            ResetSession();
        }
    }

    public override void OnGUI()
    {
        _window.Draw();
        int a = _fallback.Draw();
        // The first answer wins. A later one from the window does not overwrite an answer from the
        // popup that has not been handled yet.
        if (a != 0 && _answer == 0) _answer = a;
    }

    /// <summary>Hooked by Patch_Approve on the host. Returns false to refuse the join, with the
    /// host's list as the reason.</summary>
    internal bool OnApproving(NetworkManager.ConnectionApprovalRequest request,
        NetworkManager.ConnectionApprovalResponse response)
    {
        if (request == null || response == null || !_askBeforeJoin.Value) return true;

        ulong who = request.ClientNetworkId;
        // The host's own connection is never checked.
        if (who == NetworkManager.ServerClientId) return true;

        string offer = ConnectionPayload.FindOffer(TextOf(request.Payload));
        // If there is no offer, the player has no check before loading. It is let in, and any
        // difference shows after joining.
        if (offer == null) return true;

        if (!JoinOffer.TryParse(offer, out JoinOffer theirs))
        {
            // A mod check this version cannot read (a newer version)
            LoggerInstance.Warning($"Player {who} sent a mod check this version cannot read; letting it in, the mods are compared after joining.");
            return true;
        }
        if (theirs.Mode == JoinOffer.Kind.Accept)
        {
            LoggerInstance.Msg($"Player {who} joins without being stopped (it chose Join anyway, or it does not want the check before loading).");
            return true;
        }
        if (theirs.Mode == JoinOffer.Kind.Unchecked)
        {
            LoggerInstance.Msg($"Player {who} has too many mods to check before loading; they are compared after joining.");
            return true;
        }

        EnsureLocal();
        if (!JoinCheck.Differs(_local, theirs)) return true;

        // The refusal carries the host's list, bounded in length
        string why = JoinRefusal.Build(JoinRefusal.EntriesFor(_local, theirs), MaxRefusalChars);
        // Null means the host's list does not fit in MaxRefusalChars.
        if (why == null)
        {
            // My list does not fit in the refusal: the report shows after joining instead
            LoggerInstance.Msg($"Player {who}'s mods differ, but my list is too long to send before loading; letting it in, the report shows after joining.");
            return true;
        }
        LoggerInstance.Msg($"Player {who} asks to join with different mods: not let in yet; it sees the differences and chooses Join anyway or Cancel.");
        // Pending false makes the refusal final at once. The Reason text reaches the player as
        // DisconnectReason, where JoinRefusal.TryParse reads it.
        response.Approved = false;
        response.Reason = why;
        response.Pending = false;
        return false;
    }

    /// <summary>The game is about to connect as a player. An open question from the previous join
    /// is dropped, and the join's connection data gets this player's mods.</summary>
    internal void BeforeStartClient(NetworkManager nm)
    {
        if (_choice != null || _joinWhenShutDown) DropChoice("a new join started");
        Stamp(nm);
        LoggerInstance.Msg("Joining: " + (_offerSent == JoinOffer.Kind.Check
            ? $"the host may stop me before loading if required mods differ ({_local.Count} mods, {_local.Count(m => m.Required)} required)."
            : $"the host will not stop me ({_offerSent})."));
    }

    /// <summary>Puts this player's mod list (bounded in length) and whether to be stopped before
    /// loading into the join's connection data.</summary>
    internal void Stamp(NetworkManager nm)
    {
        NetworkConfig c = nm?.NetworkConfig;
        if (c == null) return;

        EnsureLocal();
        // Check is sent only if the player has not accepted, asking is on and the player hooks are
        // in place. Without those hooks a refusal could not become a question, so the player asks
        // never to be stopped.
        JoinOffer.Kind wish = !_accepted && _askBeforeJoin.Value && _playerHooks
            ? JoinOffer.Kind.Check          // ask before loading
            : JoinOffer.Kind.Accept;        // never stopped
        string offer = JoinOffer.From(_local, wish).SerializeWithin(MaxOfferChars);
        string before = TextOf(c.ConnectionData);
        string after = ConnectionPayload.WithOffer(before, offer);
        if (after == null)
        {
            // Connection data in a form this version does not know: left as it is
            if (!_unknownDataWarned)
            {
                _unknownDataWarned = true;
                LoggerInstance.Warning("The game's connection data has a form this version does not know, so the mods are compared after joining, not before.");
            }
            _offerSent = JoinOffer.Kind.Unchecked;
            return;
        }

        // The mode is read back from the text actually sent, which can differ from the wish once
        // the list has to fit MaxOfferChars. Text that cannot be parsed counts as Unchecked, so
        // the refusal hooks then stay out of the way.
        _offerSent = JoinOffer.TryParse(offer, out JoinOffer sent) ? sent.Mode : JoinOffer.Kind.Unchecked;
        // The game's connection data is replaced only when the offer changed it.
        if (after != before) c.ConnectionData = Encoding.UTF8.GetBytes(after);
    }

    /// <summary>The game lost its connection while joining: if the host refused the join for
    /// different mods, the player is asked instead of the game showing its message.</summary>
    internal void OnLostConnection(Il2CppGame.Networking.NetworkHandler h, bool host)
    {
        // Only a join that sent Check can have been refused with a list.
        if (host || _passThrough || h == null || _offerSent != JoinOffer.Kind.Check) return;
        // A retry key is set: this join is already handled
        if (!string.IsNullOrEmpty(h.m_contentRetryKey)) return;
        NetworkManager nm = h.m_networkManager ?? NetworkManager.Singleton;
        if (!JoinRefusal.TryParse(nm?.DisconnectReason, out List<ModEntry> theirs)) return;
        TakeRefusal(h, theirs);
    }

    /// <summary>The game's client-disconnected event: the same, at the moment a join is refused.
    /// Only our own disconnection counts; true takes the event from the game.</summary>
    internal bool OnClientDisconnected(Il2CppGame.Networking.NetworkHandler h, ulong clientId)
    {
        if (_passThrough || h == null || _offerSent != JoinOffer.Kind.Check) return false;
        NetworkManager nm = h.m_networkManager ?? NetworkManager.Singleton;
        if (nm == null || nm.IsServer || clientId != nm.LocalClientId) return false;
        // One message per refusal: whichever of the two hooks gets there first has it
        if (!string.IsNullOrEmpty(h.m_contentRetryKey)) return false;
        if (!JoinRefusal.TryParse(nm.DisconnectReason, out List<ModEntry> theirs)) return false;
        TakeRefusal(h, theirs);
        return true;
    }

    void TakeRefusal(Il2CppGame.Networking.NetworkHandler h, List<ModEntry> hostMods)
    {
        // Taken from the game, which would show its own message
        h.m_disconnectReason = "";
        EnsureLocal();
        _choice = ModCompare.Compare(_local, hostMods);
        // The next TickJoin shows the question.
        _choiceShown = false;
        _answer = 0;
        _popupGoneSince = -1f;
        h.m_contentRetryKey = RetrySentinel;    // marks this refusal as taken
        var lines = _choice.Lines("the host");
        LoggerInstance.Msg(lines.Count == 0
            ? "The host stopped me before loading, but my exact comparison finds nothing that matters (a DLL hash is unknown on one side): joining."
            : "The host stopped me before loading; my mods differ from the host's:");
        foreach (string l in lines) LoggerInstance.Msg("  " + l);
    }

    /// <summary>The game's reconnect step was taken over for a refused join: marks the handler as
    /// reconnecting, and joins at once when the comparison found nothing that matters.</summary>
    internal void OnRetryTakenOver(Il2CppGame.Networking.NetworkHandler h)
    {
        if (h != null) h.m_contentReconnecting = true;
        // An empty comparison skips the question: _choice is cleared so nothing is shown, and
        // answer 1 makes the next TickJoin join again as though Join anyway had been pressed.
        if (_choice != null && _choice.IsEmpty) { _choice = null; _answer = 1; }
    }

    void TickJoin()
    {
        NetworkManager nm = NetworkManager.Singleton;

        // The question is shown before it is watched, so the popup has a frame to appear before it
        // is checked.
        if (_choice != null && !_choiceShown) ShowChoice();
        if (_choice != null && _choiceShown && _choiceInGamePopup && _answer == 0) WatchPopup();

        if (_answer != 0)
        {
            // The answer is copied and cleared first, so each press is acted on once even if
            // CloseChoice leads to another call back.
            int a = _answer;
            _answer = 0;
            CloseChoice();
            if (a == 1)
            {
                LoggerInstance.Msg("Join anyway: connecting again, telling the host I accept the differences.");
                _accepted = true;
                _joinedAnyway = true;
                _joinWhenShutDown = true;
            }
            else
                ReturnToMenu("Cancelled: back to the menu, nothing was loaded.");
        }

        // The rejoin waits until the refused connection has fully shut down and stopped listening,
        // because StartClient is called on that same NetworkManager.
        if (_joinWhenShutDown && nm != null && !nm.ShutdownInProgress && !nm.IsListening)
        {
            _joinWhenShutDown = false;
            JoinAgain(nm);
        }

        // "Join anyway" holds only for the join under way: once nothing has been connecting
        // for a few frames, the next join is checked again
        if (_accepted || _joinedAnyway)
        {
            // The idle count runs only when no question is open and no rejoin is pending.
            // Otherwise the acceptance could lapse before the new connection starts.
            if (_choice == null && !_joinWhenShutDown)
            {
                Il2CppGame.Networking.NetworkHandler h = Il2CppGame.Networking.NetworkHandler.Singleton;
                bool underway = (nm != null && nm.IsListening) || (h != null && h.m_contentReconnecting);
                _idleFrames = underway ? 0 : _idleFrames + 1;
                // It takes three idle frames in a row to end the acceptance. Any frame with a
                // connection or reconnect under way sets the count back to zero.
                if (_idleFrames > 2)
                {
                    _accepted = false;
                    _joinedAnyway = false;
                    _idleFrames = 0;
                }
            }
        }
    }

    void ShowChoice()
    {
        // This is set before trying, so a popup that fails is not tried again on every frame. The
        // fallback window takes over instead.
        _choiceShown = true;
        var table = ModTable.ForPlayer(_choice);
        try
        {
            // The popup's warnings go to the log
            bool shown = _popup.Show(ModDiff.PopupQuestion, table, OnPopupButton,
                w => LoggerInstance.Warning(w));
            if (shown)
            {
                _choiceInGamePopup = true;
                LoggerInstance.Msg("Asking the player: Join anyway or Cancel (the game's popup).");
                return;
            }
        }
        catch (Exception e)
        {
            LoggerInstance.Warning("The game's popup failed (" + e.Message + "); using my own window.");
            _popup.Close();
        }
        _choiceInGamePopup = false;
        _fallback.Show(ModDiff.PopupQuestion, table);
        LoggerInstance.Msg("Asking the player: Join anyway or Cancel (my own window; Enter joins, Esc cancels).");
    }

    void OnPopupButton(NetworkMenuPopup.PopupButtonFlag button)
    {
        if (_answer != 0) return;
        // Any button other than Continue, the one labelled Join, counts as Cancel. A second press is
        // ignored until the first has been handled.
        _answer = button == NetworkMenuPopup.PopupButtonFlag.Continue ? 1 : 2;
    }

    /// <summary>The game's popup tells nothing when it closes without a button: once it has not
    /// been ours for a moment, that counts as Cancel.</summary>
    void WatchPopup()
    {
        if (_popup.StillOurs)
        {
            _popupGoneSince = -1f;
            return;
        }
        // A popup that was replaced by another one is closed on our side.
        if (_popup.Replaced) _popup.Close();
        if (_popupGoneSince < 0f)
        {
            // The first frame the popup is no longer ours only records the time. Cancel follows
            // after more than PopupLostAfter seconds of unscaled time, so a paused time scale does
            // not stop it.
            _popupGoneSince = Time.unscaledTime;
            return;
        }
        if (Time.unscaledTime - _popupGoneSince > PopupLostAfter)
        {
            LoggerInstance.Msg("The popup closed without an answer: taking it as Cancel.");
            _answer = 2;
        }
    }

    void CloseChoice()
    {
        _choice = null;
        _choiceShown = false;
        _popupGoneSince = -1f;
        _popup.Close();
        _fallback.Close();
    }

    /// <summary>Drops an open question without an answer: nothing must be left behind for a join
    /// that is not happening (the game's popup, a pending reconnect).</summary>
    void DropChoice(string why)
    {
        // Only the game's popup, and only once it has been shown, needs hiding here.
        if (_choiceInGamePopup && _choiceShown) _popup.Hide();
        CloseChoice();
        _answer = 0;
        _joinWhenShutDown = false;
        Il2CppGame.Networking.NetworkHandler h = Il2CppGame.Networking.NetworkHandler.Singleton;
        // Clears a pending reconnect, so the game does not go on with a join that has been
        // dropped.
        if (h != null) h.m_contentReconnecting = false;
        LoggerInstance.Msg("The open question was dropped: " + why + ".");
    }

    /// <summary>Join anyway was pressed and the refused connection has shut down: connect again,
    /// with connection data that says the differences are accepted.</summary>
    void JoinAgain(NetworkManager nm)
    {
        Il2CppGame.Networking.NetworkHandler h = Il2CppGame.Networking.NetworkHandler.Singleton;
        if (h == null)
        {
            ReturnToMenu("Cannot join again: the game's network handler is gone.");
            return;
        }
        // The reconnect flags are cleared and the prefabs registered before StartClient, so the
        // new connection starts like a fresh join.
        h.m_contentReconnecting = false;
        h.m_contentRetried = false;
        h.EnsureNetworkPrefabsRegistered();
        if (!nm.StartClient())
            ReturnToMenu("The game did not start the client again: back to the menu.");
    }

    /// <summary>Back to the menu: clears our flags and lets the game's own lost-connection
    /// handling unwind the join, without the online service's connection-failed event.</summary>
    void ReturnToMenu(string why)
    {
        _accepted = false;
        _joinedAnyway = false;
        _joinWhenShutDown = false;
        LoggerInstance.Msg(why);
        Il2CppGame.Networking.NetworkHandler h = Il2CppGame.Networking.NetworkHandler.Singleton;
        if (h == null) return;

        h.m_contentReconnecting = false;
        h.m_disconnectReason = "";
        // The connection-failed event is muted while the game unwinds the join
        Il2Cpp.ServicesEOS eos = h.m_onlineService;
        Il2CppSystem.Action<string, string> onFailed = null;
        if (eos != null)
        {
            onFailed = eos.OnConnectionFailed;
            eos.OnConnectionFailed = null;
        }
        // While set, OnLostConnection and OnClientDisconnected return at once, so the game's own
        // unwinding is not taken as a new refusal.
        _passThrough = true;    // our hooks let the game's OnLostConnection through
        try
        {
            h.m_contentRetryKey = null;
            h.m_contentRetried = true;
            h.OnLostConnection(false);
        }
        finally
        {
            _passThrough = false;
            if (eos != null) eos.OnConnectionFailed = onFailed;
        }
        // The join's callback is told it failed. An exception there is only logged, because the
        // menu has already been reached.
        try { h.m_callback?.Invoke(false); }
        catch (Exception e) { LoggerInstance.Warning("The join's callback: " + e.Message); }
    }

    /// <summary>The bytes of an IL2CPP byte array as UTF-8 text ("" for none).</summary>
    static string TextOf(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> data)
    {
        if (data == null) return "";
        byte[] bytes = new byte[data.Length];
        for (int i = 0; i < bytes.Length; i++) bytes[i] = data[i];
        return Encoding.UTF8.GetString(bytes);
    }

    // ----- Players -------------------------------------------------------------

    void WatchPlayers(NetworkManager nm)
    {
        float now = Time.unscaledTime;
        // Players are checked at most once every WatchEvery seconds.
        if (now < _nextWatch) return;
        _nextWatch = now + WatchEvery;

        List<ulong> ids = ConnectedIds(nm);
        if (ids == null) return;
        Peers().Present(ids, now);

        foreach (ulong id in Peers().Overdue(now))
        {
            LoggerInstance.Msg($"Player {id} sent no mod list in {NoAnswerAfter:0} s: it has no POG Mod Check (or it is too old), so its mods cannot be compared.");
            ShowSilence($"Player {id}: no mod check", $"Player {id} sent no mod list (no POG Mod Check there?).");
        }
    }

    List<ulong> ConnectedIds(NetworkManager nm)
    {
        // TryCast gives null when the ids are not this list type. The warning is given only once,
        // and after that players are not watched.
        var l = nm.ConnectedClientsIds?.TryCast<Il2CppSystem.Collections.Generic.List<ulong>>();
        if (l == null)
        {
            if (!_cannotListPlayers)
            {
                _cannotListPlayers = true;
                LoggerInstance.Warning("Cannot read the list of joined players: a player without POG Mod Check will not be reported.");
            }
            return null;
        }
        var r = new List<ulong>(l.Count);
        for (int i = 0; i < l.Count; i++) r.Add(l[i]);
        return r;
    }

    /// <summary>
    /// Created on first use. ResetSession drops it, so a new session starts with an empty watch.
    /// </summary>
    PeerWatch Peers() => _peers ??= new PeerWatch(NetworkManager.ServerClientId, NoAnswerAfter);

    void ShowSilence(string title, string first)
    {
        List<string> required = _local?.Where(m => m.Required).Select(m => m.Id).ToList() ?? new List<string>();
        // The log always gets the report. The window shows only when this game has required mods
        // and the window is enabled.
        if (required.Count == 0 || !_showWindow.Value) return;
        _window.Show(title, new List<string>
        {
            first,
            "You run mods every player needs: " + string.Join(", ", required) + "."
        });
    }

    /// <summary>
    /// Only the message session is reset. The local list and the join state are kept.
    /// </summary>
    void ResetSession()
    {
        _registeredOn = null;
        _sent = false;
        _answered = false;
        _noAnswerReported = false;
        _peers = null;
        _nextWatch = 0f;
    }

    // ----- Messages ------------------------------------------------------------

    /// <summary>The exchange after joining, each frame: the handler registered once a session,
    /// the host watching its players, the player sending its list once and noting a silent host.</summary>
    void Tick()
    {
        NetworkManager nm = NetworkManager.Singleton;
        // No session: whatever the last one left is dropped, so the next one starts over.
        if (nm == null || !nm.IsListening)
        {
            ResetSession();
            return;
        }

        // Each session's manager has its own handlers, so a new one gets ours too.
        CustomMessagingManager cmm = nm.CustomMessagingManager;
        if (cmm != null && cmm != _registeredOn)
        {
            _handler ??= (Action<ulong, FastBufferReader>)OnMessage;
            cmm.RegisterNamedMessageHandler(MessageName, _handler);
            _registeredOn = cmm;
        }

        // Built here, not only on a first list: the host's silence window asks for its required mods.
        EnsureLocal();
        // The host replies to each list in OnMessage; here it only looks for players that send none.
        if (nm.IsServer)
        {
            WatchPlayers(nm);
            return;
        }
        if (!nm.IsConnectedClient) return;

        float now = Time.unscaledTime;
        if (!_sent)
        {
            Send(cmm, NetworkManager.ServerClientId);
            _sent = true;
            _sentAt = now;
        }
        else if (!_answered && !_noAnswerReported && now - _sentAt > NoAnswerAfter)
        {
            _noAnswerReported = true;
            LoggerInstance.Msg($"The host sent no mod list in {NoAnswerAfter:0} s: it has no POG Mod Check (or it is too old), so its mods cannot be compared.");
            ShowSilence("Host: no mod check", "The host sent no mod list (no POG Mod Check there?).");
        }
    }

    void OnMessage(ulong sender, FastBufferReader reader)
    {
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            bool server = nm != null && nm.IsServer;

            // The sender is marked as answered before its list is parsed, so a player with an
            // unreadable list is not also reported as having no mod check.
            if (server) Peers().Answered(sender);

            List<ModEntry> theirs;
            if (!ModListCodec.TryParse(ReadText(reader), out theirs))
            {
                LoggerInstance.Warning("Unreadable mod list from " + (sender == NetworkManager.ServerClientId ? "the host" : $"player {sender}") + ".");
                return;
            }

            EnsureLocal();

            if (server)
            {
                // Our list back to the player
                CustomMessagingManager cmm = nm.CustomMessagingManager;
                // The host replies only to the sender, and sends its reply before reporting, so a
                // failure in the report does not keep the list from the player.
                Send(cmm, sender);
                Report($"player {sender}", theirs, $"Player {sender} joined with different mods",
                    d => ModTable.ForHost(d, $"Player {sender}"));
            }
            else if (sender == NetworkManager.ServerClientId)
            {
                _answered = true;
                // After Join anyway the player already saw the differences: no second window
                Report("the host", theirs, "Your mods differ from the host's", ModTable.ForPlayer, window: !_joinedAnyway);
            }
        }
        catch (Exception e)
        {
            LoggerInstance.Warning($"Mod list from {sender}: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>Logs how the other side's mods differ from mine, and shows the window if wanted.</summary>
    void Report(string other, List<ModEntry> theirs, string title, Func<ModDiff, ModTable> table, bool window = true)
    {
        ModDiff d = ModCompare.Compare(_local, theirs);
        if (d.IsEmpty)
        {
            LoggerInstance.Msg($"Mods match {other} ({theirs.Count} mods there, {theirs.Count(m => m.Required)} required).");
            return;
        }

        var lines = d.Lines(other);
        LoggerInstance.Msg(title + ":");
        foreach (string l in lines) LoggerInstance.Msg("  " + l);

        if (_showWindow.Value && window) _window.Show(title, table(d));
    }

    void Send(CustomMessagingManager cmm, ulong to)
    {
        if (cmm == null) return;
        var bytes = Encoding.UTF8.GetBytes(_localText);
        // The capacity is exactly the prefix plus the text, which is everything written below.
        var w = new FastBufferWriter(bytes.Length + 4, Allocator.Temp);
        try
        {
            // Length prefix of four bytes, low byte first, followed by the UTF-8 text. For
            // example, 300 bytes are sent as 2C 01 00 00 and then the 300 bytes. ReadText expects
            // exactly this layout.
            for (int i = 0; i < 4; i++) w.WriteByteSafe((byte)(bytes.Length >> (8 * i)));
            foreach (byte b in bytes) w.WriteByteSafe(b);
            cmm.SendNamedMessage(MessageName, to, w, NetworkDelivery.ReliableFragmentedSequenced);
        }
        finally
        {
            w.Dispose();
        }
    }

    static string ReadText(FastBufferReader r)
    {
        int n = 0;
        for (int i = 0; i < 4; i++)
        {
            r.ReadByteSafe(out byte b);
            // Bytes are put together low byte first. A top byte of 0x80 or more shifts into the
            // sign bit and makes n negative, which the check below catches.
            n |= b << (8 * i);
        }
        // A length is refused if it is negative, over 64 KiB, or longer than what is left in the
        // message, so a bad prefix never allocates or reads past the end.
        if (n < 0 || n > 65536 || n > r.Length - r.Position) return null;
        var bytes = new byte[n];
        for (int i = 0; i < n; i++)
        {
            r.ReadByteSafe(out byte b);
            bytes[i] = b;
        }
        return Encoding.UTF8.GetString(bytes);
    }

    // ----- Local mod list --------------------------------------------------

    void EnsureLocal()
    {
        // The list is built once. Config changes made after the first use are not picked up.
        if (_local != null) return;

        var contentAssemblies = ContentAssemblies();
        var required = Names(_requiredCfg.Value);
        var sameVersion = Names(_sameVersionCfg.Value);

        _local = new List<ModEntry>();
        var alwaysNames = new List<string>();
        var sameNames = new List<string>();
        foreach (MelonBase melon in MelonTypeBase<MelonMod>.RegisteredMelons.Cast<MelonBase>()
            .Concat(MelonTypeBase<MelonPlugin>.RegisteredMelons))
        {
            string asmName = melon.MelonAssembly?.Assembly?.GetName().Name ?? "";
            // A config name matches either the mod's name or its assembly name, both taken through
            // KeyOf.
            bool Listed(HashSet<string> names) => names.Contains(ModEntry.KeyOf(melon.Info.Name)) || names.Contains(ModEntry.KeyOf(asmName));

            // An author's mark this version does not know is logged and ignored
            var mark = ModMarker.Read(melon.MelonAssembly?.Assembly, out string raw);
            if (mark == ModMarker.Mark.Unknown)
                LoggerInstance.Warning($"{melon.Info.Name} marks itself \"POGModCheck\" = \"{raw}\"; only \"required\" and \"same-version\" are known here, so the mark is ignored.");
            // Order of precedence: network content, then the author's required mark, then the
            // Required config, then the author's same-version mark, then the SameVersion config.
            // Anything else belongs to its owner only.
            ModNeed need = ModNeed.Required; string reason;
            if (contentAssemblies.Contains(asmName)) reason = "network content through POGContentLib";
            else if (mark == ModMarker.Mark.Required) reason = "its author marks it";
            else if (Listed(required)) reason = "your config";
            else
            {
                need = ModNeed.SameVersion;
                reason = mark == ModMarker.Mark.SameVersion ? "its author marks it"
                    : Listed(sameVersion) ? "your config"
                    : null;
                if (reason == null) need = ModNeed.OwnOnly;
            }
            if (need == ModNeed.Required) alwaysNames.Add(melon.Info.Name + " (" + reason + ")");
            else if (need == ModNeed.SameVersion) sameNames.Add(melon.Info.Name + " (" + reason + ")");

            _local.Add(new ModEntry(melon.Info.Name, melon.Info.Version, HashOf(melon.MelonAssembly?.Assembly), need));
        }

        _localText = ModListCodec.Serialize(_local);
        LoggerInstance.Msg("My mods: " + string.Join("; ", _local));
        LoggerInstance.Msg(alwaysNames.Count > 0
            ? "Every player needs: " + string.Join("; ", alwaysNames) + "."
            : "None of my mods is one every player needs.");
        if (sameNames.Count > 0)
            LoggerInstance.Msg("Whoever has them needs the same version: " + string.Join("; ", sameNames) + ".");
    }

    static HashSet<string> Names(string csv) =>
        new HashSet<string>((csv ?? "").Split(',').Select(ModEntry.KeyOf).Where(k => k.Length > 0));

    /// <summary>Assemblies of mods that add network content through POGContentLib: every player
    /// needs them. Read from POGContentLib's own list when it offers one, else from its local
    /// manifest; none when POGContentLib is not loaded.</summary>
    HashSet<string> ContentAssemblies()
    {
        // Case-insensitive, because these are compared with assembly names in EnsureLocal.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Type content = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "POGContentLib")?.GetType("POGContentLib.Items.Content");
            if (content == null) return names;

            // POGContentLib's own list, when it offers one
            if (content.GetProperty("ContentAssemblies", BindingFlags.Static | BindingFlags.Public)
                    ?.GetValue(null) is IEnumerable<string> own)
            {
                // POGContentLib's own list is used as it is, and the manifest is not read.
                foreach (string a in own) names.Add(a);
                return names;
            }

            // Else the local manifest: a content id starts with the mod's id
            object parity = content.GetProperty("Parity", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
            object manifest = parity?.GetType().GetProperty("LocalManifest")?.GetValue(parity);
            object entries = manifest?.GetType().GetProperty("Entries")?.GetValue(manifest);
            if (!(entries is IEnumerable es)) return names;

            var ids = new HashSet<string>();
            foreach (object e in es)
            {
                string fullId = e?.GetType().GetProperty("FullId")?.GetValue(e) as string;
                // The part before the first colon is the mod's id. For example, "Foo:Bar" gives
                // the key of "Foo".
                if (!string.IsNullOrEmpty(fullId)) ids.Add(ModEntry.KeyOf(fullId.Split(':')[0]));
            }
            // POGContentLib itself counts as required once any content is listed.
            if (ids.Count > 0) names.Add("POGContentLib");

            // The mods whose id starts a content id
            foreach (MelonBase melon in MelonTypeBase<MelonMod>.RegisteredMelons)
            {
                string asmName = melon.MelonAssembly?.Assembly?.GetName().Name ?? "";
                if (ids.Contains(ModEntry.KeyOf(asmName)) || ids.Contains(ModEntry.KeyOf(melon.Info.Name)))
                    names.Add(asmName);
            }
        }
        catch (Exception e)
        {
            LoggerInstance.Warning("Reading POGContentLib's content list: " + e.Message);
        }
        return names;
    }

    static string HashOf(Assembly asm)
    {
        try
        {
            // The DLL on disk; none when the assembly has no file
            string path = asm?.Location;
            // An assembly loaded without a file on disk gets an empty hash.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return "";
            using var sha = SHA256.Create();
            byte[] h = sha.ComputeHash(System.IO.File.ReadAllBytes(path));
            // Only the first 6 of the 32 hash bytes are kept, giving 12 lowercase hex characters.
            // An empty string means the hash is unknown, and that case shows up in TakeRefusal's
            // log.
            return BitConverter.ToString(h, 0, 6).Replace("-", "").ToLowerInvariant();
        }
        catch
        {
            return "";
        }
    }

}

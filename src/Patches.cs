using System;
using Il2CppGame.Networking;
using Unity.Netcode;
using HarmonyLib;
using MelonLoader;

namespace ValneTra.ModCheck;

// The host deciding on a join; whatever goes wrong in the check lets the player in.
[HarmonyPatch(typeof(NetworkHandler), nameof(NetworkHandler.OnApprovingConnection))]
static class Patch_Approve
{
    static bool Prefix(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        // True runs the game's approval as well, and false skips it. With no mod instance the game
        // decides alone.
        try { return ModCheckMod.Instance?.OnApproving(request, response) ?? true; }
        catch (Exception e) { MelonLogger.Warning($"[POG Mod Check] Approving a join: {e.GetType().Name}: {e.Message}; letting it in."); return true; }
    }
}

[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.StartClient))]
static class Patch_StartClient
{
    static void Prefix(NetworkManager __instance)
    {
        // The warning is all that happens. A void prefix never stops StartClient.
        try { ModCheckMod.Instance?.BeforeStartClient(__instance); }
        catch (Exception e) { MelonLogger.Warning("[POG Mod Check] Before joining: " + e.GetType().Name + ": " + e.Message); }
    }
}

// Every approval comes from the one place the game builds the request, so it is the one place our
// list gets in. Re-stamped each try, so a changed list goes with the retry.
[HarmonyPatch(typeof(NetworkContent), nameof(NetworkContent.UpdateConnectionData))]
static class Patch_UpdateConnectionData
{
    static void Postfix()
    {
        // A postfix, so the stamp goes on after the game has written its connection data.
        try { ModCheckMod.Instance?.Stamp(NetworkManager.Singleton); }
        catch (Exception e) { MelonLogger.Warning("[POG Mod Check] Connection data: " + e.GetType().Name + ": " + e.Message); }
    }
}

// The connection lost: the mod hears of it before the game's handler runs.
[HarmonyPatch(typeof(NetworkHandler), nameof(NetworkHandler.OnLostConnection))]
static class Patch_LostConnection
{
    static void Prefix(NetworkHandler __instance, bool host)
    {
        try { ModCheckMod.Instance?.OnLostConnection(__instance, host); }
        catch (Exception e) { MelonLogger.Warning("[POG Mod Check] Lost connection: " + e.GetType().Name + ": " + e.Message); }
    }
}

// The host turning us away: when the mod reports it itself, the game's handler is skipped.
[HarmonyPatch(typeof(NetworkHandler), nameof(NetworkHandler.OnClientDisconnected))]
static class Patch_ClientDisconnected
{
    static bool Prefix(NetworkHandler __instance, ulong clientID)
    {
        // A true from the mod means it has reported the disconnect itself. That is turned into
        // false, which skips the game's handler. A throw leaves the game's handler to run.
        try { return !(ModCheckMod.Instance?.OnClientDisconnected(__instance, clientID) ?? false); }
        catch (Exception e) { MelonLogger.Warning("[POG Mod Check] Client disconnected: " + e.GetType().Name + ": " + e.Message); return true; }
    }
}

// The reconnect step, taken over when its content is our question: the game's coroutine ends here
// and the mod carries on from it.
[HarmonyPatch(typeof(NetworkHandler._ReconnectWithContent_d__116), nameof(NetworkHandler._ReconnectWithContent_d__116.MoveNext))]
static class Patch_ReconnectStep
{
    static bool Prefix(NetworkHandler._ReconnectWithContent_d__116 __instance, ref bool __result)
    {
        try
        {
            // Any other content goes through the game's step untouched.
            if (__instance.contentKey != ModCheckMod.RetrySentinel) return true;
            // A state of -1 and a false result end the enumerator, so the game's coroutine is
            // never stepped again.
            __instance.__1__state = -1;
            __result = false;
            ModCheckMod.Instance?.OnRetryTakenOver(__instance.__4__this);
            return false;
        }
        catch (Exception e) { MelonLogger.Warning("[POG Mod Check] Taking over the retry: " + e.GetType().Name + ": " + e.Message); return true; }
    }
}

using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ChaosParty;

// Raise the party size limit above the 6 players vanilla allows.
//
// GameManager.Awake, GameManager.SetMaxPlayers and SteamLobbyManager.HostLobby all reset the
// player count, so a one-shot overwrite gets clobbered. These hooks keep reapplying the
// configured value whenever the game resets it.
internal static class Players
{
    // Hard ceiling for a Steam lobby.
    public const int SteamLobbyHardMax = 250;

    /// <summary>
    /// Fallbacks only; CaptureVanilla overwrites both with the first GameManager's values.
    /// </summary>
    private static int vanillaMaxPlayers = 6;    // vanilla default (Inspector values we start from)
    private static int vanillaPhotonCap = 20;    // vanilla default

    /// <summary>
    /// Takes the last run of digits, allowing trailing non-digits: a message ending "too big (max
    /// 16)." yields 16.
    /// </summary>
    static readonly Regex CapRegex = new(@"(\d+)\D*$", RegexOptions.Compiled);

    internal static bool Enabled => Plugin.PlayersEnabled.Value;

    // The size the Max Players slider offers, limited to the cap the server reported, if any.
    internal static int SliderMax
    {
        get
        {
            int cap = Plugin.DetectedPhotonCap.Value;
            // 0 or 1 counts as no usable cap, and a cap at or above 250 adds nothing: cap 0 gives
            // 250, cap 16 gives 16.
            return cap <= 1 || cap >= SteamLobbyHardMax ? SteamLobbyHardMax : cap;
        }
    }

    internal static int Target
    {
        get
        {
            // Kept in 2..250 whatever the config file holds. With Max Players 250 and a detected
            // cap of 16, Target is 16; with no cap detected it stays 250.
            int target = UnityEngine.Mathf.Clamp(Plugin.MaxPlayers.Value, 2, SteamLobbyHardMax);
            int detected = Plugin.DetectedPhotonCap.Value;
            // Don't request a room bigger than we already know Photon will refuse.
            if (detected > 0 && detected < target)
                target = detected;
            return target;
        }
    }

    // Capture the game's own defaults once so we can fall back to them without guessing.
    internal static void CaptureVanilla(GameManager gm)
    {
        // Captured once; later calls change nothing, even with another GameManager.
        if (!vanillaCaptured && gm != null)
        {
            vanillaCaptured = true;
            vanillaMaxPlayers = gm.maxPlayers;
            vanillaPhotonCap = gm.maxPlayersPhoton;
        }
    }

    // Re-assert our value onto GameManager. Safe to call repeatedly.
    internal static void Apply(string source)
    {
        if (!Enabled) return;
        GameManager gm = GameManager.instance;
        if (gm == null) return;

        int target = Target;
        // The Photon value is only ever raised here, so it stays at least the target.
        if (gm.maxPlayersPhoton < target) gm.maxPlayersPhoton = target;
        // Logs only on a change, because this runs from several hooks.
        if (gm.maxPlayers != target)
        {
            gm.maxPlayers = target;
            Plugin.Log.LogInfo($"[Players/{source}] maxPlayers -> {target}");
        }
    }

    // Push the configured (or vanilla) size to GameManager and, as master client, to the live room.
    internal static void SyncLiveRoom(string source)
    {
        GameManager gm = GameManager.instance;
        if (gm == null) return;

        if (!Enabled)
        {
            // Disabled: restore the captured defaults. SetMaxPlayersPatch leaves the argument
            // alone while disabled, so the live room gets the vanilla size.
            gm.maxPlayersPhoton = vanillaPhotonCap;
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                gm.SetMaxPlayers(vanillaMaxPlayers);
            else
                gm.maxPlayers = vanillaMaxPlayers;
        }
        else
        {
            Apply(source);

            // Photon only accepts a room size change from the master client.
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                gm.SetMaxPlayers(Target);
        }

        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
            Plugin.Log.LogInfo($"[Players/{source}] Room MaxPlayers = {PhotonNetwork.CurrentRoom.MaxPlayers}");
    }

    // Returns true when the failure looked like a too-big room size and was handled.
    internal static bool HandleTooBig(NetworkConnect nc, string cause)
    {
        if (!Enabled) return false;
        // Recognised only by this text, compared in lower case; any other failure goes to the
        // game's own handler.
        if (string.IsNullOrEmpty(cause) || !cause.ToLowerInvariant().Contains("max players peer room value is too big"))
            return false;

        Match m = CapRegex.Match(cause);
        // A cap below 2 is treated as unparsed, matching the lower bound of Target.
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out int cap) || cap < 2)
        {
            Plugin.Log.LogWarning("Photon rejected the room size but the cap could not be parsed: " + cause);
            return false;
        }

        // Stored in the config, so Target and SliderMax use it from now on, including later
        // sessions.
        Plugin.DetectedPhotonCap.Value = cap;
        Plugin.Log.LogWarning($"Photon server caps rooms at {cap} players. Using {cap} from now on.");

        // Make OnConnectedToMaster / TryJoiningRoom put the right number in the create options
        // on the retry. SetMaxPlayers() is deliberately NOT called yet: it would crash in the
        // instant between the failed CreateRoom being rejected and the client leaving the room.
        if (GameManager.instance != null)
        {
            GameManager.instance.maxPlayersPhoton = cap;
            // Target already reads the new cap, so this is the smaller of the setting and the cap:
            // 250 and 16 give 16.
            GameManager.instance.maxPlayers = Mathf.Min(Target, cap);
        }

        // Only one retry runs at a time. The sizes above are still updated, but returning false
        // lets the game handle this failure.
        if (retryInProgress || nc == null)
            return false;
        retryInProgress = true;
        nc.StartCoroutine(RetryWhenOnMaster(nc));
        return true;
    }

    // The callbacks arrive while PUN is still finishing the failed request, so wait until PUN has
    // actually dropped back to the master connection before going again.
    private static IEnumerator RetryWhenOnMaster(NetworkConnect nc)
    {
        // Counted in unscaled time, so a time scale of zero cannot stall the wait.
        float timeout = 15f;
        while (timeout > 0f && PhotonNetwork.NetworkClientState != ClientState.ConnectedToMasterServer
            && PhotonNetwork.NetworkClientState != ClientState.JoinedLobby)
        {
            timeout -= Time.unscaledDeltaTime;
            yield return null;
        }

        try
        {
            if (timeout <= 0f || nc == null)
            {
                Plugin.Log.LogError("Could not get back to the Photon master server to retry. Please host again.");
                yield break;
            }

            Plugin.Log.LogInfo($"Retrying room creation with {GameManager.instance.maxPlayers} players...");
            // Retries along the same path the game took, chosen by its private connectRandom
            // field.
            if (Traverse.Create(GameManager.instance).Field("connectRandom").GetValue<bool>())
                nc.OnConnectedToMaster();
            else
                AccessTools.Method(typeof(NetworkConnect), "TryJoiningRoom").Invoke(nc, null);
        }
        finally
        {
            // Clears the flag on every exit, including the timeout and any exception.
            retryInProgress = false;
        }
    }

    static bool retryInProgress;
    static bool vanillaCaptured;
}

// --- Hooks ---------------------------------------------------------------

[HarmonyPatch(typeof(GameManager), "Awake")]
static class GameManagerAwakePatch
{
    /// <summary>
    /// Defaults are captured before Apply changes them.
    /// </summary>
    static void Postfix(GameManager __instance)
    {
        Players.CaptureVanilla(__instance);
        Players.Apply("GameManager.Awake");
    }
}

[HarmonyPatch(typeof(GameManager), "SetMaxPlayers")]
static class SetMaxPlayersPatch
{
    /// <summary>
    /// Any value a caller passes is replaced by Target while enabled. The Photon value is raised
    /// first, so it is never below the new size.
    /// </summary>
    static void Prefix(GameManager __instance, ref int _target)
    {
        if (!Players.Enabled) return;
        int target = Players.Target;
        if (__instance.maxPlayersPhoton < target) __instance.maxPlayersPhoton = target;
        _target = target;
    }
}

[HarmonyPatch(typeof(SteamLobbyManager), "HostLobby")]
static class HostLobbyPatch
{
    static void Prefix() { Players.Apply("HostLobby"); }
}

[HarmonyPatch(typeof(NetworkConnect), "OnConnectedToMaster")]
static class OnConnectedToMasterPatch
{
    static void Prefix() { Players.Apply("OnConnectedToMaster"); }
}

// Photon Cloud / Server are supposed to echo the room options back, but make sure the room actually
// got the size we asked for, not whatever the server or another code path defaulted it to.
[HarmonyPatch(typeof(NetworkConnect), "OnCreatedRoom")]
static class OnCreatedRoomPatch
{
    static void Postfix()
    {
        if (Players.Enabled)
            Players.SyncLiveRoom("OnCreatedRoom");
    }
}

[HarmonyPatch(typeof(NetworkConnect), "OnCreateRoomFailed")]
static class OnCreateRoomFailedPatch
{
    /// <summary>
    /// Returning false skips the game's failure handler once a retry has been started.
    /// </summary>
    static bool Prefix(NetworkConnect __instance, string _cause)
    {
        return !Players.HandleTooBig(__instance, _cause);
    }
}

[HarmonyPatch(typeof(NetworkConnect), "OnJoinRoomFailed")]
static class OnJoinRoomFailedPatch
{
    /// <summary>
    /// Join failures carrying the size message are handled the same way.
    /// </summary>
    static bool Prefix(NetworkConnect __instance, string _cause)
    {
        return !Players.HandleTooBig(__instance, _cause);
    }
}

[HarmonyPatch(typeof(NetworkConnect), "OnJoinRandomFailed")]
static class OnJoinRandomFailedPatch
{
    /// <summary>
    /// Same for random joins.
    /// </summary>
    static bool Prefix(NetworkConnect __instance, string _cause)
    {
        return !Players.HandleTooBig(__instance, _cause);
    }
}

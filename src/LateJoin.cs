using HarmonyLib;
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;

namespace ChaosParty;

// Tells late join tracking about props being destroyed.
[HarmonyPatch(typeof(PhysGrabObject), "DestroyPhysGrabObject")]
static class LateJoinPropBrokenPatch
{
    /// <summary>
    /// Runs before the original, while the object is still intact. Errors are logged and swallowed
    /// so a tracking failure never stops the destroy.
    /// </summary>
    static void Prefix(PhysGrabObject __instance)
    {
        try { LateJoin.PropBroken(__instance); }
        catch (Exception e) { Plugin.Log.LogError($"Late join prop tracking failed: {e}"); }
    }
}

// Runs when the run objects are destroyed.
[HarmonyPatch(typeof(NetworkManager), "DestroyRunObjects")]
static class LateJoinVanillaCleanPatch
{
    static void Postfix() => LateJoin.VanillaCleaned();
}

// Once the host's level has been generated, remember the avatar that is starting,
// so that PlayerSpawn only places that one.
[HarmonyPatch(typeof(PlayerAvatar), "Start")]
static class LateJoinSpawnPatch
{
    /// <summary>
    /// Set only while the Start call that passed the checks below is running; read by the
    /// PlayerSpawn prefix.
    /// </summary>
    internal static PlayerAvatar Only;

    static void Prefix(PlayerAvatar __instance)
    {
        // Cleared first, so a value left from an earlier Start cannot carry over when the checks
        // fail.
        Only = null;
        if (!SemiFunc.IsMasterClient() || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || SemiFunc.MenuLevel())
            return;
        Only = __instance;
    }

    /// <summary>
    /// Runs even when Start throws, so Only is never left set; the exception is passed on
    /// unchanged.
    /// </summary>
    static Exception Finalizer(Exception __exception)
    {
        Only = null;
        return __exception;
    }
}

[HarmonyPatch(typeof(LevelGenerator), "PlayerSpawn")]
static class LateJoinPlayerSpawnPatch
{
    /// <summary>
    /// PlayerSpawn sees a one-item list holding only the starting avatar; the real list waits in
    /// __state.
    /// </summary>
    static void Prefix(out List<PlayerAvatar> __state)
    {
        __state = null;
        PlayerAvatar only = LateJoinSpawnPatch.Only;
        if (only == null || GameDirector.instance == null)
            return;

        __state = GameDirector.instance.PlayerList;
        GameDirector.instance.PlayerList = new List<PlayerAvatar>() { only };
    }

    /// <summary>
    /// Puts the real list back even if PlayerSpawn throws. A null __state means no swap was made.
    /// </summary>
    static Exception Finalizer(Exception __exception, List<PlayerAvatar> __state)
    {
        if (__state != null && GameDirector.instance != null)
            GameDirector.instance.PlayerList = __state;
        return __exception;
    }
}

// A player entered the room.
[HarmonyPatch(typeof(NetworkManager), "OnPlayerEnteredRoom")]
static class LateJoinEnteredPatch
{
    static void Postfix(Player newPlayer)
    {
        try { LateJoin.PlayerEntered(newPlayer); }
        catch (Exception e) { Plugin.Log.LogError($"Late join tracking failed: {e}"); }
    }
}

// After a remote avatar is added to the stats, the master client welcomes it.
// __state tells whether its Steam ID was already known.
[HarmonyPatch(typeof(PlayerAvatar), "AddToStatsManagerForced")]
static class LateJoinRegisterPatch
{
    static void Prefix(string _steamID, out bool __state)
    {
        // Read before the original runs, so it tells whether the ID was known before this call.
        __state = !string.IsNullOrEmpty(_steamID) && StatsManager.instance != null && StatsManager.instance.playerNames.ContainsKey(_steamID);
    }

    static void Postfix(PlayerAvatar __instance, bool __state)
    {
        // Only the master client welcomes, only in multiplayer, and never its own avatar.
        if (!PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer() || __instance.photonView.IsMine)
            return;
        try { LateJoin.Registered(__instance, __state); }
        catch (Exception e) { Plugin.Log.LogError($"Late join welcome failed: {e}"); }
    }
}

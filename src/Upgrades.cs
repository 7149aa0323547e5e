using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ChaosParty;

/// <summary>
/// Grants upgrades to players through the game's own tester command
/// (<c>PunManager.TesterUpgradeCommandRPC</c>), which does the whole job
/// including syncing stats.
/// </summary>
internal static class Upgrades
{
    /// <summary>The stats that can be given, by stat name. Also what <see cref="PickRandom"/> rolls from.</summary>
    internal static readonly string[] Random =
    {
        "Health", "Stamina", "ExtraJump", "Launch", "Range",
        "Speed", "Strength", "Throw", "TumbleWings",
        "TumbleClimb", "CrouchRest"
    };

    /// <summary>A stat's name, as the player sees it.</summary>
    internal static string Pretty(string name) => name switch
    {
        "ExtraJump" => "Extra Jump",
        "Launch" => "Tumble Launch",
        "Range" => "Grab Range",
        "Throw" => "Throw Strength",
        "TumbleWings" => "Tumble Wings",
        "TumbleClimb" => "Tumble Climb",
        "CrouchRest" => "Crouch Rest",
        _ => name
    };

    /// <summary>One random stat from <see cref="Random"/>.</summary>
    internal static string PickRandom() => Random[UnityEngine.Random.Range(0, Random.Length)];

    /// <summary>
    /// A negative amount takes points away; TempUpgrades uses this. An empty id, a zero amount or a
    /// missing PunManager does nothing.
    /// </summary>
    internal static void Give(string steamID, string upgrade, int amount)
    {
        if (string.IsNullOrEmpty(steamID) || amount == 0 || PunManager.instance == null) return;

        if (SemiFunc.IsMultiplayer())
        {
            // Sent to everyone, so every client applies the upgrade.
            var pv = Traverse.Create(PunManager.instance).Field("photonView").GetValue<PhotonView>();
            // RpcTarget.All includes the sender, so the host applies it too. If the photonView
            // field can't be read, nothing is sent and nothing is logged.
            pv?.RPC(nameof(PunManager.TesterUpgradeCommandRPC), RpcTarget.All, steamID, upgrade, amount);
        }
        else
        {
            // Offline there is no network, so the RPC method is called directly with an empty
            // message info.
            PunManager.instance.TesterUpgradeCommandRPC(steamID, upgrade, amount, default(PhotonMessageInfo));
        }
    }

    /// <summary>A short flash, so the player can tell when it happened.</summary>
    internal static void Flash(PlayerAvatar p)
    {
        // Only cosmetic, so a failure is logged as a warning and not passed on.
        try { p?.playerHealth?.MaterialEffectOverride(PlayerHealth.Effect.HealthGained); }
        catch (Exception e) { Plugin.Log.LogWarning("Flash failed: " + e.Message); }
    }

    /// <summary>
    /// A null list counts as empty, and null entries are skipped. Disabled avatars are kept.
    /// </summary>
    internal static IEnumerable<PlayerAvatar> Players() =>
        (SemiFunc.PlayerGetAll() ?? new List<PlayerAvatar>()).Where(p => p != null);
}

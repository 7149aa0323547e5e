using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ChaosParty;

// When a player buys a stat upgrade, the host gives the same gain to every other
// player through the TesterUpgradeCommandRPC.
[HarmonyPatch(typeof(ItemUpgrade), nameof(ItemUpgrade.PlayerUpgrade))]
internal static class SharedUpgradePatch
{
    // StatsManager keys that hold the per-player upgrade levels.
    private const string KeyPrefix = "playerUpgrade";

    // Record the buyer's upgrade levels before the purchase so the gain can be diffed.
    private static void Prefix(ItemUpgrade __instance, out State __state)
    {
        // A null state makes the Postfix do nothing, and every early return below leaves it null.
        __state = null;

        if (!Plugin.SharedUpgrades.Value || !Plugin.IsHost || !SemiFunc.IsMultiplayer())
        {
            return;
        }

        if (!__instance.isPlayerUpgrade)
        {
            return;
        }

        Traverse upgrade = Traverse.Create(__instance);
        // An upgrade already marked done gets no snapshot, so a repeated call shares nothing a
        // second time.
        if (upgrade.Field("upgradeDone").GetValue<bool>())
        {
            return;
        }

        ItemToggle toggle = upgrade.Field("itemToggle").GetValue<ItemToggle>();
        if (toggle == null || !toggle.toggleState)
        {
            return;
        }

        // The buyer is the player whose Photon ID the toggle recorded.
        PlayerAvatar buyer = SemiFunc.PlayerAvatarGetFromPhotonID(
            Traverse.Create(toggle).Field("playerTogglePhotonID").GetValue<int>());
        if (buyer == null)
        {
            return;
        }

        string buyerSteamID = SemiFunc.PlayerGetSteamID(buyer);
        if (string.IsNullOrEmpty(buyerSteamID))
        {
            return;
        }

        __state = new State { BuyerSteamID = buyerSteamID, Before = Snapshot(buyerSteamID) };
    }

    private static void Postfix(State __state)
    {
        if (__state == null)
        {
            return;
        }

        // Errors are logged here and never reach the game's own PlayerUpgrade call.
        try
        {
            List<KeyValuePair<string, int>> gained = new();
            foreach (var entry in Snapshot(__state.BuyerSteamID))
            {
                // A key missing from the earlier snapshot reads as 0, so its whole current value
                // counts as gain.
                __state.Before.TryGetValue(entry.Key, out var prev);
                int delta = entry.Value - prev;
                // Only increases are passed on, so a lowered level is never copied. For example, a
                // level that goes from 2 to 3 gives a delta of +1.
                if (delta > 0)
                {
                    // The prefix is 13 characters, so the name sent starts at index 13.
                    gained.Add(new KeyValuePair<string, int>(entry.Key.Substring(KeyPrefix.Length), delta));
                }
            }

            if (gained.Count == 0)
            {
                return; // nothing was gained
            }

            PhotonView photonView = Traverse.Create(PunManager.instance).Field("photonView").GetValue<PhotonView>();
            if (photonView == null)
            {
                return;
            }

            int gifted = 0;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
            {
                if (player == null)
                {
                    continue;
                }
                string steamID = SemiFunc.PlayerGetSteamID(player);
                // The buyer already has the gain and is skipped.
                if (string.IsNullOrEmpty(steamID) || steamID == __state.BuyerSteamID)
                {
                    continue;
                }

                foreach (var upgrade in gained)
                {
                    // One RPC goes out per player for each gained stat, so 3 other players and 2
                    // stats send 6 RPCs.
                    photonView.RPC("TesterUpgradeCommandRPC", RpcTarget.All, steamID, upgrade.Key, upgrade.Value);
                }
                gifted++;
            }

            Plugin.Log.LogInfo(
                $"[Shared] {string.Join(", ", gained.Select(d => $"{d.Key} +{d.Value}"))} " +
                $"given to {gifted} other player(s).");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("Shared upgrade failed: " + ex);
        }
    }

    private static Dictionary<string, int> Snapshot(string steamID)
    {
        Dictionary<string, int> result = new();

        StatsManager stats = StatsManager.instance;
        if (stats == null)
        {
            return result;
        }

        var topLevel = Traverse.Create(stats)
            .Field("dictionaryOfDictionaries")
            .GetValue<SortedDictionary<string, Dictionary<string, int>>>();
        if (topLevel == null)
        {
            return result;
        }

        foreach (var entry in topLevel)
        {
            // Without the length check, the bare prefix key would give an empty upgrade name.
            if (!entry.Key.StartsWith(KeyPrefix) || entry.Key.Length == KeyPrefix.Length || entry.Value == null)
            {
                continue;
            }
            // A player with no entry in a dictionary reads as 0.
            entry.Value.TryGetValue(steamID, out int value);
            result[entry.Key] = value;
        }
        return result;
    }

    internal class State
    {
        public string BuyerSteamID;
        public Dictionary<string, int> Before;
    }
}

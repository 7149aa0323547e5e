/*
 * Replaces the shop's upgrade price for the host in multiplayer when Shared Upgrades is on,
 * otherwise letting the original method run.
 */
using HarmonyLib;
using UnityEngine;

namespace ChaosParty;

[HarmonyPatch(typeof(ShopManager), "UpgradeValueGet")]
internal static class SharedUpgradeCostPatch
{
    static bool Prefix(float _value, Item item, ref float __result)
    {
        if (!Plugin.SharedUpgrades.Value || !Plugin.IsHost || !SemiFunc.IsMultiplayer()) return true;
        if (item == null || StatsManager.instance == null) return true;

        int extraPlayers = Mathf.Max(0, Plugin.PlayerCount - 1);
        int purchased = StatsManager.instance.GetItemsUpgradesPurchased(item.name);
        float playerFactor = 1f + Mathf.Max(0f, Plugin.SharedUpgradeCostPerPlayer.Value) * extraPlayers;
        float levelFactor = 1f + Mathf.Max(0f, Plugin.SharedUpgradeCostPerLevel.Value) * purchased;
        // For example, base 100, three players, 0.5 per player, 0.1 per level and two bought gives
        // 100×2×1.2=240, rounded up.
        __result = Mathf.Ceil(_value * playerFactor * levelFactor);
        return false;
    }
}

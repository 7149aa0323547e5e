using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChaosParty;

// Records where the shop places upgrades, so a stand can count its empty upgrade
// slots and refill them on a reroll.
internal static class ShopSlots
{
    // recorded when the game places an upgrade, cleared each time the shop is populated
    internal static readonly List<Vector3> Upgrade = new();

    /// <summary>
    /// Returns the recorded slots that fall inside the stand's check box, tested in the box's own
    /// axes.
    /// </summary>
    internal static List<Vector3> InsideStand(UpgradeStand stand)
    {
        List<Vector3> inside = new();
        Transform box = stand != null ? stand.upgradeInsideBoxCheck : null;
        if (box == null)
        {
            return inside;
        }

        // Half extents with a 0.25 margin on each axis. A localScale of (2, 1, 2) gives (1.25,
        // 0.75, 1.25).
        Vector3 half = box.localScale / 2f + Vector3.one * 0.25f;
        Quaternion invert = Quaternion.Inverse(box.rotation);
        foreach (Vector3 slot in Upgrade)
        {
            // The offset is rotated into the box frame so that a rotated box is still tested
            // correctly.
            Vector3 local = invert * (slot - box.position);
            if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z)
            {
                inside.Add(slot);
            }
        }
        return inside;
    }
}

/// <summary>
/// TargetMethod is needed because the parameter is a list of a nested type that is only reachable
/// by reflection.
/// </summary>
[HarmonyPatch]
internal static class ShopPopulatePatch
{
    // ShopPopulateItemVolumes(List<ItemSpawn>)
    private static MethodBase TargetMethod()
    {
        var spawnType = AccessTools.Inner(typeof(PunManager), "ItemSpawn");
        var listType = typeof(List<>).MakeGenericType(spawnType);
        return AccessTools.Method(typeof(PunManager), "ShopPopulateItemVolumes", new[] { listType });
    }

    /// <summary>
    /// Clearing before the shop is populated keeps slots from an earlier shop from being counted.
    /// </summary>
    private static void Prefix() => ShopSlots.Upgrade.Clear();

    private static void Postfix()
    {
        if (ShopSlots.Upgrade.Count > 0)
        {
            Plugin.Log.LogInfo($"[Reroll] Recorded {ShopSlots.Upgrade.Count} upgrade slot(s) in the shop.");
        }
    }
}

[HarmonyPatch(typeof(PunManager), nameof(PunManager.SpawnShopItem))]
internal static class SpawnShopItemPatch
{
    private static void Postfix(bool __result, ItemVolume itemVolume)
    {
        // Only successful spawns into upgrade volumes are recorded.
        if (__result && itemVolume != null && itemVolume.itemVolume == SemiFunc.itemVolume.upgrade)
        {
            ShopSlots.Upgrade.Add(itemVolume.transform.position);
        }
    }
}

[HarmonyPatch(typeof(UpgradeStand), nameof(UpgradeStand.AnyUpgradesInside))]
internal static class AnyUpgradesInsidePatch
{
    private static void Postfix(UpgradeStand __instance, ref bool __result)
    {
        // A true result from the game is never changed; only false can become true.
        if (__result || !Plugin.FullReroll.Value || !Plugin.IsHost)
        {
            return; // inactive, or a real upgrade on it
        }
        if (ShopSlots.InsideStand(__instance).Count > 0)
        {
            __result = true; // empty upgrade slots still let the stand reroll
        }
    }
}

[HarmonyPatch(typeof(UpgradeStand), nameof(UpgradeStand.CacheAndDestroyUpgrades))]
internal static class CacheAndDestroyPatch
{
    private static readonly System.Type CachedType = AccessTools.Inner(typeof(UpgradeStand), "CachedUpgrade");
    private static readonly FieldInfo CachedList = AccessTools.Field(typeof(UpgradeStand), "cachedUpgrades");
    private static readonly FieldInfo FItem = AccessTools.Field(CachedType, "itemData");
    private static readonly FieldInfo FPos = AccessTools.Field(CachedType, "position");
    private static readonly FieldInfo FRot = AccessTools.Field(CachedType, "rotation");
    private static readonly FieldInfo FId = AccessTools.Field(CachedType, "instanceID");

    // Adds an empty cache entry for every upgrade slot of the stand that holds no upgrade.
    private static void Postfix(UpgradeStand __instance)
    {
        if (!Plugin.FullReroll.Value || !Plugin.IsHost)
        {
            return;
        }
        try
        {
            List<Vector3> inside = ShopSlots.InsideStand(__instance);
            if (inside.Count == 0)
            {
                return;
            }

            IList cache = (IList)CachedList.GetValue(__instance);
            // The count is taken before any empty entries are added, so the log reports the
            // upgrades that were really there.
            int real = cache.Count;

            // drop the slot nearest to each cached upgrade; the rest are empty
            List<Vector3> slots = new(inside);
            // Each cached upgrade claims its nearest free slot. With 3 slots and 2 upgrades, 1
            // slot is left empty. Once the slots run out, the remaining upgrades claim nothing.
            foreach (object item in cache)
            {
                if (slots.Count == 0)
                {
                    break;
                }
                Vector3 at = (Vector3)FPos.GetValue(item);
                int nearest = 0;
                for (int i = 1; i < slots.Count; i++)
                {
                    if ((slots[i] - at).sqrMagnitude < (slots[nearest] - at).sqrMagnitude)
                    {
                        nearest = i;
                    }
                }
                slots.RemoveAt(nearest);
            }

            foreach (Vector3 slot in slots)
            {
                // Empty entries carry null item data, identity rotation and instance ID 0.
                object fake = System.Activator.CreateInstance(CachedType);
                FItem.SetValue(fake, null);
                FPos.SetValue(fake, slot);
                FRot.SetValue(fake, Quaternion.identity);
                FId.SetValue(fake, 0);
                cache.Add(fake);
            }
            Plugin.Log.LogInfo($"[Reroll] {real} upgrade(s) on the stand + {slots.Count} refilled slot(s).");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("Full reroll failed: " + ex);
        }
    }
}

[HarmonyPatch(typeof(UpgradeStand), nameof(UpgradeStand.Update))]
internal static class UnlimitedRerollPatch
{
    private static readonly MethodInfo Sync =
        AccessTools.Method(typeof(UpgradeStand), "SyncMaxRerollCount");

    // maxRerollCount is synced, so set it to 0 (unlimited) before the body reads it.
    private static void Prefix(UpgradeStand __instance)
    {
        if (!Plugin.UnlimitedRerolls.Value || !Plugin.IsHost)
        {
            return;
        }
        // This runs every frame; the check below means the value is set and synced only when it is
        // not already 0.
        Traverse max = Traverse.Create(__instance).Field("maxRerollCount");
        if (max.GetValue<int>() == 0)
        {
            return;
        }
        max.SetValue(0);
        // If the sync method was not found, only the local value changes.
        Sync?.Invoke(__instance, null);
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChaosParty
{
    /// <summary>
    /// Grows the shop's stock. Before the game fills its item volumes, the upgrade,
    /// health pack, crystal and item amounts are multiplied and the potential-item
    /// lists are padded up to the new amounts. Afterwards, whatever the game's own
    /// pass did not place is spawned into the item volumes it left empty.
    /// </summary>
    [HarmonyPatch]
    internal static class BiggerShopPatch
    {
        private static readonly MethodInfo SpawnShopItem =
            AccessTools.Method(typeof(PunManager), "SpawnShopItem");

        /// <summary>
        /// Keyed by ShopManager instance id, so each pass on the same shop scales from the
        /// first-seen amounts instead of compounding.
        /// </summary>
        private static readonly Dictionary<int, Originals> saved = new Dictionary<int, Originals>();

        /// <summary>True only while the game is inside the shop's spawn pass, on the host.</summary>
        internal static bool Populating;

        /// <summary>The shop's item volumes, saved by the prefix.</summary>
        private static List<ItemVolume> volumes;

        /// <summary>Every potential-item list with its target amount.</summary>
        private static List<(List<Item> list, int target, string kind)> targets;

        /// <summary>Item volumes already filled this pass.</summary>
        internal static readonly HashSet<ItemVolume> Used = new HashSet<ItemVolume>();

        /// <summary>How many items each of the game's lists has spawned so far this pass.</summary>
        internal static readonly Dictionary<List<Item>, int> Spawned = new Dictionary<List<Item>, int>();

        private class Originals
        {
            public int Items, Upgrades, HealthPacks, Consumables;
        }

        /// <summary>
        /// Picks the overload taking List&lt;ItemSpawn&gt;, built by reflection because ItemSpawn
        /// is a nested type of PunManager.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            var itemSpawn = AccessTools.Inner(typeof(PunManager), "ItemSpawn");
            return AccessTools.Method(typeof(PunManager), "ShopPopulateItemVolumes",
                new[] { typeof(List<>).MakeGenericType(itemSpawn) });
        }

        /// <summary>
        /// Grows the spawn amounts from the shop's original ones and pads the
        /// potential-item lists to match. Nothing is spawned here.
        /// </summary>
        private static void Prefix()
        {
            // Cleared first, so a skipped or failed prefix leaves the postfix doing nothing.
            Populating = false;
            if (!Plugin.ShopEnabled.Value && !Special.AuditShop) return;
            if (!Plugin.IsHost) return;
            ShopManager shop = ShopManager.instance;
            if (shop == null) return;

            try
            {
                int id = shop.GetInstanceID();
                if (!saved.TryGetValue(id, out Originals orig))
                {
                    orig = new Originals
                    {
                        Items = shop.itemSpawnTargetAmount,
                        Upgrades = shop.itemUpgradesAmount,
                        Consumables = shop.itemConsumablesAmount,
                        HealthPacks = shop.itemHealthPacksAmount
                    };
                    saved[id] = orig;
                }
                // The Audit stock factor applies even when the shop setting is off. For example, 6
                // upgrades × 1.5 = 9.
                float f = (Plugin.ShopEnabled.Value ? Economy.ShopMult : 1f) * Special.ShopStock;

                shop.itemSpawnTargetAmount = Mathf.Max(0, Mathf.RoundToInt(orig.Items * f));
                shop.itemUpgradesAmount = Mathf.Max(0, Mathf.RoundToInt(orig.Upgrades * f));
                shop.itemHealthPacksAmount = Mathf.Max(0, Mathf.RoundToInt(orig.HealthPacks * f));
                shop.itemConsumablesAmount = Mathf.Max(0, Mathf.RoundToInt(orig.Consumables * f));

                // The postfix tops up in this order, so upgrades claim spare volumes before health
                // packs, crystals and items.
                targets = new List<(List<Item>, int, string)>
                {
                    (shop.potentialItemUpgrades, shop.itemUpgradesAmount, "upgrades"),
                    (shop.potentialItemHealthPacks, shop.itemHealthPacksAmount, "health packs"),
                    (shop.potentialItemConsumables, shop.itemConsumablesAmount, "crystals"),
                    (shop.potentialItems, shop.itemSpawnTargetAmount, "items")
                };
                foreach (var t in targets) Pad(t.list, t.target);

                volumes = new List<ItemVolume>(shop.itemVolumes);
                Used.Clear();
                Spawned.Clear();
                // Set only after everything above has succeeded.
                Populating = true;

                Plugin.Log.LogInfo($"[Shop] x{f:0.##}: {shop.itemSpawnTargetAmount} items, {shop.itemConsumablesAmount} crystals, " +
                    $"{shop.itemUpgradesAmount} upgrades, {shop.itemHealthPacksAmount} health packs, {volumes.Count} slots.");
            }
            catch (System.Exception e) { Plugin.Log.LogError("Bigger shop (prefix) failed: " + e); }
        }

        /// <summary>
        /// Pads a potential-item list up to the target with random copies of its own
        /// entries, then shuffles it.
        /// </summary>
        private static void Pad(List<Item> list, int target)
        {
            // An empty list is not padded, and the postfix skips it too.
            if (list == null || list.Count == 0) return;
            int n = list.Count;
            while (list.Count < target) list.Add(list[Random.Range(0, n)]);
            list.Shuffle();
        }

        /// <summary>
        /// After the game's own spawn pass, spawns what each list still owes into the
        /// item volumes that were left empty.
        /// </summary>
        private static void Postfix(PunManager __instance, object[] __args)
        {
            if (!Populating) return;
            // Cleared before the extra spawns, so the tracking patch does not count them as the
            // game's own.
            Populating = false;
            try
            {
                int placed = 0, over = 0;
                var free = new List<ItemVolume>(from v in volumes where v != null && !Used.Contains(v) select v);

                foreach (var need in targets)
                {
                    int have = Spawned.TryGetValue(need.list, out int n) ? n : 0;
                    // Zero or less when the game's pass already placed enough.
                    int left = need.target - have;
                    while (left > 0 && need.list.Count > 0)
                    {
                        // Out of volumes: the rest is counted as not fitting, and the later lists
                        // stop here as well.
                        if (free.Count == 0) { over += left; break; }
                        var v = free[free.Count - 1];
                        // A volume is used up whether or not the spawn succeeds. After a failed
                        // spawn, the next free volume is tried.
                        free.RemoveAt(free.Count - 1);
                        // The volume is retyped to match the last entry of the list.
                        v.itemVolume = need.list[need.list.Count - 1].itemVolume;
                        // The arguments are the volume, the list, 0, false for not secret, and the
                        // original first argument passed through.
                        if ((bool)SpawnShopItem.Invoke(__instance, new object[] { v, need.list, 0, false, __args[0] }))
                        {
                            placed++;
                            left--;
                        }
                    }
                }
                if (placed > 0 || over > 0)
                    Plugin.Log.LogInfo($"[Shop] Placed {placed} extra item(s) in spare slots" +
                        (over > 0 ? $", {over} didn't fit (shop is full)." : "."));
            }
            catch (System.Exception e) { Plugin.Log.LogError("Bigger shop (postfix) failed: " + e); }
        }
    }

    /// <summary>
    /// Records which volume the game's spawn pass filled and how many items each list
    /// has spawned, so the fill only tops up what is still missing.
    /// </summary>
    [HarmonyPatch(typeof(PunManager), "SpawnShopItem")]
    internal static class BiggerShopSpawnTrackPatch
    {
        private static void Postfix(bool __result, ItemVolume itemVolume, List<Item> itemList, bool isSecret)
        {
            // Only successful, non-secret spawns made during the game's own pass are counted.
            if (!BiggerShopPatch.Populating || !__result || isSecret) return;
            BiggerShopPatch.Used.Add(itemVolume);
            BiggerShopPatch.Spawned.TryGetValue(itemList, out int n);
            BiggerShopPatch.Spawned[itemList] = n + 1;
        }
    }
}

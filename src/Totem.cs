using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChaosParty;

/// <summary>
/// Totem of Undying: a player who carries the totem item is saved from death once. They come back
/// with Health, get Speed Boost levels that fade one at a time over Speed Duration, and for Shield
/// seconds a death is undone and damage is healed back. Host only.
/// </summary>
internal static class Totem
{
    private class Pop
    {
        public float At;
        public int Health;
        public int Given;
        public int Speed;
    }

    private static readonly AccessTools.FieldRef<ItemAttributes, string> instanceName =
        AccessTools.FieldRefAccess<ItemAttributes, string>("instanceName");

    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> deadSet =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");

    /// <summary>The players whose totem has popped this level, with what they still hold.</summary>
    private static readonly Dictionary<PlayerAvatar, Pop> pops = new Dictionary<PlayerAvatar, Pop>();

    /// <summary>The players whose last death the totem undid.</summary>
    private static readonly HashSet<PlayerAvatar> saving = new HashSet<PlayerAvatar>();

    internal static bool Saving(PlayerAvatar p) => p != null && saving.Contains(p);

    internal static void Reset()
    {
        pops.Clear();
        saving.Clear();
    }

    /// <summary>
    /// The first carried item whose name contains the Totem Item text, ignoring case, as
    /// Special.DuckItem matches it. A blank setting finds nothing.
    /// </summary>
    private static ItemAttributes Carried(PlayerAvatar p)
    {
        string want = Plugin.TotemItem.Value?.Trim();
        if (string.IsNullOrEmpty(want)) return null;
        return p.inventory.FirstOrDefault(a => a != null && a.item != null && a.item.itemName != null
            && a.item.itemName.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Called as a player dies. Inside a shield the death is undone for free; otherwise a carried
    /// totem is used up to undo it. Either way Saving(p) then tells the death hooks.
    /// </summary>
    internal static void Died(PlayerAvatar p)
    {
        saving.Remove(p);
        if (!Plugin.TotemEnabled.Value || p == null) return;

        if (pops.TryGetValue(p, out Pop pop) && Time.time - pop.At <= Plugin.TotemShield.Value)
        {
            Revive(p, pop.Health);
            saving.Add(p);
            Plugin.Log.LogInfo($"[Totem] Shield saved {Av.Name(p)}.");
            return;
        }

        ItemAttributes totem = Carried(p);
        if (totem == null) return;
        // One carried totem is used up: out of the inventory, the run's items and the world.
        p.inventory.Remove(totem);
        StatsManager.instance?.ItemRemove(instanceName(totem));
        UnityEngine.Object.Destroy(totem.gameObject);

        pop = new Pop { At = Time.time, Health = Plugin.TotemHeal.Value, Given = Mathf.Max(0, Plugin.TotemSpeed.Value) };
        pops[p] = pop;
        Revive(p, pop.Health);
        saving.Add(p);
        if (pop.Given > 0)
        {
            TempUpgrades.Add(SemiFunc.PlayerGetSteamID(p), "Speed", pop.Given);
            pop.Speed = pop.Given;
        }
        Upgrades.Flash(p);
        Announce.Truck($"<color=#ffe14d><b>{Av.Name(p)?.ToUpperInvariant()} CHEATED DEATH!</b></color>\nTheir {totem.item.itemName} saved them.");
        Plugin.Log.LogInfo($"[Totem] {totem.item.itemName} saved {Av.Name(p)}.");
    }

    private static void Revive(PlayerAvatar p, int health)
    {
        p.Revive();
        p.playerHealth.Heal(health - p.playerHealth.health);
    }

    /// <summary>
    /// Every frame: damage taken inside a shield is healed back, and the speed boost fades one
    /// level at a time so the last is gone Speed Duration seconds after the pop.
    /// </summary>
    internal static void Tick()
    {
        if (pops.Count == 0) return;
        foreach (var kv in pops.ToList())
        {
            PlayerAvatar p = kv.Key;
            Pop pop = kv.Value;
            if (p == null) { pops.Remove(p); continue; }
            float since = Time.time - pop.At;
            if (since <= Plugin.TotemShield.Value && !deadSet(p) && p.playerHealth.health < pop.Health)
                p.playerHealth.Heal(pop.Health - p.playerHealth.health);

            float duration = Plugin.TotemSpeedDuration.Value;
            int left = duration <= 0f ? 0 : Mathf.Clamp(Mathf.CeilToInt(pop.Given * (1f - since / duration)), 0, pop.Given);
            if (left < pop.Speed)
            {
                TempUpgrades.Remove(SemiFunc.PlayerGetSteamID(p), "Speed", pop.Speed - left);
                pop.Speed = left;
            }
        }
    }
}

/// <summary>
/// A player's death: the totem acts first, then No One Left Behind and the recap hear of it.
/// A call on a player who already lies dead is no new death, so it is ignored.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeath))]
internal static class TotemPlayerDeathPatch
{
    private static void Prefix(PlayerAvatar __instance, out bool __state) => __state = Totem.deadSet(__instance);

    private static void Postfix(PlayerAvatar __instance, bool __state)
    {
        // Only the host decides, only in a real level, and only for a player who was alive.
        if (__state || !Plugin.IsHost || !SemiFunc.RunIsLevel()) return;
        try { Totem.Died(__instance); }
        catch (Exception e) { Plugin.Log.LogError($"Totem death hook failed: {e}"); }
        // Each hook has its own try, so a failure in one doesn't stop the others.
        try { Special.PlayerDied(__instance); }
        catch (Exception e) { Plugin.Log.LogError($"Player death hook failed: {e}"); }
        try { Recap.PlayerDied(__instance); }
        catch (Exception e) { Plugin.Log.LogError($"Recap death hook failed: {e}"); }
    }
}

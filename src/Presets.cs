/*
 * Presets holds a lazily built list of four named presets, each storing values for some config
 * entries. Apply writes every covered entry, using the preset's value where it has one and the
 * entry's default otherwise. Matches compares the current values against those same wanted values.
 * Active returns the first preset in list order that matches. "Default" sets nothing, so it
 * matches only when every covered entry is at its default.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ChaosParty;

// Config presets — one click writes a whole block of server settings. Easy starts
// low-key, the others turn up the heat, and a preset that matches what is set is
// the active one.
internal static class Presets {
    static List<Preset> all;
    /// <summary>
    /// The list is built on first read, so the Plugin config entries it references must already be
    /// bound by then.
    /// </summary>
    internal static List<Preset> All => all ??= new List<Preset> {
        new Preset { Name = "Chill", Description = "Fewer, weaker monsters, a lower quota, a bigger shop and more upgrades."
            }.Set(Plugin.EnemyPerPlayer, 0.05f).Set(Plugin.HealthBase, 0.8f).Set(Plugin.HealthPerPlayer, 0.05f).Set(Plugin.HaulMultiplier, 0.8f)
            .Set(Plugin.SharedUpgradeCostPerPlayer, 1f).Set(Plugin.SharedUpgradeCostPerLevel, 0.05f).Set(Plugin.UnlimitedRerolls, true).Set(Plugin.ShopSize, 2f)
            .Set(Plugin.EventChance, 35).Set(Plugin.EventBoost, 4)
            .Set(Plugin.BonusPerExtraction, 2).Set(Plugin.BonusFullClear, 2).Set(Plugin.TotemHeal, 100),
        new Preset { Name = "Default", Description = "The standard ChaosParty setup." },
        new Preset { Name = "Chaos", Description = "An event every level, stronger boosts, more of everything."
            }.Set(Plugin.MapPerPlayer, 0.15f).Set(Plugin.EnemyPerPlayer, 0.15f).Set(Plugin.LootPerPlayer, 0.15f).Set(Plugin.HealthBase, 1.2f)
            .Set(Plugin.HaulMultiplier, 1.2f).Set(Plugin.UnlimitedRerolls, true).Set(Plugin.ShopSize, 2f)
            .Set(Plugin.EventChance, 100).Set(Plugin.EventBoost, 5).Set(Plugin.BonusFullClear, 2),
        new Preset { Name = "Nightmare", Description = "Tough monsters, a high quota, pricey upgrades, no totem."
            }.Set(Plugin.MapPerPlayer, 0.15f).Set(Plugin.EnemyPerPlayer, 0.25f).Set(Plugin.HealthBase, 1.5f).Set(Plugin.HealthPerPlayer, 0.15f)
            .Set(Plugin.HaulMultiplier, 1.5f).Set(Plugin.SharedUpgradeCostPerPlayer, 1.5f).Set(Plugin.SharedUpgradeCostPerLevel, 0.2f)
            .Set(Plugin.ShopEnabled, false).Set(Plugin.EventChance, 75)
            .Set(Plugin.BonusPerExtraction, 0).Set(Plugin.BonusFullClear, 1).Set(Plugin.TotemEnabled, false),
    };

    // Every entry a preset covers; what a preset does not set goes back to its default.
    static IEnumerable<ConfigEntryBase> Covered() => new ConfigEntryBase[] {
        Plugin.ScalingEnabled,
        Plugin.MapPerPlayer, Plugin.EnemyPerPlayer, Plugin.LootPerPlayer,
        Plugin.HealthEnabled, Plugin.HealthBase, Plugin.HealthPerPlayer,
        Plugin.HaulEnabled, Plugin.HaulMultiplier,
        Plugin.SharedUpgrades, Plugin.SharedUpgradeCostPerPlayer, Plugin.SharedUpgradeCostPerLevel, Plugin.FullReroll, Plugin.UnlimitedRerolls,
        Plugin.ShopEnabled, Plugin.ShopSize,
        Plugin.EventsEnabled, Plugin.EventChance, Plugin.EventBoost,
        Plugin.BonusEnabled, Plugin.BonusPerExtraction, Plugin.BonusFullClear,
        Plugin.TotemEnabled, Plugin.TotemHeal,
    };
    /// <summary>
    /// An entry the preset does not list falls back to its default; for example, Chill leaves
    /// MapPerPlayer at its default.
    /// </summary>
    static object Wanted(Preset p, ConfigEntryBase e)
        => p.Values.TryGetValue(e, out var v) ? v : e.DefaultValue;

    internal static void Apply(Preset p) {
        foreach (var e in Covered()) {
            // A null entry is skipped here and counts as matching in Matches.
            if (e == null) continue;
            // A failure on one entry is logged with its key, and the remaining entries are still
            // written.
            try { e.BoxedValue = Wanted(p, e); }
            catch (System.Exception x) { Plugin.Log.LogWarning($"[Preset] {e.Definition.Key}: {x.Message}"); }
        }
        Plugin.Log.LogInfo($"[Preset] Applied {p.Name}.");
    }
    internal static bool Matches(Preset p)
        => Covered().All(e => e == null || Same(e.BoxedValue, Wanted(p, e)));
    /// <summary>
    /// Returns null when no preset matches; if two presets match, the earlier one in All wins.
    /// </summary>
    internal static Preset Active() => All.FirstOrDefault(Matches);

    /// <summary>
    /// Floats count as equal within 0.005, so 0.1499 matches 0.15. Other types compare with Equals.
    /// </summary>
    static bool Same(object a, object b)
        => a is float x && b is float y ? Mathf.Abs(x - y) < 0.005f : Equals(a, b);
}

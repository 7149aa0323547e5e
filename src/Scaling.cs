using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChaosParty;

/// <summary>
/// Live player count scaling: turns the config knobs into multipliers. Up to
/// the base player count there is no change, each extra player adds
/// <c>perPlayer</c>, capped at <c>max</c>; an override above zero wins.
/// <para>
/// Loot is scaled by patching <c>ValuableDirector.SetupHost</c> (re-read per
/// level): every curve the director samples is scaled, and the total amount
/// with it.
/// </para>
/// </summary>
internal static class Scaling
{
    /// <summary>
    /// On only with the config switch on, on the host, and in a level.
    /// </summary>
    internal static bool Active => Plugin.ScalingEnabled.Value && Plugin.IsHost && SemiFunc.RunIsLevel();

    internal static float Multiplier(ConfigEntry<float> perPlayer, ConfigEntry<float> overrideValue, ConfigEntry<float> max)
    {
        // An override is returned as is. It is not clamped, so it can be below 1 or above max.
        if (overrideValue.Value > 0f) return overrideValue.Value;
        // For example, base 4, 7 players, perPlayer 0.25: 1 + 0.25 * 3 = 1.75. With 10 players it
        // is 2.5, clamped to a max of 2.
        int extra = Mathf.Max(0, Plugin.PlayerCount - Plugin.BasePlayers.Value);
        // A max below 1 is treated as 1, and the lower bound of 1 means a negative perPlayer can't
        // shrink anything.
        return Mathf.Clamp(1f + perPlayer.Value * extra, 1f, Mathf.Max(1f, max.Value));
    }

    internal static float Map => Multiplier(Plugin.MapPerPlayer, Plugin.MapOverride, Plugin.MapMax);
    internal static float Enemies => Multiplier(Plugin.EnemyPerPlayer, Plugin.EnemyOverride, Plugin.EnemyMax);
    internal static float Loot => Multiplier(Plugin.LootPerPlayer, Plugin.LootOverride, Plugin.LootMax);
}

/// <summary>Map size, scaled with the player count once scaling is on and with the level's events.</summary>
[HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.TileGeneration))]
internal static class MapSizePatch
{
    private static void Prefix(LevelGenerator __instance)
    {
        var size = Traverse.Create(__instance).Field("DebugLevelSize");

        // Events are rolled by whichever hook of the level reads them first.
        Events.Roll();
        // Event map size applies only on the host in a level; elsewhere it is 1. The value is
        // written every time, even when it is 1.
        float mult = (Scaling.Active ? Scaling.Map : 1f) * (Plugin.IsHost && SemiFunc.RunIsLevel() ? Events.Map : 1f);

        // The generator reads its size from here.
        size.SetValue(mult);

        if (!Mathf.Approximately(mult, 1f))
            Plugin.Log.LogInfo($"[Map] {Plugin.PlayerCount} players -> map size x{mult:0.##}");
    }
}

/// <summary>Enemy counts, scaled with the player count once scaling is on.</summary>
[HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.AmountSetup))]
internal static class EnemyAmountPatch
{
    private static readonly System.Reflection.MethodInfo PickEnemies =
        AccessTools.Method(typeof(EnemyDirector), "PickEnemies");

    private static void Postfix(EnemyDirector __instance)
    {
        if (!Plugin.IsHost || !SemiFunc.RunIsLevel()) return;

        // Events can change the enemy count too.
        Events.Roll();
        float mult = (Scaling.Active ? Scaling.Enemies : 1f) * Events.Enemies;
        // Counts only ever go up. An event value below 1 leaves the base game's counts as they
        // are.
        if (mult <= 1f) return;

        var t = Traverse.Create(__instance);
        int before = t.Field("totalAmount").GetValue<int>();

        int added = 0;
        added += AddTier(__instance, t, "amountCurve3Value", __instance.enemiesDifficulty3, mult);
        added += AddTier(__instance, t, "amountCurve2Value", __instance.enemiesDifficulty2, mult);
        added += AddTier(__instance, t, "amountCurve1Value", __instance.enemiesDifficulty1, mult);

        t.Field("totalAmount").SetValue(before + added);
        Plugin.Log.LogInfo($"[Enemies] {Plugin.PlayerCount} players -> x{mult:0.##}: {before} -> {before + added}");
    }

    /// <summary>Picks more enemies of one tier, from that tier's pool just like the base game would.</summary>
    private static int AddTier(EnemyDirector ed, Traverse t, string field, System.Collections.Generic.List<EnemySetup> tier, float mult)
    {
        // A tier with no enemies adds nothing, so the count isn't raised for enemies that can't be
        // picked.
        if (tier == null || tier.Count == 0) return 0;
        int baseValue = t.Field(field).GetValue<int>();
        // For example, base 2 and mult 1.6 give round(3.2) = 3, so extra is 1. A base of 0 never
        // gains any.
        int extra = Mathf.RoundToInt(baseValue * mult) - baseValue;
        if (extra <= 0) return 0;

        // The base game's private picker runs once per extra enemy, on that tier's list.
        for (int i = 0; i < extra; i++) PickEnemies.Invoke(ed, new object[] { tier });
        // The tier's count is kept in step with what was picked, and totalAmount gets the same
        // total in the Postfix.
        t.Field(field).SetValue(baseValue + extra);
        return extra;
    }
}

/// <summary>Loot, scaled with the player count once scaling is on.</summary>
[HarmonyPatch(typeof(ValuableDirector), nameof(ValuableDirector.SetupHost))]
internal static class LootPatch
{
    /// <summary>Every curve in ValuableDirector worth scaling ("MaxAmountCurve" and "totalMaxValueCurve").</summary>
    private static readonly System.Reflection.FieldInfo[] CurveFields =
        AccessTools.GetDeclaredFields(typeof(ValuableDirector))
            .Where(f => f.FieldType == typeof(AnimationCurve)
                        && (f.Name.Contains("MaxAmountCurve") || f.Name.StartsWith("totalMaxValueCurve")))
            .ToArray();

    private static readonly System.Reflection.FieldInfo TotalMaxAmount =
        AccessTools.Field(typeof(ValuableDirector), "totalMaxAmount");

    private class Originals
    {
        public int TotalMaxAmount;
        public readonly System.Collections.Generic.Dictionary<System.Reflection.FieldInfo, AnimationCurve> Curves
            = new System.Collections.Generic.Dictionary<System.Reflection.FieldInfo, AnimationCurve>();
    }

    // Originals are stashed per instance so the multiplier is applied to
    // the base curves every time, never compounded on an already scaled one.
    private static readonly System.Collections.Generic.Dictionary<int, Originals> Saved =
        new System.Collections.Generic.Dictionary<int, Originals>();

    private static void Prefix(ValuableDirector __instance)
    {
        // A prefix, so the curves are set before SetupHost reads them.
        if (!Plugin.IsHost || !SemiFunc.RunIsLevel()) return;

        // Keyed by instance id, not reference, so a destroyed director isn't kept alive.
        int key = __instance.GetInstanceID();
        // The first call for an instance records its base values; every later call scales from
        // those.
        if (!Saved.TryGetValue(key, out var originals))
        {
            originals = new Originals();
            foreach (var f in CurveFields) originals.Curves[f] = f.GetValue(__instance) as AnimationCurve;
            originals.TotalMaxAmount = (int)TotalMaxAmount.GetValue(__instance);
            Saved[key] = originals;
        }

        // Events can scale loot too; it stacks with the scaling.
        Events.Roll();
        float mult = (Plugin.ScalingEnabled.Value ? Scaling.Loot : 1f) * Events.Loot;

        // Always built from the originals, so a multiplier of 1 puts the base curves back.
        foreach (var kv in originals.Curves)
            kv.Key.SetValue(__instance, Scale(kv.Value, mult));
        // For example, a base of 20 at x1.5 gives 30, rounded to the nearest whole number.
        TotalMaxAmount.SetValue(__instance, Mathf.RoundToInt(originals.TotalMaxAmount * mult));

        if (!Mathf.Approximately(mult, 1f))
            Plugin.Log.LogInfo($"[Loot] {Plugin.PlayerCount} players -> x{mult:0.##} ({CurveFields.Length} curves scaled)");
    }

    private static AnimationCurve Scale(AnimationCurve src, float mult)
    {
        // At 1 the stored curve itself is returned, and it is never changed.
        if (src == null || Mathf.Approximately(mult, 1f)) return src;

        // Unity's keys returns a copy, and Keyframe is a struct, so editing the array leaves src
        // untouched.
        var keys = src.keys;
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i].value *= mult;
            keys[i].inTangent *= mult;
            // Tangents are scaled along with values, so every point between keys scales by the
            // same factor and the shape holds.
            keys[i].outTangent *= mult;
        }
        // A new curve, so the stored original isn't altered. The wrap modes are copied over
        // because the constructor uses its defaults.
        return new AnimationCurve(keys) { preWrapMode = src.preWrapMode, postWrapMode = src.postWrapMode };
    }
}

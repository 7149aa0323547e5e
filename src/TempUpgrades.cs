using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChaosParty;

/// <summary>
/// Upgrades that wear off. Every add goes through the game's own commands, so
/// gameplay only ever sees normal stats; all that's recorded here is what each
/// one owes back. Saving hides them (<see cref="TempUpgradesSavePatch"/>) and
/// resetting, loading or creating a save forgets them
/// (<see cref="TempUpgradesForgetPatch"/>), so the file only carries what the
/// players had without them.
/// </summary>
internal static class TempUpgrades
{
    /// <summary>
    /// Maps (steamID, upgrade) to how much is owed back. Add and Remove store only positive values.
    /// </summary>
    private static readonly Dictionary<(string, string), int> active = new Dictionary<(string, string), int>();

    /// <summary>Every player's stat sheets: <c>playerUpgrade{Name}</c> dictionaries, keyed by steamID.</summary>
    private static readonly AccessTools.FieldRef<StatsManager, SortedDictionary<string, Dictionary<string, int>>> allStats =
        AccessTools.FieldRefAccess<StatsManager, SortedDictionary<string, Dictionary<string, int>>>("dictionaryOfDictionaries");

    /// <summary>Values hidden by <see cref="HideForSave"/>, handed back once the save is written.</summary>
    private static readonly List<(Dictionary<string, int> stat, string sid, int amount)> hidden = new List<(Dictionary<string, int>, string, int)>();

    internal static void Add(string steamID, string upgrade, int amount)
    {
        // Zero or negative amounts are ignored; taking back goes through Remove.
        if (amount <= 0 || string.IsNullOrEmpty(steamID)) return;

        // Only stats with a sheet can be given and taken back.
        var stats = Stats(upgrade);
        if (stats == null) { Plugin.Log.LogWarning($"[Temp] Unknown upgrade '{upgrade}', not giving it."); return; }

        int before = stats.TryGetValue(steamID, out int b) ? b : 0;
        Upgrades.Give(steamID, upgrade, amount);

        // What we owe back is only what got through, so a stat that hit its
        // cap won't lose points that were already there.
        int after = stats.TryGetValue(steamID, out int a) ? a : 0;
        // For example, before 3, amount 2, and the cap leaves 4: got is 1, so only 1 is owed back.
        // The clamp keeps what is owed between 0 and amount even if the sheet changed some other
        // way.
        int got = Mathf.Clamp(after - before, 0, amount);
        if (got <= 0) return;

        active.TryGetValue((steamID, upgrade), out int e);
        // Adds to anything already owed for the same player and stat.
        active[(steamID, upgrade)] = e + got;
    }

    /// <summary>Takes back up to <paramref name="amount"/> of what was given.</summary>
    internal static void Remove(string steamID, string upgrade, int amount)
    {
        if (!active.TryGetValue((steamID, upgrade), out int held) || held <= 0) return;
        int n = Mathf.Min(held, amount);
        Take(steamID, upgrade, n);
        // The entry is dropped at zero, so active only holds what is still owed.
        if (held - n <= 0) active.Remove((steamID, upgrade)); else active[(steamID, upgrade)] = held - n;
    }

    internal static void RevertAll(string reason)
    {
        if (active.Count == 0) return;
        foreach (var kv in active.ToList()) if (kv.Value > 0) Take(kv.Key.Item1, kv.Key.Item2, kv.Value);
        // The count is read before the Clear below, so it reports what was reverted.
        Plugin.Log.LogInfo($"[Temp] Reverted {active.Count} temporary upgrade(s) ({reason}).");
        active.Clear();
    }

    /// <summary>
    /// Drops what is owed without taking any stats back. It is used where the sheets are about to
    /// be rebuilt from the file.
    /// </summary>
    internal static void Forget(string reason)
    {
        if (active.Count == 0) return;
        Plugin.Log.LogInfo($"[Temp] Forgot {active.Count} temporary upgrade(s) ({reason}).");
        active.Clear();
    }

    /// <summary>
    /// Removes the temporary values from the stat sheets in memory, for the
    /// save to write, and remembers them so they can be handed back.
    /// </summary>
    internal static void HideForSave()
    {
        // If this throws partway, hidden keeps what was already taken, and the save patch's
        // finalizer hands that back.
        hidden.Clear();
        foreach (var kv in active)
        {
            var stats = Stats(kv.Key.Item2);
            if (stats == null || !stats.TryGetValue(kv.Key.Item1, out int current)) continue;
            // At most the current value is hidden, so the sheet never goes below zero. For
            // example, owed 3 with current 2: 2 is hidden, and 0 is saved.
            int n = Mathf.Min(kv.Value, current);
            if (n <= 0) continue;
            // This writes straight to the sheet, not through Give, so no command or RPC goes out.
            stats[kv.Key.Item1] = current - n;
            hidden.Add((stats, kv.Key.Item1, n));
        }
        if (hidden.Count > 0) Plugin.Log.LogInfo($"[Temp] Kept {hidden.Count} temporary upgrade(s) out of the save.");
    }

    /// <summary>Hands back what <see cref="HideForSave"/> took.</summary>
    internal static void RestoreAfterSave()
    {
        foreach (var h in hidden)
        {
            h.stat.TryGetValue(h.sid, out int cur);
            // Adds back onto whatever the sheet holds now instead of overwriting it. A missing
            // entry counts from 0.
            h.stat[h.sid] = cur + h.amount;
        }
        hidden.Clear();
    }

    /// <summary>The shared sheet for one upgrade, or null if there is none.</summary>
    private static Dictionary<string, int> Stats(string upgrade)
    {
        if (StatsManager.instance == null) return null;
        var all = allStats(StatsManager.instance);
        // The key is the stat name with a prefix, e.g. "Health" gives "playerUpgradeHealth".
        return all != null && all.TryGetValue("playerUpgrade" + upgrade, out var stats) ? stats : null;
    }

    private static void Take(string steamID, string upgrade, int n)
    {
        var stats = Stats(upgrade);
        if (stats == null || !stats.TryGetValue(steamID, out int cur)) return;
        // Never takes more than the sheet holds.
        n = Mathf.Min(n, cur);
        if (n <= 0) return;
        // A live avatar gets the command, so its stats catch up too.
        if (SemiFunc.PlayerAvatarGetFromSteamID(steamID) != null) Upgrades.Give(steamID, upgrade, -n);
        else stats[steamID] = cur - n;
    }
}

/// <summary>
/// Resetting the stats, loading a game or creating a save file starts from
/// the file's values, so temporary upgrades are forgotten there.
/// </summary>
[HarmonyPatch]
internal static class TempUpgradesForgetPatch
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(StatsManager), nameof(StatsManager.ResetAllStats));
        yield return AccessTools.Method(typeof(StatsManager), nameof(StatsManager.LoadGame));
        yield return AccessTools.Method(typeof(StatsManager), nameof(StatsManager.SaveFileCreate));
    }

    /// <summary>
    /// Runs before the original method, so what is owed is dropped before the sheets are reset or
    /// reloaded. The method's name is logged as the reason.
    /// </summary>
    private static void Prefix(System.Reflection.MethodBase __originalMethod) => TempUpgrades.Forget(__originalMethod.Name);
}

/// <summary>
/// Hides temporary upgrades while <c>StatsManager.SaveGame</c> writes the file
/// and hands them back when it returns, so gameplay keeps the temporary
/// upgrades and only the file stops carrying them.
/// </summary>
[HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveGame))]
internal static class TempUpgradesSavePatch
{
    private static void Prefix()
    {
        try { TempUpgrades.HideForSave(); }
        catch (Exception e) { Plugin.Log.LogError("Hiding temporary upgrades from the save failed: " + e); }
    }

    /// <summary>
    /// A Harmony finalizer runs even when SaveGame throws, so hidden values always come back.
    /// </summary>
    private static void Finalizer() => TempUpgrades.RestoreAfterSave();
}

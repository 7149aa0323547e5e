using HarmonyLib;
using UnityEngine;

namespace ChaosParty
{
    /// <summary>
    /// Flags the time spent inside StartRoundRPC, so the haul goal is not
    /// scaled a second time when the round start arrives over the network.
    /// </summary>
    [HarmonyPatch(typeof(RoundDirector), "StartRoundRPC")]
    internal static class StartRoundRpcPatch
    {
        internal static bool InRpc;
        private static void Prefix() { InRpc = true; }
        /// <summary>
        /// A finalizer runs even if StartRoundRPC throws, so InRpc cannot stay stuck at true.
        /// </summary>
        private static void Finalizer() { InRpc = false; }
    }

    /// <summary>
    /// Scales the level's haul goal on the host by the haul multiplier and the
    /// current event.
    /// </summary>
    [HarmonyPatch(typeof(RoundDirector), "StartRoundLogic")]
    internal static class HaulGoalPatch
    {
        private static void Prefix(ref int value)
        {
            // Calls made from inside StartRoundRPC are skipped. The goal is only scaled on the
            // host's direct call.
            if (StartRoundRpcPatch.InRpc || !Plugin.IsHost || !SemiFunc.RunIsLevel()) return;
            // The config and event factors multiply. A HaulMult of 1.2 with Taxman's Mercy at 0.75
            // gives 0.9.
            float f = (Plugin.HaulEnabled.Value ? Economy.HaulMult : 1f) * Events.Haul;
            if (Mathf.Approximately(f, 1f)) return;
            int before = value;
            // 1000 × 1.3 = 1300. The floor of 1 keeps a tiny factor from making the goal 0.
            value = Mathf.Max(1, Mathf.RoundToInt(value * f));
            Plugin.Log.LogInfo($"[Haul] Goal {before} -> {value} (x{f:0.##})");
        }
    }

    /// <summary>
    /// Bonus upgrades for every finished extraction point.
    /// </summary>
    [HarmonyPatch(typeof(RoundDirector), "ExtractionCompleted")]
    internal static class ExtractionCompletedPatch
    {
        private static void Postfix()
        {
            if (!Plugin.IsHost || !SemiFunc.RunIsLevel()) return;
            // Gets 0 when bonuses are off. Special may still turn that into a positive count.
            int n = Special.BonusCount(Plugin.BonusEnabled.Value ? Plugin.BonusPerExtraction.Value : 0);
            ExtractionBonus.Grant(n, Events.Is(Events.Kind.DoubleOrNothing) ? "DOUBLE BONUS!" : "EXTRACTION BONUS!");
            // The bonus is granted first, so a failing special hook still leaves the bonus given.
            try
            {
                Special.ExtractionDone();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Extraction hook failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(RoundDirector), "ExtractionCompletedAllRPC")]
    internal static class ExtractionCompletedAllPatch
    {
        private static void Postfix(RoundDirector __instance)
        {
            if (!Plugin.IsHost || !SemiFunc.RunIsLevel()) return;
            // Each hook has its own try, so one failing does not skip the other or the full-clear
            // bonus.
            ExtractionBonus.FullClear(__instance);
            try
            {
                Special.AllExtractionsDone();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("All extractions hook failed: " + e);
            }
            try
            {
                Recap.AllExtractionsDone();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Recap failed: " + e);
            }
        }
    }
}

/*
 * Works out one multiplier for enemy health from the player count, the config and the current
 * event. On the host, while a level runs, that multiplier is applied to the current health of each
 * enemy as it spawns.
 */
using HarmonyLib;
using UnityEngine;

namespace ChaosParty
{
    internal static class EnemyHealthScaling
    {
        internal static float Multiplier
        {
            get
            {
                float m = 1f;
                if (Plugin.HealthEnabled.Value)
                {
                    int extra = Mathf.Max(0, Plugin.PlayerCount - Plugin.BasePlayers.Value);
                    // Example: with base 1, 0.25 per player, 4 base players and 6 in the game,
                    // extra is 2 and m = 1 × (1 + 0.5) = 1.5. The clamp then holds m between 0.1
                    // and the configured maximum, and a maximum set below 0.1 is raised to 0.1.
                    m = Plugin.HealthBase.Value * (1f + Plugin.HealthPerPlayer.Value * extra);
                    m = Mathf.Clamp(m, 0.1f, Mathf.Max(0.1f, Plugin.HealthMax.Value));
                }
                return m * Events.EnemyHealth;
            }
        }
    }

    /// <summary>
    /// Scales enemy health when the enemy spawns. Only the instance's current
    /// health is changed, never the shared enemy data.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "OnSpawn")]
    internal static class EnemyHealthSpawnPatch
    {
        private static void Postfix(EnemyHealth __instance)
        {
            if (!Plugin.IsHost || !SemiFunc.RunIsLevel()) return;
            float m = EnemyHealthScaling.Multiplier * Special.SpawnHealth(__instance);
            if (Mathf.Approximately(m, 1f)) return;
            Traverse hc = Traverse.Create(__instance).Field("healthCurrent");
            int before = __instance.health;
            // A 100-health enemy at x1.5 becomes 150, and the floor of 1 stops a very small
            // multiplier from rounding it to 0.
            int after = Mathf.Max(1, Mathf.RoundToInt(before * m));
            hc.SetValue(after);
            Plugin.Log.LogInfo($"[EnemyHealth] {__instance.name}: {before} -> {after} (x{m:0.##})");
        }
    }
}

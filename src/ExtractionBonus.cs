/*
 * Grants random upgrades to every player currently in the game. They either share one set rolled
 * once or each get their own rolls, and each player is then flashed and the grant is posted to the
 * truck screen and the log. FullClear wraps Grant with a guard keyed on the round director's
 * instance ID, so repeated calls for the same director pay the completion bonus only once.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChaosParty
{
    /// <summary>
    /// Hands out bonus upgrades to every player in the game.
    /// </summary>
    internal static class ExtractionBonus
    {
        /// <summary>Hands out random upgrades, either the same set for everyone or each to their own.</summary>
        internal static void Grant(int count, string why)
        {
            // Zero or negative counts grant nothing and post no message.
            if (count <= 0) return;
            var players = Upgrades.Players().ToList();
            if (players.Count == 0) return;

            if (Plugin.BonusSameForAll.Value)
            {
                // One tally for everyone: with count 3 and draws Speed, Speed, Health, each player
                // gets +2 Speed and +1 Health, and the message reads "+2 Speed, +1 Health" in the
                // names that Pretty gives.
                var drew = new Dictionary<string, int>();
                for (int i = 0; i < count; i++)
                {
                    string id = Upgrades.PickRandom();
                    drew.TryGetValue(id, out int have);
                    drew[id] = have + 1;
                }
                foreach (PlayerAvatar p in players)
                {
                    string sid = SemiFunc.PlayerGetSteamID(p);
                    foreach (var kv in drew) Upgrades.Give(sid, kv.Key, kv.Value);
                    Upgrades.Flash(p);
                }
                string line = string.Join(", ", drew.Select(kv => $"+{kv.Value} {Upgrades.Pretty(kv.Key)}"));
                Announce.Truck($"<color=#3dff6e><b>{why}</b></color>\nEveryone got {line}.");
                Plugin.Log.LogInfo($"[Bonus] {why}: everyone got {line}");
            }
            else
            {
                foreach (PlayerAvatar p in players)
                {
                    string sid = SemiFunc.PlayerGetSteamID(p);
                    // Each player draws separately, so players can end up with different upgrades;
                    // the message therefore gives only the count.
                    for (int i = 0; i < count; i++) Upgrades.Give(sid, Upgrades.PickRandom(), 1);
                    Upgrades.Flash(p);
                }
                Announce.Truck($"<color=#3dff6e><b>{why}</b></color>\nEveryone got {count} random upgrade(s).");
                Plugin.Log.LogInfo($"[Bonus] {why}: {count} random upgrade(s) each for {players.Count} player(s)");
            }
        }

        /// <summary>The round director the full-clear bonus was last granted for.</summary>
        private static int fullClearFor = int.MinValue;

        /// <summary>
        /// Everything done: the completion bonus, once per round director.
        /// </summary>
        internal static void FullClear(RoundDirector rd)
        {
            // Only the most recent director is remembered, so a second call for the same round is
            // ignored.
            int id = rd.GetInstanceID();
            if (id == fullClearFor) return;
            fullClearFor = id;
            // With the bonus turned off, the base count of 0 still goes through
            // Special.BonusCount, so an event can still produce a grant.
            Grant(Special.BonusCount(Plugin.BonusEnabled.Value ? Plugin.BonusFullClear.Value : 0),
                Events.Is(Events.Kind.DoubleOrNothing) ? "ALL EXTRACTIONS DONE! (DOUBLE)" : "ALL EXTRACTIONS DONE!");
        }
    }
}

/*
 * Checks the extraction bonus by snapshotting every player's levels across the random upgrade pool
 * before the extractions and comparing them afterwards. Sheets gives one row per player, in
 * PlayerList order, with one column per upgrade. Gained subtracts an earlier snapshot cell by
 * cell, so both snapshots must cover the same players and the same upgrade list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class BonusTests
{
    // Each player's upgrade levels, by upgrade.
    private static List<int[]> Sheets() => GameDirector.instance.PlayerList
        .Select(p => Upgrades.Random.Select(u => StatsManager.instance.Upgrade(u).GetValueOrDefault(p.steamID)).ToArray()).ToList();

    private static List<int[]> Gained(List<int[]> before) => Sheets().Select((s, i) => s.Select((v, j) => v - before[i][j]).ToArray()).ToList();

    [Fact]
    public void EachExtractionAndTheFullClearGiveEveryoneTheSameUpgrades()
    {
        Host.Level(setup: () => Plugin.BonusPerExtraction.Value = 2);
        var before = Sheets();
        Host.ExtractAll(Host.Player(0));
        RoundDirector.instance.ExtractionCompletedAllRPC();
        Frames.Run(10f);

        var gained = Gained(before);
        // Two per extraction plus one for the full clear: with 3 extraction points each player
        // gains 2 × 3 + 1 = 7.
        Assert.All(gained, g => Assert.Equal(2 * RoundDirector.instance.extractionPoints + 1, g.Sum()));
        Assert.All(gained, g => Assert.Equal(gained[0], g));
        Assert.Contains("<b>EXTRACTION BONUS!</b></color>\nEveryone got +", Host.Log.ToString());
        Assert.Contains("<b>ALL EXTRACTIONS DONE!</b></color>\nEveryone got +1 ", Host.Log.ToString());
    }

    [Fact]
    public void WithoutSameForEveryoneEachPlayerDrawsTheirOwn()
    {
        Host.Level(setup: () => { Plugin.BonusSameForAll.Value = false; Plugin.BonusPerExtraction.Value = 3; Plugin.BonusFullClear.Value = 0; });
        var before = Sheets();
        Host.ExtractAll(Host.Player(0));
        Frames.Run(10f);

        var gained = Gained(before);
        Assert.All(gained, g => Assert.Equal(3 * RoundDirector.instance.extractionPoints, g.Sum()));
        Assert.Contains(gained, g => !g.SequenceEqual(gained[0]));
        Assert.Contains("Everyone got 3 random upgrade(s).", Host.Log.ToString());
        Assert.DoesNotContain("ALL EXTRACTIONS DONE!", Host.Log.ToString());
    }
}

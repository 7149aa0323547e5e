/*
 * Tests how party size scales the level: map size, module count, enemy count, loot amounts, enemy
 * health and the haul goal. Each extra player above the base count adds a per-player step. Map
 * size is capped by a max, an override replaces the computed loot multiplier, and event
 * multipliers stack on top. Each test builds a level with Host.Level at a given player count and
 * reads the scaled values from the game's directors. StartRoundLogic calls the private round
 * method by reflection so the host-side haul scaling can be run directly.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class ScalingTests
{
    private static int Modules() => Object.FindObjectsByType<Module>(FindObjectsSortMode.None).Length;

    private static void StartRoundLogic(int value) =>
        typeof(RoundDirector).GetMethod("StartRoundLogic", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(RoundDirector.instance, new object[] { value });

    [Fact]
    public void PartyScalingAndTheEventGrowTheMapEnemiesAndLoot()
    {
        // 8 players, 4 above the base: x1.4 each; Treasure Hunt adds map x1.4 and loot x1.5.
        Host.Level(8, () => Host.Only("Treasure Hunt"));

        // Two factors of 1.4 multiply to 1.96.
        Assert.Equal(1.96f, LevelGenerator.Instance.DebugLevelSize, 3);
        // Twelve modules, against six when scaling is off.
        Assert.Equal(12, Modules());
        EnemyDirector ed = EnemyDirector.instance;
        Assert.Equal(3, ed.amountCurve1Value);
        Assert.Equal(4, ed.totalAmount);
        Assert.Equal(4, ed.enemiesSpawned.Count);
        ValuableDirector vd = ValuableDirector.instance;
        // The base of 20 times 1.4 times 1.5 gives 42; the same x2.1 shows in the small-item curve
        // and the total-value curve.
        Assert.Equal(42, vd.totalMaxAmount);
        Assert.Equal(12.6f, vd.smallMaxAmountCurve.Evaluate(0f), 3);
        Assert.Equal(42000f, vd.totalMaxValueCurve1.Evaluate(0f), 1);
        Assert.Equal(17, vd.valuableList.Count);
    }

    [Fact]
    public void TheMaxCapsAnOverrideWinsEnemiesNeverDropAndLootNeverCompounds()
    {
        // 12 players, with the map capped at 1.5 and enemies and loot overridden to 0.5.
        Host.Level(12, () =>
        {
            Plugin.MapMax.Value = 1.5f;
            Plugin.EnemyOverride.Value = 0.5f;
            Plugin.LootOverride.Value = 0.5f;
        });
        // 1 + 0.1 x 8 = 1.8, capped at 1.5.
        Assert.Equal(1.5f, LevelGenerator.Instance.DebugLevelSize);
        // An override of 0.5 still leaves 3 enemies, the same as the base level, so enemy count
        // never falls.
        Assert.Equal(3, EnemyDirector.instance.totalAmount);
        ValuableDirector vd = ValuableDirector.instance;
        // The loot override of 0.5 replaces the computed multiplier, so the base 20 becomes 10.
        Assert.Equal(10, vd.totalMaxAmount);
        // Running setup again still gives 10, so the multiplier is not applied on top of an
        // already scaled value.
        vd.SetupHost();
        Assert.Equal(10, vd.totalMaxAmount);
        Assert.Equal(3f, vd.smallMaxAmountCurve.Evaluate(0f), 3);

        // At the base player count, or with scaling off, nothing changes.
        Host.Level(4);
        Assert.Equal(1f, LevelGenerator.Instance.DebugLevelSize);
        Assert.Equal(3, EnemyDirector.instance.totalAmount);
        Assert.Equal(20, ValuableDirector.instance.totalMaxAmount);
        // With scaling off at 12 players, every value matches the base level.
        Host.Level(12, () => Plugin.ScalingEnabled.Value = false);
        Assert.Equal(6, Modules());
        Assert.Equal(3, EnemyDirector.instance.totalAmount);
        Assert.Equal(20, ValuableDirector.instance.totalMaxAmount);
    }

    [Fact]
    public void EnemiesSpawnWithHealthScaledByTheSettingsAndTheEvent()
    {
        // 6 players: 1 + 0.1 x 2 = 1.2; Juggernauts doubles it.
        Host.Level(6, () => Host.Only("Juggernauts"));
        Assert.Equal(3, EnemyDirector.instance.enemiesSpawned.Count);
        // 1.2 times the Juggernauts x2 gives 2.4, applied to each enemy's base health and rounded.
        Assert.All(EnemyDirector.instance.enemiesSpawned, p => Assert.Equal(Mathf.RoundToInt(p.Enemy.Health.health * 2.4f), p.Enemy.Health.healthCurrent));
    }

    [Fact]
    public void HealthIsCappedByMaxButNotTheBossAndOffLeavesOnlyTheEvents()
    {
        // The Boss event, with per-player health capped at 1.1 instead of the computed 1.2.
        Host.Level(6, () => { Host.Only(Events.Kind.Boss); Plugin.HealthMax.Value = 1.1f; });
        // The wait gives the Boss event time to take effect before the enemies are respawned.
        Frames.Run(6f);
        var parents = EnemyDirector.instance.enemiesSpawned;
        foreach (EnemyParent p in parents) p.Spawn();
        int Boosted(float m) => parents.Count(p => p.Enemy.Health.healthCurrent == Mathf.RoundToInt(p.Enemy.Health.health * m));
        // One enemy is the boss at 1.1 times 5; the rest have only the capped 1.1.
        Assert.Equal(1, Boosted(5.5f));
        Assert.Equal(parents.Count - 1, Boosted(1.1f));

        // With health scaling off only the event's x5 is left, and other enemies spawn at their
        // base health.
        Plugin.HealthEnabled.Value = false;
        foreach (EnemyParent p in parents) p.Spawn();
        Assert.Equal(1, Boosted(5f));
        Assert.Equal(parents.Count - 1, Boosted(1f));
    }

    [Fact]
    public void TheHaulGoalIsScaledOnTheHostButNotInsideStartRoundRpc()
    {
        // 1.5 x (1 + 0.25 x 2) = 2.25, and Taxman's Mercy x0.75.
        Host.Level(6, () =>
        {
            Host.Only("Taxman's Mercy");
            Plugin.HaulMultiplier.Value = 1.5f;
            Plugin.HaulPerPlayer.Value = 0.25f;
        });
        RoundDirector rd = RoundDirector.instance;
        // The scaled factor 2.25 times Taxman's 0.75 gives 1.6875, applied to the half-max goal
        // already rounded.
        Assert.Equal(Mathf.RoundToInt(Mathf.RoundToInt(rd.haulGoalMax * 0.5f) * 1.6875f), rd.haulGoal);

        // The RPC path takes the sent goal as it is, so clients do not scale it again.
        rd.StartRoundRPC(1000);
        Assert.Equal(1000, rd.haulGoal);
        StartRoundLogic(1000);
        // 1000 times 1.6875 is 1687.5, rounded to 1688.
        Assert.Equal(1688, rd.haulGoal);
        Plugin.HaulEnabled.Value = false;
        StartRoundLogic(1000);
        // With haul scaling off only Taxman's x0.75 remains.
        Assert.Equal(750, rd.haulGoal);
    }
}

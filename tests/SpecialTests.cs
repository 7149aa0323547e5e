/*
 * Exercises each special event in a simulated level. Play builds a level that can draw only the
 * chosen event, then steps frames until its banner is logged. Each test then acts through the
 * host, the directors and the stats, and checks the effects on upgrade levels, item values, haul
 * goals, currency and the shared log. Two helpers are shared. Kill has a given player strike a
 * monster until it dies. Upgraded sums a player's levels over the random-upgrade list, so a payout
 * shows as a difference between two readings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class SpecialTests
{
    // Plays into a level with only this event, then runs frames until it has started.
    internal static void Play(Events.Kind kind, Action setup = null, Action beforeStart = null)
    {
        // The event restriction runs first and the caller's own setup second, both inside the
        // level's setup, so config changes such as disabling health scaling are in place before
        // the level begins.
        Host.Level(setup: () => { Host.Only(kind); setup?.Invoke(); });
        // Runs after the level is built but before any frame is stepped, which lets tests record
        // values such as currency, dollar values or the haul maximum before the event changes
        // them.
        beforeStart?.Invoke();
        // Stops at 100 frames even if no line tagged "[Banner] " appears, so a missing banner
        // shows up as a failed assertion later rather than a hang.
        for (int i = 0; i < 100 && !Host.Log.ToString().Contains("[Banner] "); i++) Frames.Step();
    }

    // The player's weapon hits the monster until it dies.
    internal static void Kill(EnemyParent enemy, PlayerAvatar by)
    {
        // Because the new HurtCollider is credited to the given player, the kill counts as theirs.
        var weapon = new GameObject("Weapon").AddComponent<HurtCollider>();
        weapon.playerCausingHurt = by;
        while (!enemy.Enemy.Health.dead) weapon.EnemyHurt(enemy.Enemy);
    }

    // Every upgrade level the player has.
    internal static int Upgraded(PlayerAvatar p) => Upgrades.Random.Sum(u => StatsManager.instance.Upgrade(u).GetValueOrDefault(p.steamID));

    /// <summary>
    /// Rebuilt from the host log on each access, so it includes lines written since the last read.
    /// </summary>
    private static string Log => Host.Log.ToString();

    [Fact]
    public void BountyPaysEveryoneAnUpgradePerKillUpToFive()
    {
        Play(Events.Kind.Bounty);
        // Tops the level up to six monsters, one more than the five kills the bounty pays for, so
        // the cap is reached and passed.
        var enemies = EnemyDirector.instance.enemiesSpawned.ToList();
        while (enemies.Count < 6) enemies.Add(EnemyParent.Create(EnemyDirector.instance.enemiesDifficulty1[0], Vector3.zero));
        enemies.ForEach(e => e.Spawn());
        // Player 3 kills nothing, so a gain for them shows that the bounty pays everyone and not
        // only the killer.
        int before = Upgraded(Host.Player(3));

        enemies.ForEach(e => Kill(e, Host.Player(1)));

        // Six kills yield only five levels, so a player at 12 ends at 17, not 18.
        Assert.Equal(before + 5, Upgraded(Host.Player(3)));
        Assert.Contains("BOUNTY 5/5", Log);
    }

    [Fact]
    public void TheBossHasFiveTimesItsHealthNowOrWhenItSpawnsAndItsDeathPaysTwo()
    {
        // With enemy health scaling off, the boss is the only monster whose health is multiplied.
        Play(Events.Kind.Boss, () => Plugin.HealthEnabled.Value = false);
        var enemies = EnemyDirector.instance.enemiesSpawned;
        // Single fails if no monster or several monsters have five times their base health.
        EnemyParent boss = enemies.Single(e => e.Enemy.Health.healthCurrent == 5 * e.Enemy.Health.health);
        int before = Upgraded(Host.Player(2));
        foreach (EnemyParent e in enemies.Where(e => e != boss)) Kill(e, Host.Player(1));
        // Ordinary kills must leave player 2 unchanged.
        Assert.Equal(before, Upgraded(Host.Player(2)));
        Kill(boss, Host.Player(1));
        // The boss's death pays two levels even to a player who did not kill it.
        Assert.Equal(before + 2, Upgraded(Host.Player(2)));
        Assert.Contains($"BOSS DOWN: {boss.enemyName.ToUpperInvariant()}!", Log);

        // Not on its feet when the event starts: boosted as it spawns.
        Play(Events.Kind.Boss, () => Plugin.HealthEnabled.Value = false, () => EnemyDirector.instance.enemiesSpawned.ForEach(e => e.DespawnRPC()));
        EnemyDirector.instance.enemiesSpawned.ForEach(e => e.Spawn());
        Assert.Single(EnemyDirector.instance.enemiesSpawned, e => e.Enemy.Health.healthCurrent == 5 * e.Enemy.Health.health);
    }

    [Fact]
    public void SpeedrunCountsDownInTheTruckAndPaysOnlyInTime()
    {
        Play(Events.Kind.Speedrun);
        Assert.Contains("Finish every extraction in 5:00: +2 upgrades for everyone", Log);
        Vector3 truck = Host.Player(1).transform.position;
        // With every player 50 units from the truck, twenty seconds pass without the countdown
        // showing.
        GameDirector.instance.PlayerList.ForEach(p => p.transform.position = new Vector3(0f, 0f, 50f));
        Frames.Run(20f);
        Assert.DoesNotContain("SPEEDRUN: ", Log);
        // Only player 1 returns to the starting spot, which is enough to start the clock; five
        // seconds later it reads 4:xx.
        Host.Player(1).transform.position = truck;
        Frames.Run(5f);
        Assert.Contains("SPEEDRUN: 4:", Log);
        Host.ExtractAll();
        Assert.Contains("SPEEDRUN BEATEN WITH 4:", Log);

        Play(Events.Kind.Speedrun);
        // Runs past the 300-second limit, after which extracting everything no longer earns the
        // reward.
        Frames.Run(310f, 1f);
        Assert.Contains("TIME'S UP!", Log);
        Host.ExtractAll();
        Assert.DoesNotContain("SPEEDRUN BEATEN", Log);
    }

    [Fact]
    public void DoubleOrNothingRaisesTheHaulGoalByHalfAndDoublesTheBonuses()
    {
        Play(Events.Kind.DoubleOrNothing);
        // The expected base goal is half of all valuables' dollar value, rounded: values totalling
        // 10,000 give 5,000 and a raised goal of 7,500.
        int goal = Mathf.RoundToInt(ValuableDirector.instance.valuableList.Sum(v => v.dollarValueCurrent) * 0.5f);
        Assert.Equal(Mathf.RoundToInt(goal * 1.5f), RoundDirector.instance.haulGoal);
        int before = Upgraded(Host.Player(1));
        Host.ExtractAll();
        // Each extraction point pays two levels and two more come at the end: with 3 points a
        // player gains 2×3 + 2 = 8.
        Assert.Equal(before + 2 * RoundDirector.instance.extractionPoints + 2, Upgraded(Host.Player(1)));
        Assert.Contains("DOUBLE BONUS!", Log);
    }

    [Fact]
    public void TheGoldenOneIsWorthFiveTimesAndTheHaulMaximumFollows()
    {
        // These are filled inside beforeStart, so they hold the values from before the event
        // changed anything.
        float[] before = null;
        int max = 0;
        Play(Events.Kind.Golden, beforeStart: () =>
        {
            before = ValuableDirector.instance.valuableList.Select(v => v.dollarValueCurrent).ToArray();
            max = RoundDirector.instance.haulGoalMax;
        });
        // Pairs each valuable with its recorded value by list position and keeps only those whose
        // value moved.
        var changed = ValuableDirector.instance.valuableList.Select((v, i) => (v, was: before[i])).Where(x => x.v.dollarValueCurrent != x.was).ToList();

        var (golden, was) = Assert.Single(changed);
        // A valuable worth 120 becomes 600, and the haul maximum rises by the 480 difference.
        Assert.Equal(Mathf.Round(was * 5f), golden.dollarValueCurrent);
        Assert.Equal(max + Mathf.RoundToInt(golden.dollarValueCurrent - was), RoundDirector.instance.haulGoalMax);
    }

    [Fact]
    public void ButterfingersRaisesValuesAndDoublesBreakageUpToWhatIsLeft()
    {
        float[] before = null;
        Play(Events.Kind.Butterfingers, beforeStart: () => before = ValuableDirector.instance.valuableList.Select(v => v.dollarValueCurrent).ToArray());
        var all = ValuableDirector.instance.valuableList;
        // Every value is multiplied by 1.5 and rounded, so 100 becomes 150.
        Assert.Equal(before.Select(v => Mathf.Round(v * 1.5f)), all.Select(v => v.dollarValueCurrent));

        ValuableObject vase = all[0];
        float value = vase.dollarValueCurrent;
        // A 300 break takes 600 off, which is double the breakage.
        vase.GetComponent<PhysGrabObjectImpactDetector>().Break(300f);
        Assert.Equal(value - 600f, vase.dollarValueCurrent);
        // Twice the full original value exceeds what remains, so the loss sent to others in
        // BreakRPC is only the remaining value - 600.
        vase.GetComponent<PhysGrabObjectImpactDetector>().Break(value);
        Assert.Equal(value - 600f, (float)PhotonNetwork.Sent.Last(m => m.Method == "BreakRPC").Parameters[0]);
        Frames.Step();
        // By the next frame the vase has been destroyed; Unity's == operator treats a destroyed
        // object as null.
        Assert.True(vase == null);
    }

    [Fact]
    public void PaydayAddsThirtyPercentOfTheHaulGoalInThousandsAndAtLeastThree()
    {
        int cash = 0;
        Play(Events.Kind.Payday, beforeStart: () => cash = SemiFunc.StatGetRunCurrency());
        // A haul goal of 20,000 adds 20,000 × 0.3 / 1000 = 6 to the run currency.
        Assert.Equal(cash + Mathf.RoundToInt(RoundDirector.instance.haulGoal * 0.3f / 1000f), SemiFunc.StatGetRunCurrency());

        // A 0.1 haul multiplier makes the goal so small that the computed amount falls below the
        // floor of 3.
        Play(Events.Kind.Payday, () => Plugin.HaulMultiplier.Value = 0.1f, () => cash = SemiFunc.StatGetRunCurrency());
        Assert.Equal(cash + 3, SemiFunc.StatGetRunCurrency());
        Assert.Contains("+$3K to spend at the next shop", Log);
    }

    /// <summary>
    /// Takes the first shop copy of the named item in the scene; First throws if there is none.
    /// </summary>
    private static int Price(string item) => UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).First(a => a.shopItem && a.item.itemName == item).value;

    [Fact]
    public void AuditTakesAQuarterAndMakesTheNextShopBiggerAndCheaperOnce()
    {
        Play(Events.Kind.Audit, beforeStart: () => SemiFunc.StatSetRunCurrency(10));
        // Starting from 10, the audit leaves 8 and logs 2 taken.
        Assert.Equal(8, SemiFunc.StatGetRunCurrency());
        Assert.Contains("The taxman took $2K (25%)", Log);

        // The first shop after the audit logs a 2.25 size factor and lower prices, and the Gun's
        // price is also sent to other clients.
        RunManager.instance.ChangeLevel(true, false);
        Frames.Step();
        Assert.Contains("[Shop] x2.25", Log);
        Assert.Equal(5, Price("Gun"));
        Assert.Equal(2, Price("Grenade"));
        Assert.Contains(PhotonNetwork.Sent, m => m.Method == "GetValueRPC" && m.Target == RpcTarget.Others && (int)m.Parameters[0] == 5);

        // With events off no new audit can happen, so the Gun back at 8 in the following shop
        // shows that the discount applied once.
        Plugin.EventsEnabled.Value = false;
        RunManager.instance.ChangeLevel(false, false);
        Frames.Run(3f);
        RunManager.instance.ChangeLevel(true, false);
        Frames.Step();
        Assert.Equal(8, Price("Gun"));
    }

    [Fact]
    public void MysteryHidesAStandardEventUntilTheFirstExtraction()
    {
        // The card drawn last sits out the next draw: a second level draws the Mystery if the first did not.
        for (int i = 0; i < 2 && !Events.Is(Events.Kind.Mystery); i++)
            Play(Events.Kind.Mystery, () => Events.All.First(d => d.Name == "Gold Rush").Enabled.Value = true);
        // Only the mystery text is shown; the hidden Gold Rush effect line must not appear yet.
        Assert.Contains("[Banner] Mystery Event: Nobody knows what this level holds. | Effects: ???", Log);
        Assert.DoesNotContain("Loot x1.5", Log);

        Host.ExtractAll();
        Frames.Run(10f);
        // After the first extraction, the reveal naming the hidden event must appear exactly once,
        // followed by that event's normal banner.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(Log, "MYSTERY REVEALED: GOLD RUSH</b></color>\nThis place is loaded.\nLoot x1.5"));
        Assert.Contains("[Banner] Gold Rush: This place is loaded. | Loot x1.5", Log);
    }

    [Fact]
    public void LuckyDucksLieAwayFromThePlayersAndOnlyTheFoundStay()
    {
        Play(Events.Kind.LuckyDucks);
        var ducks = UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Where(a => a.item.itemName == "Rubber Duck").ToList();
        Assert.Equal(3, ducks.Count);
        // Each of the three ducks must be more than 20 units from every player.
        Assert.All(ducks, d => Assert.All(GameDirector.instance.PlayerList, p => Assert.True(Vector3.Distance(p.transform.position, d.transform.position) > 20f)));

        // Player 2 grabs only the second duck.
        ducks[1].GetComponent<PhysGrabObject>().GrabStarted(Host.Player(2).GetComponent<PhysGrabber>());
        Frames.Run(10f);
        Assert.Contains("RUBBER DUCK FOUND! (1/3)", Log);
        RunManager.instance.ChangeLevel(true, false);

        // After leaving the level, only the grabbed duck's instance name remains among the stats'
        // items.
        Assert.Equal(new[] { ducks[1].instanceName }, ducks.Select(d => d.instanceName).Where(StatsManager.instance.items.ContainsKey));
    }
}

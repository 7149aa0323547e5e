/*
 * Checks the totem of undying. A rubber duck carried in the inventory is used up to stop a fatal
 * hit: health returns to 50, the player gets a brief shield, and speed rises by five and then
 * fades a level at a time. The saved death counts neither for the NoDeaths event nor in the recap.
 * GiveDuck spawns a duck at the player, adds it to the inventory and steps one frame before
 * returning it.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class TotemTests
{
    private static ItemAttributes GiveDuck(PlayerAvatar p)
    {
        var duck = ItemCatalog.Spawn(StatsManager.instance.itemDictionary["Rubber Duck"], p.transform.position).GetComponent<ItemAttributes>();
        p.inventory.Add(duck);
        Frames.Step();
        return duck;
    }

    private static int Speed(PlayerAvatar p) => StatsManager.instance.Upgrade("Speed")[p.steamID];

    [Fact]
    public void TotemSavesItsCarrierAndTheDeathIsNotCounted()
    {
        Host.Level(setup: () => Host.Only(Events.Kind.NoDeaths));
        PlayerAvatar p = Host.Player(1);
        ItemAttributes duck = GiveDuck(p);

        // The fatal hit consumes the duck: the inventory empties, the object is destroyed and its
        // entry leaves the stats' items.
        p.playerHealth.Hurt(500);
        Frames.Step();

        Assert.False(p.deadSet);
        Assert.Equal(50, p.playerHealth.health);
        Assert.Empty(p.inventory);
        Assert.True(duck == null);
        Assert.False(StatsManager.instance.items.ContainsKey(duck.instanceName));
        Host.ExtractAll(Host.Player(0));
        Frames.Run(6f);
        string log = Host.Log.ToString();
        Assert.Contains("NO ONE LEFT BEHIND!", log);
        Assert.Contains("0 deaths", log);
    }

    [Fact]
    public void WithoutATotemOrWithTheTotemOffDeathCountsOnce()
    {
        Host.Level(setup: () => Host.Only(Events.Kind.NoDeaths));
        Host.Player(1).playerHealth.Hurt(500);
        Assert.True(Host.Player(1).deadSet);
        Assert.Contains("[NoDeaths] Failed", Host.Log.ToString());
        // The same death reported again is no new death, and pops no totem on the body.
        GiveDuck(Host.Player(1));
        // Reporting the death again while already dead leaves the duck unused, and the recap still
        // shows one death.
        Host.Player(1).PlayerDeath(-1);
        Assert.True(Host.Player(1).deadSet);
        Assert.Single(Host.Player(1).inventory);
        Host.ExtractAll(Host.Player(0));
        Frames.Run(6f);
        Assert.Contains("Most Deaths: Player1 (1)", Host.Log.ToString());

        // With the totem disabled, the duck stays in the inventory and the player dies.
        Plugin.TotemEnabled.Value = false;
        PlayerAvatar p = Host.Player(2);
        GiveDuck(p);
        p.playerHealth.Hurt(500);
        Assert.True(p.deadSet);
        Assert.Single(p.inventory);
    }

    [Fact]
    public void TheShieldUndoesDeathAndHealsDamageUntilItEnds()
    {
        Host.Level();
        PlayerAvatar p = Host.Player(1);
        GiveDuck(p);
        p.playerHealth.Hurt(500);
        Frames.Step();
        // While the shield lasts, a 20 hit is healed back to 50 and a fatal hit is undone; two
        // seconds later it has ended.
        p.playerHealth.Hurt(20);
        Frames.Step();
        Assert.Equal(50, p.playerHealth.health);
        p.playerHealth.Hurt(500);
        Assert.False(p.deadSet);

        Frames.Run(2f);
        p.playerHealth.Hurt(500);
        Assert.True(p.deadSet);
    }

    [Fact]
    public void TheSpeedBoostFadesOneLevelAtATime()
    {
        Host.Level();
        PlayerAvatar p = Host.Player(1);
        int before = Speed(p);
        GiveDuck(p);
        p.playerHealth.Hurt(500);
        // The boost adds five speed levels at once.
        Assert.Equal(before + 5, Speed(p));

        var seen = new System.Collections.Generic.List<int>();
        // Steps about 81 frames and records each distinct speed. The expected values run from
        // before+5 down to before, one at a time; the first is skipped if the speed had already
        // dropped before the first step.
        for (float t = 0f; t < 8.05f; t += 0.1f)
        {
            Frames.Step();
            if (seen.Count == 0 || seen[seen.Count - 1] != Speed(p)) seen.Add(Speed(p));
        }
        Assert.Equal(Enumerable.Range(0, 6).Select(i => before + 5 - i).Skip(seen[0] == before + 5 ? 0 : 1), seen);
        Assert.Equal(before, Speed(p));
    }
}

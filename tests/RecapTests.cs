/*
 * Tests the end-of-level recap, which credits kills, hauled value, breakage and deaths to the
 * players who caused them. It is logged and shown as a banner four seconds after the last
 * extraction, and only once per level. Break and Carry make a player the holder of a valuable
 * before it breaks or moves, because credit follows the last holder. Kills reach enemies through
 * weapons, thrown objects or SpecialTests.Kill. Carried distance is split between carriers by the
 * metres each one moved the valuable, and cart pushers share what the cart moves.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class RecapTests
{
    private static string Log => Host.Log.ToString();

    private static void Break(ValuableObject v, PlayerAvatar holder, float loss)
    {
        // Grabbing then releasing makes the holder the object's last holder, so the break is
        // charged to them.
        var grab = v.GetComponent<PhysGrabObject>();
        grab.GrabStarted(holder.GetComponent<PhysGrabber>());
        grab.GrabEnded(holder.GetComponent<PhysGrabber>());
        v.GetComponent<PhysGrabObjectImpactDetector>().Break(loss);
    }

    // Picks the valuable up, then carries it there.
    private static void Carry(PlayerAvatar p, ValuableObject v, Vector3 to)
    {
        v.GetComponent<PhysGrabObject>().GrabStarted(p.GetComponent<PhysGrabber>());
        // The frame lets the grab take effect before the carry, so the distance is credited to
        // this player.
        Frames.Step();
        Host.Carry(p, v.gameObject, to);
    }

    [Fact]
    public void FourSecondsAfterTheLastExtractionTheRecapShowsOnce()
    {
        Host.Level();
        var enemies = EnemyDirector.instance.enemiesSpawned;
        // Player1 gets two kills and Player2 one.
        SpecialTests.Kill(enemies[0], Host.Player(1));
        SpecialTests.Kill(enemies[1], Host.Player(1));
        SpecialTests.Kill(enemies[2], Host.Player(2));
        Break(ValuableDirector.instance.valuableList.Last(), Host.Player(3), 500f);
        // Damage of 500 kills Player4, giving the single death.
        Host.Player(4).playerHealth.Hurt(500);
        Host.ExtractAll(Host.Player(0));

        // At 3 seconds nothing is shown; by 4.5 seconds the recap has been logged.
        Frames.Run(3f);
        Assert.DoesNotContain("[Recap] MVP", Log);
        Frames.Run(1.5f);
        Assert.Matches(@"\[Recap\] MVP: Host \| Top Hauler: Host \(\$[\d.]+K\) \| Monster Slayer: Player1 \(2 kills\) \| " +
            @"Butterfingers: Player3 \(\$500 broken\) \| Most Deaths: Player4 \(1\) \| Team: \$[\d.]+K hauled, 3 kills, 1 death\n", Log);
        Assert.Contains("[Banner] Level Recap: MVP: Host", Log);

        // A second extraction-complete call checks that the recap is never shown again for the
        // same level.
        RoundDirector.instance.ExtractionCompletedAllRPC();
        Frames.Run(10f);
        Assert.Single(Regex.Matches(Log, @"\[Recap\] MVP"));
        // The banner uses rich text: a bold LEVEL RECAP heading, then one line per award.
        Assert.Contains("<b>LEVEL RECAP</b></color>\nMVP: Host\n", Log);
    }

    [Fact]
    public void KillsHaulAndBreakageGoToThePlayersWhoDidThem()
    {
        Host.Level();
        var enemies = EnemyDirector.instance.enemiesSpawned;
        // A hit more than 5 s before the death earns nothing.
        var weapon = new GameObject("Weapon").AddComponent<HurtCollider>();
        weapon.playerCausingHurt = Host.Player(1);
        // Player1 hits the enemy, and the kill comes 6 seconds later with no killer given.
        weapon.EnemyHurt(enemies[0].Enemy);
        Frames.Run(6f);
        SpecialTests.Kill(enemies[0], null);
        // An object thrown at a monster: its last holder's kill.
        var thrown = ValuableDirector.instance.valuableList.Last();
        Break(thrown, Host.Player(3), 99f);
        while (!enemies[2].Enemy.Health.dead) thrown.GetComponent<PhysGrabObjectImpactDetector>().OnCollisionStay(new Collision { gameObject = enemies[2].Enemy.gameObject });

        // Carried 8 m by one and 4 m by another; in a cart pushed 10 m by two, at 0.2 a hand.
        GameObject point = RoundDirector.instance.extractionPointList[0];
        // Activates the first extraction point so hauled value counts toward it.
        point.GetComponent<ExtractionPoint>().ButtonPress();
        var valuables = ValuableDirector.instance.valuableList;
        // The valuable starts 12 m out on X; Player1 carries it to 4 m (8 m) and Player2 to the
        // point (4 m), giving 67 % and 33 %.
        valuables[0].transform.position = point.transform.position + new Vector3(12f, 0f, 0f);
        Carry(Host.Player(1), valuables[0], point.transform.position + new Vector3(4f, 0f, 0f));
        Carry(Host.Player(2), valuables[0], point.transform.position);
        // A cart built from the PhotonView, grab object and cart components, so grabbing it counts
        // as pushing.
        var cart = new GameObject("Cart", typeof(Photon.Pun.PhotonView), typeof(PhysGrabObject), typeof(PhysGrabCart)).GetComponent<PhysGrabObject>();
        cart.transform.position = valuables[1].transform.position = point.transform.position + new Vector3(0f, 0f, 14f);
        // Player5 only drops the valuable where the cart already is, so they gain no distance and
        // do not appear in the split.
        Carry(Host.Player(5), valuables[1], cart.transform.position);
        cart.GrabStarted(Host.Player(3).GetComponent<PhysGrabber>());
        cart.GrabStarted(Host.Player(4).GetComponent<PhysGrabber>());
        Frames.Step();
        // Cart and valuable move 1 m toward the point each frame for 10 frames, and both pushers
        // end with equal 1.0 m shares.
        for (int i = 0; i < 10; i++)
        {
            cart.transform.position = valuables[1].transform.position = cart.transform.position - new Vector3(0f, 0f, 1f);
            Frames.Step();
        }
        // Releasing the cart before extraction stops any further pushing credit.
        cart.playerGrabbing.Clear();
        Host.ExtractAll();
        // Five seconds passes the four-second recap delay.
        Frames.Run(5f);

        Assert.Contains(": Player1 8.0m (67 %), Player2 4.0m (33 %)", Log);
        Assert.Contains(": Player3 1.0m (50 %), Player4 1.0m (50 %)", Log);
        Assert.Contains("Monster Slayer: Player3 (1 kill)", Log);
        // Only the thrown-object kill counts; the kill more than 5 seconds after Player1's hit
        // counts for no one.
        Assert.Contains(" hauled, 1 kill, 0 deaths", Log);
        Assert.DoesNotContain("Butterfingers:", Log);
    }
}

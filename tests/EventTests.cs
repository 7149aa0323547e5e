/*
 * Tests level events: which event is current, when it is announced, and what it does to players.
 * Level reads one player's level in an upgrade through StatsManager and throws if that player has
 * no entry. NextLevel changes the level, runs three seconds of frames and returns the current
 * event's name, or null when no event rolled. Each test passes Host.Level a setup callback that
 * narrows the event pool with Host.Only and sets Plugin options.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class EventTests
{
    private static int Level(PlayerAvatar p, string upgrade) => StatsManager.instance.Upgrade(upgrade)[p.steamID];

    private static string NextLevel()
    {
        RunManager.instance.ChangeLevel(false, false);
        Frames.Run(3f);
        return Events.Current?.Name;
    }

    [Fact]
    public void AnEventIsAnnouncedOnceTheLevelPlays()
    {
        Host.Level(6, () => { Host.Only("Superhuman"); Plugin.EventBoost.Value = 2; StatsManager.instance?.ResetAllStats(); });
        Host.Player(5).transform.position = new Vector3(0f, 0f, 50f);
        PhotonNetwork.Sent.Clear();
        Assert.Equal("Superhuman", Events.Current.Name);
        // No one has the boost before the level plays, because the event is applied only once it
        // is announced.
        Assert.Equal(0, Level(Host.Player(1), "Speed"));

        Frames.Run(6f);

        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            // EventBoost 2 raises each of the three upgrades by 2 for every player.
            foreach (string up in new[] { "Speed", "Strength", "ExtraJump" }) Assert.Equal(2, Level(p, up));
            Assert.Equal(PlayerHealth.Effect.HealthGained, p.playerHealth.materialEffect);
        }
        // Two ambience sounds, at z 0 and z 50, for six players, one of whom was moved 50 units
        // away.
        Assert.Equal(new[] { 0f, 50f }, AmbienceBreakers.instance.played.Select(s => s.position.z));
        Assert.Equal(new[] { "Event! Superhuman. Faster, stronger, higher." }, PlayerAvatar.instance.chatMessages);
        Assert.Contains(TruckScreenText.instance.lines, l => l.Contains("EVENT: SUPERHUMAN") && l.Contains("+2 Extra Jump this level"));
        // The banner goes only to other clients, while the host shows it on its own moon UI, as
        // the next checks show.
        PhotonNetwork.Message banner = PhotonNetwork.Sent.Single(m => m.EventCode == 167);
        Assert.Equal(ReceiverGroup.Others, banner.Options.Receivers);
        Assert.Equal("Superhuman", ((object[])banner.Content)[0]);
        Assert.Equal("Superhuman", MoonUI.instance.textTitle.text);
        Assert.Contains(MoonUI.instance.attributes, a => a.text == "+2 Speed this level");
    }

    [Fact]
    public void GiftsAreKeptAndAQuietHostSaysNothing()
    {
        Host.Level(4, () => { Host.Only("Christmas Morning"); Plugin.EventSpeak.Value = false; StatsManager.instance?.ResetAllStats(); });
        Frames.Run(6f);
        int[] Gifts(PlayerAvatar p) => Upgrades.Random.Select(u => Level(p, u)).ToArray();
        // Christmas Morning hands out two random levels in total, the same set for every player.
        Assert.Equal(2, Gifts(Host.Player(0)).Sum());
        Assert.All(GameDirector.instance.PlayerList, p => Assert.Equal(Gifts(Host.Player(0)), Gifts(p)));
        Assert.Empty(PlayerAvatar.instance.chatMessages);
        int[] kept = Gifts(Host.Player(0));
        // With events switched off, the next level has no event, and the gifts stay instead of
        // being taken back.
        Plugin.EventsEnabled.Value = false;
        NextLevel();
        Assert.Equal(kept, Gifts(Host.Player(0)));
    }

    [Fact]
    public void RollsFollowTheChanceNeverRepeatTheLastCardAndMysteryHidesAStandardEvent()
    {
        Host.Level(4, () => { Host.Only("Gold Rush"); Plugin.EventChance.Value = 0; });
        Assert.Null(Events.Current);

        Plugin.EventChance.Value = 100;
        // With only one card enabled it repeats every level, so the no-repeat rule only applies
        // once a second card is on.
        Assert.Equal(new[] { "Gold Rush", "Gold Rush" }, new[] { NextLevel(), NextLevel() });
        Events.Def rolled = Events.Current;
        // Rolling again within the same level keeps the same event instance.
        Events.Roll();
        Assert.Same(rolled, Events.Current);

        Events.All.Single(d => d.Name == "Infestation").Enabled.Value = true;
        var names = new List<string> { NextLevel(), NextLevel(), NextLevel(), NextLevel() };
        // With two cards at 100% they alternate strictly, because the last card is excluded from
        // the next roll.
        Assert.Equal(new[] { "Infestation", "Gold Rush", "Infestation", "Gold Rush" }, names);

        Events.All.Single(d => d.Name == "Infestation").Enabled.Value = false;
        Events.All.Single(d => d.Kind == Events.Kind.Mystery).Enabled.Value = true;
        // Mystery and Gold Rush alternate, so one or two level changes reach the Mystery event.
        if (NextLevel() != "Mystery Event") NextLevel();
        // Mystery wraps the only other enabled standard card and sets loot to 1.5.
        Assert.Equal("Gold Rush", Events.Current.Hidden.Name);
        Assert.Equal(1.5f, Events.Loot);
        Frames.Run(6f);
        Assert.Contains("Mystery Event: Nobody knows what this level holds. | Effects: ??? |", Host.Log.ToString());
    }
}

/*
 * Checks temporary upgrades. Boosts count toward the live stamina level and are left out of save
 * files. At the next level change the game takes back only as much as actually got through.
 * NextLevel leaves the level and runs three seconds of frames.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class TempUpgradeTests
{
    private static int Stamina(string steamID) => StatsManager.instance.Upgrade("Stamina")[steamID];

    private static void NextLevel()
    {
        RunManager.instance.ChangeLevel(false, false);
        Frames.Run(3f);
    }

    [Fact]
    public void BoostsAreTakenBackAtTheLevelChangeOnlyAsFarAsTheyGotThrough()
    {
        Host.Level(4, () => { Host.Only("Iron Lungs"); StatsManager.instance?.ResetAllStats(); });
        var stamina = StatsManager.instance.Upgrade("Stamina");
        stamina["Player1"] = 9;
        stamina["Player2"] = 2;
        // Each player is offered 3 over six seconds: Host goes from 0 to 3 and Player2 from 2 to
        // 5, while Player1 goes from 9 to 10.
        Frames.Run(6f);
        // The cap of 10 let only 1 of Player1's 3 through.
        Assert.Equal(new[] { 3, 10, 5 }, new[] { Stamina("Host"), Stamina("Player1"), Stamina("Player2") });

        NextLevel();
        // Only the 1 that got through is taken back, so Player1 returns to 9, not 7.
        Assert.Equal(new[] { 0, 9, 2 }, new[] { Stamina("Host"), Stamina("Player1"), Stamina("Player2") });
    }

    [Fact]
    public void TheSaveFileLeavesThemOutAndPlayKeepsThemEvenWhenSavingThrows()
    {
        Host.Level(4, () => StatsManager.instance?.ResetAllStats());
        StatsManager sm = StatsManager.instance;
        TempUpgrades.Add("Player1", "Stamina", 3);
        sm.SaveGame("temp");
        // The save file records 0 for Player1 even though the live value is 3.
        Assert.Contains("playerUpgradeStamina|Player1|0", File.ReadAllLines(Path.Combine("saves", "temp.txt")));
        Assert.Equal(3, Stamina("Player1"));

        // A directory with the save file's name makes the write throw; the boost survives the
        // exception and is removed at the next level change as usual.
        Directory.CreateDirectory(Path.Combine("saves", "blocked.txt"));
        Assert.ThrowsAny<Exception>(() => sm.SaveGame("blocked"));
        Assert.Equal(3, Stamina("Player1"));
        NextLevel();
        Assert.Equal(0, Stamina("Player1"));
    }

    [Fact]
    public void LoadingResettingOrANewSaveForgetsThemWithoutTakingThemBack()
    {
        Host.Level(4);
        StatsManager sm = StatsManager.instance;
        sm.Upgrade("Stamina")["Player1"] = 5;
        sm.SaveGame("forget");
        // Each of load, reset and new save file drops the pending take-back, so a 5 set afterwards
        // stays 5 instead of falling to 2.
        foreach (Action forget in new Action[] { () => sm.LoadGame("forget"), sm.ResetAllStats, sm.SaveFileCreate })
        {
            TempUpgrades.Add("Player1", "Stamina", 3);
            forget();
            sm.Upgrade("Stamina")["Player1"] = 5;
            NextLevel();
            Assert.Equal(5, Stamina("Player1"));
        }
    }
}

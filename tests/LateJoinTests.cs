/*
 * Tests late joining: when the room opens and closes, how the room cache is cleaned at a level
 * change, how a late player is brought up to date, and how starter kits and spawning are handled.
 * Results are observed through PhotonNetwork.Sent, the list of outgoing messages that each test
 * clears before the part it checks, together with the room's IsOpen flag and the host log. To
 * counts the RPCs sent to one player by method name, and Upgrades sums a player's levels across
 * every upgrade name.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class LateJoinTests
{
    private static Room Room => PhotonNetwork.CurrentRoom;

    private static int To(Player p, string method) => PhotonNetwork.Sent.Count(m => m.To == p && m.Method == method);

    // The room-cache cleanups the plug-in sent (the game's own carry no keys).
    private static int Cleanups() => PhotonNetwork.Sent.Count(m => m.EventCode == 0 && ((Hashtable)m.Content).ContainsKey((byte)9));

    /// <summary>
    /// A player missing from an upgrade's table adds 0, so a brand-new player totals 0 rather than
    /// throwing.
    /// </summary>
    private static int Upgrades(string steamID) => StatsManager.UpgradeNames.Sum(n => StatsManager.instance.Upgrade(n).TryGetValue(steamID, out int v) ? v : 0);

    [Fact]
    public void TheRoomOpensOnceTheLevelIsReadyAndClosesForLevelChangeRestartOrLateJoinOff()
    {
        Host.Level(4);
        Assert.True(Room.IsOpen);
        PhotonNetwork.Sent.Clear();
        // The level change closes the room and locks the Steam lobby within the same call, so a
        // join attempt at once returns null.
        RunManager.instance.ChangeLevel(true, false);
        Assert.False(Room.IsOpen);
        Assert.True(SteamLobbyManager.instance.lobbyLocked);
        Assert.Null(PhotonNetwork.RemoteJoin("Too early"));
        // Exactly one cleanup goes out, and the level is announced again through one buffered RPC
        // to the other clients with the level name, 1 and false.
        Assert.Equal(1, Cleanups());
        PhotonNetwork.Message sync = PhotonNetwork.Sent.Single(m => m.Target == RpcTarget.OthersBuffered);
        Assert.Equal(new object[] { "Level - Shop", 1, false }, sync.Parameters);
        // A second later the new level is ready, the room reopens and the lobby unlocks.
        Frames.Run(1f);
        Assert.True(Room.IsOpen);
        Assert.False(SteamLobbyManager.instance.lobbyLocked);
        Assert.Contains("[LateJoin] Room open (Level - Shop).", Host.Log.ToString());

        // Restarting closes the room within 0.6 s and clearing the flag reopens it, while turning
        // late joins off closes it again.
        RunManager.instance.restarting = true;
        Frames.Run(0.6f);
        Assert.False(Room.IsOpen);
        RunManager.instance.restarting = false;
        Frames.Run(0.6f);
        Assert.True(Room.IsOpen);
        Plugin.LateJoinEnabled.Value = false;
        Frames.Run(0.6f);
        Assert.False(Room.IsOpen);
    }

    [Fact]
    public void AnOpenRoomOrFailedCleanupAtTheReloadKeepsItClosedAndAGameCleanupIsNotRepeated()
    {
        Host.Level(3);
        // Reloading while the room is still open turns late joins off for that level, so the room
        // stays closed.
        PhotonNetwork.LoadLevel("Reload");
        Frames.Run(2f);
        Assert.Contains("Room still open at level change, late joins off for this level.", Host.Log.ToString());
        Assert.False(Room.IsOpen);

        // With persistent room objects off during the level change the cleanup can't run, and the
        // room stays closed even after the flag is restored.
        PhotonNetwork.PersistentRoomObjects = false;
        RunManager.instance.ChangeLevel(true, false);
        PhotonNetwork.PersistentRoomObjects = true;
        Frames.Run(2f);
        Assert.Contains("Room doesn't support cache cleanup", Host.Log.ToString());
        Assert.False(Room.IsOpen);

        // The game cleaned the cache for this reload itself: no second cleanup, and it opens.
        PhotonNetwork.Sent.Clear();
        NetworkManager.instance.DestroyRunObjects();
        PhotonNetwork.LoadLevel("Reload");
        // Because DestroyRunObjects already cleaned the cache, the reload sends no cleanup of its
        // own but still sends exactly one buffered UpdateLevelRPC, and the room opens.
        Assert.Equal(0, Cleanups());
        Assert.Single(PhotonNetwork.Sent, m => m.Method == "UpdateLevelRPC" && m.Target == RpcTarget.OthersBuffered);
        Frames.Run(2f);
        Assert.True(Room.IsOpen);
    }

    [Fact]
    public void ALateJoinerIsSyncedOnceAndCountedFromTheNextLevel()
    {
        Host.Level(4);
        // A prop of the level and a spawned valuable broke before the join.
        PhotonView vase = new GameObject("Vase", typeof(PhotonView), typeof(PhysGrabObject)).GetComponent<PhotonView>();
        vase.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        ValuableDirector.instance.valuableList[0].GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        Frames.Step();
        PhotonNetwork.Sent.Clear();

        Player late = PhotonNetwork.RemoteJoin("Late");
        // A player joining mid-level doesn't change the count used for this level.
        Assert.Equal(4, Plugin.PlayerCount);
        PlayerAvatar avatar = GameDirector.SpawnAvatar(late);
        Frames.Step();
        // Within a frame of spawning, the late joiner gets six module connection RPCs and four
        // loading-completed RPCs, but no round start yet.
        Assert.Equal(6, To(late, "ModuleConnectionSetRPC") + To(late, "ModuleConnectionSetMegaRPC"));
        Assert.Equal(4, To(late, "LoadingLevelAnimationCompletedRPC"));
        Assert.Equal(0, To(late, "StartRoundRPC"));
        // After 5.5 s the round start goes out once, and the only event-200 message names the
        // vase's view ID and targets just the late joiner.
        Frames.Run(5.5f);
        Assert.Equal(1, To(late, "StartRoundRPC"));
        PhotonNetwork.Message prop = Assert.Single(PhotonNetwork.Sent, m => m.EventCode == 200);
        Assert.Equal(vase.ViewID, ((Hashtable)prop.Content)[(byte)0]);
        Assert.Equal(new[] { late.ActorNumber }, prop.Options.TargetActors);

        // Adding the player to the stats doesn't repeat the sync over eleven more seconds, and the
        // count rises to 5 only at the next level change.
        avatar.AddToStatsManagerForced(late.UserId, late.NickName);
        Frames.Run(11f);
        Assert.Equal(1, To(late, "StartRoundRPC"));
        Assert.Equal(4, Plugin.PlayerCount);
        RunManager.instance.ChangeLevel(true, false);
        Assert.Equal(5, Plugin.PlayerCount);
    }

    [Fact]
    public void AStarterKitGoesOnlyToAPlayerNewToTheSave()
    {
        Host.Level(4, () => Plugin.StarterKitMax.Value = 5);
        RunManager.instance.levelsCompleted = 7;
        // Player1 leaves and rejoins, so that player is already in the save, while Newcomer is
        // not.
        PhotonNetwork.RemoteLeave(Room.Players.Values.First(p => p.NickName == "Player1"));
        int before = Upgrades("Player1");
        GameDirector.SpawnAvatar(PhotonNetwork.RemoteJoin("Player1"));
        GameDirector.SpawnAvatar(PhotonNetwork.RemoteJoin("Newcomer"));
        // At 9.5 s the newcomer still has nothing, and one second later the kit has arrived.
        Frames.Run(9.5f);
        Assert.Equal(0, Upgrades("Newcomer"));
        Frames.Run(1f);
        // Levels completed 7 at one per 3 levels.
        Assert.Equal(2, Upgrades("Newcomer"));
        // The returning player receives saved stats instead of a kit, so that player's total is
        // unchanged.
        Assert.Equal(before, Upgrades("Player1"));
        string log = Host.Log.ToString();
        Assert.Contains("Sent stats to Player1 (in this save).", log);
        Assert.Contains("[LateJoin] Starter kit for Newcomer: +", log);
        // The truck-screen line about the kit appears within twenty more seconds.
        Frames.Run(20f);
        Assert.Contains(TruckScreenText.instance.lines, l => l.Contains("<b>Newcomer</b> joined. Starter kit: +"));
    }

    [Fact]
    public void AnAvatarStartingInTheGeneratedLevelIsPlacedAloneAndTheListComesBackWhenSpawnThrows()
    {
        Host.Level(3);
        PlayerAvatar walker = Host.Player(1);
        // The walker stands away from the spawn, and placing the late joiner must move only that
        // avatar, to the origin, and mark it spawned.
        walker.transform.position = new Vector3(50f, 0f, 0f);
        PlayerAvatar late = GameDirector.SpawnAvatar(PhotonNetwork.RemoteJoin("Late"));
        Frames.Step();
        Assert.Equal(new Vector3(50f, 0f, 0f), walker.transform.position);
        Assert.Equal(Vector3.zero, late.transform.position);
        Assert.True(late.spawned);
        Assert.Equal(4, GameDirector.instance.PlayerList.Count);

        // A level with no truck to spawn at.
        LevelGenerator.Instance.LevelPathPoints.RemoveAll(p => p.Truck);
        // Without a truck path point the spawn throws: the exception is logged, the avatar is
        // still added to the list, and LateJoinSpawnPatch.Only is null afterwards.
        GameDirector.SpawnAvatar(PhotonNetwork.RemoteJoin("Lost"));
        Frames.Step();
        Assert.Contains("InvalidOperationException", Host.Log.ToString());
        Assert.Equal(5, GameDirector.instance.PlayerList.Count);
        Assert.Null(LateJoinSpawnPatch.Only);
    }
}

/*
 * Tests how hosting a lobby sizes its room and how a room that is too big is handled. The
 * MaxPlayers setting sets the room size on creation. The menu's players toggle and slider resize
 * the live room and the GameManager's counts. When room creation fails with the "too big" message,
 * the cap in that message is parsed and saved to the config, the game's own failure handler is
 * skipped, and the creation is retried on the master server. Every test goes through Rehost, which
 * resets the settings, the failure and the log before hosting, so each assertion sees only what
 * that host produced.
 */
using System.IO;
using System.Linq;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class LobbyTests
{
    // Leaves the room, sets the settings and hosts a new lobby; the room may come a frame later.
    private static bool Rehost(string name, System.Action setup = null, bool random = false)
    {
        // Load and Defaults run before setup, so the setup's values win over the defaults.
        Host.Load();
        Host.Defaults();
        setup?.Invoke();
        GameBoot.Start();
        PhotonNetwork.LeaveRoom();
        // Clears any failure left over from an earlier host, so a null failure later means the new
        // host's failure never reached the game's handler.
        NetworkConnect.instance.failure = null;
        // Emptying the log here lets the tests check for messages with Contains and DoesNotContain
        // without matching an earlier test's output.
        Host.Log.GetStringBuilder().Clear();
        // True means the room was made at once; the tests expect false when the size is over the
        // cap and a retry is pending.
        return GameBoot.HostLobby(name, random);
    }

    /// <summary>
    /// Single throws when no object or more than one object has the name, so a menu built twice
    /// fails the test instead of passing by chance.
    /// </summary>
    private static T Element<T>(string name) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(e => e.name == name);

    /// <summary>
    /// The tests add "(max N)" variants to this text to give the handler a parsable cap, an
    /// unusable cap or no cap.
    /// </summary>
    private const string TooBig = "Max players peer room value is too big";

    [Fact]
    public void TheHostedRoomTakesMaxPlayersAndTheMenuResizesTheLiveRoom()
    {
        // At 12 the size is under the cap, so HostLobby succeeds and the room exists at once.
        Assert.True(Rehost("Lobby of 12", () => Plugin.MaxPlayers.Value = 12));
        GameManager gm = GameManager.instance;
        Room room = PhotonNetwork.CurrentRoom;
        Assert.Equal(12, room.MaxPlayers);
        Assert.Contains("[Players/OnCreatedRoom] Room MaxPlayers = 12", Host.Log.ToString());
        // Whatever the game asks for, and the Photon size is raised first.
        gm.maxPlayersPhoton = 8;
        // A request for 3 still leaves 12 in all three places, and the Photon count goes from 8 up
        // to 12.
        gm.SetMaxPlayers(3);
        Assert.Equal(12, gm.maxPlayers);
        Assert.Equal(12, room.MaxPlayers);
        Assert.Equal(12, gm.maxPlayersPhoton);
        // A GameManager that wakes takes the size too.
        GameManager fresh = new GameObject("Game Manager").AddComponent<GameManager>();
        // The new component's setup may take over the singleton, so the original manager, the one
        // tied to this room, is put back.
        GameManager.instance = gm;
        Assert.Equal(12, fresh.maxPlayers);

        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
        // One frame lets the lobby menu build its Chaos Party button before it is looked up.
        Frames.Step();
        Element<REPOButton>("Button - Chaos Party").Press();
        REPOToggle toggle = Element<REPOToggle>("Toggle - Unlimited Players");
        // Turning unlimited players off drops the room to 6, while maxPlayersPhoton becomes 20
        // rather than 6.
        toggle.SetState(false, true);
        Assert.Equal(6, room.MaxPlayers);
        Assert.Equal((6, 20), (gm.maxPlayers, gm.maxPlayersPhoton));
        // Turning it back on restores the configured 12.
        toggle.SetState(true, true);
        Assert.Equal(12, room.MaxPlayers);
        Element<REPOSlider>("Slider - Max Players").SetValue(16, true);
        Assert.Equal(16, room.MaxPlayers);
        Assert.Equal(16, gm.maxPlayers);
        // Leaving the room keeps this room's size from carrying into the next test.
        PhotonNetwork.LeaveRoom();
    }

    [Fact]
    public void ATooBigRoomStoresTheCapSkipsTheGameHandlerAndRetriesOnTheMaster()
    {
        // With default settings the requested size is over the cap, so creation fails and
        // HostLobby returns false.
        Assert.False(Rehost("Big lobby"));
        // Still null because the "too big" failure was handled here and not passed to the game.
        Assert.Null(NetworkConnect.instance.failure);
        Assert.Equal(20, Plugin.DetectedPhotonCap.Value);
        // The cap is written to the config file on disk as well as held in the entry.
        Assert.Contains("Detected Photon Cap = 20", File.ReadAllText(Host.ConfigFile));
        Assert.Equal((20, 20), (GameManager.instance.maxPlayers, GameManager.instance.maxPlayersPhoton));
        Assert.Equal(20, Players.Target);

        // The retry runs on the next frame and keeps the requested room name, sized to the
        // detected cap.
        Frames.Step();
        Assert.Equal("Big lobby", PhotonNetwork.CurrentRoom.Name);
        Assert.Equal(20, PhotonNetwork.CurrentRoom.MaxPlayers);
        Assert.Contains("Retrying room creation with 20 players...", Host.Log.ToString());
    }

    [Fact]
    public void OtherFailuresOrOnesWithoutAUsableCapOrDuringARetryGoToTheGame()
    {
        // Size 12 fits, so a room exists and the failure callbacks below are fed in by hand.
        Assert.True(Rehost("Failing", () => Plugin.MaxPlayers.Value = 12));
        NetworkConnect nc = NetworkConnect.instance;
        // Covers an unrelated message, the "too big" text with no cap, and a cap the handler
        // cannot use; each one reaches the game's handler and none stores a cap.
        foreach (string cause in new[] { "Game does not exist", TooBig, TooBig + " (max 1)" })
        {
            // The error code is passed through; only the message text decides how the failure is
            // handled.
            nc.OnJoinRoomFailed(32758, cause);
            Assert.Equal(cause, nc.failure);
        }
        Assert.Equal(0, Plugin.DetectedPhotonCap.Value);
        Assert.Contains("the cap could not be parsed", Host.Log.ToString());
        // With players scaling off, even a parsable cap of 16 is neither stored nor used.
        Plugin.PlayersEnabled.Value = false;
        nc.OnJoinRandomFailed(0, TooBig + " (max 16)");
        Assert.Equal(0, Plugin.DetectedPhotonCap.Value);

        // A second failure while the retry waits: the sizes follow it, the game handles it.
        Assert.False(Rehost("Waiting"));
        // A second failure while that retry waits goes to the game's handler, yet its cap of 16,
        // with a trailing period, is still parsed and stored.
        nc.OnCreateRoomFailed(0, TooBig + " (max 16).");
        Assert.Equal(TooBig + " (max 16).", nc.failure);
        Assert.Equal(16, Plugin.DetectedPhotonCap.Value);
        Frames.Step();
        // The pending retry uses the newer cap, 16, instead of the 20 it was started with.
        Assert.Equal(16, PhotonNetwork.CurrentRoom.MaxPlayers);
        PhotonNetwork.LeaveRoom();
    }

    [Fact]
    public void TheRetryFollowsRandomMatchmakingAndGivesUpAfterFifteenSeconds()
    {
        // With random matchmaking the retry makes a random room instead of the named one, at the
        // cap size.
        Assert.False(Rehost("Named", random: true));
        Frames.Step();
        Assert.StartsWith("Random room", PhotonNetwork.CurrentRoom.Name);
        Assert.Equal(20, PhotonNetwork.CurrentRoom.MaxPlayers);

        Assert.False(Rehost("Lost"));
        // Disconnecting leaves the retry no master server to return to.
        PhotonNetwork.Disconnect();
        // At 14.5 seconds the retry is still waiting; by 15.5 seconds it has given up.
        Frames.Run(14.5f);
        Assert.DoesNotContain("Could not get back", Host.Log.ToString());
        Frames.Run(1f);
        Assert.Contains("Could not get back to the Photon master server to retry.", Host.Log.ToString());
        Assert.False(PhotonNetwork.InRoom);
        // Given up, so the next failure starts a retry again.
        Assert.False(Rehost("Again"));
        Assert.Null(NetworkConnect.instance.failure);
        Frames.Step();
        Assert.Equal("Again", PhotonNetwork.CurrentRoom.Name);
    }
}

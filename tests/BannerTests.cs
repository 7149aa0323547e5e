/*
 * Checks the banner path: a banner event (code 167, from sender 2) must wait until the game
 * director reaches Main, then show once on the moon UI and be logged under "[Banner]". Receive
 * feeds event data straight into the networking client, and Shown searches the shared host log.
 * The other tests cover end-of-level cards that are dropped when the level stops being complete,
 * truck lines queued behind the intro, and end-of-level truck lines held until everyone has
 * arrived.
 */
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class BannerTests
{
    private static void Receive(params object[] content) =>
        PhotonNetwork.NetworkingClient.Receive(new EventData { Code = 167, CustomData = content, Sender = 2 });

    private static bool Shown(string title) => Host.Log.ToString().Contains("[Banner] " + title + ":");

    [Fact]
    public void AReceivedBannerShowsOnceTheLevelPlaysAndHoldsOffTheTutorial()
    {
        Host.Level();
        RunManager.instance.ChangeLevel(false, false);
        Receive("Hello", new[] { "from the host" });
        // Another event code, a one-element payload and a null title must all be ignored, or the
        // single-banner count below fails.
        PhotonNetwork.NetworkingClient.Receive(new EventData { Code = 1, CustomData = new object[] { "Other", new string[0] } });
        Receive("Short");
        Receive(null, new string[0]);
        while (GameDirector.instance.currentState != GameDirector.gameState.Main)
        {
            Frames.Step();
            Assert.False(Shown("Hello"));
        }

        Frames.Run(6f);
        Assert.Equal("Hello", MoonUI.instance.textTitle.text);
        // Splitting on the marker yields one more piece than there are matches, so exactly one
        // banner was logged.
        Assert.Equal(1, Host.Log.ToString().Split("[Banner]").Length - 1);

        // The moon asks for its tutorial card while a banner is on it.
        Receive("Again", new[] { "x" });
        Frames.Run(4f);
        // Invokes the private Tutorials method by reflection, and the banner's title and lines
        // must stay on the moon afterwards.
        typeof(MoonUI).GetMethod("Tutorials", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(MoonUI.instance, null);
        Assert.Equal("Again", MoonUI.instance.textTitle.text);
        Assert.Equal(new[] { "x" }, MoonUI.instance.attributes.Select(a => a.text));
    }

    [Fact]
    public void AnEndOfLevelCardIsDroppedOnceTheLevelIsNoLongerComplete()
    {
        Host.Level();
        RoundDirector rd = RoundDirector.instance;
        rd.allExtractionPointsCompleted = true;
        Receive("Dropped", new string[0], true);
        Frames.Step();
        // Completion is withdrawn one frame after the card arrives, so the card must never appear.
        rd.allExtractionPointsCompleted = false;
        Frames.Run(6f);
        Assert.False(Shown("Dropped"));

        rd.allExtractionPointsCompleted = true;
        Receive("Kept", new string[0], true);
        Frames.Run(2f);
        Assert.True(Shown("Kept"));
    }

    [Fact]
    public void TruckLinesWaitForTheIntroAndGoOutOneAtATime()
    {
        Host.Level();
        RunManager.instance.ChangeLevel(false, false);
        Announce.Truck("One");
        Announce.Truck("Two");
        var screen = TruckScreenText.instance;
        while (!screen.lines.Contains("One")) Frames.Step();
        Assert.Equal(new[] { "Welcome back, team.", "Let's get to work.", "One" }, screen.lines);
        Frames.Run(5f);
        Assert.Equal("Two", screen.lines.Last());
    }

    [Fact]
    public void AtTheEndTruckLinesWaitUntilEveryoneHasArrived()
    {
        Host.Level(4);
        PlayerAvatar late = Host.Player(3);
        late.transform.position = new Vector3(0f, 0f, 50f);
        Host.ExtractAll();
        Frames.Run(10f);
        PhotonNetwork.Sent.Clear();

        int shown = TruckScreenText.instance.lines.Count;
        Announce.Truck("<b>Home time</b>\n\nAll aboard");
        Frames.Run(10f);
        Assert.Equal(shown, TruckScreenText.instance.lines.Count);
        PhotonNetwork.Message banner = PhotonNetwork.Sent.Single(m => m.EventCode == 167);
        // Bold tags are stripped from the title, the text after the blank line becomes its one
        // line, and the flag is true.
        Assert.Equal(new object[] { "Home time", new[] { "All aboard" }, true }, (object[])banner.Content);

        late.transform.position = Vector3.zero;
        Frames.Run(20f);
        Assert.Contains(TruckScreenText.instance.lines, l => l.Contains("Home time"));
    }
}

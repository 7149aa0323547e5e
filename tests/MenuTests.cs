/*
 * Tests the Chaos Party lobby menu, built with MenuLib as two popup pages. The left page holds the
 * general controls and one button per category, and the right page shows the category last chosen.
 * Each control writes straight to its plugin config entry. Some controls resize the live Photon
 * room, and category and preset buttons show a status text worked out from the current settings.
 * LobbyMenu resets every setting, puts the run in the lobby menu and returns the button that opens
 * the menu, so each test starts from the same state. The room is reused across tests; a new one is
 * hosted only when none exists.
 */
using System.Linq;
using System.Text.RegularExpressions;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class MenuTests
{
    // Every setting at its default, then the run goes to the lobby menu; returns its Chaos Party button, if any.
    private static REPOButton LobbyMenu(System.Action setup = null)
    {
        Host.Load();
        Host.Defaults();
        setup?.Invoke();
        // Set after setup, so no setup can turn events off; the events test turns them off only
        // after the menu is open.
        Plugin.EventsEnabled.Value = true;
        // The room size cap the host met when it made the room.
        Plugin.DetectedPhotonCap.Value = PhotonNetwork.ServerMaxPlayers;
        // Hosts only when not already in a room, so tests share one room instead of hosting again
        // each time.
        if (!PhotonNetwork.InRoom) GameBoot.HostLobby("tests");
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
        // One frame lets the lobby menu create its button before the search.
        Frames.Step();
        // Returns null when the button was not built, which the host-only test relies on.
        return Object.FindObjectsByType<REPOButton>(FindObjectsSortMode.None).FirstOrDefault(b => b.name == "Button - Chaos Party");
    }

    /// <summary>
    /// OpenPages lists the left page first and the right page second; both properties throw when
    /// fewer pages are open.
    /// </summary>
    private static REPOPopupPage Left => MenuAPI.OpenPages[0];
    private static REPOPopupPage Right => MenuAPI.OpenPages[1];

    // The page's element of that name; preset buttons carry ACTIVE after the name.
    private static T Element<T>(REPOPopupPage page, string name) where T : Component =>
        page.Elements.First(e => e.name == name || e.name.StartsWith(name + "  ")).GetComponent<T>();

    /// <summary>
    /// activeSelf reads the element's own flag, which the section toggles switch, not whether a
    /// parent is hidden.
    /// </summary>
    private static bool Shown(REPOPopupPage page, string name) => Element<RectTransform>(page, name).gameObject.activeSelf;

    // A category button's status text.
    private static string Status(string category) =>
        Regex.Match(Element<REPOButton>(Left, "Button - " + category).labelTMP.text, "<size=70%>(.*)</size>").Groups[1].Value;

    private static void Press(REPOPopupPage page, string text) => Element<REPOButton>(page, "Button - " + text).Press();

    [Fact]
    public void TheHostOpensTheMenuInTheLobbyAndItsControlsWriteTheSettings()
    {
        // Only X is set; the Y of 100 is the default position.
        REPOButton open = LobbyMenu(() => Plugin.LobbyButtonX.Value = 200f);
        Assert.Equal((200f, 100f), (open.rectTransform.anchoredPosition.x, open.rectTransform.anchoredPosition.y));
        open.Press();

        Assert.Equal(2, MenuAPI.OpenPages.Count);
        Assert.Equal(new[] { "Button - Back", "Toggle - Unlimited Players", "Slider - Max Players", "Toggle - Late Join", "Toggle - Starter Kit",
            "Slider - Max Upgrades", "Button - Presets", "Button - Difficulty", "Button - Upgrades", "Button - Chaos", "Button - Events" },
            Left.Elements.Select(e => e.name));
        // The slider's maximum follows the detected cap that LobbyMenu sets from the server's
        // maximum.
        Assert.Equal(20f, Element<REPOSlider>(Left, "Slider - Max Players").max);
        Assert.Equal("Default", Status("Presets"));

        Press(Left, "Difficulty");
        Assert.Equal("Difficulty", Right.name);
        // Turning the haul goal off writes HaulEnabled, and the Difficulty status drops to "2/3",
        // the enabled toggles out of all toggles in that category.
        Element<REPOToggle>(Right, "Toggle - Haul Goal").SetState(false, true);
        Assert.False(Plugin.HaulEnabled.Value);
        Assert.Equal("2/3", Status("Difficulty"));
        // The max players slider resizes the live room as soon as it changes.
        Element<REPOSlider>(Left, "Slider - Max Players").SetValue(12f, true);
        Assert.Equal(12, PhotonNetwork.CurrentRoom.MaxPlayers);
        // The room's size as it was.
        Element<REPOSlider>(Left, "Slider - Max Players").SetValue(20f, true);

        Press(Left, "Presets");
        // The hand-made haul change means no preset matches, so the status reads Custom.
        Assert.Equal("Custom", Status("Presets"));
        // Nightmare turns the haul goal back on as well as setting its own values.
        Press(Right, "Nightmare");
        Assert.Equal(0.25f, Plugin.EnemyPerPlayer.Value);
        Assert.True(Plugin.HaulEnabled.Value);
        Assert.False(Plugin.TotemEnabled.Value);
        Assert.Equal("Nightmare", Status("Presets"));
        Assert.Contains("ACTIVE", Element<REPOButton>(Right, "Button - Nightmare").labelTMP.text);

        // Escape on the left page closes the right page too.
        Left.PressEscape();
        Assert.Empty(MenuAPI.OpenPages);
    }

    [Fact]
    public void OnlyTheHostOrASinglePlayerGetsTheButton()
    {
        Host.Load();
        if (!PhotonNetwork.InRoom) GameBoot.HostLobby("tests");
        // A second player joins, so master client status can be handed to them.
        Player other = PhotonNetwork.RemoteJoin("Other");
        // The host's id is kept so the finally block can give master status back.
        int host = PhotonNetwork.CurrentRoom.MasterClientId;
        try
        {
            // In someone else's room.
            PhotonNetwork.CurrentRoom.MasterClientId = other.ActorNumber;
            Assert.Null(LobbyMenu());
            // In single player the button appears even though this client was not the master.
            GameBoot.SinglePlayer();
            Assert.NotNull(LobbyMenu());
        }
        finally
        {
            PhotonNetwork.CurrentRoom.MasterClientId = host;
            PhotonNetwork.RemoteLeave(other);
            // SinglePlayer changes the game mode, so it is set back to 1 before the next test
            // runs.
            GameManager.instance.gameMode = 1;
        }
        Assert.NotNull(LobbyMenu());
    }

    [Fact]
    public void SectionChildrenHideWhileTheirToggleIsOffAndMaxUpgradesNeedsLateJoinAndStarterKit()
    {
        REPOButton open = LobbyMenu();
        // Set before the menu opens, so the Max Upgrades slider is built hidden.
        Plugin.StarterKitEnabled.Value = false;
        open.Press();
        Assert.True(Shown(Left, "Toggle - Starter Kit"));
        Assert.False(Shown(Left, "Slider - Max Upgrades"));

        Element<REPOToggle>(Left, "Toggle - Starter Kit").SetState(true, true);
        Assert.True(Shown(Left, "Slider - Max Upgrades"));
        // Late Join hides both Starter Kit and Max Upgrades, so the toggles nest; turning it back
        // on shows Max Upgrades again because Starter Kit is still on.
        Element<REPOToggle>(Left, "Toggle - Late Join").SetState(false, true);
        Assert.False(Shown(Left, "Toggle - Starter Kit"));
        Assert.False(Shown(Left, "Slider - Max Upgrades"));
        Element<REPOToggle>(Left, "Toggle - Late Join").SetState(true, true);
        Assert.True(Shown(Left, "Slider - Max Upgrades"));

        // Unlimited off hides the slider and sets the room to 6; back on, the room takes the
        // slider's value, the cap of 20.
        Element<REPOToggle>(Left, "Toggle - Unlimited Players").SetState(false, true);
        Assert.False(Shown(Left, "Slider - Max Players"));
        Assert.Equal(6, PhotonNetwork.CurrentRoom.MaxPlayers);
        Element<REPOToggle>(Left, "Toggle - Unlimited Players").SetState(true, true);
        Assert.True(Shown(Left, "Slider - Max Players"));
        Assert.Equal(20, PhotonNetwork.CurrentRoom.MaxPlayers);

        // A section built while off starts with its children hidden.
        Plugin.TotemEnabled.Value = false;
        Press(Left, "Chaos");
        Assert.False(Shown(Right, "Input Field - Totem Item"));
        Assert.False(Shown(Right, "Slider - Health"));
        // Chance is not part of the Totem section, so it stays visible.
        Assert.True(Shown(Right, "Slider - Chance"));
        Element<REPOToggle>(Right, "Toggle - Totem of Undying").SetState(true, true);
        Assert.True(Shown(Right, "Input Field - Totem Item"));
        // With the totem back on, every Chaos toggle counts, giving "4/4".
        Assert.Equal("4/4", Status("Chaos"));
    }

    [Fact]
    public void SlidersAndTheTextInputWriteTheirEntries()
    {
        LobbyMenu().Press();
        Press(Left, "Upgrades");
        REPOSlider perPlayer = Element<REPOSlider>(Right, "Slider - Price Per Extra Player");
        // The slider shows the price in percent: the entry's 1.25 reads as 125, and 150 writes
        // 1.5.
        Assert.Equal(125f, perPlayer.value);
        Assert.Equal(200f, perPlayer.max);
        perPlayer.SetValue(150f, true);
        Assert.Equal(1.5f, Plugin.SharedUpgradeCostPerPlayer.Value);
        Element<REPOSlider>(Right, "Slider - Shop Size").SetValue(2.34f, true);
        // 2.34 is stored as 2.3, so the slider rounds to one decimal place.
        Assert.Equal(2.3f, Plugin.ShopSize.Value, 4);
        Element<REPOToggle>(Right, "Toggle - Unlimited Rerolls").SetState(true, true);
        Assert.True(Plugin.UnlimitedRerolls.Value);

        Press(Left, "Chaos");
        REPOInputField item = Element<REPOInputField>(Right, "Input Field - Totem Item");
        Assert.Equal("Rubber Duck", item.value);
        // Leading and trailing spaces are trimmed before the value is saved.
        item.SetValue("  Golden Statue ", true);
        Assert.Equal("Golden Statue", Plugin.TotemItem.Value);
        // Input that is only spaces is ignored and the previous item stays.
        item.SetValue("   ", true);
        Assert.Equal("Golden Statue", Plugin.TotemItem.Value);
        Element<REPOSlider>(Right, "Slider - Chance").SetValue(70f, true);
        // The percent slider writes a whole number to EventChance.
        Assert.Equal(70, Plugin.EventChance.Value);
    }

    [Fact]
    public void PresetsSetWhatTheyCoverResetTheRestAndMatchWhenEveryValueDoes()
    {
        LobbyMenu().Press();
        // BasePlayers and HealthMax are outside every preset, so the preset changes below must
        // leave them alone.
        Plugin.BasePlayers.Value = 8;
        Plugin.HealthMax.Value = 9f;
        Press(Left, "Presets");
        Press(Right, "Chill");
        Assert.Equal(0.05f, Plugin.EnemyPerPlayer.Value);
        Assert.Equal(100, Plugin.TotemHeal.Value);
        Assert.True(Plugin.UnlimitedRerolls.Value);

        // Switching from Chill to Chaos resets the values that Chill set and Chaos does not, so no
        // trace of Chill stays.
        Press(Right, "Chaos");
        Assert.Equal("Chaos", Status("Presets"));
        // What Chaos does not set went back to its default.
        Assert.Equal(50, Plugin.TotemHeal.Value);
        Assert.Equal(0.1f, Plugin.HealthPerPlayer.Value);
        Assert.Equal(1.25f, Plugin.SharedUpgradeCostPerPlayer.Value);
        // Entries no preset covers stay.
        Assert.Equal(8, Plugin.BasePlayers.Value);
        Assert.Equal(9f, Plugin.HealthMax.Value);
        // Exactly one preset matches the current values.
        Assert.Equal(new[] { "Chaos" }, Presets.All.Where(Presets.Matches).Select(p => p.Name));
        Assert.DoesNotContain("ACTIVE", Element<REPOButton>(Right, "Button - Chill").labelTMP.text);

        // Floats match within half a hundredth; anything else changed by hand makes it Custom.
        Plugin.MapPerPlayer.Value = 0.146f;
        // 0.146 is within 0.005 of the 0.15 restored two steps later, so the third preset, Chaos,
        // still counts as active; 0.14 is 0.01 off, so no preset is active.
        Assert.Same(Presets.All[2], Presets.Active());
        Plugin.MapPerPlayer.Value = 0.14f;
        Assert.Null(Presets.Active());
        Plugin.MapPerPlayer.Value = 0.15f;
        // With MapPerPlayer back in range, a hand-changed EventBoost alone is enough to make the
        // state Custom.
        Plugin.EventBoost.Value = 4;
        Assert.Null(Presets.Active());

        // Default puts every covered entry back to its DefaultValue.
        Press(Right, "Default");
        Assert.Equal(Plugin.EventBoost.DefaultValue, Plugin.EventBoost.Value);
        Assert.Equal("Default", Status("Presets"));
    }

    [Fact]
    public void EventsPageTurnsAllEventsOnOrOffOrOneAtATime()
    {
        LobbyMenu().Press();
        Press(Left, "Events");
        int count = Events.All.Count;
        // The page has one toggle per defined event, and all start on.
        Assert.Equal(count, Right.Elements.Count(e => e.name.StartsWith("Toggle - ")));
        Assert.Equal($"{count}/{count}", Status("Events"));

        // All Off writes every event entry and refreshes the toggles already on the page.
        Press(Right, "All Off");
        Assert.All(Events.All, d => Assert.False(d.Enabled.Value));
        Assert.All(Right.Elements.Select(e => e.GetComponent<REPOToggle>()).Where(t => t != null), t => Assert.False(t.state));
        Assert.Equal($"0/{count}", Status("Events"));

        Element<REPOToggle>(Right, "Toggle - Bounty Hunt").SetState(true, true);
        Assert.True(Events.All.Single(d => d.Name == "Bounty Hunt").Enabled.Value);
        Assert.Equal($"1/{count}", Status("Events"));
        Press(Right, "All On");
        Assert.All(Events.All, d => Assert.True(d.Enabled.Value));

        // With random events off, opening the page shows a warning label as its first element.
        Plugin.EventsEnabled.Value = false;
        Press(Left, "Events");
        Assert.StartsWith("Label - <color=#ff7a6b>Random Events is OFF", Right.Elements[0].name);
    }

    [Fact]
    public void BackClosesBothPagesAndTheMenuReopensOnTheLastCategory()
    {
        REPOButton open = LobbyMenu();
        open.Press();
        Press(Left, "Upgrades");
        // The first right page is kept so the test can check that it is destroyed.
        REPOPopupPage right = Right;
        Press(Left, "Chaos");
        Assert.Equal(2, MenuAPI.OpenPages.Count);
        // The replaced page is destroyed only by the next frame; Unity's == null is true for
        // destroyed objects.
        Frames.Step();
        Assert.True(right == null);

        Press(Left, "Back");
        Assert.Empty(MenuAPI.OpenPages);
        // Reopening shows the last category, and only its button gets the highlight colour.
        open.Press();
        Assert.Equal("Chaos", Right.name);
        Assert.Equal(new Color(1f, 0.61f, 0f), Element<REPOButton>(Left, "Button - Chaos").labelTMP.color);
        Assert.Equal(Color.white, Element<REPOButton>(Left, "Button - Presets").labelTMP.color);
    }
}

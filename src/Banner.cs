/*
 * Shows a title card with text lines on the game's moon UI and mirrors it to other players in a
 * multiplayer room through a Photon event. Send raises the event for the other players and then
 * runs Show locally, while OnEvent checks each received payload and runs the same Show. Show waits
 * until a generated level is in its main state and the moon UI is idle, then writes the title and
 * lines into the UI's private fields through Harmony field references. The static Showing flag
 * lets one banner run at a time, since any other Show waits while it is set. Init must subscribe
 * OnEvent before remote banners can appear.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ChaosParty;

internal static class Banner
{
    /// <summary>
    /// Only events with this code are handled; OnEvent returns early on any other code.
    /// </summary>
    private const byte EventCode = 167;
    private static readonly AccessTools.FieldRef<MoonUI, System.Collections.Generic.List<Moon.MoonAttribute>> attributes =
        AccessTools.FieldRefAccess<MoonUI, System.Collections.Generic.List<Moon.MoonAttribute>>("attributes");
    private static readonly AccessTools.FieldRef<MoonUI, bool> stateImpulse =
        AccessTools.FieldRefAccess<MoonUI, bool>("stateImpulse");
    private static readonly AccessTools.FieldRef<MoonUI, MoonUI.State> moonState =
        AccessTools.FieldRefAccess<MoonUI, MoonUI.State>("state");
    private static readonly AccessTools.FieldRef<RoundDirector, bool> allExtracted =
        AccessTools.FieldRefAccess<RoundDirector, bool>("allExtractionPointsCompleted");

    // True from when a card decides to show until its moon card has faded out or timed out.
    internal static bool Showing;

    internal static void Init()
    {
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    /// <summary>
    /// With no moon UI this counts as idle; otherwise the UI must be Hidden with no pending state
    /// impulse.
    /// </summary>
    internal static bool MoonIdle => MoonUI.instance == null || (moonState(MoonUI.instance) == MoonUI.State.Hidden && !stateImpulse(MoonUI.instance));

    internal static void Send(string title, string[] lines, bool endOfLevel = false)
    {
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
        {
            try
            {
                PhotonNetwork.RaiseEvent(EventCode, new object[] { title, lines, endOfLevel },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, ExitGames.Client.Photon.SendOptions.SendReliable);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Banner send failed: " + e.Message); }
        }
        // Others excludes the sender, so it shows its own copy here, even if the send failed.
        Runner.Run(Show(title, lines, endOfLevel));
    }

    private static void OnEvent(ExitGames.Client.Photon.EventData data)
    {
        if (data.Code != EventCode) return;
        try
        {
            // The payload is [title, lines, endOfLevel]: fewer than two elements or an empty title
            // drops it, and non-array lines become empty.
            if (data.CustomData is not object[] args || args.Length < 2) return;
            string title = args[0] as string;
            string[] lines = args[1] as string[] ?? Array.Empty<string>();
            if (string.IsNullOrEmpty(title)) return;
            // A missing third element or a non-bool one gives false, so two-element payloads show
            // as normal banners.
            bool endOfLevel = args.Length > 2 && args[2] is bool e && e;
            Runner.Run(Show(title, lines, endOfLevel));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Banner receive failed: " + e.Message); }
    }

    // True when an end-of-level banner no longer applies: not in a level, no round director, or the
    // level's extraction isn't complete.
    private static bool LevelOver => !SemiFunc.RunIsLevel() || RoundDirector.instance == null || !allExtracted(RoundDirector.instance);

    private static IEnumerator Show(string title, string[] lines, bool endOfLevel)
    {
        // Wait until we're actually in a level and the level card has faded away.
        float timeout = 90f;
        // Up to 90 seconds of frame time is spent waiting; an end-of-level banner gives up once
        // extraction is no longer complete.
        while (timeout > 0f && (!SemiFunc.RunIsLevel() || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated
            || GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main
            || MoonUI.instance == null || !MoonIdle || Showing))
        {
            if (endOfLevel && LevelOver) yield break;
            timeout -= Time.deltaTime;
            yield return null;
        }
        if (timeout <= 0f || (endOfLevel && LevelOver)) yield break;

        MoonUI ui = MoonUI.instance;
        // Clear the moon images before assigning a title.
        foreach (var img in new[] { ui.moonGraphicPreviousest, ui.moonGraphicPrevious, ui.moonGraphicCurrent, ui.moonGraphicNext })
        {
            img.texture = null;
            img.color = Color.clear;
        }
        ui.textTitle.text = title;
        // Each line becomes one moon attribute, replacing the list the UI held.
        attributes(ui) = lines.Select(l => new Moon.MoonAttribute { text = l }).ToList();
        Showing = true;
        ui.SetState(MoonUI.State.In);
        Plugin.Log.LogInfo($"[Banner] {title}: {string.Join(" | ", lines)}");
        // Hold until the card has gone away, or until a different MoonUI instance has taken over.
        timeout = 40f;
        yield return null;
        while (timeout > 0f && MoonUI.instance == ui && ui != null && moonState(ui) != MoonUI.State.Hidden)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }
        // Reached when the card hides, another MoonUI takes over, or 40 seconds pass, which frees
        // any waiting Show.
        Showing = false;
    }
}

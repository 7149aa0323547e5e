using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace ChaosParty;

/// <summary>
/// One queue for everything that writes on the truck screen, so lines don't
/// overwrite each other. The truck plays its own intro first, so instead of
/// firing messages at a fixed timer the pump waits until the truck is idle.
/// </summary>
internal static class Announce
{
    /// <summary>
    /// Entries are functions, so a line's text is built when it is shown, not when it is queued.
    /// </summary>
    private static readonly Queue<Func<string>> queue = new Queue<Func<string>>();

    private static readonly AccessTools.FieldRef<TruckScreenText, bool> isTyping =
        AccessTools.FieldRefAccess<TruckScreenText, bool>("isTyping");

    private static readonly AccessTools.FieldRef<TruckScreenText, bool> started =
        AccessTools.FieldRefAccess<TruckScreenText, bool>("started");

    private static readonly AccessTools.FieldRef<TruckScreenText, int> pageIndex =
        AccessTools.FieldRefAccess<TruckScreenText, int>("currentPageIndex");

    private static readonly AccessTools.FieldRef<TruckScreenText, int> lineIndex =
        AccessTools.FieldRefAccess<TruckScreenText, int>("currentLineIndex");

    private static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> inTruck =
        AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inTruck");

    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> finalHeal =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("finalHeal");

    private static readonly AccessTools.FieldRef<RoundDirector, bool> allExtracted =
        AccessTools.FieldRefAccess<RoundDirector, bool>("allExtractionPointsCompleted");

    private static readonly AccessTools.FieldRef<TruckScreenText, TruckScreenText.PlayerChatBoxState> chatState =
        AccessTools.FieldRefAccess<TruckScreenText, TruckScreenText.PlayerChatBoxState>("playerChatBoxState");

    private static readonly Regex tags = new Regex(@"<[^>]+>");
    /// <summary>
    /// Set while a pump is active. Truck starts a new pump only when this is false, so at most one
    /// pump runs.
    /// </summary>
    private static bool running;

    /// <summary>The truck has started and typed out every line of its current page.</summary>
    private static bool IntroDone(TruckScreenText t)
    {
        if (!started(t) || isTyping(t)) return false;
        int page = pageIndex(t);
        // With no pages, or an index out of range, the intro counts as done, so the pump isn't
        // held by a page it can't inspect.
        if (t.pages == null || page < 0 || page >= t.pages.Count) return true;
        return lineIndex(t) >= t.pages[page].textLines.Count;
    }

    /// <summary>
    /// A null list counts as empty. Disabled avatars are left out, so they never hold up
    /// EveryoneArrived.
    /// </summary>
    private static IEnumerable<PlayerAvatar> Alive() =>
        (SemiFunc.PlayerGetList() ?? new List<PlayerAvatar>()).Where(p => p != null && !Av.Disabled(p));

    /// <summary>Avatars currently in the truck, by instance id (for the recap, which reads them outside this file).</summary>
    internal static IEnumerable<int> InTruck() =>
        Alive().Where(p => p.RoomVolumeCheck != null && inTruck(p.RoomVolumeCheck))
               .Select(p => p.GetInstanceID());

    /// <summary>A level whose extraction points are all completed.</summary>
    internal static bool EndPhase =>
        SemiFunc.RunIsLevel() && RoundDirector.instance != null && allExtracted(RoundDirector.instance);

    /// <summary>Every living player has reached the truck.</summary>
    private static bool EveryoneArrived() =>
        Alive().All(p => finalHeal(p));

    /// <summary>Nobody is chatting on the truck screen.</summary>
    private static bool ScreenIdle(TruckScreenText t) =>
        t != null && chatState(t) == TruckScreenText.PlayerChatBoxState.noChatting;

    /// <summary>
    /// Queues a fixed line for the truck screen. Once all extractions are done,
    /// the host also sends it as a banner: the first line as the title, the
    /// rest below it, without markup.
    /// </summary>
    internal static void Truck(string message, bool banner = true)
    {
        if (string.IsNullOrEmpty(message)) return;

        if (banner && Plugin.IsHost && EndPhase)
        {
            // Tags and blank lines are dropped. For example, "<b>Hi</b>\n\nThere" gives the title
            // "Hi" and the body ["There"]. If nothing is left, no banner goes out, but the line is
            // still queued.
            var lines = message.Split('\n')
                .Select(l => tags.Replace(l, "").Trim()).Where(l => l.Length > 0).ToArray();
            if (lines.Length > 0)
                Banner.Send(lines[0], lines.Skip(1).ToArray(), true);
        }

        Truck(() => message);
    }

    /// <summary>The text is read when the line comes up on screen.</summary>
    internal static void Truck(Func<string> message)
    {
        // Only the host queues; on clients the call does nothing.
        if (!Plugin.IsHost || message == null) return;
        queue.Enqueue(message);
        // Runs on the runner, so the pump keeps going across level changes.
        if (!running) Runner.Run(Pump());
    }

    private static IEnumerator Pump()
    {
        running = true;
        try
        {
            while (queue.Count > 0)
            {
                // Wait out the truck's own intro, with a timeout in case that
                // page never starts.
                float timeout = 40f;
                // This counts down by frame time, so it lasts about 40 seconds. When it runs out,
                // the line goes out anyway with the warning below.
                while (timeout > 0f && (TruckScreenText.instance == null || !IntroDone(TruckScreenText.instance)))
                {
                    timeout -= Time.deltaTime;
                    yield return null;
                }

                // The end sequence's own greetings come after the ending starts,
                // so messages written along with it get buried; keep them for
                // afterwards.
                if (EndPhase && !EveryoneArrived())
                {
                    float hold = 600f;
                    // The hold ends when everyone arrives, when the end phase ends, when someone
                    // starts chatting or the screen is gone, or after 600 seconds.
                    while (hold > 0f && EndPhase && !EveryoneArrived() && ScreenIdle(TruckScreenText.instance))
                    {
                        hold -= Time.deltaTime;
                        yield return null;
                    }
                    yield return new WaitForSeconds(1f);
                }

                // Wait out whatever is being typed: the chat preview draws a copy
                // of any line that isn't fully typed, so it would show twice.
                float typingWait = 20f;
                while (typingWait > 0f && TruckScreenText.instance != null && isTyping(TruckScreenText.instance))
                {
                    typingWait -= Time.deltaTime;
                    yield return null;
                }

                // A settle moment, so a line doesn't land on the last word
                // as the previous one finishes typing.
                yield return new WaitForSeconds(1.5f);

                // Clear may have emptied the queue during the waits above; the pump then ends.
                if (queue.Count == 0) break;
                // The text function is called now, at display time.
                string text = queue.Dequeue()();
                // A line with no screen or with empty text is dropped, and the loop moves on.
                if (TruckScreenText.instance == null || string.IsNullOrEmpty(text)) continue;

                if (timeout <= 0f) Plugin.Log.LogWarning("[Announce] Truck intro didn't finish in time, sending anyway.");
                TruckScreenText.instance.MessageSendCustom("", text, 0);
                Plugin.Log.LogInfo("[Announce] " + text);
                yield return new WaitForSeconds(0.5f);
            }
        }
        finally
        {
            // Clears the flag even when the loop throws, so a later Truck call can start a new
            // pump.
            running = false;
        }
    }

    /// <summary>Forget anything still waiting.</summary>
    internal static void Clear()
    {
        // A running pump is not stopped here. It finds the queue empty and ends.
        queue.Clear();
    }
}

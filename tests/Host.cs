// Loads the plug-in once for every test, as the example does, and plays the host's part: a lobby,
// a level, players who carry valuables into the extraction points.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChaosParty.Tests;

internal static class Host
{
    internal static readonly StringWriter Log = new StringWriter();
    // What the start printed, and the config file it left.
    internal static string StartLog, StartConfig;
    private static bool loaded;

    internal static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

    internal static void Load()
    {
        if (loaded) return;
        loaded = true;
        // A value edited in the file before the start.
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile, "[Menu]\nLobby Button X = 200\n");
        Console.SetOut(Log);
        Chainloader.LoadPlugin(typeof(Plugin).Assembly);
        StartLog = Log.ToString();
        StartConfig = File.ReadAllText(ConfigFile);
    }

    // Every setting at its default, random events off.
    internal static void Defaults()
    {
        foreach (FieldInfo f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)))
        {
            var entry = (ConfigEntryBase)f.GetValue(null);
            entry.BoxedValue = entry.DefaultValue;
        }
        foreach (Events.Def def in Events.All) def.Enabled.Value = true;
        Plugin.EventsEnabled.Value = false;
    }

    // Only this event, every level.
    internal static void Only(Events.Kind kind)
    {
        Plugin.EventsEnabled.Value = true;
        Plugin.EventChance.Value = 100;
        foreach (Events.Def def in Events.All) def.Enabled.Value = def.Kind == kind;
    }

    // Hosts a lobby of this many players, then plays into the first level until it is playing.
    internal static void Level(int players = 6, Action setup = null)
    {
        Load();
        Defaults();
        setup?.Invoke();
        UnityEngine.Random.InitState(7);
        if (!PhotonNetwork.InRoom) GameBoot.HostLobby("tests");
        // A new save for every test.
        StatsManager.instance.SaveFileCreate();
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
        Frames.Step();
        foreach (Photon.Realtime.Player p in PhotonNetwork.CurrentRoom.Players.Values.Where(p => !p.IsLocal).ToList()) PhotonNetwork.RemoteLeave(p);
        for (int i = 1; i < players; i++) PhotonNetwork.RemoteJoin("Player" + i);
        RunManager.instance.levelsCompleted = 0;
        RunManager.instance.ChangeLevel(false, false);
        Frames.Run(3f);
        Log.GetStringBuilder().Clear();
    }

    internal static PlayerAvatar Player(int index) => GameDirector.instance.PlayerList[index];

    // The player picks the object up and walks it there a metre at a time.
    internal static void Carry(PlayerAvatar player, GameObject obj, Vector3 to)
    {
        var grab = obj.GetComponent<PhysGrabObject>();
        grab.GrabStarted(player.GetComponent<PhysGrabber>());
        Vector3 from = obj.transform.position;
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to)));
        for (int i = 1; i <= steps; i++)
        {
            obj.transform.position = from + (to - from) * ((float)i / steps);
            Frames.Step();
        }
        grab.GrabEnded(player.GetComponent<PhysGrabber>());
        Frames.Step();
    }

    // Every extraction point is opened in turn and filled with valuables until it is done.
    internal static void ExtractAll(PlayerAvatar carrier = null)
    {
        foreach (GameObject point in RoundDirector.instance.extractionPointList)
        {
            var extraction = point.GetComponent<ExtractionPoint>();
            extraction.ButtonPress();
            Frames.Step();
            while (extraction.currentState != ExtractionPoint.State.Completed)
            {
                ValuableObject v = ValuableDirector.instance.valuableList.First(x => x != null && !x.roomVolumeCheck.inExtractionPoint);
                if (carrier != null) Carry(carrier, v.gameObject, point.transform.position);
                else v.transform.position = point.transform.position;
                Frames.Step();
            }
        }
    }

    // Only the event of this name, every level.
    internal static void Only(string name)
    {
        Only(Events.Kind.None);
        foreach (Events.Def def in Events.All) def.Enabled.Value = def.Name == name;
    }
}

// Plays the host's part and no more: loads the plug-in as BepInEx's chain loader does, runs the
// frame loop, and plays a short session on the game's stand-in as the host of a lobby of 6
// players: the lobby menu is built, one level is played to its last extraction, then the run
// goes to the shop. The plug-in's log is printed as it goes.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;

Chainloader.LoadPlugin(typeof(ChaosParty.Plugin).Assembly);

GameBoot.HostLobby("Chaos lobby");
// A room too big for the server is made again on the next frame, back on the master server.
Frames.Step();
foreach (string name in new[] { "Ann", "Bo", "Cy", "Di", "Ed" }) PhotonNetwork.RemoteJoin(name);
Console.WriteLine($"-- Lobby: {PhotonNetwork.CurrentRoom.PlayerCount} players, room size {PhotonNetwork.CurrentRoom.MaxPlayers}.");

RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
Frames.Step();
Console.WriteLine("-- Lobby menu: " + string.Join(", ", UnityEngine.Object.FindObjectsByType<MenuLib.MonoBehaviors.REPOButton>(FindObjectsSortMode.None).Select(b => b.labelTMP.text)));

RunManager.instance.ChangeLevel(false, false);
Frames.Run(3f);
RoundDirector round = RoundDirector.instance;
Console.WriteLine($"-- {RunManager.instance.levelCurrent.name}: haul goal ${round.haulGoal}, {round.extractionPoints} extraction points.");

// Each player in turn carries valuables into the open extraction point until it is done.
int turn = 0;
foreach (GameObject pointObject in round.extractionPointList)
{
    ExtractionPoint point = pointObject.GetComponent<ExtractionPoint>();
    point.ButtonPress();
    Frames.Step();
    while (point.currentState != ExtractionPoint.State.Completed)
    {
        ValuableObject valuable = ValuableDirector.instance.valuableList.FirstOrDefault(v => v != null && !v.roomVolumeCheck.inExtractionPoint);
        if (valuable == null) break;
        PlayerAvatar carrier = GameDirector.instance.PlayerList[turn++ % GameDirector.instance.PlayerList.Count];
        PhysGrabObject grab = valuable.GetComponent<PhysGrabObject>();
        grab.GrabStarted(carrier.GetComponent<PhysGrabber>());
        Vector3 from = valuable.transform.position, to = pointObject.transform.position;
        int steps = Mathf.CeilToInt(Vector3.Distance(from, to));
        for (int step = 1; step <= steps; step++)
        {
            valuable.transform.position = from + (to - from) * ((float)step / steps);
            Frames.Step();
        }
        grab.GrabEnded(carrier.GetComponent<PhysGrabber>());
        Frames.Step();
    }
}
Frames.Run(8f);
Console.WriteLine("-- Truck screen:\n   " + string.Join("\n   ", TruckScreenText.instance.lines));

RunManager.instance.ChangeLevel(true, false);
Frames.Run(2f);
Console.WriteLine($"-- {RunManager.instance.levelCurrent.name}: {UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Count(a => a.shopItem)} items for sale.");

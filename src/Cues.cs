using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ChaosParty;

internal static class Cues
{
    private static readonly AccessTools.FieldRef<AmbienceBreakers, PhotonView> breakersView =
        AccessTools.FieldRefAccess<AmbienceBreakers, PhotonView>("photonView");

    // The arrival stinger: a random ambience breaker sound played at each group of players.
    // In multiplayer it's sent to everyone over the breakers' view; otherwise it plays locally.
    internal static void Stinger()
    {
        try
        {
            var breakers = AmbienceBreakers.instance;
            var ambiences = LevelGenerator.Instance?.Level?.AmbiencePresets
                ?.Where(a => a != null && a.breakers != null && a.breakers.Count > 0).ToList();
            if (breakers == null || ambiences == null || ambiences.Count == 0) return;
            // One preset and index for every spot, so all groups hear the same sound.
            LevelAmbience preset = ambiences[UnityEngine.Random.Range(0, ambiences.Count)];
            int index = UnityEngine.Random.Range(0, preset.breakers.Count);
            // Players standing together get one stinger.
            var spots = new List<Vector3>();
            foreach (var p in Upgrades.Players())
            {
                Vector3 pos = p.transform.position;
                // The first player seen in a group marks its spot; players at 0, 8 and 20 along a
                // line give spots at 0 and 20.
                if (!spots.Any(s => Vector3.Distance(s, pos) < 12f)) spots.Add(pos);
            }
            PhotonView view = SemiFunc.IsMultiplayer() ? breakersView(breakers) : null;
            foreach (var pos in spots)
            {
                // RpcTarget.All includes this client, so it isn't also played locally.
                if (view != null) view.RPC(nameof(AmbienceBreakers.PlaySoundRPC), RpcTarget.All, pos, preset.name, index);
                else breakers.PlaySoundRPC(pos, preset.name, index, default);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Stinger failed: " + e.Message); }
    }

    /// <summary>Opt-in and fire-and-forget: a chat send that fails is logged and dropped.
    /// Leading '/' is stripped.</summary>
    internal static void Speak(string text)
    {
        if (!Plugin.EventSpeak.Value || string.IsNullOrWhiteSpace(text)) return;
        try { PlayerAvatar.instance?.ChatMessageSend(text.TrimStart('/'), null); }
        catch (Exception e) { Plugin.Log.LogWarning("Speak failed: " + e.Message); }
    }
}

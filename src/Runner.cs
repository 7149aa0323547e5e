using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ChaosParty;

/// <summary>
/// A permanent, hidden object that hosts our coroutines, so they keep
/// running across level changes (the scenes of a run get unloaded, a
/// coroutine started by one of their MonoBehaviours dies with it).
/// </summary>
internal class Runner : MonoBehaviour
{
    private static Runner instance;

    internal static Runner Instance
    {
        get
        {
            if (instance == null)
            {
                // HideAndDontSave keeps the object out of the hierarchy and out of scene saves.
                // Unity's == also reports a destroyed object as null, so a runner that was
                // destroyed is built again.
                var go = new GameObject("ChaosParty.Runner") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Runner>();
            }
            return instance;
        }
    }

    private void Update()
    {
        // A silent failure here is worse than a noisy one, so report it.
        try { Totem.Tick(); }
        catch (Exception e) { Plugin.Log.LogError("Totem scan failed: " + e); }

        // Each tick has its own try, so one that throws doesn't stop the ones after it.
        try { LateJoin.Tick(); }
        catch (Exception e) { Plugin.Log.LogError("Late join check failed: " + e); }

        // After the late join check, so a recap that goes out as someone joins
        // is the same list they get welcomed with.
        try { Recap.Tick(); }
        catch (Exception e) { Plugin.Log.LogError("Recap tick failed: " + e); }
    }

    internal static Coroutine Run(IEnumerator routine) => Instance.StartCoroutine(Safe(routine));

    /// <summary>
    /// C# forbids a yield return inside a try that has a catch, so only MoveNext and Current sit in
    /// the try. A throw from the routine is logged and ends only that routine, not the runner.
    /// </summary>
    private static IEnumerator Safe(IEnumerator routine)
    {
        while (true)
        {
            object current;
            try
            {
                if (!routine.MoveNext()) yield break;
                current = routine.Current;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Coroutine failed: " + e);
                yield break;
            }
            yield return current;
        }
    }
}

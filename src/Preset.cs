/*
 * Holds a named set of entries with values. Set records one value, replacing any earlier value for
 * that entry, and returns the preset so calls can be chained.
 */
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using System.Collections.Generic;

namespace ChaosParty;

// A named bundle of setting values.
internal class Preset
{
    public string Name;
    public string Description;
    public Dictionary<ConfigEntryBase, object> Values = new();

    public Preset Set<T>(ConfigEntry<T> entry, T value)
    {
        Values[entry] = value;
        return this;
    }
}

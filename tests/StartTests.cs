/*
 * Loads the plugin once and checks its startup. It confirms the loaded line, that every config
 * section and 37 Event List settings were written, that a value edited in the file beat its
 * default, and that every type marked HarmonyPatch added at least one prefix, postfix or
 * finalizer.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace ChaosParty.Tests;

public class StartTests
{
    [Fact]
    public void StartLoadsThePluginWritesEveryEntryUsesTheFileAndAppliesEveryPatch()
    {
        Host.Load();
        Assert.Contains("[Info   :ChaosParty] ChaosParty 1.2.0 loaded.", Host.StartLog);

        string cfg = Host.StartConfig;
        foreach (string section in new[] { "Unlimited Players", "Late Join", "Party Scaling", "Shared Upgrades", "Full Shop Reroll", "Random Events",
            "Event List", "Enemy Health", "Bigger Shop", "Haul Goal", "Extraction Bonuses", "Totem of Undying", "Level Recap", "Menu" })
            Assert.Contains($"[{section}]", cfg);
        // Captures the Event List body, up to the next line starting with "[" or the end of the
        // file.
        string eventList = Regex.Match(cfg, @"\[Event List\](.*?)(\n\[|$)", RegexOptions.Singleline).Groups[1].Value;
        // Counts non-comment lines holding " = ", one per setting.
        Assert.Equal(37, Regex.Matches(eventList, @"^[^#\n][^\n]* = ", RegexOptions.Multiline).Count);
        // The edited value in the file won over the default.
        Assert.Contains("Lobby Button X = 200\n", cfg);

        // Collects the declaring types of all applied patch methods, so a patch class counts as
        // applied if any of its methods hooked something.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Finalizers)).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        var declared = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any()).ToList();
        Assert.NotEmpty(declared);
        Assert.All(declared, t => Assert.Contains(t, applied));
    }
}

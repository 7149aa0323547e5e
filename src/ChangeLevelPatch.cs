using HarmonyLib;

namespace ChaosParty;

/// <summary>
/// Before every level change the host hands temporary upgrades back and
/// clears what belonged to the level that is ending.
/// </summary>
[HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
internal static class ChangeLevelPatch
{
    private static void Prefix()
    {
        // Only the host keeps any of this state, so clients skip it.
        if (!Plugin.IsHost) return;

        LateJoin.LevelChanging();
        // This is a prefix, so upgrades are handed back before the level actually changes.
        TempUpgrades.RevertAll("level change");
        Announce.Clear();
        Events.Current = null;
        Special.LevelChanging();
        // A totem must not carry over into the next level.
        Totem.Reset();
        Recap.Reset();
    }
}

using HarmonyLib;

namespace ChaosParty;

/// <summary>
/// Reads a player's avatar the way the files beside it do: private fields by name, the rest
/// through the game's own helpers.
/// </summary>
internal static class Av
{
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> isDisabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");

    /// <summary>A dead or disabled avatar.</summary>
    internal static bool Disabled(PlayerAvatar p) => isDisabled(p);

    /// <summary>The player's name as the game shows it; null when the game has none.</summary>
    internal static string Name(PlayerAvatar p) => SemiFunc.PlayerGetName(p);
}

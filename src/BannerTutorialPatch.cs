using HarmonyLib;

namespace ChaosParty;

// Skips the moon's tutorial card while a banner is showing.
[HarmonyPatch(typeof(MoonUI), "Tutorials")]
internal static class BannerTutorialPatch
{
    /// <summary>
    /// Returning false makes Harmony skip the original Tutorials method.
    /// </summary>
    private static bool Prefix() => !Banner.Showing;
}

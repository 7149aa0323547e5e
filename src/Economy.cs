/*
 * Scales a base multiplier by players above Base Players, clamped to 0.1–10: base 2, perPlayer
 * 0.25, two extra players gives 2×1.5=3.
 */
using UnityEngine;

namespace ChaosParty;

internal static class Economy
{
    internal static float Scaled(float baseMult, float perPlayer)
    {
        int extra = Mathf.Max(0, Plugin.PlayerCount - Plugin.BasePlayers.Value);
        return Mathf.Clamp(baseMult * (1f + perPlayer * extra), 0.1f, 10f);
    }

    internal static float ShopMult => Scaled(Plugin.ShopSize.Value, Plugin.ShopPerPlayer.Value);

    internal static float HaulMult => Scaled(Plugin.HaulMultiplier.Value, Plugin.HaulPerPlayer.Value);
}

using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ChaosParty;

/// <summary>
/// Keeps the game's shopping list and the inStartRoom flags of shop items in step on the host.
/// </summary>
internal static class ShopCart
{
    private static readonly AccessTools.FieldRef<ItemAttributes, bool> inStartRoom =
        AccessTools.FieldRefAccess<ItemAttributes, bool>("inStartRoom");
    private static readonly AccessTools.FieldRef<ItemAttributes, bool> shopItem =
        AccessTools.FieldRefAccess<ItemAttributes, bool>("shopItem");
    private static readonly AccessTools.FieldRef<ItemAttributes, RoomVolumeCheck> roomCheck =
        AccessTools.FieldRefAccess<ItemAttributes, RoomVolumeCheck>("roomVolumeCheck");
    private static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> inExtraction =
        AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inExtractionPoint");
    private static readonly AccessTools.FieldRef<ShopManager, List<ItemAttributes>> shoppingList =
        AccessTools.FieldRefAccess<ShopManager, List<ItemAttributes>>("shoppingList");

    private static IEnumerable<ItemAttributes> ShopItems()
    {
        // Shop items that have a room volume check.
        return Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None)
            .Where(a => a != null && shopItem(a) && roomCheck(a) != null);
    }

    // Clear inStartRoom on shop items that are no longer on the shopping list.
    internal static void ClearStaleFlags()
    {
        // This is the game's own list object, so changes made through it change the real cart.
        List<ItemAttributes> carted = shoppingList(ShopManager.instance);
        foreach (ItemAttributes item in ShopItems())
        {
            // A flag left on an item that is no longer carted is cleared.
            if (inStartRoom(item) && !carted.Contains(item))
            {
                inStartRoom(item) = false;
            }
        }
    }

    // Put shop items that sit in the extraction point but are missing from the
    // shopping list back on it, right before ShopCheck.
    internal static void AddMissing()
    {
        List<ItemAttributes> carted = shoppingList(ShopManager.instance);
        int added = 0;
        foreach (ItemAttributes item in ShopItems())
        {
            if (carted.Contains(item))
            {
                continue;
            }
            RoomVolumeCheck check = roomCheck(item);
            check.CheckSet();
            if (inExtraction(check))
            {
                carted.Add(item);
                // The flag is set together with list membership, so ClearStaleFlags keeps it as
                // long as the item stays carted.
                inStartRoom(item) = true;
                added++;
            }
        }
        if (added > 0)
        {
            Plugin.Log.LogInfo($"[Shop] Added {added} item(s) the game had dropped from the cart.");
        }
    }

    /// <summary>
    /// Runs only on the master client or in single player, during a shop level, once ShopManager
    /// exists.
    /// </summary>
    internal static bool Ready =>
        SemiFunc.IsMasterClientOrSingleplayer() &&
        SemiFunc.RunIsShop() &&
        ShopManager.instance != null;
}

[HarmonyPatch(typeof(PunManager), nameof(PunManager.ShopUpdateCost))]
internal static class ShopCartStalePatch
{
    private static void Postfix()
    {
        if (!ShopCart.Ready)
        {
            return;
        }
        try
        {
            ShopCart.ClearStaleFlags();
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("Shop cart fix failed: " + ex);
        }
    }
}

[HarmonyPatch(typeof(ShopManager), nameof(ShopManager.ShopCheck))]
internal static class ShopCartCheckPatch
{
    /// <summary>
    /// This is a Prefix so the list is complete before ShopCheck reads it.
    /// </summary>
    private static void Prefix()
    {
        if (!ShopCart.Ready)
        {
            return;
        }
        try
        {
            ShopCart.AddMissing();
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("Shop cart fix failed: " + ex);
        }
    }
}

/*
 * Tests the shop: how many items it stocks and how spare volumes are filled, upgrades shared with
 * every player, prices rising with player count and purchases, the reroll stand, and putting back
 * cart items the game dropped from the shopping list. Shop plays a level first, runs the setup,
 * then moves to the shop and waits two seconds, so the settings are in place when the shop is
 * built. Stock reads the items currently on shop volumes of one kind, and Level reads a player's
 * upgrade level by Steam ID. Tests that change item flags or purchase counts restore them in
 * finally blocks, because the item dictionary is shared.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ChaosParty.Tests;

public class ShopTests
{
    // Plays the first level, sets the game up, then goes to the shop.
    private static void Shop(System.Action setup = null)
    {
        Host.Level();
        setup?.Invoke();
        // The first argument moves the run to the shop.
        RunManager.instance.ChangeLevel(true, false);
        Frames.Run(2f);
    }

    /// <summary>
    /// Only items flagged shopItem count, so items carried elsewhere are left out.
    /// </summary>
    private static List<ItemAttributes> Stock(SemiFunc.itemVolume kind) =>
        Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Where(a => a.shopItem && a.item.itemVolume == kind).ToList();

    private static int Level(PlayerAvatar p, string stat) => StatsManager.instance.Upgrade(stat)[p.steamID];

    // The player uses the upgrade; the game applies it in the next frame.
    private static void Use(ItemUpgrade upgrade, PlayerAvatar p) => upgrade.GetComponent<ItemToggle>().ToggleItem(true, p.photonView.ViewID);

    private static void SetDisabled(bool disabled, params string[] names)
    {
        // Throws when a name is not in the item dictionary.
        foreach (string name in names) StatsManager.instance.itemDictionary[name].disabled = disabled;
    }

    [Fact]
    public void TheBiggerShopStocksMoreAndFillsEmptyVolumesWithWhatIsOwedUpgradesFirst()
    {
        try
        {
            // 1.5 x (1 + 0.5 x 2 players above 4) = x3. Nothing in stock fits the medium and health pack volumes.
            Shop(() => { Plugin.ShopPerPlayer.Value = 0.5f; SetDisabled(true, "Gun", "Health Pack"); });
            string log = Host.Log.ToString();
            // The game's base stock of 4, 2, 2 and 1 times 3 gives 12, 6, 6 and 3.
            Assert.Contains("[Shop] x3: 12 items, 6 crystals, 6 upgrades, 3 health packs, 17 slots.", log);
            // Only 4 of the 11 extras find a spare slot.
            Assert.Contains("[Shop] Placed 4 extra item(s) in spare slots, 7 didn't fit (shop is full).", log);
            Assert.Equal(6, Stock(SemiFunc.itemVolume.upgrade).Count);
            Assert.Equal(5, Stock(SemiFunc.itemVolume.power_crystal).Count);
            Assert.Equal(6, Stock(SemiFunc.itemVolume.small).Count);
            // The two small items were padded to 12 with copies of themselves; 6 are left over.
            Assert.Equal(6, ShopManager.instance.potentialItems.Count);
            Assert.All(ShopManager.instance.potentialItems, i => Assert.Contains(i.itemName, new[] { "Rubber Duck", "Grenade" }));
        }
        finally { SetDisabled(false, "Gun", "Health Pack"); }
    }

    [Fact]
    public void WithTheShopOffOnlyTheAuditGrowsItAndARepeatedFillDoesNotCompound()
    {
        Shop(() => Plugin.ShopEnabled.Value = false);
        ShopManager shop = ShopManager.instance;
        // With the shop setting off, the game's own amounts are kept and no shop summary is
        // logged.
        Assert.Equal((4, 2, 2, 1), (shop.itemSpawnTargetAmount, shop.itemConsumablesAmount, shop.itemUpgradesAmount, shop.itemHealthPacksAmount));
        Assert.DoesNotContain("[Shop] x", Host.Log.ToString());

        // The audit alone applies the 1.5 factor; 1 health pack times 1.5 becomes 2.
        Shop(() => { Plugin.ShopEnabled.Value = false; Special.AuditShop = true; });
        Assert.Contains("[Shop] x1.5: 6 items, 3 crystals, 3 upgrades, 2 health packs", Host.Log.ToString());
        shop = ShopManager.instance;
        // A second fill with an empty list keeps the same counts, so the factor is not applied
        // twice.
        PunManager.instance.ShopPopulateItemVolumes(new List<PunManager.ItemSpawn>());
        Assert.Equal((6, 3, 3, 2), (shop.itemSpawnTargetAmount, shop.itemConsumablesAmount, shop.itemUpgradesAmount, shop.itemHealthPacksAmount));
    }

    [Fact]
    public void AnUpgradeUsedInTheShopIsGivenOnceToEveryOtherPlayer()
    {
        Shop();
        // Clearing the sent messages means only this purchase's RPCs are counted.
        PhotonNetwork.Sent.Clear();
        ItemUpgrade upgrade = Object.FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None).First();
        string stat = upgrade.GetComponent<ItemAttributes>().item.upgradeName;
        PlayerAvatar buyer = Host.Player(1);
        // Levels are recorded first, so each player can be checked for a gain of exactly one.
        var before = GameDirector.instance.PlayerList.ToDictionary(p => p, p => Level(p, stat));

        Use(upgrade, buyer);
        Frames.Step();
        // Called after the game's frame has applied the buyer's upgrade; every player still ends
        // exactly one level higher.
        upgrade.PlayerUpgrade();

        Assert.All(GameDirector.instance.PlayerList, p => Assert.Equal(before[p] + 1, Level(p, stat)));
        var sent = PhotonNetwork.Sent.Where(m => m.Method == "TesterUpgradeCommandRPC").ToList();
        // Five RPCs for the five other players; the buyer gets none, since the game gave them the
        // upgrade already.
        Assert.Equal(5, sent.Count);
        Assert.DoesNotContain(sent, m => (string)m.Parameters[0] == buyer.steamID);
        Assert.Contains($"[Shared] {stat} +1 given to 5 other player(s).", Host.Log.ToString());
    }

    [Fact]
    public void WithSharedUpgradesOffOnlyTheBuyerGainsAndTheGamesPriceStands()
    {
        Shop(() => Plugin.SharedUpgrades.Value = false);
        PhotonNetwork.Sent.Clear();
        // With sharing off the game's base price of 5 is kept.
        Assert.All(Stock(SemiFunc.itemVolume.upgrade), a => Assert.Equal(5, a.value));
        ItemUpgrade upgrade = Object.FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None).First();
        string stat = upgrade.GetComponent<ItemAttributes>().item.upgradeName;
        int other = Level(Host.Player(2), stat);

        Use(upgrade, Host.Player(1));
        Frames.Step();

        Assert.Equal(other, Level(Host.Player(2), stat));
        Assert.DoesNotContain(PhotonNetwork.Sent, m => m.Method == "TesterUpgradeCommandRPC");
    }

    [Fact]
    public void UpgradesCostMoreForEachPlayerBeyondOne()
    {
        Shop();
        // 5 x (1 + 1.25 x 5) = 36.25, rounded up.
        Assert.Equal(3, Stock(SemiFunc.itemVolume.upgrade).Count);
        Assert.All(Stock(SemiFunc.itemVolume.upgrade), a => Assert.Equal(37, a.value));
    }

    [Fact]
    public void UpgradesCostMoreForEachTimeBoughtAndNegativeSettingsCountAsZero()
    {
        Shop();
        Item speed = StatsManager.instance.itemDictionary["Item Upgrade Player Speed"];
        // Marks the speed upgrade as bought twice, so the per-level increase applies.
        StatsManager.instance.itemsUpgradesPurchased[speed.name] = 2;
        try
        {
            // 36.25 x (1 + 0.1 x 2) = 43.5
            Assert.Equal(44f, ShopManager.instance.UpgradeValueGet(5f, speed));
            Plugin.SharedUpgradeCostPerPlayer.Value = -1f;
            Plugin.SharedUpgradeCostPerLevel.Value = -1f;
            // Negative per-player and per-level settings count as zero, so the base price of 5 is
            // left.
            Assert.Equal(5f, ShopManager.instance.UpgradeValueGet(5f, speed));
        }
        finally { StatsManager.instance.itemsUpgradesPurchased.Remove(speed.name); }
    }

    [Fact]
    public void TheStandRerollsEverySlotItWasGivenEvenWhenEmptyAndUnlimitedNeverBreaks()
    {
        // Cleared before the shop loads, so the stand's setup RPC is captured.
        PhotonNetwork.Sent.Clear();
        Shop(() => Plugin.UnlimitedRerolls.Value = true);
        Assert.Contains("[Reroll] Recorded 3 upgrade slot(s) in the shop.", Host.Log.ToString());
        UpgradeStand stand = Object.FindObjectsByType<UpgradeStand>(FindObjectsSortMode.None).Single();
        // Unlimited rerolls set the stand's max count to 0 and send that value once.
        Assert.Equal(0, stand.maxRerollCount);
        int view = stand.GetComponent<PhotonView>().ViewID;
        Assert.Single(PhotonNetwork.Sent, m => m.ViewID == view && m.Method == "SyncMaxRerollCountRPC" && (int)m.Parameters[0] == 0);

        Use(Object.FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None).First(), Host.Player(1));
        Frames.Step();
        // After one upgrade is used, the reroll replaces the two left on the stand and refills the
        // empty slot, back to 3.
        Assert.True(stand.Reroll());
        Frames.Step();
        Assert.Contains("[Reroll] 2 upgrade(s) on the stand + 1 refilled slot(s).", Host.Log.ToString());
        Assert.Equal(3, Stock(SemiFunc.itemVolume.upgrade).Count);

        foreach (ItemUpgrade u in Object.FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None)) Use(u, Host.Player(2));
        Frames.Step();
        Assert.Empty(Stock(SemiFunc.itemVolume.upgrade));
        // Even with every slot empty the stand rerolls all its recorded slots, and with unlimited
        // rerolls it never breaks.
        Assert.True(stand.Reroll());
        Frames.Step();
        Assert.True(stand.Reroll());
        Frames.Step();
        Assert.Equal(3, Stock(SemiFunc.itemVolume.upgrade).Count);
        Assert.False(stand.broken);
    }

    [Fact]
    public void WithoutFullRerollOnlyUpgradesOnTheStandAreRerolledAndAnEmptyStandCannot()
    {
        Shop(() => Plugin.FullReroll.Value = false);
        UpgradeStand stand = Object.FindObjectsByType<UpgradeStand>(FindObjectsSortMode.None).Single();
        Use(Object.FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None).First(), Host.Player(1));
        Frames.Step();
        Assert.True(stand.Reroll());
        Frames.Step();
        // Without full reroll only the two upgrades on the stand are rerolled; the used slot stays
        // empty.
        Assert.Equal(2, Stock(SemiFunc.itemVolume.upgrade).Count);

        foreach (ItemUpgrade u in Object.FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None)) Use(u, Host.Player(2));
        Frames.Step();
        // An empty stand refuses to reroll, and its max count stays at 2.
        Assert.False(stand.Reroll());
        Assert.Equal(2, stand.maxRerollCount);
    }

    [Fact]
    public void ItemsTheCartDroppedAreAddedBackAndFlagsOfItemsOffTheCartAreCleared()
    {
        Shop();
        ShopManager shop = ShopManager.instance;
        Vector3 point = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Single(e => e.gameObject.name == "Shop Extraction Point").transform.position;
        List<ItemAttributes> items = Stock(SemiFunc.itemVolume.small);
        ItemAttributes first = items[0], second = items[1];
        Host.Carry(Host.Player(1), first.gameObject, point);
        // Carting an item into the shop extraction point adds it to the shopping list.
        Assert.Equal(new[] { first }, shop.shoppingList);

        // The game drops the first item from the list; carting the second puts it back.
        shop.shoppingList.Clear();
        Host.Carry(Host.Player(1), second.gameObject, point);
        // Ordering puts second last, so the check passes whichever order the list holds them in.
        Assert.Equal(new[] { first, second }, shop.shoppingList.OrderBy(a => a == second));
        // The total is recomputed from both items once the dropped one is put back.
        Assert.Equal(first.value + second.value, shop.totalCost);
        Assert.Contains("[Shop] Added 1 item(s) the game had dropped from the cart.", Host.Log.ToString());

        // Dropped again and taken out of the extraction point: the next check clears its flag.
        shop.shoppingList.Remove(first);
        first.transform.position = new Vector3(20f, 0f, 0f);
        // Moving the item away and running the check clears its start-room flag, and the total
        // then counts only the second item.
        shop.ShopCheck();
        Assert.False(first.inStartRoom);
        Assert.Equal(second.value, shop.totalCost);
    }
}

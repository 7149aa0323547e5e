// Stand-in for the game's items and shop: the item catalogue and its prefabs, the shop's stock,
// its item volumes, the shopping list, upgrades and the upgrade stand. The game can't be had
// here; these do the plain work their names say.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class PrefabRef
{
    public string ResourcePath;
    public GameObject Prefab;
}

public class Item : Object
{
    public string itemName;
    public bool disabled;
    public int value;
    public SemiFunc.itemVolume itemVolume;
    public string upgradeName;
    public PrefabRef prefab;
}

// The game's items, each with a prefab kept in the resources.
public static class ItemCatalog
{
    public static void Fill(Dictionary<string, Item> items)
    {
        Add(items, "Rubber Duck", SemiFunc.itemVolume.small, 2);
        Add(items, "Grenade", SemiFunc.itemVolume.small, 3);
        Add(items, "Gun", SemiFunc.itemVolume.medium, 8);
        Add(items, "Health Pack", SemiFunc.itemVolume.healthPack, 2);
        Add(items, "Power Crystal", SemiFunc.itemVolume.power_crystal, 3);
        foreach (string upgrade in new[] { "Health", "Speed", "Strength", "Stamina" })
            Add(items, "Item Upgrade Player " + upgrade, SemiFunc.itemVolume.upgrade, 5).upgradeName = upgrade;
    }

    private static Item Add(Dictionary<string, Item> items, string name, SemiFunc.itemVolume volume, int value)
    {
        var item = new Item { name = name, itemName = name, itemVolume = volume, value = value };
        var go = new GameObject(name);
        go.MakeAsset();
        go.AddComponent<PhotonView>();
        go.AddComponent<RoomVolumeCheck>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<ItemAttributes>().item = item;
        if (volume == SemiFunc.itemVolume.upgrade)
        {
            go.AddComponent<ItemToggle>();
            go.AddComponent<ItemUpgrade>().isPlayerUpgrade = true;
        }
        item.prefab = new PrefabRef { ResourcePath = "Items/" + name, Prefab = go };
        Resources.Assets[item.prefab.ResourcePath] = go;
        items[name] = item;
        return item;
    }

    // Made as the game makes items: a room object in multiplayer.
    public static GameObject Spawn(Item item, Vector3 position)
    {
        return SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, position, Quaternion.identity)
            : Object.Instantiate(item.prefab.Prefab, position, Quaternion.identity);
    }
}

public class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public bool shopItem;
    public bool inStartRoom;
    public int value;
    public string instanceName;
    public RoomVolumeCheck roomVolumeCheck;

    private void Awake()
    {
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        instanceName = item.itemName + "/" + GetInstanceID();
    }

    // An item that appears in a level joins the run's items, which the host keeps.
    private void Start()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel()) StatsManager.instance.ItemAdd(instanceName, item.itemName);
    }

    // The host sets a shop item's price and tells the others.
    public void GetValue()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        value = item.upgradeName != null ? Mathf.RoundToInt(ShopManager.instance.UpgradeValueGet(item.value, item)) : item.value;
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("GetValueRPC", RpcTarget.Others, value);
    }

    public void GetValueRPC(int _value) => value = _value;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    internal int playerTogglePhotonID;

    // A player uses the item.
    public void ToggleItem(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }
}

public class ItemUpgrade : MonoBehaviour
{
    public bool isPlayerUpgrade;
    private bool upgradeDone;
    private ItemToggle itemToggle;

    private void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
    }

    private void Update()
    {
        if (itemToggle.toggleState && !upgradeDone && SemiFunc.IsMasterClientOrSingleplayer()) PlayerUpgrade();
    }

    // The player who used the upgrade gets its level, and the upgrade is used up.
    public void PlayerUpgrade()
    {
        if (upgradeDone) return;
        upgradeDone = true;
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        Item item = GetComponent<ItemAttributes>().item;
        if (player != null) PunManager.instance.UpgradePlayer(item.upgradeName, player.steamID);
        Destroy(gameObject);
    }
}

public class UpgradeStand : MonoBehaviour
{
    public class CachedUpgrade
    {
        public Item itemData;
        public Vector3 position;
        public Quaternion rotation;
        public int instanceID;
    }

    public Transform upgradeInsideBoxCheck;
    public List<CachedUpgrade> cachedUpgrades = new List<CachedUpgrade>();
    public int maxRerollCount = 2;
    public int rerollCount;
    public bool broken;
    private PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }

    private IEnumerable<ItemAttributes> Inside()
    {
        Quaternion invert = Quaternion.Inverse(upgradeInsideBoxCheck.rotation);
        Vector3 half = upgradeInsideBoxCheck.localScale / 2f;
        return FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Where(a =>
        {
            Vector3 local = invert * (a.transform.position - upgradeInsideBoxCheck.position);
            return a.GetComponent<ItemUpgrade>() != null && Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
        });
    }

    public bool AnyUpgradesInside() => Inside().Any();

    public void CacheAndDestroyUpgrades()
    {
        cachedUpgrades.Clear();
        foreach (ItemAttributes a in Inside())
        {
            cachedUpgrades.Add(new CachedUpgrade { itemData = a.item, position = a.transform.position, rotation = a.transform.rotation, instanceID = a.GetInstanceID() });
            Destroy(a.gameObject);
        }
    }

    // The lever: every cached slot gets a new random upgrade. A stand with no upgrades can't.
    public bool Reroll()
    {
        if (broken || !AnyUpgradesInside()) return false;
        CacheAndDestroyUpgrades();
        List<Item> upgrades = StatsManager.instance.itemDictionary.Values.Where(i => i.upgradeName != null).ToList();
        foreach (CachedUpgrade c in cachedUpgrades)
        {
            GameObject go = ItemCatalog.Spawn(upgrades[Random.Range(0, upgrades.Count)], c.position);
            go.GetComponent<ItemAttributes>().shopItem = true;
        }
        rerollCount++;
        return true;
    }

    // The stand breaks once its rerolls are used up; 0 means it never does.
    public void Update()
    {
        if (maxRerollCount > 0 && rerollCount >= maxRerollCount) broken = true;
    }

    private void SyncMaxRerollCount()
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("SyncMaxRerollCountRPC", RpcTarget.Others, maxRerollCount);
    }

    public void SyncMaxRerollCountRPC(int _count) => maxRerollCount = _count;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public int itemSpawnTargetAmount = 4;
    public int itemConsumablesAmount = 2;
    public int itemUpgradesAmount = 2;
    public int itemHealthPacksAmount = 1;
    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemConsumables = new List<Item>();
    public List<Item> potentialItemUpgrades = new List<Item>();
    public List<Item> potentialItemHealthPacks = new List<Item>();
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    public int totalCost;

    // The shop's shelves: a row of volumes of each kind, the upgrades on a stand, and the
    // extraction point where bought items go.
    private void Awake()
    {
        instance = this;
        var kinds = new[] { (SemiFunc.itemVolume.small, 6), (SemiFunc.itemVolume.medium, 2), (SemiFunc.itemVolume.upgrade, 4), (SemiFunc.itemVolume.healthPack, 2), (SemiFunc.itemVolume.power_crystal, 3) };
        for (int k = 0; k < kinds.Length; k++)
            for (int i = 0; i < kinds[k].Item2; i++)
            {
                var volume = new GameObject("Item Volume " + kinds[k].Item1).AddComponent<ItemVolume>();
                volume.itemVolume = kinds[k].Item1;
                volume.transform.position = new Vector3(20f + 2f * i, 0f, 10f * k);
                itemVolumes.Add(volume);
            }
        var stand = new GameObject("Upgrade Stand", typeof(PhotonView)).AddComponent<UpgradeStand>();
        stand.upgradeInsideBoxCheck = new GameObject("Upgrade Box").transform;
        stand.upgradeInsideBoxCheck.position = new Vector3(23f, 0f, 20f);
        stand.upgradeInsideBoxCheck.localScale = new Vector3(8f, 2f, 2f);
        new GameObject("Shop Extraction Point", typeof(PhotonView)).AddComponent<ExtractionPoint>().transform.position = new Vector3(0f, 0f, -10f);
    }

    private void Start()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (Item item in StatsManager.instance.itemDictionary.Values.Where(i => !i.disabled))
        {
            if (item.itemVolume == SemiFunc.itemVolume.upgrade) potentialItemUpgrades.Add(item);
            else if (item.itemVolume == SemiFunc.itemVolume.healthPack) potentialItemHealthPacks.Add(item);
            else if (item.itemVolume == SemiFunc.itemVolume.power_crystal) potentialItemConsumables.Add(item);
            else potentialItems.Add(item);
        }
        PunManager.instance.ShopPopulateItemVolumes(new List<PunManager.ItemSpawn>());
    }

    // An upgrade costs 50% more for each time it was bought.
    public float UpgradeValueGet(float _value, Item item) => _value * (1f + 0.5f * StatsManager.instance.GetItemsUpgradesPurchased(item.name));

    // What stands in the extraction point is on the shopping list; it costs what its items cost.
    public void ShopCheck()
    {
        PunManager.instance.ShopUpdateCost();
    }

    // Items carried into the extraction point go on the list, those carried out come off it.
    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        bool changed = false;
        foreach (ItemAttributes a in FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Where(a => a.shopItem))
        {
            bool inside = a.roomVolumeCheck.inExtractionPoint;
            if (inside && !a.inStartRoom) { shoppingList.Add(a); a.inStartRoom = changed = true; }
            else if (!inside && a.inStartRoom) { shoppingList.Remove(a); a.inStartRoom = false; changed = true; }
        }
        if (changed) ShopCheck();
    }
}

public partial class PunManager
{
    public class ItemSpawn
    {
        public Item item;
        public ItemVolume volume;
    }

    // Fills the shop's volumes: each list spawns its amount into the free volumes of its kind.
    public void ShopPopulateItemVolumes(List<ItemSpawn> itemSpawns)
    {
        ShopManager shop = ShopManager.instance;
        var used = new HashSet<ItemVolume>();
        foreach ((List<Item> list, int amount) in new[] { (shop.potentialItemUpgrades, shop.itemUpgradesAmount), (shop.potentialItemHealthPacks, shop.itemHealthPacksAmount),
            (shop.potentialItemConsumables, shop.itemConsumablesAmount), (shop.potentialItems, shop.itemSpawnTargetAmount) })
        {
            int spawned = 0;
            foreach (ItemVolume volume in shop.itemVolumes)
            {
                if (spawned >= amount) break;
                if (!used.Contains(volume) && SpawnShopItem(volume, list, 0, false, itemSpawns)) { used.Add(volume); spawned++; }
            }
        }
    }

    // Spawns, into the volume, the last item of the list that fits it, and takes it off the list.
    public bool SpawnShopItem(ItemVolume itemVolume, List<Item> itemList, int _skip, bool isSecret, List<ItemSpawn> itemSpawns)
    {
        for (int i = itemList.Count - 1 - _skip; i >= 0; i--)
        {
            Item item = itemList[i];
            if (item.itemVolume != itemVolume.itemVolume) continue;
            itemList.RemoveAt(i);
            var attributes = ItemCatalog.Spawn(item, itemVolume.transform.position).GetComponent<ItemAttributes>();
            attributes.shopItem = true;
            attributes.GetValue();
            itemSpawns.Add(new ItemSpawn { item = item, volume = itemVolume });
            return true;
        }
        return false;
    }

    public void ShopUpdateCost()
    {
        ShopManager.instance.totalCost = ShopManager.instance.shoppingList.Where(a => a != null).Sum(a => a.value);
    }

    public void UpgradePlayer(string upgradeName, string steamID)
    {
        var sheet = StatsManager.instance.Upgrade(upgradeName);
        sheet.TryGetValue(steamID, out int have);
        sheet[steamID] = have + 1;
    }
}

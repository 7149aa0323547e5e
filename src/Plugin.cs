/*
 * Entry point that BepInEx loads. Awake binds every setting into its config section and stores
 * each entry in a static field, and only after that patches the game and starts the menu and
 * banner. The rest of the mod reads these fields directly: Players turns MaxPlayers and
 * DetectedPhotonCap into a room size and writes a learned cap back, and hooks log through Log.
 * PlayerCount subtracts the players LateJoin has not counted yet and never returns less than 1, so
 * 5 in the room with 2 uncounted gives 3, and outside a room it is 1.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static UnityEngine.Object;

namespace ChaosParty;

/// <summary>
/// Guid names the plugin to BepInEx and is reused as the Harmony ID in Awake. MenuLib is a hard
/// dependency, so BepInEx does not load this plugin without it.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "elsalia.chaosparty";
    public const string Name = "ChaosParty";
    public const string Version = "1.2.0";

    internal const string DisplayVersion = "1.2.0";

    /// <summary>
    /// Both are assigned first thing in Awake. The patch classes log through Log, so it has to be
    /// set before any patch is applied.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;

    // --- Unlimited players ----------------------------------------------
    internal static ConfigEntry<bool> PlayersEnabled;
    /// <summary>
    /// Read through Players.Target, which clamps it to 2..250 and then lowers it to
    /// DetectedPhotonCap when that is set.
    /// </summary>
    internal static ConfigEntry<int> MaxPlayers;
    /// <summary>
    /// Players.HandleTooBig writes this when Photon rejects a room as too big, and as a config
    /// entry the learned cap is kept across restarts. Zero means no cap is known: Target ignores it
    /// and SliderMax treats 0 or 1 as 250.
    /// </summary>
    internal static ConfigEntry<int> DetectedPhotonCap;

    // --- Late join ---------------------------------------------------------
    // Players who join while the level is running.
    internal static ConfigEntry<bool> LateJoinEnabled;
    internal static ConfigEntry<bool> StarterKitEnabled;
    internal static ConfigEntry<int> StarterKitLevelsPer;
    internal static ConfigEntry<int> StarterKitMax;

    // --- Party scaling ---------------------------------------------------
    internal static ConfigEntry<bool> ScalingEnabled;
    internal static ConfigEntry<int> BasePlayers;
    /// <summary>
    /// Each scaling axis has three entries: a rate per player above BasePlayers, an override that
    /// replaces the automatic value when nonzero, and a ceiling.
    /// </summary>
    internal static ConfigEntry<float> MapPerPlayer, MapOverride, MapMax;
    internal static ConfigEntry<float> EnemyPerPlayer, EnemyOverride, EnemyMax;
    internal static ConfigEntry<float> LootPerPlayer, LootOverride, LootMax;

    // --- Shared upgrades ---------------------------------------------------
    // Lets anyone in the lobby upgrade and then everyone gets the upgrade.
    internal static ConfigEntry<bool> SharedUpgrades;
    internal static ConfigEntry<float> SharedUpgradeCostPerPlayer;
    internal static ConfigEntry<float> SharedUpgradeCostPerLevel;
    internal static ConfigEntry<bool> FullReroll;
    internal static ConfigEntry<bool> UnlimitedRerolls;

    // --- Random events -----------------------------------------------------------
    internal static ConfigEntry<bool> EventsEnabled;
    internal static ConfigEntry<bool> EventSpeak;
    internal static ConfigEntry<int> EventChance;
    internal static ConfigEntry<int> EventBoost;
    internal static ConfigEntry<bool> HealthEnabled;
    internal static ConfigEntry<float> HealthBase, HealthPerPlayer, HealthMax;

    internal static ConfigEntry<bool> ShopEnabled;
    internal static ConfigEntry<float> ShopSize, ShopPerPlayer;

    internal static ConfigEntry<bool> HaulEnabled;
    internal static ConfigEntry<float> HaulMultiplier, HaulPerPlayer;

    internal static ConfigEntry<bool> BonusEnabled;
    internal static ConfigEntry<bool> BonusSameForAll;
    internal static ConfigEntry<int> BonusPerExtraction;
    internal static ConfigEntry<int> BonusFullClear;

    internal static ConfigEntry<bool> TotemEnabled;
    internal static ConfigEntry<string> TotemItem;
    internal static ConfigEntry<int> TotemHeal;
    internal static ConfigEntry<int> TotemSpeed;
    internal static ConfigEntry<float> TotemSpeedDuration;
    internal static ConfigEntry<float> TotemShield;

    internal static ConfigEntry<bool> RecapEnabled;

    internal static ConfigEntry<float> LobbyButtonX;
    internal static ConfigEntry<float> LobbyButtonY;

    /// <summary>
    /// When a key is already in the config file, Bind returns the entry with the saved value, so
    /// the defaults passed here only apply to new keys.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // When this is off, Players.Apply and the SetMaxPlayers hook do nothing, and SyncLiveRoom
        // restores the sizes captured from GameManager.
        PlayersEnabled = Config.Bind("Unlimited Players", "Enabled", true,
            "Raise the lobby player limit.");
        MaxPlayers = Config.Bind("Unlimited Players", "Max Players", Players.SteamLobbyHardMax,
            new ConfigDescription("Maximum players in lobbies you host. 250 is the Steam lobby maximum.",
                new AcceptableValueRange<int>(2, Players.SteamLobbyHardMax)));
        // Example: Photon refuses a room of 250 and reports a cap of 20. This entry becomes 20,
        // Target returns 20 while MaxPlayers stays 250, and the retry asks for 20.
        DetectedPhotonCap = Config.Bind("Unlimited Players", "Detected Photon Cap", 0,
            "Room size cap reported by Photon's server (0 = none detected). Filled in automatically.");

        LateJoinEnabled = Config.Bind("Late Join", "Enabled", true,
            "Players can join a run in progress. Players who were in this save before get everything they had.");
        StarterKitEnabled = Config.Bind("Late Join", "Starter Kit", true,
            "Players new to this save get a few random upgrades, based on how far the run is.");
        // BepInEx clamps entries that carry an AcceptableValueRange, so a hand-edited 0 here is
        // read as 1.
        StarterKitLevelsPer = Config.Bind("Late Join", "Levels Per Upgrade", 3,
            new ConfigDescription("One starter upgrade per this many completed levels.", new AcceptableValueRange<int>(1, 20)));
        StarterKitMax = Config.Bind("Late Join", "Max Upgrades", 1,
            new ConfigDescription("Most upgrades a starter kit can give.", new AcceptableValueRange<int>(0, 10)));

        ScalingEnabled = Config.Bind("Party Scaling", "Enabled", true,
            "Scale map size, enemies and loot with player count.");
        BasePlayers = Config.Bind("Party Scaling", "Base Players", 4,
            new ConfigDescription("Player count the vanilla game is balanced for. Scaling starts above this.", new AcceptableValueRange<int>(1, 50)));
        MapPerPlayer = Config.Bind("Party Scaling", "Map Size Per Extra Player", 0.10f,
            "0.1 = +10% map per player above Base Players.");
        MapMax = Config.Bind("Party Scaling", "Map Size Max", 3.0f,
            "Upper limit for the map size multiplier.");
        MapOverride = Config.Bind("Party Scaling", "Map Size Override", 0.0f,
            "Fixed multiplier ignoring player count. 0 = automatic.");
        EnemyPerPlayer = Config.Bind("Party Scaling", "Enemies Per Extra Player", 0.10f,
            "0.1 = +10% enemies per player above Base Players.");
        EnemyMax = Config.Bind("Party Scaling", "Enemies Max", 4.0f,
            "Upper limit for the enemy multiplier.");
        EnemyOverride = Config.Bind("Party Scaling", "Enemies Override", 0.0f,
            "Fixed multiplier ignoring player count. 0 = automatic.");
        LootPerPlayer = Config.Bind("Party Scaling", "Loot Per Extra Player", 0.10f,
            "0.1 = +10% loot per player above Base Players. The haul quota follows the loot.");
        LootMax = Config.Bind("Party Scaling", "Loot Max", 3.0f,
            "Upper limit for the loot multiplier.");
        LootOverride = Config.Bind("Party Scaling", "Loot Override", 0.0f,
            "Fixed multiplier ignoring player count. 0 = automatic.");

        SharedUpgrades = Config.Bind("Shared Upgrades", "Enabled", true,
            "When anyone uses an upgrade, every player in the lobby gets it too.");
        SharedUpgradeCostPerPlayer = Config.Bind("Shared Upgrades", "Price Per Extra Player", 1.25f,
            "Each player above one adds this much of the base price (1.25 = +125% each). " +
            "Replaces the game's party discount. Only applies while Shared Upgrades is on.");
        SharedUpgradeCostPerLevel = Config.Bind("Shared Upgrades", "Price Increase Per Level", 0.10f,
            "Each time an upgrade is bought, its price rises by this much of the base (0.1 = +10%; the game uses +50%). " +
            "Only applies while Shared Upgrades is on.");
        FullReroll = Config.Bind("Full Shop Reroll", "Enabled", true,
            "The upgrade stand reroll replaces every slot, including bought ones, and works when the stand is empty.");
        UnlimitedRerolls = Config.Bind("Full Shop Reroll", "Unlimited Rerolls", false,
            "The upgrade stand never breaks after rerolling (vanilla breaks it after 1-3 rerolls).");

        EventsEnabled = Config.Bind("Random Events", "Enabled", true,
            "Roll a random event when a level starts. Shown as a big banner to players with the mod, plus a sound, a glow and the truck screen for everyone.");
        EventSpeak = Config.Bind("Random Events", "Announce Out Loud", true,
            "The host's character says the event out loud (text-to-speech) so everyone hears it, even without the mod.");
        EventChance = Config.Bind("Random Events", "Chance", 50,
            new ConfigDescription("Chance per level that an event happens, in percent.", new AcceptableValueRange<int>(0, 100)));
        EventBoost = Config.Bind("Random Events", "Boost Strength", 3,
            new ConfigDescription("Upgrade levels given by temporary-boost events.", new AcceptableValueRange<int>(1, 10)));
        // Binds one on/off entry per event under Event List and stores it on that event's own Def.
        foreach (Events.Def def in Events.All)
        {
            // BepInEx refuses config keys that contain =, newline, tab, backslash, quotes or
            // brackets, so those characters are stripped and the result trimmed. For example, a
            // name such as "Don't Look" becomes the key "Dont Look", while the description keeps
            // the full name. Two names that differ only in stripped characters would share one
            // entry.
            string name = new(def.Name.Where(c => "'\"\\[]=\n\t".IndexOf(c) < 0).ToArray());
            def.Enabled = Config.Bind("Event List", name.Trim(), true,
                $"Allow the {def.Name} event to roll. {def.Text}");
        }
        HealthEnabled = Config.Bind("Enemy Health", "Enabled", true,
            "Scale enemy health.");
        HealthBase = Config.Bind("Enemy Health", "Multiplier", 1.0f,
            "Base enemy health multiplier.");
        HealthPerPlayer = Config.Bind("Enemy Health", "Per Extra Player", 0.10f,
            "0.1 = +10% enemy health per player above Base Players (Party Scaling).");
        HealthMax = Config.Bind("Enemy Health", "Max", 4.0f,
            "Upper limit for the enemy health multiplier.");

        ShopEnabled = Config.Bind("Bigger Shop", "Enabled", true,
            "Stock more items, crystals, upgrades and health packs in the shop.");
        ShopSize = Config.Bind("Bigger Shop", "Shop Size", 1.5f,
            "Multiplier for how many of each thing the shop stocks.");
        ShopPerPlayer = Config.Bind("Bigger Shop", "Per Extra Player", 0.0f,
            "Extra shop size per player above Base Players. 0 = off.");

        HaulEnabled = Config.Bind("Haul Goal", "Enabled", true,
            "Change the haul goal.");
        HaulMultiplier = Config.Bind("Haul Goal", "Multiplier", 1.0f,
            "Haul goal multiplier.");
        HaulPerPlayer = Config.Bind("Haul Goal", "Per Extra Player", 0.0f,
            "Extra haul goal per player above Base Players. 0 = off.");

        BonusEnabled = Config.Bind("Extraction Bonuses", "Enabled", true,
            "Give everyone random upgrades when extractions are completed.");
        BonusPerExtraction = Config.Bind("Extraction Bonuses", "Upgrades Per Extraction", 1,
            new ConfigDescription("Random upgrades per completed extraction point.", new AcceptableValueRange<int>(0, 5)));
        BonusFullClear = Config.Bind("Extraction Bonuses", "Full Clear Bonus", 1,
            new ConfigDescription("Extra random upgrades when every extraction point is done.", new AcceptableValueRange<int>(0, 5)));
        BonusSameForAll = Config.Bind("Extraction Bonuses", "Same For Everyone", true,
            "Everyone gets the same upgrade (off = each player rolls their own).");

        TotemEnabled = Config.Bind("Totem of Undying", "Enabled", true,
            "Carrying the totem item in your inventory saves you from death once.");
        TotemItem = Config.Bind("Totem of Undying", "Totem Item", "Rubber Duck",
            "Part of the item's name that counts as a totem (e.g. Rubber Duck).");
        // A saved value of just Duck, compared without case and surrounding spaces, is replaced by
        // Rubber Duck. The ?. keeps a null value from throwing and leaves it as it is.
        if (string.Equals(TotemItem.Value?.Trim(), "Duck", System.StringComparison.OrdinalIgnoreCase))
            TotemItem.Value = "Rubber Duck";
        TotemHeal = Config.Bind("Totem of Undying", "Health", 50,
            new ConfigDescription("Health you come back with.", new AcceptableValueRange<int>(1, 200)));
        TotemSpeed = Config.Bind("Totem of Undying", "Speed Boost", 5,
            new ConfigDescription("Speed upgrade levels given on pop. They fade away one by one.", new AcceptableValueRange<int>(0, 10)));
        TotemSpeedDuration = Config.Bind("Totem of Undying", "Speed Duration", 8.0f,
            "Seconds until the speed boost is fully gone.");
        TotemShield = Config.Bind("Totem of Undying", "Shield", 2.0f,
            "Seconds after the pop where deaths are undone and damage is healed back.");

        RecapEnabled = Config.Bind("Level Recap", "Enabled", true,
            "After the last extraction, show awards for the level: MVP, top hauler, most kills, most loot broken, most deaths.");

        LobbyButtonX = Config.Bind("Menu", "Lobby Button X", 152.0f,
            "Position of the Chaos Party button on the lobby screen.");
        LobbyButtonY = Config.Bind("Menu", "Lobby Button Y", 100.0f,
            "Position of the Chaos Party button on the lobby screen.");

        // Patching comes after every Bind, so no hook in Players, LateJoin or elsewhere can read
        // an unassigned entry. PatchAll applies every HarmonyPatch class in this assembly at once.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        ChaosMenu.Register();
        Banner.Init();
        Log.LogInfo($"{Name} {Version} loaded.");
    }

    // True for the master client, or when playing alone.
    internal static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    // Players in the room, minus those whose character has not been counted yet; 1 outside a room.
    internal static int PlayerCount =>
        PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
        ? Mathf.Max(1, PhotonNetwork.CurrentRoom.PlayerCount - LateJoin.NotCountedYet)
        : 1;
}

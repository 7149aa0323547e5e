// Stand-in for the game's own classes that run a session: start-up, the lobby, the run and its
// levels, players and their stats. The game can't be had here; this plays its flow in the order
// the game does, with plain bodies, so the plug-in's patches have something real to act on.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

// What the game does at start-up and from its main menu: it makes the managers it keeps for the
// whole session, then plays alone or hosts a lobby.
public static class GameBoot
{
    public static void Start()
    {
        if (RunManager.instance != null) return;
        var go = new GameObject("Managers");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<GameManager>();
        go.AddComponent<StatsManager>();
        go.AddComponent<PhotonView>();
        go.AddComponent<RunManagerPUN>();
        go.AddComponent<RunManager>();
        go.AddComponent<SteamLobbyManager>();
        var pun = new GameObject("PunManager", typeof(PhotonView));
        Object.DontDestroyOnLoad(pun);
        pun.AddComponent<PunManager>();
        var net = new GameObject("Network");
        Object.DontDestroyOnLoad(net);
        net.AddComponent<NetworkManager>();
        net.AddComponent<NetworkConnect>();
    }

    // Hosts a lobby: Steam first, then Photon's room. Returns whether the room was made.
    public static bool HostLobby(string roomName, bool connectRandom = false)
    {
        Start();
        GameManager.instance.gameMode = 1;
        GameManager.instance.connectRandom = connectRandom;
        NetworkConnect.instance.roomName = roomName;
        SteamLobbyManager.instance.HostLobby();
        PhotonNetwork.ConnectUsingSettings();
        return PhotonNetwork.InRoom;
    }

    public static void SinglePlayer()
    {
        Start();
        GameManager.instance.gameMode = 0;
    }
}

public static class SemiFunc
{
    public enum itemVolume { small, medium, large, upgrade, healthPack, power_crystal }

    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode == 1;

    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    private static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;

    public static bool RunIsLevel() => Current != null && RunManager.instance.levels.Contains(Current);

    public static bool RunIsShop() => Current != null && Current == RunManager.instance.levelShop;

    public static bool RunIsLobby() => Current != null && Current == RunManager.instance.levelLobby;

    public static bool RunIsArena() => Current != null && Current == RunManager.instance.levelArena;

    public static bool MenuLevel() => Current != null && Current == RunManager.instance.levelLobbyMenu;

    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;

    public static string PlayerGetName(PlayerAvatar player) => player.playerName;

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    public static List<PlayerAvatar> PlayerGetAll() => PlayerGetList();

    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamID) => PlayerGetList().FirstOrDefault(p => p != null && p.steamID == steamID);

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID) => PlayerGetList().FirstOrDefault(p => p != null && p.photonView.ViewID == photonID);

    public static int StatGetRunCurrency() => StatsManager.instance.runStats.TryGetValue("currency", out int v) ? v : 0;

    public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;
}

public class Level : Object
{
    public int ModuleAmount = 6;
    public List<LevelAmbience> AmbiencePresets = new List<LevelAmbience>();
}

public class LevelAmbience : Object
{
    public List<string> breakers = new List<string>();
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode;
    public int maxPlayers = 6;
    public int maxPlayersPhoton = 20;
    public bool connectRandom;

    private void Awake()
    {
        instance = this;
    }

    public void SetMaxPlayers(int _target)
    {
        maxPlayers = _target;
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.CurrentRoom.MaxPlayers = Mathf.Min(_target, maxPlayersPhoton);
    }
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public bool lobbyLocked;
    public bool lobbyHosted;

    private void Awake()
    {
        instance = this;
    }

    public void HostLobby()
    {
        lobbyHosted = true;
        lobbyLocked = false;
    }

    public void LockLobby() => lobbyLocked = true;

    public void UnlockLobby(bool _open) => lobbyLocked = false;
}

public class NetworkConnect : MonoBehaviourPunCallbacks
{
    public static NetworkConnect instance;
    public string roomName = "room";
    public string failure;

    private void Awake()
    {
        instance = this;
    }

    // Random matchmaking joins any room or makes one; otherwise the room by its name.
    public override void OnConnectedToMaster()
    {
        if (GameManager.instance.connectRandom) PhotonNetwork.JoinRandomOrCreateRoom(new RoomOptions { MaxPlayers = GameManager.instance.maxPlayers });
        else TryJoiningRoom();
    }

    private void TryJoiningRoom()
    {
        PhotonNetwork.CreateRoom(roomName, new RoomOptions { MaxPlayers = GameManager.instance.maxPlayers, IsVisible = GameManager.instance.connectRandom });
    }

    public override void OnCreatedRoom()
    {
        Debug.Log("Created room " + PhotonNetwork.CurrentRoom.Name);
    }

    // The game's handler for a failed room: it gives up and goes back to the main menu.
    public override void OnCreateRoomFailed(short _returnCode, string _cause) => Fail(_cause);

    public override void OnJoinRoomFailed(short _returnCode, string _cause) => Fail(_cause);

    public override void OnJoinRandomFailed(short _returnCode, string _cause) => Fail(_cause);

    private void Fail(string cause)
    {
        failure = cause;
        Debug.Log("Room failed: " + cause);
    }
}

public class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;

    private void Awake()
    {
        instance = this;
    }

    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        Debug.Log(newPlayer.NickName + " joined the room.");
    }

    // Clears what the run left in the room's cache.
    public void DestroyRunObjects()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.RaiseEvent(0, new ExitGames.Client.Photon.Hashtable(),
            new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache, Receivers = ReceiverGroup.MasterClient },
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }
}

public class RunManagerPUN : MonoBehaviour
{
    private PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }

    public void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        RunManager run = RunManager.instance;
        run.levelCurrent = run.AllLevels().First(l => l.name == _levelName);
        run.levelsCompleted = _levelsCompleted;
    }
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, LobbyMenu, Shop }

    public static RunManager instance;
    public Level levelCurrent;
    public int levelsCompleted;
    public bool restarting;
    public List<Level> levels = new List<Level>();
    public Level levelShop, levelLobby, levelLobbyMenu, levelArena;
    private RunManagerPUN runManagerPUN;

    private void Awake()
    {
        instance = this;
        runManagerPUN = GetComponent<RunManagerPUN>();
        levels.Add(NewLevel("Level - Manor"));
        levels.Add(NewLevel("Level - Arctic"));
        levelShop = NewLevel("Level - Shop");
        levelLobby = NewLevel("Level - Lobby");
        levelLobbyMenu = NewLevel("Level - Lobby Menu");
        levelArena = NewLevel("Level - Arena");
        SceneManager.sceneLoaded += SceneLoaded;
    }

    private static Level NewLevel(string name)
    {
        var level = new Level { name = name };
        level.AmbiencePresets.Add(new LevelAmbience { name = name + " Ambience", breakers = { "creak", "whisper", "thump" } });
        return level;
    }

    internal IEnumerable<Level> AllLevels() => levels.Concat(new[] { levelShop, levelLobby, levelLobbyMenu, levelArena });

    // Moves the run on: the lobby menu leads to a level, a level to the shop, the shop to the
    // next level; a failed level ends in the arena. Then the scene is reloaded for the new level.
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        // The lobby is open in the lobby menu and closes when the run starts.
        if (SemiFunc.IsMasterClient() && (SemiFunc.MenuLevel() || _changeLevelType == ChangeLevelType.LobbyMenu))
        {
            bool toMenu = _changeLevelType == ChangeLevelType.LobbyMenu;
            PhotonNetwork.SetRoomOpen(toMenu);
            if (toMenu) SteamLobbyManager.instance.UnlockLobby(true);
            else SteamLobbyManager.instance.LockLobby();
        }
        if (_changeLevelType == ChangeLevelType.LobbyMenu) levelCurrent = levelLobbyMenu;
        else if (_levelFailed) levelCurrent = levelArena;
        else if (_changeLevelType == ChangeLevelType.Shop || levels.Contains(levelCurrent) && _completedLevel)
        {
            if (levels.Contains(levelCurrent)) levelsCompleted++;
            levelCurrent = levelShop;
        }
        else levelCurrent = levels[levelsCompleted % levels.Count];
        if (SemiFunc.IsMultiplayer())
        {
            if (_levelFailed || _changeLevelType == ChangeLevelType.LobbyMenu) NetworkManager.instance.DestroyRunObjects();
            runManagerPUN.GetComponent<PhotonView>().RPC("UpdateLevelRPC", RpcTarget.Others, levelCurrent.name, levelsCompleted, false);
            PhotonNetwork.LoadLevel("Reload");
        }
        else SceneManager.LoadScene("Reload");
    }

    // The "Reload" scene builds the level that the run is on.
    private void SceneLoaded(string sceneName)
    {
        if (sceneName == "Reload") LevelScene.Build(levelCurrent);
    }
}

// What the game's level scene holds when it loads, made in the game's order.
public static class LevelScene
{
    public static void Build(Level level)
    {
        if (level == RunManager.instance.levelLobbyMenu)
        {
            new GameObject("Lobby Menu").AddComponent<MenuPageLobby>();
            return;
        }
        var director = new GameObject("Game Director");
        director.AddComponent<GameDirector>();
        new GameObject("Stats UI").AddComponent<CurrencyUI>();
        new GameObject("Truck Screen").AddComponent<TruckScreenText>();
        new GameObject("Moon UI").AddComponent<MoonUI>();
        new GameObject("Ambience Breakers", typeof(PhotonView)).AddComponent<AmbienceBreakers>();
        new GameObject("Enemy Director", typeof(PhotonView)).AddComponent<EnemyDirector>();
        new GameObject("Valuable Director", typeof(PhotonView)).AddComponent<ValuableDirector>();
        new GameObject("Round Director", typeof(PhotonView)).AddComponent<RoundDirector>();
        if (level == RunManager.instance.levelShop) new GameObject("Shop Manager").AddComponent<ShopManager>();
        if (PhotonNetwork.InRoom) foreach (Player p in PhotonNetwork.CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber)) GameDirector.SpawnAvatar(p);
        else GameDirector.SpawnAvatar(PhotonNetwork.LocalPlayer);
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
    }
}

// The lobby menu page; MenuLib adds its elements when it opens.
public class MenuPageLobby : MonoBehaviour
{
    private void Start()
    {
        MenuLib.MenuAPI.OpenLobbyMenu(transform);
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }

    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake()
    {
        instance = this;
    }

    // Each client makes its own avatar when it enters a level; here the host makes them all.
    public static PlayerAvatar SpawnAvatar(Player owner)
    {
        var go = new GameObject("Player " + owner.NickName);
        go.SetActive(false);
        go.AddComponent<PhotonView>().OwnerActorNr = owner.ActorNumber;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.steamID = owner.UserId;
        avatar.playerName = owner.NickName;
        go.AddComponent<PlayerHealth>();
        go.AddComponent<PhysGrabber>();
        go.AddComponent<RoomVolumeCheck>();
        go.SetActive(true);
        return avatar;
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public Level Level;
    public float DebugLevelSize = 1f;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake()
    {
        Instance = this;
        Level = RunManager.instance.levelCurrent;
    }

    private void Start()
    {
        StartCoroutine(Generate());
    }

    // The game's order: tiles, enemies, valuables, players, then the round starts. Only a level
    // has enemies, valuables and a round.
    private IEnumerator Generate()
    {
        yield return null;
        TileGeneration();
        bool round = SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel();
        if (round)
        {
            EnemyDirector.instance.AmountSetup();
            ValuableDirector.instance.SetupHost();
        }
        PlayerSpawn();
        Generated = true;
        if (round)
        {
            EnemyDirector.instance.SpawnAll();
            RoundDirector.instance.StartRound();
        }
        yield return new WaitForSeconds(1f);
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList) if (p != null) p.levelAnimationCompleted = true;
    }

    // Lays out the level's modules in a row, as many as the level size asks for, with a path
    // point on each; the truck stands at the start.
    public void TileGeneration()
    {
        var truck = new GameObject("Truck").AddComponent<LevelPoint>();
        truck.Truck = truck.inStartRoom = true;
        LevelPathPoints.Add(truck);
        int count = Mathf.Max(1, Mathf.RoundToInt(Level.ModuleAmount * DebugLevelSize));
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("Module " + i, typeof(PhotonView));
            go.transform.position = new Vector3(30f * (i + 1), 0f, 0f);
            var module = go.AddComponent<Module>();
            module.type = i % 5 == 4 ? Module.Type.Mega : Module.Type.Normal;
            module.First = i == 0;
            module.ConnectingLeft = i > 0;
            module.ConnectingRight = i < count - 1;
            var point = new GameObject("Path Point " + i).AddComponent<LevelPoint>();
            point.transform.position = go.transform.position;
            point.inStartRoom = i == 0;
            point.transform.SetParent(go.transform);
            LevelPathPoints.Add(point);
        }
    }

    // Places every avatar in the player list at the truck, side by side.
    internal void PlayerSpawn()
    {
        Vector3 truck = LevelPathPoints.First(p => p.Truck).transform.position;
        int i = 0;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            if (p == null) continue;
            p.transform.position = truck + new Vector3(0f, 0f, 1.5f * i++);
            p.spawned = true;
        }
    }
}

public class Module : MonoBehaviour
{
    public enum Type { Normal, Passage, DeadEnd, Extraction, Mega }

    public Type type;
    private PhotonView photonView;
    public bool First;
    public bool ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft;
    public bool ConnectingTopRight, ConnectingTopLeft, ConnectingRightTop, ConnectingRightBot;
    public bool ConnectingBottomRight, ConnectingBottomLeft, ConnectingLeftTop, ConnectingLeftBot;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public bool inStartRoom;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public string steamID;
    public string playerName;
    public PlayerHealth playerHealth;
    public RoomVolumeCheck RoomVolumeCheck;
    public bool isDisabled;
    public bool deadSet;
    public bool finalHeal;
    public bool levelAnimationCompleted;
    public bool spawned;
    // The items the player carries in their inventory.
    public List<ItemAttributes> inventory = new List<ItemAttributes>();
    public readonly List<string> chatMessages = new List<string>();

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
        RoomVolumeCheck = GetComponent<RoomVolumeCheck>();
        if (photonView.IsMine) instance = this;
    }

    // Joins the level's player list; the host adds the player to the run's stats. An avatar that
    // arrives after the level was made is placed at the truck.
    private void Start()
    {
        GameDirector.instance.PlayerList.Add(this);
        if (SemiFunc.IsMasterClientOrSingleplayer()) AddToStatsManagerForced(steamID, playerName);
        if (LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
            LevelGenerator.Instance.PlayerSpawn();
    }

    // At the end of a level, a player who reaches the truck is healed and counted as arrived.
    private void Update()
    {
        if (!finalHeal && !isDisabled && RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted && RoomVolumeCheck.inTruck)
            finalHeal = true;
    }

    public void AddToStatsManagerForced(string _steamID, string _playerName)
    {
        StatsManager.instance.PlayerAdd(_steamID, _playerName);
    }

    public void ChatMessageSend(string _message, string _channel)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("ChatMessageSendRPC", RpcTarget.All, _message);
        else ChatMessageSendRPC(_message);
    }

    public void ChatMessageSendRPC(string _message) => chatMessages.Add(_message);

    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = isDisabled = true;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("PlayerDeathRPC", RpcTarget.Others, enemyIndex);
    }

    public void PlayerDeathRPC(int enemyIndex)
    {
        deadSet = isDisabled = true;
    }

    public void Revive()
    {
        deadSet = isDisabled = false;
        playerHealth.health = 1;
    }

    public void LoadingLevelAnimationCompletedRPC() => levelAnimationCompleted = true;
}

public class PlayerHealth : MonoBehaviour
{
    public enum Effect { HealthGained, HealthLost }

    public int health = 100;
    public int maxHealth = 100;
    public Effect? materialEffect;
    private PlayerAvatar playerAvatar;

    private void Awake()
    {
        playerAvatar = GetComponent<PlayerAvatar>();
    }

    public void Hurt(int _damage)
    {
        if (playerAvatar.deadSet || _damage <= 0) return;
        health = Mathf.Max(0, health - _damage);
        if (health == 0) playerAvatar.PlayerDeath(-1);
    }

    public void Heal(int _healAmount)
    {
        if (playerAvatar.deadSet) return;
        health = Mathf.Min(maxHealth, health + _healAmount);
    }

    public void MaterialEffectOverride(Effect _effect) => materialEffect = _effect;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public static readonly string[] UpgradeNames = { "Health", "Stamina", "ExtraJump", "Launch", "MapPlayerCount", "Range", "Speed", "Strength", "Throw", "TumbleWings", "TumbleClimb", "CrouchRest" };
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    public Dictionary<string, string> playerNames = new Dictionary<string, string>();
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsUpgradesPurchased = new Dictionary<string, int>();
    public Dictionary<string, string> items = new Dictionary<string, string>();
    internal SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new SortedDictionary<string, Dictionary<string, int>>();
    public string saveFileCurrent = "save";

    private void Awake()
    {
        instance = this;
        foreach (string name in UpgradeNames) dictionaryOfDictionaries["playerUpgrade" + name] = new Dictionary<string, int>();
        dictionaryOfDictionaries["runStats"] = runStats;
        dictionaryOfDictionaries["itemsUpgradesPurchased"] = itemsUpgradesPurchased;
        ItemCatalog.Fill(itemDictionary);
    }

    public Dictionary<string, int> Upgrade(string name) => dictionaryOfDictionaries["playerUpgrade" + name];

    public void PlayerAdd(string _steamID, string _playerName)
    {
        playerNames[_steamID] = _playerName;
        foreach (var kv in dictionaryOfDictionaries.Where(kv => kv.Key.StartsWith("playerUpgrade")))
            if (!kv.Value.ContainsKey(_steamID)) kv.Value[_steamID] = 0;
    }

    public int GetItemsUpgradesPurchased(string itemName) => itemsUpgradesPurchased.TryGetValue(itemName, out int n) ? n : 0;

    public void ItemAdd(string _instanceName, string itemName) => items[_instanceName] = itemName;

    public void ItemRemove(string instanceName) => items.Remove(instanceName);

    private string SavePath(string fileName) => Path.Combine(Directory.GetCurrentDirectory(), "saves", fileName + ".txt");

    // Writes the stat sheets, one "sheet|key|value" line each.
    public void SaveGame(string fileName)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath(fileName)));
        File.WriteAllLines(SavePath(fileName), dictionaryOfDictionaries.SelectMany(d => d.Value.Select(kv => d.Key + "|" + kv.Key + "|" + kv.Value))
            .Concat(playerNames.Select(kv => "playerNames|" + kv.Key + "|" + kv.Value)));
    }

    public void LoadGame(string fileName)
    {
        ResetAllStats();
        saveFileCurrent = fileName;
        foreach (string[] parts in File.ReadAllLines(SavePath(fileName)).Select(l => l.Split('|')))
        {
            if (parts[0] == "playerNames") playerNames[parts[1]] = parts[2];
            else if (dictionaryOfDictionaries.TryGetValue(parts[0], out var sheet)) sheet[parts[1]] = int.Parse(parts[2]);
        }
    }

    public void ResetAllStats()
    {
        foreach (var sheet in dictionaryOfDictionaries.Values) sheet.Clear();
        playerNames.Clear();
    }

    public void SaveFileCreate()
    {
        ResetAllStats();
        saveFileCurrent = "save-" + System.DateTime.Now.Ticks;
    }
}

public partial class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private PhotonView photonView;

    private void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    // The most levels an upgrade can reach.
    public const int upgradeLevelMax = 10;

    // The game's tester command: gives a player upgrade levels on every client's sheet, up to the
    // most an upgrade can reach.
    public void TesterUpgradeCommandRPC(string _steamID, string upgradeName, int upgradeNum, PhotonMessageInfo _info)
    {
        var sheet = StatsManager.instance.Upgrade(upgradeName);
        sheet.TryGetValue(_steamID, out int have);
        sheet[_steamID] = Mathf.Clamp(have + upgradeNum, 0, upgradeLevelMax);
    }

    // Sends every stat sheet to the other players.
    public void SyncAllDictionaries()
    {
        if (!SemiFunc.IsMasterClient()) return;
        foreach (var sheet in StatsManager.instance.dictionaryOfDictionaries) photonView.RPC("ReceiveSyncData", RpcTarget.Others, sheet.Key, sheet.Value.Keys.ToArray(), sheet.Value.Values.ToArray());
    }
}

public static class ListExtension
{
    // Puts the list in a random order.
    public static void Shuffle<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}

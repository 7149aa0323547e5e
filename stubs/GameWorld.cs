// Stand-in for the game's level classes: the round and its extraction points, valuables and
// what players grab, enemies and what hurts them, and the truck screen and moon card. The game
// can't be had here; these do the plain work their names say, with no physics and no drawing.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    private PhotonView photonView;
    public int haulGoal;
    public int haulGoalMax;
    public int currentHaul;
    public int extractionPoints;
    public int extractionPointsCompleted;
    public bool allExtractionPointsCompleted;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public List<GameObject> dollarHaulList = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    // Places the extraction points along the level and sets the goal at half of its loot.
    internal void StartRound()
    {
        List<Module> modules = FindObjectsByType<Module>(FindObjectsSortMode.None).OrderBy(m => m.transform.position.x).ToList();
        int count = Mathf.Clamp(modules.Count / 3, 1, 4);
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("Extraction Point " + i, typeof(PhotonView));
            go.transform.position = modules[(i + 1) * modules.Count / (count + 1)].transform.position + new Vector3(0f, 0f, 10f);
            go.AddComponent<ExtractionPoint>();
            extractionPointList.Add(go);
        }
        float loot = ValuableDirector.instance.valuableList.Sum(v => v.dollarValueCurrent);
        StartRoundLogic(Mathf.RoundToInt(loot * 0.5f));
        if (SemiFunc.IsMultiplayer()) photonView.RPC("StartRoundRPC", RpcTarget.Others, haulGoal);
    }

    private void StartRoundLogic(int value)
    {
        haulGoal = value;
        extractionPoints = extractionPointList.Count;
        haulGoalMax = Mathf.RoundToInt(ValuableDirector.instance != null ? ValuableDirector.instance.valuableList.Sum(v => v.dollarValueCurrent) : 0f);
    }

    public void StartRoundRPC(int value) => StartRoundLogic(value);

    // The valuables standing in an extraction point are the haul.
    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || ValuableDirector.instance == null) return;
        List<ValuableObject> valuables = ValuableDirector.instance.valuableList.Where(v => v != null).ToList();
        foreach (ValuableObject v in valuables) v.roomVolumeCheck.CheckSet();
        dollarHaulList = valuables.Where(v => v.roomVolumeCheck.inExtractionPoint).Select(v => v.gameObject).ToList();
        currentHaul = Mathf.RoundToInt(dollarHaulList.Sum(g => g.GetComponent<ValuableObject>().dollarValueCurrent));
    }

    public void ExtractionPointActivate(ExtractionPoint point)
    {
        if (extractionPointCurrent != null && extractionPointCurrent.currentState == ExtractionPoint.State.Active) return;
        photonView.RPC("ExtractionPointActivateRPC", RpcTarget.All, point.GetComponent<PhotonView>().ViewID);
    }

    public void ExtractionPointActivateRPC(int photonViewID)
    {
        extractionPointCurrent = extractionPointList.Select(g => g.GetComponent<ExtractionPoint>()).First(p => p.GetComponent<PhotonView>().ViewID == photonViewID);
        extractionPointCurrent.StateSetRPC(ExtractionPoint.State.Active);
        extractionPointCurrent.HaulGoalSetRPC(Mathf.CeilToInt((float)haulGoal / Mathf.Max(1, extractionPoints)));
    }

    public void ExtractionCompleted() => extractionPointsCompleted++;

    // Once every point is done, everyone hears of it.
    internal void ExtractionCompletedAllCheck()
    {
        if (extractionPointsCompleted >= extractionPoints) photonView.RPC("ExtractionCompletedAllRPC", RpcTarget.All);
    }

    public void ExtractionCompletedAllRPC() => allExtractionPointsCompleted = true;
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Completed }

    public State currentState;
    public int haulGoal;
    private PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }

    // A player presses the point's button.
    public void ButtonPress() => RoundDirector.instance.ExtractionPointActivate(this);

    public void StateSetRPC(State state) => currentState = state;

    public void HaulGoalSetRPC(int value) => haulGoal = value;

    // Once the haul inside reaches the goal, it is taken and the point is done.
    private void Update()
    {
        if (currentState != State.Active || !SemiFunc.IsMasterClientOrSingleplayer() || RoundDirector.instance.currentHaul < haulGoal) return;
        currentState = State.Success;
        DestroyAllPhysObjectsInHaulList();
        photonView.RPC("StateSetRPC", RpcTarget.All, State.Completed);
        RoundDirector.instance.ExtractionCompleted();
        RoundDirector.instance.ExtractionCompletedAllCheck();
    }

    private void Take(GameObject go)
    {
        RoundDirector.instance.dollarHaulList.Remove(go);
        float value = go.GetComponent<ValuableObject>().dollarValueCurrent;
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + Mathf.RoundToInt(value / 1000f));
        go.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
    }

    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        if (RoundDirector.instance.dollarHaulList.Count > 0) Take(RoundDirector.instance.dollarHaulList[0]);
    }

    public void DestroyAllPhysObjectsInHaulList()
    {
        foreach (GameObject go in RoundDirector.instance.dollarHaulList.ToList()) Take(go);
    }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();
    public int valuableTargetAmount = -1;
    public int cosmeticWorldObjectTargetAmount = -1;
    public int totalMaxAmount = 20;
    public AnimationCurve smallMaxAmountCurve = new AnimationCurve(new Keyframe(0f, 6f), new Keyframe(10f, 12f));
    public AnimationCurve bigMaxAmountCurve = new AnimationCurve(new Keyframe(0f, 2f), new Keyframe(10f, 5f));
    public AnimationCurve totalMaxValueCurve1 = new AnimationCurve(new Keyframe(0f, 20000f), new Keyframe(10f, 60000f));

    private void Awake()
    {
        instance = this;
    }

    // Spawns the level's valuables along its path, sharing out the level's value: a big one is
    // worth three small ones.
    public void SetupHost()
    {
        int level = RunManager.instance.levelsCompleted;
        int big = Mathf.RoundToInt(bigMaxAmountCurve.Evaluate(level));
        int small = Mathf.RoundToInt(smallMaxAmountCurve.Evaluate(level));
        valuableTargetAmount = Mathf.Min(totalMaxAmount, big + small);
        cosmeticWorldObjectTargetAmount = 0;
        big = Mathf.Min(big, valuableTargetAmount);
        float share = totalMaxValueCurve1.Evaluate(level) / Mathf.Max(1, valuableTargetAmount + 2 * big);
        List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints.Where(p => !p.Truck).ToList();
        for (int i = 0; i < valuableTargetAmount; i++)
        {
            var go = new GameObject((i < big ? "Valuable Big " : "Valuable Small ") + i, typeof(PhotonView));
            go.transform.position = points[i % points.Count].transform.position + new Vector3(0f, 0f, 2f + i / points.Count);
            // As from a prefab: every part is there before any of them wakes.
            go.SetActive(false);
            go.AddComponent<RoomVolumeCheck>();
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            var valuable = go.AddComponent<ValuableObject>();
            go.SetActive(true);
            PhotonView view = go.GetComponent<PhotonView>();
            view.InstantiationId = view.ViewID;
            view.RPC("DollarValueSetRPC", RpcTarget.All, Mathf.Round(share * (i < big ? 3f : 1f)));
        }
    }

    public void ValuablesTargetSetRPC(int _amount) => valuableTargetAmount = _amount;

    public void CosmeticWorldObjectTargetSetRPC(int _amount) => cosmeticWorldObjectTargetAmount = _amount;

    public void VolumesAndSwitchSetupRPC()
    {
        foreach (ValuablePropSwitch s in FindObjectsByType<ValuablePropSwitch>(FindObjectsInactive.Include, FindObjectsSortMode.None)) s.SetupComplete = true;
    }
}

public class ValuablePropSwitch : MonoBehaviour
{
    public GameObject PropParent;
    public bool SetupComplete;
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public bool discovered;
    public RoomVolumeCheck roomVolumeCheck;
    private PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        ValuableDirector.instance?.valuableList.Add(this);
    }

    public void DollarValueSetRPC(float value)
    {
        dollarValueOriginal = dollarValueCurrent = value;
        dollarValueSet = true;
    }

    public void DiscoverRPC() => discovered = true;

    public void AddToDollarHaulListRPC()
    {
        if (!RoundDirector.instance.dollarHaulList.Contains(gameObject)) RoundDirector.instance.dollarHaulList.Add(gameObject);
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    private void Awake()
    {
        playerAvatar = GetComponent<PlayerAvatar>();
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;
    public PlayerAvatar lastPlayerGrabbing;
    public PhysGrabObjectImpactDetector impactDetector;
    private PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
    }

    public void GrabStarted(PhysGrabber player)
    {
        if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player);
        grabbed = true;
        lastPlayerGrabbing = player.playerAvatar;
    }

    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        grabbed = playerGrabbing.Count > 0;
    }

    // A grab made on another client, told by the grabbing avatar's view.
    public void GrabPlayerAddRPC(int photonViewID)
    {
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(photonViewID);
        if (player != null) GrabStarted(player.GetComponent<PhysGrabber>());
    }

    public void DestroyPhysGrabObject()
    {
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC("DestroyPhysGrabObjectRPC", RpcTarget.All);
        else DestroyPhysGrabObjectRPC();
    }

    public void DestroyPhysGrabObjectRPC() => Destroy(gameObject);
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabCart currentCart;
    public int enemyDamage = 10;
    private PhysGrabObject physGrabObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    // An impact the host detects; everyone takes the loss.
    public void Break(float valueLost)
    {
        GetComponent<PhotonView>().RPC("BreakRPC", RpcTarget.All, valueLost, true);
    }

    // The valuable loses value; below 15% of what it was worth it is destroyed.
    public void BreakRPC(float valueLost, bool _loseValue)
    {
        var valuable = GetComponent<ValuableObject>();
        if (valuable == null || !_loseValue) return;
        valuable.dollarValueCurrent = Mathf.Max(0f, valuable.dollarValueCurrent - valueLost);
        if (valuable.dollarValueCurrent < valuable.dollarValueOriginal * 0.15f) physGrabObject.DestroyPhysGrabObject();
    }

    // Touching an enemy hurts it.
    public void OnCollisionStay(Collision collision)
    {
        Enemy enemy = collision.gameObject.GetComponent<Enemy>();
        if (enemy != null && enemy.HasHealth) enemy.Health.Hurt(enemyDamage, Vector3.zero);
    }
}

public class PhysGrabCart : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    // Whatever lies within the cart's reach is in it.
    private void Update()
    {
        foreach (PhysGrabObjectImpactDetector d in FindObjectsByType<PhysGrabObjectImpactDetector>(FindObjectsSortMode.None))
        {
            if (d.gameObject == gameObject) continue;
            bool inside = Vector3.Distance(d.transform.position, transform.position) < 1.5f;
            if (inside) d.currentCart = this;
            else if (d.currentCart == this) d.currentCart = null;
        }
    }
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool broken;
    public bool dead;
    private PhotonView photon;

    private void Awake()
    {
        photon = GetComponent<PhotonView>();
    }

    public void HingeBreakRPC() => broken = true;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inExtractionPoint;
    public bool inTruck;

    // Where the object stands: within 3 m of an extraction point, within 10 m of the truck.
    public void CheckSet()
    {
        Vector3 at = transform.position;
        inExtractionPoint = FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Any(e => Vector3.Distance(e.transform.position, at) < 3f);
        inTruck = LevelGenerator.Instance != null && LevelGenerator.Instance.LevelPathPoints.Any(p => p != null && p.Truck && Vector3.Distance(p.transform.position, at) < 10f);
    }

    private void Update() => CheckSet();
}

public class EnemySetup : Object
{
    public int health = 100;
}

public class LocalizedString
{
    public string text;

    public string GetLocalizedString() => text;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup> { new EnemySetup { name = "Gnome", health = 50 }, new EnemySetup { name = "Duck", health = 60 } };
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup> { new EnemySetup { name = "Hunter", health = 120 } };
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup> { new EnemySetup { name = "Robe", health = 200 } };
    public AnimationCurve amountCurve1 = new AnimationCurve(new Keyframe(0f, 2f), new Keyframe(10f, 4f));
    public AnimationCurve amountCurve2 = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(10f, 3f));
    public AnimationCurve amountCurve3 = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(10f, 2f));
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public int totalAmount;
    public int amountCurve1Value, amountCurve2Value, amountCurve3Value;

    private void Awake()
    {
        instance = this;
    }

    // How many enemies of each tier the level gets, and which.
    public void AmountSetup()
    {
        int level = RunManager.instance.levelsCompleted;
        amountCurve1Value = Mathf.RoundToInt(amountCurve1.Evaluate(level));
        amountCurve2Value = Mathf.RoundToInt(amountCurve2.Evaluate(level));
        amountCurve3Value = Mathf.RoundToInt(amountCurve3.Evaluate(level));
        enemyList.Clear();
        for (int i = 0; i < amountCurve3Value; i++) PickEnemies(enemiesDifficulty3);
        for (int i = 0; i < amountCurve2Value; i++) PickEnemies(enemiesDifficulty2);
        for (int i = 0; i < amountCurve1Value; i++) PickEnemies(enemiesDifficulty1);
        totalAmount = amountCurve1Value + amountCurve2Value + amountCurve3Value;
    }

    private void PickEnemies(List<EnemySetup> _enemiesList) => enemyList.Add(_enemiesList[Random.Range(0, _enemiesList.Count)]);

    // Every picked enemy is made at a point of the level and spawns.
    internal void SpawnAll()
    {
        List<LevelPoint> points = LevelGenerator.Instance.LevelPathPoints.Where(p => !p.Truck).ToList();
        for (int i = 0; i < enemyList.Count; i++)
        {
            EnemyParent parent = EnemyParent.Create(enemyList[i], points[i % points.Count].transform.position);
            enemiesSpawned.Add(parent);
            parent.Spawn();
        }
    }
}

public class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public bool Spawned;
    public string enemyName;
    public LocalizedString enemyNameLocalized;
    public PhotonView photonView;

    public static EnemyParent Create(EnemySetup setup, Vector3 position)
    {
        var go = new GameObject("Enemy - " + setup.name, typeof(PhotonView));
        go.transform.position = position;
        var parent = go.AddComponent<EnemyParent>();
        parent.enemyName = setup.name;
        parent.enemyNameLocalized = new LocalizedString { text = setup.name };
        parent.photonView = go.GetComponent<PhotonView>();
        var body = new GameObject("Enemy");
        body.transform.SetParent(go.transform);
        parent.Enemy = body.AddComponent<Enemy>();
        parent.Enemy.EnemyParent = parent;
        parent.Enemy.HasHealth = true;
        parent.Enemy.Health = body.AddComponent<EnemyHealth>();
        parent.Enemy.Health.health = setup.health;
        parent.Enemy.Health.enemy = parent.Enemy;
        return parent;
    }

    public void Spawn()
    {
        Spawned = true;
        Enemy.Health.OnSpawn();
    }

    public void DespawnRPC() => Spawned = false;
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public bool HasHealth;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public Enemy enemy;

    internal void OnSpawn()
    {
        healthCurrent = health;
        dead = false;
    }

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        healthCurrent -= _damage;
        if (healthCurrent <= 0) Death(_hurtDirection);
    }

    private void Death(Vector3 _deathDirection)
    {
        dead = true;
        enemy.EnemyParent.DespawnRPC();
    }
}

// What deals damage: a weapon or an attack, swung by a player.
public class HurtCollider : MonoBehaviour
{
    public PlayerAvatar playerCausingHurt;
    public int enemyDamage = 25;

    public void EnemyHurt(Enemy _enemy)
    {
        if (_enemy != null && _enemy.HasHealth) _enemy.Health.Hurt(enemyDamage, Vector3.zero);
    }
}

public class TruckScreenText : MonoBehaviour
{
    public enum PlayerChatBoxState { noChatting, typing }

    public class TextPages
    {
        public List<string> textLines = new List<string>();
    }

    public static TruckScreenText instance;
    public List<TextPages> pages = new List<TextPages>();
    public int currentPageIndex;
    public int currentLineIndex;
    public bool isTyping;
    public bool started;
    public PlayerChatBoxState playerChatBoxState;
    // Every line the screen has shown.
    public List<string> lines = new List<string>();
    private float typedAt;

    private void Awake()
    {
        instance = this;
        pages.Add(new TextPages { textLines = { "Welcome back, team.", "Let's get to work." } });
    }

    // The intro starts once the level is made and types a line at a time.
    private void Update()
    {
        if (!started) started = LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
        if (!started) return;
        if (isTyping && Time.time >= typedAt) isTyping = false;
        List<string> page = pages[currentPageIndex].textLines;
        if (!isTyping && currentLineIndex < page.Count) Type(page[currentLineIndex++]);
    }

    private void Type(string line)
    {
        lines.Add(line);
        isTyping = true;
        typedAt = Time.time + Mathf.Max(0.5f, line.Length * 0.02f);
    }

    public void MessageSendCustom(string playerName, string message, int emojiIndex) => Type(message);
}

public class Moon : Object
{
    public class MoonAttribute
    {
        public string text;
    }
}

public class MoonUI : MonoBehaviour
{
    public enum State { Hidden, In, Show, Out }

    public static MoonUI instance;
    public State state;
    public bool stateImpulse;
    public List<Moon.MoonAttribute> attributes = new List<Moon.MoonAttribute>();
    public TextMeshProUGUI textTitle;
    public RawImage moonGraphicPreviousest, moonGraphicPrevious, moonGraphicCurrent, moonGraphicNext;
    public bool tutorialShown;
    private float stateTime;

    private void Awake()
    {
        instance = this;
        textTitle = gameObject.AddComponent<TextMeshProUGUI>();
        moonGraphicPreviousest = gameObject.AddComponent<RawImage>();
        moonGraphicPrevious = gameObject.AddComponent<RawImage>();
        moonGraphicCurrent = gameObject.AddComponent<RawImage>();
        moonGraphicNext = gameObject.AddComponent<RawImage>();
    }

    public void SetState(State _state)
    {
        state = _state;
        stateImpulse = true;
        stateTime = Time.time;
    }

    // A card comes in, shows for 3 s and goes out. Once the level plays, the tutorial card shows.
    private void Update()
    {
        if (stateImpulse && Time.time > stateTime) stateImpulse = false;
        float shown = Time.time - stateTime;
        if (state == State.In && shown >= 0.5f) SetState(State.Show);
        else if (state == State.Show && shown >= 3f) SetState(State.Out);
        else if (state == State.Out && shown >= 0.5f) SetState(State.Hidden);
        else if (state == State.Hidden && !stateImpulse && !tutorialShown && GameDirector.instance != null
            && GameDirector.instance.currentState == GameDirector.gameState.Main) Tutorials();
    }

    private void Tutorials()
    {
        tutorialShown = true;
        textTitle.text = "Tutorial";
        attributes = new List<Moon.MoonAttribute> { new Moon.MoonAttribute { text = "Haul the valuables to the extraction points." } };
        SetState(State.In);
    }
}

public class AmbienceBreakers : MonoBehaviour
{
    public static AmbienceBreakers instance;
    private PhotonView photonView;
    // Every sound played: where, which preset and which breaker.
    public List<(Vector3 position, string preset, int index)> played = new List<(Vector3, string, int)>();

    private void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    public void PlaySoundRPC(Vector3 _position, string _preset, int _index, PhotonMessageInfo _info) => played.Add((_position, _preset, _index));
}

public class CurrencyUI : MonoBehaviour
{
    public static CurrencyUI instance;
    public int shown;

    private void Awake()
    {
        instance = this;
    }

    public void FetchCurrency() => shown = SemiFunc.StatGetRunCurrency();
}

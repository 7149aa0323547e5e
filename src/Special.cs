/*
 * Applies the host-side effects of the special party events and keeps track of whether each one
 * succeeds or fails. Start clears the leftover state and builds the announcement lines. It also
 * applies the immediate changes: it rewrites valuable values, adjusts run currency, boosts a
 * boss's health, spawns ducks and starts polling coroutines for the speedrun clock and the ducks.
 * Later, the Harmony patches at the bottom and the calls PlayerDied, ExtractionDone and
 * AllExtractionsDone feed game progress back in, and flags make each reward or failure settle
 * once. LevelChanging cleans up between levels. The audit discount lives in the run stats, so
 * Reset does not clear it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ChaosParty
{
    // Events that want something the Director doesn’t have a field for: a goal
    // you can actually reach, a clock, a single valuable, a few ducks on the
    // floor. All of it is host-decided and reverts when the next one starts.
    internal static class Special
    {
        /// <summary>
        /// Harmony field references give read and write access to private game fields by name, so
        /// an assignment such as valueCurrent(v) = value writes straight into the game object.
        /// </summary>
        private static readonly AccessTools.FieldRef<ValuableObject, float> valueOriginal
            = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
        private static readonly AccessTools.FieldRef<ValuableObject, float> valueCurrent
            = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
        private static readonly AccessTools.FieldRef<ValuableObject, bool> valueSet
            = AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");
        private static readonly AccessTools.FieldRef<RoundDirector, int> haulGoal
            = AccessTools.FieldRefAccess<RoundDirector, int>("haulGoal");
        private static readonly AccessTools.FieldRef<RoundDirector, int> haulGoalMax
            = AccessTools.FieldRefAccess<RoundDirector, int>("haulGoalMax");
        private static readonly AccessTools.FieldRef<RoundDirector, int> extractionPoints
            = AccessTools.FieldRefAccess<RoundDirector, int>("extractionPoints");
        private static readonly AccessTools.FieldRef<RoundDirector, bool> allExtracted
            = AccessTools.FieldRefAccess<RoundDirector, bool>("allExtractionPointsCompleted");
        private static readonly AccessTools.FieldRef<EnemyHealth, Enemy> healthEnemy
            = AccessTools.FieldRefAccess<EnemyHealth, Enemy>("enemy");
        private static readonly AccessTools.FieldRef<EnemyHealth, int> healthCurrent
            = AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
        private static readonly AccessTools.FieldRef<EnemyHealth, bool> healthDead
            = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
        private static readonly AccessTools.FieldRef<Enemy, EnemyParent> enemyParent
            = AccessTools.FieldRefAccess<Enemy, EnemyParent>("EnemyParent");
        private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> enemyHealth
            = AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");
        private static readonly AccessTools.FieldRef<Enemy, bool> enemyHasHealth
            = AccessTools.FieldRefAccess<Enemy, bool>("HasHealth");
        private static readonly AccessTools.FieldRef<EnemyParent, Enemy> parentEnemy
            = AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");
        private static readonly AccessTools.FieldRef<EnemyParent, bool> parentSpawned
            = AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");
        private static readonly AccessTools.FieldRef<LevelPoint, bool> inStartRoom
            = AccessTools.FieldRefAccess<LevelPoint, bool>("inStartRoom");
        /// <summary>
        /// Unlike the other references this one is internal, so it can be reached from outside this
        /// class.
        /// </summary>
        internal static readonly AccessTools.FieldRef<ItemAttributes, int> itemValue
            = AccessTools.FieldRefAccess<ItemAttributes, int>("value");

        // BOUNTY
        private const int BountyCap = 5;
        /// <summary>
        /// Counts the bounty kills paid during the current event and stops at BountyCap. Reset sets
        /// it back to zero.
        /// </summary>
        private static int bountyPaid;

        // SPEEDRUN / NO ONE LEFT BEHIND
        private const int SpeedrunReward = 2;
        /// <summary>
        /// Seconds allowed per extraction point. StartSpeedrun then rounds the total to a multiple
        /// of 30 seconds.
        /// </summary>
        private const float SpeedrunPerPoint = 150f;
        private const int NoDeathsReward = 2;
        /// <summary>
        /// Maps an EnemyHealth instance ID to the Time.time of its last counted death, so that
        /// repeated Death calls within 3 seconds are ignored.
        /// </summary>
        private static readonly Dictionary<int, float> lastDeath = new Dictionary<int, float>();
        /// <summary>
        /// Both resolved flags make success or failure fire only once per event, whichever path
        /// gets there first.
        /// </summary>
        private static bool noDeathsResolved;
        private static bool speedrunResolved;
        /// <summary>
        /// Absolute deadline on the Time.time clock. SpeedrunClock and AllExtractionsDone both
        /// compare against it.
        /// </summary>
        private static float speedrunDeadline;

        // GOLDEN VALUABLE / BUTTERFINGERS
        private const float GoldenMult = 5f;
        private const float ButterValue = 1.5f;
        private const float ButterBreak = 2f;

        // LUCKY DUCKS
        private const int DuckCount = 3;
        /// <summary>
        /// Pairs a spawned duck object with whether anyone has grabbed it yet.
        /// </summary>
        private class Duck
        {
            public GameObject Obj;
            public bool Found;
        }
        /// <summary>
        /// Filled by StartDucks, read by WatchDucks and ForgetUnfoundDucks, and emptied by Reset.
        /// </summary>
        private static readonly List<Duck> ducks = new List<Duck>();

        // PAYDAY
        private const float PaydayShare = 0.3f;

        // AUDIT
        private const float AuditCut = 0.25f;
        /// <summary>
        /// AuditStock multiplies shop stock through ShopStock, and AuditPrice multiplies prices, so
        /// 0.6 means 40% off. AuditKey names the run-stats entry that holds the pending discount.
        /// </summary>
        private const float AuditStock = 1.5f;
        private const float AuditPrice = 0.6f;
        private const string AuditKey = "chaosPartyAuditShop";

        // THE BOSS
        private const float BossHealth = 5f;
        private const int BossReward = 2;
        /// <summary>
        /// The chosen boss, compared by reference in SpawnHealth and EnemyDied.
        /// </summary>
        private static EnemyParent boss;
        private static bool bossPaid;

        // MYSTERY EVENT
        private static bool mysteryRevealed;

        /// <summary>
        /// Stored in StatsManager.runStats instead of a static field, so it survives Reset until
        /// LevelChanging clears it. It reads false when there is no StatsManager, when the key is
        /// missing or when the stored value is not positive.
        /// </summary>
        internal static bool AuditShop
        {
            get { return StatsManager.instance != null && StatsManager.instance.runStats.TryGetValue(AuditKey, out int v) && v > 0; }
            // Setting true writes 1 under the key, and setting false removes the key. Without a
            // StatsManager the set does nothing.
            set
            {
                if (StatsManager.instance == null) return;
                if (value) StatsManager.instance.runStats[AuditKey] = 1;
                else StatsManager.instance.runStats.Remove(AuditKey);
            }
        }

        /// <summary>
        /// Clears the per-event state. It leaves speedrunDeadline, the countdown fields and
        /// AuditShop alone.
        /// </summary>
        internal static void Reset()
        {
            bountyPaid = 0;
            lastDeath.Clear();
            boss = null;
            bossPaid = false;
            noDeathsResolved = false;
            speedrunResolved = false;
            mysteryRevealed = false;
            ducks.Clear();
        }

        /// <summary>
        /// Decides whether an event can be picked, and any kind not listed here returns true.
        /// LuckyDucks needs the totem setting and a matching item. DoubleOrNothing needs at least
        /// one nonzero bonus to double. Audit is blocked while a discount is still pending.
        /// </summary>
        internal static bool Available(Events.Def d)
        {
            switch (d.Kind)
            {
                case Events.Kind.LuckyDucks:
                    return Plugin.TotemEnabled.Value && DuckItem() != null;
                case Events.Kind.DoubleOrNothing:
                    return Plugin.BonusEnabled.Value && (Plugin.BonusPerExtraction.Value > 0 || Plugin.BonusFullClear.Value > 0);
                case Events.Kind.Mystery:
                    return Events.MysteryPool().Count > 0;
                case Events.Kind.Audit:
                    return !AuditShop;
            }
            return true;
        }

        /// <summary>
        /// Amounts are in thousands, so 12 becomes "$12K".
        /// </summary>
        private static string Money(int thousands) { return "$" + thousands + "K"; }

        /// <summary>
        /// Rounds up to whole seconds and clamps negatives to zero. For example 89.2 becomes 90,
        /// shown as "1:30", and 5 is shown as "0:05".
        /// </summary>
        private static string Clock(float seconds)
        {
            int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return $"{s / 60}:{s % 60:00}";
        }

        /// <summary>
        /// Falls back to the raw enemyName when the localized string is null or throws, and to
        /// "monster" when there is no parent.
        /// </summary>
        private static string EnemyName(EnemyParent p)
        {
            if (p == null) return "monster";
            try { return p.enemyNameLocalized?.GetLocalizedString() ?? p.enemyName; }
            catch { return p.enemyName; }
        }

        /// <summary>
        /// Reset runs first so that no state from the previous event leaks in. If a starter throws,
        /// the error is logged and the lines collected up to that point are still returned.
        /// </summary>
        internal static IEnumerable<string> Start(Events.Def ev)
        {
            Reset();
            var lines = new List<string>();
            try
            {
                switch (ev.Kind)
                {
                    case Events.Kind.Bounty:
                        lines.Add($"+1 upgrade for everyone per kill (up to {BountyCap})");
                        break;

                    case Events.Kind.Speedrun:
                        StartSpeedrun(ev, lines);
                        break;

                    case Events.Kind.NoDeaths:
                        lines.Add($"Nobody dies before the last extraction: +{NoDeathsReward} upgrades for everyone");
                        break;

                    case Events.Kind.DoubleOrNothing:
                    {
                        // Both counts go through BonusCount, which doubles them only while
                        // Events.Is reports DoubleOrNothing. A line is added only for a bonus that
                        // is greater than zero.
                        int per = BonusCount(Plugin.BonusPerExtraction.Value);
                        int all = BonusCount(Plugin.BonusFullClear.Value);
                        lines.Add("Extraction bonuses x2");
                        if (per > 0) lines.Add($"+{per} upgrades per extraction");
                        if (all > 0) lines.Add($"+{all} upgrades for clearing every extraction");
                        break;
                    }

                    case Events.Kind.Golden:
                        StartGolden(lines);
                        break;

                    case Events.Kind.LuckyDucks:
                        StartDucks(lines);
                        break;

                    case Events.Kind.Butterfingers:
                        StartButterfingers(lines);
                        break;

                    case Events.Kind.Payday:
                        StartPayday(lines);
                        break;

                    case Events.Kind.Audit:
                        StartAudit(lines);
                        break;

                    // The hidden event's real text is held back until ExtractionDone reveals it.
                    case Events.Kind.Mystery:
                        lines.Add("Revealed at the first extraction");
                        break;

                    case Events.Kind.Boss:
                        StartBoss(lines);
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"[Event] {ev.Name} failed to start: {e}"); }
            return lines;
        }

        private static void StartSpeedrun(Events.Def ev, List<string> lines)
        {
            var rd = RoundDirector.instance;
            // Without a RoundDirector, or with zero points, the count falls back to 3.
            int points = rd != null ? extractionPoints(rd) : 0;
            if (points <= 0) points = 3; // fallback, only matters if Start runs outside a level

            // Because 150 divided by 30 is exactly 5, every whole point count already gives a
            // multiple of 30. For example, 3 points give 450 seconds, shown as "7:30".
            float seconds = Mathf.Round(points * SpeedrunPerPoint / 30f) * 30f;
            speedrunDeadline = Time.time + seconds;
            lines.Add($"Finish every extraction in {Clock(seconds)}: +{SpeedrunReward} upgrades for everyone");
            // The clock coroutine takes the event definition so it can stop once another event
            // becomes current.
            Runner.Run(SpeedrunClock(ev));
        }

        private const float CountdownEvery = 15f;
        private static bool countdownQueued;
        private static float countdownShownAt;

        // Every 15s while anyone is in the truck, sooner when someone new climbs in.
        // Always via the queue, so the time left is read when the banner shows.
        private static IEnumerator SpeedrunClock(Events.Def ev)
        {
            // countdownQueued stops more than one countdown banner from waiting at a time.
            // countdownShownAt starts at now, so the first countdown appears after 15 seconds, or
            // after 3 seconds if someone new enters.
            countdownQueued = false;
            countdownShownAt = Time.time;
            // Snapshot of who is in the truck. An arrival is any ID in the next snapshot that was
            // missing from this one.
            var inside = new HashSet<int>(Announce.InTruck());

            // The loop ends when the event changes or when the speedrun is resolved, either by the
            // timeout below or by AllExtractionsDone.
            while (Events.Current == ev && !speedrunResolved)
            {
                if (speedrunDeadline - Time.time <= 0f)
                {
                    // Marking the run resolved on timeout means AllExtractionsDone later grants
                    // nothing.
                    speedrunResolved = true;
                    Announce.Truck("<color=#ff4444><b>TIME'S UP!</b></color>\nNo speedrun bonus this time.");
                    Plugin.Log.LogInfo("[Speedrun] Failed.");
                    yield break;
                }

                var among = new HashSet<int>(Announce.InTruck());
                // The arrival set is replaced on every poll. An arrival less than 3 seconds after
                // the last banner is therefore forgotten on the next tick and only the regular
                // 15-second cadence applies.
                bool arrived = among.Any(id => !inside.Contains(id));
                inside = among;

                float since = Time.time - countdownShownAt;
                // For example, if the last banner was 5 seconds ago and someone new climbs in,
                // then 5 is at least 3 and a countdown is queued. With nobody in the truck,
                // nothing is queued.
                if (among.Count > 0 && (since >= CountdownEvery || (arrived && since >= 3f)) && !countdownQueued)
                {
                    countdownQueued = true;
                    // The callback runs when the banner is about to show, so the time left is
                    // current at that moment. It always clears the queued flag. It returns null to
                    // skip the banner if the event ended, the run is resolved or less than 1
                    // second remains.
                    Announce.Truck(() =>
                    {
                        countdownQueued = false;
                        float r = speedrunDeadline - Time.time;
                        if (Events.Current != ev || speedrunResolved || r < 1f) return null;
                        // The cadence restarts only when a banner actually shows.
                        countdownShownAt = Time.time;
                        return "<color=#ff9c00><b>SPEEDRUN: " + Clock(Mathf.Ceil(r)) + " LEFT</b></color>";
                    });
                }

                // Polls twice a second.
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Keeps only valuables whose dollar value has already been set, so that any multiplier
        /// applies to a real value. Without a ValuableDirector or list it returns an empty list.
        /// </summary>
        private static List<ValuableObject> Valuables()
        {
            var vd = ValuableDirector.instance;
            return vd?.valuableList?.Where(v => v != null && valueSet(v)).ToList()
                   ?? new List<ValuableObject>();
        }

        // The host owns the value; it goes to every client, and the level’s
        // haul goal moves with it.
        private static void SetValue(ValuableObject v, float value)
        {
            // Both the original and the current value are overwritten, so the new value becomes
            // the baseline that later breakage reduces.
            float old = valueCurrent(v);
            valueOriginal(v) = value;
            valueCurrent(v) = value;

            var pv = v.GetComponent<PhotonView>();
            if (SemiFunc.IsMultiplayer() && pv != null)
                pv.RPC("DollarValueSetRPC", RpcTarget.Others, value);

            // The haul goal maximum shifts by the difference. For example, a valuable going from
            // 1000 to 5000 adds 4000.
            if (RoundDirector.instance != null)
                haulGoalMax(RoundDirector.instance) += Mathf.RoundToInt(value - old);
        }

        private static void StartGolden(List<string> lines)
        {
            var all = Valuables();
            if (all.Count == 0) { Plugin.Log.LogWarning("[Golden] No valuables found."); return; }

            // The integer Random.Range excludes its upper bound, so every index in the list can be
            // chosen.
            var pick = all[UnityEngine.Random.Range(0, all.Count)];
            float was = valueCurrent(pick);
            // For example, a valuable worth 2400 becomes 12000.
            SetValue(pick, Mathf.Round(was * GoldenMult));
            lines.Add($"One valuable is worth x{GoldenMult:0}");
            Plugin.Log.LogInfo($"[Golden] {pick.name}: ${was:0} -> ${valueCurrent(pick):0}");
        }

        private static void StartButterfingers(List<string> lines)
        {
            var all = Valuables();
            // Every set valuable is multiplied by 1.5 and rounded, so 1000 becomes 1500. An empty
            // list still adds the announcement lines.
            foreach (var v in all) SetValue(v, Mathf.Round(valueCurrent(v) * ButterValue));
            // The "0.#" format prints 1.5 and 2 without trailing zeros.
            lines.Add($"Valuables worth x{ButterValue:0.#}");
            lines.Add($"They lose value x{ButterBreak:0.#} as fast");
            Plugin.Log.LogInfo($"[Butterfingers] {all.Count} valuables raised.");
        }

        // Breaking costs more, but never more than the valuable still has.
        internal static void BreakLoss(PhysGrabObjectImpactDetector d, ref float valueLost)
        {
            // Outside Butterfingers the loss is left untouched.
            if (!Events.Is(Events.Kind.Butterfingers)) return;
            valueLost *= ButterBreak;
            var v = d.GetComponent<ValuableObject>();
            // For example, with 300 left and a loss of 200, the doubled loss of 400 is capped at
            // 300.
            if (v != null) valueLost = Mathf.Min(valueLost, valueCurrent(v));
        }

        private static Item DuckItem()
        {
            // Returns the first enabled item with a prefab whose name contains the configured
            // text, ignoring case. The dictionary order decides between several matches. A blank
            // setting or a missing StatsManager returns null, which also makes LuckyDucks
            // unavailable.
            string want = Plugin.TotemItem.Value?.Trim();
            if (string.IsNullOrEmpty(want) || StatsManager.instance == null) return null;
            return StatsManager.instance.itemDictionary.Values.FirstOrDefault(
                i => i != null && !i.disabled && i.prefab != null && i.itemName != null
                     && i.itemName.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static void StartDucks(List<string> lines)
        {
            var item = DuckItem();
            var lg = LevelGenerator.Instance;
            if (item == null || lg == null || lg.LevelPathPoints == null)
            {
                Plugin.Log.LogWarning("[Ducks] Nothing to spawn.");
                return;
            }

            // Player positions are captured once, at the moment the event starts.
            var players = Upgrades.Players().Select(p => p.transform.position).ToList();

            // Out of the start room and well away from everyone, spread apart
            // where possible; otherwise any remaining spot fills the rest.
            var candidates = lg.LevelPathPoints.Where(p =>
                    p != null && !p.Truck && !inStartRoom(p)
                    && players.All(pos => Vector3.Distance(pos, p.transform.position) > 20f))
                .OrderBy(_ => UnityEngine.Random.value)
                .ToList();

            // First pass, which is greedy: a point is taken only if it is at least 15 units from
            // every spot already chosen.
            var spots = new List<Vector3>();
            foreach (var p in candidates)
            {
                var pos = p.transform.position;
                if (!spots.Any(o => Vector3.Distance(o, pos) < 15f))
                {
                    spots.Add(pos);
                    if (spots.Count >= DuckCount) break;
                }
            }
            // Second pass: it fills up to DuckCount from the remaining candidates without the
            // spacing rule, and Contains keeps the same position from being used twice. With fewer
            // than three candidates, fewer ducks spawn.
            foreach (var p in candidates)
            {
                if (spots.Count >= DuckCount) break;
                if (!spots.Contains(p.transform.position)) spots.Add(p.transform.position);
            }

            foreach (var spot in spots)
            {
                // Each duck is raised half a unit above the path point.
                var at = spot + Vector3.up * 0.5f;
                // In multiplayer the duck is created as a room object from the item's resource
                // path. In single player the prefab is instantiated locally.
                var obj = SemiFunc.IsMultiplayer()
                    ? PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, at, Quaternion.identity)
                    : UnityEngine.Object.Instantiate(item.prefab.Prefab, at, Quaternion.identity);
                // Instantiations that return null are not tracked.
                if (obj != null) ducks.Add(new Duck { Obj = obj });
            }

            // The watcher gets the current event so it stops when the event changes, and it starts
            // only if at least one duck exists.
            if (ducks.Count > 0) Runner.Run(WatchDucks(Events.Current, item.itemName));
            lines.Add($"{spots.Count} {item.itemName}s to find");
            lines.Add("Each one saves a life, and it's yours to keep");
            Plugin.Log.LogInfo($"[Ducks] Spawned {spots.Count} {item.itemName}(s).");
        }

        /// <summary>
        /// A duck counts as found the first time its PhysGrabObject reports grabbed. Destroyed
        /// objects are skipped, and the loop ends when every duck is found or the event changes.
        /// </summary>
        private static IEnumerator WatchDucks(Events.Def ev, string name)
        {
            while (Events.Current == ev && ducks.Any(d => !d.Found))
            {
                foreach (var d in ducks)
                {
                    if (d.Found || d.Obj == null) continue;
                    var pg = d.Obj.GetComponent<PhysGrabObject>();
                    if (pg == null || !pg.grabbed) continue;
                    d.Found = true;
                    // The count includes this duck, so the second one found reads "(2/3)".
                    int n = ducks.Count(x => x.Found);
                    Announce.Truck($"<color=#ffe14d><b>{name.ToUpperInvariant()} FOUND! ({n}/{ducks.Count})</b></color>");
                    Plugin.Log.LogInfo($"[Ducks] Found {n}/{ducks.Count}.");
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        // What you never held goes off with the truck. What you found has joined
        // the inventory and stays, which is the whole point of the reward.
        private static void ForgetUnfoundDucks()
        {
            // Found ducks, destroyed objects and objects without an instance name are skipped.
            // Without a StatsManager nothing is removed.
            foreach (var d in ducks)
            {
                if (d.Found || d.Obj == null || StatsManager.instance == null) continue;
                var att = d.Obj.GetComponent<ItemAttributes>();
                // instanceName is read through Traverse because it is not a public member, and
                // ItemRemove takes that name.
                string n = att != null ? Traverse.Create(att).Field("instanceName").GetValue<string>() : null;
                if (string.IsNullOrEmpty(n)) continue;
                StatsManager.instance.ItemRemove(n);
                Plugin.Log.LogInfo($"[Ducks] Unfound duck {n} removed.");
            }
        }

        /// <summary>
        /// Currency is clamped at zero. The UI refresh is best effort, and a failure there is
        /// swallowed.
        /// </summary>
        private static void SetCurrency(int value)
        {
            SemiFunc.StatSetRunCurrency(Mathf.Max(0, value));
            try { CurrencyUI.instance?.FetchCurrency(); } catch { }
        }

        private static void StartPayday(List<string> lines)
        {
            int goal = RoundDirector.instance != null ? haulGoal(RoundDirector.instance) : 0;
            // The haul goal is in dollars and the grant is in thousands. A goal of 20000 gives 20
            // × 0.3 = 6, so $6K. A goal of 5000 gives 1.5, which rounds to 2 and is raised to the
            // minimum of 3.
            int grant = Mathf.Max(3, Mathf.RoundToInt(goal / 1000f * PaydayShare));
            SetCurrency(SemiFunc.StatGetRunCurrency() + grant);
            lines.Add($"+{Money(grant)} to spend at the next shop");
            Plugin.Log.LogInfo($"[Payday] +{grant}K");
        }

        private static void StartAudit(List<string> lines)
        {
            int cash = SemiFunc.StatGetRunCurrency();
            // Floor of 25%: 10K loses 2K because 2.5 is floored, and 3K gives 0, which takes the
            // "found nothing" branch.
            int took = Mathf.FloorToInt(cash * AuditCut);
            if (took > 0)
            {
                SetCurrency(cash - took);
                lines.Add($"The taxman took {Money(took)} ({AuditCut * 100:0}%)");
            }
            else lines.Add("The taxman found nothing to take");

            // The discount is set even when nothing was taken.
            AuditShop = true;
            // (1 − 0.6) × 100 = 40, so this shows "40% off".
            lines.Add($"Next shop: x{AuditStock:0.#} stock, {Mathf.RoundToInt((1f - AuditPrice) * 100)}% off");
            Plugin.Log.LogInfo($"[Audit] Took {took}K of {cash}K, next shop discounted.");
        }

        /// <summary>
        /// Stock multiplier: 1.5 while a discount is pending, otherwise 1.
        /// </summary>
        internal static float ShopStock { get { return AuditShop ? AuditStock : 1f; } }

        // Host only; the new price goes to the others by RPC.
        internal static void ShopPrice(ItemAttributes item)
        {
            // Acts only on the host, only inside a shop and only while the discount is pending.
            if (!AuditShop || !Plugin.IsHost || !SemiFunc.RunIsShop()) return;
            // Takes the ceiling of 60% with a minimum of 1. A price of 7 becomes 5, since 4.2 is
            // rounded up. A price of 1 stays 1 and returns early, so no RPC is sent.
            int was = itemValue(item), now = Mathf.Max(1, Mathf.CeilToInt(was * AuditPrice));
            if (now == was) return;
            itemValue(item) = now;
            var pv = item.GetComponent<PhotonView>();
            // The RPC is sent only when the view has a nonzero ID.
            if (SemiFunc.IsMultiplayer() && pv != null && pv.ViewID != 0)
                pv.RPC("GetValueRPC", RpcTarget.Others, now);
        }

        internal static void LevelChanging()
        {
            // The flag is cleared only when the run reports shop or arena at this call. On other
            // levels it stays set.
            if (SemiFunc.RunIsShop() || SemiFunc.RunIsArena()) AuditShop = false;
            // Duck cleanup must come before Reset, because Reset empties the list it walks.
            try { ForgetUnfoundDucks(); }
            catch (Exception e) { Plugin.Log.LogError($"Duck cleanup failed: {e}"); }
            Reset();
        }

        private static void StartBoss(List<string> lines)
        {
            // Enemies that have not spawned yet are eligible too, as long as their Enemy has
            // health.
            var alive = EnemyDirector.instance?.enemiesSpawned?.Where(p =>
            {
                if (p == null) return false;
                var e = parentEnemy(p);
                return e != null && enemyHasHealth(e) && enemyHealth(e) != null;
            }).ToList();

            if (alive == null || alive.Count == 0)
            {
                lines.Add("...but no monster wanted the job");
                return;
            }

            // Anything with health at all is eligible.
            boss = alive[UnityEngine.Random.Range(0, alive.Count)];
            var h = enemyHealth(parentEnemy(boss));
            // Already on its feet -> boost it now.
            // Not spawned yet -> boosted when it spawns.
            if (parentSpawned(boss) && !healthDead(h))
                healthCurrent(h) = Mathf.Max(1, Mathf.RoundToInt(healthCurrent(h) * BossHealth));

            string name = EnemyName(boss);
            lines.Add($"The boss: {name} (health x{BossHealth:0})");
            lines.Add($"Kill it: +{BossReward} upgrades for everyone");
            Plugin.Log.LogInfo($"[Boss] {name} is the boss.");
        }

        // On spawn the boss gets the same boost as if it had been standing when
        // the event began.
        internal static float SpawnHealth(EnemyHealth h)
        {
            // Returns the health multiplier: 5 for the boss and 1 otherwise. Once the boss has
            // been paid, or when the event is no longer Boss, it returns 1.
            if (boss == null || bossPaid || !Events.Is(Events.Kind.Boss)) return 1f;
            var e = healthEnemy(h);
            return e != null && enemyParent(e) == boss ? BossHealth : 1f;
        }

        internal static void EnemyDied(EnemyHealth h)
        {
            if (Events.Current == null) return;

            // Deduplicates by EnemyHealth instance. A second Death call for the same instance
            // within 3 seconds of the last counted one is ignored.
            int key = h.GetInstanceID();
            if (lastDeath.TryGetValue(key, out float last) && Time.time - last < 3f) return;
            lastDeath[key] = Time.time;

            var e = healthEnemy(h);
            var p = e != null ? enemyParent(e) : null;
            string name = EnemyName(p);

            // The boss reward is paid once, and the return stops the kill from also counting as a
            // bounty.
            if (Events.Is(Events.Kind.Boss) && boss != null && p == boss && !bossPaid)
            {
                bossPaid = true;
                ExtractionBonus.Grant(BossReward, $"BOSS DOWN: {name.ToUpperInvariant()}!");
                return;
            }

            // Kills are paid one upgrade each until five have been paid. The sixth kill and later
            // ones get nothing.
            if (Events.Is(Events.Kind.Bounty) && bountyPaid < BountyCap)
            {
                bountyPaid++;
                ExtractionBonus.Grant(1, $"BOUNTY {bountyPaid}/{BountyCap}: {name.ToUpperInvariant()}");
            }
        }

        internal static void PlayerDied(PlayerAvatar p)
        {
            // Only the first death that counts marks the event failed. Later deaths return early.
            if (!Events.Is(Events.Kind.NoDeaths) || noDeathsResolved) return;
            // A body that is left behind after the last extraction was already safe.
            if (RoundDirector.instance != null && allExtracted(RoundDirector.instance)) return;
            // Someone a Revive Totem is saving doesn't count as a death.
            if (Totem.Saving(p)) return;
            noDeathsResolved = true;
            Announce.Truck($"<color=#ff4444><b>{Av.Name(p).ToUpperInvariant()} DIED!</b></color>\nNo One Left Behind failed.");
            Plugin.Log.LogInfo($"[NoDeaths] Failed: {Av.Name(p)} died.");
        }

        internal static void ExtractionDone()
        {
            // Reveals only at the first extraction, and only when a hidden event is attached.
            if (!Events.Is(Events.Kind.Mystery) || mysteryRevealed) return;
            var ev = Events.Current;
            if (ev.Hidden == null) return;

            mysteryRevealed = true;
            var lines = Events.EffectLines(ev);
            // Effect lines are joined under a leading newline, or left empty when there are none.
            string effect = lines.Count > 0 ? "\n" + string.Join("\n", lines) : "";
            Announce.Truck($"<color=#ff9c00><b>MYSTERY REVEALED: {ev.Hidden.Name.ToUpperInvariant()}</b></color>\n{ev.Hidden.Text}{effect}",
                banner: false);
            // The popup carries the hidden text followed by the effect lines. It is sent
            // separately from the truck message, which has its banner turned off.
            var popup = new List<string> { ev.Hidden.Text };
            popup.AddRange(lines);
            Banner.Send(ev.Hidden.Name, popup.ToArray());
        }

        internal static void AllExtractionsDone()
        {
            // A finish exactly at the deadline still pays. Marking the run resolved also ends the
            // clock coroutine.
            if (Events.Is(Events.Kind.Speedrun) && !speedrunResolved)
            {
                speedrunResolved = true;
                if (Time.time <= speedrunDeadline)
                    ExtractionBonus.Grant(SpeedrunReward, $"SPEEDRUN BEATEN WITH {Clock(speedrunDeadline - Time.time)} LEFT!");
            }
            // Reaching the end of every extraction without a counted death pays the reward once.
            if (Events.Is(Events.Kind.NoDeaths) && !noDeathsResolved)
            {
                noDeathsResolved = true;
                ExtractionBonus.Grant(NoDeathsReward, "NO ONE LEFT BEHIND!");
            }
        }

        /// <summary>
        /// During DoubleOrNothing, 1 becomes 2. In every other event the value passes through
        /// unchanged.
        /// </summary>
        internal static int BonusCount(int normal)
        {
            return Events.Is(Events.Kind.DoubleOrNothing) ? normal * 2 : normal;
        }
    }

    /// <summary>
    /// Runs after EnemyHealth.Death, only on the host and only inside a level. Each handler has its
    /// own try, so one failure does not skip the other.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Death")]
    internal static class SpecialEnemyDeathPatch
    {
        private static void Postfix(EnemyHealth __instance)
        {
            if (!Plugin.IsHost || !SemiFunc.RunIsLevel()) return;
            try { Special.EnemyDied(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"Enemy death hook failed: {e}"); }
            try { Recap.EnemyDied(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"Recap kill hook failed: {e}"); }
        }
    }

    // The host's break decides the loss, and the RPC carries it to everyone.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    internal static class SpecialBreakPatch
    {
        /// <summary>
        /// As a prefix it changes valueLost by reference before the original Break uses it.
        /// </summary>
        private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
        {
            try { Special.BreakLoss(__instance, ref valueLost); }
            catch (Exception e) { Plugin.Log.LogError($"Break hook failed: {e}"); }
        }
    }

    [HarmonyPatch(typeof(ItemAttributes), "GetValue")]
    internal static class SpecialShopPricePatch
    {
        /// <summary>
        /// As a postfix it runs after GetValue has set the price, so the discount applies to that
        /// freshly set value.
        /// </summary>
        private static void Postfix(ItemAttributes __instance)
        {
            try { Special.ShopPrice(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"Shop price hook failed: {e}"); }
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ChaosParty;

// Level Recap — where the level's value went, by player. Haul is split by how far
// each player moved a valuable, by hand or by cart; kills go to whoever last hurt
// the monster, breakage to whoever last held the object, deaths are counted. Once
// every extraction is done the recap goes to the big screen and the chat. Host only.
internal static class Recap {
    class Stat {
        public string Name;
        public int Kills, Deaths;
        public float Hauled, Broken;
    }
    static readonly Dictionary<string, Stat> stats = new();
    /// <summary>
    /// Stats are keyed by Steam ID, and a player without one gets null and is never counted. The
    /// name is refreshed on each call and keeps the last known one when Av.Name returns null.
    /// </summary>
    static Stat For(PlayerAvatar p) {
        if (p == null) return null;
        string id = SemiFunc.PlayerGetSteamID(p);
        if (string.IsNullOrEmpty(id)) return null;
        if (!stats.TryGetValue(id, out var s)) stats[id] = s = new Stat();
        s.Name = Av.Name(p) ?? s.Name ?? "Someone";
        return s;
    }
    // Kills: the last player to hurt a monster owns its death, as long as the hit
    // came within a few seconds of it.
    static readonly Dictionary<int, (PlayerAvatar who, float t)> lastHit = new();
    /// <summary>
    /// Time of the last counted death per monster, used to drop a duplicate death report.
    /// </summary>
    static readonly Dictionary<int, float> lastKill = new();
    const float KillCreditWindow = 5f;
    static float teamHauled;
    /// <summary>
    /// Set only while a patched hurt or impact call is running, and restored afterwards. Outside
    /// those calls it is null, so hits are not recorded.
    /// </summary>
    internal static PlayerAvatar Attacker;
    internal static bool Active => Plugin.RecapEnabled.Value && Plugin.IsHost && SemiFunc.RunIsLevel();
    internal static void Reset() {
        stats.Clear(); lastHit.Clear(); lastKill.Clear();
        carried.Clear(); gone.Clear();
        teamHauled = 0f; Attacker = null; shown = false;
        // Bumping the level makes a recap still waiting from the previous level abort.
        level++;
    }

    // Read who swung off a hurt collider's private field.
    static readonly AccessTools.FieldRef<HurtCollider, PlayerAvatar> hurtPlayer
        = AccessTools.FieldRefAccess<HurtCollider, PlayerAvatar>("playerCausingHurt");
    internal static PlayerAvatar Swinger(HurtCollider c) => hurtPlayer(c);

    internal static void EnemyHurt(EnemyHealth h) {
        if (Attacker == null || !Active) return;
        lastHit[h.GetInstanceID()] = (Attacker, Time.time);
    }
    internal static void EnemyDied(EnemyHealth h) {
        if (!Active) return;
        int id = h.GetInstanceID();
        if (lastKill.TryGetValue(id, out var prev) && Time.time - prev < 3f) return; // a death reported twice counts once
        lastKill[id] = Time.time;
        // No credit without a recorded hit, or if the hit came more than 5 seconds before the
        // death. The hit is removed so it cannot be credited twice.
        if (!lastHit.TryGetValue(id, out var hit) || hit.who == null || Time.time - hit.t > KillCreditWindow) return;
        lastHit.Remove(id);
        Stat s = For(hit.who);
        if (s != null) s.Kills++;
    }
    internal static void PlayerDied(PlayerAvatar p) {
        if (!Active || Totem.Saving(p)) return; // the totem keeps them standing
        Stat s = For(p);
        if (s != null) s.Deaths++;
    }

    // Carried haul: a valuable a player grabs gets watched, and while it moves in
    // someone's hands it is theirs. Every player holding it gets an equal share of
    // the distance.
    class Carried {
        public PhysGrabObject Obj;
        public Vector3 Last;
        public bool Moving;
        public readonly Dictionary<Stat, float> Meters = new();
    }
    /// <summary>
    /// Two players pushing a cart 10 m each get 10 × 0.2 / 2 = 1 m of credit for a valuable inside
    /// it.
    /// </summary>
    const float CartShare = 0.2f; // what each of a cart's hands is worth, against carrying the thing
    const float MaxStep = 5f;     // a teleport is not a walk
    /// <summary>
    /// The value still counts toward the team total even when nobody is credited.
    /// </summary>
    const float MinCredit = 1f;   // below this, nobody really carried it
    // Watched valuables by instance id; destroyed ones are dropped on the next tick.
    static readonly Dictionary<int, Carried> carried = new();
    static readonly List<int> gone = new();
    /// <summary>
    /// Called from both grab hooks, so the ID check keeps one record per valuable. The key is the
    /// GameObject's ID because extraction looks it up by the haul list's GameObject.
    /// </summary>
    internal static void Grabbed(PhysGrabObject o) {
        if (!Active || o == null) return;
        int id = o.gameObject.GetInstanceID();
        if (carried.ContainsKey(id)) return;
        if (o.GetComponent<ValuableObject>() == null) return; // only valuables are haul
        carried[id] = new Carried { Obj = o };
    }
    // Credits each carrier with the distance moved since the last tick.
    internal static void Tick() {
        if (carried.Count == 0 || !Active) return;
        foreach (var kv in carried) {
            Carried c = kv.Value;
            PhysGrabObject o = c.Obj;
            // Destroyed objects are removed after the loop, since the dictionary cannot change
            // while it is being enumerated.
            if (o == null) { gone.Add(kv.Key); continue; }
            var grabbers = o.playerGrabbing;
            float share = 1f;
            // Hands on the valuable always win. Cart pushers are used only when nobody holds it
            // directly.
            if (Valid(grabbers) == 0) {
                // A valuable inside or on top of a cart has no hand on it of its own.
                PhysGrabObjectImpactDetector det = objectImpact(o);
                PhysGrabCart cart = det != null ? currentCart(det) : null;
                PhysGrabObject cartObj = cart != null ? cartObject(cart) : null;
                grabbers = cartObj != null ? cartObj.playerGrabbing : null;
                share = CartShare;
            }
            int n = Valid(grabbers);
            Vector3 pos = o.transform.position;
            // Clearing Moving means distance covered while nobody held it, such as falling or
            // sliding, is never credited when a player picks it up again.
            if (n == 0) { c.Moving = false; continue; }
            if (c.Moving) {
                float step = Vector3.Distance(pos, c.Last);
                // A step over 5 m is ignored, but Last still moves on, so the next step is
                // measured from the new spot.
                if (step > 0f && step <= MaxStep) {
                    // Two holders moving a valuable 3 m get 1.5 m each.
                    float credit = step * share / n;
                    foreach (var g in grabbers) {
                        if (g == null || g.playerAvatar == null) continue;
                        Stat s = For(g.playerAvatar);
                        if (s == null) continue;
                        c.Meters.TryGetValue(s, out float m);
                        c.Meters[s] = m + credit;
                    }
                }
            }
            c.Last = pos; c.Moving = true;
        }
        if (gone.Count > 0) { foreach (var k in gone) carried.Remove(k); gone.Clear(); }
    }
    // Live players only: the moment one lets go, the rest take the whole share.
    static int Valid(List<PhysGrabber> list) {
        if (list == null) return 0;
        int n = 0;
        foreach (var g in list) if (g != null && g.playerAvatar != null) n++;
        return n;
    }

    // The object and its value are captured in an extraction prefix on the way in
    // and attributed once it has left the haul list.
    internal static void Extracted(GameObject go, float value) {
        // A zero or negative value is left out of the team total as well.
        if (!Active || go == null || value <= 0f) return;
        teamHauled += value;
        int id = go.GetInstanceID();
        if (!carried.TryGetValue(id, out Carried c)) return;
        carried.Remove(id);
        float total = c.Meters.Values.Sum();
        if (total < MinCredit) return;
        // A $3000 valuable carried 6 m by one player and 2 m by another gives them $2250 and $750.
        foreach (var kv in c.Meters) kv.Key.Hauled += value * kv.Value / total;
        Plugin.Log.LogInfo($"[Recap] {go.name} {Money(value)}: {string.Join(", ", c.Meters.Select(kv => $"{kv.Key.Name} {kv.Value:0.0}m ({kv.Value / total:P0})"))}");
    }
    internal static float ValueOf(GameObject go) {
        ValuableObject v = go != null ? go.GetComponent<ValuableObject>() : null;
        // Anything that is not a valuable is worth 0.
        return v != null ? valueCurrent(v) : 0f;
    }

    // Breakage: what the object lost, charged to whoever last held it.
    static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, PhysGrabObject> impactObject
        = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, PhysGrabObject>("physGrabObject");
    static readonly AccessTools.FieldRef<PhysGrabObject, PlayerAvatar> lastGrabber
        = AccessTools.FieldRefAccess<PhysGrabObject, PlayerAvatar>("lastPlayerGrabbing");
    static readonly AccessTools.FieldRef<ValuableObject, float> valueCurrent
        = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    static readonly AccessTools.FieldRef<ValuableObject, float> valueOriginal
        = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
    /// <summary>
    /// The value before the break is passed in because by now the object has already lost it.
    /// </summary>
    internal static void Broke(PhysGrabObjectImpactDetector d, float before) {
        if (!Active) return;
        var v = d.GetComponent<ValuableObject>();
        var o = impactObject(d);
        PlayerAvatar who = o != null ? lastGrabber(o) : null;
        if (v == null || who == null) return;
        float after = valueCurrent(v);
        // Below 15% of what it was worth it has been destroyed rather than
        // damaged, and the whole of what was left is lost.
        float lost = after < valueOriginal(v) * 0.15f ? before : before - after;
        // A break that did not lower the value charges nothing.
        if (lost <= 0f) return;
        var s = For(who);
        if (s != null) s.Broken += lost;
    }

    // The impact detector's object remembers who last grabbed it; a cart's detector
    // knows which cart a valuable sits in.
    static readonly AccessTools.FieldRef<PhysGrabObject, PhysGrabObjectImpactDetector> objectImpact
        = AccessTools.FieldRefAccess<PhysGrabObject, PhysGrabObjectImpactDetector>("impactDetector");
    static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, PhysGrabCart> currentCart
        = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, PhysGrabCart>("currentCart");
    static readonly AccessTools.FieldRef<PhysGrabCart, PhysGrabObject> cartObject
        = AccessTools.FieldRefAccess<PhysGrabCart, PhysGrabObject>("physGrabObject");
    internal static PlayerAvatar Thrower(PhysGrabObjectImpactDetector d) {
        PhysGrabObject o = impactObject(d);
        return o != null ? lastGrabber(o) : null;
    }

    static bool shown;
    static int level;
    const float RecapDelay = 4f;

    internal static void AllExtractionsDone() {
        // The recap runs at most once per level.
        if (!Active || shown) return;
        shown = true;
        Runner.Run(ShowLater(level));
    }
    static System.Collections.IEnumerator ShowLater(int forLevel) {
        yield return new WaitForSeconds(RecapDelay);
        // If the level was reset during the wait, or the recap is no longer active, nothing is
        // shown.
        if (forLevel != level || !Active) yield break;
        var lines = Lines();
        if (lines.Count == 0) { Plugin.Log.LogInfo("[Recap] Nothing to show."); yield break; }
        // The recap goes to the banner and to the truck's chat.
        Banner.Send("Level Recap", lines.ToArray(), endOfLevel: true);
        Announce.Truck("<color=#ffd84d><b>LEVEL RECAP</b></color>\n" + string.Join("\n", lines), false);
        Plugin.Log.LogInfo("[Recap] " + string.Join(" | ", lines));
    }
    /// <summary>
    /// 1500 shows as "$1.5K" and 420.4 as "$420".
    /// </summary>
    static string Money(float dollars) => dollars >= 1000f ? $"${dollars / 1000f:0.#}K" : $"${Mathf.RoundToInt(dollars)}";
    // Who did the most for the level: what they hauled counts double what they broke
    // away from it, and a kill is worth three thousand hauled.
    static float Score(Stat s) => s.Hauled / 1000f + s.Kills * 3f - s.Broken / 2000f;
    static List<string> Lines() {
        var all = stats.Values.ToList();
        var lines = new List<string>();
        // With no players tracked there are no lines, and the caller shows nothing.
        if (all.Count == 0) return lines;
        Stat best = Top(s => Score(s));
        if (Score(best) > 0f) lines.Add($"MVP: {best.Name}");
        Stat hauler = Top(s => s.Hauled);
        if (hauler.Hauled > 0f) lines.Add($"Top Hauler: {hauler.Name} ({Money(hauler.Hauled)})");
        Stat slayer = Top(s => s.Kills);
        if (slayer.Kills > 0) lines.Add($"Monster Slayer: {slayer.Name} ({slayer.Kills} kill{(slayer.Kills == 1 ? "" : "s")})");
        Stat butter = Top(s => s.Broken);
        // Breakage under $100 earns no award.
        if (butter.Broken >= 100f) lines.Add($"Butterfingers: {butter.Name} ({Money(butter.Broken)} broken)");
        Stat deaths = Top(s => s.Deaths);
        if (deaths.Deaths > 0) lines.Add($"Most Deaths: {deaths.Name} ({deaths.Deaths})");
        // The team line is added only when at least one award was shown.
        if (lines.Count > 0) {
            int kills = all.Sum(s => s.Kills), dead = all.Sum(s => s.Deaths);
            lines.Add($"Team: {Money(teamHauled)} hauled, {kills} kill{(kills == 1 ? "" : "s")}, {dead} death{(dead == 1 ? "" : "s")}");
        }
        return lines;

        // Never called on an empty list, so First cannot throw. On a tie the sort keeps the
        // players' order in the dictionary.
        Stat Top(System.Func<Stat, float> by) => all.OrderByDescending(by).First();
    }
}

[HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.EnemyHurt))]
static class RecapHurtColliderPatch {
    /// <summary>
    /// The previous attacker is saved and the finalizer puts it back even if the original throws.
    /// If the read fails, the previous attacker stays in place.
    /// </summary>
    static void Prefix(HurtCollider __instance, out PlayerAvatar __state) {
        __state = Recap.Attacker;
        try { Recap.Attacker = Recap.Swinger(__instance); } catch { }
    }
    static void Finalizer(PlayerAvatar __state) => Recap.Attacker = __state;
}
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
static class RecapImpactPatch {
    /// <summary>
    /// A monster hurt during an object's collision is credited to whoever last grabbed that object.
    /// </summary>
    static void Prefix(PhysGrabObjectImpactDetector __instance, out PlayerAvatar __state) {
        __state = Recap.Attacker;
        try { Recap.Attacker = Recap.Thrower(__instance); } catch { }
    }
    static void Finalizer(PlayerAvatar __state) => Recap.Attacker = __state;
}

// Kills: a monster hurt while a player's hit is being handled is marked as theirs.
[HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.Hurt))]
static class RecapEnemyHurtPatch {
    static void Prefix(EnemyHealth __instance) {
        // Exceptions are logged here so the game's hurt handling still runs.
        try { Recap.EnemyHurt(__instance); }
        catch (System.Exception e) { Plugin.Log.LogError($"Recap hurt hook failed: {e}"); }
    }
}

// Hauling: a valuable is watched from the moment someone grabs it.
[HarmonyPatch]
static class RecapGrabPatch {
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(PhysGrabObject), "GrabPlayerAddRPC");
        yield return AccessTools.Method(typeof(PhysGrabObject), "GrabStarted");
    }
    static void Postfix(PhysGrabObject __instance) {
        try { Recap.Grabbed(__instance); }
        catch (System.Exception e) { Plugin.Log.LogError($"Recap grab hook failed: {e}"); }
    }
}
[HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyTheFirstPhysObjectsInHaulList))]
static class RecapExtractOnePatch {
    /// <summary>
    /// The first haul entry and its value are read before the object is destroyed, since neither
    /// can be read afterwards.
    /// </summary>
    static void Prefix(out (GameObject go, float value) __state) {
        __state = (null, 0f);
        var haul = RoundDirector.instance?.dollarHaulList;
        if (haul == null || haul.Count == 0 || !Recap.Active) return;
        __state = (haul[0], Recap.ValueOf(haul[0]));
    }
    static void Postfix((GameObject go, float value) __state) {
        if (__state.go == null) return;
        var haul = RoundDirector.instance?.dollarHaulList;
        // An object still in the haul list was not extracted by this call.
        if (haul != null && haul.Contains(__state.go)) return; // still in the haul, not extracted
        try { Recap.Extracted(__state.go, __state.value); }
        catch (System.Exception e) { Plugin.Log.LogError($"Recap haul hook failed: {e}"); }
    }
}
[HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.DestroyAllPhysObjectsInHaulList))]
static class RecapExtractAllPatch {
    static void Prefix(out System.Collections.Generic.List<(GameObject go, float v)> __state) {
        __state = null;
        var haul = RoundDirector.instance?.dollarHaulList;
        if (haul == null || haul.Count == 0 || !Recap.Active) return;
        // This is a snapshot taken before the list is emptied. Null entries are skipped.
        __state = haul.Where(g => g != null).Select(g => (g, Recap.ValueOf(g))).ToList();
    }
    static void Postfix(System.Collections.Generic.List<(GameObject go, float v)> __state) {
        if (__state == null) return;
        try { foreach (var (go, v) in __state) Recap.Extracted(go, v); }
        catch (System.Exception e) { Plugin.Log.LogError($"Recap haul hook failed: {e}"); }
    }
}

// Breakage: the value before the break is read first, and what it lost is charged after.
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.BreakRPC))]
static class RecapBreakPatch {
    static void Prefix(PhysGrabObjectImpactDetector __instance, out float __state) {
        // Zero when inactive or not a valuable, and the postfix then does nothing.
        __state = Recap.Active ? Recap.ValueOf(__instance.gameObject) : 0f;
    }
    static void Postfix(PhysGrabObjectImpactDetector __instance, float __state) {
        if (__state <= 0f) return;
        try { Recap.Broke(__instance, __state); }
        catch (System.Exception e) { Plugin.Log.LogError($"Recap break hook failed: {e}"); }
    }
}

/*
 * Holds the event catalog and picks at most one event per level, on the host only. Roll sets
 * Current, and the scaling properties read it with 1 as the neutral value, so callers can multiply
 * by them whether or not an event is active. A Mystery pick is replaced by a fresh Def that keeps
 * the card's name and text but copies the dials of a hidden standard event. StartWhenReady then
 * runs as a coroutine: it waits for a playable level and a quiet banner, grants any temporary or
 * kept upgrades, adds Special's lines, and announces the event on the truck screen, by voice and
 * on the banner.
 */
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace ChaosParty
{
    /// <summary>
    /// Random events: one per level, rolled when the level generates, announced once the
    /// level is playing. Most just dial the scaling knobs; some hand out temporary
    /// upgrades or free ones to keep.
    ///
    /// Special events have their own rules on top of that: Bounty Hunt, Speedrun,
    /// No One Left Behind, Double or Nothing, The Golden One, Lucky Ducks, Butterfingers,
    /// Payday, Audit, Boss Level, and Mystery (a standard event whose effects stay hidden).
    /// </summary>
    internal static class Events
    {
        /// <summary>
        /// None marks a standard event that only uses the dials and upgrade fields; every other
        /// value gets its own handling through Special, and Mystery also through Roll and
        /// StartWhenReady.
        /// </summary>
        internal enum Kind { None, Bounty, Speedrun, NoDeaths, DoubleOrNothing, Golden, LuckyDucks, Butterfingers, Payday, Audit, Mystery, Boss }

        internal class Def
        {
            public string Name, Text;
            public Kind Kind;
            /// <summary>
            /// Each dial is a multiplier, and 1 means no change, so a Def only sets the dials it
            /// alters.
            /// </summary>
            public float Map = 1f, Enemies = 1f, Loot = 1f, EnemyHealth = 1f, Haul = 1f;
            public Def Hidden;                // the real event behind a Mystery card
            public string[] Temp;             // upgrades given for this level
            public int Gifts;                 // upgrades given to keep
            public ConfigEntry<bool> Enabled; // null = always on
            public bool On => Enabled == null || Enabled.Value;
        }

        /// <summary>
        /// Filled once by the static constructor; Roll and MysteryPool pick from it after filtering
        /// for entries that are switched on.
        /// </summary>
        internal static readonly List<Def> All;

        /// <summary>The level being reported, null on a quiet one.</summary>
        internal static Def Current;
        /// <summary>
        /// The event picked on the previous roll, left out of the next pool so the same event does
        /// not come up twice in a row when there is another choice.
        /// </summary>
        private static Def last;
        /// <summary>
        /// Instance ID of the LevelGenerator that was last rolled for; it starts at int.MinValue so
        /// the first level always rolls.
        /// </summary>
        private static int rolledFor = int.MinValue;

        /// <summary>
        /// Lets the catalog write upgrade lists as T("Speed", "Stamina") instead of a full array
        /// expression.
        /// </summary>
        private static string[] T(params string[] upgrades) => upgrades;

        /// <summary>
        /// False on a quiet level, because Current is null then.
        /// </summary>
        internal static bool Is(Kind kind) => Current != null && Current.Kind == kind;
        /// <summary>
        /// These return 1 when no event is active, so the scaling code stays neutral.
        /// </summary>
        internal static float Map => Current?.Map ?? 1f;
        internal static float Enemies => Current?.Enemies ?? 1f;
        internal static float Loot => Current?.Loot ?? 1f;
        internal static float EnemyHealth => Current?.EnemyHealth ?? 1f;
        internal static float Haul => Current?.Haul ?? 1f;

        /// <summary>Roll the level's event: a chance first, then an even pick from those switched on.</summary>
        internal static void Roll()
        {
            // Clients and non-level scenes clear Current, so on them every dial reads 1.
            if (!Plugin.IsHost || !SemiFunc.RunIsLevel()) { Current = null; return; }
            LevelGenerator lg = LevelGenerator.Instance;
            // With no generator the ID is 0, so repeated calls without one roll only once.
            int id = lg != null ? lg.GetInstanceID() : 0;
            if (id == rolledFor) return;      // already rolled for this level
            rolledFor = id;
            // Cleared before the chance checks, so a level that rolls no event never inherits the
            // last level's event.
            Current = null;
            if (!Plugin.EventsEnabled.Value) return;
            // EventChance acts as a percentage: Range(0, 100) returns 0 to 99, so a setting of 30
            // lets 0 to 29 through, a 30% chance; 0 never fires and 100 or more always fires.
            if (UnityEngine.Random.Range(0, 100) >= Plugin.EventChance.Value) return;
            List<Def> pool = All.Where(d => d.On && d != last && Special.Available(d)).ToList();
            // If leaving out the last event empties the pool, for example when it is the only one
            // switched on, the pool is rebuilt with it included so it may repeat.
            if (pool.Count == 0) pool = All.Where(d => d.On && Special.Available(d)).ToList();
            if (pool.Count == 0) { Plugin.Log.LogInfo("[Event] No switched-on event can happen here, skipping."); return; }
            // The pick is stored in last as the Mystery card itself, not its hidden event, so the
            // next roll excludes the Mystery card.
            Def ev = last = pool[UnityEngine.Random.Range(0, pool.Count)];
            Current = ev.Kind == Kind.Mystery ? Mystery(ev) : ev;
            Plugin.Log.LogInfo("[Event] Rolled '" + Current.Name + "'" +
                (Current.Hidden != null ? " (secretly '" + Current.Hidden.Name + "')." : "."));
            // The announcement is deferred to a coroutine, because the level is still generating
            // when this roll happens.
            Runner.Run(StartWhenReady(Current));
        }

        /// <summary>Standard events a Mystery card can hide behind.</summary>
        internal static List<Def> MysteryPool() => All.Where(d => d.On && d.Kind == Kind.None && d.Temp == null && d.Gifts == 0).ToList();

        /// <summary>
        /// Builds a new Def instead of changing the template, so the shared catalog entry stays
        /// untouched for later rolls.
        /// </summary>
        private static Def Mystery(Def template)
        {
            List<Def> pool = MysteryPool();
            Def real = pool[UnityEngine.Random.Range(0, pool.Count)];
            // Kind stays Mystery, which makes StartWhenReady show "???" for the effects, while the
            // dials copied from the hidden event are what the scaling code actually reads.
            return new Def { Name = template.Name, Text = template.Text, Kind = Kind.Mystery,
                Hidden = real, Map = real.Map, Enemies = real.Enemies, Loot = real.Loot,
                EnemyHealth = real.EnemyHealth, Haul = real.Haul };
        }

        /// <summary>
        /// The invariant culture keeps a dot as the decimal point, so 1.5 is shown as "x1.5" and 2
        /// as "x2".
        /// </summary>
        private static string Times(float v) => "x" + v.ToString("0.##", CultureInfo.InvariantCulture);
        private static string Percent(float v)
        {
            // Shows the change from 1 as a whole percent: 0.75 gives "-25%" and 1.3 gives "+30%";
            // the minus sign comes from the number itself.
            int p = Mathf.RoundToInt((v - 1f) * 100f);
            return (p > 0 ? "+" : "") + p + "%";
        }

        /// <summary>What an event changes, as truck-card lines: the standard dials that are not 1x.</summary>
        internal static List<string> EffectLines(Def ev)
        {
            var lines = new List<string>();
            // Approximately keeps float noise around 1 from producing a line; dials that are
            // exactly 1 are left out.
            if (!Mathf.Approximately(ev.Loot, 1f)) lines.Add("Loot " + Times(ev.Loot));
            if (!Mathf.Approximately(ev.Enemies, 1f)) lines.Add("Monsters " + Times(ev.Enemies));
            if (!Mathf.Approximately(ev.Map, 1f)) lines.Add("Map size " + Times(ev.Map));
            if (!Mathf.Approximately(ev.EnemyHealth, 1f)) lines.Add("Monster health " + Times(ev.EnemyHealth));
            if (!Mathf.Approximately(ev.Haul, 1f)) lines.Add("Haul goal " + Percent(ev.Haul));
            return lines;
        }

        /// <summary>Wait for the playable level and a quiet banner, then hand out the event's upgrades and announce it.</summary>
        private static IEnumerator StartWhenReady(Def ev)
        {
            // Gives up after about 120 seconds of frame time if the level never reaches the Main
            // state, so the coroutine does not wait forever.
            float timeout = 120f;
            while (timeout > 0f && (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated ||
                GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main))
            {
                timeout -= Time.deltaTime;
                yield return null;
            }
            // The event is dropped if a newer roll has replaced Current while this coroutine was
            // waiting.
            if (timeout <= 0f || Current != ev) yield break;

            yield return new WaitForSeconds(1f);
            // Wait for the banner to go idle first, so the announcements
            // do not fight over the same space.
            timeout = 30f;
            // Unlike the first wait, running out of time here does not stop the event; it goes
            // ahead even if the banner is still busy.
            while (timeout > 0f && !Banner.MoonIdle) { timeout -= Time.deltaTime; yield return null; }
            if (Current != ev) yield break;
            yield return new WaitForSeconds(0.5f);

            List<string> effects = ev.Kind == Kind.Mystery ? new List<string> { "Effects: ???" } : EffectLines(ev);

            if (ev.Temp != null)
            {
                // At least 1, so a setting of zero or below still grants something.
                int amt = Mathf.Max(1, Plugin.EventBoost.Value);
                foreach (string up in ev.Temp)
                {
                    // Every player present at this moment gets each listed upgrade; players who
                    // join later are not covered by this loop.
                    foreach (PlayerAvatar p in Upgrades.Players()) TempUpgrades.Add(SemiFunc.PlayerGetSteamID(p), up, amt);
                    effects.Add("+" + amt + " " + Upgrades.Pretty(up) + " this level");
                }
            }
            if (ev.Gifts > 0)
            {
                // The gift rolls are tallied so repeats merge: with Gifts = 2 and the same upgrade
                // picked twice, everyone gets +2 of it on one line. All players get the same
                // rolled set.
                var rolled = new Dictionary<string, int>();
                for (int i = 0; i < ev.Gifts; i++)
                {
                    string id = Upgrades.PickRandom();
                    rolled.TryGetValue(id, out int have);
                    rolled[id] = have + 1;
                }
                foreach (var kv in rolled)
                {
                    foreach (PlayerAvatar p in Upgrades.Players()) Upgrades.Give(SemiFunc.PlayerGetSteamID(p), kv.Key, kv.Value);
                    effects.Add("+" + kv.Value + " " + Upgrades.Pretty(kv.Key) + " (yours to keep)");
                }
            }
            // Special adds lines for its own kinds here, after the upgrade lines, so they show in
            // the announcement as well.
            effects.AddRange(Special.Start(ev));

            Cues.Stinger();
            foreach (PlayerAvatar p in Upgrades.Players()) Upgrades.Flash(p);
            Cues.Speak("Event! " + ev.Name + ". " + ev.Text);
            string extra = effects.Count > 0 ? "\n" + string.Join("\n", effects) : "";
            Announce.Truck("<sprite name=!> <size=130%><color=#ff9c00><b>EVENT: " + ev.Name.ToUpperInvariant() + "</b></color></size> <sprite name=!>\n" + ev.Text + extra);
            var lines = new List<string> { ev.Text };
            lines.AddRange(effects);
            // The banner gets the event text followed by the effect lines; the truck message above
            // puts the effects after a styled title.
            Banner.Send(ev.Name, lines.ToArray());
        }

        static Events()
        {
            // Order here has no effect on which event is picked, since each roll is an even pick
            // from the filtered pool.
            All = new List<Def>
            {
                new Def { Name = "Gold Rush", Text = "This place is loaded.", Loot = 1.5f },
                new Def { Name = "Infestation", Text = "Something is breeding in here.", Enemies = 1.5f },
                new Def { Name = "Labyrinth", Text = "This place is bigger than it looks.", Map = 1.3f },
                new Def { Name = "Juggernauts", Text = "The monsters are tougher.", EnemyHealth = 2f },
                new Def { Name = "Glass Monsters", Text = "The monsters are fragile.", EnemyHealth = 0.5f },
                new Def { Name = "Taxman's Mercy", Text = "The taxman is feeling generous.", Haul = 0.75f },
                new Def { Name = "Taxman's Greed", Text = "The taxman wants more, but there is more.", Haul = 1.3f, Loot = 1.5f },
                new Def { Name = "Bloodbath", Text = "More monsters, more loot.", Enemies = 1.5f, Loot = 1.5f },

                // Pick-me-up events: just for the level.
                new Def { Name = "Adrenaline", Text = "Everyone runs faster.", Temp = T("Speed") },
                new Def { Name = "Moon Jump", Text = "Everyone gets extra jumps.", Temp = T("ExtraJump") },
                new Def { Name = "Hulk Mode", Text = "Everyone is stronger.", Temp = T("Strength") },
                new Def { Name = "Iron Lungs", Text = "Everyone has more stamina.", Temp = T("Stamina") },
                new Def { Name = "Long Arms", Text = "Everyone can grab further.", Temp = T("Range") },
                new Def { Name = "Gift From Above", Text = "Everyone gets a free upgrade to keep.", Gifts = 1 },

                // Combination events.
                new Def { Name = "Jackpot", Text = "Double the loot, but the taxman noticed.", Loot = 2f, Haul = 1.5f },
                new Def { Name = "Monster Mash", Text = "Twice the monsters, half the health.", Enemies = 2f, EnemyHealth = 0.5f },
                new Def { Name = "Boss Rush", Text = "Bigger, tougher monsters guard better loot.", Enemies = 1.3f, EnemyHealth = 1.5f, Loot = 1.5f },
                new Def { Name = "Tax Holiday", Text = "Half the quota, but the monsters are restless.", Haul = 0.5f, Enemies = 1.5f },
                new Def { Name = "Treasure Hunt", Text = "A huge place full of riches.", Map = 1.4f, Loot = 1.5f },

                // Combination pick-me-up events.
                new Def { Name = "Maze Runner", Text = "A huge place, and fresh legs to run it.", Map = 1.4f, Temp = T("Speed", "Stamina") },
                new Def { Name = "Superhuman", Text = "Faster, stronger, higher.", Temp = T("Speed", "Strength", "ExtraJump") },
                new Def { Name = "Yeet", Text = "Everything flies further.", Temp = T("Throw", "Strength") },
                new Def { Name = "Thick Skin", Text = "Everyone can take a beating.", Temp = T("Health") },
                new Def { Name = "Tumble Party", Text = "Everyone was born to tumble.", Temp = T("Launch", "TumbleWings", "TumbleClimb") },
                new Def { Name = "Christmas Morning", Text = "Two free upgrades for everyone, to keep.", Gifts = 2 },
                new Def { Name = "Cursed Gift", Text = "A free upgrade, but the monsters are angry.", Gifts = 1, Enemies = 1.5f, EnemyHealth = 1.5f },

                // Special events.
                new Def { Name = "Bounty Hunt", Text = "Every monster you kill pays out an upgrade.", Kind = Kind.Bounty },
                new Def { Name = "Speedrun", Text = "Beat the clock and everyone gets rewarded.", Kind = Kind.Speedrun },
                new Def { Name = "No One Left Behind", Text = "If nobody dies, everyone gets rewarded.", Kind = Kind.NoDeaths },
                new Def { Name = "Double or Nothing", Text = "The taxman wants more, but extraction bonuses pay double.", Kind = Kind.DoubleOrNothing, Haul = 1.5f },
                new Def { Name = "The Golden One", Text = "Something in here is worth a fortune.", Kind = Kind.Golden },
                new Def { Name = "Lucky Ducks", Text = "Rubber ducks are hidden around the level.", Kind = Kind.LuckyDucks },
                new Def { Name = "Butterfingers", Text = "Everything is worth more, but it breaks so easily.", Kind = Kind.Butterfingers },
                new Def { Name = "Payday", Text = "Bonus cash for the next shop.", Kind = Kind.Payday },
                new Def { Name = "Audit", Text = "The taxman takes a cut, but the next shop is a bargain.", Kind = Kind.Audit },
                new Def { Name = "Mystery Event", Text = "Nobody knows what this level holds.", Kind = Kind.Mystery },
                new Def { Name = "Boss Level", Text = "One monster is much tougher than the rest.", Kind = Kind.Boss },
            };
        }
    }
}

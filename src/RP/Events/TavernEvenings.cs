/*
 * Runs tavern evenings in each village. A single runner, created at load, wakes every four seconds
 * of unscaled time and checks whether this instance may host villagers. It rebuilds its tavern
 * list whenever the number of village areas changes. For each open tavern with a living player
 * within 70 units, it brings in a few men who walk to the door. Each later tick drops dead men,
 * ends brawls after ten seconds and, with a player close, plays a dice round that ends in a
 * remark, an accusation or a fight reported to the law. A seat object, made outside headless runs,
 * follows the nearest peopled tavern offline and opens a dice game whose coin moves through Money
 * and whose outcome is passed back through After.
 */
using System;
using System.Collections.Generic;
using Core;
using Environment;
using Games;
using Player;
using Net;
using Net.Npcs;
using Life;
using Modes;
using Modes.Rp;
using UI.Pixel;
using Interaction;
using World;
using RP;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace RP.Events
{
    /// <summary>
    /// Evening in each village's tavern.
    ///
    /// While the tavern is open and a player is nearby, a few of the village's men are walked
    /// in. They play rounds of dice among themselves, quarrel over what they lose and now and
    /// then come to blows, which the watch hears about. Nothing is saved: when the tavern
    /// closes or the players leave, the men are let go.
    /// </summary>
    public sealed class TavernEvenings : MonoBehaviour
    {
        /// <summary>
        /// Master switch; when false, Wanted fails and every tavern is closed on the next tick.
        /// </summary>
        public static bool On = true;

        /// <summary>
        /// Shared by the instance methods for bearings, pairings, stakes and chances. After makes
        /// its own Random, because it is static.
        /// </summary>
        private readonly System.Random _roll = new System.Random();
        /// <summary>
        /// The one runner; Boot returns early while it is set, so only one is ever made until
        /// ResetStatics clears it.
        /// </summary>
        private static TavernEvenings _runner;
        /// <summary>
        /// Running counter for the low 20 bits of spawned men's ids; it is masked, so it wraps
        /// after 1,048,576 men.
        /// </summary>
        private static uint _nextId;
        /// <summary>
        /// Unscaled time before which Update does nothing.
        /// </summary>
        private float _next;

        /// <summary>
        /// Rebuilt by Find; the seat reads it through Nearest and Names.
        /// </summary>
        private static readonly List<Tavern> Taverns = new List<Tavern>();
        /// <summary>
        /// Number of village areas at the last Find. Starting at -1 never matches a count, so the
        /// first Find always builds.
        /// </summary>
        private static int _areas = -1;

        private const float Every = 4f;
        /// <summary>
        /// Radius around a tavern front in which a living player keeps the tavern peopled.
        /// </summary>
        private const float Near = 70f;
        /// <summary>
        /// Fixed high bits ORed into every spawned man's id; the counter fills the low 20 bits.
        /// </summary>
        private const uint Ids = 0x7eb00000u;

        private static readonly string[] Given =
            { "Matej", "Ondrej", "Bartos", "Jakub", "Mikulas", "Pavol", "Juraj", "Stefan",
              "Martin", "Blazej", "Vavrinec", "Simon" };

        public sealed class Tavern
        {
            /// <summary>
            /// Area name; it also seeds which names are drawn and which game the seat offers.
            /// </summary>
            public string Village;
            public Vector2 Front;
            /// <summary>
            /// Household count from the village book, handed to TavernRules.Drinkers to size the
            /// crowd.
            /// </summary>
            public int Households;
            /// <summary>
            /// Game time (Time.time) before which Tend plays no round.
            /// </summary>
            public float NextRound;
            public NpcBrain BrawlA;
            public NpcBrain BrawlB;
            internal readonly List<Man> Men = new List<Man>();
            /// <summary>
            /// Day this tavern was last peopled; int.MinValue means it is not peopled and must be
            /// on the next open tick.
            /// </summary>
            public int Evening = int.MinValue;
            /// <summary>
            /// Game time at which the current brawl is calmed; any value of zero or below means no
            /// brawl.
            /// </summary>
            public float BrawlUntil = -1f;
        }

        internal sealed class Man
        {
            public NpcBrain Brain;
            public TavernRules.Drinker Drinker;
        }

        /// <summary>
        /// Runs at subsystem registration, before Boot's default after-scene-load hook, so statics
        /// left from an earlier play session are cleared when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _runner = null;
            _areas = -1;
            Taverns.Clear();
        }

        [RuntimeInitializeOnLoadMethod]
        private static void Boot()
        {
            if (_runner != null) return;
            GameObject go = new GameObject("Tavern Evenings");
            // The runner and seat survive scene loads, so taverns persist across scenes while the
            // game runs.
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<TavernEvenings>();
            if (!Headless.Active)
            {
                GameObject seat = new GameObject("Tavern Seat") { layer = 2 };
                DontDestroyOnLoad(seat);
                seat.AddComponent<TavernSeat>();
            }
        }

        private static bool Wanted
        {
            get
            {
                // Only the deciding, non-client side runs evenings, only in modes that allow
                // villagers, only while NPC networking serves when online, and only with at least
                // one player body.
                if (!On || !Authority.Decides || Authority.IsClient) return false;
                if (!GameModes.Allows(Feature.Villagers)) return false;
                if (Authority.Online && !NpcNet.Serving) return false;
                return PlayerBodies.All.Count > 0;
            }
        }

        private static void Find()
        {
            // Keyed on the area count alone. When it changes, every old tavern is closed first, so
            // no man is left attached to a dropped Tavern object.
            if (_areas == VillageArea.All.Count) return;
            _areas = VillageArea.All.Count;
            foreach (Tavern old in Taverns) Close(old);
            Taverns.Clear();
            foreach (VillageArea area in VillageArea.All)
            {
                if (area == null || !area.isActiveAndEnabled) continue;
                VillageBook book = VillageBook.Of(area);
                // Villages whose book has no tavern are skipped.
                if (book?.Tavern == null) continue;
                Taverns.Add(new Tavern
                {
                    Village = area.name,
                    Front = book.Tavern.Front,
                    Households = book.Households.Count
                });
            }
        }

        private static int PlayersNear(Vector2 at, float within)
        {
            int n = 0;
            foreach (PlayerMovement body in PlayerBodies.All)
            {
                if (body == null || !body.IsAlive) continue;
                // Squared distances avoid a square root. For example, within 70 compares against
                // 4900.
                if (((Vector2)body.transform.position - at).sqrMagnitude < within * within) n++;
            }
            return n;
        }

        public static Tavern Nearest(Vector2 at, float within)
        {
            Tavern best = null;
            // Starting best at within squared makes the range the cut-off; ties keep the earlier
            // tavern.
            float bestDistance = within * within;
            foreach (Tavern t in Taverns)
            {
                float d = (t.Front - at).sqrMagnitude;
                // Taverns with fewer than two men are never returned, so the seat only appears
                // where a game can be played against more than one man.
                if (d < bestDistance && t.Men.Count >= 2) { best = t; bestDistance = d; }
            }
            return best;
        }

        public static string[] Names(Tavern t, int most)
        {
            List<string> names = new List<string>();
            foreach (Man man in t.Men)
                if (man.Brain != null && man.Brain.IsAlive && names.Count < most) names.Add(man.Drinker.Name);
            return names.ToArray();
        }

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            // Throttles the whole update to once per Every seconds, unaffected by time scale or
            // pause.
            _next = Time.unscaledTime + Every;

            if (!Wanted)
            {
                // When evenings are not wanted, men are let go, but Find is skipped, so the tavern
                // list stays as it was.
                foreach (Tavern t in Taverns) Close(t);
                return;
            }
            Find();

            WorldClock clock = WorldClock.Instance;
            if (clock == null) return;
            // TavernRules.Open decides by market day and hour together.
            int day = MarketDayRules.DayOf(clock.TotalMinutes);
            bool open = TavernRules.Open(day, clock.Hours);

            using (BuildTimes.Timer _ = BuildTimes.Time("Tavern evenings"))
            {
                foreach (Tavern t in Taverns)
                {
                    bool custom = PlayersNear(t.Front, Near) > 0;
                    // Closing and resetting Evening here means a tavern that reopens the same day
                    // is peopled afresh.
                    if (!open || !custom) { Close(t); t.Evening = int.MinValue; continue; }
                    // Evening starts at int.MinValue and goes back to it when the tavern is let go,
                    // so a tavern is peopled whenever it is open with a player near and empty.
                    if (t.Evening != day) People(t, day);
                    Tend(t);
                }
            }
        }

        /// <summary>
        /// Find a spot at the given distance from the tavern, in ground the nav grid knows and
        /// away from any player, from which a man can walk in.
        /// </summary>
        private bool Approach(Vector2 to, float far, out Vector2 at)
        {
            // at defaults to the target, but callers only use it when true is returned.
            at = to;
            // Six random bearings at the given distance. A try is skipped when the nav grid does
            // not know the 12-by-12 area, when no place is found within 4 units, or when a player
            // is within 20. After six failures the man is not spawned.
            for (int i = 0; i < 6; i++)
            {
                float bearing = (float)(_roll.NextDouble() * Mathf.PI * 2.0);
                Vector2 out_ = to + new Vector2(Mathf.Cos(bearing), Mathf.Sin(bearing)) * far;
                Rect look = new Rect(out_ - Vector2.one * 6f, Vector2.one * 12f);
                NavGrid.Want(look);
                if (!NavGrid.Known(look)) continue;
                if (!NavGrid.Place(out_, 4f, out Vector2 spot)) continue;
                if (PlayersNear(spot, 20f) > 0) continue;
                at = spot;
                return true;
            }
            return false;
        }

        private void People(Tavern t, int day)
        {
            // Closing first clears leftovers, so a re-peopled room never holds two crowds.
            Close(t);
            t.Evening = day;

            int count = TavernRules.Drinkers(t.Households);
            // Multiplication binds tighter than XOR, so this is hash ^ (day * 7919); the same
            // village and day give the same names.
            int sit = Lives.Hash(t.Village) ^ day * 7919;
            for (int i = 0; i < count; i++)
            {
                if (!Approach(t.Front, 25f, out Vector2 at)) continue;
                // The uint cast keeps the index non-negative for negative seeds. For example, sit
                // = 5 and i = 2 give 67 % 12 = 7, which is "Blazej".
                string name = Given[(int)((uint)(sit + i * 31) % (uint)Given.Length)];
                // fresh tells a new body from one Lives handed back, and only new bodies are woken
                // by BodyKit.
                GameObject body = Lives.Body(at, name, null, Ids | (_nextId++ & 0xFFFFFu),
                    out bool fresh, kit: "peasant", side: Core.Enums.Faction.Civilian);
                if (body == null) continue;
                if (fresh) BodyKit.Wake(body);

                NpcBrain brain = body.GetComponent<NpcBrain>();
                // An existing HomePost is reused, so repeated evenings do not stack components.
                HomePost post = brain.GetComponent<HomePost>() ?? brain.gameObject.AddComponent<HomePost>();
                post.At = t.Front;
                post.Range = 25f;
                brain.SetHome(t.Front);
                brain.wanderRadius = 2.5f;
                // Walk in like people walk everywhere; then the room does the rest.
                brain.Travel(t.Front, 0.4f);
                // Each man gets a drinker seeded from sit + i. If Approach or Body fails, the
                // crowd is smaller than count.
                t.Men.Add(new Man { Brain = brain, Drinker = TavernRules.Make(name, sit + i) });
            }
            // The first round comes 20 seconds after peopling, so the men have time to walk in.
            t.NextRound = Time.time + 20f;
        }

        private void Tend(Tavern t)
        {
            // Men who died or were removed drop out of the room.
            t.Men.RemoveAll(m => m.Brain == null || !m.Brain.IsAlive);

            // The brawl ends itself after a while: both are calmed.
            if (t.BrawlUntil > 0f && Time.time > t.BrawlUntil)
            {
                t.BrawlUntil = -1f;
                if (t.BrawlA != null && t.BrawlA.IsAlive) t.BrawlA.Calm();
                if (t.BrawlB != null && t.BrawlB.IsAlive) t.BrawlB.Calm();
                t.BrawlA = t.BrawlB = null;
            }
            // Rounds need two or more men, no brawl in progress, and a player within 16 units,
            // which is tighter than the 70 that keeps the room open.
            if (Time.time < t.NextRound || t.BrawlUntil > 0f || t.Men.Count < 2
                || PlayersNear(t.Front, 16f) == 0) return;

            // The next round comes 18 to 40 seconds later.
            t.NextRound = Time.time + 18f + (float)_roll.NextDouble() * 22f;
            int ai = _roll.Next(t.Men.Count);
            // Adding 1 plus a value from 0 to n-2 before the modulo makes bi always differ from
            // ai. For example, n = 3, ai = 2 and r = 1 give bi = 1.
            int bi = (ai + 1 + _roll.Next(t.Men.Count - 1)) % t.Men.Count;
            Man a = t.Men[ai], b = t.Men[bi];

            // Some rounds are only talk. A round with one of them away from the table is a slow hour.
            if (_roll.NextDouble() < 0.3
                || a.Brain.Away(t.Front) > 4f || b.Brain.Away(t.Front) > 4f)
            {
                BarkCaller.Remark(a.Brain, "tavern_talk");
                return;
            }

            int stake = 1 + _roll.Next(4);
            // Drinkers are passed by ref, so purse and temper changes made by Round land in each
            // Man. A negative result means someone could not pay; 0 means a won.
            int who = TavernRules.Round(ref a.Drinker, ref b.Drinker, stake, _roll, out int paid);
            if (who < 0)
            {
                // Somebody could not pay the stake; the broke one says so.
                BarkCaller.Remark(a.Drinker.Purse == 0 ? a.Brain : b.Brain, "tavern_broke");
                // When a's purse is zero, a speaks; otherwise b does.
                return;
            }
            Man winner = who == 0 ? a : b, loser = who == 0 ? b : a;
            if (!TavernRules.Accuses(loser.Drinker, paid, _roll.NextDouble()))
            {
                BarkCaller.Remark(_roll.NextDouble() < 0.5 ? winner.Brain : loser.Brain,
                    _roll.NextDouble() < 0.5 ? "tavern_win" : "tavern_lose");
                return;
            }

            BarkCaller.Remark(loser.Brain, "tavern_accuse");
            // A fight only follows an accusation, and it is the loser who attacks the winner.
            if (TavernRules.Fights(loser.Drinker, _roll.NextDouble())) Brawl(t, loser.Brain, winner.Brain);
        }

        private static void Brawl(Tavern t, NpcBrain from, Character at)
        {
            from.Attack(at);
            // Only an NPC target strikes back and is tracked as BrawlB; a player target is left to
            // the player.
            if (at is NpcBrain other) { other.Attack(from); t.BrawlB = other; }
            t.BrawlA = from;
            // Tend calms both fighters once ten seconds of game time pass.
            t.BrawlUntil = Time.time + 10f;
            // The watch hears about the scuffle.
            Law.Justice.Report(Law.Offence.Brawl, from, at, t.Front);
            Debug.Log("[tavern] a brawl at " + t.Village);
        }

        /// <summary>
        /// A coin match finished against somebody in this room: what the men made of it.
        /// The sorest of them may take a win badly; a cheat that was <paramref name="caught"/>
        /// is always accused and fought.
        /// </summary>
        public static void After(Tavern t, Character player, int groschenWon, bool caught)
        {
            // Nothing happens without a tavern, a player or men in the room.
            if (t == null || player == null || t.Men.Count == 0) return;
            // Whoever is most sore to begin with is the one who gets to this.
            Man sorest = t.Men[0];
            foreach (Man m in t.Men)
                if (m.Brain != null && m.Brain.IsAlive && m.Drinker.Temper > sorest.Drinker.Temper) sorest = m;
            if (sorest.Brain == null || !sorest.Brain.IsAlive) return;

            System.Random roll = new System.Random();
            // A caught cheat always brings an accusation and a fight. Otherwise SoreLoser may
            // accuse, and if not, the man remarks tavern_lose when the player won coin and
            // tavern_win when the player did not.
            if (caught || TavernRules.SoreLoser(sorest.Drinker.Temper, groschenWon, roll.NextDouble()))
            {
                BarkCaller.Remark(sorest.Brain, "tavern_accuse");
                if (caught || TavernRules.Fights(sorest.Drinker, roll.NextDouble()))
                    Brawl(t, sorest.Brain, player);
            }
            else BarkCaller.Remark(sorest.Brain, groschenWon > 0 ? "tavern_lose" : "tavern_win");
        }

        private static void Close(Tavern t)
        {
            // An empty room returns without touching its brawl fields.
            if (t.Men.Count == 0) return;
            foreach (Man m in t.Men)
                if (m.Brain != null && m.Brain.IsAlive) Lives.LetGo(m.Brain.gameObject);
            t.Men.Clear();
            t.BrawlUntil = -1f;
            t.BrawlA = t.BrawlB = null;
        }
    }

    /// <summary>
    /// Sit down at the dice in a tavern with men in it: the house dice against up to three
    /// of the men there. Coin on the table goes straight to or from the pouch, and when the
    /// game closes the men hear what was won or lost.
    /// </summary>
    public sealed class TavernSeat : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>
        /// Trigger used for interaction range, enabled only while a game is offered.
        /// </summary>
        private CircleCollider2D _reach;
        private bool _on;
        private float _next;
        private TavernEvenings.Tavern _at;
        private IPixelGame _game;
        /// <summary>
        /// Net coin units the player has won in the current game, summed by Settle.
        /// </summary>
        private int _won;
        private bool _enabled = true;

        private void Awake()
        {
            _reach = gameObject.AddComponent<CircleCollider2D>();
            _reach.isTrigger = true;
            _reach.radius = 1.5f;
            _reach.enabled = false;
        }

        private void Update()
        {
            // Checked every frame before the throttle. A game that is still set while the host is
            // closed means it has just ended, so the result is reported once and cleared.
            if (_game != null && !PixelGameHost.IsOpen)
            {
                // Counts as caught only when the dice game flagged a catch at seat 0.
                bool caught = _game is DiceGame dg && dg.Caught && dg.CaughtSeat == 0;
                TavernEvenings.After(_at, Net.Roster.Local?.Body, _won, caught);
                _game = null;
            }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;

            Character me = Net.Roster.Local?.Body;
            // Offered only offline, to a living local body within 6 units of a tavern with at
            // least two men.
            TavernEvenings.Tavern near = me != null && me.IsAlive && !Net.Authority.Online
                ? TavernEvenings.Nearest(me.transform.position, 6f) : null;
            // At least 4 coins are needed, which is one table unit.
            bool on = near != null && Money.Total() >= 4;
            if (on)
            {
                _at = near;
                transform.position = new Vector3(near.Front.x, near.Front.y, 0f);
            }
            // The collider is toggled only on change. _at keeps the last tavern after the offer
            // ends, for reporting.
            if (on != _on) { _on = on; _reach.enabled = on; }
        }

        public bool Interactable
        {
            // The setter only changes _enabled. The getter also requires an active offer, no open
            // host and no unreported game.
            get => _enabled && _on && !PixelGameHost.IsOpen && _game == null;
            set => _enabled = value;
        }
        public string InteractionText => "Sit in at dice";
        public Vector3? PromptAt => transform.position + Vector3.up * 0.6f;
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted() => Interact(Net.Roster.Local?.Body, -1);

        public bool CanInteract(Character actor) => Interactable && actor != null;

        public void Interact(Character actor, int option)
        {
            if (actor == null || !Interactable || _at == null) return;
            string[] sitting = TavernEvenings.Names(_at, 3);
            if (sitting.Length == 0) return;

            // The table hash picks the game by parity and seeds the house dice, so each village
            // always has the same house dice.
            int table = Lives.Hash(_at.Village);
            double clock = World.WorldClock.Instance != null ? World.WorldClock.Instance.TotalMinutes : 0;
            // The game seed also varies with the clock in tenths of a minute. For example, 123.45
            // minutes gives 1234, then 1234 * 7919.
            int seed = table ^ ((int)(clock * 10) * 7919);
            Die[] house = Die.House(new System.Random(table), 0.15f, 0.20f);
            DiceItems.FillPouch(Player.CharacterInventory.Of(actor));
            // Brought is counted in table units of 4 coins. For example, 10 coins bring 2.
            TableGame.Brought = Money.Total() / 4;

            IPixelGame game = (table & 1) == 0
                ? (IPixelGame)new HazardGame(sitting, seed, house)
                : new AmbsaceGame(sitting, seed, 3, house);
            _won = 0;
            // _won is reset before subscribing, so only this game's coin reaches After.
            if (game is TableGame tg) tg.PlayerCoin += groschen => Settle(groschen);
            _game = game;
            PixelGameHost.Show(game);
        }

        private void Settle(int groschen)
        {
            Character me = Net.Roster.Local?.Body;
            _won += groschen;
            // Each table unit is 4 coins. For example, groschen = -3 pays 12 and books 12 gone
            // under gambling.
            if (groschen > 0) { Money.Give(groschen * 4); CoinBook.Made("gambling", groschen * 4, me); }
            else if (groschen < 0) { Money.Pay(-groschen * 4); CoinBook.Gone("gambling", -groschen * 4, me); }
        }
    }
}

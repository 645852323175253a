using System;
using System.Collections.Generic;
using Core;
using Net;
using Net.Chat;
using Net.Npcs;
using Net.Wire;
using Player;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// Two sides, red and blue, fighting rounds. The host settles it.
    ///
    /// A round starts five seconds after both sides have somebody in it,
    /// and runs until one side has nobody left standing, or the clock runs
    /// out, when the side with more left standing takes it. Then a few
    /// seconds to look at each other, and another round. First to five takes
    /// the match.
    ///
    /// Every name on each side is remembered while they stay, and sides are
    /// shuffled again at the start of each round.
    /// </summary>
    public static class Skirmish
    {
        public const float StartIn = 5f;
        public const float RoundFor = 180f;
        public const float OverFor = 5f;
        public const float SendEvery = 1f;
        // A fresh round is free for the first little while, or a shot still in the air
        // takes somebody the moment they appear.
        private const float Settling = 2f;

        public const int WinsFor = 5;

        /// <summary>A ranked match is best of five.</summary>
        public const int RankedWinsFor = 3;
        public const float RankedRoundFor = 120f;

        public const byte ChargeDye = 10;

        /// <summary>Wins the match takes. Ranked is fewer rounds.</summary>
        public static int WinsNeeded => CaptureChest.Active ? byte.MaxValue : ArenaRules.IsRanked ? RankedWinsFor : Gunfight.Active ? Gunfight.WinsFor : WinsFor;
        /// <summary>
        /// Round lengths are in seconds, and the chest fight's is the longest.
        /// </summary>
        private static float RoundLasts => CaptureChest.Active ? 6000f : ArenaRules.IsRanked ? RankedRoundFor : Gunfight.Active ? Gunfight.RoundFor : RoundFor;

        /// <summary>A side as it reads on the bars: its dye's name, or a player's, in a ranked duel.</summary>
        public static string SideName(int side) => ArenaRules.IsRanked && side > 0 && side < 3 && !string.IsNullOrEmpty(Players[side]) ? Players[side] : Loc.T(SideNames[side]);

        public static readonly string[] Players = new string[3];

        public enum Phase : byte { Waiting, Starting, Fighting, Over }

        // What everyone shares.
        public static readonly string[] SideNames = { "", "Red", "Blue" };
        public static readonly byte[] SideDyes = { 0, 4, 3 };

        public static readonly Color32[] SideInk =
        {
            new Color32(58, 44, 34, 255),
            new Color32(156, 42, 42, 255),
            new Color32(58, 90, 140, 255),
        };

        public static Phase Now { get; private set; } = Phase.Waiting;
        public static int Round { get; private set; }
        public static readonly int[] Wins = new int[3];
        public static int Winner { get; private set; }   // 0 - it was a draw
        public static float EndsAt { get; private set; }
        public static int MySide { get; private set; }
        public static bool IAmOut { get; private set; }

        /// <summary>A match only ends when a winner is named and has the wins it needs.</summary>
        public static bool MatchOver => Now == Phase.Over && Winner > 0 && Wins[Winner] >= WinsNeeded;
        public static bool Active => ArenaRules.Current.Sides;

        /// <summary>
        /// Whether somebody who has stepped out can come back into the round
        /// on screen: before it starts, or any time in the chest fight.
        /// </summary>
        public static bool MayComeBack => (!Active || Now == Phase.Waiting || Now == Phase.Starting || (CaptureChest.Active && Now == Phase.Fighting)) && Siege.MayComeBack;

        /// <summary>
        /// Whether this client only watches: it has no side, and is either
        /// spectating a ranked match or out of a ranked round.
        /// </summary>
        public static bool OnlyWatching => MySide == 0 && ((RankedClient.Spectating != null && (!Active || ArenaRules.IsRanked)) || (Active && ArenaRules.IsRanked && IAmOut));

        public static float TimeLeft => Mathf.Max(0f, EndsAt - Time.time);

        /// <summary>Red 1, blue 2, no fixed side 0.</summary>
        public static int SideOf(Player.Character c)
        {
            if (!Active || c == null) return 0;
            if (Net.Authority.Decides)
            {
                var p = Roster.ByBody(c);
                return p == null ? CaptureChest.ManSide(c) : SideOf(p);
            }
            // A client has no roster sides of its own; it uses the body sides from the host's last
            // packet.
            return BodySides.TryGetValue(NpcNet.IdOfAny(c), out var s) ? s : CaptureChest.ManSide(c);
        }

        public static int SideOf(PlayerSlot p)
        {
            return p != null && p.Account != null && Sides.TryGetValue(p.Account, out var s) ? s : 0;
        }

        /// <summary>A player nobody chose a side for watches instead: whatever they pick up has nowhere to go.</summary>
        public static bool Watches(PlayerSlot p) => ArenaRules.IsRanked && p != null && p.Account != null && RankedSlot.SideOf(p.Account) == 0;

        /// <summary>Whether two characters fight on the same side.</summary>
        public static bool Together(Player.Character a, Player.Character b)
        {
            var sa = SideOf(a);
            return sa != 0 && sa == SideOf(b);
        }

        /// <summary>
        /// Whether the body in someone's eyes is somebody they can watch:
        /// anyone on your own side, always - anyone else only once nobody
        /// on your side is still among the living.
        /// </summary>
        public static bool Watchable(Player.Character c, IReadOnlyList<Player.Character> living)
        {
            // Your own side is always watchable. An enemy is watchable only once none of the
            // living are on your side.
            if (!Active || MySide == 0 || SideOf(c) == MySide) return true;
            foreach (var o in living)
                if (SideOf(o) == MySide) return false;
            return true;
        }

        /// <summary>
        /// Runs at load, so the static state starts fresh even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Clear();

        public static void Clear()
        {
            Now = Phase.Waiting;
            Round = 0;
            Wins[0] = Wins[1] = Wins[2] = 0;
            Winner = 0;
            EndsAt = 0f;
            MySide = 0;
            IAmOut = false;
            Players[1] = Players[2] = null;
            BodySides.Clear();
            Sides.Clear();
            Order.Clear();
            Out.Clear();
            Bench.Clear();
            _nextSend = 0f;
            _changed = false;
            CaptureChest.Clear();
        }

        public static void RegisterNet()
        {
            NetEvents.On(114, OnMatch);
            CaptureChest.RegisterNet();
        }

        // ----- host beats ------------------------------------------------------

        /// <summary>Somebody is here - give them a side and tell them.</summary>
        public static void Joined(PlayerSlot p)
        {
            if (p == null) return;
            _changed = true;
            if (!Active || p.Account == null) { SendTo(p); return; }

            if (!Sides.ContainsKey(p.Account))
            {
                // In a ranked match RankedSlot may give side 0, and such a player only watches.
                Sides[p.Account] = ArenaRules.IsRanked ? (byte)RankedSlot.SideOf(p.Account) : Fewer();
                Order.Add(p.Account);
            }

            // Someone joining mid-fight takes whatever spot they are given:
            // they only spawn for the next round.
            if (Now == Phase.Fighting || Now == Phase.Over)
            {
                // The chest fight lets a newcomer in straight away.
                if (!CaptureChest.Active) Out.Add(p.Account);
            }

            SendTo(p);
        }

        /// <summary>
        /// A body that spawns for somebody who only watches, or who is out
        /// of the round in progress, is benched and taken away again.
        /// </summary>
        public static void Spawned(PlayerSlot p)
        {
            if (Active && p != null && p.Account != null && !Bench.Contains(p)
                && (Watches(p) || (Out.Contains(p.Account) && (Now == Phase.Fighting || Now == Phase.Over))))
                Bench.Add(p);
            _changed = true;
        }

        public static void Died(PlayerSlot p)
        {
            // Deaths only put somebody out during a fight. In the chest fight nobody is ever out.
            if (Active && p != null && p.Account != null && Now == Phase.Fighting && !CaptureChest.Active) Out.Add(p.Account);
            _changed = true;
        }

        public static void Left(PlayerSlot p)
        {
            if (p != null && p.Account != null)
            {
                Sides.Remove(p.Account);
                Order.Remove(p.Account);
                Out.Remove(p.Account);
            }

            // The bench entry goes whether or not the slot has an account.
            Bench.Remove(p);
            _changed = true;
        }

        /// <summary>
        /// Where somebody spawns: anywhere around the middle, or, with a
        /// side, on that side's own half. The chest fight has spots of its own.
        /// </summary>
        public static Vector2 Spot(PlayerSlot p, System.Random r, ArenaMap map)
        {
            // Spawns stay 4 units inside every edge.
            var y = (float)(r.NextDouble() * 2 - 1) * (map.HalfH - 4);
            var x = (float)(r.NextDouble() * 2 - 1) * (map.HalfW - 4);
            var side = Active ? SideOf(p) : 0;
            // Fixed chest spots apply only to a player with a side while the chest fight runs.
            var fixed_ = side == 0 || !CaptureChest.Active ? null : CaptureChest.Spot(side, r);
            if (fixed_.HasValue) return fixed_.Value;
            // Red takes the left half and blue the right, the other way round once
            // Gunfight.Swapped. A side's x lies between 45% of the half-width and 4 short of the
            // edge: a half-width of 40 gives 18 to 36 from the centre.
            if (side != 0)
                x = (side == 1 != Gunfight.Swapped ? -1f : 1f)
                    * Mathf.Lerp(map.HalfW * 0.45f, map.HalfW - 4, (float)r.NextDouble());
            return map.Centre + new Vector2(x, y);
        }

        /// <summary>Called every frame by the host. True when a fresh round started.</summary>
        public static bool Tick()
        {
            bool rewound = false;
            if (Active)
            {
                Benched();
                rewound = Phases();
                CaptureChest.Tick(Now == Phase.Fighting);
            }

            var now = Time.unscaledTime;
            // Sends follow unscaled time, so a slowed or paused time scale does not hold back the
            // once-a-second update. The phases themselves run on scaled time.
            if (_changed || now >= _nextSend)
            {
                _changed = false;
                _nextSend = now + SendEvery;
                Send();
            }

            return rewound;
        }

        /// <summary>Bodies of benched players are despawned rather than killed.</summary>
        private static void Benched()
        {
            foreach (var p in Bench)
            {
                var body = p.Body;
                if (body == null || ModeHooks.Bodies == null) continue;
                ModeHooks.Bodies.Despawn(p, body);
                p.Body = null;
            }

            // The bench empties every tick. A slot whose body was already gone is simply dropped.
            Bench.Clear();
        }

        /// <summary>
        /// Moves the match from phase to phase: waiting for both sides,
        /// counting down, fighting until a side is down or the clock runs
        /// out, and the pause before the next round.
        /// </summary>
        private static bool Phases()
        {
            Count(out var n1, out var n2, out var up1, out var up2);
            var contested = n1 > 0 && n2 > 0;
            var now = Time.time;

            var ready = RankedSlot.MayStart;

            switch (Now)
            {
                case Phase.Waiting:
                    if (contested && ready && !(CaptureChest.Active && CaptureChest.OnHold)) To(Phase.Starting, StartIn);
                    break;

                case Phase.Starting:
                    // A ranked match that is not ready cancels the countdown only before the first
                    // round. After that, only an emptied side or a held chest fight stops it.
                    if (!contested || (!ready && Round == 0)
                        || (CaptureChest.Active && CaptureChest.OnHold)) To(Phase.Waiting, 0);
                    else if (now >= EndsAt) { Begin(); return true; }
                    break;

                case Phase.Fighting:
                    // For the first two seconds of a round no winner is checked, so a side that is
                    // empty or down at the start can't lose before the round has settled.
                    if (now - _began < Settling) break;

                    if (CaptureChest.Active)
                    {
                        // A side well short of the other: balance the roster.
                        if (contested && Mathf.Abs(n1 - n2) > 1 && now >= _nextBalance)
                        { _nextBalance = now + 5f; Balance(n1 > n2 ? 1 : 2); }

                        var drawn = CaptureChest.Drawn;
                        var beat = CaptureChest.Beaten;
                        if ((CaptureChest.Taken != 0 || beat != 0 || !contested) || drawn)
                        {
                            // beat names the side that was beaten, so 3 - beat is the other side:
                            // blue beaten (2) gives red (1).
                            Winner = CaptureChest.Taken != 0 ? CaptureChest.Taken
                                : beat != 0 ? 3 - beat
                                : drawn ? 0                       // both beaten at once: neither wins
                                : n1 > 0 ? 1 : n2 > 0 ? 2 : 0;    // a side emptied: whoever is left holds
                            if (Winner != 0) Wins[Winner]++;
                            CaptureChest.AllLevies();
                            To(Phase.Over, OverFor);
                        }
                        break;
                    }

                    // A side down, or the clock out: whoever has more left standing takes it.
                    if (!contested || up1 == 0 || up2 == 0 || now >= EndsAt)
                    {
                        // With one side empty, whoever still has players takes the round. With
                        // both empty it is a draw.
                        Winner = !contested ? (n1 > 0 ? 1 : n2 > 0 ? 2 : 0)
                            : up1 > up2 ? 1 : up2 > up1 ? 2 : 0;

                        // A ranked round with both still standing goes to
                        // whoever is healthier.
                        if (ArenaRules.IsRanked && contested && up1 > 0 && up2 > 0) Winner = Healthier();
                        if (Winner != 0) Wins[Winner]++;
                        To(Phase.Over, OverFor);
                    }
                    break;

                case Phase.Over:
                    // While a ranked match is over, the end is handed to RankedSlot and the round
                    // clock below is not followed.
                    if (ArenaRules.IsRanked && MatchOver) RankedSlot.Won(Winner);
                    else if (now >= EndsAt)
                    {
                        // When ArenaMatch.Finish takes over, the phase stays at Over.
                        if (MatchOver && ArenaMatch.Finish()) break;   // a map run: on to the next battle
                        // Scores and round count go back to zero after a match is won, so the next
                        // Begin makes it round 1.
                        if (MatchOver) { Wins[1] = Wins[2] = 0; Round = 0; }

                        if (contested) Begin();
                        else { Out.Clear(); Raise(); To(Phase.Waiting, 0); }
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>Start the match over: scores to zero, everyone up, waiting for two sides again.</summary>
        public static void Afresh()
        {
            Wins[1] = Wins[2] = 0;
            Round = 0;
            Winner = 0;
            Out.Clear();
            Raise();
            To(Phase.Waiting, 0);
        }

        /// <summary>
        /// New round: sides evened or shuffled, everybody back up, and the
        /// clock started.
        /// </summary>
        private static void Begin()
        {
            if (ArenaRules.IsRanked || Gunfight.Active) Even();
            else if (CaptureChest.Active && CaptureChest.KeepSides) { CaptureChest.KeepSides = false; Even(); }
            else Shuffle();

            CaptureChest.Fit();

            // Whatever fell last round goes with it.
            if (ArenaRules.IsRanked || Gunfight.Active || CaptureChest.Active) ArenaLoot.ClearGround();

            CaptureChest.Reset();

            Out.Clear();
            Round++;
            Winner = 0;
            Raise();
            _began = Time.time;
            To(Phase.Fighting, RoundLasts);
        }

        /// <summary>Put every non-watcher back at the start of play.</summary>
        private static void Raise()
        {
            // Walks a copy of the roster, so respawning can't disturb the loop.
            foreach (var p in new List<PlayerSlot>(Roster.All))
                if (!Watches(p)) ModeFlow.Respawn(p, SpawnCause.Respawn);
        }

        private static void To(Phase phase, float lasts)
        {
            Now = phase;
            EndsAt = Time.time + lasts;
            _changed = true;
        }

        /// <summary>
        /// Which side has the healthiest player still alive. Within a
        /// hundredth of each other is a draw.
        /// </summary>
        private static int Healthier()
        {
            float best(PlayerSlot p)
            {
                if (SideOf(p) == 0) return 0f;
                var h = p.Body != null && p.Body.IsAlive ? p.Body.Health : null;
                // A zero or negative maximum counts as no health, which also keeps it from
                // dividing by zero.
                return h == null || h.MaxHealth <= 0 ? 0f : h.Health / h.MaxHealth;
            }

            float h1 = 0, h2 = 0;
            foreach (var p in Roster.All)
            {
                var side = SideOf(p);
                var v = best(p);
                if (side == 1) h1 = Mathf.Max(h1, v);
                else if (side == 2) h2 = Mathf.Max(h2, v);
            }

            // Health is compared as a fraction of the maximum, so 0.505 against 0.5 is a draw and
            // 0.52 against 0.5 is not.
            return Mathf.Abs(h1 - h2) < 0.01f ? 0 : h1 > h2 ? 1 : 2;
        }

        /// <summary>Who has somebody on their side, and who has somebody still standing.</summary>
        private static void Count(out int n1, out int n2, out int up1, out int up2)
        {
            n1 = n2 = up1 = up2 = 0;
            foreach (var p in Roster.All)
            {
                var side = SideOf(p);
                if (side == 0) continue;
                // An out player still counts toward their side, which keeps the round contested,
                // but not as standing.
                bool alive = p.Body != null && p.Body.IsAlive && !Out.Contains(p.Account);

                if (side == 1) { n1++; up1 += alive ? 1 : 0; }
                else { n2++; up2 += alive ? 1 : 0; }
            }
        }

        /// <summary>The side with fewer players - to a newcomer.</summary>
        /// <remarks>
        /// An equal count goes to the side with fewer wins, and an equal score to a coin toss.
        /// </remarks>
        private static byte Fewer()
        {
            Count(out var n1, out var n2, out _, out _);
            // Three red against two blue gives blue. Two and two at 1 win to 3 gives red.
            if (n1 != n2) return (byte)(n1 < n2 ? 1 : 2);
            if (Wins[1] != Wins[2]) return Wins[1] < Wins[2] ? (byte)1 : (byte)2;
            return Dice.Next(2) == 0 ? (byte)1 : (byte)2;
        }

        /// <summary>
        /// Move one person over to the other side so the sides are closer to
        /// level, picking the one whose character ranks lowest, and a dead
        /// one before a living one.
        /// </summary>
        private static void Balance(int from)
        {
            PlayerSlot pick = null;
            var best = int.MaxValue;

            // Last in, first out.
            for (var i = Order.Count - 1; i >= 0; i--)
            {
                var p = Roster.ByAccount(Order[i]);
                if (p == null || SideOf(p) != from) continue;

                // Their character has to be one this match can name.
                var cls = CaptureChest.ClassOf(p);
                var rank = CaptureChest.RankOf(cls);
                if (rank < 0) continue;

                // Rank outweighs being dead or alive: a dead player at rank 1 scores 2 and a
                // living one at rank 0 scores 1, so the living one moves. Ties keep the first
                // found, and because the walk runs newest first, that is the latest to join.
                var score = rank * 2 + (p.Body == null || !p.Body.IsAlive ? 0 : 1);
                if (score < best) { best = score; pick = p; }
            }

            if (pick == null || pick.Account == null) return;
            // 3 - from swaps 1 and 2.
            Sides[pick.Account] = (byte)(3 - from);
            CaptureChest.Fit();
            ModeFlow.Respawn(pick, SpawnCause.Respawn);
            ChatServer.Current?.TellAll("{0}", pick.Name + " goes over to " + SideName(3 - from) + " to even the sides.");
            _changed = true;
        }

        /// <summary>
        /// A fresh shuffle of everyone in - alternating sides down the
        /// shuffled list - and which dye goes first.
        /// </summary>
        private static void Shuffle()
        {
            var live = new List<string>();
            foreach (var account in Order)
                if (Sides.ContainsKey(account) && Roster.ByAccount(account) != null) live.Add(account);

            // Fisher–Yates: each position is swapped with a random one at or before it.
            for (var i = live.Count - 1; i > 0; i--)
            {
                var j = Dice.Next(i + 1);
                (live[i], live[j]) = (live[j], live[i]);
            }

            // With an odd count the side drawn first gets the extra player: five players split
            // three to two.
            var first = (byte)(1 + Dice.Next(2));
            for (var i = 0; i < live.Count; i++)
                Sides[live[i]] = i % 2 == 0 ? first : (byte)(3 - first);

            _changed = true;
        }

        /// <summary>An even count, where the numbers allow one.</summary>
        private static void Even()
        {
            // A ranked match keeps the sides RankedSlot gave it.
            if (ArenaRules.IsRanked) return;
            // Each pass moves the newest player on the larger side. The guard bounds the loop at
            // 64 passes.
            for (var guard = 0; guard < 64; guard++)
            {
                Count(out var n1, out var n2, out _, out _);
                if (Mathf.Abs(n1 - n2) <= 1) return;

                var from = (byte)(n1 > n2 ? 1 : 2);
                for (var i = Order.Count - 1; i >= 0; i--)
                {
                    if (!Sides.TryGetValue(Order[i], out var s) || s != from) continue;
                    if (Roster.ByAccount(Order[i]) == null) continue;
                    Sides[Order[i]] = from == 1 ? (byte)2 : (byte)1;
                    break;
                }
            }
        }

        // ----- to everyone -----------------------------------------------------

        private static float _nextSend;
        private static float _began;
        private static bool _changed;
        private static float _nextBalance;

        private static void Send()
        {
            foreach (var p in Roster.All)
            {
                if (p.IsLocal)
                {
                    // The host's own copy is applied here directly.
                    Players[1] = RankedSlot.Names[1];
                    Players[2] = RankedSlot.Names[2];
                    MySide = SideOf(p);
                    IAmOut = Active && p.Account != null && Out.Contains(p.Account);
                    Settle();
                }
                else SendTo(p);
            }
        }

        private static void SendTo(PlayerSlot slot)
        {
            if (slot == null || slot.IsLocal) return;

            var w = BitWriter.Rent();
            Write(w, slot);

            NetEvents.ToOwner(slot, 114, w);
            w.Return();
        }

        private static readonly Dictionary<uint, byte> BodySides = new Dictionary<uint, byte>();
        private static readonly Dictionary<string, byte> Sides = new Dictionary<string, byte>();
        private static readonly List<string> Order = new List<string>();
        private static readonly HashSet<string> Out = new HashSet<string>();
        private static readonly List<PlayerSlot> Bench = new List<PlayerSlot>();
        private static readonly System.Random Dice = new System.Random();

        private static void Write(BitWriter w, PlayerSlot to)
        {
            w.U8(ArenaRules.Current.Code);
            w.U8(ArenaMap.Current.Code);
            w.U8((byte)Now);
            // Round and scores are clamped to one byte on the wire, so a client reads anything
            // past 255 as 255.
            w.U8((byte)Mathf.Min(Round, 255));
            w.U8((byte)Mathf.Min(Wins[1], 255));
            w.U8((byte)Mathf.Min(Wins[2], 255));
            w.U8((byte)Winner);
            // Time left travels in tenths of a second, capped at 65535, so up to 6553.5 s; a 115 s
            // clock goes out as 1150, and the chest fight's 6000 s clock as 60000, which still
            // fits.
            w.U16((ushort)Mathf.Min(TimeLeft * 10f, 65535));
            w.U8((byte)SideOf(to));
            // Watchers go out flagged as out too.
            w.Bool(Active && to.Account != null && (Out.Contains(to.Account) || Watches(to)));

            // Which side each player's body is on, up to 64 of them.
            var list = new List<(uint id, byte side)>();
            if (Active)
                foreach (var p in Roster.All)
                {
                    var id = p.Body != null ? NpcNet.IdOfAny(p.Body) : 0u;
                    var side = SideOf(p);
                    // At most 64 bodies, because the count goes out as one byte. A body left out
                    // has no entry in BodySides, so a client falls back to CaptureChest.ManSide
                    // for it.
                    if (side != 0 && id != 0 && list.Count < 64) list.Add((id, (byte)side));
                }

            w.U8((byte)list.Count);
            foreach (var (id, side) in list) { w.U32(id); w.U8(side); }

            // Only a ranked match names its sides, both of them.
            if (ArenaRules.IsRanked) { w.Str8(RankedSlot.Names[1] ?? "", 32); w.Str8(RankedSlot.Names[2] ?? "", 32); }
        }

        private static void OnMatch(uint tick, ref BitReader r)
        {
            // The host applies its own copy directly in Send, so its own echo is ignored.
            if (Net.Authority.Decides) return;

            // These reads must match the order and widths in Write exactly. The rules are read
            // first, so the IsRanked check further down sees the host's mode, not the one this
            // client had before.
            ArenaRules.Current = ArenaRules.Of(r.U8());
            ArenaMap.Current = ArenaMap.Of(r.U8());
            Now = (Phase)r.U8();
            Round = r.U8();
            Wins[1] = r.U8();
            Wins[2] = r.U8();
            Winner = r.U8();
            // The client rebuilds the end time against its own clock, so host and client clocks
            // never need to agree; the result is off only by the packet's travel time.
            EndsAt = Time.time + r.U16() / 10f;
            MySide = r.U8();
            IAmOut = r.Bool();

            BodySides.Clear();
            for (int n = r.U8(), i = 0; i < n; i++)
            {
                var id = r.U32();
                BodySides[id] = r.U8();
            }

            // Names come only in a ranked match, and only when at least 16 bits remain, so a
            // packet that carries none leaves the last names in place.
            if (ArenaRules.IsRanked && r.BitsLeft >= 16) { Players[1] = r.Str8(32); Players[2] = r.Str8(32); }
            Settle();
        }

        private static void Settle()
        {
            if (!Active) return;
            SkirmishHud.Ensure();

            var mine = Roster.Local?.Body;
            // A dedicated host never spectates. Anyone else who is out or only watching and has no
            // body starts spectating.
            if ((IAmOut || OnlyWatching) && mine == null
                && !ArenaSpectator.Watching && !Net.Authority.Dedicated)
                // No body here for a player who is out or only watching:
                // spectate somebody rather than stand about with nothing to do.
                ArenaSpectator.Begin(null);
        }
    }

    /// <summary>
    /// The duel's own score line at the top of the screen: who is winning,
    /// and which side you are.
    /// </summary>
    public sealed class SkirmishHud : MonoBehaviour
    {
        private static SkirmishHud _instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _instance = null;

        public static void Ensure()
        {
            // Headless runs get no banner.
            if (_instance != null || Headless.Active) return;
            _instance = new GameObject("Skirmish Hud").AddComponent<SkirmishHud>();
        }

        public static void End()
        {
            if (_instance != null) Destroy(_instance.gameObject);
            _instance = null;
        }

        private UI.Pixel.PixelCanvas _canvas;
        private UnityEngine.UI.RawImage _image;
        private Texture2D _texture;
        private Color32[] _flipped;
        private UI.Pixel.PixelPaint _paint;
        private string _was;

        private void Awake()
        {
            _canvas = UI.Pixel.PixelCanvas.Make("Skirmish Hud Canvas", 23);
            _canvas.transform.SetParent(transform, false);
            _image = UI.Pixel.PixelUI.Picture("Round", _canvas.Content);
            _image.enabled = false;
        }

        private void OnDestroy()
        {
            if (_texture != null) Destroy(_texture);
        }

        private void LateUpdate()
        {
            // The banner hides while any full-screen menu is open.
            if (!Skirmish.Active
                || UI.Pixel.PauseMenu.IsOpen || UI.Pixel.Journal.IsOpen || SettingsMenu.IsOpen
                || UI.Pixel.MapScreen.IsOpen || Modes.Brawl.LoadoutScreen.IsOpen || UI.Pixel.PhotoMode.IsOpen)
            { _image.enabled = false; return; }

            var score = Loc.F("{0} {1} : {2} {3}", Skirmish.SideName(1), Skirmish.Wins[1], Skirmish.Wins[2], Skirmish.SideName(2));

            var under = Under();
            var mine = ArenaRules.IsRanked
                ? Loc.F("Ranked duel - first to {0}", Skirmish.RankedWinsFor)
                : CaptureChest.Active ? CaptureChest.Alert() ?? ""
                : Skirmish.MySide == 0 ? "" : Loc.F("Your side: {0}", Skirmish.SideName(Skirmish.MySide));

            // Painted anew only when the text changes.
            var key = score + "|" + under + "|" + mine;
            // Painting costs a texture upload, so the text is compared first and painting happens
            // only on a change.
            if (key != _was) { _was = key; Paint(score, under, mine); }

            var size = _canvas.Size;
            UI.Pixel.PixelUI.Place(_image.rectTransform, (size.x - _paint.W) / 2, 3, _paint.W, _paint.H);
            _image.enabled = true;
        }

        private static string Under()
        {
            // Rounds up, so 0.2 s left still shows 1.
            var off = Mathf.CeilToInt(Skirmish.TimeLeft);
            switch (Skirmish.Now)
            {
                case Skirmish.Phase.Waiting:
                    return ArenaRules.IsRanked ? Loc.T("Waiting for your opponent") : Loc.T("Waiting for both sides");

                case Skirmish.Phase.Starting:
                    // Round only goes up in Begin, so the countdown names the round about to
                    // start.
                    return Loc.F("Round {0} begins in {1}", Skirmish.Round + 1, off);

                case Skirmish.Phase.Fighting:
                    return CaptureChest.Active ? CaptureChest.Status()
                        : (Gunfight.PistolRound ? Loc.F("Round {0} - pistols", Skirmish.Round) : Loc.F("Round {0}", Skirmish.Round)) + "   "
                          + (off / 60) + ":" + (off % 60).ToString("00");

                default:
                    var halves = Gunfight.HalfTime ? " - " + Loc.T("half time, ends changed") : "";
                    if (Skirmish.Winner == 0) return (ArenaRules.IsRanked ? Loc.T("Time - the same health: a draw") : Loc.T("Nobody takes the round")) + halves;
                    var who = Skirmish.SideName(Skirmish.Winner);
                    return Loc.F("{0} takes the round", who) + halves;
            }
        }

        /// <summary>The whole banner, one panel: the score on top, the round's state under it, and your side last.</summary>
        private void Paint(string score, string under, string mine)
        {
            var font = UI.Pixel.PixelArt.Body;
            var width = Mathf.Max(UI.Pixel.PixelText.Width(score, font), Mathf.Max(UI.Pixel.PixelText.Width(under, font), UI.Pixel.PixelText.Width(mine, font))) + 20;
            // Two lines need 32 pixels of height and three need 43.
            var height = string.IsNullOrEmpty(mine) ? 32 : 43;

            var p = UI.Pixel.PixelPaint.Fresh(ref _paint, width, height);
            UI.Pixel.PauseArt.PaperAt(p, new RectInt(0, 0, width, height));

            // Each side's name in its own ink, the numbers between them in plain ink.
            int sx = (width - UI.Pixel.PixelText.Width(score, font)) / 2;
            var red = Skirmish.SideName(1) + " ";
            UI.Pixel.PixelText.Draw(p, red, font, sx, 6, Skirmish.SideInk[1]);
            sx += UI.Pixel.PixelText.Width(red, font);
            var dash = Skirmish.Wins[1] + " : " + Skirmish.Wins[2] + " ";
            UI.Pixel.PixelText.Draw(p, dash, font, sx, 6, UI.Pixel.MapInk.Ink);
            sx += UI.Pixel.PixelText.Width(dash, font);
            UI.Pixel.PixelText.Draw(p, Skirmish.SideName(2), font, sx, 6, Skirmish.SideInk[2]);

            UI.Pixel.PixelText.Draw(p, under, font, (width - UI.Pixel.PixelText.Width(under, font)) / 2, 17, UI.Pixel.MapInk.InkLight);
            if (!string.IsNullOrEmpty(mine))
                UI.Pixel.PixelText.Draw(p, mine, font, (width - UI.Pixel.PixelText.Width(mine, font)) / 2, 28,
                    Skirmish.SideInk[ArenaRules.IsRanked ? 0 : Skirmish.MySide]);

            // The texture and its flip buffer are rebuilt only when the panel changes size.
            if (_texture == null || _texture.width != p.W || _texture.height != p.H)
            {
                if (_texture != null) Destroy(_texture);
                _texture = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                _flipped = new Color32[p.Px.Length];
                _image.texture = _texture;
            }

            UI.Pixel.PixelPaint.Upload(p, _texture, _flipped);
        }
    }
}

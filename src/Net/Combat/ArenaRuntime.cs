/*
 * Tracks arena scores, a kill feed and server frame statistics while a brawl mode runs online. On
 * the deciding peer, damage and death hooks feed a score book keyed by account, and each kill is
 * added to the feed and broadcast as event 79. Once a second Tick measures frame rate and the
 * worst frame, rebuilds Scores from the roster and broadcasts it with the stats as event 78. Other
 * peers fill Scores, Feed and the stats from those two events. Replication start clears everything
 * and adds ArenaStatsRunner to the session object, and stop clears it again.
 */
using System.Collections.Generic;
using Net.Replication;
using Net.Session;
using Net.Wire;
using UnityEngine;

namespace Net.Combat
{
    public static class ArenaRuntime
    {
        public static readonly List<ArenaScore> Scores = new();
        public static readonly List<Kill> Feed = new();
        public static float ServerFps { get; private set; }
        public static float ServerFrameMaxMs { get; private set; }
        public static float ServerWorkAvgMs { get; private set; }
        public static float ServerWorkP95Ms { get; private set; }
        private static ArenaScoreBook _book = new();
        public static ContactBook Contacts { get; private set; } = new();
        private const byte ScoresEvent = 78, KillEvent = 79;
        /// <summary>
        /// _next is the unscaled time the next scores broadcast is due, so setting it to zero
        /// forces one on the next Tick; _began starts the current frame-rate window.
        /// </summary>
        private static float _next, _began, _maxFrame;
        private static int _frames;

        public struct Kill
        {
            public string Killer, Victim, Weapon;
            public double At;
        }

        public static bool Active => Authority.Online && Modes.GameModes.Current is Modes.Brawl.BrawlMode;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Removing each handler before adding it keeps a repeated Boot from subscribing twice.
            ReplicationRuntime.Started -= Started;
            ReplicationRuntime.Started += Started;
            ReplicationRuntime.Stopped -= Clear;
            ReplicationRuntime.Stopped += Clear;
            Damagable.AnyDamaged -= Damaged;
            Damagable.AnyDamaged += Damaged;
            Damagable.AnyDied -= Died;
            Damagable.AnyDied += Died;
            NetEvents.On(ScoresEvent, ReadScores);
            NetEvents.On(KillEvent, ReadKill);
        }

        private static void Clear()
        {
            _book = new();
            Scores.Clear();
            Feed.Clear();
            Contacts = new();
            _frames = 0;
            _maxFrame = 0f;
            _next = 0f;
            _began = Time.unscaledTime;
            ServerWorkP95Ms = ServerWorkAvgMs = ServerFrameMaxMs = ServerFps = 0f;
        }

        private static void Started()
        {
            Clear();
            if (NetSession.Instance)
            {
                NetSession.Instance.gameObject.AddComponent<ArenaStatsRunner>();
            }
        }

        /// <summary>
        /// A blank account falls back to the peer id, so peer 7 gets the book key "peer:7" and
        /// guests still stay apart.
        /// </summary>
        private static string Account(PlayerSlot slot) => slot == null
            ? null : string.IsNullOrWhiteSpace(slot.Account) ? $"peer:{slot.Peer}" : slot.Account;

        /// <summary>
        /// Registers every current roster slot with the book, passing its current name and RTT,
        /// before each score update or snapshot.
        /// </summary>
        private static void Ensure()
        {
            foreach (var slot in Roster.All)
            {
                if (slot != null)
                {
                    _book.Join(Account(slot), slot.Peer, slot.Name, slot.RttMs);
                }
            }
        }

        private static void Damaged(Damagable victim, Player.Character attacker, float amount)
        {
            if (!Active || !Authority.Decides || victim == null)
            {
                return;
            }
            var victimSlot = Roster.ByBody(victim.Owner);
            var attackerSlot = Roster.ByBody(attacker);
            // In Siege, a player hitting an NPC is credited as NPC damage. The victim's
            // LastHealthDamage is used, not the amount argument.
            if (victimSlot == null && attackerSlot != null && Modes.Brawl.Siege.Active
                && victim.Owner is Player.NpcBrain)
            {
                Ensure();
                _book.NpcHurt(Account(attackerSlot), victim.LastHealthDamage);
                return;
            }
            // Player-versus-player damage is recorded only when both sides resolve to roster
            // slots.
            if (victimSlot == null || attackerSlot == null)
            {
                return;
            }
            Ensure();
            _book.Damage(Account(attackerSlot), Account(victimSlot), victim.LastHealthDamage);
        }

        private static void Died(Damagable health)
        {
            if (!Active || !Authority.Decides || health == null)
            {
                return;
            }
            var victim = Roster.ByBody(health.Owner);
            if (victim == null && Modes.Brawl.Siege.Active && health.Owner is Player.NpcBrain)
            {
                // The last attacker is credited only if their hit landed within 15 seconds of
                // scaled time; older hits leave no credit.
                var felled = Time.time - health.LastAttackerAt <= 15f
                    ? Roster.ByBody(health.LastAttacker) : null;
                if (felled != null)
                {
                    Ensure();
                    _book.NpcFelled(health, Account(felled));
                }
                return;
            }
            if (victim == null)
            {
                return;
            }
            var killer = Time.time - health.LastAttackerAt <= 15f
                ? Roster.ByBody(health.LastAttacker) : null;
            Ensure();
            // When the book refuses the death, no feed entry or broadcast is made.
            if (!_book.Die(victim.BodyId.Value, Account(victim), Account(killer)))
            {
                return;
            }
            var kill = new Kill
            {
                Killer = killer != null && killer != victim ? killer.Name : "",
                Victim = victim.Name,
                Weapon = killer?.Body ? Player.CharacterInventory.Of(killer.Body)?.CurrentWeaponHeld?.DisplayName ?? "" : "",
                At = Time.unscaledTimeAsDouble,
            };
            AddKill(kill);
            var w = BitWriter.Rent();
            // The length caps 48, 48 and 80 must match the reads in ReadKill.
            w.Str8(kill.Killer, 48);
            w.Str8(kill.Victim, 48);
            w.Str8(kill.Weapon, 80);
            NetEvents.ToAll(KillEvent, w);
            w.Return();
            // Forces the next Tick to broadcast the new totals at once.
            _next = 0f;
        }

        /// <summary>
        /// Unlike Clear, this keeps Contacts and the server frame statistics.
        /// </summary>
        public static void ResetScores()
        {
            _book = new();
            Scores.Clear();
            Feed.Clear();
            _next = 0f;
        }

        public static ArenaScore ScoreOf(PlayerSlot slot) => _book.Get(Account(slot));
        public static ArenaScore ScoreOf(string account) => _book.Get(account);

        /// <summary>
        /// Searches the last Scores list, whether built here or received, and returns default with
        /// Peer 0 and a null Name when no entry matches.
        /// </summary>
        public static ArenaScore Score(ulong peer)
        {
            foreach (var score in Scores)
            {
                if (score.Peer == peer)
                {
                    return score;
                }
            }
            return default;
        }

        private static void AddKill(Kill kill)
        {
            // The feed holds at most four kills; the oldest is dropped first.
            if (Feed.Count >= 4)
            {
                Feed.RemoveAt(0);
            }
            Feed.Add(kill);
        }

        /// <summary>
        /// At is stamped with local receipt time, not the server's time of death.
        /// </summary>
        private static void ReadKill(uint tick, ref BitReader r) => AddKill(new Kill
        {
            Killer = r.Str8(48),
            Victim = r.Str8(48),
            Weapon = r.Str8(80),
            At = Time.unscaledTimeAsDouble
        });

        private static void ReadScores(uint tick, ref BitReader r)
        {
            ServerFps = r.F32();
            ServerFrameMaxMs = r.F32();
            ServerWorkAvgMs = r.F32();
            ServerWorkP95Ms = r.F32();
            int count = r.U8();
            // The cap of 64 matches what Tick sends, and the throw comes before Scores is cleared,
            // so the previous list stays.
            if (count > 64)
            {
                throw new WireException("Too many arena scores");
            }
            Scores.Clear();
            for (int i = 0; i < count; i++)
            {
                Scores.Add(ArenaScore.Read(ref r));
            }
        }

        internal static void Tick()
        {
            if (!Active || !Authority.Decides)
            {
                return;
            }
            // Frames and the worst frame are counted every active tick, but the window is only
            // closed once a second.
            _frames++;
            _maxFrame = Mathf.Max(_maxFrame, Time.unscaledDeltaTime * 1000f);
            if (Time.unscaledTime < _next)
            {
                return;
            }
            _next = Time.unscaledTime + 1f;
            float s = Time.unscaledTime - _began;
            // For example, 58 frames over a 1.0 second window give 58 fps; a window under 0.01
            // seconds reports 0.
            ServerFps = s > 0.01f ? _frames / s : 0f;
            ServerFrameMaxMs = _maxFrame;
            _frames = 0;
            _maxFrame = 0f;
            _began = Time.unscaledTime;
            ServerWorkAvgMs = (float)Net.Admin.PerfClock.Last.AvgMs;
            ServerWorkP95Ms = (float)Net.Admin.PerfClock.Last.P95Ms;
            Ensure();
            Scores.Clear();
            // Scores follows roster order and stops at 64 entries, so the count fits the U8 and
            // passes the reader's check.
            foreach (var slot in Roster.All)
            {
                if (slot != null && Scores.Count < 64)
                {
                    Scores.Add(_book.Get(Account(slot)));
                }
            }
            var w = BitWriter.Rent();
            w.F32(ServerFps);
            w.F32(ServerFrameMaxMs);
            w.F32(ServerWorkAvgMs);
            w.F32(ServerWorkP95Ms);
            w.U8((byte)Scores.Count);
            foreach (var score in Scores)
            {
                score.Write(w);
            }
            NetEvents.ToAll(ScoresEvent, w);
            w.Return();
        }
    }
}

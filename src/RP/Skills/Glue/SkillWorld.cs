/*
 * Glue between the skill book and the networked game. On the deciding side, practice turns into XP
 * for a per-account actor. TellChanged pushes each remote player's XP to that player over net
 * event 172 when it has changed, and clients keep what they receive in a single Told copy. Level
 * answers for any body: players from the book or the told copy, NPCs from brain fields. WatchMine
 * compares local levels between versions to raise LevelRose or Learned, and Section saves and
 * restores skills in the character record. Statics are reset at subsystem registration, handlers
 * hook up before scene load, and the runner is ensured after it.
 */
using System;
using System.Collections.Generic;
using static Core.Enums;
using MyBox;
using Net;
using Net.Persist;
using Net.Wire;
using Newtonsoft.Json.Linq;
using Player;
using RP.Boards;
using RP.Glue;
using Modes;
using Saving;
using RP.Stations;
using UI.Pixel;
using UnityEngine;

namespace RP.Skills.Glue
{
    public static class SkillWorld
    {
        public const string RecordKey = "skills";
        /// <summary>
        /// Minimum seconds between resends to a player whose total level hasn't changed.
        /// </summary>
        public const float TellEvery = 2f;
        public static bool On => GameModes.Allows(Feature.Skills);
        public static event Action<SkillId, int> LevelRose;
        public static event Action<SkillId, Technique, int> Learned;
        private static SkillRules _defaultRules;

        /// <summary>
        /// Creates the process-wide book on first use.
        /// </summary>
        public static SkillBook Book => SkillBook.Process ??= new SkillBook();

        public static SkillRules Rules
        {
            get
            {
                SkillRules rules = RpItemRegistry.Data?.Skills;
                // Without loaded data the built-in defaults apply, built once and kept.
                return rules ?? (_defaultRules ??= SkillRules.Default());
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            SkillBook.Process = new SkillBook();
            _defaultRules = null;
            Told.Restore(null);
            _toldOnce = false;
            Sent.Clear();
            Actors.Clear();
            _seenVersion = -1;
            _seenOf = null;
            LevelRose = null;
            Learned = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            if (SkillBook.Process == null)
            {
                SkillBook.Process = new SkillBook();
            }

            // Listens for the message Tell sends.
            NetEvents.On(172, OnTold, false);
            Stores.Register(new Section());
            // Removing first keeps a repeated Boot from subscribing twice.
            Authority.Changed -= RoleChanged;
            Authority.Changed += RoleChanged;
            SkillCrafts.Hook();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Appear()
        {
            SkillRunner.Ensure();
        }

        /// <summary>
        /// A role change invalidates the told copy and the send bookkeeping: the next TellChanged
        /// resends to everyone, and WatchMine treats the next version as a fresh baseline.
        /// </summary>
        private static void RoleChanged(Role role)
        {
            Told.Restore(null);
            _toldOnce = false;
            Sent.Clear();
            _seenVersion = -1;
            _seenOf = null;
        }

        public static ulong ActorOf(PlayerSlot slot)
        {
            if (slot == null)
            {
                return 0UL;
            }

            // A null account shares the empty-string key.
            string account = slot.Account ?? "";
            if (Actors.TryGetValue(account, out ulong actor))
            {
                return actor;
            }

            // Past 4096 entries the whole cache is dropped; ids are recomputed on demand.
            if (Actors.Count > 4096)
            {
                Actors.Clear();
            }

            return Actors[account] = ActorIds.Of(slot.Account);
        }

        public static ActorSkills Of(PlayerSlot slot)
        {
            return slot == null ? null : Book.Of(ActorOf(slot));
        }

        public static ActorSkills Mine
        {
            get
            {
                // Deciding without a local slot: offline uses the actor for a null account, online
                // there are no own skills.
                if (Authority.Decides)
                {
                    PlayerSlot me = Roster.Local;
                    return me == null
                        ? Authority.Online ? null : Book.Of(ActorIds.Of(null))
                        : Of(me);
                }

                // A client has skills only once the first told message has arrived.
                return _toldOnce ? Told : null;
            }
        }

        public static int Level(Character body, SkillId id)
        {
            if (body == null)
            {
                return 0;
            }

            if (body is PlayerMovement player)
            {
                if (Authority.Decides)
                {
                    PlayerSlot slot = Roster.ByBody(player);
                    // A player body without a slot has no skills online; offline it falls back to
                    // Mine.
                    ActorSkills mine = slot != null
                        ? Of(slot)
                        : Authority.Online ? null : Mine;
                    return mine == null ? 0 : mine.Level(id);
                }

                // a player body replicates on every client, but the book is this
                // machine's alone: a remote one is the told copy, and none before
                // it arrives is no skill rather than someone else's
                return PlayerMovement.Mine(player) && _toldOnce ? Told.Level(id) : 0;
            }

            return NpcLevel(body);
        }

        public static int NpcLevel(Character body)
        {
            // Non-NPC characters get 30; a negative brain.skill falls back to skillLevel.
            return body is not NpcBrain brain || brain == null
                ? 30
                : SkillEffects.NpcPoints(
                    brain.skill >= 0f ? brain.skill : brain.skillLevel,
                    brain.faction == Faction.Soldier,
                    brain.perfect);
        }

        public static void Practise(PlayerSlot slot, SkillId id, double xp)
        {
            // Only the deciding side grants XP, and only while the skills feature is on.
            if (slot == null || xp <= 0d || !Authority.Decides || !On)
            {
                return;
            }

            // Practice decides how much of the offered XP counts for this actor at this real time;
            // only a positive gain is added.
            long gained = Practice.Gain(ActorOf(slot), id, xp, Time.realtimeSinceStartupAsDouble);
            if (gained > 0L)
            {
                Of(slot).Add(id, gained);
            }
        }

        public static int Base(string action)
        {
            return SkillPractice.Base(Rules, action);
        }

        public static void Left(PlayerSlot slot)
        {
            if (slot != null)
            {
                Practice.Forget(ActorOf(slot));
            }
        }

        internal static void TellChanged(float now)
        {
            // Only an online deciding side has anyone to tell.
            if (!Authority.Online || !Authority.Decides)
            {
                return;
            }

            IReadOnlyList<PlayerSlot> players = Roster.All;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerSlot slot = players[i];
                if (slot == null || string.IsNullOrEmpty(slot.Account) || slot.Body == null)
                {
                    continue;
                }

                // The host's own player reads the book directly and needs no message.
                if (Authority.HasLocalPlayer && slot == Roster.Local)
                {
                    continue;
                }

                ActorSkills skills = Of(slot);
                bool saw = Sent.TryGetValue(slot, out (int Version, float At, int Levels) seen);
                if (saw && seen.Version == skills.Version)
                {
                    continue;
                }

                int levels = Levels(skills);
                // The version changed but the total level didn't, so sends are throttled: last
                // sent at 9.0, now 10.0, skipped until 11.0.
                if (saw && levels == seen.Levels && now - seen.At < TellEvery)
                {
                    continue;
                }

                Tell(slot, skills);
                Sent[slot] = (skills.Version, now, levels);
                // The character store is marked dirty only when the total level moved since the
                // previous send, not on the first send.
                if (saw && levels != seen.Levels)
                {
                    CharacterStore.MarkDirty(slot);
                }
            }

            // More entries than players means some slots left; prune them and forget their
            // practice state.
            if (Sent.Count > players.Count)
            {
                Gone.Clear();
                foreach (PlayerSlot slot in Sent.Keys)
                {
                    if (!Contains(players, slot))
                    {
                        Gone.Add(slot);
                    }
                }

                foreach (PlayerSlot slot in Gone)
                {
                    Sent.Remove(slot);
                    Left(slot);
                }
            }
        }

        private static bool Contains(IReadOnlyList<PlayerSlot> all, PlayerSlot slot)
        {
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] == slot)
                {
                    return true;
                }
            }

            return false;
        }

        private static int Levels(ActorSkills skills)
        {
            int sum = 0;
            // Sum of all levels, used only as a cheap change signal.
            for (int i = 0; i < SkillRules.Count; i++)
            {
                sum += skills.Level((SkillId)i);
            }

            return sum;
        }

        private static void Tell(PlayerSlot to, ActorSkills skills)
        {
            BitWriter w = BitWriter.Rent();
            // The count goes first so the reader knows how many values follow.
            w.U8((byte)SkillRules.Count);
            for (int i = 0; i < SkillRules.Count; i++)
            {
                long xp = skills.Xp((SkillId)i);
                // XP is clamped into the unsigned 32-bit range the varint carries.
                w.VarU((uint)Math.Min(xp, uint.MaxValue));
            }

            NetEvents.ToOwner(to, 172, w);
            w.Return();
        }

        private static void OnTold(uint tick, ref BitReader r)
        {
            int count = r.U8();
            for (int i = 0; i < count; i++)
            {
                uint xp = r.VarU();
                // Every value is read even when it is discarded so the reader stays aligned; the
                // deciding side ignores the content.
                if (i < SkillRules.Count && !Authority.Decides)
                {
                    Told.SetXp((SkillId)i, xp);
                }
            }

            if (!Authority.Decides)
            {
                _toldOnce = true;
            }
        }

        /// <summary>
        /// The client's copy of its own skills as last told.
        /// </summary>
        private static readonly ActorSkills Told = new();
        private static bool _toldOnce;
        /// <summary>
        /// Per slot, the version, time and total level of the last send.
        /// </summary>
        private static readonly Dictionary<PlayerSlot, (int Version, float At, int Levels)> Sent = new();
        private static readonly List<PlayerSlot> Gone = new();
        /// <summary>
        /// Per skill, the level WatchMine saw on its last pass.
        /// </summary>
        private static readonly int[] Seen = new int[SkillRules.Count];
        private static int _seenVersion = -1;
        private static ActorSkills _seenOf;
        private static readonly Dictionary<string, ulong> Actors = new(StringComparer.Ordinal);
        private static readonly SkillPractice Practice = new();

        internal static void WatchMine()
        {
            ActorSkills mine = Mine;
            if (mine == null)
            {
                return;
            }

            // A different skills object means a new baseline rather than a comparison.
            if (!ReferenceEquals(mine, _seenOf))
            {
                _seenOf = mine;
                _seenVersion = -1;
            }

            if (mine.Version == _seenVersion)
            {
                return;
            }

            // The first pass only records levels, so loading or joining doesn't announce every
            // existing level.
            bool first = _seenVersion < 0;
            _seenVersion = mine.Version;
            for (int i = 0; i < SkillRules.Count; i++)
            {
                int now = mine.Level((SkillId)i);
                if (!first && now > Seen[i])
                {
                    SkillId id = (SkillId)i;
                    // If a technique unlocked between the old and new level, Learned fires instead
                    // of LevelRose; each skill raises at most one event per pass.
                    Technique? learned = Rules.Techniques.LearnedBetween(
                        Seen[i], now, technique => Techniques.For(id, technique));
                    if (learned != null)
                    {
                        Learned?.Invoke(id, learned.Value, now);
                    }
                    else
                    {
                        LevelRose?.Invoke(id, now);
                    }
                }

                Seen[i] = now;
            }
        }

        public sealed class Section : IRecordSection
        {
            public string Key => RecordKey;

            public JToken Capture(PlayerMovement body, PlayerSlot who)
            {
                if (who == null || string.IsNullOrEmpty(who.Account))
                {
                    return null;
                }

                // Folds the section already kept in the character store into the live skills
                // before taking the snapshot.
                SkillWorld.Of(who).Merge(CharacterStore.Of(who)?.Section(RecordKey));
                JObject json = SkillWorld.Of(who).Snapshot();
                // An empty snapshot is saved as nothing.
                return json.Count > 0 ? json : null;
            }

            public void Restore(PlayerMovement body, PlayerSlot who, JToken data, int phase)
            {
                // Only phase 0 restores skills.
                if (phase != 0 || who == null || data == null)
                {
                    return;
                }

                SkillWorld.Of(who).Merge(data);
            }
        }

    }
}

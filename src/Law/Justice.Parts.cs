using System;
using System.Collections.Generic;
using Core;
using static Core.Enums;
using Environment;
using MyBox;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using World;

namespace Law
{
    /// <summary>
    /// What <see cref="Justice"/> does: the record queries, reporting and witnesses, the guards, the
    /// sentence, theft and lockpicking, deaths, the presence list and saving.
    /// </summary>
    public static partial class Justice
    {
        /// <summary>One report, as <see cref="Reported"/> hands it on: the offence, who did it, to whom,
        /// where, and the fine it carries</summary>
        public struct Crime
        {
            public Offence offence;
            public Character offender;
            public Character victim;
            public Vector2 at;
            public float time;
            /// <summary>
            /// The offender's whole current fine after this offence was committed, not only this
            /// offence's own fine. It is 0 when the book hands back no record.
            /// </summary>
            public int fine;
        }

        #region Presence

        /// <summary>One rebuild's worth of answers about who is in town, where, and what they are
        /// carrying, decided once for every duty that asks</summary>
        public struct Presence
        {
            public Character who;

            /// <summary>Where they stand</summary>
            public Vector2 at;

            /// <summary>The holding they are standing inside, or null out on the street</summary>
            public PrivateArea area;

            /// <summary>The holding they stand in is closed to them at this hour</summary>
            public bool closed;

            /// <summary>The private yard they are walking in when not inside a holding, or null</summary>
            public NavMark yard;

            /// <summary>Their weapon is out</summary>
            public bool drawn;

            /// <summary><see cref="UnityEngine.Time.time"/> from which <see cref="drawn"/> has held
            /// continuously, carried across rebuilds per person</summary>
            public float drawnSince;

            /// <summary>The town is shut for the night where they stand and they have no right to be there</summary>
            public bool curfew;

            /// <summary>They are inside a holding or inside the town's curfew bounds</summary>
            public bool inTown;

            /// <summary>Somebody in their squad is fighting</summary>
            public bool threatened;

            /// <summary>Their wielded weapon, or null</summary>
            public ProceduralWeapon weapon;
        }
        #endregion

        /// <summary>
        /// Declared above Book, which is built from it. Static initializers within one file run in
        /// textual order, so this is set first.
        /// </summary>
        private static LawTuning _tuning = new LawTuning();

        /// <summary>Who has a mark against them: the record per character. Kept in statics so a scene
        /// reset clears it</summary>
        private static readonly LawBook<Character> Book = new LawBook<Character>(_tuning);

        /// <summary>Who has struck whom, for the one question the book cannot answer: whether a
        /// particular blow was the first</summary>
        private static readonly BlowLedger<Character> Ledger = new BlowLedger<Character>(64);

        /// <summary>The test the sweeps use to drop entries of characters that are gone</summary>
        private static readonly Func<Character, bool> Gone = who => who == null;

        #region The record

        /// <summary>Whether the law answers for <paramref name="who"/>: the player, or whoever
        /// <see cref="AnswersToLaw"/> accepts</summary>
        public static bool IsSubject(Character who)
        {
            // && binds tighter than ||. The player always answers to the law; anyone else only if
            // AnswersToLaw is installed and accepts them.
            return who != null && (who is PlayerMovement || AnswersToLaw != null && AnswersToLaw(who));
        }

        /// <summary>Every live character the law answers for, rebuilt at most every
        /// <see cref="PresenceEvery"/> seconds</summary>
        public static List<Character> Subjects()
        {
            var now = Time.time;
            // Within PresenceEvery of the last rebuild, the cached list is returned unchanged.
            // After a reset _subjectsAt is negative infinity, so this test fails and the list is
            // rebuilt.
            if (now < _subjectsAt + PresenceEvery)
            {
                return SubjectList;
            }
            _subjectsAt = now;
            SubjectList.Clear();

            List<Character> all = Character.All;
            for (var i = 0; i < all.Count; ++i)
            {
                Character who = all[i];
                // Unity's null check also skips characters destroyed since Character.All was
                // filled.
                if (who != null && who.IsAlive && IsSubject(who))
                {
                    SubjectList.Add(who);
                }
            }
            return SubjectList;
        }

        /// <summary>Whether the law protects <paramref name="victim"/> from <paramref name="striker"/>:
        /// not a bandit, and not at war or in a standing feud with them</summary>
        public static bool Protects(Character victim, Character striker)
        {
            return victim != null
                   && striker != null
                   && victim.faction != Faction.Bandit
                   && !Factions.AtWar(victim, striker)
                   && !Factions.StartsFightsWith(victim, striker);
        }

        /// <summary>The record of <paramref name="who"/>, or null for a clean one</summary>
        public static LawRecord Find(Character who)
        {
            return Book.Find(who);
        }

        public static float HeatOf(Character who)
        {
            return Book.Heat(who, Time.time);
        }

        public static void AddHeat(Character who, float amount)
        {
            Book.AddHeat(who, amount, Time.time);
        }

        public static bool Wanted(Character who)
        {
            return Book.Wanted(who, Time.time);
        }

        public static bool InTheAct(Character who)
        {
            LawRecord record = Book.Find(who);
            return record != null && record.InTheAct(Time.time, _tuning);
        }

        public static bool Violent(Character who)
        {
            LawRecord record = Book.Find(who);
            return record != null && record.Violent(Time.time, _tuning);
        }

        public static bool HasYielded(Character who)
        {
            LawRecord record = Book.Find(who);
            return record != null && record.Yielded(Time.time, _tuning);
        }

        /// <summary>The worst offence <paramref name="who"/> is still known for</summary>
        public static Offence KnownFor(Character who)
        {
            LawRecord record = Book.Find(who);
            if (record == null)
            {
                return Offence.None;
            }

            return record.Known(Time.time, _tuning);
        }

        /// <summary>The rung a confrontation over <paramref name="offence"/> starts at</summary>
        public static Rung Opening(Character who, Offence offence, bool lawman)
        {
            return Book.Opening(who, offence, lawman, Time.time);
        }

        public static void Warned(Character who)
        {
            Book.Warned(who, Time.time);
        }

        /// <summary>Charges an offence directly, with no witness needed</summary>
        public static void Charge(Character who, Offence offence, int extraFine = 0)
        {
            // A null offender or Offence.None is ignored, so nothing is committed.
            if (who != null && offence != Offence.None)
            {
                Book.Commit(who, offence, Time.time, extraFine);
            }
        }

        /// <summary>Wipes the record, what was stolen, and every grudge against them</summary>
        public static void Pardon(Character who)
        {
            // Every trace goes: the record, the goods awaiting confiscation, each brain's grudge
            // and the blow ledger.
            Book.Pardon(who);
            Stolen.Remove(who);
            Forgive(who);
        }

        public static IEnumerable<KeyValuePair<Character, LawRecord>> Records => Book.All;

        #endregion

        #region The crime

        /// <summary>Records <paramref name="on"/> as struck by <paramref name="by"/>. Only recorded while
        /// one of the two is someone the law answers to</summary>
        public static void NoteBlow(Character by, Character on)
        {
            // Fights where neither side answers to the law are never logged. That keeps the
            // 64-entry ledger for fights the law can charge.
            if (!IsSubject(by) && !IsSubject(on))
            {
                return;
            }
            Ledger.Note(by, on, Time.time, _tuning.fightRemembered);
        }

        /// <summary>Whether this is the first blow <paramref name="by"/> has made against
        /// <paramref name="on"/> within the time a fight is remembered</summary>
        public static bool AssaultOnce(Character by, Character on)
        {
            return Ledger.ChargeOnce(by, on, Time.time, _tuning.fightRemembered);
        }

        /// <summary>Notes in the record that <paramref name="who"/> struck again</summary>
        public static void StruckAgain(Character who)
        {
            Book.Struck(who, Time.time);
        }

        /// <summary>Whether <paramref name="a"/> started the fight with <paramref name="b"/>, within the
        /// time a fight is remembered</summary>
        public static bool StartedBy(Character a, Character b)
        {
            return Ledger.StartedBy(a, b, Time.time, _tuning.fightRemembered);
        }

        /// <summary>Records that <paramref name="who"/> struck somewhere other than where they meant to.
        /// <see cref="AccidentsOf"/> is how many of these are still remembered</summary>
        public static int Accident(Character who)
        {
            return Book.Accident(who, Time.time);
        }

        /// <summary>A fired missile struck somebody. A second arrival from the same shot counts once</summary>
        public static int ShotPast(Character who, UnityEngine.Object missile)
        {
            // ORing in 1 makes every real missile's key odd and so never zero. Zero is reserved
            // for a hit with no missile. A hash of 6 becomes 7, and a hash of 0 becomes 1.
            return Book.ShotPast(who, Time.time, missile != null ? missile.GetEntityId().GetHashCode() | 1 : 0);
        }

        /// <summary>How many accidental blows by <paramref name="who"/> are still remembered</summary>
        public static int AccidentsOf(Character who)
        {
            LawRecord record = Book.Find(who);
            if (record == null)
            {
                return 0;
            }

            return record.AccidentsNow(Time.time, _tuning);
        }

        /// <summary>Stands somebody back up. Deliberately not <see cref="Pardon"/>: surrender is a
        /// fact about now, the record of what it saved them from stands</summary>
        public static void Unyield(Character who)
        {
            Book.Unyield(who);
        }

        /// <summary>
        /// Logs a crime against <paramref name="offender"/> if anybody witnessed it, and tells the
        /// witnesses. If none are found the crime goes unseen and nobody is charged.
        /// </summary>
        /// <param name="extraFine">Added to the offence's base fine: what was lifted is part of what it
        /// was worth</param>
        /// <param name="seenBy">A brain known to have witnessed it directly (someone who called it out)</param>
        /// <remarks>False when nobody could see it; the caller decides what that means.</remarks>
        public static bool Report(Offence offence, Character offender, Character victim, Vector2 at,
            int extraFine = 0, NpcBrain seenBy = null)
        {
            // No witness search and no record change for a null offender or no offence.
            if (offender == null || offence == Offence.None)
            {
                return false;
            }
            Gather(offender, victim, at, seenBy, Covert(offence));
            // Unseen: the book is not touched and no event fires.
            if (Witnesses.Count == 0)
            {
                return false;
            }

            var now = Time.time;
            // The offence goes into the record before the crime is built, so the crime's fine
            // already includes it.
            LawRecord record = Book.Commit(offender, offence, now, extraFine);
            var crime = new Crime
            {
                offence = offence,
                offender = offender,
                victim = victim,
                at = at,
                time = now,
                fine = record?.FineNow(now, _tuning) ?? 0
            };

            // Listeners hear of the crime before any witness reacts to it.
            Reported?.Invoke(crime);
            Seen?.Invoke(crime, Witnesses);

            // Lawmen are told first, so the townsfolk below already know whether the law took it
            // up. Every lawman is told, even after one has already taken it up.
            bool lawSensed = false;
            for (var i = 0; i < Witnesses.Count; ++i)
            {
                NpcBrain witness = Witnesses[i];
                if (witness != null && witness.IsLawman && witness.Witnessed(crime, false))
                {
                    lawSensed = true;
                }
            }

            for (var i = 0; i < Witnesses.Count; ++i)
            {
                NpcBrain witness = Witnesses[i];
                if (witness != null && !witness.IsLawman)
                {
                    // Townsfolk react knowing whether a lawman sensed it, which is what the second
                    // argument carries.
                    witness.Witnessed(crime, lawSensed);
                }
            }
            // Only a murder by the player raises the hue and cry.
            if (offence == Offence.Murder && offender is PlayerMovement)
            {
                // A hue and cry: nearby townsfolk react to the sound of it
                NpcBrain.HueAndCry(offender, at);
            }
            // Cleared only after all handlers and witnesses have had the list.
            Witnesses.Clear();
            return true;
        }

        /// <summary>Theft and lockpicking can be noticed by ear as much as by sight</summary>
        private static bool Covert(Offence offence)
        {
            return offence == Offence.Theft || offence == Offence.Lockpicking;
        }

        /// <summary>Fills <see cref="Witnesses"/>: the victim, whoever called it out, and up to eight
        /// brains in range who saw or heard it</summary>
        private static void Gather(Character offender, Character victim, Vector2 at, NpcBrain seenBy, bool covert)
        {
            Witnesses.Clear();

            // The victim may be a brain itself or carry one as a component.
            var victimBrain = victim as NpcBrain;
            if (victimBrain == null && victim != null)
            {
                victim.TryGetComponent(out victimBrain);
            }

            // The victim and the caller bypass the range, sleep and sight tests that bystanders
            // face.
            if (CanWitness(victimBrain, offender))
            {
                Witnesses.Add(victimBrain);
            }

            // Not added twice when whoever called it out is the victim's own brain.
            if (!ReferenceEquals(seenBy, victimBrain) && CanWitness(seenBy, offender))
            {
                Witnesses.Add(seenBy);
            }

            // Nearby live brains can overhear or see the commotion without it happening to them
            List<Character> all = Character.All;
            // The cap of eight counts the victim and caller too. Once eight are in, the scan stops
            // early and later characters are not checked.
            for (var i = 0; i < all.Count && Witnesses.Count < 8; ++i)
            {
                var brain = all[i] as NpcBrain;
                if (brain == null || ReferenceEquals(brain, victimBrain) || ReferenceEquals(brain, seenBy))
                {
                    continue;
                }
                if (!CanWitness(brain, offender) || brain.Asleep)
                {
                    continue;
                }

                // Squared distance against 14 × 14 = 196, so no square root is needed.
                var dist = ((Vector2)brain.transform.position - at).sqrMagnitude;
                if (dist > WitnessRange * WitnessRange)
                {
                    continue;
                }

                // Seen outright; otherwise heard when covert, or the spot seen at close range
                bool sees = brain.Sees(offender);
                // Covert crimes need notice of the offender of at least MadeOut (0.8), wherever
                // the spot is. Other crimes need a view of the spot from under 10 units (100
                // squared).
                bool hears = covert
                    ? brain.Senses != null && brain.Senses.NoticeOf(offender) >= MadeOut
                    : dist < 10f * 10f && brain.Senses != null && brain.Senses.CanSeePoint(at);

                if (sees || hears)
                {
                    Witnesses.Add(brain);
                }
            }
        }

        /// <summary>Can this brain be counted as a witness to <paramref name="offender"/>? Not the
        /// offender, not dead or downed, not scripted, not a bandit, and not someone who starts fights
        /// with the offender anyway</summary>
        private static bool CanWitness(NpcBrain brain, Character offender)
        {
            return brain != null
                   && brain != offender
                   && brain.IsAlive
                   && !brain.Downed
                   && !brain.IsScripted
                   && brain.faction != Faction.Bandit
                   && !Factions.StartsFightsWith(brain, offender);
        }
        #endregion

        /// <summary>Nearest free lawman within <see cref="CallRange"/> who is prepared to do something
        /// about it, or null. The one found answers the call</summary>
        public static NpcBrain CallGuard(Character offender, Offence charge, Vector2 at, NpcBrain caller)
        {
            if (offender == null)
            {
                return null;
            }

            NpcBrain best = null;
            // 30 is CallRange, squared to compare with sqrMagnitude. A guard at exactly 30 units
            // is not chosen.
            var bestDistance = 30f * 30f;
            List<Character> all = Character.All;
            for (var i = 0; i < all.Count; ++i)
            {
                var brain = all[i] as NpcBrain;
                // The caller is left out so a guard who called it in does not answer their own
                // call.
                if (brain == null || ReferenceEquals(brain, caller) || !brain.IsLawman
                                  || !brain.IsAlive || brain.Downed || brain.IsScripted
                                  || brain.IsFighting || brain.IsFrightened
                                  || Factions.StartsFightsWith(brain, offender))
                {
                    continue;
                }

                // A guard already confronting this same offender may still answer. One busy with
                // someone else may not.
                if (brain.Confronting != null && !ReferenceEquals(brain.Confronting, offender))
                {
                    continue;
                }

                var distance = ((Vector2)brain.transform.position - at).sqrMagnitude;
                // Strict <, so on a tie the guard earlier in Character.All is kept.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = brain;
                }
            }

            if (best != null)
            {
                // Only the nearest guard is told; the rest are left alone.
                best.AnswerCall(offender, charge, at);
            }
            return best;
        }

        /// <summary>The offender surrenders: weapon away unless mid-swing, and whoever was confronting
        /// them is told</summary>
        public static void Yield(Character who)
        {
            if (who == null || !who.IsAlive)
            {
                return;
            }

            // The yield goes into the book before the event and the brains below are told.
            // Anything they ask of HasYielded then already sees it.
            Book.Yield(who, Time.time);

            ProceduralWeapon weapon = ProceduralWeapon.Wielded(who);
            // A weapon in mid-swing is left drawn.
            if (weapon != null && !weapon.IsAttacking)
            {
                weapon.Sheathe();
            }

            Yielded?.Invoke(who);

            // Whoever was confronting them stands down
            List<Character> all = Character.All;
            for (var i = 0; i < all.Count; ++i)
            {
                if (all[i] is NpcBrain brain && ReferenceEquals(brain.Confronting, who))
                {
                    brain.OnYielded(who);
                }
            }
        }
        /// <summary>One guard has escalated; raised for listeners that want to speak or score the step</summary>
        public static void Step(NpcBrain officer, Character offender, Offence charge, Rung rung)
        {
            Stepped?.Invoke(officer, offender, charge, rung);
        }

        /// <summary>
        /// The terminal. Decides what the reckoning was and enforces it: a refusal re-charges the
        /// defiance into the record, a release or a jailing clears the record, anything else takes what
        /// was paid. Unless refused, the other guards on the offender let go.
        /// </summary>
        /// <remarks>The outcome comes from the installed <see cref="ISentencing"/>, or
        /// <see cref="PurseSentencing.Instance"/> when none is</remarks>
        public static Sentence PassSentence(Character offender, NpcBrain officer, Offence charge)
        {
            var now = Time.time;
            // Of rather than Find: the record is read and written below with no null check.
            LawRecord record = Book.Of(offender);
            // In the settled grace the price is just the current fine. Otherwise it is at least
            // the charge's base fine. With a fine of 20 against a base of 50: 20 while settled, 50
            // otherwise.
            var price = Settled(record, now) ? record.FineNow(now, _tuning) : Math.Max(record.FineNow(now, _tuning), Offences.Fine(charge));

            ISentencing sentencing = Sentencing ?? PurseSentencing.Instance;
            Sentence outcome = sentencing.Pass(offender, officer, charge, price, out int taken);

            switch (outcome)
            {
                case Sentence.Refused:
                    // A refusal adds Resisting and keeps the record, the goods and the other
                    // guards on the offender.
                    Book.Commit(offender, Offence.Resisting, now);
                    break;
                case Sentence.Released:
                case Sentence.Jailed:
                    // Released or jailed, the record is cleared, whatever the sentencing reported
                    // as taken.
                    Book.Paid(offender, int.MaxValue / 2, now);
                    Confiscate(offender, officer);
                    Forgive(offender);
                    break;
                default:
                    // The stored fine is raised to the price first, so what was taken is counted
                    // against the full price. The fine clock restarts at now.
                    if (record.FineNow(now, _tuning) < price)
                    {
                        record.fine = price;
                        record.fineAt = now;
                    }
                    Book.Paid(offender, taken, now);
                    Confiscate(offender, officer);
                    Forgive(offender);
                    break;
            }

            // Refused, every other guard stays on the offender.
            if (outcome != Sentence.Refused)
            {
                LetGo(offender, officer);
            }
            // Raised for every outcome, refusal included, with the amount the sentencing reported.
            Sentenced?.Invoke(offender, officer, outcome, taken);
            return outcome;
        }

        /// <summary>Whether <paramref name="who"/> settled with the law recently enough to still be in
        /// the grace it buys</summary>
        public static bool Settled(Character who)
        {
            LawRecord record = Book.Find(who);
            return record != null && Settled(record, Time.time);
        }

        /// <summary>The grace a paid settlement buys (<see cref="Settled(Character)"/>)</summary>
        private static bool Settled(LawRecord record, float now)
        {
            // settledAt is Time.time of the last settlement. The grace lasts settledGrace seconds
            // from it.
            return now - record.settledAt < _tuning.settledGrace;
        }

        /// <summary>Every other guard confronting the offender lets go of them</summary>
        private static void LetGo(Character offender, NpcBrain officer)
        {
            List<Character> all = Character.All;
            for (var i = 0; i < all.Count; ++i)
            {
                // The sentencing officer is left out here; only the others let go.
                if (all[i] is NpcBrain brain && !ReferenceEquals(brain, officer)
                                             && ReferenceEquals(brain.Confronting, offender))
                {
                    brain.Answered(offender);
                }
            }
        }

        /// <summary>The record is clear, so nothing remembers against them any more: every brain
        /// forgives them and the blows they struck are forgotten</summary>
        private static void Forgive(Character who)
        {
            List<Character> all = Character.All;
            for (var i = 0; i < all.Count; ++i)
            {
                if (all[i] is NpcBrain brain)
                {
                    brain.Forgive(who);
                }
            }
            // Blows are forgotten after the brains forgive, so nothing still links the offender to
            // an old fight.
            Ledger.Forget(who);
        }
        /// <summary>
        /// Something was taken inside a holding that is not the taker's; reported as a theft worth
        /// <paramref name="amount"/> of <paramref name="item"/>. Taking outside any holding is not theft.
        /// </summary>
        public static bool Took(Character taker, Vector2 at, ItemData item, int amount)
        {
            if (!IsSubject(taker))
            {
                return false;
            }

            PrivateArea area = PrivateArea.At(at);
            // Taking outside any holding, or inside one's own, is not theft.
            if (area == null || area.Owns(taker))
            {
                return false;
            }

            // With no owner there is no victim brain, so only bystanders can witness it.
            return Theft(taker, null, at, item, amount);
        }

        /// <summary>A theft from a known owner rather than from a holding</summary>
        public static bool TookFrom(Character taker, Character owner, Vector2 at, ItemData item, int amount)
        {
            return TookFrom(taker, owner, at, new (ItemData item, int amount)[]{ (item, amount) });
        }

        /// <summary>Several kinds taken at once from <paramref name="owner"/>, scored together. Not a
        /// theft when the owner is the taker</summary>
        public static bool TookFrom(Character taker, Character owner, Vector2 at, IReadOnlyList<(ItemData item, int amount)> goods)
        {
            // An empty or null list reports nothing and returns false.
            return IsSubject(taker)
                && !ReferenceEquals(owner, taker)
                && goods != null
                && goods.Count > 0
                && Theft(taker, owner, at, goods);
        }

        private static bool Theft(Character taker, Character owner, Vector2 at, ItemData item, int amount)
        {
            return Theft(taker, owner, at, new (ItemData item, int amount)[]{ (item, amount) });
        }

        private static bool Theft(Character taker, Character owner, Vector2 at,
            IReadOnlyList<(ItemData item, int amount)> taken)
        {
            // Each item is worth its price floored at 0, times its amount floored at 1. Price 12 ×
            // 3 taken = 36; an amount of 0 still counts as one, giving 12.
            int value = 0;
            foreach ((ItemData theItem, int theAmount) in taken)
            {
                if (theItem != null)
                {
                    // What a kind is worth, read off the item, over how many of it came away
                    value += Math.Max(0, theItem.Price) * Math.Max(1, theAmount);
                }
            }

            // The goods' value goes on top of the theft's base fine.
            bool reported = Report(Offence.Theft, taker, owner, at, value);
            // An unseen theft leaves nothing to confiscate later.
            if (!reported)
            {
                return false;
            }

            // Remembered so a sentence can take it back off them
            foreach ((ItemData theItem, int theAmount) in taken)
            {
                if (theItem == null)
                {
                    continue;
                }
                // Each theft appends its own entries, so one item can appear several times in the
                // list.
                if (!Stolen.TryGetValue(taker, out List<(ItemData item, int amount)> list))
                {
                    Stolen[taker] = list = new List<(ItemData, int)>();
                }
                list.Add((theItem, Math.Max(1, theAmount)));
            }
            return true;
        }

        /// <summary>
        /// What was taken comes back off the offender: the fine is what it earns, but the thing
        /// itself was never theirs to keep. It goes to the sentencing officer where there is one, and
        /// is simply gone otherwise.
        /// </summary>
        private static void Confiscate(Character offender, NpcBrain officer)
        {
            if (offender == null || !Stolen.TryGetValue(offender, out List<(ItemData item, int amount)> taken))
            {
                return;
            }
            // Forgotten even when no inventory is found below, so a later sentence does not try
            // again.
            Stolen.Remove(offender);

            // Inactive children are searched too.
            var theirs = offender.GetComponentInChildren<CharacterInventory>(true);
            var officers = officer != null ? officer.GetComponentInChildren<CharacterInventory>(true) : null;
            if (theirs == null)
            {
                return;
            }

            foreach ((ItemData item, int amount) in taken)
            {
                if (item == null)
                {
                    continue;
                }
                // The officer only receives what actually came out of the offender's inventory.
                // Theft stored every amount as at least 1.
                if (theirs.RemoveItem(item, (uint) amount).Item1 && officers != null)
                {
                    officers.AddItem(item, (uint) amount);
                }
            }
        }

        /// <summary>
        /// A lock picked at <paramref name="at"/>. Not a crime inside the picker's own holding.
        /// </summary>
        public static bool Picking(Character picker, Vector2 at)
        {
            if (!IsSubject(picker))
            {
                return false;
            }

            PrivateArea area = PrivateArea.At(at);
            // Unlike theft, picking outside any holding still counts. Only the picker's own
            // holding excuses it.
            if (area != null && area.Owns(picker))
            {
                return false;
            }

            return Picked(picker, at);
        }

        /// <summary>A lock picked where the caller already knows whether it was someone else's</summary>
        public static bool Picking(Character picker, Vector2 at, bool theirs)
        {
            // When the place is not someone else's, it is no crime and nothing is reported.
            return theirs && IsSubject(picker) && Picked(picker, at);
        }

        /// <summary>Reports the lockpicking, unless the same was reported within the last five seconds</summary>
        private static bool Picked(Character picker, Vector2 at)
        {
            LawRecord record = Book.Find(picker);
            // Suppressed only while lockpicking is still the record's most recent offence. Any
            // other offence since lets a new pick be reported.
            if (record != null && record.last == Offence.Lockpicking && Time.time - record.lastAt < 5f)
            {
                return false;
            }

            // No victim, so only bystanders can witness a pick.
            return Report(Offence.Lockpicking, picker, null, at);
        }

        /// <summary>
        /// A death: charged as murder or a brawl against a killer the law answers for, when the law
        /// protects the victim from them.
        /// </summary>
        private static void OnDied(Damagable dead)
        {
            Character victim = dead != null ? dead.Owner : null;
            Character killer = dead != null ? dead.LastAttacker : null;
            // Only killers the law answers to, of victims it protects from them. Self-inflicted
            // deaths are ignored.
            if (victim == null || killer == null || ReferenceEquals(killer, victim) || !IsSubject(killer)
                || !Protects(victim, killer))
            {
                return;
            }

            var at = (Vector2) victim.transform.position;

            // A blow already weighed decides the charge: a brawl or a duel stays a brawl, an
            // assault is murder
            if (NpcBrain.Weighed(victim, killer, out BlowVerdict verdict))
            {
                // Any other weighed verdict means no charge, because of the return below.
                if (verdict is BlowVerdict.Brawl or BlowVerdict.Duel)
                {
                    Report(Offence.Brawl, killer, victim, at, seenBy: null);
                }
                else if (verdict == BlowVerdict.Assault)
                {
                    Report(Offence.Murder, killer, victim, at, seenBy: null);
                }
                return;
            }

            // Unless the victim was enforcing the law on the killer, a victim who started the fight,
            // or was fighting the killer, is no charge
            var enforcing = victim as NpcBrain;
            // A victim who was enforcing the law on the killer is protected even if they started
            // the fight.
            bool enforcingOnKiller = enforcing != null && enforcing.Enforcing(killer);
            // Without that, a victim who started it, or was fighting the killer, died in a fight
            // of their own making.
            if (!enforcingOnKiller && (StartedBy(victim, killer)
                                       || enforcing != null && ReferenceEquals(enforcing.Target, killer) && enforcing.IsFighting))
            {
                return;
            }

            // A victim busy fighting someone else, whom the killer was not aiming at, died in a brawl
            if (!enforcingOnKiller
                && enforcing != null && enforcing.IsFighting && enforcing.Target != null
                && !ReferenceEquals(enforcing.Target, killer)
                && !ReferenceEquals(killer.AimTarget, victim) && !ReferenceEquals(killer.FaceLock, victim))
            {
                Report(Offence.Brawl, killer, victim, at, seenBy: null);
                return;
            }

            Report(Offence.Murder, killer, victim, at, seenBy: null);
        }

        #region Presence

        /// <summary>The hour the charges are now read at. Outside a scene with a clock the day is held
        /// still at noon</summary>
        public static float Hour => WorldClock.Instance != null ? WorldClock.Instance.Hours : 12f;

        /// <summary>How long before the presence list is allowed to be rebuilt</summary>
        public const float PresenceEvery = 0.25f;

        /// <summary>Answer to whether somebody may be in a place nobody asked them into. Installed by the
        /// game, because who may come in is game state</summary>
        public static Func<Character, UnityEngine.Object, bool> Welcomed;

        /// <summary>
        /// Asks <paramref name="who"/> into a holding for <paramref name="seconds"/>, replacing any
        /// earlier welcome of theirs there.
        /// </summary>
        public static void Welcome(Character who, PrivateArea area, float seconds)
        {
            // The cast picks the private overload, not this one again.
            Welcome(who, (UnityEngine.Object) area, seconds);
        }

        /// <summary>Asks <paramref name="who"/> into a yard for <paramref name="seconds"/></summary>
        public static void Welcome(Character who, NavMark yard, float seconds)
        {
            Welcome(who, (UnityEngine.Object) yard, seconds);
        }

        private static void Welcome(Character who, UnityEngine.Object place, float seconds)
        {
            if (who == null || place == null)
            {
                return;
            }

            var now = Time.time;
            // Walked backwards so RemoveAt keeps unvisited indices valid. It also prunes expired
            // and destroyed entries, along with this person's earlier welcome to the same place.
            for (var i = Guests.Count - 1; i >= 0; --i)
            {
                if (Guests[i].who == null || Guests[i].place == null || Guests[i].until < now
                    || ReferenceEquals(Guests[i].who, who) && Guests[i].place == place)
                {
                    Guests.RemoveAt(i);
                }
            }

            // A welcome of zero or fewer seconds never counts, because IsGuest needs until > now.
            Guests.Add(new Guest { who = who, place = place, until = now + seconds });
        }

        /// <summary>Whether they were asked in (<see cref="Welcome(Character, PrivateArea, float)"/>)
        /// or <see cref="Welcomed"/> lets them in</summary>
        public static bool IsGuest(Character who, PrivateArea area)
        {
            return area != null && IsGuest(who, (UnityEngine.Object) area);
        }

        /// <summary>As for a holding, for a yard</summary>
        public static bool IsGuest(Character who, NavMark yard)
        {
            return yard != null && IsGuest(who, (UnityEngine.Object) yard);
        }

        private static bool IsGuest(Character who, UnityEngine.Object place)
        {
            var now = Time.time;
            for (var i = 0; i < Guests.Count; ++i)
            {
                if (ReferenceEquals(Guests[i].who, who) && Guests[i].place == place && Guests[i].until > now)
                {
                    return true;
                }
            }
            // The installed Welcomed answer is only asked when no timed welcome applies.
            return Welcomed != null && Welcomed(who, place);
        }

        /// <summary>
        /// Everyone the law answers for, where they are and what they are carrying and up to, as of now
        /// (rebuilt at most every <see cref="PresenceEvery"/> seconds), so every duty reads the same
        /// answers instead of working them out for itself.
        /// </summary>
        public static List<Presence> Present()
        {
            var now = Time.time;
            // Same gate as Subjects. Negative infinity after a reset forces the first rebuild.
            if (now < _presentAt + PresenceEvery)
            {
                return Presences;
            }
            _presentAt = now;
            // One hour read per rebuild, so everyone in it is judged at the same hour
            var hourNow = Hour;

            // Draw start times are saved before the list is cleared. NaN marks someone whose
            // weapon was not drawn.
            for (var i = 0; i < Presences.Count; ++i)
            {
                // When each drawn weapon was drawn, so a draw keeps its start across rebuilds
                Since[Presences[i].who] = Presences[i].drawn ? Presences[i].drawnSince : float.NaN;
            }
            Presences.Clear();

            List<Character> all = Character.All;
            for (var i = 0; i < all.Count; ++i)
            {
                Character who = all[i];
                if (who == null || !who.IsAlive || !IsSubject(who))
                {
                    continue;
                }

                var at = (Vector2) who.transform.position;
                PrivateArea area = PrivateArea.At(at);
                ProceduralWeapon weapon = WeaponOf(who, now);
                // Drawn means a real weapon, not sheathed.
                bool drawn = weapon != null && weapon.IsWeapon && !weapon.IsSheathed;

                // Carried forward while this is still the same draw
                var since = drawn && Since.TryGetValue(who, out var earlier) && !float.IsNaN(earlier)
                    ? earlier
                    : now;
                // Curfew: the town is shut at this hour, they are not on their own holding, and any
                // holding they stand in is closed to them
                GateCurfew at2 = Curfew.TownAt(at);
                // Standing on one's own holding is never curfew. In someone else's holding it is
                // curfew only when that holding is closed to them.
                bool ownYard = area != null && area.Owns(who);
                Presences.Add(new Presence
                {
                    who = who,
                    at = at,
                    area = area,
                    closed = area != null && area.ClosedTo(who, hourNow),
                    yard = area == null ? NavMark.PrivateAt(at) : null,
                    drawn = drawn,
                    drawnSince = since,
                    curfew = at2 != null && at2.Shut(hourNow) && !ownYard && (area == null || area.ClosedTo(who, hourNow)),
                    inTown = area != null || at2 != null,
                    threatened = Threatened(who),
                    weapon = weapon
                });
            }

            // Someone missing from this rebuild starts a fresh draw time when they reappear.
            Since.Clear();

            // Sweeps run at most every CallRange (30) seconds, and only from within a rebuild.
            if (now >= _nextSweep)
            {
                _nextSweep = now + CallRange;
                Book.Sweep(now, Gone);
                SweepWeapons();
            }

            // The curfew ticks only on rebuilds, so at most every PresenceEvery seconds.
            Curfew.Tick(now);
            return Presences;
        }

        /// <summary>Whether somebody in their squad is in a fight right now</summary>
        private static bool Threatened(Character who)
        {
            List<NpcBrain> squad = NpcSquad.After(who);
            for (var i = 0; i < squad.Count; ++i)
            {
                if (squad[i] != null && squad[i].IsFighting)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The weapon somebody wields, looked up again at most once a second per person, and
        /// sooner if the cached one was disabled</summary>
        private static ProceduralWeapon WeaponOf(Character who, float now)
        {
            // A cached lookup holds for one second. A disabled cached weapon forces a fresh lookup
            // sooner; a cached null waits out the second.
            if (Weapons.TryGetValue(who, out (ProceduralWeapon weapon, float at) saw)
                && now - saw.at < 1f
                && (saw.weapon == null || saw.weapon.isActiveAndEnabled))
            {
                return saw.weapon;
            }

            ProceduralWeapon weapon = ProceduralWeapon.Wielded(who);
            Weapons[who] = (weapon, now);
            return weapon;
        }

        /// <summary>Drops the cached weapons of characters that are gone. Two-phase, so the dictionary
        /// is not changed while it is walked</summary>
        private static void SweepWeapons()
        {
            WeaponSweep.Clear();
            foreach (KeyValuePair<Character, (ProceduralWeapon weapon, float at)> kept in Weapons)
            {
                // Unity's null check catches destroyed characters. Removal by that same reference
                // still finds the entry.
                if (kept.Key == null)
                {
                    WeaponSweep.Add(kept.Key);
                }
            }
            foreach (Character gone in WeaponSweep)
            {
                Weapons.Remove(gone);
            }
            WeaponSweep.Clear();
        }

        /// <summary>The index of <paramref name="who"/> in <see cref="Present"/>'s list, or -1</summary>
        public static int PresenceOf(Character who)
        {
            // Present may rebuild, so the index is only good until the next rebuild.
            List<Presence> presents = Present();
            for (var i = 0; i < presents.Count; ++i)
            {
                if (ReferenceEquals(presents[i].who, who))
                {
                    return i;
                }
            }
            return -1;
        }
        #endregion

        #region Save

        /// <summary>
        /// What one character has done wrong, to be carried across a save. Null for anyone with a clean
        /// record. Values are settled to "now" before they are written.
        /// </summary>
        public static JToken Capture(Character who)
        {
            LawRecord record = Book.Find(who);
            var now = Time.time;
            // Clean records save as null, so a load of null restores nothing.
            if (record == null || record.Clean(now, _tuning))
            {
                return null;
            }

            // Heat, fine, worst offence and warnings are written as they stand now, with heat
            // rounded to two decimals.
            var data = new JObject
            {
                ["heat"] = Math.Round(record.HeatNow(now, _tuning), 2),
                ["fine"] = record.FineNow(now, _tuning),
                ["worst"] = (int) record.Known(now, _tuning),
                ["warnings"] = record.WarningsNow(now, _tuning)
            };

            // Only a remembered assault carries how long ago it was
            if (record.Violent(now, _tuning))
            {
                // Stored as an age in seconds, not a Time.time, so it survives the clock
                // restarting in the next session.
                data["violentAgo"] = Math.Round(now - record.violentAt, 1);
            }
            return data;
        }

        /// <summary>
        /// The reverse of <see cref="Capture"/>. Clears what was held first; with no saved record,
        /// <paramref name="heat"/> is added as their heat instead.
        /// </summary>
        public static void Restore(Character who, JToken data, float heat = 0f)
        {
            if (who == null)
            {
                return;
            }

            // The old record, stolen goods and blows are cleared first, so a restore replaces
            // rather than adds.
            Book.Pardon(who);
            Stolen.Remove(who);
            Ledger.Forget(who);

            var now = Time.time;
            var record = data as JObject;
            // With nothing saved, only the heat argument is applied, and only when positive.
            if (record == null || !record.HasValues)
            {
                if (heat > 0f)
                {
                    Book.AddHeat(who, heat, now);
                }
                return;
            }

            LawRecord counts = Book.Of(who);
            // Saved heat is held to 0 through maxHeat. Heat and fine are stamped now, so they are
            // counted from load time.
            counts.heat = Mathf.Clamp((float?) record["heat"] ?? 0f, 0f, _tuning.maxHeat);
            counts.heatAt = now;
            // A negative fine or warning count in the save is read as 0.
            counts.fine = Math.Max(0, (int?) record["fine"] ?? 0);
            counts.fineAt = now;
            counts.worst = (Offence) ((int?) record["worst"] ?? 0);
            counts.warnings = Math.Max(0, (int?) record["warnings"] ?? 0);

            // A save without "warnings" restores as never warned
            counts.warnedAt = counts.warnings > 0 ? now : float.NegativeInfinity;
            if (record["violentAgo"] != null)
            {
                // Set back by the saved age, so it can fall before zero. Saved 12.5 seconds ago
                // and loaded at Time.time 3 gives violentAt = -9.5.
                counts.violentAt = now - (float) record["violentAgo"];
            }
        }

        #endregion
    }
}

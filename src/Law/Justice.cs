using System;
using System.Collections.Generic;
using Core;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;

namespace Law
{
    /// <summary>
    /// The town's unwritten law: who was seen doing what, the record kept per character, the guards
    /// who can answer, and what a verdict does about it. Crimes are observed, not universal: a crime
    /// needs a witness before anyone can report it, a citizen or guard who is close enough to see or
    /// hear it and is not caught up in the same fight.
    /// </summary>
    /// <remarks>
    /// This part keeps what is the class's own: the configuration and the wires (<c>Tuning</c>,
    /// <c>Sentencing</c>, <c>AnswersToLaw</c>), the events, and the per-scene statics, which
    /// <see cref="ResetStatics"/> clears on a scene reset. The behaviour lives in the part file beside it.
    /// </remarks>
    public static partial class Justice
    {
        /// <summary>How far a witness can see or hear a crime from</summary>
        public const float WitnessRange = 14f;

        /// <summary>How far a guard answers a call from; also the seconds between sweeps of the gone</summary>
        public const float CallRange = 30f;

        /// <summary>How much notice a covert crime needs before a brain counts as having heard it</summary>
        private const float MadeOut = 0.8f;

        /// <summary>
        /// Time.time at or after which Present next drops records and cached weapons of characters
        /// that are gone. Present pushes it CallRange seconds ahead each time it sweeps.
        /// </summary>
        private static float _nextSweep;

        /// <summary>The tuning the law runs on. Defaults every field, so a missing setting means the
        /// shipped behaviour. Assigning null restores the defaults</summary>
        public static LawTuning Tuning
        {
            get => _tuning;
            set
            {
                // The book is handed the same instance, so the record queries and the book always
                // read one set of tuning.
                _tuning = value ?? new LawTuning();
                Book.Tuning = _tuning;
            }
        }

        /// <summary>What a verdict does. Falls back to <see cref="PurseSentencing.Instance"/> when
        /// nothing is installed</summary>
        public static ISentencing Sentencing { get; set; }

        /// <summary>The game's test for who the law answers to. Without it only the player does</summary>
        public static Func<Character, bool> AnswersToLaw { get; set; }

        #region Events

        /// <summary>A witnessed crime, the moment it is logged against someone</summary>
        public static event Action<Crime> Reported;

        /// <summary>The crime and the brains that saw it, for anything that wants to react to it: a
        /// dialogue line, an ambient bark, a journal entry</summary>
        public static event Action<Crime, IReadOnlyList<NpcBrain>> Seen;

        /// <summary>A guard presses the law on someone: the officer, the offender, what they are
        /// charged with and the rung reached</summary>
        public static event Action<NpcBrain, Character, Offence, Rung> Stepped;

        /// <summary>The outcome of a reckoning and the amount taken. A refusal re-charges the
        /// defiance instead</summary>
        public static event Action<Character, NpcBrain, Sentence, int> Sentenced;

        /// <summary>Somebody has surrendered</summary>
        public static event Action<Character> Yielded;

        /// <summary>Scene-reload hook: clears every per-scene static, the events and the installed
        /// wires, and subscribes to deaths again</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Book.Clear();
            Ledger.Clear();
            Presences.Clear();
            Weapons.Clear();
            Stolen.Clear();
            Guests.Clear();
            SubjectList.Clear();
            // Negative infinity makes the first Subjects and Present calls after a reset rebuild,
            // instead of handing back lists from the last scene.
            _subjectsAt = float.NegativeInfinity;
            _presentAt = float.NegativeInfinity;
            // Zero lets the first Present after a reset sweep straight away.
            _nextSweep = 0f;

            // Handlers from the unloaded scene would otherwise still be invoked.
            Reported = null;
            Seen = null;
            Stepped = null;
            Sentenced = null;
            Yielded = null;
            Sentencing = null;
            AnswersToLaw = null;

            // Removing first means the handler is attached exactly once, however many times this
            // runs. Removing a handler that was never added does nothing.
            Damagable.AnyDied -= OnDied;
            Damagable.AnyDied += OnDied;
        }

        #endregion

        #region State

        /// <summary>
        /// Shared result of Subjects. It is overwritten in place on each rebuild, so callers should
        /// not hold it across frames.
        /// </summary>
        private static readonly List<Character> SubjectList = new List<Character>();
        private static float _subjectsAt = float.NegativeInfinity;
        /// <summary>
        /// Expired welcomes are pruned only when Welcome is called. IsGuest checks the expiry
        /// itself.
        /// </summary>
        private static readonly List<Guest> Guests = new List<Guest>();
        /// <summary>
        /// Scratch list filled by Gather and cleared at the end of Report. Seen listeners get this
        /// same list, so anything kept past the event must be copied.
        /// </summary>
        private static readonly List<NpcBrain> Witnesses = new List<NpcBrain>();

        /// <summary>
        /// Items from witnessed thefts only, kept per taker until a sentence confiscates them or a
        /// pardon or restore drops them.
        /// </summary>
        private static readonly Dictionary<Character, List<(ItemData item, int amount)>> Stolen =
            new Dictionary<Character, List<(ItemData item, int amount)>>();

        private static readonly List<Presence> Presences = new List<Presence>();

        /// <summary>
        /// Last weapon looked up per character and the Time.time of that lookup. A null weapon is
        /// cached too.
        /// </summary>
        private static readonly Dictionary<Character, (ProceduralWeapon weapon, float at)> Weapons =
            new Dictionary<Character, (ProceduralWeapon weapon, float at)>();

        private static float _presentAt = float.NegativeInfinity;
        /// <summary>
        /// Scratch map, filled from the previous presences at the start of a rebuild and emptied at
        /// its end.
        /// </summary>
        private static readonly Dictionary<Character, float> Since = new Dictionary<Character, float>();
        private static readonly List<Character> WeaponSweep = new List<Character>();

        /// <summary>Somebody asked into a place for a while</summary>
        private struct Guest
        {
            public Character who;
            public UnityEngine.Object place;
            /// <summary>
            /// Time.time the welcome runs out. It stops counting at that moment, because IsGuest
            /// needs until &gt; now.
            /// </summary>
            public float until;
        }

        #endregion
    }
}

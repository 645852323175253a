using System;

namespace Animals
{
    /// <summary>
    /// Whether - and by which of the beasts' own ways - a person was struck.
    ///
    /// Every creature that can strike a body reports it here, so a caption can say
    /// which animal it was and how.
    /// </summary>
    public static class AnimalHarm
    {
        /// <summary>A blow that got through.</summary>
        public static event Action<Blow> Struck;

        public struct Blow
        {
            /// <summary>What struck.</summary>
            public UnityEngine.Component Animal;
            /// <summary>The beast's own way of it, for a caption to print.</summary>
            public string Kind;
            /// <summary>Whoever it went on.</summary>
            public Player.Character Victim;
            public float Damage;
            public float At;
        }

        /// <summary>
        /// Deliver a blow through the victim's health, and report who from. A
        /// caption that wants the same information a moment later reads it back
        /// with <see cref="LastOn"/>.
        /// </summary>
        public static void Deal(UnityEngine.Component animal, string kind, Player.Character victim,
            float damage, UnityEngine.Vector2 way, float poise, Player.WoundKind wound)
        {
            // With no victim or no health there is no damage and no report, and _last keeps the
            // previous blow.
            if (victim == null || victim.Health == null)
                return;
            victim.Health.Damage(damage, way, Core.Enums.DamageType.Physical, poise, null, null, wound);
            // _last is set before Struck fires, so a handler calling LastOn already sees this
            // blow. Only one blow is remembered, across all victims.
            _last = new Blow { Animal = animal, Kind = kind, Victim = victim, Damage = damage, At = UnityEngine.Time.time };
            Struck?.Invoke(_last);
        }

        /// <summary>The last blow, and whether it was on this body within the window.</summary>
        public static bool LastOn(Player.Character victim, float within, out Blow blow)
        {
            blow = _last;
            // ReferenceEquals compares identity and bypasses Unity's overloaded ==.
            return victim != null && ReferenceEquals(_last.Victim, victim) && UnityEngine.Time.time - _last.At <= within;
        }

        private static Blow _last;

        /// <summary>
        /// This clears the handlers and the last blow at start-up, so they do not carry over
        /// between play sessions when domain reload is off.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { Struck = null; _last = default; }
    }
}

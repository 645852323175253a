using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Rules for which of a body's per-frame parts may be turned off while it rests: a body that
    /// is quiet, not scripted, not riding, alive and not moving. Each part may only be stilled
    /// while the state it looks after is idle.
    /// </summary>
    public static class DormantRules
    {
        public enum Part : byte
        {
            Flippers,
            Stamina,
            Wounds,
            FallOver,
            Crawl,
            FenceVault,
            Dragging,
            Leading,
            Drinking,
            Concussion,
            Carrying,
            Bandaging
        }

        /// <summary>
        /// This has to match the number of values in Part. The loops below only look at this many,
        /// and each part needs its own bit of a uint, so there can be no more than 32.
        /// </summary>
        public const int Parts = 12;
        public const float MovingSq = 0.01f;

        public struct Look
        {
            public bool Quiet, Scripted, Riding, Alive, Moving;
            public int Facing;
            public bool Breathless, Hurt, Down, Crawling, Vaulting, Dragging, Leading, Drinking,
                Concussed, Carrying, Bandaging;
        }

        public static bool BodyRests(in Look look) =>
            look.Quiet && !look.Scripted && !look.Riding && look.Alive && !look.Moving;

        /// <summary>
        /// Not quite the opposite of BodyRests: it leaves out Moving, so a quiet body on the move
        /// is neither.
        /// </summary>
        public static bool Whole(in Look look) =>
            !look.Quiet || look.Scripted || look.Riding || !look.Alive;

        public static bool Idle(Part part, in Look look)
        {
            switch (part)
            {
                case Part.Flippers: return true; // the direction decides them, not a clock
                case Part.Stamina: return !look.Breathless;
                case Part.Wounds: return !look.Hurt;
                case Part.FallOver: return !look.Down;
                case Part.Crawl: return !look.Crawling;
                case Part.FenceVault: return !look.Vaulting;
                case Part.Dragging: return !look.Dragging;
                case Part.Leading: return !look.Leading;
                case Part.Drinking: return !look.Drinking;
                case Part.Concussion: return !look.Concussed;
                case Part.Carrying: return !look.Carrying;
                case Part.Bandaging: return !look.Bandaging;
                // A part not listed is never stilled.
                default: return false;
            }
        }

        /// <summary>
        /// Flippers is 1, and Bandaging is 1 &lt;&lt; 11 = 2048.
        /// </summary>
        public static uint Bit(Part part) => 1u << (byte)part;
    }

    /// <summary>
    /// One idle body's stilled parts, kept by the body itself.
    /// </summary>
    public sealed class DormantSet
    {
        int _facing;

        public bool Stilled { get; private set; }
        public uint Parts { get; private set; }

        /// <summary>Stills whatever the rules allow of <paramref name="present"/> and returns what
        /// it stilled just now. A part already stilled is not returned again.</summary>
        public uint Still(in DormantRules.Look look, uint present)
        {
            if (!DormantRules.BodyRests(look))
                return 0;

            if (!Stilled)
            {
                Stilled = true;
                // The facing is taken when the body first stills. A later turn stops further
                // stilling and makes MustWake true.
                _facing = look.Facing;
            }
            else if (look.Facing != _facing)
            {
                return 0; // turned since it was stilled: nothing more is stilled
            }

            var now = 0u;
            for (var b = 0; b < DormantRules.Parts; b++)
            {
                var part = (DormantRules.Part)(byte)b;
                var bit = DormantRules.Bit(part);
                // Only parts the caller has, that are not yet stilled, and whose state is idle.
                if ((present & bit) != 0 && (Parts & bit) == 0 && DormantRules.Idle(part, look))
                    now |= bit;
            }

            Parts |= now;
            return now;
        }

        public bool MustWake(in DormantRules.Look look)
        {
            if (!Stilled)
                return false;

            // No longer resting, or turned: every part has to come back.
            if (!DormantRules.BodyRests(look) || look.Facing != _facing)
                return true;

            for (var b = 0; b < DormantRules.Parts; b++)
            {
                var part = (DormantRules.Part)(byte)b;
                // One stilled part whose state is busy again wakes them all.
                if ((Parts & DormantRules.Bit(part)) != 0 && !DormantRules.Idle(part, look))
                    return true;
            }

            return false;
        }

        public uint Wake()
        {
            // Returns everything that was stilled so the caller can turn it back on. The facing is
            // taken afresh the next time the body stills.
            var back = Parts;
            Parts = 0;
            Stilled = false;
            return back;
        }
    }
}

using System;
using Net.Wire;

namespace Firearms
{
    /// <summary>
    /// The small, steady state of a gun: how many rounds, what's chambered, and
    /// the recoil and climb spring state.
    /// </summary>
    public struct GunState
    {
        /// <summary>The body of the shooter of the gun.</summary>
        public uint Body;

        /// <summary>The gun itself.</summary>
        public uint Token;

        /// <summary>Which state of that gun this is.</summary>
        public uint Sequence;

        /// <summary>The last round handled.</summary>
        public uint Handled;

        public bool Off;

        /// <summary>How many rounds are left.</summary>
        public ushort Rounds;

        public bool Chambered;
        public bool Magazine;
        public bool Single;
        public bool Trigger;

        /// <summary>Whether the carrier has the gun out.</summary>
        public bool Drawn;

        /// <summary>Which step of the reload comes next, and how far through it, sent as one byte.</summary>
        public byte Step;

        public float Progress;

        /// <summary>The climb spring, and its velocity.</summary>
        public float Climb;

        public float ClimbVelocity;

        /// <summary>The recoil spring, and its velocity.</summary>
        public float Recoil;

        public float RecoilVelocity;

        /// <summary>
        /// Field order here is the wire format and must match Read exactly.
        /// </summary>
        public void Write(BitWriter w)
        {
            w.U32(Body);
            w.U32(Token);
            w.U32(Sequence);
            w.U32(Handled);
            w.Bool(Off);
            w.U16(Rounds);
            w.Bool(Chambered);
            w.Bool(Magazine);
            w.Bool(Single);
            w.Bool(Trigger);
            w.Bool(Drawn);
            w.U8(Step);
            // Progress goes as 0..1 in 255 steps, clamped and truncated, so 0.5 sends 127 and
            // reads back as about 0.498.
            w.U8((byte)Math.Max(0, Math.Min(255, Progress * 255)));
            w.F32(Climb);
            w.F32(ClimbVelocity);
            w.F32(Recoil);
            w.F32(RecoilVelocity);
        }

        public static GunState Read(ref BitReader r)
        {
            var state = new GunState
            {
                Body = r.U32(), Token = r.U32(), Sequence = r.U32(), Handled = r.U32(), Off = r.Bool(),
                Rounds = r.U16(), Chambered = r.Bool(), Magazine = r.Bool(), Single = r.Bool(),
                Trigger = r.Bool(), Drawn = r.Bool(), Step = r.U8(), Progress = r.U8() / 255f,
                Climb = r.F32(), ClimbVelocity = r.F32(), Recoil = r.F32(), RecoilVelocity = r.F32()
            };
            // A zero body or token, more than 4096 rounds, a step past 16, or a spring that is not
            // finite is rejected as bad data.
            if (state.Body == 0 || state.Token == 0 || state.Rounds > 4096 || state.Step > 16 ||
                !Finite(state.Climb) || !Finite(state.ClimbVelocity) ||
                !Finite(state.Recoil) || !Finite(state.RecoilVelocity))
                throw new WireException("Invalid firearm state");
            return state;
        }

        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);

        /// <summary>A stirring in -1..1, reproducible from the gun and the round with nothing remembered.</summary>
        public static float Wander(uint token, uint sequence, float amount)
        {
            // Uint arithmetic wraps, so the same token and sequence always give the same value.
            var hash = token * 747796405u + sequence * 2891336453u + 277803737u;
            hash = ((hash >> (int)((hash >> 28) + 4)) ^ hash) * 277803737u;
            hash = (hash >> 22) ^ hash;
            // The low 16 bits span 0..65535, and over 32767.5 less 1 gives -1..1 before scaling by
            // amount.
            return ((hash & 0xFFFFu) / 32767.5f - 1f) * amount;
        }
    }
}

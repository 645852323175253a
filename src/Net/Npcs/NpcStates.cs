namespace Net.Npcs
{
    using Net.Wire;
    using UnityEngine;
    using Bodies;

    /// <summary>An NPC's weapon state as it travels: what is in the hand, how it is held and which swing it is on.</summary>
    public struct NpcWeapon
    {
        /// <summary>The attack sequence is seven bits and wraps at 128.</summary>
        public const int SeqBits = 7;
        /// <summary>
        /// The mask is 127, and sequences past it wrap, so 130 travels as 2.
        /// </summary>
        public const int SeqMask = (1 << SeqBits) - 1;

        /// <summary>The windup travels in 63 steps from 0 to 1.</summary>
        public const int WindupSteps = 63;

        /// <summary>The bow draw travels in 15 steps from 0 to 1.</summary>
        public const int BowSteps = 15;

        public int AttackSeq;
        public int Strike;
        public int Lane;
        public int Grip;
        public float Windup;
        public bool Drawn;
        public bool SidePositive;
        public float Bow;

        /// <summary>Packs into 30 bits of the state's <see cref="EntityState.Weapon"/> word.</summary>
        public uint Pack()
        {
            // The layout is sequence in bits 0-6, strike in 7-11 clamped to 0..31, lane in 12-14,
            // grip in 16-17 clamped to 0..3, windup in 18-23, drawn in 24, side in 25 and bow in
            // 26-29. Bits 15, 30 and 31 stay zero.
            return (uint)(AttackSeq & SeqMask
                | ((System.Math.Max(0, System.Math.Min(31, Strike)) & 31) << 7)
                | ((Quant.Lane(Lane) & 7u) << 12)
                | ((uint)((System.Math.Max(0, System.Math.Min(3, Grip)) & 3) << 16))
                | (Steps(Windup, WindupSteps) << 18)
                | ((uint)(Drawn ? 1 : 0) << 24)
                | ((uint)(SidePositive ? 1 : 0) << 25)
                | (Steps(Bow, BowSteps) << 26));
        }

        /// <summary>Reads the word back.</summary>
        public static NpcWeapon Unpack(uint w)
        {
            // Windup takes six bits over 63 steps and the bow four bits over 15. Fields were
            // clamped or masked when packed, so any word reads.
            return new NpcWeapon
            {
                AttackSeq = (int)(w & SeqMask),
                Strike = (int)((w >> 7) & 31),
                Lane = Quant.Lane((byte)((w >> 12) & 7)),
                Grip = (int)((w >> 16) & 3),
                Windup = ((w & 0xFC0000u) >> 18) / (float)WindupSteps,
                Drawn = ((w >> 24) & 1) != 0,
                SidePositive = ((w >> 25) & 1) != 0,
                Bow = ((w >> 26) & 15) / (float)BowSteps,
            };
        }

        private static uint Steps(float v01, int most)
        {
            // NaN fails the comparison and packs as zero, like anything not above zero.
            if (!(v01 > 0f)) { return 0; }
            if (v01 >= 1f) { return (uint)most; }
            // This rounds half up. A windup of 0.5 gives floor(31.5 + 0.5) = 32, which reads back
            // as 32/63 ≈ 0.508.
            return (uint)System.Math.Floor(v01 * most + .5f);
        }
    }

    /// <summary>What an NPC is up to as it travels: the state its mind is in, how far along it is and whether someone is talking to it.</summary>
    public struct NpcMind
    {
        public int State;
        public int Rung;
        public bool Edgy;
        public bool Talking;

        /// <summary>Packs into the 10 bits of the state's brain word.</summary>
        public ushort Pack() => (ushort)(State & 31 | ((Rung & 7) << 5) | ((Edgy ? 1 : 0) << 8) | ((Talking ? 1 : 0) << 9));

        /// <summary>
        /// State has five bits and Rung three, so larger values wrap when packed, and a State of 33
        /// reads back as 1.
        /// </summary>
        public static NpcMind Unpack(ushort b) => new NpcMind { State = b & 31, Rung = (b >> 5) & 7, Edgy = ((b >> 8) & 1) != 0, Talking = ((b >> 9) & 1) != 0 };
    }

    /// <summary>An NPC's whole pose: where it is and what it is doing, what its mind is at and what its body shows. Both ends of the wire read and write it.</summary>
    public struct NpcPose
    {
        public Vector2 Position;
        public Vector2 Velocity;

        /// <summary>The body's own movement input.</summary>
        public Vector2 Move;

        /// <summary>The point the NPC aims at in the world.</summary>
        public Vector2 AimPoint;

        /// <summary>Unit vector of where the NPC's head faces.</summary>
        public Vector2 Look;

        public ushort Flags;
        public int Lane;
        public int Grip;

        /// <summary>The side its guard is held on.</summary>
        public int GuardWay;

        public NpcWeapon Weapon;
        public NpcMind Mind;

        /// <summary>The foe's network id, zero when there is none.</summary>
        public uint Target;

        /// <summary>The standing height, in world units.</summary>
        public float StandingHeight;

        /// <summary>High while it is vaulting, with <see cref="VaultWay"/> the direction.</summary>
        public bool Vaulting;
        public Vector2 VaultWay;

        /// <summary>What it carries, as one byte.</summary>
        public byte Carried;

        /// <summary>The Chair or Stool it is sitting on, by its network key: zero while it walks about.</summary>
        public uint Spot;

        /// <summary>
        /// This is true when any bit of the mask is set.
        /// </summary>
        public bool Has(ushort flag) => (Flags & flag) != 0;
    }

    /// <summary>Writes an <see cref="NpcPose"/> into an entity record and reads it back.</summary>
    public static class NpcStates
    {
        /// <summary>Heights travel in sixteenths of a unit, in one byte.</summary>
        private const int HeightPerUnit = 16;

        /// <summary>How far ahead of an NPC its aim is carried before quantising.</summary>
        public const float AimReach = 15.75f;

        /// <summary>Writes the pose over a record.</summary>
        public static void Write(in NpcPose p, ref EntityState s)
        {
            s.Position = Finite(p.Position);
            s.Velocity = Finite(p.Velocity);
            s.Move = Quant.Move(Clamp1(Finite(p.Move)));

            Vector2 toward = Finite(p.AimPoint) - Finite(p.Position);
            float reach = toward.magnitude;
            // A reach of 1e-4 or less writes 0, which Read takes as no aim. Longer aims keep their
            // direction with the reach capped, so an aim 20 units off reads back about 15.75 away.
            s.Aim = reach > 1e-4f ? Quant.Aim(toward / reach, System.Math.Min(reach, AimReach)) : (ushort)0;

            Vector2 look = Finite(p.Look);
            // A zero look is written as 0 instead of being given to Angle8.
            s.Look = look.x == 0f && look.y == 0f ? (byte)0 : Quant.Angle8(look);

            // Bits 0-12 and 14 come from the pose, bit 15 keeps what the record had, and bit 13 is
            // cleared. Read drops both.
            s.Flags = (ushort)((s.Flags & 0x8000) | (p.Flags & 0x5FFF));
            s.Stance = EntityState.PackStance(p.Lane, p.Grip, p.GuardWay);
            s.Weapon = p.Weapon.Pack();
            s.Brain = p.Mind.Pack();
            s.Ref1 = p.Target;
            s.Ref2 = p.Spot;
            // NPC records carry no presses. This and SampleDt below are zeroed so nothing is left
            // over in the record being written over.
            s.Presses = 0;

            // The aux word holds the standing height in sixteenths in its low byte, the vault in the next byte and what it carries above that.
            s.Aux = (uint)System.Math.Min(0xFF, System.Math.Floor(System.Math.Max(0f, Finite(p.StandingHeight)) * HeightPerUnit + .5));
            if (p.Vaulting) { s.Aux |= (uint)PlayerStates.Vault(p.VaultWay) << 8; }
            // HeightPerUnit is 16, so the carried byte sits in bits 16-23, where Read takes it
            // back.
            s.Aux |= (uint)p.Carried << HeightPerUnit;
            s.SampleDt = 0;
        }

        /// <summary>Reads the pose back.</summary>
        public static NpcPose Read(in EntityState s)
        {
            var p = new NpcPose
            {
                Position = s.Position,
                Velocity = s.Velocity,
                Move = Quant.Move(s.Move),
                Look = Quant.Angle8(s.Look),
                Flags = (ushort)(s.Flags & 0x5FFF),
                Lane = EntityState.LaneOf(s.Stance),
                Grip = EntityState.GripOf(s.Stance),
                GuardWay = EntityState.GuardOf(s.Stance),
                Weapon = NpcWeapon.Unpack(s.Weapon),
                Mind = NpcMind.Unpack(s.Brain),
                Target = s.Ref1,
                Spot = s.Ref2,
                StandingHeight = (s.Aux & 0xFF) / (float)HeightPerUnit,
                Carried = (byte)((s.Aux >> HeightPerUnit) & 0xFF),
            };
            p.Vaulting = PlayerStates.Vaulted((byte)((s.Aux >> 8) & 0xFF), out p.VaultWay);
            if (s.Aim != 0)
            {
                Quant.Aim(s.Aim, out Vector2 dir, out float reach);
                p.AimPoint = p.Position + dir * reach;
            }
            else
            {
                // With no aim, the aim point is one look vector ahead of the position.
                p.AimPoint = p.Position + p.Look;
            }
            return p;
        }

        private static Vector2 Clamp1(Vector2 v) => new Vector2(System.Math.Max(-1f, System.Math.Min(1f, v.x)), System.Math.Max(-1f, System.Math.Min(1f, v.y)));

        private static Vector2 Finite(Vector2 v) => new Vector2(Finite(v.x), Finite(v.y));

        private static float Finite(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
    }

    /// <summary>A peer's read of a remote body's last swing, kept per NPC since several bots can swing at once.</summary>
    public sealed class SwingReplay
    {
        private bool _seen;
        private int _seq;

        public int Swings { get; private set; }

        /// <summary>Unpacks <paramref name="word"/> and says whether it carries a swing that has not played yet. The first word is only ever an initialisation.</summary>
        public bool Next(uint word, out NpcWeapon swing)
        {
            swing = NpcWeapon.Unpack(word);
            // The first word only sets the baseline, and a swing in it is never played.
            if (!_seen) { _seen = true; _seq = swing.AttackSeq; return false; }
            // Any change of sequence counts as one swing, however many passed between words. A
            // step from 127 to 0 counts as well.
            if (swing.AttackSeq == _seq) { return false; }
            _seq = swing.AttackSeq;
            Swings++;
            return true;
        }

        /// <summary>
        /// After a reset, the next word seeds the baseline again.
        /// </summary>
        public void Reset() { _seen = false; _seq = 0; }
    }
}

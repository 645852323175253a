using System;
using Net.Wire;
using UnityEngine;

namespace Net.Npcs
{
    /// <summary>
    /// Where a horse is, how it moves and which way it faces, its gait,
    /// whether it is down or dead, and who rides and who leads it.
    /// </summary>
    public struct HorsePose
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public float Heading;
        public byte Gait;
        public ushort Flags;
        public uint Rider;
        public uint Leader;

        /// <summary>
        /// True when any bit of flag is set.
        /// </summary>
        public bool Has(ushort flag)
        {
            return (Flags & flag) != 0;
        }
    }

    /// <summary>
    /// What a horse is told each update: its pose packed into the entity
    /// state, with the blob flag the state already carries kept.
    /// </summary>
    public static class HorseStates
    {
        public static void Write(in HorsePose p, ref EntityState s)
        {
            // NaN and infinity become 0, so neither goes on the wire.
            s.Position = Finite(p.Position);
            s.Velocity = Finite(p.Velocity);
            // The heading travels in one byte, so a copy has at most 256 distinct headings.
            s.Look = AnimalStates.YawByte(p.Heading);
            s.Aux = p.Gait;
            // Bit 15, the blob flag, is kept from the existing state. Only the four horse flag
            // bits are added, and bits 4 to 14 end up clear. With s.Flags = 0x8003 and p.Flags =
            // 0x0014, the result is 0x8004.
            s.Flags = (ushort)((s.Flags & 0x8000) | (p.Flags & 0x000F));
            s.Ref1 = p.Rider;
            s.Ref2 = p.Leader;
        }

        public static HorsePose Read(in EntityState s)
        {
            return new HorsePose
            {
                Position = s.Position,
                Velocity = s.Velocity,
                Heading = AnimalStates.YawOf(s.Look),
                Gait = (byte)(s.Aux & 0xFF),
                Flags = (ushort)(s.Flags & 0x000F),
                Rider = s.Ref1,
                Leader = s.Ref2,
            };
        }

        static Vector2 Finite(Vector2 v)
        {
            return new Vector2(Finite(v.x), Finite(v.y));
        }

        static float Finite(float v)
        {
            return float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
        }
    }

    /// <summary>
    /// What a computer built a horse from, when it asked the host to.
    ///
    /// The look travels as JSON. Over the top it is not put on the wire at
    /// all, and the horse arrives as its prefab is.
    /// </summary>
    public struct HorseSpawn
    {
        /// <summary>
        /// Cap used both when writing and when reading the look string.
        /// </summary>
        public const int MostLook = 4096;

        public string LookJson;
        public float Facing;
        public float Wander;
        public uint Record;

        public void Write(BitWriter w)
        {
            w.Str16(LookJson ?? "", MostLook);
            w.F32(Finite(Facing));
            // Wander is never negative, and Read applies the same clamp.
            w.F32(Math.Max(0f, Finite(Wander)));
            w.VarU(Record);
        }

        public static HorseSpawn Read(ref BitReader r)
        {
            return new HorseSpawn
            {
                LookJson = r.Str16(MostLook),
                Facing = Finite(r.F32()),
                Wander = Math.Max(0f, Finite(r.F32())),
                Record = r.VarU(),
            };
        }

        static float Finite(float v)
        {
            return float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
        }
    }
}

/*
 * Converts a PlayerPose to the fixed fields of an EntityState and back. Flags hold pose bits 0–14,
 * and Write keeps bit 15. Aux holds the standing height in its low byte and, above that, one
 * direction byte shared by the roll way, a vault or a carried value. Its top 16 bits carry half of
 * the off-hand weapon word, with the other half in Brain. Non-finite inputs become zero before
 * quantizing.
 */
using System;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Bodies
{
    public static class PlayerStates
    {
        /// <summary>
        /// Longest aim distance stored; farther aim points are pulled in to it.
        /// </summary>
        public const float AimReach = 15.75f;

        // Height in sixteenths of a unit.
        public const int HeightPerUnit = 16;

        // The top bit of the vault byte.
        private const byte VaultBit = 128;

        public static uint OffWeapon(in EntityState s) => s.Brain | (s.Aux & 0xFFFF0000u);

        /// <summary>
        /// Write replaces all of Aux and so clears its high half; this must run after Write, as
        /// PlayerAdapter.Vitals does.
        /// </summary>
        public static void WriteOffWeapon(ref EntityState s, uint word)
        {
            s.Brain = (ushort)word;
            s.Aux = (s.Aux & 0x0000FFFFu) | (word & 0xFFFF0000u);
        }

        public static ushort FlagsOf(in PlayerPose p)
        {
            ushort f = 0;
            if (p.Sprint) f |= 1;
            if (p.Crouch) f |= 1 << 1;
            if (p.Block) f |= 1 << 2;
            if (p.AttackHeld) f |= 1 << 3;
            if (p.OffHeld) f |= 1 << 4;
            if (p.AltHeld) f |= 1 << 5;
            if (p.Combat) f |= 1 << 14;
            if (p.Visor) f |= 1 << 6;
            if (p.Rolling) f |= 1 << 7;
            if (p.Down) f |= 1 << 8;
            if (p.Dead) f |= 1 << 9;
            if (p.Mounted) f |= 1 << 10;
            if (p.Drawn) f |= 1 << 11;
            if (p.Sitting) f |= 1 << 12;
            if (p.InBoard) f |= 1 << 13;
            return f;
        }

        public static void Write(in PlayerPose p, ref EntityState s)
        {
            s.Position = Finite(p.Position);
            s.Velocity = Finite(p.Velocity);
            s.Move = Quant.Move(Clamp1(Finite(p.Move)));

            Vector2 toward = Finite(p.AimPoint) - Finite(p.Position);
            float dist = toward.magnitude;
            // An aim point on the body itself stores 0.
            s.Aim = dist > 0.0001f ? Quant.Aim(toward / dist, Mathf.Min(dist, AimReach)) : (ushort)0;

            // Bit 15 of the existing flags survives, and all other bits come from the pose.
            s.Flags = (ushort)((s.Flags & 0x8000) | FlagsOf(in p));
            s.Stance = EntityState.PackStance(p.Lane, p.Grip, p.GuardWay);
            s.Presses = p.Presses;
            s.Ref1 = p.AimTarget;
            s.Ref2 = p.FaceLock;
            s.Aux = Aux(p.StandingHeight,
                p.Rolling ? p.RollWay : Vector2.zero,
                p.Rolling ? (byte)0 : p.Vaulting ? Vault(p.VaultWay) : p.Carried);
        }

        public static PlayerPose Read(in EntityState s)
        {
            PlayerPose p = new PlayerPose
            {
                Position = s.Position,
                Velocity = s.Velocity,
                Move = Quant.Move(s.Move),
                Lane = EntityState.LaneOf(s.Stance),
                Grip = EntityState.GripOf(s.Stance),
                GuardWay = EntityState.GuardOf(s.Stance),
                Presses = s.Presses,
                AimTarget = s.Ref1,
                FaceLock = s.Ref2,
            };

            Quant.Aim(s.Aim, out Vector2 toward, out float dist);
            p.AimPoint = p.Position + toward * dist;

            ushort f = s.Flags;
            p.Sprint = (f & 1) != 0;
            p.Crouch = (f & (1 << 1)) != 0;
            p.Block = (f & (1 << 2)) != 0;
            p.AttackHeld = (f & (1 << 3)) != 0;
            p.OffHeld = (f & (1 << 4)) != 0;
            p.AltHeld = (f & (1 << 5)) != 0;
            p.Combat = (f & (1 << 14)) != 0;
            p.Visor = (f & (1 << 6)) != 0;
            p.Rolling = (f & (1 << 7)) != 0;
            p.Down = (f & (1 << 8)) != 0;
            p.Dead = (f & (1 << 9)) != 0;
            p.Mounted = (f & (1 << 10)) != 0;
            p.Drawn = (f & (1 << 11)) != 0;
            p.Sitting = (f & (1 << 12)) != 0;
            p.InBoard = (f & (1 << 13)) != 0;

            // For example, 29 in the low byte reads as 29/16 = 1.8125 units.
            p.StandingHeight = (s.Aux & 0xFFu) / (float)HeightPerUnit;
            byte dir = (byte)((s.Aux >> 8) & 0xFFu);
            p.RollWay = p.Rolling ? Quant.Angle8(dir) : Vector2.zero;
            // The vault bit counts only when the body is not rolling. Its 7-bit way is doubled
            // back to an 8-bit angle.
            p.Vaulting = !p.Rolling && (dir & VaultBit) != 0;
            p.VaultWay = p.Vaulting ? Quant.Angle8((byte)((dir & 0x7F) << 1)) : Vector2.zero;
            p.Carried = p.Rolling || p.Vaulting ? (byte)0 : dir;
            return p;
        }

        // One byte for a vault: the top bit, then the way in 128ths of the lap.
        public static byte Vault(Vector2 way) => (byte)(VaultBit | Steps128(Finite(way)));

        public static bool Vaulted(byte b, out Vector2 way)
        {
            bool go = (b & VaultBit) != 0;
            way = go ? Quant.Angle8((byte)((b & 0x7F) << 1)) : Vector2.zero;
            return go;
        }

        /// <summary>
        /// Rounds a direction to 128 steps from east; (0,1) gives 0.25·128 = 32, and the vault byte
        /// 160.
        /// </summary>
        private static int Steps128(Vector2 way)
        {
            if (way.x == 0f && way.y == 0f) return 0;
            double a = Math.Atan2(way.y, way.x) / (2.0 * Math.PI);
            if (a < 0) a += 1;
            return (int)Math.Floor(a * 128.0 + 0.5) & 0x7F;
        }

        public static uint Aux(float standingHeight, Vector2 rollWay, byte carried = 0)
        {
            // Height is rounded to sixteenths and capped at 255, about 15.94 units; 1.8 becomes
            // 28.8 and then 29.
            double h = Math.Floor(Math.Max(0f, Finite(standingHeight)) * HeightPerUnit + 0.5);
            uint height = (uint)Math.Min(255.0, h);

            uint dir = rollWay.x == 0f && rollWay.y == 0f ? carried : Quant.Angle8(Finite(rollWay));
            return height | (dir << 8);
        }

        // The eight sectors of the lap, from the way a body guards or faces: a
        // whole number, so it can sit inside the stance word and be played back
        // exactly. Sector 0 is east.
        public static int GuardWay(Vector2 guard)
        {
            if (guard.x == 0f && guard.y == 0f) return 0;
            double a = Math.Atan2(guard.y, guard.x) / (2.0 * Math.PI);
            if (a < 0) a += 1;
            // Facing (0,−1) gives 0.75·8 = 6. A value rounding up to 8 wraps to 0.
            int s = (int)Math.Floor(a * 8 + 0.5);
            return s >= 8 ? s - 8 : s;
        }

        public static Vector2 GuardVector(int way)
        {
            // Only the low three bits are used, so any int maps to a sector.
            double a = (way & 7) * (2.0 * Math.PI / 8);
            return new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
        }

        public static void MergeWorld(ref EntityState owner, ushort worldFlags)
        {
            // World bits 8, 9, 10, 12 and 13 replace the owner's; the owner keeps bits 0–7, 11, 14
            // and 15.
            owner.Flags = (ushort)((owner.Flags & 0xC8FF) | (worldFlags & 0x3700));
        }

        private static Vector2 Clamp1(Vector2 v) => new Vector2(Math.Max(-1f, Math.Min(1f, v.x)), Math.Max(-1f, Math.Min(1f, v.y)));

        private static Vector2 Finite(Vector2 v) => new Vector2(Finite(v.x), Finite(v.y));

        private static float Finite(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
    }
}

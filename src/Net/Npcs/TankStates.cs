using System.Collections.Generic;
using Net.Wire;
using UnityEngine;
using World;

namespace Net.Npcs
{
    /// <summary>
    /// A tank's move and where its guns point: heading and speed in <see cref="EntityState.Aux"/>,
    /// and one byte per gun in <see cref="EntityState.Weapon"/>, with a fifth gun in the top byte
    /// of <see cref="EntityState.Aux"/>.
    /// </summary>
    public static class TankStates
    {
        /// <summary>Flag set while the tank is manned.</summary>
        public const ushort Manned = 0x0001;

        /// <summary>Heading and speed, and every gun's aim.</summary>
        public static void Write(Tank tank, ref EntityState s)
        {
            float rad = tank.Heading;
            // The velocity follows Heading in radians, with its vertical part scaled by 0.4. Aux
            // below carries facing in degrees.
            Vector2 dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad) * 0.4f);
            s.Position = tank.transform.position;
            s.Velocity = dir * tank.Speed;
            // Degrees, wrapped to 0..360 and packed into 16 bits: 90 gives 16384, and -90 packs as
            // 270.
            uint heading = (uint)(Mathf.RoundToInt(Mathf.Repeat(tank.facing, 360f) / 360f * 65535f) & 65535);
            // Speed in fortieths, as a signed byte: 1.5 gives 60, and the limit is about ±3.175.
            // -1 gives -40, stored as 0xD8.
            uint speed = (uint)((sbyte)Mathf.Clamp(Mathf.RoundToInt(tank.Speed * 40f), -127, 127) & 255);
            IReadOnlyList<TankGun> guns = tank.Guns;
            // Aux holds the heading in bits 0-15, the speed in 16-23 and the fifth gun in 24-31.
            // Guns past the fifth are not written.
            s.Aux = heading | (speed << 16) | ((guns.Count > 4 ? Lay(guns[4]) : 0u) << 24);
            uint packed = 0;
            for (int g = 0; g < 4 && g < guns.Count; g++)
            {
                packed |= Lay(guns[g]) << (8 * g);
            }
            s.Weapon = packed;
            // Keeps bit 0x8000 from the earlier flags and replaces every other bit.
            s.Flags = (ushort)((s.Flags & 0x8000) | (tank.Manned ? Manned : 0));
        }

        /// <summary>
        /// Read back the facing in degrees, the speed, and each gun's aim as its rest plus the
        /// sent offset.
        /// </summary>
        public static void Read(in EntityState s, int gunCount, Tank tank, out float facing, out float speed, float[] aims)
        {
            // 16384 reads back as about 90.001 degrees.
            facing = (s.Aux & 65535u) / 65535f * 360f;
            speed = (sbyte)((s.Aux >> 16) & 255) / 40f;
            for (int g = 0; g < gunCount && g < aims.Length; g++)
            {
                uint v = g < 4 ? (s.Weapon >> (8 * g)) & 255u : (s.Aux >> 24) & 255u;
                // tank.Guns must hold at least as many guns as are read here. The sbyte cast
                // restores the sign of the offset.
                aims[g] = tank.Guns[g].data.rest + (sbyte)v;
            }
        }

        /// <summary>Angle from a gun's rest, in whole degrees, clamped to a signed byte.</summary>
        private static uint Lay(TankGun gun)
        {
            float off = Mathf.DeltaAngle(gun.data.rest, gun.Bearing);
            // DeltaAngle gives -180..180, clamped to ±127: rest 0 and bearing 200 give -160, sent
            // as -127.
            return (uint)((sbyte)Mathf.Clamp(Mathf.RoundToInt(off), -127, 127) & 255);
        }
    }
}

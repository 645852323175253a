using Net.Wire;
using UnityEngine;

namespace Firearms
{
    /// <summary>
    /// Where a round landed and what it struck, as the owner says, so everyone
    /// plays the same impact.
    /// </summary>
    public struct GunImpact
    {
        /// <summary>The sound value meaning no impact sound.</summary>
        public const byte Unheard = 255;

        private const byte MostMaterial = 3;

        /// <summary>The gun that fired.</summary>
        public uint Token;

        /// <summary>Which round of that gun it was.</summary>
        public uint Sequence;

        /// <summary>Where the round landed.</summary>
        public Vector2 Point;

        /// <summary>How high above the ground it landed.</summary>
        public float Height;

        public ImpactKind Kind;

        /// <summary>What it struck.</summary>
        public byte Material;

        /// <summary>The material whose sound plays, or <see cref="Unheard"/>.</summary>
        public byte Sound;

        /// <summary>Which way the round was travelling, sent as one byte of angle.</summary>
        public Vector2 Travel;

        /// <summary>
        /// Field order is the wire format and must match Read.
        /// </summary>
        public void Write(BitWriter w)
        {
            w.U32(Token);
            w.U32(Sequence);
            w.F32(Point.x);
            w.F32(Point.y);
            // Height goes as a half float, so it keeps less precision than the full floats of the
            // point.
            w.F16(Height);
            w.U8((byte)Kind);
            w.U8(Material);
            w.U8(Sound);
            var course = Travel.sqrMagnitude > 1e-8f ? Mathf.Atan2(Travel.y, Travel.x) * Mathf.Rad2Deg : 0f;
            // Travel goes as 256 steps of about 1.4 degrees, where 360 rounds to 256 and wraps to
            // 0. A heading of 90 degrees sends 64. A zero travel sends 0 and reads back as (1, 0).
            w.U8((byte)(Mathf.RoundToInt(Mathf.Repeat(course, 360f) * 256f / 360f) & 0xFF));
        }

        public static GunImpact Read(ref BitReader r)
        {
            var impact = new GunImpact
            {
                Token = r.U32(), Sequence = r.U32(), Point = new Vector2(r.F32(), r.F32()), Height = r.F16(), Kind = (ImpactKind)r.U8(),
                Material = r.U8(), Sound = r.U8()
            };
            var way = r.U8() * 360f / 256f * Mathf.Deg2Rad;
            // Read back as a unit vector, whatever its length when sent.
            impact.Travel = new Vector2(Mathf.Cos(way), Mathf.Sin(way));
            // Kinds past Player, materials past 3, and sounds past 3 other than Unheard are
            // rejected.
            if (float.IsNaN(impact.Point.x) || float.IsInfinity(impact.Point.x) || float.IsNaN(impact.Point.y) || float.IsInfinity(impact.Point.y) ||
                float.IsNaN(impact.Height) || float.IsInfinity(impact.Height) || (byte)impact.Kind > (byte)ImpactKind.Player || impact.Material > MostMaterial ||
                impact.Sound > MostMaterial && impact.Sound != Unheard)
                throw new WireException("Invalid bullet impact");
            return impact;
        }
    }
}

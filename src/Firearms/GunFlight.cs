using System;
using Net.Wire;
using UnityEngine;

namespace Firearms
{
    /// <summary>
    /// A bullet's flight as sent over the wire: where it is on the ground, how
    /// fast it moves, how high it is and how fast it is dropping.
    /// </summary>
    public struct GunFlight
    {
        /// <summary>Where the round is right now, on the ground.</summary>
        public Vector2 Ground;

        /// <summary>Where it is heading, at this speed.</summary>
        public Vector2 Velocity;

        public float Height;

        /// <summary>How fast the round is dropping now.</summary>
        public float Vertical;

        /// <summary>
        /// Height goes between ground and velocity, not in field order, and Read must keep this
        /// order.
        /// </summary>
        public void Write(BitWriter w)
        {
            w.F32(Ground.x);
            w.F32(Ground.y);
            w.F32(Height);
            w.F32(Velocity.x);
            w.F32(Velocity.y);
            w.F32(Vertical);
        }

        public static GunFlight Read(ref BitReader r)
        {
            var flight = new GunFlight { Ground = new Vector2(r.F32(), r.F32()), Height = r.F32(), Velocity = new Vector2(r.F32(), r.F32()), Vertical = r.F32() };
            // Speed is capped at 2000 by comparing squared values, with no square root. Drop speed
            // is capped at 2000 either way.
            if (!Finite(flight.Ground.x) || !Finite(flight.Ground.y) || !Finite(flight.Height) || !Finite(flight.Velocity.x) || !Finite(flight.Velocity.y) ||
                !Finite(flight.Vertical) || flight.Velocity.sqrMagnitude > 2000f * 2000f || Math.Abs(flight.Vertical) > 2000f)
                throw new WireException("Invalid bullet flight");
            return flight;
        }

        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
    }
}

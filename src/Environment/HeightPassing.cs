/*
 * Keeps the colliders of nearby characters from hitting each other while their standing heights
 * differ by more than Apart, then restores collision once they are level again. Tick throttles
 * itself to every Every seconds. On each run it first releases pairs that are level again or
 * destroyed, then records new close pairs at differing heights. Passing holds every pair whose
 * collisions are currently ignored. A pair that drifts apart but stays at different heights stays
 * in Passing until it is level again or one side is gone.
 */
using System.Collections.Generic;
using Player;
using UnityEngine;
namespace Environment
{
    /// <summary>
    /// Lets characters standing at clearly different heights pass through
    /// each other, and makes them collide again once they are level.
    /// </summary>
    public static class HeightPassing
    {
        private const float Apart = 0.8f;
        private const float Near = 2.5f;
        private const float Every = 0.2f;
        private sealed class Pair { public Character a, b; }

        private static readonly System.Collections.Generic.Dictionary<long, Pair> Passing
            = new System.Collections.Generic.Dictionary<long, Pair>();
        private static readonly System.Collections.Generic.List<long> Done = new System.Collections.Generic.List<long>();
        private static readonly System.Collections.Generic.List<Collider2D> A = new List<Collider2D>();
        private static readonly System.Collections.Generic.List<Collider2D> B = new List<Collider2D>();
        private static float _next;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Clears state left from an earlier play session, which is kept when domain reload is
            // off.
            Passing.Clear();
            _next = 0f;
        }

        private static long KeyOf(Character a, Character b)
        {
            long x = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(a);
            long y = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(b);
            // The smaller identity hash goes in the high 32 bits, so (a, b) and (b, a) give the
            // same key. The uint cast keeps a negative low half from filling the high bits with
            // sign.
            return x < y ? (x << 32) | (uint)y : (y << 32) | (uint)x;
        }

        /// <summary>
        /// Every fifth of a second: pairs that are level again collide once
        /// more, and nearby pairs at different heights stop colliding.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < _next)
                return;
            _next = Time.time + Every;
            var all = Character.All;

            Done.Clear();
            foreach (var p in Passing)
            {
                var pair = p.Value;
                // A destroyed member only removes the pair from the set, and no collision call is
                // made for it.
                if (pair.a == null || pair.b == null)
                    Done.Add(p.Key);
                else if (Mathf.Abs(pair.a.standingHeight - pair.b.standingHeight) <= Apart)
                {
                    Set(pair.a, pair.b, false);
                    Done.Add(p.Key);
                }
            }
            foreach (var k in Done)
                Passing.Remove(k);

            for (int i = 0; i < all.Count; i++)
            {
                var a = all[i];
                if (a == null || a.rb == null) continue;
                var pa = a.rb.position;
                for (int j = i + 1; j < all.Count; j++)
                {
                    var b = all[j];
                    // Two PlayerMovement characters are never paired. Only pairs within Near of
                    // each other and more than Apart in height qualify.
                    if (b == null || b.rb == null || (a is Player.PlayerMovement && b is Player.PlayerMovement)
                        || Mathf.Abs(a.standingHeight - b.standingHeight) <= Apart
                        || (b.rb.position - pa).sqrMagnitude > Near * Near)
                        continue;
                    var key = KeyOf(a, b);
                    // TryAdd skips a pair that is already passing, so IgnoreCollision runs once
                    // per pair rather than on every tick.
                    if (Passing.TryAdd(key, new Pair { a = a, b = b }))
                        Set(a, b, true);
                }
            }
        }

        private static void Set(Character a, Character b, bool through)
        {
            a.GetComponents(A);
            b.GetComponents(B);
            foreach (var x in A)
            {
                // Triggers are left alone, so only solid contact between the two is switched.
                if (x == null || x.isTrigger) continue;
                foreach (var y in B)
                {
                    if (y != null && !y.isTrigger)
                        Physics2D.IgnoreCollision(x, y, through);
                }
            }
            A.Clear();
            B.Clear();
        }
    }
}

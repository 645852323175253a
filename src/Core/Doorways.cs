using System;
using System.Collections.Generic;
using UnityEngine;

namespace Core
{
    /// <summary>Every doorway from one part of the world to another, for walking, path
    /// straightening and steering to ask about.</summary>
    public static class Doorways
    {
        const float Lined = 0.3f;        // keep this far off a doorway's face
        const float EaseOff = 0.45f;
        /// <summary>
        /// Used three ways: as the widest gap beside a jamb that is eased, as the least heading
        /// into the face that counts, and as the widening of a doorway in Straighten.
        /// </summary>
        const float EaseBeside = 0.4f;
        const float EaseTurn = 0.85f;
        /// <summary>
        /// Taken off each side of the opening, so a walker counts as in it only once their edge
        /// clears the jamb.
        /// </summary>
        const float Body = 0.14f;

        static readonly List<Way> Items = new List<Way>();

        public sealed class Way
        {
            /// <summary>
            /// Straighten and the corner test use faces as given, so their distances are in world
            /// units only when faces has unit length.
            /// </summary>
            public Vector2 a, b, faces;
            /// <summary>Not to be crossed right now.</summary>
            public System.Func<bool> shut;
            public UnityEngine.Object owner;
            public bool lockable;
            /// <summary>Whether anything still holds it shut. Null means the door never had a lock.</summary>
            public System.Func<bool> locked;
            /// <summary>Locks it again.</summary>
            public System.Action relock;
            public System.Func<bool> boarded, keyed, excused;

            public Vector2 Middle => (a + b) * 0.5f;
            /// <summary>A point just inside, on the side away from <see cref="faces"/>.</summary>
            public Vector2 Inside => Middle - faces * 1.2f;
            /// <summary>
            /// A missing keyed counts as not keyed, and a missing excused as not excused.
            /// </summary>
            public bool Forced => lockable && locked != null && !locked() && (keyed == null || !keyed());
            public bool LeftOpen =>
                lockable && locked != null && !locked() && keyed != null && keyed() && (excused == null || !excused());
            /// <summary>Held shut by a lock or a board.</summary>
            public bool Barred => (locked != null && locked()) || Boarded;
            public bool Boarded => boarded != null && boarded();
            public float Half => Vector2.Distance(a, b) * 0.5f;

            public float noticedAt = -1000f;
        }

        public static void Add(Way way)
        {
            // Null, and a second add of the same one, are ignored.
            if (way != null && !Items.Contains(way)) Items.Add(way);
        }
        public static void Remove(Way way)
        {
            Items.Remove(way);
        }

        /// <summary>Every one within reach, into the caller's list, which is cleared first.</summary>
        public static void Near(Vector2 at, float reach, List<Way> into)
        {
            into.Clear();
            for (var i = 0; i < Items.Count; i++)
            {
                // Measured to the middle, so the ends of a wide doorway can be within reach while
                // it is left out.
                if ((Items[i].Middle - at).sqrMagnitude <= reach * reach)
                    into.Add(Items[i]);
            }
        }

        /// <summary>Every barred one whose span overlaps an area.</summary>
        public static void BarredIn(Rect area, List<Way> into)
        {
            into.Clear();
            for (var i = 0; i < Items.Count; i++)
            {
                var way = Items[i];
                if (!way.Barred) continue;
                var box = new Rect(Mathf.Min(way.a.x, way.b.x), Mathf.Min(way.a.y, way.b.y),
                                   Mathf.Abs(way.a.x - way.b.x), Mathf.Abs(way.a.y - way.b.y));
                if (area.Overlaps(box)) into.Add(way);
            }
        }

        /// <summary>Whether a straight walk between two points would cross one that is shut right now.</summary>
        public static bool Blocks(Vector2 from, Vector2 to)
        {
            for (var i = 0; i < Items.Count; i++)
            {
                var way = Items[i];
                // A missing shut counts as open. shut is asked again on every call.
                if (way.shut != null && way.shut() && Crosses(from, to, way.a, way.b)) return true;
            }
            return false;
        }

        /// <summary>
        /// One list is reused by every call, so calls must not overlap.
        /// </summary>
        static readonly List<Vector3> Scratch = new List<Vector3>();

        /// <summary>Makes a corner path pass through doorways squarely: corners hugging a doorway are
        /// dropped, and a point on either side is put in where a leg crosses one. Returns the new count.</summary>
        public static int Straighten(ref Vector3[] corners, int count)
        {
            // With fewer than two corners there is no leg to check.
            if (Items.Count == 0 || count < 2) return count;
            var hits = false;
            // This pass only looks, so a path no doorway touches comes back as it was.
            for (var i = 0; i < Items.Count && !hits; i++)
            {
                var way = Items[i];
                for (var p = 0; p + 1 < count && !hits; p++)
                    hits = Crosses(corners[p], corners[p + 1], way.a, way.b) || Near(way, corners[p]);
            }
            if (!hits) return count;

            Scratch.Clear();
            // Inserted points all take the first corner's depth.
            var depth = corners[0].z;
            for (var i = 0; i < count; i++)
                if (i <= 0 || i >= count - 1 || !NearAny(corners[i])) Scratch.Add(corners[i]);
            for (var c = 0; c + 1 < Scratch.Count; c++)
            {
                var p = (Vector2)Scratch[c];
                var q = (Vector2)Scratch[c + 1];
                foreach (var way in Items)
                {
                    // Widened so a leg slipping just past a jamb is still routed through the
                    // opening.
                    if (!Crosses(p, q, way.a, way.b, way.Half + EaseBeside)) continue;
                    // Example: faces (0,1), middle at the origin and p at (0,-2) give side -1,
                    // near point (0,-0.3) and far point (0,0.3). Mathf.Sign of zero is 1.
                    var side = Mathf.Sign(Vector2.Dot(p - way.Middle, way.faces));
                    var FarSide = way.Middle - way.faces * (side * Lined);
                    var NearSide = way.Middle + way.faces * (side * Lined);
                    // The test is within 0.1 units, which is 0.01 squared.
                    if ((p - NearSide).sqrMagnitude < 0.01f || (q - FarSide).sqrMagnitude < 0.01f) continue;
                    Scratch.Insert(c + 1, new Vector3(NearSide.x, NearSide.y, depth));
                    Scratch.Insert(c + 2, new Vector3(FarSide.x, FarSide.y, depth));
                    c += 2;
                    break;
                }
            }
            // Room doubles when it grows. Through ref, the caller's array is replaced.
            if (Scratch.Count > corners.Length) corners = new Vector3[Scratch.Count * 2];
            for (var i = 0; i < Scratch.Count; i++) corners[i] = Scratch[i];
            return Scratch.Count;
        }

        /// <summary>Turns somebody's step away from a jamb they are heading into beside a doorway,
        /// so they come off it rather than along it.</summary>
        public static Vector2 Eased(Vector2 feet, Vector2 going)
        {
            var speed = going.magnitude;
            // Slower than 0.1, or with no doorways, the step is left as it is.
            if (speed < 0.1f || Items.Count == 0) return going;
            var wish = going / speed;
            for (var i = 0; i < Items.Count; i++)
            {
                var way = Items[i];
                var along = way.b - way.a;
                var width = along.magnitude;
                if (width < 0.001f) continue;
                along /= width;
                var out_ = way.faces.normalized;
                var from = feet - way.Middle;
                var deep = Vector2.Dot(from, out_);
                if (Mathf.Abs(deep) > EaseOff) continue;                 // wholly one side already
                // Counts only when heading toward the face from the side they are on, by at least
                // EaseBeside of the unit heading.
                if (Vector2.Dot(wish, out_) * -Mathf.Sign(deep) < EaseBeside) continue;  // not heading at it
                var beside = Vector2.Dot(from, along);
                // Example: a 1.2-wide doorway has Half 0.6, so skirt is 0.46.
                var skirt = Mathf.Max(0f, way.Half - Body);
                var gap = Mathf.Abs(beside) - skirt;
                if (gap <= 0f || gap > EaseBeside) continue;                 // in it, or not near enough yet
                // Example: gap 0.2 and deep 0.225 give 0.85 × 0.5 × 0.775, about 0.33, and the
                // push along is 1.5 times that.
                var ease = EaseTurn * (1f - gap / EaseBeside) * (1f - Mathf.Abs(deep) / EaseOff * 0.5f);
                // Subtracting along by the side's sign turns the step back toward the middle of
                // the opening. Only the first doorway that qualifies is used, and speed is kept.
                return (wish - along * (Mathf.Sign(beside) * ease * 1.5f)).normalized * speed;
            }
            return going;
        }

        static bool Near(Way way, Vector2 corner)
        {
            var along = way.b - way.a;
            var w = along.magnitude;
            if (w < 0.001f) return false;
            var de = corner - way.Middle;
            // Hugging means within Half + 0.25 along the opening and Lined + 0.05 off its face.
            return Mathf.Abs(Vector2.Dot(de, along / w)) < way.Half + 0.25f && Mathf.Abs(Vector2.Dot(de, way.faces)) < Lined + 0.05f;
        }

        static bool NearAny(Vector2 corner)
        {
            for (var i = 0; i < Items.Count; i++) if (Near(Items[i], corner)) return true;
            return false;
        }

        static bool Crosses(Vector2 p, Vector2 q, Vector2 a, Vector2 b)
        {
            // Not widened: exactly the doorway's own span.
            return Crosses(p, q, a, b, Vector2.Distance(a, b) * 0.5f);
        }

        /// <summary>Whether the segment p-q crosses the line through a and b within half of its middle.</summary>
        static bool Crosses(Vector2 p, Vector2 q, Vector2 a, Vector2 b, float half)
        {
            var along = b - a;
            var size = along.magnitude;
            if (size < 0.001f) return false;
            var shift = along / size;
            var across = new Vector2(-shift.y, shift.x);
            var middle = (a + b) * 0.5f;
            var kickback = Vector2.Dot(p - middle, across);
            var forward = Vector2.Dot(q - middle, across);
            // Both ends on one side, or at equal distance across, is no crossing. This also keeps
            // the division below off zero.
            if (kickback * forward > 0f || Mathf.Approximately(kickback, forward)) return false;
            // kickback / (kickback - forward) is how far along p-q the line is met. Example: -1
            // and 1 give halfway.
            var at = Vector2.Dot(p + (q - p) * (kickback / (kickback - forward)) - middle, shift);
            return Mathf.Abs(at) <= half;
        }
    }
}

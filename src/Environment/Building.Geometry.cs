using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Environment
{
    public partial class Building : MonoBehaviour
    {
        /// <summary>Whether a point, in pixels, is within its footprint.</summary>
        private bool Inside(float px, float py) => _base != null && _base.Inside(px, py);

        /// <summary>The nearest point of its outline to a point in pixels: how far off it is, how far round
        /// the outline, and the way the wall there faces.</summary>
        private void Nearest(float px, float py, out float away, out float along, out Vector2 faces)
        {
            if (_base == null)
            {
                away = float.MaxValue;
                along = 0f;
                faces = Vector2.down;
                return;
            }
            _base.Nearest(px, py, out away, out along, out faces);
        }

        /// <summary>Takes a made thing away: Destroy in play, DestroyImmediate outside it.</summary>
        private static void Kill(UnityEngine.Object thing)
        {
            if (thing == null) return;
            if (Application.isPlaying) Destroy(thing); else DestroyImmediate(thing);
        }

        /// <summary>Whether two outlines overlap: their boxes meet and a corner of one is inside the other or
        /// two of their edges cross.</summary>
        private static bool Overlap(Poly a, Poly b)
        {
            if (a == null || b == null || a.points.Count < 3 || b.points.Count < 3) return false;
            Vector2 aLow = a.points[0], aHigh = a.points[0], bLow = b.points[0], bHigh = b.points[0];
            foreach (Vector2 p in a.points) { aLow = Vector2.Min(aLow, p); aHigh = Vector2.Max(aHigh, p); }
            foreach (Vector2 p in b.points) { bLow = Vector2.Min(bLow, p); bHigh = Vector2.Max(bHigh, p); }
            if (aHigh.x < bLow.x || bHigh.x < aLow.x || aHigh.y < bLow.y || bHigh.y < aLow.y) return false;
            foreach (Vector2 p in a.points) if (b.Inside(p.x, p.y)) return true;
            foreach (Vector2 p in b.points) if (a.Inside(p.x, p.y)) return true;
            for (int i = 0; i < a.points.Count; i++)
            {
                Vector2 p = a.points[i], q = a.points[(i + 1) % a.points.Count];
                for (int j = 0; j < b.points.Count; j++)
                    if (Crosses(p, q, b.points[j], b.points[(j + 1) % b.points.Count])) return true;
            }
            return false;
        }

        private static bool Crosses(Vector2 p, Vector2 q, Vector2 r, Vector2 s)
        {
            float Side(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            float d1 = Side(r, s, p), d2 = Side(r, s, q), d3 = Side(p, q, r), d4 = Side(p, q, s);
            return (d1 > 0f) != (d2 > 0f) && (d3 > 0f) != (d4 > 0f);
        }

        /// <summary>The storey a body stands on: the highest whose floor is at or under its feet, within a
        /// little; -1 when it stands on none of them (under the ground floor of a raised building).</summary>
        public int LevelOf(Character who)
        {
            if (who == null) return -1;
            float height = who.standingHeight;
            int found = -1;
            float best = float.MinValue;
            foreach (Plan plan in _plans)
            {
                float floor = FloorWorld(plan.level);
                if (floor <= height + .12f && floor > best) { best = floor; found = plan.level; }
            }
            if (found < 0 && _plans.Count == 0 && height <= FloorWorld(0) + .12f) found = 0;
            return found;
        }
        /// <summary>Everything drawn for it goes: its pieces, what was made for them, and any child still
        /// named as one of its pieces.</summary>
        private void Clear()
        {
            foreach (GameObject piece in _pieces)
            {
                if (piece != null && piece.TryGetComponent<SpriteRenderer>(out var seen)) SeeThrough.Remove(seen);
                Kill(piece);
            }
            _pieces.Clear();
            foreach (UnityEngine.Object made in _made) Kill(made);
            _made.Clear();
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Transform child = transform.GetChild(i);
                if (child.name.StartsWith("Building ")) Kill(child.gameObject);
            }
        }

        /// <summary>A traced outline with its near-straight runs made one: a corner is dropped where it lies
        /// within tolerance of the line from the last kept corner to the next.</summary>
        private static List<Vector2> Simplified(List<Vector2> corners, float tolerance)
        {
            if (corners.Count < 4) return new List<Vector2>(corners);
            var kept = new List<Vector2> { corners[0] };
            for (int i = 1; i < corners.Count; i++)
            {
                Vector2 from = kept[kept.Count - 1], here = corners[i], next = corners[(i + 1) % corners.Count];
                Vector2 run = next - from;
                float length = run.magnitude;
                float off = length > 1e-5f ? Mathf.Abs(run.x * (here.y - from.y) - run.y * (here.x - from.x)) / length : 0f;
                if (off > tolerance) kept.Add(here);
            }
            return kept;
        }
    }
}

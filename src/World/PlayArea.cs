using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace World
{
    //A playable ground area drawn by hand: the spline on its own object is the outline. Bounds is the box around all areas, Outlines their shapes, Holds whether a position is inside one; KeepIn adds a boundary that walks the player back with a line of dialogue.
    [RequireComponent(typeof(SplineContainer))]
    public class PlayArea : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => All.Clear();

        public static readonly List<PlayArea> All = new List<PlayArea>();

        /// <summary>
        /// The check keeps an area from being listed twice; the shape is read on every enable.
        /// </summary>
        void OnEnable() { if (!All.Contains(this)) All.Add(this); Read(); }
        void OnDisable() => All.Remove(this);

        private Vector2[] _shape; private Rect _box;

        //Samples the spline and the box around it.
        public void Read()
        {
            // Sampled at 2 units; the shape does not follow later edits until Read is called
            // again.
            _shape = MapLine.Sample(GetComponent<SplineContainer>(), 2f);
            // Fewer than 3 points leaves a zero-width box, which Bounds and Holds skip as no area.
            if (_shape.Length < 3) { _box = default; return; }
            Vector2 min = _shape[0], max = _shape[0];
            foreach (Vector2 p in _shape) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            _box = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        public Rect Box => _box;

        public bool Contains(Vector2 at)
        {
            if (_shape == null || _shape.Length < 3 || !_box.Contains(at)) return false;
            bool inside = false;
            for (int i = 0, j = _shape.Length - 1; i < _shape.Length; j = i++)
            {
                Vector2 pi = _shape[i], pj = _shape[j];
                if ((pi.y > at.y) != (pj.y > at.y) && at.x < (pj.x - pi.x) * (at.y - pi.y) / (pj.y - pi.y) + pi.x) inside = !inside;
            }
            return inside;
        }

        //The outlines of every area, in one shared list rebuilt on each read.
        private static readonly List<Vector2[]> Lines = new List<Vector2[]>();
        public static IReadOnlyList<Vector2[]> Outlines
        {
            get
            {
                // One shared list, refilled on each read. A list held from an earlier read changes
                // under its holder.
                Lines.Clear();
                foreach (PlayArea a in All) if (a != null && a._shape != null && a._shape.Length > 2) Lines.Add(a._shape);
                return Lines;
            }
        }

        //The box around all areas, or null where none is authored.
        public static Rect? Bounds
        {
            get
            {
                Rect? b = null;
                foreach (PlayArea a in All)
                {
                    // Areas with no shape are skipped. With none left, the result stays null.
                    if (a == null || a._box.width <= 0) continue;
                    Rect r = a._box;
                    b = !b.HasValue ? r : Rect.MinMaxRect(Mathf.Min(b.Value.xMin, r.xMin), Mathf.Min(b.Value.yMin, r.yMin), Mathf.Max(b.Value.xMax, r.xMax), Mathf.Max(b.Value.yMax, r.yMax));
                }
                return b;
            }
        }

        //Three-valued: null where no area is authored, true inside one, false outside them all.
        public static bool? Holds(Vector2 at)
        {
            bool any = false;
            foreach (PlayArea a in All)
            {
                if (a == null || a._box.width <= 0) continue;
                any = true;
                if (a.Contains(at)) return true;
            }
            // Only areas with a shape count as authored.
            return any ? false : (bool?)null;
        }

        public static void KeepIn(string line)
        {
            foreach (PlayArea a in All)
            {
                // An area that already has a boundary is skipped, so calling this again adds no
                // second one.
                if (a == null || a.GetComponent<Story.BoundaryZone>() != null) continue;
                a.Guard(line);
            }
        }

        private void Guard(string line)
        {
            Story.BoundaryZone z = gameObject.AddComponent<Story.BoundaryZone>();
            // Leaving is blocked and the player is walked back 2 units.
            z.blocks = Story.BoundaryZone.Guard.Leaving;
            z.push = Story.BoundaryZone.Push.WalkBack;
            z.distance = 2f;
            z.onBlocked ??= new UnityEngine.Events.UnityEvent();
            // The line is passed through Loc.T at each block, not once here.
            z.onBlocked.AddListener(() => UI.Pixel.DialogueView.Say(Net.Roster.Local?.Body, Core.Loc.T(line), 0f));   // ?.: no local player yet still doesn't crash
        }

        //An area made from code, a rectangle - never saved with the scene.
        public static PlayArea Round(Rect r, string name)
        {
            GameObject go = new GameObject(name) { hideFlags = HideFlags.DontSave };
            go.SetActive(false);   // OnEnable must not read before the spline is built
            go.transform.position = r.center;
            SplineContainer sc = go.AddComponent<SplineContainer>();
            // A new container may already hold a spline; it is reused, then cleared.
            Spline s = sc.Splines.Count > 0 ? sc.Spline : SplineUtility.AddSpline(sc);
            s.Clear();
            Vector2 h = r.size * 0.5f;
            BezierKnot k(Vector2 p) => new BezierKnot(new float3(p.x, p.y, 0));
            // Corners are relative to the centre, since the object sits at r.center. Linear knots
            // keep the edges straight.
            foreach (Vector2 c in new[] { new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y) })
                s.Add(k(c), TangentMode.Linear);
            s.Closed = true;
            PlayArea a = go.AddComponent<PlayArea>();
            // Activating runs OnEnable, which reads the finished rectangle.
            go.SetActive(true);
            return a;
        }

        void OnDrawGizmos()
        {
            // Sampled every draw at 4 units; it shows the spline as it is now, not the last Read.
            Vector2[] shape = MapLine.Sample(GetComponent<SplineContainer>(), 4f);
            if (shape.Length < 2) return;
            Gizmos.color = new Color(1f, 0.55f, 0.1f, 0.9f);
            for (int i = 0; i < shape.Length; i++) Gizmos.DrawLine(shape[i], shape[(i + 1) % shape.Length]);
        }
    }
}

/*
 * Collects a hand-written layout as plain lists of items, piles, spots, marks, ground shapes and
 * builds, all in the plan's own 2D coordinates. The adding methods append entries, and Pile
 * returns the index that Part then stores on every item standing on that pile. Turn passes every
 * list's positions through Geo.Rot, and Keep filters the lists through a position test,
 * renumbering piles as it goes. Neither one updates bounds, so Measure has to run after them for
 * bounds to match the contents.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// The level-design crate: it lets a whole home, camp or ruin be written by
// hand instead of in code. A map script fills it in, in its own coordinates.
namespace Environment
{
    [Serializable]
    public class GenPlan
    {
        public Rect bounds;
        public List<GenItem> items = new List<GenItem>();
        public List<GenPile> piles = new List<GenPile>();
        public List<GenSpot> spots = new List<GenSpot>();
        public List<GenMark> marks = new List<GenMark>();
        public List<GenShape> shapes = new List<GenShape>();
        public List<GenBuild> builds = new List<GenBuild>();

        /// <summary>
        /// Piles and marks are not counted, so a plan holding only those reads as empty. Parts
        /// placed on piles are items, so they do count.
        /// </summary>
        public bool Empty => items.Count == 0 && spots.Count == 0 && shapes.Count == 0 && builds.Count == 0;

        /// <summary>
        /// A pile of -1 marks a free-standing item, which Keep then judges by its own position.
        /// </summary>
        public void Put(string prop, Vector2 at, bool flip = false, float turn = 0f) =>
            items.Add(new GenItem { prop = prop, at = at, flip = flip, pile = -1, turn = turn });

        public int Pile(string name, Vector2 at, List<Vector2> foot, float height,
            GenMaterial material = GenMaterial.Wood, bool blocks = true)
        {
            piles.Add(new GenPile { name = name, at = at, foot = foot, height = height, material = material,
                blocks = blocks });
            return piles.Count - 1;
        }

        public void Part(int pile, string prop, Vector2 at, float lift = 0, int layer = 0, bool flip = false,
            float turn = 0f) => items.Add(new GenItem { prop = prop, at = at, lift = lift, layer = layer,
                flip = flip, pile = pile, turn = turn });

        public void Mark(string kind, string name, Vector2 at) => marks.Add(new GenMark { kind = kind, name = name,
            at = at });

        public void Ground(string kind, string name, List<Vector2> points, float amount = 0.3f) =>
            shapes.Add(new GenShape { kind = kind, name = name, points = points, amount = amount });

        // Where somebody is put, facing somewhere, and what they are there to do.
        public GenSpot Spot(string name, GenUse use, Vector2 at, float facing,
            GenPosture posture = GenPosture.Stand, GenTask task = GenTask.Rest)
        {
            // Height follows posture: 0.05 when lying, 0.22 when sitting, 0 when standing. The
            // work point sits 0.3 along Geo.Dir(facing). The spot is returned after it is listed,
            // so chained setters such as Hours or NotIdle change the listed entry.
            var spot = new GenSpot
            {
                name = name, use = use, at = at, facing = facing, posture = posture, task = task,
                height = posture == GenPosture.Lie ? 0.05f : posture == GenPosture.Sit ? 0.22f : 0f,
                workPoint = Geo.Dir(facing) * 0.3f, workHeight = 0.3f, forIdlers = true,
            };
            spots.Add(spot);
            return spot;
        }

        // Turns the whole plan by the given degrees.
        public void Turn(float deg)
        {
            if (Mathf.Abs(deg) < 0.01f) return;
            for (int i = 0; i < items.Count; i++)
            {
                GenItem it = items[i];
                it.at = Geo.Rot(it.at, deg);
                // Item turns are kept from -180 up to 180. Example: a turn of 170 plus 30 gives
                // 200; adding 180 gives 380, which repeats to 20, and subtracting 180 leaves -160.
                it.turn = Mathf.Repeat(it.turn + deg + 180f, 360f) - 180f;
                items[i] = it;
            }
            foreach (GenPile p in piles)
            {
                // Foot points are carried as offsets from the old centre, turned by Geo.GroundTurn
                // and added to the new centre, rather than being rotated with Geo.Rot like the
                // other positions.
                Vector2 was = p.at;
                p.at = Geo.Rot(p.at, deg);
                p.foot = p.foot.ConvertAll(q => p.at + Geo.GroundTurn(q - was, deg));
            }
            foreach (GenSpot s in spots)
            {
                s.at = Geo.Rot(s.at, deg);
                s.facing = Mathf.Repeat(s.facing + deg, 360f);
                s.approach = Geo.Rot(s.approach, deg);
                s.workPoint = Geo.Rot(s.workPoint, deg);
            }
            for (int i = 0; i < marks.Count; i++)
            {
                GenMark mk = marks[i];
                mk.at = Geo.Rot(mk.at, deg);
                marks[i] = mk;
            }
            foreach (GenShape sh in shapes) sh.points = sh.points.ConvertAll(p => Geo.Rot(p, deg));
            foreach (GenBuild b in builds) b.points = b.points.ConvertAll(p => Geo.Rot(p, deg));
        }

        // Drops whatever the test says does not belong, and renumbers the piles
        // the remaining parts stand on.
        public void Keep(Func<Vector2, bool> ok, bool keepBuilds = true)
        {
            // Maps each old pile index to its new one, or to -1 for a dropped pile. With three
            // piles where pile 1 fails, kept is {0, -1, 1}, so an item on pile 2 moves to pile 1.
            var kept = new int[piles.Count];
            var piles2 = new List<GenPile>();
            for (int i = 0; i < piles.Count; i++)
            {
                GenPile p = piles[i];
                bool on = ok(p.at);
                // Besides the centre, each foot point is tested at 85% of the way out from the
                // centre, so the outline just inside the foot has to pass too.
                foreach (Vector2 q in p.foot) on &= ok(Vector2.Lerp(p.at, q, 0.85f));
                kept[i] = on ? piles2.Count : -1;
                if (on) piles2.Add(p);
            }
            piles = piles2;

            var items2 = new List<GenItem>();
            foreach (GenItem it in items)
            {
                // Items on a pile are kept or dropped with that pile, whatever their own position.
                // A pile index beyond the old list drops the item.
                if (it.pile >= 0) { if (it.pile < kept.Length && kept[it.pile] >= 0) { GenItem moved = it; moved.pile = kept[it.pile]; items2.Add(moved); } }
                else if (ok(it.at)) items2.Add(it);
            }
            items = items2;

            spots.RemoveAll(s => !ok(s.at));
            marks.RemoveAll(m => !ok(m.at));
            // With keepBuilds false, builds are left untouched. Otherwise a build is judged by its
            // first point only, and a build with no points stays. Shapes are never filtered.
            if (keepBuilds) builds.RemoveAll(b => b.points.Count > 0 && !ok(b.points[0]));
        }

        public void Measure()
        {
            bool any = false;
            Vector2 lo = Vector2.zero, hi = Vector2.zero;
            void Take(Vector2 p, float r)
            {
                if (!any) { lo = p - Vector2.one * r; hi = p + Vector2.one * r; any = true; return; }
                lo = Vector2.Min(lo, p - Vector2.one * r); hi = Vector2.Max(hi, p + Vector2.one * r);
            }
            // Items are padded by 0.6 of their GenSizes x plus 0.2, spots by 0.6 and shape points
            // by 0.2. Each build point counts twice, once in place and once raised by height plus
            // rise, each padded by radius plus 0.2. Piles and marks add nothing.
            foreach (GenItem it in items) Take(it.at, GenSizes.Of(it.prop).x * 0.6f + 0.2f);
            foreach (GenSpot s in spots) Take(s.at, 0.6f);
            foreach (GenShape sh in shapes) foreach (Vector2 p in sh.points) Take(p, 0.2f);
            foreach (GenBuild b in builds) foreach (Vector2 p in b.points)
                { Take(p, 0.2f + b.radius); Take(p + Vector2.up * (b.height + b.rise), 0.2f + b.radius); }
            // The top gets 2 extra units. Example: one item at (1, 0) with x size 1 is padded by
            // 0.8, giving x from 0.2 to 1.8 and y from -0.8 to 2.8. With nothing counted, bounds
            // falls back to a 2 by 2 square centred on the origin.
            bounds = any ? Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y + 2f) : new Rect(-1, -1, 2, 2);
        }
    }

    [Serializable]
    public class GenPile
    {
        public string name;
        public Vector2 at;
        public List<Vector2> foot = new List<Vector2>();
        public float height;
        public GenMaterial material;
        public bool blocks = true;
    }

    [Serializable]
    public class GenSpot
    {
        public string name;
        public GenUse use;
        public Vector2 at;
        public float facing;
        public GenPosture posture;
        public GenTask task;
        public bool forIdlers = true;
        public float height;
        public string needs = "";
        public string held = "";
        public string word = "";
        public Vector2 approach;
        public Vector2 workPoint;
        public float workHeight;
        public GenWhen when;
        public Vector2 hours;
        public int lean, floor;

        public GenSpot Hours(float from, float to) { hours = new Vector2(from, to); return this; }
        public GenSpot At(GenWhen w) { when = w; return this; }
        public GenSpot Work(Vector2 point, float h = 0.3f) { workPoint = point; workHeight = h; return this; }
        public GenSpot Needs(string what, string hold = "") { needs = what; held = hold; return this; }
        public GenSpot From(Vector2 offset) { approach = offset; return this; }
        public GenSpot NotIdle() { forIdlers = false; return this; }
        public GenSpot NoHold() { held = ""; return this; }
        public GenSpot Leaning(int how) { lean = how; return this; }
        public GenSpot Raised(float h) { height = h; return this; }
    }

    [Serializable]
    public class GenShape
    {
        public string kind, name;
        public float amount;
        public List<Vector2> points = new List<Vector2>();
    }

    // Walls and roofs grown on an outline of points.
    [Serializable]
    public class GenBuild
    {
        public string prefab;
        public string name;
        public List<Vector2> points = new List<Vector2>();
        public float height;
        public float rise;
        public float radius;
        public int roof;
        public string wall = "";
        public string roofing = "";
        public float moss, grime, ruined, charred, overgrowth;
        public bool roofless;
        public bool plain;
    }
}

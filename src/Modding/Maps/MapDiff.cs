/*
 * Compares two map files and sorts each changed piece and thing id into the list that describes
 * its change, plus a flag for the scene and board settings. Of keys the old pieces and things by
 * id and walks the new ones, taking each match out of the old table. Whatever is left in that
 * table is reported as removed or gone. Same builds on Of to decide whether two files are equal.
 * SameSets and SameLines do the exact, order-sensitive field comparisons behind both.
 */
using System.Collections.Generic;

namespace Modding.Maps
{
    /// What changed between two versions of a map: pieces added, removed,
    /// moved, reshaped or remade, things changed or gone, and whether the
    /// scene settings changed.
    public sealed class MapDiff
    {
        public readonly List<string> Added = new List<string>();
        public readonly List<string> Removed = new List<string>();
        public readonly List<string> Moved = new List<string>();
        public readonly List<string> Reshaped = new List<string>();
        public readonly List<string> Remade = new List<string>();
        public readonly List<string> Things = new List<string>();
        public readonly List<string> ThingsGone = new List<string>();
        public bool SceneChanged;
        /// <summary>
        /// True only when every list is empty and the scene flag is clear; name, title and note
        /// play no part in it.
        /// </summary>
        public bool Empty
        {
            get
            {
                return Added.Count + Removed.Count + Moved.Count + Reshaped.Count + Remade.Count + Things.Count + ThingsGone.Count == 0 && !SceneChanged;
            }
        }

        public static MapDiff Of(MapFile was, MapFile now)
        {
            var d = new MapDiff();
            // A null old file counts as a scene change, and since the old tables then stay empty,
            // every new piece lands in Added and every new thing in Things.
            d.SceneChanged = was == null || was.scene != now.scene || was.bare != now.bare || was.halfW != now.halfW || was.halfH != now.halfH || was.x != now.x || was.y != now.y;
            var old = new Dictionary<string, MapPiece>(System.StringComparer.Ordinal);
            // Ids compare ordinally, so case matters, and a repeated id in the old file keeps only
            // its last piece.
            if (was != null) { foreach (MapPiece p in was.pieces) { old[p.id] = p; } }
            foreach (MapPiece p in now.pieces)
            {
                if (!old.TryGetValue(p.id, out MapPiece q)) { d.Added.Add(p.id); continue; }
                // Matched ids are taken out so that only pieces missing from the new file remain
                // for Removed.
                old.Remove(p.id);
                // Each piece lands in at most one list, checked from the heaviest change down: a
                // piece both reshaped and moved counts only as Reshaped, never Moved. A different
                // line count is treated as remade, not reshaped, and the label is not compared at
                // all.
                if (q.kind != p.kind || q.off != p.off || !SameSets(q.set, p.set) || q.lines.Count != p.lines.Count) { d.Remade.Add(p.id); continue; }
                if (!SameLines(q.lines, p.lines)) { d.Reshaped.Add(p.id); continue; }
                if (q.x != p.x || q.y != p.y || q.turn != p.turn || q.scale != p.scale) { d.Moved.Add(p.id); }
            }
            d.Removed.AddRange(old.Keys);
            var oldT = new Dictionary<string, MapThing>(System.StringComparer.Ordinal);
            if (was != null) { foreach (MapThing t in was.things) { oldT[t.id] = t; } }
            foreach (MapThing t in now.things)
            {
                if (oldT.TryGetValue(t.id, out MapThing u))
                {
                    oldT.Remove(t.id);
                    // Things have no finer split: a new thing and a changed one both land in
                    // Things.
                    if (u.thing == t.thing && u.x == t.x && u.y == t.y && u.turn == t.turn && u.count == t.count && u.off == t.off && SameSets(u.set, t.set)) { continue; }
                }
                d.Things.Add(t.id);
            }
            d.ThingsGone.AddRange(oldT.Keys);
            return d;
        }

        /// Equal as files: no differences, and the same name, title and note.
        public static bool Same(MapFile a, MapFile b)
        {
            // Name, title and note are compared here because Of ignores them.
            return Of(a, b).Empty && a.name == b.name && a.title == b.title && a.note == b.note;
        }

        /// <summary>
        /// Order matters: the same bindings in another order count as different, so [a=1, b=2]
        /// against [b=2, a=1] gives false.
        /// </summary>
        static bool SameSets(List<MapSet> a, List<MapSet> b)
        {
            if (a.Count != b.Count) { return false; }
            for (int i = 0; i < a.Count; i++) { if (a[i].path != b[i].path || a[i].value != b[i].value) { return false; } }
            return true;
        }

        /// <summary>
        /// Compares every line exactly: the closed flag, then each knot's position, handles and
        /// mode, then each data track's key and its at and values entries by index. Floats are
        /// compared with !=, so no tolerance applies.
        /// </summary>
        public static bool SameLines(List<MapLine> a, List<MapLine> b)
        {
            if (a.Count != b.Count) { return false; }
            for (int p = 0; p < a.Count; p++)
            {
                MapLine x = a[p], y = b[p];
                if (x.closed != y.closed || x.Count != y.Count || x.data.Count != y.data.Count) { return false; }
                for (int k = 0; k < x.Count; k++)
                {
                    MapKnot kx = x.knots[k], ky = y.knots[k];
                    if (kx.x != ky.x || kx.y != ky.y || kx.inX != ky.inX || kx.inY != ky.inY || kx.outX != ky.outX || kx.outY != ky.outY || kx.mode != ky.mode) { return false; }
                }
                for (int i = 0; i < x.data.Count; i++)
                {
                    MapData dx = x.data[i], dy = y.data[i];
                    if (dx.key != dy.key || dx.at.Count != dy.at.Count) { return false; }
                    for (int k = 0; k < dx.at.Count; k++) { if (dx.at[k] != dy.at[k] || dx.values[k] != dy.values[k]) { return false; } }
                }
            }
            return true;
        }
    }
}

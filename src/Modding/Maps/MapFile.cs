using System;
using System.Collections.Generic;

namespace Modding.Maps
{
    /// A map on disk: scene and board settings, the pieces with their
    /// authored lines and set bindings, and the things placed on it.
    ///
    /// Two spaces: a piece's world is its own (its points are relative, its turn
    /// comes after), and a thing sits in the terrain's.
    [Serializable]
    public sealed class MapFile
    {
        public const int Format = 1;
        public int map = Format;
        public string name = "";
        public string title = "";
        public string note = "";
        /// Which scene the map is laid in.
        public string scene = "ring";
        public bool bare;
        public float halfW, halfH;
        public float x, y;    /* where the terrain sits */
        public List<MapPiece> pieces = new List<MapPiece>();
        public List<MapThing> things = new List<MapThing>();

        public MapPiece Piece(string id)
        {
            // A linear scan that returns the first match. Ids stay unique across pieces and things
            // because Taken checks both lists.
            foreach (MapPiece p in pieces) { if (p.id == id) { return p; } }
            return null;
        }
        public MapThing Thing(string id)
        {
            foreach (MapThing t in things) { if (t.id == id) { return t; } }
            return null;
        }
        public bool Taken(string id) { return Piece(id) != null || Thing(id) != null; }
        public string FreeId(string stem)
        {
            stem = MapIds.Stem(stem);
            // Numbering starts at 2: "tree", then "tree2", then "tree3". The loop ends because the
            // file holds finitely many ids.
            if (!Taken(stem)) { return stem; }
            for (var n = 2; ; n++)
            {
                if (!Taken(stem + n)) { return stem + n; }
            }
        }

        public MapFile Copy()
        {
            // Every field is copied by hand. A field added to MapFile must be added here too, or
            // undo snapshots lose it.
            var c = new MapFile { map = map, name = name, title = title, note = note, scene = scene, bare = bare, halfW = halfW, halfH = halfH, x = x, y = y };
            foreach (MapPiece p in pieces) { c.pieces.Add(p.Copy()); }
            foreach (MapThing t in things) { c.things.Add(t.Copy()); }
            return c;
        }
    }

    [Serializable]
    public sealed class MapPiece
    {
        public string id = "";
        public string kind = "";
        public string label = "";
        public float x, y;        /* the origin, in the terrain's space */
        public float turn;
        public float scale = 1f;
        public bool off;          /* switched off */
        public List<MapLine> lines = new List<MapLine>();
        public List<MapSet> set = new List<MapSet>();

        public MapPiece Copy()
        {
            // Every field is copied by hand; a field added to MapPiece must be added here, or undo
            // and the clipboard lose it.
            var c = new MapPiece { id = id, kind = kind, label = label, x = x, y = y, turn = turn, scale = scale, off = off };
            foreach (MapLine l in lines) { c.lines.Add(l.Copy()); }
            foreach (MapSet s in set) { c.set.Add(s.Copy()); }
            return c;
        }
        public string Value(string path)
        {
            foreach (MapSet s in set) { if (s.path == path) { return s.value; } }
            return null;
        }
        public void Put(string path, string value)
        {
            // Only the first binding with this path is changed or removed. A null value for a path
            // that isn't there adds nothing.
            for (var i = 0; i < set.Count; i++)
            {
                if (set[i].path != path) { continue; }
                if (value == null) { set.RemoveAt(i); } else { set[i].value = value; }
                return;
            }
            if (value != null) { set.Add(new MapSet { path = path, value = value }); }
        }
    }
}

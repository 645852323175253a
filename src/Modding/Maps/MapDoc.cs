/*
 * Holds the map being edited, the current selection, and an undo history of whole-file copies.
 * Every change to the file goes through Step, which snapshots the file, runs the edit on the live
 * file, and keeps the snapshot for undo only when the edit reports success. BeginDrag and EndDrag
 * wrap a run of such edits into a single undo step. Version rises on every file change and on pick
 * calls, while Unsaved is set by file changes and cleared only by Saved. Undo and Redo swap whole
 * files and then prune the selection to what the restored file still holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modding.Maps
{
    /// The document every map-editing screen shares: the file being edited,
    /// what is picked in it, and a history of how it got there.
    ///
    /// Undo keeps whole copies of the file; MapDiff tells the screens what
    /// changed between two of them.
    public sealed class MapDoc
    {
        /// <summary>
        /// Marker written into every clip's mapClip field; Paste rejects a clip whose marker
        /// differs.
        /// </summary>
        public const int ClipTag = 1;
        /// <summary>
        /// Most undo snapshots kept: when the 101st is added, the oldest is dropped.
        /// </summary>
        public const int UndoSteps = 100;
        public MapFile Map { get; private set; }
        /// <summary>
        /// Rises with each file change and each pick call, and never resets.
        /// </summary>
        public int Version { get; private set; }
        /// <summary>
        /// Set by every file change, undo, redo and a cancelled drag included; cleared only by
        /// Saved.
        /// </summary>
        public bool Unsaved { get; private set; }
        /// <summary>
        /// Ids of picked pieces and things, compared ordinally like the lookups in the file.
        /// </summary>
        public readonly HashSet<string> Picked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Picked knots, kept apart from Picked. PickKnot without add and PickIn also pick a knot's
        /// piece; PickKnot with add does not.
        /// </summary>
        public readonly List<KnotRef> Knots = new List<KnotRef>();
        /// <summary>
        /// Undo and redo stacks of whole files, newest last; a new step empties the redo stack.
        /// </summary>
        readonly List<MapFile> _back = new List<MapFile>(), _forth = new List<MapFile>();
        /// <summary>
        /// A null map starts the document with a fresh default file.
        /// </summary>
        public MapDoc(MapFile map) { Map = map ?? new MapFile(); }
        public bool CanUndo { get { return _back.Count > 0; } }
        public bool CanRedo { get { return _forth.Count > 0; } }

        /// The file matches the disk after this.
        public void Saved() { Unsaved = false; }

        /// Run an edit, keeping the old file for undo when it worked. Edits
        /// during a drag become part of the drag.
        public bool Step(Func<MapFile, bool> edit)
        {
            // Mid-drag the edit runs without its own snapshot: the one taken by BeginDrag covers
            // it, and EndDrag records the whole drag at once.
            if (_dragFrom != null)
            {
                if (!edit(Map)) { return false; }
                Bump();
                return true;
            }
            // The copy is taken first because the edit changes Map in place, and the edit receives
            // Map itself as m. When the edit returns false, the copy is discarded and Version
            // stays put, so a refusing edit must leave the file untouched.
            MapFile before = Map.Copy();
            if (!edit(Map)) { return false; }
            Push(before);
            return true;
        }

        void Push(MapFile before)
        {
            _back.Add(before);
            // Trimming from the front loses the oldest step first.
            if (_back.Count > UndoSteps) { _back.RemoveAt(0); }
            // A new step after an undo makes the redo files unreachable, so they are dropped.
            _forth.Clear();
            Bump();
        }

        void Bump() { Version++; Unsaved = true; }

        // --- Dragging --------------------------------------------------
        // A drag is the one edit that must not be a step per frame, so it
        // brackets itself and lands as a single undo step.
        MapFile _dragFrom;
        /// <summary>
        /// A second BeginDrag while dragging keeps the first snapshot, so nested calls still yield
        /// one step.
        /// </summary>
        public void BeginDrag() { if (_dragFrom == null) { _dragFrom = Map.Copy(); } }
        public void EndDrag()
        {
            if (_dragFrom == null) { return; }
            MapFile before = _dragFrom; _dragFrom = null;
            // The snapshot becomes an undo step only when the file really differs, so a drag
            // without motion leaves no empty step. There is no Bump here, because each edit during
            // the drag already bumped.
            if (!MapDiff.Same(before, Map)) { _back.Add(before); if (_back.Count > UndoSteps) { _back.RemoveAt(0); } _forth.Clear(); }
        }
        /// <summary>
        /// Puts the snapshot back as the live file, discarding every edit made during the drag;
        /// Bump follows because the file did change back.
        /// </summary>
        public void CancelDrag() { if (_dragFrom == null) { return; } Map = _dragFrom; _dragFrom = null; Bump(); }
        public bool Dragging { get { return _dragFrom != null; } }

        public bool Undo()
        {
            // Any open drag is closed first, so it becomes its own step and is the one undone.
            EndDrag();
            if (_back.Count == 0) { return false; }
            // The live file itself goes onto the redo stack, not a copy; once replaced it is no
            // longer edited.
            _forth.Add(Map);
            Map = _back[_back.Count - 1]; _back.RemoveAt(_back.Count - 1);
            // The selection is pruned before the new Version is published.
            Forget(); Bump();
            return true;
        }
        public bool Redo()
        {
            EndDrag();
            if (_forth.Count == 0) { return false; }
            _back.Add(Map);
            Map = _forth[_forth.Count - 1]; _forth.RemoveAt(_forth.Count - 1);
            Forget(); Bump();
            return true;
        }

        /// The selection must not outlive the file: drop picks it no longer holds.
        void Forget()
        {
            // Drops ids missing from the restored file, and knot refs whose piece, line or knot
            // index no longer exists.
            Picked.RemoveWhere(id => !Map.Taken(id));
            Knots.RemoveAll(k => KnotOf(k) == null);
        }

        // --- Knots and pieces ---------------------------------------------

        public MapKnot KnotOf(KnotRef r)
        {
            // Null when the piece is gone or either index is out of range, so a stale ref fails
            // one check. It reads Map, which inside a Step edit is the same file as m.
            MapPiece p = Map.Piece(r.Piece);
            return p == null || r.Line < 0 || r.Line >= p.lines.Count || r.Knot < 0 || r.Knot >= p.lines[r.Line].Count
                ? null : p.lines[r.Line].knots[r.Knot];
        }
        public Vector2 WorldOf(KnotRef r)
        {
            MapPiece p = Map.Piece(r.Piece); MapKnot k = KnotOf(r);
            // A stale ref yields the zero vector rather than failing.
            return k == null ? Vector2.zero : MapCurve.World(p, new Vector2(k.x, k.y));
        }
        /// Pick a piece or thing alone, or toggle it in the selection.
        /// A piece is picked whole: it moves together, it is deleted together.
        public void Pick(string id, bool add = false)
        {
            // Without add, the pick replaces the whole selection, knots included, so Pick(null)
            // leaves nothing picked.
            if (!add) { Picked.Clear(); Knots.Clear(); }
            if (id != null)
            {
                // With add the id toggles: after Pick(a) and Pick(b, true) the set is {a, b}, and
                // Pick(a, true) then leaves {b}.
                if (add && Picked.Contains(id)) { Picked.Remove(id); } else { Picked.Add(id); }
            }
            // Selection changes bump Version but not Unsaved, since the file is untouched.
            Version++;
        }
        public void PickKnot(KnotRef k, bool add = false)
        {
            if (!add) { Knots.Clear(); Picked.Clear(); Picked.Add(k.Piece); }
            int i = Knots.IndexOf(k);
            // With add, an already picked knot is dropped; otherwise it is added once.
            if (add && i >= 0) { Knots.RemoveAt(i); }
            else if (i < 0) { Knots.Add(k); }
            Version++;
        }
        public void PickNone() { Picked.Clear(); Knots.Clear(); Version++; }

        /// Pick every piece and thing whose proxy falls inside a box (board
        /// units): knots by themselves, pieces and things whole.
        public void PickIn(Rect box, bool add)
        {
            // Without add, the box replaces the selection; with add it only adds and never
            // toggles.
            if (!add) { Picked.Clear(); Knots.Clear(); }
            foreach (MapPiece p in Map.pieces)
            {
                bool any = false;
                for (int l = 0; l < p.lines.Count; l++)
                {
                    for (int i = 0; i < p.lines[l].Count; i++)
                    {
                        // Knots are stored relative to their piece, so each one is turned into
                        // board space before the test.
                        Vector2 w = MapCurve.World(p, new Vector2(p.lines[l].knots[i].x, p.lines[l].knots[i].y));
                        if (!box.Contains(w)) { continue; }
                        any = true;
                        var r = new KnotRef(p.id, l, i);
                        if (!Knots.Contains(r)) { Knots.Add(r); }
                    }
                }
                // A piece is picked when any of its knots is inside. A piece with no lines is
                // tested by its origin instead, while a lined piece whose knots all fall outside
                // stays unpicked even if its origin is inside.
                if (any || (p.lines.Count == 0 && box.Contains(new Vector2(p.x, p.y)))) { Picked.Add(p.id); }
            }
            foreach (MapThing t in Map.things)
            {
                if (box.Contains(new Vector2(t.x, t.y))) { Picked.Add(t.id); }
            }
            Version++;
        }

        public MapPiece AddPiece(MapKind kind, Vector2 at)
        {
            MapPiece made = null;
            Step(m =>
            {
                // The id stem is the kind id after its first slash, or all of it when there is
                // none. FreeId passes it through MapIds.Stem and, if the result is taken, appends
                // 2, 3 and so on: with wall and wall2 both taken, the piece gets wall3.
                made = new MapPiece { id = m.FreeId(kind.Id.Substring(kind.Id.IndexOf('/') + 1)), kind = kind.Id, x = at.x, y = at.y };
                MapLine starter = kind.Starter();
                // A kind without a starter line gives a shapeless piece, which Shape can fill
                // later.
                if (starter != null) { made.lines.Add(starter); }
                m.pieces.Add(made);
                return true;
            });
            // The edit always succeeds, so made is set, and the new piece becomes the whole
            // selection.
            Pick(made.id);
            return made;
        }

        /// Start a piece drawn knot by knot: one open line holding a single
        /// knot, which is picked. Cornered kinds lay their knots as straight lines.
        public MapPiece BeginPiece(MapKind kind, Vector2 at)
        {
            MapPiece made = null;
            Step(m =>
            {
                made = new MapPiece { id = m.FreeId(kind.Id.Substring(kind.Id.IndexOf('/') + 1)), kind = kind.Id, x = at.x, y = at.y };
                var line = new MapLine { closed = false };
                string mode = kind.Cornered ? "line" : "";
                // The knot sits at local (0,0), the piece origin, which is the point given.
                line.knots.Add(new MapKnot { mode = mode });
                made.lines.Add(line);
                m.pieces.Add(made);
                return true;
            });
            PickKnot(new KnotRef(made.id, 0, 0));
            return made;
        }
        public MapThing AddThing(string thing, Vector2 at, float turn = 0f)
        {
            MapThing made = null;
            Step(m =>
            {
                // Same stem rule as for pieces: the text after the first slash of the thing name.
                string stem = thing.Substring(thing.IndexOf('/') + 1);
                made = new MapThing { id = m.FreeId(stem), thing = thing, x = at.x, y = at.y, turn = turn };
                m.things.Add(made);
                return true;
            });
            Pick(made.id);
            return made;
        }
        public bool MoveKnot(KnotRef r, Vector2 world)
        {
            return Step(m =>
            {
                MapPiece p = m.Piece(r.Piece); MapKnot k = KnotOf(r);
                if (k == null) { return false; }
                // The target is given in board space and stored relative to the piece.
                Vector2 local = MapCurve.Local(p, world);
                // A move within float tolerance is refused, so it adds no undo step.
                if (Mathf.Approximately(local.x, k.x) && Mathf.Approximately(local.y, k.y)) { return false; }
                k.x = local.x; k.y = local.y;
                return true;
            });
        }
        /// Move every picked knots, pieces and things by a world delta.
        public bool MovePicked(Vector2 by)
        {
            return Step(m =>
            {
                // Deltas shorter than 1e-6 (squared length under 1e-12) are refused.
                if (by.sqrMagnitude < 1e-12f) { return false; }
                /* knots move in world space — each piece's local frame turns,
                   and a knot has no other address */
                if (Knots.Count > 0)
                {
                    // Once any knot is picked, only knots move, and the pieces and things in
                    // Picked stay put. Each knot goes to board space, is shifted, and is brought
                    // back through MapCurve.Local.
                    foreach (KnotRef r in Knots)
                    {
                        MapPiece p = m.Piece(r.Piece); MapKnot k = KnotOf(r);
                        if (k == null) { continue; }
                        Vector2 world = MapCurve.World(p, new Vector2(k.x, k.y)) + by;
                        Vector2 local = MapCurve.Local(p, world);
                        k.x = local.x; k.y = local.y;
                    }
                    return true;
                }
                // A piece moves by its origin, which carries its lines along; ids are tried as
                // pieces first, then as things.
                var moved = false;
                foreach (string id in Picked)
                {
                    MapPiece p = m.Piece(id);
                    if (p != null) { p.x += by.x; p.y += by.y; moved = true; continue; }
                    MapThing t = m.Thing(id);
                    if (t != null) { t.x += by.x; t.y += by.y; moved = true; }
                }
                // False when no picked id matched anything, so stale picks add no step.
                return moved;
            });
        }

        /// Insert a knot into a segment at `t` and pick it; returns its index,
        /// or -1 when nothing was inserted.
        public int InsertKnot(string piece, int line, int seg, float t)
        {
            int made = -1;
            Step(m =>
            {
                MapPiece p = m.Piece(piece);
                // The segment index must be below MapCurve.Segments for that line.
                if (p == null || line < 0 || line >= p.lines.Count || seg < 0 || seg >= MapCurve.Segments(p.lines[line])) { return false; }
                made = MapCurve.Insert(p.lines[line], seg, t);
                return true;
            });
            // made stays -1 when the edit was refused, and then nothing is picked.
            if (made >= 0) { PickKnot(new KnotRef(piece, line, made)); }
            return made;
        }

        public int Extend(string piece, int line, bool atEnd, Vector2 world)
        {
            int made = -1;
            Step(m =>
            {
                MapPiece p = m.Piece(piece);
                // A closed line has no end to extend from.
                if (p == null || line < 0 || line >= p.lines.Count || p.lines[line].closed) { return false; }
                MapLine l = p.lines[line];
                Vector2 local = MapCurve.Local(p, world);
                /* a new knot stays straight when the knot it extends from is */
                MapKnot edge = l.Count > 0 ? (atEnd ? l.knots[l.Count - 1] : l.knots[0]) : null;
                // An empty line has no edge knot, so its first knot gets the default mode and
                // index 0.
                string mode = edge != null && edge.mode == "line" ? "line" : "";
                var knot = new MapKnot { x = local.x, y = local.y, mode = mode };
                if (atEnd) { l.knots.Add(knot); made = l.Count - 1; }
                else { l.knots.Insert(0, knot); l.Inserted(0); made = 0; }
                return true;
            });
            if (made >= 0) { PickKnot(new KnotRef(piece, line, made)); }
            return made;
        }

        /// Delete every picked knot: returns the reason nothing was done, or
        /// null when it was.
        public string DeleteKnots()
        {
            string refused = null;
            /* remove knots by descending index within each line, in one edit */
            var byLine = new Dictionary<(string, int), List<int>>();
            // Refs are grouped by piece and line before the edit, so each line is checked and cut
            // once.
            foreach (KnotRef r in Knots)
            {
                var key = (r.Piece, r.Line);
                if (!byLine.TryGetValue(key, out List<int> list)) { byLine[key] = list = new List<int>(); }
                list.Add(r.Knot);
            }
            Step(m =>
            {
                var any = false;
                foreach (var pair in byLine)
                {
                    MapPiece p = m.Piece(pair.Key.Item1);
                    MapKind kind = p == null ? null : MapKinds.Find(p.kind);
                    // Refs to a piece or line that no longer exists are passed over.
                    if (p == null || pair.Key.Item2 >= p.lines.Count) { continue; }
                    MapLine l = p.lines[pair.Key.Item2];
                    // A kind that is not found falls back to a minimum of two knots.
                    int least = kind?.Least ?? 2;
                    // All picks on a line are counted together: with 3 knots, 2 picked and a
                    // minimum of 2, only 1 would remain, so the whole line is refused and keeps
                    // every knot. Other lines still go ahead, and when several are refused, the
                    // message names the last one.
                    if (l.Count - pair.Value.Count < least) { refused = $"a {kind?.Title.ToLowerInvariant() ?? "line"} needs {least} knots at least: delete the piece instead"; continue; }
                    // An ascending sort followed by removal from the highest index keeps the lower
                    // indices valid: picks 1 and 3 on five knots remove 3 first, then 1.
                    pair.Value.Sort();
                    for (int i = pair.Value.Count - 1; i >= 0; i--)
                    {
                        l.knots.RemoveAt(pair.Value[i]);
                        l.Removed(pair.Value[i]);
                    }
                    any = true;
                }
                return any;
            });
            // The knot selection is cleared and Version bumped even when nothing was deleted.
            Knots.Clear();
            Version++;
            return refused;
        }

        /// Move a control handle (world point).
        public bool SetHandle(KnotRef r, bool outSide, Vector2 worldHandle)
        {
            return Step(m =>
            {
                MapPiece p = m.Piece(r.Piece);
                if (KnotOf(r) == null) { return false; }
                MapCurve.Handle(p.lines[r.Line], r.Knot, outSide, MapCurve.LocalDir(p, worldHandle));
                return true;
            });
        }
        public bool SetMode(string mode)
        {
            return Step(m =>
            {
                var any = false;
                foreach (KnotRef r in Knots)
                {
                    MapPiece p = m.Piece(r.Piece); MapKnot k = KnotOf(r);
                    // Knots already in the mode are skipped, and a false return means no picked
                    // knot changed.
                    if (k == null || k.mode == mode) { continue; }
                    if (mode == "" && k.IsAuto) { continue; /* already automatic: nothing to turn off */ }
                    /* cornered lines hold no handles: only spline knots take one */
                    if (MapKinds.Find(p.kind)?.Cornered == true && MapKinds.Find(p.kind).Lines != MapLines.Spline) { continue; }
                    // The knot's current shape is read before its mode changes, so the new handles
                    // start from what is drawn now.
                    MapCurve.Knot res = MapCurve.Resolve(p.lines[r.Line])[r.Knot];
                    k.mode = mode;
                    if (mode == "mirror" || mode == "free")
                    {
                        /* a free knot needs handles to offer: without any, it
                           takes the Catmull-Rom slope, so turning free shows
                           no visible change */
                        if (res.Out.sqrMagnitude < 1e-8f && res.In.sqrMagnitude < 1e-8f)
                        {
                            MapLine l = p.lines[r.Line];
                            MapKnot prev = l.knots[MapCurve.Previous(r.Knot, l.Count, l.closed)];
                            MapKnot next = l.knots[MapCurve.Next(r.Knot, l.Count, l.closed)];
                            // One sixth of the span from the previous knot to the next, the Bézier
                            // handle that matches a Catmull-Rom tangent: previous (0,0) and next
                            // (6,3) give Out (1, 0.5) and In (-1, -0.5).
                            res.Out = new Vector2(next.x - prev.x, next.y - prev.y) / 6f;
                            res.In = -res.Out;
                        }
                        k.outX = res.Out.x; k.outY = res.Out.y;
                        // Mirror stores In as the exact negative of Out, even when the drawn In
                        // differed; free keeps both as drawn.
                        k.inX = mode == "mirror" ? -res.Out.x : res.In.x;
                        k.inY = mode == "mirror" ? -res.Out.y : res.In.y;
                    }
                    else { k.inX = k.inY = k.outX = k.outY = 0f; }
                    any = true;
                }
                return any;
            });
        }
        public bool SetClosed(string piece, int line, bool closed)
        {
            return Step(m =>
            {
                MapPiece p = m.Piece(piece);
                // Refused when the line is missing or already in the requested state.
                if (p == null || line >= p.lines.Count || p.lines[line].closed == closed) { return false; }
                if (closed && p.lines[line].Count < 3) { return false; } /* a two-knot loop would be a segment out and back */
                p.lines[line].closed = closed;
                return true;
            });
        }
        public bool SetData(KnotRef r, string key, float value)
        {
            return Step(m =>
            {
                MapPiece p = m.Piece(r.Piece);
                if (KnotOf(r) == null) { return false; }
                MapLine l = p.lines[r.Line];
                // NaN is the fallback passed to At, and float.Equals, unlike ==, counts NaN equal
                // to NaN, so an unchanged value is refused even when it is NaN.
                if (l.At(key, r.Knot, float.NaN).Equals(value)) { return false; }
                l.Keep(key, r.Knot, value);
                return true;
            });
        }

        /// Give a shapeless piece its line.
        public bool Shape(string id, MapLine line)
        {
            return Step(m =>
            {
                MapPiece p = m.Piece(id);
                // Only a piece with no lines takes one; the given line is stored itself, not a
                // copy of it.
                if (p == null || line == null || p.lines.Count > 0) { return false; }
                p.lines.Add(line);
                return true;
            });
        }
        /// Drop a footprint kind's lines, and the picked knots on them.
        public bool Unshape(string id)
        {
            return Step(m =>
            {
                MapPiece p = m.Piece(id);
                // Only footprint kinds may lose their lines.
                if (p == null || p.lines.Count == 0 || MapKinds.Find(p.kind)?.Lines != MapLines.Footprint) { return false; }
                p.lines.Clear();
                // Knot picks on the dropped lines would be stale, so they are removed in the same
                // edit.
                Knots.RemoveAll(k => k.Piece == id);
                return true;
            });
        }
        public bool Turn(string id, float degrees)
        {
            return Step(m =>
            {
                MapPiece p = m.Piece(id);
                // Ids are looked up as a piece first, then as a thing.
                if (p != null)
                {
                    if (Mathf.Approximately(p.turn, degrees)) { return false; }
                    // The stored turn is wrapped into [0, 360): -90 is kept as 270.
                    p.turn = Mathf.Repeat(degrees, 360f); return true;
                }
                MapThing t = m.Thing(id);
                if (t != null)
                {
                    if (Mathf.Approximately(t.turn, degrees)) { return false; }
                    t.turn = Mathf.Repeat(degrees, 360f); return true;
                }
                return false;
            });
        }
        public bool Place(string id, Vector2 at)
        {
            return Step(m =>
            {
                MapPiece p = m.Piece(id);
                if (p != null)
                {
                    // A placement within float tolerance is refused.
                    if (Mathf.Approximately(p.x, at.x) && Mathf.Approximately(p.y, at.y)) { return false; }
                    p.x = at.x; p.y = at.y; return true;
                }
                MapThing t = m.Thing(id);
                if (t != null)
                {
                    if (Mathf.Approximately(t.x, at.x) && Mathf.Approximately(t.y, at.y)) { return false; }
                    t.x = at.x; t.y = at.y; return true;
                }
                return false;
            });
        }

        /// Set or clear one set binding, by object path.
        public bool Set(string id, string path, string value)
        {
            return Step(m =>
            {
                // Bindings belong to the piece with that id or, failing that, to the thing.
                List<MapSet> list = m.Piece(id)?.set;
                if (list == null) { list = m.Thing(id)?.set; }
                if (list == null) { return false; }
                MapSet found = list.Find(s => s.path == path);
                // A null value removes the binding; removing one that does not exist is refused.
                if (value == null) { return found != null && list.Remove(found); }
                if (found != null) { if (found.value == value) { return false; } found.value = value; return true; }
                // A new binding is appended, and MapDiff compares bindings in order, so its
                // position counts.
                list.Add(new MapSet { path = path, value = value });
                return true;
            });
        }

        public bool Switch(string id, bool off)
        {
            return Step(m =>
            {
                MapPiece p = m.Piece(id);
                if (p != null && p.off != off) { p.off = off; return true; }
                MapThing t = m.Thing(id);
                if (t != null && t.off != off) { t.off = off; return true; }
                return false;
            });
        }

        public bool Rename(string id, string to)
        {
            // The new id is checked against the current file before any step: it must pass
            // MapIds.Valid and must not belong to another piece or thing. Renaming to the same id
            // passes here, but the edit then refuses it.
            if (!MapIds.Valid(to) || (to != id && Map.Taken(to))) { return false; }
            bool done = Step(m =>
            {
                if (to == id) { return false; }
                MapPiece p = m.Piece(id);
                if (p != null) { p.id = to; }
                else
                {
                    MapThing t = m.Thing(id);
                    if (t != null) { t.id = to; }
                    else { return false; }
                }
                return true;
            });
            // The selection follows the new id, and knot refs are rewritten to the new piece id as
            // well.
            if (done && Picked.Remove(id)) { Picked.Add(to); }
            for (int i = 0; i < Knots.Count; i++) { if (Knots[i].Piece == id) { Knots[i] = new KnotRef(to, Knots[i].Line, Knots[i].Knot); } }
            return done;
        }
        public bool Label(string id, string label)
        {
            return Step(m =>
            {
                MapPiece p = m.Piece(id);
                // A null label is stored as empty, and the comparison applies the same rule.
                if (p == null || p.label == (label ?? "")) { return false; }
                p.label = label ?? ""; return true;
            });
        }
        public bool DeletePicked()
        {
            // Ids are copied out first; PickNone then clears the selection whether or not anything
            // was deleted.
            var ids = new HashSet<string>(Picked);
            // Picked knots play no part: only the whole pieces and things in Picked are removed.
            bool any = Step(m => m.pieces.RemoveAll(p => ids.Contains(p.id)) + m.things.RemoveAll(t => ids.Contains(t.id)) > 0);
            PickNone();
            return any;
        }

        /// One step, offset on the board: the selection becomes the copies,
        /// picked like any paste.
        public List<string> Duplicate(Vector2 by)
        {
            string text = Copy();
            // Nothing picked gives an empty list and no step.
            return text == null ? new List<string>() : Paste(text, null, by);
        }

        /// What goes on the clipboard, as JSON: the picked pieces and things
        /// with their ids as authored, and the point the clip sits at.
        [Serializable]
        public sealed class MapClip
        {
            /// <summary>
            /// Paste checks this against ClipTag, and IsClip looks for the field name in the text.
            /// </summary>
            public int mapClip = ClipTag;
            public float x;
            public float y;
            public List<MapPiece> pieces = new List<MapPiece>();
            public List<MapThing> things = new List<MapThing>();
        }
        public string Copy()
        {
            var clip = new MapClip();
            Vector2 at = Vector2.zero;
            var n = 0;
            foreach (MapPiece p in Map.pieces)
            {
                if (!Picked.Contains(p.id)) { continue; }
                clip.pieces.Add(p.Copy());
                at += new Vector2(p.x, p.y);
                n++;
            }
            foreach (MapThing t in Map.things)
            {
                if (!Picked.Contains(t.id)) { continue; }
                clip.things.Add(t.Copy());
                at += new Vector2(t.x, t.y);
                n++;
            }
            // Returns null when nothing is picked. Otherwise the clip point is the mean of the
            // origins: (0,0) and (4,2) give (2,1).
            if (n == 0) { return null; }
            /* the clip sits at the mean of what it holds */
            clip.x = at.x / n; clip.y = at.y / n;
            return MapText.Json(clip);
        }
        /// <summary>
        /// Only a quick text test for the quoted field name; Paste still parses the text and checks
        /// the tag.
        /// </summary>
        public static bool IsClip(string text) { return text != null && text.Contains($"\"mapClip\""); }
        /// At `at` when given, else with the copied set shifted by `by`.
        /// One step, applied to the current file; nothing pasted yields no step.
        public List<string> Paste(string text, Vector2? at, Vector2 by = default)
        {
            var made = new List<string>();
            if (!IsClip(text)) { return made; }
            MapClip clip;
            // Text that mentions the field but does not parse yields no paste.
            try { clip = (MapClip)MapText.Object(text, typeof(MapClip)); }
            catch (Exception) { return made; /* not a clip after all */ }
            if (clip == null || clip.mapClip != ClipTag) { return made; }
            // Missing lists are read as empty, and the clip's objects are tidied in a file of
            // their own before any of them enter the map.
            var file = new MapFile { pieces = clip.pieces ?? new List<MapPiece>(), things = clip.things ?? new List<MapThing>() };
            MapText.Tidy(file);
            /* with a target, the clip's point lands on it; otherwise the
               copies shift by `by` */
            Vector2 shift = at.HasValue ? at.Value - new Vector2(clip.x, clip.y) : by;
            // With a target, clip point (2,1) and a target of (10,10) give a shift of (8,9), so a
            // piece at (4,2) lands at (12,11).
            Step(m =>
            {
                foreach (MapPiece p in file.pieces)
                {
                    // Pieces of unknown kind are skipped.
                    if (p == null || MapKinds.Find(p.kind) == null) { continue; }
                    // Ids are freed against the live file one at a time, so clashes with the map
                    // or within the clip get suffixes; an empty id falls back to the kind.
                    p.id = m.FreeId(string.IsNullOrEmpty(p.id) ? p.kind : p.id);
                    p.x += shift.x; p.y += shift.y;
                    m.pieces.Add(p); made.Add(p.id);
                }
                foreach (MapThing t in file.things)
                {
                    // Things with unknown names are skipped likewise.
                    if (t == null || !MapText.Known(t.thing)) { continue; }
                    t.id = m.FreeId(string.IsNullOrEmpty(t.id) ? t.thing : t.id);
                    t.x += shift.x; t.y += shift.y;
                    m.things.Add(t); made.Add(t.id);
                }
                return made.Count > 0;
            });
            // The pasted ids replace the selection; when none were pasted, this leaves nothing
            // picked.
            Picked.Clear(); Knots.Clear();
            foreach (string id in made) { Picked.Add(id); }
            Version++;
            return made;
        }

        /// Swap in another file as one undoable step.
        public void Replace(MapFile map)
        {
            // The old file is kept for undo as it is, since it is no longer edited. Push clears
            // redo and bumps, and Forget then drops picks the new file lacks.
            MapFile before = Map;
            Map = map;
            Push(before);
            Forget();
        }
    }
}

using System.Collections.Generic;
using System.Diagnostics;
using Core;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Environment
{
    /// <summary>
    /// Keeps the pieces of a village layout made around the camera and takes back those
    /// far from it, spreading the work over several frames.
    ///
    /// A piece is made after the pieces it needs, and those stay while something still
    /// holds them. In the game only one forest grows at a time.
    ///
    /// If the layout has changed it hands back to the area to stream it again.
    /// </summary>
    public sealed class VillageStream
    {
        public const string RootName = "Village Stream";
        #region Fields

        private static readonly Stopwatch Watch = Stopwatch.StartNew();

        // How far out to look for what the camera does not see yet
        private const float Reach = 12f;
        // How far out something has to be before it goes
        private const float Keep = 25f;
        // Places lined up like this so the bounds do not wobble
        private const float Snap = 4f;
        // Size of one cell used to find things near th camera
        private const float Cell = 24f;
        // Most time a single frame gives out, each pass
        private const double GameMs = 2.5;
        private const double EditorMs = 6d;
        // Most things taken back in one frame of the game
        private const int GameDrops = 40;

        // Shared by all areas: the time left this frame, the drops left, the forest
        // still growing and the frame last settled
        private static double _until;
        /// <summary>
        /// The drop count is shared by every area and is reset once per settle.
        /// </summary>
        private static int _drops;
        private static ForestArea _growing;
        private static int _frame = -1;

        private readonly VillageArea _area;
        private readonly int _version;
        // None of these move, so they are worked out once
        private readonly Rect[] _bounds;
        private readonly Dictionary<Vector2Int, List<int>> _cells = new Dictionary<Vector2Int, List<int>>();

        // Made things
        private readonly GameObject[] _made;
        private readonly int[] _held;
        private readonly bool[] _woods;
        private readonly HashSet<int> _live = new HashSet<int>();

        // What is wanted this frame, and where it has come to
        private readonly List<int> _toMake = new List<int>();
        private readonly List<int> _toDrop = new List<int>();
        private int _makeAt;
        private int _dropAt;
        private int _pass;
        private readonly int[] _marked;

        // The box around the camera last looked at, and whether anything is wanted in it
        private Rect _want;
        private bool _near;
        private bool _looked;

        private Transform _root;
        private Transform _stage;
        private Transform[] _groups;
        private static readonly HashSet<GameObject> Roots = new HashSet<GameObject>();
        #endregion
        #region Properties
        public VillageLayout Layout { get; }
        #endregion
        #region Core Mechanics

        public VillageStream(VillageArea area, VillageLayout layout)
        {
            _area = area;
            Layout = layout;
            _version = layout.version;
            var n = layout.pieces?.Length ?? 0;
            _bounds = new Rect[n];
            _made = new GameObject[n];
            _held = new int[n];
            _woods = new bool[n];
            _marked = new int[n];
            for (var i = 0; i < n; i++)
            {
                var p = layout.pieces[i];
                var b = p.bounds;
                if (b.width <= 0f && b.height <= 0f)
                {
                    // Only when both width and height are zero or less does the piece get a 6 by 6
                    // box around its position. A piece at (10, 20) gets (7, 17) to (13, 23).
                    b = new Rect((Vector2)p.position - Vector2.one * 3f, Vector2.one * 6f);
                }
                _bounds[i] = b;
                _woods[i] = p.prefab != null && p.prefab.TryGetComponent<ForestArea>(out _);
                // Every cell the bounds touch lists the piece. Bounds from (-5, 30) to (50, 40)
                // fall in cells x -1 to 2, y 1.
                var a = CellOf(b.min);
                var c = CellOf(b.max);
                for (var y = a.y; y <= c.y; y++)
                {
                    for (var x = a.x; x <= c.x; x++)
                    {
                        var key = new Vector2Int(x, y);
                        if (!_cells.TryGetValue(key, out var list))
                        {
                            _cells[key] = list = new List<int>();
                        }
                        list.Add(i);
                    }
                }
            }
        }

        /// <summary>
        /// Flooring puts negative coordinates into negative cells. At x = -5 the cell is -1, not 0.
        /// </summary>
        private static Vector2Int CellOf(Vector2 at) => new Vector2Int(
            Mathf.FloorToInt(at.x / Cell), Mathf.FloorToInt(at.y / Cell));

        // -- switches --

        /// <summary>Settle every active area within the time this frame gives out, once a
        /// frame in the game</summary>
        public static void SettleAll()
        {
            var play = Application.isPlaying;
            if (play)
            {
                // In the game, calls after the first in the same frame do nothing. In the editor
                // every call settles.
                if (_frame == Time.frameCount)
                {
                    return;
                }
                _frame = Time.frameCount;
            }
            ViewLod.Look();
            // All areas settled in this call share one deadline. The game asks FrameBudget for the
            // budget, while the editor always gets 6 ms.
            _until = Watch.Elapsed.TotalMilliseconds + (play ? FrameBudget.Spend(GameMs, 0.5) : EditorMs);
            _drops = GameDrops;
            // Walking backward keeps the indices still to visit unchanged if an entry at or after
            // i is removed while it settles.
            for (var i = VillageArea.All.Count - 1; i >= 0; i--)
            {
                var a = VillageArea.All[i];
                if (a != null && a.isActiveAndEnabled)
                {
                    a.Stream?.Settle();
                }
            }
        }

        private static bool TimeLeft => Watch.Elapsed.TotalMilliseconds < _until;

        // Whether any active area in the game still has pieces waiting to be made
        public static bool Busy
        {
            get
            {
                if (!Application.isPlaying)
                {
                    return false;
                }
                for (var i = VillageArea.All.Count - 1; i >= 0; i--)
                {
                    var a = VillageArea.All[i];
                    var s = a != null && a.isActiveAndEnabled ? a.Stream : null;
                    if (s != null && s._makeAt < s._toMake.Count)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion
        #region Core Mechanics

        public void Settle()
        {
            if (Layout == null || Layout.pieces == null)
            {
                return;
            }
            // The bounds and cells were worked out from the layout's version at construction. A
            // changed layout is handed back to the area instead of being read with stale tables.
            if (Layout.version != _version)
            {
                _area.Restream();
                return;
            }

            var cam = ViewLod.Sim;
            var want = ViewLod.Trees && cam.width > 0f && Streams(_area);
            // Snapping to steps of 4 keeps the box equal under small camera moves, so Gather does
            // not run again. For a camera spanning x 5 to 13, growing gives -7 to 25 and snapping
            // gives -8 to 28.
            var box = want ? Snapped(Grow(cam, Reach)) : Rect.zero;
            if (!_looked || want != _near || box != _want)
            {
                _looked = true;
                _near = want;
                _want = box;
                Gather();
            }

            if (_dropAt < _toDrop.Count)
            {
                LetSome();
            }
            if (_makeAt < _toMake.Count)
            {
                MakeSome();
            }
            // a root whose pieces are all gone, and which wants none, goes too
            if (_live.Count == 0 && _root != null && _makeAt >= _toMake.Count)
            {
                Unroot();
            }
        }

        /// <summary>An area with a hand-made village keeps it. The streaming only fills an
        /// empty field</summary>
        private static bool Streams(VillageArea area) =>
            area.transform.Find("Village") == null;

        private static Rect Grow(Rect r, float by) =>
            new Rect(r.xMin - by, r.yMin - by, r.width + by * 2f, r.height + by * 2f);

        private static Rect Snapped(Rect r) => Rect.MinMaxRect(
            Mathf.Floor(r.xMin / Snap) * Snap,
            Mathf.Floor(r.yMin / Snap) * Snap,
            Mathf.Ceil(r.xMax / Snap) * Snap,
            Mathf.Ceil(r.yMax / Snap) * Snap);

        // -- what is wanted --

        /// <summary>Decide what to give out and what to take back. Only runs the first
        /// time and when the wanted box around the camera has changed</summary>
        private void Gather()
        {
            _toDrop.Clear();
            _dropAt = 0;
            _toMake.Clear();
            _makeAt = 0;

            // The keep box reaches 25 further than the wanted box. Before snapping, a piece is
            // made within 12 of the camera rect and taken back only beyond 37, so a piece near one
            // edge does not come and go.
            var keep = Grow(_want, Keep);
            foreach (var i in _live)
            {
                if (!_near || !keep.Overlaps(_bounds[i]))
                {
                    _toDrop.Add(i);
                }
            }

            if (!_near || !_want.Overlaps(Layout.box))
            {
                return;
            }
            // A new pass number marks pieces seen in this Gather without clearing _marked. A piece
            // that spans several cells is then added only once.
            _pass++;
            var a = CellOf(_want.min);
            var b = CellOf(_want.max);
            for (var y = a.y; y <= b.y; y++)
            {
                for (var x = a.x; x <= b.x; x++)
                {
                    if (!_cells.TryGetValue(new Vector2Int(x, y), out var list))
                    {
                        continue;
                    }
                    foreach (var i in list)
                    {
                        if (_marked[i] == _pass)
                        {
                            continue;
                        }
                        _marked[i] = _pass;
                        if (_made[i] == null && _want.Overlaps(_bounds[i]))
                        {
                            _toMake.Add(i);
                        }
                    }
                }
            }
            // nearest first, so the ground under the camera comes out before the horizon
            var middle = _want.center;
            _toMake.Sort((a, b) =>
            {
                var d = (_bounds[a].center - middle).sqrMagnitude;
                return d.CompareTo((_bounds[b].center - middle).sqrMagnitude);
            });
        }

        #endregion
        #region Core Mechanics

        /// <summary>Make what is wanted while the frame still has time</summary>
        private void MakeSome()
        {
            var play = Application.isPlaying;
            while (_makeAt < _toMake.Count)
            {
                if (!TimeLeft)
                {
                    return;
                }
                var i = _toMake[_makeAt];
                // The piece may already have been made as the need of an earlier piece.
                if (_made[i] != null)
                {
                    _makeAt++;
                    continue;
                }
                // In the game only one forest grows at a time, and never a second on the
                // frame one has grown. Meanwhile the next piece that is not a forest is
                // moved ahead of it
                if (play && _woods[i])
                {
                    // A forest is held back while another forest made by this stream is still
                    // pending, or while any forest grew this frame. The first later entry that is
                    // neither a forest nor already made is moved into this slot and tried next. If
                    // none is left, this area waits for a later frame and the forest keeps its
                    // place.
                    if (ForestArea.GrownOnFrame == Time.frameCount
                        || _growing != null && _growing.Pending)
                    {
                        var next = _makeAt + 1;
                        while (next < _toMake.Count
                               && (_woods[_toMake[next]] || _made[_toMake[next]] != null))
                        {
                            next += 1;
                        }
                        if (next >= _toMake.Count)
                        {
                            return;
                        }
                        var tree = _toMake[next];
                        _toMake.RemoveAt(next);
                        _toMake.Insert(_makeAt, tree);
                        continue;
                    }
                }
                // The cursor moves on before making, so a piece whose Make gives back null is not
                // retried until the next Gather.
                _makeAt++;
                Make(i, 0);
                if (play && _woods[i] && _made[i] != null)
                {
                    _growing = _made[i].GetComponent<ForestArea>();
                }
                // Out of time it waits for the next frame. What did not come out yet is
                // still wanted
            }
        }

        /// <summary>Make a piece after the pieces it needs, and count it as holding each
        /// of them</summary>
        private void Make(int i, int depth)
        {
            // The depth cap of 8 ends the recursion even if the needs form a cycle. A need more
            // than 8 levels down is then not made first.
            if (_made[i] != null || depth > 8)
            {
                return;
            }
            var p = Layout.pieces[i];
            var needs = Layout.needs;
            for (var k = p.needFrom; k < p.needFrom + p.needCount && needs != null && k < needs.Length; k++)
            {
                if (needs[k] >= 0 && needs[k] < _made.Length)
                {
                    Make(needs[k], depth + 1);
                }
            }
            if (_root == null)
            {
                Begin();
            }
            var go = Layout.Make(i, _stage, Made);
            if (go == null)
            {
                return;
            }
            VillageLayout.Unsaved(go);
            // An out-of-range group index falls into the first or last group.
            var parent = _groups[Mathf.Clamp(p.group, 0, _groups.Length - 1)];
            go.transform.SetParent(parent, true);
            _made[i] = go;
            _live.Add(i);
            // Only needs that exist once this piece is made are counted as held. LetSome also
            // lowers the count only for needs that are still made, so the two sides stay matched.
            for (var k = p.needFrom; k < p.needFrom + p.needCount && needs != null && k < needs.Length; k++)
            {
                if (needs[k] >= 0 && needs[k] < _made.Length && _made[needs[k]] != null)
                {
                    _held[needs[k]]++;
                }
            }
        }

        private GameObject Made(int i) => i >= 0 && i < _made.Length ? _made[i] : null;

        // -- taking back --

        /// <summary>Take back what is no longer wanted, but only what nothing is still
        /// holding. Pieces it held that are no longer wanted follow</summary>
        private void LetSome()
        {
            var play = Application.isPlaying;
            var keep = Grow(_want, Keep);
            while (_dropAt < _toDrop.Count)
            {
                // In the game, taking back is limited by a count shared by all areas in a frame.
                // In the editor it is limited by time.
                if (play ? _drops <= 0 : !TimeLeft)
                {
                    return;
                }
                var i = _toDrop[_dropAt++];
                // A held piece is skipped and not kept in the list. It is added again at 421 when
                // its last holder goes and it lies outside the keep box.
                if (_made[i] == null || _held[i] > 0)
                {
                    continue;
                }
                _drops--;
                Gone(_made[i], false);
                _made[i] = null;
                _live.Remove(i);
                var p = Layout.pieces[i];
                var needs = Layout.needs;
                for (var k = p.needFrom; k < p.needFrom + p.needCount && needs != null && k < needs.Length; k++)
                {
                    var n = needs[k];
                    if (n < 0 || n >= _made.Length || _made[n] == null)
                    {
                        continue;
                    }
                    // The count never goes below zero.
                    _held[n] = Mathf.Max(0, _held[n] - 1);
                    if (_held[n] == 0 && (!_near || !keep.Overlaps(_bounds[n])))
                    {
                        // what it was holding and is no longer wanted is taken back next
                        _toDrop.Add(n);
                    }
                }
            }
        }

        #endregion
        #region Core Mechanics

        /// <summary>Make the holder, its inactive stage and its groups, after clearing
        /// holders left over from before</summary>
        private void Begin()
        {
            // Holders with this name that are not listed in Roots are taken back before a new one
            // is made.
            Leftovers(_area.transform);
            _root = new GameObject(RootName) {hideFlags = HideFlags.DontSave}.transform;
            _root.SetParent(_area.transform, false);
            _root.position = Vector3.zero;
            // Holders are listed here so that Leftovers, called for any area, passes over the ones
            // still in use.
            Roots.Add(_root.gameObject);
            _stage = new GameObject("Stage") {hideFlags = HideFlags.DontSave}.transform;
            _stage.SetParent(_root, false);
            // Anything created under this inactive stage stays inactive in the hierarchy until it
            // is moved into an active group.
            _stage.gameObject.SetActive(false);
            // With no groups named, everything goes into one group called "Village".
            var names = Layout.groups != null && Layout.groups.Length > 0
                ? Layout.groups
                : new[] { "Village" };
            _groups = new Transform[names.Length];
            for (var i = 0; i < names.Length; i++)
            {
                _groups[i] = new GameObject(names[i]) {hideFlags = HideFlags.DontSave}.transform;
                _groups[i].SetParent(_root, false);
            }
        }

        private void Unroot()
        {
            Roots.Remove(_root.gameObject);
            Kill(_root.gameObject, soon: true);
            _root = null;
            _stage = null;
            _groups = null;
        }

        /// <summary>Take everything back and drop the holder, so the next change of the
        /// map is read on a quiet field</summary>
        public void Clear()
        {
            foreach (var i in _live)
            {
                // forests are told they are going away
                if (_made[i] != null && _made[i].TryGetComponent<ForestArea>(out var forest))
                {
                    forest.GoingAway();
                }
            }
            for (var i = 0; i < _made.Length; i++)
            {
                _made[i] = null;
                _held[i] = 0;
            }
            _live.Clear();
            _toMake.Clear();
            _toDrop.Clear();
            _makeAt = _dropAt = 0;
            // Resetting this makes the next Settle gather again from scratch.
            _looked = false;
            if (_root != null)
            {
                Unroot();
            }
        }

        /// <summary>Remove a made piece, telling a forest first that it is going away</summary>
        private static void Gone(GameObject go, bool soon)
        {
            if (go == null)
            {
                return;
            }
            if (go.TryGetComponent<ForestArea>(out var forest))
            {
                forest.GoingAway();
            }
            Kill(go, soon);
        }

        /// <summary>Take back a holder that lost its handle</summary>
        public static void Leftovers(Transform area)
        {
            for (var i = area.childCount - 1; i >= 0; i--)
            {
                var go = area.GetChild(i).gameObject;
                // only holders this stream named - others stream too
                if (!go.name.StartsWith(RootName) || Roots.Contains(go))
                {
                    continue;
                }
                Kill(go, soon: true);
            }
        }

        private static void Kill(GameObject thing, bool soon)
        {
            if (thing == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                Object.Destroy(thing);
                return;
            }
            // Outside the game only what is not asked to go soon is destroyed at once
            if (!soon)
            {
                Object.DestroyImmediate(thing);
            }
#if UNITY_EDITOR
            else
            {
                UnityEditor.EditorApplication.delayCall += () =>
                {
                    if (thing != null)
                    {
                        Object.DestroyImmediate(thing);
                    }
                };
            }
#endif
        }

        #endregion
    }
}

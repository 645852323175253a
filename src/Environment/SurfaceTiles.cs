/*
 * Keeps a grid of sprite tiles around the current view, each 16 world units square, whose pixels
 * come from a cache keyed by KeyOf or from the Paint callback. Build and Stream decide which tiles
 * should exist: they drop tiles that left the wanted set or the view, then build the nearest
 * missing or stale ones at once or park them in a due list. Pump, run from LateUpdate on a shared
 * root object, merges every live instance's due list and builds the nearest tiles within a
 * per-frame count and time budget. It can also hand painting to worker threads, whose results Land
 * applies back on the main thread.
 */
using Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Environment
{
    internal sealed class SurfaceTiles
    {
        /// <summary>
        /// 16 texels per unit and 16 units per tile give 256 texels across; a one-texel apron on
        /// each side makes each texture 258 square.
        /// </summary>
        public const int PerUnit = 16;
        public const int TileUnits = 16;
        public const int TileTexels = PerUnit * TileUnits;
        public const int Apron = 1;
        public const int Side = TileTexels + Apron * 2;

        private readonly MonoBehaviour _owner;
        private readonly string _name;
        private readonly int _order;
        private readonly Dictionary<Vector2Int, Tile> _tiles = new();
        private readonly List<Vector2Int> _due = new();
        /// <summary>
        /// Range of tile keys last examined by Stream; an x of int.MinValue never equals a real
        /// range, so the next pass runs in full.
        /// </summary>
        private RectInt _looked = new(int.MinValue, 0, 0, 0);
        /// <summary>
        /// Play mode looks 40 units past the view and builds up to 2 tiles within 2 ms per pump;
        /// edit mode uses 24 units, 4 tiles and 16 ms. At most 2 fills run on workers at once, and
        /// at most 32 renderers wait in the spare pool.
        /// </summary>
        private const float GameReach = 40f;
        private const int MadePerFrame = 2;
        private const double GameBudget = 2;
        private const float EditorReach = 24f;
        private const int EditorPerTick = 4;
        private const double EditorBudget = 16;
        private const int OnThreads = 2;
        private const int Spares = 32;

        public SurfaceTiles(
            MonoBehaviour owner, string name, int order)
        {
            _owner = owner;
            _name = name;
            _order = order;
        }

        /// <summary>
        /// _behind stays true while this instance has due tiles. _here turns on after a worker fill
        /// fails, so later tiles of this instance are painted on the main thread.
        /// </summary>
        private bool _behind;
        private bool _here;
        public Material Material;
        public Func<int> OrderOf;
        /// <summary>
        /// Hash of a tile's content, also used as its cache key; a tile whose built hash equals it
        /// needs no repaint.
        /// </summary>
        public Func<Vector2Int, ulong> KeyOf;
        /// <summary>
        /// Fills a cleared Side by Side buffer and returns false when the tile has nothing to show,
        /// which releases the tile's texture.
        /// </summary>
        public Func<Vector2Int, Color32[], bool> Paint;
        public ICollection<Vector2Int> Wanted;
        /// <summary>
        /// While no tile is loaded, Stream does nothing unless Bounds overlaps the area around the
        /// view.
        /// </summary>
        public Rect Bounds;

        /// <summary>
        /// True while any worker fill is still out or any registered instance has due tiles.
        /// </summary>
        public static bool Busy
        {
            get
            {
                if (_away > 0) return true;
                foreach (SurfaceTiles c in Live)
                    if (c._behind) return true;
                return false;
            }
        }

        /// <summary>
        /// Floors, so negative positions map correctly: (-1, 33) becomes key (-1, 2).
        /// </summary>
        public static Vector2Int At(Vector2 at) =>
            new(Mathf.FloorToInt(at.x / TileUnits),
                Mathf.FloorToInt(at.y / TileUnits));

        public static Rect Square(Vector2Int key) =>
            new(key.x * TileUnits, key.y * TileUnits, TileUnits, TileUnits);

        /// <summary>
        /// World position of the texture's first apron texel; key (0,0) gives (-0.0625, -0.0625).
        /// </summary>
        public static Vector2 Corner(Vector2Int key) =>
            Square(key).min - Vector2.one * (Apron / (float)PerUnit);

        /// <summary>
        /// Calls each for every key from the tile holding low to the tile holding high, both
        /// inclusive, row by row; low (0,0) and high (20,5) visit (0,0) and (1,0).
        /// </summary>
        public static void Over(
            Vector2 low, Vector2 high, Action<Vector2Int> each)
        {
            Vector2Int a = At(low), b = At(high);
            for (int y = a.y; y <= b.y; y++)
                for (int x = a.x; x <= b.x; x++)
                    each(new Vector2Int(x, y));
        }

        public void Build()
        {
            if (!Live.Contains(this)) Live.Add(this);
            // Touching Root in play mode creates the shared object whose Pumping component drives
            // Pump.
            if (Application.isPlaying) _ = Root;
            List<Vector2Int> gone = null;
            // Keys are collected first because the dictionary cannot change while being
            // enumerated; a null Wanted drops every tile.
            foreach (Vector2Int at in _tiles.Keys)
                if (Wanted == null || !Wanted.Contains(at))
                    (gone ??= new()).Add(at);
            if (gone is not null)
                foreach (Vector2Int at in gone)
                {
                    Drop(_tiles[at]);
                    _tiles.Remove(at);
                }
            if (Wanted == null) return;
            // Refreshing want lets the following Stream find kept tiles whose content hash has
            // changed.
            foreach (Tile tile in _tiles.Values) tile.want = KeyOf(tile.key);
            Stream(true);
        }

        public void Show(bool shown)
        {
            // Hiding also drops pending work; showing enables only tiles that hold a texture, so
            // tiles whose paint came back empty stay off.
            if (!shown) _behind = false;
            if (!shown) _due.Clear();
            foreach (Tile tile in _tiles.Values)
                if (tile.surface != null)
                    tile.surface.enabled =
                        shown && tile.texture != null;
        }

        public void Clear()
        {
            foreach (Tile tile in _tiles.Values) Drop(tile);
            _tiles.Clear();
            _due.Clear();
            Live.Remove(this);
            _behind = false;
        }

        /// <summary>
        /// Destroys children of the owner whose names begin with any given prefix, sparing the
        /// surfaces of current tiles. Owned is a static set reused between calls. Children are
        /// walked from the last index down because an edit-mode Kill removes a child at once and
        /// shifts later indices.
        /// </summary>
        public void Leftovers(params string[] names)
        {
            Owned.Clear();
            foreach (Tile tile in _tiles.Values)
                if (tile.surface != null)
                    Owned.Add(tile.surface.gameObject);
            Transform parent = _owner.transform;
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                if (Owned.Contains(child)) continue;
                foreach (string name in names)
                    if (child.name.StartsWith(name))
                    {
                        Kill(child);
                        break;
                    }
            }
        }

        /// <summary>
        /// Builds one tile on the main thread, from the cache when it holds a matching picture,
        /// otherwise by calling Paint.
        /// </summary>
        private void Make(Vector2Int key)
        {
            if (!Wanted.Contains(key)) return;
            ulong hash = KeyOf(key);
            Tile tile = Entry(key);
            tile.want = hash;
            // Nothing to do when the drawn pixels already match the wanted hash.
            if (tile.built == hash) return;
            // built is recorded before painting, so a hash whose Paint returns false is not tried
            // again while it remains the wanted hash.
            tile.built = hash;
            byte[] kept = GenCache.Get(hash);
            int at;
            // A cached block is used only when it is exactly Side by Side; any other size is
            // repainted.
            if ((at = GenCache.PixelsAt(kept, out int rows, out int cols)) >= 0 &&
                rows == Side && cols == Side)
            {
                Draw(tile, kept, at, null);
                return;
            }
            // Pixels is one static buffer shared by all instances and used here on the main
            // thread; clearing it keeps one tile's colors out of the next.
            System.Array.Clear(Pixels, 0, Pixels.Length);
            if (Paint(key, Pixels))
            {
                GenCache.Put(hash, GenCache.Picture(
                    Pixels, Side, Side, Vector2.zero, Vector2.zero));
                Draw(tile, null, 0, Pixels);
                return;
            }
            Forget(tile);
        }

        /// <summary>
        /// Returns the existing tile for key or adds a new one covering Square(key).
        /// </summary>
        private Tile Entry(Vector2Int key) =>
            _tiles.TryGetValue(key, out Tile tile) ? tile :
                _tiles[key] = new() { key = key, rect = Square(key) };

        private void Draw(
            Tile tile, byte[] kept, int at, Color32[] pixels)
        {
            // Edit-mode Apply marks a texture no longer readable, so it cannot take new pixels and
            // is released so Dress supplies a fresh one.
            if (tile.texture != null && !tile.texture.isReadable)
                Forget(tile);
            if (tile.surface == null) Dress(tile);
            // Cached bytes are copied starting at offset at; freshly painted colors are set
            // directly.
            if (kept != null)
                tile.texture.SetPixelData(kept, 0, at);
            else
                tile.texture.SetPixels32(pixels);
            tile.texture.Apply(false, !Application.isPlaying);
            tile.surface.sharedMaterial = Material;
            tile.surface.sortingOrder = OrderOf != null ? OrderOf() : _order;
            // The renderer follows the owner's active state, so a tile drawn while the owner is
            // disabled stays hidden.
            tile.surface.enabled = _owner.isActiveAndEnabled;
            Transform at3 = tile.surface.transform;
            // With a bottom-left pivot, placing the renderer at the tile's min corner lines the
            // sprite up with Square(key).
            at3.position = new(tile.rect.xMin, tile.rect.yMin, 0);
            at3.rotation = Quaternion.identity;
            at3.localScale = Vector3.one;
        }

        private void Dress(Tile tile)
        {
            // In play mode a pooled renderer is reused when its sprite still has a readable
            // texture; unusable ones are destroyed through Let.
            if (Application.isPlaying)
                while (Spare.Count > 0)
                {
                    SpriteRenderer spare = Spare.Pop();
                    if (spare != null && spare.sprite != null &&
                        spare.sprite.texture is { } texture &&
                        texture.isReadable)
                    {
                        texture.name = _name;
                        tile.texture = texture;
                        tile.surface = spare;
                        return;
                    }
                    Let(spare);
                }
            // Fresh 258-square RGBA32 texture with no mipmaps and linear color, hidden and never
            // saved.
            tile.texture = new(Side, Side, TextureFormat.RGBA32, false, true)
            {
                name = _name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            GameObject fixin = new(Application.isPlaying ?
                "Surface Tile" : $"{_name} Tile {tile.key.x} {tile.key.y}")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Play-mode tiles hang under the persistent Root; edit-mode tiles hang under the owner
            // with names carrying their key.
            fixin.transform.SetParent(
                Application.isPlaying ? Root : _owner.transform, false);
            tile.surface = fixin.AddComponent<SpriteRenderer>();
            tile.surface.sortingLayerName = "GroundClutter";
            // The sprite rect leaves out the one-texel apron on every side, so 256 texels are
            // shown, and at 16 per unit they span exactly one tile; bilinear samples at the edge
            // read apron texels.
            tile.surface.sprite = Sprite.Create(tile.texture,
                new(Apron, Apron, TileTexels, TileTexels),
                Vector2.zero, PerUnit, 0, SpriteMeshType.FullRect);
            tile.surface.sprite.hideFlags = HideFlags.HideAndDontSave;
        }

        /// <summary>
        /// Works out which tiles belong around the view, drops the rest, and builds or queues the
        /// missing and stale ones; now allows building visible tiles at once.
        /// </summary>
        public void Stream(bool now)
        {
            if (Headless.Active && Application.isPlaying)
            {
                _behind = false;
                _due.Clear();
                return;
            }
            ViewLod.Look();
            // If the last pass left tiles due, this pass runs even when the view range has not
            // changed.
            bool was = _behind;
            _behind = false;
            // No wanted tiles or no view: clear pending work and reset _looked so the next pass is
            // not skipped.
            if (Wanted == null || Wanted.Count <= 0 ||
                ViewLod.Seen.width <= 0)
            {
                _due.Clear();
                _looked = new(int.MinValue, 0, 0, 0);
                return;
            }
            // A far view unloads every tile; default _looked differs from the sentinel so the
            // reset is distinct.
            if (ViewLod.Far)
            {
                if (_tiles.Count > 0)
                {
                    foreach (Tile gone in _tiles.Values) Drop(gone);
                    _tiles.Clear();
                }
                _due.Clear();
                _looked = default;
                return;
            }
            // Example in play mode: a 32 by 18 view gives span (56, 49), so lived is 112 by 98
            // units around the view center.
            Vector2 at = ViewLod.Seen.center;
            Vector2 span =
                ViewLod.Seen.size * 0.5f + Vector2.one *
                (Application.isPlaying ? GameReach : EditorReach);
            Rect lived = new(at - span, span * 2);
            // grab is lived widened by one tile on each side; tiles are created only inside lived
            // but dropped only outside grab, so small camera moves near an edge do not rebuild
            // them.
            Rect grab = new(
                lived.position - Vector2.one * TileUnits,
                lived.size + Vector2.one * TileUnits * 2);
            if (_tiles.Count == 0 && !Bounds.Overlaps(grab))
            {
                _due.Clear();
                return;
            }
            Vector2Int low = At(grab.min), high = At(grab.max);
            RectInt looking = new(low, high - low);
            // An unchanged range with nothing left over and no request to build now needs no work.
            if (!now && !was && looking.Equals(_looked)) return;
            _looked = looking;
            List<Vector2Int> closed = null;
            foreach (KeyValuePair<Vector2Int, Tile> kept in _tiles)
                if (!grab.Overlaps(kept.Value.rect))
                    (closed ??= new()).Add(kept.Key);
            if (closed is not null)
                foreach (Vector2Int at2 in closed)
                {
                    Drop(_tiles[at2]);
                    _tiles.Remove(at2);
                }
            Rect seen = ViewLod.Seen;
            _due.Clear();
            Missing.Clear();
            Vector2Int lo = At(lived.min), hi = At(lived.max);
            for (int y = lo.y; y <= hi.y; y++)
                for (int x = lo.x; x <= hi.x; x++)
                {
                    Vector2Int at3 = new(x, y);
                    // New keys only: tiles already in the dictionary are handled by the stale
                    // check below, so no key is listed twice.
                    if (!_tiles.ContainsKey(at3) && Wanted.Contains(at3))
                        Missing.Add(at3);
                }
            // Stale tiles count as missing unless a worker is already filling their wanted hash.
            foreach (Tile tile in _tiles.Values)
                if (tile.want != tile.built && tile.away != tile.want)
                    Missing.Add(tile.key);
            if (Missing.Count > 0)
            {
                // The Nearer comparer reads the static _middle, so it is set right before sorting.
                _middle = at;
                Missing.Sort(Nearer);
                bool covered = BuildQueue.Covered;
                foreach (Vector2Int at2 in Missing)
                    if (covered ?
                            BuildQueue.RushRoom :
                            now && seen.Overlaps(Square(at2)))
                        Make(at2);
                    else
                        _due.Add(at2);
                _behind = _due.Count > 0;
            }
        }

        /// <summary>
        /// Runs once per LateUpdate: applies finished worker fills, then serves due tiles from all
        /// live instances in order of distance to the view center.
        /// </summary>
        private static void Pump()
        {
            // Landing first updates tile state before due keys are checked.
            Land();
            Queue.Clear();
            Vector2 center = ViewLod.Seen.center;
            // Walked backwards because Clear removes a destroyed owner's instance from Live.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                SurfaceTiles c = Live[i];
                if (c._owner == null) { c.Clear(); continue; }
                if (c._due.Count <= 0 || !c._owner.isActiveAndEnabled) continue;
                foreach (Vector2Int at in c._due)
                    Queue.Add(new()
                    {
                        tiles = c, key = at,
                        away = (Square(at).center - center).sqrMagnitude
                    });
            }
            if (Queue.Count <= 0) return;
            Queue.Sort(Nearest);
            bool playing = Application.isPlaying;
            bool covered = BuildQueue.Covered;
            int perFrame = playing ? MadePerFrame : EditorPerTick;
            int made = 0;
            double limit = playing ? GameBudget : EditorBudget;
            Clock.Restart();
            foreach (Due due in Queue)
            {
                SurfaceTiles c = due.tiles;
                // Keys that were built, dropped or sent meanwhile are skipped.
                if (!c.Wants(due.key)) continue;
                Func<Vector2Int, Color32[], bool> apart =
                    c._here ? null : (c._owner as IPaintsApart)?.PaintApart();
                if (apart != null)
                {
                    // With two fills out the key is skipped and stays due for a later pump.
                    if (_away < OnThreads)
                        c.Send(due.key, apart);
                    continue;
                }
                // Unless covered, the first tile always goes; later ones need the count under its
                // limit, time under budget and, in play mode, FrameBudget left. In play mode the
                // third tile is refused because made is already 2.
                bool go = covered ?
                    BuildQueue.RushRoom :
                    made == 0 ||
                        made < perFrame &&
                        Clock.Elapsed.TotalMilliseconds < limit &&
                        (!playing || FrameBudget.Left > 0);
                if (!go) continue;
                ++made;
                // A failing build is logged and the loop moves on to other tiles.
                try { c.Make(due.key); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
            // Every instance then prunes its due list.
            foreach (SurfaceTiles c in Live) c.Left();
        }

        /// <summary>
        /// Compacts _due in place, keeping the still-wanted keys in order, and updates _behind.
        /// </summary>
        private void Left()
        {
            int kept = 0;
            for (int i = 0; i < _due.Count; i++)
                if (Wants(_due[i])) _due[kept++] = _due[i];
            _due.RemoveRange(kept, _due.Count - kept);
            _behind = kept > 0;
        }

        /// <summary>
        /// True for a wanted key that is not loaded yet, or whose tile is stale and not already
        /// being filled with its wanted hash.
        /// </summary>
        private bool Wants(Vector2Int key)
        {
            if (Wanted == null || !Wanted.Contains(key)) return false;
            if (!_tiles.TryGetValue(key, out Tile tile)) return true;
            return tile.want != tile.built && tile.away != tile.want;
        }

        private static readonly List<SurfaceTiles> Live = new();
        /// <summary>
        /// Number of fills handed to workers whose results Land has not yet taken.
        /// </summary>
        private static int _away;
        private static readonly HashSet<GameObject> Owned = new();
        private static readonly Color32[] Pixels = new Color32[Side * Side];
        private static readonly List<Vector2Int> Missing = new();
        private static Vector2 _middle;
        /// <summary>
        /// Orders keys by squared distance from tile center to _middle; with _middle (0,0), keys
        /// (0,0) and (-1,0) tie at 128 and (1,1) follows at 1152.
        /// </summary>
        private static readonly Comparison<Vector2Int> Nearer = (a, b) =>
        {
            Vector2 da = Square(a).center - _middle;
            Vector2 db = Square(b).center - _middle;
            return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
        };

        private struct Due
        {
            public SurfaceTiles tiles;
            public Vector2Int key;
            /// <summary>
            /// Squared distance from the tile center to the view center.
            /// </summary>
            public float away;
        }

        private static readonly List<Due> Queue = new();
        private static readonly Comparison<Due> Nearest = (a, b) =>
            a.away.CompareTo(b.away);

        private static readonly Stopwatch Clock = new();

        /// <summary>
        /// Worker threads enqueue finished fills here; Land drains it on the main thread.
        /// </summary>
        private static readonly ConcurrentQueue<Fill> Landed = new();

        /// <summary>
        /// Pixel arrays reused by worker fills; accessed under a lock because workers take them.
        /// </summary>
        private static readonly Stack<Color32[]> Buffers = new();

        private sealed class Tile
        {
            public Vector2Int key;
            public Rect rect;
            /// <summary>
            /// built is the hash drawn, want the hash wanted, away the hash being filled by a
            /// worker; Land resets away to 0 when its fill comes back.
            /// </summary>
            public ulong built, want, away;
            public Texture2D texture;
            public SpriteRenderer surface;
        }

        private sealed class Fill
        {
            public SurfaceTiles tiles;
            public Tile tile;
            public ulong hash;
            public Func<Vector2Int, Color32[], bool> paint;
            /// <summary>
            /// A fill carries either cached bytes with their offset or painted pixels; any says
            /// whether there is something to draw.
            /// </summary>
            public byte[] kept;
            public int at;
            public Color32[] pixels;
            public bool any;
            public Exception failed;
        }

        private sealed class Pumping : MonoBehaviour
        {
            private void LateUpdate() => Pump();
        }

        /// <summary>
        /// Created on first use and kept across scene loads; its Pumping component drives Pump.
        /// </summary>
        private static Transform Root
        {
            get
            {
                if (_root == null)
                {
                    GameObject found = new("Surface Tiles")
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                    UnityEngine.Object.DontDestroyOnLoad(found);
                    found.AddComponent<Pumping>();
                    _root = found.transform;
                }
                return _root;
            }
        }
        private static Transform _root;
        /// <summary>
        /// Hidden play-mode renderers with readable textures, kept for Dress to reuse.
        /// </summary>
        private static readonly Stack<SpriteRenderer> Spare = new();

        /// <summary>
        /// Marks the tile as wanting the current hash and, unless that hash is already drawn or in
        /// flight, posts a worker fill for it.
        /// </summary>
        private void Send(Vector2Int key, Func<Vector2Int, Color32[], bool> paint)
        {
            ulong hash = KeyOf(key);
            Tile tile = Entry(key);
            tile.want = hash;
            if (tile.built == hash || tile.away == hash) return;
            tile.away = hash;
            ++_away;
            Fill fill = new()
            {
                tiles = this, tile = tile, hash = hash, paint = paint
            };
            // The fill object carries the tile and hash so the worker never reads this instance's
            // dictionary.
            Core.Work.Run("SurfaceTiles.Fill", () => Filling(fill), false);
        }

        /// <summary>
        /// Runs on a worker: reads the cache or paints into a pooled buffer, storing any exception
        /// rather than throwing.
        /// </summary>
        private static void Filling(Fill fill)
        {
            try
            {
                // A tile whose wanted hash changed after sending is skipped; any stays false.
                if (fill.tile.want == fill.hash)
                {
                    byte[] kept = GenCache.Get(fill.hash);
                    int at = GenCache.PixelsAt(kept, out int rows, out int cols);
                    if (at >= 0 && rows == Side && cols == Side)
                    {
                        fill.kept = kept;
                        fill.at = at;
                        fill.any = true;
                    }
                    else
                    {
                        fill.pixels = Take();
                        fill.any = fill.paint(fill.tile.key, fill.pixels);
                        if (fill.any)
                            GenCache.Put(fill.hash, GenCache.Picture(
                                fill.pixels, Side, Side, Vector2.zero, Vector2.zero));
                    }
                }
            }
            catch (Exception e) { fill.failed = e; }
            // Always enqueued, even after an exception, so Land can lower _away and clear
            // tile.away.
            Landed.Enqueue(fill);
        }

        /// <summary>
        /// Applies finished fills on the main thread and returns whether any tile was drawn or
        /// cleared.
        /// </summary>
        private static bool Land()
        {
            bool any = false;
            while (Landed.TryDequeue(out Fill fill))
            {
                --_away;
                Tile tile = fill.tile;
                SurfaceTiles c = fill.tiles;
                if (tile.away == fill.hash) tile.away = 0;
                // Results apply only if the owner lives, the same tile object is still in the
                // dictionary, it still wants this hash and has not already built it.
                if (c._owner != null && (c._tiles.TryGetValue(
                    tile.key, out Tile kept) && ReferenceEquals(kept, tile) &&
                    tile.want == fill.hash && tile.built != fill.hash))
                    if (fill.failed is not null)
                    {
                        BuildQueue.Failed(fill.failed);
                        // After a failure this instance paints on the main thread, and the tile is
                        // requeued while the owner is active.
                        c._here = true;
                        if (c._owner.isActiveAndEnabled)
                        {
                            c._due.Add(tile.key);
                            c._behind = true;
                        }
                    }
                    else
                    {
                        tile.built = fill.hash;
                        if (fill.any) c.Draw(
                            tile, fill.kept, fill.at, fill.pixels);
                        else Forget(tile);
                        any = true;
                    }
                // The pixel buffer returns to the pool whether or not the result was used.
                if (fill.pixels != null) Give(fill.pixels);
            }
            return any;
        }

        /// <summary>
        /// Pops a pooled buffer and clears it, or allocates a new Side by Side array when the pool
        /// is empty.
        /// </summary>
        private static Color32[] Take()
        {
            Color32[] pixels = null;
            lock (Buffers)
                if (Buffers.Count > 0) pixels = Buffers.Pop();
            if (pixels == null) return new Color32[Side * Side];
            System.Array.Clear(pixels, 0, pixels.Length);
            return pixels;
        }

        /// <summary>
        /// Keeps a buffer only while the pool holds 2 or fewer, so it never grows past 3.
        /// </summary>
        private static void Give(Color32[] pixels)
        {
            lock (Buffers)
                if (Buffers.Count <= OnThreads) Buffers.Push(pixels);
        }

        /// <summary>
        /// Releases a tile's renderer and texture, pooling the renderer in play mode when it sits
        /// under Root with a readable texture and a sprite.
        /// </summary>
        private static void Forget(Tile tile)
        {
            if (tile.surface != null)
            {
                if (Application.isPlaying && Spare.Count < Spares &&
                    _root != null && tile.surface.transform.parent == _root &&
                    tile.texture != null && tile.texture.isReadable &&
                    tile.surface.sprite != null)
                {
                    tile.surface.enabled = false;
                    // The texture stays attached to the pooled sprite for Dress to reuse.
                    Spare.Push(tile.surface);
                    tile.surface = null;
                    tile.texture = null;
                    return;
                }
                // Sprite, object and texture are each destroyed, since the sprite and texture are
                // created separately from the object.
                Kill(tile.surface.sprite);
                Kill(tile.surface.gameObject);
                tile.surface = null;
            }
            Kill(tile.texture);
            tile.texture = null;
        }

        private static void Drop(Tile tile) { Forget(tile); }

        /// <summary>
        /// Fully destroys a pooled renderer that can no longer be reused, along with its sprite and
        /// texture.
        /// </summary>
        private static void Let(SpriteRenderer spare)
        {
            if (spare == null) return;
            Sprite sprite = spare.sprite;
            Texture2D texture = sprite != null ? sprite.texture : null;
            Kill(sprite);
            Kill(spare.gameObject);
            Kill(texture);
        }

        /// <summary>
        /// Uses Destroy in play mode and DestroyImmediate in the editor, where Destroy is not
        /// allowed.
        /// </summary>
        private static void Kill(UnityEngine.Object thing)
        {
            if (thing == null) return;
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(thing);
                return;
            }
            UnityEngine.Object.DestroyImmediate(thing);
        }
    }
}

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace World
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// The rain that runs off the edges of roofs near the view: drops leave
    /// the edges that do not face up, fall with the wind and splash on the
    /// ground.
    /// </summary>
    /// <remarks>
    /// One pooled sprite per drop, off while it is not falling, each in a
    /// sorting group that takes the sorting layer and order of the roof it
    /// left, so it draws with that roof.
    /// </remarks>
    internal class RoofDrips
    {
        /// <summary>Drops falling or splashing at once.</summary>
        private const int PoolSize = 160;
        /// <summary>
        /// At this scale a 1 by 2 pixel drop is 0.031 by 0.0625 units, and a 3 by 1 splash is 0.094
        /// by 0.031.
        /// </summary>
        private const float PixelsPerUnit = 32f;
        /// <summary>
        /// Seconds a splash shows before its drop is freed.
        /// </summary>
        private const float SplashTime = 0.12f;

        private readonly WeatherSystem _settings;
        private readonly Transform _parent;
        private Sprite _dropSprite;
        private Sprite _splashSprite;

        /// <summary>
        /// Drops owed but not yet started; the fraction carries over to later frames.
        /// </summary>
        private float _owed;
        /// <summary>
        /// Drops in use. Launch adds one and Retire takes one away.
        /// </summary>
        private int _live;

        /// <summary>
        /// Edge length from the last Gather, reused until the next.
        /// </summary>
        private float _total;
        /// <summary>
        /// Stamp for Edges.seen. An entry not stamped in a pass is forgotten.
        /// </summary>
        private int _pass;

        private readonly Drop[] _pool = new Drop[PoolSize];

        // Where each volume's eaves are, kept while it is in view - the
        // perimeter walk is the expensive part and the outline does not move
        // unless the volumes change.
        private readonly Dictionary<WorldLight.HeightVolume, Edges> _edges
            = new Dictionary<WorldLight.HeightVolume, Edges>();

        private readonly List<WorldLight.HeightVolume> _near = new List<WorldLight.HeightVolume>();

        private readonly List<Vector2> _scratch = new List<Vector2>();
        private readonly List<WorldLight.HeightVolume> _forget = new List<WorldLight.HeightVolume>();
        /// <summary>
        /// Negative infinity, so the first Tick gathers at once.
        /// </summary>
        private float _gathered = float.NegativeInfinity;

        public RoofDrips(WeatherSystem settings, Transform parent)
        {
            _settings = settings;
            _parent = new GameObject("Roof Drips").transform;
            _parent.SetParent(parent, false);

            // Two pixels tall for a falling drop, and squat so the splash reads
            // as a flattening.
            _dropSprite = Pixels(1, 2, "Roof Drop");
            _splashSprite = Pixels(3, 1, "Roof Splash");
        }

        public void Tick(Camera view, float rain, float wind, float shown)
        {
            float dt = Time.deltaTime;

            // This comes before the early return, so drops already falling still land and splash
            // after the rain stops or the view goes.
            Fall(dt, shown);
            if (view == null || rain <= 0.01f || shown <= 0.01f)
            {
                // Owed drops are discarded rather than saved up for when rain returns.
                _owed = 0f;
                return;
            }

            // A few of these sweeps a second can cost more than the drips
            // themselves, and a roof only comes into or out of the picture when
            // the camera moves, which is far slower than that.
            if (Time.time - _gathered > 0.25f)
            {
                // At most four gathers a second, so _near and _total can be up to 0.25 s old.
                _gathered = Time.time;
                _total = Gather(view);
            }

            float total = _total;
            // With no dripping edge near, nothing spawns and _owed keeps what it had.
            if (total <= 0f)
            {
                return;
            }

            // In proportion to the rain and to the length of edge in view, never
            // more than the pool has room for.
            _owed = Mathf.Min(_owed + _settings.roofDripRate * rain * total * dt, PoolSize - _live);
            // For example, roofDripRate 0.5, rain 1, 20 units of edge and dt 0.02 add 0.2 a frame,
            // about one drop every fifth frame. With 158 drops live, at most 2 are owed. A drop
            // counts as paid even when Launch starts none.
            while (_owed >= 1f)
            {
                _owed -= 1f;
                Spawn(total, wind);
            }
        }

        public void Destroy()
        {
            if (_parent != null)
            {
                Object.Destroy(_parent.gameObject);
            }
        }

        /// <summary>Collects the roofs near the view and returns the total length of their dripping edges</summary>
        private float Gather(Camera view)
        {
            _near.Clear();
            // A new stamp, so entries not reached in this pass can be told apart.
            _pass++;

            // The view with a margin, reaching down by the tallest volume, whose
            // top can stand up into view from below it.
            float tall = view.orthographicSize + 2f;
            float wide = view.orthographicSize * view.aspect + 2f;
            Vector2 around = view.transform.position;
            float total = 0f;

            // Found is static and shared by every RoofDrips.
            WorldLight.HeightVolume.Near(
                new Vector2(around.x - wide, around.y - tall - WorldLight.HeightVolume.Tallest),
                new Vector2(around.x + wide, around.y + tall),
                Found);

            foreach (WorldLight.HeightVolume volume in Found)
            {
                // A volume skipped here is not stamped, so Forget drops its edges.
                if (volume == null || !volume.isActiveAndEnabled || !volume.HasWalls || volume.Revealed)
                {
                    continue;
                }

                Vector2 at = volume.transform.position;

                // Skip a roof whose reach and height cannot bring it into view.
                float reach = volume.HitReach;
                // A volume's top can reach TopHeight above its position, so a volume below the
                // view gets that much more room.
                if (Mathf.Abs(at.x - around.x) > wide + reach
                    || at.y - around.y > tall + reach
                    || around.y - at.y > tall + reach + volume.TopHeight)
                {
                    continue;
                }

                _near.Add(volume);

                // refresh rebuilds edges whose version no longer matches HeightVolume.Changes.
                Edges edges = EdgesOf(volume, true);
                edges.seen = _pass;
                total += edges.length;
            }

            // This runs after every near volume is stamped, so only the rest are forgotten.
            Forget();
            return total;
        }

        /// <summary>Forgets the edges of roofs that are gone or were not near the view this pass</summary>
        private void Forget()
        {
            // Keys are collected first, because a Dictionary cannot change while it is enumerated.
            _forget.Clear();
            foreach (KeyValuePair<WorldLight.HeightVolume, Edges> pair in _edges)
            {
                // A destroyed volume compares equal to null under Unity's equality, so its entry
                // goes too.
                if (pair.Key == null || pair.Value.seen != _pass)
                {
                    _forget.Add(pair.Key);
                }
            }

            foreach (WorldLight.HeightVolume volume in _forget)
            {
                _edges.Remove(volume);
            }

            _forget.Clear();
        }

        /// <summary>The points and length of a roof's dripping edges, refreshed when the volumes change</summary>
        private Edges EdgesOf(WorldLight.HeightVolume volume, bool refresh = false)
        {
            Edges cached;
            // Without refresh, a cached entry is returned even if out of date, so Spawn walks the
            // spans that Gather measured.
            if (_edges.TryGetValue(volume, out cached) && (cached.version == WorldLight.HeightVolume.Changes || !refresh))
            {
                return cached;
            }

            // An existing entry is rebuilt in place, reusing its lists.
            if (cached == null)
            {
                cached = new Edges();
            }

            cached.version = WorldLight.HeightVolume.Changes;
            cached.from.Clear();
            cached.to.Clear();
            cached.length = 0f;

            volume.RoofOutline(_scratch);
            // The sign of the winding picks which perpendicular of each step points out of the
            // outline.
            float sense = WorldLight.HeightVolume.Winding(_scratch);

            for (int i = 0; i < _scratch.Count; i++)
            {
                Vector2 from = _scratch[i];
                // The index wraps, so the last point joins the first.
                Vector2 to = _scratch[(i + 1) % _scratch.Count];

                // Points stay local. The span is measured in world space, so length and facing
                // follow the volume's scale and rotation.
                Vector2 span = volume.transform.TransformPoint(to) - volume.transform.TransformPoint(from);
                Vector2 show = sense > 0f ? new Vector2(span.y, -span.x) : new Vector2(-span.y, span.x);

                // A zero-length step has no outward direction.
                if (show.sqrMagnitude < 1e-6f)
                {
                    continue;
                }

                // Only edges that do not face up drip.
                if (show.normalized.y > 0.3f)
                {
                    continue;
                }

                // This edge is kept because its outward normal's up part is at most 0.3, pointing
                // no more than about 17.5 degrees above level.
                cached.from.Add(from);
                cached.to.Add(to);
                cached.length += span.magnitude;
            }

            _edges[volume] = cached;
            return cached;
        }

        /// <summary>Starts one drop at a random point along the gathered edges</summary>
        private void Spawn(float total, float wind)
        {
            // A uniform point along the total world length, so longer edges drip more.
            float at = Random.value * total;
            foreach (WorldLight.HeightVolume volume in _near)
            {
                if (volume == null)
                {
                    continue;
                }

                // The edges as gathered, not refreshed.
                Edges edges = EdgesOf(volume);
                // When at equals the length, the point still falls on this volume.
                if (at > edges.length)
                {
                    at -= edges.length;
                    continue;
                }

                // Walk this volume's spans, measured in world space, to the point.
                for (int i = 0; i < edges.from.Count; i++)
                {
                    Vector2 from = edges.from[i];
                    Vector2 to = edges.to[i];
                    float span = Vector2.Distance(volume.transform.TransformPoint(from), volume.transform.TransformPoint(to));
                    // The last span takes whatever is left, even past its length, and the clamp
                    // below keeps the point on it.
                    if (at > span && i < edges.from.Count - 1)
                    {
                        at -= span;
                        continue;
                    }

                    Vector2 local = Vector2.Lerp(from, to, span > 0f ? Mathf.Clamp01(at / span) : Random.value);
                    Launch(volume, local, wind);
                    return;
                }

                return;
            }
        }

        /// <summary>Starts one drop at a point on a roof edge</summary>
        private void Launch(WorldLight.HeightVolume volume, Vector2 local, float wind)
        {
            float height = volume.TopAt(local);
            // A top of 0.1 or lower starts no drop.
            if (height <= 0.1f)
            {
                return;
            }

            Drop drop = Free();
            if (drop == null)
            {
                return;
            }

            Vector2 at = volume.transform.TransformPoint(local);
            // The drop's sorting group copies the first sprite's layer and order. With no sprite,
            // a reused drop keeps what its group had before.
            SpriteRenderer sprite = FirstSprite(volume);
            if (sprite != null)
            {
                drop.group.sortingLayerID = sprite.sortingLayerID;
                drop.group.sortingOrder = sprite.sortingOrder;
            }

            // root is the ground point under the drop, and Place lifts the sprite by height above
            // it.
            drop.root.position = new Vector3(at.x, at.y, 0f);
            drop.height = height;
            // fall is the downward speed, starting from rest; drift is the sideways speed.
            drop.fall = 0f;
            drop.drift = wind * _settings.roofDripWind;
            drop.splash = 0f;
            drop.live = true;
            _live++;

            drop.sprite.sprite = _dropSprite;
            drop.sprite.color = _settings.splashColor;
            drop.root.gameObject.SetActive(true);
            Place(drop);
        }

        /// <summary>Carries every live drip, and brings it to rest where it lands</summary>
        private void Fall(float dt, float shown)
        {
            foreach (Drop drop in _pool)
            {
                if (drop == null || !drop.live)
                {
                    continue;
                }

                // A positive splash is the time left on a landed drop, which no longer moves.
                if (drop.splash > 0f)
                {
                    drop.splash -= dt;
                    if (drop.splash <= 0f)
                    {
                        Retire(drop);
                    }

                    continue;
                }

                drop.fall += _settings.roofDripGravity * dt;
                // Speed is updated first, then height. With roofDripGravity 20 and dt 0.02, the
                // first frame gives a speed of 0.4 and a fall of 0.008.
                drop.height -= drop.fall * dt;
                // Only root moves sideways, so at landing SeenAt tests the ground point below the
                // drop.
                drop.root.position += Vector3.right * (drop.drift * dt);

                if (drop.height <= 0f)
                {
                    // Landing where a wall side is seen means it is behind that
                    // wall, so it goes without a splash.
                    if (WorldLight.HeightVolume.SeenAt(drop.root.position) == WorldLight.HeightVolume.Seen.Side)
                    {
                        Retire(drop);
                        continue;
                    }

                    drop.height = 0f;
                    drop.splash = SplashTime;
                    drop.sprite.sprite = _splashSprite;
                }

                // A falling drop is faded each frame; a splash keeps the colour it landed with.
                Color color = _settings.splashColor;
                color.a *= shown;
                drop.sprite.color = color;
                Place(drop);
            }
        }

        private static void Place(Drop drop)
        {
            drop.visual.position = drop.root.position + Vector3.up * drop.height;
        }

        /// <summary>An idle drop, or none if the pool is full</summary>
        private Drop Free()
        {
            for (int i = 0; i < _pool.Length; i++)
            {
                // Drops are made on first need, so the pool fills only as far as it is used.
                if (_pool[i] == null)
                {
                    _pool[i] = Make(i);
                }

                if (!_pool[i].live)
                {
                    return _pool[i];
                }
            }

            return null;
        }

        private Drop Make(int index)
        {
            GameObject root = new GameObject("Drop " + index);
            root.transform.SetParent(_parent, false);

            var visual = new GameObject("Sprite");
            visual.transform.SetParent(root.transform, false);

            var drop = new Drop();
            drop.root = root.transform;
            drop.visual = visual.transform;
            drop.sprite = visual.AddComponent<SpriteRenderer>();
            // The SortingGroup sits on root, so the sprite under it sorts as one with the group.
            drop.group = root.AddComponent<SortingGroup>();
            // Idle until Launch turns it on.
            root.SetActive(false);
            return drop;
        }

        private void Retire(Drop drop)
        {
            // This must pair with the _live++ in Launch, or the cap on _owed drifts.
            _live--;
            drop.live = false;
            drop.root.gameObject.SetActive(false);
        }

        /// <summary>The first sprite a volume is seen with, for sorting a drop with it</summary>
        private static SpriteRenderer FirstSprite(WorldLight.HeightVolume volume)
        {
            foreach (SpriteRenderer sprite in volume.SeenSprites())
            {
                if (sprite != null)
                {
                    return sprite;
                }
            }

            return null;
        }

        /// <summary>A solid block of pixels to stretch into a drop or a splash</summary>
        private static Sprite Pixels(int width, int height, string name)
        {
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.name = name;
            // Hidden and not saved with the scene.
            tex.hideFlags = HideFlags.HideAndDontSave;

            var colors = new Color[width * height];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = Color.white;
            }

            tex.SetPixels(colors);
            tex.Apply();

            // The pivot is at the bottom middle, so scaling grows a drop upward
            // off the point it fell from and flattens a splash around that point.
            return Sprite.Create(tex, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0f), PixelsPerUnit);
        }

        /// <summary>Volumes in range, reused between calls</summary>
        private static readonly List<WorldLight.HeightVolume> Found
            = new List<WorldLight.HeightVolume>();

        private class Drop
        {
            public Transform root;
            public Transform visual;
            public SpriteRenderer sprite;
            public SortingGroup group;
            /// <summary>
            /// Height of the sprite above root.
            /// </summary>
            public float height;
            public float fall;
            /// <summary>
            /// Sideways speed, set once at launch.
            /// </summary>
            public float drift;
            /// <summary>
            /// Seconds of splash left; above zero means the drop has landed.
            /// </summary>
            public float splash;
            public bool live;
        }

        private class Edges
        {
            /// <summary>
            /// HeightVolume.Changes when these spans were built.
            /// </summary>
            public int version;
            /// <summary>
            /// The Gather pass that last reached this volume.
            /// </summary>
            public int seen;
            /// <summary>
            /// World length of the spans. from and to hold local points, one pair per span.
            /// </summary>
            public float length;
            public readonly List<Vector2> from = new List<Vector2>();
            public readonly List<Vector2> to = new List<Vector2>();
        }
    }
}

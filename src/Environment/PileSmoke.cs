using UnityEngine;

namespace Environment
{
    using Camera = UnityEngine.Camera;
    // Pile smoke: puffs out of a pile's chimney and the small vents round
    // its side. A puff is born a little above its vent, rises and spreads
    // while the wind carries it, and thins to nothing before it goes.
    //
    // The puffs come from a small pool of sprite renderers that is reused,
    // and their three frames are drawn once from seeded noise. A pile out
    // of the camera's sight makes none.
    public class PileSmoke : MonoBehaviour
    {
        /// <summary>
        /// One texture pixel at the 32 pixels a unit the puff sprites are made with; drawn puffs
        /// are snapped to this grid.
        /// </summary>
        const float Pixel = 0.03125f;

        // How many puffs fit in the pool - one chimney and its side holes for
        // as long as they live each.
        const int Most = 28;

        // The vents, from the pile's foot in units: x across, y on the ground
        // (less is nearer the camera), z how high up. The first is the chimney
        // at the top, the rest the small vents round its side.
        [Tooltip("The vents, from the pile's foot in units: x across, y on the " +
                 "ground (less is nearer the camera), z how high up. The first is " +
                 "the chimney at the top, the rest the small vents round its side.")]
        public Vector3[] vents = { new(0f, 0f, 1.45f) };

        [Tooltip("Puffs a second out of the chimney. Each side vent breathes a " +
                 "sixth as much.")]
        [Range(0.3f, 5f)] public float rate = 2.4f;

        [Tooltip("Seconds a puff lasts before it has thinned to nothing.")]
        [Range(2f, 12f)] public float life = 7f;

        [Tooltip("How fast it rises, units a second, slowing as it cools.")]
        [Range(0.1f, 1f)] public float rise = 0.4f;

        [Tooltip("How thick it is at its thickest, 0 to 1 - a thin wisp, not a fire's.")]
        [Range(0.05f, 1f)] public float thickness = 0.55f;

        [Tooltip("How far the wind carries it, as a share of the wind the cloth feels.")]
        [Range(0f, 2f)] public float drift = 1f;

        [Tooltip("Gone out, or not yet lit: no smoke.")]
        public bool off;

        struct Puff
        {
            public SpriteRenderer body;

            /// <summary>
            /// Where it is, world - a drawn puff stands its
            /// <see cref="height"/> above this.
            /// </summary>
            public Vector2 at;

            /// <summary>Added above <see cref="at"/> - the puff rising in the frame.</summary>
            public float height;
            public float age, life;

            /// <summary>Its own phase, so no two meander alike.</summary>
            public float seed;
        }

        /// <summary>
        /// The first _count slots are live puffs; the slots after them keep idle renderers for
        /// reuse.
        /// </summary>
        readonly Puff[] _puffs = new Puff[Most];
        int _count;

        /// <summary>When each chimney is next due a puff, seconds - the first at once.</summary>
        float[] _due;

        Transform _group;
        float _nextLook;
        bool _near;

        // Three frames, one for each stage of a puff's life: small while it
        // is young, larger as it grows. The foot of each is a darker grey
        // than its top, and its rim is half-toned.
        internal static Sprite[] Puffs()
        {
            // Frame sides in pixels; at 32 a unit these are 0.16, 0.28 and 0.41 units across.
            int[] sides = { 5, 9, 13 };
            Sprite[] made = new Sprite[sides.Length];

            // The lower part of a puff is the darker grey, the upper the lighter.
            Color32 warmth = new(0x80, 0x85, 0x90, 0xFF);
            Color32 cool = new(0xA8, 0xAC, 0xB4, 0xFF);
            for (int index = 0; index < sides.Length; index++)
            {
                int side = sides[index];
                Texture2D tex = new(side, side, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
                var pixels = new Color32[side * side];
                float half = side / 2f;
                for (int y = 0; y < side; y++)
                {
                    for (int x = 0; x < side; x++)
                    {
                        // A little taller than wide, with a seeded wobble so
                        // the rim isn't a circle.
                        float tx = x + 0.5f - half;
                        float ty = (y + 0.5f - half) * 1.15f;
                        // The wobble is fixed by position and frame index, so every run draws the
                        // same three frames.
                        float seeded = 0.12f * Mathf.Sin(x * 2.1f + y * 1.3f + index);
                        float far = Mathf.Sqrt(tx * tx + ty * ty) / half + seeded;
                        if (far >= 1f) { pixels[y * side + x] = new Color32(0, 0, 0, 0); continue; }
                        // Texture rows count from the bottom, so the lowest 40% take the darker
                        // grey.
                        bool hot = y < side * 0.4f;
                        Color32 colour = hot ? warmth : cool;
                        // Half-toned rim, so a puff a pixel across keeps a soft
                        // edge rather than a stairstep.
                        colour.a = far < 0.55f ? (byte)0xFF : far < 0.8f ? (byte)0xAA : (byte)0x5A;
                        pixels[y * side + x] = colour;
                    }
                }
                tex.SetPixels32(pixels);
                // No mipmaps, and the CPU copy is dropped, so the texture cannot be read or
                // rewritten afterwards.
                tex.Apply(false, true);
                made[index] = Sprite.Create(tex, new Rect(0, 0, side, side), new Vector2(0.5f, 0.5f), 32f);
                made[index].hideFlags = HideFlags.DontSave;
            }
            return made;
        }
        /// <summary>
        /// Shared by every pile and built on first use, with DontSave so they are never written
        /// into a scene.
        /// </summary>
        static Sprite[] _sprites;

        void OnDisable()
        {
            for (int index = 0; index < _count; index++)
                if (_puffs[index].body != null) _puffs[index].body.enabled = false;
        }

        void OnDestroy()
        {
            // Takes every puff renderer with it, since they are the group's children.
            if (_group != null) Destroy(_group.gameObject);
        }

        //  Dūmas
        // ---------------------------------------------------------------------

        void Update()
        {
            // Capped so a long frame moves puffs and counts down vents by at most 0.05 s, rather
            // than jumping them or letting every vent fire at once.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // Visibility is checked twice a second, not every frame; _nextLook starts at zero, so
            // the first frame checks.
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.5f;
                _near = NearView();
            }
            // Off view, every live puff goes and no vent counts down, so nothing builds up to
            // burst out on return.
            if (!_near) { if (_count > 0) Clear(); return; }

            // It rides the weather's own wind; drift only scales how much of
            // it carries the smoke.
            Vector2 blow = ClothPhysics.WeatherWind / 12f * drift;
            if (!off && vents != null && vents.Length > 0) Breathe(dt);

            // Walked from the end because a spent puff is swapped with the last live one. That one
            // sits higher, was already updated this frame, and is neither skipped nor run twice.
            // Swapping rather than overwriting keeps the spent renderer in the pool.
            for (int index = _count - 1; index >= 0; index--)
            {
                ref Puff puff = ref _puffs[index];
                puff.age += dt;
                float t = puff.age / puff.life;
                if (t >= 1f)
                {
                    puff.body.enabled = false;
                    _count--;
                    (_puffs[index], _puffs[_count]) = (_puffs[_count], _puffs[index]);
                    continue;
                }

                // The climb slows from the full rise to 35% of it at the end of life.
                float lift = rise * Mathf.Lerp(1f, 0.35f, t);
                // Higher puffs catch more wind: 0.25 at height zero, 0.95 at two units up.
                float spread = 0.25f + puff.height * 0.35f;
                float sway = Mathf.Sin((puff.age + puff.seed * 7f) * 1.3f) * 0.05f;
                puff.height += lift * dt;
                // The 0.02 a second creeps right even in still air or with drift at zero.
                puff.at += (blow * spread + new Vector2(sway + 0.02f, 0f)) * dt;

                Show(ref puff, t);
            }
        }

        /// <summary>
        /// Starts a puff for every chimney whose turn has come, up to the
        /// pool's room - the chimney first.
        /// </summary>
        void Breathe(float dt)
        {
            // Remade when the vent count changes; a fresh array is all zeros, so every vent puffs
            // on the next frame.
            if (_due == null || _due.Length != vents.Length) _due = new float[vents.Length];
            for (int index = 0; index < vents.Length; index++)
            {
                _due[index] -= dt;
                if (_due[index] > 0f) continue;
                float beat = index == 0 ? rate : rate / 6f;
                // The next turn comes after 0.6 to 1.4 of the mean gap 1/beat, with beat kept
                // above zero. At rate 2.4 the chimney averages 0.42 s and a side vent 2.5 s.
                _due[index] = UnityEngine.Random.Range(0.6f, 1.4f) / Mathf.Max(beat, 0.01f);
                // The turn is used up even when the pool is full, so a skipped puff is dropped,
                // not owed.
                if (_count >= Most) continue;

                Vector3 lip = vents[index];
                // Only x and y are placed on the ground; z goes into height. Keeping the two apart
                // lets the wind move the ground point while the puff climbs.
                Vector3 at = transform.TransformPoint(new Vector3(lip.x, lip.y, 0f));
                ref Puff puff = ref _puffs[_count];
                // A slot's renderer is made the first time the slot is filled and reused after
                // that.
                if (puff.body == null) puff.body = Make();
                puff.at = (Vector2)at + new Vector2(UnityEngine.Random.Range(-0.05f, 0.05f), 0f);
                puff.height = lip.z * Mathf.Abs(transform.lossyScale.y);
                puff.age = 0f;
                // Side-vent puffs live 45% as long; every puff's life varies by ±15% at random.
                puff.life = (index == 0 ? life : life * 0.45f) * UnityEngine.Random.Range(0.85f, 1.15f);
                puff.seed = UnityEngine.Random.value;
                puff.body.enabled = true;
                _count++;
            }
        }

        /// <summary>
        /// The puff at its age: the size it has grown to, the sprite it is up
        /// to, and the thickness - which rises early while it gathers and
        /// falls all along, so it thins to nothing before it goes.
        /// </summary>
        void Show(ref Puff puff, float t)
        {
            float gather = Mathf.Clamp01(puff.age / 0.6f);               // gathers over its first moments
            // Full thickness until 45% of its life, then eased down to zero at the end.
            float thin = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, t));
            float density = thickness * gather * thin;
            // For example, 0.55 × 0.7 = 0.385 shows as 0.4; anything below 0.05 shows as nothing.
            density = Mathf.Round(density * 10f) / 10f;                  // steps, so it isn't a cloud of greys

            // A small frame while it is young, larger as it grows.
            puff.body.sprite = _sprites[t < 0.2f ? 0 : t < 0.55f ? 1 : 2];
            puff.body.color = new Color(1f, 1f, 1f, density);

            // Placed in the group's own space and rounded there to whole pixels, so puffs step a
            // pixel at a time rather than shimmer.
            Vector3 local = _group.InverseTransformPoint(
                new Vector3(puff.at.x, puff.at.y + puff.height, 0f));
            var position = puff.body.transform;
            position.localPosition = new Vector3(
                Mathf.Round(local.x / Pixel) * Pixel,
                Mathf.Round(local.y / Pixel) * Pixel,
                0f);
        }

        void Clear()
        {
            for (int index = 0; index < _count; index++)
                if (_puffs[index].body != null) _puffs[index].body.enabled = false;
            _count = 0;
        }

        //  Matymas
        // ---------------------------------------------------------------------

        /// <summary>
        /// Whether the pile is near enough the main camera's view for its
        /// smoke to be seen, counting how far a puff can rise.
        /// </summary>
        bool NearView()
        {
            Camera view = Camera.main;
            // With no main camera, or one that isn't orthographic, the pile makes no smoke.
            if (view == null || !view.orthographic) return false;
            float size = view.orthographicSize;
            Vector2 eye = view.transform.position;
            Vector2 here = transform.position;
            // Four units plus the furthest a puff climbs at full rise: 4 + 7 × 0.4 = 6.8 with the
            // defaults.
            float reach = 4f + life * rise;
            // A pile below the view still counts within reach, as its smoke rises into sight;
            // above the view the margin is only 2 units.
            return Mathf.Abs(here.x - eye.x) < size * view.aspect + reach
                && here.y > eye.y - size - reach
                && here.y < eye.y + size + 2f;
        }

        /// <summary>
        /// One puff's renderer in the puffs' own group, sorted just above
        /// the pile's own sprite.
        /// </summary>
        SpriteRenderer Make()
        {
            if (_group == null)
            {
                var holder = new GameObject("Smoke") { hideFlags = HideFlags.DontSave };
                holder.transform.SetParent(transform, false);
                // One order above the pile's sprite, so all its puffs draw together over the pile.
                // With no sprite on the pile this falls back to layer 0, order 1.
                var group = holder.AddComponent<UnityEngine.Rendering.SortingGroup>();
                var base_ = GetComponent<SpriteRenderer>();
                group.sortingLayerID = base_ != null ? base_.sortingLayerID : 0;
                group.sortingOrder = (base_ != null ? base_.sortingOrder : 0) + 1;
                _group = holder.transform;
            }
            if (_sprites == null) _sprites = Puffs();

            var child = new GameObject("Puff") { hideFlags = HideFlags.DontSave };
            child.transform.SetParent(_group, false);
            var renderer = child.AddComponent<SpriteRenderer>();
            // Starts hidden; Breathe shows it when it is given a puff.
            renderer.enabled = false;
            return renderer;
        }

        const float Look = 0.5f;

        void OnDrawGizmosSelected()
        {
            if (vents == null) return;
            Gizmos.color = new Color(0.6f, 0.65f, 0.75f, 0.8f);
            foreach (Vector3 vent in vents)
            {
                Vector3 lip = transform.TransformPoint(new Vector3(vent.x, vent.y, 0f));
                Gizmos.DrawLine(lip, lip + Vector3.up * vent.z);
                Gizmos.DrawWireSphere(lip + Vector3.up * vent.z, 0.08f);
            }
        }
    }
}

/*
 * Runs a fixed pool of one-pixel sprites that stand for leaves, litter and dust drifting across
 * the camera's view. Tick first moves every live bit, then spends fractional owed counts to spawn
 * new ones: leaves from tree canopies found on screen about once a second, dust behind fast stirs
 * reported by Wake, and litter from just past the upwind screen edge once the wind passes 0.35.
 * Each bit is a ground position plus a height above it; its sprite child is drawn that far up, and
 * it sorts on GroundClutter while resting and on Default while aloft. Walls come from the NavGrid:
 * a bit moving into a solid cell is turned aside, and a grounded one the wind presses there stops.
 */
using System.Collections.Generic;
using Core;
using Environment;
using UnityEngine;
using UnityEngine.Rendering;

namespace World
{
    /// <summary>
    /// The litter that moves - leaves off the trees on screen, litter blown in from
    /// upwind, and dust kicked up behind hurrying people. It comes to rest against a
    /// wall when the wind presses it there.
    /// </summary>
    internal class WindLitter
    {
        /// <summary>
        /// The pool's cap; Take uses only the first half of it while Detail.Light is set.
        /// </summary>
        private const int PoolSize = 320;
        /// <summary>
        /// Each sprite is one texel at this density, so a bit of scale 1 is 1/32 of a world unit
        /// across and a leaf scaled 3 by 2 is three by two such pixels.
        /// </summary>
        private const float PixelsPerUnit = 32f;
        private readonly WeatherSystem _settings;

        /// <summary>
        /// LeafLight and LeafDark pair up by index: one random index picks both shades, and a
        /// tumbling leaf flickers between them.
        /// </summary>
        private static readonly Color[] LeafLight =
        {
            new Color(0.45f, 0.55f, 0.22f), new Color(0.62f, 0.52f, 0.20f), new Color(0.58f, 0.36f, 0.16f)
        };
        private static readonly Color[] LeafDark =
        {
            new Color(0.27f, 0.38f, 0.14f), new Color(0.44f, 0.36f, 0.13f), new Color(0.40f, 0.24f, 0.10f)
        };

        private static readonly Color LitterLight = new Color(0.52f, 0.47f, 0.38f);
        private static readonly Color LitterDark = new Color(0.36f, 0.32f, 0.26f);

        /// <summary>
        /// One pooled particle: root sits at the ground position and carries the SortingGroup,
        /// while visual is the child drawn height units above it.
        /// </summary>
        private class Bit
        {
            public Transform root;
            public Transform visual;
            public SpriteRenderer sprite;
            public SortingGroup group;

            public bool live;
            /// <summary>
            /// Height 0.01 is the line between resting and aloft throughout Move and Place.
            /// </summary>
            public Vector2 ground;
            public float height;
            public Vector2 velocity;
            /// <summary>
            /// The rate height drops per second; a negative value lifts the bit, as Kicked and the
            /// stir code in Move set it.
            /// </summary>
            public float fall;
            public float phase;
            public float age;
            public float life;
            public float resting;
            public Color light;
            public Color dark;
            /// <summary>
            /// Divides the wind's carry and the stir's push and scales the fall speed, so litter
            /// (1.6) and dust (1.4) drift less and drop faster than leaves (1).
            /// </summary>
            public float weight;
        }

        private readonly Bit[] _pool = new Bit[PoolSize];
        private readonly Transform _parent;

        private Sprite _pixel;
        /// <summary>
        /// The owed counters collect fractional spawns each frame; Tick spends whole units and the
        /// remainder carries over to the next frame.
        /// </summary>
        private float _owedLeaves;
        private float _owedLitter;
        private float _nextScan;
        private readonly List<WorldLight.HeightVolume> _canopies = new List<WorldLight.HeightVolume>();
        /// <summary>
        /// Shared scratch list that HeightVolume.Near fills; _canopies keeps the filtered result
        /// between scans.
        /// </summary>
        private static readonly List<WorldLight.HeightVolume> Found = new List<WorldLight.HeightVolume>();
        private static int _airLayer;
        private static int _groundLayer;
        private float _owedKick;
        /// <summary>
        /// Bits below this height collide with solid cells; higher ones pass over walls.
        /// </summary>
        private const float WallTop = 2.5f;

        private static readonly Color DustLight = new Color(0.60f, 0.53f, 0.40f);
        private static readonly Color DustDark = new Color(0.42f, 0.37f, 0.28f);

        public WindLitter(WeatherSystem settings, Transform parent)
        {
            _settings = settings;
            _airLayer = SortingLayer.NameToID("Default");
            _groundLayer = SortingLayer.NameToID("GroundClutter");
            _parent = new GameObject("Wind Litter").transform;
            _parent.SetParent(parent, false);

            // A single white pixel, coloured per bit.
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixel(0, 0, Color.white);
            texture.Apply();
            _pixel = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f),
                PixelsPerUnit);
        }

        public void Tick(UnityEngine.Camera view, float wind, Vector2 direction, float shown)
        {
            // The step is capped at 0.05 s, so a long frame moves bits no further than a 20 fps
            // frame would.
            float delta = Mathf.Min(Time.deltaTime, 0.05f);
            // A near-zero direction falls back to rightward, so carry and spawning always have a
            // unit vector.
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.right;
            foreach (Bit bit in _pool)
            {
                // Live bits keep moving, ageing and fading even when the return below stops new
                // spawns.
                if (bit != null && bit.live) Move(bit, delta, wind, direction, shown);
            }

            if (view == null || shown <= 0.01f) return;
            Rect screen = Screen(view);
            // Canopies are rescanned at most once a second; between scans the cached list is
            // reused, and entries destroyed since are dropped when picked.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 1f;
                FindCanopies(screen);
            }

            // Each canopy adds 0.04 leaves a second in still air and 0.39 at wind 1; ten canopies
            // at wind 1 owe 3.9 a second.
            _owedLeaves += delta * _canopies.Count * (0.04f + wind * 0.35f);
            // The loop also stops when the list empties through removals; the leftover debt stays
            // owed.
            while (_owedLeaves >= 1f && _canopies.Count > 0)
            {
                _owedLeaves -= 1f;
                int pick = UnityEngine.Random.Range(0, _canopies.Count);
                if (_canopies[pick] == null) _canopies.RemoveAt(pick);
                else FromCanopy(_canopies[pick], direction, wind);
            }

            foreach (Wake.Stir stir in Wake.All)
            {
                if (stir.speed < 3.5f) continue;
                // A stir at speed 5 and size 1 adds (5 - 3) × 8 = 16 puffs a second before
                // Detail.Stirred scales it; the debt is shared across all stirs.
                _owedKick += delta * (stir.speed - 3f) * stir.size * 8f * Detail.Stirred;
                while (_owedKick >= 1f)
                {
                    _owedKick -= 1f;
                    Vector2 spot;
                    // A failed Behind or an off-screen spot still spends the owed puff, so the
                    // debt cannot build while stirs are out of view.
                    if (Wake.Behind(stir, out spot) && screen.Contains(spot)) Kicked(spot, stir);
                }
            }

            // At wind 0.55 this owes (0.55 - 0.35) × 5 = one piece of litter a second.
            _owedLitter += delta * Mathf.Max(0f, wind - 0.35f) * 5f;
            while (_owedLitter >= 1f)
            {
                _owedLitter -= 1f;
                FromUpwind(screen, direction, wind);
            }
        }

        /// <summary>
        /// The whole of the camera's view in world units - the size follows the zoom, the
        /// aspect the window.
        /// </summary>
        private static Rect Screen(UnityEngine.Camera view)
        {
            float half = view.orthographicSize;
            float width = half * view.aspect;
            Vector2 centre = view.transform.position;
            return new Rect(centre.x - width, centre.y - half, width * 2f, half * 2f);
        }

        private void FindCanopies(Rect screen)
        {
            _canopies.Clear();
            WorldLight.HeightVolume.Near(new Vector2(screen.xMin - 3f, screen.yMin - 5f),
                new Vector2(screen.xMax + 3f, screen.yMax + 3f), Found);
            foreach (WorldLight.HeightVolume volume in Found)
            {
                // Only active volumes flagged ignoredByHits with a positive base height count as
                // canopies.
                if (volume == null || !volume.isActiveAndEnabled || !volume.ignoredByHits
                    || volume.baseHeight <= 0f) continue;
                Vector2 at = volume.transform.position;
                // The centre is checked against the search box again, reaching 5 units below the
                // screen and 3 on every other side.
                if (at.x <= screen.xMin - 3f || at.x >= screen.xMax + 3f
                    || at.y <= screen.yMin - 5f || at.y >= screen.yMax + 3f) continue;
                _canopies.Add(volume);
            }
        }

        private void FromCanopy(WorldLight.HeightVolume canopy, Vector2 direction, float wind)
        {
            Bit bit = Take();
            if (bit == null) return;
            int colour = UnityEngine.Random.Range(0, LeafLight.Length);
            Vector2 spot = (Vector2)canopy.transform.position +
                UnityEngine.Random.insideUnitCircle * canopy.radius * 0.8f;
            // The leaf starts within 80% of the canopy's radius, at its base plus 10 to 80% of its
            // depth; the depth counts as at least 0.3, so flat canopies still drop leaves from
            // above their base.
            Launch(bit, spot, canopy.baseHeight +
                UnityEngine.Random.Range(0.1f, 0.8f) * Mathf.Max(0.3f, canopy.TopHeight - canopy.baseHeight),
                direction * (wind * UnityEngine.Random.Range(0.3f, 0.9f)),
                LeafLight[colour], LeafDark[colour], 1f, true);
        }

        private void FromUpwind(Rect screen, Vector2 direction, float wind)
        {
            Bit bit = Take();
            if (bit == null) return;
            // Litter enters half a unit past the left edge when the wind blows rightward and past
            // the right edge otherwise, including purely vertical wind, at a random height within
            // the screen.
            Vector2 spot = direction.x > 0f
                ? new Vector2(screen.xMin - 0.5f, UnityEngine.Random.Range(screen.yMin, screen.yMax))
                : new Vector2(screen.xMax + 0.5f, UnityEngine.Random.Range(screen.yMin, screen.yMax));
            // 60% of upwind pieces are leaves; the rest are heavier litter.
            bool leafy = UnityEngine.Random.value < 0.6f;
            int colour = UnityEngine.Random.Range(0, LeafLight.Length);
            Launch(bit, spot, UnityEngine.Random.Range(0f, 0.25f), direction * (wind * UnityEngine.Random.Range(1.5f, 2.5f)),
                leafy ? LeafLight[colour] : LitterLight, leafy ? LeafDark[colour] : LitterDark,
                leafy ? 1f : 1.6f, leafy);
        }

        /// <summary>
        /// A puff of dust where a person just passed, smaller than the litter and only
        /// moments long.
        /// </summary>
        private void Kicked(Vector2 spot, Wake.Stir stir)
        {
            Bit bit = Take();
            if (bit == null) return;
            Vector2 side = new Vector2(-stir.way.y, stir.way.x);
            // Local air from Wake plus up to 0.4 of the stir's speed backward and up to a quarter
            // of it to either side.
            Vector2 air = Wake.Air(spot, out float lmm) + (
                -stir.way * UnityEngine.Random.Range(0f, 0.4f) + side * UnityEngine.Random.Range(-0.25f, 0.25f)) * stir.speed;
            bool leafy = UnityEngine.Random.value < 0.45f;
            int colour = UnityEngine.Random.Range(0, LeafLight.Length);
            Launch(bit, spot, 0.03f, air,
                leafy ? LeafLight[colour] : DustLight, leafy ? LeafDark[colour] : DustDark,
                leafy ? 1f : 1.4f, leafy);
            // Launch zeroes fall and sets a 12 to 25 s life, so both are overwritten here: the
            // negative fall lifts the puff harder for faster stirs, capped at twice by speed 12,
            // and it lives only 3 to 7 s.
            bit.fall = -UnityEngine.Random.Range(1f, 2.4f) * Mathf.Min(2f, stir.speed / 6f) - lmm * 0.5f;
            bit.life = UnityEngine.Random.Range(3f, 7f);
        }

        private void Launch(Bit bit, Vector2 ground, float height, Vector2 velocity,
            Color light, Color dark, float weight, bool leaf)
        {
            // Every field is reset because bits are reused from the pool.
            bit.live = true;
            bit.ground = ground;
            bit.height = height;
            bit.velocity = velocity;
            bit.fall = 0f;
            bit.phase = UnityEngine.Random.value * 10f;
            bit.age = 0f;
            bit.life = UnityEngine.Random.Range(12f, 25f);
            bit.resting = 0f;
            bit.light = light;
            bit.dark = dark;
            bit.weight = weight;
            // Leaves are 2 or 3 pixels wide and 2 or 3 high; other bits are one pixel, or 2 by 1 a
            // quarter of the time.
            bit.visual.localScale = leaf
                ? new Vector3(UnityEngine.Random.value < 0.5f ? 3f : 2f, UnityEngine.Random.value < 0.6f ? 2f : 3f, 1f)
                : UnityEngine.Random.value < 0.25f ? new Vector3(2f, 1f, 1f) : Vector3.one;
            bit.root.gameObject.SetActive(true);
            Place(bit);
        }

        private void Move(Bit bit, float dt, float wind, Vector2 direction, float shown)
        {
            bit.age += dt;
            if (bit.age >= bit.life) { Retire(bit); return; }

            // Perlin noise over position, drifting with time, gives a gust factor of about 0 to
            // 1.6, so nearby bits surge together.
            float gust = Mathf.PerlinNoise(bit.ground.x * 0.3f + Time.time * 0.7f,
                bit.ground.y * 0.3f) * 1.6f;
            Vector2 carry = direction * (wind * gust * 2.2f / bit.weight);

            bool aloft = bit.height > 0.01f;
            float lmm;
            Vector2 push = Wake.Air(bit.ground, out lmm);
            if (aloft)
            {
                bit.phase += dt * 6f;
                // Aloft, fall eases toward 0.55 × weight less lmm / weight at 2 units per second
                // per second; enough lmm makes it negative and the bit climbs.
                bit.fall = Mathf.MoveTowards(bit.fall, 0.55f * bit.weight - lmm / bit.weight, dt * 2f);
                bit.height = Mathf.Max(0f, bit.height - bit.fall * dt);
                Vector2 flutter = new Vector2(Mathf.Sin(bit.phase), Mathf.Cos(bit.phase * 0.7f) * 0.3f) * 0.4f;
                // Heavier bits blend toward the target velocity more slowly, since the rate is
                // divided by weight.
                bit.velocity = Vector2.Lerp(bit.velocity, carry + flutter + push / bit.weight,
                    Mathf.Min(1f, dt * 3f / bit.weight));
            }
            else
            {
                // On the ground a bit is caught only when gusting wind beats 0.35 × weight: at
                // gust 1 a leaf needs wind above 0.35, litter above 0.56. Caught bits slide with
                // the wind and hop up about 1.5 times a second; others lose dt × 6 of their speed
                // each frame.
                bool caught = wind * gust > 0.35f * bit.weight;
                bit.velocity = caught ? Vector2.Lerp(bit.velocity, carry, dt * 3f) : bit.velocity * (1f - Mathf.Min(1f, dt * 6f));
                if (caught && UnityEngine.Random.value < dt * 1.5f) bit.height = UnityEngine.Random.Range(0.03f, 0.12f);
            }

            // A stir close over the ground - a person passing - pushes what lies there,
            // and may kick it up.
            if (!aloft && push.sqrMagnitude > 0.25f)
            {
                bit.velocity = Vector2.Lerp(bit.velocity, push / bit.weight, Mathf.Min(1f, dt * 3f));
                // A stir whose lmm passes 0.45 × weight lifts the bit about four times a second,
                // starting it at 0.02 with a negative fall.
                if (lmm > 0.45f * bit.weight && UnityEngine.Random.value < dt * 4f)
                {
                    bit.height = 0.02f;
                    bit.fall = -lmm * UnityEngine.Random.Range(0.5f, 1f) / bit.weight;
                }
            }

            Vector2 moved = bit.ground + bit.velocity * dt;
            // Heights under 0.05 count as 0.05 here, and only the cell being moved into is tested.
            if (Mathf.Max(bit.height, 0.05f) < WallTop && Walled(moved))
            {
                Vector2 outward = Outward(bit.ground);
                // The part of the velocity heading into the wall is removed, leaving the slide
                // along it; a grounded bit the wind pushes inward by more than 0.2 stops.
                float into = Vector2.Dot(bit.velocity, -outward);
                if (into > 0f) bit.velocity += outward * into;
                if (!aloft && Vector2.Dot(carry, -outward) > 0.2f)
                {
                    bit.resting += dt;
                    bit.velocity = Vector2.zero;
                }
                moved = bit.ground + bit.velocity * dt;
                // If the corrected move still lands in a solid cell, the bit stays where it is
                // this frame.
                if (Walled(moved)) moved = bit.ground;
            }
            bit.ground = moved;

            // Aloft bits switch between light and dark as the sine changes sign; resting bits show
            // the light shade.
            float flash = aloft ? Mathf.Sin(bit.phase * 2f) : 1f;
            bit.sprite.color = FadeFor(bit, shown, flash > 0f ? bit.light : bit.dark);
            Place(bit);
        }

        private static Color FadeFor(Bit bit, float shown, Color colour)
        {
            // Alpha fades in over the first 0.3 s and out over the last 2 s, scaled by shown; a
            // bit 1 s from the end at shown 1 has alpha 0.5.
            colour.a = shown * Mathf.Clamp01((bit.life - bit.age) / 2f) * Mathf.Clamp01(bit.age / 0.3f);
            return colour;
        }

        private static bool Walled(Vector2 at)
        {
            return NavGrid.At(at) == NavGrid.Solid;
        }

        private static Vector2 Outward(Vector2 at)
        {
            // Sums the open directions among eight probes a quarter unit away, giving the average
            // way out of a wall; with all eight solid it falls back to down.
            Vector2 away = Vector2.zero;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI * 0.25f;
                Vector2 probe = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.25f;
                if (!Walled(at + probe)) away += probe;
            }
            return away.sqrMagnitude > 0.000001f ? away.normalized : Vector2.down;
        }

        private static void Place(Bit bit)
        {
            bit.root.position = new Vector3(bit.ground.x, bit.ground.y, 0f);
            bit.visual.position = new Vector3(bit.ground.x, bit.ground.y + bit.height, 0f);
            // The layer is written only when it changes.
            int layer = bit.height > 0.01f ? _airLayer : _groundLayer;
            if (bit.group.sortingLayerID != layer) bit.group.sortingLayerID = layer;
        }

        /// <summary>
        /// A free bit from the pool, making one the first time its slot is needed; null
        /// only when every bit up to the cap is in use.
        /// </summary>
        private Bit Take()
        {
            int limit = Detail.Light ? PoolSize / 2 : PoolSize;
            for (int i = 0; i < limit; i++)
            {
                // Slots are filled on first need, so the pool starts empty and grows toward the
                // cap.
                if (_pool[i] == null) _pool[i] = Make(i);
                if (!_pool[i].live) return _pool[i];
            }
            return null;
        }

        private Bit Make(int index)
        {
            GameObject holder = new GameObject("Bit " + index);
            holder.transform.SetParent(_parent, false);
            GameObject visual = new GameObject("Sprite");
            visual.transform.SetParent(holder.transform, false);
            Bit bit = new Bit
            {
                root = holder.transform,
                visual = visual.transform,
                sprite = visual.AddComponent<SpriteRenderer>(),
                group = holder.AddComponent<SortingGroup>()
            };
            bit.sprite.sprite = _pixel;
            // Stays inactive until Launch turns it on.
            holder.SetActive(false);
            return bit;
        }

        private static void Retire(Bit bit)
        {
            bit.live = false;
            // The objects are kept for reuse rather than destroyed.
            bit.root.gameObject.SetActive(false);
        }
    }
}

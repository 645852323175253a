using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Environment
{
    // Several sprites, one tile slot, each drawn for its own weight.
    //
    // The result is always the same for a given cell: GetTileData runs when a tile is
    // set, and again if the Tilemap is refreshed. The pick is a hash of where the cell is and the
    // seed rather than a roll, so repainting can't reshuffle what's already there.
    [CreateAssetMenu(menuName = "2D/Tiles/Weighted Random Tile", fileName = "New Weighted Random Tile")]
    public class WeightedRandomTile : TileBase
    {
        // Computed once per octave count; resolution sets how fine the equalized thresholds are.
        private const int CdfSamples = 4096;
        /// <summary>
        /// Indexed by octave count 1 to 4, so slot 0 stays empty; built lazily and shared by every
        /// tile asset.
        /// </summary>
        private static readonly float[][] Cdf = new float[5][];

        [Serializable]
        public class Entry
        {
            public Sprite sprite;

            /// <summary>How likely it is compared to the others. 3 comes up three times as often as 1. 0 never.</summary>
            [Tooltip("How likely it is compared to the others. 3 comes up three times as often as 1. 0 never."), Min(0)]
            public float weight = 1f;
        }

        public List<Entry> entries = new();

        /// <summary>Change it to get a different spread of the same sprites.</summary>
        [Tooltip("Change it to get a different spread of the same sprites.")]
        public int seed;

        public enum Pattern
        {
            /// <summary>Every cell rolls on its own.</summary>
            [Tooltip("Every cell rolls on its own.")] Random,
            /// <summary>Cells follow a noise pattern, so the same sprites gather into patches.</summary>
            [Tooltip("Cells follow a noise pattern, so the same sprites gather into patches.")] Clumps
        }

        public Pattern pattern;

        /// <summary>Roughly how many cells across a patch is.</summary>
        [Tooltip("Roughly how many cells across a patch is."), Min(1)]
        public float clumpSize = 6f;

        /// <summary>1 = smooth round blobs. Higher adds smaller wobbles on top, for rougher, more natural edges.</summary>
        [Tooltip("1 = smooth round blobs. Higher adds smaller wobbles on top, for rougher, more natural edges."), Range(1, 4)]
        public int detail = 2;

        /// <summary>Share of cells that ignore the pattern and roll on their own. 0 = clean patches, a little breaks up the edges.</summary>
        [Tooltip("Share of cells that ignore the pattern and roll on their own. 0 = clean patches, a little breaks up the edges."), Range(0, 1)]
        public float scatter = 0.1f;

        /// <summary>Stretches the patches: above 1 wider than tall, below 1 taller than wide.</summary>
        [Tooltip("Stretches the patches: above 1 wider than tall, below 1 taller than wide."), Range(0.25f, 4f)]
        public float stretch = 1f;

        /// <summary>Randomly mirror left-right. Doubles the variety of grass, but not of anything with a light direction baked in.</summary>
        [Tooltip("Randomly mirror left-right. Doubles the variety of grass, but not of anything with a light direction baked in.")]
        public bool randomFlipX;

        /// <summary>Randomly mirror top-bottom.</summary>
        [Tooltip("Randomly mirror top-bottom.")]
        public bool randomFlipY;

        /// <summary>Randomly turn by 90 degree steps.</summary>
        [Tooltip("Randomly turn by 90 degree steps.")]
        public bool randomRotation;

        public Color color = Color.white;
        public Tile.ColliderType colliderType;

        public float TotalWeight
        {
            get
            {
                var total = 0f;
                foreach (var entry in entries)
                    if (entry != null && entry.sprite != null) total += Mathf.Max(0f, entry.weight);
                return total;
            }
        }

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            tileData.sprite = Pick(position);
            tileData.color = color;
            tileData.colliderType = colliderType;
            // The tile, not the Tilemap, decides each cell's colour and transform.
            tileData.flags = TileFlags.LockColor | TileFlags.LockTransform;
            tileData.transform = Orientation(position);
        }

        /// <summary>Which sprite does this cell get. Deterministic, and exposed for the editor window.</summary>
        public Sprite Pick(Vector3Int position)
        {
            var total = TotalWeight;
            // Nothing drawable gives the cell no sprite at all.
            if (total <= 0f) return null;

            // Weights 1 and 3 make 4; a roll of 0.3 becomes 1.2, passes the first entry at 0.2 and
            // lands on the second. The skips must match TotalWeight's, or the walk and the total
            // disagree.
            var value = PatternRoll(position) * total;
            foreach (var entry in entries)
            {
                if (entry == null || entry.sprite == null || entry.weight <= 0f) continue;
                value -= entry.weight;
                if (value < 0f) return entry.sprite;
            }

            // Floating point can leave a sliver at the end; settle it on the last usable entry.
            for (var i = entries.Count - 1; i >= 0; i--)
                if (entries[i] != null && entries[i].sprite != null && entries[i].weight > 0f)
                    return entries[i].sprite;

            return null;
        }

        private Matrix4x4 Orientation(Vector3Int position)
        {
            if (!randomFlipX && !randomFlipY && !randomRotation) return Matrix4x4.identity;

            GetOrientation(position, out var flipX, out var flipY, out var angle);
            return Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle),
                new Vector3(flipX ? -1f : 1f, flipY ? -1f : 1f, 1f));
        }

        /// <summary>Which mirroring and turn this cell gets. Deterministic.</summary>
        public void GetOrientation(Vector3Int position, out bool flipX, out bool flipY, out float angle)
        {
            // Channels 1 to 3 keep the flips and the turn independent of the sprite pick (0) and
            // the scatter test (4).
            flipX = randomFlipX && Roll(position, 1) < 0.5f;
            flipY = randomFlipY && Roll(position, 2) < 0.5f;
            // Roll stays below 1, so the angle is only ever 0, 90, 180 or 270.
            angle = randomRotation ? Mathf.Floor(Roll(position, 3) * 4f) * 90f : 0f;
        }

        private float PatternRoll(Vector3Int position)
        {
            // Scatter rolls on its own channel, so which cells break from the pattern doesn't
            // depend on the sprite they get.
            if (pattern == Pattern.Random || Roll(position, 4) < scatter) return Roll(position, 0);

            // One octave is smooth round blobs; a pattern reads as natural when small wobbles are
            // layered on top (Perlin fbm).
            var scale = Mathf.Max(1f, clumpSize);
            var stretched = Mathf.Clamp(stretch, 0.25f, 4f);
            // Moved off the whole numbers: Perlin noise comes out the same at every whole-number
            // coordinate, so without the fraction whole lines of the map would come out one type.
            var offset = Mathf.Repeat(seed * 37.13f, 1000f) + 0.37f;
            var offsetY = Mathf.Repeat(seed * 71.71f, 1000f) + 0.61f;
            // clumpSize 6 with stretch 2 samples x over 12 cells and y over 3, so patches come out
            // about 12 wide and 3 tall.
            var x = position.x / (scale * stretched) + offset;
            var y = position.y * stretched / scale + offsetY;

            // Fractal Brownian motion: noise added to itself at double the frequency and half the
            // weight each time.
            var octaves = Mathf.Clamp(detail, 1, 4);
            var raw = Fbm(x, y, octaves);

            // Flatten it through its own distribution so every value is still equally likely to
            // come up, and only the spatial arrangement changes.
            return Flatten(raw, octaves);
        }

        static float Fbm(float x, float y, int octaves)
        {
            var total = 0f;
            var weight = 1f;
            var sum = 0f;
            for (var i = 0; i < octaves; i++)
            {
                // Each octave offset on its own, so the detail doesn't just re-sample the same blobs.
                total += Mathf.PerlinNoise(x + i * 31.7f, y + i * 17.3f) * weight;
                sum += weight;
                weight *= 0.5f;
                x *= 2f;
                y *= 2f;
            }
            // Dividing by the weights used keeps it in Perlin's range: two octaves divide by 1.5.
            return total / sum;
        }

        static float Flatten(float value, int octaves)
        {
            var cdf = Cdf[octaves] ??= BuildCdf(octaves);

            // How far along the distribution that value lands.
            var lo = 0;
            var hi = cdf.Length;
            // Lower-bound search: lo becomes the count of samples below value, so lo / 4096 is its
            // place in the distribution.
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                if (cdf[mid] < value) lo = mid + 1; else hi = mid;
            }
            // Held below 1 so Pick's roll times the total stays under the total.
            return Mathf.Clamp((float)lo / cdf.Length, 0f, 0.99999f);
        }

        static float[] BuildCdf(int octaves)
        {
            var samples = new float[CdfSamples];
            // A fixed start, not the tile's seed, so the table and every pick built on it come out
            // the same each run.
            var state = 12345u;
            for (var i = 0; i < CdfSamples; i++)
            {
                var x = Next(ref state) * 900f;
                var y = Next(ref state) * 900f;
                samples[i] = Fbm(x, y, octaves);
            }
            Array.Sort(samples);
            return samples;
        }

        static float Next(ref uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // xorshift32 never reaches zero from a nonzero state; the low 24 bits over 2^24 give
            // [0, 1).
            return (state & 0xFFFFFF) / 16777216f;
        }

        // Deterministic per-cell random in [0, 1), from an integer hash.
        private float Roll(Vector3Int position, int channel)
        {
            unchecked
            {
                var h = position.x * 73856093 ^ position.y * 19349663 ^ position.z * 83492791 ^
                        seed * unchecked((int)0x9E3779B1) ^ channel * 40503;
                h = (h ^ (int)((uint)h >> 16)) * 0x7FEB352D;
                h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x846CA68B);
                h = h ^ (int)((uint)h >> 16);
                // 24 bits fit a float exactly, so the result can't round up to 1.
                return ((uint)h & 0xFFFFFF) / 16777216f;
            }
        }
    }
}

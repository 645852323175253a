using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// One byte plane per mark, in three vertical copies of the sheet's height:
    /// marks 0-3 in the middle copy, 4-7 in the bottom one, the rest on top.
    /// </summary>
    public class MarkSheet
    {
        public MarkSheet(Texture sheet) : this(sheet, new(0, 0, SheetLayout.Width, SheetLayout.Height)) { }

        /// <summary>
        /// A plane over just one frame of the texture.
        /// </summary>
        public MarkSheet(Texture sheet, RectInt frame)
        {
            Sheet = sheet;
            Frame = frame;
            Width = frame.width;
            Height = frame.height;
            // Three stacked copies of the frame's height. Linear, so bytes upload as written;
            // point filtering keeps texels from blending.
            Texture = new(Width, Height * Copies, TextureFormat.RGBA32, false, true)
            {
                filterMode = FilterMode.Point,          // pixel art
                wrapMode = TextureWrapMode.Clamp,
                name = "Marks " + sheet.name,
                hideFlags = HideFlags.DontSave,
            };
            // Every plane starts at zero and is uploaded once, so the GPU copy matches.
            Pixels.Clear();
            Upload();
            All.Add(this);
            ByTexture[Texture] = this;
            // Creates the single flushing object on first use.
            Host.Ensure();
        }

        /// <summary>The plane behind a marks texture, while one exists.</summary>
        public static MarkSheet Of(Texture marks)
        {
            return marks != null && ByTexture.TryGetValue(marks, out var sheet) ? sheet : null;
        }

        public readonly Texture2D Texture;
        /// <summary>Texels of the sheet the plane covers; the whole sheet by default.</summary>
        public readonly RectInt Frame;
        public readonly List<SpriteRenderer> Users = new();
        public readonly Texture Sheet;
        /// <summary>While above zero, the rows are kept once no renderer is left.</summary>
        internal int Holders;

        public readonly int Width, Height;
        private const int Copies = 3;
        private NativeArray<Color32> _pixels;
        private int _pixelsFrame = -1;
        /// <summary>Rows kept once the texture is gone.</summary>
        private Color32[] _kept;
        private bool _dirty;
        private bool _drying;
        private int _bloodLow = int.MaxValue, _bloodHigh = -1;
        private int _dirtLow = int.MaxValue, _dirtHigh = -1;

        private bool Inside(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

        /// <summary>The texture's pixel data, fetched at most once per frame.</summary>
        private Span<Color32> Pixels
        {
            get
            {
                // Once kept, all reads and writes go to the copied rows, since the texture is
                // destroyed.
                if (_kept != null) return _kept;
                var frame = UnityEngine.Time.frameCount;
                // Fetched anew each frame and after every upload, which resets the frame stamp.
                if (_pixelsFrame != frame)
                {
                    _pixels = Texture.GetPixelData<Color32>(0);
                    _pixelsFrame = frame;
                }
                return _pixels.AsSpan();
            }
        }

        private void Upload()
        {
            Texture.Apply(false);
            _pixelsFrame = -1;
        }

        /// <summary>Copy the rows out of the texture so they outlive it.</summary>
        private void Keep()
        {
            _kept = Pixels.ToArray();
            _pixels = default;
            _pixelsFrame = -1;
        }

        /// <summary>Index of a mark's texel: marks 0-3 in the middle copy, 4-7 in
        /// the bottom one, the rest in the top one.</summary>
        private int Index(Mark mark, int x, int y)
        {
            // With Height 112 and Width 144, mark 1 at (3, 2) lands on row 114, index 16419.
            var row = (int)mark < 4 ? y + Height : (int)mark < 8 ? y : y + Height * 2;
            return row * Width + x;
        }

        public byte Get(Mark mark, int x, int y)
        {
            if (!Inside(x, y)) return 0;
            var c = Pixels[Index(mark, x, y)];
            // The channel is the mark number mod 4, so marks 0, 4 and 8 share red, each in its own
            // copy.
            return ((int)mark % 4) switch { 0 => c.r, 1 => c.g, 2 => c.b, _ => c.a };
        }

        public void Set(Mark mark, int x, int y, byte value)
        {
            if (!Inside(x, y)) return;
            var i = Index(mark, x, y);
            var pixels = Pixels;
            var c = pixels[i];
            switch ((int)mark % 4)
            {
                case 0: c.r = value; break;
                case 1: c.g = value; break;
                case 2: c.b = value; break;
                default: c.a = value; break;
            }
            pixels[i] = c;
            _dirty = true;
            // Extents are offsets from the start of the middle copy. They only widen; setting a
            // texel back to zero never shrinks them.
            if (mark == Mark.Dirt && value > 0)
            {
                // the extent the dirty texels span
                var row = i - Width * Height;
                _dirtLow = Mathf.Min(_dirtLow, row);
                _dirtHigh = Mathf.Max(_dirtHigh, row);
            }
            if (mark != Mark.Blood) return;
            if (value > 0)
            {
                // the extent the blood texels span
                var row = i - Width * Height;
                _bloodLow = Mathf.Min(_bloodLow, row);
                _bloodHigh = Mathf.Max(_bloodHigh, row);

                // fresh blood starts drying
                _drying = true;
            }
        }

        /// <summary>Xorshift state for Roll.</summary>
        private static uint _roll = 2463534242u;

        /// <summary>A number in [0, 1).</summary>
        private static float Roll()
        {
            // Xorshift with shifts 13, 17 and 5: a nonzero state never turns zero. All sheets
            // share the state.
            _roll ^= _roll << 13;
            _roll ^= _roll >> 17;
            _roll ^= _roll << 5;
            // The top 24 bits times 2^-24, so the result stays below 1.
            return (_roll >> 8) * 5.9604645e-08f;
        }

        /// <summary>One pass of drying and washing over the blood's extent: washed
        /// texels lose red down to a floor, and the layer below each bloody texel
        /// moves a step closer to fully dried.
        /// </summary>
        /// <param name="dry">Share of the remaining gap dried each pass.</param>
        /// <param name="wash">Chance a red texel washes off in a pass.</param>
        public void Bleed(float dry, float wash, byte leftAfterWash)
        {
            // _drying false means every bloody texel's lower layer has reached 255.
            if ((!_drying || dry <= 0f) && wash <= 0f) return;

            var n = Height * Width;
            var changed = false;
            var drying = false;
            // With no blood stamped the extent is int.MaxValue to -1, so the loop never touches
            // pixels.
            var stamped = _bloodLow <= _bloodHigh;
            var pixels = stamped ? Pixels : default;
            for (var i = _bloodLow; i <= _bloodHigh; i++)
            {
                var c = pixels[i + n];
                if (c.r == 0) continue;
                if (wash > 0f && c.r > leftAfterWash && Roll() < wash)
                {
                    // Red 200 washes to 150, never below leftAfterWash.
                    c.r = (byte)Mathf.Max(leftAfterWash, c.r * 0.75f);
                    pixels[i + n] = c;
                    changed = true;
                }
                if (dry <= 0f) continue;
                var beneath = pixels[i];           // the layer below: dryness
                if (beneath.r >= 255) continue;    // already fully dry
                var lighter = 255 - beneath.r;
                // Dryness rises by the given share of the gap, at least 1, so it always reaches
                // 255. At 55 with dry 0.1 the gap is 200 and it rises to 75.
                beneath.r = (byte)Mathf.Min(255, beneath.r +
                    Mathf.Max(1, Mathf.RoundToInt(lighter * dry)));
                pixels[i] = beneath;
                changed = true;
                drying |= beneath.r < 255;         // any texel still on its way
            }
            // A wash-only pass leaves the flag as it was.
            if (dry > 0f) _drying = drying;
            _dirty |= changed;
        }


        /// <summary>
        /// The pass run while it rains over the dirt's extent: dirt washes off
        /// down to a floor, and the layer below shifts by the balance of wetting
        /// and drying.
        /// </summary>
        /// <param name="wash">Chance a dirty texel washes off.</param>
        /// <param name="dry">Drying share per pass.</param>
        /// <param name="wetting">Wetting share per pass.</param>
        public void Weather(float wash, float dry, float wetting, byte leftAfterWash)
        {
            var n = Height * Width;
            // Net step per pass: wetting 0.02 with dry 0.01 adds 3 to the lower layer of each dirty
            // texel, clamped to 0..255.
            var change = Mathf.RoundToInt((wetting - dry) * 255f);
            var changed = false;
            if (wash <= 0f && change == 0) return;
            var stamped = _dirtLow <= _dirtHigh;
            var pixels = stamped ? Pixels : default;
            for (var i = _dirtLow; i <= _dirtHigh; i++)
            {
                var c = pixels[i + n];
                if (c.g == 0) continue;
                if (wash > 0f && c.g > leftAfterWash && Roll() < wash)
                {
                    // Dirt keeps 70% per wash, never below leftAfterWash.
                    c.g = (byte)Mathf.Max(leftAfterWash, c.g * 0.7f);
                    pixels[i + n] = c;
                    changed = true;
                }
                var beneath = pixels[i];
                var level = Mathf.Clamp(beneath.g + change, 0, 255);
                if (level == beneath.g) continue;
                beneath.g = (byte)level;
                pixels[i] = beneath;
                changed = true;
            }
            _dirty |= changed;
        }

        /// <summary>
        /// Soap: blood and dirt texels within the stained extent thin out or
        /// vanish by chance.
        /// </summary>
        /// <param name="chance">Chance a stained texel is washed on the spot.</param>
        /// <returns>Of those, the ones that were red.</returns>
        public int Wash(float chance)
        {
            var n = Height * Width;
            // An extent never stamped contributes int.MaxValue or -1, so it does not widen the
            // range.
            var low = Mathf.Min(_bloodLow, _dirtLow);
            var high = Mathf.Max(_bloodHigh, _dirtHigh);
            var stains = 0;
            var stamped = low <= high;
            var pixels = stamped ? Pixels : default;
            for (var i = low; i <= high; i++)
            {
                var c = pixels[i + n];
                if (c.r == 0 && c.g == 0) continue;
                // One roll decides both channels of the texel.
                if (Roll() >= chance) continue;
                if (c.r > 0)
                {
                    // Red under 50 goes entirely, otherwise 60% stays; dirt's cut-off is 40.
                    c.r = c.r < 50 ? (byte)0 : (byte)(c.r * 0.6f);
                    stains++;
                }
                if (c.g > 0) c.g = c.g < 40 ? (byte)0 : (byte)(c.g * 0.6f);
                pixels[i + n] = c;
                _dirty = true;
            }
            return stains;
        }

        /// <summary>
        /// Rinses dirt within an area down to a floor, by chance per texel.
        /// </summary>
        public void Rinse(RectInt area, float wash, byte leftAfterWash)
        {
            // Nothing happens until some dirt has been stamped. The area is in frame texels,
            // clipped to the plane, and the extents stay as they were.
            if (_dirtLow > _dirtHigh) return;
            var n = Height * Width;
            var pixels = Pixels;
            for (var y = Mathf.Max(0, area.yMin); y < Mathf.Min(Height, area.yMax); y++)
            for (var x = Mathf.Max(0, area.xMin); x < Mathf.Min(Width, area.xMax); x++)
            {
                var i = n + y * Width + x;
                var c = pixels[i];
                if (c.g <= leftAfterWash || Roll() >= wash) continue;

                c.g = (byte)Mathf.Max(leftAfterWash, c.g * 0.7f);
                pixels[i] = c;
                _dirty = true;
            }
        }

        /// <summary>Upload changes if a renderer using the sheet is visible.</summary>
        private void Flush()
        {
            // Hidden sheets stay dirty and upload once a renderer shows them.
            if (!_dirty || !Seen()) return;
            _dirty = false;
            Upload();
        }

        private bool Seen()
        {
            foreach (var user in Users) if (user != null && user.isVisible) return true;
            return false;
        }

        /// <summary>One object for the lot: it flushes in LateUpdate, after
        /// any Update that wrote pixels.</summary>
        private class Host : MonoBehaviour
        {
            private static Host _instance;

            public static void Ensure()
            {
                if (_instance != null) return;
                var host = new GameObject("Marks");
                DontDestroyOnLoad(host);
                _instance = host.AddComponent<Host>();
            }

            private float _nextSweep;

            private void LateUpdate()
            {
                // Runs after every Update, so all of a frame's writes upload together.
                foreach (var sheet in All) sheet.Flush();

                // every ten seconds, drop sheets no renderer uses any more
                if (UnityEngine.Time.time < _nextSweep) return;
                _nextSweep = UnityEngine.Time.time + 10f;
                // Backwards, since entries are removed along the way.
                for (var i = All.Count - 1; i >= 0; i--)
                {
                    var sheet = All[i];
                    // Destroyed renderers compare equal to null.
                    sheet.Users.RemoveAll(user => user == null);
                    if (sheet.Users.Count > 0) continue;

                    // Of stops finding the sheet. With holders, its rows are copied out first, so
                    // reads and writes go on without the texture.
                    ByTexture.Remove(sheet.Texture);
                    if (sheet.Holders > 0) sheet.Keep();
                    Destroy(sheet.Texture);
                    All.RemoveAt(i);
                }
            }
        }

        private static readonly List<MarkSheet> All = new();
        private static readonly Dictionary<Texture, MarkSheet> ByTexture = new();
    }
}

using System;
using UI.Pixel;
using UnityEngine;

namespace RP.Boards
{
    /// How brightly an interior is lit by the sky, 0 to 1, and in what tint (see SkyArt.Light).
    public struct Daylight
    {
        public float Level;
        public Color32 Tint;
    }

    /// A room painted once as materials and tones, then lit each frame: a fire's light falling
    /// off from its place, and the day coming in where the room is open to it. Each material has a
    /// ramp, darkest first; a pixel's tone is where on its ramp it sits unlit, and light moves it
    /// up the ramp.
    public sealed class LitRoom
    {
        public readonly int W, H;
        /// The material of each pixel, row-major, W to a row; material 0 is none, and is where nothing was put.
        public readonly int[] Mat;
        public readonly Color32[][] Ramps;
        /// Each material's ramp by day, or null to use its own.
        public readonly Color32[][] DayRamps;
        /// How strongly each material takes the light; 1 unless set.
        public readonly float[] Gain;
        /// Whether each material's steps are dithered; on unless set.
        public readonly bool[] Dither;
        /// How steeply the fire's light falls off with distance; higher keeps it closer.
        public float Falloff = 1f;

        private readonly int[] _tone;
        private readonly float[] _open;
        private readonly float[] _fire;
        private readonly int[] _shown;

        public LitRoom(int w, int h, Color32[][] ramps)
        {
            W = w;
            H = h;
            Ramps = ramps ?? throw new ArgumentNullException(nameof(ramps));
            Mat = new int[w * h];
            _tone = new int[w * h];
            _open = new float[w * h];
            _fire = new float[w * h];
            _shown = new int[w * h];
            DayRamps = new Color32[ramps.Length][];
            Gain = new float[ramps.Length];
            Dither = new bool[ramps.Length];
            for (int m = 0; m < ramps.Length; m++) { Gain[m] = 1f; Dither[m] = true; }
        }

        public bool In(int x, int y) => x >= 0 && y >= 0 && x < W && y < H;

        /// Lays a material at a tone; outside the room nothing happens.
        public void Put(int x, int y, int mat, int tone)
        {
            if (!In(x, y)) return;
            Mat[y * W + x] = mat;
            _tone[y * W + x] = Math.Max(0, tone);
        }

        public int MatAt(int x, int y) => In(x, y) ? Mat[y * W + x] : 0;

        public int ToneAt(int x, int y) => In(x, y) ? _tone[y * W + x] : 0;

        /// How far a point lies from a centre, the vertical squashed by the given factor.
        public static float Distance(float x, float y, float cx, float cy, float squash)
        {
            float dx = x - cx, dy = (y - cy) * squash;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// How much of the day reaches each pixel, 0 to 1.
        public void OpenBy(Func<int, int, float> open)
        {
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    _open[y * W + x] = Mathf.Clamp01(open(x, y));
        }

        /// The fire's light at each pixel, 0 to 255 at its strength 1: full at the fire, falling off
        /// with distance by <see cref="Falloff"/>; shape may change each pixel's value.
        public void LightAt(float fx, float fy, float strength, Func<int, int, float, float> shape = null)
        {
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float d = Distance(x, y, fx, fy, 1.25f);
                    float v = 255f * strength / Mathf.Pow(1f + d / 40f, Falloff);
                    if (shape != null) v = shape(x, y, v);
                    _fire[y * W + x] = Mathf.Max(0f, v);
                }
        }

        /// Paints the room into a picture W wide: each pixel's stop is its tone lifted by the fire at
        /// this level (about 0 to 255) over spread steps, and by the day where the room is open,
        /// blended toward its day ramp and the day's tint.
        public void Compose(Color32[] px, int level, int spread, in Daylight day)
        {
            float fireShare = Mathf.Max(0, level) / 255f;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int i = y * W + x;
                    int m = Mat[i];
                    if (m <= 0 || m >= Ramps.Length || Ramps[m] == null || Ramps[m].Length == 0) continue;
                    float open = _open[i] * day.Level;
                    float light = (_fire[i] / 255f * fireShare + open) * Gain[m];
                    float step = _tone[i] + light * spread - spread * 0.5f;
                    if (Dither[m]) step += BoardArt.Bayer(x, y) / 16f - 0.5f;
                    int at = Mathf.Clamp(Mathf.RoundToInt(step), 0, Ramps[m].Length - 1);
                    _shown[i] = at;
                    px[i] = Colour(m, at, open, day.Tint);
                }
        }

        /// Lifts one pixel of a composed picture by some steps up its ramp.
        public void Lift(Color32[] px, int x, int y, int steps)
        {
            if (!In(x, y) || steps <= 0) return;
            int i = y * W + x;
            int m = Mat[i];
            if (m <= 0 || m >= Ramps.Length || Ramps[m] == null || Ramps[m].Length == 0) return;
            int at = Math.Min(Ramps[m].Length - 1, _shown[i] + steps);
            px[i] = Colour(m, at, _open[i], new Color32(255, 250, 240, 255));
        }

        private Color32 Colour(int m, int at, float open, Color32 tint)
        {
            Color32 c = Ramps[m][at];
            var dayRamp = DayRamps[m];
            if (open > 0f && dayRamp != null && dayRamp.Length > 0)
                c = Color32.Lerp(c, dayRamp[Mathf.Min(at, dayRamp.Length - 1)], open);
            if (open > 0f) c = Color32.Lerp(c, new Color32((byte)(c.r * tint.r / 255), (byte)(c.g * tint.g / 255), (byte)(c.b * tint.b / 255), 255), open * 0.35f);
            c.a = 255;
            return c;
        }
    }
}

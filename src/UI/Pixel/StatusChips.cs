using UnityEngine;

namespace UI.Pixel
{
    /// <summary>Conditions that need naming — burning, short breath, hurt head, hurt hands,
    /// limping — and the voice chat, as small chips rising into place, each easing out when
    /// the thing stops. No numbers behind them: a chip says state, not amount.</summary>
    public sealed class StatusChips
    {
        public struct Reading
        {
            public float Legs, Hands, Head, Breath;
            public bool Burning;
            public int Voice;       // 0 when there is no voice; otherwise its level
            public bool Speaking, Muted;
        }

        /// <summary>
        /// The order is the chip index used by _amount, _on, Glyphs and the (Kind)i cast in Paint.
        /// </summary>
        public enum Kind { Burning, Breath, Head, Hands, Legs, Voice }

        /// <summary>
        /// A chip comes on above 0.22 and only goes off below 0.22 × 0.7 = 0.154.
        /// </summary>
        const float From = 0.22f;
        const int Count = 6;
        public const int Chip = 11;
        public const int Height = 18;

        readonly HudArt.Spring[] _rise = new HudArt.Spring[Count];
        readonly HudArt.Spring[] _x = new HudArt.Spring[Count];
        readonly float[] _amount = new float[Count];
        readonly bool[] _on = new bool[Count];
        float _time;
        int _flicker;
        int _voice;
        bool _speaking;
        bool _muted;
        PixelPaint _kept;

        static readonly string[][] Glyphs =
        {
            // A flame with a tongue and two sparks.
            new[] { "...#...", "..##...", "..###.#", ".#####.", "##.####", "#...###", ".#####." },
            // A pair of lungs: the breath.
            new[] { "...#...", ".#.#.#.", "##.#.##", "##...##", "##...##", "##...##", ".#...#." },
            // The head: brow, two eyes and a mouth.
            new[] { "..###..", ".#####.", "#######", "#.#.#.#", "#######", ".#####.", "..#.#.." },
            // A fist, knuckles up.
            new[] { ".#.#.#.", ".#.#.#.", ".#.#.#.", "######.", ".######", "..####.", "..###.." },
            // A leg with a foot: three blocks and a boot.
            new[] { "..##...", "..##...", "..##...", "..##...", "..###..", "...##..", "..####." },
            // A speaker with two waves.
            new[] { ".....#.", "...#..#", "##..#.#", "###.#.#", "##..#.#", "...#..#", ".....#." }
        };

        public bool Showing
        {
            get { for (int i = 0; i < Count; i++) if (_rise[i].Value > 0.02f) return true; return false; }
        }
        /// <summary>
        /// 6 × (11 + 2) + 2 = 80 px.
        /// </summary>
        public int Width => Count * (Chip + 2) + 2;

        /// <summary>How far across the chips now showing reach.</summary>
        public int Taken
        {
            get
            {
                int w = 0;
                for (int i = 0; i < Count; i++)
                    if (_rise[i].Value > 0.02f) w = Mathf.Max(w, 1 + Mathf.RoundToInt(_x[i].Value) + Chip);
                return w;
            }
        }

        public void Step(float dt, in Reading r)
        {
            _time += dt;
            // Burning and voice are yes/no, so they are forced to 0 or 1 to clear the threshold
            // either way.
            _amount[0] = r.Burning ? 1f : 0f;
            _amount[1] = r.Breath;
            _amount[2] = r.Head;
            _amount[3] = r.Hands;
            _amount[4] = r.Legs;
            _amount[5] = r.Voice > 0 ? 1f : 0f;
            // The last non-zero level is kept, so the waves still draw while the voice chip eases
            // out.
            if (r.Voice > 0) _voice = r.Voice;
            _speaking = r.Speaking;
            _muted = r.Muted;
            int shown = 0;
            for (int i = 0; i < Count; i++)
            {
                // Hysteresis so a chip doesn't pop in and out while the number hovers at the line.
                _on[i] = _on[i] ? _amount[i] > From * 0.7f : _amount[i] > From;
                _rise[i].Step(_on[i] ? 1f : 0f, dt, _on[i] ? 3.2f : 2f, _on[i] ? 0.4f : 1f);
                // Each chip slides towards its own slot, so when one goes out the rest close
                // up over a few frames rather than jumping sideways.
                float target = shown * (Chip + 2);
                // A chip coming in from hidden snaps to its slot instead of sliding over from
                // wherever it last stood.
                if (_rise[i].Value < 0.02f && _on[i]) _x[i] = new HudArt.Spring(target);
                _x[i].Step(target, dt, 3f, 0.8f);
                if (_on[i]) shown++;
            }
            // Counts up about 12 times a second: once whenever _time × 12 crosses a whole number
            // during this step.
            if (Mathf.Repeat(_time * 12f, 1f) < dt * 12f) _flicker++;
        }

        public PixelPaint Paint()
        {
            PixelPaint p = PixelPaint.Fresh(ref _kept, Width, Height);
            for (int i = 0; i < Count; i++)
            {
                float shown = _rise[i].Value;
                if (shown < 0.02f) continue;
                int x = 1 + Mathf.RoundToInt(_x[i].Value);
                // Each chip rises from slightly below its own resting line as it comes in.
                int y = 6 + Mathf.RoundToInt((1f - shown) * 6f);
                Chips(p, (Kind)i, x, y, Mathf.Clamp01(shown), _amount[i]);
            }
            return p;
        }

        void Chips(PixelPaint p, Kind kind, int x, int y, float shown, float amount)
        {
            // A round back, lighter in its top rows, with a rim that turns red when the
            // condition is bad or the voice is muted.
            PixelPaint c = new PixelPaint(Chip, Chip);
            // The voice is hot only when muted, burning is always hot, and the other chips are hot
            // above 0.6.
            bool hot = kind == Kind.Voice ? _muted : kind == Kind.Burning || amount > 0.6f;
            for (int j = 0; j < Chip; j++)
            {
                for (int k = 0; k < Chip; k++)
                {
                    // The centre is (5, 5) on the 11-pixel grid; the rim is the ring between
                    // radius 4.6 and 5.6.
                    float dx = k - 5f, dy = j - 5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    if (r > 5.6f) continue;
                    c.Set(k, j, r > 4.6f ? (hot ? PopupArt.RubricDark : PixelUI.Black) : j < 3 ? HudArt.Empty : HudArt.EmptyDeep);
                }
            }
            Color32 tint = kind == Kind.Burning || (kind == Kind.Voice && _voice >= 3 && !_muted)
                ? PopupArt.GiltLight
                : hot ? PopupArt.RubricLight : PixelUI.Paper;
            string[] glyph = Glyphs[(int)kind];
            int ox = 2, oy = 2;
            // Small per-kind life: the fist twitches, the leg catches its step, the breath
            // rises and falls.
            float t = _time;
            switch (kind)
            {
                case Kind.Legs: oy += Mathf.Repeat(t * 1.6f, 1f) < 0.35f ? 1 : 0; break;
                // If Hash is in 0..1, scaling by 2.99 and truncating gives 0, 1 or 2, so the fist
                // shifts -1, 0 or 1 px.
                case Kind.Hands: ox += (int)(PixelPaint.Hash(Mathf.FloorToInt(t * (6f + amount * 10f)), 0, 3) * 2.99f) - 1; break;
                case Kind.Breath: oy += Mathf.Sin(t * (4f + amount * 5f)) > 0f ? 0 : 1; break;
            }
            // The head glyph is never drawn; the spiral below takes its place.
            for (int j = 0; j < 7 && kind != Kind.Head; j++)
            {
                for (int k = 0; k < 7; k++)
                {
                    if (glyph[j][k] != '#') continue;
                    Color32 ink = tint;
                    // The waves show the voice's level, the outermost one blinking while
                    // speaking; muted shows none.
                    if (kind == Kind.Voice && k >= 3)
                    {
                        // Columns 3-4 are the inner wave and 5-6 the outer. Level 1 shows no wave,
                        // level 2 the inner, level 3 and up both. The highest wave shown blinks
                        // while speaking.
                        int wave = k >= 5 ? 2 : 1;
                        // && binds tighter than ||, so the blink applies only to the wave at
                        // _voice - 1.
                        if (_muted || wave >= _voice || wave == _voice - 1 && _speaking && Mathf.Repeat(t * 3f, 1f) < 0.3f) continue;
                    }
                    if (kind == Kind.Burning)
                    {
                        // The top three rows drop pixels by a hash keyed on _flicker, so the
                        // tongue changes about 12 times a second.
                        if (j < 3 && PixelPaint.Hash(k, j, _flicker) < 0.35f) continue;
                        ink = j >= 4 && k >= 2 && k <= 4 ? PixelUI.BrassPale : j < 3 ? PopupArt.RubricLight : PopupArt.GiltLight;
                    }
                    c.Set(ox + k, oy + j, ink);
                }
            }
            // A muted voice is struck through.
            if (kind == Kind.Voice && _muted)
            {
                for (int q = 2; q <= 8; q++) c.Set(q, q, PopupArt.RubricLight);
            }
            // The head is a spiral that turns faster the worse it gets.
            if (kind == Kind.Head)
            {
                float spin = t * (2f + amount * 4f);
                // rr starts at 0.2 and grows 0.45 per radian, so the loop ends near a = 7.8 rad,
                // about 1.2 turns.
                for (float a = 0f; ; a += 0.04f)
                {
                    float rr = 0.2f + a * 0.45f;
                    if (rr > 3.7f) break;
                    c.Set(5 + Mathf.FloorToInt(Mathf.Cos(a + spin) * rr + 0.5f), 5 + Mathf.FloorToInt(Mathf.Sin(a + spin) * rr + 0.5f), tint);
                }
            }
            for (int j = 0; j < Chip; j++)
            {
                for (int k = 0; k < Chip; k++)
                {
                    // Alpha 0 means the chip left this pixel untouched; it must not overwrite what
                    // lies under it.
                    if (c.Px[j * Chip + k].a == 0) continue;
                    if (shown * 16f <= HudArt.Bayer(x + k, y + j) + 0.5f) continue;
                    p.Set(x + k, y + j, c.Px[j * Chip + k]);
                }
            }
        }
    }
}

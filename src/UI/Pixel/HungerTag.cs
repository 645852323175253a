/*
 * Draws a small HUD card with a bowl picture and a Hungry or Starving label, sized to its word.
 * Step takes the state each frame and keeps the last non-Fed state in _drawn, so the card keeps
 * its word while retracting. It also drives a show spring and a jolt spring. Paint builds the card
 * into a reused bitmap, shifts it vertically by the jolt and, while the card is only partly shown,
 * clears pixels with an ordered dither.
 */
using UnityEngine;

namespace UI.Pixel
{
    public sealed class HungerTag
    {
        public const int Height = 16;

        private const int Pad = 4;
        private const int BowlW = 11;
        private const int Gap = 4;

        public enum State
        {
            Fed,
            Hungry,
            Starving,
        }

        /// <summary>
        /// Each character is one pixel of the bowl picture, with '.' left empty and the others
        /// mapped to colours in Mark.
        /// </summary>
        private static readonly string[] Bowl =
        {
            "........tt.",
            ".......tt..",
            "..+++++t+..",
            ".+ooooooo+.",
            "#+ooooooo+#",
            "##+++++++##",
            "###########",
            ".#########.",
            "..#######..",
            "...#####...",
            "..#######..",
        };

        private static readonly Color32 Wood = new Color32(140, 94, 54, 255);
        private static readonly Color32 WoodLight = new Color32(196, 142, 88, 255);
        private static readonly Color32 Inside = new Color32(58, 38, 24, 255);
        private static readonly Color32 Spoon = new Color32(216, 188, 134, 255);
        private static readonly Color32 Ember = new Color32(236, 128, 98, 255);

        public float Shown => Mathf.Clamp01(_shown.Value);
        /// <summary>
        /// Follows the word, so the card is wider for Starving than for Hungry.
        /// </summary>
        public int Width => Pad + BowlW + Gap + PixelText.Width(Word(_drawn), PixelArt.Body) + Pad + 1;

        /// <summary>
        /// Fed is never drawn, so any state other than Starving reads Hungry.
        /// </summary>
        public static string Word(State state) => state == State.Starving ? "Starving" : "Hungry";

        private HudArt.Spring _shown;
        private HudArt.Spring _jolt;
        private State _state;
        private State _was;
        private State _drawn;
        private float _time;
        private PixelPaint _kept;

        public void Step(float dt, State state)
        {
            _time += dt;
            _state = state;
            // Only worsening while already hungry shakes the card.
            if (_state > _was && _was != State.Fed) _jolt.Speed += 26f;
            _was = _state;
            if (_state != State.Fed) _drawn = _state;
            var leaving = _state == State.Fed;
            _shown.Step(leaving ? 0f : 1f, dt, leaving ? 2f : 3f, leaving ? 1f : 0.6f);
            // Caps the entry overshoot at 1.08.
            _shown.Value = Mathf.Clamp(_shown.Value, 0f, 1.08f);
            _jolt.Step(0f, dt, 7f, 0.35f);
        }

        /// <summary>
        /// Starving pulses between two reds with a period of about 2.9 s. Every other state is
        /// brass.
        /// </summary>
        public static Color32 Colour(State state, float time = 0f)
            => state == State.Starving ? PixelPaint.Mix(PixelUI.BloodLight, Ember, 0.5f + 0.5f * Mathf.Sin(time * 2.2f)) : PixelUI.Brass;

        public PixelPaint Paint()
        {
            var word = Word(_drawn);
            var width = Width;
            var p = PixelPaint.Fresh(ref _kept, width, Height + 2);
            // The jolt offset is clamped to -1..2 pixels. The extra two rows of canvas give it
            // room.
            var y = 1 + Mathf.Clamp(Mathf.RoundToInt(_jolt.Value), -1, 2);
            p.Slab(0, y, width, Height, PixelUI.Black, 2);
            p.Slab(1, y + 1, width - 2, Height - 2, HudArt.EmptyDeep, 2);
            p.HLine(Pad - 1, y + 1, width - Pad * 2 + 2, HudArt.Empty);
            p.HLine(Pad - 2, y + 2, width - Pad * 2 + 4, HudArt.Empty);
            Mark(p, Pad, y + 3);
            // Centres the font's cap height in the card.
            var capsAt = y + (Height - PixelArt.Body.Caps) / 2;
            PixelText.Draw(p, word, PixelArt.Body, Pad + BowlW + Gap, capsAt, Colour(_drawn, _time), 0, PixelText.Align.Left);
            // Unveiled through an ordered dither rather than faded.
            var shown = Shown;
            // A fully shown card skips the dither pass.
            if (shown >= 0.999f) return p;
            for (var yy = 0; yy < p.H; yy++) for (var xx = 0; xx < p.W; xx++)
                if (shown * 16f <= HudArt.Bayer(xx, yy) + 0.5f) p.Set(xx, yy, PixelUI.Clear);
            return p;
        }

        private static void Mark(PixelPaint p, int x, int y)
        {
            for (var i = 0; i < Bowl.Length; i++) for (var j = 0; j < BowlW; j++)
            {
                var c = Bowl[i][j];
                // Characters are mapped as t to spoon, o to inside, + to light wood, and any other
                // non-'.' character to wood.
                if (c != '.') p.Set(x + j, y + i, c switch { 't' => Spoon, 'o' => Inside, '+' => WoodLight, _ => Wood });
            }
            // One dark edge around the whole thing, so it reads as a thing rather than a stain of
            // broth.
            for (var i = -1; i <= Bowl.Length; i++) for (var j = -1; j <= BowlW; j++)
            {
                // Scans one cell beyond the grid on every side. An empty cell that touches a
                // filled one along an edge becomes black.
                if (Filled(j, i)) continue;
                if (Filled(j - 1, i) || Filled(j + 1, i) || Filled(j, i - 1) || Filled(j, i + 1)) p.Set(x + j, y + i, PixelUI.Black);
            }
        }

        /// <summary>
        /// Takes column first and row second, the reverse of Bowl[row][col]. Anything outside the
        /// grid counts as empty.
        /// </summary>
        private static bool Filled(int i, int j) => j >= 0 && j < Bowl.Length && i >= 0 && i < BowlW && Bowl[j][i] != '.';
    }
}

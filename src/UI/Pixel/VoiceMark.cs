using UnityEngine;

namespace UI.Pixel
{
    //Speaking, on a player's own mark: three bars moving with the voice's loudness, shown
    //while the mic's carrying and fading a little after it stops.
    public sealed class VoiceMark
    {
        public const int Size = 9;
        float _shown, _loud, _time;

        public float Shown => _shown;           //0..1

        public void Step(float dt, bool on, float loudness)
        {
            // The mark appears in 0.12 s and lingers for 0.3 s after the mic stops.
            _shown = Mathf.MoveTowards(_shown, on ? 1f : 0f, dt / (on ? 0.12f : 0.3f));
            // When off, the loudness eases to 0, so the bars settle instead of freezing.
            _loud = Mathf.Lerp(_loud, on ? loudness : 0f, 1f - Mathf.Exp(-dt * 14f));
            _time += dt;
        }

        static readonly Color32 Edge = new Color32(27, 18, 17, 255);
        PixelPaint _kept;

        public PixelPaint Paint()
        {
            var p = PixelPaint.Fresh(ref _kept, Size, Size);
            for (int i = 0; i < 3; i++)
            {
                float wave = 0.55f + 0.45f * Mathf.Sin(_time * (9f + i * 2.3f) + i * 2.1f);
                int bar = 1 + Mathf.RoundToInt(_loud * wave * (i == 1 ? 4f : 3f));
                int x = 2 + i * 2;
                // Each bar gets a 1 px dark edge. Bars sit 2 px apart, so neighbouring edges
                // overlap into one outline.
                p.Fill(x - 1, Size - 1 - bar - 1, 3, bar + 2, Edge);
                p.VLine(x, Size - 1 - bar, bar, i == 1 ? PixelUI.PaperLight : PixelUI.Paper);
            }
            return p;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    //Who's talking: one slab per speaker, their name in it and three bars beside it moving with
    //their loudness.  Rows dissolve in when a voice starts and out when it stops.
    public sealed class SpeakerList
    {
        public const int RowH = 13;
        public const int Most = 6;
        private sealed class Line { public ulong Peer; public string Name; public float Shown, Loud; public bool On; }
        private readonly List<Line> _lines = new List<Line>();
        private const int Pad = 3;
        private float _time;
        private PixelPaint _kept;

        public bool Showing => _lines.Count > 0;
        public int Height => _lines.Count * RowH;
        const int NameMost = 20;                 //longer names are cut short with a stop

        //talking is everyone speaking, by peer and loudness; nameOf resolves a peer's name.
        public void Step(float dt, List<Audio.VoiceSpeaker> talking, System.Func<ulong, string> nameOf)
        {
            _time += dt;
            // Every row is turned off, then only speakers in this frame's list are turned back on.
            // The rest fade out.
            foreach (var l in _lines) l.On = false;
            foreach (var s in talking)
            {
                if (s.Peer == 0) continue;                       //no peer, no row
                var l = _lines.Find(x => x.Peer == s.Peer);
                if (l == null)
                {
                    // With six rows up, a new speaker gets no row until one has fully faded and
                    // been removed.
                    if (_lines.Count >= Most) continue;
                    l = new Line { Peer = s.Peer };
                    _lines.Add(l);
                }
                l.On = true;
                //Resolved every frame the strip has them, not once at birth: a voice that arrived before
                //the roster (or that was renamed) still gets the name it should have.
                l.Name = nameOf(s.Peer);
                // Exponential smoothing at 14 per second, independent of frame rate.
                l.Loud = Mathf.Lerp(l.Loud, s.Loudness, 1f - Mathf.Exp(-dt * 14f));
            }
            // The loop runs in reverse so RemoveAt doesn't skip the next row.
            for (int i = _lines.Count - 1; i >= 0; i--)
            {
                var l = _lines[i];
                if (!l.On) l.Loud = Mathf.Lerp(l.Loud, 0f, 1f - Mathf.Exp(-dt * 14f));
                // Rows take 0.12 s to appear and 0.8 s to go. A voice returning mid-fade keeps its
                // row.
                l.Shown = Mathf.MoveTowards(l.Shown, l.On ? 1f : 0f, dt / (l.On ? 0.12f : 0.8f));
                if (!l.On && l.Shown <= 0f) _lines.RemoveAt(i);
            }
        }

        public PixelPaint Paint()
        {
            int w = 1;
            // Each row is 13 px for the bars, the name, a 3 px margin and 1 px of edge.
            foreach (var l in _lines) w = Mathf.Max(w, 13 + PixelText.Width(Short(l.Name), PixelArt.Body) + 3 + 1);
            var p = PixelPaint.Fresh(ref _kept, w, Mathf.Max(1, _lines.Count * RowH));
            for (int i = 0; i < _lines.Count; i++)
            {
                var l = _lines[i];
                string name = Short(l.Name);
                int ry = i * RowH, row = 13 + PixelText.Width(name, PixelArt.Body) + 3 + 1, h = 11;
                p.Slab(0, ry, row, h, PixelUI.Black, 2);
                p.Slab(1, ry + 1, row - 2, h - 2, HudArt.EmptyDeep, 2);
                p.HLine(2, ry + 1, row - 4, HudArt.Empty);
                for (int k = 0; k < 3; k++)
                {
                    float wave = 0.55f + 0.45f * Mathf.Sin(_time * (9f + k * 2.3f) + k * 2.1f);
                    // The middle bar can reach 5 px and the outer bars 4 px.
                    int bar = 1 + Mathf.RoundToInt(l.Loud * wave * (k == 1 ? 4f : 3f));
                    p.VLine(4 + k * 2, ry + h - 3 - bar, bar, k == 1 ? PixelUI.PaperLight : PixelUI.Paper);
                }
                int tx = ry + (h - PixelArt.Body.Caps) / 2;
                PixelText.Draw(p, name, PixelArt.Body, 13, tx, HudArt.Linen, 0, PixelText.Align.Left);
                if (l.Shown < 0.999f)               //the whole row dissolves in or out
                    for (int yy = ry; yy < ry + RowH; yy++)
                        for (int xx = 0; xx < row; xx++)
                            if (l.Shown * 16f <= HudArt.Bayer(xx, yy) + 0.5f) p.Set(xx, yy, PixelUI.Clear);
            }
            return p;
        }

        static string Short(string name)
        {
            if (string.IsNullOrEmpty(name)) return "?";
            // Names over 20 characters become 19 characters plus a stop, 20 in all.
            return name.Length <= NameMost ? name : name.Substring(0, NameMost - 1) + ".";
        }

    }
}

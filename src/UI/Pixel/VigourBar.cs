using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// The vigour bar: stamina along a trough as long as the unhurt body's, the part the wounds
    /// have taken cut off its end (one notch a wound, red while it bleeds, linen once dressed), a
    /// trail where a blow or effort has just taken some, and health as a thin line under it. It
    /// shows while vigour is spent, wanted or lost, and fades once it has been full and idle a
    /// while.
    /// </summary>
    public sealed class VigourBar
    {
        /// <summary>What the bar is read from each frame.</summary>
        public struct Reading
        {
            public float Current, Cap, Full;
            public bool Winded, Busy;
            public float Bleeding;
            public float Health, HealthMax;
            public List<Cut> Cuts;
        }

        /// <summary>One wound: how much vigour it takes, whether it bleeds, whether it is dressed.</summary>
        public struct Cut
        {
            public float Loss;
            public bool Bleeding, Dressed;
        }

        const int W = 120, H = 14, Trough = 8;
        const float IdleFor = 2.5f;

        static readonly Color32 Vigour = new Color32(150, 170, 92, 255);
        static readonly Color32 VigourLight = new Color32(196, 212, 132, 255);
        static readonly Color32 Spent = new Color32(226, 208, 150, 255);
        static readonly Color32 Wound = new Color32(96, 36, 30, 255);

        Reading _now;
        float _shown, _idle, _trail, _flash, _shake, _t;
        bool _broken;
        PixelPaint _kept;

        /// <summary>How far it is faded in, 0..1.</summary>
        public float Shown => _shown;

        /// <summary>A blow soaked up by vigour: share of it, 0..1, flashes and shakes the bar.</summary>
        public void Hit(float share)
        {
            _flash = Mathf.Max(_flash, 0.25f + Mathf.Clamp01(share));
            _shake = Mathf.Max(_shake, 0.2f + Mathf.Clamp01(share) * 0.3f);
            _idle = 0f;
        }

        /// <summary>The guard gave way: the bar flashes red.</summary>
        public void GuardBroken()
        {
            _broken = true;
            _flash = 1f;
            _shake = 0.45f;
            _idle = 0f;
        }

        public void Step(float dt, Reading now)
        {
            _t += dt;
            float full = Mathf.Max(0.0001f, now.Full);
            float share = Mathf.Clamp01(now.Current / full);
            // The trail holds where the vigour was, then drains down to it.
            if (share >= _trail) _trail = share;
            else _trail = Mathf.MoveTowards(_trail, share, dt * 0.35f);
            _flash = Mathf.Max(0f, _flash - dt * 2f);
            _shake = Mathf.Max(0f, _shake - dt);
            if (_flash <= 0f) _broken = false;
            bool wanted = now.Busy || now.Winded || now.Current < now.Cap - 0.001f || now.Cap < now.Full - 0.001f
                          || now.Bleeding > 0.02f || _flash > 0f;
            _idle = wanted ? 0f : _idle + dt;
            _shown = Mathf.MoveTowards(_shown, _idle < IdleFor ? 1f : 0f, dt * 3f);
            _now = now;
        }

        public PixelPaint Paint()
        {
            PixelPaint p = PixelPaint.Fresh(ref _kept, W, H);
            float full = Mathf.Max(0.0001f, _now.Full);
            int inner = W - 4;
            int cap = Mathf.RoundToInt(inner * Mathf.Clamp01(_now.Cap / full));
            int lit = Mathf.RoundToInt(inner * Mathf.Clamp01(_now.Current / full));
            int trail = Mathf.RoundToInt(inner * _trail);
            int dx = _shake > 0f ? Mathf.RoundToInt(Mathf.Sin(_t * 60f) * _shake * 4f) : 0;

            HudArt.Cast(p, 1 + dx, 2, W - 2, Trough + 2);
            p.Slab(dx, 0, W - 1, Trough + 2, _broken ? PixelUI.BloodLight : PixelUI.Black, 1);
            p.Fill(2 + dx, 1, inner, Trough, HudArt.EmptyDeep);
            p.HLine(2 + dx, 1, inner, HudArt.Empty);

            // What the wounds take, from the cap to the end: a notch for each.
            int x = 2 + cap;
            if (_now.Cuts != null)
            {
                foreach (Cut c in _now.Cuts)
                {
                    int w = Mathf.Max(1, Mathf.RoundToInt(inner * Mathf.Clamp01(c.Loss / full)));
                    Color32 ink = c.Bleeding ? PixelUI.Blood : c.Dressed ? HudArt.LinenShade : Wound;
                    p.Fill(x + dx, 1, Mathf.Min(w, 2 + inner - x), Trough, ink);
                    if (w > 2) p.VLine(x + dx, 1, Trough, PixelUI.Black);
                    x += w;
                }
            }
            if (x < 2 + inner) p.Dither(x + dx, 1, 2 + inner - x, Trough, Wound);

            // The trail of what was just spent, then the vigour left.
            if (trail > lit) p.Fill(2 + lit + dx, 1, trail - lit, Trough, Spent);
            Color32 body = _now.Winded ? PixelUI.Brass : Vigour;
            Color32 light = _now.Winded ? PixelUI.BrassPale : VigourLight;
            if (_flash > 0f) body = PixelPaint.Mix(body, PixelUI.PaperLight, Mathf.Clamp01(_flash) * 0.6f);
            p.Fill(2 + dx, 1, lit, Trough, body);
            p.HLine(2 + dx, 1, lit, light);

            // Health, a thin line under the trough.
            if (_now.HealthMax > 0f)
            {
                int health = Mathf.RoundToInt((W - 4) * Mathf.Clamp01(_now.Health / _now.HealthMax));
                p.HLine(2 + dx, Trough + 3, W - 4, HudArt.EmptyDeep);
                p.HLine(2 + dx, Trough + 3, health, _now.Bleeding > 0.02f && Mathf.Repeat(_t, 0.8f) < 0.4f ? PixelUI.BloodLight : PixelUI.Blood);
            }
            return p;
        }
    }
}

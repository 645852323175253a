/*
 * Two HUD markers. QuestPointer draws a chevron that points at a given angle and eases in and out.
 * BowSight draws a four-barb sight for bows and crossbows. Each keeps springs and a clock that its
 * Step advances and its Paint reads. Both rasterise pixel by pixel by rotating each pixel centre
 * into the shape's own frame and testing it against simple inequalities. BowSight's Step compares
 * each Reading with the previous call's values to catch the release and full-draw moments.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace UI.Pixel
{
    public sealed class QuestPointer
    {
        public const int Size = 17;
        public float Shown => Mathf.Clamp01(_out.Value);
        /// <summary>
        /// Reach lets the entry overshoot up to 1.1 for callers that want the spring's bounce,
        /// while Shown stays within 0..1.
        /// </summary>
        public float Reach => Mathf.Clamp(_out.Value, 0f, 1.1f);

        private HudArt.Spring _out;
        private float _time;

        public void Step(float dt, bool wanted)
        {
            _time += dt;
            // Uses separate spring settings for appearing and disappearing.
            _out.Step(wanted ? 1f : 0f, dt, wanted ? 1.8f : 2.5f, wanted ? 0.55f : 1f);
        }

        /// Angle in degrees.
        public PixelPaint Paint(float angle, Color32 light, Color32 dark)
        {
            // The canvas is two pixels larger than the 17-pixel grid the loop fills.
            var p = new PixelPaint(Size + 2, Size + 2);
            var rad = angle * Mathf.Deg2Rad;
            float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            const float centre = 8.5f;
            // Only the positive half of a sine is used, so the chevron pushes up to 1.5 pixels
            // forward and then rests, about every 1.26 s.
            var nudge = Mathf.Max(0f, Mathf.Sin(_time * 5f)) * 1.5f;

            // Rotate each pixel into the chevron's own frame and fill a triangle pointing along
            // it, with a notch cut back out of the tail so the point reads as a chevron and not
            // a wedge.
            const float tip = 6f, tail = -5f, flare = 0.62f, notch = -1f, wing = 0.9f;
            const float lightEdge = 4.8f, shadowEdge = -3.8f;
            for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
            {
                var dx = x + 0.5f - centre;
                var dy = y + 0.5f - centre;
                var u = dx * c + dy * s - nudge; // along the point
                var v = -dx * s + dy * c;        // across it
                var inside = u < tip && u > tail && Mathf.Abs(v) < (tip - u) * flare && !(u < notch && Mathf.Abs(v) < (notch - u) * wing);
                // The inner chevron is a smaller copy (edges 4.8 and -3.8, flare 0.55, deeper
                // notch) split along its centreline into light and dark. The rest of the outer
                // chevron is filled black, which leaves a black rim. For example, u = 0, v = 0 is
                // inner and u = -2, v = 0 falls in both notches and stays empty.
                if (u < lightEdge && u > shadowEdge && Mathf.Abs(v) < (lightEdge - u) * 0.55f && !(u < -0.2f && Mathf.Abs(v) < (-0.2f - u) * 1.3f))
                    p.Set(x, y, v < 0 ? light : dark);
                else if (inside) p.Set(x, y, PixelUI.Black);
            }
            return PixelDraw.Shadowed(p, 1, 2, 110);
        }
    }

    public sealed class BowSight
    {
        public const int Size = 49;

        /// <summary>
        /// A snapshot of the weapon's state that the caller passes to Step each frame.
        /// </summary>
        public struct Reading
        {
            public bool Out;
            public bool Crossbow;
            /// 0 at rest, 1 at full draw. Arrows only.
            public float Drawn;
            public bool Pulling;
            public bool Nocked;
            public bool Loaded;
            public bool Aiming;
            public bool Reloading;
            public float Shake;
        }

        /// <summary>
        /// Stays showing through a release burst even if the show spring has dropped.
        /// </summary>
        public bool Showing => _shown.Value > 0.01f || _burst >= 0f;

        private HudArt.Spring _shown;
        private HudArt.Spring _close;
        private float _time;
        /// <summary>
        /// _burst is the time since release, or -1 when idle. _flash jumps to 1 at full draw and
        /// decays at 3 per second. _arc is the displayed draw fraction, and _spin the barb rotation
        /// in degrees while reloading.
        /// </summary>
        private float _burst = -1f;
        private float _flash;
        private float _arc;
        private float _spin;
        private Reading _r;
        private bool _wasPulling;
        private float _wasDrawn;
        private PixelPaint _kept;

        private const float BurstTime = 0.3f;

        private static readonly Color32 Edge = new Color32(0x1B, 0x12, 0x11, 0xFF);

        public void Step(float dt, in Reading r)
        {
            _time += dt;
            // Only a pull that was actually drawn shoots.
            if (_wasPulling && !r.Pulling && _wasDrawn > 0.25f && !r.Crossbow) _burst = 0f;
            // The flash fires once, on the call where the draw first reaches 0.97.
            if (!r.Crossbow && r.Pulling && r.Drawn >= 0.97f && _wasDrawn < 0.97f) _flash = 1f;
            _wasPulling = r.Pulling;
            _wasDrawn = r.Drawn;
            _r = r;
            // A pull closes the sight, and so does a loaded crossbow.
            var target = r.Crossbow ? (r.Loaded ? (r.Aiming ? 1f : 0.55f) : 0.2f)
                : r.Pulling ? r.Drawn : r.Nocked ? 0.15f : 0f;
            _close.Step(target, dt, r.Crossbow ? 4f : 7f, 0.8f);
            _shown.Step(r.Out ? 1f : 0f, dt, 4f, 1f);
            // The draw arc tracks an arrow's pull; the crossbow never fills it.
            _arc = Mathf.MoveTowards(_arc, r.Crossbow ? 0f : (r.Pulling ? r.Drawn : 0f), dt * 6f);
            _flash = Mathf.Max(0f, _flash - dt * 3f);
            // Accumulates at 90 degrees a second and is applied only while reloading.
            if (r.Reloading) _spin += dt * 90f;
            // Fired: the sight snaps wide and is gone.
            if (_burst >= 0f)
            {
                _burst += dt;
                if (_burst > BurstTime) _burst = -1f;
            }
        }

        public PixelPaint Paint()
        {
            // Reuses the kept bitmap between frames rather than allocating a new one.
            var p = PixelPaint.Fresh(ref _kept, Size, Size);
            const float c = Size / 2f;
            var s = Mathf.Clamp01(_shown.Value);

            // The shake is all of the sight.
            var quake = _r.Shake * (_r.Pulling || _r.Aiming ? 1f : 0.3f);
            var frame = Mathf.FloorToInt(_time * 14f);
            var jitX = (PixelPaint.Hash(frame, 1, 5) - 0.5f) * 4f * quake;
            var jitY = (PixelPaint.Hash(frame, 2, 5) - 0.5f) * 4f * quake;
            var sx = c + jitX;
            var sy = c + jitY;

            if (_arc > 0.01f)
            {
                // A ring of radius 17 is sampled every 4 degrees clockwise from the top. Points up
                // to the _arc fraction are lit and the rest show as every other faint dot. For
                // example, _arc 0.5 lights the right half.
                for (var deg = 0f; deg < 360f; deg += 4f)
                {
                    var rad = deg * Mathf.Deg2Rad;
                    var px = Mathf.FloorToInt(sx + Mathf.Sin(rad) * 17f);
                    var py = Mathf.FloorToInt(sy - Mathf.Cos(rad) * 17f);
                    if (deg / 360f <= _arc) p.Set(px, py, _flash > 0.3f ? PixelUI.BrassPale : PopupArt.GiltLight);
                    else if (((int)(deg / 4f) & 1) == 0) p.Set(px, py, new Color32(0x1B, 0x12, 0x11, 120));
                }
            }

            var close = Mathf.Clamp01(_close.Value);
            // Open radius 13, closed 4. A burst overrides this and expands from 4 to 22 over 0.3
            // s.
            var radius = Mathf.Lerp(13f, 4f, close);
            if (_burst >= 0f) radius = Mathf.Lerp(4f, 22f, PopupArt.Ease(_burst / BurstTime));
            // During a burst the barbs dither away from 1 to 0.
            var shown = _burst >= 0f ? 1f - _burst / BurstTime : s;
            var fill = _flash > 0.3f ? PixelUI.BrassPale
                : _r.Crossbow ? (_r.Loaded ? PopupArt.GiltLight : PixelUI.PaperShade)
                : _r.Nocked || _r.Pulling ? Color32.Lerp(PixelUI.PaperLight, PopupArt.GiltLight, close)
                : PixelUI.PaperShade;
            for (var i = 0; i < 4; i++)
                Barb(p, sx, sy, radius, 45f + i * 90f + (_r.Reloading ? _spin : 0f), fill, shown);
            // The centre dot appears only when more than half shown, and is red while drawing or
            // aiming.
            if (shown > 0.5f)
                p.Set(Mathf.FloorToInt(sx), Mathf.FloorToInt(sy), _r.Pulling || _r.Aiming ? PopupArt.RubricLight : PixelUI.PaperLight);
            return p;
        }

        /// <summary>
        /// Each barb is a triangle that widens away from the centre, so its point faces inward. It
        /// is placed r pixels out along its angle.
        /// </summary>
        private static void Barb(PixelPaint p, float cx, float cy, float r, float degrees, Color32 fill, float shown)
        {
            var rad = degrees * Mathf.Deg2Rad;
            var along = new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad));
            var across = new Vector2(-along.y, along.x);
            for (int y = -6; y <= 6; y++) for (int x = -6; x <= 6; x++)
            {
                var at = new Vector2(x + 0.5f, y + 0.5f);
                var u = Vector2.Dot(at, along);
                var v = Vector2.Dot(at, across);
                if (u < -0.6f || u > 5.4f || Mathf.Abs(v) > u * 0.62f + 0.6f) continue;
                var px = Mathf.FloorToInt(cx + along.x * r + x);
                var py = Mathf.FloorToInt(cy + along.y * r + y);
                // A Bayer threshold keeps fewer pixels as shown falls, so the barbs dissolve
                // rather than fade.
                if (shown * 16f <= HudArt.Bayer(px, py) + 0.5f) continue;
                // The outer end and the outermost unit of each side form the dark outline.
                var edge = u > 4.4f || Mathf.Abs(v) > u * 0.62f - 0.4f;
                p.Set(px, py, edge ? Edge : fill);
            }
        }
    }
}

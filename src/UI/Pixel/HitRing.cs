using UnityEngine;
using System.Collections.Generic;

namespace UI.Pixel
{
    /// <summary>Every blow taken, from which side it came. Each one is an arc on a ring
    /// around the centre, drawn sharp and then dissolving, so a direction is read at a
    /// glance. Each mark fades on its own.</summary>
    public sealed class HitRing
    {
        public const int Size = 120;
        const float Life = 1.4f;
        struct Mark { public float Angle, Age, Strength; public int Seed; }

        readonly List<Mark> _marks = new List<Mark>();
        int _seed;
        PixelPaint _kept;

        public bool Showing => _marks.Count > 0;

        public void Add(float angle, float strength)
        {
            // Seed rises by one per mark so each blow gets its own hash pattern; strength is
            // clamped to 0..1, which every size formula below assumes.
            _marks.Add(new Mark { Angle = angle, Strength = Mathf.Clamp01(strength), Seed = ++_seed });
        }

        public void Step(float dt)
        {
            // Walks backwards so RemoveAt doesn't shift an unvisited mark into the slot just
            // checked.
            for (int i = _marks.Count - 1; i >= 0; i--)
            {
                // Mark is a struct: the copy is aged and then written back, or the age would be
                // lost.
                Mark m = _marks[i];
                m.Age += dt;
                if (m.Age >= Life) _marks.RemoveAt(i);
                else _marks[i] = m;
            }
        }

        public PixelPaint Paint()
        {
            PixelPaint p = PixelPaint.Fresh(ref _kept, Size, Size);
            float c = Size * 0.5f;
            foreach (Mark m in _marks)
            {
                float e = PopupArt.Ease(m.Age / 0.22f);
                // The radius grows as the ease runs; its argument reaches 1 at 0.22 s. A
                // full-strength mark settles near 38 + 6 + 3 = 47 px, well inside the 60 px
                // half-size.
                float radius = 38f + 6f * e + m.Strength * 3f;
                // Half-width of the arc: 14° at strength 0, 26° (a 52° arc) at strength 1.
                float halfArc = (14f + 12f * m.Strength) * Mathf.Deg2Rad;
                // Holds at 1 until 0.35 s, then falls linearly to 0 at 0.35 + 1.05 = 1.4 s, which
                // is exactly Life.
                float life = 1f - Mathf.Clamp01((m.Age - 0.35f) / 1.05f);
                float thick = (2.5f + 3f * m.Strength) * Mathf.Lerp(1.3f, 1f, e);
                float a0 = m.Angle * Mathf.Deg2Rad;
                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        float dx = x + 0.5f - c;
                        float dy = y + 0.5f - c;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        // Cheap radial cull before the atan2 below.
                        if (Mathf.Abs(r - radius) > thick) continue;
                        // DeltaAngle gives a signed difference in -180..180, so an arc lying
                        // across 0°/360° is not split.
                        float d = Mathf.DeltaAngle(a0 * Mathf.Rad2Deg, Mathf.Atan2(dy, dx) * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                        float u = d / halfArc;
                        if (Mathf.Abs(u) > 1f) continue;
                        // The line's own thickness wanders around it, thicker towards the
                        // middle of the arc, and the band's own sharpness dissolves along
                        // with the band itself rather than the paint under it.
                        float local = thick * (1f - u * u) * (0.8f + 0.4f * PixelPaint.Hash(Mathf.RoundToInt(u * 20f), 0, m.Seed));
                        if (Mathf.Abs(r - radius) > local * 0.5f) continue;
                        // The fade is a dither: as life drops, fewer pixels beat their Bayer
                        // threshold, so the band thins out instead of going translucent.
                        if (life * (1.2f - Mathf.Abs(u) * 0.4f) * 16f <= HudArt.Bayer(x, y) + 0.5f) continue;
                        bool edge = Mathf.Abs(r - radius) > local * 0.5f - 1f;
                        p.Set(x, y, m.Age < 0.1f ? PixelUI.BloodLight : edge ? PopupArt.RubricDark : r < radius ? PopupArt.Rubric : PopupArt.RubricLight);
                    }
                }
                // A blow strong enough to carry some blood off the arc with it, kept inside the
                // band's own life so the smear ends where the ring does.
                if (m.Strength > 0.3f)
                {
                    // Strength 0.5 throws 4 drops and strength 1 throws 6.
                    int count = 2 + Mathf.RoundToInt(m.Strength * 4f);
                    for (int i = 0; i < count; i++)
                    {
                        float off = (PixelPaint.Hash(i, 1, m.Seed) - 0.5f) * 2f * halfArc;
                        float r = radius + 4f + m.Age * (30f + 50f * PixelPaint.Hash(i, 2, m.Seed));
                        // Grows with the square of age, e.g. about 78 px at 1.4 s, so the drops
                        // curve as they fly.
                        float fall = m.Age * m.Age * 40f;
                        int x = Mathf.RoundToInt(c + Mathf.Cos(a0 + off) * r);
                        int y = Mathf.RoundToInt(c + Mathf.Sin(a0 + off) * r + fall);
                        if (life * 16f <= HudArt.Bayer(x, y) + 0.5f) continue;
                        p.Set(x, y, PopupArt.Rubric);
                    }
                }
            }
            return p;
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    ///     A steel shield's wear on its drawing. A cut scratches the plate along the way it came, or nicks a piece
    ///     off when it lands at the rim; a blunt blow dents the plate and may nick the rim; any other hit dents and
    ///     scratches, and a very strong one away from the rim punches a hole. Dents are shaded by their slope, holes
    ///     enclosed by metal are drawn dark with a bright lip.
    /// </summary>
    public sealed class ShieldMetal : IShieldFace
    {
        private static readonly Color32 Shine = new Color32(232, 234, 240, 255);
        private static readonly Color32 Hole = new Color32(22, 20, 24, 255);

        /// <summary>
        /// Sizes of the front, back and side drawings. Every per-pixel array below is the front's
        /// size and indexed v * _w + u.
        /// </summary>
        private readonly int _w, _h, _bw, _bh, _sw, _sh;
        private readonly Color32[] _front;
        private readonly Color32[] _back;
        private readonly Color32[] _side;
        private readonly float[] _dent;
        private readonly bool[] _scratch;
        private readonly bool[] _gone;
        private readonly bool[] _empty;
        private readonly bool[] _bright;
        private readonly Func<float> _roll;
        private readonly Vector2 _middle;

        public ShieldMetal(Color32[] front, int w, int h, Color32[] back, int bw, int bh, Color32[] side, int sw, int sh,
            Func<float> roll)
        {
            _w = w;
            _h = h;
            _bw = bw;
            _bh = bh;
            _sw = sw;
            _sh = sh;
            _front = front;
            _back = back;
            _side = side;
            _roll = roll;
            _dent = new float[w * h];
            _scratch = new bool[w * h];
            _gone = new bool[w * h];
            _bright = new bool[w * h];
            _empty = new bool[w * h];
            Vector2 mass = Vector2.zero;
            int solid = 0;
            for (int i = 0; i < w * h; i++)
            {
                // Transparent pixels lie outside the plate and are never struck, worn or drawn.
                _empty[i] = front[i].a == 0;
                if (_empty[i]) continue;
                mass += new Vector2(i % w, i / w);
                solid += 1;
            }

            // The centre of mass of the opaque pixels, which gives each rim strike its inward
            // direction. A fully transparent drawing falls back to its middle.
            _middle = solid > 0 ? mass / solid : new Vector2(w, h) * 0.5f;
        }

        /// <summary>Always whole: a plate has no planks to lose.</summary>
        public float Left => 1f;

        public int Planks => 1;
        public int Width => _w;
        public int Height => _h;
        public List<(Vector2 at, Color32 colour)> Chips { get; } = new List<(Vector2 at, Color32 colour)>();
        public List<ShieldTorn> Pieces { get; } = new List<ShieldTorn>();

        private bool Solid(int u, int v)
        {
            // Outside the drawing, transparent and knocked-out pixels all count as not solid.
            return u >= 0 && v >= 0 && u < _w && v < _h && !_empty[v * _w + u] && !_gone[v * _w + u];
        }

        /// <summary>The nearest solid pixel to the strike, searched ring by ring.</summary>
        private bool Nearest(Vector2 at, out Vector2Int found)
        {
            Vector2Int centre = new Vector2Int(Mathf.Clamp(Mathf.RoundToInt(at.x), 0, _w - 1),
                Mathf.Clamp(Mathf.RoundToInt(at.y), 0, _h - 1));
            found = centre;
            // Ring 0 is the clamped strike pixel itself. Each later ring visits only the border
            // cells of its square.
            for (int r = 0; r < Mathf.Max(_w, _h); r++)
            for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                if (Mathf.Abs(dx) != r && Mathf.Abs(dy) != r) continue;
                if (!Solid(centre.x + dx, centre.y + dy)) continue;
                found = new Vector2Int(centre.x + dx, centre.y + dy);
                return true;
            }

            return false;
        }

        public void Struck(Vector2 at, Vector2 way, WoundKind kind, float strength, float share)
        {
            Chips.Clear();
            Pieces.Clear();
            // A plate with no solid pixel left takes no further wear.
            if (!Nearest(at, out Vector2Int p)) return;
            // Clamped to 0..1 because all the thresholds below assume that range.
            strength = Mathf.Clamp01(strength);
            Vector2 dir;
            if (way.sqrMagnitude > 0.0001f)
                dir = way.normalized;
            else
                dir = new Vector2(_roll() - 0.5f, _roll() - 0.5f).normalized;
            // A strike exactly at the centre of mass has no inward direction, so straight down is
            // used.
            Vector2 inward = (_middle - (Vector2)p).sqrMagnitude > 0.01f
                ? (_middle - (Vector2)p).normalized
                : Vector2.down;
            // Near the rim means the struck pixel or one of its eight neighbours is not solid.
            bool nearRim = FromRim(p) == 0;
            switch (kind)
            {
                case WoundKind.Cut:
                    if (nearRim)
                        Nick(p, inward, strength > 0.7f ? 2 : 1);
                    else
                        Scratch(p, dir, 2 + Mathf.RoundToInt(strength * 4f));
                    break;
                case WoundKind.Blunt:
                    Dent(p, strength > 0.6f ? 2.2f : 1.5f, 0.5f + strength * 0.9f);
                    if (nearRim && strength > 0.4f) Nick(p, inward, 1);
                    break;
                default:
                    Dent(p, 1.1f, 0.4f + strength * 0.5f);
                    Scratch(p, dir, 1 + Mathf.RoundToInt(strength * 2f));
                    // A hole is only ever the single struck pixel.
                    if (strength > 0.85f && !nearRim) _gone[p.y * _w + p.x] = true;
                    break;
            }
        }

        /// <summary>How many pixels from the rim the strike landed, at most 4.</summary>
        private int FromRim(Vector2Int p)
        {
            for (int ring = 1; ring <= 4; ring++)
            for (int dy = -ring; dy <= ring; dy++)
            for (int dx = -ring; dx <= ring; dx++)
            {
                if (Mathf.Abs(dx) != ring && Mathf.Abs(dy) != ring) continue;
                // The edge of the drawing counts as rim, because out-of-bounds cells are not
                // solid. A result of 0 means a direct neighbour is empty.
                if (!Solid(p.x + dx, p.y + dy)) return ring - 1;
            }

            return 4;
        }

        /// <summary>A round bowl in the metal, deepest at its middle.</summary>
        private void Dent(Vector2Int p, float radius, float depth)
        {
            int r = Mathf.CeilToInt(radius);
            for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                int u = p.x + dx, v = p.y + dy;
                // Example with radius 1.5 and depth 0.95: the centre gains 0.95, a side neighbour
                // at distance 1 gains 0.95 × (1 − 0.444) ≈ 0.53, and a diagonal neighbour gains
                // about 0.11.
                float falloff = Mathf.Sqrt(dx * dx + dy * dy) / radius;
                if (falloff >= 1f || !Solid(u, v)) continue;
                // Repeated blows deepen a dent, but never beyond 3.
                _dent[v * _w + u] = Mathf.Min(3f, _dent[v * _w + u] + depth * (1f - falloff * falloff));
            }
        }

        /// <summary>A straight bright line through the drawing, centred on the strike.</summary>
        private void Scratch(Vector2Int p, Vector2 along, int length)
        {
            // The scratch is centred on the strike and samples length + 1 points. Samples that
            // land on empty or gone pixels are skipped.
            Vector2 start = (Vector2)p - along * (length * 0.5f);
            for (int s = 0; s <= length; s++)
            {
                Vector2Int from = Vector2Int.RoundToInt(start + along * s);
                if (Solid(from.x, from.y)) _scratch[from.y * _w + from.x] = true;
            }
        }

        /// <summary>A piece off the rim: cut from the lip inward, leaving a bright fringe.</summary>
        private void Nick(Vector2Int p, Vector2 inward, int depth)
        {
            // The lip first: walk outward while the metal is still solid.
            Vector2 root = p;
            // Takes at most 6 steps against the inward direction. The walk stops on the last solid
            // pixel, which is the lip.
            for (int i = 0; i < 6 && Solid(Mathf.RoundToInt(root.x - inward.x), Mathf.RoundToInt(root.y - inward.y));
                 root -= inward, i++)
            {
                // walking onto the lip.
            }

            for (int i = 0; i < depth; i++)
            {
                // Knocks out depth pixels, starting at the lip and going inward, and leaves a chip
                // of shine colour at each one.
                Vector2Int cut = Vector2Int.RoundToInt(root + inward * i);
                if (!Solid(cut.x, cut.y)) continue;
                Chips.Add((cut, Shine));
                _gone[cut.y * _w + cut.x] = true;
            }

            // A bright fringe where the lip turned in (the metal's cut edge catches the light).
            Vector2Int lip = Vector2Int.RoundToInt(root + inward * depth);
            for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                // Assuming roll gives 0..1, each solid pixel around the new lip turns bright with
                // a chance of 0.6.
                if (!Solid(lip.x + dx, lip.y + dy) || _roll() >= 0.6f) continue;
                _bright[(lip.y + dy) * _w + lip.x + dx] = true;
            }
        }

        public void Repaint(Color32[] front)
        {
            // A new emblem: the wear is drawn over its pixels from here on.
            Array.Copy(front, _front, Mathf.Min(front.Length, _front.Length));
        }

        /// <summary>The whole breaks: nothing is left of the plate to draw onto.</summary>
        public void Shatter()
        {
            Chips.Clear();
            Pieces.Clear();
        }

        /// <summary>
        /// Outside the drawing counts as flat, so edge pixels take their slope against an undented
        /// neighbour.
        /// </summary>
        private float DentAt(int u, int v) { return u < 0 || v < 0 || u >= _w || v >= _h ? 0f : _dent[v * _w + u]; }

        /// <summary>A pixel lit or shaded by its dent's slope.</summary>
        private Color32 Lit(Color32 was, int u, int v, float outward)
        {
            float depth = DentAt(u, v);
            if (depth <= 0.01f) return was;
            float gx = DentAt(u + 1, v) - DentAt(u - 1, v);
            float gy = DentAt(u, v + 1) - DentAt(u, v - 1);
            // outward is +1 for the front and −1 for the back, so a slope lit on one side is
            // shaded on the other.
            float slope = (-gx * 0.7f + gy * 0.7f) * outward;
            // Only the front darkens with depth. A flat dent of depth 1 there gives light 0.78.
            // The factor stays within 0.4..1.6 and each channel is capped at 255.
            float light = Mathf.Clamp(1f - slope * 0.75f - (outward > 0f ? depth * 0.22f : 0f), 0.4f, 1.6f);
            return new Color32(
                (byte)Mathf.Clamp(was.r * light, 0f, 255f),
                (byte)Mathf.Clamp(was.g * light, 0f, 255f),
                (byte)Mathf.Clamp(was.b * light, 0f, 255f),
                was.a);
        }

        private Color32 FrontAt(int u, int v)
        {
            int i = v * _w + u;
            if (_empty[i]) return default;
            if (_gone[i]) return default;
            Color32 here = Lit(_front[i], u, v, 1f);
            if (_scratch[i] || _bright[i]) here = Color32.Lerp(here, Shine, _bright[i] ? 0.7f : 0.55f);
            if (NextToHole(u, v)) here = Color32.Lerp(here, Shine, 0.5f);
            return here;
        }

        private bool NextToHole(int u, int v)
        {
            // The metal's bright lip around a punched hole enclosed by metal.
            for (int dir = 0; dir < 4; dir++)
            {
                int x = u + (dir == 0 ? 1 : dir == 1 ? -1 : 0), y = v + (dir == 2 ? 1 : dir == 3 ? -1 : 0);
                // Only a gone pixel whose four neighbours are all solid counts as a hole with a
                // lip.
                if (x < 0 || y < 0 || x >= _w || y >= _h || !_gone[y * _w + x] || !Enclosed(x, y)) continue;
                return true;
            }

            return false;
        }

        private bool Enclosed(int u, int v)
        {
            return Solid(u + 1, v) && Solid(u - 1, v) && Solid(u, v + 1) && Solid(u, v - 1);
        }

        public void DrawFront(Color32[] into)
        {
            for (int v = 0; v < _h; v++)
            for (int u = 0; u < _w; u++)
            {
                int i = v * _w + u;
                // Enclosed needs four solid neighbours, so only a one-pixel hole is drawn dark. A
                // wider gap, or one at the rim, is drawn transparent.
                into[i] = _gone[i] ? Enclosed(u, v) ? Hole : default : FrontAt(u, v);
            }
        }

        public void DrawBack(Color32[] into)
        {
            for (int y = 0; y < _bh; y++)
            {
                // The back is sampled nearest-neighbour from the front's grid and mirrored left to
                // right. With _w = 32 and _bw = 16, x = 0 reads u = 31 and x = 15 reads u = 1.
                int v = Mathf.Min(_h - 1, y * _h / _bh);
                for (int x = 0; x < _bw; x++)
                {
                    int u = Mathf.Clamp(_w - 1 - x * _w / _bw, 0, _w - 1);
                    int i = y * _bw + x, j = v * _w + u;
                    Color32 was = _back[i];
                    // Back pixels that are transparent, or that lie over a transparent front
                    // pixel, are copied unchanged.
                    if (was.a == 0 || _empty[j]) { into[i] = was; continue; }
                    into[i] = _gone[j] ? Enclosed(u, v) ? Hole : default : Lit(was, u, v, -1f);
                }
            }
        }

        public void DrawSide(Color32[] into)
        {
            for (int y = 0; y < _sh; y++)
            {
                int v = Mathf.Min(_h - 1, y * _h / _sh);
                bool sawShield = false, sawEdge = false;
                for (int u = 0; u < _w; u++)
                {
                    sawShield |= !_empty[v * _w + u];
                    sawEdge |= Solid(u, v);
                }

                for (int x = 0; x < _sw; x++)
                    into[y * _sw + x] = sawShield && !sawEdge ? default : _side[y * _sw + x];
            }
        }
    }
}

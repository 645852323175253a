using System.Collections.Generic;
using Core;
using RP.Sharpening;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// The whetting board, 320 by 200: the blade laid over the stone (a grindstone bench, or a
    /// hand whetstone in the field), the contact stretch, sparks, drops and grit, the angle lens
    /// with its ghost, the beat lane, the edge's sections, the caption and the keys along the foot.
    /// </summary>
    public static class WhetArt
    {
        public const int W = 320, H = 200;

        /// <summary>The line the edge meets the stone on.</summary>
        public const int StoneTop = 90;

        /// <summary>Everything the board shows, as SharpeningGame keeps it.</summary>
        public struct View
        {
            public LaidBlade Blade;
            public WhetSim Sim;
            public bool Field, SingleEdge, Axe, Pointer, FineUp, Done;
            public int BladeX, BladeY, EdgeRow, ContactX0, ContactX1, MoteCount, SegmentOn, Streak, ChipHover;
            public float Lift, Squash, Tilt, Target, TrueWithin, CloseWithin, LensShown, ContactShown;
            public float StoneLift, StoneSquash, Muck, T, Pulse, Hit, GlintX, Glint, Overall, DoneT;
            public double Clock;
            public StrokeAngle Band;
            public Vector2Int Mouse;
            public Flash HitKind;
            public Mote[] Motes;
            public List<Pop> Pops;
            public List<Note> Notes;
            public string Name, Stage, Edge, Word, StreakText, Caption, CaptionCap;
            public float[] SegmentDone;
            public int[] SegmentMarks;
            public WhetCaps Caps;
            public List<(RectInt, Chip)> Chips;
            public string[] Result;
            public Color32 ResultTone, CaptionColour;
        }

        /// <summary>How the last stroke met the stone, for the flash at the contact.</summary>
        public enum Flash { None, Clean, Good, Rough, Off, Skid }

        /// <summary>The clickable keys along the foot.</summary>
        public enum Chip { None, Stroke, Flip, Back }

        /// <summary>A spark (0), a hot glint (1), a drop of water (2) or a bit of grit (3).</summary>
        public struct Mote
        {
            public Vector2 At, V;
            public float Life, Age;
            public byte Kind;
        }

        /// <summary>A word that rises off the contact and fades.</summary>
        public struct Pop
        {
            public string Text;
            public Color32 Colour;
            public float Age;
        }

        /// <summary>
        /// A mark on the beat lane, In beat intervals from now. Kind 0 a count-in, 1 a beat to
        /// come, 2 clean, 3 good, 4 rough, 5 skid, 6 missed.
        /// </summary>
        public struct Note
        {
            public float In;
            public byte Kind;
        }

        public static readonly Color32 Text = PixelUI.PaperLight;
        public static readonly Color32 Dim = new Color32(150, 140, 124, 255);
        public static readonly Color32 Bad = new Color32(222, 84, 62, 255);
        public static readonly Color32 Ok = new Color32(232, 182, 72, 255);
        public static readonly Color32 Good = new Color32(150, 204, 104, 255);
        public static readonly Color32 Clean = new Color32(150, 230, 240, 255);

        static readonly Color32 Wall = new Color32(34, 28, 26, 255);
        static readonly Color32 WallLow = new Color32(24, 20, 19, 255);
        static readonly Color32 Wood = new Color32(96, 64, 40, 255);
        static readonly Color32 WoodDark = new Color32(62, 40, 26, 255);
        static readonly Color32 Coarse = new Color32(132, 116, 96, 255);
        static readonly Color32 CoarseDark = new Color32(98, 84, 68, 255);
        static readonly Color32 Fine = new Color32(176, 170, 158, 255);
        static readonly Color32 FineDark = new Color32(138, 132, 122, 255);
        static readonly Color32 Slurry = new Color32(70, 62, 56, 255);
        static readonly Color32 Keen = new Color32(236, 244, 250, 255);
        static readonly Color32 Blued = new Color32(92, 96, 160, 255);
        static readonly Color32 Spark = new Color32(255, 196, 88, 255);
        static readonly Color32 Water = new Color32(120, 170, 214, 255);
        static readonly Color32 Grit = new Color32(120, 110, 100, 255);

        /// <summary>Lane and lens.</summary>
        const int LaneY = 150, LaneX0 = 36, LaneX1 = 284, HitX = 64, BeatPx = 26;
        const int LensX = 282, LensY = 76, LensR = 26;

        /// <summary>The pointer's height over the stone at full tilt.</summary>
        const float PointerReach = 72f;

        /// <summary>The left end of the stone's working face.</summary>
        public static float StoneX0(bool field) => field ? 100f : 56f;

        /// <summary>The right end of the stone's working face.</summary>
        public static float StoneX1(bool field) => field ? 220f : 264f;

        /// <summary>The tilt the pointer asks for: its height over the stone, 0 at the stone, 24 at the top of its reach.</summary>
        public static float AngleFromPointer(Vector2Int mouse)
        {
            return Mathf.Clamp((StoneTop - 2 - mouse.y) * WhetSim.MaxTilt / PointerReach, 0f, WhetSim.MaxTilt);
        }

        /// <summary>
        /// Lays the foot's keys out from x = 294 leftward on row 183, as GameArt.Hint draws them:
        /// the tilt (shown, not clickable), stroke, flip (only at the bench) and leave.
        /// </summary>
        public static void Lay(WhetCaps caps, bool bench, List<(RectInt, Chip)> chips)
        {
            chips.Clear();
            caps ??= WhetCaps.Keyboard;
            int right = 294;
            right = Place(chips, caps.Back, "Leave", Chip.Back, right);
            if (bench)
                right = Place(chips, caps.Flip, "Flip stone", Chip.Flip, right);
            right = Place(chips, caps.Stroke, "Stroke", Chip.Stroke, right);
            Place(chips, caps.Tilt, "Tilt", Chip.None, right);
        }

        static int Place(List<(RectInt, Chip)> chips, string key, string does, Chip chip, int right)
        {
            if (string.IsNullOrEmpty(key))
                return right;
            int dw = PixelText.Width(Loc.T(does), PixelArt.Body);
            int cap = ButtonCap.Width(key, 19, 10);
            int x = right - dw - 4 - cap;
            chips.Add((new RectInt(x, 183, right - x, 15), chip));
            return x - 8;
        }

        /// <summary>The clickable key under the pointer, or None.</summary>
        public static Chip ChipAt(Vector2Int mouse, List<(RectInt, Chip)> chips)
        {
            for (int i = 0; i < chips.Count; i++)
            {
                if (chips[i].Item2 != Chip.None && chips[i].Item1.Contains(mouse))
                    return chips[i].Item2;
            }
            return Chip.None;
        }

        /// <summary>
        /// The blade turned and mirrored so the edge being worked faces down, drawn at the game's
        /// scale, its edge pixels lit by how keen they are and blued where burnt.
        /// </summary>
        public sealed class LaidBlade
        {
            /// <summary>The laid blade at scale; transparent where there is no blade.</summary>
            public PixelPaint Paint;
            public int Scale = 1;
            public int Edge = -1;

            private float[] _shown;
            private int[] _edgeAt;
            private Games.WeaponEdges.Blade _of;

            /// <summary>How much of each sprite pixel (y * W + x) is solid blade: its alpha, 0 below the sim's cut of 40.</summary>
            public static float[] Shown(Games.WeaponEdges.Blade blade, WhetSim sim)
            {
                var shown = new float[blade.W * blade.H];
                for (int y = 0; y < blade.H; y++)
                {
                    for (int x = 0; x < blade.W; x++)
                    {
                        byte a = sim.Blade.AlphaAt(x, y);
                        shown[y * blade.W + x] = a >= 40 ? a / 255f : 0f;
                    }
                }
                return shown;
            }

            /// <summary>The box the shown pixels fill once laid for <paramref name="turn"/>, in laid pixels.</summary>
            public static RectInt Extent(Games.WeaponEdges.Blade blade, WhetSim sim, int turn, float[] shown)
            {
                int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
                for (int y = 0; y < blade.H; y++)
                {
                    for (int x = 0; x < blade.W; x++)
                    {
                        if (shown[y * blade.W + x] <= 0f)
                            continue;
                        Px p = sim.Laid(turn, x, y);
                        x0 = Mathf.Min(x0, p.X);
                        y0 = Mathf.Min(y0, p.Y);
                        x1 = Mathf.Max(x1, p.X + 1);
                        y1 = Mathf.Max(y1, p.Y + 1);
                    }
                }
                return x1 < x0 ? new RectInt(0, 0, 0, 0) : new RectInt(x0, y0, x1 - x0, y1 - y0);
            }

            /// <summary>Lays the blade for <paramref name="edge"/> at <paramref name="scale"/>, with the edge's keenness as it stands.</summary>
            public void Build(Games.WeaponEdges.Blade blade, WhetSim sim, int edge, int scale)
            {
                if (_of != blade || _shown == null)
                {
                    _of = blade;
                    _shown = Shown(blade, sim);
                    _edgeAt = new int[blade.W * blade.H];
                    for (int i = 0; i < _edgeAt.Length; i++)
                        _edgeAt[i] = -1;
                    for (int i = 0; i < blade.Edge.Length; i++)
                    {
                        Vector2Int e = blade.Edge[i];
                        if (e.x >= 0 && e.y >= 0 && e.x < blade.W && e.y < blade.H)
                            _edgeAt[e.y * blade.W + e.x] = i;
                    }
                }
                edge = Mathf.Clamp(edge, 0, Mathf.Max(0, sim.Turns - 1));
                Edge = edge;
                Scale = Mathf.Max(1, scale);
                PixelPaint p = PixelPaint.Fresh(ref Paint, sim.LaidW(edge) * Scale, sim.LaidH(edge) * Scale);
                for (int y = 0; y < blade.H; y++)
                {
                    for (int x = 0; x < blade.W; x++)
                    {
                        if (_shown[y * blade.W + x] <= 0f)
                            continue;
                        Color32 c = blade.At(x, y);
                        c.a = 255;
                        int i = _edgeAt[y * blade.W + x];
                        if (i >= 0 && i < sim.Keen.Length)
                        {
                            // Dull edges stay the steel's own colour; keen ones shine; burnt ones blue.
                            c = PixelPaint.Mix(c, Keen, Mathf.Clamp01(sim.Keen[i]) * 0.85f);
                            if (sim.Burnt[i])
                                c = PixelPaint.Mix(c, Blued, 0.7f);
                        }
                        Px at = sim.Laid(edge, x, y);
                        p.Fill(at.X * Scale, at.Y * Scale, Scale, Scale, c);
                    }
                }
            }
        }

        /// <summary>Paints the board into <paramref name="kept"/>, reused from frame to frame, and returns it.</summary>
        public static PixelPaint Paint(in View v, ref PixelPaint kept)
        {
            PixelPaint p = PixelPaint.Fresh(ref kept, W, H);
            Room(p, in v);
            Stone(p, in v);
            Contact(p, in v);
            LaidOn(p, in v);
            Sparks(p, in v);
            Lens(p, in v);
            Lane(p, in v);
            Head(p, in v);
            Pops(p, in v);
            Captioned(p, in v);
            Foot(p, in v);
            if (v.Pointer && v.Mouse.x >= 0 && v.Mouse.y < 182 && !v.Done)
                Cross(p, v.Mouse.x, v.Mouse.y);
            if (v.Done)
                Results(p, in v);
            return p;
        }

        static void Room(PixelPaint p, in View v)
        {
            for (int y = 0; y < H; y++)
                p.HLine(0, y, W, PixelPaint.Mix(Wall, WallLow, y / (float)H));
            // The bench top, or the ground the whetstone is held over.
            p.Fill(0, 128, W, 54, v.Field ? new Color32(52, 58, 40, 255) : WoodDark);
            p.Speckle(0, 128, W, 54, v.Field ? new Color32(66, 74, 48, 255) : Wood, 0.25f, 7, false);
            p.HLine(0, 128, W, v.Field ? new Color32(74, 84, 54, 255) : Wood);
            p.Fill(0, 182, W, 18, PixelUI.Black);
        }

        static void Stone(PixelPaint p, in View v)
        {
            int x0 = Mathf.RoundToInt(StoneX0(v.Field)), x1 = Mathf.RoundToInt(StoneX1(v.Field));
            int lift = Mathf.RoundToInt(v.StoneLift);
            int full = v.Field ? 14 : 22;
            int tall = Mathf.Max(1, Mathf.RoundToInt(full * Mathf.Abs(v.StoneSquash)));
            // While it turns over, the face going down shows until the squash changes sign.
            bool fineShown = v.StoneSquash >= 0f ? v.FineUp : !v.FineUp;
            Color32 face = v.Field || fineShown ? Fine : Coarse;
            Color32 faceDark = v.Field || fineShown ? FineDark : CoarseDark;
            int top = StoneTop - lift;
            if (!v.Field)
            {
                // The bench's block under the stone.
                p.Fill(x0 - 6, StoneTop + full, x1 - x0 + 12, 128 - StoneTop - full + 6, Wood);
                p.Frame(x0 - 6, StoneTop + full, x1 - x0 + 12, 128 - StoneTop - full + 6, WoodDark, 0);
            }
            p.Fill(x0 + 2, top + tall + 1, x1 - x0, 2, new Color32(0, 0, 0, 120));
            p.Slab(x0, top, x1 - x0, tall, faceDark, 1);
            p.Fill(x0 + 1, top, x1 - x0 - 2, Mathf.Max(1, tall - 2), face);
            // Grain that creeps along with the clock, so the stone reads as worked.
            int drift = Mathf.RoundToInt(v.T * 3f);
            p.Speckle(x0 + 1, top, x1 - x0 - 2, Mathf.Max(1, tall - 2), faceDark, fineShown || v.Field ? 0.08f : 0.22f, 31 + drift % 5, true);
            if (v.Muck > 0f)
                p.Speckle(x0 + 1, top, x1 - x0 - 2, Mathf.Max(1, tall / 2), Slurry, v.Muck * 0.5f, 97, true);
            p.HLine(x0 + 1, top, x1 - x0 - 2, PixelPaint.Mix(face, PixelUI.PaperLight, 0.35f));
        }

        static void Contact(PixelPaint p, in View v)
        {
            if (v.ContactShown <= 0f || v.ContactX1 <= v.ContactX0)
                return;
            Color32 c = new Color32(Ok.r, Ok.g, Ok.b, (byte)(160 * v.ContactShown));
            for (int x = v.ContactX0; x < v.ContactX1; x++)
            {
                p.Blend(x, StoneTop, c);
                p.Blend(x, StoneTop + 1, c);
            }
            // The ends of the stretch being worked.
            p.VLine(v.ContactX0, StoneTop - 2, 5, Ok);
            p.VLine(v.ContactX1 - 1, StoneTop - 2, 5, Ok);
            if (v.Hit > 0f)
            {
                Color32 flash = FlashColour(v.HitKind);
                flash.a = (byte)(220 * v.Hit);
                int r = Mathf.RoundToInt(4f + (1f - v.Hit) * 10f);
                for (int x = -r; x <= r; x++)
                    p.Blend(160 + x, StoneTop - 1, flash);
                p.Blend(160, StoneTop - 2, flash);
            }
        }

        static Color32 FlashColour(Flash kind)
        {
            switch (kind)
            {
                case Flash.Clean: return Clean;
                case Flash.Good: return Good;
                case Flash.Rough: return Ok;
                case Flash.Off:
                case Flash.Skid: return Bad;
                default: return Text;
            }
        }

        static void LaidOn(PixelPaint p, in View v)
        {
            PixelPaint blade = v.Blade?.Paint;
            if (blade == null)
                return;
            int lift = Mathf.RoundToInt(v.Lift);
            float squash = Mathf.Clamp(v.Squash, 0f, 1f);
            int pivot = v.BladeY + v.EdgeRow;
            // Row by row, squashed about the edge's row, so a turning blade goes edge-on halfway.
            for (int sy = 0; sy < blade.H; sy++)
            {
                int dy = pivot - lift + Mathf.RoundToInt((sy - v.EdgeRow) * squash);
                for (int sx = 0; sx < blade.W; sx++)
                {
                    Color32 c = blade.Px[sy * blade.W + sx];
                    if (c.a == 0)
                        continue;
                    p.Set(v.BladeX + sx, dy, c);
                }
            }
            // The glint running along the edge after a fine stroke.
            if (v.Glint > 0f)
            {
                Color32 g = new Color32(255, 255, 255, (byte)(230 * v.Glint));
                int gx = Mathf.RoundToInt(v.GlintX);
                for (int i = -2; i <= 2; i++)
                {
                    p.Blend(gx + i, pivot - lift - 1, g);
                    p.Blend(gx, pivot - lift - 1 + i, g);
                }
            }
        }

        static void Sparks(PixelPaint p, in View v)
        {
            if (v.Motes == null)
                return;
            for (int i = 0; i < v.MoteCount && i < v.Motes.Length; i++)
            {
                Mote m = v.Motes[i];
                float left = m.Life > 0f ? Mathf.Clamp01(1f - m.Age / m.Life) : 0f;
                Color32 c;
                switch (m.Kind)
                {
                    case 0: c = PixelPaint.Mix(new Color32(200, 70, 30, 255), Spark, left); break;
                    case 1: c = PixelPaint.Mix(Spark, new Color32(255, 255, 240, 255), left); break;
                    case 2: c = Water; break;
                    default: c = Grit; break;
                }
                c.a = (byte)(255 * Mathf.Clamp01(left * 1.5f));
                int x = Mathf.RoundToInt(m.At.x), y = Mathf.RoundToInt(m.At.y);
                p.Blend(x, y, c);
                if (m.Kind == 0 || m.Kind == 1)
                {
                    // A short streak behind a spark, along its flight.
                    Vector2 back = m.V.sqrMagnitude > 1f ? -m.V.normalized : Vector2.zero;
                    p.Blend(x + Mathf.RoundToInt(back.x), y + Mathf.RoundToInt(back.y), new Color32(c.r, c.g, c.b, (byte)(c.a / 2)));
                }
            }
        }

        static void Lens(PixelPaint p, in View v)
        {
            float shown = Mathf.Clamp01(v.LensShown);
            // The lens stays as a dim dial outside the strokes.
            byte a = (byte)(110 + 145 * shown);
            p.Slab(LensX - LensR - 6, LensY - LensR - 6, LensR + 12, LensR + 14, new Color32(18, 14, 12, a), 2);
            float scale = 80f / WhetSim.MaxTilt;
            if (!float.IsNaN(v.Target) && shown > 0f)
            {
                Fan(p, v.Target - v.CloseWithin, v.Target + v.CloseWithin, scale, new Color32(Ok.r, Ok.g, Ok.b, (byte)(90 * shown)));
                Fan(p, v.Target - v.TrueWithin, v.Target + v.TrueWithin, scale, new Color32(Good.r, Good.g, Good.b, (byte)(150 * shown)));
                // The ghost: where the blade should be held.
                Ray(p, v.Target, scale, new Color32(255, 255, 255, (byte)(120 * shown)));
            }
            // The stone's face the angle is read from.
            p.HLine(LensX - LensR, LensY, LensR + 2, Dim);
            Color32 needle = v.Band == StrokeAngle.True ? Good : v.Band == StrokeAngle.Close ? Ok : Bad;
            if (float.IsNaN(v.Target))
                needle = Text;
            Ray(p, v.Tilt, scale, needle);
            // The blade's cross-section at the pivot: a wedge for a blade, broader for an axe.
            int wedge = v.Axe ? 3 : 2;
            p.Fill(LensX - wedge, LensY - 2, wedge * 2 + 1, 2, PixelUI.PaperShade);
            string deg = Mathf.RoundToInt(v.Tilt) + "°";
            PixelText.Draw(p, deg, PixelArt.Body, LensX - LensR, LensY + 2, needle);
        }

        /// <summary>A ray from the lens's pivot, leaning left by the tilt (exaggerated by <paramref name="scale"/>).</summary>
        static void Ray(PixelPaint p, float degrees, float scale, Color32 c)
        {
            float a = Mathf.Clamp(degrees, 0f, WhetSim.MaxTilt) * scale * Mathf.Deg2Rad;
            for (float r = 3f; r <= LensR; r += 0.5f)
                p.Blend(LensX - Mathf.RoundToInt(Mathf.Cos(a) * r), LensY - Mathf.RoundToInt(Mathf.Sin(a) * r), c);
        }

        static void Fan(PixelPaint p, float from, float to, float scale, Color32 c)
        {
            from = Mathf.Clamp(from, 0f, WhetSim.MaxTilt);
            to = Mathf.Clamp(to, 0f, WhetSim.MaxTilt);
            for (float d = from; d <= to; d += 0.25f)
            {
                float a = d * scale * Mathf.Deg2Rad;
                for (int r = LensR - 8; r <= LensR; r++)
                    p.Set(LensX - Mathf.RoundToInt(Mathf.Cos(a) * r), LensY - Mathf.RoundToInt(Mathf.Sin(a) * r), c);
            }
        }

        static void Lane(PixelPaint p, in View v)
        {
            p.Slab(LaneX0 - 2, LaneY - 7, LaneX1 - LaneX0 + 4, 15, new Color32(12, 10, 9, 200), 2);
            p.HLine(LaneX0, LaneY, LaneX1 - LaneX0, new Color32(70, 60, 52, 255));
            // The mark the beats must reach, flaring on each beat.
            Color32 line = PixelPaint.Mix(Dim, Text, v.Pulse);
            p.VLine(HitX, LaneY - 6, 13, line);
            if (v.Pulse > 0f)
            {
                p.VLine(HitX - 1, LaneY - 5, 11, new Color32(line.r, line.g, line.b, (byte)(160 * v.Pulse)));
                p.VLine(HitX + 1, LaneY - 5, 11, new Color32(line.r, line.g, line.b, (byte)(160 * v.Pulse)));
            }
            if (v.Notes == null)
                return;
            foreach (Note note in v.Notes)
            {
                int x = HitX + Mathf.RoundToInt(note.In * BeatPx);
                if (x < LaneX0 || x > LaneX1)
                    continue;
                switch (note.Kind)
                {
                    case 0:
                        p.Frame(x - 2, LaneY - 2, 5, 5, Dim, 0);
                        break;
                    case 1:
                        p.Fill(x - 2, LaneY - 3, 5, 7, Text);
                        p.Fill(x - 1, LaneY - 4, 3, 9, Text);
                        break;
                    default:
                    {
                        Color32 c = note.Kind == 2 ? Clean : note.Kind == 3 ? Good : note.Kind == 4 ? Ok : Bad;
                        if (note.Kind == 6)
                        {
                            // A missed beat: a cross.
                            for (int i = -2; i <= 2; i++)
                            {
                                p.Set(x + i, LaneY + i, Dim);
                                p.Set(x + i, LaneY - i, Dim);
                            }
                        }
                        else
                        {
                            p.Fill(x - 1, LaneY - 5, 3, 11, c);
                        }
                        break;
                    }
                }
            }
        }

        static void Head(PixelPaint p, in View v)
        {
            GameArt.Said(p, v.Name ?? "", PixelArt.Caps, 10, 8, Text);
            GameArt.Said(p, Loc.T(v.Stage ?? ""), PixelArt.Body, 10, 24, Dim);
            if (!v.SingleEdge && v.Sim != null)
            {
                // One pip per edge of the blade, the worked one lit.
                for (int i = 0; i < v.Sim.Turns; i++)
                    p.Fill(10 + i * 7, 36, 5, 3, i == v.Blade?.Edge ? Text : new Color32(70, 62, 56, 255));
            }

            // The edge's figure and its word, with a bar beneath.
            int right = W - 10;
            string edge = v.Edge ?? "";
            GameArt.Said(p, edge, PixelArt.Body, right - PixelText.Width(edge, PixelArt.Body), 8, Text);
            string word = Loc.T(v.Word ?? "");
            Color32 tone = v.Overall >= 0.92f ? Clean : v.Overall >= 0.7f ? Good : v.Overall >= 0.45f ? Ok : Dim;
            GameArt.Said(p, word, PixelArt.Body, right - PixelText.Width(word, PixelArt.Body), 19, tone);
            int barW = 60;
            p.Fill(right - barW, 30, barW, 3, new Color32(50, 44, 40, 255));
            p.Fill(right - barW, 30, Mathf.RoundToInt(barW * Mathf.Clamp01(v.Overall)), 3, tone);

            // The sections of the shown edge: how far each is done, scratches as ticks, the worked one framed.
            float[] done = v.SegmentDone;
            if (done != null && done.Length > 0)
            {
                const int cell = 26, gap = 4;
                int total = done.Length * cell + (done.Length - 1) * gap;
                int x = 160 - total / 2;
                for (int i = 0; i < done.Length; i++, x += cell + gap)
                {
                    bool on = i == v.SegmentOn;
                    p.Fill(x, 12, cell, 5, new Color32(40, 34, 30, 255));
                    p.Fill(x, 12, Mathf.RoundToInt(cell * Mathf.Clamp01(done[i])), 5, done[i] >= 1f ? Clean : Good);
                    if (on)
                        p.Frame(x - 1, 11, cell + 2, 7, Text, 0);
                    int marks = v.SegmentMarks != null && i < v.SegmentMarks.Length ? v.SegmentMarks[i] : 0;
                    for (int m = 0; m < Mathf.Min(marks, 8); m++)
                        p.VLine(x + 1 + m * 3, 19, 3, Bad);
                }
            }

            if (!string.IsNullOrEmpty(v.StreakText))
                GameArt.Said(p, v.StreakText, PixelArt.Body, 160 - PixelText.Width(v.StreakText, PixelArt.Body) / 2, 26, Clean);
        }

        static void Pops(PixelPaint p, in View v)
        {
            if (v.Pops == null)
                return;
            foreach (Pop pop in v.Pops)
                GameArt.Headline(p, pop.Text, 160, StoneTop + 18 - Mathf.RoundToInt(pop.Age * 10f), pop.Age, pop.Colour, 0.6f);
        }

        static void Captioned(PixelPaint p, in View v)
        {
            if (string.IsNullOrEmpty(v.Caption) || v.Done)
                return;
            string text = Loc.T(v.Caption);
            int at = text.IndexOf("{0}", System.StringComparison.Ordinal);
            string before = at >= 0 ? text.Substring(0, at) : text;
            string after = at >= 0 ? text.Substring(at + 3) : "";
            string cap = at >= 0 ? v.CaptionCap : null;
            int bw = PixelText.Width(before, PixelArt.Body);
            int cw = string.IsNullOrEmpty(cap) ? 0 : ButtonCap.Width(cap, 19, 10) + 4;
            int aw = PixelText.Width(after, PixelArt.Body);
            int x = 160 - (bw + cw + aw) / 2;
            const int y = 166;
            GameArt.Said(p, before, PixelArt.Body, x, y + 3, v.CaptionColour);
            x += bw;
            if (cw > 0)
            {
                ButtonCap.Draw(p, x + 2, y, cw - 4, cap);
                x += cw;
            }
            GameArt.Said(p, after, PixelArt.Body, x, y + 3, v.CaptionColour);
        }

        static void Foot(PixelPaint p, in View v)
        {
            if (v.Chips == null || v.Caps == null)
                return;
            WhetCaps caps = v.Caps;
            int right = 294;
            right = GameArt.Hint(p, caps.Back, Loc.T("Leave"), right, 183);
            if (!v.Field)
                right = GameArt.Hint(p, caps.Flip, Loc.T("Flip stone"), right, 183);
            right = GameArt.Hint(p, caps.Stroke, Loc.T("Stroke"), right, 183);
            GameArt.Hint(p, caps.Tilt, Loc.T("Tilt"), right, 183);
            if (v.ChipHover >= 0 && v.ChipHover < v.Chips.Count)
            {
                RectInt r = v.Chips[v.ChipHover].Item1;
                p.Frame(r.x - 2, r.y - 1, r.width + 4, r.height + 2, Text, 1);
            }
        }

        static void Cross(PixelPaint p, int x, int y)
        {
            p.HLine(x - 3, y, 2, Text);
            p.HLine(x + 2, y, 2, Text);
            p.VLine(x, y - 3, 2, Text);
            p.VLine(x, y + 2, 2, Text);
        }

        static void Results(PixelPaint p, in View v)
        {
            float shown = Mathf.Clamp01(v.DoneT / 0.4f);
            if (shown <= 0f)
                return;
            for (int i = 0; i < W * 182; i++)
                p.Px[i] = PixelPaint.Mix(p.Px[i], PixelUI.Black, 0.55f * shown);
            if (v.Result == null || v.Result.Length == 0)
                return;
            GameArt.Headline(p, v.Result[0], 160, 52, v.DoneT, v.ResultTone);
            for (int i = 1; i < v.Result.Length; i++)
            {
                string line = v.Result[i] ?? "";
                if (i == 2)
                    line = Loc.T(line);
                Color32 c = new Color32(Text.r, Text.g, Text.b, (byte)(255 * Mathf.Clamp01((v.DoneT - 0.2f * i) / 0.3f)));
                if (c.a == 0)
                    continue;
                PixelText.Draw(p, line, PixelArt.Body, 160, 84 + i * 16, c, 0, PixelText.Align.Middle, PixelUI.Black);
            }
        }
    }
}

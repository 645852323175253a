using System.Collections.Generic;
using UnityEngine;

namespace Animals
{
    /// <summary>
    /// <para>
    /// What is drawn live over a horse's painted body each frame - the legs, the hair and tack straps, a
    /// drape - as strokes and triangles laid into a picture of its own, each pixel keeping the stuff it
    /// shows, how lit it is, how far back it lies and which stroke laid it (its owner). A pixel is only
    /// laid where nothing nearer lies, the body included, so a far leg passes behind the barrel.
    /// </para>
    /// <para>
    /// The legs also pull on the body: where a leg swings, the flesh at its top follows a little. The
    /// pulls are gathered while the legs are placed and laid on Soften, into a copy of the body picture
    /// (`flesh`), unless armour holds that end stiff. Finish turns the stuffs into colours.
    /// </para>
    /// </summary>
    public sealed class HorseLayer
    {
        /// <summary> A pattern laid on the triangles drawn into the layer: what shows at a cloth point, inside or out, and whether anything does. </summary>
        public interface IPattern
        {
            bool At(Vector3 cloth, bool inside, out Stuff stuff);
        }

        /// <summary> Toward the viewer, in the turned space the horse is seen in. </summary>
        public static Vector3 Toward => HorsePainter.Toward;

        /// <summary> The strokes as coloured, the same size and pivot as the body's canvas. </summary>
        public readonly HorsePicture picture;

        /// <summary> The body as the legs have pulled it, while Soft. </summary>
        public readonly HorsePicture flesh;

        /// <summary> Armour holds the forehand or the quarters still, so the legs do not pull there. </summary>
        public bool stiffFore, stiffHind;

        /// <summary> Whether the legs pulled the body this frame, so `flesh` is what is shown. </summary>
        public bool Soft { get; private set; }

        /// <summary> How far in front of the body's surface a stroke lying on it may still be drawn. </summary>
        const float OnSurface = 0.06f;

        readonly Stuff[] _stuff;
        readonly float[] _light;
        readonly float[] _depth;
        readonly byte[] _owner;
        readonly bool[] _laid;

        HorsePicture _canvas;
        float _yaw, _scale;

        struct Tug
        {
            public Vector2 behind, high, to;
            public float radius, amount;
            public bool fore;
        }

        readonly List<Tug> _tugs = new List<Tug>();

        public HorseLayer(int width, int height)
        {
            int cells = width * height;
            Vector2 pivot = new Vector2(width * 0.5f, height * 0.25f);
            picture = new HorsePicture
            {
                width = width, height = height, pivot = pivot,
                colour = new Color32[cells], normal = new Color32[cells], depth = new float[cells],
                solid = new bool[cells], trunk = new bool[cells],
            };
            flesh = new HorsePicture
            {
                width = width, height = height, pivot = pivot,
                colour = new Color32[cells], normal = new Color32[cells], depth = new float[cells],
                solid = new bool[cells], trunk = new bool[cells],
            };
            _stuff = new Stuff[cells];
            _light = new float[cells];
            _depth = new float[cells];
            _owner = new byte[cells];
            _laid = new bool[cells];
        }

        /// <summary> A new frame over this body canvas, seen turned by `yaw` at `scale` pixels a unit. </summary>
        public void Begin(HorsePicture canvas, float yaw, float scale)
        {
            _canvas = canvas;
            _yaw = yaw;
            _scale = scale;
            Soft = false;
            _tugs.Clear();
            System.Array.Clear(_laid, 0, _laid.Length);
            System.Array.Clear(_owner, 0, _owner.Length);
            for (int i = 0; i < _depth.Length; i++) _depth[i] = float.MaxValue;
        }

        /// <summary> How far back a point of the horse lies as it is seen now. </summary>
        public float DepthOf(Vector3 local)
        {
            HorsePainter.Project(local, _yaw, out float depth);
            return depth;
        }

        Vector2 Pixel(Vector3 local, out float depth)
        {
            Vector2 seen = HorsePainter.Project(local, _yaw, out depth);
            return seen * _scale + picture.pivot;
        }

        /// <summary>
        /// How wide a limb's cross-section shows across its own run on the screen, in units: the section is
        /// the ellipse of `front` and `wide` about a limb running along `along`.
        /// </summary>
        public float Across(Vector3 along, Vector3 front, Vector3 wide)
        {
            Vector2 run = HorsePainter.Project(along, _yaw);
            if (run.sqrMagnitude < 1e-10f) run = Vector2.up;
            Vector2 perp = new Vector2(-run.y, run.x).normalized;
            float f = Vector2.Dot(HorsePainter.Project(front, _yaw), perp);
            float w = Vector2.Dot(HorsePainter.Project(wide, _yaw), perp);
            return Mathf.Sqrt(f * f + w * w);
        }

        /// <summary> Which stroke laid the pixel, 0 for none. </summary>
        public byte OwnerAt(int pixel) => _laid[pixel] ? _owner[pixel] : (byte)0;

        // --- the strokes ----------------------------------------------------------------

        /// <summary>
        /// A band of a leg from `a` to `b`, `ra` to `rb` pixels across each side, rounded as a limb is:
        /// lit from its facing, darkened by `shade`; a near leg lies in front of the body, a far one only
        /// shows where the body does not hide it. The ends are capped round where asked.
        /// </summary>
        public void Limb(Vector3 a, Vector3 b, float ra, float rb, float shade, Stuff stuff, byte heat, byte owner,
            bool near, bool capA, bool capB)
        {
            Stroke(a, b, ra, rb, shade, stuff, Vector3.zero, stuff, owner, near, capA, capB, true);
        }

        /// <summary>
        /// A strand, a strap or an ear from `a` to `b`, `wa` to `wb` pixels across each side, lit flat and
        /// darkened by `tone`. Where `front` is given and faces the viewer, `inner` shows instead.
        /// </summary>
        public void Line(Vector3 a, Vector3 b, float wa, float wb, float tone, Stuff stuff, Vector3 front, Stuff inner, byte owner)
        {
            Stroke(a, b, wa, wb, tone, stuff, front, inner, owner, false, true, true, false);
        }

        void Stroke(Vector3 a, Vector3 b, float ra, float rb, float shade, Stuff stuff, Vector3 front, Stuff inner, byte owner,
            bool near, bool capA, bool capB, bool round)
        {
            if (_canvas == null) return;
            Vector2 pa = Pixel(a, out float da), pb = Pixel(b, out float db);
            Vector2 run = pb - pa;
            float length2 = run.sqrMagnitude;
            float most = Mathf.Max(ra, rb) + 1f;

            Stuff shows = stuff;
            if (front != Vector3.zero && Vector3.Dot(HorsePainter.Seen(front, _yaw), Toward) > 0f) shows = inner;

            int x0 = Mathf.FloorToInt(Mathf.Min(pa.x, pb.x) - most), x1 = Mathf.CeilToInt(Mathf.Max(pa.x, pb.x) + most);
            int y0 = Mathf.FloorToInt(Mathf.Min(pa.y, pb.y) - most), y1 = Mathf.CeilToInt(Mathf.Max(pa.y, pb.y) + most);
            x0 = Mathf.Max(x0, 0); y0 = Mathf.Max(y0, 0);
            x1 = Mathf.Min(x1, picture.width - 1); y1 = Mathf.Min(y1, picture.height - 1);

            for (int y = y0; y <= y1; y++)
                for (int x = x0; x <= x1; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    float t = length2 > 1e-6f ? Vector2.Dot(p - pa, run) / length2 : 0f;
                    if ((t < 0f && !capA) || (t > 1f && !capB)) continue;
                    float tc = Mathf.Clamp01(t);
                    float r = Mathf.Lerp(ra, rb, tc);
                    Vector2 off = p - (pa + run * tc);
                    float reach = off.magnitude;
                    if (reach > Mathf.Max(r, 0.5f)) continue;

                    float depth = Mathf.Lerp(da, db, tc);
                    int i = y * picture.width + x;
                    if (_laid[i] && _depth[i] <= depth) continue;
                    if (!near && _canvas.solid[i] && _canvas.depth[i] + OnSurface < depth) continue;

                    float light;
                    if (round)
                    {
                        // Across the limb the surface turns from side to side, so it is lit as a
                        // cylinder: the side toward the light is brighter.
                        Vector2 perp = new Vector2(-run.y, run.x).normalized;
                        float side = r > 0.01f ? Mathf.Clamp(Vector2.Dot(off, perp) / r, -1f, 1f) : 0f;
                        Vector3 facing = new Vector3(perp.x * side, perp.y * side, -Mathf.Sqrt(1f - side * side));
                        light = HorsePainter.Lit(facing, a.y) + shade;
                    }
                    else light = HorsePainter.Lit(Toward, a.y) + shade;

                    _laid[i] = true;
                    _depth[i] = depth;
                    _stuff[i] = shows;
                    _light[i] = light;
                    _owner[i] = owner;
                }
        }

        /// <summary>
        /// One triangle of cloth: corners `a`, `b`, `c`, lit by the front (x) and back (y) lights at each
        /// corner, the pattern read at the cloth point between them. Its back shows where it is wound away
        /// from the viewer, or wherever `back` says.
        /// </summary>
        public void Fill(Vector3 a, Vector3 b, Vector3 c, Vector2 la, Vector2 lb, Vector2 lc, Vector3 ca, Vector3 cb, Vector3 cc,
            bool back, IPattern pattern, byte owner)
        {
            if (_canvas == null || pattern == null) return;
            Vector2 pa = Pixel(a, out float da), pb = Pixel(b, out float db), pc = Pixel(c, out float dc);
            float area = (pb.x - pa.x) * (pc.y - pa.y) - (pc.x - pa.x) * (pb.y - pa.y);
            if (Mathf.Abs(area) < 1e-6f) return;
            bool inside = back || area < 0f;

            int x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.x, Mathf.Min(pb.x, pc.x))));
            int x1 = Mathf.Min(picture.width - 1, Mathf.CeilToInt(Mathf.Max(pa.x, Mathf.Max(pb.x, pc.x))));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.y, Mathf.Min(pb.y, pc.y))));
            int y1 = Mathf.Min(picture.height - 1, Mathf.CeilToInt(Mathf.Max(pa.y, Mathf.Max(pb.y, pc.y))));

            for (int y = y0; y <= y1; y++)
                for (int x = x0; x <= x1; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    float wa = ((pb.x - p.x) * (pc.y - p.y) - (pc.x - p.x) * (pb.y - p.y)) / area;
                    float wb = ((pc.x - p.x) * (pa.y - p.y) - (pa.x - p.x) * (pc.y - p.y)) / area;
                    float wc = 1f - wa - wb;
                    if (wa < 0f || wb < 0f || wc < 0f) continue;

                    float depth = wa * da + wb * db + wc * dc;
                    int i = y * picture.width + x;
                    if (_laid[i] && _depth[i] <= depth) continue;
                    if (_canvas.solid[i] && _canvas.depth[i] + OnSurface < depth) continue;

                    Vector3 cloth = ca * wa + cb * wb + cc * wc;
                    if (!pattern.At(cloth, inside, out Stuff stuff)) continue;
                    Vector2 lit = la * wa + lb * wb + lc * wc;

                    _laid[i] = true;
                    _depth[i] = depth;
                    _stuff[i] = stuff;
                    _light[i] = inside ? lit.y : lit.x;
                    _owner[i] = owner;
                }
        }

        // --- the flesh -------------------------------------------------------------------

        /// <summary>
        /// A leg's top swung from where it hangs at rest (`high`, with `behind` the rest of its root) to
        /// `middle`: the body within `radius` units of the root follows by `amount` of the swing.
        /// </summary>
        public void Pull(Vector3 behind, Vector3 high, Vector3 middle, float radius, float amount, bool fore)
        {
            _tugs.Add(new Tug
            {
                behind = Pixel(behind, out _), high = Pixel(high, out _), to = Pixel(middle, out _),
                radius = radius * _scale, amount = amount, fore = fore,
            });
        }

        /// <summary> The gathered pulls laid on a copy of the body, which becomes what is shown. </summary>
        public void Soften()
        {
            if (_canvas == null) return;
            bool any = false;
            foreach (Tug tug in _tugs)
                if (!(tug.fore ? stiffFore : stiffHind) && tug.amount > 0f && (tug.to - tug.high).sqrMagnitude > 0.25f) any = true;
            if (!any) return;

            HorsePicture from = _canvas;
            int w = picture.width, h = picture.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    Vector2 moved = Vector2.zero;
                    foreach (Tug tug in _tugs)
                    {
                        if (tug.fore ? stiffFore : stiffHind) continue;
                        // The pull falls off with distance from the leg's root, the line from behind to high.
                        Vector2 root = tug.high - tug.behind;
                        float t = root.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - tug.behind, root) / root.sqrMagnitude) : 1f;
                        float distance = (p - (tug.behind + root * t)).magnitude;
                        if (distance >= tug.radius) continue;
                        float weight = 1f - distance / tug.radius;
                        moved += (tug.to - tug.high) * (tug.amount * weight * weight);
                    }

                    // Each pixel takes what was under it before the pull moved the flesh along.
                    int sx = Mathf.Clamp(Mathf.RoundToInt(x - moved.x), 0, w - 1), sy = Mathf.Clamp(Mathf.RoundToInt(y - moved.y), 0, h - 1);
                    int to = y * w + x, source = sy * w + sx;
                    flesh.colour[to] = from.colour[source];
                    flesh.normal[to] = from.normal[source];
                    flesh.depth[to] = from.depth[source];
                    flesh.solid[to] = from.solid[source];
                    flesh.trunk[to] = from.trunk[source];
                }
            flesh.version++;
            Soft = true;
        }

        /// <summary> The strokes coloured from their stuffs' tones, outlined where they stand clear of the body. </summary>
        public void Finish(HorseColours colours)
        {
            int w = picture.width, h = picture.height;
            HorsePicture body = Soft ? flesh : _canvas;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (_laid[i])
                    {
                        Tones tones = colours.Of(_stuff[i]);
                        picture.colour[i] = tones != null ? tones.At(_light[i]) : colours.outline;
                        picture.depth[i] = _depth[i];
                        picture.solid[i] = true;
                        continue;
                    }

                    picture.depth[i] = float.MaxValue;
                    picture.solid[i] = false;
                    bool edge = (x > 0 && _laid[i - 1]) || (x < w - 1 && _laid[i + 1]) || (y > 0 && _laid[i - w]) || (y < h - 1 && _laid[i + w]);
                    picture.colour[i] = edge && (body == null || !body.solid[i]) ? colours.outline : default;
                }
            picture.version++;
        }
    }
}

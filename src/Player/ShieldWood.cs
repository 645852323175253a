using System;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// A shield's wood that keeps track of where it has been broken. `front` and `back` are its
    /// two faces, `side` the same shield seen edge on.
    public sealed class ShieldWood : IShieldFace
    {
        public int Width { get { return w; } }
        public int Height { get { return h; } }
        /// <summary>
        /// Front arrays are w*h and indexed v*w+u. Back arrays are bw*bh and side arrays sw*sh.
        /// </summary>
        public readonly int w, h, bw, bh, sw, sh;

        /// What is painted here.
        readonly Color32[] _front, _back, _side;
        /// 0 solid, 1 gone, 2 scored
        readonly byte[] _state;
        /// Wood laid bare by a blow, drawn as plain plank.
        readonly bool[] _peeled;
        readonly bool[] _empty;                         // shape mask; this is never repainted
        /// Pixels of wood in each row of the shape.
        readonly int[] _sideWhole;
        readonly System.Func<float> _roll;

        public float Left { get { return _whole > 0 ? (float)_solid / _whole : 0f; } }
        /// Number of planks across the shield.
        public int Planks { get { return _hold.Count; } }
        public List<(Vector2 at, Color32 colour)> Chips { get; } = new List<(Vector2, Color32)>();
        public List<ShieldTorn> Pieces { get; } = new List<ShieldTorn>();

        /// Iron, rim and boss pixels, found once from the grey in the art.
        readonly bool[] _iron, _rim, _boss;
        /// 0 clean, 1 nicked, 2 dented: what a blow has already done to that iron.
        readonly byte[] _mark;
        /// Which sector of the circle around the middle a rim pixel lies in.
        readonly int[] _sector;
        bool _hasBoss;
        readonly bool _hide;

        /// How the edge of the shield is finished.
        readonly ShieldEdge _edge;

        /// The art the shield was made from, or the face itself when none was given.
        readonly Color32[] _made;
        /// The facing colour carried out to every pixel; only built for lined and plain edges.
        Color32[] _lining;
        /// Rim pixels that keep their own colour.
        bool[] _keep;
        /// Average facing colour along the rim, for the edge-on view.
        Color32 _liningAll;
        /// Steps from the outline of the shield: 0 outside it, 1 on its edge.
        int[] _far;
        readonly int[] _plankOf;
        /// The rim is held in this many sectors around the middle.
        const int Sectors = 16;
        readonly float[] _rimHold = new float[Sectors];
        /// Columns each plank spans.
        readonly List<int> _plankLeft = new List<int>();
        readonly List<int> _plankRight = new List<int>();

        /// What each plank will still take before it gives way; it starts at 1.
        readonly List<float> _hold = new List<float>();

        readonly Color32 _wood, _fresh, _pale, _dark;
        readonly Vector2 _middle;
        readonly int _whole;
        int _solid;

        static readonly Color32 Shine = new Color32(226, 228, 234, 255);
        static readonly Color32 HideDark = new Color32(92, 62, 36, 255);
        static readonly Color32 HideLight = new Color32(206, 170, 112, 255);
        const byte Sound = 0, Gone = 1, Crack = 2;
        const byte Nicked = 1, Dented = 2;
        readonly Queue<int> _fill = new Queue<int>();
        bool _shattering;

        public ShieldWood(Color32[] front, int w, int h, Color32[] back, int bw, int bh, Color32[] side, int sw, int sh, Func<float> roll, ShieldEdge edge = ShieldEdge.None, Color32[] made = null)
        {
            this.w = w;
            this.h = h;
            this.bw = bw;
            this.bh = bh;
            this.sw = sw;
            this.sh = sh;
            // The front is copied so Repaint can write into it. Back and side are kept as given
            // and read on every draw.
            _front = (Color32[])front.Clone();
            // Art of another length is ignored, and grey is then read off the front itself.
            _made = made != null && made.Length == front.Length ? made : _front;
            _back = back;
            _edge = edge;
            _hide = edge == ShieldEdge.Hide || edge == ShieldEdge.Lining;
            _side = side;
            _roll = roll;

            _state = new byte[w * h];
            _peeled = new bool[w * h];
            _empty = new bool[w * h];
            var middle = Vector2.zero;
            for (int i = 0; i < w * h; i++)
            {
                // Transparent pixels lie outside the shape. Gone keeps them from counting as
                // solid, and _empty lets Broken tell them apart from wood lost to blows.
                if (front[i].a == 0) { _state[i] = Gone; _empty[i] = true; }
                else { _whole++; middle += new Vector2(i % w, i / w); }
            }
            _solid = _whole;
            // Wood at (0,0) and (2,0) gives a middle of (1,0). With no wood at all, the image
            // centre is used.
            _middle = _whole > 0 ? middle / _whole : new Vector2(w, h) * 0.5f;

            _wood = WoodColour(back);
            _fresh = Color32.Lerp(_wood, new Color32(232, 196, 142, 255), 0.5f);
            _pale = Color32.Lerp(_wood, new Color32(246, 222, 178, 255), 0.75f);
            // The fallback wood (150, 98, 58) gives (42, 23, 12).
            _dark = new Color32((byte)(_wood.r * 0.28f), (byte)(_wood.g * 0.24f), (byte)(_wood.b * 0.22f), 255);
            _plankOf = new int[w];
            LayPlanks();
            _sideWhole = new int[h];
            for (int v = 0; v < h; v++)
                for (int u = 0; u < w; u++)
                    if (!_empty[v * w + u]) _sideWhole[v]++;
            _iron = new bool[w * h];
            _rim = new bool[w * h];
            _boss = new bool[w * h];
            _mark = new byte[w * h];
            _sector = new int[w * h];
            FindIron();
            if (edge == ShieldEdge.Uncovered)
                // An uncovered shield shows its outline as rim and bare wood everywhere else.
                for (int i = 0; i < w * h; i++)
                    if (!_empty[i] && !_boss[i])
                    {
                        // Rim found further in stays unpeeled; all other wood shows bare plank.
                        if (_far[i] <= 1) _rim[i] = true;
                        else _peeled[i] = !_rim[i];
                    }
        }

        static bool Grey(Color32 c)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b)), min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // Grey must be opaque, neither near black nor near white, and low in saturation. For
            // example, (100, 95, 90) gives (100 - 90) / 100 = 0.1, which is under 0.15.
            return c.a > 0 && max > 40 && max < 215 && (max - min) / max < 0.15f;
        }

        /// Grey on both faces is iron: near the outline it is rim, a large patch further in is the boss.
        void FindIron()
        {
            int[] far = _far = new int[w * h];
            var q = new Queue<int>();
            for (int i = 0, n = far.Length; i < n; i++)
            {
                int u = i % w, v = i / w;
                bool outside = !_empty[i] && (u == 0 || v == 0 || u == w - 1 || v == h - 1);
                // Wood on the image border counts as outline, so a shape that fills the image
                // still has an edge. Empty pixels stay at 0.
                far[i] = _empty[i] ? 0 : outside ? 1 : int.MaxValue;
                if (_empty[i] || outside) q.Enqueue(i);
            }
            while (q.Count > 0)
            {
                int i = q.Dequeue(), u = i % w, v = i / w;
                for (int d = 0; d < 4; d++)
                {
                    int a = u + (d == 0 ? 1 : d == 1 ? -1 : 0), b = v + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    // Distances are only ever lowered, so each pixel ends with its fewest steps to
                    // the outline.
                    if (a < 0 || b < 0 || a >= w || b >= h || far[b * w + a] <= far[i] + 1) continue;
                    far[b * w + a] = far[i] + 1; q.Enqueue(b * w + a);
                }
            }
            var grey = new List<int>();
            for (int i = 0; i < far.Length; i++)
            {
                if (_empty[i] || !Grey(_made[i]) || !GreyBehind(i % w, i / w)) continue;
                // Grey within 3 steps of the outline is rim. The rim counts as iron only on hide
                // and lined shields; there it stops splits and peels and needs force to remove.
                if (far[i] <= 3)
                {
                    _rim[i] = true;
                    _iron[i] = _hide;
                    Vector2 from = new Vector2(i % w, i / w) - _middle;
                    // Atan2 runs from -π to π, which gives 0 to 16 before the clamp. A pixel
                    // straight right of the middle lands in sector 8, and the clamp folds the 16
                    // at exactly π into 15.
                    _sector[i] = Mathf.Clamp((int)((Mathf.Atan2(from.y, from.x) / (2 * Mathf.PI) + 0.5f) * Sectors), 0, Sectors - 1);
                }
                else grey.Add(i);
            }
            bool coveredPerimeter = false;
            foreach (bool r in _rim) if (coveredPerimeter |= r) break;
            _keep = new bool[w * h];
            if (_edge == ShieldEdge.Lining && !coveredPerimeter)
                // A lined shield with no grey rim takes its outermost ring as the rim.
                for (int i = 0; i < far.Length; ++i)
                {
                    if (_empty[i] || far[i] > 1) continue;
                    // _keep lets these pixels show their own colour in Edge instead of the lining.
                    _rim[i] = _iron[i] = _keep[i] = true;
                    Vector2 from = new Vector2(i % w, i / w) - _middle;
                    _sector[i] = Mathf.Clamp((int)((Mathf.Atan2(from.y, from.x) / (2 * Mathf.PI) + 0.5f) * Sectors), 0, Sectors - 1);
                }
            // This runs after the rim is settled, because Line carries colour only from wood that
            // is neither rim nor iron.
            if (_edge == ShieldEdge.Lining || _edge == ShieldEdge.None) Line();
            var isGrey = new bool[w * h];
            var done = new bool[w * h];
            foreach (int i in grey) isGrey[i] = true;
            var group = new List<int>();
            foreach (int start in grey)
            {
                if (done[start]) continue;
                group.Clear();
                var flood = new Queue<int>();
                flood.Enqueue(start); done[start] = true;
                while (flood.Count > 0)
                {
                    int i = flood.Dequeue(); group.Add(i);
                    int u = i % w, v = i / w;
                    for (int d = 0; d < 4; d++)
                    {
                        int a = u + (d == 0 ? 1 : d == 1 ? -1 : 0), b = v + (d == 2 ? 1 : d == 3 ? -1 : 0);
                        if (a < 0 || b < 0 || a >= w || b >= h || !isGrey[b * w + a] || done[b * w + a]) continue;
                        done[b * w + a] = true; flood.Enqueue(b * w + a);
                    }
                }
                if (group.Count < 10) continue;       // too small for a boss: tacks and crests
                foreach (int i in group) { _boss[i] = true; _iron[i] = true; }
                _hasBoss = true;
            }

            for (int s = 0; s < Sectors; s++) _rimHold[s] = 1;
        }

        bool GreyBehind(int u, int v)
        {
            // The front column is mirrored onto the back: with w and bw both 10, u 0 reads back
            // column 9. The columns on either side are checked as well, so art one column off
            // still matches.
            int x = Mathf.Clamp((w - 1 - u) * bw / w, 0, bw - 1), y = Mathf.Clamp(v * bh / h, 0, bh - 1);
            for (int k = -1; k <= 1; k++)
            {
                int xx = Mathf.Clamp(x + k, 0, bw - 1);
                if (Grey(_back[y * bw + xx])) return true;
            }
            return false;
        }

        /// Carries the facing colour out over the rim and iron, and averages it along the rim.
        void Line()
        {
            _lining = new Color32[w * h];
            var known = new bool[w * h];
            var q = new Queue<int>();
            var sum = Vector4.zero;
            int lit = 0;
            for (int i = 0; i < _lining.Length; i++)
                if (!_empty[i] && !_rim[i] && !_iron[i]) { _lining[i] = _front[i]; known[i] = true; q.Enqueue(i); }
            while (q.Count > 0)
            {
                int i = q.Dequeue();
                int u = i % w, v = i / w;
                for (int d = 0; d < 4; d++)
                {
                    int a = u + (d == 0 ? 1 : d == 1 ? -1 : 0), b = v + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    if (a < 0 || b < 0 || a >= w || b >= h || known[b * w + a] || _empty[b * w + a]) continue;
                    known[b * w + a] = true;
                    _lining[b * w + a] = _lining[i]; q.Enqueue(b * w + a);
                }
            }
            for (int i = 0; i < _lining.Length; i++)
            {
                if (!_rim[i]) continue;
                if (_edge == ShieldEdge.Lining) _lining[i] = Scaled(_lining[i], 0.82f);
                sum += new Vector4(_lining[i].r, _lining[i].g, _lining[i].b, 0); ++lit;
            }
            _liningAll = lit > 0 ? new Color32((byte)(sum.x / lit), (byte)(sum.y / lit), (byte)(sum.z / lit), 255) : _wood;
        }

        bool RimHolds(int u, int v) => _hide && Solid(u, v) && _rim[v * w + u] && _rimHold[_sector[v * w + u]] > 0;

        bool NearRim(Vector2Int p, int reach, out Vector2Int found)
        {
            found = p; float best = float.MaxValue;
            for (int dy = -reach; dy <= reach; dy++)
                for (int dx = -reach; dx <= reach; dx++)
                {
                    int u = p.x + dx, v = p.y + dy;
                    if (!Solid(u, v) || !_rim[v * w + u] || !_hide) continue;
                    if (dx * dx + dy * dy < best) { best = dx * dx + dy * dy; found = new Vector2Int(u, v); }
                }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Returns min to max - 1: Range(1, 4) gives 1, 2 or 3. The Min keeps a roll of exactly 1
        /// below max.
        /// </summary>
        int Range(int min, int max) => min + Mathf.Min(max - min - 1, (int)(_roll() * (max - min)));
        float Between(float min, float max) => min + _roll() * (max - min);

        static float Bright(Color32 c) => (c.r * 0.3f + c.g * 0.59f + c.b * 0.11f) / 255;

        /// The median of the warm, wood-coloured pixels on the back face.
        static Color32 WoodColour(Color32[] back)
        {
            var bright = new List<Color32>();
            foreach (var c in back)
                if (c.a > 0 && c.r > c.b + 20) bright.Add(c);
            if (bright.Count == 0) return new Color32(150, 98, 58, 255);
            bright.Sort((a, b) => Bright(a).CompareTo(Bright(b)));
            // The median by brightness, so dark seams and bright highlights do not shift it.
            return bright[bright.Count / 2];
        }

        /// Finds the seams between planks as dark columns across the middle of the back face;
        /// without any, the shield is split evenly.
        void LayPlanks()
        {
            var light = new float[w];
            var seen = new int[w];
            for (int v = bh / 5; v < bh * 4 / 5; v++)
                for (int u = 0; u < bw; u++)
                {
                    var c = _back[v * bw + u];
                    if (c.a == 0) continue;
                    int i = Mathf.Clamp(w - 1 - u * w / bw, 0, w - 1);
                    light[i] += Bright(c) < 0.3f ? 1 : 0; seen[i]++;
                }
            // Each column's share of dark pixels. Columns sampled fewer than 4 times count as 0.
            for (int i = 0; i < w; i++) light[i] = seen[i] < 4 ? 0 : light[i] / seen[i];

            var seams = new List<int>();
            for (int i = 2; i < w - 2; i++)
                if (light[i] >= 0.5f && light[i] > light[i - 1] && light[i] > light[i + 1])
                    if (seams.Count == 0 || i - seams[seams.Count - 1] >= 3) seams.Add(i);
            if (seams.Count == 0)
                for (int k = Mathf.Max(2, Mathf.RoundToInt(w / 7f)), s = 1; s < k; s++) seams.Add(w * s / k);

            int left = 0;
            // w closes the last plank. Each seam column starts the next plank, and a seam that
            // would leave a plank with no columns is skipped.
            seams.Add(w);
            foreach (int seam in seams)
            {
                int right = Mathf.Min(w - 1, seam - 1);
                if (right >= left)
                {
                    for (int u = left; u <= right; u++) _plankOf[u] = _hold.Count;
                    _plankLeft.Add(left); _plankRight.Add(right);
                    _hold.Add(1);
                    left = right + 1;
                }
            }
        }

        bool Solid(int u, int v) => u >= 0 && v >= 0 && u < w && v < h && _state[v * w + u] != Gone;
        bool Broken(int u, int v) => u >= 0 && v >= 0 && u < w && v < h && _state[v * w + u] == Gone && !_empty[v * w + u];

        /// How much of the wood within `radius` of here is already gone: 0 none, 1 all of it.
        public float Open(Vector2 at,int radius)
        {
            int cx = Mathf.RoundToInt(at.x), cy = Mathf.RoundToInt(at.y);
            int wood = 0, hurt = 0;
            for (int y = cy - radius; y <= cy + radius; y++)
                for (int x = cx - radius; x <= cx + radius; x++)
                {
                    if (x < 0 || y < 0 || x >= w || y >= h ||
                        (x - cx) * (x - cx) + (y - cy) * (y - cy) > radius * radius || _empty[y * w + x]) continue;
                    wood++;
                    if (_state[y * w + x] == Gone) hurt++;
                }
            return wood > 0 ? (float)hurt / wood : 0;
        }

        /// Nearest solid pixel to where the blow met the shield; false when none is left.
        public bool Nearest(Vector2 at, out Vector2Int found)
        {
            // Square rings are searched outward. The closest pixel in straight-line distance wins
            // within a ring, so the first ring holding any solid pixel decides.
            var start = new Vector2Int(Mathf.Clamp(Mathf.RoundToInt(at.x), 0, w - 1), Mathf.Clamp(Mathf.RoundToInt(at.y), 0, h - 1));
            found = start;
            if (Solid(start.x, start.y)) return true;
            for (int r = 1; r < Mathf.Max(w, h); r++)
            {
                float best = float.MaxValue;
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        if (Mathf.Abs(dx) != r && Mathf.Abs(dy) != r) continue;
                        if (!Solid(start.x + dx, start.y + dy)) continue;
                        if (dx * dx + dy * dy < best) { best = dx * dx + dy * dy; found = new Vector2Int(start.x + dx, start.y + dy); }
                    }
                if (best < float.MaxValue) return true;
            }
            return false;
        }

        int FromRim(Vector2Int p)
        {
            // Gives the ring distance to the nearest non-solid pixel (gone, empty or off the
            // image) minus one, capped at 5. A pixel on the image border gives 0.
            for (int r = 1; r <= 5; r++)
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        if (Mathf.Abs(dx) != r && Mathf.Abs(dy) != r) continue;
                        if (!Solid(p.x + dx, p.y + dy)) return r - 1;
                    }
            return 5;
        }

        /// `at` is where the blow landed and `way` the direction it travelled. `share` is how much
        /// of the shield's hold the blow takes, so a glancing blow costs less than one driven square on.
        public void Struck(Vector2 at, Vector2 way, WoundKind kind, float strength, float share)
        {
            // Chips and Pieces hold only what the latest blow or shatter made.
            Chips.Clear(); Pieces.Clear();
            Vector2Int p;
            if (!Nearest(at, out p)) return;
            strength = Mathf.Clamp01(strength);
            int plank = _plankOf[p.x];
            var from = _middle - (Vector2)p;
            var inward = from.sqrMagnitude > 0.01f ? from.normalized : Vector2.down;

            // A blow on the boss only marks it and costs its plank 0.3 of share. Nothing is
            // settled, so a plank brought to 0 here gives way on the next blow that settles it.
            if (_boss[p.y * w + p.x]) { Mark(p, kind, way); _hold[plank] -= share * 0.3f; return; }

            int reach = kind == WoundKind.Stab || kind == WoundKind.Arrow ? 1 : 2;
            // NearRim finds nothing on shields without hide, so those blows always fall through to
            // the wood below. Stab and arrow look one pixel out, other blows two.
            if (NearRim(p, reach, out var edgeP) && _rimHold[_sector[edgeP.y * w + edgeP.x]] > 0)
            {
                // a blow near a rim that still holds is taken by the rim
                int s = _sector[edgeP.y * w + edgeP.x]; Mark(edgeP, kind, way);
                bool lined = _edge == ShieldEdge.Lining;
                // Rim cost by kind, lined figure first: cut 1.8 or 1.3, blunt 1 or 0.8, any other
                // kind 0.6 or 0.4. With share 0.5, a cut takes 0.9 from a fresh lined sector, so
                // the second such cut severs it.
                _rimHold[s] -= share * (kind == WoundKind.Cut ? (lined ? 1.8f : 1.3f) : kind == WoundKind.Blunt ? (lined ? 1 : 0.8f) : (lined ? 0.6f : 0.4f));
                _hold[plank] -= share * 0.35f;
                if (_rimHold[s] <= 0) Sever(edgeP, inward);
                Settle(plank, p.y);
                return;
            }
            switch (kind)
            {
                case WoundKind.Cut:
                    // A cut with strength 1 notches when it lands within 4 pixels of open space,
                    // making a notch 5 or 6 deep and 4 wide. Further in, it splits the plank 10
                    // rows each way instead.
                    if (FromRim(p) <= 1 + Mathf.RoundToInt(strength * 3))
                        Notch(p, inward, 2 + Mathf.RoundToInt(strength * 3 + _roll()), 2 + Mathf.RoundToInt(strength * 2));
                    else Split(p, plank, 3 + Mathf.RoundToInt(strength * 7), strength > 0.7f ? 1 : 0);
                    Peel(p, 1);
                    break;
                case WoundKind.Blunt:
                    Peel(p, 1 + (strength > 0.5f ? 1 : 0));
                    // Strength above 0.45 tears rows out and above 0.8 tears more; weaker blows
                    // only score the crack.
                    Split(p, plank, 5 + Mathf.RoundToInt(strength * 10), strength > 0.45f ? 1 + (strength > 0.8f ? 1 : 0) : 0);
                    break;
                default:
                    Remove(p.x, p.y, chip: true); Split(p, plank, 2 + Mathf.RoundToInt(strength * 4), 0);
                    Peel(p, 1);
                    break;
            }
            _hold[plank] -= share * (kind == WoundKind.Blunt ? 1.2f : kind == WoundKind.Cut ? 1f : 0.6f);
            Settle(plank, p.y);
        }

        void Settle(int plank, int row)
        {
            // Order matters: a failed plank comes off first, then planks left hanging are dropped,
            // and last the slivers and islands those two left behind.
            if (_hold[plank] <= 0) Fail(plank, row);
            Unsupported();
            DropLoose();
        }

        void Mark(Vector2Int p, WoundKind kind, Vector2 way)
        {
            _mark[p.y * w + p.x] = kind == WoundKind.Cut ? Nicked : Dented;
            if (kind == WoundKind.Cut && way.sqrMagnitude > 0.0001f)
            {
                // A cut also nicks the next pixel along its path if that pixel is iron.
                var l = Vector2Int.RoundToInt((Vector2)p + way.normalized);
                if (Solid(l.x, l.y) && _iron[l.y * w + l.x]) _mark[l.y * w + l.x] = Nicked;
            }
        }

        /// Cuts through the rim where its hold has run out, and nicks the rim around it.
        void Sever(Vector2Int at, Vector2 inward)
        {
            var across = new Vector2(-inward.y, inward.x);
            // Three lines across, at -0.6, 0 and 0.6, each 3 pixels deep; the bound 0.61 keeps the
            // last line despite float drift. Only rim is removed, forced through iron.
            for (float t = -0.6f; t <= 0.61f; t += 0.6f)
                for (int into = 0; into <= 2; into++)
                {
                    var q = Vector2Int.RoundToInt((Vector2)at + across * t + inward * into);
                    if (Solid(q.x, q.y) && _rim[q.y * w + q.x]) Remove(q.x, q.y, chip: true, force: true);
                }
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                    if (Solid(at.x + dx, at.y + dy) && _rim[(at.y + dy) * w + at.x + dx]) _mark[(at.y + dy) * w + at.x + dx] = Nicked;
        }

        /// A plank whose end has run clear of anything holding it for more than a few rows
        /// comes away at that end.
        void Unsupported()
        {
            for (int plank = 0; plank < _hold.Count; plank++)
            {
                int low, high; if (!Rows(plank, out low, out high)) continue;
                int above = Free(plank, high, -1, low), below = Free(plank, low, 1, high);
                // above is walked from the last solid row back toward the first, and below the
                // other way. The piece starts 0 or 1 row short of the free run and breaks at its
                // low-numbered end.
                if (above > Knuckle) TakeOff(plank, high - above + 1 + Range(0, 2), high, false);
                if (below > Knuckle)
                    if (Rows(plank, out low, out var gone)) TakeOff(plank, low, low + below - 1 - Range(0, 2), true);
            }
        }

        /// How many free rows at an end let a plank lift off there.
        const int Knuckle = 5;

        /// How many rows from `from` toward `to` the plank runs with nothing solid beside it;
        /// 0 while a rim still holds it.
        int Free(int plank, int from, int way, int to)
        {
            int lf = _plankLeft[plank] - 1, rt = _plankRight[plank] + 1;
            int walked = 0;
            for (int v = from; v != to + way; v += way)
            {
                bool l = lf >= 0 && !_empty[v * w + lf], r = rt < w && !_empty[v * w + rt];
                if (!l && !r) break;
                // Only rows whose side columns belong to the shape but are broken count as free. A
                // solid side column ends the run, and so does a row with no shape on either side.
                if (l && Solid(lf, v) || r && Solid(rt, v)) return walked;
                // a rim that still holds keeps the plank
                for (int u = _plankLeft[plank]; u <= _plankRight[plank]; u++)
                    if (RimHolds(u, v) || RimHolds(u, v + way)) return 0;

                ++walked;
            }
            return walked;
        }

        /// Breaks the whole shield apart: the boss comes off in one piece, each plank in one or two.
        public void Shatter()
        {
            Chips.Clear(); Pieces.Clear();
            // While this is set, TakeOff takes iron and Piece looks for no hinges.
            _shattering = true;
            if (_hasBoss)
            {
                var solid = new List<Vector2Int>();
                for (int i = 0; i < _boss.Length; i++)
                    if (_boss[i] && _state[i] != Gone) solid.Add(new Vector2Int(i % w, i / w));
                if (solid.Count > 0) Piece(solid);
            }
            for (int plank = 0; plank < _hold.Count; plank++)
            {
                if (!Rows(plank, out var low, out var high)) continue;
                // A plank spanning more than 10 rows breaks in two 70% of the time, at a row from
                // low + 4 to high - 4.
                if (high - low > 10 && _roll() < 0.7f)
                {
                    // long planks often break in two
                    int split = Range(low + 4, high - 3);
                    TakeOff(plank, low, split, true);
                    TakeOff(plank, split, high, false);
                }
                else TakeOff(plank, low, high, _roll() < 0.5f);
            }
            DropLoose();
            _shattering = false;
        }

        /// Cuts a wedge in from the edge of the wood, `mouth` wide and `depth` deep, and splits
        /// the wood past its point.
        void Notch(Vector2Int p, Vector2 inward, int depth, int mouth)
        {
            var at = (Vector2)p;
            // Backs out up to 8 steps against the blow, toward the edge of the wood, before
            // cutting in.
            for (int i = 0; i < 8 && Solid(Mathf.RoundToInt(at.x - inward.x), Mathf.RoundToInt(at.y - inward.y)); ++i)
                at -= inward;        // back out to the edge of the wood

            var across = new Vector2(-inward.y, inward.x);
            for (int step = 0; step < depth; step++)
            {
                // With mouth 4 and depth 4, the first step spans ±1.75 in half-pixel steps and the
                // last ±0.25.
                float half = Mathf.Lerp(mouth * 0.5f, 0, (step + 0.5f) / depth);
                for (float t = -half; t <= half + 0.01f; t += 0.5f)
                {
                    var q = Vector2Int.RoundToInt(at + inward * step + across * t);
                    // Remove is not forced here, so iron in the wedge stays.
                    Remove(q.x, q.y, chip: true);
                }
            }
            var end = Vector2Int.RoundToInt(at + inward * depth);
            if (Solid(end.x, end.y)) Split(end, _plankOf[end.x], 1 + Range(0, 3), 0);
        }

        /// Runs a crack along the grain up and down from `p`, wandering within its plank; the
        /// first `open` steps are torn out, the rest only scored.
        void Split(Vector2Int p, int plank, int length, int open)
        {
            for (int way = -1; way <= 1; way += 2)
            {
                int u = p.x;
                for (int k = way >= 0 ? 1 : 0; k <= length; k++)
                {
                    int v = p.y + k * way;
                    // After the first row, each step has a 15% chance to drift one column, never
                    // leaving the plank.
                    if (k > 1 && _roll() < 0.15f)
                        u = Mathf.Clamp(u + (_roll() < 0.5f ? -1 : 1), _plankLeft[plank], _plankRight[plank]);
                    // The crack stops at gone wood, at the outline, off the image and at iron.
                    if (!Solid(u, v) || _iron[v * w + u]) break;
                    // k counts rows from p. The upward pass starts at 0 and the downward at 1, so
                    // p is visited once. open 1 tears out only p; open 2 tears out p and one row
                    // on each side. The rest becomes Crack, which stays solid.
                    if (k < open) Remove(u, v, chip: true);
                    else _state[v * w + u] = Crack;
                }
            }
        }

        /// Lays the wood bare around `p`, less likely the further from it.
        void Peel(Vector2Int p, int reach)
        {
            for (int dy = -reach; dy <= reach; dy++)
                for (int dx = -reach; dx <= reach; dx++)
                {
                    int u = p.x + dx, v = p.y + dy;
                    if (!Solid(u, v) || _iron[v * w + u]) continue;
                    // The centre is always peeled. Other pixels are peeled with chance 0.6 less
                    // 0.15 per step: 0.45 one step away, 0.3 at two, 0 at four.
                    if ((dx == 0 && dy == 0) || _roll() < 0.6f - 0.15f * (Mathf.Abs(dx) + Mathf.Abs(dy))) _peeled[v * w + u] = true;
                }
        }

        bool Rows(int plank, out int low, out int high)
        {
            // With no solid row, low stays h and high stays -1, so this returns false.
            low = h; high = -1;
            for (int v = 0; v < h; v++)
                for (int u = _plankLeft[plank]; u <= _plankRight[plank]; u++)
                {
                    if (!Solid(u, v)) continue;
                    low = Mathf.Min(low, v); high = Mathf.Max(high, v); break;
                }
            return high >= low;
        }

        void Fail(int plank, int row)
        {
            if (!Rows(plank, out var low, out var high)) return;
            // the shorter end of the plank comes away, a little past the blow
            if (row - low < high - row)
            {
                TakeOff(plank, low, Mathf.Min(high, row + Range(1, 4)), true);
            }
            else
            {
                TakeOff(plank, Mathf.Max(low, row - Range(1, 4)), high, false);
            }
            // Any neighbour pushed to 0 here is not settled now. It gives way only when a later
            // blow settles it.
            _hold[plank] = Rows(plank, out var a, out var b) ? 0.55f : 0;   // what's left of it still holds, at a cost
            if (plank > 0) _hold[plank - 1] -= 0.15f;     // the work it was holding tears at them too
            if (plank < _hold.Count - 1) _hold[plank + 1] -= 0.15f;
        }

        /// Takes rows `low` to `high` of a plank off as one piece along a ragged break;
        /// `brokenAtTop` means the break is at `high`.
        void TakeOff(int plank, int low, int high, bool brokenAtTop)
        {
            int left = _plankLeft[plank], right = _plankRight[plank];
            int[] boundary = new int[right - left + 1];
            // The break leans up to half a row per column, pivoting on the plank's middle. The
            // offset is rerolled in 45% of columns and always in the first: 18% of the time by 3
            // to 5 rows, otherwise 0 to 2, with either sign.
            float lean = Between(-0.5f, 0.5f);
            int amount = 0;
            for (int k = 0; k < boundary.Length; k++)
            {
                if (k == 0 || _roll() < 0.45f)
                    amount = (_roll() < 0.5f ? -1 : 1) * (_roll() < 0.18f ? Range(3, 6) : Range(0, 3));
                int at = brokenAtTop ? high : low;
                boundary[k] = at + Mathf.RoundToInt(lean * (k - boundary.Length * 0.5f)) + amount;
            }
            var taken = new List<Vector2Int>();
            for (int u = left; u <= right; u++)
            {
                int top = brokenAtTop ? low : boundary[u - left];
                int bottom = brokenAtTop ? boundary[u - left] : high;
                for (int v = Mathf.Max(0, top); v <= Mathf.Min(h - 1, bottom); v++)
                    if (Solid(u, v) && (!_iron[v * w + u] || _shattering || !_boss[v * w + u] && !RimHolds(u, v)))
                        taken.Add(new Vector2Int(u, v));
            }
            if (taken.Count == 0) return;
            Piece(taken, brokenAtTop ? 1 : -1);
            for (int u = left; u <= right; u++)
            {
                // Peel and chips land just past the break, on the wood left behind.
                int inward = brokenAtTop ? boundary[u - left] + 1 : boundary[u - left] - 1;
                Peel(new Vector2Int(u, inward), 1);
                if (_roll() < 0.4f) Chips.Add((new Vector2(u, inward), _fresh));
            }
        }

        void Piece(List<Vector2Int> taken, int tornWay = 0)
        {
            var min = new Vector2Int(w, h);
            var max = new Vector2Int(-1, -1);
            foreach (var p in taken) { min.x = Mathf.Min(min.x, p.x); max.x = Mathf.Max(max.x, p.x); min.y = Mathf.Min(min.y, p.y); max.y = Mathf.Max(max.y, p.y); }
            var box = new RectInt(min.x, min.y, max.x - min.x + 1, max.y - min.y + 1);
            var ins = new bool[box.width * box.height];
            foreach (var p in taken) ins[(p.y - box.y) * box.width + p.x - box.x] = true;

            var front = new Color32[box.width * box.height];
            var back = new Color32[box.width * box.height];
            var hinge = Vector2.zero; var hinged = Vector2.zero; int points = 0, rings = 0;
            foreach (var p in taken)
            {
                int at = (p.y - box.y) * box.width + p.x - box.x;
                int spaces = 0; bool parallel = false;
                for (int d = 0; d < 4; d++)
                {
                    int u = p.x + (d == 0 ? 1 : d == 1 ? -1 : 0), v = p.y + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    // Neighbours inside the piece, outside the shape or off the image are not
                    // counted. parallel records an open neighbour above or below.
                    if (u >= box.x && v >= box.y && u < box.xMax && v < box.yMax && ins[(v - box.y) * box.width + u - box.x]) continue;
                    if (u < 0 || v < 0 || u >= w || v >= h || _empty[v * w + u]) continue;
                    ++spaces;
                    parallel |= d >= 2;
                    if (!_shattering && Solid(u, v))
                        if (RimHolds(u, v))
                        { hinge += new Vector2(p.x + (u - p.x) * 0.5f, p.y + (v - p.y) * 0.5f); ++points; }
                        else if (tornWay != 0 && v - p.y == tornWay && !_iron[v * w + u] && _edge != ShieldEdge.Uncovered)
                        { hinged += new Vector2(p.x, p.y + tornWay * 0.5f); ++rings; }
                }
                bool iron = _iron[p.y * w + p.x];
                front[at] = spaces == 0 | iron ? Front(p.x, p.y) : Fibre(p.x, p.y, spaces, parallel);
                back[at] = spaces == 0 | iron ? BackOf(p.x, p.y) : Fibre(p.x, p.y, spaces, parallel);
            }
            // Pixels are removed only after their colours and hinge points have been read above,
            // so those reads see the wood as it stood before the piece came away. The removal is
            // forced, so iron inside the piece goes too.
            foreach (var p in taken) Remove(p.x, p.y, false, true);
            var piece = new ShieldTorn { box = box, front = front, back = back };
            // the piece swings from what still holds it: the rim, or the wood it tore from
            if (points > 0 && _roll() < 0.8f) { piece.hinge = hinge / points + Vector2.one * 0.5f; piece.byRim = true; }
            else if (rings >= 2 && _roll() < 0.45f)
            {
                piece.hinge = hinged / rings + Vector2.one * 0.5f; }
            Pieces.Add(piece);
        }

        void Remove(int u, int v, bool chip, bool force = false)
        {
            // Gone or off-image pixels are skipped, so _solid drops once per pixel and Left stays
            // exact. Iron needs force.
            if (!Solid(u, v) || (_iron[v * w + u] && !force)) return;
            if (chip) Chips.Add((new Vector2(u, v), _roll() < 0.5f ? _fresh : Front(u, v)));
            _state[v * w + u] = Gone; _solid--;
        }

        /// Drops single-row slivers left hanging between gaps, then everything not joined to the
        /// largest piece, or to the boss when there is one.
        void DropLoose()
        {
            bool changed = true;
            // Passes repeat until none removes anything, since each removal can leave the next
            // pixel bare.
            while (changed)
            {
                changed = false;
                for (int v = 0; v < h; v++)
                    for (int u = 0; u < w; u++)
                    {
                        if (!Solid(u, v) || _iron[v * w + u] || Solid(u, v + 1) || Solid(u, v - 1)) continue;

                        // Only loose where wood has already gone above or below it, and no iron holds it.
                        if ((Broken(u, v + 1) || Broken(u, v - 1)) && !IronBeside(u, v)) { Remove(u, v, true); changed = true; }
                    }
            }
            var group = new int[w * h];          // 0 none, else the number of its group
            int groups = 0, biggest = 0, size = 0;
            // Group numbers start at 1, so 0 means unvisited or gone.
            void Join(int u, int v, int into) { if (!Solid(u, v) || group[v * w + u] != 0) return; group[v * w + u] = into; _fill.Enqueue(v * w + u); }
            for (int i = 0; i < group.Length; i++)
            {
                if (group[i] != 0 || _state[i] == Gone) continue;
                int size_ = 0; group[i] = ++groups; _fill.Enqueue(i);
                while (_fill.Count > 0)
                {
                    int c = _fill.Dequeue(), u = c % w, v = c / w; size_++;
                    Join(u + 1, v, groups); Join(u - 1, v, groups); Join(u, v + 1, groups); Join(u, v - 1, groups);
                }
                if (size_ > size) { size = size_; biggest = groups; }
            }
            // When the boss still has solid pixels, the group holding the first of them is kept
            // instead of the largest.
            for (int i = 0; i < group.Length && _hasBoss; i++)
                if (_boss[i] && group[i] != 0) { biggest = group[i]; break; }
            // With a single group nothing is dropped. The removal is forced, so stray iron goes
            // too.
            for (int i = 0; i < group.Length && groups > 1; i++)
                if (group[i] != 0 && group[i] != biggest) Remove(i % w, i / w, chip: true, force: true);
        }

        bool IronBeside(int u, int v) => Solid(u + 1, v) && _iron[v * w + u + 1] || Solid(u - 1, v) && _iron[v * w + u - 1];

        /// Plank wood with a little grain, dark along each seam.
        Color32 BareWood(int u, int v)
        {
            int plank = _plankOf[u];
            // The first column of every plank but the first is drawn as a dark seam.
            if (plank > 0 && u == _plankLeft[plank]) return Color32.Lerp(_wood, _dark, 0.55f);
            if (_plankWood == null) _plankWood = PlankWood();
            // The seed gives each column 0.94 to 1.06, and every seventh step of (v / 4 + u) is
            // 0.05 darker, drawing diagonal bands four rows tall. Column 0 gives 1.03.
            int seed = (u * 7 + 3) % 5;
            float light = 0.94f + seed * 0.03f + ((v / 4 + u) % 7 == 0 ? -0.05f : 0);
            return Scaled(_plankWood[plank], light);
        }

        /// Median wood colour of each plank, read off the back face.
        Color32[] PlankWood()
        {
            var shade = new Color32[_hold.Count];
            for (int k = 0; k < shade.Length; k++)
            {
                var light = new List<Color32>();
                for (int u = _plankLeft[k]; u <= _plankRight[k]; u++)
                {
                    int x = Mathf.Clamp((w - 1 - u) * bw / w, 0, bw - 1);
                    for (int y = 0; y < bh; y++)
                    {
                        var c = _back[y * bw + x];
                        // Only warm pixels within 0.18 brightness of the shield's wood count, so
                        // seams and iron are left out.
                        if (c.a > 0 && c.r > c.b + 20 && Mathf.Abs(Bright(c) - Bright(_wood)) < 0.18f) light.Add(c);
                    }
                }
                if (light.Count == 0) shade[k] = _wood;
                else { light.Sort((a, b) => Bright(a).CompareTo(Bright(b))); shade[k] = light[light.Count / 2]; }
            }
            return shade;
        }

        Color32[] _plankWood;
        Color32 Fibre(int u, int v, int open, bool ends)
        {
            int seed = (u * 7 + v * 3) & 3;
            // With no break above or below, the fibre stays plain wood. With one, it shows fresh
            // wood, pale where three or more sides are open.
            if (!ends) return seed == 0 ? Color32.Lerp(_wood, _dark, 0.3f) : _wood;
            Color32 c = open >= 3 ? _pale : _fresh;
            return seed == 0 ? Color32.Lerp(c, _wood, 0.45f) : c;
        }
        bool Ends(int u, int v) => Broken(u, v + 1) || Broken(u, v - 1);

        /// How a pixel looks on the front now: iron, rim, a crack, bare wood or the painted face.
        Color32 Front(int u, int v)
        {
            int i = v * w + u;
            // Boss comes before rim, rim before crack, crack before peel, and peel before paint. A
            // crack or peel on rim or boss does not show here.
            if (_boss[i]) return Iron(_front[i], u, v, 1);
            if (_rim[i]) return Edge(_front[i], u, v);
            if (_state[i] == Crack) return _dark;
            if (_peeled[i]) return BareWood(u, v);
            return _front[i];
        }

        Color32 Edge(Color32 was, int u, int v)
        {
            float bright = Mathf.InverseLerp(0.2f, 0.6f, Bright(was));
            if (!_hide)
            {
                // a plain edge is dark at the outline
                if (_far[v * w + u] <= 1) return Color32.Lerp(_dark, _wood, 0.3f);
                // _lining is built for lined and plain edges, and this read is reached only by
                // plain ones. Uncovered edges use bare plank.
                if (_edge != ShieldEdge.Uncovered) return _lining[v * w + u];
                else return BareWood(u, v);
            }
            int i = v * w + u;
            var stitch = _edge == ShieldEdge.Lining ? _keep[i] ? was : _lining[i] : Color32.Lerp(HideDark, HideLight, bright);
            var fresh = _edge == ShieldEdge.Lining
                ? Color32.Lerp(stitch, new Color32(232, 222, 196, 255), 0.5f) : HideLight;
            // A nick darkens the pixel to half and a dent to 0.78. An unmarked pixel beside broken
            // wood is lightened halfway toward fresh.
            if (_mark[i] == Nicked) return Scaled(stitch, 0.5f);
            if (_mark[i] == Dented) return Scaled(stitch, 0.78f);
            return Open(u, v) > 0 ? Color32.Lerp(stitch, fresh, 0.5f) : stitch;
        }

        Color32 Iron(Color32 was, int u, int v, float outward)
        {
            int i = v * w + u;
            if (_mark[i] == Nicked) return Color32.Lerp(was, Shine, 0.55f);
            // outward is +1 on the front and -1 on the back, so a dent darkens the front and
            // lights the back. Pixels one column lower or one row higher in index than a dented
            // boss pixel take the opposite shade.
            if (_mark[i] == Dented) return Scaled(was, outward > 0 ? 0.62f : 1.25f);
            if (Marked(u + 1, v - 1) || Marked(u + 1, v) || Marked(u, v - 1)) return Scaled(was, outward > 0 ? 1.22f : 0.8f);
            return was;
        }
        /// A dented boss pixel, which shades its neighbours on either face.
        bool Marked(int u, int v) => u >= 0 && v >= 0 && u < w && v < h && _mark[v * w + u] == Dented && _boss[v * w + u];

        static Color32 Scaled(Color32 c, float k)
        {
            // Channels are capped at 255 and truncated, and alpha is kept: (200, 100, 50) × 1.25
            // gives (250, 125, 62).
            return new Color32(
                (byte)Mathf.Min(255, c.r * k), (byte)Mathf.Min(255, c.g * k), (byte)Mathf.Min(255, c.b * k), c.a);
        }

        /// The back face behind a front pixel, with its iron, rim and cracks drawn in.
        Color32 BackOf(int fu, int fv)
        {
            // Rim and boss are drawn only where the back itself is grey.
            int u = Mathf.Clamp((w - 1 - fu) * bw / w, 0, bw - 1), v = Mathf.Clamp(fv * bh / h, 0, bh - 1);
            var c = _back[v * bw + u];
            int i = fv * w + fu;
            if (_boss[i] && Grey(c)) return Iron(c, fu, fv, -1);
            if (_rim[i] && Grey(c)) return Edge(c, fu, fv);
            if (_state[i] == Crack) return _dark;
            return c;
        }

        /// How many of a pixel's four neighbours are already gone.
        int Open(int u, int v) => (Broken(u + 1, v) ? 1 : 0) + (Broken(u - 1, v) ? 1 : 0) +
                                  (Broken(u, v + 1) ? 1 : 0) + (Broken(u, v - 1) ? 1 : 0);

        Color32 EdgeOn(Color32 was)
        {
            float bright = Mathf.InverseLerp(0.2f, 0.6f, Bright(was));
            if (_edge == ShieldEdge.Lining) return _liningAll;
            if (!_hide) return Color32.Lerp(_dark, _wood, 0.3f + bright * 0.6f);
            return Color32.Lerp(HideDark, HideLight, bright);
        }

        /// Takes a newly painted front face and rebuilds the facing colour from it.
        public void Repaint(Color32[] front)
        {
            // Rim, boss and planks stay as found at construction; only the facing colour is
            // rebuilt. Line allocates a new lining, so the 0.82 rim shade does not compound.
            Array.Copy(front, _front, Mathf.Min(front.Length, _front.Length));
            if (_edge == ShieldEdge.Lining || _edge == ShieldEdge.None) Line();
        }

        /// Draws the front face as it is now: gone wood is clear, torn edges show fibre.
        public void DrawFront(Color32[] into)
        {
            for (int v = 0; v < h; v++)
                for (int u = 0; u < w; u++)
                {
                    int i = v * w + u;
                    // into needs w*h entries, and gone wood is drawn transparent.
                    if (_state[i] == Gone) { into[i] = default; continue; }
                    int open = Open(u, v);
                    into[i] = open > 0 && _state[i] != Crack && !_iron[i] ? Fibre(u, v, open, Ends(u, v)) : Front(u, v);
                }
        }

        /// Draws the back face as it is now, mirrored onto the front's pixels.
        public void DrawBack(Color32[] into)
        {
            for (int y = 0; y < bh; y++)
            {
                // into needs bw*bh entries. Each back row maps to a front row, with columns
                // mirrored.
                int v = Mathf.Min(h - 1, y * h / bh);
                for (int x = 0; x < bw; x++)
                {
                    int u = Mathf.Clamp(w - 1 - x * w / bw, 0, w - 1);
                    int at = y * bw + x, i = v * w + u;
                    var c = _back[at];
                    // Back pixels that are transparent or outside the shape are copied unchanged.
                    if (c.a == 0 || _empty[i]) { into[at] = c; continue; }
                    byte state = _state[i];
                    int open = Open(u, v);
                    if (state == Gone) into[at] = default;
                    else if (_boss[i] && Grey(c)) into[at] = Iron(c, u, v, -1);
                    else if (_rim[i] && Grey(c)) into[at] = Edge(c, u, v);
                    else into[at] = state == Crack ? _dark : open > 0 && !_iron[i] ? Fibre(u, v, open, Ends(u, v)) : c;
                }
            }
        }

        /// Draws the edge-on view: rows whose wood is gone are cleared from the middle outward,
        /// with pale fibre where the break runs.
        public void DrawSide(Color32[] into)
        {
            var whole = new bool[sh];
            for (int v = 0; v < sh; v++)
            {
                int source = Mathf.Min(h - 1, v * h / sh), left = 0;
                for (int u = 0; u < w; u++) if (Solid(u, source)) left++;
                // A row counts as whole when its source row never had wood, or when at least two
                // of its pixels are still solid.
                whole[v] = _sideWhole[source] == 0 || left >= 2;
            }
            // Rows are cleared from the middle outward. A row stays whole only if its neighbour
            // nearer the middle is whole, so one lost row clears everything beyond it at that end.
            // With sh 10, rows 6 to 9 each take the row above, rows 4 down to 0 the row below, and
            // row 5 keeps its own value.
            for (int v = sh / 2 + 1; v < sh; v++) whole[v] = whole[v] & whole[v - 1];
            for (int v = sh / 2 - 1; v >= 0; v--) whole[v] = whole[v] & whole[v + 1];
            int top = sh, bottom = -1;
            for (int v = 0; v < sh; v++)
                for (int u = 0; u < sw; u++)
                    if (_side[v * sw + u].a > 0) { top = Mathf.Min(top, v); bottom = Mathf.Max(bottom, v); }
            for (int v = 0; v < sh; v++)
            {
                // A whole row beside a cleared one shows fibre on its warm pixels.
                bool edge = whole[v] && (v > 0 && !whole[v - 1] || v < sh - 1 && !whole[v + 1]);
                // Within 2 rows of either end of the drawn side, grey shows as the edge finish.
                bool stopsShort = v - top <= 2 || bottom - v <= 2;
                // The first cleared row beside a whole one keeps every third warm pixel as a pale
                // splinter.
                bool gone = !whole[v] && (v > 0 && whole[v - 1] || v < sh - 1 && whole[v + 1]);
                for (int u = 0; u < sw; u++)
                {
                    int at = v * sw + u;
                    var scored = _side[at];
                    if (scored.a == 0) into[at] = scored;
                    else if (gone) into[at] = scored.r > scored.b + 20 && (u + v) % 3 == 0 ? _pale : default;
                    else if (!whole[v]) into[at] = default;
                    else if (edge && scored.r > scored.b + 20) into[at] = Fibre(u, v, 2, true);
                    else if (stopsShort && Grey(scored)) into[at] = EdgeOn(scored);
                    else into[at] = _edge == ShieldEdge.Uncovered && !Grey(scored) && scored.r <= scored.b + 20
                        ? Scaled(_wood, Mathf.Lerp(0.75f, 1.15f, Bright(scored))) : scored;
                }
            }
        }
    }
}

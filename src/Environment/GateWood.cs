using Net.Combat;
using Player;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// One gate's boards, holding what is missing out of them.
    ///
    /// ShieldWood is handed the face and the face turned round behind it, so the treatment that
    /// was made for a shield is the one a gate gets. Blows and shattering draw from a seeded
    /// scope, so every machine tears the same pieces away.
    /// </summary>
    public sealed class GateWood
    {
        public readonly int w;
        public readonly int h;

        readonly ShieldWood _wood;
        readonly Color32[] _shown;

        /// <summary>Bumped every time what is missing out of it changes, so a gate knows to paint again.</summary>
        public int Version { get; private set; }

        public float Left => _wood.Left;

        /// <summary>What the gate is painted from; the caller writes it to its texture and applies.</summary>
        public Color32[] Shown => _shown;

        public System.Collections.Generic.List<(Vector2 at, Color32 was)> Chips => _wood.Chips;
        public System.Collections.Generic.List<ShieldTorn> Pieces => _wood.Pieces;

        public GateWood(Color32[] face, int w, int h)
        {
            this.w = w;
            this.h = h;

            // The face turned round, for the back of the boards.
            var behind = new Color32[w * h];
            // Column x reads from w-1-x. With w = 4, column 0 takes face column 3.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    behind[y * w + x] = face[y * w + (w - 1 - x)];

            // The third picture is a single pixel with no edge. Random.value is unseeded outside
            // the scopes below.
            _wood = new ShieldWood(face, w, h, behind, w, h, new Color32[1], 1, 1, () => Random.value, ShieldEdge.None, null);
            _shown = new Color32[w * h];
            // Drawn once here, so Shown holds the whole face before any blow lands.
            _wood.DrawFront(_shown);
        }

        /// <summary>
        /// A blow on the gate. The seed is drawn where the strike is decided, so the piece it tears
        /// away is the same one everywhere.
        /// </summary>
        public void Struck(Vector2 at, Vector2 way, WoundKind kind, float strength, float share, int seed)
        {
            // The scope covers only the tear. Redrawing and the Version bump happen outside it.
            using (NetRandom.Scope(seed)) _wood.Struck(at, way, kind, strength, share);
            _wood.DrawFront(_shown);
            // Bumped after the redraw, so a gate seeing the new Version reads a finished Shown.
            Version++;
        }

        /// <summary>The gate coming down on itself, seeded like a blow.</summary>
        public void Shatter(int seed)
        {
            using (NetRandom.Scope(seed)) _wood.Shatter();
            _wood.DrawFront(_shown);
            Version++;
        }

        public float Open(Vector2 at, int radius) => _wood.Open(at, radius);

        /// <summary>The face of a bar of the given length, with its width handed back.</summary>
        public static Color32[] BarFace(int length, out int w)
        {
            // The plank is 12 columns wide, and w hands that width back.
            var plank = new[]
            {
                Fence.Edge, Fence.PlankSide, Fence.PlankSide, Fence.PlankSide, Fence.Plank, Fence.Plank,
                Fence.Plank, Fence.Plank, Fence.Plank, Fence.PlankTop, Fence.PlankTop, Fence.Edge,
            };
            w = plank.Length;
            var face = new Color32[w * length];
            for (int y = 0; y < length; y++)
            for (int x = 0; x < w; x++)
            {
                var colour = plank[x];
                // The first and last rows are edge colour, capping both ends of the bar.
                if (y == 0 || y == length - 1) colour = Fence.Edge;
                else if (x >= 5 && x <= 6 && Fence.Hash((uint)(y / 3 * 7 + 11)) % 4 == 0) colour = Fence.PlankPale;
                else if (x >= 2 && x <= 3 && Fence.Hash((uint)(y / 5 * 13 + 3)) % 5 == 0) colour = Fence.PlankDark;
                face[y * w + x] = colour;
            }
            return face;
        }

        /// <summary>
        /// A piece of a torn gate as the ground shows it. <paramref name="across"/> is how much of the
        /// plank's width there is left - a piece that came off in flakes is only part of what it was.
        /// </summary>
        public static Texture2D Picture(ShieldTorn torn, bool onItsSide, float across = 1f)
        {
            int w = torn.box.width;
            int h = torn.box.height;
            // Never less than one column. With w = 10 and across 0.3, cw is 3.
            int cw = Mathf.Max(1, Mathf.RoundToInt(w * across));

            int dw = onItsSide ? h : cw;
            int dh = onItsSide ? cw : h;
            var face = new Color32[dw * dh];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < cw; x++)
                {
                    // Each narrowed column samples the source at its centre. With w = 10 and cw =
                    // 4, x = 0 reads column 1 and x = 3 reads column 8. The Min keeps the index
                    // inside the row.
                    var px = torn.front[y * w + Mathf.Min(w - 1, Mathf.FloorToInt((x + 0.5f) * w / cw))];
                    // Lying on its side swaps rows for columns, so the width and height of the
                    // texture trade places.
                    if (onItsSide) face[x * dw + y] = px;
                    else face[y * dw + x] = px;
                }
            // A new texture on every call, marked DontSave, so whoever takes it must destroy it.
            var t = new Texture2D(dw, dh, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "Gate Piece";

            t.hideFlags = HideFlags.DontSave;
            t.SetPixels32(face);
            t.Apply(false);
            return t;
        }
    }
}

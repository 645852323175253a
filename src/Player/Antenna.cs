using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A droid's antenna, hung off a body part: the "Antenna" object holds the antenna sprite cut
    /// into four segments, each parented to the one below it and swaying on its own. Segments
    /// further from the root swing wider, are softer and lag more. The antenna is placed per
    /// facing and sorted just behind or just in front of the part and the head.
    /// </summary>
    public class Antenna : MonoBehaviour
    {
        private const int Pieces = 4;

        private static readonly float[] Swing = {8f, 14f, 20f, 26f};
        private static readonly float[] Stiff = {420f, 260f, 170f, 120f};
        private static readonly float[] Damp = {0.3f, 0.2f, 0.15f, 0.12f};
        private static readonly float[] Lag = {3f, 4.5f, 6f, 7.5f};
        private static readonly float[] Wind = {1.5f, 2.5f, 3.5f, 4.5f};

        private readonly SpriteRenderer[] _looks = new SpriteRenderer[Pieces];
        private readonly Vector3[] _at = new Vector3[Pieces];
        private readonly bool[] _behind = new bool[Pieces];
        private SpriteRenderer _part;
        private SpriteRenderer _face;
        private Character _body;
        private Sprite _cutFrom;
        private Dir _shown = (Dir)(-1);

        public static Antenna Make(Transform part)
        {
            var g = new GameObject("Antenna");
            g.transform.SetParent(part, false);
            return g.AddComponent<Antenna>();
        }

        /// <summary>
        /// Sets the antenna up from <paramref name="sprite"/>: <paramref name="at"/> says where the
        /// root sits for each facing, <paramref name="behind"/> whether the antenna is drawn behind
        /// the part and the head for that facing. The sprite is only cut again when it changes.
        /// </summary>
        public void Set(Sprite sprite, Vector3[] at, bool[] behind)
        {
            // at and behind are read by facing index in Place, so both need at least Pieces
            // entries, one per facing value that can be drawn.
            for (int d = 0; d < Pieces; d++)
            {
                _at[d] = at[d];
                _behind[d] = behind[d];
            }

            _part = transform.parent != null ? transform.parent.GetComponent<SpriteRenderer>() : null;
            _body = GetComponentInParent<Character>();

            var head = _body != null ? BodyKit.Find(_body.transform, "Head") : null;
            // When the antenna hangs off the head itself, there is no separate face, and sorting
            // goes by the part alone.
            _face = head != null && head != transform.parent ? head.GetComponent<SpriteRenderer>() : null;

            // Cutting destroys and rebuilds every node, so an unchanged sprite keeps its nodes and
            // their sway state.
            if (sprite != _cutFrom)
            {
                Cut(sprite);
            }

            // Clearing the shown facing forces Place to reapply position and order even when the
            // facing has not changed.
            _shown = (Dir)(-1);
            Place(Facing);
        }

        /// <summary>
        /// Cuts <paramref name="sprite"/> into horizontal strips from the bottom up: each strip gets
        /// its own swaying node, parented to the previous one and set on top of it.
        /// </summary>
        private void Cut(Sprite sprite)
        {
            _cutFrom = sprite;

            // The pieces from the last cut go first. With a null sprite the antenna stays empty.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                var old = transform.GetChild(i).gameObject;
                if (Application.isPlaying)
                {
                    Destroy(old);
                }
                else
                {
                    DestroyImmediate(old);
                }
            }

            if (sprite == null)
            {
                return;
            }

            var rect = sprite.rect;
            float ppu = sprite.pixelsPerUnit;
            var from = transform;
            float drop = 0f;

            for (int p = 0; p < Pieces; p++)
            {
                // Rounding can make a strip empty. Height 3 gives rows 0-1, 1-2, 2-2 and 2-3, so
                // piece 2 is skipped and piece 3 hangs off piece 1.
                int y0 = Mathf.RoundToInt(rect.height * p / Pieces);
                int y1 = Mathf.RoundToInt(rect.height * (p + 1) / Pieces);
                if (y1 <= y0)
                {
                    continue;
                }

                var node = new GameObject("Piece " + p);
                node.transform.SetParent(from, false);
                // Each node sits at the top of the strip below it, since cut pivots are
                // bottom-centre.
                node.transform.localPosition = new Vector3(0f, drop, 0f);

                var s = node.AddComponent<HairSway>();
                s.swing = Swing[p];
                s.spring = Stiff[p];
                s.damping = Damp[p];
                s.lag = Lag[p];
                s.wind = Wind[p];
                s.standing = true;
                // Sway runs only in play mode.
                s.enabled = Application.isPlaying;

                var cut = Sprite.Create(sprite.texture, new Rect(rect.x, rect.y + y0, rect.width, y1 - y0),
                    new Vector2(0.5f, 0f), ppu);
                cut.name = sprite.name + " " + p;

                var look = new GameObject("Look");
                look.transform.SetParent(node.transform, false);
                var piece = look.AddComponent<SpriteRenderer>();
                piece.sprite = cut;

                // The pieces share the part's sorting layer, so their sorting orders compare
                // against the part's and the head's.
                if (_part != null)
                {
                    piece.sortingLayerID = _part.sortingLayerID;
                    piece.sharedMaterial = _part.sharedMaterial;
                }

                _looks[p] = piece;
                from = node.transform;
                // This is the height of this strip in world units, such as 8 px at 32 ppu giving
                // 0.25.
                drop = (y1 - y0) / ppu;
            }
        }

        private Dir Facing => _body != null ? _body.DrawnDirection : Dir.Down;

        private void LateUpdate()
        {
            var d = Facing;
            if (d != _shown)
            {
                Place(d);
            }
        }

        private void Place(Dir d)
        {
            _shown = d;
            transform.localPosition = _at[(int)d];

            if (_part == null)
            {
                return;
            }

            // With the part at 5 and the head at 7, behind draws at 4 and in front at 8.
            int back = _face != null ? Mathf.Min(_part.sortingOrder, _face.sortingOrder) : _part.sortingOrder;
            int front = _face != null ? Mathf.Max(_part.sortingOrder, _face.sortingOrder) : _part.sortingOrder;
            int order = _behind[(int)d] ? back - 1 : front + 1;

            foreach (var look in _looks)
            {
                // Renderers destroyed by a later cut compare equal to null here and are skipped.
                if (look != null)
                {
                    look.sortingOrder = order;
                }
            }
        }
    }
}

using System.Collections.Generic;
using UnityEngine;
using Audio;
using Core;
using Player;
using WorldLight;
using Camera;

namespace Environment
{
    // Cuts a see-through hole in the sprites that stand in front of the local player, and in those under the
    // cursor, by swapping their material for one that draws the hole. The holes themselves are drawn by the
    // shader from the globals set here: where the player is, where the cursor is, and how far the trees
    // around the player, or riding, open the view.
    public class SeeThrough : MonoBehaviour
    {
        // How far from the player a sprite can stand and still hide them, how fast the hole opens, and the
        // slack kept around both when asking what is near.
        const float Reach = 2.1f, Opens = 2.5f, Margin = 3f;

        /// <summary>
        /// Every live piece, with piece.at its index here. Removal swaps the last piece into the
        /// freed slot, so order is not kept.
        /// </summary>
        static readonly List<Piece> Pieces = new List<Piece>();
        /// <summary>
        /// At most one piece per SpriteRenderer.
        /// </summary>
        static readonly Dictionary<SpriteRenderer, Piece> Index = new Dictionary<SpriteRenderer, Piece>();

        // What stands, bucketed by where it is, so a frame asks only about the cells near the player and the
        // cursor instead of every sprite.
        const float Cell = 8f;

        // A sprite whose box covers more cells than this keeps none and is asked about every frame instead.
        const int WideCells = 256;

        // Every piece is read again in turn, about one round in this many frames, and never more than this
        // many a frame.
        const int SweepRound = 20, SweepMost = 256;

        // A new piece is read again on its first frames, until it has settled where it stands.
        const int FreshFrames = 30;

        static readonly Dictionary<long, List<Piece>> Cells = new Dictionary<long, List<Piece>>();
        /// <summary>
        /// Kept separately so every holed piece is visited each frame and can get its material back
        /// once it no longer covers anything, even far from both the player and the cursor.
        /// </summary>
        static readonly List<Piece> HoledPieces = new List<Piece>();
        /// <summary>
        /// Visited every frame because they sit in no cell.
        /// </summary>
        static readonly List<Piece> Wide = new List<Piece>();
        static readonly List<Piece> Fresh = new List<Piece>();
        /// <summary>
        /// Rebuilt each frame; a piece enters once per frame, by its seenAt mark.
        /// </summary>
        static readonly List<Piece> Visit = new List<Piece>();
        /// <summary>
        /// One see-through material per plain material, shared by every sprite that used that plain
        /// one.
        /// </summary>
        static readonly Dictionary<Material, Material> Holed = new Dictionary<Material, Material>();

        static readonly int AtId = Shader.PropertyToID("_SeeThroughAt");
        static readonly int FeetId = Shader.PropertyToID("_SeeThroughFeet");
        static readonly int MouseId = Shader.PropertyToID("_SeeThroughMouse");
        static readonly int MouseTopId = Shader.PropertyToID("_SeeThroughMouseTop");
        static readonly int TreeId = Shader.PropertyToID("_TreeSee");
        static readonly int LookId = Shader.PropertyToID("_TreeLook");

        // The hole around the local player as the shaders were last given it, so Hides answers the same.
        static Vector2 _holeAt;
        static float _holeOpen;
        static float _holeFeet;

        // What is seen through under the cursor. Held where it last was, faded out where it is not.
        const float MouseReach = 1.4f, MouseTopKept = 0.9f, MouseOpens = 6f;
        static Vector2 _mouseAt;
        static float _mouseOpen;
        static float _mouseTop;

        // How far the trees around the player, and riding, widen the hole over the player and lean it toward
        // the camera.
        const float TreeReachOpen = 2.1f, TreeReachWood = 3.8f;
        const float TreeLeftOpen = 0.12f, TreeLeftWood = 0.03f;
        const float TreeBesideWood = 1.4f;
        const float TreeViewWood = 3.2f, TreeViewRiding = 3f;
        const float TreeLookRiding = 1f, TreeLookWood = 0.6f;
        static readonly List<WorldLight.HeightVolume> Crowns = new List<WorldLight.HeightVolume>();

        UnityEngine.Camera _view;

        static int _sweep;
        static int _visits;
        static int _added;

        Player.Character _rider;
        float _speed;
        float _wood;
        float _woodWant;
        float _nextWood;

        sealed class Piece
        {
            public SpriteRenderer drawn;

            // What it stands on: the transform whose height is its feet.
            public Transform stands;

            public float tall;

            // Holed for the player only while the player stands low.
            public bool fromGround;

            // Holes only while this allows it.
            public System.Func<bool> only;

            // The sprite's material as it came, kept so it can be put back.
            public Material plain;

            public bool holed;
            public float left, right, low, top;
            /// <summary>
            /// spread runs 0 to 15 and staggers the re-reads, so pieces added together are not all
            /// read again on the same frame.
            /// </summary>
            public int bornAt, spread;
            public int readAt = -1000;
            /// <summary>
            /// -1 once dropped; Drop returns early on it.
            /// </summary>
            public int at = -1;
            /// <summary>
            /// Index in HoledPieces while holed, -1 otherwise.
            /// </summary>
            public int holedAt = -1;

            // The visit a gathering last collected this one in, so a collect comes once however many cells the
            // sprite is seen in.
            public int seenAt = -1;

            /// <summary>
            /// x0 = 0 with x1 = -1 is an empty range, so a piece not yet bucketed unbuckets
            /// nothing.
            /// </summary>
            public int x0, y0, x1 = -1, y1 = -1;
            public bool wide;
        }

        // Whether a point on screen, standing on the given ground, is inside the hole under the cursor or the
        // one around the player.
        public static bool Hides(Vector2 screen, Vector2 ground)
        {
            // The cursor hole counts from half open, and only for points standing lower than the
            // spot and drawn below the top it was held under.
            if (_mouseOpen >= 0.5f && ground.y < _mouseAt.y - 0.02f && screen.y < _mouseTop)
            {
                if ((screen - _mouseAt).sqrMagnitude < MouseReach * MouseReach)
                {
                    return true;
                }
            }

            // The player hole also counts from half open, and only for what stands at least 0.02
            // below the player's feet.
            if (_holeOpen < 0.5f || ground.y >= _holeFeet - 0.02f)
            {
                return false;
            }

            return (screen - _holeAt).sqrMagnitude < Reach * Reach;
        }

        [RuntimeInitializeOnLoadMethod]
        static void Begin()
        {
            // One instance at most, and none without a display.
            if (Headless.Active || _instance != null)
            {
                return;
            }

            var go = new GameObject("See Through");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<SeeThrough>();
        }

        // The hole's shader is loaded while a level warms up, rather than the first time a sprite is holed.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            // Removing first keeps Warm subscribed once, however often this runs.
            SoundSets.LevelWarm -= Warm;
            SoundSets.LevelWarm += Warm;
        }

        static void Warm()
        {
            if (_shader == null)
            {
                _shader = Resources.Load<Shader>("SeeThroughSprite");
            }
        }

        // Something the player can hide behind, as tall as given over where it stands.
        public static void Add(SpriteRenderer drawn, float tall, Transform stands = null, bool fromGround = false, System.Func<bool> only = null)
        {
            // Outside play mode nothing is kept.
            if (!Application.isPlaying || drawn == null || Headless.Active)
            {
                return;
            }

            // A sprite added again is kept as it was, unless what it stood on is gone.
            if (Index.TryGetValue(drawn, out Piece present))
            {
                // The new tall, stand and only are ignored for a sprite already kept.
                if (present.stands != null)
                {
                    return;
                }

                Drop(present);
            }

            var piece = new Piece
            {
                drawn = drawn, stands = stands != null ? stands : drawn.transform, tall = tall,
                fromGround = fromGround, only = only, at = Pieces.Count, bornAt = Time.frameCount,
                spread = _added++ & 15
            };
            Pieces.Add(piece);
            Index[drawn] = piece;
            Fresh.Add(piece);
        }

        // The object holding this SpriteRenderer goes away, or stops being what it is.
        public static void Remove(SpriteRenderer drawn)
        {
            // A destroyed SpriteRenderer compares equal to null under Unity's ==. The reference
            // test lets its entry still be found and dropped.
            if (!ReferenceEquals(drawn, null) && Index.TryGetValue(drawn, out Piece piece))
            {
                Drop(piece);
            }
        }

        // Put back the sprite's own material and drop it from the holed ones.
        static void Plain(Piece piece)
        {
            // The material is written back only while holed and only to a sprite still alive; the
            // bookkeeping below runs either way.
            if (piece.holed && piece.drawn != null)
            {
                piece.drawn.sharedMaterial = piece.plain;
            }

            piece.holed = false;

            if (piece.holedAt >= 0)
            {
                // Swap-remove, which also holds when the piece is the last one.
                var last = HoledPieces[HoledPieces.Count - 1];
                HoledPieces[piece.holedAt] = last;
                last.holedAt = piece.holedAt;
                HoledPieces.RemoveAt(HoledPieces.Count - 1);
                piece.holedAt = -1;
            }
        }

        static void Drop(Piece piece)
        {
            if (piece.at < 0)
            {
                return;
            }

            Plain(piece);

            // The entry is removed only if it still belongs to this piece.
            if (Index.TryGetValue(piece.drawn, out Piece owner) && owner == piece)
            {
                Index.Remove(piece.drawn);
            }

            // Swap-remove. The piece moved in takes this slot, which Sweep relies on.
            var last = Pieces[Pieces.Count - 1];
            Pieces[piece.at] = last;
            last.at = piece.at;
            Pieces.RemoveAt(Pieces.Count - 1);
            piece.at = -1;

            Unbucket(piece);
            if (piece.wide)
            {
                Wide.Remove(piece);
                piece.wide = false;
            }
        }

        static long Key(int x, int y)
        {
            // x fills the high 32 bits, and y goes in as unsigned so a negative y cannot spill
            // into them: (1, -1) gives 0x00000001_FFFFFFFF.
            return ((long)x << 32) | (uint)y;
        }

        // Where a piece stands: the drawn bounds across, and from its feet up to as tall as it stands or as
        // high as it is drawn.
        static void Read(Piece piece, int frame)
        {
            Vector3 at = piece.stands.position;
            Bounds b = piece.drawn.bounds;

            piece.left = b.min.x;
            piece.right = b.max.x;
            // Feet at y 2, tall 3, drawn from 1.5 to 4: low 1.5, top 5.
            piece.low = Mathf.Min(at.y, b.min.y);
            piece.top = Mathf.Max(at.y + piece.tall, b.max.y);
            piece.readAt = frame;
            Bucket(piece);
        }

        // Keeps a piece in every cell its box covers, or among the wide ones when it covers too many or its
        // box cannot be measured.
        static void Bucket(Piece piece)
        {
            float left = piece.left / Cell, right = piece.right / Cell, low = piece.low / Cell, top = piece.top / Cell;
            // These comparisons all fail on NaN, so a NaN box, an inverted box or one beyond a
            // million cells goes to the wide ones.
            bool spans = !(left > -1e6f && right < 1e6f && low > -1e6f && top < 1e6f && left <= right && low <= top);
            int x0 = 0, x1 = -1, y0 = 0, y1 = -1;
            if (!spans)
            {
                x0 = Mathf.FloorToInt(left); x1 = Mathf.FloorToInt(right);
                y0 = Mathf.FloorToInt(low); y1 = Mathf.FloorToInt(top);
                // Multiplied as long so a large span cannot overflow. A 130-unit square from the
                // origin covers 17 by 17, 289 cells, and goes wide.
                spans = (long)(x1 - x0 + 1) * (y1 - y0 + 1) > WideCells;
            }

            if (spans)
            {
                if (piece.wide)
                {
                    return;
                }

                Unbucket(piece);
                piece.wide = true;
                Wide.Add(piece);
                return;
            }

            // A wide piece keeps no cells, so leaving Wide is all it needs before it is bucketed
            // below.
            if (piece.wide)
            {
                Wide.Remove(piece);
                piece.wide = false;
            }
            else if (x0 == piece.x0 && x1 == piece.x1 && y0 == piece.y0 && y1 == piece.y1)
            {
                return;
            }
            else
            {
                Unbucket(piece);
            }

            for (int x = x0; x <= x1; x++)
            {
                for (int y = y0; y <= y1; y++)
                {
                    long key = Key(x, y);
                    if (!Cells.TryGetValue(key, out List<Piece> list))
                    {
                        list = SpareCells.Count > 0 ? SpareCells.Pop() : new List<Piece>();
                        Cells[key] = list;
                    }

                    list.Add(piece);
                }
            }

            piece.x0 = x0; piece.x1 = x1; piece.y0 = y0; piece.y1 = y1;
        }

        // An emptied cell's list is kept for reuse instead of being made anew.
        static readonly Stack<List<Piece>> SpareCells = new Stack<List<Piece>>();

        static void Unbucket(Piece piece)
        {
            for (int x = piece.x0; x <= piece.x1; x++)
            {
                for (int y = piece.y0; y <= piece.y1; y++)
                {
                    long key = Key(x, y);
                    if (!Cells.TryGetValue(key, out List<Piece> list))
                    {
                        continue;
                    }

                    // The cell lists are unordered, so the piece is swapped with the last one.
                    int i = list.IndexOf(piece);
                    if (i >= 0)
                    {
                        list[i] = list[list.Count - 1];
                        list.RemoveAt(list.Count - 1);

                        // An empty cell is removed so the lookups skip it.
                        if (list.Count <= 0)
                        {
                            Cells.Remove(key);
                            SpareCells.Push(list);
                        }
                    }
                }
            }

            piece.x0 = 0; piece.x1 = -1; piece.y0 = 0; piece.y1 = -1;
        }

        // Reads a share of all pieces each frame, so every piece is read again every few frames, and drops
        // those whose sprite or stand is gone.
        static void Sweep(int frame)
        {
            // Ceiling of a twentieth, capped. With 1000 pieces 50 are read a frame, a round in 20
            // frames. With 10000 it is 256 a frame, a round in about 40.
            int dig = Mathf.Min(SweepMost, (Pieces.Count + SweepRound - 1) / SweepRound);
            for (int read = 0; read < dig && Pieces.Count > 0; read++)
            {
                if (_sweep >= Pieces.Count)
                {
                    _sweep = 0;
                }

                Piece stands = Pieces[_sweep];
                if (stands.drawn == null || stands.stands == null)
                {
                    Drop(stands);
                    // Drop moved the last piece into this slot, so _sweep stays and that piece is
                    // read next.
                    continue;
                }

                Read(stands, frame);
                _sweep++;
            }
        }

        // Reads new pieces again on their first frames, on the powers of two and on the last of them, so
        // where they stand is right once what made them has settled.
        static void Settle(int frame)
        {
            // Walked backwards so the piece swapped in from the end has already been looked at.
            for (int read = Fresh.Count - 1; read >= 0; read--)
            {
                Piece stands = Fresh[read];
                int age = frame - stands.bornAt;
                bool done = stands.at < 0 || age >= FreshFrames;
                // Reads at ages 0, 1, 2, 4, 8, 16 and 29. Age 0 is the frame it was added, before
                // which it sits in no cell.
                if (!done && (age < 3 || (age & (age - 1)) == 0 || age == FreshFrames - 1))
                {
                    if (stands.drawn == null || stands.stands == null)
                    {
                        Drop(stands);
                        done = true;
                    }
                    else
                    {
                        Read(stands, frame);
                    }
                }

                if (done)
                {
                    Fresh[read] = Fresh[Fresh.Count - 1];
                    Fresh.RemoveAt(Fresh.Count - 1);
                }
            }
        }

        // Adds to this frame's visit whatever is not in it yet.
        static void Gather(List<Piece> pieces)
        {
            for (int i = 0; i < pieces.Count; i++)
            {
                Piece piece = pieces[i];
                // _visits rises each frame, so marks from earlier frames never match and need no
                // clearing.
                if (piece.seenAt == _visits)
                {
                    continue;
                }

                piece.seenAt = _visits;
                Visit.Add(piece);
            }
        }

        // The see-through material for a default sprite material, made once for each; none for any other
        // shader, or while the see-through shader cannot be loaded.
        static Material WithHole(Material plain)
        {
            if (plain == null || plain.shader == null)
            {
                return null;
            }

            // A cached material that was destroyed is made again.
            if (Holed.TryGetValue(plain, out Material made) && made != null)
            {
                return made;
            }

            string was = plain.shader.name;
            // Any other shader gets no hole, and its sprite stays plain.
            if (!was.Contains("Sprite-Lit-Default") && !was.Contains("Sprites/Default"))
            {
                return null;
            }

            // Loaded here if no level warm-up has loaded it yet.
            if (_shader == null)
            {
                _shader = Resources.Load<Shader>("SeeThroughSprite");
            }

            if (_shader == null)
            {
                return null;
            }

            made = new Material(_shader) { name = "See Through Sprite" };
            Holed[plain] = made;
            return made;
        }

        static Shader _shader;
        static SeeThrough _instance;
        float _open;

        // Where the cursor points, if it is over solid ground, below the top of what stands there, and the
        // player could be seen from it. Nothing while aiming with a stick, or without a camera.
        bool MouseSpot(Player.PlayerMovement player, Vector2 feet, out Vector2 spot, out float top)
        {
            spot = default;
            top = 0f;
            if (player == null || player.StickAim)
            {
                return false;
            }

            if (_view == null)
            {
                _view = UnityEngine.Camera.main;
            }

            if (_view == null)
            {
                return false;
            }

            spot = _view.ScreenToWorldPoint(Input.mousePosition);
            if (!HeightVolume.SolidUnder(spot, out Vector2 ground, out HeightVolume volume) || volume == null)
            {
                return false;
            }

            // A negative cutHeight leaves the height uncapped.
            float height = volume.TopAt(volume.transform.InverseTransformPoint(ground));
            if (volume.cutHeight >= 0f)
            {
                height = Mathf.Min(height, volume.cutHeight);
            }

            // Ground at 4 with a height of 3 puts the top at 6.1. A cursor at 6.5 is over the
            // crown and opens nothing.
            top = ground.y + height - MouseTopKept;
            if (spot.y >= top)
            {
                return false;
            }

            return Stealth.Open(feet, Stealth.EyeHeight(_rider), spot, 0.3f);
        }

        void LateUpdate()
        {
            Player.PlayerMovement player = Player.PlayerMovement.Local;
            bool beside = false;

            Vector2 base_ = Vector2.zero;
            int now = Time.frameCount;
            if (player != null)
            {
                base_ = new Vector2(player.transform.position.x, player.GroundY);
            }

            float standing = player != null ? player.standingHeight : 0f;
            Vector2 eyes = base_ + Vector2.up * (0.8f + standing);

            // The character of the local player, found again when the player changes.
            if (player != null && (_rider == null || _rider.gameObject != player.gameObject))
            {
                _rider = player.GetComponent<Player.Character>();
            }

            bool hasMouse = MouseSpot(player, base_, out Vector2 spotAt, out float spotTop);
            if (hasMouse)
            {
                // Kept only when found, so a fading hole stays where it last was.
                _mouseAt = spotAt;
                _mouseTop = spotTop;
            }

            // Opens or closes fully in a sixth of a second.
            _mouseOpen = Mathf.MoveTowards(_mouseOpen, hasMouse ? 1f : 0f, MouseOpens * Time.deltaTime);

            bool held = hasMouse || _mouseOpen > 0f;

            // Boxes are brought up to date before they are gathered.
            Settle(now);
            Sweep(now);

            // One collection, from everything that can be near the player and everything that can be near
            // what the cursor is held on, so a piece both overlap is visited once.
            Visit.Clear();
            _visits++;
            if (player != null)
            {
                // This window matches the far test below. A piece that is not far has a box
                // reaching into it, so it sits in one of these cells. The 0.01 covers the strict
                // comparisons.
                float nearX = base_.x - Reach - Margin - 0.01f, farX = base_.x + Reach + Margin + 0.01f;
                float nearY = eyes.y - Reach * 1.3f - Margin, farY = base_.y + Reach * 1.3f + Margin;
                // With a tall enough stand the two bounds cross; swapped so the cells are still
                // walked.
                if (nearY > farY) { float swap = nearY; nearY = farY; farY = swap; }
                nearY -= 0.01f; farY += 0.01f;
                // A non-finite or huge position skips the grid.
                if (nearX > -1e6f && farX < 1e6f && nearY > -1e6f && farY < 1e6f)
                {
                    int last = Mathf.FloorToInt(farX / Cell), lasty = Mathf.FloorToInt(farY / Cell);
                    for (int x = Mathf.FloorToInt(nearX / Cell); x <= last; x++)
                    {
                        for (int y = Mathf.FloorToInt(nearY / Cell); y <= lasty; y++)
                        {
                            if (Cells.TryGetValue(Key(x, y), out List<Piece> list))
                            {
                                Gather(list);
                            }
                        }
                    }
                }
            }

            if (held)
            {
                // This window matches the near test below.
                int lastX = Mathf.FloorToInt((_mouseAt.x + MouseReach + Margin) / Cell);
                int lastY = Mathf.FloorToInt((_mouseAt.y + MouseReach + Margin) / Cell);
                for (int x = Mathf.FloorToInt((_mouseAt.x - MouseReach - Margin) / Cell); x <= lastX; x++)
                {
                    for (int y = Mathf.FloorToInt((_mouseAt.y - MouseReach - Margin) / Cell); y <= lastY; y++)
                    {
                        if (Cells.TryGetValue(Key(x, y), out List<Piece> list))
                        {
                            Gather(list);
                        }
                    }
                }
            }

            Gather(HoledPieces);
            Gather(Wide);

            for (int i = 0; i < Visit.Count; i++)
            {
                Piece stands = Visit[i];
                // Dropped earlier in this visit.
                if (stands.at < 0)
                {
                    continue;
                }

                if (stands.drawn == null || stands.stands == null)
                {
                    Drop(stands);
                    continue;
                }

                bool covers = false;
                // A piece not read for a while is read again before it is asked about.
                if (now - stands.readAt > 15 + stands.spread)
                {
                    Read(stands, now);
                }

                bool far = base_.x < stands.left - Reach - Margin || base_.x > stands.right + Reach + Margin
                    || base_.y < stands.low - Reach * 1.3f - Margin || eyes.y > stands.top + Reach * 1.3f + Margin;
                bool near = held && _mouseAt.x > stands.left - MouseReach - Margin && _mouseAt.x < stands.right + MouseReach + Margin
                    && _mouseAt.y > stands.low - MouseReach - Margin && _mouseAt.y < stands.top + MouseReach + Margin;
                // A holed piece is looked at even when far, so it can be made plain.
                if (!far || near || stands.holed)
                {
                    if (player != null && !far)
                    {
                        // Pieces held from the ground hide the player only while the player stands
                        // at most 0.3 high.
                        if (!stands.fromGround || standing <= 0.3f)
                        {
                            if (stands.only == null || stands.only())
                            {
                                Vector3 at = stands.stands.position;
                                Bounds b = stands.drawn.bounds;
                                // Horizontal gap from the player to the drawn box, zero inside it.
                                // A box from 1 to 3 with the player at 4 gives 1.
                                float across = Mathf.Max(0f, Mathf.Max(b.min.x - base_.x, base_.x - b.max.x));
                                // The piece must stand at least 0.02 below the player's feet, and
                                // its height must reach within 2.73 of the eyes.
                                covers = across < Reach + 0.6f && at.y < base_.y - 0.02f && at.y < eyes.y + Reach * 1.3f
                                    && Mathf.Max(at.y + stands.tall, b.max.y) > eyes.y - Reach * 1.3f;
                                // Only a piece this close across, and reaching more than 0.35 over
                                // the player's head, opens the player hole.
                                if (covers && across < 0.45f && Mathf.Max(at.y + stands.tall, b.max.y) > base_.y + standing + 0.35f)
                                {
                                    beside = true;
                                }
                            }
                        }
                    }

                    if (!covers && near)
                    {
                        if (stands.only == null || stands.only())
                        {
                            // Standing in front of the spot under the cursor, with its box reaching it.
                            Bounds b = stands.drawn.bounds;
                            covers = stands.stands.position.y < _mouseAt.y - 0.02f && b.min.x < _mouseAt.x + MouseReach
                                && b.max.x > _mouseAt.x - MouseReach && b.min.y < _mouseAt.y + MouseReach && b.max.y > _mouseAt.y - MouseReach;
                        }
                    }

                    // Materials are swapped only when the state changes.
                    if (covers != stands.holed)
                    {
                        if (!covers)
                        {
                            Plain(stands);
                        }
                        else
                        {
                            // Without a see-through material the piece stays plain and is tried
                            // again while it covers.
                            Material withHole = WithHole(stands.drawn.sharedMaterial);
                            if (withHole != null)
                            {
                                stands.plain = stands.drawn.sharedMaterial;
                                stands.drawn.sharedMaterial = withHole;
                                stands.holed = true;
                                if (stands.holedAt < 0)
                                {
                                    stands.holedAt = HoledPieces.Count;
                                    HoledPieces.Add(stands);
                                }
                            }
                        }
                    }
                }
            }

            // Opens fully in 0.4 s.
            _open = Mathf.MoveTowards(_open, beside ? 1f : 0f, Opens * Time.deltaTime);
            Shader.SetGlobalVector(AtId, new Vector4(eyes.x, eyes.y, player != null ? Reach : 0f, _open));

            _holeAt = eyes;
            // Without a player, Hides sees the hole closed.
            _holeOpen = player != null ? _open : 0f;
            _holeFeet = base_.y;
            Shader.SetGlobalVector(MouseId, new Vector4(_mouseAt.x, _mouseAt.y, MouseReach, _mouseOpen));
            Shader.SetGlobalFloat(MouseTopId, _mouseTop);

            Shader.SetGlobalFloat(FeetId, base_.y);

            // A few times a second, count the tree crowns around the player: the more of them, the wider the
            // view under them is opened.
            if (player != null && Time.unscaledTime >= _nextWood)
            {
                // Unscaled time, so the count keeps running whatever the time scale.
                _nextWood = Time.unscaledTime + 0.25f;
                HeightVolume.Near(base_, 8f, Crowns);
                int under = 0;
                foreach (HeightVolume roof in Crowns)
                {
                    // Only volumes ignored by hits and raised off the ground count as crowns.
                    if (roof != null && roof.ignoredByHits && roof.baseHeight > 0f)
                    {
                        under++;
                    }
                }

                // Two crowns or fewer give 0, seven give 0.5, twelve or more give 1.
                _woodWant = Mathf.Clamp01((under - 2) / 10f);
            }
            // Full in 1.25 s.
            _wood = Mathf.MoveTowards(_wood, _woodWant, Time.deltaTime * 0.8f);

            // Riding opens it as well, by the share of the ride's speed.
            float riding = _rider != null && _rider.Riding != null && _rider.Riding.Busy ? _rider.Riding.SpeedShare : 0f;
            // Full in about 0.83 s.
            _speed = Mathf.MoveTowards(_speed, riding, Time.deltaTime * 1.2f);

            // And leans it toward the camera.
            Vector2 look = Vector2.zero;
            CameraMovement camera = CameraMovement.Active;
            if (player != null && camera != null)
            {
                look = (Vector2)camera.transform.position - eyes;
                // At most 7 units, scaled by the larger of the wood and riding shares.
                look = Vector2.ClampMagnitude(look, 7f) * Mathf.Max(_wood * TreeLookWood, _speed * TreeLookRiding);
            }

            // With both full this reaches 6.2.
            float treeView = TreeViewWood * _wood + TreeViewRiding * _speed;
            var tree = new Vector4(
                Mathf.Lerp(TreeReachOpen, TreeReachWood, Mathf.Max(_wood, _speed)),
                Mathf.Lerp(TreeLeftOpen, TreeLeftWood, Mathf.Max(_wood, _speed)),
                TreeBesideWood * _wood, treeView);
            Shader.SetGlobalVector(TreeId, tree);
            Shader.SetGlobalVector(LookId, new Vector4(look.x, look.y, 0f, 0f));

            // Without a player the viewer is default.
            TreeFade.Viewer viewer = player != null
                ? new TreeFade.Viewer(eyes.x, base_.y, look.x, look.y, tree.x, tree.y, tree.z, tree.w)
                : default;
            FadeStumps.Follow(in viewer);
        }
    }
}

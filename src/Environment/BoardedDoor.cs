using System.Collections;
using System.Collections.Generic;
using Core;
using static Core.Enums;
using UnityEngine;
using UnityEngine.Rendering;
using Dialogue;
using Player;
using Interaction;

namespace Environment
{
    /// <summary>
    /// A door barred with boards. It holds its <see cref="SwingingGate"/> leaves shut while any board is left.
    /// Each board carries a <see cref="Breakable"/>, so blows can break it, and the player can prise the boards
    /// off one at a time from the outside. A sealed door cannot be opened; interacting with it plays its
    /// dialogue instead.
    ///
    /// Built in code rather than authored: the door's width decides how many boards it gets.
    /// </summary>
    public class BoardedDoor : MonoBehaviour, IInteractable
    {
        /// <summary>One pixel in world units.</summary>
        private const float Pixel = 1f / 32f;

        /// <summary>How many pixels thick a plank is.</summary>
        private const int Thick = 5;

        /// <summary>How many pixels a plank reaches past each end of the doorway.</summary>
        private const int Overhang = 4;

        /// <summary>How far the planks stand out from the wall.</summary>
        private const float Off = 2.5f * Pixel;

        /// <summary>The health of each plank on a door that is not sealed.</summary>
        private const float PlankHealth = 45f;

        private readonly List<Plank> _planks = new List<Plank>();
        private readonly List<SwingingGate> _leaves = new List<SwingingGate>();

        private static readonly Color32 Wood = new Color32(0x74, 0x56, 0x3A, 0xFF);
        private static readonly Color32 WoodLight = new Color32(0x8A, 0x68, 0x46, 0xFF);
        private static readonly Color32 WoodDark = new Color32(0x58, 0x40, 0x2B, 0xFF);
        private static readonly Color32 Nail = new Color32(0x34, 0x32, 0x31, 0xFF);
        private static readonly Color32 NailLit = new Color32(0x84, 0x80, 0x7A, 0xFF);

        private EdgeCollider2D _across;
        private Vector2 _a, _b, _out;
        private float _lift, _sortAt, _standsAt, _next;
        private string _layer;
        private int _off;
        private System.Action<int> _changed;
        private System.Action _cleared;
        private bool _sealed;
        private bool _talking;
        private DialogueScript _dialogue;
        private string _node;

        public bool Interactable { get; set; } = true;

        /// <summary>How many boards a door of this width wears.</summary>
        public static int Count(float wide) => wide > 1.6f ? 4 : 3;

        /// <summary>How many boards are still on.</summary>
        public int Left
        {
            get { int n = 0; foreach (Plank p in _planks) if (!p.off) n++; return n; }
        }

        /// <summary>
        /// Boards a door across the gap between two endpoints and hangs its colliders there.
        ///
        /// <paramref name="leaves"/> are the leaves it holds shut; the first of them gives the height, sorting
        /// layer and sort line the boards use. <paramref name="tall"/> decides how high the boards stand, and
        /// <paramref name="off"/> marks, one bit per board, the boards already taken off.
        /// A door with no <paramref name="dialogue"/> still bars; it just has nothing to say.
        /// </summary>
        public static BoardedDoor Make(Transform parent, Vector2 a, Vector2 b, Vector2 outward, int tall,
                                       List<SwingingGate> leaves, int seed, int off, bool sealedOn,
                                       DialogueScript dialogue, string node,
                                       System.Action<int> changed, System.Action cleared)
        {
            var go = new GameObject("Door Boards") { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(parent, false);
            go.transform.position = (a + b) * 0.5f;

            var door = go.AddComponent<BoardedDoor>();
            door._a = a;
            door._b = b;
            door._out = outward.sqrMagnitude > 1e-6f ? outward.normalized : Vector2.down;
            door._off = off;
            door._changed = changed;
            door._cleared = cleared;
            door._sealed = sealedOn;
            door._dialogue = dialogue;
            door._node = node;
            door._leaves.AddRange(leaves);

            // The first leaf's height and sort line are the wall the boards stand in.
            SwingingGate g = leaves.Count > 0 ? leaves[0] : null;
            door._lift = g != null ? g.lift : 0f;
            door._layer = g != null ? g.layer : "Default";
            // Infinity means there is no sort line to hold the boards down to.
            door._sortAt = g != null ? g.sortAt : float.PositiveInfinity;
            door._standsAt = g != null ? g.StandsAt : 0f;

            // The interaction range, pushed out along the way the door faces.
            var trigger = go.AddComponent<CircleCollider2D>();
            trigger.isTrigger = true;
            trigger.offset = door._out * 0.4f;
            // The radius is half the doorway's width, and never less than 0.5.
            trigger.radius = Mathf.Max(0.5f, Vector2.Distance(a, b) * 0.5f);

            // What the player cannot pass while any board is on.
            door._across = go.AddComponent<EdgeCollider2D>();
            // Edge points are local to the object, which sits at the doorway's midpoint.
            door._across.points = new[] { a - (Vector2)go.transform.position, b - (Vector2)go.transform.position };

            door.Nailed(tall, seed);
            // Hold must follow Nailed, because Left counts the planks it built.
            door.Hold();
            return door;
        }

        private void Nailed(int tall, int seed)
        {
            var rng = new System.Random(seed);
            Vector2 along = (_b - _a).normalized;
            int n = Count(Vector2.Distance(_a, _b));
            Vector2 padded = _out * Off;

            for (int i = 0; i < n; i++)
            {
                // The boards spread evenly from 0.2 to 0.8 of the height, each jittered by up to
                // 0.04. Four boards sit at 0.2, 0.4, 0.6 and 0.8. Count never returns below 3, so
                // n - 1 is never zero.
                float t = Mathf.Lerp(0.2f, 0.8f, i / (float)(n - 1)) + (float)(rng.NextDouble() - 0.5) * 0.08f;
                // tall is in pixels, so tall 64 at t 0.5 stands the board 1 world unit up.
                float up = tall * t * Pixel;
                // The ends differ by -4 to 4 pixels, split evenly above and below the board's
                // height.
                float drop = (rng.Next(0, 9) - 4) * Pixel;
                var plank = new Plank
                {
                    // Reaching past each end of the doorway, stood off the wall, with its two ends tilted
                    // up to four pixels apart.
                    from = _a - along * 4f * Pixel + padded,
                    to = _b + along * 4f * Pixel + padded,
                    upFrom = up - drop * 0.5f,
                    upTo = up + drop * 0.5f,
                    seed = rng.Next(),
                    off = (_off & (1 << i)) != 0,
                };
                _planks.Add(plank);
                // A board that starts off gets no sprite and no body. It still keeps its slot, so
                // its index matches its bit.
                if (!plank.off) Drawn(plank, i);
            }
        }

        /// <summary>Builds one board: its sorted stand and sprite (skipped headless), the loose picture it
        /// leaves behind when it comes off, and the trigger body with the <see cref="Breakable"/> on it.</summary>
        private void Drawn(Plank plank, int index)
        {
            Vector2 s = plank.from + Vector2.up * plank.upFrom;
            Vector2 e = plank.to + Vector2.up * plank.upTo;
            Vector2 mid = (plank.from + plank.to) * 0.5f;

            // The visual only, skipped headless - the collider below is the part that matters.
            if (!Headless.Active)
            {
                // Stepped in whole pixels along whichever axis is longer.
                int across = Mathf.RoundToInt((e.x - s.x) / Pixel);
                int drop = Mathf.RoundToInt((e.y - s.y) / Pixel);
                bool horizontal = Mathf.Abs(across) >= Mathf.Abs(drop);
                int span = Mathf.Max(1, horizontal ? Mathf.Abs(across) : Mathf.Abs(drop));

                // The extent over every step, not just the two ends, so no row of the board is clipped.
                int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
                // This first pass only measures, so that the array below is sized to fit every
                // pixel written in the second pass.
                for (int k = 0; k <= span; k++)
                {
                    int x = Mathf.RoundToInt(across * (k / (float)span));
                    int y = Mathf.RoundToInt(drop * (k / (float)span));
                    x0 = Mathf.Min(x0, horizontal ? x : x - Thick / 2);
                    x1 = Mathf.Max(x1, horizontal ? x : x - Thick / 2 + Thick - 1);
                    y0 = Mathf.Min(y0, y);
                    y1 = Mathf.Max(y1, horizontal ? y + Thick - 1 : y);
                }
                int w = x1 - x0 + 1, h = y1 - y0 + 1;

                var px = new Color32[w * h];
                for (int k = 0; k <= span; k++)
                {
                    int x = Mathf.RoundToInt(across * (k / (float)span));
                    int y = Mathf.RoundToInt(drop * (k / (float)span));
                    for (int r = 0; r < Thick; r++)
                    {
                        // A board stepped vertically is drawn Thick wide, centred on the step: 2
                        // pixels left and 2 right.
                        int cx = horizontal ? x - x0 : x - Thick / 2 + r - x0;
                        int cy = horizontal ? y + r - y0 : y - y0;
                        px[cy * w + cx] = Colour(k, span, r, plank.seed);
                    }
                }

                // The pivot is the board's starting end.
                var pic = Made(w, h, px);
                Sprite sp = Sprite.Create(pic, new Rect(0, 0, w, h),
                    new Vector2((-x0 + 0.5f) / w, -y0 / (float)h), 32f);
                sp.hideFlags = HideFlags.DontSave;

                var stand = new GameObject("Board " + index) { hideFlags = HideFlags.DontSave };
                stand.transform.SetParent(transform, false);
                stand.AddComponent<SortingGroup>().sortingLayerName = _layer;

                var look = new GameObject("Look") { hideFlags = HideFlags.DontSave };
                look.transform.SetParent(stand.transform, false);
                var view = look.AddComponent<SpriteRenderer>();
                view.sortingLayerName = _layer;
                view.sortingOrder = 1;
                view.maskInteraction = SpriteMaskInteraction.VisibleOutsideMask;
                view.sprite = sp;

                // Sorted at the board's middle, held down to the leaf's sort line on a door facing down.
                float standY = float.IsPositiveInfinity(_sortAt) || _out.y >= 0f ? mid.y : Mathf.Min(mid.y, _sortAt);
                stand.transform.position = new Vector3(mid.x, standY - 0.001f, 0f);
                look.transform.position = new Vector3(s.x, s.y + _lift, 0f);

                plank.stand = stand.transform;
                plank.look = view;
                plank.picture = Loose(span, plank.seed);
            }

            var body = new GameObject("Board Wood") { hideFlags = HideFlags.DontSave };
            body.transform.SetParent(transform, false);
            // The body sits at the world origin, so the collider path below can use world
            // positions directly.
            body.transform.position = Vector3.zero;

            var wood = body.AddComponent<PolygonCollider2D>();
            wood.isTrigger = true;
            Vector2 lift = Vector2.up * _lift;
            Vector2 drawn = Vector2.up * (Pixel * Thick);
            // This is the same quad the sprite covers: from the board's line up one thickness,
            // raised by the leaf's height.
            wood.SetPath(0, new[] { s + lift, e + lift, e + lift + drawn, s + lift + drawn });

            var card = body.AddComponent<Breakable>();
            // A sealed board still takes blows and plays their effects, but the damage cannot
            // bring float.MaxValue to zero.
            card.health = _sealed ? float.MaxValue : PlankHealth;
            // The reach test compares the attacker's ground height with the board's middle.
            card.ground = mid;
            card.tall = Mathf.Max(plank.upFrom, plank.upTo) + (Thick + 2) * Pixel;
            card.Struck += (_, damage, _) =>
            {
                // Only blows over 8 damage crack audibly. The volume reaches 0.7 at 40 damage.
                if (damage > 8f) Heard("World/Wood/Crack", Mathf.Clamp01(damage / 40f) * 0.7f);
            };
            // Breaking goes through the same path as prising, so both set the bit and can free the
            // door.
            card.Broke += (_, way) => TornOff(index, way);

            plank.body = body;
        }

        /// <summary>The colour of one pixel of a board: an edge colour along its top and bottom rows, nail
        /// heads at two spots near each end, and otherwise a hashed mix of dark, plain and light wood,
        /// blended toward the edge colour at the two end columns.</summary>
        private static Color32 Colour(int i, int span, int r, int seed)
        {
            // The top and bottom rows are always edge colour, even where a nail would fall.
            if (r == 0 || r == Thick - 1) return Fence.Edge;

            bool edge = i <= 0 || i >= span;
            // Nails sit 3 columns in from each end. On short boards they move nearer the ends, so
            // a span of 2 puts them on columns 0 and 2.
            int low = Mathf.Min(span / 2 - 1, 3);
            if ((i == low || i == span - low) && (r == 1 || r == Thick - 2))
                return r == 1 ? NailLit : Nail;

            // Columns hash in groups of 5, so the grain runs in 5-pixel streaks. The long product
            // is wrapped through uint into int.
            int h = (seed * 374761393 + r * 668265263) ^ (int)(uint)(i / 5 * 2246822519L);
            h = (h ^ (h >> 13)) * 1274126177;
            float t = (h & 255) / 255f;
            // About 18% of streaks come out dark and about 18% light.
            Color32 c = t < 0.18f ? WoodDark : t > 0.82f ? WoodLight : Wood;
            return !edge ? c : Color32.Lerp(c, Fence.Edge, 0.5f);
        }

        /// <summary>The loose board left behind when it comes off: the same colours laid out flat.</summary>
        private static Texture2D Loose(int span, int seed)
        {
            // There is one column per step, 0 through span, matching the steps of the drawn board.
            int cols = span + 1;
            // The loose picture is always laid out flat, whatever the board's slope or
            // orientation.
            var px = new Color32[cols * Thick];
            for (int i = 0; i < cols; i++)
                for (int r = 0; r < Thick; r++)
                    px[r * cols + i] = Colour(i, span, r, seed);
            return Made(cols, Thick, px);
        }

        private static Texture2D Made(int w, int h, Color32[] pixels)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                // Clamped, not repeating, so the edges do not bleed.
                wrapMode = TextureWrapMode.Clamp,
                name = "Door Board",
                hideFlags = HideFlags.DontSave,
            };
            tex.SetPixels32(pixels);
            tex.Apply(false);
            return tex;
        }

        /// <summary>A sealed door can only be examined; any other offers its boards.</summary>
        public string InteractionText => _sealed ? "Examine" : "Prise Off Board";

        /// <summary>Over the middle of the door, out on its open side.</summary>
        public Vector3? PromptAt => (Vector3)((_a + _b) * 0.5f + _out * 0.4f + Vector2.up * (0.9f + _lift));

        public void OnInteractionBegin()
        {
        }

        public void OnInteractionEnd()
        {
        }

        public void OnInteracted()
        {
            Interact(PlayerMovement.Find(), -1);
        }

        public bool CanInteract(Character actor)
        {
            // _next enforces the pause between prised boards.
            if (!Interactable || !isActiveAndEnabled || actor == null || !actor.IsAlive || actor.Mounted ||
                Left == 0 || Time.time < _next) return false;
            // A sealed door with no dialogue, or with a conversation already running, offers
            // nothing.
            if (_sealed && (_dialogue == null || _talking || DialogueManager.InConversation)) return false;
            // The actor must stand on the door's floor, within half a unit of its height.
            if (Mathf.Abs(actor.standingHeight - _standsAt) >= 0.5f) return false;
            // Only the outward side can work the door.
            return Vector2.Dot((Vector2)actor.transform.position - (_a + _b) * 0.5f, _out) > 0f;
        }

        public void Interact(Character actor, int option)
        {
            if (!CanInteract(actor)) return;
            if (_sealed)
            {
                StartCoroutine(Talk(actor));
                return;
            }

            // The highest board first.
            int next = -1;
            // On equal heights the lower index wins.
            for (int i = 0; i < _planks.Count; i++)
                if (!_planks[i].off && (next < 0 || _planks[i].upFrom > _planks[next].upFrom)) next = i;
            if (next < 0) return;

            _next = Time.time + 0.6f;
            Heard("World/Door/Creak", 0.8f, 0.7f);
            // Taking a board off makes noise like any other work on a door.
            Noise.Make((_a + _b) * 0.5f, 7f, NoiseKind.Impact, actor);
            // A prised board is tossed outward, toward the one prising it.
            TornOff(next, _out);
        }

        private IEnumerator Talk(Character actor)
        {
            Heard("World/Door/Creak", 0.5f, 0.6f);
            // An empty node is passed as null.
            Conversation said = DialogueManager.Play(_dialogue,
                string.IsNullOrEmpty(_node) ? null : _node, false, null, (_a + _b) * 0.5f);
            if (said == null) yield break;

            _talking = true;
            // Control is only taken, and so later only released, when the actor was not already
            // scripted by something else.
            bool held = actor != null && !actor.IsScripted;
            if (held) actor.TakeScriptControl();
            while (!said.IsOver) yield return null;
            // The actor can be destroyed while the conversation runs.
            if (held && actor != null) actor.ReleaseScriptControl();
            _talking = false;
        }

        /// <summary>One board coming off: it is tossed loose, its sprite and collider go, its bit is set in
        /// <see cref="_off"/>, and the leaves are let go once the last one is gone.</summary>
        private void TornOff(int index, Vector2 way)
        {
            Plank plank = _planks[index];
            // A blow and a prise can both reach the same board, and only the first one counts.
            if (plank.off) return;
            plank.off = true;
            // The bit is set before _changed runs, so the callback receives the new mask.
            _off |= 1 << index;

            Vector2 mid = (plank.from + plank.to) * 0.5f;
            Heard("World/Wood/Break", 0.6f);
            if (plank.picture != null)
                GateBar.Toss(plank.picture, mid + Vector2.up * (plank.upFrom + _lift),
                    mid.y, _out * Random.Range(0.4f, 1f) + way * 0.4f, transform.parent, false);
            if (plank.look != null && plank.look.sprite != null) Kill(plank.look.sprite);
            if (plank.stand != null) Destroy(plank.stand.gameObject);
            // Nulling the renderer stops OnDestroy from destroying the sprite a second time.
            plank.look = null;
            if (plank.body != null) Destroy(plank.body);

            _changed?.Invoke(_off);
            if (Left > 0) return;

            Let();
            _cleared?.Invoke();
        }

        /// <summary>Bars the door - every leaf held shut and the across collider on - unless the boards are
        /// already all off.</summary>
        private void Hold()
        {
            bool held = Left > 0;
            // With every board already off, the leaves are left as they are rather than freed.
            foreach (SwingingGate g in _leaves) if (g != null && held) g.held = true;
            _across.enabled = held;
        }

        private void Let()
        {
            foreach (SwingingGate g in _leaves) if (g != null) g.held = false;
            _across.enabled = false;
        }

        private void OnDestroy()
        {
            // The sprites and textures were made at runtime, so destroying the door must release
            // them.
            foreach (Plank p in _planks)
            {
                if (p.look != null && p.look.sprite != null) Kill(p.look.sprite);
                if (p.picture != null) Kill(p.picture);
            }
        }

        /// <summary>Destroy in play, DestroyImmediate outside it.</summary>
        private static void Kill(Object thing)
        {
            // Destroy does not work outside play mode, so edit-time cleanup needs
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(thing);
            else DestroyImmediate(thing);
        }

        /// <summary>
        /// Pitch varies by up to 6% either way, so repeated sounds differ.
        /// </summary>
        private void Heard(string set, float volume, float pitch = 1f) =>
            Audio.SoundSets.Play(set, (_a + _b) * 0.5f, volume, 12f, pitch * Random.Range(0.94f, 1.06f),
                Audio.AudioBus.World);

        /// <summary>
        /// One board of the barring: its two ends and their heights, its colour seed, the stand and sprite
        /// that draw it, the loose picture it leaves when it comes off, and the body that takes the hits.
        /// </summary>
        private sealed class Plank
        {
            public Vector2 from;
            public Vector2 to;
            public float upFrom;
            public float upTo;
            public int seed;
            public Transform stand;
            public SpriteRenderer look;
            public Texture2D picture;
            public GameObject body;
            public bool off;
        }
    }
}

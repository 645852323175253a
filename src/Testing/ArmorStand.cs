/*
 * Builds a copy of the player's body at Start, strips its armour, hides its sprites and paints a
 * wooden stand texture in their place, then hangs the starting pieces on the figure's named parts.
 * On interaction it swaps the two sides: worn pieces come off in descending Outfit.Order and go up
 * on the figure at the part they were parented to, then the pieces that were hanging go on in
 * ascending order, and whatever Wear displaces goes back up on the figure. The part transforms are
 * cached in _spots once at Start, so Hang and the swap depend on Start having run with a
 * bodyPrefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Testing
{
    /// <summary>
    /// An armour stand: a life-size mannequin with pieces hanging on it, and one press of
    /// <see cref="Interaction"/> to change between what the player wears and what hangs - the
    /// thing they are wearing goes up on the stand and the thing on the stand comes down onto them.
    /// <para />
    /// Either side can be nothing (a bare stand, an empty figure). The figure is a copy of the
    /// player's body with its own parts hidden and a wooden stand drawn in its place by
    /// <see cref="Carve"/>: a post on a plinth, a bar for the shoulders and a dome for a head.
    /// The player is never on it.
    /// </summary>
    public class ArmorStand : MonoBehaviour, Interaction.IInteractable
    {
        [Tooltip("What hangs on it to begin with. Each piece goes where its layer sits; boots and gloves come in pairs.")]
        public GameObject[] pieces = new GameObject[0];

        [Tooltip("Where the figure stands, from this object.")]
        public Vector2 offset = new Vector2(0f, 0.05f);

        [Tooltip("The body the stand is shaped as - the player's, so whatever fits the player fits it.")]
        public GameObject bodyPrefab;

        /// <summary>Every part an armour can hang on.</summary>
        private static readonly string[] Parts =
            { "Head", "Body", "FootL", "FootR", "HandL", "HandR" };

        /// <summary>
        /// Filled in Start, keyed by the names in Parts; a value is null when the body has no child
        /// of that name, and Hang skips such parts.
        /// </summary>
        private readonly Dictionary<string, Transform> _spots = new Dictionary<string, Transform>();
        private GameObject _figure;
        /// <summary>
        /// Set through the Interactable setter; false blocks interaction even when there is
        /// something to swap.
        /// </summary>
        private bool _enabled = true;

        public bool Interactable
        {
            // There must be a built figure, a player Outfit, and something on at least one side,
            // or there is nothing to swap.
            get => _enabled && isActiveAndEnabled && _figure != null
                && Worn() != null && (Hanging().Count > 0 || Worn().Worn.Count > 0);
            set => _enabled = value;
        }

        public string InteractionText
        {
            get
            {
                var worn = Worn();
                bool wears = worn != null && worn.Worn.Count > 0;
                bool hangs = Hanging().Count > 0;
                // Three cases: both sides filled gives a swap, only the stand filled gives putting
                // on, anything else gives hanging up.
                return TestText.T(hangs && wears ? "Swap armour" : hangs ? "Put on the armour" : "Hang up your armour");
            }
        }

        public Vector3? PromptAt => transform.position + Vector3.up * 1.7f;

        private void Start()
        {
            if (bodyPrefab == null)
            {
                return;
            }

            // With the default offset (0, 0.05) the figure stands just above this object.
            _figure = Player.BodyKit.Make(bodyPrefab, transform.position + (Vector3)offset);
            _figure.name = "Figure";
            foreach (var clothes in _figure.GetComponentsInChildren<Player.ArmorPiece>(true))
            {
                // DestroyImmediate rather than Destroy, because Destroy waits until the end of the
                // frame and Carve and Hang below would still find these pieces among the children.
                DestroyImmediate(clothes.gameObject);
            }
            Player.BodyKit.Still(_figure, Core.Enums.Dir.Down);
            foreach (var child in _figure.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.tag = "Untagged";
                // The copy loses the prefab's tags and layers, so anything that finds bodies by
                // tag or layer does not pick it up.
                child.gameObject.layer = 0;
            }
            Player.BodyKit.Wake(_figure);
            // worldPositionStays keeps the figure where it was made.
            _figure.transform.SetParent(transform, true);

            Carve(_figure);

            foreach (var part in Parts)
            {
                _spots[part] = Player.BodyKit.Find(_figure.transform, part);
            }
            Hang(pieces);
        }

        /// <summary>
        /// Hides the figure's body and draws a wooden stand where it stood - a plinth for a base, a
        /// post up to the head, a shoulder bar and a dome for a head - so the armour shows against
        /// wood, not skin.
        /// </summary>
        private static void Carve(GameObject figure)
        {
            Bounds? whole = null;
            Bounds? head = null;
            SpriteRenderer root = null;
            foreach (var art in figure.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // Armour sprites and empty renderers neither count toward the body's size nor get
                // hidden.
                if (art.GetComponentInParent<Player.ArmorPiece>() != null || art.sprite == null)
                {
                    continue;
                }
                Bounds part = art.bounds;
                whole = whole.HasValue ? Join(whole.Value, part) : part;
                if (art.name == "Head")
                {
                    head = part;
                }
                // The renderer with the lowest sorting order becomes the reference for where the
                // stand is parented and sorted.
                if (root == null || art.sortingOrder < root.sortingOrder)
                {
                    root = art;
                }
                art.enabled = false;
            }
            // With no visible body sprites nothing is drawn, and the figure stays hidden.
            if (!whole.HasValue || root == null)
            {
                return;
            }

            // 24 pixels per world unit; sh is the plinth's height in pixels, gap the empty margin
            // on each side.
            const float ppu = 24f;
            const int sh = 3;
            const int gap = 4;
            Bounds b = whole.Value;
            // Without a sprite named Head, a 0.4-unit square centred 0.25 below the top of the
            // body stands in for it.
            Bounds hd = head ?? new Bounds(new Vector3(b.center.x, b.max.y - 0.25f), new Vector3(0.4f, 0.4f));
            // For a body 1.0 wide and 2.0 tall: w = 24 + 8 = 32, h = 48 + 2 = 50, and the centre
            // column spn = 16.
            int w = Mathf.CeilToInt(b.size.x * ppu) + gap * 2;
            int h = Mathf.CeilToInt(b.size.y * ppu) + 2;
            int spn = w / 2;
            var clear = (Color32)new Color(0f, 0f, 0f, 0f);
            var dark = new Color32(59, 41, 29, 255);
            var wood = new Color32(116, 85, 55, 255);
            var lit = new Color32(158, 120, 79, 255);
            var px = new Color32[w * h];
            // Turns a world height into a pixel row counted up from the bottom of the body's
            // bounds.
            int Y(float worldY) => Mathf.RoundToInt((worldY - b.min.y) * ppu);
            // Writes outside the texture are dropped, so shapes near its edges, or a shoulder row
            // below zero, cannot index outside px.
            void Set(int x, int y, Color32 c)
            {
                if (x >= 0 && y >= 0 && x < w && y < h)
                {
                    px[y * w + x] = c;
                }
            }

            for (int n = 0; n < px.Length; n++)
            {
                px[n] = clear;
            }
            // Plinth: 15 pixels wide and sh rows tall, dark along the bottom row and both ends,
            // lit along the top row.
            for (int x = spn - 7; x <= spn + 7; x++)
            {
                for (int y = 0; y < sh; y++)
                {
                    Set(x, y, y == 0 || x == spn - 7 || x == spn + 7 ? dark : y == sh - 1 ? lit : wood);
                }
            }
            int neck = Y(hd.center.y);
            int rad = 4;
            // Post: four columns wide, from the top of the plinth up to the row of the head's
            // centre.
            for (int y = sh; y <= neck; y++)
            {
                Set(spn - 2, y, dark);
                Set(spn - 1, y, lit);
                Set(spn, y, wood);
                Set(spn + 1, y, dark);
            }
            // Shoulder bar 10 rows below the neck, 15 wide and three rows tall, lit on top and
            // dark on the bottom and ends.
            int shy = neck - 10;
            int shw = 7;
            for (int x = spn - shw; x <= spn + shw; x++)
            {
                for (int y = shy - 1; y <= shy + 1; y++)
                {
                    Set(x, y, y == shy + 1 ? lit : (x == spn - shw || x == spn + shw || y == shy - 1)
                        ? dark : wood);
                }
            }
            // Dome: a disc of radius 4 on the head's centre with a dark outer ring; the upper left
            // is lit, e.g. x = spn - 2, y = neck + 1 gives -2 - 1 = -3, below -1, so lit.
            for (int y = neck - rad; y <= neck + rad; y++)
            {
                for (int x = spn - rad; x <= spn + rad; x++)
                {
                    float d = Mathf.Sqrt((x - spn) * (x - spn) + (y - neck) * (y - neck));
                    if (d <= rad)
                    {
                        Set(x, y, d > rad - 1f ? dark : x - spn + (neck - y) < -1 ? lit : wood);
                    }
                }
            }

            // Point filtering and clamping keep the pixel edges hard.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            tex.SetPixels32(px);
            tex.Apply();

            var stand = new GameObject("Stand");
            // Sits beside the lowest body sprite, so it moves with the rest of the figure.
            stand.transform.SetParent(root.transform.parent != null ? root.transform.parent : figure.transform, false);
            stand.transform.position = new Vector3(b.center.x, b.min.y, root.transform.position.z);
            var render = stand.AddComponent<SpriteRenderer>();
            // The pivot is the bottom of column spn, so with the position above that column lands
            // on the body's centre and row 0 on its lowest point.
            render.sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2((float)spn / w, 0f), ppu);
            render.sortingLayerID = root.sortingLayerID;
            // One step below the lowest body sprite, so everything hung on the figure draws over
            // the wood.
            render.sortingOrder = root.sortingOrder - 1;
            render.spriteSortPoint = root.spriteSortPoint;
        }

        private static Bounds Join(Bounds a, Bounds b)
        {
            // Bounds is a struct, so the caller's value is left unchanged and the grown copy is
            // returned.
            a.Encapsulate(b);
            return a;
        }

        /// <summary>Puts each prefab's piece on the part its layer wears it on.</summary>
        private void Hang(IEnumerable<GameObject> prefabs)
        {
            foreach (var prefab in prefabs)
            {
                if (prefab == null || !prefab.TryGetComponent(out Player.ArmorPiece clothes))
                {
                    continue;
                }
                // A boot or glove prefab is instantiated once for each of its two parts.
                foreach (var part in PartsFor(clothes.layer))
                {
                    if (!_spots.TryGetValue(part, out var spot) || spot == null)
                    {
                        continue;
                    }
                    var hung = Instantiate(prefab, spot);
                    hung.name = prefab.name;
                    Put(hung.GetComponent<Player.ArmorPiece>(), spot);
                }
            }
            // Runs once after every piece is placed.
            Player.Outfit.Arrange(_figure.transform);
        }

        private static IEnumerable<string> PartsFor(Player.ArmorLayer layer)
        {
            // The same part mapping Arena.Dress uses: anything that is not head, feet or hands
            // goes on Body.
            switch (Player.Outfit.SpotOf(layer))
            {
                case Player.Outfit.Spot.Head: return new[] { "Head" };
                case Player.Outfit.Spot.Feet: return new[] { "FootL", "FootR" };
                case Player.Outfit.Spot.Hands: return new[] { "HandL", "HandR" };
                default: return new[] { "Body" };
            }
        }

        /// <summary>Sets a piece onto a spot as the stand shows it: at its made scale, facing down.</summary>
        private static void Put(Player.ArmorPiece piece, Transform spot)
        {
            var mine = piece.transform;
            // Parenting without keeping world position, then resetting, seats the piece on the
            // spot whatever it was before.
            mine.SetParent(spot, false);
            mine.localPosition = Vector3.zero;
            mine.localRotation = Quaternion.identity;
            mine.localScale = piece.MadeScale;
            foreach (var flipper in mine.GetComponentsInChildren<Player.DirectionFlipper>(true))
            {
                // Forces the piece's flippers to the figure's downward facing.
                flipper.SetOverride(Core.Enums.Dir.Down);
            }
        }

        /// <summary>The spot a wearer's part lands on on the figure.</summary>
        private Transform Spot(string part) =>
            _spots.TryGetValue(part, out var spot) && spot != null ? spot : _spots["Body"];

        private List<Player.ArmorPiece> Hanging()
        {
            var hanging = new List<Player.ArmorPiece>();
            if (_figure != null)
            {
                // Only active pieces count as hanging.
                hanging.AddRange(_figure.GetComponentsInChildren<Player.ArmorPiece>(false));
            }
            return hanging;
        }

        private static Player.Outfit Worn()
        {
            var player = Player.PlayerMovement.Find();
            // Null when no player is found; every caller checks for that.
            return player != null ? player.GetComponent<Player.Outfit>() : null;
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        public void OnInteracted()
        {
            var outfit = Worn();
            if (outfit == null || _figure == null)
            {
                return;
            }

            // A copy, so TakeOff cannot change the list being walked.
            var worn = new List<Player.ArmorPiece>(outfit.Worn);
            // Taken before the worn pieces go up, so the pieces just hung are not put straight
            // back on.
            var hanging = Hanging();
            var wornPart = new Dictionary<Player.ArmorPiece, string>();
            foreach (var piece in worn)
            {
                // Parent names are read before TakeOff moves anything; a piece with no parent is
                // recorded as Body.
                wornPart[piece] = piece.transform.parent != null ? piece.transform.parent.name : "Body";
            }

            worn.Sort((a, b) => Player.Outfit.Order(b.layer).CompareTo(Player.Outfit.Order(a.layer)));

            foreach (var piece in worn)
            {
                // A piece with no parent is not taken off but is still put on the figure in the
                // next loop.
                if (piece == null || piece.transform.parent == null)
                {
                    continue;
                }
                outfit.TakeOff(piece);
            }

            foreach (var piece in worn)
            {
                if (piece != null)
                {
                    Put(piece, Spot(wornPart[piece]));
                }
            }

            // Ascending order, the reverse of how worn pieces came off.
            hanging.Sort((a, b) => Player.Outfit.Order(a.layer).CompareTo(Player.Outfit.Order(b.layer)));

            foreach (var piece in hanging)
            {
                // The figure part it hangs on, e.g. FootL, reused if Wear refuses the piece.
                string spotName = piece.transform.parent != null ? piece.transform.parent.name : "Body";
                foreach (var flipper in piece.transform.GetComponentsInChildren<Player.DirectionFlipper>(true))
                {
                    // Lifts the stand's downward facing so the piece follows its wearer.
                    flipper.ClearOverride();
                }
                // When Wear refuses, the piece is still parented to the wearer's part of the same
                // name at its made scale; with no such part it stays on the figure.
                if (!outfit.Wear(piece, out var displaced))
                {
                    var spot = outfit.Part(spotName);
                    if (spot != null)
                    {
                        piece.transform.SetParent(spot, false);
                        piece.transform.localPosition = Vector3.zero;
                        piece.transform.localRotation = Quaternion.identity;
                        piece.transform.localScale = piece.MadeScale;
                    }
                    continue;
                }
                foreach (var back in displaced)
                {
                    if (back != null)
                    {
                        // A displaced piece goes up on the first part for its layer, e.g. FootL
                        // for boots.
                        Put(back, Spot(System.Linq.Enumerable.First(PartsFor(back.layer))));
                    }
                }
            }

            // Both bodies are arranged only after every piece has moved.
            Player.Outfit.Arrange(outfit.transform);
            Player.Outfit.Arrange(_figure.transform);
            Audio.GameSounds.UI("UI/Paper/Slide", 0.6f);
        }
    }
}

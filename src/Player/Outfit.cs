using System;
using System.Collections.Generic;
using System.Linq;
using Animals;
using Modes.Brawl;
using Net;
using Newtonsoft.Json.Linq;
using Saving;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// What a character wears: armor pieces on its head, body, hands and feet. Knows which layers
    /// need which others under them, where each piece goes on the body, how worn pieces are
    /// sorted for drawing, and how worn gear is saved and loaded.
    /// </summary>
    public class Outfit : MonoBehaviour, ISaved
    {
        public enum Spot
        {
            Head = 0,
            Body = 1,
            Feet = 2,
            Hands = 3,
        }

        /// <summary>
        /// Raised after a successful Wear and after every take-off, even one that removed nothing.
        /// </summary>
        public event Action Changed;

        public const int OverHead = 40;

        // Layers from Cap up to this number are worn on the head.
        private const int LastHeadLayer = 9;

        private static readonly ArmorLayer[] Nothing = new ArmorLayer[0];
        /// <summary>
        /// Scratch buffer for Worn, shared by every outfit.
        /// </summary>
        private static readonly List<ArmorPiece> Pieces = new List<ArmorPiece>();

        private Character _body;
        private readonly List<ArmorPiece> _worn = new List<ArmorPiece>();
        private readonly Dictionary<string, Transform> _parts = new Dictionary<string, Transform>();

        SavePhase ISaved.Phase => SavePhase.Late;

        private void Awake()
        {
            // This is set before Part is called, since Part reaches the lent mount through _body.
            _body = GetComponent<Character>();
            Transform head = Part("Head");
            if (head != null)
            {
                // Headgear worn as a separate part is folded under the head, which gives it the
                // head's sorting group. Pieces already under the head, those under another piece,
                // and those inside an item keep their place.
                foreach (ArmorPiece piece in GetComponentsInChildren<ArmorPiece>(true))
                {
                    if (piece.layer != ArmorLayer.None && SpotOf(piece.layer) == Spot.Head
                        && piece.transform.parent != head && piece.transform.parent != null
                        && piece.transform.parent.GetComponentInParent<ArmorPiece>() == null
                        && piece.GetComponentInParent<ItemPickup>() == null)
                    {
                        // worldPositionStays keeps the piece where it was on screen while it
                        // changes parent.
                        piece.transform.SetParent(head, true);
                    }
                }
            }

            // Worn pieces lay their layers out in order.
            Arrange(transform);
        }

        public IReadOnlyList<ArmorPiece> Worn
        {
            get
            {
                // The same list is refilled on every read, and the static buffer behind it is
                // shared by every outfit. A caller that wears or takes off pieces while going
                // through it must copy it first, as the loops here do.
                _worn.Clear();
                if (_body != null)
                {
                    _body.OnBody(false, Pieces);
                }
                else
                {
                    GetComponentsInChildren(false, Pieces);
                }

                foreach (ArmorPiece piece in Pieces)
                {
                    if (piece.layer != ArmorLayer.None && !piece.Ruined)
                    {
                        _worn.Add(piece);
                    }
                }

                return _worn;
            }
        }

        public ArmorPiece On(ArmorLayer layer)
        {
            foreach (ArmorPiece piece in Worn)
            {
                if (piece.layer == layer)
                {
                    return piece;
                }
            }

            return null;
        }

        // The layers of which at least one must be worn under a layer before it may go on.
        public static ArmorLayer[] Needs(ArmorLayer layer)
        {
            switch (layer)
            {
                case ArmorLayer.Coif:
                    return new[] { ArmorLayer.Cap };
                case ArmorLayer.Helmet:
                    return new[] { ArmorLayer.Cap, ArmorLayer.Coif };
                case ArmorLayer.Aventail:
                    return new[] { ArmorLayer.Helmet };
                case ArmorLayer.Visor:
                    return new[] { ArmorLayer.Helmet };
                case ArmorLayer.Crest:
                    return new[] { ArmorLayer.Helmet };
                case ArmorLayer.Standard:
                    return new[] { ArmorLayer.Collar, ArmorLayer.Padding };
                case ArmorLayer.Bevor:
                    return new[] { ArmorLayer.Collar, ArmorLayer.Standard, ArmorLayer.Coif };
                case ArmorLayer.Mail:
                    return new[] { ArmorLayer.Padding };
                case ArmorLayer.Plate:
                    return new[] { ArmorLayer.Padding, ArmorLayer.Mail };
                case ArmorLayer.Shoulders:
                    return new[] { ArmorLayer.Mail, ArmorLayer.Plate };
                case ArmorLayer.Rondels:
                    return new[] { ArmorLayer.Plate };
                default:
                    // Shared empty array; callers must not write into it.
                    return Nothing;
            }
        }

        // What a piece needs under it. Bare-headed pieces, and soft coifs and helmets, need nothing.
        public static ArmorLayer[] Needs(ArmorPiece piece)
        {
            if (piece == null)
            {
                return Nothing;
            }

            if (piece.bareHead
                || (piece.material <= ArmorPiece.Kind.Cloth
                    && (piece.layer == ArmorLayer.Coif || piece.layer == ArmorLayer.Helmet)))
            {
                return Nothing;
            }

            return Needs(piece.layer);
        }

        public static Spot SpotOf(ArmorLayer layer)
        {
            if (layer < ArmorLayer.Cap)
            {
                return Spot.Body;
            }

            // This relies on enum numbering: layers numbered from Cap through 9 are head layers. A
            // new head layer must fall in that range, or LastHeadLayer must move.
            if ((int)layer <= LastHeadLayer)
            {
                return Spot.Head;
            }

            switch (layer)
            {
                case ArmorLayer.Boots:
                    return Spot.Feet;
                case ArmorLayer.Gloves:
                    return Spot.Hands;
                default:
                    return Spot.Body;
            }
        }

        // Depth key of a layer: twice its number, with the shirt and the apron slotted between
        // their neighbours.
        public static int Order(ArmorLayer layer)
        {
            // Plain layers get even keys, so the odd keys 21 and 29 fall between the layers
            // numbered 10 and 11, and between 14 and 15.
            switch (layer)
            {
                case ArmorLayer.Shirt:
                    return 21;
                case ArmorLayer.Apron:
                    return 29;
                default:
                    return (int)layer * 2;
            }
        }

        public static bool Paired(ArmorLayer layer)
        {
            return layer == ArmorLayer.Boots || layer == ArmorLayer.Gloves;
        }

        // What a thing is called: an armor piece's or weapon's display name, else its object name
        // without "(Clone)".
        public static string Named(UnityEngine.Object thing)
        {
            if (thing == null)
            {
                return "";
            }
            // Objects that are neither a GameObject nor a Component fall through to their own
            // name.
            GameObject root = (thing as GameObject) ?? (thing as Component)?.gameObject;
            if (root != null)
            {
                ArmorPiece piece = thing as ArmorPiece ?? root.GetComponent<ArmorPiece>();
                if (piece != null && !string.IsNullOrEmpty(piece.displayName))
                {
                    return piece.displayName;
                }

                WeaponPickup drawn = thing as WeaponPickup ?? root.GetComponent<WeaponPickup>();
                if (drawn != null)
                {
                    return drawn.DisplayName;
                }
            }

            string name = thing != null ? thing.name : "";
            // Ordinal matching, so "Cap (Clone)" becomes "Cap " and then "Cap" after Trim,
            // whatever the culture.
            int found = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (found >= 0 ? name.Substring(0, found) : name).Trim();
        }

        // Whether a piece may be worn with the others; reason says why not, translated.
        public static bool Allows(ArmorPiece piece, IReadOnlyList<ArmorPiece> worn, out string reason)
        {
            reason = null;
            if (piece == null || piece.layer == ArmorLayer.None)
            {
                return true;
            }

            ArmorLayer[] needs = Needs(piece);
            if (needs.Length > 0)
            {
                bool covering = false;
                foreach (ArmorPiece other in worn)
                {
                    // Any one of the needed layers is enough, and the piece never counts toward
                    // its own needs.
                    if (other != null && other != piece && Array.IndexOf(needs, other.layer) >= 0)
                    {
                        covering = true;
                        break;
                    }
                }

                if (!covering)
                {
                    reason = Core.Loc.F("needs {0} under it", Or(Array.ConvertAll(needs,
                        (ArmorLayer need) => need.ToString().ToLowerInvariant())));
                    return false;
                }
            }

            if (piece.fitsOn != null && piece.fitsOn.Length > 0)
            {
                foreach (ArmorPiece other in worn)
                {
                    if (other == null || other == piece)
                    {
                        continue;
                    }

                    foreach (ArmorPiece allowed in piece.fitsOn)
                    {
                        // Names are compared, so a clone matches the prefab listed in fitsOn. With
                        // nothing else worn, the check always ends in the refusal below.
                        if (allowed != null && Named(allowed) == Named(other))
                        {
                            return true;
                        }
                    }
                }

                reason = Core.Loc.F("only goes on {0}", Or(Array.ConvertAll(piece.fitsOn,
                    (ArmorPiece fit) => fit != null ? Named(fit) : "?")));
                return false;
            }

            return true;
        }

        // "helmet or coif", each name translated.
        public static string Or(string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = Core.Loc.T(names[i]);
            }

            return string.Join(" " + Core.Loc.T("or") + " ", names);
        }

        /// <summary>
        /// Takes what is wanted and drops what it cannot go without or cannot share a layer with,
        /// repeatedly, because letting one go can strand another. What is left keeps the order given.
        /// </summary>
        public static List<ArmorPiece> Settle(IEnumerable<ArmorPiece> wanted)
        {
            List<ArmorPiece> keep = new List<ArmorPiece>();
            foreach (ArmorPiece piece in wanted)
            {
                if (piece == null)
                {
                    continue;
                }

                // This applies to paired layers too: only the last wanted piece of each layer
                // stays.
                if (piece.layer != ArmorLayer.None)
                {
                    // A piece takes the place of the one of its layer wanted before.
                    keep.RemoveAll((ArmorPiece other) => other.layer == piece.layer);
                }

                keep.Add(piece);
            }

            bool changed = true;
            while (changed)
            {
                changed = false;
                // Going backwards lets RemoveAt run without skipping an entry, and each check sees
                // the list as already shrunk in this pass. Passes repeat until one removes
                // nothing, which must come because every other pass shortens the list.
                for (int i = keep.Count - 1; i >= 0; i--)
                {
                    if (!Allows(keep[i], keep, out _))
                    {
                        keep.RemoveAt(i);
                        changed = true;
                    }
                }
            }

            return keep;
        }

        /// <summary>
        /// Sets the depth of each worn piece by its layer and the sort point of its sprites, and in
        /// play stacks the sprites of each headpiece over the head they stand on.
        /// </summary>
        public static void Arrange(Transform root)
        {
            foreach (ArmorPiece piece in root.GetComponentsInChildren<ArmorPiece>(true))
            {
                if (piece.layer == ArmorLayer.None || piece.transform.parent == null)
                {
                    continue;
                }

                // Depth by layer order.
                Vector3 position = piece.transform.localPosition;
                // This overwrites y on every call. A key of 21 puts the piece at y -0.0021, so
                // higher keys sit slightly lower; x and z are kept.
                piece.transform.localPosition = new Vector3(position.x, -0.0001f * Order(piece.layer), position.z);

                AtPivot(piece);
            }

            if (!Application.isPlaying)
            {
                return;
            }

            foreach (ArmorPiece piece in root.GetComponentsInChildren<ArmorPiece>(true))
            {
                if (piece.layer != ArmorLayer.None && SpotOf(piece.layer) == Spot.Head
                    && piece.transform.parent != null
                    && piece.transform.parent.TryGetComponent(out SpriteRenderer head))
                {
                    Ladder(piece, head);
                }
            }
        }

        private static void Ladder(ArmorPiece piece, SpriteRenderer head)
        {
            // The sorting group makes the head and everything under it sort as one unit against
            // the rest of the body. Its layer and order are copied from the head on every call.
            if (!head.TryGetComponent<UnityEngine.Rendering.SortingGroup>(out UnityEngine.Rendering.SortingGroup group))
            {
                group = head.gameObject.AddComponent<UnityEngine.Rendering.SortingGroup>();
            }
            group.sortingLayerID = head.sortingLayerID;
            group.sortingOrder = head.sortingOrder;

            SpriteRenderer[] renderers = piece.GetComponentsInChildren<SpriteRenderer>(true);
            int lowest = int.MaxValue;
            foreach (SpriteRenderer renderer in renderers)
            {
                lowest = Mathf.Min(lowest, renderer.sortingOrder);
            }

            // Four orders per layer above the head.
            int top = head.sortingOrder + 1 + ((int)piece.layer - 1) * 4;
            foreach (SpriteRenderer renderer in renderers)
            {
                // Each sprite keeps its offset from the piece's lowest sprite, capped at 3, so a
                // layer stays inside its band of four. With the head at order 10 and layer 3, top
                // is 19, and orders 5, 6 and 9 become 19, 20 and 22. A second run leaves them as
                // they are, because the lowest is then top itself.
                renderer.sortingOrder = top + Mathf.Min(3, renderer.sortingOrder - lowest);
            }
        }

        // Crests, cloaks and paired pieces keep their sort point; the others sort the sprites on
        // the piece itself, or level with it, by pivot.
        private static void AtPivot(ArmorPiece piece)
        {
            if (piece.layer == ArmorLayer.Crest || piece.layer == ArmorLayer.Cloak || Paired(piece.layer))
            {
                return;
            }

            foreach (SpriteRenderer renderer in piece.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (renderer.transform == piece.transform
                    || Mathf.Abs(piece.transform.InverseTransformPoint(renderer.transform.position).y) < 0.01f)
                {
                    renderer.spriteSortPoint = SpriteSortPoint.Pivot;
                }
            }
        }

        // Whether the piece may go on over what is worn now, in place of what wears its layer.
        // Granted items may only be worn by those they were given to.
        public bool CanWear(ArmorPiece piece, out string reason)
        {
            // The grant check applies only where Authority.Decides. Elsewhere, every piece goes on
            // to the layer rules below.
            if (piece != null && Grants.Given(Root(piece).name) && Authority.Decides
                && !Grants.Has(Roster.ByBody(GetComponent<Character>()), Root(piece).name))
            {
                reason = Grants.NeededFor(Root(piece).name) == "dev"
                    ? "Only the game's developer wears this."
                    : "This was not given to you.";
                return false;
            }

            List<ArmorPiece> others = new List<ArmorPiece>(Worn);
            // Paired layers keep their same-layer pieces in the check, since the new one may take
            // the other side.
            if (piece != null && !Paired(piece.layer))
            {
                others.RemoveAll((ArmorPiece other) => other.layer == piece.layer);
            }

            return Allows(piece, others, out reason);
        }

        /// <summary>
        /// Wears a piece if it may go on, taking off what held its place into replaced.
        /// </summary>
        public bool Wear(ArmorPiece piece, out List<ArmorPiece> replaced)
        {
            replaced = new List<ArmorPiece>();
            if (piece == null || piece.layer == ArmorLayer.None || !CanWear(piece, out _))
            {
                return false;
            }

            // The spot is found before anything is detached, so a missing bone refuses the piece
            // with nothing detached.
            Transform spot = FreeSpot(piece.layer, replaced);
            // Carried on in a hand, the piece is already on the body; it does not replace itself.
            replaced.Remove(piece);
            if (spot == null)
            {
                return false;
            }

            foreach (ArmorPiece other in replaced)
            {
                Detach(other);
            }

            Transform root = Root(piece);
            if (root.TryGetComponent(out LooseArmor loose))
            {
                loose.Gather();
            }

            // Every piece of what goes on sorts itself again.
            foreach (ArmorPiece piled in root.GetComponentsInChildren<ArmorPiece>(true))
            {
                piled.Resort();
            }

            if (root.TryGetComponent(out ItemPickup held))
            {
                held.Equip(spot);
            }
            else
            {
                FlyingPart.Halt(root);
                // Local position and rotation are reset and the scale set to MadeScale, so the
                // piece fits the bone whatever it was before.
                root.SetParent(spot, false);
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
                root.localScale = piece.MadeScale;
            }

            // This reruns over the whole character, so the new piece gets its depth and, in play,
            // its sort band.
            Arrange(transform);
            Changed?.Invoke();
            return true;
        }

        /// <summary>All worn pieces of a layer, with everything that rested on them.</summary>
        public List<ArmorPiece> TakeOff(ArmorLayer layer)
        {
            List<ArmorPiece> off = new List<ArmorPiece>();
            foreach (ArmorPiece piece in new List<ArmorPiece>(Worn))
            {
                if (piece.layer == layer)
                {
                    off.Add(piece);
                }
            }

            TakeOffWith(off);
            return off;
        }

        /// <summary>Takes one piece off, and whatever is worn over it.</summary>
        public List<ArmorPiece> TakeOff(ArmorPiece piece)
        {
            return TakeOff(piece, false);
        }

        public List<ArmorPiece> TakeOff(ArmorPiece piece, bool fastenedStay)
        {
            List<ArmorPiece> off = new List<ArmorPiece> { piece };
            TakeOffWith(off, fastenedStay);
            return off;
        }

        private void TakeOffWith(List<ArmorPiece> off, bool fastenedStay = false)
        {
            // Only pieces that were allowed before anything came off are taken off for losing
            // what they need.
            HashSet<ArmorPiece> rests = new HashSet<ArmorPiece>();
            // Snapshot of the pieces that were allowed before anything comes off. A piece that
            // already lacked what it needs is left alone by the loop below, not stripped.
            IReadOnlyList<ArmorPiece> before = Worn;
            foreach (ArmorPiece piece in before)
            {
                if (Allows(piece, before, out _))
                {
                    rests.Add(piece);
                }
            }

            foreach (ArmorPiece piece in off)
            {
                Detach(piece);
            }

            // One at a time, until nothing else loses what it needs. With fastenedStay, headpieces
            // stay while a worn piece fastens the helmet.
            bool changed = true;
            while (changed)
            {
                changed = false;
                IReadOnlyList<ArmorPiece> rest = Worn;
                bool fastened = false;
                // Recomputed on every pass, so once the fastening piece itself comes off, the
                // headpieces follow.
                if (fastenedStay)
                {
                    foreach (ArmorPiece piece in rest)
                    {
                        fastened |= piece.fastensHelmet;
                    }
                }
                foreach (ArmorPiece piece in new List<ArmorPiece>(rest))
                {
                    if (!rests.Contains(piece) || Allows(piece, rest, out _))
                    {
                        continue;
                    }

                    if (fastened && SpotOf(piece.layer) == Spot.Head)
                    {
                        continue;
                    }

                    Detach(piece);
                    off.Add(piece);
                    changed = true;
                    // The scan restarts after each removal because Worn has changed, and that can
                    // strand something else.
                    break;
                }
            }

            // Raised even when nothing came off.
            Changed?.Invoke();
        }

        /// <summary>
        /// Takes a piece off and drops it beside the wearer, flung away; whatever was worn over it
        /// comes off too and flies more loosely.
        /// </summary>
        public void Shed(ArmorPiece piece, Vector2 fling, float lift = 1.6f)
        {
            if (piece == null)
            {
                return;
            }
            // Without a Character, the ground is taken one unit below the outfit.
            float ground = _body != null ? _body.GroundY : transform.position.y - 1f;
            foreach (ArmorPiece shed in TakeOff(piece))
            {
                // The piece itself takes the full fling and lift. What came off with it gets half
                // the fling plus up to 0.6 at random, and 60% of the lift. With fling (4, 2) and
                // lift 1.6, those get about (2, 1) and 0.96.
                Vector2 thrown = (shed == piece ? fling : fling * 0.5f
                    + UnityEngine.Random.insideUnitCircle * 0.6f);
                LooseArmor.Drop(shed, ground, thrown, shed == piece ? lift : lift * 0.6f);
            }
        }

        private void Detach(ArmorPiece piece)
        {
            if (piece == null)
            {
                return;
            }

            // Unparented into the scene.
            Transform root = Root(piece);
            // Only what is on the character or its lent mount is unparented; anything else keeps
            // its parent.
            if (Has(root))
            {
                root.SetParent(null, true);
            }
        }

        // Worn anywhere on the character: under its own body, or on a mount lent to it.
        public bool Has(Transform t)
        {
            if (t == null)
            {
                return false;
            }
            // IsChildOf is also true for the transform itself.
            if (t.IsChildOf(transform))
            {
                return true;
            }
            HorseRider lent = Lent;
            return lent != null && t.IsChildOf(lent.transform);
        }

        private HorseRider Lent
        {
            get => _body != null && _body.Riding != null ? _body.Riding.Lent : null;
        }

        // The item a piece belongs to, or the piece itself.
        private static Transform Root(ArmorPiece piece)
        {
            ItemPickup item = piece.GetComponentInParent<ItemPickup>();
            return item != null ? item.transform : piece.transform;
        }

        /// <summary>
        /// The bone the piece goes on, or null. A layer's worn pieces go into replaced. Paired
        /// layers take a free side first, else replace what is on the left.
        /// </summary>
        private Transform FreeSpot(ArmorLayer layer, List<ArmorPiece> replaced)
        {
            Spot spot = SpotOf(layer);

            if (!Paired(layer))
            {
                foreach (ArmorPiece piece in Worn)
                {
                    if (piece.layer == layer)
                    {
                        replaced.Add(piece);
                    }
                }

                // Only head and body bones are used here, because feet and hands take paired
                // layers.
                return Part(spot == Spot.Head ? "Head" : "Body");
            }

            Transform left = Part(spot == Spot.Feet ? "FootL" : "HandL");
            Transform right = Part(spot == Spot.Feet ? "FootR" : "HandR");
            ArmorPiece onLeft = null;
            ArmorPiece onRight = null;
            foreach (ArmorPiece piece in Worn)
            {
                if (piece.layer != layer)
                {
                    continue;
                }

                if (left != null && piece.transform.IsChildOf(left))
                {
                    onLeft = piece;
                }
                else if (right != null && piece.transform.IsChildOf(right))
                {
                    onRight = piece;
                }
            }

            // A free left side comes first, then a free right one; with both taken, the left piece
            // is replaced. With neither bone found, null comes back and Wear refuses.
            if (onLeft == null && left != null)
            {
                return left;
            }
            if (onRight == null && right != null)
            {
                return right;
            }

            if (onLeft != null)
            {
                replaced.Add(onLeft);
            }
            return left != null ? left : right;
        }

        /// <summary>A named bone of the body, or of a lent mount, cached.</summary>
        public Transform Part(string name)
        {
            // A cached bone that was missing, or has since been destroyed, is looked up again. A
            // miss therefore costs a full search on every call.
            if (_parts.TryGetValue(name, out Transform found) && found != null)
            {
                return found;
            }

            found = Find(transform, name);
            // A rider may wear things on the mount lent to it, which has the same bone names.
            if (found == null && Lent != null)
            {
                found = Find(Lent.transform, name);
            }
            _parts[name] = found;
            return found;
        }

        private static Transform Find(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }

            // Bones inside worn pieces belong to the piece, not the body, so the search stays out
            // of them.
            foreach (Transform child in root)
            {
                if (child.GetComponent<ArmorPiece>() == null && Find(child, name) is {} found)
                {
                    return found;
                }
            }

            return null;
        }

        JToken ISaved.Save()
        {
            // Each worn item is saved as a reference through SaveWorld.
            JArray kit = new JArray();
            HashSet<Transform> counted = new HashSet<Transform>();
            foreach (ArmorPiece piece in Worn)
            {
                Transform root = Root(piece);
                if (!counted.Add(root))
                {
                    continue; // several pieces of one item are saved once
                }

                // Items that SaveWorld gives no reference for are left out of the save.
                if (SaveWorld.Ref(root.gameObject) is {} reference)
                {
                    kit.Add(reference);
                }
            }

            return kit;
        }

        /// <summary>
        /// Puts worn kit back from a save. Saved items still on the body take their saved state;
        /// worn items the save does not list are discarded; the rest is taken from the save and
        /// worn again, lowest layer first, or laid down beside the body when it does not fit.
        /// </summary>
        void ISaved.Load(JToken data)
        {
            if (data is not JArray kit)
            {
                return;
            }

            HashSet<Transform> kitWorn = new HashSet<Transform>();
            List<JToken> missing = new List<JToken>();
            foreach (JToken reference in kit)
            {
                GameObject piece = (string)reference?["id"] != null ? SaveWorld.Find((string)reference["id"]) : null;
                // Only items still under this character are updated in place. Everything else,
                // including a reference without an id, is taken from the save below.
                if (piece != null && piece.transform.IsChildOf(transform))
                {
                    kitWorn.Add(piece.transform);
                    Things.Apply(piece, reference);
                }
                else
                {
                    missing.Add(reference);
                }
            }

            // What is worn but not in the save goes, with the stats it gave.
            CharacterStats stats = GetComponent<CharacterStats>();
            foreach (ArmorPiece piece in new List<ArmorPiece>(Worn))
            {
                Transform root = Root(piece);
                // Items worn on a lent mount are left alone.
                if (kitWorn.Contains(root) || !root.IsChildOf(transform))
                {
                    continue;
                }

                if (stats != null)
                {
                    // The stat is keyed by the item's entity id, the same key AddEffect uses
                    // below, so the two match.
                    stats.RemoveEffect(root.gameObject.GetEntityId());
                }
                SaveWorld.Discard(root.gameObject);
            }

            // Lowest layer first, so what rests on it finds it already there.
            List<(ArmorPiece Piece, GameObject Root)> fallen = new List<(ArmorPiece, GameObject)>();
            foreach (JToken reference in missing)
            {
                GameObject piece = SaveWorld.Take(reference, transform.position);
                ArmorPiece worn = piece != null ? piece.GetComponentInChildren<ArmorPiece>(true) : null;
                if (worn != null)
                {
                    fallen.Add((worn, piece));
                }
            }

            // Sorting by layer number only helps if every layer listed in Needs is numbered below
            // the layer that needs it.
            fallen.Sort((a, b) => a.Piece.layer.CompareTo(b.Piece.layer));
            foreach ((ArmorPiece piece, GameObject root) in fallen)
            {
                if (!Wear(piece, out _))
                {
                    // A piece that cannot go on is laid at the body's position rather than lost.
                    Things.Lay(root, transform.position, 0f, true);
                }
                else if (stats != null && root.TryGetComponent(out ItemPickup held) && held.ItemData != null
                    && held.ItemData.Effects != null)
                {
                    // armor's own stat, keyed to its id so taking it off takes the stat off
                    foreach (Effect effect in held.ItemData.Effects)
                    {
                        stats.AddEffect(effect.type, effect.value, root.GetEntityId());
                    }
                }
            }
        }
    }
}

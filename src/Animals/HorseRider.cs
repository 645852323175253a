using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Player;

namespace Animals
{
    /// <summary>
    /// The player, riding.
    /// 
    /// The player prefab is cut apart at its waist into Body (torso, head, arms and anything hanging
    /// on them) and Feet. A seated rider is a stripped copy of the prefab; a borrowed rider is the
    /// live player's own body, lent for the ride and given back afterwards.
    /// 
    /// The rider's sprites sort as one group against the horse. What of him stands in front of the
    /// horse is baked each frame into two more sprites, one for the body and one for the parts the
    /// horse carries over him, each pixel judged by how deep it sits against the horse.
    /// </summary>
    public sealed partial class HorseRider : MonoBehaviour
    {
        /// <summary>
        /// The rider's SortingGroup order against the horse's own sprites in the same layer; Baked
        /// raises it to BakedOrder.
        /// </summary>
        const int Order = 2;
        /// <summary>
        /// The front pictures sort above the rider's group, with the parts picture above the body
        /// picture.
        /// </summary>
        const int BodyOver = 3;
        const int PartsOver = 4;
        /// <summary>
        /// Feet sort below every other rider sprite inside the group; anything hung on a foot sorts
        /// one above the foot.
        /// </summary>
        const int Feet = -10;
        /// <summary>
        /// Depth margins: a horse pixel is baked in front only when it sits nearer than the rider's
        /// own depth less one of these.
        /// </summary>
        const float TorsoNearer = 0.12f;
        const float HeadNearer = 0.13f;
        const float HandNearer = 0.02f;
        const float FootNearer = 0.03f;
        /// <summary>
        /// Size in pixels of the front pictures and their scratch; a rider wider or taller than
        /// this is cut at the top and right.
        /// </summary>
        const int BoxW = 72, BoxH = 96;
        /// <summary>
        /// Sorting orders given to a hand in front of or behind the body.
        /// </summary>
        const int HandFront = 1, HandBehind = -3;
        public Tones Hose { get; private set; }

        public SpriteRenderer FrontBody => _frontBody;
        public SpriteRenderer FrontParts => _frontParts;
        // What poses the rider instead of the seat alone. Null sits him as the tack has him.
        public RiderAct Act { get; set; }
        // A borrowed body rather than a copy, given back on Return.
        public bool Live { get; private set; }
        public Player.Character Lender { get; private set; }       // Live: whom it was taken off
        // The pose as drawn, after any act has posed it.
        public RiderPose Shown => _posed ?? _seated;
        public RiderSeat Sitting => _seat;
        public HorsePicture Beneath { get; private set; }
        public HorsePicture BeneathParts { get; private set; }
        public bool Posed => _posed != null;
        public int BodyFacing => _bodyFacing;
        public int HeadFacing => _headFacing;
        /// <summary>
        /// Divided by _scale into body units; at 24.8 the thigh is about 0.42 and the shin about
        /// 0.45.
        /// </summary>
        const float ThighPx = 10.5f, ShinPx = 11.1f;  // how long a leg of this body is, in pixels

        // How long a turn of the body or the head takes.
        const float TurnTime = 0.22f;

        float _yaw;
        // How far the body has turned, or the head has; zero when they are square.
        float _bodyTurn, _headTurn;
        bool _ironR, _ironL, _reinR, _reinL;
        /// <summary>
        /// Time.time when each stirrup was taken, handed to an act as seconds since.
        /// </summary>
        float _ironRAt, _ironLAt;
        Vector3 _ironROff, _ironLOff;              // where the foot stood against the stirrup when it took it
        bool _baked;
        const int BakedOrder = 5;
        bool _shown;

        HorseDrape _drape;

        // The horse this rider is attached to.
        Transform _horse;
        /// <summary>
        /// The local state of a borrowed part at the moment it was taken, so Return can put it
        /// back.
        /// </summary>
        struct Kept
        {
            public Transform part, parent;
            public int sibling;
            public Vector3 position;
            public Vector3 scale;
            public Quaternion rotation;
        }
        readonly List<Kept> _kept = new List<Kept>();
        /// <summary>
        /// The sorting and enabled state of each borrowed sprite as it was before riding; Attach,
        /// Face and Place overwrite these.
        /// </summary>
        readonly List<(SpriteRenderer renderer, int layer, int order, bool on)> _sorted
            = new List<(SpriteRenderer, int, int, bool)>();

        Transform _body, _feet;
        Transform _headHolder, _handLeft, _handRight, _footLeft, _footRight;
        Vector3 _headRest;
        SpriteRenderer _bodyRenderer;

        // Every sprite of the rider, and what part of him it hangs on.
        readonly List<Piece> _pieces = new List<Piece>();
        readonly List<DirectionFlipper> _bodyFlippers = new List<DirectionFlipper>();
        readonly List<DirectionFlipper> _headFlippers = new List<DirectionFlipper>();
        readonly List<HairVisibility> _bodyHair = new List<HairVisibility>();
        readonly List<HairVisibility> _headHair = new List<HairVisibility>();
        Vector3 _bodyScale = Vector3.one, _headScale = Vector3.one, _handLeftScale = Vector3.one,
            _handRightScale = Vector3.one;

        // Which way each sprite is being flipped for, so that the override is only written when it
        // changes rather than every frame.
        int _facedBody = -1, _facedHead = -1;
        int _bodyFacing = -1, _headFacing = -1;         // what is shown, which lags what is wanted

        // Which way each half is told to face, and how wide it is drawn while it turns towards it.
        int _bodyWant = -1, _headWant = -1;
        float _width = 1f, _headWidth = 1f;

        readonly RiderSeat _seat = new RiderSeat();
        readonly RiderPose _seated = new RiderPose();
        // A second pose for the same rider, so the seated one stays intact while an act poses him.
        readonly RiderPose _acted = new RiderPose();
        RiderPose _posed;
        float _tall = 0.2f;

        // The saddle the seat was fitted to; refitted only when it changes.
        Saddle _fitSaddle = (Saddle)(-1);
        float _fitHeavy = -1f, _fitSize = -1f;
        /// <summary>
        /// Used by the leg lengths until the first Step sets it.
        /// </summary>
        float _scale = 24.8f;
        float _halfWide = 0.18f;

        // The scratch the front pictures are drawn into.
        readonly Color32[] _colourAt = new Color32[BoxW * BoxH];
        readonly Color32[] _bumpAt = new Color32[BoxW * BoxH];
        readonly Color32[] _partsAt = new Color32[BoxW * BoxH];
        readonly float[] _depthAt = new float[BoxW * BoxH];

        SpriteRenderer _frontBody, _frontParts;
        Texture2D _frontColour, _frontBumps, _frontPartsColour, _flat;
        WorldLight.HeightVolume _shadow;
        readonly List<Object> _made = new List<Object>();
        readonly List<Box> _boxes = new List<Box>();

        /// <summary>
        /// Matched by type name alone, whatever namespace the type is in.
        /// </summary>
        static readonly HashSet<string> Stripped = new HashSet<string>
        {
            // the prefab's, which would read a controller that is not driving it
            "Hurtbox", "BodyPartSway", "ProceduralHands", "ProceduralRoll", "ProceduralLegs",
            "Visor", "StuckBlade", "ProceduralWeapon", "WeaponPickup", "ItemPickup",
            "Footprints", "FootstepFade", "DrawnTurn",
        };

        /// <summary>
        /// Scratch for Carry; GetComponentsInChildren clears it before filling it.
        /// </summary>
        static readonly List<SpriteRenderer> Carrying = new List<SpriteRenderer>();

        struct Box
        {
            /// <summary>
            /// Inclusive pixel bounds in the horse picture, with the depth the sprite is judged at.
            /// </summary>
            public int x0, y0, x1, y1;
            public float depth;
        }

        enum Kind
        {
            Torso,
            Head,
            HandRight,
            HandLeft,
            FootRight,
            FootLeft,
            Weapon,
            Shield,
        }

        struct Piece
        {
            public SpriteRenderer renderer;
            public Kind kind;
            public ProceduralWeapon weapon;
        }

        /// <summary>
        /// A copy of the person's body and feet, stripped of what drives them on foot, put on the horse.
        /// </summary>
        public static HorseRider Seat(Horse horse, GameObject person)
        {
            if (horse == null || person == null) return null;
            // The holder is inactive, so the copy's components never wake while they are being
            // stripped.
            var holder = new GameObject("Rider (copying)");
            holder.SetActive(false);
            var copy = Instantiate(person, holder.transform);
            var body = Find(copy.transform, "Body");
            var feet = Find(copy.transform, "Feet");
            if (body == null)
            {
                Destroy(holder);
                Debug.LogWarning("[" + horse.name + "] " + person.name + " has no Body to sit on a horse.", person);
                return null;
            }
            var go = new GameObject("Rider");
            go.transform.SetParent(holder.transform, false);
            body.SetParent(go.transform, false);
            if (feet != null) feet.SetParent(go.transform, false);
            // Body and feet have already been moved out, so only what is left of the copy is
            // destroyed.
            DestroyImmediate(copy);
            // Stripped before the HorseRider is added, so Strip never sees it.
            Strip(go.transform);
            var rider = go.AddComponent<HorseRider>();
            rider.Gather(body, feet);
            // Stays inactive once out of the holder; Attach and Show decide when it appears.
            go.SetActive(false);
            go.transform.SetParent(null, false);
            Destroy(holder);
            rider.Hose = HoseOf(body);
            horse.Ride(rider);
            return rider;
        }

        /// <summary>
        /// The person's own body and feet, taken off them for the ride and put back by Return.
        /// </summary>
        public static HorseRider Borrow(Horse horse, Transform body, Transform feet, Player.Character lender = null)
        {
            if (horse == null || body == null) return null;
            var go = new GameObject("Rider");
            var lifted = horse.Lifted;
            // Placed at the lifted transform first, so the parts, reparented keeping their world
            // place, start where they stood.
            if (lifted != null) go.transform.SetPositionAndRotation(lifted.position, lifted.rotation);
            var rider = go.AddComponent<HorseRider>();
            rider.Live = true;
            rider.Lender = lender;
            // A borrowed body starts shown, and Show never hides it.
            rider._shown = true;
            foreach (var part in new[] { body, feet })
            {
                if (part == null) continue;
                rider._kept.Add(new Kept
                {
                    part = part, parent = part.parent, sibling = part.GetSiblingIndex(),
                    position = part.localPosition, scale = part.localScale, rotation = part.localRotation,
                });
            }
            body.SetParent(go.transform, true);
            if (feet != null) feet.SetParent(go.transform, true);
            rider.Gather(body, feet);
            // The hands, head and feet can only be found once Gather has run; they keep their
            // parents, so only their local state matters.
            foreach (var part in new[] { rider._headHolder, rider._handLeft, rider._handRight, rider._footLeft, rider._footRight })
            {
                if (part == null) continue;
                rider._kept.Add(new Kept
                {
                    part = part, parent = part.parent, sibling = part.GetSiblingIndex(),
                    position = part.localPosition, scale = part.localScale, rotation = part.localRotation,
                });
            }
            // Weapon sprites are left out and so keep whatever sorting the ride gave them after
            // Return.
            foreach (var piece in rider._pieces)
                if (piece.kind != Kind.Weapon)
                    rider._sorted.Add((piece.renderer, piece.renderer.sortingLayerID, piece.renderer.sortingOrder,
                        piece.renderer.enabled));
            // Hair is kept too, since Turn switches hair sprites on and off.
            foreach (var hair in rider._bodyHair) Keep(rider, hair);
            foreach (var hair in rider._headHair) Keep(rider, hair);
            rider.Hose = HoseOf(body);
            horse.Ride(rider);
            return rider;
        }

        static void Keep(HorseRider rider, HairVisibility shown)
        {
            if (shown == null || shown._hairs == null) return;
            foreach (var hair in shown._hairs)
            {
                // Found the same way Turn finds it.
                var sprite = hair?.renderer != null ? hair.renderer
                    : hair?.obj != null ? hair.obj.GetComponent<SpriteRenderer>() : null;
                if (sprite != null)
                    rider._sorted.Add((sprite, sprite.sortingLayerID, sprite.sortingOrder, sprite.enabled));
            }
        }

        /// <summary>
        /// Something a borrowed rider takes up while riding, sorted with him as if hung at his side.
        /// </summary>
        public void Carry(Transform thing)
        {
            if (thing == null || !Live) return;
            // Keeps its world place as it moves under the rider.
            if (thing.parent != transform) thing.SetParent(transform, true);
            thing.GetComponentsInChildren(true, Carrying);
            foreach (var sprite in Carrying)
            {
                bool known = false;
                // A sprite already among the pieces is not added twice.
                foreach (var piece in _pieces) known |= piece.renderer == sprite;
                // Carried sprites count as Shield, which Front judges at the left hand's depth.
                if (!known) _pieces.Add(new Piece { renderer = sprite, kind = Kind.Shield });
            }
        }

        public void Uncarry(Transform thing, Transform home)
        {
            if (thing == null) return;
            // Pieces whose renderer has been destroyed go too, whatever was carried.
            _pieces.RemoveAll(piece => piece.renderer == null
                || piece.kind == Kind.Shield && piece.renderer.transform.IsChildOf(thing));
            if (thing.parent == transform) thing.SetParent(home, true);
        }

        /// <summary>
        /// True for every value but 0 and 3, including -1 before the first Face.
        /// </summary>
        public bool LeftNear => _facedBody != 0 && _facedBody != 3;

        /// <summary>
        /// Gives a borrowed body back as it was taken: sorting, flips, parents and places.
        /// </summary>
        public void Return()
        {
            // Does nothing a second time, since _kept is cleared below.
            if (!Live || _kept.Count == 0) return;
            foreach (var (renderer, layer, order, on) in _sorted)
            {
                if (renderer == null) continue;
                renderer.sortingLayerID = layer;
                renderer.sortingOrder = order;
                renderer.enabled = on;
            }
            foreach (var flipper in _bodyFlippers)
                if (flipper != null) flipper.ClearOverride();
            foreach (var flipper in _headFlippers)
                if (flipper != null) flipper.ClearOverride();
            // The body and feet go home first, then the parts hanging on them are put back in place.
            for (int pass = 0; pass < 2; pass++)
                foreach (var kept in _kept)
                {
                    bool half = kept.part == _body || kept.part == _feet;
                    if (kept.part == null || half != (pass == 0)) continue;
                    // Only the halves change parent; the other parts still hang under them and
                    // only get their local transform back.
                    if (half)
                    {
                        kept.part.SetParent(kept.parent, false);
                        kept.part.SetSiblingIndex(kept.sibling);
                    }
                    kept.part.localPosition = kept.position;
                    kept.part.localRotation = kept.rotation;
                    kept.part.localScale = kept.scale;
                }
            _kept.Clear();
            _sorted.Clear();
            _pieces.Clear();
            _bodyFlippers.Clear();
            _headFlippers.Clear();
            _bodyHair.Clear();
            _headHair.Clear();
            _body = null;
            _feet = null;
            // A returned rider has nothing left to pose.
            Act = null;
        }

        static void Strip(Transform root)
        {
            var holder = Find(root, "WeaponHolder");
            // Weapons are removed outright, before the scripts.
            if (holder != null)
                for (int i = holder.childCount - 1; i >= 0; i--)
                    DestroyImmediate(holder.GetChild(i).gameObject);
            // More than once, since a component may only go once what requires it has gone.
            for (int pass = 0; pass < 3; pass++)
            {
                var scripts = root.GetComponentsInChildren<MonoBehaviour>(true);
                // Backwards, so components found later in the list go first.
                for (int i = scripts.Length - 1; i >= 0; i--)
                {
                    var script = scripts[i];
                    if (script == null) continue;
                    if (Stripped.Contains(script.GetType().Name) || script is Player.Character)
                        DestroyImmediate(script);
                }
            }
            // Physics goes too, so the copy neither collides nor falls.
            foreach (var collider in root.GetComponentsInChildren<Collider2D>(true))
                DestroyImmediate(collider);
            foreach (var rigidbody in root.GetComponentsInChildren<Rigidbody2D>(true))
                DestroyImmediate(rigidbody);
        }

        // By name, not looking inside armour, which may carry children of the same names.
        static Transform Find(Transform root, string name)
        {
            // Depth first; the first match wins.
            if (root.name == name) return root;
            foreach (Transform child in root)
            {
                if (child.GetComponent<ArmorPiece>() != null) continue;
                var found = Find(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// True when t is root or under it; always false with no root, so a missing HeadHolder
        /// leaves no sprite counted as head.
        /// </summary>
        static bool Under(Transform t, Transform root)
        {
            for (; root != null && t != null; t = t.parent)
                if (t == root) return true;
            return false;
        }

        void Gather(Transform body, Transform feet)
        {
            _body = body;
            _feet = feet;
            _bodyRenderer = body.GetComponent<SpriteRenderer>();
            _headHolder = Find(body, "HeadHolder");
            _handLeft = Find(body, "HandL");
            _handRight = Find(body, "HandR");
            _footLeft = feet != null ? Find(feet, "FootL") : null;
            _footRight = feet != null ? Find(feet, "FootR") : null;
            _headRest = _headHolder != null ? _headHolder.localPosition : new Vector3(0f, 0.291f, 0f);
            // The scales before riding, which Place multiplies its widths onto each frame; without
            // them the width would compound.
            _bodyScale = body.localScale;
            _headScale = _headHolder != null ? _headHolder.localScale : Vector3.one;
            _handLeftScale = _handLeft != null ? _handLeft.localScale : Vector3.one;
            _handRightScale = _handRight != null ? _handRight.localScale : Vector3.one;
            foreach (var sprite in GetComponentsInChildren<SpriteRenderer>(true))
            {
                // Anything under a ProceduralWeapon counts as a weapon, even in a hand.
                var weapon = sprite.GetComponentInParent<ProceduralWeapon>(true);
                _pieces.Add(new Piece
                {
                    renderer = sprite,
                    kind = weapon != null ? Kind.Weapon : KindOf(sprite.transform),
                    weapon = weapon,
                });
            }
            foreach (var flipper in GetComponentsInChildren<DirectionFlipper>(true))
                (Under(flipper.transform, _headHolder) ? _headFlippers : _bodyFlippers).Add(flipper);
            foreach (var hair in GetComponentsInChildren<HairVisibility>(true))
                (Under(hair.transform, _headHolder) ? _headHair : _bodyHair).Add(hair);
        }

        Kind KindOf(Transform t)
        {
            // Head is tested first, then hands, then feet, so a sprite is only ever given the
            // first of these it falls under.
            if (Under(t, _headHolder)) return Kind.Head;
            if (Under(t, _handRight)) return Kind.HandRight;
            if (Under(t, _handLeft)) return Kind.HandLeft;
            if (Under(t, _footRight)) return Kind.FootRight;
            if (Under(t, _footLeft)) return Kind.FootLeft;
            return Kind.Torso;          // the torso's own, and anything hung on the body itself
        }

        /// <summary>
        /// Puts the rider on the horse's lifted transform under one SortingGroup, so the rider's own
        /// sprites compare as one thing against the horse, and makes the two front pictures and the
        /// rider's shadow volume.
        /// </summary>
        public void Attach(Transform lifted, SpriteRenderer under, Transform horse, int lightGroup)
        {
            _horse = horse;
            // The rider sits at the lifted transform's origin.
            transform.SetParent(lifted, false);
            transform.localPosition = Vector3.zero;
            gameObject.SetActive(_shown);

            var group = GetComponent<SortingGroup>();
            // Reused when the rider is attached again.
            if (group == null) group = gameObject.AddComponent<SortingGroup>();
            group.sortingLayerID = under.sortingLayerID;
            group.sortingOrder = Order;
            foreach (var part in _pieces)
                if (part.kind == Kind.FootLeft || part.kind == Kind.FootRight)
                {
                    part.renderer.sortingLayerID = under.sortingLayerID;
                    // Inside the group: the foot sprite itself at Feet, anything hung on it at
                    // Feet + 1.
                    part.renderer.sortingOrder = Feet + (part.renderer.transform == _footLeft
                        || part.renderer.transform == _footRight ? 0 : 1);
                }

            // The pictures of what stands in front of the horse: the body, and the parts over it.
            if (_frontColour == null)
            {
                _frontColour = Made(new Texture2D(BoxW, BoxH, TextureFormat.RGBA32, false, false));
                // Linear, since it holds normals rather than colours.
                _frontBumps = Made(new Texture2D(BoxW, BoxH, TextureFormat.RGBA32, false, true));
                _frontPartsColour = Made(new Texture2D(BoxW, BoxH, TextureFormat.RGBA32, false, false));
                _flat = Made(new Texture2D(BoxW, BoxH, TextureFormat.RGBA32, false, true));
                // The parts picture takes this one fixed normal at every pixel rather than the
                // horse's.
                var normal = new Color32[BoxW * BoxH];
                for (int i = 0; i < normal.Length; i++) normal[i] = new Color32(128, 140, 240, 255);
                _flat.SetPixels32(normal);
                _flat.Apply(false);
                var clear = new Color32[BoxW * BoxH];
                foreach (var texture in new[] { _frontColour, _frontBumps, _frontPartsColour })
                {
                    texture.SetPixels32(clear);
                    texture.Apply(false);
                }
            }
            _frontBody = Front("Rider Front Body", lifted, under, BodyOver, _frontColour, _frontBumps);
            _frontParts = Front("Rider Front Parts", lifted, under, PartsOver, _frontPartsColour, _flat);

            if (_shadow == null)
            {
                var light = new GameObject("Light Rider") { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
                _made.Add(light);
                _shadow = light.AddComponent<WorldLight.HeightVolume>();
                _shadow.mover = true;
                _shadow.shape = WorldLight.HeightVolume.Shape.Barrel;
                _shadow.seenAs = WorldLight.HeightVolume.SeenAs.Nothing;
                _shadow.radius = 0.15f;
                _shadow.height = 0.9f;
            }
            _shadow.lightGroup = lightGroup;
            // Under the horse, not the lifted transform, so Place sets its position in the horse's
            // frame.
            _shadow.transform.SetParent(horse, false);
            _shadow.gameObject.SetActive(_shown);
        }

        public void Detach()
        {
            // A borrowed body goes home before the rider leaves the horse.
            Return();
            transform.SetParent(null, true);
            gameObject.SetActive(false);
            // The shadow is kept for the next horse, off this one.
            if (_shadow != null)
            {
                _shadow.transform.SetParent(null, true);
                _shadow.gameObject.SetActive(false);
            }
            // The front pictures are made again by the next Attach.
            foreach (var sprite in new[] { _frontBody, _frontParts })
            {
                if (sprite == null) continue;
                // Taken out of _made, so OnDestroy does not destroy it again.
                _made.Remove(sprite.sprite);
                Destroy(sprite.sprite);
                Destroy(sprite.gameObject);
            }
            _frontBody = _frontParts = null;
        }

        // Shown or hidden along with the rider.
        SpriteRenderer Front(string name, Transform lifted, SpriteRenderer under, int order,
            Texture2D colour, Texture2D bumps)
        {
            var go = new GameObject(name) { hideFlags = HideFlags.DontSave | HideFlags.NotEditable };
            go.transform.SetParent(lifted, false);
            var sprite = go.AddComponent<SpriteRenderer>();
            // With a zero pivot, the sprite's position is its bottom-left pixel, which Front sets.
            sprite.spriteSortPoint = SpriteSortPoint.Pivot;
            sprite.sortingLayerID = under.sortingLayerID;
            sprite.sortingOrder = order;
            sprite.sharedMaterial = under.sharedMaterial;
            // 24 pixels per unit, as everywhere the rider turns pixels into units.
            var made = Sprite.Create(colour, new Rect(0f, 0f, BoxW, BoxH), Vector2.zero, 24f,
                0, SpriteMeshType.FullRect, Vector4.zero, false,
                new[] { new SecondarySpriteTexture { name = "_NormalMap", texture = bumps } });
            made.hideFlags = HideFlags.DontSave;
            _made.Add(made);
            sprite.sprite = made;
            go.SetActive(_shown);
            return sprite;
        }

        T Made<T>(T made) where T : Object
        {
            made.hideFlags = HideFlags.DontSave;
            if (made is Texture2D texture)
            {
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
            }
            _made.Add(made);
            return made;
        }

        void OnDestroy()
        {
            // Textures, sprites and the shadow's object, all made here and DontSave.
            foreach (var o in _made)
                if (o != null) Destroy(o);
            _made.Clear();
        }

        void Show(bool on)
        {
            // A borrowed body is never hidden while it is lent.
            if (_shown == on || Live && !on) return;
            _shown = on;
            gameObject.SetActive(on);
            if (_frontBody != null) _frontBody.gameObject.SetActive(on);
            if (_frontParts != null) _frontParts.gameObject.SetActive(on);
            if (_shadow != null) _shadow.gameObject.SetActive(on);
        }
    }
}

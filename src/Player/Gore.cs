using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>Damage you can see on a body without anything being hidden.
    ///
    /// The flesh breaks open where it is struck. Nothing new is drawn under the limb. Instead a holes
    /// texture is painted over the flesh, and a shader opens the flesh where the bones below can be seen
    /// through the rip. The same holes are carried by every sprite worn over the limb (bones excluded),
    /// so the rip goes through them too.
    ///
    /// Severed limbs, crushed heads and pulled organs throw blood and giblets from the GoreSheet. Struck
    /// armour is marked, dented, torn or shed depending on what it is made of.</summary>
    [DefaultExecutionOrder(1000)]
    public class Gore : MonoBehaviour
    {
        public static readonly Color32 Raw = new Color32(110, 14, 18, 255);
        public static readonly Color32 Meat = new Color32(150, 42, 48, 255);
        public static readonly Color32 Charred = new Color32(28, 20, 16, 255);

        private static Gore _host;
        private static bool _warned;

        /// <summary>
        /// Keyed by flesh renderer and shared across every character.
        /// </summary>
        private static readonly Dictionary<SpriteRenderer, Opened> Parts = new Dictionary<SpriteRenderer, Opened>();
        private static readonly List<SpriteRenderer> Scratch = new List<SpriteRenderer>();
        private static readonly List<SpriteRenderer> Gone = new List<SpriteRenderer>();
        private static readonly List<SpriteRenderer> Worn = new List<SpriteRenderer>();
        private static Material _material;
        private static MaterialPropertyBlock _block;
        private static MaterialPropertyBlock _restoring;
        private static readonly int HolesId = Shader.PropertyToID("_Holes");
        private static readonly int MatrixId = Shader.PropertyToID("_HoleMatrix");
        private static readonly int OnId = Shader.PropertyToID("_HoleOn");

        private const byte Bruised = 200;
        private const byte Bruising = 120;
        private const byte Dent = 170;
        private const byte Glint = 160;

        private static readonly Color32 Rings = new Color32(150, 152, 158, 255);
        private static readonly Color32 Rivet = new Color32(96, 92, 88, 255);
        private static readonly Color32 Stuffing = new Color32(214, 202, 170, 255);

        private class Opened
        {
            public SpriteRenderer flesh;
            public SpriteRenderer bones;
            public Texture2D holes;
            public Color32[] pixels;
            public float[] burnt;
            public bool[] through;
            public Sprite boneSprite;
            public int width, height;
            public float ppu;
            public Vector2 origin;
            public bool dirty;
            public readonly List<SpriteRenderer> covering = new List<SpriteRenderer>();
            public readonly Dictionary<SpriteRenderer, Material> was = new Dictionary<SpriteRenderer, Material>();
        }

        /// <summary>A cut along the sweep: a wandering line opened through the flesh, wider and deeper
        /// the stronger the blow, with its ends and edges only stained.</summary>
        public static void Cut(Hurtbox part, Vector2 at, Vector2 sweep, float strength)
        {
            if (part == null || strength < 0.15f) return;
            var opened = Open(part.Renderer);
            if (opened == null) return;
            // One pixel of the grid, as a distance in units.
            float w = 1f / opened.ppu;
            var along = sweep.sqrMagnitude > 0.0001f ? sweep.normalized : Random.insideUnitCircle.normalized;
            var across = new Vector2(-along.y, along.x);
            // At least 4 pixels each side, since strength below 0.15 returned early, and at most 8
            // at full strength. The full line is 2 * reach + 1 steps long.
            int reach = Mathf.RoundToInt(Mathf.Lerp(3, 8, strength));
            bool wide = strength > 0.45f;
            bool deep = strength > 0.8f;
            float wander = 0f;
            for (int i = -reach; i <= reach; i++)
            {
                // A random walk clamped to ±1 and rounded, so the line drifts at most one pixel to
                // either side.
                wander = Mathf.Clamp(wander + Random.Range(-0.5f, 0.5f), -1f, 1f);
                var p = at + along * (w * i) + across * (w * Mathf.Round(wander));
                // The last two steps at each end are only stained, which tapers the cut.
                if (Mathf.Abs(i) < reach - 1)
                {
                    Through(opened, p, Raw);
                    if (wide) Through(opened, p + across * w, Raw);
                    if (deep) Through(opened, p - across * w, Raw);
                }
                else Mark(opened, p, 0.6f, Raw);
                Mark(opened, p + across * (w * (wide ? 2f : 1f)), 0.55f, Meat);
                Mark(opened, p - across * w, 0.55f, Meat);
            }
            opened.dirty = true;
        }

        /// <summary>Heat on a point of the flesh, building up per pixel until it burns through.</summary>
        public static void Burn(SpriteRenderer flesh, Vector2 at, float amount)
        {
            if (flesh == null || amount <= 0f) return;
            var opened = Open(flesh);
            if (opened == null) return;
            float w = 1f / opened.ppu;
            for (int i = -1; i <= 1; i++)
            for (int j = -1; j <= 1; j++)
                BurnPixel(opened, at + new Vector2(i, j) * w, i == 0 && j == 0 ? amount : amount * 0.5f);
        }

        /// <summary>Once a pixel has taken enough heat it opens, charred, and chars its neighbours.</summary>
        private static void BurnPixel(Opened opened, Vector2 at, float amount)
        {
            if (!PixelAt(opened, at, out var index)) return;
            // Heat builds up across calls. A blow with amount 0.5 opens the centre on its second
            // hit and the neighbours, at half heat, on their fourth.
            opened.burnt[index] += amount;
            if (opened.burnt[index] < 1f) return;
            Through(opened, at, Charred);
            float w = 1f / opened.ppu;
            Mark(opened, at + Vector2.right * w, 0.7f, Charred);
            Mark(opened, at + Vector2.left * w, 0.7f, Charred);
            Mark(opened, at + Vector2.up * w, 0.7f, Charred);
            Mark(opened, at + Vector2.down * w, 0.7f, Charred);
            opened.dirty = true;
        }

        /// <summary>The limb is severed: both sides are punched open at the joint, the sound plays, and
        /// a few giblets fly. Joint is where it was cut, in world space; direction is the way the fatal
        /// blow arrived.</summary>
        public static void Severed(Transform limb, Transform stump, Vector2 joint, Vector2 direction, float groundY)
        {
            Hurtbox fromS = stump != null ? stump.GetComponentInParent<Hurtbox>() : null;
            Hurtbox fromL = limb != null ? limb.GetComponent<Hurtbox>() : null;
            Punch(fromS, joint);
            Punch(fromL, joint);
            // Parts in the head region sound as a decapitation, and all other parts as a sever.
            CombatSounds.Gore(fromL != null && fromL.region == Hurtbox.Region.Head ? "Decapitate" : "Sever", joint, 1f, 12f);
            CombatSounds.Gore("Spray", joint, 0.6f, 12f);
            var sheet = GoreSheet.Loaded;
            if (sheet == null) return;
            // The burst starts at least 0.02 above the ground, even when the joint sits on it or
            // below it.
            float gy = Mathf.Max(0.02f, joint.y - groundY);
            var feet = new Vector2(joint.x, groundY);
            Giblets.Burst(sheet.meat, Random.Range(1, 4), feet, gy, direction, 1.8f, 70f);
            if (Random.value < 0.4f) Giblets.Burst(Random.value < 0.5f ? sheet.bone : sheet.meatWithBone, 1, feet, gy, direction, 1.5f, 70f);
        }

        /// <summary>The head bursts open.</summary>
        public static void BurstHead(Hurtbox head, Vector2 direction)
        {
            Crush(head, direction);
        }

        /// <summary>All of the head, however it went.
        ///
        /// Severed first, gore after, so the head is gone before anything is thrown from where it was.</summary>
        public static void Crush(Hurtbox head, Vector2 direction)
        {
            // An already severed or unseverable head returns before any sound or paint.
            if (head == null || head.Part == null || head.Part.IsSevered || !head.Part.canBeSevered) return;
            bool man = head.region == Hurtbox.Region.Head;
            CombatSounds.Gore(man ? "HeadCrush" : "Crush", head.Center, 1f, 12f);
            Character owner = head.Owner;
            Dismemberment cutter = owner != null ? owner.GetComponentInChildren<Dismemberment>(true) : null;
            if (cutter == null) return;
            var joint = head.Center;
            // The ground is clamped to no higher than the joint, so gy is never negative.
            float feetY = Mathf.Min(head.GroundY, joint.y);
            var feet = new Vector2(joint.x, feetY);
            float gy = joint.y - feetY;
            var way = direction.sqrMagnitude > 0.0001f ? direction.normalized : Random.insideUnitCircle.normalized;
            // Whatever the head is wearing is gathered before the head goes, so it can be thrown off
            // instead of leaving with it.
            BloodCanvas.WornOn(head.Renderer, Worn);
            // This is a snapshot of the shared Worn list, taken before Sever runs.
            var hat = Worn.ToArray();
            // Stops before any paint, so a refused sever leaves the head as it was.
            if (!cutter.Sever(head.Part, way)) return;
            foreach (var piece in hat)
            {
                // Pieces parented under the head go with it when it is destroyed below.
                if (piece == null || piece.transform.IsChildOf(head.transform)) continue;
                piece.transform.SetParent(null, true);
                // Put back upright over the ground, or it keeps the tilt of whatever it sat on.
                ArmorPiece.OntoTheGround(piece.transform);
                // Shot from the stump like the head.
                FlyingPart.Launch(piece.transform, feetY, way * Random.Range(1.5f, 3f) + Random.insideUnitCircle, Random.Range(1.5f, 3f), Random.Range(-500f, 500f), false);
                DespawnFade.Schedule(piece.gameObject, 30f, 2f);
            }
            // The head's opened entries in Parts are cleared in LateUpdate once their renderers
            // read as null.
            Object.Destroy(head.Part.gameObject);
            // A head region gives 90 drops, anything else 50.
            int drops = man ? 90 : 50;
            for (int i = 0; i < drops; i++)
            {
                var kick = (Vector2)(Quaternion.Euler(0, 0, Random.Range(-60f, 60f)) * way) * Random.Range(1f, 5f);
                Blood.Drip(feet, gy, new Vector3(kick.x, kick.y, Random.Range(0.5f, 2.5f)), owner, Random.value < 0.5f ? 2 : 1);
            }
            var sheet = GoreSheet.Loaded;
            if (sheet != null)
            {
                if (man) Giblets.Burst(sheet.brain, 1, feet, gy, way, 2.5f, 40f);
                Giblets.Burst(sheet.bone, man ? Random.Range(3, 6) : Random.Range(1, 4), feet, gy, way, 3f, 70f);
                Giblets.Burst(sheet.meat, man ? Random.Range(3, 7) : Random.Range(2, 5), feet, gy, way, 3f, 80f);
            }
            ImpactEffects.Dust(feet, 0.4f);
            Camera.CameraShaker.ShakeAt(Camera.CameraShaker.Kind.Gore, joint, 8f, 1.5f);
        }

        /// <summary>Organs pulled from a wound; a flavour call, so it no-ops without a loaded GoreSheet.</summary>
        public static void Organs(Vector2 at, float groundY, Vector2 outward)
        {
            var sheet = GoreSheet.Loaded;
            if (sheet == null) return;
            var feet = new Vector2(at.x, groundY);
            float gy = Mathf.Max(0.02f, at.y - groundY);
            Giblets.Burst(Random.value < 0.5f ? sheet.liver : sheet.lungs, 1, feet, gy, outward, 1.2f, 50f);
            if (Random.value < 0.35f) Giblets.Burst(sheet.heart, 1, feet, gy, outward, 1f, 50f);
            Giblets.Burst(sheet.meat, Random.Range(1, 3), feet, gy, outward, 1.5f, 70f);
        }

        /// <summary>A small round hole at the struck point: the centre opened, a stained ring around it.</summary>
        public static void Punch(Hurtbox part, Vector2 at)
        {
            var opened = part != null ? Open(part.Renderer) : null;
            if (opened == null) return;
            float w = 1f / opened.ppu;
            for (int i = -2; i <= 2; i++)
            for (int j = -2; j <= 2; j++)
            {
                int radius = i * i + j * j;
                var p = at + new Vector2(i, j) * w;
                // Squared radius ≤ 1 opens the centre and its four neighbours. Up to 5 it stains a
                // ring of 16 pixels, and the four corners at 8 are left alone.
                if (radius <= 1) Through(opened, p, Raw);
                else if (radius <= 5) Mark(opened, p, 0.55f, Meat);
            }
        }

        /// <summary>The kind of wound dealt where it was struck: a blunt blow bruises the body, and each
        /// piece of armour caught by the blow is torn, holed, dented or scratched by its material.</summary>
        public static void Strike(Hurtbox part, Vector2 at, Vector2 direction, WoundKind kind, float strength, IReadOnlyList<ArmorPiece> caught)
        {
            if (part == null || part.Renderer == null) return;
            strength = Mathf.Clamp01(strength);
            bool blunt = kind == WoundKind.Blunt;
            if (blunt)
            {
                var flesh = part.Renderer;
                // A firm mark at the point, then a fainter and wider one up to a pixel away.
                int radius = strength > 0.6f ? 2 : 1;
                BodyMarks.Put(flesh, at, radius, Player.Mark.Bruise, Bruised, BodyMarks.From.Skin);
                BodyMarks.Put(flesh, at + Random.insideUnitCircle * BodyMarks.PixelSize(flesh), radius + 1, Player.Mark.Bruise, Bruising, BodyMarks.From.Skin);
            }
            if (caught == null) return;
            foreach (var armor in caught)
            {
                var worn = armor != null ? armor.GetComponent<SpriteRenderer>() : null;
                if (worn == null || worn.sprite == null) continue;
                if (!armor.Hard)
                {
                    // Soft things tear, they don't shed.
                    if (!blunt && (armor.material != ArmorPiece.Kind.Leather || strength > 0.5f))
                    {
                        Tear(armor, worn, at, direction, strength, armor.material == ArmorPiece.Kind.Leather);
                        var stuffing = armor.material == ArmorPiece.Kind.Padded ? Stuffing : armor.material == ArmorPiece.Kind.Leather ? (Color32)Color.Lerp(worn.color, Color.black, 0.3f) : (Color32)worn.color;
                        // Padded sheds 2 to 6 tufts by strength. Other soft pieces shed 0 to 2 at
                        // random.
                        int tufts = armor.material == ArmorPiece.Kind.Padded ? Mathf.RoundToInt(Mathf.Lerp(2, 6, strength)) : Random.Range(0, 3);
                        Shed(part, at, direction, stuffing, tufts, 0.8f, 1);
                    }
                    continue;
                }
                var face = worn.bounds;
                // The struck point is clamped onto this piece's box, and it stays clamped for the
                // pieces after it.
                at = face.ClosestPoint(new Vector3(at.x, at.y, face.center.z));
                if (!BodyMarks.Takes(worn)) continue;
                float w = BodyMarks.PixelSize(worn);
                if (armor.material == ArmorPiece.Kind.Mail)
                {
                    // Pierced links are holed and their rings flung out.
                    int links = Mathf.RoundToInt(Mathf.Lerp(1, 4, strength));
                    // Each link is holed up to two pixels from the point. Full strength holes 4
                    // and sheds 8 to 10 rings.
                    for (int i = 0; i < links; i++) BodyMarks.Put(worn, at + Random.insideUnitCircle * (w * 2), 0, Player.Mark.Hole, 255, BodyMarks.From.Skin);
                    Shed(part, at, direction, Rings, links * 2 + Random.Range(0, 3), 1.6f);
                }
                else if (blunt)
                {
                    // A dent and a glint beside it, now and then a rivet knocked loose.
                    int radius = strength > 0.6f ? 1 : 0;
                    BodyMarks.Put(worn, at, radius, Player.Mark.Dent, Dent, BodyMarks.From.Skin);
                    BodyMarks.Put(worn, at + new Vector2(w, -w) * (radius + 1), 0, Player.Mark.Scratch, Glint, BodyMarks.From.Skin);
                    if (strength > 0.6f && Random.value < 0.35f) Shed(part, at, direction, Rivet, 1, 2.2f, 2);
                }
                else
                {
                    var away = direction.sqrMagnitude > 0.0001f ? direction.normalized : Random.insideUnitCircle.normalized;
                    // The scratch runs 3 to 9 pixels along the blow.
                    int steps = Mathf.RoundToInt(Mathf.Lerp(1, 4, strength));
                    for (int i = -steps; i <= steps; i++) BodyMarks.Put(worn, at + away * (w * i), 0, Player.Mark.Scratch, Glint, BodyMarks.From.Skin);
                }
            }
        }

        /// <summary>The bits of armour a struck point has stripped away: a cloud of the piece's own
        /// colour, flung off the way the blow was going.</summary>
        private static void Shed(Hurtbox part, Vector2 at, Vector2 direction, Color32 colour, int count, float speed, int size = 1)
        {
            // Nothing is thrown in a headless run or for a count of zero or less.
            if (count <= 0 || Core.Headless.Active) return;
            float ground = part.GroundY;
            // Without a usable direction the cloud goes a random way.
            var away = direction.sqrMagnitude > 0.0001f ? direction.normalized : Random.insideUnitCircle.normalized;
            for (int i = 0; i < count; i++)
            {
                var velocity = (away * Random.Range(0.4f, 1f) + Random.insideUnitCircle * 0.7f) * speed;
                // A few lighter flecks across the cloud.
                var fleck = Color32.Lerp(colour, new Color32(255, 255, 255, 255), Random.value * 0.25f);
                // Debris starts at least 0.05 above the ground.
                Debris.Throw(new Vector2(at.x, ground), Mathf.Max(0.05f, at.y - ground), new Vector3(velocity.x, velocity.y, Random.Range(0.6f, 1.8f)), fleck, size);
            }
        }

        /// <summary>Tear the piece where the blow lands: a short line of holes stamped into its mark
        /// sheet along the blow's direction, only where the sprite is solid.</summary>
        private static void Tear(ArmorPiece armor, SpriteRenderer worn, Vector2 at, Vector2 direction, float strength, bool leather)
        {
            var marks = armor.GetComponentInParent<Marks>();
            var sheet = marks != null ? marks.For(worn) : null;
            if (sheet == null) return;
            var bounds = worn.bounds;
            at = bounds.ClosestPoint(new Vector3(at.x, at.y, bounds.center.z));
            if (!Marks.Texel(worn, at, out var start)) return;
            var solids = SheetLayout.Alpha(worn.sprite.texture);
            var away = direction.sqrMagnitude > 0.0001f ? direction.normalized : Random.insideUnitCircle.normalized;
            // Texels are in the unflipped sprite, so a flipped sprite has the blow's x mirrored.
            if (worn.flipX) away.x = -away.x;
            // Leather only reaches here above 0.5, so its steps always round to 1 and it tears
            // three texels. Others tear 3 to 7.
            int steps = Mathf.RoundToInt(Mathf.Lerp(leather ? 0 : 1, leather ? 1 : 3, strength));
            for (int i = -steps; i <= steps; i++)
            {
                var texel = start + Vector2Int.RoundToInt(away * i);
                if (SheetLayout.Solid(solids, texel)) marks.Stamp(sheet, texel, Player.Mark.Hole, 255, Player.Mark.Hole, 0, false);
            }
        }

        /// <summary>A part opened for the first time: its bones found, a holes grid sized to cover the
        /// flesh and everything worn on it (mirrored, so flips stay inside), and every covering renderer
        /// switched onto the shared gore material.</summary>
        private static Opened Open(SpriteRenderer flesh)
        {
            if (flesh == null || flesh.sprite == null) return null;
            // The grid and the covering list are fixed the first time a part opens. Anything worn
            // on it later does not carry the holes.
            if (Parts.TryGetValue(flesh, out var opened)) return opened;
            var bones = BonesUnder(flesh);
            // A part with no readable bones under it never opens, and every wound call on it does
            // nothing.
            if (bones == null) return null;
            if (_host == null) _host = new GameObject("Gore").AddComponent<Gore>();
            var sprite = flesh.sprite;
            float ppu = sprite.pixelsPerUnit;
            var bounds = sprite.bounds;
            BloodCanvas.WornOn(flesh, Scratch);
            // Bones are left off the covering list so the rip shows them rather than cutting
            // through them.
            Scratch.RemoveAll(IsBone);
            foreach (var worn in Scratch)
            {
                if (worn.sprite == null) continue;
                var area = worn.sprite.bounds;
                // All four corners are taken because a rotated worn sprite can reach past its own
                // min and max once it is carried into the flesh's space.
                foreach (var corner in new[] { area.min, area.max, new Vector3(area.min.x, area.max.y), new Vector3(area.max.x, area.min.y) })
                    bounds.Encapsulate(flesh.transform.InverseTransformPoint(worn.transform.TransformPoint(corner)));
            }
            // The box is mirrored about the local x axis, so a flipX that folds a point to -x
            // still lands inside the grid.
            bounds.Encapsulate(new Vector3(-bounds.min.x, bounds.min.y));
            bounds.Encapsulate(new Vector3(-bounds.max.x, bounds.max.y));
            opened = new Opened
            {
                flesh = flesh,
                bones = bones,
                ppu = ppu,
                origin = (Vector2)bounds.min - Vector2.one * (4f / ppu),
                width = Mathf.Clamp(Mathf.CeilToInt(bounds.size.x * ppu) + 8, 1, 512),
                height = Mathf.Clamp(Mathf.CeilToInt(bounds.size.y * ppu) + 8, 1, 512)
            };
            opened.pixels = new Color32[opened.width * opened.height];
            opened.burnt = new float[opened.pixels.Length];
            opened.through = new bool[opened.pixels.Length];
            opened.boneSprite = bones.sprite;
            opened.holes = new Texture2D(opened.width, opened.height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "Gore Holes",
                hideFlags = HideFlags.DontSave
            };
            opened.covering.Add(flesh);
            opened.covering.AddRange(Scratch);
            foreach (var cover in opened.covering)
            {
                // The old material is kept so Restore can put it back.
                opened.was[cover] = cover.sharedMaterial;
                cover.sharedMaterial = Material();
            }
            opened.dirty = true;
            Parts[flesh] = opened;
            return opened;
        }

        /// <summary>The first child sprite drawn under the flesh that is not a part of its own; its
        /// texture has to be readable, or it is passed over with a single warning.</summary>
        private static SpriteRenderer BonesUnder(SpriteRenderer flesh)
        {
            foreach (Transform child in flesh.transform)
            {
                if (!child.TryGetComponent<SpriteRenderer>(out var bones) || bones.sprite == null) continue;
                if (child.GetComponent<Hurtbox>() != null || child.GetComponentInChildren<Hurtbox>(true) != null) continue;
                if (!DrawnBefore(bones, flesh)) continue;
                // Only readable textures are kept, because BoneAt reads their pixels.
                if (bones.sprite.texture.isReadable) return bones;
                // The warning is given once per run, however many parts fail.
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("Gore: the bones under " + flesh.name + " (" + bones.sprite.texture.name + ") need Read/Write on in their import settings.");
                }
            }
            return null;
        }

        /// <summary>Whether this sprite is the bones of a part: not a part itself, parented to a part's
        /// sprite, and drawn before it.</summary>
        public static bool IsBone(SpriteRenderer sprite)
        {
            if (sprite == null || sprite.GetComponent<Hurtbox>() != null || sprite.transform.parent == null) return false;
            var over = sprite.transform.parent.GetComponent<SpriteRenderer>();
            return over != null && over.GetComponent<Hurtbox>() != null && DrawnBefore(sprite, over);
        }

        private static bool DrawnBefore(SpriteRenderer under, SpriteRenderer over)
        {
            int layers = SortingLayer.GetLayerValueFromID(under.sortingLayerID)
                .CompareTo(SortingLayer.GetLayerValueFromID(over.sortingLayerID));
            // The sorting layer decides first, and order in layer only breaks a tie.
            return layers < 0 || (layers == 0 && under.sortingOrder < over.sortingOrder);
        }

        /// <summary>The one material every covering renderer shares while a part is open.</summary>
        private static Material Material()
        {
            if (_material != null) return _material;
            // A shader in Resources wins, and Shader.Find is the fallback.
            var shader = Resources.Load<Shader>("GoreFlesh") ?? Shader.Find("Hidden/GoreFlesh");
            _material = new Material(shader) { name = "Gore Flesh", hideFlags = HideFlags.HideAndDontSave };
            return _material;
        }

        /// <summary>The pixel of a part's texel grid under a world point (flips folded out).</summary>
        private static bool PixelAt(Opened opened, Vector2 world, out int index)
        {
            // The point is taken into the flesh's local space with flips folded out, then made
            // relative to the grid corner.
            var local = Flipped(opened.flesh, opened.flesh.transform.InverseTransformPoint(world)) - opened.origin;
            int x = Mathf.FloorToInt(local.x * opened.ppu);
            int y = Mathf.FloorToInt(local.y * opened.ppu);
            // The index is only valid when this returns true, because it is computed before the
            // range check.
            index = y * opened.width + x;
            return x >= 0 && y >= 0 && x < opened.width && y < opened.height;
        }

        /// <summary>Open a pixel through: fully over the bones, a little less elsewhere.</summary>
        private static void Through(Opened opened, Vector2 world, Color32 edge)
        {
            if (PixelAt(opened, world, out var index)) opened.through[index] = true;
            // Pixels over solid bone open fully, and elsewhere they reach 0.85 alpha.
            if (BoneAt(opened.bones, world)) Mark(opened, world, 1f, edge);
            else Mark(opened, world, 0.85f, edge);
        }

        private static Vector2 Flipped(SpriteRenderer flesh, Vector2 local)
        {
            return new Vector2(flesh.flipX ? -local.x : local.x, flesh.flipY ? -local.y : local.y);
        }

        /// <summary>Mark a pixel 0..1 (rounded to a byte; only ever raises it).</summary>
        private static void Mark(Opened opened, Vector2 world, float amount, Color32 colour)
        {
            if (!PixelAt(opened, world, out var index)) return;
            byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(amount) * 255f);
            var was = opened.pixels[index];
            // A weaker mark never lowers a pixel, so a stain cannot cover an opened pixel. A
            // stronger one replaces the colour as well.
            if (alpha <= was.a) return;
            opened.pixels[index] = new Color32(colour.r, colour.g, colour.b, alpha);
            opened.dirty = true;
        }

        /// <summary>Whether a world point is over a solid pixel of the bones sprite.</summary>
        private static bool BoneAt(SpriteRenderer bones, Vector2 world)
        {
            if (bones == null || bones.sprite == null || !bones.enabled) return false;
            var sprite = bones.sprite;
            var local = (Vector2)bones.transform.InverseTransformPoint(world);
            if (bones.flipX) local.x = -local.x;
            if (bones.flipY) local.y = -local.y;
            var rect = sprite.textureRect;
            // The pivot is in pixels, so this gives a pixel within the sprite's own rect.
            // textureRect then places that pixel in the atlas.
            int x = Mathf.FloorToInt(local.x * sprite.pixelsPerUnit + sprite.pivot.x);
            int y = Mathf.FloorToInt(local.y * sprite.pixelsPerUnit + sprite.pivot.y);
            if (x < 0 || y < 0 || x >= rect.width || y >= rect.height) return false;
            // GetPixel throws on a texture without Read/Write.
            try { return sprite.texture.GetPixel((int)rect.x + x, (int)rect.y + y).a > 0.5f; }
            catch (UnityException) { return false; } // unreadable: carry on as though not over the bones
        }

        /// <summary>
        /// DefaultExecutionOrder(1000) runs this after scripts on the default order, so the hole
        /// properties are set last each frame.
        /// </summary>
        private void LateUpdate()
        {
            using (Environment.BuildTimes.Time("Gore")) LateUpdateTimed();
        }

        private void LateUpdateTimed()
        {
            if (_block == null) _block = new MaterialPropertyBlock();
            Gone.Clear();
            foreach (var pair in Parts)
            {
                var opened = pair.Value;
                // A destroyed flesh renderer compares equal to null through Unity's equality, so
                // its entry is dropped in the cleanup below.
                if (pair.Key == null) { Gone.Add(pair.Key); continue; }
                // The bones were swapped for another sprite: the holes are refitted to it.
                if (opened.bones != null && opened.bones.sprite != opened.boneSprite)
                {
                    opened.boneSprite = opened.bones.sprite;
                    Refit(opened);
                }
                if (opened.holes == null) { Gone.Add(pair.Key); continue; }
                if (opened.dirty && opened.holes != null)
                {
                    opened.holes.SetPixels32(opened.pixels);
                    opened.holes.Apply();
                    opened.dirty = false;
                }
                // World space onto the flesh's own (flipped) local space, and that onto the holes
                // texture — re-sent every frame, so a moving body cannot pull the holes free of it.
                var texel = Matrix4x4.Scale(new Vector3(opened.ppu / opened.width, opened.ppu / opened.height, 1f))
                            * Matrix4x4.Translate(-(Vector3)opened.origin);
                var fromFlip = Matrix4x4.Scale(new Vector3(opened.flesh.flipX ? -1f : 1f, opened.flesh.flipY ? -1f : 1f, 1f));
                var onto = texel * fromFlip * opened.flesh.transform.worldToLocalMatrix;
                var root = opened.flesh.transform.root;
                // The loop walks backwards, so RemoveAt does not skip the entry after a removed
                // one.
                for (int i = opened.covering.Count - 1; i >= 0; i--)
                {
                    var cover = opened.covering[i];
                    if (cover == null) { opened.covering.RemoveAt(i); continue; }
                    // A covering sprite that has left the body no longer carries the holes.
                    if (cover != opened.flesh && cover.transform.root != root) { Restore(opened, cover); opened.covering.RemoveAt(i); continue; }
                    // The existing block is read back first, so properties other renderers'
                    // scripts have set on this sprite stay as they are.
                    cover.GetPropertyBlock(_block);
                    _block.SetTexture(HolesId, opened.holes);
                    _block.SetMatrix(MatrixId, onto);
                    _block.SetFloat(OnId, 1f);
                    cover.SetPropertyBlock(_block);
                }
            }
            // Entries are removed after the loop, because Parts cannot change while it is being
            // enumerated.
            foreach (var killed in Gone)
            {
                if (Parts.TryGetValue(killed, out var opened))
                {
                    foreach (var cover in opened.covering) Restore(opened, cover);
                    if (opened.holes != null) Destroy(opened.holes);
                }
                Parts.Remove(killed);
            }
        }

        /// <summary>The opened pixels recomputed against the bones as they are now.</summary>
        private static void Refit(Opened opened)
        {
            float w = 1f / opened.ppu;
            for (int y = 0; y < opened.height; y++)
            for (int x = 0; x < opened.width; x++)
            {
                int index = y * opened.width + x;
                if (!opened.through[index]) continue;
                var local = opened.origin + new Vector2(x + 0.5f, y + 0.5f) * w;
                var world = (Vector2)opened.flesh.transform.TransformPoint(Flipped(opened.flesh, local));
                var value = opened.pixels[index];
                // Refit redoes Through's rule for every opened pixel. 255 goes over bone, and 217
                // is 0.85 * 255 = 216.75 rounded, as Through marks off the bone.
                value.a = BoneAt(opened.bones, world) ? (byte)255 : (byte)217;
                opened.pixels[index] = value;
            }
            opened.dirty = true;
        }

        /// <summary>The covering sprite put back on its own material.</summary>
        private static void Restore(Opened opened, SpriteRenderer covering)
        {
            if (covering == null) return;
            if (_restoring == null) _restoring = new MaterialPropertyBlock();
            covering.GetPropertyBlock(_restoring);
            // The marks texture in this property block is handed back to the marks.
            var cloth = _restoring.HasTexture(Marks.MarksId) ? _restoring.GetTexture(Marks.MarksId) : null;
            covering.SetPropertyBlock(null);
            if (opened.was.TryGetValue(covering, out var material)) covering.sharedMaterial = material;
            Marks.Reshow(covering, cloth);
        }
    }
}

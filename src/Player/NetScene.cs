using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Net.Wire;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Player
{
    /// Which eye and which skin a character chose, and how a body is dressed in them.
    public static class BodyLook
    {
        const string Sheet = "ManBody";
        static Material _material;
        static MaterialPropertyBlock _block;


        public static int SkinCount => Skins.Length + Modding.ModBodies.Count;

        /// <summary>
        /// Built-in skins come first and mod bodies follow. With 5 built-in skins, skin 7 is mod
        /// body 2. Any index below Skins.Length, negative ones included, gives null.
        /// </summary>
        public static Modding.ModBodies.Body ModBody(int skin) =>
            skin < Skins.Length ? null : Modding.ModBodies.At(skin - Skins.Length);
        public static string SkinName(int skin) =>
            ModBody(skin) is { } b ? b.Title : $"{Skins[Mathf.Clamp(skin, 0, Skins.Length - 1)].Item1} skin";

        public static int EyeCount(int skin) => ModBody(skin) is { Paints: { Count: > 0 } } b ? b.Paints.Count : Eyes.Length;
        public static string EyeRow(int skin) => ModBody(skin) is { Paints: { Count: > 0 } } ? "Paint" : "Eyes";
        public static string EyeName(int skin, int eye) => ModBody(skin) is { Paints: { Count: > 0 } } b
            ? b.Paints[Mathf.Clamp(eye, 0, b.Paints.Count - 1)].Item1
            : $"{Eyes[Mathf.Clamp(eye, 0, Eyes.Length - 1)].Item1} eyes";

        public static Color32 EyeSwatch(int skin, int eye) => ModBody(skin) is { Paints: { Count: > 0 } } b
            ? (Color32)Multiply(b.Swatch, Paint(skin, eye))
            : Eyes[Mathf.Clamp(eye, 0, Eyes.Length - 1)].Item2;
        /// The tint the chosen paint of a mod body lays over its parts; white for the man's own body
        /// or a mod body without paints.
        public static Color Paint(int skin, int eye) => ModBody(skin) is { Paints: { Count: > 0 } } b
            ? b.Paints[Mathf.Clamp(eye, 0, b.Paints.Count - 1)].Item2
            : Color.white;
        static Color Multiply(Color32 a, Color b)
        {
            // Converts the swatch bytes to 0-1 before multiplying. Swatch r 200 with paint r 0.5
            // gives about 0.39. Alpha is always 1.
            return new Color(a.r / 255f * b.r, a.g / 255f * b.g, a.b / 255f * b.b, 1f);
        }
        public static Color32 SkinSwatch(int skin) => ModBody(skin) is { } b ? b.Swatch : Skins[Mathf.Clamp(skin, 0, Skins.Length - 1)].Item2;
        /// <summary>
        /// Replacing the tables and dropping the material clears state left from an earlier play
        /// session in the editor.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _material = null;
            _block = null;
            _own = new ConditionalWeakTable<SpriteRenderer, Own>();
            _chosen = new ConditionalWeakTable<GameObject, Chosen>();
        }

        /// The body's picks, or the first of each when it never chose any.
        public static (int Eye, int Skin) Of(GameObject body) =>
            body != null && _chosen.TryGetValue(body, out var c) ? (c.Eye, c.Skin) : (0, 0);

        /// The same picks, packed as the wire carries them.
        public static int PackOf(GameObject body) { var (e, s) = Of(body); return ModCaps.Look(e, s); }

        /// And read back on the far side.
        public static (int Eye, int Skin) Unpack(int packed) => ModCaps.Unlook(packed);

        /// <summary>
        /// Each channel of the chosen skin divided by Fair's, so Fair gives white. Pale gives about
        /// (216/202, 170/148, 146/117) = (1.07, 1.15, 1.25). Channels can go above 1, and mod skins
        /// always give white.
        /// </summary>
        public static Color SkinTint(int skin)
        {
            if (skin >= Skins.Length) return Color.white;
            Color32 p = Skins[Mathf.Clamp(skin, 0, Skins.Length - 1)].Item2, b = Skins[0].Item2;
            return new Color(p.r / (float)b.r, p.g / (float)b.g, p.b / (float)b.b, 1f);
        }

        public static readonly (string, Color32)[] Eyes =
        {
            ("Blue", new Color32(91, 110, 225, 255)), ("Grey", new Color32(138, 151, 166, 255)),
            ("Green", new Color32(95, 138, 88, 255)), ("Hazel", new Color32(141, 107, 60, 255)),
            ("Brown", new Color32(107, 66, 40, 255)), ("Dark brown", new Color32(59, 38, 26, 255)),
        };
        public static readonly (string, Color32)[] Skins =
        {
            ("Fair", new Color32(202, 148, 117, 255)), ("Pale", new Color32(216, 170, 146, 255)),
            ("Ruddy", new Color32(207, 138, 108, 255)), ("Olive", new Color32(185, 140, 98, 255)),
            ("Weathered", new Color32(171, 119, 85, 255)),
        };
        /// <summary>
        /// The same value as the Blue entry in Eyes, so picking Blue leaves iris pixels as drawn.
        /// </summary>
        static readonly Color32 Iris = new Color32(91, 110, 225, 255);
        static readonly Color32[] SkinKeys =
        {
            new Color32(219, 172, 147, 255), new Color32(202, 148, 117, 255),
            new Color32(186, 131, 99, 255), new Color32(208, 138, 97, 255),
        };

        static readonly int EyeId = Shader.PropertyToID("_EyeColor"), SkinId = Shader.PropertyToID("_SkinTint");

        /// A body's picks, and the scale it had before a mod body's size was put on it.
        sealed class Chosen { public int Eye, Skin; public bool Sized; public Vector3 Made; }
        static readonly List<SpriteRenderer> Found = new List<SpriteRenderer>();

        /// The sprite the chosen mod body draws in place of one cut from the man's own sheet.
        public static Sprite Drawn(Sprite ours, int skin)
        {
            // Only sprites cut from the man's sheet are replaced, and every other sprite passes
            // through.
            var m = OfBody(ours) ? ModBody(skin) : null;
            return m == null ? ours : Modding.ModBodies.Swap(m, ours);
        }
        sealed class Own { public Sprite Sprite, Down, Left, Right, Up; }
        static ConditionalWeakTable<GameObject, Chosen> _chosen = new ConditionalWeakTable<GameObject, Chosen>();
        /// Each sprite this has dressed, and the one it carried there itself - repainted from that, never
        /// from a sprite this one put down, so swapping a mod body out leaves the man rather than the
        /// last skin it was given.
        static ConditionalWeakTable<SpriteRenderer, Own> _own = new ConditionalWeakTable<SpriteRenderer, Own>();

        /// <summary>
        /// The first call records the renderer's sprite and the flipper's four sprites as they
        /// stand; every later call swaps from those. A renderer whose sprite and flipper down
        /// sprite are both off the sheet is never recorded, so Put leaves it unpainted.
        /// </summary>
        static void Dress(SpriteRenderer r, Modding.ModBodies.Body body)
        {
            /// The man's own sprite becomes the chosen body's, through the sheet it was cut from.
            Sprite As(Sprite s) => body != null && s != null ? Modding.ModBodies.Swap(body, s) : s;
            var live = r.GetComponent<DirectionFlipper>();
            if (!_own.TryGetValue(r, out var own))
            {
                if (!OfBody(r.sprite) && (live == null || !OfBody(live.down))) return;
                own = new Own { Sprite = r.sprite };
                if (live != null) { own.Down = live.down; own.Left = live.left; own.Right = live.right; own.Up = live.up; }
                _own.Add(r, own);
            }
            // With no mod body, As hands the recorded sprite back unchanged, which restores the
            // man's own sprites.
            r.sprite = As(own.Sprite);
            if (live != null)
            {
                live.down = As(own.Down); live.left = As(own.Left); live.right = As(own.Right); live.up = As(own.Up);
                live.Refresh();
            }
        }
        public static void Put(GameObject body, int eye, int skin)
        {
            if (body == null) return;
            var kept = _chosen.GetOrCreateValue(body);
            kept.Eye = eye; kept.Skin = skin;
            /// The size is taken from the scale the body had the first time - a second build keeps the
            /// size it was given instead of growing again.
            var size = ModBody(skin)?.Size ?? 1f;
            // Once a body has been sized it is always rescaled from the scale it first had, so
            // going back to size 1 restores that scale: Made (1,1,1) at size 1.2 gives
            // (1.2,1.2,1), and size 1 afterwards gives (1,1,1) again. Z is never scaled.
            if (kept.Sized || size != 1f)
            {
                if (!kept.Sized) { kept.Made = body.transform.localScale; kept.Sized = true; }
                body.transform.localScale = new Vector3(kept.Made.x * size, kept.Made.y * size, kept.Made.z);
            }
            Modding.ModBodies.Equip(body, ModBody(skin));
            /// A headless run draws nothing, so the painting stops here.
            if (Core.Headless.Active) return;
            if (_material == null)
            {
                var shader = Resources.Load<Shader>("Shaders/BodyLook");
                // Without the shader Put returns here, before hair, voice or sprites are touched.
                // The load is tried again on the next call.
                if (shader == null) return;
                _material = new Material(shader) { name = "Body look" };
            }
            // One block serves every renderer. Reading each renderer's block first keeps its other
            // properties while eye and skin are overwritten.
            _block ??= new MaterialPropertyBlock();
            // Found is a shared buffer, cleared here so renderers from the last body are not
            // dressed again.
            Found.Clear();
            body.GetComponentsInChildren(true, Found);
            var mine = ModBody(skin);
            var hair = body.GetComponentInChildren<HairPiece>(true);
            if (hair != null) hair.gameObject.SetActive(mine == null || !mine.Bald);
            /// A mod body with voice lines speaks through a BodyVoice; any other body has it switched off.
            var voice = body.GetComponent<BodyVoice>();
            if (mine is { Spot: { Length: > 0 } } && !Core.Headless.Active)
                (voice != null ? voice : body.AddComponent<BodyVoice>()).enabled = true;
            else if (voice != null)
                voice.enabled = false;
            foreach (var r in Found)
            {
                // Armour and hair keep their own look.
                if (r.GetComponentInParent<ArmorPiece>(true) != null) continue;
                if (r.GetComponentInParent<HairPiece>(true) != null) continue;
                // Gore bones show only on the man's own body and are hidden under any mod body.
                if (Gore.IsBone(r)) { r.enabled = mine == null; continue; }
                Dress(r, mine);
                /// The skin, the eye and the paint go on the sheet's parts alone - whatever `Dress` did
                /// not take as its own is left as it is.
                if (!_own.TryGetValue(r, out var own)) continue;
                var paint = Paint(skin, eye);
                // The paint replaces rgb only, so the renderer's alpha carries through.
                r.color = new Color(paint.r, paint.g, paint.b, r.color.a);
                if (r.sharedMaterial != _material) r.sharedMaterial = _material;
                r.GetPropertyBlock(_block);
                _block.SetColor(EyeId, Eyes[Mathf.Clamp(eye, 0, Eyes.Length - 1)].Item2);
                _block.SetColor(SkinId, SkinTint(skin));
                r.SetPropertyBlock(_block);
            }
            // Fitted after the sprites are swapped, so it sees the mod body's sprites.
            Modding.ModBodies.Fit(body, mine);
        }

        /// <summary>
        /// A match allows up to 3 either way on each of r, g and b, and alpha is ignored.
        /// </summary>
        static bool Near(Color32 a, Color32 b) =>
            Mathf.Abs(a.r - b.r) <= 3 && Mathf.Abs(a.g - b.g) <= 3 && Mathf.Abs(a.b - b.b) <= 3;

        /// A pixel of the man's sheet recoloured to the chosen eye and skin.
        public static Color32 Remap(Color32 c, int eye, int skin)
        {
            // Mod skins bring their own sprites, so their pixels are left untouched.
            if (skin >= Skins.Length) return c;
            // The iris is tested before the skin keys, and alpha is kept from the source pixel.
            if (Near(c, Iris)) { var e = Eyes[Mathf.Clamp(eye, 0, Eyes.Length - 1)].Item2; return new Color32(e.r, e.g, e.b, c.a); }
            for (int i = 0; i < SkinKeys.Length; i++)
                if (Near(c, SkinKeys[i]))
                {
                    var t = SkinTint(skin);
                    // Key pixels are multiplied by the tint and clamped, because the tint can
                    // exceed 1. A Fair pixel with r 202 under Pale becomes about 216.
                    return new Color32((byte)Mathf.Clamp(c.r * t.r, 0, 255), (byte)Mathf.Clamp(c.g * t.g, 0, 255),
                                       (byte)Mathf.Clamp(c.b * t.b, 0, 255), c.a);
                }
            return c;
        }
        public static bool OfBody(Sprite s) => s != null && s.texture != null && s.texture.name == Sheet;
    }

    /// Child of a BodyPart pivot - reads tilt, lean, impulse and limb bounce to add positional/rotational sway.
    public class BodyPartSway : MonoBehaviour
    {
        [Header("References")]
        public Character player;
        public bool counterParentTilt;

        [Header("Tilt (Z rotation from sideways movement)")]
        public float tiltAngle = 12f;
        public float tiltSpring = 40f;
        public float tiltDamping = 0.5f;

        [Header("Positional Sway")]
        public float swayAmount = 0.05f;
        public float swaySpring = 35f;
        public float swayDamping = 0.45f;

        [Header("Forward Lean (from forward/back movement)")]
        public float leanScale = 0.03f;

        [Header("Breathing")]
        public float breathAmount = 0.02f;
        public float breathSpeed = 2f;
        public float breathTimeOffset;

        [Header("Walk Bob")]
        public float walkBobAmount = 0.04f;
        public float walkBobSpeed = 8f;
        public float walkBobTimeOffset;
        [Tooltip("Degrees it rocks with each step, in time with the feet.")]
        public float stepRock;
        [Tooltip("Moves against the bob and rock of the part it sits on by this share - a head kept steadier "
               + "than the shoulders under it. Its own bob is not used then.")]
        [Range(0f, 1f)] public float counterBob;

        [Header("Facing")]
        [Tooltip("Mirror this part to face the direction the player last moved.")]
        public bool flipX = false;

        [Header("Mouse Look")]
        [Tooltip("Tilt this part toward what the character aims at - the mouse for the player, a target for an NPC. Heads and eyes, mostly.")]
        public bool lookAtMouse = false;
        [Header("Slope")]
        [Tooltip("Leant into a hard climb: how far it goes ahead, world units, and degrees over - half as much back going steeply down. Only the part everything else sits on; the rest go with it.")]
        public Vector2 hillLean = new Vector2(0.03f, 6f);
        public float lookAngle = 15f;
        public float lookSmooth = 8f;

        [Header("Impulse (hits / attacks)")]
        public float impulseRotation = 12f;
        public float impulsePosition = 0.15f;

        /// Off while a pose is what drives the part, so its own tilt doesn't fight the pose's.
        public bool Posed { get; set; } = true;

        [Header("Idle Micro-Movement")]
        public float idleRotJitter = 1.5f;
        public float idlePosJitter = 0.005f;
        public float jitterSpeed = 0.7f;

        [HideInInspector] public float tiltVelocity;
        [HideInInspector] public Vector2 swayVelocity;

        float _currentTilt;
        Vector2 _currentSway;
        float _impulseTension;
        float _noiseOffsetX, _noiseOffsetY, _noiseOffsetR;
        float _currentLook;
        Vector3 _baseLocalPosition;
        /// The vertical bob and the rock this part is at - a part hung off it with counterBob set moves
        /// against them.
        public float Bob { get; private set; }
        public float Rock { get; private set; }

        /// The legs whose step drives the bob and rock, when the character has them.
        ProceduralLegs _legs;
        BodyPartSway _under;

        void Start()
        {
            // Random offsets keep parts from breathing and bobbing in step, and adding them keeps
            // any offset set in the inspector.
            breathTimeOffset += Random.value * 10f;
            walkBobTimeOffset += Random.value * 10f;
            breathSpeed *= Random.Range(0.85f, 1.15f);
            if (player == null)
                player = GetComponentInParent<Character>();

            _noiseOffsetX = Random.Range(0f, 100f);
            _noiseOffsetY = Random.Range(0f, 100f);
            _noiseOffsetR = Random.Range(0f, 100f);
            // The rest position is captured once, and every frame's offsets are measured from it.
            _baseLocalPosition = transform.localPosition;
            _legs = player != null ? player.GetComponentInChildren<ProceduralLegs>() : null;
            /// The part this one hangs off, if any.
            _under = transform.parent != null ? transform.parent.GetComponentInParent<BodyPartSway>() : null;
        }

        void LateUpdate()
        {
            /// Nothing to do without a character, or while a pose drives the part.
            if (player == null || player.rb == null || !Posed) return;

            Transform self = transform;
            Vector2 vel = player.rb.linearVelocity;
            // 0 at rest, and 1 at maxSpeed or faster.
            float speed01 = Mathf.Clamp01(vel.magnitude / player.maxSpeed);

            // A hit stiffens the springs, easing off over a third of a second.
            _impulseTension = Mathf.MoveTowards(_impulseTension, 0f, 3f * Time.deltaTime);
            // 13 at a fresh hit, back to 1 after a third of a second.
            float impulseScale = 1f + _impulseTension * 12f;

            float dirScale = 1f;
            if (flipX)
            {
                Vector3 scale = self.localScale;
                float sx = player.FacingLeft ? -Mathf.Abs(scale.x) : Mathf.Abs(scale.x);
                // The scale is written only when its sign must change.
                if (sx != scale.x) { scale.x = sx; self.localScale = scale; }
                dirScale = player.FacingLeft ? -1f : 1f;
            }

            // counterParentTilt: cancel the parent's Z rotation so a lean/hit on a parent doesn't stack with this part's tilt on top.
            float parentTiltComp = 0f;
            Transform parent = counterParentTilt ? self.parent : null;
            if (parent != null)
            {
                float parentZ = parent.localRotation.eulerAngles.z;
                // eulerAngles are 0-360, so 350 becomes -10 before being negated.
                if (parentZ > 180f) parentZ -= 360f;                        // normalize to [-180, 180]
                parentTiltComp = -parentZ;                                  // negate: exact cancel under parent
            }

            // At full speed rightward with tiltAngle 12, the target is -12 degrees, mirrored when
            // facing left.
            float targetTilt = (-vel.x / player.maxSpeed * tiltAngle * dirScale) + parentTiltComp;
            // Up to 13× the spring stiffness at full impulse; damping unchanged.
            Core.Spring.Step(ref _currentTilt, ref tiltVelocity, targetTilt,
                             tiltSpring * impulseScale, tiltDamping, Time.deltaTime);

            float t = Time.time * jitterSpeed;
            float idleFactor = 1f - speed01;
            // Noise is centred to the range -1 to 1 and fades out as speed rises, reaching zero at
            // full speed.
            float rotJitter = ((Mathf.PerlinNoise(t + _noiseOffsetR, 0f) - 0.5f) * 2f) * idleRotJitter * idleFactor;
            float idleX     = ((Mathf.PerlinNoise(t + _noiseOffsetX, 0f) - 0.5f) * 2f) * idlePosJitter * idleFactor;
            float idleY     = ((Mathf.PerlinNoise(0f, t + _noiseOffsetY) - 0.5f) * 2f) * idlePosJitter * idleFactor;

            float lookOffset = 0f;
            if (lookAtMouse)
            {
                // Toward wherever the character looked - the mouse, or a target the AI controller set.
                Vector2 toPoint = player.AimPoint - (Vector2)self.position;
                float toPointMag = toPoint.magnitude;
                // The sine of the angle to the aim point, so a point straight above gives the full
                // lookAngle. Points closer than 0.01 give no look, which avoids dividing by almost
                // nothing.
                float lookRatio = toPointMag > 0.01f ? toPoint.y / toPointMag : 0f;
                float targetLook = lookRatio * lookAngle * dirScale;
                _currentLook = Core.Smooth.Damp(_currentLook, targetLook, lookSmooth, Time.deltaTime);
                lookOffset = _currentLook;
            }

            // Walk bob: from the legs' bounce when there are legs, else a sine of its own; both fade with speed.
            float bob = _legs != null
                ? _legs.Bounce * walkBobAmount * 0.5f * speed01
                : Mathf.Sin((Time.time + walkBobTimeOffset) * walkBobSpeed * Mathf.PI)
                  * walkBobAmount * speed01;
            // Rock comes only from legs; without them it stays 0.
            float rock = _legs != null ? _legs.Stride * stepRock * speed01 : 0f;
            // A torso rocks against the hips' bob rather than copying it - both dipping together is the
            // torso rolling over the feet, exactly what its own bob would be on top of the hips'.
            if (counterBob > 0f && _under != null)
            {
                // Replaces this part's own bob and rock. It reads whatever _under last stored,
                // which may be this frame's value or the last one's.
                bob = -_under.Bob * counterBob;
                rock = -_under.Rock * counterBob;
            }

            // The slope it's standing on - raised over a slope going up, settled down it, and leaned into
            // the climb: the whole body of it, since the part the others hang off carries them all. Held
            // off a part that hangs off another, which follows that one's own lean instead.
            Incline hill = player.Incline;
            float climb = 0f;
            Vector2 way = Vector2.zero;
            // Only the root part follows the slope, because parts hung off it move with it
            // already.
            if (hill != null && _under == null)
            {
                // Bob grows to 1.8 times its size on a full climb.
                bob *= 1f + 0.8f * hill.Up;
                // Going down counts for half: Up 1 gives climb 1, and Down 1 gives -0.5.
                climb = hill.Up - 0.5f * hill.Down;
                way = hill.Way;
            }
            // Stored after counterBob and slope are applied, so parts hung off this one read the
            // final values.
            Bob = bob;
            Rock = rock;
            float hillTilt = -way.x * climb * hillLean.y;
            Quaternion targetRot = Quaternion.Euler(0f, 0f, _currentTilt + rotJitter + lookOffset + rock + hillTilt);

            Vector2 targetSway = new Vector2(
                -vel.x / player.maxSpeed * swayAmount,
                -vel.y / player.maxSpeed * leanScale);
            Core.Spring.Step(ref _currentSway, ref swayVelocity, targetSway,
                             swaySpring * impulseScale, swayDamping, Time.deltaTime);

            float breath = Mathf.Sin((Time.time + breathTimeOffset) * breathSpeed * Mathf.PI) * breathAmount;

            float hillSway = way.x * climb * hillLean.x;
            self.SetLocalPositionAndRotation(
                _baseLocalPosition + new Vector3(_currentSway.x + idleX + hillSway, _currentSway.y + breath + bob + idleY, 0f),
                targetRot);
        }

        public void AddImpulse(Vector2 direction, float strength = 1f)
        {
            _impulseTension = 1f;
            // A zero direction normalizes to zero, so only the tilt gets a kick.
            Vector2 pushDir = -direction.normalized;
            // The sign is random. Scaling by the spring means stiffer parts kick harder, keeping
            // the swing about the same size.
            tiltVelocity  += Random.Range(-impulseRotation, impulseRotation) * tiltSpring * strength;
            swayVelocity  += pushDir * impulsePosition * swaySpring * strength;
        }

        /// Drops the motion so the next frame starts from rest, not from wherever it was left.
        public void Rest()
        {
            _currentTilt = 0f;
            tiltVelocity = 0f;
            _currentSway = Vector2.zero;
            swayVelocity = Vector2.zero;
            _currentLook = 0f;
            _impulseTension = 0f;
            // Snaps straight to the rest pose with no breath, bob or rock.
            transform.SetLocalPositionAndRotation(_baseLocalPosition, Quaternion.identity);
        }
    }
}

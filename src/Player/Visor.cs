using System.Collections.Generic;
using Animals;
using Audio;
using Core;
using UnityEngine;
using UnityEngine.Audio;

namespace Player
{
    /// <summary>
    /// A visor on a helm - the whole front of it lifted and let down. Attach it to the helmet only
    /// the visor moves; the head under it, its shadow behind it and the pack on top stay.
    ///
    /// Down it covers the face, shorter a WAY to sight and harder going for sound and breath, and
    /// between the slit's bars there is what lives under it - so long as that is kept up, what it
    /// reads rather than what it looks like. Visor.Sight is what vision asks how far IT sees.
    /// </summary>
    public class Visor : MonoBehaviour
    {
        [Tooltip("Down over the face as it starts.")]
        public bool closed;

        [Tooltip("No visor to lift: the face is the helmet's own - a sight cut in a sallet's skull, a kettle hat's eye slits. Always down, no key; the helmet's own look and cover stay as they are.")]
        public bool fixedFace;

        [Header("Up"), Tooltip("How it looks with the visor up, each way it can face.")]
        public Sprite openDown;
        public Sprite openLeft, openRight, openUp;

        [Header("Down"), Tooltip("How it looks with the visor down, each way it can face.")]
        public Sprite closedDown;
        public Sprite closedLeft, closedRight, closedUp;

        [Tooltip("Seconds the hand takes to get up to it - it flips as the hand gets there, or at this at the latest.")]
        public float reachTime = 0.18f;

        [Tooltip("Seconds the whole thing takes, hand up and back down. The left hand holds nothing meanwhile.")]
        public float handTime = 0.45f;

        [Tooltip("How much of the head it covers from the front with the visor up - the face is open."), Range(0f, 1f)]
        public float openFront = 0.35f;

        [Tooltip("How much of the head it covers from the front with the visor down."), Range(0f, 1f)]
        public float closedFront = 0.95f;

        [Header("Seeing Through It"), Tooltip("How wide it sees through the slit, degrees - an NPC wearing it does not notice anybody outside it until they are close."), Range(30f, 360f)]
        public float sightCone = 110f;

        [Tooltip("How far it notices anybody through the slit, as a share of how far it would open."), Range(0.2f, 1f)]
        public float sightRange = 0.7f;

        [Tooltip("How much harder the breath comes through it - stamina comes back slower."), Range(0f, 1f)]
        public float breath = 0.25f;

        [Tooltip("What the helmet's face looks like from inside it, across the slit.")]
        public Pattern look = Pattern.Clear;

        [Tooltip("Its own instead - left to right as seen out of it, white open, dark covered. Set it to clamp.")]
        public Texture2D pattern;

        [Tooltip("How much the pattern covers."), Range(0f, 1f)]
        public float patternStrength = 1f;

        [Header("How It Feels"), Tooltip("How far the view closes in with it down, against the usual - a snout far out in front, a deep sallet a little."), Range(0f, 3f)]
        public float zoom = 1f;

        [Tooltip("How far the view leans out where it looks, against the usual."), Range(0f, 3f)]
        public float lean = 1f;

        [Tooltip("How much the view heaves with the breath, against the usual."), Range(0f, 3f)]
        public float sway = 1f;

        [Tooltip("How much the world bulges in the slit, against the usual."), Range(0f, 3f)]
        public float bulge = 1f;

        [Tooltip("How dark it is in there, the edges most, against the usual."), Range(0f, 3f)]
        public float dark = 1f;

        [Tooltip("How much colour it takes, against the usual."), Range(0f, 3f)]
        public float grey = 1f;

        [Tooltip("How grainy, against the usual."), Range(0f, 3f)]
        public float grain = 1f;

        [Tooltip("How smeared and soft the slit's edges are, against the usual."), Range(0f, 3f)]
        public float smear = 1f;

        public struct Feeling
        {
            /// <summary>
            /// Each field multiplies the usual screen effect. Plain is 1 for all of them.
            /// </summary>
            public float Zoom, Lean, Sway, Bulge, Dark, Grey, Grain, Smear;

            public static readonly Feeling Plain = new Feeling
            {
                Zoom = 1f, Lean = 1f, Sway = 1f, Bulge = 1f, Dark = 1f, Grey = 1f, Grain = 1f, Smear = 1f,
            };
        }

        /// <summary>
        /// What it looks out at. Which one is that is not glasses and not a buff - it is what
        /// the thing IS.
        /// </summary>
        public enum Pattern { EyeHoles, GreatHelm, FrogMouth, Barred, Pierced, Mesh, Clear }

        [Tooltip("How quickly it goes down and comes up.")]
        public float flipSpeed = 8f;

        [Tooltip("What the player still hears through it, in Hz - everything above is muffled away. Open air is about 22000.")]
        public float muffledTo = 1800f;

        [Tooltip("How quickly the slit turns after where it looks, degrees a second.")]
        public float turnSpeed = 540f;

        [Tooltip("How softly it settles on where it looks - lower is lazier.")]
        public float turnEase = 7f;

        [Tooltip("A sharp ringing and the hand coming up - so a visor lifts and sets somewhere TELLS you.")]
        public AudioResource clank;

        // Who is looking out, straight ahead, and whether a visor is between them and the world.
        // Told rather than found: an NPC does its own sight by raycasts ahead FROM a body, and it
        // is that ray's AIM that has to ask - where it is going, not where the head is turned.
        private static int _toldFrame = -10;
        private static float _shutTold;
        private static Vector2 _gazeTold = Vector2.down;
        /// <summary>
        /// 360 means no narrowing when nothing has reported.
        /// </summary>
        private static float _coneTold = 360f;   // all round if the visor never says
        private static Texture2D _patternTold;
        private static float _patternStrengthTold;
        private static Pattern _kindTold;
        private static Feeling _feelTold = Feeling.Plain;

        /// <summary>
        /// Scratch lists reused by every lookup to avoid allocating, so a result is only valid
        /// until the next lookup.
        /// </summary>
        private static readonly List<Visor> Over = new List<Visor>();
        private static readonly List<Visor> Lent = new List<Visor>();

        private Character _owner;
        private Character _breathing;   // whose breath is held, if mine is taken but not yet let go
        private DirectionFlipper _look;
        private ArmorPiece _armor;
        private Vector2 _gaze = Vector2.down;
        private float _shut;
        private bool _shown;
        private bool _ownerKnown;
        private static AudioLowPassFilter _muffle;
        private readonly VisorOrder _order = new VisorOrder();
        private float _wanted;
        private bool _flipDue;
        private float _reachStart = -10f;
        private ProceduralHands _hands;

        private Feeling Feel => new Feeling
        {
            Zoom = zoom, Lean = lean, Sway = sway, Bulge = bulge, Dark = dark, Grey = grey, Grain = grain, Smear = smear,
        };

        /// <summary>Whether the player's visor said anything this frame or the last.</summary>
        private static bool Told => Time.frameCount - _toldFrame <= 1;

        /// <summary>How far down the player's visor is, 0 with none.</summary>
        public static float PlayerShut => Told ? _shutTold : 0f;

        /// <summary>Where the player's slit is looking.</summary>
        public static Vector2 PlayerGaze => Told ? _gazeTold : Vector2.down;

        /// <summary>How wide the player's slit is, degrees.</summary>
        public static float PlayerCone => Told ? _coneTold : 360f;

        /// <summary>The player's visor's own pattern, if it has one.</summary>
        public static Texture2D PlayerPattern => Told ? _patternTold : null;

        /// <summary>How much the player's visor's pattern covers.</summary>
        public static float PlayerPatternStrength => Told ? _patternStrengthTold : 0f;

        /// <summary>What the player's visor looks like from inside.</summary>
        public static Pattern PlayerKind => Told ? _kindTold : Pattern.Clear;

        /// <summary>How the player's visor feels to look through.</summary>
        public static Feeling PlayerFeel => Told ? _feelTold : Feeling.Plain;

        /// <summary>
        /// Lets the hearing back out once no visor of the player's says anything any more.
        /// </summary>
        public static void Unheard()
        {
            // Only the last frame's report keeps the filter on. Once Told lapses, this is the only
            // thing that turns it off.
            if (!Told && _muffle != null && _muffle.enabled) _muffle.enabled = false;
        }

        /// <summary>
        /// Runs before the first scene loads, so a play session without a domain reload does not
        /// inherit an old report or a filter from a destroyed listener. The other reported fields
        /// need no reset because Told gates them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _toldFrame = -10;
            _muffle = null;
        }

        /// <summary>
        /// The mask's own hand - the player holds WHERE it is, not whether it is still lifting,
        /// and the thing moving on its own mid-reach would be answering its own question.
        /// </summary>
        public bool DesiredClosed => _order.Desired(closed);

        /// <summary>Pull it down, or lift it - and it HOLDS that order rather than flipping back the moment it gets there and the moment the hand is free. What lifts it and puts it down are different keys; without this one they just cancelled each other.</summary>
        public void Want(bool shut)
        {
            // Request's answer decides whether a reach is pending, with a deadline one second from
            // now, or nothing is pending.
            _wanted = _order.Request(shut, closed) ? Time.time + 1f : 0f;
        }

        /// <summary>
        /// Flipping it twice at once eats the request rather than doubling it.
        /// </summary>
        public void Toggle()
        {
            CancelReach();
            SetClosed(!closed, true);
        }

        /// <summary>
        /// Where the helmet's face is, to be false - so what it was doing to your breath and
        /// your sight STOPS rather than coming off when the helmet changes hands. You do not
        /// take your own helmet off by wearing somebody else's hat.
        /// </summary>
        public void Sync(bool shut, bool audible = true)
        {
            CancelReach();
            SetClosed(shut, audible);
            // Every face this replaces ships with its visor down - a down helmet lar went into
            // stood open as a mask with the pane still halfway up. Changing hands is not the pane
            // LIFTING, so it goes usefully and it goes at once.
            if (!audible) _shut = shut ? 1f : 0f;
        }

        private void SetClosed(bool shut, bool audible)
        {
            // A fixed face can never open, so asking it to lift does nothing.
            shut |= fixedFace;   // the face is the helmet's own and there is nothing to lift
            if (closed == shut) return;
            closed = shut;
            // Looked up lazily because this can run before Awake, for example from Sync on a newly
            // swapped helm.
            if (_look == null) _look = GetComponent<DirectionFlipper>();
            if (_armor == null) _armor = GetComponent<ArmorPiece>();
            Apply();
            // Off the rig - a hat changing hands is not the visor going down.
            if (!audible) return;
            // The metal on metal, and a noise - not as loud as a blade, more than a footstep.
            if (clank != null) AudioManager.SpawnSound(clank, transform.position, true, 6f, 1f, true, 0.9f, 1.1f, 1f, bus: AudioBus.Combat);
            // A noise radius of 2, credited to the wearer, goes out only for audible flips.
            Noise.Make(transform.position, 2f, NoiseKind.Scuffle, _owner);
        }

        private void Awake()
        {
            _look = GetComponent<DirectionFlipper>();
            _armor = GetComponent<ArmorPiece>();
            // A face with no slit to lift has no visor to be in the helmet BUILDER's way. It
            // still gets a gaze of its own - turning it is the head turning, and it used to
            // undo that every frame - it just never closes over anything.
            if (fixedFace) closed = true;
            // Starts already at its end state, so nothing animates when the scene loads.
            _shut = closed ? 1f : 0f;
            Apply();
        }

        private void OnValidate()
        {
            if (_look == null) _look = GetComponent<DirectionFlipper>();
            if (_armor == null) _armor = GetComponent<ArmorPiece>();
            Apply();
        }

        /// <summary>
        /// A fixed face cares where the helmet's front is all the same - which way the mask
        /// points, which way its pattern runs. Nothing turns it: there is no visor AROUND it to.
        /// </summary>
        private void ShowFront()
        {
            // Unity's null check is true for a destroyed component, so a late call does nothing.
            if (this == null) return;
            SpriteRenderer sr = GetComponent<SpriteRenderer>();
            Sprite pose = closed ? closedDown : openDown;
            if (sr != null && pose != null && sr.sprite != pose) sr.sprite = pose;
        }

        /// <summary>
        /// Which way the face is calls, and how much of it the helmet is - applied now, and
        /// applied again after the hand, because the hand is what changes them.
        /// </summary>
        private void Apply()
        {
            if (_look != null)
            {
                // A state with no sprite assigned keeps whatever the flipper already had for that
                // direction.
                _look.down = Pick(closed ? closedDown : openDown, _look.down);
                _look.left = Pick(closed ? closedLeft : openLeft, _look.left);
                _look.right = Pick(closed ? closedRight : openRight, _look.right);
                _look.up = Pick(closed ? closedUp : openUp, _look.up);
                // Refreshed only in play mode, since OnValidate also runs this in the editor.
                if (Application.isPlaying) _look.Refresh();
            }
            // A fixed face leaves the armour's front cover as the helmet sets it.
            if (_armor != null && !fixedFace) _armor.front = closed ? closedFront : openFront;
        }

        private static Sprite Pick(Sprite wanted, Sprite otherwise)
        {
            return wanted != null ? wanted : otherwise;
        }

        private void OnTransformParentChanged()
        {
            _ownerKnown = false;   // a hat changing hands takes the visor with it
            CancelReach();
        }

        private void OnEnable()
        {
            _ownerKnown = false;   // a helm that arrives WITH its body is worn before Awake ever asked who
            CancelReach();         // a reach never finished is not still going
        }

        private void Update()
        {
            if (!_ownerKnown || _owner == null)
            {
                _owner = GetComponentInParent<Character>();
                if (_owner == null)
                {
                    HorseRider mount = GetComponentInParent<HorseRider>();
                    // A rider borrowing a horse's kit is looked up through the mount, so the lent
                    // visor acts for its rider.
                    if (mount != null) _owner = mount.Lender;
                }
                _ownerKnown = true;
            }
            bool player = PlayerMovement.Mine(_owner) && _owner.IsAlive;
            // The key is the same one asked of EVERY visor of mine - one that cannot lift stays put.
            if (player && !fixedFace && Controls.Down(Control.Visor)) Want(!_order.Desired(closed));

            // A reach under way is for somebody ALIVE and stays while the hand is actually free -
            // last October's hinged visor MEANT to flip down around a pike's guard, and a dead man's
            // visor lifting with nobody holding it, for everybody else, is not that.
            if (_owner == null || !_owner.IsAlive || (!_flipDue && _wanted > 0f && Time.time >= _wanted)) CancelReach();
            // Lifted again while the pane is already coming down, say - the order stands, but it is
            // no longer the reach that is under way. Nothing checks there ever were a hand to get up
            // to it: the pane goes by itself, and the order is gone from under it.
            if (Time.time < _wanted && Time.time >= _reachStart + handTime && ReachUp()) _wanted = 0f;
            HandAtIt();

            // At flipSpeed 8 a full lift or drop takes 0.125 seconds.
            _shut = Mathf.MoveTowards(_shut, closed ? 1f : 0f, flipSpeed * Time.deltaTime);

            Turn(player);

            if (_owner != null && _owner.IsAlive)
            {
                // Only when THIS visor is the one on - a body denser under a raised one must
                // not be able to mute what the player can see.
                if (player && Leads())
                {
                    _toldFrame = Time.frameCount;
                    _shutTold = _shut;
                    _gazeTold = _gaze;
                    _coneTold = sightCone;
                    _patternTold = pattern;
                    _patternStrengthTold = patternStrength;
                    _kindTold = look;
                    _feelTold = Feel;
                    _shown = true;
                    Muffle(_shut);
                }
                else if (_shown)
                {
                    Muffle(0f);
                    _shown = false;
                }

                // Held as long as the helm sits on this head - worn and laid down are the same, and
                // a wall of mail will do exactly what the mask will. Off when it changes hands, so
                // the one that comes off you is the one that counts, and not before it has gone.
                if (_breathing != null && _breathing != _owner && _breathing.Impairment != null) _breathing.Impairment.Clear(this);
                // The penalty scales with how far down the visor is. A breath of 0.25 half down
                // gives 0.125.
                if (_owner.Impairment != null) _owner.Impairment.Set(this, Impairment.Part.Breath, breath * _shut);
                _breathing = _owner;
            }
            else
            {
                LetGo();
            }
        }

        /// <summary>
        /// This visor seeing first: it is the one that is most down, and failing that the one
        /// that is already registered - so two never wait on each other and never both register.
        /// </summary>
        private bool Leads()
        {
            // Over is one shared buffer. It is refilled by every OnBody call, so it must not be
            // walked while another OnBody call runs.
            OnBody(_owner, false, Over);
            foreach (Visor other in Over)
            {
                // Higher shut wins. Within 0.001 a visor that can move beats a fixed face, and
                // otherwise both lead, each reporting in turn.
                if (other != this && other.isActiveAndEnabled
                    && (other._shut > _shut + 0.001f
                        || (Mathf.Abs(other._shut - _shut) <= 0.001f && fixedFace && !other.fixedFace)))
                    return false;
            }
            return true;
        }

        /// <summary>The first visor of THIS man's that is a helmet of his own - nudging somebody's visor around is a thing you do to a man you are holding, the same way you work his helmet off him, never somebody else's kit.</summary>
        public static Visor Movable(Component on, bool inactive = true)
        {
            if (on == null) return null;
            OnBody(on, inactive, Over);
            // Includes inactive visors by default and returns the first that can be moved. Fixed
            // faces are skipped.
            foreach (Visor v in Over) if (!v.fixedFace) return v;
            return null;
        }

        /// <summary>The visors worn here - the body's own, and a horse's harness lent to the man riding it: a visor strapped ON is somebody's kit, not the horse's, and leaving it behind laid half the guard open once already.</summary>
        private static void OnBody(Component on, bool inactive, List<Visor> into)
        {
            on.GetComponentsInChildren(inactive, into);
            Character character = on.GetComponent<Character>();
            // Visors strapped to a ridden horse are added after the body's own, using a second
            // buffer so the first is not overwritten.
            if (character != null && character.Riding != null && character.Riding.Lent is HorseRider mount)
            {
                mount.GetComponentsInChildren(inactive, Lent);
                into.AddRange(Lent);
            }
        }

        private void LetGo()
        {
            if (_shown) Muffle(0f);
            _shown = false;
            if (_breathing != null && _breathing.Impairment != null) _breathing.Impairment.Clear(this);
            _breathing = null;
        }

        private void OnDisable()
        {
            CancelReach();
            LetGo();
        }

        /// <summary>
        /// Where it is looking - where the man wearing it is going, held rather than snapped, so
        /// turning does not jolt the picture from side to side.
        /// </summary>
        private void Turn(bool player)
        {
            if (_owner == null) return;
            // Straight ahead when you run, not where you face: you face the way you are ROLLING
            // while you are doing it, so looking where you face clocked every roll as somebody
            // trying to look behind them - and hurt. Sprinting wins over the guard for the same
            // reason the guard gives way; an invisible sprinter is not what Player.Visible is
            // for, and the cone is a SPREAD, not where the next ray goes.
            Vector2 toward = player && _owner.IsSprinting && _owner.MoveInput.sqrMagnitude > 0.01f
                ? _owner.MoveInput
                : player ? _owner.GuardDirection : _owner.FacingVector;
            // A near-zero direction has no angle, so the gaze keeps its last heading.
            if (toward.sqrMagnitude < 0.0001f) return;

            // Carried partway and then the same distance on, every time: Mathf.Lerp(from, to, t)
            // gets the WHOLE way in one go at t = 1, and what it looks like once the turn has
            // settled - which is how it feels in which field of view an NPC checks - decided
            // whether a frame hitched half a second before.
            float from = Vector2.SignedAngle(Vector2.right, _gaze);
            float aim = Vector2.SignedAngle(Vector2.right, toward);
            // The blend factor 1 - exp(-turnEase * dt) stays the same over time whatever the frame
            // rate. At turnEase 7 and 60 fps it covers about 11% of the remaining angle each
            // frame.
            float eased = Mathf.LerpAngle(from, aim, 1f - Mathf.Exp(-turnEase * Time.deltaTime));
            // The eased step is then capped at turnSpeed * dt. At 540 and 60 fps that is 9 degrees
            // a frame, so a large turn goes at a steady speed before the easing takes over.
            float carried = Mathf.MoveTowardsAngle(from, eased, turnSpeed * Time.deltaTime) * Mathf.Deg2Rad;
            _gaze = new Vector2(Mathf.Cos(carried), Mathf.Sin(carried));
        }

        /// <summary>
        /// What the world sounds like from inside it. One low-pass on the player's hearing, up
        /// while it is striking and gone the instant it is up - there is no player in the game
        /// whose ears are themselves a helmet.
        /// </summary>
        private void Muffle(float shut)
        {
            // The filter is found or added once and then shared by every visor, because it lives
            // in a static field.
            if (_muffle == null)
            {
                // No ears to muffle and no mixer behind them - the same reason Shaky stands down.
                if (Headless.Active) return;
                AudioListener ears = Object.FindAnyObjectByType<AudioListener>();
                if (ears == null) return;
                _muffle = ears.GetComponent<AudioLowPassFilter>();
                if (_muffle == null) _muffle = ears.gameObject.AddComponent<AudioLowPassFilter>();
            }
            float from = Mathf.Log(22000f);
            // Clamped to 100..22000 Hz, so a bad inspector value cannot push the cutoff outside
            // that range.
            float to = Mathf.Log(Mathf.Clamp(muffledTo, 100f, 22000f));
            // The cutoff is blended on a log scale so the muffling sounds even as the pane moves.
            // Half down with muffledTo 1800 gives the square root of 22000 * 1800, about 6290 Hz.
            _muffle.cutoffFrequency = Mathf.Exp(Mathf.Lerp(from, to, shut));
            _muffle.lowpassResonanceQ = 1f;
            // The filter is switched off, not just left open, once the pane is under 0.001 down.
            _muffle.enabled = shut > 0.001f;
        }

        /// <summary>Hands the visor and the whole reach over – a new reach for another visor is not this one's business.</summary>
        private void CancelReach()
        {
            _wanted = 0f;
            _flipDue = false;
            _reachStart = -10f;
            _order.Cancel();
            _hands = null;
        }

        private void FinishReach()
        {
            bool want = _order.Finish(closed);
            _wanted = 0f;
            _flipDue = false;
            SetClosed(want, true);
        }

        /// <summary>
        /// Puts the hand on it. False when something else already has the hands or there is no
        /// hand to put on it - the visor simply flips, as it always did.
        /// </summary>
        private bool ReachUp()
        {
            if (_owner == null || !_owner.IsAlive) return false;
            // Throwing is the thing ANOTHER system owns - throw.cs raised this list when vial
            // throwing was added and has had to say so ever since. A hand halfway through letting
            // a vial go is using the hand the visor wants, whatever else has changed about it.
            CharacterInventory inventory = _owner.GetComponentInChildren<CharacterInventory>(true);
            ProceduralWeapon main = inventory != null && inventory.CurrentWeaponHeld != null ? inventory.CurrentWeaponHeld.Weapon : null;
            ProceduralWeapon off = inventory != null && inventory.OffHandHeld != null ? inventory.OffHandHeld.Weapon : null;
            // Any attack, wind-up, roll, busy hands or throw refuses the reach. The order then
            // waits and retries until its deadline.
            if ((main != null && (main.IsAttacking || main is MeleeWeapon mw && mw.IsWindingUp))
                || (off != null && (off.IsAttacking || off is MeleeWeapon ow && ow.IsWindingUp))
                || _owner.IsRolling || (inventory != null && (inventory.HandsBusy || inventory.Throwing)))
                return false;
            // Bound up or carried - the hand is already on somebody else's business, as in Mouthed
            // below.
            if (_owner.Bandaging != null && _owner.Bandaging.Active || _owner.Dragging != null && _owner.Dragging.Active)
                return false;

            _hands = _owner.GetComponentInChildren<ProceduralHands>(true);
            // With no left hand, the flip happens now and counts as handled, so the order is not
            // retried.
            if (_hands == null || _hands.leftHand == null) { FinishReach(); return true; }

            _reachStart = Time.time;
            _flipDue = true;
            return true;
        }

        /// <summary>
        /// Where the left hand is - a hand swings out to the side, carries something there, and
        /// an arm stretched out to touch a visor would rather keep going than fight a door hung
        /// off a man's shoulder. So the helmet is TOLD: turned towards the man while the hand is
        /// on it, so the front stays where the hand reaches and reads the same way whichever way
        /// he is facing - and the same hand carries a door it is about to lift too.
        /// </summary>
        private void HandAtIt()
        {
            float left = Time.time - _reachStart;
            // _reachStart of -10 makes an idle visor's elapsed time large, so it returns here. If
            // the hands are lost mid-reach, the flip lands at once rather than waiting for
            // handTime.
            if (_flipDue && (left > handTime || _hands == null)) { FinishReach(); return; }   // a man who dies with his visor up is not to be left reaching for it
            if (left > handTime || _hands == null) return;

            SpriteRenderer sr = GetComponent<SpriteRenderer>();
            // The touch point is 20% of the sprite's half-height below its centre. With no sprite
            // renderer it is the transform's position.
            Vector2 brow = sr != null ? (Vector2)sr.bounds.center + Vector2.down * sr.bounds.extents.y * 0.2f
                : (Vector2)transform.position;

            // A moment for the hand to get up to it and the same for it to come down - it swings a
            // little short of the visor now, so the end of a reach is the hand finishing and the
            // visor arriving, not the two going through each other again.
            float up = Mathf.Sin(Mathf.Clamp01(left / handTime) * Mathf.PI) * 0.03f * (closed ? -1f : 1f);
            Vector2 at = brow + Vector2.up * up;

            _hands.Touch(at);

            if (!_flipDue) return;
            // The flip lands when the hand is within 0.06 of the spot after at least half of
            // reachTime, or at reachTime regardless. With 0.18 that is between 0.09 and 0.18
            // seconds. The hand keeps moving until handTime.
            if (Vector2.Distance((Vector2)_hands.leftHand.position, at) < 0.06f && left >= reachTime * 0.5f
                || left >= reachTime) FinishReach();
        }

        private static readonly Dictionary<Character, Visor> Worn = new Dictionary<Character, Visor>();
        private static int _wornFrame = -1;

        /// <summary>The visor lifted highest over Who - a visor down is the one looking out, so the one most DOWN takes the most light over itself.</summary>
        private static Visor On(Character who)
        {
            // The cache of the chosen visor per wearer lasts one frame and is cleared by the first
            // lookup of a new frame.
            if (_wornFrame != Time.frameCount)
            {
                Worn.Clear();
                _wornFrame = Time.frameCount;
            }
            if (!Worn.TryGetValue(who, out Visor worn))
            {
                OnBody(who, false, Over);
                worn = null;
                foreach (Visor v in Over)
                    if (worn == null || v._shut > worn._shut) worn = v;
                Worn[who] = worn;
            }
            return worn;
        }

        /// <summary>
        /// How far Who sees toward somewhere, where they face as a UNIT: 1 with nothing over them
        /// or their visor up, and the full range reached the more down it is. An NPC is what is
        /// asking - "the player" always had a visor riding along (Player.Reach), and an enemy in
        /// a visor saw as far as one without.
        /// </summary>
        public static float Sight(Character who, Vector2 toward)
        {
            if (who == null) return 1f;
            Visor worn = On(who);
            // Nearly up, under 0.01, counts as no visor at all, so a pane still settling does not
            // trim sight.
            if (worn == null || worn._shut <= 0.01f) return 1f;
            // A zero direction counts as inside the cone. The cone test uses half of sightCone on
            // each side, so 110 degrees means within 55 degrees of the gaze.
            float scale = toward.sqrMagnitude < 0.0001f
                || Vector2.Angle(worn._gaze, toward) <= worn.sightCone * 0.5f ? worn.sightRange : 0.25f;
            // Blends from full sight toward the scale by how far down the visor is. With
            // sightRange 0.7 and the visor half down, a target inside the cone gets 0.85; fully
            // down, a target outside it gets 0.25.
            return Mathf.Lerp(1f, scale, worn._shut);
        }
    }
}

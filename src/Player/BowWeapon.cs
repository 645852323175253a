using System;
using System.Collections.Generic;
using Audio;
using Core;
using static Core.Enums;
using MyBox;
using Net;
using Net.Combat;
using RP.Skills.Glue;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.U2D.Animation;

namespace Player
{
    /// <summary>
    /// A bow.
    ///
    /// An arrow is taken from the quiver and brought up onto the string, which takes time,
    /// so the string can only be drawn once it is there. Then the string is taken back and
    /// let go. Alt-fire nocks further arrows onto the same string.
    ///
    /// With no arrow prefab the bow is drawn empty: nothing is nocked.
    /// </summary>
    public class BowWeapon : ProceduralWeapon, IShooting
    {
        // ----------------------------------------------------------------------
        // Inspector
        // ----------------------------------------------------------------------

        [Header("Bow")]
        [Tooltip("Degrees the bow is turned from the hand line - the bow is held across the aim, not along it.")]
        public float gripAngle = 70f;

        [Tooltip("Seconds of holding the button for a full draw. Pulling longer than this adds nothing.")]
        public float pullbackDuration = 1f;
        [Tooltip("Stamina a second holding the string drawn takes. Out of it, the arrow goes."), MinAttribute(0)]
        public float holdStamina = 8f;

        [Tooltip("Shorter than this and the loose is a dry fire - no arrow.")]
        public float minimumPullbackDuration = 0.2f;

        [Tooltip("How much wider the hand sits from the pivot at a full draw.")]
        public float pullHoldIncrease = 0.4f;

        [Tooltip("Spring carrying the string hand. Stiff, so the string snaps to the hand instead of trailing it.")]
        public float stringStiffness = 512f;
        public float stringDamping = 0.08f;

        [Tooltip("How fast the hand slides up off the string after the loose, at a full draw.")]
        public float pullHandSlip = 2.4f;

        [Tooltip("Only for a limb with no string anchor under it: how far it bends at a full draw. A limb holding the string bends exactly as far as the string pulls it.")]
        public float pullFlexAngle = 32f;

        [Tooltip("Most a limb will ever bend, degrees - however far the hand ends up."), Range(10f, 150f)]
        public float maxLimbBend = 90f;

        [Header("Loose")]
        [Tooltip("How hard a full-draw shot shoves the shooter backwards.")]
        public float shootKnockback = 3.6f;
        [Tooltip("How hard a full-draw shot shakes the body parts.")]
        public float shootSway = 0.4f;

        [Tooltip("Where an arrow is drawn from, relative to the pivot. X mirrors with the body's facing, so the quiver stays behind you whichever way you turn.")]
        public Vector2 quiverOffset = new Vector2(-0.22f, 0.18f);
        [Tooltip("Which way an arrow points while it is still on the back, degrees, with the body facing right - it mirrors when you turn. 0 is straight up; larger values tip it further back and down, and that is also how far it turns on the way over, since the arrow always comes round over the head rather than taking the short way.")]
        public float quiverAngle = 150f;
        [Tooltip("The high point the arrow swings through on its way round - over the head, relative to the pivot.")]
        public Vector2 overheadOffset = new Vector2(0f, 0.55f);
        [Tooltip("Seconds to bring an arrow from the back onto the string, once the hand has it.")]
        public float nockDuration = 0.3f;

        [Tooltip("Arrow speed at no draw, and at a full one.")]
        public float minArrowSpeed = 6f;
        public float maxArrowSpeed = 20f;

        [Header("Multishot")]
        [Tooltip("How many arrows can sit on the string at once. 1 is a plain bow.")]
        public int maxNockedArrows = 5;

        [Tooltip("How far apart the extra arrows sit on the string while they wait, degrees.")]
        public float nockFanAngle = 7f;
        [Tooltip("Scatter added for every arrow past the first, degrees either side. A fistful of them off one string goes roughly where it is pointed and no better.")]
        public float spreadPerExtraArrow = 4.5f;
        [Tooltip("How much the speed varies between arrows of one loose, as a fraction."), Range(0f, 1f)]
        public float multishotSpeedVariance = 0.15f;
        [Tooltip("Walk speed multiplier at a full draw.")]
        public float pullbackSpeedMultiplier = 0.4f;

        [Tooltip("Where the string hand starts, at rest.")]
        public Transform drawBegin;
        [Tooltip("Where the string hand ends up at a full draw.")]
        public Transform drawEnd;

        [Tooltip("The two ends the string is tied to - tips of the limbs.")]
        public Transform stringAnchorStart, stringAnchorEnd;

        [Header("String")]
        public LineRenderer stringRenderer;

        [Header("Limbs")]
        [Tooltip("The bow's skin. Its bones past the root bend with the draw - each limb can be one bone or a chain of several, which curve together.")]
        public SpriteSkin weaponSkin;

        [Header("Arrows")]
        [Tooltip("Taken off the back and brought up to the string. None = the bow draws empty.")]
        public Arrow arrowPrefab;

        [Tooltip("Stretch the draw sound so it runs out exactly at a full draw, whatever the clip is.")]
        public bool stretchPullbackSound = true;

        [Tooltip("How far the bow carries. The camera sees about nine units either side, so this much reaches just past the edge of the screen and no further.")]
        public float soundRange = 10f;

        [Header("Sound")]
        [Tooltip("An arrow coming off the back - plays as the hand sets off for the quiver.")]
        public AudioResource nockSound;
        [Tooltip("The string coming back. It is cut short if the draw is let go before it finishes.")]
        public AudioResource pullbackSound;
        [Tooltip("The loose. Only when an arrow actually leaves the string - a dry fire is silent.")]
        public AudioResource shootSound;

        /// <summary>
        /// Much softer than stringStiffness, so the rest hand trails where the string hand snaps.
        /// </summary>
        const float RestReturnStiffness = 64f;
        const float RestReturnDamping = 0.6f;
        const float RestHoldDuration = 0.2f;
        /// <summary>
        /// Seconds a nock waits for the hand to take hold before the arrow moves on without it.
        /// </summary>
        const float ReachTimeout = 0.6f;


        // ----------------------------------------------------------------------
        // State
        // ----------------------------------------------------------------------

        // The extra arrows on the string, in the order they were nocked. The first one
        // is _arrow.
        readonly List<Arrow> _strung = new List<Arrow>();
        // Arrows being loosed this frame, reused every frame so the call allocates nothing.
        readonly List<Arrow> _loosing = new List<Arrow>();

        // When the weapon could last have gone off. Used to forgive a release that landed a
        // moment after the state check that could stop it.
        float _readyAt = float.NegativeInfinity;

        // Seconds since the last arrow left the string. For a moment after a loose the
        // hand stays back at the full draw.
        float _sinceLoose = float.PositiveInfinity;

        Limb[] _limbs = Array.Empty<Limb>();
        /// <summary>
        /// Three points: one limb tip, the hand, and the other limb tip.
        /// </summary>
        readonly Vector3[] _stringPoints = new Vector3[3];

        bool _toldFirst;
        float _toldAt;
        protected override void Awake()
        {
            base.Awake();

            if (stringRenderer == null)
                stringRenderer = GetComponentInChildren<LineRenderer>();
            if (weaponSkin == null)
                weaponSkin = GetComponentInChildren<SpriteSkin>();

            // Runs before the positions below, while the bones are still at rest; the string then
            // reads its anchors from the rested limbs.
            InitialiseFlexBones();

            // Both springs start at drawBegin so the first frame does not swing in from the
            // origin.
            if (drawBegin != null)
            {
                _pullbackPosition = drawBegin.localPosition;
                _targetPullbackPosition = _pullbackPosition;
                _pullbackRestPosition = _pullbackPosition;
            }
            UpdateStringPositions();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // CancelPullback drops the arrow. Unstring then resets springs and limbs so a
            // re-enable starts at rest.
            CancelPullback();
            // Undone on every end, not only on the server.
            Unstring();
        }

        protected override void OnStowed() => PutBack();

        void PutBack()
        {
            // Ended with keepArrow first so nothing is dropped, then sent back to the quiver along
            // with the extras.
            EndPullback(keepArrow: true);
            DiscardArrow(drop: false);
            Unstring();
        }

        void Unstring()
        {
            if (drawBegin == null) return;
            _pullbackPosition = _targetPullbackPosition = _pullbackRestPosition = drawBegin.localPosition;
            _pullbackVelocity = _pullbackRestVelocity = Vector2.zero;
            // Clears any hold at full draw left from the last loose.
            _sinceLoose = float.PositiveInfinity;
            if (offGrip != null) offGrip.localPosition = _pullbackPosition;
            UpdatePullFlex();
            UpdateStringPositions();
        }

        protected override void HandleAttackInput(float dt)
        {
            // Alt-fire: with nothing nocked it draws the bow out or starts a nock; otherwise
            // it nocks another arrow onto the same string.
            if (player.SecondaryPressed)
            {
                // Only when the bow is idle: no first arrow, no extra being fetched and no draw.
                // Otherwise it asks for another arrow, which NockExtra refuses unless CanNockExtra
                // holds.
                if (_arrow == null && !Fetching && !IsPullingBack)
                {
                    if (IsSheathed) Draw();
                    else BeginNock();
                }
                else NockExtra();
            }

            if (player.AttackHeld)
            {
                if (IsPullingBack)
                {
                    // Capped at the frame's own delta, so a larger dt cannot advance the draw more
                    // than one frame's worth.
                    _pullbackTimer += Mathf.Min(dt, Time.deltaTime);
                }
                else if (!Fetching)
                {
                    if (_nocked || arrowPrefab == null) BeginPullback();
                    // Not on the string yet: holding the button is what sends the hand
                    // off to get one.
                    else BeginNock();
                }
            }
            else if (player.AttackReleased && IsPullingBack)
                Shoot();
        }

        protected override void BeginAttack()
        {
            if (Fetching) return;
            if (_nocked || arrowPrefab == null) BeginPullback();
            else BeginNock();
        }

        protected override void ResetAttackState() => CancelPullback();

        protected override void StepAttack(float dt)
        {
            // Stowed with an arrow drawn or on its way: all of it is put back.
            if (Stowed && (IsPullingBack || _arrow != null || Fetching)) PutBack();
            // Let go of the button to release - unless the shot was already reported.
            if (IsPullingBack && player is PlayerMovement movement && PlayerMovement.Mine(movement)
                && !player.AttackHeld
                && !Shots.Told(player)) Shoot();

            StepNock(dt);

            // Remember when a release could genuinely have gone off, so one that arrives a
            // moment late is not lost in a race against those checks.
            if (_arrow != null || IsPullingBack || player != null && player.AttackHeld)
                _readyAt = Time.time;

            if (IsPullingBack)
            {
                // Keeps the weapon out while it is drawn.
                _timeSinceAttack = 0f;
                if (player != null && player.Stamina != null)
                {
                    // holdStamina 8 at 60 frames a second takes about 0.13 a frame. The early
                    // return skips the springs this frame; Shoot's EndPullback has already posed
                    // the limbs and string at rest.
                    player.Stamina.Spend(holdStamina * dt);
                    // No stamina left to hold it drawn, and the arrow goes.
                    if (!player.Stamina.CanAct) { Shoot(); return; }
                }

                float pull = PullRatio;

                // Walking slows in proportion to the draw.
                if (playerStats != null)
                    playerStats.AddEffect(EffectType.MovementSpeedMultiplier, -(1f - pullbackSpeedMultiplier) * pull * 100f, 0f, 0f, default(EntityId));

                UpdatePullTarget(pull);
            }

            // The string hand follows the draw target on a stiff spring.
            Spring.Step(ref _pullbackPosition, ref _pullbackVelocity, _targetPullbackPosition, stringStiffness, stringDamping, dt);
            KeepWithinDraw();
            _sinceLoose += dt;

            // A second, softer spring carries the hand at rest; just after a loose it holds
            // at the full draw for a moment.
            const float returnStiffness = RestReturnStiffness;
            const float returnDamping = RestReturnDamping;
            const float restHold = RestHoldDuration;
            // _sinceLoose is reset only by a real loose, so a dry fire never holds the hand at the
            // full draw.
            bool recoiling = _sinceLoose <= restHold && drawEnd != null;
            Vector2 restTarget = recoiling ? (Vector2)drawEnd.localPosition : _pullbackPosition;
            Spring.Step(ref _pullbackRestPosition, ref _pullbackRestVelocity, restTarget,
                returnStiffness, returnDamping, dt);

            // While drawing, the off-hand follows the stiff spring. Otherwise it follows the
            // softer rest spring, which carries the slip after a loose.
            if (offGrip != null)
                offGrip.localPosition = IsPullingBack ? _pullbackPosition : _pullbackRestPosition;

            UpdatePullFlex();
            UpdateStringPositions();
        }

        protected override void AfterPose()
        {
            // Only now the hands have been posed, so the arrows follow them.
            PlaceArrow();
        }

        protected override void ApplySorting(int order)
        {
            base.ApplySorting(order);
            // Behind the body, the string sorts at least two orders back.
            if (stringRenderer != null) stringRenderer.sortingOrder = order < 0 ? Mathf.Min(order, -2) : order;
        }

        // ------------------------------------------------------------------
        // Nocking
        //
        // The arrow is taken off the back and brought to the string; only once that is done
        // can the string be drawn and loosed.
        // ------------------------------------------------------------------

        /// <summary>The first arrow - on its way to the string, on it, or on its way
        /// back to the quiver.</summary>
        Arrow _arrow;

        bool _nocked;
        bool _reachingForArrow;
        bool _returning;
        // Progress of the arrow's way from the quiver to the string, 0 to 1.
        float _nockProgress;
        float _reachTime;

        /// <summary>Another arrow, being taken off the back right now, to be nocked on top
        /// of the ones already there.</summary>
        Arrow _extraInHand;
        float _extraProgress;
        bool _extraReaching;
        float _extraReachTime;

        [ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
        public void BeginNock()
        {
            // One at a time: it rides the hand, and a second reach while it is still out
            // would orphan it in the air.
            if (_arrow != null || arrowPrefab == null) return;

            // The quiver the arrow comes from, kept for the whole nock.
            _from = Quiver.On(player, false);
            if (!Quiver.Draw(player, false, out ItemData kind, out Arrow prefab)) return;   // dry - nothing to reach for

            // Drawn as the arrow the quiver gave, or the bow's own if it gave none.
            _arrow = Instantiate(prefab != null ? prefab : arrowPrefab, QuiverPoint, Quaternion.Euler(0f, 0f, QuiverAngle));
            _arrow.Kind = kind;

            // Carried in the hand from here on.
            _arrow.Carry();

            PlayNockSound();

            _nocked = false;
            _nockProgress = 0f;
            _reachingForArrow = true;
            _reachTime = 0f;

            if (hands != null)
                hands.ReachForTransform(_arrow.transform);

            ListenForRolls();
        }

        /// <summary>
        /// Brings another arrow off the back and pins it to the string behind the
        /// ones already there. One call asks for one more.
        /// </summary>
        public bool NockExtra()
        {
            // CanNockExtra counts an arrow still in hand, so with maxNockedArrows 5 at most four
            // extras go on. A value of 0 or less acts as 1 and allows none.
            if (!CanNockExtra) return false;

            // The quiver the arrow comes from, kept for the whole nock.
            _from = Quiver.On(player, false);
            if (!Quiver.Draw(player, false, out ItemData kind, out Arrow prefab)) return false;   // dry

            _extraInHand = Instantiate(prefab != null ? prefab : arrowPrefab, QuiverPoint, Quaternion.Euler(0f, 0f, QuiverAngle));
            _extraInHand.Kind = kind;   // depicted as what it really is, like the first
            _extraInHand.Carry();

            PlayNockSound();

            _extraProgress = 0f;
            _extraReaching = true;
            _extraReachTime = 0f;
            _timeSinceAttack = 0f;

            if (hands != null)
                hands.ReachForTransform(_extraInHand.transform);

            ListenForRolls();
            return true;
        }

        void StepNock(float dt)
        {
            // Runs before the null check below, so extras are cleared even when there is no first
            // arrow.
            StepExtras(dt);

            if (_arrow == null) return;

            // Holstered while one is still on the way: it goes back to the quiver.
            if (IsSheathed) BeginReturn();

            if (_returning)
            {
                _timeSinceAttack = 0f;
                // The nock runs backwards at the same rate: from 0.6 with nockDuration 0.3 it is
                // back in 0.18 s. A duration of zero or less returns at once.
                _nockProgress = nockDuration > 0f ? Mathf.Max(0f, _nockProgress - dt / nockDuration) : 0f;

                // It has made it back to the quiver - put it away.
                if (_nockProgress <= 0f)
                {
                    DiscardArrow(drop: false, back: true);
                    _timeSinceAttack = sheatheDelay;
                }
                return;
            }

            if (_nocked) return;

            // Keeps the attack going while the arrow is on its way.
            _timeSinceAttack = 0f;

            if (_reachingForArrow)
            {
                _reachTime += dt;
                // The nock only moves on once the hand has hold of the arrow, or the
                // reach has timed out.
                if (hands != null && !hands.IsAttached && _reachTime < ReachTimeout) return;
                _reachingForArrow = false;
            }

            // With nockDuration 0.3 at 60 frames a second this moves about 0.056 a frame; zero or
            // less nocks in one step.
            _nockProgress = nockDuration > 0f ? Mathf.Min(1f, _nockProgress + dt / nockDuration) : 1f;
            if (_nockProgress < 1f) return;

            _nocked = true;
            // Nocked only on the frame progress reaches 1, and the hand stops reaching then.
            if (hands != null) hands.StopReachingForItem();
        }

        /// <summary>How many arrows are on the bow, counting the one being fetched.</summary>
        public int NockedArrows => (_arrow != null ? 1 : 0) + _strung.Count + (_extraInHand != null ? 1 : 0);

        /// <summary>An arrow is on its way off the back for a further nock right now.</summary>
        public bool Fetching => _extraInHand != null;

        /// <summary>The first arrow is on the string.</summary>
        public bool ArrowReady => _nocked;

        /// <summary>Whether another arrow can be brought onto the string right now.</summary>
        public bool CanNockExtra => _nocked && !IsPullingBack && !Fetching && !_returning
            && arrowPrefab != null && NockedArrows < Mathf.Max(1, maxNockedArrows);

        public override bool IsRanged => true;

        void StepExtras(float dt)
        {
            // Nothing nocked, putting away, or holstered - there is nothing for another to
            // sit on, so get rid of the extras.
            if (_arrow == null || _returning || IsSheathed)
            {
                // Dropped only once the first arrow is gone. While that arrow is going back, or
                // the bow is holstered, the extras go back to the quiver too.
                DiscardExtras(!_returning && !IsSheathed, back: true);
                return;
            }

            if (_extraInHand == null) return;

            _timeSinceAttack = 0f;

            if (_extraReaching)
            {
                _extraReachTime += dt;
                if (hands != null && !hands.IsAttached && _extraReachTime < ReachTimeout) return;
                _extraReaching = false;
            }

            _extraProgress = nockDuration > 0f ? Mathf.Min(1f, _extraProgress + dt / nockDuration) : 1f;
            if (_extraProgress < 1f) return;

            // Joins at index _strung.Count, the fan slot PlaceArrow gave it while in hand, so it
            // does not jump.
            _strung.Add(_extraInHand);
            _extraInHand = null;
            _extraProgress = 0f;
            if (hands != null) hands.StopReachingForItem();
        }

        /// <summary>
        /// Degrees of fan for arrow <paramref name="index"/> (0 is the first extra one nocked),
        /// alternating either side so the whole set reads as spread.
        /// </summary>
        float FanAngle(int index)
        {
            // With nockFanAngle 7, indices 0 and 1 sit at +7 and -7, then 2 and 3 at +14 and -14.
            int step = index / 2 + 1;
            float side = index % 2 == 0 ? 1f : -1f;
            return nockFanAngle * step * side;
        }

        void BeginReturn()
        {
            if (_returning) return;
            _returning = true;
            _nocked = false;
            _reachingForArrow = false;

            if (hands != null) hands.ReachForTransform(_arrow.transform);
        }

        void PlaceArrow()
        {
            // The same aim for everything in the fan - each spread is added in PlaceOne.
            float aimed = (_aimAngle - 90f);

            // The one being nocked, or put away.
            PlaceOne(_arrow, _nockProgress, _nocked, aimed, 0f);

            // Strung arrow k sits at fan slot k; the first arrow has no fan of its own.
            for (int k = 0; k < _strung.Count; k++)
                PlaceOne(_strung[k], 1f, true, aimed, FanAngle(k));

            // And the one being fetched, at the next fan slot.
            PlaceOne(_extraInHand, _extraProgress, false, aimed, FanAngle(_strung.Count));
        }

        void PlaceOne(Arrow arrow, float progress, bool nocked, float aimed, float fan)
        {
            if (arrow == null) return;

            // Keep its own depth - several are behind the same bow, and parking them all
            // on one z left the back one drawn over whichever happened to be forwards.
            float z = arrow.transform.position.z;

            if (nocked)
            {
                // Lying along the string, at the grip.
                Vector2 at = offGrip != null ? (Vector2)offGrip.position : NockPoint;
                arrow.transform.position = new Vector3(at.x, at.y, z);
                arrow.transform.rotation = Quaternion.Euler(0f, 0f, aimed + fan);
            }
            else
            {
                // Position and turn share the same eased value. Progress runs down on a return, so
                // the arrow comes back along the same path.
                var travel = Mathf.SmoothStep(0f, 1f, progress);
                Vector2 along = QuadraticBezier(QuiverPoint, ArcTop, NockPoint, travel);
                arrow.transform.position = new Vector3(along.x, along.y, z);
                arrow.transform.rotation = Quaternion.Euler(0f, 0f, NockAngle(aimed + fan, travel));
            }
        }

        /// <summary>
        /// The arrow's own angle on its way to the string - not the bezier tangent.
        ///
        /// It turns from where it is carried to where the string holds it as it travels.
        /// The way of the turn is fixed by the facing, never the short way round.
        /// </summary>
        float NockAngle(float aimed, float t)
        {
            float carried = QuiverAngle;
            float difference = Mathf.DeltaAngle(carried, aimed);

            // From the side it takes the short way, and only starts turning a quarter of
            // the way along.
            if (FromTheSide) return carried + difference * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1f, t));

            // Facing right the turn is forced negative (clockwise), facing left positive, adding a
            // full turn whenever the short way runs the other way. Facing right with a carried
            // angle of 150 and an aim of -90, the short way is +120, so the arrow turns -240
            // instead.
            float sign = FacingLeft ? 1f : -1f;
            if (difference * sign <= 0f) difference += 360f * sign;

            return carried + difference * t;
        }

        bool FacingLeft => player != null && player.FacingLeft;

        /// <summary>
        /// The quiver this nock is coming from, while it is still active and stowed;
        /// null otherwise.
        /// </summary>
        Quiver _from;
        /// <summary>
        /// Falls to null once the quiver is disabled or no longer stowed, and the path switches to
        /// quiverOffset and quiverAngle mid-nock.
        /// </summary>
        Quiver From => _from != null && _from.isActiveAndEnabled && _from.Stowed ? _from : null;

        /// <summary>Held at its side - where the whole thing is done with the hand low.</summary>
        bool FromTheSide => From != null && From.AtTheSide;

        Vector2 QuiverPoint
        {
            get
            {
                if (From != null) return From.MouthPoint;
                // Only x mirrors: the default offset puts the point at -0.22 facing right and
                // +0.22 facing left, 0.18 up either way.
                return (Vector2)pivot.position + new Vector2(FacingLeft ? -quiverOffset.x : quiverOffset.x, quiverOffset.y);
            }
        }

        float QuiverAngle
        {
            get
            {
                if (From != null) return From.MouthAngle;
                // Negated when facing left: 150 becomes -150.
                return FacingLeft ? -quiverAngle : quiverAngle;
            }
        }

        /// <summary>
        /// From the side, the high point is 0.8 of overheadOffset.y out of the quiver mouth: 0.44
        /// units with the default 0.55.
        /// </summary>
        Vector2 ArcTop => FromTheSide
            ? QuiverPoint + From.MouthOut * (overheadOffset.y * 0.8f)
            : (Vector2)pivot.position + overheadOffset;

        /// <summary>
        /// Where the arrow ends up once nocked - the start of the draw, else the off-hand
        /// grip, else the weapon itself.
        /// </summary>
        Vector2 NockPoint => drawBegin != null
            ? (Vector2)drawBegin.position
            : offGrip != null ? (Vector2)offGrip.position : (Vector2)transform.position;

        static Vector2 QuadraticBezier(Vector2 a, Vector2 b, Vector2 c, float t)
        {
            float u = 1f - t;
            // At t = 0.5 the point is a quarter of each end plus half of b, so the curve bends
            // toward ArcTop but does not pass through it.
            return u * u * a + 2f * u * t * b + t * t * c;
        }

        void DiscardArrow(bool drop, bool back = true)
        {
            // Whatever is still reaching goes with it - every way of clearing the bow
            // has to leave the hand empty.
            if (hands != null && _arrow != null) hands.StopReachingForItem();

            LetGo(_arrow, drop, back);
            _arrow = null;
            _nocked = false;
            _nockProgress = 0f;
            _reachingForArrow = false;
            _returning = false;

            DiscardExtras(drop, back);
        }

        void DiscardExtras(bool drop, bool back = true)
        {
            for (int k = 0; k < _strung.Count; k++)
                LetGo(_strung[k], drop, back);
            _strung.Clear();

            if (_extraInHand != null)
            {
                if (hands != null) hands.StopReachingForItem();
                LetGo(_extraInHand, drop, back);
            }
            _extraInHand = null;
            _extraProgress = 0f;
            _extraReaching = false;
        }

        /// <summary>
        /// Drops, puts back, or destroys one arrow - the three ways a nock is abandoned,
        /// shared between the one in the hand and the ones already on the string.
        /// </summary>
        void LetGo(Arrow arrow, bool drop, bool back)
        {
            if (arrow == null) return;
            // drop wins over back; only with neither is the arrow destroyed.
            if (drop) arrow.Drop();
            else if (back) Quiver.Return(player, false, arrow);
            else Destroy(arrow.gameObject);
        }

        // ------------------------------------------------------------------
        // Pullback
        // ------------------------------------------------------------------

        public bool IsPullingBack { get; private set; }

        float _pullbackTimer;
        Vector2 _targetPullbackPosition;
        Vector2 _pullbackPosition;
        Vector2 _pullbackVelocity;
        Vector2 _pullbackRestPosition;
        Vector2 _pullbackRestVelocity;

        // How far the string is drawn, 0 to 1.
        float PullRatio => Mathf.Clamp01(_pullbackTimer / pullbackDuration);

        /// <summary>
        /// The character whose roll cancels the draw, while it is listened to.
        /// </summary>
        Character _rollSource;

        void ListenForRolls()
        {
            // Guards against subscribing twice to the same character; a changed player is
            // unsubscribed first.
            if (_rollSource == player) return;
            StopListeningForRolls();
            if (player == null) return;
            player.RollStarted += CancelPullback;
            _rollSource = player;
        }

        void StopListeningForRolls()
        {
            if (_rollSource == null) return;
            _rollSource.RollStarted -= CancelPullback;
            _rollSource = null;
        }

        protected override float BladeTarget => gripAngle;
        /// <summary>
        /// At a full draw with pullHoldIncrease 0.4, the hand sits 0.4 beyond restRadius.
        /// </summary>
        protected override float HoldRadius
            => IsPullingBack ? restRadius + PullRatio * pullHoldIncrease : restRadius;

        // Reads every frame so a release is not missed when it falls inside the cooldown.
        protected override bool ReadsInputThisFrame => true;

        /// <summary>Alt-fire adds an arrow - it is not a block or a second swing.</summary>
        public override bool HandlesSecondary => true;

        // ----------------------------------------------------------------------
        // String flex
        //
        // Each limb is a chain of bones under one root, found from the skin's bones. Bending
        // a limb spreads the angle over its joints.
        // ----------------------------------------------------------------------

        /// <summary>
        /// One limb of the bow: its bones, their rest angles, and the string anchor it
        /// carries, if any. Bones are index-parallel to <see cref="restAngles"/>.
        /// </summary>
        class Limb
        {
            public Transform[] bones;
            public float[] restAngles;
            public int joints;
            public float side;   // which way this limb flexes
            public Transform anchor;   // the string's hold on this limb, null if it does not carry it
            public float stringLength; // how far that anchor is from the start of the draw at rest
            public float leverage;     // how far the end of the limb is from the full-draw point

            /// <summary>
            /// Turns the whole limb by a total angle, spread evenly over its joints.
            /// </summary>
            public void Bend(float degrees)
            {
                // Every bone gets the same share, and the shares add up down the chain, so the
                // last joint ends the full angle off rest: a two-bone limb bent 30 turns each bone
                // 15. Each call sets from restAngles, so Bend(0) restores the limb and repeated
                // calls never accumulate.
                float each = side * degrees / joints;
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] != null) bones[i].localRotation = Quaternion.Euler(0f, 0f, restAngles[i] + each);
            }
        }

        /// <summary>Builds <see cref="_limbs"/> from the skin, so a new bow works without
        /// any per-bone setup in the scene.</summary>
        void InitialiseFlexBones()
        {
            _limbs = System.Array.Empty<Limb>();
            if (weaponSkin == null || drawBegin == null || drawEnd == null) return;

            var transforms = weaponSkin.boneTransforms;
            if (transforms == null || transforms.Length < 2) return;

            // Bones that pose the limbs - the root belongs to the pivot, and anything
            // un-parented is the rig's own.
            var limbBones = new HashSet<Transform>();
            for (int i = 1; i < transforms.Length; i++)
                if (transforms[i] != null && transforms[i].parent != null)
                    limbBones.Add(transforms[i]);

            // A limb is its root bone and everything under it that is also posing the limb -
            // whether one bone, or an upper limb jointed to a lower one.
            var rootOf = new Dictionary<Transform, List<Transform>>();
            foreach (var bone in limbBones)
            {
                Transform root = bone;
                while (root.parent != null && limbBones.Contains(root.parent)) root = root.parent;
                if (!rootOf.TryGetValue(root, out var group)) rootOf[root] = group = new List<Transform>();
                group.Add(bone);
            }

            // Local positions are turned into world space through this transform, which matches
            // drawBegin and drawEnd only while they are its direct children.
            var grip = transform.TransformPoint(drawBegin.localPosition);
            var markOnString = transform.TransformPoint(drawEnd.localPosition);
            var built = new List<Limb>();

            foreach (var entry in rootOf)
            {
                // Mathf.Sign returns 1 for 0, so a root bone resting at exactly 0 degrees flexes
                // the positive way.
                var limb = new Limb
                {
                    bones = entry.Value.ToArray(),
                    restAngles = new float[entry.Value.Count],
                    joints = 1,
                    // Read from which way the root bone's limb leans at rest, so both limbs of a
                    // symmetric bow draw back the same way.
                    side = Mathf.Sign(Mathf.DeltaAngle(entry.Key.localRotation.eulerAngles.z, 0f))
                };

                for (int i = 0; i < limb.bones.Length; i++)
                {
                    var bone = limb.bones[i];
                    // Rest angles are whatever the bones hold now, so this has to run while the
                    // skin is still at rest.
                    limb.restAngles[i] = bone.localRotation.eulerAngles.z;
                    // leverage is the farthest any of the limb's bone tips comes from the
                    // full-draw point.
                    limb.leverage = Mathf.Max(limb.leverage,
                        Vector2.Distance(Tip(bone), markOnString));
                    // joints is the deepest chain below the root plus one, so a lone root bone
                    // divides by 1.
                    limb.joints = Mathf.Max(limb.joints, DepthBelow(bone, entry.Key) + 1);
                }

                limb.anchor = AnchorOn(limb);
                if (limb.anchor != null)
                {
                    limb.stringLength = Vector2.Distance(limb.anchor.position, grip);

                    // The limb flexes whichever way brings its anchor nearer the full-draw
                    // point, tried both ways and then set back to rest.
                    limb.side = 1f;
                    // Side is forced to 1 so Bend(10) and Bend(-10) are plain opposite turns.
                    // Bend(0) then leaves the bones at rest. The side read from the rest angle is
                    // replaced for any limb with an anchor.
                    limb.Bend(10f);
                    float either = Vector2.Distance(limb.anchor.position, markOnString);
                    limb.Bend(-10f);
                    float other = Vector2.Distance(limb.anchor.position, markOnString);
                    limb.Bend(0f);
                    limb.side = either <= other ? 1f : -1f;
                }

                built.Add(limb);
            }

            _limbs = built.ToArray();
        }

        /// <summary>
        /// The string anchor that sits under one of this limb's bones, if any.
        /// </summary>
        Transform AnchorOn(Limb limb)
        {
            foreach (var anchor in new[] { stringAnchorStart, stringAnchorEnd })
            {
                if (anchor == null) continue;
                foreach (var bone in limb.bones)
                    if (anchor.IsChildOf(bone)) return anchor;
            }
            return null;
        }

        /// <summary>A point one unit along the bone, in world space.</summary>
        static Vector3 Tip(Transform bone)
            => bone.position + bone.parent.TransformVector(bone.localRotation * Vector3.right);

        static int DepthBelow(Transform bone, Transform top)
        {
            int depth = 0;
            // Counts parents up to top. Only the limb's own root is passed, which is always the
            // bone or one of its ancestors, so this stops there.
            for (var step = bone; step != null && step != top; step = step.parent) depth++;
            return depth;
        }

        /// <summary>
        /// Bends each limb just far enough that its string anchor stays within the
        /// string's length of the hand, and no further than <see cref="maxLimbBend"/>.
        /// </summary>
        void UpdatePullFlex()
        {
            // The string hand from the stiff spring, in world space, not the rest hand.
            Vector2 hand = transform.TransformPoint(_pullbackPosition);

            foreach (var limb in _limbs)
            {
                if (limb.anchor == null)
                {
                    // Nothing bound to it, so there is no measured length to bend to - fall back
                    // on how far the string is drawn.
                    limb.Bend(PullRatio * -pullFlexAngle * limb.leverage);
                    continue;
                }

                // Already within reach of the hand: left at rest.
                limb.Bend(0f);
                if (Vector2.Distance(limb.anchor.position, hand) <= limb.stringLength) continue;

                // Bending turns the anchor with the limb, so there is no closed form for the
                // angle - it is found by bisection between rest and the most bend allowed.
                float low = 0, high = maxLimbBend;
                // Fourteen halvings narrow the range to maxLimbBend / 16384, about 0.005 degrees
                // at 90. This relies on the anchor's distance to the hand shrinking as the bend
                // grows. If even maxLimbBend leaves it too far, the result settles just under
                // maxLimbBend.
                for (int step = 0; step < 14; step++)
                {
                    float mid = (low + high) * 0.5f;
                    limb.Bend(mid);
                    if (Vector2.Distance(limb.anchor.position, hand) > limb.stringLength) low = mid;
                    else high = mid;
                }
                limb.Bend((low + high) * 0.5f);
            }
        }

        /// <summary>
        /// Keeps the string hand from going past the full draw along the draw line.
        /// </summary>
        void KeepWithinDraw()
        {
            if (drawBegin == null || drawEnd == null) return;

            Vector2 begin = drawBegin.localPosition;
            Vector2 direction = (Vector2)drawEnd.localPosition - begin;
            float lengthSq = direction.sqrMagnitude;
            // A draw shorter than about a thousandth of a unit has no direction to clamp along.
            if (lengthSq < 1e-6f) return;

            // t is the hand's place along the draw: 0 at drawBegin, 1 at drawEnd. Only overshoot
            // past the end is corrected; positions before the start or off to the side are left
            // alone.
            float t = Vector2.Dot(_pullbackPosition - begin, direction) / lengthSq;
            if (t <= 1f) return;

            // Moved back along the line only: on a draw 0.5 long, t of 1.2 takes it 0.1 units
            // back.
            _pullbackPosition -= direction * (t - 1f);
            // Only the velocity carrying it further out is removed, so the spring still pulls it
            // back in.
            float outward = Vector2.Dot(_pullbackVelocity, direction);
            if (outward > 0f) _pullbackVelocity -= direction * (outward / lengthSq);
        }

        // ----------------------------------------------------------------------
        // String
        // ----------------------------------------------------------------------

        void UpdateStringPositions()
        {
            if (stringRenderer == null || stringAnchorStart == null || stringAnchorEnd == null) return;
            _stringPoints[0] = transform.InverseTransformPoint(stringAnchorStart.position);
            _stringPoints[1] = _pullbackPosition;
            _stringPoints[2] = transform.InverseTransformPoint(stringAnchorEnd.position);

            // The count is part of what this is - one point more would quietly bulge the
            // string at the hand rather than draw a straight line through it.
            if (stringRenderer.positionCount != _stringPoints.Length)
                stringRenderer.positionCount = _stringPoints.Length;
            stringRenderer.SetPositions(_stringPoints);
        }

        // ----------------------------------------------------------------------
        // Sound
        //
        // The nock, pull and loose are one-shots on the weapon's own position. The pull
        // sound can be stretched so it ends exactly at a full draw.
        // ----------------------------------------------------------------------

        AudioSource _pullbackAudio;

        void PlayNockSound()
        {
            if (nockSound != null)
                AudioManager.SpawnSound(nockSound, transform.position, true, soundRange,
                    1f, true, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Combat, false, false);
        }

        void StartPullbackSound()
        {
            // Any earlier pull sound is stopped first, so only one is tracked at a time.
            StopPullbackSound();
            if (pullbackSound == null) return;

            // Parented, so the sound follows the bow while it is drawn.
            _pullbackAudio = AudioManager.SpawnSound(
                pullbackSound, transform.position, true, soundRange,
                1f, false, 0.9f, 1.1f, 1f, false, true, transform, 1f, AudioBus.Combat, false, false);

            // Stretch the clip to end exactly when the draw does.
            if (!stretchPullbackSound || _pullbackAudio == null || pullbackDuration <= 0f) return;

            float length = AudioManager.GetPlaybackLength(_pullbackAudio);
            // A 2 s clip over a 1 s draw plays at twice the pitch it was given, and a clip shorter
            // than the draw is slowed.
            if (length > 0f) _pullbackAudio.pitch *= length / pullbackDuration;
        }

        void StopPullbackSound()
        {
            if (_pullbackAudio == null) return;
            AudioManager.StopSound(_pullbackAudio);
            _pullbackAudio = null;
        }

        // ----------------------------------------------------------------------
        // Pullback
        // ----------------------------------------------------------------------

        [ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
        public void BeginPullback()
        {
            if (IsPullingBack) return;
            _pullbackTimer = 0f;
            ListenForRolls();
            IsPullingBack = true;
            StartPullbackSound();
        }

        public void CancelPullback() => EndPullback(keepArrow: false);

        /// <summary>
        /// Lets the draw down without shooting. The arrow stays nocked; only the hand
        /// comes back.
        /// </summary>
        public void LetDown() => EndPullback(keepArrow: true);

        /// <summary>How far back it is drawn, 0 to 1 - 0 when it is not being drawn at all.</summary>
        public float Drawn => IsPullingBack ? PullRatio : 0f;

        /// <summary>The arrow speed a given pull puts out, from 0 to 1.</summary>
        public float ArrowSpeedAt(float pull) => Mathf.Lerp(minArrowSpeed, maxArrowSpeed, Mathf.Clamp01(pull));

        void EndPullback(bool keepArrow)
        {
            StopListeningForRolls();
            StopPullbackSound();

            // A cancelled draw drops whatever is nocked or on its way.
            if (!keepArrow) DiscardArrow(drop: true);

            // The roll listener, pull sound and arrow are handled even with no draw under way, so
            // a cancel during a nock still drops the arrow.
            if (!IsPullingBack) return;

            _pullbackTimer = 0f;
            _cooldownTimer = swingCooldown;
            _timeSinceAttack = 0f;
            IsPullingBack = false;

            // Snapped back to rest, or the spring would carry the old draw on past it.
            if (drawBegin != null) _pullbackPosition = drawBegin.localPosition;
            UpdatePullTarget(0f);
            UpdatePullFlex();
            UpdateStringPositions();
        }

        public void Shoot()
        {
            if (!IsPullingBack) return;
            float pull = PullRatio;

            // Letting go before the draw is past minimumPullbackDuration is a dry fire -
            // the string still recoils, just nothing goes out the end of it. Nor is a shot
            // loosed again once it has already been reported.
            bool loosed = _arrow != null && _pullbackTimer >= minimumPullbackDuration
                && !Shots.Told(player);

            if (loosed)
            {
                // Stronger pull, higher arrow speed - never lower than minArrowSpeed.
                // Every arrow on the string goes.
                LooseAll(Mathf.Lerp(minArrowSpeed, maxArrowSpeed, pull));
                _arrow = null;
                _nocked = false;
                _nockProgress = 0f;

                if (shootSound != null)
                    AudioManager.SpawnSound(shootSound, transform.position, true, soundRange,
                        1f, true, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Combat, false, false);

                Noise.Make(transform.position, 4f, NoiseKind.Scuffle, player);
            }

            StartAttack(swingCooldown);

            // The rest hand starts from wherever the string is right now.
            _pullbackRestPosition = _pullbackPosition;

            // The hand slips up off the string, more the fuller the draw.
            _pullbackRestVelocity = UnityEngine.Vector2.up
                * (Mathf.Pow(pull, 4f) * pullHandSlip);

            // The body sways even on a dry fire.
            ShoveBody(AimDirection, shootSway * pull);

            if (loosed)
            {
                _sinceLoose = 0f;
                // Only a real loose shoves the shooter back.
                if (player != null) player.AddKnockback(AimDirection * (-shootKnockback * pull));
            }

            // After a real loose, _arrow is already null and _strung empty, so this drops at most
            // an arrow still being fetched. A dry fire keeps what is nocked.
            EndPullback(keepArrow: !loosed);
        }

        /// <summary>
        /// Every arrow on the string goes - the first one, then the extra ones behind it.
        /// Each is its own projectile.
        /// </summary>
        void LooseAll(float speed)
        {
            _loosing.Clear();
            // _arrow goes first, so it is index 0 of the fan and its Aim sets the flight for the
            // whole loose.
            _loosing.Add(_arrow);
            _loosing.AddRange(_strung);
            _strung.Clear();

            // One shot id and seed for the whole fan, so it scatters the same way everywhere.
            int count = _loosing.Count;
            ushort shotId = Shots.Next(player, out int shotSeed);
            ArrowFlight flight = SkillArms.Stray(_arrow.Aim(speed, player), player, this, shotSeed);

            float spread = Spread(count);
            float speedVariance = Variance(count);
            for (int k = 0; k < count; k++)
                if (_loosing[k] != null) _loosing[k].Loose(ShotMath.Scattered(flight, shotSeed, k, spread, speedVariance), player);

            Shots.Loosed(player, this, shotId, flight, _loosing);
            // Cleared afterwards, so the reused list holds no arrows between loosings.
            _loosing.Clear();
        }

        public Arrow Ammunition => arrowPrefab;

        /// <summary>
        /// The larger of the two, so it holds whichever one is set higher.
        /// </summary>
        public float MostSpeed => Mathf.Max(minArrowSpeed, maxArrowSpeed);

        public int MostArrows => Mathf.Max(1, maxNockedArrows);

        /// <summary>
        /// Degrees either side for a loose of <paramref name="count"/> arrows. A count
        /// below two has nothing to tell apart and reads as 0.
        /// </summary>
        public float Spread(int count) => spreadPerExtraArrow * Mathf.Max(0, count - 1);
        /// <summary>
        /// Speeds vary only when there is spread, so a single arrow, or spreadPerExtraArrow 0,
        /// looses at one speed. Three arrows at 4.5 give 9 degrees either side.
        /// </summary>
        public float Variance(int count) => Spread(count) > 0f ? multishotSpeedVariance : 0f;

        /// <summary>
        /// With the defaults, (0.3 + 0.2) * 0.8 = 0.4 s, and never under 0.25.
        /// </summary>
        public float LeastGap => Mathf.Max(0.25f, (nockDuration + minimumPullbackDuration) * 0.8f);

        /// <summary>
        /// Whether the weapon could still go off - also a little after the state check
        /// that could have stopped it, within <paramref name="grace"/> seconds.
        /// </summary>
        public bool Ready(float grace)
            => _arrow != null || IsPullingBack || Time.time - _readyAt <= grace;

        /// <summary>
        /// A loose reported from elsewhere. Everything on the bow goes, the sound and
        /// noise play, and a live draw recoils as if it were shot here.
        /// </summary>
        public void Loosed(int count, float speed)
        {
            bool drawn = IsPullingBack;
            // The pull is read back from the speed: 13 between 6 and 20 is 0.5. InverseLerp clamps
            // to 0..1 and gives 0 when both speeds are equal.
            float pull = Mathf.InverseLerp(minArrowSpeed, maxArrowSpeed, speed);

            // While this is set, NetworkDraw ignores draw reports for 0.5 s after _toldAt.
            _toldFirst = true;
            _toldAt = Time.time;

            // Destroyed outright, neither dropped nor put back in the quiver.
            DiscardArrow(drop: false, back: false);

            if (shootSound != null)
                AudioManager.SpawnSound(shootSound, transform.position, true, soundRange,
                    1f, true, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Combat, false, false);

            Noise.Make(transform.position, 4f, NoiseKind.Scuffle, player);

            // Without a live draw only the sound and noise play. No knockback is applied here
            // either way.
            if (!drawn) return;

            StartAttack(swingCooldown);
            _pullbackRestPosition = _pullbackPosition;
            _pullbackRestVelocity = Vector2.up * (Mathf.Pow(pull, 4f) * pullHandSlip);
            ShoveBody(AimDirection, shootSway * pull);
            _sinceLoose = 0f;
            EndPullback(keepArrow: true);
        }

        /// <summary>
        /// Drives the remote copy from another peer's state: whether an arrow is on the
        /// bow (<paramref name="arrow"/>) and how far it is drawn (<paramref name="pull"/>,
        /// negative when not drawn). Shortly after a reported loose, a draw report is
        /// ignored.
        /// </summary>
        public void NetworkDraw(bool arrow, float pull)
        {
            if (IsSheathed || !base.isActiveAndEnabled) return;

            if (_toldFirst)
            {
                // Only a drawn-arrow report is ignored inside the window. The first report outside
                // it, or of any other kind, clears the flag.
                if (arrow && pull >= 0f && Time.time - _toldAt < 0.5f) return;
                _toldFirst = false;
            }

            if (!arrow || pull < 0f)
            {
                if (IsPullingBack) LetDown();
                else if (!arrow && _arrow != null && !_returning) DiscardArrow(drop: false);
                // An arrow, not drawn, and none here yet: fetch one.
                else if (arrow && _arrow == null && !Fetching) BeginNock();
                return;
            }

            // One step per report: fetch, wait for the nock, then draw. A draw report arriving
            // mid-nock is ignored, and a later one picks it up.
            if (_arrow == null) { BeginNock(); return; }   // fetch the new one
            if (!_nocked) return;             // still coming off the back
            if (!IsPullingBack) BeginPullback();
            // Set, not accumulated, so the copy matches the report: pull 0.5 over a 1 s draw is
            // 0.5 s.
            _pullbackTimer = Mathf.Clamp01(pull) * pullbackDuration;
        }

        /// <summary>
        /// Sets the string hand's target along the line between the two ends of the draw.
        /// </summary>
        void UpdatePullTarget(float pull)
        {
            if (drawBegin != null && drawEnd != null)
                _targetPullbackPosition = Vector2.Lerp(drawBegin.localPosition, drawEnd.localPosition, pull);
        }
    }
}

/*
 * Runs one top-down 2D physics body from per-frame input. Each Update clears the presses, fills
 * them from a driver, a script or the subclass's ReadInput, filters them through panic, stagger,
 * carrying, stamina and the guard, then turns the body to face; FixedUpdate turns the MoveInput
 * and sprint that are left into force and a speed cap. Timed states (knockback, stagger, roll,
 * get-up, lunge, coast, parry, master strike) are stored as Time.time deadlines, so each one
 * lapses on its own without being cleared. Guards, Block, Stagger, AddKnockback, AddLunge and Roll
 * are the public ways in to that state. Save and Load carry position, facing, allegiance, crouch,
 * hair, death, stamina and platform, and Load hands the kill, the stamina and the platform to
 * later phases or retries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

#region ============ USING ============
using Random = UnityEngine.Random;
using Core;
using static Core.Enums;
using Audio;
using Object = UnityEngine.Object;
using Saving;
using Net.Admin;
using Net;
using Newtonsoft.Json.Linq;
using Camera;
using Environment;
using Net.Replication;
using Net.Bodies;
using Net.Combat;
using Net.Wire;
using RP.Skills;
using RP.Skills.Glue;
using Animals;
using Unity.Profiling;
#endregion
#pragma warning disable CS0067, CS0169, CS0219, CS0414, CS0162, CS0109
namespace Player
{
    /// <summary>One thing that steers and acts with a body — the player on the controller, an NPC with its brain, a body walked by a script. Carries what every character carries: how fast, what it faces, whether it is walking, sprinting or crouching, its guard and its roll.</summary>
    [RequireComponent(typeof(Rigidbody2D))]
    public abstract class Character : MonoBehaviour, ISaved
    {
        #region saving
        /// <summary>
        /// Load does not do all its work in this phase: it hands the kill and the stamina to
        /// SaveWorld.Then with the Late and Final phases.
        /// </summary>
        SavePhase ISaved.Phase => SavePhase.Early;
        JToken ISaved.Save()
        {
            // A null sideId is written as "", so after a round trip it comes back as an empty
            // string, not null.
            var o = new JObject
            {
                ["p"] = Saves.Vec(transform.position),
                ["dir"] = LastDirection.ToString(),
                ["faction"] = faction.ToString(),
                ["side"] = sideId ?? "",
            };
            // Nothing is stored when Justice has nothing to capture; Load still calls Restore and
            // passes it the missing token.
            JToken law = Law.Justice.Capture(this);
            if (law != null) o["law"] = law;
            // Crouch, hair, death, stamina and platform are written only when they differ from a
            // fresh body, so a missing key on Load means the default.
            if (IsCrouching) o["crouch"] = true;
            // A pack of 0 is not written; Load then leaves whatever hair the body already grew in
            // Awake.
            ushort hair = HairLook.PackOf(gameObject);
            if (hair != 0) o["hair"] = hair;
            if (!IsAlive) o["dead"] = true;
            if (TryGetComponent<Stamina>(out var breath))
                o["stamina"] = Saves.Round(breath.Current);
            // Which platform it stands on, by its place — put back no matter where it stands when the world is loaded.
            Platform onto = Levels.On(this);
            // A platform with no save id leaves the "on" key out, so that body is not put back on
            // a platform.
            string floor = onto != null ? SaveWorld.IdOf(onto.gameObject) : null;
            if (floor != null) o["on"] = floor;
            // Runs after the base keys are in, so a subclass that writes one of the same names
            // replaces it.
            SaveMore(o);
            return o;
        }
        void ISaved.Load(JToken data)
        {
            // The transform and the rigidbody are both moved, and the velocity is zeroed, so the
            // body starts at the loaded spot at rest and not with the motion it had before the
            // load.
            Vector2 at = Saves.Vec(data["p"]);
            transform.position = at;
            if (rb != null) { rb.position = at; rb.linearVelocity = Vector2.zero; }
            // A missing or unknown name leaves the current facing alone. The logical and drawn
            // facings are set together.
            if (Enum.TryParse<Core.Enums.Dir>((string)data["dir"], out var dir)) LastDirection = DrawnDirection = dir;
            // As with facing, a faction name that does not parse keeps the faction already set.
            if (Enum.TryParse<Faction>((string)data["faction"], out var faced)) faction = faced;
            if (data["side"] != null) sideId = (string)data["side"];
            // A missing "wanted" key reads as 0.
            Law.Justice.Restore(this, data["law"], (float?)data["wanted"] ?? 0f);
            // Unlike faction, crouch is reset: a save without the key stands the body up.
            SetCrouch((bool?)data["crouch"] ?? false);
            // The hair it left: the look it picked is set before the character is ever seen.
            if (data["hair"] != null) { var (h, f, c) = HairLook.Unpack((ushort)(int)data["hair"]); HairLook.Put(gameObject, h, f, c); }
            // Subclass data is restored after the base fields, so LoadMore can rely on position,
            // faction and side already being in place.
            LoadMore(data);
            // The kill is deferred and skipped when there is no Damagable or it is already dead.
            // Hushed is set only around Kill, and the finally resets it even if Kill throws.
            if ((bool?)data["dead"] ?? false) SaveWorld.Then(SavePhase.Late, () =>
            {
                if (Health == null || Health.IsDead) return;
                Saves.Hushed = true;
                try { Health.Kill(); }
                finally { Saves.Hushed = false; }
            });
            // Its breath, after anything that would set it again.
            if (data["stamina"] != null && TryGetComponent<Stamina>(out var breath))
            {
                // The saved value is read into a local now, so the deferred call syncs to what was
                // saved.
                float left = (float)data["stamina"];
                SaveWorld.Then(SavePhase.Final, () => breath.Sync(left));
            }
            // Which platform it stood on, by its place — retried until that platform is there.
            string floor = (string)data["on"];
            // The callback returns false while the platform cannot be found yet, so Saves.Retry
            // can try again. It returns true once Levels.Stand has placed the body.
            if (floor != null) Saves.Retry(() =>
            {
                Platform onto = SaveWorld.Find<Platform>(floor);
                if (onto == null) return false;
                Levels.Stand(this, onto);
                return true;
            }, 10f);
        }
        /// <summary>What a kind of character keeps that this class does not know. Empty by default — nothing extra saved.</summary>
        protected virtual void SaveMore(JObject o) { }
        /// <summary>What that same kind of character restores from what SaveMore wrote.</summary>
        protected virtual void LoadMore(JToken data) { }
        #endregion

        /// <summary>
        /// Invoked every Update right after input is read and before panic, stagger, carrying and
        /// guard filter it, so those can still override what a handler sets.
        /// </summary>
        public Action<Character> AfterInput;
        /// <summary>
        /// Seconds of lag still to be made up gradually. CatchUp caps it and Rush drains it.
        /// </summary>
        float _behind;
        /// <summary>
        /// Deadline after which any lag not yet made up is dropped.
        /// </summary>
        float _behindUntil;
        /// <summary>
        /// What Rush returned this frame, cached with _rushFrame so repeated calls in one frame
        /// agree.
        /// </summary>
        float _frameRush;
        /// <summary>
        /// A lump of lag to play in a single frame; it only counts in the frame _jumpFrame names.
        /// </summary>
        float _jump;
        int _rushFrame = -1;
        int _jumpFrame = -1;
        /// <summary>
        /// Optional. With none, SpeedMultiplier is 1.
        /// </summary>
        CharacterStats _stats;

        [Header("Movement")]
        public float moveForce = 12.8f;
        /// <summary>
        /// Walking top speed. CurrentMaxSpeed and FlatOut scale it.
        /// </summary>
        public float maxSpeed = 2.4f;
        /// <summary>Sprinting multiplies top speed and force by this.</summary>
        public float sprintMultiplier = 2.15f;
        [Tooltip("Share of a sprint's extra speed kept running away from the way it faces - backing off from somebody it is facing. 0 is no faster than a walk.")]
        [Range(0f, 1f)] public float sprintBackwards;
        [Tooltip("Share of a sprint's extra speed kept running across the way it faces - in a fight, facing them, round to their side. Out of a fight it turns to where it runs, and keeps all of it.")]
        [Range(0f, 1f)] public float sprintSideways = 0.35f;

        [Header("Pursuit")]
        [Tooltip("Share of its speed it gains sprinting after an enemy who is running from it - the one giving chase has the will for it, so running off is no way out. The same for everybody, the player included.")]
        [Range(0f, 0.5f)] public float pursuitBoost = 0.12f;
        [Tooltip("How near the one running has to be for the chase to lend that speed.")]
        public float pursuitRange = 9f;

        [Tooltip("How stout: 0 lean to 1 stout - the torso a little broader, up to GirthWidth more.")]
        [Range(0f, 1f)] public float girth;
        public const float GirthWidth = 0.12f;
        /// <summary>
        /// Played by Bump, louder the harder the impact.
        /// </summary>
        public UnityEngine.Audio.AudioResource bumpSound;

        [Header("Stagger")]
        [Tooltip("How much of its own movement force the body keeps while staggered.")]
        [Range(0f, 1f)] public float staggerControl;
        [Tooltip("Spawned at the contact point of a parry.")]
        public GameObject parryEffect;
        [Tooltip("Spawned at the contact point of a block.")]
        public GameObject blockEffect;
        public UnityEngine.Audio.AudioResource parrySound;
        public UnityEngine.Audio.AudioResource blockSound;

        [HideInInspector] public Rigidbody2D rb;

        [Header("Allegiance")]
        [Tooltip("Who this sides with. Allies never damage each other; who starts fights is in Factions.")]
        public Faction faction;
        [Tooltip("Whose it is in the story - barbora, kral, kremnica... from Resources/Sides. Two soldiers of sides at war fight; empty leaves it all to the faction. Story actions change it.")]
        [SideId] public string sideId = "";
        [Tooltip("Private areas that are its own, by their key: it walks them freely and uses what is in them, its doors open for it. Works across scenes - an area on the map, the character elsewhere.")]
        [PrivateAreaKey] public List<string> privateAreas = new List<string>();

        [Tooltip("How high its feet are above the ground under them - an archer up on a wall's walkway. It stands where it is on the ground and is drawn this much higher. Arrows, aim and reach all measure from the real ground, so one up there shoots down. Going up and down steps sets it.")]
        [Min(0f)]
        public float standingHeight = 0f;

        [NonSerialized] public float hop;

        /// <summary>When a height was last told, by <see cref="TellHeight"/>.</summary>
        [NonSerialized] public float toldAt;
        /// <summary>
        /// -1 means never told, since TellHeight clamps what it stores to 0 or more.
        /// </summary>
        [NonSerialized] public float toldHeight = -1f;

        [Header("Facing")]
        [Tooltip("The body has to actually move faster than this (units/s) before facing updates - stops jitter while sliding to a stop.")]
        public float minSpeedForFacing = 0.1f;
        [Tooltip("How stiffly its drawn body swings round to a new facing, as a shield on the arm does - higher turns quicker.")]
        public float turnStiffness = 220f;
        [Tooltip("How its swing round settles: 1 without overshooting, lower with a little give.")]
        [Range(0.1f, 1.5f)] public float turnDamping = 0.85f;

        [Header("Body")]
        [Tooltip("Stops a character spinning when something bumps into it. The ragdoll unfreezes it on death.")]
        public bool freezeRotation = true;
        [Tooltip("Radius of the collider added if the character has no solid one. Ignored when it already has.")]
        public float bodyRadius = 0.2f;

        [Header("Knockback")]
        [Tooltip("Seconds after a hit where the speed cap is off and control is reduced.")]
        public float knockbackRecovery = 0.35f;
        [Tooltip("How much of its own movement force the body keeps while reeling.")]
        [Range(0f, 1f)] public float knockbackControl = 0.2f;

        [Header("Bump")]
        [Tooltip("Hitting something solid faster than this (units/s) bounces off it. Above walking, so only a sprint, a roll or being thrown does it.")]
        [Min(0f)] public float bumpSpeed = 5f;
        [Tooltip("How much of the speed it hit with comes back as a bounce.")]
        [Range(0f, 1f)] public float bumpBounce = 0.35f;
        [Tooltip("Top speed right after a bump, as a fraction - it eases back to full.")]
        [Range(0f, 1f)] public float bumpSlow = 0.4f;
        [Tooltip("Seconds it takes to get back to full speed after a bump.")]
        [Min(0f)] public float bumpRecovery = 0.6f;
        [Tooltip("Hitting harder than this staggers as well. 0 never does.")]
        [Min(0f)] public float bumpStaggerSpeed = 12f;

        [Header("Crouch")]
        [Tooltip("Fraction of its speed it keeps crouched.")]
        [Range(0.1f, 1f)] public float crouchPace = 0.35f;
        [Tooltip("How much of its height it keeps crouched. Its body - head, hands, everything that can be hit - goes down by the rest, and so does what it hides behind.")]
        [Range(0.3f, 1f)] public float crouchHeight = 0.7f;

        [Header("Guard")]
        [Tooltip("Degrees either side of the aim a raised guard covers. Hits from outside it land.")]
        [Range(0f, 180f)] public float guardAngle = 70f;
        [Tooltip("Seconds at the start of raising the guard that count as a parry. 0 = it only ever blocks.")]
        public float parryWindow = 0.2f;
        [Tooltip("Seconds after a parry attempt before raising the guard can parry again, so mashing only blocks.")]
        public float parryCooldown = 0.5f;
        [Tooltip("Seconds after a successful parry where nothing can hurt it.")]
        public float parryInvulnerability = 0.5f;
        [Tooltip("How long someone it parries is staggered.")]
        public float parryStagger = 1f;
        [Tooltip("Seconds the guard is down altogether after a parry that caught nothing - no block, no new parry.")]
        public float parryRecovery = 0.45f;
        [Tooltip("Stamina a parry that caught nothing costs.")]
        public float parryMissCost = 6f;
        [Tooltip("Stamina a parry that caught the blow gives back - anybody's, the player's as much as an NPC's.")]
        public float parryStamina = 35f;
        /// <summary>
        /// While this lasts, Guards catches every blade whatever the angle, even with the guard
        /// lowered.
        /// </summary>
        [Tooltip("Seconds after a parry that the guard stops everything - any lane, any side, anybody - so a parry is the way through a crowd.")]
        public float parryFullBlock = 1f;
        [Tooltip("How hard a blocked hit shoves it back.")]
        public float blockPushback = 3f;
        [Tooltip("Share of a blow that still gets through a guard held in the wrong lane - it knocks the guard aside and lands anyway. A shield has no sides; it stops the lot.")]
        [Range(0f, 1f)] public float wrongSideThrough = 0.4f;
        [Tooltip("Seconds after a perfect parry or a perfect dodge that the next swing is a master strike - quick, unblockable and harder.")]
        public float masterWindow = 0.9f;
        [Tooltip("A roll this soon after it started that the blow passes through is a perfect dodge.")]
        public float perfectDodgeWithin = 0.25f;
        [Tooltip("Breath a perfect dodge gives back on top of the roll's own - timed right, a roll pays for itself and more.")]
        [Min(0f)] public float perfectDodgeBreath = 15f;
        [Tooltip("Seconds the one whose blow was perfectly dodged is left staggered.")]
        [Min(0f)] public float perfectDodgeStagger = 0.7f;
        [Tooltip("Fraction of its speed it keeps while guarding.")]
        [Range(0f, 1f)] public float guardSpeed = 0.5f;
        [Tooltip("Seconds the guard has to have been up before a click behind it is a shove - a click straight after raising it is no shove.")]
        [Min(0f)] public float shoveAfterGuard = 0.4f;

        [Header("Roll")]
        [Tooltip("Peak roll speed (units/s). The curve below scales it over the roll.")]
        public float rollSpeed = 9f;
        [Tooltip("Speed over the roll, 0-1 of rollSpeed. Fast off the mark and easing out reads as a push-off and a landing.")]
        public AnimationCurve rollSpeedCurve = new AnimationCurve(new Keyframe(0f, 1f, 0f, 0f), new Keyframe(0.6f, 0.9f, -0.6f, -0.6f), new Keyframe(1f, 0.15f, 0f, 0f));
        [Tooltip("Seconds the roll lasts - no steering, no speed cap, and the rig plays the tumble.")]
        public float rollDuration = 0.45f;
        [Tooltip("Seconds after a roll ends before the next one can start, at the least - getting up can take longer.")]
        public float rollCooldown = 0.15f;
        [Tooltip("Top speed getting up off a roll, as a fraction - it eases back to full. How long getting up takes is worked out from the roll, so a roll and getting up never cover more ground than running the same time would.")]
        [Range(0f, 0.9f)] public float rollGetUpSlow = 0.2f;
        [Tooltip("A roll pressed this many seconds before it is allowed fires as soon as it is - no need to time the tap.")]
        public float rollInputBuffer = 0.15f;
        [Tooltip("Seconds after a swing ends before a roll may start. No rolling while swinging either: a blow is a commitment, and one that is parried cannot be rolled out of before the punish lands.")]
        public float rollAfterSwing = 0.3f;
        [Tooltip("Part of the roll (0-1) where hits pass straight through. The very start and the landing stay vulnerable.")]
        public Vector2 rollInvulnerableWindow = new Vector2(0.05f, 0.7f);

        /// <summary>
        /// Spring state of the drawn heading: the angle in degrees (-180 to 180) and its angular
        /// speed.
        /// </summary>
        float _turnAngle, _turnSpeed;
        /// <summary>
        /// Forced turn direction for a turn-about, +1 or -1, or 0 for the shortest way.
        /// </summary>
        float _turnWay;
        /// <summary>
        /// Seconds the drawn angle has been off target; past 0.45 s it snaps.
        /// </summary>
        float _turnOff;
        /// <summary>
        /// The direction the current turn is heading for; a change starts a new turn.
        /// </summary>
        Dir _turnFor;
        /// <summary>
        /// False until TurnDrawn has run once, so the first frame snaps rather than swinging.
        /// </summary>
        bool _turned;
        /// <summary>
        /// Velocity taken at the start of FixedUpdate, before the physics step. The collision
        /// callbacks run after the step, so they read this to know how fast it was going into the
        /// contact.
        /// </summary>
        Vector2 _lastVelocity;

        BodyPartSway[] _swayParts;
        /// <summary>
        /// Fields named ...Until or ...At hold a Time.time; states lapse simply because time passes
        /// them.
        /// </summary>
        float _noSprintUntil;
        float _missedParryUntil;
        bool _followParrying;
        /// <summary>
        /// Last frame's IsGuarding, so ReadGuardClick can catch the frame the guard went up.
        /// </summary>
        bool _guardWasUp;
        float _fullBlockUntil;
        float _guardDownUntil;
        bool _parryPending;
        float _parryStarted;
        /// <summary>
        /// Last frame's BlockHeld, for the press edge that stamps _parryPressedAt.
        /// </summary>
        bool _blockWasHeld;
        float _masterUntil;
        bool _hasFacingOverride;
        Vector2 _facingOverride;
        float _knockbackUntil;
        float _staggerUntil;
        float _canGuardUntil;
        float _parryUntil;
        float _nextParry;
        float _parryInvulnerableUntil;
        float _lungeUntil;
        float _lungeStart;
        float _lungeCap;
        bool _wasRolling;
        bool _rollTold;
        Vector2 _rollRequestDirection;
        float _coastUntil;
        float _coastEase;
        bool _parryBefore;
        bool _partialBefore;
        float _stumbleUntil;
        FallOver _fallOver;
        Crawl _crawling;
        bool _crawlLooked;
        Vector2? _scriptGoal;
        bool _scriptRun;
        Transform _scriptLookAt;
        Vector2? _scriptLookDirection;
        /// <summary>
        /// Starting at negative infinity makes "seconds since" infinite, so nothing looks recent at
        /// spawn; BumpSlowdown, for one, is 1 from the start.
        /// </summary>
        float _bumpedAt = float.NegativeInfinity;
        float _brushedAt = float.NegativeInfinity;
        /// <summary>
        /// -1 means the rigidbody's own damping has not been read yet. It is read once so that
        /// traction scaling never compounds from step to step.
        /// </summary>
        float _baseDamping = -1f;
        float _guardUpAt = float.NegativeInfinity;
        float _parryPressedAt = float.NegativeInfinity;
        float _rollStart = float.NegativeInfinity;
        float _rollUntil = float.NegativeInfinity;
        float _getUpUntil = float.NegativeInfinity;
        float _rollRequestTime = float.NegativeInfinity;
        float _swungAt = float.NegativeInfinity;
        float _foreseenAt = float.NegativeInfinity;
        float _blockBefore = float.NegativeInfinity;
        /// <summary>
        /// Fallback direction-finder when Levels.Route gives no way; cleared whenever the goal
        /// changes.
        /// </summary>
        readonly NavPath _scriptRoute = new NavPath();
        /// <summary>
        /// Defaults only; ScriptMoveTo overwrites both.
        /// </summary>
        float _scriptSpeed = 0.5f;
        float _scriptArrive = 0.15f;

        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable. All hands out this same list, so enabling
        /// or disabling a character while it is being enumerated changes it.
        /// </summary>
        static readonly List<Character> Living = new List<Character>();
        static readonly ProfilerMarker InputMarker = new ProfilerMarker("Character.Input");
        static readonly ProfilerMarker AfterMarker = new ProfilerMarker("Character.After Input");

        /// <summary>Fills MoveInput, IsSprinting, the aim and the presses for this frame, when nothing else drives the body.</summary>
        protected abstract void ReadInput();

        /// <summary>
        /// Names many bodies share. For these, GrowHair also mixes in the position.
        /// </summary>
        static bool Generic(string name) => name == "NPC" || name == "Player" || name == "Body" || name.StartsWith("Player");

        /// <summary>Gives a body without hair its look: the player a fixed one, anybody else one picked from its name — and, for generic names, from where it stands.</summary>
        protected void GrowHair()
        {
            // A hair piece already on the body, active or not, is kept as it is.
            if (GetComponentInChildren<HairPiece>(true) != null) return;
            if (this is PlayerMovement) { HairLook.Put(gameObject, 2, 0, 1); return; }
            string named = Outfit.Named(this);
            // The seed comes from the name, so a named character gets the same look on every run.
            int seed = HairPick.Seed(named);
            if (Generic(named))
            {
                Vector2 at = transform.position;
                // Position is rounded to half-units before mixing, so two "NPC"s at different
                // spots differ but one standing at the same spot gets the same look each time. At
                // (3.2, -1.7) the terms come from 6 and -3.
                seed ^= Mathf.RoundToInt(at.x * 2f) * 73856093 ^ Mathf.RoundToInt(at.y * 2f) * 19349663;
            }
            var (hair, face, colour) = HairPick.Pick(seed);
            HairLook.Put(gameObject, hair, face, colour);
        }

        public BodyMode NetMode { get; set; }

        /// <summary>What drives this body when set — a controller, an AI, the server for a player it hosts. Its intent replaces ReadInput every frame.</summary>
        public ICharacterDriver Driver { get; set; }

        /// <summary>
        /// Raised last thing in Awake, once every component added there exists.
        /// </summary>
        public static event Action<Character> Woke;

        /// <summary>Time this body is behind and has to make up, a little each frame, for up to a second.</summary>
        public void CatchUp(float seconds)
        {
            // The negated test also turns away NaN.
            if (!(seconds > 0f)) return;
            // Each call is capped at 0.35 s and keeps the larger of old and new, so calls do not
            // add up: CatchUp(0.5) after CatchUp(0.2) leaves 0.35.
            _behind = Mathf.Max(_behind, Mathf.Min(seconds, 0.35f));
            // The one-second deadline restarts on each call; Rush drops whatever is left when it
            // passes.
            _behindUntil = Time.time + 1f;
        }

        /// <summary>Makes up as much as <paramref name="most"/> of the lag this frame, the rest over the following ones.</summary>
        public void CatchUpAtOnce(float seconds, float most)
        {
            if (!(seconds > 0f)) return;
            // The lump is seconds clamped by most, and a negative most counts as 0. Example:
            // seconds 0.3, most 0.1 plays 0.1 this frame and passes 0.2 to CatchUp.
            float now = Mathf.Min(seconds, Mathf.Max(0f, most));
            if (now > 0f)
            {
                // Several calls in one frame keep the largest lump instead of adding them.
                _jump = _jumpFrame == Time.frameCount ? Mathf.Max(_jump, now) : now;
                _jumpFrame = Time.frameCount;
            }
            CatchUp(seconds - now);
        }

        /// <summary>Extra time to play this frame to catch up — the same for every call in one frame.</summary>
        public float Rush(float dt)
        {
            // Returns the cached value for every call after the first in a frame, so each user
            // sees the same extra time.
            if (_rushFrame == Time.frameCount) return _frameRush;
            _rushFrame = Time.frameCount;
            _frameRush = 0f;
            if (_jump > 0f)
            {
                // A lump set in an earlier frame and never consumed is dropped here, not played
                // late.
                if (_jumpFrame == Time.frameCount) _frameRush = _jump;
                _jump = 0f;
            }
            if (_behind <= 0f) return _frameRush;
            if (Time.time > _behindUntil)
            {
                _behind = 0f;
                return _frameRush;
            }
            // Drains at most one frame's dt per frame. With 0.35 s behind at dt 0.016 it runs
            // double speed for about 22 frames.
            float step = Mathf.Min(_behind, dt);
            _behind -= step;
            return _frameRush += step;
        }

        /// <summary>
        /// Copies every field of the intent. Crouch goes through SetCrouch only when it changes, so
        /// subclasses that hook it are not called every frame.
        /// </summary>
        public virtual void ApplyIntent(in BodyIntent i)
        {
            MoveInput = i.Move;
            IsSprinting = i.Sprint;
            if (IsCrouching != i.Crouch) SetCrouch(i.Crouch);
            BlockHeld = i.Block;
            AimPoint = i.AimPoint;
            AimTarget = i.AimTarget;
            AimGroundY = i.AimGroundY;
            FaceLock = i.FaceLock;
            Stance = i.Stance;
            AttackPressed = i.AttackPressed;
            AttackHeld = i.AttackHeld;
            AttackReleased = i.AttackReleased;
            OffAttackPressed = i.OffPressed;
            OffAttackHeld = i.OffHeld;
            SecondaryPressed = i.Secondary;
        }

        void RunDriver()
        {
            // Aim, crouch, face lock and stance start from the current values, so a driver that
            // leaves them alone keeps them. Movement and every press start at their defaults, so
            // anything not set is off.
            var intent = new BodyIntent { AimPoint = AimPoint, Crouch = IsCrouching, FaceLock = FaceLock, Stance = Stance };
            Driver.Drive(this, ref intent);
            ApplyIntent(in intent);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetNetStatics() => Woke = null;

        /// <summary>
        /// Virtual so a subclass can sprint at another multiple; RunPace and FlatOut read it.
        /// </summary>
        protected virtual float SprintPace => sprintMultiplier;

        /// <summary>How much of a sprint's extra speed it keeps for the way it runs against the way it faces.</summary>
        float SprintHeading
        {
            get
            {
                // Anything other than a sprint with real stick input keeps the whole sprint.
                if (!IsSprinting || MoveInput.sqrMagnitude < 0.01f) return 1f;
                // The facing comes from the face-lock target, else from the aim when the subclass
                // FacesAim, else it is zero, which keeps the whole sprint.
                Vector2 facing = FaceLock != null && FaceLock.IsAlive
                    ? (Vector2)(FaceLock.transform.position - transform.position)
                    : FacesAim ? AimPoint - Drawn : Vector2.zero;
                if (facing.sqrMagnitude < 0.0001f) return 1f;
                float along = Vector2.Dot(facing.normalized, MoveInput.normalized);
                // along is the cosine between facing and running. With sprintSideways 0.35 and
                // sprintBackwards 0: head-on 1, 45° forward about 0.81, across 0.35, straight back
                // 0.
                return along >= 0f ? Mathf.Lerp(sprintSideways, 1f, along) : Mathf.Lerp(sprintSideways, sprintBackwards, -along);
            }
        }

        /// <summary>
        /// Only the sprint's extra is scaled. With SprintPace 2.15 and heading 0.35 the pace is 1 +
        /// 1.15 × 0.35 ≈ 1.40.
        /// </summary>
        float RunPace => 1f + (SprintPace - 1f) * SprintHeading * (Footing != null ? Footing.SprintKeep : 1f);

        public bool IsCrouching { get; private set; }

        /// <summary>
        /// No checks here; Update stands it up the first frame it sprints with stick input.
        /// </summary>
        public void SetCrouch(bool crouched) => IsCrouching = crouched;

        /// <summary>Everybody enabled, for things that reason about all of them together.</summary>
        public static List<Character> All => Living;

        /// <summary>Its health, found on itself or a child; null when there is no Damagable at all.</summary>
        public Damagable Health { get; private set; }

        /// <summary>
        /// Virtual weight of its blows, 1 by default.
        /// </summary>
        public virtual float BlowWeight => 1f;

        /// <summary>Alive unless its Damagable is dead; with none it counts as alive.</summary>
        public bool IsAlive => Health == null || !Health.IsDead;

        /// <summary>How far Justice runs after it — nothing is kept here.</summary>
        public float Wanted => Law.Justice.HeatOf(this);

        public void AddWanted(float amount) => Law.Justice.AddHeat(this, amount);
        /// <summary>Where its side stands among the sides, looked up again only when its side or the sides change.</summary>
        private string _sideOf;
        /// <summary>
        /// Cache of Sides.IndexOf. It is looked up again when sideId is a different string instance
        /// (even with the same text) or Sides.Version has moved; the -1 version forces the first
        /// lookup.
        /// </summary>
        private int _sideIndex = -1;
        private int _sideVersion = -1;
        public int SideIndex
        {
            get
            {
                if (ReferenceEquals(_sideOf, sideId) && _sideVersion == Sides.Version) return _sideIndex;
                _sideOf = sideId;
                _sideIndex = Sides.IndexOf(sideId);
                _sideVersion = Sides.Version;
                return _sideIndex;
            }
        }

        /// <summary>Where it wants to go this frame, as a stick: length 1 is full speed.</summary>
        public Vector2 MoveInput { get; protected set; }

        /// <summary>A way to flee in: while set, it overrides movement, sprints and drops every attack and guard.</summary>
        public Vector2? Panic { get; set; }

        public bool IsSprinting { get; protected set; }

        public Vector2 AimPoint { get; protected set; }

        public Character AimTarget { get; protected set; }

        public float? AimGroundY { get; protected set; }

        public FenceVault Vault { get; internal set; }

        public bool IsVaulting => Vault != null && Vault.Going;

        public void TellHeight(float height)
        {
            // Negative heights are stored as 0.
            toldHeight = Mathf.Max(0f, height);
            toldAt = Time.time;
        }

        /// <summary>
        /// The unraised ground position; Drawn adds standingHeight on top.
        /// </summary>
        public float GroundY => transform.position.y;

        public float Rungs { get; set; }
        public float LadderTop { get; set; }

        /// <summary>Where it is drawn: its ground position raised by <see cref="standingHeight"/>.</summary>
        public Vector2 Drawn => new Vector2(transform.position.x, transform.position.y + standingHeight);

        /// <summary>A swing is wanted this frame. Consumed by whoever wields.</summary>
        public bool AttackPressed { get; protected set; }

        /// <summary>Held for a heavy weapon's wind-up.</summary>
        public bool AttackHeld { get; protected set; }

        /// <summary>Released ends a heavy charge with the hit.</summary>
        public bool AttackReleased { get; protected set; }

        /// <summary>The other hand: stab with a dagger in it, push with a shield.</summary>
        public bool OffAttackPressed { get; protected set; }

        public bool OffAttackHeld { get; protected set; }

        public bool SecondaryPressed { get; protected set; }

        public bool FacingLeft { get; private set; }

        public bool LodStilled { get; set; }

        /// <summary>
        /// Negative multipliers are clamped to 0, so a stat can stop the body but never send it
        /// backwards.
        /// </summary>
        public float SpeedMultiplier => Mathf.Max(0f, _stats?.MovementSpeedMultiplier ?? 1f);

        public int ImpaledBy { get; set; }
        /// <summary>
        /// Any positive count cuts speed and force to 15%, however many there are.
        /// </summary>
        float Impaled => ImpaledBy > 0 ? 0.15f : 1f;

        /// <summary>The speed cap right now, with everything that slows or speeds it.</summary>
        public float CurrentMaxSpeed =>
            (IsSprinting ? maxSpeed * RunPace : maxSpeed) * SpeedMultiplier * PursuitScale * Impaled
            * (IsGuarding && BlockHeld ? guardSpeed : 1f) * BumpSlowdown * GetUpSlowdown * Hobbled
            * (Bandaging != null ? Bandaging.Pace : 1f) * (Dragging != null ? Dragging.Pace : 1f)
            * (Drinking != null ? Drinking.Pace : 1f) * (Carrying != null ? Carrying.Pace : 1f)
            * (IsCrouching ? crouchPace : 1f) * (Footing != null ? Footing.Pace(IsSprinting) : 1f);

        /// <summary>Its top speed flat out: sprinting, on its footing, with whatever slows its legs.</summary>
        public float FlatOut => maxSpeed * (1f + (SprintPace - 1f) * (Footing != null ? Footing.SprintKeep : 1f)) * SpeedMultiplier
            * Impaled * Hobbled * (Footing != null ? Footing.Pace(true) : 1f);

        public event Action<float> Bumped;

        float BumpSlowdown
        {
            get
            {
                // Linear recovery. With bumpSlow 0.4 and bumpRecovery 0.6, 0.3 s after a bump the
                // cap is at 0.7.
                if (bumpRecovery <= 0f || Time.time >= _bumpedAt + bumpRecovery) return 1f;
                return Mathf.Lerp(bumpSlow, 1f, (Time.time - _bumpedAt) / bumpRecovery);
            }
        }
        float GetUpSlowdown
        {
            get
            {
                // Full speed while rolling, once get-up is over, or when there is no get-up span
                // to ease across.
                if (IsRolling || Time.time >= _getUpUntil || _getUpUntil <= _rollUntil) return 1f;
                return Mathf.Lerp(rollGetUpSlow, 1f, (Time.time - _rollUntil) / (_getUpUntil - _rollUntil));
            }
        }

        /// <summary>How long getting up off a roll takes, worked out so a roll and getting up never cover more ground than running the same time would.</summary>
        float GetUpTime()
        {
            // The pace it would have run at: walking speed with its multiplier and load, no
            // sprint.
            float pace = maxSpeed * SpeedMultiplier * (Footing != null ? Footing.Load.Pace : 1f);
            // A body that can barely move gets the minimum, which also keeps the division below
            // off zero.
            if (pace < 0.01f) return rollCooldown;
            const int Steps = 16;
            float covered = 0f;
            // Midpoint sampling at 16 steps gives the curve's average value over the roll.
            for (int i = 0; i < Steps; i++) covered += Mathf.Max(0f, rollSpeedCurve.Evaluate((i + 0.5f) / Steps)) / Steps;
            float peak = rollSpeed * (Footing != null ? Footing.RollPace : 1f) * covered, rolled = peak * rollDuration;
            // Ground the roll gained over running the same time. If it gained none this is
            // negative and the minimum wins.
            float standing = rolled - pace * rollDuration;
            // Getting up ramps linearly from the slow share to full pace, so it falls behind
            // running by pace × (1 - slow) / 2 each second. Say the curve averages 0.8: the roll
            // covers 3.24 against 1.08 running, and 2.16 / 0.96 gives 2.25 s.
            return Mathf.Max(rollCooldown, standing / (pace * (1f - rollGetUpSlow) * 0.5f));
        }

        public bool IsKnockedBack => Time.time < _knockbackUntil;

        public Stamina Stamina { get; private set; }
        public Footing Footing { get; private set; }
        public Incline Incline { get; private set; }
        public Impairment Impairment { get; private set; }
        public Wounds Wounds { get; private set; }
        public Bandaging Bandaging { get; private set; }
        public Drinking Drinking { get; private set; }
        public Dragging Dragging { get; private set; }
        public Carrying Carrying { get; private set; }
        public Leading Leading { get; private set; }

        /// <summary>
        /// Fully hurt legs (1) leave 55% of the speed.
        /// </summary>
        float Hobbled => Impairment != null ? 1f - 0.45f * Impairment.Legs : 1f;

        public bool IsStaggered => Time.time < _staggerUntil;

        /// <summary>Anybody but the player can be stunned.</summary>
        public bool Stunnable => !(this is PlayerMovement);

        public virtual float PoiseTaken => 1f;

        /// <summary>No sprinting for this many seconds.</summary>
        public void HoldSprint(float seconds)
        {
            // Keeps the later of the two deadlines and stops a sprint at once; Update then keeps
            // clearing it until the deadline.
            _noSprintUntil = Mathf.Max(_noSprintUntil, Time.time + seconds);
            IsSprinting = false;
        }

        public event Action Staggered;

        public bool BlockHeld { get; protected set; }
        public bool IsGuarding { get; private set; }
        public bool FullBlock => Time.time < _fullBlockUntil;
        /// <summary>
        /// Covers the plain guard-down time and the server-judged missed-parry penalty alike.
        /// </summary>
        public bool GuardRecovering => Time.time < _guardDownUntil || Time.time < _missedParryUntil;
        public bool GuardAttackPressed { get; private set; }
        public bool GuardClicked { get; private set; }

        void ReadGuardClick()
        {
            // Marks the frame the guard went up, for the player's shove wait.
            if (IsGuarding && !_guardWasUp) _guardUpAt = Time.time;
            _guardWasUp = IsGuarding;
            // Any click behind the guard counts for the player; anybody else needs ShoveAsked set
            // this frame.
            GuardClicked = IsGuarding && AttackPressed && (this is PlayerMovement || ShoveAsked);
            float wait = Driver is FollowDriver ? shoveAfterGuard - 0.06f : shoveAfterGuard;
            // Only the player has to wait before a click becomes a shove. This reads
            // AttackPressed, so it has to run before Swallow clears it.
            GuardAttackPressed = GuardClicked && (!(this is PlayerMovement) || Time.time - _guardUpAt >= wait);
            // Cleared every call, so a request lasts a single frame.
            ShoveAsked = false;
        }

        /// <summary>Whether anybody standing is within <paramref name="reach"/> on the guarded side. Always true for anybody but the player.</summary>
        public bool SomeoneToShove(float reach)
        {
            // Non-players are always said to have somebody, so any check on them passes.
            if (!(this is PlayerMovement)) return true;
            if (Driver is FollowDriver) reach += 0.5f;
            Vector2 at = transform.position;
            Vector2 guarded = GuardDirection;
            foreach (Character other in All)
            {
                if (other == null || other == this || !other.IsAlive || other.IsDown) continue;
                Vector2 toward = (Vector2)other.transform.position - at;
                // Reach is counted edge to edge by adding both radii.
                float near = reach + Radius + other.Radius;
                if (toward.sqrMagnitude > near * near) continue;
                // Somebody overlapping it counts; otherwise they must be in the half-plane in
                // front of the guard.
                if (toward.sqrMagnitude < 0.01f || Vector2.Dot(toward.normalized, guarded) > 0f) return true;
            }
            return false;
        }

        /// <summary>
        /// Set by subclasses; read and cleared by ReadGuardClick.
        /// </summary>
        protected bool ShoveAsked { get; set; }

        public void BreakGuard(float seconds)
        {
            // Extends, never shortens, the guard-down time, and drops any parry in progress.
            _guardDownUntil = Mathf.Max(_guardDownUntil, Time.time + seconds);
            _parryPending = false;
            _parryUntil = 0f;
            IsGuarding = false;
        }

        /// <summary>
        /// Defaults for subclasses: no auto guard, never locked, a missed parry goes unpunished.
        /// </summary>
        protected virtual bool AutoGuard => false;
        protected virtual bool GuardLocked => false;
        protected virtual bool PunishMissedParry => false;

        bool BlowComing() => MeleeWeapon.SwingComingAt(this);

        /// <summary>
        /// When true, a pending parry is stretched while a swing is coming; see UpdateGuard.
        /// </summary>
        protected virtual bool ParryHolds => true;

        protected void DropParry()
        {
            _parryPending = false;
            _parryUntil = 0f;
        }

        /// <summary>
        /// A parry counts only while the guard is actually up.
        /// </summary>
        public bool IsParrying => IsGuarding && Time.time < _parryUntil;
        public bool IsParryInvulnerable => Time.time < _parryInvulnerableUntil;

        public int Stance { get; set; }

        public bool MasterStrikeReady => Time.time < _masterUntil;

        /// <summary>Opens the master strike window, for as long as given or <see cref="masterWindow"/> — only for one that knows the technique.</summary>
        public void ReadyMasterStrike(float window = -1f)
        {
            // A body without the technique never opens the window, so TakeMasterStrike stays false
            // for it.
            if (!SkillArms.Knows(this, Technique.MasterStrike)) return;
            // Keeps the later end if a window is already open; a window of 0 or less uses
            // masterWindow.
            _masterUntil = Mathf.Max(_masterUntil, Time.time + (window > 0f ? window : masterWindow));
            if (CombatNet.Tells(this)) CombatNet.MasterReady(this);
        }

        /// <summary>
        /// One use only: taking it closes the window.
        /// </summary>
        public bool TakeMasterStrike()
        {
            if (!MasterStrikeReady) return false;
            _masterUntil = 0f;
            return true;
        }

        /// <summary>
        /// Unlike ReadyMasterStrike this sets a fresh masterWindow outright, with no skill check
        /// and no network message.
        /// </summary>
        internal void KeepMasterStrike() => _masterUntil = Time.time + masterWindow;

        /// <summary>
        /// Infinite while not rolling, so a "within so many seconds" test fails.
        /// </summary>
        public float SinceRollStart => IsRolling ? Time.time - _rollStart : float.PositiveInfinity;

        /// <summary>The way the guard faces: toward the aim, or the way it faces when the aim is on top of it.</summary>
        public Vector2 GuardDirection
        {
            get
            {
                Vector2 toward = AimPoint - Drawn;
                // Measured from the drawn, raised position; when the aim sits on top of it, the
                // facing stands in.
                return toward.sqrMagnitude > 0.0001f ? toward.normalized : FacingVector;
            }
        }

        protected virtual bool SpatialGuardSounds => true;
        public virtual bool QuickGuardDraw => false;
        /// <summary>
        /// Parrying needs a positive window, a shield that parries or none, and a weapon that does
        /// not wrap.
        /// </summary>
        protected virtual bool CanParry => parryWindow > 0f && ShieldParries && WeaponParries;

        /// <summary>
        /// A wielded melee weapon that Wraps rules parrying out; anything else allows it.
        /// </summary>
        protected bool WeaponParries => !(ProceduralWeapon.Wielded(this) is MeleeWeapon melee && melee.Wraps);

        protected bool ShieldParries
        {
            get
            {
                Shield shield = Shield.On(this);
                return shield == null || shield.canParry;
            }
        }

        public event Action<bool> Blocked;
        public bool LastBlockWasParry { get; private set; }
        public bool LastBlockWasPartial { get; private set; }
        public float LastBlockTime { get; private set; } = float.NegativeInfinity;

        public bool IsLunging => Time.time < _lungeUntil;
        public bool IsRolling => Time.time < _rollUntil;

        /// <summary>
        /// 0 when not rolling or when the duration is not positive, which also keeps the division
        /// off zero.
        /// </summary>
        public float RollProgress => !IsRolling || !(rollDuration > 0f) ? 0f : Mathf.Clamp01((Time.time - _rollStart) / rollDuration);

        public bool IsRollInvulnerable
        {
            get
            {
                if (!IsRolling) return false;
                float progress = RollProgress;
                // Both ends are inclusive, so progress at exactly x or y is invulnerable.
                return progress >= rollInvulnerableWindow.x && progress <= rollInvulnerableWindow.y;
            }
        }

        /// <summary>
        /// Starts as down, matching the default facing.
        /// </summary>
        public Vector2 RollDirection { get; private set; } = Vector2.down;

        public event Action RollStarted;
        public event Action RollEnded;

        /// <summary>
        /// Not normalized. Update passes it to UpdateFacing, so an override shorter than
        /// minSpeedForFacing changes nothing.
        /// </summary>
        public void SetFacingOverride(Vector2 direction)
        {
            _hasFacingOverride = true;
            _facingOverride = direction;
        }

        public void ClearFacingOverride() => _hasFacingOverride = false;

        public Riding Riding { get; protected internal set; }

        /// <summary>
        /// Riding alone is not enough; the ride must own the root.
        /// </summary>
        public bool Mounted => Riding != null && Riding.OwnsRoot;

        /// <summary>What is on this body, searched root down — its own parts and those of the rider it lends when mounted.</summary>
        public void OnBody<T>(bool inactive, System.Collections.Generic.List<T> into) where T : Component
        {
            // Adds the lent rider's parts through a shared scratch list per component type,
            // emptied afterwards, so no list is allocated per call.
            GetComponentsInChildren(inactive, into);
            var lent = Riding != null ? Riding.Lent : null;
            if (lent == null) return;
            var found = LentParts<T>.Found;
            lent.GetComponentsInChildren(inactive, found);
            into.AddRange(found);
            found.Clear();
        }

        /// <summary>One of what is on this body, searched root down — its own parts first, then the rider it lends when mounted.</summary>
        public T OnBody<T>(bool inactive = true) where T : Component
        {
            // Its own parts win; the lent rider is searched only when it has none.
            var own = GetComponentInChildren<T>(inactive);
            if (own != null) return own;
            var lent = Riding != null ? Riding.Lent : null;
            return lent != null ? lent.GetComponentInChildren<T>(inactive) : null;
        }
        /// <summary>
        /// One static scratch list per component type T, shared by every caller.
        /// </summary>
        static class LentParts<T> { public static readonly System.Collections.Generic.List<T> Found = new(); }

        /// <summary>Who is on a body: the character it is part of, or the one lending a live rider to a horse.</summary>
        public static Character Holding(Transform t)
        {
            // The character the transform sits under wins; failing that, a live HorseRider answers
            // with its lender.
            if (t == null) return null;
            var character = t.GetComponentInParent<Character>();
            if (character != null) return character;
            var rider = t.GetComponentInParent<HorseRider>();
            return rider != null && rider.Live ? rider.Lender : null;
        }
        /// <summary>Whether an object belongs to this character: a child of it, or, while riding, of the rider it lends or of the horse.</summary>
        public bool Owns(Transform t)
        {
            if (t == null) return false;
            if (t.IsChildOf(transform)) return true;
            // A horse and a lent rider count only while the ride is Busy.
            if (Riding == null || !Riding.Busy) return false;
            var lent = Riding.Lent;
            if (lent != null && t.IsChildOf(lent.transform)) return true;
            return Riding.Horse != null && t.IsChildOf(Riding.Horse.transform);
        }

        /// <summary>Sets it sliding at <paramref name="velocity"/>, easing toward what it steers for at <paramref name="ease"/> units a second.</summary>
        public void Coast(Vector2 velocity, float ease)
        {
            // Puppets are left alone, so coasting only runs on the body that simulates it.
            if (rb == null || Authority.IsPuppet(this)) return;
            rb.linearVelocity = velocity;
            // The ease is at least 0.1, which keeps the duration finite.
            _coastEase = Mathf.Max(0.1f, ease);
            // Lasts as long as easing at that rate would take to bring the speed to zero: 6
            // units/s at an ease of 3 coasts for 2 s.
            _coastUntil = Time.time + velocity.magnitude / _coastEase;
        }

        public bool IsCoasting => Time.time < _coastUntil;

        public Vector2? FacingOverride => _hasFacingOverride ? _facingOverride : (Vector2?)null;

        protected virtual bool FacesAim => false;

        /// <summary>Another character it faces instead of where it moves or aims.</summary>
        public Character FaceLock { get; set; }

        protected virtual Character Quarry => null;

        /// <summary>Sprinting after its quarry while that one runs from it.</summary>
        public bool Pursuing { get; private set; }

        /// <summary>
        /// 1.12 with the default boost while pursuing.
        /// </summary>
        float PursuitScale => Pursuing ? 1f + pursuitBoost : 1f;

        void UpdatePursuit()
        {
            // Reset every frame, so it only holds while the conditions below hold.
            Pursuing = false;
            if (!IsSprinting || pursuitBoost <= 0f || rb == null || IsRolling) return;
            Character quarry = Quarry;
            if (quarry == null || quarry == this || !quarry.IsAlive || quarry.rb == null) return;
            Vector2 toward = quarry.transform.position - transform.position;
            float distance = toward.magnitude;
            if (distance < 0.01f || distance > pursuitRange) return;
            toward /= distance;
            // Both must move faster than 1 unit/s along the line from this to the quarry: the
            // quarry running off, this closing in. The quarry at 3 and this at 4 units/s both
            // along it counts; the quarry standing still does not.
            Pursuing = Vector2.Dot(quarry.rb.linearVelocity, toward) > 1f && Vector2.Dot(rb.linearVelocity, toward) > 1f;
        }

        public float PushedAt { get; private set; } = float.NegativeInfinity;

        public void AddKnockback(Vector2 impulse)
        {
            if (rb == null) return;
            // A puppet takes no force here, only the time of the push.
            if (Authority.IsPuppet(this))
            {
                PushedAt = Time.time;
                return;
            }
            rb.AddForce(impulse, ForceMode2D.Impulse);
            // Resets rather than extends the knockback window; FixedUpdate lifts the speed cap and
            // cuts control until it ends.
            _knockbackUntil = Time.time + knockbackRecovery;
        }

        public void Stagger(float duration, bool force = false)
        {
            // force lets even the player, who is not Stunnable, be staggered.
            if (duration <= 0f || !force && !Stunnable) return;
            _staggerUntil = Mathf.Max(_staggerUntil, Time.time + duration);
            // A buffered roll is dropped and a roll under way ends now, so a stagger cannot be
            // rolled out of.
            _rollRequestTime = float.NegativeInfinity;
            if (IsRolling) _rollUntil = Time.time;
            if (PlayerMovement.Mine(this)) CameraShaker.Shake(CameraShaker.Kind.Staggered, 1f);
            Staggered?.Invoke();
        }

        /// <summary>Lets the guard be raised for a moment; called every frame by whatever can guard.</summary>
        public void AllowGuard() => _canGuardUntil = Time.time + 0.1f;

        /// <summary>Whether a blow from <paramref name="from"/> meets the guard.</summary>
        public bool Guards(Vector2 from, bool blade = true)
        {
            // A full block after a parry stops any blade from any side, even with the guard down.
            if (FullBlock && blade) return true;
            if (!IsGuarding) return false;
            Vector2 toward = from - (Vector2)transform.position;
            // The angle is taken from the ground position, and a source right on top of it counts
            // as guarded.
            return toward.sqrMagnitude < 0.0001f || Vector2.Angle(GuardDirection, toward) <= guardAngle;
        }

        public void Block(bool parried, Vector2 push, Vector2 point, float damage = 0f, bool quiet = false, bool muffled = false)
        {
            // A remote body takes blocks only when they are being replayed; the message itself
            // already came over the network.
            if (CombatNet.Remote(this) && !CombatNet.Replaying) return;
            if (CombatNet.Tells(this) && !quiet) CombatNet.Blocked(this, parried, push, point, damage, quiet, muffled);
            _parryPending = false;
            // shown is true when the block was already shown ahead of time; the effect, sound,
            // shake and time are not repeated then.
            bool shown = CombatNet.Replaying && DuelFidelity.BlockShown(this);
            // A replayed parry that turns up while a missed-parry penalty runs means the parry did
            // land: the penalty is lifted and its stamina given back.
            if (parried && CombatNet.Replaying && Time.time < _missedParryUntil)
            {
                _missedParryUntil = 0f;
                Stamina?.Give(parryMissCost);
            }
            // Blocking costs stamina unless it cost no damage and a Lightsaber is held.
            if (!parried && Stamina != null && (damage > 0f || !Lightsaber.Holds(this))) Stamina.PayBlock(damage);
            if (parried)
            {
                _parryInvulnerableUntil = Time.time + parryInvulnerability;
                // A parry makes it invulnerable, opens the full block and gives stamina back.
                _fullBlockUntil = Time.time + parryFullBlock;
                _parryPending = false;
                Stamina?.Give(parryStamina);
            }
            else if (push.sqrMagnitude > 0.0001f)
            {
                // A block shoves it back by a fixed blockPushback whatever the size of push; only
                // push's direction counts.
                AddKnockback(push.normalized * blockPushback);
            }

            GameObject effect = parried ? parryEffect : blockEffect;
            if (effect != null && !shown) Destroy(Instantiate(effect, point, Quaternion.identity), 10f);

            bool judged = CombatNet.ServerJudged && CombatSounds.Ready;
            ProceduralWeapon weapon = ProceduralWeapon.Wielded(this);
            // Wooden weapons use the wood set; everything else clashes.
            string set = weapon != null && weapon.madeOf == HitMaterial.Wood ? "Combat/Hit/Wood" : "Combat/Hit/Clash";
            // The server-judged path plays from the sound set here; the legacy path below then
            // gets no sound to play.
            if (judged && !quiet)
            {
                float volume = muffled ? 0.45f : 1f;
                float range = muffled ? 6f : 10f;
                float pitch = muffled ? 0.83f : parried ? 1.08f : 1f;
                // The local player's own replayed block is heard through DuelFidelity; Clash
                // returning false plays it plainly.
                if (CombatNet.Replaying && PlayerMovement.Mine(this))
                {
                    if (!shown) DuelFidelity.Hear(set, point, volume, range, pitch);
                }
                else if (!DuelFidelity.Clash(this, set, point, volume, range, pitch))
                {
                    SoundSets.Play(set, point, volume, range, pitch, AudioBus.Combat);
                }
            }

            // No sound when judged; otherwise a pick from the set when combat sounds are ready,
            // else the clips on this character.
            UnityEngine.Audio.AudioResource sound = judged ? null : CombatSounds.Ready ? SoundSets.Pick(set) : parried ? parrySound : blockSound;
            if (sound != null && !quiet && parried && !muffled)
            {
                // A clean, unmuffled parry rings; anything else plays as a plain sound.
                AudioManager.SpawnRinging(sound, point, SpatialGuardSounds, 10f, 0.75f, 1.15f, 1.3f, AudioBus.Combat);
            }
            else if (sound != null && !quiet)
            {
                // A muffled block (a partial one, recorded in LastBlockWasPartial) is quieter,
                // shorter-reaching and lower.
                AudioSource source = muffled
                    ? AudioManager.SpawnSound(sound, point, SpatialGuardSounds, 6f, 0.45f, true, 0.78f, 0.88f, 1f, false, true, null, 1f, AudioBus.Combat, false, false)
                    : AudioManager.SpawnSound(sound, point, SpatialGuardSounds, 10f, 1f, true, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Combat, false, false);
                if (muffled && source != null)
                {
                    var lowPass = source.GetComponent<AudioLowPassFilter>();
                    if (lowPass == null) lowPass = source.gameObject.AddComponent<AudioLowPassFilter>();
                    // Min keeps an existing filter's lower cutoff instead of raising it.
                    lowPass.cutoffFrequency = Mathf.Min(lowPass.cutoffFrequency, 1500f);
                }
            }

            // The time is not moved for a block that was already shown, since ForeseeBlock stamped
            // it then.
            if (!shown) LastBlockTime = Time.time;
            LastBlockWasParry = parried;
            LastBlockWasPartial = muffled;
            // Any real block ends the foreseen one, so Unforesee can no longer roll it back.
            _foreseenAt = float.NegativeInfinity;
            // Radius 8, with this character as the source.
            Noise.Make(point, 8f, NoiseKind.Clash, this);
            if (PlayerMovement.Mine(this) && !shown) CameraShaker.Shake(parried ? CameraShaker.Kind.Parry : CameraShaker.Kind.Block, 1f);
            if (CombatNet.ClientRun(this)) Answered(parried);
            Blocked?.Invoke(parried);
        }

        /// <summary>
        /// Lets each melee weapon in either hand react to the result.
        /// </summary>
        void Answered(bool parried)
        {
            var inventory = CharacterInventory.Of(this);
            if (inventory == null) return;
            if (inventory.CurrentWeaponHeld != null && inventory.CurrentWeaponHeld.Weapon is MeleeWeapon main) main.Answer(parried);
            if (inventory.OffHandHeld != null && inventory.OffHandHeld.Weapon is MeleeWeapon off) off.Answer(parried);
        }

        /// <summary>
        /// A block shown in the last 0.6 s; UpdateGuard does not punish a missed parry while this
        /// holds.
        /// </summary>
        bool Foreseeing => Time.time - _foreseenAt <= 0.6f;

        /// <summary>Shows a block before it is confirmed, remembering what it replaced so <see cref="Unforesee"/> can take it back.</summary>
        internal void ForeseeBlock(bool parried, Vector2 point)
        {
            GameObject effect = parried ? parryEffect : blockEffect;
            if (effect != null) Destroy(Instantiate(effect, point, Quaternion.identity), 10f);
            _blockBefore = LastBlockTime;
            _parryBefore = LastBlockWasParry;
            _partialBefore = LastBlockWasPartial;
            _foreseenAt = Time.time;
            LastBlockTime = Time.time;
            LastBlockWasParry = parried;
            LastBlockWasPartial = false;
            if (PlayerMovement.Mine(this)) CameraShaker.Shake(parried ? CameraShaker.Kind.Parry : CameraShaker.Kind.Block, 1f);
        }

        internal bool Unforesee()
        {
            // Only undoes it if nothing has stamped the time since. Block clears _foreseenAt, so
            // after any real block this returns false.
            if (LastBlockTime != _foreseenAt) return false;
            LastBlockTime = _blockBefore;
            LastBlockWasParry = _parryBefore;
            LastBlockWasPartial = _partialBefore;
            _foreseenAt = float.NegativeInfinity;
            return true;
        }

        /// <summary>A push forward with a swing; the speed cap is lifted to match and eases back over <paramref name="duration"/>.</summary>
        public void AddLunge(Vector2 impulse, float duration)
        {
            // Puppets and zero-length lunges are ignored, like Coast and AddKnockback.
            if (rb == null || duration <= 0f || Authority.IsPuppet(this)) return;
            rb.AddForce(impulse, ForceMode2D.Impulse);
            // The impulse only takes effect in the next physics step, so the speed it will bring
            // is worked out as current velocity plus impulse over mass.
            float speed = (rb.linearVelocity + impulse / Mathf.Max(rb.mass, 0.0001f)).magnitude;
            // Overlapping lunges keep the higher cap; a new lunge starts the ease again from now.
            _lungeCap = IsLunging ? Mathf.Max(speed, _lungeCap) : speed;
            _lungeStart = Time.time;
            _lungeUntil = Mathf.Max(_lungeUntil, Time.time + duration);
        }

        /// <summary>Asks for a roll; it starts as soon as one is allowed within the input buffer.</summary>
        public void Roll(Vector2 direction, bool told = false)
        {
            // A zero direction is ignored and leaves any earlier request in place.
            if (direction.sqrMagnitude < 0.0001f) return;
            // A told roll may start even while a swing would hold it, as long as everything else
            // allows a roll.
            _rollTold = told;
            _rollRequestTime = Time.time;
            _rollRequestDirection = direction.normalized;
            // Tried at once and then every Update until the buffer runs out.
            TryStartBufferedRoll();
        }

        public void RollStartedAgo(float seconds)
        {
            if (!IsRolling) return;
            // At most half the roll is skipped: with a 0.45 s roll, asking for 0.3 shifts it by
            // 0.225.
            seconds = Mathf.Clamp(seconds, 0f, rollDuration * 0.5f);
            _rollStart -= seconds;
            _rollUntil -= seconds;
            // Get-up moves with the roll, so its length stays the same.
            _getUpUntil -= seconds;
        }

        public bool CanRoll => !SwingHoldsRoll && CanRollSwinging;

        bool CanRollSwinging
        {
            get
            {
                // No rolling while in the air of another state: rolling, reeling, staggered,
                // mounted, vaulting or on a ladder.
                if (rb == null || IsRolling || IsKnockedBack || IsStaggered || Mounted || IsVaulting || Rungs > 0f) return false;
                // The footing can add rest after get-up before another roll.
                if (Time.time < _getUpUntil + (Footing != null ? Footing.RollRest : 0f)) return false;
                return Stamina == null || !Stamina.HoldsBack && Stamina.CanAct;
            }
        }

        void TryStartBufferedRoll()
        {
            // Gives up once the buffer lapses; waits while rolling is not allowed. Pressed 0.1 s
            // before get-up ends with a 0.15 s buffer, the roll starts the first frame after it
            // ends.
            if (Time.time > _rollRequestTime + rollInputBuffer || !CanRoll && (!_rollTold || !CanRollSwinging)) return;
            // The request is used up, so one press starts at most one roll.
            _rollTold = false;
            _rollRequestTime = float.NegativeInfinity;
            RollDirection = _rollRequestDirection;
            _rollStart = Time.time;
            _rollUntil = Time.time + rollDuration;
            // Get-up follows the roll and is worked out fresh for each one, from the footing at
            // the start.
            _getUpUntil = _rollUntil + GetUpTime();
            _wasRolling = true;
            if (Stamina != null)
                Stamina.Spend(Stamina.roll * (Footing != null ? Footing.RollEffort : 1f) * (Incline != null ? Incline.Effort : 1f));
            // Scaled up by maxSpeed so the vector passes minSpeedForFacing and the body turns the
            // way it rolls.
            UpdateFacing(RollDirection * maxSpeed);
            RollStarted?.Invoke();
            ImpactEffects.Dust(new Vector2(transform.position.x, GroundY), 0.5f);
        }

        /// <summary>
        /// Anything other than left, right or up faces down.
        /// </summary>
        public Vector2 FacingVector => LastDirection switch
        {
            Dir.Left => Vector2.left,
            Dir.Right => Vector2.right,
            Dir.Up => Vector2.up,
            _ => Vector2.down,
        };

        public Dir LastDirection { get; private set; } = Dir.Down;
        public Dir DrawnDirection { get; private set; } = Dir.Down;
        /// <summary>
        /// 1 facing square-on, narrowing toward 0.55 part-way through a turn; set by TurnDrawn.
        /// </summary>
        public float DrawnWidth { get; private set; } = 1f;

        public float Radius { get; private set; } = 0.25f;

        /// <summary>
        /// Radius is measured before EnsureBodyCollider runs, so a body with no collider yet gets
        /// bodyRadius. Gravity is off for the top-down plane; continuous detection and
        /// interpolation are set for a fast, smooth body.
        /// </summary>
        protected virtual void Awake()
        {
            Health = GetComponentInChildren<Damagable>(true);
            Radius = MeasureRadius();
            GrowHair();
            rb = GetComponent<Rigidbody2D>();
            rb.bodyType = RigidbodyType2D.Dynamic;
            rb.gravityScale = 0f;
            rb.freezeRotation = freezeRotation;
            rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            rb.interpolation = RigidbodyInterpolation2D.Interpolate;
            EnsureBodyCollider();
            // Every helper component is added when missing, so the rest of the class can lean on
            // them; the ones kept in properties are cached for per-frame use.
            if (GetComponent<Wetness>() == null) gameObject.AddComponent<Wetness>();
            Impairment = GetComponent<Impairment>();
            if (Impairment == null) Impairment = gameObject.AddComponent<Impairment>();
            if (GetComponent<FallOver>() == null) gameObject.AddComponent<FallOver>();
            if (GetComponent<BodyLanguage>() == null) gameObject.AddComponent<BodyLanguage>();
            Bandaging = GetComponent<Bandaging>();
            if (Bandaging == null) Bandaging = gameObject.AddComponent<Bandaging>();
            Drinking = GetComponent<Drinking>();
            if (Drinking == null) Drinking = gameObject.AddComponent<Drinking>();
            Dragging = GetComponent<Dragging>();
            if (Dragging == null) Dragging = gameObject.AddComponent<Dragging>();
            Carrying = GetComponent<Carrying>();
            if (Carrying == null) Carrying = gameObject.AddComponent<Carrying>();
            Leading = GetComponent<Leading>();
            if (Leading == null) Leading = gameObject.AddComponent<Leading>();
            Wounds = GetComponent<Wounds>();
            if (Wounds == null) Wounds = gameObject.AddComponent<Wounds>();
            Stamina = GetComponent<Stamina>();
            if (Stamina == null) Stamina = gameObject.AddComponent<Stamina>();
            if (GetComponent<Concussion>() == null) gameObject.AddComponent<Concussion>();
            if (GetComponent<Brawler>() == null) gameObject.AddComponent<Brawler>();
            Footing = GetComponent<Footing>();
            if (Footing == null) Footing = gameObject.AddComponent<Footing>();
            Incline = GetComponent<Incline>();
            if (Incline == null) Incline = gameObject.AddComponent<Incline>();
            if (GetComponent<Outfit>() == null) gameObject.AddComponent<Outfit>();
            if (GetComponent<Marks>() == null) gameObject.AddComponent<Marks>();
            if (GetComponent<Grime>() == null) gameObject.AddComponent<Grime>();
            // The Outfit is there for certain by now, since it was added just above if missing.
            Transform body = GetComponent<Outfit>().Part("Body");
            if (body != null && body.GetComponent<DrawnTurn>() == null) body.gameObject.AddComponent<DrawnTurn>();
            _stats = GetComponent<CharacterStats>();
            SafeEvent.Raise(Woke, this);
        }

        void EnsureBodyCollider()
        {
            // Trigger colliders do not count; only a solid one stops the circle from being added.
            foreach (var collider in GetComponents<Collider2D>())
                if (!collider.isTrigger) return;
            gameObject.AddComponent<CircleCollider2D>().radius = bodyRadius;
        }

        protected virtual void OnEnable() => Living.Add(this);

        protected virtual void OnDisable()
        {
            Living.Remove(this);
            // A re-enabled body starts without the stick and sprint it had when it was disabled.
            MoveInput = Vector2.zero;
            IsSprinting = false;
        }

        protected virtual void Update()
        {
            if (LodStilled && this is NpcBrain brain && brain.Lod != null) brain.Lod.KeepStill();
            // Aim and presses are reset every frame: aim one unit ahead of the drawn body, presses
            // off. A press lasts only the frame it was read in.
            AimPoint = Drawn + FacingVector;
            AimTarget = null;
            AimGroundY = null;
            AttackPressed = false;
            AttackHeld = false;
            AttackReleased = false;
            OffAttackPressed = false;
            OffAttackHeld = false;
            SecondaryPressed = false;
            BlockHeld = false;

            using (InputMarker.Auto())
            {
                // A driver wins over a script, and a script over the body's own ReadInput. Brains'
                // input is timed in its own slot.
                if (Driver != null) RunDriver();
                else if (IsScripted) TickScript();
                else
                {
                    using (this is NpcBrain ? PerfClock.Time(PerfClock.Slot.Brains) : default)
                        ReadInput();
                }
            }

            AfterInput?.Invoke(this);
            // Fleeing runs flat out the panic way and drops every press, including the guard.
            if (Panic.HasValue)
            {
                MoveInput = Panic.Value;
                IsSprinting = true;
                AttackPressed = false;
                AttackHeld = false;
                AttackReleased = false;
                OffAttackPressed = false;
                OffAttackHeld = false;
                SecondaryPressed = false;
                BlockHeld = false;
            }
            // Sprinting with the stick stands a crouched body up.
            if (IsCrouching && IsSprinting && MoveInput.sqrMagnitude > 0.01f) IsCrouching = false;
            if (IsStaggered)
            {
                MoveInput = Vector2.zero;
                IsSprinting = false;
                AttackPressed = false;
                AttackHeld = false;
                AttackReleased = false;
                OffAttackPressed = false;
                OffAttackHeld = false;
                SecondaryPressed = false;
                BlockHeld = false;
            }
            // Kept clear every frame until the HoldSprint deadline.
            if (IsSprinting && Time.time < _noSprintUntil) IsSprinting = false;
            if (Carrying != null && Carrying.Active)
            {
                // While carrying, the attack presses go to Carrying and nothing reaches the
                // weapons or the guard.
                Carrying.Presses(AttackPressed, AttackHeld, AttackReleased);
                AttackPressed = false;
                AttackHeld = false;
                AttackReleased = false;
                OffAttackPressed = false;
                OffAttackHeld = false;
                SecondaryPressed = false;
                BlockHeld = false;
            }
            // Scripted bodies sprint for free. Others stop when stamina holds back, and pay only
            // while moving at more than half the cap: with a cap of 5.16 that is faster than 2.58.
            if (IsSprinting && !IsScripted && Stamina != null)
            {
                if (Stamina.HoldsBack || !Stamina.CanAct) IsSprinting = false;
                else if (MoveInput.sqrMagnitude > 0.01f && (rb == null || rb.linearVelocity.sqrMagnitude > 0.25f * CurrentMaxSpeed * CurrentMaxSpeed))
                    Stamina.Spend(Stamina.sprint * (Footing != null ? Footing.Effort : 1f) * (Incline != null ? Incline.Effort : 1f) * Time.deltaTime);
            }

            // The guard runs after every input filter, so what it swallows is final.
            UpdateGuard();
            UpdatePursuit();
            if (Riding == null && rb != null) Environment.Wake.Make(transform.position, rb.linearVelocity, 0.35f);
            // Keeps _swungAt current so rollAfterSwing counts from the last swinging frame.
            if (Swinging()) _swungAt = Time.time;
            // Retries a buffered roll every frame; this is what makes the buffer work.
            TryStartBufferedRoll();
            // RollEnded fires once, on the first frame after the roll.
            if (_wasRolling && !IsRolling)
            {
                _wasRolling = false;
                RollEnded?.Invoke();
                ImpactEffects.Dust(new Vector2(transform.position.x, GroundY), 0.35f);
            }

            // A face lock beats the override, the aim and knockback, though not a roll. It returns
            // early and skips the facing below.
            if (FaceLock != null && FaceLock.IsAlive && !IsRolling)
            {
                Vector2 toward = FaceLock.transform.position - transform.position;
                if (toward.sqrMagnitude > 0.0001f)
                {
                    UpdateFacing(toward);
                    TurnDrawn(Time.deltaTime);
                    return;
                }
            }
            // While knocked back, facing freezes unless overridden, so a shove does not spin the
            // body round.
            if (_hasFacingOverride || Time.time >= _knockbackUntil)
                UpdateFacing(_hasFacingOverride ? _facingOverride : FacesAim ? AimPoint - Drawn : rb.linearVelocity);
            TurnDrawn(Time.deltaTime);
        }

        void UpdateGuard()
        {
            // A network-followed body with a replicated guard mirrors it instead of working one
            // out.
            if (Driver is FollowDriver follow && follow.HasGuard && CombatNet.ServerJudged)
            {
                FollowGuard(follow);
                return;
            }
            // Server-judged client puppets do not stretch or punish parries themselves.
            bool puppet = CombatNet.ServerJudged && Authority.IsClient && Authority.IsPuppet(this);
            if (BlockHeld && !_blockWasHeld) _parryPressedAt = Time.time;
            _blockWasHeld = BlockHeld;
            // A press counts as fresh for 0.15 s, so a parry can start a little after the press if
            // the guard was not yet allowed.
            bool freshPress = Time.time - _parryPressedAt < 0.15f;
            // No guard while rolling or locked, or when AllowGuard has not been called in the last
            // 0.1 s.
            bool canGuard = !IsRolling && Time.time < _canGuardUntil && !GuardLocked;
            float parryHold = parryWindow + 0.4f;
            // A pending parry with a swing coming is kept alive 0.05 s at a time, up to
            // parryWindow + 0.4 from its start: 0.6 s with the default window.
            if (_parryPending && ParryHolds && !puppet && Time.time >= _parryUntil && Time.time < _parryStarted + parryHold && BlowComing())
                _parryUntil = Time.time + 0.05f;
            // The window ran out with the parry still pending, so nothing was caught.
            if (_parryPending && Time.time >= _parryUntil)
            {
                _parryPending = false;
                if (PunishMissedParry && !puppet && !Foreseeing)
                {
                    // Server-judged clients take the penalty as _missedParryUntil, which a
                    // confirmed parry in Block can lift; elsewhere the guard goes down.
                    if (CombatNet.ServerJudged && Authority.IsClient) _missedParryUntil = Time.time + parryRecovery;
                    else _guardDownUntil = Time.time + parryRecovery;
                    Stamina?.Spend(parryMissCost);
                }
            }
            bool recovering = GuardRecovering;
            // Starts a parry on a fresh press when the guard is allowed and the cooldown has
            // passed.
            if (freshPress && canGuard && !recovering && CanParry && Time.time >= _nextParry)
            {
                _parryUntil = Time.time + parryWindow;
                _nextParry = Time.time + parryCooldown;
                _parryPending = true;
                _parryStarted = Time.time;
                // Clearing the press time means one press starts only one parry.
                _parryPressedAt = float.NegativeInfinity;
            }
            // A puppet does not auto-guard while its blade is busy.
            bool autoGuard = AutoGuard && (!puppet || !BladeBusy());
            // A pending parry keeps the guard up even after block is let go.
            IsGuarding = canGuard && !recovering && (BlockHeld || autoGuard || _parryPending);
            if (!IsGuarding)
            {
                _parryUntil = 0f;
                _parryPending = false;
            }
            // Has to come before Swallow, which clears the AttackPressed this reads.
            ReadGuardClick();
            if (IsGuarding) Swallow();
        }

        /// <summary>
        /// A raised guard eats sprint and every attack press for the frame; BlockHeld stays.
        /// </summary>
        void Swallow()
        {
            IsSprinting = false;
            AttackPressed = false;
            AttackHeld = false;
            AttackReleased = false;
            OffAttackPressed = false;
            OffAttackHeld = false;
            SecondaryPressed = false;
        }

        void FollowGuard(FollowDriver follow)
        {
            GuardSample newest = follow.NewestGuard;
            bool down = Time.time < _guardDownUntil;
            // Age of the last guard change in server ticks turned to time, used to backdate what
            // follows.
            float age = DuelRules.Age(ReplicationRuntime.ServerTickNow, follow.GuardChangedTick, ReplicationRuntime.TickHz, parryRecovery);
            bool barred = newest.Guarding && GuardBarred(follow.GuardChangedTick);
            // The parry dropped while block is still held, with nothing else to explain it
            // (rolling, staggered, attacking, a busy blade): a missed parry. The penalty is
            // shortened by its age and the stamina spent as of then.
            if (_followParrying && !newest.Guarding && newest.BlockHeld && !newest.Evading && !down && !IsRolling && !IsStaggered && !AttackPressed && !OffAttackPressed && !BladeBusy())
            {
                _missedParryUntil = Time.time + parryRecovery - age;
                using (Stamina.Back(Stamina, age)) Stamina?.Spend(parryMissCost);
            }
            else if (newest.Guarding && Time.time < _missedParryUntil)
            {
                _missedParryUntil = 0f;
                using (Stamina.Back(Stamina, age)) Stamina?.Give(parryMissCost);
            }
            _followParrying = newest.Guarding && !barred && newest.Parrying;
            _blockWasHeld = BlockHeld;
            // No local parry is pending on this path; the replicated sample stands in for it.
            _parryPending = false;
            IsGuarding = newest.Guarding && !down && !barred;
            // Kept 0.05 s ahead and renewed each frame while the sample says parrying, so
            // IsParrying follows it.
            _parryUntil = IsGuarding && newest.Parrying ? Time.time + 0.05f : 0f;
            ReadGuardClick();
            if (IsGuarding) Swallow();
        }

        bool BladeBusy()
        {
            var inventory = CharacterInventory.Of(this);
            // The main hand comes from the inventory, or from whatever is wielded when it has
            // none; the off hand only from the inventory.
            return Busy(inventory != null && inventory.CurrentWeaponHeld != null ? inventory.CurrentWeaponHeld.Weapon : ProceduralWeapon.Wielded(this))
                || inventory != null && inventory.OffHandHeld != null && Busy(inventory.OffHandHeld.Weapon);
        }

        /// <summary>
        /// Busy while attacking, winding up, or past 0.3 of a wind-up.
        /// </summary>
        static bool Busy(ProceduralWeapon weapon) =>
            weapon is MeleeWeapon melee && (melee.IsAttacking || melee.IsWindingUp || melee.Windup > 0.3f);

        /// <summary>Whether a swing, or a parried one, keeps it from rolling.</summary>
        public bool SwingHoldsRoll
        {
            get
            {
                // Reading this also refreshes _swungAt, so the hold counts from the latest
                // swinging frame even between Updates.
                if (Swinging()) _swungAt = Time.time;
                return Time.time < _swungAt + rollAfterSwing || ParriedStun();
            }
        }

        bool ParriedStun()
        {
            var inventory = CharacterInventory.Of(this);
            var held = inventory != null && inventory.CurrentWeaponHeld != null ? inventory.CurrentWeaponHeld.Weapon : ProceduralWeapon.Wielded(this);
            // A held weapon whose parry holds the roll keeps it from rolling, in either hand.
            if (held is MeleeWeapon main && main.ParryHoldsRoll) return true;
            return inventory != null && inventory.OffHandHeld != null && inventory.OffHandHeld.Weapon is MeleeWeapon off && off.ParryHoldsRoll;
        }

        bool Swinging()
        {
            var inventory = CharacterInventory.Of(this);
            var held = inventory != null && inventory.CurrentWeaponHeld != null ? inventory.CurrentWeaponHeld.Weapon : ProceduralWeapon.Wielded(this);
            if (held is MeleeWeapon main && main.IsAttacking) return true;
            return inventory != null && inventory.OffHandHeld != null && inventory.OffHandHeld.Weapon is MeleeWeapon off && off.IsAttacking;
        }

        bool GuardBarred(double changedTick)
        {
            var inventory = CharacterInventory.Of(this);
            if (inventory == null) return false;
            if (inventory.CurrentWeaponHeld != null && inventory.CurrentWeaponHeld.Weapon is MeleeWeapon main && main.GuardBarredAt(changedTick)) return true;
            return inventory.OffHandHeld != null && inventory.OffHandHeld.Weapon is MeleeWeapon off && off.GuardBarredAt(changedTick);
        }

        protected virtual void FixedUpdate()
        {
            // Taken before any early return, so a bump always compares against the velocity before
            // this step.
            _lastVelocity = rb.linearVelocity;
            // A driver that returns true has moved the body itself this step.
            if (Driver != null && Driver.Move(this, Time.fixedDeltaTime)) return;
            if (Mounted) return;
            if (IsVaulting) return;
            if (IsRolling)
            {
                // A roll sets velocity outright along the curve; no force, no cap, no steering.
                rb.linearVelocity = RollDirection * (rollSpeed * (Footing != null ? Footing.RollPace : 1f) * Mathf.Max(0f, rollSpeedCurve.Evaluate(RollProgress)));
                return;
            }
            float traction = Footing != null ? Footing.Traction : 1f;
            if (_baseDamping < 0f) _baseDamping = rb.linearDamping;
            // Damping is the base value scaled by traction each step, so slippery footing coasts
            // further.
            rb.linearDamping = _baseDamping * traction;
            if (IsCoasting && !IsRolling)
            {
                // Coasting eases velocity linearly toward what it steers for, with no damping and
                // no force.
                rb.linearDamping = 0f;
                rb.linearVelocity = Vector2.MoveTowards(rb.linearVelocity, Sloppy(MoveInput) * CurrentMaxSpeed, _coastEase * Time.fixedDeltaTime);
                return;
            }
            bool reeling = IsKnockedBack;
            // Stagger takes precedence over knockback when both are running.
            float control = IsStaggered ? staggerControl : reeling ? knockbackControl : 1f;
            float force = (IsSprinting ? moveForce * RunPace : moveForce) * SpeedMultiplier * (IsCrouching ? crouchPace : 1f) * traction * PursuitScale * Impaled;
            Vector2 steer = Sloppy(MoveInput);
            // Only the local player's steering is eased through doorways.
            if (PlayerMovement.Mine(this)) steer = Doorways.Eased(rb.position, steer);
            rb.AddForce(steer * (force * control));
            // While reeling there is no cap, so the knock carries it.
            if (reeling) return;
            float cap = CurrentMaxSpeed;
            if (IsLunging)
            {
                float span = _lungeUntil - _lungeStart;
                float through = span > 0f ? Mathf.Clamp01((Time.time - _lungeStart) / span) : 1f;
                // The lunge cap eases linearly down to the normal cap: from 6 toward 2.4, halfway
                // through it is 4.2.
                cap = Mathf.Max(cap, Mathf.Lerp(_lungeCap, cap, through));
            }
            Vector2 velocity = rb.linearVelocity;
            // Velocity over the cap is scaled down to it, keeping its direction.
            if (cap < 0f || velocity.sqrMagnitude > cap * cap) rb.linearVelocity = velocity.normalized * cap;
        }

        /// <summary>Steering as hurt legs, a knocked head or weakness make it: slower, limping and veering, and now and then a stumble.</summary>
        Vector2 Sloppy(Vector2 input)
        {
            if (Impairment == null || input.sqrMagnitude < 0.0001f) return input;
            // During a stumble the stick keeps only 15%.
            if (Time.time < _stumbleUntil) return input * 0.15f;
            float legs = Impairment.Legs;
            float head = Impairment.Head;
            float weak = Weakness;
            if (legs < 0.01f && head < 0.01f && weak < 0.01f) return input;
            float rate = IsSprinting ? 11f : 8f;
            float beat = 0.5f + 0.5f * Mathf.Sin(Time.time * rate);
            // The limp beats at 8 rad/s, 11 when sprinting. With legs at 1 the stick keeps 0.8 at
            // the low of the beat and 0.3 at the high.
            float limp = 1f - legs * (0.2f + 0.5f * beat * beat);
            float surge = 1f + weak * Impairment.Wander(0.4f, 7f) * 0.45f;
            // Head injuries veer the most. Being steadied cuts the veer by up to 75% and the
            // stumble chance by up to 60%.
            float veer = Impairment.Wander(0.6f, 1f) * (legs * 12f + head * 35f + weak * 30f) * (1f - 0.75f * Steadied);
            // A chance per second: weakness 0.8 with no steadying stumbles about 0.2 times a
            // second.
            if (weak > 0.2f && Random.value < weak * 0.25f * (1f - 0.6f * Steadied) * Time.fixedDeltaTime) Stumble(input);
            return (Vector2)(Quaternion.Euler(0f, 0f, veer) * (Vector3)input) * (limp * surge);
        }

        public float Steadied { get; set; }

        /// <summary>How weak it is, from blood lost or from health running low.</summary>
        public float Weakness
        {
            get
            {
                float bled = Wounds != null ? Wounds.BloodLost : 0f;
                // Health share 1 when there is no Damagable or no max.
                float left = Health != null && Health.MaxHealth > 0f ? Mathf.Clamp01(Health.Health / Health.MaxHealth) : 1f;
                // Rises from 0 at 35% health to 1 at none: at 20% it is (0.35 - 0.2) / 0.35 ≈
                // 0.43.
                float low = Mathf.Clamp01((0.35f - left) / 0.35f);
                return Mathf.Max(bled, low);
            }
        }

        public event Action<Vector2> Stumbled;

        void Stumble(Vector2 going)
        {
            Stumbled?.Invoke(going.normalized);
            if (_fallOver == null) _fallOver = GetComponentInChildren<FallOver>(true);
            // Falls over with a chance equal to its weakness, when FallOver takes it; otherwise it
            // only stumbles.
            if (_fallOver != null && Random.value < Weakness && _fallOver.Fall(going, -1f, -1f, false, null)) return;
            _stumbleUntil = Time.time + Random.Range(0.35f, 0.6f);
            // The small push also opens the knockback window, cutting control until it ends.
            AddKnockback(going.normalized * 1.2f);
        }

        /// <summary>Fallen over or crawling.</summary>
        public bool IsDown
        {
            get
            {
                // FallOver is looked for again while none is found; Crawl is looked up once, since
                // none is a valid answer.
                if (_fallOver == null) _fallOver = GetComponentInChildren<FallOver>(true);
                if (!_crawlLooked)
                {
                    _crawling = GetComponentInChildren<Crawl>(true);
                    _crawlLooked = true;
                }
                return _fallOver != null && _fallOver.IsDown || _crawling != null && _crawling.IsCrawling;
            }
        }

        float MeasureRadius()
        {
            Collider2D body = GetComponent<Collider2D>();
            // Scaled by the larger of the two axes, so a stretched body counts as its widest.
            float scale = Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y));
            switch (body)
            {
                case CircleCollider2D circle: return circle.radius * scale;
                // Capsules and boxes count as half their longer side.
                case CapsuleCollider2D capsule: return Mathf.Max(capsule.size.x, capsule.size.y) * 0.5f * scale;
                case BoxCollider2D box: return Mathf.Max(box.size.x, box.size.y) * 0.5f * scale;
                default: return bodyRadius;
            }
        }

        public event Action<Character> Brushed;

        void OnCollisionEnter2D(Collision2D collision)
        {
            // Disabled, dead or contactless hits are ignored.
            if (!enabled || !IsAlive || collision.contactCount == 0) return;
            var other = collision.collider.GetComponentInParent<Character>();
            // Another character is only brushed, never bumped.
            if (other != null)
            {
                Brush(other);
                return;
            }
            if (bumpSpeed <= 0f) return;
            Rigidbody2D hit = collision.rigidbody;
            // Dynamic bodies under half its mass are pushed aside, not bounced off.
            if (hit != null && hit.bodyType == RigidbodyType2D.Dynamic && hit.mass < rb.mass * 0.5f) return;
            Vector2 normal = collision.GetContact(0).normal;
            // The normal is flipped to point against the motion, so impact is the speed into the
            // surface: moving at (6, 0) into a wall with normal (-1, 0) gives 6, over the default
            // 5.
            if (Vector2.Dot(_lastVelocity, normal) > 0f) normal = -normal;
            float impact = -Vector2.Dot(_lastVelocity, normal);
            if (impact < bumpSpeed) return;
            Bump(normal, impact, collision.GetContact(0).point);
        }

        void OnCollisionStay2D(Collision2D collision)
        {
            // Only when somebody listens, and at most every 0.1 s.
            if (Brushed == null || !enabled || !IsAlive || Time.time - _brushedAt < 0.1f) return;
            var other = collision.collider.GetComponentInParent<Character>();
            if (other != null) Brush(other);
        }

        void Brush(Character body)
        {
            if (body == this) return;
            _brushedAt = Time.time;
            Brushed?.Invoke(body);
        }

        void Bump(Vector2 normal, float impact, Vector2 point)
        {
            // Puppets do not bounce themselves.
            if (Authority.IsPuppet(this)) return;
            if (IsRolling) _rollUntil = Time.time;
            Vector2 along = _lastVelocity - normal * Vector2.Dot(_lastVelocity, normal);
            // Bounces off with a share of the impact and keeps half the slide along the surface:
            // impact 6 at 0.35 comes back at 2.1.
            rb.linearVelocity = normal * (impact * bumpBounce) + along * 0.5f;
            // A bump reels for 60% of the knockback window.
            _knockbackUntil = Time.time + knockbackRecovery * 0.6f;
            _bumpedAt = Time.time;
            if (_swayParts == null) _swayParts = GetComponentsInChildren<BodyPartSway>();
            foreach (var part in _swayParts)
                if (part != null) part.AddImpulse(normal, Mathf.Clamp(impact * 0.25f, 0.5f, 3f));
            if (bumpStaggerSpeed > 0f && impact >= bumpStaggerSpeed) Stagger(0.35f);
            if (bumpSound != null)
                AudioManager.SpawnSound(bumpSound, point, true, 10f, Mathf.Clamp01(impact / 12f), true, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Combat, false, false);
            OnBumped(impact);
            Bumped?.Invoke(impact);
        }

        protected virtual void OnBumped(float impact) { }

        /// <summary>Walked by a script instead of its own input.</summary>
        public bool IsScripted { get; private set; }

        /// <summary>
        /// True with no goal, including when not scripted at all.
        /// </summary>
        public bool ScriptArrived => !_scriptGoal.HasValue;

        public void TakeScriptControl()
        {
            // A second call changes nothing, so ScriptMoveTo can call it freely.
            if (IsScripted) return;
            IsScripted = true;
            _scriptGoal = null;
            _scriptLookAt = null;
            _scriptLookDirection = null;
            MoveInput = Vector2.zero;
            IsSprinting = false;
            OnScriptTaken();
        }

        public void ReleaseScriptControl(bool stayHere = false)
        {
            if (!IsScripted) return;
            IsScripted = false;
            _scriptGoal = null;
            _scriptRoute.Clear();
            MoveInput = Vector2.zero;
            // A look the script set is dropped with control.
            ClearFacingOverride();
            OnScriptReleased(stayHere);
        }

        public void ScriptMoveTo(Vector2 point, float speed = 0.5f, bool run = false, float arriveDistance = 0.15f)
        {
            // Moving takes control by itself.
            TakeScriptControl();
            _scriptGoal = point;
            // Speed is a stick length, 0 to 1; arrival is at least 0.02 so the goal can be
            // reached.
            _scriptSpeed = Mathf.Clamp01(speed);
            _scriptRun = run;
            _scriptArrive = Mathf.Max(0.02f, arriveDistance);
            _scriptRoute.Clear();
        }

        public void ScriptStop()
        {
            // Stays scripted and standing; only ReleaseScriptControl hands control back.
            _scriptGoal = null;
            MoveInput = Vector2.zero;
        }

        public void ScriptLookAt(Transform target)
        {
            _scriptLookAt = target;
            _scriptLookDirection = null;
        }

        public void ScriptLook(Vector2 direction)
        {
            _scriptLookAt = null;
            // A zero direction clears the look.
            _scriptLookDirection = direction.sqrMagnitude > 0.0001f ? direction.normalized : (Vector2?)null;
        }

        protected virtual void OnScriptTaken() { }
        protected virtual void OnScriptReleased(bool stayHere) { }

        bool OnLevelOf(Vector2 goal)
        {
            // With no platforms at all, every goal is on its level.
            if (Platform.All.Count == 0) return true;
            Platform there = Platform.At(goal);
            // Only a goal on a stepped platform needs the body to be on that same platform.
            return there == null || there.steps.Count == 0 || Levels.On(this) == there;
        }

        void TickScript()
        {
            Vector2 at = transform.position;
            // Arrival needs both distance and level, so a goal just above on a stepped platform
            // keeps it walking.
            if (_scriptGoal.HasValue && Vector2.Distance(at, _scriptGoal.Value) <= _scriptArrive && OnLevelOf(_scriptGoal.Value)) ScriptStop();
            if (_scriptGoal.HasValue)
            {
                Vector2 goal = _scriptGoal.Value;
                // Levels.Route comes first and can move the goal; the nav path steers when it has
                // no way.
                MoveInput = (Levels.Route(this, ref goal, null, out Vector2 way) ? way : _scriptRoute.Direction(at, goal)) * _scriptSpeed;
                IsSprinting = _scriptRun;
            }
            else
            {
                MoveInput = Vector2.zero;
                IsSprinting = false;
            }
            Vector2? look = _scriptLookAt != null ? (Vector2)_scriptLookAt.position - at : _scriptLookDirection;
            if (look.HasValue && look.Value.sqrMagnitude > 0.0001f)
            {
                AimPoint = Drawn + look.Value;
                // A look steers aim and facing and ends the tick.
                SetFacingOverride(look.Value);
                return;
            }
            // Without a look it faces where it walks; standing still with no look keeps the last
            // override.
            if (MoveInput.sqrMagnitude > 0.0001f)
            {
                AimPoint = Drawn + MoveInput.normalized;
                ClearFacingOverride();
            }
        }

        void UpdateFacing(Vector2 velocity)
        {
            // Anything slower than the threshold leaves the facing as it is.
            if (velocity.magnitude < minSpeedForFacing) return;
            if (Mathf.Abs(velocity.x) > minSpeedForFacing) FacingLeft = velocity.x < 0f;
            // Keeps the current direction while still moving that way: facing right at (0.5, 2)
            // stays right, not up.
            if (StillMoving(LastDirection, velocity)) return;
            // Otherwise the larger axis wins, and a tie goes sideways.
            if (Mathf.Abs(velocity.x) >= Mathf.Abs(velocity.y))
                LastDirection = velocity.x < 0f ? Dir.Left : Dir.Right;
            else
                LastDirection = velocity.y < 0f ? Dir.Down : Dir.Up;
        }

        /// <summary>Swings the drawn body round toward <see cref="LastDirection"/> on a spring, the long way round past where it moves when it turns about.</summary>
        void TurnDrawn(float dt)
        {
            float target = Degrees(LastDirection);
            // Snaps straight to the facing on the first frame, when dead or when down.
            if (!_turned || !IsAlive || IsDown)
            {
                _turned = true;
                _turnAngle = target;
                _turnSpeed = 0f;
                _turnWay = 0f;
                _turnOff = 0f;
                _turnFor = LastDirection;
                DrawnDirection = LastDirection;
                DrawnWidth = 1f;
                return;
            }
            float delta = Mathf.DeltaAngle(_turnAngle, target);
            if (LastDirection != _turnFor)
            {
                _turnFor = LastDirection;
                _turnWay = 0f;
                // A turn-about of more than 135° swings round through the side it is moving toward
                // instead of the shorter way.
                if (Mathf.Abs(delta) > 135f)
                {
                    Vector2 velocity = rb != null ? rb.linearVelocity : Vector2.zero;
                    bool vertical = Mathf.Abs(Mathf.DeltaAngle(target, 90f)) < 45f || Mathf.Abs(Mathf.DeltaAngle(target, -90f)) < 45f;
                    // Toward a vertical facing it passes left when moving left, else right; toward
                    // a sideways facing, up when moving up, else down.
                    float via = vertical
                        ? (velocity.x < -minSpeedForFacing ? 180f : 0f)
                        : (velocity.y > minSpeedForFacing ? 90f : -90f);
                    // Picks the sign whose halfway point lies within 90° of that side.
                    _turnWay = Mathf.Abs(Mathf.DeltaAngle(_turnAngle + Mathf.Abs(delta) * 0.5f, via)) <= 90f ? 1f : -1f;
                }
            }
            // The forced way holds only while more than 90° remain; after that it takes the short
            // way.
            if (_turnWay != 0f && Mathf.Abs(delta) > 90f) delta = Mathf.Abs(delta) * _turnWay;
            else _turnWay = 0f;
            Spring.Step(ref _turnAngle, ref _turnSpeed, _turnAngle + delta, turnStiffness, turnDamping, dt);
            // Wraps the angle into -180 to 180 after the step.
            _turnAngle = Mathf.Repeat(_turnAngle + 180f, 360f) - 180f;
            _turnOff = Mathf.Approximately(Mathf.DeltaAngle(_turnAngle, target), 0f) ? 0f : _turnOff + dt;
            // Snaps when within 8° and slower than 200°/s, or after 0.45 s off target, so it can
            // never wobble for long.
            if (Mathf.Abs(Mathf.DeltaAngle(_turnAngle, target)) < 8f && Mathf.Abs(_turnSpeed) < 200f || _turnOff > 0.45f)
            {
                _turnAngle = target;
                _turnSpeed = 0f;
                _turnWay = 0f;
                _turnOff = 0f;
            }
            // Each drawn direction covers a 90° quadrant around its angle.
            DrawnDirection = Mathf.Abs(_turnAngle) <= 45f ? Dir.Right
                : Mathf.Abs(_turnAngle) >= 135f ? Dir.Left
                : _turnAngle > 0f ? Dir.Up : Dir.Down;
            float off = Mathf.Abs(Mathf.DeltaAngle(Degrees(DrawnDirection), _turnAngle));
            // Full width within 23° of the quadrant's middle, narrowing to 0.55 at its edge: 34°
            // off gives (45 - 34) / 22 = 0.5, width 0.775.
            DrawnWidth = Mathf.Lerp(0.55f, 1f, Mathf.Clamp01((45f - off) / 22f));
        }

        /// <summary>
        /// Down, and anything unnamed, is -90°.
        /// </summary>
        static float Degrees(Dir direction) => direction switch
        {
            Dir.Right => 0f,
            Dir.Up => 90f,
            Dir.Left => 180f,
            _ => -90f,
        };

        /// <summary>
        /// True only while the velocity still goes that way faster than the threshold.
        /// </summary>
        bool StillMoving(Dir direction, Vector2 velocity) => direction switch
        {
            Dir.Left => velocity.x < -minSpeedForFacing,
            Dir.Right => velocity.x > minSpeedForFacing,
            Dir.Up => velocity.y > minSpeedForFacing,
            Dir.Down => velocity.y < -minSpeedForFacing,
            _ => false,
        };
    }
}

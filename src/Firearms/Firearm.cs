/*
 * Keeps a gun's ammunition state (rounds in the magazine, a round in the chamber, the magazine
 * seated) and turns trigger presses into bullets, recoil springs, flash, smoke, cases and sound.
 * It also animates reloads, bolt strokes, magazine checks and muzzle-loading as a chain of Step
 * stages: StepReload advances `_stepProgress` each frame, and Finish starts the next stage. Each
 * frame StepAttack reads the trigger and selector, fires (or lights the match), then steps the
 * springs, the reload, the bolt, the flash and the smoke, in that order. Online, the owning client
 * predicts its rounds and reports actions through FirearmNet.Did. The server takes them in Took,
 * checks them, rolls jams and bursts, and settles ammunition from ReloadMath timing rather than
 * from the animation; other clients replay the gun from GunState in Apply, Confirm and
 * StepReplica.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.Universal;
using Newtonsoft.Json.Linq;
using Player;
using Net.Replication;

namespace Firearms
{
    /// <summary>
    /// A ranged gun, built on <see cref="ProceduralWeapon"/>: fed from a magazine, worked by a bolt
    /// or loaded down the muzzle, fired on automatic or single shots. Online, the server checks
    /// each round a hand sends and plays the gun back for everybody else.
    /// </summary>
    public class Firearm : ProceduralWeapon
    {
        /// <summary>
        /// Every stage a hand can be in. Its numeric value goes over the network as a byte in
        /// GunState and is cast to and from ReloadMath's byte steps (FirstStep, Duration, StepAt),
        /// so reordering members changes what those bytes mean.
        /// </summary>
        enum Step
        {
            /// <summary>
            /// In Finish, Reach leads through Unhook, Pull, Fetch and Bring to Seat. Seat goes to
            /// Back when a round is still chambered, otherwise to ToHandle and then Rack, which
            /// chambers one. Selector and Bolt are short hand moves that IsReloading does not count
            /// as reloading.
            /// </summary>
            None, Reach, Unhook, Pull, Fetch, Bring, Seat, ToHandle, Rack, Back, Selector,
            /// <summary>
            /// Powder through Match must stay contiguous because IsMuzzleStep tests the range.
            /// CheckReach, Peek and Unpeek tilt the magazine to show its count, and like the muzzle
            /// chain they end in Back.
            /// </summary>
            Powder, Ball, Ram, Prime, Match, Bolt, CheckReach, Peek, Unpeek
        }

        /// <summary>
        /// Automatic keeps firing at roundsPerMinute while the trigger is held; Single allows one
        /// shot per pull, no faster than singleRate. BoltAwake forces Single on a bolt gun.
        /// </summary>
        public enum FireMode { Automatic, Single }

        // The bolt stroke: where in the Bolt step the hand is on the knob, and where in the
        // stroke the handle is up, drawn back, home and down again.
        const float BoltReach = 0.22f, BoltLeave = 0.78f;
        /// <summary>
        /// These are fractions of the stroke `s` (0 to 1) that Stroke reads: the handle lifts over
        /// 0 to 0.2, draws back over 0.2 to 0.5, stays back until 0.56, returns by 0.8, and turns
        /// down over the rest. At s = 0.35 it is fully up and halfway back.
        /// </summary>
        const float StrokeUp = 0.2f, StrokeOut = 0.5f, StrokeHome = 0.56f, StrokeDown = 0.8f;
        /// <summary>
        /// Seconds of timing tolerance for a client's reload. ReloadEnded treats the reload as done
        /// this much early, TookCancel adds it to the elapsed time, and Took lets an action's tick
        /// be backdated by up to this much on top of the one-way delay.
        /// </summary>
        const float ReloadSlack = 0.1f;
        /// <summary>
        /// The furthest, in units, that Plausible lets a client's reported round start lie from the
        /// body's lag-compensated position; it is compared squared.
        /// </summary>
        const float MuzzleReach = 3f;
        /// <summary>
        /// Passed to FirearmNet.Settled in ApplyOwn. The owner takes the server's ammo counts only
        /// when that call returns true.
        /// </summary>
        const double SettlePatience = 2d;

        /// <summary>
        /// Set by the selector, by TookSelect and Apply from the network, and by RestoreAmmo. It
        /// picks the rate in Fire and TookRound and decides whether shots run together.
        /// </summary>
        public FireMode mode;

        [Tooltip("Seconds from the match touching the touch hole to the charge going - the least and the most.")]
        public Vector2 fuse = new Vector2(0.25f, 0.7f);
        [Tooltip("Degrees either way the ball may leave off the line of the bore: a loose ball in a rough tube.")]
        public float spreadDegrees = 4f;
        [Tooltip("Where the touch hole is, and where the rod lies under the barrel, on the gun's sprite.")]
        public Vector2 touchHolePixel = new Vector2(8f, 3f);
        public Vector2 rodPixel = new Vector2(20f, 7f);
        [Tooltip("How far down the barrel the rod goes at each stroke, units.")]
        public float ramDepth = 0.35f;
        [Tooltip("Walking speed while loading, against the usual: pouring powder and ramming a ball is done standing.")]
        [Range(0f, 1f)] public float loadingSpeed = 0.35f;

        [Tooltip("Chance a shot bursts the barrel instead of driving the ball: a flaw in the iron, a charge too heavy, the ball not rammed home. It goes off in the hands - torn hands and arm, a burnt face, the gun blown out of them and never to be fired again.")]
        [Range(0f, 1f)] public float burstChance = 0.03f;
        [Tooltip("Harm to the hands and arm when it bursts, and the burn to the face.")]
        public float burstDamage = 95f, burstBurn = 30f;
        [Tooltip("Of bursts, the share that takes the hand clean off, and the share that kills outright - iron through the face or the chest. The rest tear the hands and burn the face.")]
        [Range(0f, 1f)] public float burstMaims = 0.4f, burstKills = 0.3f;
        [Tooltip("Pieces of the barrel thrown out all round, and the harm each does where it strikes.")]
        public int shrapnel = 16;
        public float shrapnelDamage = 50f;
        [Tooltip("How far the blast itself hurts those standing round it, units, and how hard right by it - less the further off.")]
        public float blastReach = 3f, blastDamage = 110f;

        /// <summary>
        /// Time left on a burning match. Any negative value means none is burning, which is what
        /// Fusing tests; Touch sets it and StepFuse counts it down.
        /// </summary>
        float _fuseLeft = -1f;

        /// <summary>
        /// Remembers the newest token and sequence seen. Confirm drops reports that Fresh rejects,
        /// and Apply records each state with Saw.
        /// </summary>
        readonly ShotFilter _shots = new ShotFilter();
        /// <summary>
        /// Server-side rate check on a client's rounds. TookRound passes it the arrival time, the
        /// action's time in seconds (tick over tick rate) and the rate for the current mode.
        /// </summary>
        readonly RoundGate _gate = new RoundGate();

        [Header("Firing")]
        [Tooltip("Rounds a minute on automatic. The AKS-74U cycles at about 700; the recorded run in its sound set goes at 711, and the rounds keep step with it.")]
        public float roundsPerMinute = 711f;
        [Tooltip("How fast a press of the trigger can follow the last on single shots, rounds a minute.")]
        public float singleRate = 400f;
        [Tooltip("Rounds a full magazine holds.")]
        [Min(1)] public int magazineSize = 30;

        [Header("Round")]
        [Tooltip("Speed the bullet leaves at, units a second (1.45 m each). The real round goes about 735 m/s - near 500 here; less keeps the tracer on screen for a few frames.")]
        public float muzzleSpeed = 260f;
        [Tooltip("How hard it comes down, height a second a second. Earth's pull is 6.8 at this scale.")]
        public float bulletGravity = 6.8f;
        [Tooltip("How quickly the air bleeds its speed off.")]
        public float bulletDrag = 0.6f;
        [Tooltip("Chance a round sticks in the chamber instead of firing - it has to be racked out with a reload. An AK stops about once in a few thousand.")]
        [Range(0f, 0.02f)] public float jamChance = 0.0005f;
        public float damage = 38f;
        public float poiseDamage = 30f;
        [Tooltip("How much of the armour's protection it goes straight through.")]
        [Range(0f, 1f)] public float armourPierce = 0.55f;
        [Tooltip("Chance a round meets armour at a slant and gets no bite on it: the armour takes it like any blow, and plate turns it away in sparks.")]
        [Range(0f, 1f)] public float glanceChance = 0.45f;
        [Tooltip("Seconds a bullet flies before it is let go of.")]
        public float bulletLifetime = 1.2f;

        [Header("Through")]
        [Tooltip("No guard, parry or shield stops its round: it goes through a raised blade - a lit saber's too - and through a shield, holing it, to the body behind.")]
        public bool pastGuards;
        [Tooltip("Bodies its round goes on through after the first.")]
        [Min(0)] public int through;
        [Tooltip("The share of its harm the round keeps through each body or shield it goes through.")]
        [Range(0f, 1f)] public float keeps = 0.7f;
        [Tooltip("How far through wood the round goes, units - a door, a wall of boards, a trunk. Stone and earth stop it.")]
        public float woodDepth;

        [Header("Magazine")]
        public SpriteRenderer magazine;

        [Header("Bolt action")]
        [Tooltip("A bolt worked by hand after every shot: lifted, drawn back - the case thrown out - pushed home and turned down on a fresh round. Single shots only, no selector; its reload's rack is the same stroke.")]
        public bool boltAction;
        [Tooltip("The bolt handle's knob at rest, turned down, and where its stalk meets the bolt, on the gun's sprite.")]
        public Vector2 boltPixel = new Vector2(27f, 11f);
        public Vector2 boltRootPixel = new Vector2(29f, 8f);
        [Tooltip("Pixels the bolt draws back.")]
        public float boltTravel = 8f;
        [Tooltip("Seconds after a shot before the hand leaves the stock for the bolt: the kick let settle.")]
        public float boltBeat = 0.12f;

        [Header("Scope")]
        [Tooltip("A telescopic sight on it: the view draws far out and looks much further ahead toward the aim.")]
        public bool scoped;

        [Header("Blast")]
        [Tooltip("How hard each shot is felt, 0 not at all: a charge of black powder going off by the face - the view kicked and shaken, the eyes screwed shut a moment, the ears left ringing, near the gun as well as behind it, and a cloud of smoke left hanging in the air that is hard to see through.")]
        [Range(0f, 1f)] public float blast;

        [Header("Muzzle-loader")]
        [Tooltip("Loaded down the muzzle: powder, ball, rod, priming and match instead of a magazine; fired by a match at the touch hole, a moment after the trigger.")]
        public bool muzzleLoader;

        [Header("Recoil")]
        [Tooltip("How hard each shot shoves the gun back along the bore, units a second.")]
        public float recoilKick = 2.4f;
        [Tooltip("The recoil spring throwing it forward again. Loose damping lets it ring.")]
        public float recoilStiffness = 900f;
        public float recoilDamping = 0.42f;
        [Tooltip("Degrees a second the muzzle is thrown up by each shot, on top of the twist.")]
        public float climbKick = 20f;
        [Tooltip("Degrees a second each shot twists it one way or the other, at random.")]
        public float wanderKick = 75f;
        [Tooltip("The arms bringing it back on the aim.")]
        public float climbStiffness = 140f;
        public float climbDamping = 0.75f;
        [Tooltip("How hard each shot shakes the body parts.")]
        public float shootSway = 0.04f;
        [Tooltip("How hard each shot pushes the shooter back.")]
        public float shootKnockback = 0.08f;

        [Header("Points on the sprite")]
        [Tooltip("Pixels on the gun's sprite, from its top left corner: where things are drawn.")]
        public Vector2 muzzlePixel = new Vector2(55f, 6f);
        public Vector2 portPixel = new Vector2(31f, 5f);
        public Vector2 foregripPixel = new Vector2(42f, 7f);
        public Vector2 handlePixel = new Vector2(36f, 6f);
        public Vector2 selectorPixel = new Vector2(24f, 7f);
        [Tooltip("The magazine's top left corner on the gun's sprite, seated.")]
        public Vector2 magazinePixel = new Vector2(27f, 10f);
        [Tooltip("The front lip of the magazine well - what a magazine rocks about, on the gun's sprite.")]
        public Vector2 magazineHinge = new Vector2(33f, 10f);
        [Tooltip("Where the hand takes the magazine, on the gun's sprite.")]
        public Vector2 magazineHold = new Vector2(31f, 15f);
        [Tooltip("Degrees it is rocked forward to come off the catch, and to hook in.")]
        public float rockAngle = 28f;
        [Tooltip("Where the spare magazines are carried, from the feet. X mirrors with the facing.")]
        public Vector2 pouch = new Vector2(0.06f, 0.5f);
        [Tooltip("Pixels the charging handle is pulled back.")]
        public float handleTravel = 6f;
        [Tooltip("How fast the whole reload goes. 1 is about a second and a half, two with a rack of the handle.")]
        public float reloadSpeed = 1f;
        [Tooltip("Degrees the muzzle is tipped up while the hand works the magazine.")]
        public float reloadCant = 18f;
        [Tooltip("Seconds a dropped magazine lies about.")]
        public float magazineLifetime = 40f;

        [Header("Flash")]
        [Tooltip("How many times its drawn size the flash shows. Whole numbers keep its pixels square.")]
        public float flashScale = 2f;
        public Color lightColour = new Color(1f, 0.78f, 0.42f);
        public float lightIntensity = 2.6f, lightRadius = 4.5f, lightTime = 0.07f;

        [Header("Barrel smoke")]
        [Tooltip("Seconds of smoke each round leaves in the barrel, once the firing stops.")]
        public float smokePerRound = 0.15f;
        [Tooltip("The most it ever smokes for, seconds.")]
        public float mostSmoke = 3f;

        [Header("Cases")]
        [Tooltip("Throws a spent case out after each shot, as a self-loader does; off for a gun that leaves none.")]
        public bool ejectsCases = true;
        [Tooltip("Seconds a spent case lies about.")]
        public float caseLifetime = 25f;
        [Tooltip("How fast the cases are thrown out to the right.")]
        public float ejectSpeed = 2.2f;

        [Header("Tracer")]
        public float tracerLength = 2.4f;
        public float tracerWidth = 0.03f;
        public Color tracerHead = new Color(1f, 0.95f, 0.75f, 1f);
        public Color tracerTail = new Color(1f, 0.7f, 0.3f, 0f);

        [Header("Sound")]
        [Tooltip("The gun's set in Resources/Guns (ArtTools/guns.py): shot, the run on automatic, the action, the tail, near and far. Without one, the clips below.")]
        public string soundSet = "AKS74U";
        public float soundRange = 40f;
        public AudioResource shotSound, drySound, selectorSound;
        public AudioResource magazineOutSound, magazineInSound, handleSound;

        /// <summary>
        /// Found lazily by Heated. `_heatLooked` stops TryGetComponent from being repeated every
        /// frame on guns with no GunHeat.
        /// </summary>
        GunHeat _heat;
        bool _heatLooked;
        /// <summary>
        /// On a muzzle-loader these mean something else: FinishMuzzle sets `_magazineIn` when the
        /// ball is rammed and `_chambered` when the pan is primed, and `_rounds` stays 0.
        /// </summary>
        bool _magazineIn = true, _chambered;
        /// <summary>
        /// Rounds left in the magazine, not counting the one in the chamber; Discharge and Rack
        /// take the chambered round from here.
        /// </summary>
        int _rounds;
        /// <summary>
        /// `_shotThisPull` stops Single mode firing twice in one pull; on Automatic, Fire also uses
        /// it to tell whether a shot continues a run.
        /// </summary>
        bool _triggerHeld, _shotThisPull;
        /// <summary>
        /// `_nextShot` is the game time before which StepAttack won't fire again. `_holdHeight` is
        /// the muzzle's height above the ground, handed to every bullet through RoundSettings.
        /// </summary>
        float _nextShot, _holdHeight = 0.75f;
        /// <summary>
        /// Either 1 or -1: whether the art is mirrored vertically to follow the aim side. TurnOver
        /// sets it, and it mirrors the foregrip and muzzle offsets.
        /// </summary>
        float _flip = 1f;

        /// <summary>When the gun last fired, by the game clock, or never.</summary>
        public float LastShotAt { get; private set; } = float.NegativeInfinity;

        /// <summary>
        /// Null when headless, so every use goes through `?.` or a null check.
        /// </summary>
        GunSounds _sounds;
        /// <summary>
        /// Optional look for the shots: Bullet.Shot carries it, and MakeFlash and Flash take their
        /// colours and material from it when it is present.
        /// </summary>
        ShotLook _look;
        /// <summary>
        /// Optional recorded clips. Own plays these in place of the sound set and the fallback
        /// clips; OwnReload silences reload pieces whenever any reload slot has clips.
        /// </summary>
        WeaponSounds _own;

        /// <summary>
        /// On replicas the step and its progress come from Apply; only the local or server instance
        /// advances them through Finish.
        /// </summary>
        Step _step = Step.None;
        /// <summary>
        /// Runs from 0 to 1 through the current step. StepReload can push it past 1 for a frame
        /// before Finish starts the next step, so the readers clamp it.
        /// </summary>
        float _stepProgress;
        /// <summary>
        /// Where the off hand was when this step began, in the art's local space. Hand lerps from
        /// it, so a new stage starts where the last one ended.
        /// </summary>
        Vector2 _handFrom;
        /// <summary>
        /// The alt key's state last frame, so ReadSelector acts only on the press, not while it is
        /// held.
        /// </summary>
        bool _altWas;

        /// <summary>
        /// `_recoil` pushes the posed weapon back along the bore (PosedPosition), and `_climb` adds
        /// to the aim angle (StepBlade). Springs in StepAttack pull both back to zero.
        /// </summary>
        float _recoil, _recoilVelocity, _climb, _climbVelocity;
        /// <summary>
        /// A third spring, pulled toward CantTarget rather than zero, tips the muzzle up during
        /// reloads.
        /// </summary>
        float _cant, _cantVelocity;

        /// <summary>
        /// The sprite's transform, or this transform when there is no sprite. Every sprite-pixel
        /// point is converted through it, so Awake sets it before anything is posed.
        /// </summary>
        Transform _art;
        float _handle;
        SpriteRenderer _flash;
        int _flashFrames;
        /// <summary>
        /// Seconds of barrel smoke owed, capped at mostSmoke. StepBarrelSmoke spends it only once
        /// the trigger is released.
        /// </summary>
        float _hot;
        BarrelSmoke _smoke;
        Light2D _light;
        WorldLight.LightHeight _lightHeight;
        float _lightLeft;

        Vector2 _foregripLocal;
        Vector3 _mainGripLocal;
        Vector2 _artRest;

        /// <summary>
        /// Set once the barrel bursts and kept in saves. Touch returns early and BeginReload
        /// refuses, so the gun can no longer be loaded or fired.
        /// </summary>
        bool _burst;
        /// <summary>
        /// True while an automatic run is going; EndRun uses it to send a Release or Cease only
        /// once per run.
        /// </summary>
        bool _runOn;
        SpriteRenderer _rod;

        /// <summary>
        /// `_serverToken` names the server's count of this gun's shots and `_serverShots` is its
        /// sequence. `_formerToken` remembers a token given up, so Adopt won't take it back.
        /// </summary>
        uint _serverToken, _serverShots, _formerToken;
        /// <summary>
        /// The last state revision applied; FirearmNet.Apply reads and updates it by reference.
        /// </summary>
        uint _netRevision;
        float _nextSync;
        float _lastNetworkShot;
        float _lastDry;
        /// <summary>
        /// Set by RestoreAmmo so that Awake and MuzzleAwake don't overwrite the loaded ammo with a
        /// full gun.
        /// </summary>
        bool _restoredAmmo;

        /// <summary>
        /// Server-side timing of a client's reload: the ammo it started from, the tick it started
        /// at, and whether it is still open. ReloadEnded and CompleteReload settle the ammo from
        /// these rather than from the animation.
        /// </summary>
        ReloadMath.Ammo _reloadFrom;
        double _reloadAt;
        bool _reloadOpen;

        // ------------------------------------------------ the bolt action

        float PixelsPerUnit => weaponSprite != null && weaponSprite.sprite != null ? weaponSprite.sprite.pixelsPerUnit : 100f;

        /// <summary>True while a shot has left the bolt to be worked.</summary>
        public bool BoltOwed => _boltOwed;

        /// <summary>
        /// Set by Fired after each bolt-gun shot. StepAttack won't fire while it is set, and it is
        /// cleared by EndBolt or by Rack.
        /// </summary>
        bool _boltOwed;
        /// <summary>
        /// A fired case still in the chamber. ThrowCase throws it out once, when the stroke reaches
        /// StrokeOut or the bolt ends.
        /// </summary>
        bool _spentIn;
        /// <summary>
        /// True for the Back step that follows Rack on a bolt gun, so MainWorks keeps the main hand
        /// coming back from the knob.
        /// </summary>
        bool _boltBack;
        /// <summary>
        /// Game time after which StepAttack may begin the Bolt step, giving the kick boltBeat
        /// seconds to settle.
        /// </summary>
        float _boltAfter;
        SpriteRenderer _knob, _stalk;

        /// <summary>
        /// Single mode is forced even headless, because firing and run handling depend on it on
        /// every side. The drawn knob and stalk are built only where something is displayed and the
        /// gun has a sprite.
        /// </summary>
        void BoltAwake()
        {
            if (!boltAction) return;
            mode = FireMode.Single;
            if (Core.Headless.Active || weaponSprite == null) return;
            // The stalk is a one-pixel sprite tinted dark; PoseBolt stretches and turns it to span
            // from its root to the knob.
            _stalk = BoltPart("Bolt Handle", RodSprite, new Color(0.17f, 0.18f, 0.19f));
            _knob = BoltPart("Bolt Knob", KnobSprite(), Color.white);
            SortBolt();
            PoseBolt();
        }

        /// <summary>
        /// Parented to the art so it mirrors and moves with the gun, and drawn with the gun's
        /// material.
        /// </summary>
        SpriteRenderer BoltPart(string name, Sprite sprite, Color colour)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_art, false);
            var part = go.AddComponent<SpriteRenderer>();
            part.sprite = sprite;
            part.color = colour;
            part.sharedMaterial = weaponSprite.sharedMaterial;
            return part;
        }

        Sprite KnobSprite()
        {
            // A 2x2 point-filtered texture at the gun's pixels per unit, so each texel matches one
            // pixel of the gun's sprite.
            var tex = new Texture2D(2, 2) { filterMode = FilterMode.Point };
            tex.SetPixels32(new[]
            {
                new Color32(30, 31, 33, 255), new Color32(46, 48, 50, 255),
                new Color32(78, 80, 84, 255), new Color32(52, 54, 57, 255),
            });
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), PixelsPerUnit);
        }

        /// <summary>
        /// Draws both bolt parts one order above the gun sprite. ApplySorting calls it again
        /// whenever the gun's own order changes.
        /// </summary>
        void SortBolt()
        {
            if (weaponSprite == null) return;
            if (_stalk != null)
            {
                _stalk.sortingLayerID = weaponSprite.sortingLayerID;
                _stalk.sortingOrder = weaponSprite.sortingOrder + 1;
            }
            if (_knob != null)
            {
                _knob.sortingLayerID = weaponSprite.sortingLayerID;
                _knob.sortingOrder = weaponSprite.sortingOrder + 1;
            }
        }

        /// <summary>
        /// Called from Discharge on a bolt gun. The bolt is now owed, and the spent case stays in
        /// until the stroke throws it.
        /// </summary>
        void Fired()
        {
            _boltOwed = true;
            _spentIn = true;
            _boltAfter = UnityEngine.Time.time + boltBeat;
        }

        /// <summary>
        /// Runs at the end of the Bolt step. TookRound also calls it when a client's next round
        /// arrives while the bolt is still owed, in which case the step may not be Bolt and the
        /// hands are left alone.
        /// </summary>
        void EndBolt()
        {
            _boltOwed = false;
            ThrowCase();
            if (_step != Step.Bolt) return;
            _step = Step.None;
            RestHands();
        }

        /// <summary>
        /// The `_spentIn` guard means the case is thrown only once, whether BoltMoments threw it
        /// mid-stroke or EndBolt finds it still in.
        /// </summary>
        void ThrowCase()
        {
            if (!_spentIn) return;
            _spentIn = false;
            if (!Core.Headless.Active) Eject();
        }

        /// <summary>
        /// Maps step progress to stroke fraction. In Bolt the hand spends progress 0 to 0.22
        /// reaching the knob and 0.78 to 1 returning, so progress 0.5 gives (0.5 - 0.22) / 0.56 =
        /// 0.5. The result is unclamped: it is negative before the hand arrives, which BoltMoments
        /// uses to spot the moment of arrival.
        /// </summary>
        float StrokeOf(float progress)
        {
            if (_step != Step.Bolt) return progress;
            return (progress - BoltReach) / (BoltLeave - BoltReach);
        }

        /// <summary>
        /// Zero except during Bolt, or Rack on a bolt gun, so the drawn handle rests turned down at
        /// all other times.
        /// </summary>
        float StrokeNow
        {
            get
            {
                if (_step != Step.Bolt && (!boltAction || _step != Step.Rack)) return 0f;
                return Mathf.Clamp01(StrokeOf(_stepProgress));
            }
        }

        /// <summary>
        /// Returns two 0..1 amounts. For example, at s = 0.68 up is 1 and back is 1 - Ease((0.68 -
        /// 0.56) / 0.24) = 0.5. Lifting and lowering happen only while back is 0, so the handle
        /// never turns while it is drawn.
        /// </summary>
        static void Stroke(float s, out float up, out float back)
        {
            s = Mathf.Clamp01(s);
            up = s < StrokeUp ? Ease(s / StrokeUp) : s < StrokeDown ? 1f : 1f - Ease((s - StrokeDown) / (1f - StrokeDown));
            back = s < StrokeUp ? 0f
                : s < StrokeOut ? Ease((s - StrokeUp) / (StrokeOut - StrokeUp))
                : s < StrokeHome ? 1f
                : s < StrokeDown ? 1f - Ease((s - StrokeHome) / (StrokeDown - StrokeHome))
                : 0f;
        }

        /// <summary>
        /// The input is clamped because callers pass segment ratios that can run past 0..1.
        /// </summary>
        static float Ease(float t) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));

        /// <summary>
        /// As the handle lifts, the knob moves from its rest pixel to one pixel to the left of the
        /// stalk's root. It is then shifted left by boltTravel pixels times back, all in sprite
        /// pixels before PixelLocal converts to art space.
        /// </summary>
        Vector2 Knob(float s)
        {
            Stroke(s, out float up, out float back);
            return PixelLocal(Vector2.Lerp(boltPixel, boltRootPixel + Vector2.left, up) + Vector2.left * (boltTravel * back));
        }

        /// <summary>
        /// The root only slides with back, so the stalk between root and knob shows the lift as
        /// rotation.
        /// </summary>
        Vector2 KnobRoot(float s)
        {
            Stroke(s, out _, out float back);
            return PixelLocal(boltRootPixel + Vector2.left * (boltTravel * back));
        }

        /// <summary>
        /// The main hand's path in Bolt: an arc from the stock grip to the resting knob until
        /// BoltReach, riding the knob through the stroke, then an arc from the knob back to the
        /// stock.
        /// </summary>
        Vector2 BoltHand()
        {
            float t = Mathf.Clamp01(_stepProgress);
            Vector2 stock = PixelLocalFromWeapon(_mainGripLocal);
            if (t < BoltReach) return Arc(stock, Knob(0f), t / BoltReach);
            if (t < BoltLeave) return Knob(StrokeOf(t));
            return Arc(Knob(1f), stock, (t - BoltLeave) / (1f - BoltLeave));
        }

        /// <summary>
        /// Only a bolt gun takes the main hand off the stock, and only in Bolt, ToHandle, Rack or
        /// the Back that follows Rack. Magazine guns work their handle with the off hand through
        /// Hand.
        /// </summary>
        bool MainWorks => mainGrip != null && boltAction
            && (_step == Step.Bolt || _step == Step.ToHandle || _step == Step.Rack || (_step == Step.Back && _boltBack));

        /// <summary>
        /// ToHandle arcs from the stock to the resting knob, Rack rides the knob through the whole
        /// stroke, and Back arcs from the stroke's end back to the stock.
        /// </summary>
        Vector2 MainHand()
        {
            float t = Mathf.Clamp01(_stepProgress);
            Vector2 stock = PixelLocalFromWeapon(_mainGripLocal);
            switch (_step)
            {
                case Step.ToHandle: return Arc(stock, Knob(0f), t);
                case Step.Rack: return Knob(t);
                case Step.Back: return Arc(Knob(1f), stock, t);
                default: return BoltHand();
            }
        }

        /// <summary>
        /// While the main hand works the bolt, the off hand stays on the foregrip, except in
        /// ToHandle: after Seat it arcs there from wherever it left the magazine.
        /// </summary>
        void PoseHands()
        {
            bool mainWorks = MainWorks;
            if (mainWorks) mainGrip.position = _art.TransformPoint(MainHand());
            else if (mainGrip != null) mainGrip.localPosition = _mainGripLocal;
            if (offGrip == null) return;
            if (!mainWorks)
            {
                offGrip.position = _art.TransformPoint(Hand());
                return;
            }
            if (_step == Step.ToHandle)
            {
                offGrip.position = _art.TransformPoint(Arc(_handFrom, PixelLocalFromWeapon(ForegripLocal), Mathf.Clamp01(_stepProgress)));
                return;
            }
            offGrip.localPosition = ForegripLocal;
        }

        /// <summary>
        /// Puts both grips back at the local positions captured in Awake; the foregrip goes through
        /// ForegripLocal so the current flip still applies.
        /// </summary>
        void RestHands()
        {
            if (offGrip != null) offGrip.localPosition = ForegripLocal;
            if (mainGrip != null) mainGrip.localPosition = _mainGripLocal;
        }

        /// <summary>
        /// Each event fires when the stroke crosses its point between last frame's progress and
        /// this frame's, so it happens exactly once at any frame rate. Replicas pass `heard` false,
        /// which skips the sounds but still throws the case and kicks the gun.
        /// </summary>
        void BoltMoments(float from, float to, bool heard)
        {
            if (!boltAction || (_step != Step.Bolt && _step != Step.Rack)) return;
            float a = StrokeOf(from);
            float b = StrokeOf(to);
            // Only in Bolt does the stroke start below zero. The jump from a <= 0 to b > 0 marks
            // the hand landing on the knob; for Rack, the sound comes from ToHandle's Finish
            // instead.
            if (heard && _step == Step.Bolt && a <= 0f && b > 0f) ReloadSound("HandleBack", null);
            if (a < StrokeOut && b >= StrokeOut && _spentIn)
            {
                ThrowCase();
                // Throwing the case out lifts the muzzle a little, 6 degrees a second toward Up.
                _climbVelocity += Up * 6f;
            }
            if (heard && a < StrokeHome && b >= StrokeHome) ReloadSound("HandleForward", handleSound);
        }

        /// <summary>
        /// The stalk's sprite pivots on its left edge and is one pixel long, so an x scale equal to
        /// the stem length in pixels stretches it from root to knob. It is kept at least half a
        /// pixel long so it never vanishes.
        /// </summary>
        void PoseBolt()
        {
            if (_knob == null || _stalk == null) return;
            bool shown = weaponSprite != null && weaponSprite.enabled;
            _knob.enabled = _stalk.enabled = shown;
            if (!shown) return;
            float s = StrokeNow;
            Vector2 knob = Knob(s);
            Vector2 root = KnobRoot(s);
            _knob.transform.localPosition = knob;
            Vector2 stem = knob - root;
            Transform stalk = _stalk.transform;
            stalk.localPosition = root;
            stalk.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(stem.y, stem.x) * Mathf.Rad2Deg);
            stalk.localScale = new Vector3(Mathf.Max(0.5f, stem.magnitude * PixelsPerUnit), 1f, 1f);
        }

        // ------------------------------------------------ a muzzle-loader: powder, ball, rod

        public bool Burst => _burst;

        public bool Fusing => _fuseLeft >= 0f;

        /// <summary>
        /// A muzzle-loader is full once rammed and primed. A magazine gun also needs a full
        /// magazine with a round in the chamber, so a reload that ends in Rack leaves magazineSize
        /// - 1 rounds and another reload is still allowed.
        /// </summary>
        bool Full => muzzleLoader ? _magazineIn && _chambered : _magazineIn && _rounds >= magazineSize && _chambered;

        /// <summary>
        /// ReloadMath.First picks the opening stage from the current ammo. The cast relies on
        /// Step's order matching ReloadMath's numbering.
        /// </summary>
        Step FirstStep => (Step)ReloadMath.First(Ammo);

        ReloadMath.Ammo Ammo => new ReloadMath.Ammo
        {
            Rounds = _rounds, Chambered = _chambered, MagazineIn = _magazineIn,
            Muzzle = muzzleLoader, BoltAction = boltAction
        };

        /// <summary>
        /// While reloading, the cant target is reloadCant, but only a third of it for priming, the
        /// match and the final Back on a muzzle-loader: 18 × 0.3 = 5.4 degrees by default. With no
        /// reload it is zero.
        /// </summary>
        float CantTarget
        {
            get
            {
                if (!IsReloading) return 0f;
                if (muzzleLoader && (_step == Step.Prime || _step == Step.Match || _step == Step.Back)) return reloadCant * 0.3f;
                return reloadCant;
            }
        }

        static bool IsMuzzleStep(Step step) => step >= Step.Powder && step <= Step.Match;

        /// <summary>
        /// A fresh muzzle-loader starts charged and primed. `_rounds` is 0 because the single
        /// charge lives in `_magazineIn` and `_chambered`. This runs only when RestoreAmmo has not
        /// already set them.
        /// </summary>
        void MuzzleAwake()
        {
            if (!muzzleLoader) return;
            if (!_restoredAmmo)
            {
                _rounds = 0;
                _magazineIn = true;
                _chambered = true;
            }
            if (Core.Headless.Active) return;
            // The rod stays hidden until PoseRod shows it during the ramming strokes.
            var go = new GameObject("Rod");
            go.transform.SetParent(_art, false);
            _rod = go.AddComponent<SpriteRenderer>();
            _rod.sprite = RodSprite;
            _rod.color = new Color(0.55f, 0.38f, 0.24f);
            _rod.enabled = false;
            if (weaponSprite != null)
            {
                _rod.sharedMaterial = weaponSprite.sharedMaterial;
                _rod.sortingLayerID = weaponSprite.sortingLayerID;
            }
        }

        /// <summary>
        /// Builds a new 1x1 white texture each time it is read. The sprite pivots on its left edge,
        /// so scaling x stretches it from one end.
        /// </summary>
        Sprite RodSprite
        {
            get
            {
                var tex = new Texture2D(1, 1) { filterMode = FilterMode.Point };
                tex.SetPixel(0, 0, Color.white);
                tex.Apply();
                return Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0f, 0.5f), PixelsPerUnit);
            }
        }

        /// <summary>
        /// The muzzle-loader's trigger. The pull counts as taken, so Single won't light it twice;
        /// an unprimed gun clicks dry. Otherwise a fuse is lit with a random length between the two
        /// fuse values, in whichever order they are set, and StepFuse fires when it runs out.
        /// </summary>
        void Touch()
        {
            _shotThisPull = true;
            if (_burst) return;
            if (!_chambered)
            {
                DryFire();
                return;
            }
            _fuseLeft = Random.Range(Mathf.Min(fuse.x, fuse.y), Mathf.Max(fuse.x, fuse.y));
            FirearmNet.Hand(this, "Fuse");
            ReloadSound("Fuse", null);
        }

        /// <summary>
        /// The burning match is dropped without a shot if the holder is gone or the gun is put
        /// away.
        /// </summary>
        void StepFuse(float dt)
        {
            if (_fuseLeft < 0f) return;
            if (player == null || !IsDrawn)
            {
                _fuseLeft = -1f;
                return;
            }
            _fuseLeft -= dt;
            if (_fuseLeft > 0f) return;
            _fuseLeft = -1f;
            // With `_nextShot` at zero, Fire sees more than a gap since the last due time, so the
            // fused shot never counts as part of a run.
            _nextShot = 0f;
            Fire();
        }

        /// <summary>
        /// Re-applied every frame of a muzzle-loader reload. With loadingSpeed 0.35 the effect is
        /// -(1 - 0.35) × 100 = -65.
        /// </summary>
        void SlowWhileLoading()
        {
            if (muzzleLoader && IsReloading && playerStats != null && loadingSpeed < 1f)
                playerStats.AddEffect(Core.Enums.EffectType.MovementSpeedMultiplier, -(1f - loadingSpeed) * 100f, 0f, 0f, default(EntityId));
        }

        /// <summary>
        /// Turns the bore by a uniform random angle within plus or minus spreadDegrees.
        /// </summary>
        Vector2 Spread(Vector2 barrel)
        {
            if (spreadDegrees <= 0f) return barrel;
            return Quaternion.Euler(0f, 0f, Random.Range(-spreadDegrees, spreadDegrees)) * barrel;
        }

        /// <summary>
        /// A discharged or burst muzzle-loader has neither ball nor priming left.
        /// </summary>
        void Spent()
        {
            _chambered = false;
            _magazineIn = false;
            _rounds = 0;
        }

        /// <summary>
        /// Chains Powder, Ball, Ram, Prime and Match, then Back. Ramming seats the charge and
        /// nudges the gun back; priming makes it fireable. The rod is hidden after every muzzle
        /// step.
        /// </summary>
        void FinishMuzzle(Step step)
        {
            switch (step)
            {
                case Step.Powder:
                    ReloadSound("Ball", null);
                    Begin(Step.Ball);
                    break;
                case Step.Ball:
                    Begin(Step.Ram);
                    break;
                case Step.Ram:
                    _magazineIn = true;
                    _recoilVelocity -= 0.4f;
                    ReloadSound("Prime", null);
                    Begin(Step.Prime);
                    break;
                case Step.Prime:
                    _chambered = true;
                    ReloadSound("Match", null);
                    Begin(Step.Match);
                    break;
                case Step.Match:
                    Begin(Step.Back);
                    break;
            }
            if (_rod != null) _rod.enabled = false;
        }

        Vector2 BeltLocal => PouchLocal;

        /// <summary>
        /// The muzzle pixel raised by 0.04 units, mirrored with the flip so the offset stays on the
        /// same side of the bore whichever way up the art is.
        /// </summary>
        Vector2 MuzzleLocal => PixelLocal(muzzlePixel) + Vector2.up * (0.04f * _flip);

        /// <summary>
        /// Where the hand ends each muzzle step, in art space. Match ends a little behind and
        /// beside the touch hole; any other step returns to the foregrip.
        /// </summary>
        Vector2 MuzzleEnd(Step step)
        {
            switch (step)
            {
                case Step.Powder:
                case Step.Ball:
                    return MuzzleLocal;
                case Step.Ram:
                    return PixelLocal(rodPixel);
                case Step.Prime:
                    return PixelLocal(touchHolePixel);
                case Step.Match:
                    return PixelLocal(touchHolePixel) + new Vector2(-0.1f, 0.08f * _flip);
                default:
                    return PixelLocalFromWeapon(ForegripLocal);
            }
        }

        /// <summary>
        /// For powder, ball and priming, the hand goes to the belt over the first 30%, to the end
        /// point by 60%, then shakes about 0.012 units while pouring.
        /// </summary>
        Vector2 MuzzleHand()
        {
            float t = Mathf.Clamp01(_stepProgress);
            switch (_step)
            {
                case Step.Powder:
                case Step.Ball:
                case Step.Prime:
                {
                    Vector2 end = MuzzleEnd(_step);
                    if (t < 0.3f) return Arc(_handFrom, BeltLocal, t / 0.3f);
                    if (t < 0.6f) return Arc(BeltLocal, end, (t - 0.3f) / 0.3f);
                    float shake = Mathf.Sin((t - 0.6f) * 40f) * 0.012f;
                    return end + new Vector2(shake, 0f);
                }
                // Ramming: to the rod by 15%, to the mouth by 25%, then |sin| over 0..4π gives
                // four strokes between 0.15 and 1 of ramDepth, and from 85% back to the rod.
                case Step.Ram:
                {
                    Vector2 rod = PixelLocal(rodPixel);
                    Vector2 mouth = MuzzleLocal;
                    if (t < 0.15f) return Arc(_handFrom, rod, t / 0.15f);
                    if (t < 0.25f) return Arc(rod, mouth + Vector2.right * ramDepth, (t - 0.15f) / 0.1f);
                    if (t < 0.85f)
                    {
                        float stroke = Mathf.Abs(Mathf.Sin((t - 0.25f) / 0.6f * 4f * Mathf.PI));
                        return mouth + Vector2.right * (ramDepth * (0.15f + 0.85f * stroke));
                    }
                    return Arc(mouth + Vector2.right * (ramDepth * 0.15f), rod, (t - 0.85f) / 0.15f);
                }
                // The match hand goes to the belt by 40%, waits there until 60%, then carries the
                // match to the touch hole.
                case Step.Match:
                {
                    Vector2 end = MuzzleEnd(Step.Match);
                    if (t < 0.4f) return Arc(_handFrom, BeltLocal, t / 0.4f);
                    if (t < 0.6f) return BeltLocal;
                    return Arc(BeltLocal, end, (t - 0.6f) / 0.4f);
                }
                default:
                    return PixelLocalFromWeapon(ForegripLocal);
            }
        }

        /// <summary>
        /// An eased lerp that sags downward, by at most 0.03 units at the midpoint, so hands travel
        /// in a shallow arc.
        /// </summary>
        static Vector2 Arc(Vector2 from, Vector2 to, float t)
        {
            t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));
            return Vector2.Lerp(from, to, t) + Vector2.down * (Mathf.Sin(t * Mathf.PI) * 0.03f);
        }

        /// <summary>
        /// Shown only between 15% and 85% of Ram, while the hand is at the mouth. The rod is laid
        /// from the hand to 0.2 units short of the muzzle pixel, stretched by its length in pixels
        /// and drawn one order behind the gun.
        /// </summary>
        void PoseRod()
        {
            if (_rod == null) return;
            bool shown = muzzleLoader && _step == Step.Ram && _stepProgress > 0.15f && _stepProgress < 0.85f;
            _rod.enabled = shown;
            if (!shown) return;
            Vector2 hand = Hand();
            Vector2 along = PixelLocal(muzzlePixel) - Vector2.right * 0.2f - hand;
            float length = along.magnitude;
            Transform rod = _rod.transform;
            rod.localPosition = new Vector3(hand.x, hand.y, 0f);
            rod.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg);
            rod.localScale = new Vector3(length * PixelsPerUnit, 1f, 1f);
            _rod.sortingOrder = weaponSprite != null ? weaponSprite.sortingOrder - 1 : 0;
        }

        // ------------------------------------------------ online

        public Player.Character Holder => player;

        /// <summary>
        /// The server's shot sequence as this instance last knew it.
        /// </summary>
        public uint ConfirmedShots => _serverShots;

        internal uint ServerToken => _serverToken;

        /// <summary>
        /// True on a client for a gun held by someone else in their active hand: the replica driven
        /// by Apply and StepReplica.
        /// </summary>
        public bool NetworkPlayback => Net.Authority.IsClient && !Net.Authority.IsOwner(player) && ActiveHand;

        /// <summary>True on the server while a remote hand drives this gun.</summary>
        public bool ClientRun => Net.Authority.Online && Net.Authority.Decides && player != null
            && player.Driver is Net.Bodies.FollowDriver;

        /// <summary>
        /// True on a client for its own gun: shots are predicted and actions reported through
        /// FirearmNet.Did.
        /// </summary>
        public bool Predicting => Net.Authority.IsClient && Net.Authority.IsOwner(player);

        /// <summary>
        /// Doubles the body id and adds one for the off hand, so each hand of each body gets a
        /// distinct seed for Wander: body 7 gives 14 for the main hand and 15 for the off hand.
        /// </summary>
        uint HandSeed => Net.Npcs.NpcNet.IdOfAny(player) * 2u + (InOffHand ? 1u : 0u);

        /// <summary>
        /// Does upkeep that must happen even when StepAttack doesn't run. If the gun is not live in
        /// its holder's active hand, or `conscious` is true (the holder is staggered and this
        /// instance drives the gun itself), it drops the trigger, cancels any reload and silences
        /// everything. A replica stops its run sound once no shot has been confirmed for 0.4
        /// unscaled seconds. It always flushes FirearmNet's queue for this gun.
        /// </summary>
        public void Maintain(float dt)
        {
            bool conscious = player != null && player.IsStaggered && !NetworkPlayback && !ClientRun;
            if (!isActiveAndEnabled || Stowed || !ActiveHand || player == null || !player.IsAlive || conscious)
            {
                _triggerHeld = false;
                CancelReload();
                EndRun(true);
                _sounds?.Cease(transform.position);
                _sounds?.Tick(dt);
                if (_flash != null) _flash.enabled = false;
                if (_light != null) _light.enabled = false;
            }
            else if (NetworkPlayback && UnityEngine.Time.unscaledTime - _lastNetworkShot > 0.4f)
            {
                _sounds?.Cease(transform.position);
                _sounds?.Tick(dt);
            }
            if (Net.Authority.Online && Net.Authority.Decides) NetworkStep();
            FirearmNet.Flush(this);
        }

        public void KeepHands()
        {
            if (Net.Authority.Online && Net.Authority.Decides && hands != null && !hands.Posed
                && player != null && player.IsAlive && isActiveAndEnabled && !Stowed && ActiveHand)
            {
                hands.Posed = true;
            }
        }

        /// <summary>True while the hand this gun is in is the one holding it.</summary>
        public bool ActiveHand
        {
            get
            {
                if (player == null) return false;
                var inv = CharacterInventory.Of(player);
                // The ternary binds looser than `??`, so only the main hand falls back to
                // ProceduralWeapon.Wielded when the inventory or its held item is missing; the off
                // hand has no fallback.
                var wielded = InOffHand ? inv?.OffHandHeld?.Weapon : inv?.CurrentWeaponHeld?.Weapon ?? ProceduralWeapon.Wielded(player);
                return wielded == this;
            }
        }

        /// <summary>
        /// A fresh snapshot of the round on each read. The height is whatever ReadHoldHeight last
        /// stored; Shrapnel takes one and alters it.
        /// </summary>
        public Bullet.Shot RoundSettings => new Bullet.Shot
        {
            height = _holdHeight, glance = glanceChance, speed = muzzleSpeed,
            gravity = bulletGravity, drag = bulletDrag, damage = damage,
            poise = poiseDamage, pierce = armourPierce, lifetime = bulletLifetime,
            pastGuards = pastGuards, through = through, keeps = keeps, woodDepth = woodDepth,
            tracerLength = tracerLength, tracerWidth = tracerWidth,
            tracerHead = tracerHead, tracerTail = tracerTail, look = _look, own = _own
        };

        /// <summary>Where a round described by <paramref name="flight"/> starts: the drawn muzzle, or
        /// the flight's own start where the gun is not drawn.</summary>
        public Vector2 MuzzleFor(GunFlight flight)
        {
            // When the gun isn't drawn, the round starts at the flight's ground point raised by
            // its height.
            if (!IsDrawn || weaponSprite == null) return flight.Ground + Vector2.up * flight.Height;
            return ArmGuns.Muzzle(player, Pixel(muzzlePixel));
        }

        /// <summary>
        /// The server gives the gun a token on its first capture. Rounds are clamped to 0..4096 to
        /// fit the ushort, and the springs go along so replicas kick the same way.
        /// </summary>
        public GunState Capture()
        {
            if (_serverToken == 0 && Net.Authority.Decides) _serverToken = FirearmNet.Token();
            var body = Net.Npcs.NpcNet.IdOfAny(player);
            return new GunState
            {
                Body = body, Token = _serverToken, Sequence = _serverShots,
                Handled = FirearmNet.HandledFor(body, InOffHand), Off = InOffHand,
                Rounds = (ushort)Mathf.Clamp(_rounds, 0, 4096), Chambered = _chambered,
                Magazine = _magazineIn, Single = mode == FireMode.Single, Trigger = _triggerHeld,
                Drawn = IsDrawn, Step = (byte)_step, Progress = Mathf.Clamp01(_stepProgress),
                Climb = _climb, ClimbVelocity = _climbVelocity,
                Recoil = _recoil, RecoilVelocity = _recoilVelocity
            };
        }

        /// <summary>
        /// On the server, a client's reload whose time is up is completed even if no round arrives
        /// to close it, and state is synced at most every 0.1 unscaled seconds. Clients instead
        /// pull the newest state and track its revision.
        /// </summary>
        void NetworkStep()
        {
            if (!Net.Authority.Online || !ActiveHand) return;
            if (Net.Authority.Decides)
            {
                if (_reloadOpen && ClientRun
                    && ReloadEnded(ReplicationRuntime.ServerTickNow, 0f)) CompleteReload();
                if (UnityEngine.Time.unscaledTime >= _nextSync)
                {
                    _nextSync = UnityEngine.Time.unscaledTime + 0.1f;
                    FirearmNet.Sync(this);
                }
            }
            else FirearmNet.Apply(this, Net.Npcs.NpcNet.IdOfAny(player), InOffHand, ref _netRevision);
        }

        internal void MarkApplied(uint revision) => _netRevision = revision;

        /// <summary>
        /// The owning client goes to ApplyOwn. For others, an older sequence on the same token is
        /// ignored. Casting the uint difference to int survives wraparound: sequence 2 after
        /// 4294967295 gives 3, not a negative.
        /// </summary>
        public void Apply(GunState s)
        {
            if (!Net.Authority.IsClient) return;
            if (Net.Authority.IsOwner(player))
            {
                ApplyOwn(s);
                return;
            }
            if (s.Token == _serverToken && (int)(s.Sequence - _serverShots) < 0) return;

            _shots.Saw(s.Token, s.Sequence);
            _serverToken = s.Token;
            _serverShots = s.Sequence;
            // The rounds are clamped to this gun's magazine, with at least 1 allowed.
            _rounds = Mathf.Clamp(s.Rounds, 0, Mathf.Max(1, magazineSize));
            _chambered = s.Chambered;
            _magazineIn = s.Magazine;
            _climb = s.Climb;
            _climbVelocity = s.ClimbVelocity;
            _recoil = s.Recoil;
            _recoilVelocity = s.RecoilVelocity;
            var step = (Step)s.Step;
            // When the step changes, the hand's start is taken from where the old step had got to,
            // or from the foregrip when idle, so the drawn hand carries on from where it was.
            if (step != _step) _handFrom = _step == Step.None ? PixelLocalFromWeapon(ForegripLocal) : HandLocal(_step, Mathf.Clamp01(_stepProgress));
            if (step != _step) _boltBack = boltAction && step == Step.Back && _step == Step.Rack;
            // Dropping to no step puts the grips back at once, since the replica never runs
            // Finish.
            if (step == Step.None && _step != Step.None) RestHands();
            _step = step;
            _stepProgress = s.Progress;
            mode = s.Single ? FireMode.Single : FireMode.Automatic;
            _triggerHeld = s.Trigger;
            PoseMagazine();

        }

        /// <summary>
        /// The owner always answers FirearmNet and takes a newer sequence. It adopts the server's
        /// ammo only when neither side is mid-step and FirearmNet.Settled passes; otherwise it
        /// keeps its own predicted counts.
        /// </summary>
        void ApplyOwn(GunState s)
        {
            FirearmNet.Answered(this, s.Handled);
            if (!Adopt(s.Token)) return;
            if (RoundBook.Newer(s.Sequence, _serverShots)) _serverShots = s.Sequence;
            if (_step != Step.None || (Step)s.Step != Step.None || !FirearmNet.Settled(this, SettlePatience)) return;
            _rounds = Mathf.Clamp(s.Rounds, 0, Mathf.Max(1, magazineSize));
            _chambered = s.Chambered;
            _magazineIn = s.Magazine;
            mode = s.Single ? FireMode.Single : FireMode.Automatic;
            PoseMagazine();
        }

        /// <returns>Whether this gun takes the server's token - false where another gun of the body already has it.</returns>
        bool Adopt(uint token)
        {
            // The token it already has is always accepted.
            if (token == _serverToken) return true;
            // A token this gun gave up is refused, so two guns on one body can't hand a token back
            // and forth.
            if (token == _formerToken && _formerToken != 0u) return false;
            if (player != null)
            {
                // Every Firearm under the body is checked, inactive ones included; if another
                // already holds the token, this gun refuses it.
                foreach (var gun in player.GetComponentsInChildren<Firearm>(true))
                    if (gun != this && gun._serverToken == token) return false;
            }
            // The old token is kept as `_formerToken` before the swap.
            if (_serverToken != 0u) _formerToken = _serverToken;
            _serverToken = token;
            return true;
        }

        /// <summary>A round the server reports: applied, and shown and heard where the local hand did
        /// not already predict it. Returns false where the report is stale.</summary>
        public bool Confirm(GunState s, bool audible, out bool predicted)
        {
            predicted = false;
            // Stale or repeated reports stop here, before any state or effect is applied.
            if (!_shots.Fresh(s.Token, s.Sequence)) return false;
            bool own = Net.Authority.IsOwner(player);
            // For the owner, FirearmNet says whether this round was already predicted locally, by
            // its handled id.
            if (own) predicted = FirearmNet.Confirmed(this, s.Handled);
            // The state goes in first, so mode and ammo are current when the shot's effects are
            // chosen below.
            Apply(s);
            if (audible && ActiveHand)
            {
            // An owner's predicted round was already shown and heard in Fire, so only unpredicted
            // rounds are played here.
            bool owned = own && predicted;
            if (!owned && player != null && player.IsAlive)
            {
                // A confirmed round continues the run sound only if another came within 0.4
                // unscaled seconds and the run is still playing.
                bool running = _sounds != null && _sounds.Running
                    && UnityEngine.Time.unscaledTime - _lastNetworkShot < 0.4f;
                _lastNetworkShot = UnityEngine.Time.unscaledTime;
                _hot = Mathf.Min(mostSmoke, _hot + smokePerRound);
                _handle = 1f;
                Flash(Pixel(muzzlePixel));
                // Self-loaders throw a case at once; a bolt gun marks the case as still in, so its
                // stroke throws it.
                if (!Core.Headless.Active && !muzzleLoader && !boltAction && ejectsCases) Eject();
                if (Heated != null) Heated.Shot();
                if (boltAction) _spentIn = true;
                if (blast > 0f) Blast(Pixel(muzzlePixel));
                if (!Own("shot"))
                {
                    if (_sounds == null || !_sounds.Ready) PlaySound(shotSound);
                    else if (mode == FireMode.Single) _sounds.Single(transform.position);
                    else if (running) _sounds.Round();
                    else _sounds.Burst(transform.position, transform, roundsPerMinute);
                }
            }
            }
            return true;
        }

        /// <summary>
        /// Ignored if the owner has reloaded since the jammed action; otherwise the chamber is
        /// cleared and the run stopped, as in Jam.
        /// </summary>
        public void Jammed(uint handled)
        {
            if (FirearmNet.ReloadedSince(this, handled)) return;
            _chambered = false;
            _triggerHeld = false;
            _runOn = false;
            _sounds?.Quiet();
            _sounds?.Jam(transform.position);
        }

        /// <summary>
        /// A replica only animates. Springs, flips and step progress run at the local pace but
        /// never call Finish, because the step itself comes from Apply; progress stops at 1 and
        /// BoltMoments makes no sound.
        /// </summary>
        void StepReplica(float dt)
        {
            _sounds?.Tick(dt);
            if (UnityEngine.Time.unscaledTime - _lastNetworkShot > 0.4f) _sounds?.Cease(transform.position);
            TurnOver(dt);
            Core.Spring.Step(ref _recoil, ref _recoilVelocity, 0f, recoilStiffness, recoilDamping, dt);
            Core.Spring.Step(ref _climb, ref _climbVelocity, 0f, climbStiffness, climbDamping, dt);
            Core.Spring.Step(ref _cant, ref _cantVelocity, CantTarget, 60f, 0.8f, dt);
            if (_step != Step.None)
            {
                float from = _stepProgress;
                _stepProgress = Mathf.Min(1f, _stepProgress + dt * Mathf.Max(0.1f, reloadSpeed) / Duration(_step));
                BoltMoments(from, _stepProgress, false);
                PoseMagazine();
                PoseHands();
                PoseRod();
            }
            PoseBolt();
            StepFlash(dt);
            StepBarrelSmoke(dt);
        }

        /// <summary>
        /// Plays a hand event another player's gun sent. The gun's own recording comes first, then
        /// the sound set, then the fallback clip. Free also drops the old magazine's sprite, and
        /// reload pieces stay silent when OwnReload holds.
        /// </summary>
        public void PlayNetworkHand(string piece)
        {
            if (piece == "Selector")
            {
                if (Own("selector")) return;
                if (_sounds != null && _sounds.Ready) { _sounds.Selector(transform.position, transform); return; }
                PlaySound(selectorSound);
                return;
            }
            if (piece == "Dry")
            {
                if (Own("dry")) return;
                if (_sounds != null && _sounds.Dry(transform.position)) return;
                PlaySound(drySound);
                return;
            }
            if (piece == "Jam") { _sounds?.Quiet(); _sounds?.Jam(transform.position); return; }
            if (piece == "Burst") { ShowBurst(); return; }
            if (piece == "Cease") { _sounds?.Cease(transform.position); return; }
            if (piece == "Free") { DropMagazine(false); if (OwnReload) return; if (_sounds != null) _sounds.Reload(piece, transform.position); return; }
            var clip = piece == "Unlatch" ? magazineOutSound : piece == "Click" ? magazineInSound
                : piece == "HandleForward" ? handleSound : null;
            if (Own(PieceSlot(piece)) || OwnReload) return;
            if (_sounds != null && _sounds.Reload(piece, transform.position)) return;
            PlaySound(clip);
        }

        /// <summary>
        /// The server's entry point for a client's action. The action's tick may not be after now,
        /// nor earlier than now minus min(one-way delay, 0.08) plus ReloadSlack seconds, itself
        /// capped at 0.25. At 60 Hz with a 100 ms round trip: 0.05 + 0.1 = 0.15 s, so no earlier
        /// than 9 ticks back.
        /// </summary>
        internal void Took(in GunAction action, uint n, uint token, Net.PlayerSlot who, double received)
        {
            if (!ClientRun) return;
            double now = ReplicationRuntime.ServerTickNow;
            float hz = Mathf.Max(1f, (float)ReplicationRuntime.TickHz);
            // Half the round trip, in seconds; with no reading it is 0.25, which the 0.08 cap
            // below then limits.
            float oneWay = who != null && who.RttMs > 0f ? who.RttMs / 2000f : 0.25f;
            double tick = System.Math.Max(now - Mathf.Min(0.25f, Mathf.Min(oneWay, 0.08f) + ReloadSlack) * hz, System.Math.Min(now, action.Tick));
            switch (action.Kind)
            {
                case GunDid.Round:
                    TookRound(in action, n, token, tick, now, hz, received);
                    return;
                case GunDid.Reload:
                    TookReload(tick, now, hz);
                    return;
                case GunDid.Cancel:
                    TookCancel(action.Step, tick, hz);
                    return;
                case GunDid.Select:
                    TookSelect(action.Single);
                    return;
                case GunDid.Dry:
                    TookDry();
                    return;
                case GunDid.Release:
                    TookRelease();
                    return;
            }
        }

        /// <summary>
        /// A token of zero is accepted as well as the current one. A round during an open reload
        /// closes it if its time is up; otherwise the round is refused. An owed bolt is finished
        /// without animation, since the client has already worked it.
        /// </summary>
        void TookRound(in GunAction action, uint n, uint token, double tick, double now, float hz, double received)
        {
            bool allowed = (token == 0u || token == _serverToken)
                && player.IsAlive && isActiveAndEnabled && !Stowed && ActiveHand
                && (IsDrawn || WantsHands);
            if (allowed && _reloadOpen)
            {
                if (ReloadEnded(tick, ReloadSlack)) CompleteReload();
                else allowed = false;
            }
            if (allowed && _boltOwed) EndBolt();
            GunFlight flight = action.Flight;
            // Plausible may rewrite the flight, so it runs last, after the cheaper checks.
            allowed = allowed && !IsReloading && _chambered
                && _gate.Allow(received, tick / hz, mode == FireMode.Automatic ? roundsPerMinute : singleRate)
                && Plausible(ref flight, tick);
            if (!allowed)
            {
                FirearmNet.RoundsRefused++;
                return;
            }
            // The jam and burst rolls are made here on the server for a client's round. The client
            // never rolls its own.
            if (Random.value < jamChance)
            {
                Jam();
                return;
            }
            if (muzzleLoader && Random.value < burstChance)
            {
                BurstBarrel();
                return;
            }
            // From here the round counts: the sequence advances and the bullet is launched.
            KeepDrawn();
            _serverShots++;
            float gap = 60f / Mathf.Max(1f, mode == FireMode.Automatic ? roundsPerMinute : singleRate);
            // Counts as running only on Automatic with a run on and the last due time no more than
            // 0.25 s ago.
            bool running = mode == FireMode.Automatic && _runOn && UnityEngine.Time.time <= _nextShot + 0.25f;
            _nextShot = UnityEngine.Time.time + gap;
            // The client's reported lag, limited to 0..MostViewLag for this body.
            double lag = System.Math.Max(0d, System.Math.Min((double)action.Lag, FirearmNet.MostViewLag(player, hz)));
            Bullet bullet = Bullet.Launched(flight, player, RoundSettings, lag);
            // The wander uses HandSeed and the action's number n, the same inputs the predicting
            // client's Fire passes to Wander, so both sides kick alike.
            Discharge(Pixel(muzzlePixel), running, GunState.Wander(HandSeed, n, wanderKick));
            Noise.Make(transform.position, 30f, NoiseKind.Clash, player);
            FirearmNet.Shot(this, bullet);
            // Moves the bullet forward by the seconds between the action's tick and now.
            if (bullet != null) bullet.CatchUp((float)System.Math.Max(0d, (now - tick) / hz), tick);
        }

        /// <summary>
        /// Keeps only the client's direction: speed becomes muzzleSpeed, vertical speed is limited
        /// to ±(0.35 × speed + 1) (±92 at 260), and height to 0..3. The start must lie within
        /// MuzzleReach of the lag-compensated body. When the newest aim point is more than a unit
        /// away, the shot must leave within 100 degrees of it.
        /// </summary>
        bool Plausible(ref GunFlight flight, double tick)
        {
            float speed = Mathf.Max(1f, muzzleSpeed);
            if (flight.Velocity.sqrMagnitude < 0.01f) return false;
            flight.Velocity = flight.Velocity.normalized * speed;
            flight.Vertical = Mathf.Clamp(flight.Vertical, -speed * 0.35f - 1f, speed * 0.35f + 1f);
            flight.Height = Mathf.Clamp(flight.Height, 0f, 3f);
            Vector2 start = flight.Ground + Vector2.up * flight.Height;
            Net.Combat.LagComp.At(player, tick, out Vector2 then);
            if ((start - then).sqrMagnitude > MuzzleReach * MuzzleReach) return false;
            if (player.Driver is Net.Bodies.FollowDriver follow && follow.HasNewest)
            {
                var newest = follow.Newest;
                Vector2 toAim = Net.Bodies.PlayerStates.Read(in newest).AimPoint - start;
                if (toAim.sqrMagnitude > 1f && Vector2.Angle(toAim, flight.Velocity) > 100f) return false;
            }
            return true;
        }

        /// <summary>
        /// An open reload that is due is closed first, and a full gun is ignored. The start ammo
        /// and tick are recorded, then the shown animation is fast-forwarded in 1/60 s steps over
        /// the time since the tick; 6 ticks at 60 Hz means 6 steps.
        /// </summary>
        void TookReload(double tick, double now, float hz)
        {
            if (_reloadOpen)
            {
                if (!ReloadEnded(tick, ReloadSlack)) return;
                CompleteReload();
            }
            if (Full) return;
            if (_step != Step.None) EndShownReload();
            _reloadFrom = Ammo;
            _reloadAt = tick;
            _reloadOpen = true;
            _triggerHeld = false;
            _runOn = false;
            Begin(FirstStep);
            for (float left = (float)((now - tick) / hz); left > 0f && _step != Step.None; left -= 1f / 60f)
                StepReload(Mathf.Min(left, 1f / 60f));
        }

        /// <summary>
        /// Works out the step the server's clock says was reached (with slack) and the step the
        /// client says, and ReloadMath.Earlier chooses between them. ReloadMath.CancelledAt then
        /// sets the ammo; cancelling in Bring or Seat also drops the shown magazine.
        /// </summary>
        void TookCancel(byte said, double tick, float hz)
        {
            if (!_reloadOpen) return;
            byte reached = ReloadMath.StepAt(_reloadFrom, reloadSpeed, (float)((tick - _reloadAt) / hz) + ReloadSlack);
            byte at = ReloadMath.Earlier(_reloadFrom, said, reached);
            Load(ReloadMath.CancelledAt(_reloadFrom, at, magazineSize));
            if ((at == (byte)Step.Bring || at == (byte)Step.Seat) && _step != Step.None) DropMagazine(true);
            _reloadOpen = false;
            if (_step != Step.None) EndShownReload();
        }

        void TookSelect(bool single)
        {
            mode = single ? FireMode.Single : FireMode.Automatic;
            // The selector hand move starts only when no other step is running.
            if (_step == Step.None) Begin(Step.Selector);
            _climbVelocity += Up * 25f;
            if (!Own("selector"))
            {
                if (_sounds != null && _sounds.Ready) _sounds.Selector(transform.position, transform);
                else PlaySound(selectorSound);
            }
            FirearmNet.Hand(this, "Selector");
        }

        void TookDry()
        {
            // Dry clicks are accepted at most once every 0.08 unscaled seconds.
            if (UnityEngine.Time.unscaledTime - _lastDry < 0.08f) return;
            _lastDry = UnityEngine.Time.unscaledTime;
            _triggerHeld = false;
            if (!Own("dry"))
            {
                if (_sounds == null || !_sounds.Dry(transform.position)) PlaySound(drySound);
            }
            FirearmNet.Hand(this, "Dry");
        }

        void TookRelease()
        {
            _runOn = false;
            _sounds?.Cease(transform.position);
            FirearmNet.Hand(this, "Cease");
        }

        /// <summary>
        /// True once the tick reaches the start plus the reload's full length, less the slack, in
        /// ticks. With a 1.5 s reload, 0.1 s slack and 60 Hz, that is 84 ticks after the start.
        /// </summary>
        bool ReloadEnded(double tick, float slack)
        {
            return tick >= _reloadAt + (ReloadMath.Total(_reloadFrom, reloadSpeed) - slack)
                * Mathf.Max(1f, (float)ReplicationRuntime.TickHz);
        }

        /// <summary>
        /// The ammo comes from ReloadMath.Finished on the starting state, not from how far the
        /// shown animation got.
        /// </summary>
        void CompleteReload()
        {
            Load(ReloadMath.Finished(_reloadFrom, magazineSize));
            _reloadOpen = false;
            if (_step != Step.None) EndShownReload();
        }

        void Load(ReloadMath.Ammo ammo)
        {
            _rounds = ammo.Rounds;
            _chambered = ammo.Chambered;
            _magazineIn = ammo.MagazineIn;
        }

        void EndShownReload()
        {
            _step = Step.None;
            SeatMagazine();
            RestHands();
        }

        // ------------------------------------------------ saved state

        public JObject SavedAmmo()
        {
            return new JObject
            {
                ["rounds"] = _rounds,
                ["chamber"] = _chambered,
                ["magazine"] = _magazineIn,
                ["single"] = mode == FireMode.Single,
                ["burst"] = _burst
            };
        }

        /// <summary>
        /// Anything but an object is ignored. Missing keys give 0 rounds, no chambered round,
        /// magazine in, automatic and no burst. Rounds are clamped to the magazine size (1..4096),
        /// and `_restoredAmmo` stops Awake from refilling the gun.
        /// </summary>
        public void RestoreAmmo(JToken token)
        {
            if (!(token is JObject saved)) return;
            _restoredAmmo = true;
            _rounds = Mathf.Clamp(((int?)saved["rounds"]).GetValueOrDefault(), 0, Mathf.Clamp(magazineSize, 1, 4096));
            _chambered = ((bool?)saved["chamber"]).GetValueOrDefault();
            _magazineIn = ((bool?)saved["magazine"]).GetValueOrDefault(true);
            mode = ((bool?)saved["single"]).GetValueOrDefault() ? FireMode.Single : FireMode.Automatic;
            _burst = ((bool?)saved["burst"]).GetValueOrDefault();
            _step = Step.None;
            _triggerHeld = false;
            _reloadOpen = false;
            SeatMagazine();
        }

        // ------------------------------------------------ the gun

        float PeekAngle => rockAngle * 0.55f;

        /// <summary>
        /// The magazine-check steps, which CancelReload ends quietly, hiding the tag without
        /// reporting a cancel.
        /// </summary>
        bool IsCheckStep(Step s) => s == Step.CheckReach || s == Step.Peek || s == Step.Unpeek;

        /// <summary>
        /// Only magazine guns that have a drawn magazine can show their count.
        /// </summary>
        public bool CanCheck => !muzzleLoader && magazine != null;

        public Vector2 MuzzlePoint => Pixel(muzzlePixel);

        GunHeat Heated
        {
            get
            {
                if (!_heatLooked)
                {
                    _heatLooked = true;
                    TryGetComponent(out _heat);
                }
                return _heat;
            }
        }

        bool Overheated => Heated != null && Heated.Locked;

        float Duration(Step step) => ReloadMath.Duration((byte)step, boltAction);

        public int Rounds => _rounds;

        public bool Chambered => _chambered;

        /// <summary>
        /// Every step except Selector and Bolt counts as reloading, the check steps included, so a
        /// check also blocks the trigger.
        /// </summary>
        public bool IsReloading => _step != Step.None && _step != Step.Selector && _step != Step.Bolt;

        /// <summary>
        /// A burst barrel is never loaded, whatever the counts say.
        /// </summary>
        public bool Loaded => _magazineIn && _chambered && !_burst;

        public bool Topped => Full;

        public override bool IsRanged => true;

        public override bool OffHandUnder => false;

        public override bool HandlesSecondary => true;

        /// <summary>
        /// Input is read offline, on the server, or by the owner; replicas take theirs from the
        /// network.
        /// </summary>
        protected override bool ReadsInputThisFrame => !Net.Authority.Online || Net.Authority.Decides || Net.Authority.IsOwner(player);

        /// <summary>
        /// The bolt stroke keeps the hands busy even though IsReloading leaves Bolt out.
        /// </summary>
        protected override bool BusyHands => IsReloading || _step == Step.Bolt;

        protected override float BladeTarget => 0f;

        /// <summary>
        /// The reach is pulled in by 0.08 while reloading, so the gun comes closer to the body.
        /// </summary>
        protected override float ReachTarget => base.ReachTarget - (IsReloading ? 0.08f : 0f);

        /// <summary>
        /// The recoil spring moves the posed weapon back along its bore.
        /// </summary>
        protected override Vector2 PosedPosition => base.PosedPosition - AngleToDirection(BladeAngle) * _recoil;

        /// <summary>
        /// 1 when aiming right, -1 when aiming left; climb and kicks multiply by it so the muzzle
        /// rises whichever way the body faces.
        /// </summary>
        float Up => AimDirection.x >= 0f ? 1f : -1f;

        bool FacingLeft => player != null && player.FacingLeft;

        /// <summary>
        /// The order matters: `_art` must exist before any pixel conversion, the grips are captured
        /// before anything poses them, and `_look` is found before MakeFlash reads it. A new gun
        /// starts with a full magazine and a round chambered unless RestoreAmmo already ran, and a
        /// FirearmMaintenance component is added if missing.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _art = weaponSprite != null ? weaponSprite.transform : transform;
            _artRest = _art.localPosition;
            if (!_restoredAmmo)
            {
                _rounds = magazineSize;
                _chambered = true;
            }
            if (offGrip != null) _foregripLocal = offGrip.localPosition;
            if (mainGrip != null) _mainGripLocal = mainGrip.localPosition;
            TryGetComponent(out _look);
            TryGetComponent(out _own);
            MakeFlash();
            SeatMagazine();
            MuzzleAwake();
            BoltAwake();
            if (!Core.Headless.Active) _sounds = new GunSounds(soundSet);
            if (GetComponent<FirearmMaintenance>() == null) gameObject.AddComponent<FirearmMaintenance>();
        }

        /// <summary>
        /// Drops everything in flight and flushes the network queue. `Tick(1f)` lets the quieted
        /// sounds run on a full second at once.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            CancelReload();
            _triggerHeld = false;
            EndRun(true);
            FirearmNet.Flush(this);
            _sounds?.Quiet();
            _sounds?.Tick(1f);
            if (_light != null) _light.enabled = false;
            if (_flash != null) _flash.enabled = false;
        }

        /// <summary>
        /// On the server, a client-driven gun takes its input from the client's actions instead. A
        /// muzzle-loader reloads only where MountedHands.CanLoad allows, and a trigger press during
        /// a reload is ignored.
        /// </summary>
        protected override void HandleAttackInput(float dt)
        {
            if (ClientRun) return;
            if (player.SecondaryPressed && (!muzzleLoader || MountedHands.CanLoad(player))) BeginReload();
            if (player is PlayerMovement movement && movement.CheckPressed) BeginCheck();
            if (Pressed && !IsReloading)
            {
                _triggerHeld = true;
                _shotThisPull = false;
            }
        }

        protected override void BeginAttack()
        {
            _triggerHeld = Held;
            _shotThisPull = false;
        }

        /// <summary>
        /// The server leaves a client's reload alone here, because it times that reload itself.
        /// </summary>
        protected override void ResetAttackState()
        {
            if (!ClientRun) CancelReload();
            _triggerHeld = false;
        }

        protected override void Interrupt()
        {
            base.Interrupt();
            _triggerHeld = false;
        }

        /// <summary>
        /// The blade offset is set outright to reach the bore's aim plus climb and cant, and its
        /// velocity is zeroed, so the springs alone give the gun its motion.
        /// </summary>
        protected override void StepBlade(float dt)
        {
            float target = BoreAim() + Up * (_climb + _cant);
            _bladeOffset = Mirror * Mathf.DeltaAngle(WeaponAngle, target);
            _bladeVelocity = 0f;
        }

        protected override void StepAttack(float dt)
        {
            // Online, a gun not in the active hand only silences itself and fades its flash.
            if (Net.Authority.Online && !ActiveHand)
            {
                _triggerHeld = false;
                EndRun(true);
                _sounds?.Cease(transform.position);
                _sounds?.Tick(dt);
                StepFlash(dt);
                FirearmNet.Flush(this);
                return;
            }
            NetworkStep();
            // Another player's gun on a client just replays.
            if (Net.Authority.IsClient && !Net.Authority.IsOwner(player))
            {
                StepReplica(dt);
                return;
            }
            bool served = ClientRun;
            // On the server the trigger follows the client's held state. Locally a release drops
            // it, but only a press in HandleAttackInput sets it.
            if (served) _triggerHeld = Held;
            else if (!Held) _triggerHeld = false;
            if (!served) ReadSelector();
            ReadHoldHeight();
            EndRun(false);
            _sounds?.Tick(dt);
            bool ready = player != null && IsDrawn && !player.IsRolling && !player.IsStaggered && !IsReloading;
            // The bolt is worked once the beat has passed, the hands are free, and no match is
            // burning.
            if (ready && _boltOwed && _step == Step.None && !Fusing && UnityEngine.Time.time >= _boltAfter) Begin(Step.Bolt);
            // An overheated gun gives one dry click per pull, from the gun's own recording only.
            if (!served && ready && _triggerHeld && !_shotThisPull && Overheated)
            {
                _shotThisPull = true;
                Own("dry");
            }
            // On Automatic a held trigger keeps firing as `_nextShot` comes due; on Single it
            // fires once until released.
            if (!served && ready && !_boltOwed && _triggerHeld && !Fusing && !Overheated
                && UnityEngine.Time.time >= _nextShot && (mode == FireMode.Automatic || !_shotThisPull))
            {
                if (muzzleLoader) Touch();
                else Fire();
            }
            if (!served) StepFuse(dt);
            if (_triggerHeld || IsReloading) _timeSinceAttack = 0f;
            TurnOver(dt);
            Core.Spring.Step(ref _recoil, ref _recoilVelocity, 0f, recoilStiffness, recoilDamping, dt);
            Core.Spring.Step(ref _climb, ref _climbVelocity, 0f, climbStiffness, climbDamping, dt);
            Core.Spring.Step(ref _cant, ref _cantVelocity, CantTarget, 60f, 0.8f, dt);
            StepReload(dt);
            PoseBolt();
            SlowWhileLoading();
            StepFlash(dt);
            StepBarrelSmoke(dt);
            FirearmNet.Flush(this);
        }

        /// <summary>
        /// Judges whether the automatic run is over. For a client-driven gun on the server: the
        /// mode is not Automatic, or the next round is more than 0.25 s overdue. Locally: the
        /// trigger is up, the mode is not Automatic, or the round is 0.05 s overdue. The owner then
        /// reports a Release, and the server's own gun tells others to Cease.
        /// </summary>
        void EndRun(bool now = false)
        {
            bool served = ClientRun;
            bool over = now || (served
                ? mode != FireMode.Automatic || UnityEngine.Time.time > _nextShot + 0.25f
                : !_triggerHeld || mode != FireMode.Automatic || UnityEngine.Time.time > _nextShot + 0.05f);
            if (!over) return;
            if (_sounds != null && _sounds.Running) _sounds.Cease(transform.position);
            if (!_runOn) return;
            _runOn = false;
            if (Predicting)
            {
                FirearmNet.Did(this, GunDid.Release);
                return;
            }
            if (Net.Authority.Online && Net.Authority.Decides && !served) FirearmNet.Hand(this, "Cease");
        }

        /// <summary>The aim turned so the bore, not the grip, points at the aim point.</summary>
        float BoreAim()
        {
            if (player == null || weaponSprite == null) return _aimAngle;
            Vector2 muzzle = Pixel(muzzlePixel);
            Vector2 bore = AngleToDirection(BladeAngle);
            // The point on the bore line through the muzzle level, along the bore, with the
            // weapon's pivot. Aiming from there points the bore itself, not the grip, at the aim
            // point.
            Vector2 line = muzzle - bore * Vector2.Dot(muzzle - (Vector2)transform.position, bore);
            Vector2 toAim = player.AimPoint - line;
            // Within 0.35 units of the aim the angle would swing wildly, so the plain aim is kept.
            if (toAim.sqrMagnitude < 0.35f * 0.35f) return _aimAngle;
            return _aimAngle + Mathf.DeltaAngle(_aimAngle, Mathf.Atan2(toAim.y, toAim.x) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// The flip changes only when the aim's x passes ±0.15, so aiming nearly straight up or
        /// down keeps the current side. The art's y scale and rest height are mirrored; the
        /// foregrip is moved only when no step is posing it.
        /// </summary>
        void TurnOver(float dt)
        {
            if (_art == transform || !IsDrawn) return;
            float x = AimDirection.x;
            float side = x < -0.15f ? -1f : x > 0.15f ? 1f : _flip;
            if (side == _flip && _art.localScale.y == side) return;
            _flip = side;
            Vector3 scale = _art.localScale;
            _art.localScale = new Vector3(scale.x, Mathf.Abs(scale.y) * side, scale.z);
            _art.localPosition = new Vector3(_artRest.x, _artRest.y * side, _art.localPosition.z);
            if (offGrip != null && _step == Step.None) offGrip.localPosition = ForegripLocal;
        }

        Vector2 ForegripLocal => new Vector2(_foregripLocal.x, _foregripLocal.y * _flip);

        /// <summary>
        /// Flips the mode on the alt key's press, only when drawn and idle. Muzzle-loaders and bolt
        /// guns have no selector.
        /// </summary>
        void ReadSelector()
        {
            if (muzzleLoader || boltAction) return;
            bool alt = player is PlayerMovement movement && movement.AltHeld;
            if (alt && !_altWas && IsDrawn && _step == Step.None)
            {
                mode = mode == FireMode.Automatic ? FireMode.Single : FireMode.Automatic;
                Begin(Step.Selector);
                FirearmNet.Hand(this, "Selector");
                if (Predicting)
                    FirearmNet.Did(this, new GunAction { Kind = GunDid.Select, Single = mode == FireMode.Single });
                _climbVelocity += Up * 25f;
                if (!Own("selector"))
                {
                    if (_sounds != null && _sounds.Ready) _sounds.Selector(transform.position, transform);
                    else PlaySound(selectorSound);
                }
            }
            _altWas = alt;
        }

        /// <summary>
        /// The rolled check in WheelForm comes before everything else. A run continues only if this
        /// pull already fired and the shot comes within one gap of its due time; then `_nextShot`
        /// advances from that due time rather than from now, keeping the cadence. At 711 a minute
        /// the gap is 60/711 ≈ 0.084 s.
        /// </summary>
        void Fire()
        {
            if (WheelForm.Rolled(player)) return;
            float gap = 60f / Mathf.Max(1f, mode == FireMode.Automatic ? roundsPerMinute : singleRate);
            bool running = mode == FireMode.Automatic && _shotThisPull && UnityEngine.Time.time - _nextShot < gap;
            _shotThisPull = true;
            _nextShot = (running ? _nextShot : UnityEngine.Time.time) + gap;
            if (!_chambered)
            {
                DryFire();
                return;
            }
            // Jam and burst rolls are made only where this instance isn't a client; a client's
            // rounds get theirs in TookRound.
            if (!Net.Authority.IsClient && Random.value < jamChance)
            {
                Jam();
                return;
            }
            if (muzzleLoader && !Net.Authority.IsClient && Random.value < burstChance)
            {
                BurstBarrel();
                return;
            }
            Vector2 muzzle = ArmGuns.Muzzle(player, Pixel(muzzlePixel));
            Vector2 bore = AngleToDirection(BladeAngle);
            // Refreshed just before RoundSettings reads the height.
            ReadHoldHeight();
            if (muzzleLoader) bore = Spread(bore);
            Bullet bullet = null;
            float wander;
            // The owner launches a predicted bullet, and its wander comes from the number
            // FirearmNet.Fired returns. Otherwise the shot is counted, a real bullet is fired, and
            // the wander is seeded from token and sequence online, so replicas match it, or is
            // random offline.
            if (Predicting)
            {
                Bullet predicted = Bullet.Predicted(muzzle, bore, player, RoundSettings);
                wander = GunState.Wander(HandSeed, FirearmNet.Fired(this, predicted), wanderKick);
            }
            else
            {
                if (!Net.Authority.IsClient) _serverShots++;
                bullet = Bullet.Fire(muzzle, bore, player, RoundSettings);
                wander = Net.Authority.Online ? GunState.Wander(_serverToken, _serverShots, wanderKick) : Random.Range(-wanderKick, wanderKick);
            }
            Discharge(muzzle, running, wander);
            if (!Net.Authority.IsClient) Noise.Make(transform.position, 30f, NoiseKind.Clash, player);
            FirearmNet.Shot(this, bullet);
        }

        /// <summary>
        /// Dropping the trigger means another press is needed before anything fires. The muzzle
        /// gets a small kick and the click is sent to others and, by the owner, to the server.
        /// </summary>
        void DryFire()
        {
            _triggerHeld = false;
            _climbVelocity += Up * 8f;
            FirearmNet.Hand(this, "Dry");
            if (Predicting) FirearmNet.Did(this, GunDid.Dry);
            if (!Own("dry"))
            {
                if (_sounds == null || !_sounds.Dry(transform.position)) PlaySound(drySound);
            }
        }

        /// <summary>
        /// Syncs at once, so the jam reaches others without waiting for the next 0.1 s sync.
        /// </summary>
        void Jam()
        {
            _chambered = false;
            _triggerHeld = false;
            _runOn = false;
            _climbVelocity += Up * 8f;
            _sounds?.Quiet();
            _sounds?.Jam(transform.position);
            FirearmNet.Hand(this, "Jam");
            FirearmNet.Sync(this);
        }

        /// <summary>
        /// A magazine gun refills the chamber from the magazine. With 1 round left, the shot leaves
        /// it chambered with 0 in the magazine, and the next shot leaves the chamber empty, so the
        /// pull after that clicks dry.
        /// </summary>
        void Discharge(Vector2 muzzle, bool running, float wander)
        {
            LastShotAt = UnityEngine.Time.time;
            ArmGuns.Fired(player);
            if (muzzleLoader) Spent();
            else
            {
                _chambered = _magazineIn && _rounds > 0;
                if (_chambered) _rounds--;
            }
            if (boltAction) Fired();
            _hot = Mathf.Min(mostSmoke, _hot + smokePerRound);
            _recoilVelocity += recoilKick;
            _climbVelocity += Up * climbKick + wander;
            _handle = 1f;
            ShoveBody(AimDirection, shootSway);
            if (player != null) player.AddKnockback(AimDirection * -shootKnockback);
            if (blast > 0f) Blast(muzzle);
            else if (PlayerMovement.Mine(player)) Camera.CameraShaker.Shake(Camera.CameraShaker.Kind.Bump, 0.35f);
            Flash(muzzle);
            if (!Core.Headless.Active && !muzzleLoader && !boltAction && ejectsCases) Eject();
            if (Heated != null) Heated.Shot();
            if (mode == FireMode.Automatic) _runOn = true;
            // Sound: the gun's own recording, else the fallback clip until the set is ready, a
            // single shot off Automatic, the next round of a run already playing, or a new run.
            if (Own("shot")) return;
            if (_sounds == null || !_sounds.Ready)
            {
                PlaySound(shotSound);
                return;
            }
            if (mode != FireMode.Automatic)
            {
                _sounds.Single(transform.position);
                return;
            }
            if (running && _sounds.Running)
            {
                _sounds.Round();
                return;
            }
            _sounds.Burst(transform.position, transform, roundsPerMinute);
        }

        /// <summary>
        /// The smoke is made everywhere; headless builds stop there. The local shooter gets the
        /// full shake, a camera punch and a flinch, while others feel half strength within 9 units
        /// of the muzzle.
        /// </summary>
        void Blast(Vector2 muzzle)
        {
            PowderSmoke.Fire(muzzle, AimDirection, Pixel(touchHolePixel), blast,
                weaponSprite != null ? weaponSprite.sortingLayerID : 0, false);
            if (Core.Headless.Active) return;
            Audio.EarRinging.Blast(muzzle, blast);
            if (PlayerMovement.Mine(player))
            {
                Camera.CameraShaker.Shake(Camera.CameraShaker.Kind.Blast, blast);
                Camera.CameraFeel.Current?.Punch(0.05f * blast);
                World.PostEffects.Flinch(blast);
                return;
            }
            Camera.CameraShaker.ShakeAt(Camera.CameraShaker.Kind.Blast, muzzle, 9f, blast * 0.5f);
        }

        /// <summary>
        /// The face is always burned. One roll then picks the outcome: below burstKills, twice max
        /// health as true damage to the head (60%) or torso; below burstKills + burstMaims, arm
        /// damage × 1.3 and the nearest arm severed; otherwise plain arm damage. With 0.3 and 0.4,
        /// a roll of 0.5 maims.
        /// </summary>
        void BurstBarrel()
        {
            _burst = true;
            _triggerHeld = false;
            Spent();
            FirearmNet.Hand(this, "Burst");
            ShowBurst();
            Noise.Make(transform.position, 30f, NoiseKind.Clash, player);
            Character shooter = player;
            Vector2 back = -AimDirection;
            // The burst happens 35% of the way from the touch hole toward the muzzle.
            Vector2 at = Vector2.Lerp(Pixel(touchHolePixel), Pixel(muzzlePixel), 0.35f);
            Shrapnel(at);
            BlastAround(at, shooter);
            if (shooter != null && shooter.Health != null)
            {
                float roll = Random.value;
                Hurtbox arm = Aiming.Find(shooter, Hurtbox.Region.Arm);
                shooter.Health.Damage(burstBurn, back, Core.Enums.DamageType.Physical, 0f, null,
                    Aiming.Find(shooter, Hurtbox.Region.Head), WoundKind.Burn, null);
                if (roll < burstKills)
                {
                    Hurtbox struck = Aiming.Find(shooter, Random.value < 0.6f ? Hurtbox.Region.Head : Hurtbox.Region.Torso);
                    shooter.Health.Damage(shooter.Health.MaxHealth * 2f, back, Core.Enums.DamageType.True, 200f, null,
                        struck, WoundKind.Cut, null);
                }
                else
                {
                    bool maims = roll < burstKills + burstMaims;
                    shooter.Health.Damage(burstDamage * (maims ? 1.3f : 1f), back, Core.Enums.DamageType.Physical, 60f, null,
                        arm, WoundKind.Cut, null);
                    if (maims) BlowOffHand(shooter, back);
                }
                shooter.GetComponentInChildren<ActiveRagdoll>(true)?.Disarm();
            }
            FirearmNet.Sync(this);
        }

        /// <summary>
        /// Pieces fly at evenly spaced angles, each jittered by up to 0.4 of its slot: 16 pieces
        /// sit 22.5 degrees apart. Each one's speed is 0.35 of muzzleSpeed times 0.6 to 1.2, and
        /// they have no tracer.
        /// </summary>
        void Shrapnel(Vector2 at)
        {
            Bullet.Shot piece = RoundSettings;
            piece.damage = shrapnelDamage;
            piece.poise = shrapnelDamage;
            piece.pierce = 0.15f;
            piece.speed = muzzleSpeed * 0.35f;
            piece.lifetime = 0.25f;
            piece.glance = 0.3f;
            piece.tracerLength = 0f;
            for (int i = 0; i < shrapnel; i++)
            {
                float angle = (i + Random.Range(-0.4f, 0.4f)) / Mathf.Max(1, shrapnel) * Mathf.PI * 2f;
                Bullet.Shot shot = piece;
                shot.speed *= Random.Range(0.6f, 1.2f);
                Bullet.Fire(at, new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)), player, shot);
            }
        }

        void BlastAround(Vector2 at, Character shooter)
        {
            Blasts.Harm(at, shooter, blastReach, blastDamage, 2f, 80f, shooter);
        }

        /// <summary>
        /// Severs whichever severable, unsevered arm part lies nearest the gun, and does nothing if
        /// the body has no Dismemberment.
        /// </summary>
        void BlowOffHand(Character shooter, Vector2 back)
        {
            var dismemberment = shooter.GetComponentInChildren<Dismemberment>(true);
            if (dismemberment == null) return;
            RagdollPart nearest = null;
            float best = float.MaxValue;
            Vector2 gun = transform.position;
            foreach (var part in shooter.GetComponentsInChildren<RagdollPart>(true))
            {
                if (part.kind != RagdollPart.PartKind.Arm || part.IsSevered || !part.canBeSevered) continue;
                float distance = ((Vector2)part.transform.position - gun).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    nearest = part;
                }
            }
            if (nearest != null) dismemberment.Sever(nearest, back + Random.insideUnitCircle * 0.5f);
        }

        /// <summary>
        /// The seen and heard part of a burst, also run by replicas when the Burst hand event
        /// arrives. The smoke is at least 0.7 even on a gun with little blast.
        /// </summary>
        internal void ShowBurst()
        {
            _burst = true;
            Vector2 at = Vector2.Lerp(Pixel(touchHolePixel), Pixel(muzzlePixel), 0.35f);
            PowderSmoke.Fire(at, AimDirection, Pixel(touchHolePixel), Mathf.Max(0.7f, blast),
                weaponSprite != null ? weaponSprite.sortingLayerID : 0, true);
            Flash(at);
            _recoilVelocity += recoilKick * 1.5f;
            if (Core.Headless.Active) return;
            if (!Own("shot"))
            {
                if (_sounds != null && _sounds.Ready) _sounds.Single(transform.position);
                else PlaySound(shotSound);
            }
            Audio.EarRinging.Blast(at, 1f);
            if (PlayerMovement.Mine(player))
            {
                Camera.CameraShaker.Shake(Camera.CameraShaker.Kind.Blast, 2.5f);
                Camera.CameraFeel.Current?.Punch(0.12f);
                World.PostEffects.Flinch(1f);
                return;
            }
            Camera.CameraShaker.ShakeAt(Camera.CameraShaker.Kind.Blast, at, 9f, 1f);
        }

        /// <summary>
        /// Thrown along the aim turned a quarter clockwise, at ejectSpeed ±20%, with a little
        /// forward or back and the shooter's own velocity added. It starts from the port's height
        /// above the hold height.
        /// </summary>
        void Eject()
        {
            Vector2 port = Pixel(portPixel);
            Vector2 aim = AimDirection;
            Vector2 velocity = new Vector2(aim.y, -aim.x) * (ejectSpeed * Random.Range(0.8f, 1.2f)) + aim * Random.Range(-0.3f, 0.4f);
            if (player != null && player.rb != null) velocity += player.rb.linearVelocity;
            float height = port.y - _holdHeight;
            GunBits.Throw(GunBits.CaseSprite(weaponSprite.sprite.pixelsPerUnit), weaponSprite.sharedMaterial, port, height, velocity,
                Random.Range(3.4f, 4.6f), Random.Range(-1400f, 1400f), Random.Range(0f, 360f),
                weaponSprite.sortingLayerID, weaponSprite.sortingOrder + 1, caseLifetime, 0.35f).Clinks = true;
        }

        /// <summary>
        /// Smoke appears only once the trigger is released. It is full while at least 0.8 s of
        /// smoke is owed and thins after that; the smoke object is made on first need.
        /// </summary>
        void StepBarrelSmoke(float dt)
        {
            if (weaponSprite == null || Core.Headless.Active || (_hot <= 0f && _smoke == null)) return;
            if (_smoke == null) _smoke = BarrelSmoke.Make(weaponSprite.sortingLayerID, weaponSprite.sortingOrder + 1);
            float amount = 0f;
            if (!_triggerHeld && _hot > 0f)
            {
                amount = Mathf.Clamp01(_hot / 0.8f);
                _hot -= dt;
            }
            _smoke.Step(Pixel(muzzlePixel), amount, dt);
        }

        /// <summary>
        /// The smoke object is destroyed with the gun.
        /// </summary>
        void OnDestroy()
        {
            if (_smoke != null) Destroy(_smoke.gameObject);
        }

        /// <summary>
        /// The flash is a child of the art, so it mirrors with it. The light hangs from the gun's
        /// root and is moved to the muzzle in world space at each flash.
        /// </summary>
        void MakeFlash()
        {
            if (weaponSprite == null || Core.Headless.Active) return;
            var flash = new GameObject("Muzzle Flash");
            flash.transform.SetParent(_art, false);
            _flash = flash.AddComponent<SpriteRenderer>();
            if (_look != null && _look.glow)
            {
                _flash.sharedMaterial = ShotLook.Unlit;
                _flash.sortingLayerName = "Effects";
            }
            else _flash.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            _flash.enabled = false;

            var light = new GameObject("Muzzle Light");
            light.transform.SetParent(transform, false);
            _light = light.AddComponent<Light2D>();
            _light.lightType = Light2D.LightType.Point;
            _light.color = _look != null ? _look.colour : lightColour;
            _light.pointLightOuterRadius = lightRadius;
            _light.pointLightInnerRadius = lightRadius * 0.1f;
            _light.falloffIntensity = 0.65f;
            _light.shadowsEnabled = false;
            _light.intensity = 0f;
            _light.enabled = false;
            _lightHeight = light.AddComponent<WorldLight.LightHeight>();
            _lightHeight.castShadows = false;
            _lightHeight.size = 0.2f;
        }

        /// <summary>
        /// The flash sits half a pixel past the muzzle and is flipped at random. The light's height
        /// is the muzzle above the ground, at least 0.05, or 0.8 with no holder.
        /// </summary>
        void Flash(Vector2 muzzle)
        {
            if (_flash == null) return;
            float ppu = weaponSprite.sprite.pixelsPerUnit;
            _flash.sprite = _look != null ? GunBits.FlashSprite(ppu, _look.colour, _look.core) : GunBits.FlashSprite(ppu);
            _flash.flipY = Random.value < 0.5f;
            _flash.transform.localPosition = PixelLocal(muzzlePixel) + new Vector2(0.5f / ppu, 0f);
            _flash.transform.localRotation = Quaternion.identity;
            _flash.transform.localScale = Vector3.one * flashScale;
            _flash.enabled = true;
            _flashFrames = 0;
            _light.transform.position = new Vector3(muzzle.x, muzzle.y, transform.position.z);
            _lightHeight.height = player != null ? Mathf.Max(0.05f, muzzle.y - player.GroundY) : 0.8f;
            _light.intensity = lightIntensity * Random.Range(0.85f, 1.15f);
            _light.enabled = true;
            _lightLeft = lightTime;
        }

        /// <summary>
        /// The flash shows until the second call after it was lit. The light fades with the square
        /// of the time left: at half of lightTime it is at a quarter of full.
        /// </summary>
        void StepFlash(float dt)
        {
            if (_flash != null && _flash.enabled && ++_flashFrames > 1) _flash.enabled = false;
            if (_light != null && _light.enabled)
            {
                _lightLeft -= dt;
                if (_lightLeft <= 0f)
                {
                    _light.intensity = 0f;
                    _light.enabled = false;
                }
                else
                {
                    float left = _lightLeft / lightTime;
                    _light.intensity = lightIntensity * left * left;
                }
            }
            // The value runs down to zero at 30 a second.
            _handle = Mathf.MoveTowards(_handle, 0f, dt * 30f);
        }

        // ------------------------------------------------ reloading

        public void BeginReload()
        {
            // No reload while the bolt is owed mid-stroke, while a match burns, after a burst, or
            // when already full.
            if (IsReloading || _step == Step.Bolt || !IsDrawn || Full || Fusing || _burst) return;
            _triggerHeld = false;
            Begin(FirstStep);
            if (Predicting) FirearmNet.Did(this, GunDid.Reload);
        }

        public void BeginCheck()
        {
            // A check needs an idle, drawn magazine gun with its magazine in.
            if (IsReloading || _step != Step.None || !IsDrawn || !_magazineIn || !CanCheck || Fusing || _burst) return;
            _triggerHeld = false;
            Begin(Step.CheckReach);
        }

        /// <summary>
        /// With heat, shows the share of full capacity counting the chamber: 15 left of 30 is
        /// 15/31, shown as 48%. Without heat it shows rounds over magazine size.
        /// </summary>
        string Remaining()
        {
            int left = _rounds + (_chambered ? 1 : 0);
            if (Heated != null) return Mathf.RoundToInt(100f * left / Mathf.Max(1, magazineSize + 1)) + "%";
            return left + " / " + magazineSize;
        }

        /// <summary>
        /// A check just hides its tag. The owner reports any other cancel with its step. Cancelling
        /// in Pull or Fetch leaves the gun without a magazine; in Bring or Seat the new magazine is
        /// dropped full and the gun is also left without one.
        /// </summary>
        public void CancelReload()
        {
            _reloadOpen = false;
            if (_step == Step.None) return;
            if (IsCheckStep(_step))
            {
                _step = Step.None;
                SeatMagazine();
                UI.Pixel.AmmoTag.Hide();
                RestHands();
                return;
            }
            if (Predicting && _step != Step.Selector && _step != Step.Bolt)
                FirearmNet.Did(this, new GunAction { Kind = GunDid.Cancel, Step = (byte)_step });
            if (_step == Step.Pull || _step == Step.Fetch) _magazineIn = false;
            else if (_step == Step.Bring || _step == Step.Seat)
            {
                DropMagazine(true);
                _magazineIn = false;
            }
            _step = Step.None;
            SeatMagazine();
            RestHands();
        }

        /// <summary>
        /// The hand's start is where the previous step ends, or the foregrip when idle.
        /// </summary>
        void Begin(Step step)
        {
            _handFrom = _step == Step.None ? PixelLocalFromWeapon(ForegripLocal) : HandLocal(_step, 1f);
            _boltBack = boltAction && step == Step.Back && _step == Step.Rack;
            _step = step;
            _stepProgress = 0f;
        }

        /// <summary>
        /// Locally, sheathing, rolling or losing a muzzle-loader's loading hands cancels the
        /// reload; the server ignores those for a client's reload. Progress scales with reloadSpeed
        /// (at least 0.1) and, on a muzzle-loader, with MountedHands.LoadPace.
        /// </summary>
        void StepReload(float dt)
        {
            if (_step == Step.None) return;
            if (player == null || (!ClientRun && (IsSheathed || player.IsRolling || (muzzleLoader && !MountedHands.CanLoad(player)))))
            {
                CancelReload();
                return;
            }
            float from = _stepProgress;
            _stepProgress += dt * Mathf.Max(0.1f, reloadSpeed) * (muzzleLoader ? MountedHands.LoadPace(player) : 1f) / Duration(_step);
            BoltMoments(from, _stepProgress, true);
            // Finish may end the reload or start another step, so posing is skipped once no step
            // is left.
            if (_stepProgress >= 1f) Finish(_step);
            if (_step == Step.None) return;
            PoseMagazine();
            PoseHands();
            PoseRod();
        }

        void Finish(Step step)
        {
            switch (step)
            {
                case Step.Reach:
                    ReloadSound("Grab", null);
                    Begin(Step.Unhook);
                    return;
                case Step.Unhook:
                    ReloadSound("Unlatch", magazineOutSound);
                    Begin(Step.Pull);
                    return;
                case Step.Pull:
                    DropMagazine(false);
                    _magazineIn = false;
                    Begin(Step.Fetch);
                    ReloadSound("Free", null);
                    return;
                case Step.Fetch:
                    Begin(Step.Bring);
                    return;
                case Step.Bring:
                    ReloadSound("Hook", null);
                    Begin(Step.Seat);
                    return;
                case Step.Seat:
                    _magazineIn = true;
                    // The count is set to full whatever was left, since the old magazine was
                    // dropped in Pull.
                    _rounds = magazineSize;
                    _climbVelocity -= Up * 60f;
                    _recoilVelocity -= 0.6f;
                    ShoveBody(Vector2.up, 0.08f);
                    ReloadSound("Click", magazineInSound);
                    Begin(_chambered ? Step.Back : Step.ToHandle);
                    return;
                case Step.ToHandle:
                    ReloadSound("HandleBack", null);
                    Begin(Step.Rack);
                    return;
                case Step.Rack:
                    // Rack chambers a round from the magazine when it has one.
                    _chambered = _rounds > 0;
                    if (_chambered) _rounds--;
                    if (boltAction)
                    {
                        _boltOwed = false;
                        _climbVelocity += Up * 12f;
                    }
                    else
                    {
                        _recoilVelocity += 0.9f;
                        _climbVelocity += Up * 40f;
                        ReloadSound("HandleForward", handleSound);
                    }
                    Begin(Step.Back);
                    return;
                case Step.Bolt:
                    EndBolt();
                    return;
                case Step.CheckReach:
                    Begin(Step.Peek);
                    if (PlayerMovement.Mine(player)) UI.Pixel.AmmoTag.Show(this, Remaining(), Heated != null);
                    return;
                case Step.Peek:
                    Begin(Step.Unpeek);
                    return;
                case Step.Unpeek:
                    if (!Own("magazineIn")) PlaySound(magazineInSound);
                    Begin(Step.Back);
                    return;
                case Step.Powder:
                case Step.Ball:
                case Step.Ram:
                case Step.Prime:
                case Step.Match:
                    FinishMuzzle(step);
                    return;
                case Step.Back:
                case Step.Selector:
                    // Only Back closes the server's reload timing; the selector's return doesn't
                    // touch it.
                    if (step == Step.Back) _reloadOpen = false;
                    _step = Step.None;
                    SeatMagazine();
                    RestHands();
                    return;
            }
        }

        /// <summary>
        /// Where the off hand is in the current step, in art space. Steps that follow the magazine
        /// or handle read HandLocal at the current progress; the others travel from `_handFrom` to
        /// the step's end with a dip, deeper (0.06) on the way to and from the pouch.
        /// </summary>
        Vector2 Hand()
        {
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stepProgress));
            if (IsMuzzleStep(_step)) return MuzzleHand();
            switch (_step)
            {
                case Step.Unhook:
                case Step.Pull:
                case Step.Seat:
                case Step.Rack:
                case Step.Peek:
                case Step.Unpeek:
                    return HandLocal(_step, _stepProgress);
                case Step.Bolt:
                    return BoltHand();
                case Step.Selector:
                {
                    Vector2 grip = PixelLocalFromWeapon(ForegripLocal);
                    // The hand goes out to the selector and back in one step, reaching it at the
                    // halfway point.
                    float there = Mathf.Sin(Mathf.Clamp01(_stepProgress) * Mathf.PI);
                    return Vector2.Lerp(grip, PixelLocal(selectorPixel), Mathf.SmoothStep(0f, 1f, there));
                }
            }
            Vector2 to = HandLocal(_step, 1f);
            Vector2 along = Vector2.Lerp(_handFrom, to, t);
            float dip = _step == Step.Fetch || _step == Step.Bring ? 0.06f : 0.015f;
            return along + Vector2.down * (Mathf.Sin(t * Mathf.PI) * dip);
        }

        /// <summary>
        /// Where the hand is at a given progress through a step. Peek reaches its full tilt, 0.55 ×
        /// 28 = 15.4 degrees by default, in the first quarter and holds it.
        /// </summary>
        Vector2 HandLocal(Step step, float progress)
        {
            if (IsMuzzleStep(step)) return MuzzleEnd(step);
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress));
            switch (step)
            {
                case Step.Reach:
                case Step.CheckReach:
                    return PixelLocal(magazineHold);
                case Step.Peek:
                    return Rocked(magazineHold, PeekAngle * Mathf.Clamp01(progress * 4f)) + PullAway * (0.25f * Mathf.Clamp01(progress * 4f));
                case Step.Unpeek:
                    return Rocked(magazineHold, PeekAngle * (1f - t)) + PullAway * (0.25f * (1f - t));
                case Step.Unhook:
                    return Rocked(magazineHold, rockAngle * t);
                case Step.Pull:
                    return Rocked(magazineHold, rockAngle) + PullAway * t;
                case Step.Fetch:
                    return PouchLocal;
                case Step.Bring:
                    return Rocked(magazineHold, rockAngle) + PullAway * 0.25f;
                case Step.Seat:
                    return Rocked(magazineHold, rockAngle * (1f - t));
                case Step.ToHandle:
                    return PixelLocal(handlePixel);
                case Step.Rack:
                {
                    // On a bolt gun, Rack is the bolt stroke. Otherwise the handle is drawn back
                    // handleTravel pixels over the first 70% and held there.
                    if (boltAction) return Knob(progress);
                    float pull = Mathf.Clamp01(progress / 0.7f);
                    return PixelLocal(handlePixel) + Vector2.left * (handleTravel * Mathf.SmoothStep(0f, 1f, pull) / PixelsPerUnit);
                }
                default:
                    return PixelLocalFromWeapon(ForegripLocal);
            }
        }

        Vector2 PullAway => new Vector2(0.03f, -0.11f);

        /// <summary>
        /// The pouch is measured from the body's drawn point, its x mirrored with the facing, then
        /// converted into the art's space.
        /// </summary>
        Vector2 PouchLocal
        {
            get
            {
                Vector2 at = (player != null ? player.Drawn : (Vector2)transform.position)
                    + new Vector2(FacingLeft ? -pouch.x : pouch.x, pouch.y);
                return _art.InverseTransformPoint(at);
            }
        }

        /// <summary>
        /// Turns a sprite pixel about the magazine hinge by the given degrees, negated, in art
        /// space.
        /// </summary>
        Vector2 Rocked(Vector2 pixel, float degrees)
        {
            Vector2 hinge = PixelLocal(magazineHinge);
            return hinge + (Vector2)(Quaternion.Euler(0f, 0f, -degrees) * (PixelLocal(pixel) - hinge));
        }

        /// <summary>
        /// The magazine sprite's centre placed at magazinePixel; zero headless or with no sprite.
        /// </summary>
        Vector2 MagazineSeat
        {
            get
            {
                if (Core.Headless.Active || magazine == null || magazine.sprite == null) return Vector2.zero;
                Rect rect = magazine.sprite.rect;
                return PixelLocal(magazinePixel + new Vector2(rect.width, rect.height) * 0.5f - Vector2.one * 0.5f);
            }
        }

        /// <summary>
        /// Reparents the magazine to the art and resets it to the seat, shown only while a magazine
        /// is in.
        /// </summary>
        void SeatMagazine()
        {
            if (magazine == null) return;
            magazine.transform.SetParent(_art, false);
            magazine.transform.localPosition = MagazineSeat;
            magazine.transform.localRotation = Quaternion.identity;
            magazine.enabled = _magazineIn;
        }

        /// <summary>
        /// Poses the magazine to match the hand. In Bring it swings from 80 degrees down to
        /// rockAngle, placed so its hold point stays under the hand; in Fetch it is hidden.
        /// </summary>
        void PoseMagazine()
        {
            if (magazine == null) return;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stepProgress));
            float angle;
            Vector2 away = Vector2.zero;
            switch (_step)
            {
                case Step.Unhook:
                    angle = rockAngle * t;
                    break;
                case Step.Pull:
                    angle = rockAngle;
                    away = PullAway * t;
                    break;
                case Step.Bring:
                {
                    magazine.enabled = true;
                    angle = Mathf.Lerp(80f, rockAngle, t);
                    Vector2 hand = Hand();
                    Vector2 hold = Rocked(magazineHold, angle) - Rocked(magazinePixel + MagCentre, angle);
                    PlaceMagazine(hand - hold, angle);
                    return;
                }
                case Step.Seat:
                    angle = rockAngle * (1f - t);
                    break;
                case Step.Fetch:
                    magazine.enabled = false;
                    return;
                case Step.Peek:
                {
                    float peek = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stepProgress * 4f));
                    angle = PeekAngle * peek;
                    away = PullAway * (0.25f * peek);
                    break;
                }
                case Step.Unpeek:
                    angle = PeekAngle * (1f - t);
                    away = PullAway * (0.25f * (1f - t));
                    break;
                default:
                    magazine.enabled = _magazineIn;
                    PlaceMagazine(MagazineSeat, 0f);
                    return;
            }
            magazine.enabled = true;
            PlaceMagazine(Rocked(magazinePixel + MagCentre, angle) + away, angle);
        }

        /// <summary>The middle of the magazine's sprite, in its pixels.</summary>
        Vector2 MagCentre
        {
            get
            {
                if (magazine == null || magazine.sprite == null) return Vector2.zero;
                return new Vector2(magazine.sprite.rect.width, magazine.sprite.rect.height) * 0.5f - Vector2.one * 0.5f;
            }
        }

        void PlaceMagazine(Vector2 local, float degrees)
        {
            magazine.transform.localPosition = local;
            magazine.transform.localRotation = Quaternion.Euler(0f, 0f, -degrees);
        }

        /// <summary>
        /// Throws a free copy of the magazine sprite from where it is drawn and hides the gun's
        /// own; headless nothing happens.
        /// </summary>
        void DropMagazine(bool full)
        {
            if (Core.Headless.Active) return;
            if (magazine == null || magazine.sprite == null) return;
            Transform held = magazine.transform;
            Vector2 at = held.position;
            float ground = player != null ? player.GroundY : at.y - 0.4f;
            Vector2 velocity = Random.insideUnitCircle * 0.3f
                + (player != null && player.rb != null ? player.rb.linearVelocity : Vector2.zero);
            GunBits dropped = GunBits.Throw(magazine.sprite, magazine.sharedMaterial, at, ground, velocity, -0.4f,
                Random.Range(-260f, 260f), held.eulerAngles.z, magazine.sortingLayerID, magazine.sortingOrder,
                magazineLifetime, 0.2f);
            dropped.transform.localScale = held.lossyScale;
            dropped.name = full ? "Magazine" : "Empty Magazine";
            magazine.enabled = false;
        }

        /// <summary>
        /// Sprite pixels count from the top left with y going down. The half pixel centres on the
        /// pixel: with a 64-pixel-tall sprite, pivot (32, 32) and 32 pixels per unit, pixel (55, 6)
        /// becomes ((55.5 - 32) / 32, (64 - 6.5 - 32) / 32) = (0.734, 0.797).
        /// </summary>
        Vector2 PixelLocal(Vector2 pixel)
        {
            if (weaponSprite == null || weaponSprite.sprite == null) return Vector2.zero;
            Sprite sprite = weaponSprite.sprite;
            return new Vector2(pixel.x + 0.5f - sprite.pivot.x, sprite.rect.height - pixel.y - 0.5f - sprite.pivot.y) / sprite.pixelsPerUnit;
        }

        Vector2 Pixel(Vector2 pixel) => _art.TransformPoint(PixelLocal(pixel));

        /// <summary>
        /// Turns a point in the weapon's local space into the art's local space, where the grips
        /// and sprite points meet.
        /// </summary>
        Vector2 PixelLocalFromWeapon(Vector2 weaponLocal) => _art.InverseTransformPoint(transform.TransformPoint(weaponLocal));

        /// <summary>
        /// Keeps the magazine one order under the gun, the flash two over and the bolt parts one
        /// over.
        /// </summary>
        protected override void ApplySorting(int order)
        {
            base.ApplySorting(order);
            if (weaponSprite == null) return;
            if (magazine != null)
            {
                magazine.sortingLayerID = weaponSprite.sortingLayerID;
                magazine.sortingOrder = weaponSprite.sortingOrder - 1;
            }
            if (_flash != null)
            {
                _flash.sortingLayerID = weaponSprite.sortingLayerID;
                _flash.sortingOrder = weaponSprite.sortingOrder + 2;
            }
            SortBolt();
        }

        /// <summary>
        /// Updated only while the bore is within about 20 degrees of level (|y| &lt; 0.35), so
        /// aiming up or down keeps the last level height.
        /// </summary>
        void ReadHoldHeight()
        {
            if (player != null && IsDrawn && Mathf.Abs(AngleToDirection(BladeAngle).y) < 0.35f)
                _holdHeight = Mathf.Max(0.1f, Pixel(muzzlePixel).y - player.GroundY);
        }

        // ------------------------------------------------ sound

        void ReloadSound(string piece, AudioResource fallback)
        {
            // Other players are told of the piece first, even headless.
            FirearmNet.Hand(this, piece);
            if (Core.Headless.Active) return;
            if (Own(PieceSlot(piece))) return;
            if (OwnReload) return;
            // Falls back to the given clip when there is no sound set or it can't play the piece.
            if (_sounds == null || !_sounds.Reload(piece, transform.position)) PlaySound(fallback);
        }

        /// <summary>Which of the recording's slots carries a reload piece, where one does.</summary>
        static string PieceSlot(string piece) => piece switch
        {
            "Unlatch" => "magazineOut",
            "Click" => "magazineIn",
            "HandleForward" => "handle",
            _ => null
        };

        /// <summary>True where the gun's own recording carries any of the reload's pieces.</summary>
        bool OwnReload => _own != null
            && (_own.magazineOut.Length > 0 || _own.magazineIn.Length > 0 || _own.handle.Length > 0);

        /// <summary>Plays the gun's own recorded clip for the slot, where it has one - false where it
        /// has none and the set or the clips above play instead.</summary>
        bool Own(string slot)
        {
            // No recording or no clip in the slot returns false, so the caller plays its own
            // choice.
            var clip = _own != null && slot != null ? WeaponSounds.Pick(_own[slot]) : null;
            if (clip == null || Core.Headless.Active) return false;
            PlaySound(clip);
            return true;
        }

        /// <summary>
        /// Every sound goes to the combat bus at the gun's position with soundRange, its pitch
        /// varied between 0.9 and 1.1.
        /// </summary>
        void PlaySound(AudioResource sound)
        {
            if (Core.Headless.Active || sound == null) return;
            Audio.AudioManager.SpawnSound(sound, transform.position, true, soundRange,
                1f, true, 0.9f, 1.1f, 1f, false, true, null, 1f, Audio.AudioBus.Combat);
        }
    }
}

/*
 * Runs a melee weapon's attack cycle for a player or an NPC holder. A player's press starts a draw
 * that raises Windup toward 1 and then calls Swing; an NPC's press goes straight to Swing. Swing
 * locks the lane, the press number, the combo step, the lunge and the sound, and StepAttack then
 * advances the blow each frame until it settles or times out, sets the cooldown and may chain the
 * next one. Grip changes are eased by springs in TickGrip and drawn by PoseGrip, and ApplyEdgeLook
 * mirrors the hand homes across the blade when the side changes. Close blows resolve through
 * BashHit, Shove and HookHit, either by handing a claim to CombatNet or by applying blocks,
 * damage, disarms and staggers directly. Online, server-tick stamps of the press, feint, guard and
 * stance changes are tested with DuelRules against the commit point, and Voided, StopHit, Settle
 * and Landed apply rulings keyed by the 4-bit press number or the attack id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Core;
using static Core.Enums;
using Net;
using Net.Bodies;
using Net.Npcs;
using Net.Replication;
using Audio;
using Camera;
using Net.Combat;
using MyBox;
using RP.Skills;
using RP.Skills.Glue;

namespace Player
{
    /// <summary>
    /// Any melee weapon - sword or spear. Winds up, swings, thrusts, bashes and hooks, strings blows
    /// into combos, and follows the server's ruling on what it struck.
    /// </summary>
    public abstract class MeleeWeapon : ProceduralWeapon
    {
        /// <summary>Defines whether weapons should flip on every swing, so that axes for example don't attack with their hilts.</summary>
        [Tooltip("Defines whether weapons should flip on every swing, so that axes for example don't attack with their hilts.")]
        public bool SingleEdged;

        /// <summary>
        /// Starts as the sprite's flipX in Awake; ApplyGrip resets it to _baseEdgeSide XOR the
        /// grip's otherFace.
        /// </summary>
        bool switchEdgeSide;
        /// <summary>
        /// The sprite's local z rotation as authored; ApplyEdgeLook negates it for a mirrored edge
        /// when there is no Turn transform to scale instead.
        /// </summary>
        float edgeRotationOffset;
        /// <summary>
        /// Main grip at index 0 and off grip at index 1, captured in Awake. ApplyEdgeLook reflects
        /// them across the blade, and treats a null array as "not ready yet" by deferring the look.
        /// </summary>
        Vector2[] _gripOffsets;
        float[] _gripAngles;

        [Header("Sound")]
        public AudioResource swingSound;

        [Tooltip("How it sounds - the air it moves as it swings and the blow as it lands, recorded as one weapon. Auto goes by its name, then by its kind and size.")]
        public CombatSounds.SwingVoice swingVoice;

        [NonSerialized] public bool silentAir;

        /// <summary>
        /// Ceiling on a blow's length in seconds before SwingTimeScale: StepAttack ends the swing
        /// past SwingMaxTime * SwingTimeScale even if AttackSettled never comes true, and
        /// BladeArrives stops its simulation at the same course.
        /// </summary>
        const float SwingMaxTime = 0.6f;
        float _swingTime;

        /// <summary>
        /// DrawTime is windupTime times this, so a windupTime of 0.3 draws for 0.48 s before the
        /// strike and grip shares are applied.
        /// </summary>
        public const float WindupSlow = 1.6f;

        /// <summary>
        /// Follow-ups thrown in the current string. Chain raises it and refuses once it reaches
        /// comboMax; catches, bounces, lodging and a broken string set it back to 0. Chain also
        /// multiplies the follow-up's stamina cost by it.
        /// </summary>
        int _combo;
        /// <summary>
        /// The draw under way is a follow-up, so WindupSeconds and NetWindupLeft use comboWindup.
        /// For NPC holders Swing copies it from ChainedOn.
        /// </summary>
        bool _chained;
        /// <summary>
        /// A press made while the blow was still swinging; when the swing ends it becomes a Chain
        /// only if TiredPenalty is not above zero, and it is dropped otherwise.
        /// </summary>
        bool _chainQueued;
        /// <summary>The draw in progress is a riposte.</summary>
        bool _riposteDraw;

        [Header("Flail")]
        [Tooltip("A flail's striker: drawn hanging on a short chain from the far end of the haft and swung by it - its pivot where it hangs. The hitbox rides on it and hits as hard as it is going. Empty for any other weapon.")]
        public Sprite flailHead;

        [Tooltip("Share of a blow met on a raised guard or a big shield that still lands, the striker whipping over it. A parry or a buckler stops it all. 0 for any weapon but a flail.")]
        [Range(0f, 1f)] public float wrapThrough;

        [Tooltip("Share of a blunt blow its spikes land as a point: deep wounds in cloth and flesh, held by armour as a point is (armorPierce helps it through); the rest is the knock.")]
        [Range(0f, 1f)] public float spikes;

        [Tooltip("Too heavy to be stopped: a block or a shield does nothing against it, and a parry only blocks it.")]
        public bool unblockable;

        /// <summary>
        /// Thrusts strung back to back, from 0 to 4. Each one adds thrustStringCost to StrikeCost
        /// and thrustStringRecovery to the halt and the recovery after the blow.
        /// </summary>
        int _thrustString;
        /// <summary>
        /// True while this draw began inside a hook's follow window; WindupSeconds then uses
        /// hookFollowWindup ahead of every other share.
        /// </summary>
        bool _hookFollow;

        [Header("Gap thrust")]
        [Tooltip("A small blade's thrust at grappling distance: chance it finds a gap in their armour - the armpit, the visor, the groin - and goes in as if most of the steel were not there. 0 for anything but a dagger or a knife; a rondel is made for it, a kitchen knife barely. A skilled NPC finds one more often, a green one less.")]
        [Range(0f, 1f)] public float gapChance;

        /// <summary>
        /// Index into grips. Readers clamp it, and with no grips every reader falls back to the
        /// lazily built default grip.
        /// </summary>
        int _grip;
        WeaponGrip _plain;
        bool _baseEdgeSide;
        /// <summary>
        /// 1 for a reversed grip and 0 otherwise. The reach, turn and close springs below chase it
        /// in a fixed order, and BusyHands reports true while any of them is more than 0.05 away.
        /// </summary>
        float _gripWant;
        /// <summary>
        /// Reach, turn and close are three spring positions with their velocities, stepped in
        /// TickGrip and read by PoseGrip. Reach carries the off hand to the hold point, turn
        /// rotates the weapon end over end, and close decides whether the main hand stays slid
        /// back.
        /// </summary>
        float _reachT;
        float _reachV;
        float _turnT;
        float _turnV;
        float _closeT;
        float _closeV;
        /// <summary>
        /// How far the hands have slid up the blade, sprung toward the grip's choke. ReachBonus
        /// subtracts it, MinGap shortens by it, and PoseGrip moves the hold point back along the
        /// blade by it.
        /// </summary>
        float _choke;
        float _chokeV;
        /// <summary>
        /// The hitbox currently sits on the hilt segment because the weapon is turned past halfway,
        /// which PoseGrip detects as a negative flip.
        /// </summary>
        bool _hiltStrikes;
        /// <summary>
        /// Set once the grip springs have come to rest, so that RemeasureBlade runs once per rest
        /// rather than every frame. Any grip motion or hitbox move clears it.
        /// </summary>
        bool _gripMeasured;
        /// <summary>
        /// The blade's collider and its authored offset and size, restored when the hilt stops
        /// striking.
        /// </summary>
        Collider2D _hitbox;
        Vector2 _hitboxHomeOffset;
        Vector2 _hitboxHomeSize;
        /// <summary>
        /// Centre and length of the hilt segment, from the pommel to just past the blade base,
        /// worked out in MeasureReversed and used by HiltStrikes.
        /// </summary>
        Vector2 _hiltOffset;
        float _hiltLength;
        Vector3 _spriteHomePos;
        Transform _hitboxLook;
        Vector3 _hitboxHomePos;
        /// <summary>
        /// Hand home positions in the weapon's local space. ApplyEdgeLook rebuilds them from
        /// _gripOffsets, reflected across the blade when mirrored.
        /// </summary>
        Vector2 _mainHome;
        Vector2 _offHome;
        /// <summary>
        /// Ends of the blade segment in the weapon's local space. AlongBlade interpolates between
        /// them to place the reversed hands, and AcrossBlade reflects hand positions across the
        /// line through them.
        /// </summary>
        Vector2 _bladeBase;
        Vector2 _bladeTip;
        /// <summary>
        /// The "Turn" child made in MakeTurn. The sprite and the hitbox are parented under it, so
        /// PoseGrip can move, flip and mirror both together.
        /// </summary>
        Transform _turn;
        /// <summary>
        /// Current names a blow that is really being drawn or thrown. Thrusting, Bashing, Hooking,
        /// Butting, Overhead and HeadBlow are all false without it, even though Current keeps its
        /// last value.
        /// </summary>
        bool _strikeLive;
        /// <summary>
        /// Makes a bash, butt or hook try for contact once per blow; Swing clears it.
        /// </summary>
        bool _bashLanded;
        /// <summary>
        /// The strike is already chosen (by PlaySwing, a guard shove, or ChooseNpcStrike during an
        /// NPC draw), so Swing does not pick again for an NPC; Swing clears it afterward.
        /// </summary>
        bool _npcChosen;
        StrikeInput _queuedInput;
        /// <summary>
        /// The side recorded right after Awake's first flip. A SingleEdged weapon mirrors its edge
        /// whenever it is off this side, and a weapon resting on the back is put back on it.
        /// </summary>
        int _restSide;
        /// <summary>
        /// Swing sets this around its FlipSide so SetSide records _edgePending instead of redrawing
        /// at once. The pending look is applied once AttackPastHalfway holds or 0.3 of the scaled
        /// swing has run, or by FlushEdge at rest, so the edge does not mirror at the very start of
        /// the stroke.
        /// </summary>
        bool _deferEdge;
        bool _edgePending;
        /// <summary>
        /// A random offset across the line to the target's head, picked in FreshLane within plus or
        /// minus headWobble; AimAt adds it to head blows.
        /// </summary>
        float _wobble;
        /// <summary>
        /// Fixed by Swing at release, so Overhead stays what it was for the whole blow even if the
        /// lane or the stance changes mid-swing.
        /// </summary>
        bool _overheadLocked;
        /// <summary>
        /// The largest block or parry lockout owed by this blow. StepAttack folds it into the
        /// cooldown at the end of the swing and zeroes it; Caught applies it at once if nothing is
        /// being swung.
        /// </summary>
        float _lockAfter;
        Character _parrier;
        /// <summary>
        /// The parried stun, cached by ParryStun once it is known; 0 means it is not worked out
        /// yet.
        /// </summary>
        float _stun;
        /// <summary>
        /// No parried stun can hold a roll longer than this many seconds past the parry.
        /// </summary>
        const float StunCap = 2.5f;
        const float ParrierReach = 6f;
        /// <summary>
        /// ParrierNear accepts a parry within this many seconds of _parriedAt, and ParryStun keeps
        /// looking for the parrier for the same span.
        /// </summary>
        const float ParrierLookFor = 0.5f;
        /// <summary>
        /// Multiplier that a thrust from a non-blunt, non-PiercingWeapon kind gets in PowerOf on
        /// top of stabDamage.
        /// </summary>
        public const float PointPower = 1.1f;
        /// <summary>
        /// MinGap's automatic value for pole weapons, and the floor below which a choke cannot pull
        /// an explicit minGap, unless minGap itself is smaller.
        /// </summary>
        const float PoleGap = 0.3f;
        /// <summary>
        /// A guard click that was not a shove keeps ReadsInputThisFrame true for 0.25 s afterward,
        /// while the guard is not held.
        /// </summary>
        float _clickKeptUntil;
        /// <summary>
        /// The draw began as a shove pressed with the guard up. Raising the guard does not call it
        /// off, and it is exempt from PastCommit barring the guard.
        /// </summary>
        bool _guardShove;
        /// <summary>
        /// Share of Reach inside which an NPC usually gives up a chosen hook for its plain blow.
        /// </summary>
        const float HookNear = 0.55f;
        /// <summary>
        /// Seconds of opening handed out: a disarm, a caught blade (also the stagger for losing a
        /// bind and the pace lost per unit of Hands), and a knockdown.
        /// </summary>
        internal const float DisarmedOpen = 1f;
        internal const float BladeCaughtOpen = 0.35f;
        internal const float DownedOpen = 1.5f;
        bool _feintFollow;
        /// <summary>
        /// A player's draw is in progress; WindUp is stepped only while it is set.
        /// </summary>
        bool _winding;
        /// <summary>
        /// Time.time when the current draw began. A hit taken after it voids the draw, and Answer
        /// measures the riposte buffer from it.
        /// </summary>
        float _windupFrom;
        /// <summary>
        /// A follow-up whose windup was raised to the online floor share. It draws at _windupScale
        /// instead of comboWindup and becomes a plain _chained blow at release.
        /// </summary>
        bool _floorChained;
        /// <summary>
        /// Windup as seen on the last CueCommit call, used for the rate estimate and to spot a
        /// fresh draw.
        /// </summary>
        float _cueWindup;
        bool _cued;
        /// <summary>
        /// Block state as seen on the last frame; LateWord counts a guard as newly raised only on
        /// the frame BlockHeld turns true.
        /// </summary>
        bool _blockSeen;
        /// <summary>
        /// Seconds of draw still paused after a lane switch. WindUp counts it down before Windup
        /// moves again, and NetWindupLeft adds it to the time left.
        /// </summary>
        float _morphHold;
        /// <summary>
        /// Lane chosen for the next blow, or null to use the stance. Swing clears it once the blow
        /// takes the lane.
        /// </summary>
        int? _planned;
        /// <summary>
        /// Lane of the blow in flight; StrikeLane reads it and Record logs it. StepAttack clears it
        /// at rest.
        /// </summary>
        int? _locked;
        /// <summary>
        /// The blow had already ended when its landing was confirmed and half the recovery was
        /// refunded; Unlanded uses it to take the refund back.
        /// </summary>
        bool _lateLanded;
        /// <summary>
        /// Time until which the parry or block lockout applied at the end of the last swing still
        /// runs; a late landing refund cannot shorten the cooldown past it.
        /// </summary>
        float _lockedUntil;
        /// <summary>
        /// The last blow ended without a TiredPenalty, so StrungThere may queue a follow-up on it.
        /// </summary>
        bool _endQueues;
        float _lastWindup;
        /// <summary>
        /// Whoosh clip picked during the draw and kept for Swing, so the sound heard early and the
        /// one played at release are the same clip.
        /// </summary>
        AudioClip _nextAir;
        /// <summary>
        /// BladeArrives time cached alongside _nextAir.
        /// </summary>
        float _arrives;
        /// <summary>
        /// The whoosh was already started during the draw, timed to peak on the blow, so Swing
        /// plays nothing more for this blow.
        /// </summary>
        bool _swingHeard;
        AudioSource _earlySwing;
        /// <summary>
        /// A whoosh begun early for a draw that was then let go; LetGo fades it out.
        /// </summary>
        AudioSource _letGo;
        AudioClip _earlyClip;
        AudioClip _letGoClip;

        /// <summary>
        /// Facing the side was last settled for. UpdateSide compares against it to tell a real turn
        /// from a held one.
        /// </summary>
        protected bool _sideFacingLeft;
        /// <summary>
        /// The holder turned while a blow was drawn or thrown; the first turn seen after it ends
        /// only updates facing and does not mirror the side.
        /// </summary>
        bool _turnedMidBlow;
        protected const int HomeSide = -1;
        /// <summary>
        /// Time before which this weapon takes part in no new clash; Bind sets it 0.4 s ahead on
        /// both weapons.
        /// </summary>
        float _nextClash;
        /// <summary>
        /// Whether this weapon is in the static Swinging list; Unlist relies on it to remove the
        /// entry once.
        /// </summary>
        bool _listed;
        /// <summary>Tip position last frame, from which the blade's sweep over the frame just gone is measured.</summary>
        Vector2 _tipWas;

        protected abstract float AttackReach { get; }
        protected abstract Vector2 AttackDirection { get; }
        protected abstract bool AttackSettled { get; }

        /// <summary>
        /// True only for a Puppet-mode PlayerMovement body on a client whose main or off-hand
        /// weapon is this one, and then only while CombatNet.ServerJudged holds. In that case
        /// NetworkPose drives the weapon and StepAttack skips its own input and rest handling.
        /// </summary>
        public bool NetworkPlayback {
            get {
                if (player is PlayerMovement && player.NetMode == Net.BodyMode.Puppet
                    && (ReferenceEquals(ProceduralWeapon.Wielded(player), this) || ReferenceEquals(CharacterInventory.Of(player)?.OffHandHeld?.Weapon, this))
                    && Net.Authority.IsClient)
                    return CombatNet.ServerJudged;
                return false;
            }
        }

        /// <summary>
        /// Applies a replicated pose and swing plan. It drops any local draw first, interrupts a
        /// blow the plan cancels or no longer swings, releases a new blow through PlaySwing when
        /// the plan starts one, and while not swinging copies the grip, side, windup, lane and
        /// strike. Out of a windup a flipping blow is handed -side: PlaySwing flips it to +side and
        /// Swing's own flip ends it on -side, the far side of the pose. From rest it ends on the
        /// pose's side.
        /// </summary>
        public void NetworkPose(NpcWeapon pose, in SwingPlan plan) {
            if (!NetworkPlayback) return;
            _winding = false;
            _chainQueued = false;
            if (IsAttacking && (plan.Cancel || !plan.Swinging)) Interrupt();
            if (plan.Start) {
                Strike start = (Strike)pose.Strike;
                // Current is set before PlaySwing so FlipsOnSwing above and the grip pose read the
                // new strike; None and Throw become the grip's own attack.
                Current = start == Strike.None || start == Strike.Throw ? CurrentGrip.attack : start;
                _planned = pose.Lane;
                _strikeLive = true;
                int side = SideFromRelative(pose.SidePositive);
                PlaySwing((Strike)pose.Strike, pose.Lane, pose.Grip, plan.FromWindup && FlipsOnSwing ? -side : side);
            }
            if (!plan.Swinging) {
                if (grips != null && pose.Grip >= 0 && pose.Grip < grips.Length && pose.Grip != _grip) {
                    _grip = pose.Grip; ApplyGrip(true);
                }
                SetSide(SideFromRelative(pose.SidePositive));
                Windup = Mathf.Clamp01(plan.Windup);
                _planned = pose.Lane;
                Current = (Strike)pose.Strike;
                // A windup under 0.02 is treated as resting, so no strike predicate turns on for a
                // pose barely drawn.
                _strikeLive = Windup > 0.02f && Current != Strike.None && Current != Strike.Throw;
            }
        }

        public int NetLane => IsAttacking ? StrikeLane : NextLane;

        /// <summary>
        /// Factor that every network time below is divided by. Hands at 1 gives 1 - 0.35 = 0.65, so
        /// a 0.3 s draw reports about 0.46 s; the floor of 0.05 keeps the division finite.
        /// </summary>
        float HandsPace => Mathf.Max(0.05f, 1f - BladeCaughtOpen * Hands);

        /// <summary>
        /// Seconds of draw still to run, pause included. Example: Windup 0.5, DrawTime 0.48, strike
        /// share 1, scale 1, skill 1, no pause, pace 1 gives 0.5 * 0.48 = 0.24 s.
        /// </summary>
        public float NetWindupLeft => _winding
            ? ((1f - Mathf.Clamp01(Windup)) * DrawTime * StrikeWindup * (_chained ? comboWindup : _windupScale) * SkillWindup + Mathf.Max(0f, _morphHold)) / HandsPace
            : 0f;

        public float NetSwingElapsed => IsAttacking ? SwingElapsed / HandsPace : 0f;

        /// <summary>
        /// Shortest draw accepted for a blow: 0.9 of half the grip's fresh windup, cut further by
        /// the riposte share when a full block or parry happened within riposteWindow. Example:
        /// DrawTime 0.48, grip windup 1, no riposte gives 0.216 s.
        /// </summary>
        public float NetWindupFloor {
            get {
                float share = player != null && Time.time - player.LastBlockTime < riposteWindow && !player.LastBlockWasPartial
                    ? RiposteShare(player.LastBlockWasParry) : 1f;
                return 0.9f * DrawTime * CurrentGrip.windup * 0.5f * share / HandsPace;
            }
        }

        /// <summary>
        /// Accepts a ruling that the blow was thrown at contactTick. The press number must be
        /// within 1 of _seqNext on the 16-step ring (_seqNext 0 and seq 15 give gap 1, accepted),
        /// and at least half the windup floor must have passed since the draw was stamped. The draw
        /// is then finished at once and released through Swing.
        /// </summary>
        internal bool ThrownThere(byte seq, double contactTick) {
            if (Follow == null || !_winding || IsAttacking || _seqNext < 0) return false;
            int gap = (_seqNext - seq) & 15;
            if (Math.Min(gap, 16 - gap) > 1) return false;
            if ((contactTick - _windupStamp) / NetHz < NetWindupFloor * 0.5f) return false;
            _morphHold = 0f;
            Windup = 1f;
            _winding = false;
            if (_floorChained) { _floorChained = false; _chained = true; }
            Swing();
            return true;
        }

        /// <summary>
        /// Readable one-line state for logging: swinging, drawing or at rest, then cooldown and the
        /// holder's stagger, guard and roll flags.
        /// </summary>
        internal string NetState =>
            (IsAttacking ? string.Format("swinging press {0} for {1:0} ms", BlowSeq, NetSwingElapsed * 1000f)
            : _winding ? string.Format("drawing back press {0} at {1:0.00}, {2:0} ms left", _seqNext, Windup, NetWindupLeft * 1000f)
            : string.Format("at rest, last press {0} ended {1:0} ms ago ({2})", BlowSeq, TimeSinceAttackEnded * 1000f, EndedBy))
            + string.Format(", cooldown {0:0} ms", _cooldownTimer * 1000f)
            + (player == null ? "" : (player.IsStaggered ? ", staggered" : "") + (player.IsGuarding ? ", guarding" : "") + (player.IsRolling ? ", rolling" : ""));

        /// <summary>
        /// With a follow driver, a press strung onto the last blow is led by StringTiming.ChainLead
        /// from the press stamp and end tick; a fresh press by FreshLead from its age and the
        /// remaining cooldown.
        /// </summary>
        public float NetPressLead(float age) {
            if (Follow == null) return age;
            if (StrungThere()) return StringTiming.ChainLead(PressStamp(), _endTick, ServerTick, NetHz, 0.08f);
            return StringTiming.FreshLead(age, -_cooldownTimer);
        }

        /// <summary>
        /// Draw time for a strike kind with the grip's windup and pace, using the same shares as
        /// StrikeWindup. Example: a bash with DrawTime 0.48 and grip windup 1 takes 0.24 s.
        /// </summary>
        public float NetWindupSeconds(int strike) {
            float share;
            switch ((Strike)strike) {
                case Strike.Butt: share = 0.7f; break;
                case Strike.Bash: share = 0.5f; break;
                case Strike.Thrust:
                case Strike.Hook: share = 0.9f; break;
                default: share = 1f; break;
            }
            return DrawTime * CurrentGrip.windup * share / HandsPace;
        }

        /// <summary>
        /// Releases a blow with no draw, for replicated or scripted swings. The grip changes only
        /// with more than one grip and nothing being swung. _npcChosen keeps Swing from
        /// re-choosing, and the side is pre-flipped when FlipsOnSwing so Swing's flip ends it
        /// opposite the requested side.
        /// </summary>
        public void PlaySwing(Strike strike, int lane, int grip, int side) {
            if (IsStuck || player == null) return;
            if (grips != null && grips.Length > 1 && grip >= 0 && grip < grips.Length && grip != _grip && !IsAttacking) {
                _grip = grip; ApplyGrip(true);
            }
            if (strike == Strike.None || strike == Strike.Throw) strike = CurrentGrip.attack;
            Begin(StrikeInput.Normal, strike); _npcChosen = true;
            _planned = lane;
            int s = side >= 0 ? 1 : -1; Side = FlipsOnSwing ? -s : s;
            Swing();
        }

        /// <summary>How keen its edge is - the <see cref="bite"/> it was made with, by how sharp it is kept.</summary>
        public float KeenBite => bite * RP.Sharpening.Edge.BiteFactor(sharpness);

        /// <summary>Seconds the current swing has been running.</summary>
        public float SwingElapsed => IsAttacking ? _swingTime : 0f;
        public int Combo => _combo;
        /// <summary>How long the draw takes.</summary>
        public float DrawTime => windupTime * WindupSlow;

        /// <summary>
        /// Draw time of a fresh blow in this grip before strike, riposte and skill shares;
        /// ChainedWindup halves it at the default comboWindup of 0.5.
        /// </summary>
        public float FreshWindup => DrawTime * CurrentGrip.windup;

        public float ChainedWindup => FreshWindup * comboWindup;

        /// <summary>
        /// For non-player holders only: a press while the blow is running queues a plain follow-up,
        /// unless the string is broken.
        /// </summary>
        public void QueueChain() { if (player is PlayerMovement || !IsAttacking || StringBroken) return; _chainQueued = true; _queuedInput = StrikeInput.Normal; }

        /// <summary>
        /// Set by Chain for a non-player holder in place of a player draw; the next Swing copies it
        /// into _chained and clears it.
        /// </summary>
        public bool ChainedOn { get; private set; }

        /// <summary>
        /// The string's grace is lengthened by gripSwitchTime when the grip was turned mid-string
        /// recently. With the defaults 0.25 becomes 0.6 s for 0.6 s after the turn.
        /// </summary>
        float StringGrace => Time.time - _turnedInString < gripSwitchTime + comboGrace ? comboGrace + gripSwitchTime : comboGrace;

        /// <summary>
        /// Draw share of a riposte: riposteWindup.x after a block or .y after a parry, pulled
        /// toward 1 by riposteHeft for a heavier weapon. Heft 0.4 or below keeps the full
        /// quickening; at Heft 1 with riposteHeft 0.6, a parry's 0.5 becomes lerp(0.5, 1, 0.6) =
        /// 0.8.
        /// </summary>
        public float RiposteShare(bool parried) =>
            Mathf.Lerp(parried ? riposteWindup.y : riposteWindup.x, 1f, riposteHeft * Mathf.InverseLerp(0.4f, 1f, Heft));

        public float RiposteSeconds(bool parried) => DrawTime * StrikeWindup * RiposteShare(parried);

        /// <summary>
        /// Whole time from a riposte's press to its blade arriving. A holder who does not know
        /// Parry draws at the full share. ParryStun uses the parrier's figure to size the stun of
        /// the parried side.
        /// </summary>
        public float RiposteLength(bool parried) {
            float share = player == null || SkillArms.Knows(player, Technique.Parry) ? RiposteShare(parried) : 1f;
            return DrawTime * CurrentGrip.windup * share * SkillWindup + BladeArrives();
        }

        public bool Wraps => wrapThrough > 0f;

        /// <summary>
        /// True when nothing stops this blow: an unblockable weapon, a lit Lightsaber against a
        /// victim whose blade cannot hold it, or the CaptureChest overpower rule.
        /// </summary>
        public bool Crushes(Character victim) {
            if (unblockable) return true;
            if (Lightsaber.Lit(this) && !Lightsaber.Holds(victim)) return true;
            return Modes.Brawl.CaptureChest.Overpowers(player, victim);
        }

        public override float InnerReach => innerReach >= 0f ? innerReach : base.InnerReach;

        /// <summary>
        /// Stamina share of the blow. Example: a thrust with two strung before it costs 1 + 0.4 * 2
        /// = 1.8 times base; a hook multiplies by hookCost as well.
        /// </summary>
        protected override float StrikeCost => (Hooking ? hookCost : 1f) * (1f + thrustStringCost * _thrustString);

        /// <summary>
        /// Stamina for the grip's next press: plain cost, or when the grip attacks or alternates
        /// with a hook, the hook share plus the haul cost.
        /// </summary>
        public float NextCost => CurrentGrip.attack != Strike.Hook && CurrentGrip.alt != Strike.Hook
            ? staminaCost : staminaCost * hookCost + hookHaulCost;

        /// <summary>
        /// The hook reaches out at 0.16 of the scaled swing and is done at 0.42; it rakes in
        /// between.
        /// </summary>
        protected float HookOut => 0.16f * SwingTimeScale;
        protected bool HookRaking => Hooking && IsAttacking && _swingTime >= HookOut;
        protected bool HookDone => Hooking && _swingTime >= 0.42f * SwingTimeScale;

        /// <summary>
        /// With no grips it returns the lazily made default grip, and otherwise the grip at the
        /// clamped index.
        /// </summary>
        public WeaponGrip CurrentGrip {
            get {
                if (grips == null || grips.Length == 0) return _plain ?? (_plain = DefaultGrip());
                return grips[Mathf.Clamp(_grip, 0, grips.Length - 1)];
            }
        }

        public StrikeInput CurrentInput { get; private set; }
        public ComboRecipe Finishing { get; private set; }

        /// <summary>
        /// Plain cut, thrust on the alternate and bash up close; a blunt weapon's thrust lands as a
        /// bash.
        /// </summary>
        protected virtual WeaponGrip DefaultGrip() => new WeaponGrip {
            name = "Normal", attack = Strike.Cut, alt = Strike.Thrust, close = Strike.Bash,
            thrustsAs = weaponType == WeaponType.Blunt ? WeaponType.Bash : WeaponType.None
        };

        /// <summary>
        /// Bash and hook count as thrusting blows too, so FlipsOnSwing keeps them from flipping
        /// sides just as a thrust does.
        /// </summary>
        protected bool Thrusting => _strikeLive && (Current == Strike.Thrust || Current == Strike.Bash || Current == Strike.Hook);
        public bool IsThrusting => _strikeLive && Current == Strike.Thrust;
        protected bool Bashing => _strikeLive && Current == Strike.Bash;
        protected bool Hooking => _strikeLive && Current == Strike.Hook;
        protected bool Butting => _strikeLive && Current == Strike.Butt;
        /// <summary>
        /// A butt is held at 55% of buttTurn while drawn and turns the whole buttTurn as it swings,
        /// signed by the side.
        /// </summary>
        protected float ButtBlade => Side * (IsAttacking ? buttTurn : buttTurn * 0.55f);
        protected bool ButtSettled => Mathf.Abs(BladeTarget - _bladeOffset) < 6f && Mathf.Abs(_bladeVelocity) < 90f * SettleVelocityScale;
        /// <summary>
        /// Cuts that are neither overhead nor thrust-like change sides each swing; thrusts, butts
        /// and overheads come back on the same side.
        /// </summary>
        protected virtual bool FlipsOnSwing => !Thrusting && !Butting && !Overhead;
        protected virtual bool TopFromASide => true;
        int BlowLane => IsAttacking ? StrikeLane : NextLane;
        public bool IsOverhead => Overhead;

        /// <summary>
        /// While swinging, Overhead is what Swing locked; while drawing, it is a cut in lane 0 on a
        /// weapon that does not take the top from a side.
        /// </summary>
        protected bool Overhead => _strikeLive && player != null && Current == Strike.Cut && (IsAttacking ? _overheadLocked : BlowLane == 0 && !TopFromASide);
        bool HeadBlow => _strikeLive && BlowLane == 0 && (Current == Strike.Thrust || (Current == Strike.Cut && Overhead));
        /// <summary>
        /// Head blows aim at the target's head, found once per character by name and cached; once
        /// 32 are cached GoneKeys.Drop is run on the cache first. With no head the aim sits 0.8
        /// above the target's root, and the point is shifted sideways by _wobble across the line
        /// from the pivot, so a high blow can miss.
        /// </summary>
        protected override Vector2 AimAt
        {
            get
            {
                Vector2 aimed = base.AimAt;
                if (!HeadBlow) return aimed;
                Character target = player.AimTarget != null ? player.AimTarget : player.FaceLock;
                if (target == null || !target.IsAlive || target == player) return aimed;
                if (!Heads.TryGetValue(target, out Transform head) || head == null) {
                    if (Heads.Count >= 32) GoneKeys.Drop(Heads);
                    Heads[target] = head = BodyKit.Find(target.transform, "Head");
                }
                Vector2 point = head != null ? (Vector2)head.position : (Vector2)target.transform.position + Vector2.up * 0.8f;
                Vector2 across = point - (Vector2)pivot.position;
                if (!(across.sqrMagnitude > 0.0001f)) return point;
                return point + new Vector2(-across.y, across.x).normalized * _wobble;
            }
        }

        /// <summary>
        /// Runs as a player's draw begins. It decides whether the draw rides an open hook window,
        /// then if the planned lane belongs to the other side and not this one, moves the blade
        /// across to it.
        /// </summary>
        void LeadFromStance()
        {
            _hookFollow = Time.time < _hookOpenUntil;
            if (_hookFollow) _hookOpenUntil = -1f; // one window, one answer - spent or stale, never renewed.
            if (_planned == null) return;
            int lane = _planned.Value;
            if (LaneForSide(Side) != lane && LaneForSide(-Side) == lane) TakeLaneSide(-Side);
        }

        public override bool EdgeLive => IsAttacking && !Bashing && !Butting && !Hooking;

        /// <summary>
        /// A thrust-like blow is always out front; a cut only within cutArc degrees either side of
        /// the aim.
        /// </summary>
        public bool OutFront => Thrusting || Mathf.Abs(Mathf.DeltaAngle(_aimAngle, BladeAngle)) <= cutArc;

        public override bool HandlesSecondary => (grips != null && grips.Length > 1) || Lightsaber.Is(this);

        protected override bool BusyHands => Mathf.Abs(_reachT - _gripWant) > 0.05f || Mathf.Abs(_turnT - _gripWant) > 0.05f || Mathf.Abs(_closeT - _gripWant) > 0.05f;

        public override WeaponType WoundType => KindOf(CurrentGrip, Current);

        /// <summary>
        /// Practice and headless weapons always wound as blunt. Otherwise a bash or thrust takes
        /// the grip's override when set, a butt is always blunt, and a cut takes the grip's cut
        /// override or the weapon's own type.
        /// </summary>
        public WeaponType KindOf(WeaponGrip grip, Strike strike) {
            if (practice || Headless) return WeaponType.Blunt;
            switch (strike) {
                case Strike.Bash: return grip.bashesAs != WeaponType.None ? grip.bashesAs : WeaponType.Bash;
                case Strike.Butt: return WeaponType.Blunt;
                case Strike.Thrust: return grip.thrustsAs != WeaponType.None ? grip.thrustsAs : this is PiercingWeapon ? weaponType : WeaponType.Spear;
                default: return grip.cutsAs != WeaponType.None ? grip.cutsAs : weaponType;
            }
        }

        public override DamageMix Mix => MixOf(CurrentGrip, Current);

        /// <summary>
        /// A reversed grip adds reversedReach and the choke subtracts its slide up the blade.
        /// </summary>
        protected override float ReachBonus => (CurrentGrip.reversed ? reversedReach : 0f) - _choke;

        protected virtual float LongestBlow => stabReach;

        /// <summary>
        /// Hold reach plus the longest blow plus BladeLying.
        /// </summary>
        public float ListedReach => HoldReach + LongestBlow + BladeLying;

        /// <summary>
        /// The blow was blocked or parried. It ends the string, zeroes the combo and owes the
        /// larger lockout. A parry records which blow it caught, when and by whom, and clears the
        /// cached stun so ParryStun works it out afresh. With nothing being swung the lockout goes
        /// straight into the cooldown.
        /// </summary>
        public void Caught(bool parried, Character by = null) {
            StringBroken = true;
            _chainQueued = false;
            _chained = _floorChained = false;
            _combo = 0;
            _lockAfter = Mathf.Max(_lockAfter, parried ? parriedLockout : blockedLockout);
            if (parried) {
                _parriedBlow = _blowId;
                _parriedAt = Time.time;
                _parrier = by;
                _stun = 0f;
            }
            if (!IsAttacking) _cooldownTimer = Mathf.Max(_cooldownTimer, _lockAfter);
        }

        /// <summary>
        /// Holds rolling while the parried blow is still the current one and either still swinging
        /// or within parriedLockout of ending, or while the parry is younger than both StunCap and
        /// ParryStun.
        /// </summary>
        public bool ParryHoldsRoll => _parriedBlow >= 0
            && ((_parriedBlow == _blowId && (IsAttacking || TimeSinceAttackEnded < parriedLockout))
                || (Time.time < _parriedAt + StunCap && Time.time < _parriedAt + ParryStun()));

        /// <summary>
        /// The stun is the longer of parriedLockout and the parrier's riposte length plus
        /// riposteStunBuffer, using this weapon's own riposte if no parrier's melee weapon is
        /// found. Example: riposte 0.5 + 0.4 = 0.9 s beats 0.65. It is cached once the parrier is
        /// known or the look window has closed.
        /// </summary>
        float ParryStun() {
            if (_stun > 0f) return _stun;
            if (_parrier == null && Time.time < _parriedAt + ParrierLookFor) _parrier = ParrierNear();
            MeleeWeapon answer = AnswerOf(_parrier);
            float stun = Mathf.Max(parriedLockout, (answer != null ? answer : this).RiposteLength(true) + riposteStunBuffer);
            if (answer != null || Time.time >= _parriedAt + ParrierLookFor) _stun = stun;
            return stun;
        }

        /// <summary>
        /// Nearest living other character within 6 units whose last block was a parry made within
        /// half a second of the parry on this weapon.
        /// </summary>
        Character ParrierNear() {
            if (player == null) return null;
            Vector2 at = player.transform.position;
            Character best = null;
            float bestSqr = ParrierReach * ParrierReach;
            foreach (Character other in Character.All) {
                if (other == null || other == player || !other.IsAlive || !other.LastBlockWasParry || Mathf.Abs(other.LastBlockTime - _parriedAt) > ParrierLookFor) continue;
                float sqr = ((Vector2)other.transform.position - at).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = other; }
            }
            return best;
        }

        /// <summary>
        /// The main-hand weapon (or the wielded one when there is no inventory) if it is melee,
        /// else the off-hand melee weapon, else null.
        /// </summary>
        static MeleeWeapon AnswerOf(Character who) {
            if (who == null) return null;
            CharacterInventory inventory = CharacterInventory.Of(who);
            if ((inventory != null && inventory.CurrentWeaponHeld != null ? inventory.CurrentWeaponHeld.Weapon : ProceduralWeapon.Wielded(who)) is MeleeWeapon held) return held;
            if (inventory == null || inventory.OffHandHeld == null) return null;
            return inventory.OffHandHeld.Weapon as MeleeWeapon;
        }

        public bool StringBroken { get; private set; }

        /// <summary>
        /// Breaks the string and voids the press with the owner. A blow in flight bounces. A draw
        /// or a windup of at least 0.05 is dropped and costs 60% of the bounce cooldown; below that
        /// nothing more is done.
        /// </summary>
        public void BreakOff() {
            StringBroken = true;
            VoidOwner(VoidWhy.BrokenOff);
            if (IsAttacking) { Bounce(); return; }
            _chainQueued = false;
            _chained = _floorChained = false;
            _combo = 0;
            if (!_winding && Windup < 0.05f) return;
            _winding = false; _strikeLive = false; _seqNext = -1; Windup = 0f; _planned = null;
            _cooldownTimer = Mathf.Max(_cooldownTimer, bounceCooldown * 0.6f);
        }

        /// <summary>
        /// One free blow per block: a full block within riposteWindow plus 0.4 s, remembered by its
        /// block time so the same block never grants a second.
        /// </summary>
        protected override bool TakeFreeBlow() {
            if (player == null || Time.time - player.LastBlockTime > riposteWindow + 0.4f || _freeFrom == player.LastBlockTime) return false;
            if (player.LastBlockWasPartial) return false;
            _freeFrom = player.LastBlockTime;
            return true;
        }

        /// <summary>
        /// Damage shares by wound kind; for a blunt cut, spikes moves that much of the third share
        /// into the second. Pierce is half armorPierce for bash, butt and hook, otherwise
        /// armorPierce plus the grip's pierce clamped to 1. Example: 0.3 and 0.2 give 0.5 for a cut
        /// and 0.15 for a bash.
        /// </summary>
        public DamageMix MixOf(WeaponGrip grip, Strike strike) {
            WeaponType kind = KindOf(grip, strike);
            DamageMix mix;
            switch (kind) {
                case WeaponType.Sword: mix = new DamageMix(0.85f, 0.05f, 0.1f, 0f); break;
                case WeaponType.Spear: mix = this is PiercingWeapon ? new DamageMix(0.12f, 0.83f, 0.05f, 0f) : new DamageMix(0.05f, 0.9f, 0.05f, 0f); break;
                case WeaponType.Blunt:
                    mix = grip.reversed && strike == Strike.Cut ? new DamageMix(0f, 0.15f, 0.85f, 0f)
                        : strike == Strike.Cut ? new DamageMix(0f, spikes, 1f - spikes, 0f)
                        : new DamageMix(0f, 0f, 1f, 0f);
                    break;
                default: mix = DamageMix.Of(Wounds.KindFor(kind)); break;
            }
            float pierce = strike == Strike.Bash || strike == Strike.Butt || strike == Strike.Hook
                ? armorPierce * 0.5f
                : Mathf.Clamp01(armorPierce + grip.pierce);
            return mix.WithPierce(pierce);
        }

        public bool Headless { get; set; }

        /// <summary>
        /// Example: a sword's thrust in a grip of damage 1 deals 1 * 0.85 * 1.1 = 0.935; a
        /// PiercingWeapon thrust keeps 1 before PointPower, a blunt one drops PointPower, and a
        /// headless weapon takes 0.55 of all of it.
        /// </summary>
        public float PowerOf(WeaponGrip grip, Strike strike) =>
            (Headless ? 0.55f : 1f) * grip.damage
            * (strike != Strike.Thrust ? 1f : (this is PiercingWeapon ? 1f : stabDamage) * (KindOf(grip, strike) == WeaponType.Blunt ? 1f : PointPower));

        public int GripCount => grips == null || grips.Length == 0 ? 1 : grips.Length;

        public int GripIndex => grips == null || grips.Length == 0 ? 0 : Mathf.Clamp(_grip, 0, grips.Length - 1);

        public WeaponGrip GripAt(int index) => grips == null || grips.Length == 0 ? CurrentGrip : grips[Mathf.Clamp(index, 0, grips.Length - 1)];

        public float? AltPreference { get; set; }

        /// <summary>
        /// Only a thrust with gapChance above 0 within gapRange of body edges can find a gap. An
        /// NPC's skill scales the chance from 0.6x to 1.4x, and anyone else counts as 0.5 skill.
        /// Example: gapChance 0.3 at skill 1 gives 0.42.
        /// </summary>
        public float GapOdds(Character by, Character at, bool thrust) {
            if (gapChance <= 0f || !thrust || by == null || at == null) return 0f;
            if (Vector2.Distance(by.transform.position, at.transform.position) - by.Radius - at.Radius > gapRange) return 0f;
            float skill = by.TryGetComponent(out NpcBrain brain) && brain.skill >= 0f ? brain.skill : 0.5f;
            return Mathf.Clamp01(gapChance * Mathf.Lerp(0.6f, 1.4f, skill));
        }

        public bool FindsGap(Character at) {
            float odds = player != null ? GapOdds(player, at, IsAttacking && Current == Strike.Thrust) : 0f;
            return odds > 0f && UnityEngine.Random.value < odds;
        }

        /// <summary>
        /// True when a thrusting or cutting blow from a gap-seeking weapon is swung within gapRange
        /// of the target's body edge.
        /// </summary>
        public bool PointAtGrips(Character at) {
            if (gapChance <= 0f || player == null || at == null || !IsAttacking || (Current != Strike.Thrust && Current != Strike.Cut)) return false;
            return Vector2.Distance(player.transform.position, at.transform.position) - player.Radius - at.Radius <= gapRange;
        }

        public override float StrikePower => PowerOf(CurrentGrip, Current);

        Strike StrikeFor(StrikeInput input) {
            WeaponGrip grip = CurrentGrip;
            switch (input) {
                case StrikeInput.Alt: return grip.alt;
                case StrikeInput.Close: return grip.close;
                default: return grip.attack;
            }
        }

        /// <summary>
        /// The grip needs a close blow and a living, standing target. A reversed grip counts as
        /// close only at 0.45 of closeGap: 0.35 becomes about 0.16.
        /// </summary>
        bool TooClose() {
            if (CurrentGrip.close == Strike.None || player == null) return false;
            Character target = player.AimTarget != null ? player.AimTarget : player.FaceLock;
            if (target == null || !target.IsAlive || target.IsDown) return false;
            return Vector2.Distance(player.transform.position, target.transform.position) - player.Radius - target.Radius
                < closeGap * (CurrentGrip.reversed ? 0.45f : 1f);
        }

        /// <summary>
        /// An explicit minGap shrinks with the choke but never below the smaller of itself and
        /// PoleGap: minGap 0.5 with choke 0.3 gives max(0.2, 0.3) = 0.3. With minGap negative it is
        /// worked out once from the sound voice and name and cached in _autoGap.
        /// </summary>
        public float MinGap {
            get {
                if (minGap >= 0f) return _choke > 0f ? Mathf.Max(minGap - _choke, Mathf.Min(minGap, PoleGap)) : minGap;
                if (_autoGap < 0f) {
                    string voice = CombatSounds.Voice(this);
                    string lower = name.ToLowerInvariant();
                    bool pole = voice == "Thrust" || voice == "Pole" || voice == "Polearm" || voice == "Staff"
                        || lower.Contains("scythe") || lower.Contains("polehammer") || lower.Contains("lance");
                    _autoGap = pole ? PoleGap : 0f;
                }
                return _autoGap;
            }
        }

        public bool ReachesClose => Current == Strike.Bash || Current == Strike.Hook || Current == Strike.Butt;

        /// <summary>
        /// The close blow replaces the pressed one only when crowded and neither a ready master
        /// strike nor a feint follow or riposte rules it out.
        /// </summary>
        StrikeInput PickInput(bool alt) {
            if (!TooClose() || player.MasterStrikeReady || NoCloseBlow) return alt ? StrikeInput.Alt : StrikeInput.Normal;
            return StrikeInput.Close;
        }

        /// <summary>
        /// No close blow while a feint's follow window is open, or while a parry made within
        /// riposteWindow is being answered.
        /// </summary>
        bool NoCloseBlow => Time.time - FeintedAt <= feintRecovery + feintFollowWindow
            || (player != null && player.LastBlockWasParry && Time.time - player.LastBlockTime < riposteWindow);

        /// <summary>
        /// A guard click with no shield on the holder, from the main hand only.
        /// </summary>
        bool GuardPress => player != null && !InOffHand && player.GuardClicked && Shield.On(player) == null;

        /// <summary>
        /// A guard click plus attack press becomes a shove only when someone is within the close
        /// gap plus the longer of bash and butt reach, plus 0.5.
        /// </summary>
        bool GuardShove => GuardPress && !NoCloseBlow && player.GuardAttackPressed
            && player.SomeoneToShove(closeGap + Mathf.Max(bashReach, buttReach) + 0.5f);

        Strike ShoveStrike => CurrentGrip.close != Strike.None && CurrentGrip.close != Strike.Throw ? CurrentGrip.close : Strike.Bash;

        /// <summary>
        /// Reading this property has a side effect: a guard click that is not a shove extends
        /// _clickKeptUntil.
        /// </summary>
        protected override bool ReadsInputThisFrame {
            get {
                bool shove = GuardShove;
                if (GuardPress && !shove) _clickKeptUntil = Time.time + 0.25f;
                bool kept = Time.time < _clickKeptUntil && player != null && !player.IsGuarding;
                return base.ReadsInputThisFrame | shove | kept;
            }
        }

        void Begin(StrikeInput input, Strike strike) {
            CurrentInput = input;
            Current = strike;
            _strikeLive = true;
        }

        /// <summary>
        /// Draw share by strike: a bash draws half, a butt 0.7, a thrust or hook 0.9, a cut the
        /// whole, all times the grip's windup.
        /// </summary>
        float StrikeWindup => CurrentGrip.windup
            * (Current == Strike.Bash ? 0.5f : Current == Strike.Butt ? 0.7f : Current == Strike.Thrust || Current == Strike.Hook ? 0.9f : 1f);

        void Throw() {
            CharacterInventory inventory = player != null ? player.GetComponentInChildren<CharacterInventory>(true) : null;
            if (inventory != null) inventory.ThrowWeapon();
        }

        public int Grip => _grip;

        /// <summary>
        /// Tries the grips after the current one in turn, wrapping round, and switches to the first
        /// that can be taken.
        /// </summary>
        public bool SwitchGrip() {
            for (int step = 1; step < GripCount; step++) {
                int to = (_grip + step) % GripCount;
                if (CanTake(to)) return SwitchGrip(to);
            }
            return false;
        }

        int FirstTakeable() {
            for (int i = 0; i < GripCount; i++) if (CanTake(i)) return i;
            return -1;
        }

        /// <summary>
        /// A two-handed grip cannot be taken while the off hand is full; with no grips or a
        /// one-handed grip it always can.
        /// </summary>
        public bool CanTake(int grip) =>
            grips == null || grips.Length == 0 || !grips[Mathf.Clamp(grip, 0, grips.Length - 1)].bothHands || !OffHandTaken;

        public override bool InBothHands => !oneHanded || CurrentGrip.bothHands;

        /// <summary>
        /// Only between blows, drawn, with a holder and more than one grip. A turn made mid-string
        /// marks _turnedInString so StringGrace lengthens, and the cooldown is at least
        /// gripSwitchTime. The springs are left to ease over rather than snapped, and the frame is
        /// stored so StepAttack does not turn again on the same press.
        /// </summary>
        public bool SwitchGrip(int to) {
            if (grips == null || grips.Length < 2 || IsAttacking || _winding || !IsDrawn || player == null) return false;
            to = Mathf.Clamp(to, 0, grips.Length - 1);
            if (to == _grip || !CanTake(to)) return false;
            if (!StringBroken && _cooldownTimer > 0f && TimeSinceAttackEnded < comboGrace) _turnedInString = Time.time;
            _grip = to;
            _gripTurnedFrame = Time.frameCount;
            _cooldownTimer = Mathf.Max(_cooldownTimer, gripSwitchTime);
            ApplyGrip(false);
            Current = CurrentGrip.attack;
            _strikeLive = false;
            Noise.Make(transform.position, 1.5f, NoiseKind.Scuffle, player);
            return true;
        }

        /// <summary>
        /// With now, the springs and choke are snapped straight to the grip; otherwise only the
        /// targets change and TickGrip eases toward them. Either way the side is re-applied so the
        /// edge look follows the grip's face.
        /// </summary>
        void ApplyGrip(bool now = false) {
            WeaponGrip grip = CurrentGrip;
            _gripWant = grip.reversed ? 1f : 0f;
            switchEdgeSide = _baseEdgeSide ^ grip.otherFace;
            if (now) {
                _reachT = _turnT = _closeT = _gripWant;
                _reachV = _turnV = _closeV = 0f;
                _choke = grip.choke;
                _chokeV = 0f;
            }
            SetSide(Side);
        }

        /// <summary>
        /// A sheathed or holderless weapon returns to grip 0, and a grip that can no longer be
        /// taken gives way to the first that can; both snap at once. Otherwise the choke springs on
        /// its own, and the three grip springs chase their targets in order.
        /// </summary>
        void TickGrip(float dt) {
            bool idle = player == null || IsSheathed;
            int takeable = idle ? 0 : FirstTakeable();
            if (idle ? _grip != 0 : !CanTake(_grip) && takeable >= 0 && takeable != _grip) {
                _grip = takeable;
                Current = CurrentGrip.attack;
                _strikeLive = false;
                ApplyGrip(true);
                return;
            }
            float time = Mathf.Max(0.08f, gripSwitchTime);
            // Example: gripSwitchTime 0.35 gives (4 / 0.105)^2, about 1451, for reach and close,
            // and (4 / 0.175)^2, about 522, for the slower, bouncier turn.
            float stiffness = Mathf.Pow(4f / (time * 0.3f), 2f);
            bool choking = Mathf.Abs(_choke - CurrentGrip.choke) > 0.0005f || Mathf.Abs(_chokeV) > 0.001f;
            if (choking) Spring.Step(ref _choke, ref _chokeV, CurrentGrip.choke, stiffness, 0.9f, dt);
            bool reversed = _gripWant > 0.5f;
            float want = reversed ? 1f : 0f;
            // All three springs at rest: a choke still moving only needs a new pose, and otherwise
            // the blade is remeasured once.
            if (Mathf.Abs(_reachT - want) < 0.001f && Mathf.Abs(_turnT - want) < 0.001f && Mathf.Abs(_closeT - want) < 0.001f
                && Mathf.Abs(_reachV) + Mathf.Abs(_turnV) + Mathf.Abs(_closeV) < 0.01f) {
                if (choking) {
                    _gripMeasured = false;
                    PoseGrip();
                    return;
                }
                if (!_gripMeasured) {
                    _gripMeasured = true;
                    RemeasureBlade();
                }
                return;
            }
            _gripMeasured = false;
            float reachTo, turnTo, closeTo;
            // Going reversed, the off hand reaches out first, the weapon turns once reach passes
            // 0.8, and the main hand closes once the turn passes 0.9. Coming back the order runs
            // the other way: open, then turn below 0.25 of close, then pull the hand back below
            // 0.1 of turn.
            if (reversed) {
                reachTo = 1f;
                turnTo = _reachT > 0.8f ? 1f : 0f;
                closeTo = _turnT > 0.9f ? 1f : 0f;
            } else {
                closeTo = 0f;
                turnTo = _closeT < 0.25f ? 0f : 1f;
                reachTo = _turnT < 0.1f ? 0f : 1f;
            }
            float turnStiffness = Mathf.Pow(4f / (time * 0.5f), 2f);
            Spring.Step(ref _reachT, ref _reachV, reachTo, stiffness, 0.85f, dt);
            Spring.Step(ref _turnT, ref _turnV, turnTo, turnStiffness, 0.6f, dt);
            Spring.Step(ref _closeT, ref _closeV, closeTo, stiffness * 1.5f, 0.9f, dt);
            PoseGrip();
        }

        Vector2 AlongBlade(float share) => Vector2.Lerp(_bladeBase, _bladeTip, share);

        /// <summary>
        /// Turn 0 gives flip 1 and turn 1 gives flip -1 through a cosine, so the Turn's y scale
        /// passes through the weapon end over end. The sign is kept with a magnitude of at least
        /// 0.03 so the scale is never zero. The lift peaks at half a turn, the hold point slides
        /// from the back hand toward the turned point and back along the blade by the choke, and
        /// the off hand follows it by reach.
        /// </summary>
        void PoseGrip() {
            float reach = Mathf.Clamp01(_reachT);
            float turn = _turnT;
            float close = Mathf.Clamp01(_closeT);
            Vector2 lead = AlongBlade(reversedHands.x);
            Vector2 back = AlongBlade(reversedHands.y);
            Vector2 turned = _mainHome + (lead - back);
            float flip = Mathf.Cos(Mathf.Clamp(turn, -0.15f, 1.15f) * Mathf.PI);
            flip = Mathf.Sign(flip) * Mathf.Max(Mathf.Abs(flip), 0.03f);
            float arc = Mathf.Sin(Mathf.Clamp01(turn) * Mathf.PI);
            Vector2 lift = transform.InverseTransformVector(Vector3.up * (gripLift * arc));
            Vector2 along = (_bladeTip - _bladeBase).sqrMagnitude > 0.0001f ? (_bladeTip - _bladeBase).normalized : Vector2.up;
            Vector2 hold = Vector2.Lerp(back, turned, Mathf.Clamp01(turn)) + lift - along * _choke;
            if (_turn != null) {
                _turn.localPosition = new Vector3(hold.x, hold.y, _turn.localPosition.z);
                _turn.localScale = new Vector3(_edgeMirror, flip, 1f);
            }
            if (weaponSprite)
                weaponSprite.transform.localRotation = _turn != null ? Quaternion.Inverse(_turn.localRotation) * _spriteHomeRot : _spriteHomeRot;
            offGrip.localPosition = Vector2.Lerp(_offHome, hold, reach);
            offGrip.localRotation = _offHomeRot;
            // Once flip goes negative the weapon is turned hilt-first, and the hitbox moves onto
            // the hilt.
            HiltStrikes(flip < 0f);
            Vector2 blade = (_bladeTip - _bladeBase).sqrMagnitude > 0.0001f ? (_bladeTip - _bladeBase).normalized : Vector2.up;
            // The main hand slides up to 0.06 back along the blade, fully once a third of the turn
            // is done and less as the close spring settles.
            float slide = Mathf.Clamp01(turn * 3f) * (1f - close);
            mainGrip.localPosition = _mainHome - blade * (0.06f * slide);
            mainGrip.localRotation = _mainHomeRot;
        }

        /// <summary>
        /// Captures home poses and works out the blade segment from the hitbox's long half-extent
        /// along spriteBladeAngle, in the weapon's space; without a hitbox the blade is 0.6 long
        /// from the main hand. Then it finds how far the sprite reaches behind the blade base for
        /// the pommel and makes the Turn transform.
        /// </summary>
        void MeasureReversed() {
            if (weaponSprite) _spriteHomePos = weaponSprite.transform.localPosition;
            _mainHome = mainGrip.localPosition;
            _offHome = offGrip.localPosition;
            _mainHomeRot = mainGrip.localRotation;
            _offHomeRot = offGrip.localRotation;
            WeaponDamage damage = GetComponentInChildren<WeaponDamage>(true);
            Collider2D hitbox = damage != null ? damage.GetComponent<Collider2D>() : null;
            if (hitbox == null) {
                _bladeBase = _mainHome;
                _bladeTip = _mainHome + ProceduralWeapon.AngleToDirection(spriteBladeAngle) * 0.6f;
                return;
            }
            _hitboxLook = hitbox.transform;
            _hitboxHomePos = _hitboxLook.localPosition;
            _hitboxHomeRot = _hitboxLook.localRotation;
            float half = hitbox switch {
                CapsuleCollider2D capsule => (capsule.direction == CapsuleDirection2D.Vertical ? capsule.size.y : capsule.size.x) * 0.5f,
                BoxCollider2D box => Mathf.Max(box.size.x, box.size.y) * 0.5f,
                CircleCollider2D circle => circle.radius,
                _ => 0.3f
            };
            Vector2 dir = ProceduralWeapon.AngleToDirection(spriteBladeAngle);
            _bladeBase = transform.InverseTransformPoint(hitbox.transform.TransformPoint(hitbox.offset - dir * half));
            _bladeTip = transform.InverseTransformPoint(hitbox.transform.TransformPoint(hitbox.offset + dir * half));
            _hitbox = hitbox;
            _hitboxHomeOffset = hitbox.offset;
            _hitboxHomeSize = hitbox is BoxCollider2D homeBox ? homeBox.size : hitbox is CapsuleCollider2D homeCapsule ? homeCapsule.size : Vector2.zero;
            Vector2 along = (_bladeTip - _bladeBase).sqrMagnitude > 0.0001f ? (_bladeTip - _bladeBase).normalized : dir;
            // The pommel is the furthest sprite corner behind the blade base along the blade,
            // never ahead of it. If it is less than 0.05 behind, a length of 0.15 behind is used
            // instead.
            float pommel = -0.15f;
            if (weaponSprite && weaponSprite.sprite != null) {
                Bounds bounds = weaponSprite.sprite.bounds;
                Transform sprite = weaponSprite.transform;
                pommel = 0f;
                for (int x = 0; x < 2; x++) {
                    for (int y = 0; y < 2; y++) {
                        Vector3 corner = new Vector3(x == 0 ? bounds.min.x : bounds.max.x, y == 0 ? bounds.min.y : bounds.max.y, 0f);
                        Vector2 local = transform.InverseTransformPoint(sprite.TransformPoint(corner));
                        pommel = Mathf.Min(pommel, Vector2.Dot(local - _bladeBase, along));
                    }
                }
                if (pommel > -0.05f) pommel = -0.15f;
            }
            Vector2 hiltEnd = _bladeBase + along * pommel;
            Vector2 guard = _bladeBase + along * 0.04f;
            _hiltLength = Vector2.Distance(hiltEnd, guard);
            _hiltOffset = hitbox.transform.InverseTransformPoint(transform.TransformPoint((hiltEnd + guard) * 0.5f));
            MakeTurn();
        }

        /// <summary>
        /// Made once. The sprite and hitbox are reparented keeping their world pose, so turning and
        /// mirroring the Turn carries both.
        /// </summary>
        void MakeTurn() {
            if (_turn != null || !weaponSprite) return;
            _turn = new GameObject("Turn").transform;
            _turn.SetParent(transform, false);
            _turn.localPosition = AlongBlade(reversedHands.y);
            _turn.localRotation = Quaternion.Euler(0f, 0f, spriteBladeAngle - 90f);
            _turn.localScale = Vector3.one;
            weaponSprite.transform.SetParent(_turn, true);
            if (_hitboxLook != null) _hitboxLook.SetParent(_turn, true);
        }

        /// <summary>
        /// Moves the hitbox onto the hilt segment, setting its longer axis to the hilt length (at
        /// least 0.08), or back to its home offset and size. Only box and capsule sizes are
        /// changed. Clearing _gripMeasured makes TickGrip remeasure the blade at its next rest.
        /// </summary>
        void HiltStrikes(bool hilt) {
            if (_hitbox == null || hilt == _hiltStrikes) return;
            _hiltStrikes = hilt;
            _gripMeasured = false;
            _hitbox.offset = hilt ? _hiltOffset : _hitboxHomeOffset;
            Vector2 size = _hitboxHomeSize;
            if (hilt) {
                if (size.y >= size.x) size.y = Mathf.Max(0.08f, _hiltLength);
                else size.x = Mathf.Max(0.08f, _hiltLength);
            }
            if (_hitbox is BoxCollider2D box) { box.size = size; return; }
            if (_hitbox is CapsuleCollider2D capsule) capsule.size = size;
        }

        /// <summary>
        /// Picks an NPC's blow in this order: a random alternate at npcAltChance (a hook at 15% of
        /// it: 0.3 becomes 0.045, unless AltPreference is set), a skill-scaled hook into a raised
        /// shield, an explicit WantStrike, dropping a hook too close in, then a skill-weighted
        /// close blow. None or Throw falls back to the grip's attack.
        /// </summary>
        void ChooseNpcStrike() {
            _npcChosen = true;
            Strike alt = CurrentGrip.alt;
            bool useAlt = (alt == Strike.Cut || alt == Strike.Thrust || alt == Strike.Bash || alt == Strike.Butt || alt == Strike.Hook)
                && UnityEngine.Random.value < (AltPreference ?? (alt == Strike.Hook ? npcAltChance * 0.15f : npcAltChance));
            Character target = player != null ? (player.AimTarget != null ? player.AimTarget : player.FaceLock) : null;
            Shield shield = target != null && target.IsGuarding ? Shield.On(target) : null;
            float skill = player != null && player.TryGetComponent(out NpcBrain brain) && brain.skill >= 0f ? Mathf.Clamp01(brain.skill) : 0.5f;
            if (alt == Strike.Hook && shield != null && shield.Raised)
                useAlt = UnityEngine.Random.value < Mathf.Lerp(0.35f, 0.85f, skill);
            if (WantStrike.HasValue && (WantStrike == CurrentGrip.attack || WantStrike == alt))
                useAlt = WantStrike != CurrentGrip.attack;
            WantStrike = null;
            if (useAlt && alt == Strike.Hook && target != null
                && Vector2.Distance(player.transform.position, target.transform.position) - player.Radius - target.Radius < Reach * HookNear
                && UnityEngine.Random.value < Mathf.Lerp(0.6f, 1f, skill))
                useAlt = false;
            StrikeInput input = TooClose() && !NoCloseBlow && UnityEngine.Random.value < Mathf.Lerp(npcCloseChance, 0.9f, skill * skill)
                ? StrikeInput.Close : useAlt ? StrikeInput.Alt : StrikeInput.Normal;
            Strike strike = StrikeFor(input);
            if (strike == Strike.None || strike == Strike.Throw) {
                input = StrikeInput.Normal;
                strike = CurrentGrip.attack;
            }
            Begin(input, strike);
        }

        public bool InCloseRange => TooClose();

        /// <summary>
        /// Logs the blow as (strike, lane, grip). A blow that is not a follow-up starts a new log,
        /// and only the last 8 are kept. A finish found by MatchCombo empties the log, so the next
        /// finish needs its steps thrown afresh.
        /// </summary>
        void Record() {
            if (!_chained) _steps.Clear();
            _steps.Add((Current, _locked ?? StrikeLane, _grip));
            if (_steps.Count > 8) _steps.RemoveAt(0);
            Finishing = MatchCombo();
            if (Finishing == null) return;
            _steps.Clear();
            if (PlayerMovement.Mine(player)) {
                CameraFeel.Current?.Punch(0.05f);
                CameraShaker.Shake(CameraShaker.Kind.LandedHit, 0.4f);
            }
        }

        /// <summary>
        /// The longest usable recipe whose steps match the tail of the log; between equal lengths
        /// the earlier recipe in combos wins.
        /// </summary>
        ComboRecipe MatchCombo() {
            ComboRecipe best = null;
            if (combos == null) return null;
            foreach (ComboRecipe recipe in combos) {
                if (!Usable(recipe) || recipe.steps.Length > _steps.Count) continue;
                if (best != null && best.steps.Length >= recipe.steps.Length) continue;
                bool fits = true;
                int from = _steps.Count - recipe.steps.Length;
                for (int i = 0; i < recipe.steps.Length && fits; i++) fits = Fits(recipe.steps[i], _steps[from + i]);
                if (fits) best = recipe;
            }
            return best;
        }

        /// <summary>
        /// A step left as None strike, Any side or negative grip matches anything on that count.
        /// </summary>
        static bool Fits(ComboStep want, (Strike strike, int lane, int grip) done) {
            if (want.strike != Strike.None && want.strike != done.strike) return false;
            if (want.side != ComboSide.Any && SideLane(want.side) != done.lane) return false;
            return want.grip < 0 || want.grip == done.grip;
        }

        /// <summary>
        /// At least two non-null steps, three for a knockdown, and some later step must differ from
        /// the first in strike, side or grip where both name one. A recipe repeating the same step
        /// is not usable.
        /// </summary>
        public static bool Usable(ComboRecipe recipe) {
            if (recipe == null || recipe.steps == null || recipe.steps.Length < 2) return false;
            if (recipe.bonus == ComboBonus.Knockdown && recipe.steps.Length < 3) return false;
            ComboStep first = recipe.steps[0];
            foreach (ComboStep step in recipe.steps) if (step == null) return false;
            for (int i = 1; i < recipe.steps.Length; i++) {
                ComboStep step = recipe.steps[i];
                if ((step.strike != first.strike && step.strike != Strike.None && first.strike != Strike.None)
                    || (step.side != first.side && step.side != ComboSide.Any && first.side != ComboSide.Any)
                    || (step.grip != first.grip && step.grip >= 0 && first.grip >= 0))
                    return true;
            }
            return false;
        }

        static int SideLane(ComboSide side) {
            switch (side) {
                case ComboSide.Left: return -1;
                case ComboSide.Right: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Finds the recipe to continue. For each usable recipe it tries the longest prefix already
        /// thrown first, working down: the prefix must match the tail of the log, the remaining
        /// steps must fit in blowsLeft, and the next step must be throwable in this grip. Example:
        /// log [Cut Left, Cut Right] with recipe [Cut Left, Cut Right, Thrust] and one blow left
        /// yields a Thrust with no lane.
        /// </summary>
        public bool NextComboStep(bool carryingOn, int blowsLeft, out Strike strike, out int? lane) {
            strike = Strike.None;
            lane = null;
            if (combos == null || blowsLeft < 1) return false;
            int done = carryingOn ? _steps.Count : 0;
            ComboRecipe best = null;
            int bestAt = -1;
            foreach (ComboRecipe recipe in combos) {
                if (!Usable(recipe)) continue;
                for (int at = Mathf.Min(done, recipe.steps.Length - 1); at >= 0; at--) {
                    if (recipe.steps.Length - at > blowsLeft || (at <= bestAt && best != null)) break;
                    bool fits = true;
                    for (int i = 0; i < at && fits; i++) fits = Fits(recipe.steps[i], _steps[done - at + i]);
                    if (fits && Throwable(recipe.steps[at])) {
                        best = recipe;
                        bestAt = at;
                        break;
                    }
                }
            }
            if (best == null) return false;
            ComboStep next = best.steps[bestAt];
            strike = next.strike == Strike.None ? CurrentGrip.attack : next.strike;
            lane = next.side != ComboSide.Any ? SideLane(next.side) : (int?)null;
            return true;
        }

        /// <summary>
        /// The step's grip must be the current one if it names one, and its strike must be this
        /// grip's attack or alternate.
        /// </summary>
        bool Throwable(ComboStep step) =>
            (step.grip < 0 || step.grip == GripIndex)
            && (step.strike == Strike.None || step.strike == CurrentGrip.attack || step.strike == CurrentGrip.alt);

        public Strike? WantStrike { get; set; }

        /// <summary>
        /// A damage finish scales the damage, a stagger finish the poise; other bonuses leave both
        /// alone.
        /// </summary>
        public static void FinishScale(ComboRecipe finish, ref float damage, ref float poise) {
            if (finish == null) return;
            if (finish.bonus == ComboBonus.Damage) { damage *= finish.amount; return; }
            if (finish.bonus == ComboBonus.Stagger) poise *= finish.amount;
        }

        /// <summary>
        /// Arms one-shot static values read by the next Damage call; Shove and HookHit set both
        /// back to 0 straight after their Damage call.
        /// </summary>
        public static void FinishArm(ComboRecipe finish) {
            if (finish == null) return;
            if (finish.bonus == ComboBonus.ArmorPierce) { Damagable.PierceNext = Mathf.Clamp01(finish.amount); return; }
            if (finish.bonus == ComboBonus.Bleed) Damagable.BleedNext = Mathf.Max(0f, finish.amount);
        }

        public static void FinishLanded(ComboRecipe finish, Character target, Vector2 direction) {
            if (finish == null || target == null || !target.IsAlive) return;
            if (finish.bonus == ComboBonus.Knockdown && target.TryGetComponent(out FallOver fall)) {
                fall.Fall(direction, Mathf.Max(0.3f, finish.amount), -1f, false, null);
                return;
            }
            if (finish.bonus == ComboBonus.Disarm && UnityEngine.Random.value < finish.amount) Disarm(target);
        }

        public static void FinishMet(ComboRecipe finish, Character target) {
            if (finish == null || target == null || !target.IsAlive) return;
            if (finish.bonus == ComboBonus.GuardBreak) { target.BreakGuard(Mathf.Max(0.2f, finish.amount)); return; }
            if (finish.bonus == ComboBonus.Disarm && UnityEngine.Random.value < finish.amount) Disarm(target);
        }

        public ComboRecipe FinishingNow => IsAttacking ? Finishing : null;

        /// <summary>
        /// Attempts contact once per blow. The butt reaches buttReach past the close gap, hits
        /// buttDamage and buttPoise times as hard, pushes 1.2x and costs a guard 1.3x more. It
        /// counts as landed only when Shove reports contact.
        /// </summary>
        void BashHit(bool butt = false) {
            _bashLanded = true;
            Character target = player != null ? (player.AimTarget != null ? player.AimTarget : player.FaceLock) : null;
            Strike strike = butt ? Strike.Butt : Strike.Bash;
            using (ContactClient.From(this, butt ? ContactKind.Butt : ContactKind.Bash))
            using (CombatRuntime.Shoving(this, strike, FinishingNow)) {
                if (Shove(player, target, AimDirection, closeGap + (butt ? buttReach : bashReach) + 0.15f,
                        bashDamage * (butt ? buttDamage : 1f) * CurrentGrip.damage, bashPoise * (butt ? buttPoise : 1f),
                        bashPush * (butt ? 1.2f : 1f), bashGuardCost * (butt ? 1.3f : 1f),
                        Wounds.KindFor(KindOf(CurrentGrip, strike)), MixOf(CurrentGrip, strike), FinishingNow))
                    Landed();
            }
        }

        /// <summary>
        /// Order: apply the finish scaling, ask CombatNet for the route, then check the target can
        /// be hit and is within room and in front (dot at least 0.3). A claimed route hands
        /// everything to CombatNet.Bashed. Otherwise a Lightsaber ward blocks for free, a guard
        /// takes the push with guardCost and 60% knockback, and anything else is damaged in the
        /// head (35%) or torso, pushed, and given the finish.
        /// </summary>
        public static bool Shove(Character by, Character target, Vector2 aim, float room, float damage, float poise, float push, float guardCost, WoundKind kind, DamageMix mix, ComboRecipe finish = null) {
            FinishScale(finish, ref damage, ref poise);
            Route route = CombatNet.MeleeRoute(by, target, true);
            if (route == Route.Ignore) return false;
            if (by == null || target == null || !target.IsAlive || target.IsDown || target.Health == null || target.Health.IgnoresHits || WeaponDamage.Allied(by, target)) return false;
            Vector2 between = target.transform.position - by.transform.position;
            if (between.magnitude - by.Radius - target.Radius > room || between.sqrMagnitude < 0.0001f || Vector2.Dot(between.normalized, aim) < 0.3f) return false;
            Vector2 dir = between.normalized;
            if (route == Route.Claim) {
                Hurtbox claimed = Aiming.Find(target, UnityEngine.Random.value < 0.35f ? Hurtbox.Region.Head : Hurtbox.Region.Torso) ?? Aiming.Find(target, Hurtbox.Region.Torso);
                CombatNet.Bashed(by, target, damage, poise, dir, push, guardCost, claimed, kind, mix, by.transform.position);
                return true;
            }
            if (Lightsaber.Wards(target, ProceduralWeapon.Wielded(by))) {
                target.Block(false, dir * push, target.Drawn + Vector2.up * 0.5f, 0f, false, false);
                return true;
            }
            if (target.Guards(by.transform.position, true)) {
                target.Block(false, dir * push, target.Drawn + Vector2.up * 0.5f, guardCost, false, false);
                target.AddKnockback(dir * push * 0.6f);
                FinishMet(finish, target);
                return true;
            }
            Hurtbox hurtbox = Aiming.Find(target, UnityEngine.Random.value < 0.35f ? Hurtbox.Region.Head : Hurtbox.Region.Torso) ?? Aiming.Find(target, Hurtbox.Region.Torso);
            FinishArm(finish);
            target.Health.Damage(damage, dir, DamageType.Physical, poise, by, hurtbox, kind, mix);
            Damagable.PierceNext = 0f;
            Damagable.BleedNext = 0f;
            target.AddKnockback(dir * push);
            FinishLanded(finish, target, dir);
            if (PlayerMovement.Mine(by)) CameraShaker.Shake(CameraShaker.Kind.LandedHit, 0.8f);
            return true;
        }

        /// <summary>
        /// Reach is the extended reach less the attack extension plus stabReach and hookPast, with
        /// 0.2 slack, within 60 degrees of the aim. Once in reach the blow counts as landed and the
        /// haul stamina is spent before any block is checked. Then: a claim goes to CombatNet, a
        /// ward blocks, a parry counters, a raised shield is wrenched down, a guard risks a disarm
        /// or takes a light block, and an open target is disarmed or pulled, hurt and stunned.
        /// </summary>
        void HookHit() {
            _bashLanded = true;
            Character target = player != null ? (player.AimTarget != null ? player.AimTarget : player.FaceLock) : null;
            Route route = CombatNet.MeleeRoute(player, target, true);
            if (route == Route.Ignore || target == null || !target.IsAlive || target.IsDown || target.Health == null || target.Health.IgnoresHits || WeaponDamage.Allied(player, target)) return;
            Vector2 between = target.transform.position - player.transform.position;
            float reach = Reach - AttackExtension + stabReach + hookPast;
            if (between.sqrMagnitude < 0.0001f || between.magnitude - target.Radius > reach + 0.2f || Vector2.Dot(between.normalized, AimDirection) < 0.5f) return;
            Vector2 pull = -between.normalized;
            float damage = hookDamage * CurrentGrip.damage;
            float poise = hookPoise;
            WoundKind kind = Wounds.KindFor(KindOf(CurrentGrip, Strike.Hook));
            DamageMix mix = MixOf(CurrentGrip, Strike.Hook);
            Landed();
            ComboRecipe finish = FinishingNow;
            FinishScale(finish, ref damage, ref poise);
            // A disarm finish raises the disarm chance to at least its own amount.
            float disarm = finish != null && finish.bonus == ComboBonus.Disarm ? Mathf.Max(hookDisarm, finish.amount) : hookDisarm;
            player.Stamina?.Spend(hookHaulCost);
            if (route == Route.Claim) {
                // Claimed hooks open the follow-up window unless the target parries, or guards
                // without a raised shield.
                if (!target.IsParrying && (!target.Guards(player.transform.position, true) || Shield.On(target) is { Raised: true }))
                    HookOpened();
                using (ContactClient.From(this, ContactKind.Hook))
                using (CombatRuntime.Shoving(this, Strike.Hook, finish))
                    CombatNet.Bashed(player, target, damage, poise, pull, hookPull, bashGuardCost, Aiming.Find(target, Hurtbox.Region.Torso), kind, mix, player.transform.position);
                return;
            }
            if (Lightsaber.Wards(target, this)) {
                target.Block(false, pull * hookPull * 0.5f, target.Drawn + Vector2.up * 0.5f, 0f, false, false);
                return;
            }
            if (target.IsParrying && target.Guards(player.transform.position, true)) {
                HookParried(this, player, target, pull);
                return;
            }
            if (target.Guards(player.transform.position, true)) {
                Shield shield = Shield.On(target);
                bool full = target.FullBlock;
                if (shield != null && shield.Raised && !full) {
                    float down = hookGuardBreak + (finish != null && finish.bonus == ComboBonus.GuardBreak ? finish.amount : 0f);
                    target.Block(false, pull * hookPull, shield.transform.position, bashGuardCost, true, false);
                    target.BreakGuard(down);
                    shield.Wrench(pull);
                    NpcSquad.Hooked(target, player, down);
                    HookOpened();
                    return;
                }
                // A guard that is not a full block can still lose its weapon at the disarm chance;
                // a full block never does.
                if (!full && UnityEngine.Random.value < disarm && Disarm(target)) {
                    NpcSquad.Hooked(target, player, 1f);
                    HookOpened();
                    return;
                }
                target.Block(false, pull * hookPull * 0.5f, target.Drawn + Vector2.up * 0.5f, bashGuardCost * 0.6f, false, false);
                if (finish != null && finish.bonus == ComboBonus.GuardBreak) target.BreakGuard(finish.amount);
                NpcSquad.Hooked(target, player, finish != null && finish.bonus == ComboBonus.GuardBreak ? finish.amount : BladeCaughtOpen);
                return;
            }
            HookOpened();
            if (UnityEngine.Random.value < disarm && Disarm(target)) {
                NpcSquad.Hooked(target, player, 1f);
                return;
            }
            Hurtbox hurtbox = Aiming.Find(target, UnityEngine.Random.value < 0.4f ? Hurtbox.Region.Head : Hurtbox.Region.Torso) ?? Aiming.Find(target, Hurtbox.Region.Torso);
            FinishArm(finish);
            target.Health.Damage(damage, pull, DamageType.Physical, poise, player, hurtbox, kind, mix);
            Damagable.PierceNext = 0f;
            Damagable.BleedNext = 0f;
            target.AddKnockback(pull * hookPull);
            if (finish != null && finish.bonus == ComboBonus.Knockdown) FinishLanded(finish, target, pull);
            else target.Stagger(hookStun, true);
            NpcSquad.Hooked(target, player, finish != null && finish.bonus == ComboBonus.Knockdown ? DownedOpen : hookStun);
            if (PlayerMovement.Mine(player)) CameraShaker.Shake(CameraShaker.Kind.LandedHit, 0.6f);
        }

        /// <summary>
        /// The hook was parried: the target blocks with a parry and readies a master strike, the
        /// hooker's weapon is caught as parried, and the hooker loses stamina (20 without
        /// WeaponDamage) and staggers for the target's parryStagger.
        /// </summary>
        internal static void HookParried(MeleeWeapon weapon, Character by, Character target, Vector2 push) {
            target.Block(true, push, target.Drawn + Vector2.up * 0.5f, 0f, false, false);
            target.ReadyMasterStrike(-1f);
            NpcBrain.Countered(by);
            if (weapon != null) weapon.Caught(true, target);
            if (by == null) return;
            WeaponDamage damage = weapon != null ? weapon.GetComponentInChildren<WeaponDamage>(true) : null;
            float cost = damage != null ? damage.parriedCost : 20f;
            by.Stamina?.Spend(cost);
            CombatNet.ToAttacker(by, target.parryStagger, true, true, cost, false, 0f);
            by.Stagger(target.parryStagger, false);
            if (PlayerMovement.Mine(by) && !PlayerMovement.Mine(target)) CameraShaker.Shake(CameraShaker.Kind.Parry, 1.2f);
        }

        /// <summary>
        /// Opens hookFollowWindow seconds in which the next draw is a hook follow, and readies the
        /// holder's master strike for the same span.
        /// </summary>
        void HookOpened() {
            if (hookFollowWindow <= 0f) return;
            _hookOpenUntil = Time.time + hookFollowWindow;
            player.ReadyMasterStrike(hookFollowWindow);
        }

        /// <summary>
        /// Only where Net.Authority.Decides; the target must have a weapon, drops its main one and
        /// staggers for 0.4 s.
        /// </summary>
        internal static bool Disarm(Character target) {
            if (!Net.Authority.Decides) return false;
            CharacterInventory inventory = target.GetComponentInChildren<CharacterInventory>(true);
            if (inventory == null || !inventory.HasWeapon) return false;
            inventory.DropMain();
            target.Stagger(0.4f, false);
            return true;
        }

        public float FeintFollowScale => Time.time - FeintedAt <= feintRecovery + feintFollowWindow ? feintFollowWindup : 1f;

        public bool IsWindingUp => _winding;

        /// <summary>
        /// Past 0.2 windup a blow counts as committed even if the draw flag is off.
        /// </summary>
        public bool Committed => IsAttacking || _winding || Windup > 0.2f;

        public bool Feint() => CallOff(false, 0f);

        /// <summary>
        /// Drops the draw as a feint. Not stamped, it is refused once past commit. ago backdates
        /// it: the recovery is shortened (0.1 - 0.04 leaves 0.06) and the stamina spend is dated
        /// back through Stamina.Back.
        /// </summary>
        bool CallOff(bool stamped, float ago = 0f) {
            if (IsAttacking || (!_winding && Windup < 0.15f)) return false;
            if (!stamped && PastCommit) return false;
            _winding = false;
            _chained = _floorChained = false;
            _chainQueued = false;
            _strikeLive = false;
            _seqNext = -1;
            Windup = 0f;
            _planned = null;
            _cooldownTimer = feintRecovery - ago;
            FeintedAt = Time.time;
            if (player != null && player.Stamina != null) {
                using (Stamina.Back(player.Stamina, ago)) player.Stamina.Spend(feintCost);
            }
            return true;
        }

        bool CommitRules => player is PlayerMovement && CombatNet.ServerJudged;

        /// <summary>
        /// Only under the server-judged rules for players: a draw with under 0.25 s left can no
        /// longer be called off or switched.
        /// </summary>
        public bool PastCommit => CommitRules && _winding && NetWindupLeft < 0.25f;

        public bool BarsGuard => PastCommit && !_guardShove;

        /// <summary>
        /// A guard change stamped at or after the draw is barred past commit during the draw, or
        /// during the swing until 0.05 s of ticks before the release.
        /// </summary>
        public bool GuardBarredAt(double changedTick) {
            if (_guardShove || Follow == null || double.IsNaN(changedTick) || !(changedTick >= _windupStamp)) return false;
            if (_winding) return !BeforeCommit(changedTick);
            return IsAttacking && !BeforeCommit(changedTick) && changedTick < ReleaseTick - 0.05f * NetHz;
        }

        FollowDriver Follow => player != null && CombatNet.ClientRun(player) ? player.Driver as FollowDriver : null;

        static double ServerTick => ReplicationRuntime.ServerTickNow;
        static float NetHz => ReplicationRuntime.TickHz;

        /// <summary>
        /// Age in seconds of a server-tick stamp, as DuelRules.Age measures it with a 0.2 bound.
        /// </summary>
        static float Ago(double stampTick) => DuelRules.Age(ServerTick, stampTick, NetHz, 0.2f);

        /// <summary>
        /// During a swing the time left is passed negative, so any stamp in it counts as past
        /// commit unless DuelRules makes allowance.
        /// </summary>
        bool BeforeCommit(double stampTick) =>
            DuelRules.BeforeCommit(IsAttacking ? -NetSwingElapsed : NetWindupLeft, ServerTick, stampTick, NetHz, 0.25f, 0.05f);

        /// <summary>
        /// Example: tick 1000, 0.1 s swung at 30 Hz gives a release tick of 997.
        /// </summary>
        double ReleaseTick => ServerTick - NetSwingElapsed * NetHz;

        BlowHand NetHand => InOffHand ? BlowHand.Off : BlowHand.Main;

        /// <summary>
        /// The hand's last press tick, never later than now; a NaN tick reads as now, and no follow
        /// driver gives negative infinity.
        /// </summary>
        double PressStamp() {
            FollowDriver d = Follow;
            if (d == null) return double.NegativeInfinity;
            double tick = InOffHand ? d.OffPressTick : d.AttackPressTick;
            return double.IsNaN(tick) ? ServerTick : Math.Min(tick, ServerTick);
        }

        /// <summary>
        /// A hook follow's share wins over a follow-up's, which wins over _windupScale. Example:
        /// 0.48 * 0.9 * 0.03 for a hook-follow thrust is about 0.013 s.
        /// </summary>
        float WindupSeconds => DrawTime * StrikeWindup * (_hookFollow ? hookFollowWindup : _chained ? comboWindup : _windupScale) * SkillWindup;

        float SkillWindup => player != null ? SkillArms.Windup(player) : 1f;
        float SkillRecover => player != null ? SkillArms.Recover(player) : 1f;

        /// <summary>The twitch at the commit point, once per blow, with a breath heard nearby.</summary>
        void CueCommit() {
            // Only under the server-judged player rules, and only while drawing or replaying a
            // visible windup; otherwise the cue resets.
            if (!CommitRules) return;
            if (IsAttacking || !(_winding || (NetworkPlayback && Windup > 0.02f))) {
                _cued = false;
                _cueWindup = 0f;
                return;
            }
            float windup = Windup;
            float dt = Time.deltaTime;
            // A windup that dropped more than 0.2 below the last reading is a new draw and may cue
            // again.
            if (windup + 0.2f < _cueWindup) _cued = false;
            float rate = dt > 0f ? (windup - _cueWindup) / dt : 0f;
            _cueWindup = windup;
            if (_cued) return;
            // A local draw knows its time left; a replayed one estimates it from the windup rate,
            // and a rate of 0.01 or less never cues.
            float left = _winding ? NetWindupLeft : rate > 0.01f ? (1f - windup) / rate : float.PositiveInfinity;
            if (left > 0.25f) return;
            _cued = true;
            Twitch(Side * commitTwitch, Side * commitTwitch * 0.5f);
            if (!Core.Headless.Active)
                SoundSets.Play("Foley/Body/Shift", transform.position, 0.35f, 6f, 1.15f, AudioBus.Combat);
        }

        /// <summary>
        /// Compares only the low 4 bits. A matching draw is dropped and the string broken; a
        /// matching blow in flight is ended as interrupted with at least a full recovery. Anything
        /// else is left alone.
        /// </summary>
        public bool Voided(byte seq) {
            seq &= 15;
            if (_winding && _seqNext == seq) {
                StringBroken = true;
                _winding = false;
                _strikeLive = false;
                _seqNext = -1;
                _combo = 0;
                _chained = _floorChained = false;
                Windup = 0f;
                _planned = null;
                return true;
            }
            if (!IsAttacking || (BlowSeq & 15) != seq) return false;
            StringBroken = true;
            _chainQueued = false;
            _chained = _floorChained = false;
            _combo = 0;
            IsAttacking = false;
            EndedBy = BlowEnd.Interrupted;
            _strikeLive = false;
            _cooldownTimer = Mathf.Max(_cooldownTimer, recovery);
            Unlist();
            return true;
        }

        /// <summary>
        /// Attack id of the current blow if the 4-bit press number matches, else -1.
        /// </summary>
        public int BlowOf(byte seq) => _blowId < 0 || (BlowSeq & 15) != (seq & 15) ? -1 : _blowId;

        /// <summary>
        /// Ignores ids that are negative or newer than the current blow. A stop on the current blow
        /// bounces it. A stop or catch applies Caught, and also breaks the string when the current
        /// blow's follow-up draw is under way, or when an older blow's string is still going.
        /// </summary>
        public void Settle(int attackId, bool stopped, bool caught, bool parried) {
            if (attackId < 0 || attackId > _blowId) return;
            bool current = attackId == _blowId;
            if (stopped && current && IsAttacking) {
                Bounce();
                EndedBy = parried ? BlowEnd.Parried : BlowEnd.Interrupted;
            }
            if (!stopped && !caught) return;
            bool breakString = current ? _winding && (_chained || _floorChained) : _combo > 0 && (IsAttacking || _winding);
            Caught(parried, null);
            if (breakString) BreakOff();
        }

        public void LandedThere(int attackId) { _landedThere = attackId; }

        /// <summary>
        /// Takes back a landing credit the server denies. During the swing it just clears the flag;
        /// after it ended, if the refund was given, half a recovery goes back onto a running
        /// cooldown.
        /// </summary>
        public void Unlanded(int attackId) {
            if (attackId < 0 || attackId != _blowId || _landedThere == attackId) return;
            if (IsAttacking) { LastSwingLanded = false; return; }
            bool credited = _lateLanded || (LastSwingLanded && EndedBy == BlowEnd.Finished);
            _lateLanded = false;
            LastSwingLanded = false;
            if (credited && _cooldownTimer > 0f) _cooldownTimer += recovery * 0.5f;
        }

        /// <summary>
        /// Drops a riposte quickening from the current draw, back to the feint-follow share or the
        /// whole draw, rescaling Windup so the seconds already drawn are kept.
        /// </summary>
        public void Unriposte() {
            float quick = _feintFollow ? feintFollowWindup : 1f;
            if (!_winding || _chained || _floorChained || _windupScale >= quick) return;
            float from = WindupSeconds;
            _windupScale = quick; _riposteDraw = false;
            Windup = DuelRules.Rescale(Windup, from, WindupSeconds);
        }

        /// <summary>
        /// Turns a fresh draw into a riposte when the block came within the DuelRules buffer of the
        /// draw start (the holder's round trip plus 0.3). The draw only ever gets quicker, and
        /// Windup is rescaled to keep the seconds already drawn.
        /// </summary>
        internal void Answer(bool parried) {
            if (!_winding || _chained || _floorChained || _guardShove || player == null || player.LastBlockWasPartial) return;
            Net.PlayerSlot answerSlot = Net.Roster.ByBody(player);
            float lag = answerSlot != null && answerSlot.RttMs > 0f ? answerSlot.RttMs / 1000f : 0f;
            if (!DuelRules.RiposteBuffered(Time.time - _windupFrom, lag, 0.3f)) return;
            float share = RiposteShare(parried);
            if (share >= _windupScale) return;
            float from = WindupSeconds;
            _windupScale = share; _riposteDraw = true;
            Windup = DuelRules.Rescale(Windup, from, WindupSeconds);
        }

        void VoidOwner(VoidWhy why) {
            if (Follow == null) return;
            // The press being drawn or, failing that, the blow in flight; nothing is sent with
            // neither.
            int seq = _winding ? _seqNext : IsAttacking ? BlowSeq : -1;
            if (seq >= 0) DuelFidelity.Void(player, this, (byte)seq, why);
        }

        /// <summary>A hit on whoever holds the weapons stops the blows of both hands.</summary>
        public static void StruckAt(Character victim, double contactTick) {
            CharacterInventory h = victim != null ? CharacterInventory.Of(victim) : null;
            if (h == null) return;
            if (h.CurrentWeaponHeld != null && h.CurrentWeaponHeld.Weapon is MeleeWeapon r) r.StopHit(contactTick);
            // The off-hand weapon is skipped when it is the same object as the main hand's, so one
            // weapon is not stopped twice.
            if (h.OffHandHeld != null && h.OffHandHeld.Weapon is MeleeWeapon o && !ReferenceEquals(o, h.CurrentWeaponHeld?.Weapon)) o.StopHit(contactTick);
        }

        /// <summary>A hit that lands on whoever is swinging this stops the blow.</summary>
        public bool StopHit(double contactTick) {
            if (Follow == null || player == null) return false;
            // The strike time is stored so WindUp does not void the draw a second time for the
            // same hit.
            if (player.Health != null) _claimStruckAt = player.Health.LastStruckAt;
            // A hit from before this pose began answers the ruling that preceded it - never this pose.
            if (double.IsNaN(contactTick) || !(contactTick >= _windupStamp)) return false;
            if (_winding) { VoidOwner(VoidWhy.StopHit); return Voided((byte)_seqNext); }
            // A blow is stopped only while it is still open and the hit came before its release
            // tick.
            if (!IsAttacking || EndedBy != BlowEnd.Open || !(contactTick < ReleaseTick)) return false;
            BlowLedger.Stop(player, NetHand, AttackId, ReleaseTick, BlowEnd.Interrupted);
            VoidOwner(VoidWhy.StopHit);
            return Voided(BlowSeq);
        }

        /// <summary>
        /// For the first 0.2 s of a player's blow: a feint or a newly raised guard stamped before
        /// commit recalls it, and a stance change held morphSettle before commit reswings it in the
        /// new lane, both backdated by how late the word arrived.
        /// </summary>
        bool LateWord() {
            FollowDriver follow = Follow;
            if (follow == null || !(player is PlayerMovement mover)) return false;
            bool guardRaised = mover.BlockHeld && !_blockSeen;
            _blockSeen = mover.BlockHeld;
            if (SwingElapsed > 0.2f || _guardShove) return false;
            if (mover.FeintPressed || guardRaised) {
                double tick = mover.FeintPressed ? follow.FeintTick : follow.GuardChangedTick;
                if (tick >= _windupStamp && BeforeCommit(tick)) {
                    Recall(Ago(tick));
                    return true;
                }
            }
            if (!Morphed && mover.Stance != StrikeLane && follow.StanceTick >= _windupStamp) {
                double settled = follow.StanceTick + morphSettle * NetHz;
                if (ServerTick >= settled && BeforeCommit(settled)) {
                    Reswing(mover.Stance, Mathf.Max(0f, Ago(follow.StanceTick) - morphSettle));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unthrows the blow and treats it as a fully drawn windup called off, keeping a master
        /// strike the holder had taken.
        /// </summary>
        void Recall(float ago) {
            BlowLedger.Stop(player, NetHand, AttackId, ReleaseTick, BlowEnd.Interrupted);
            bool master = MasterStrike;
            Unthrow();
            if (master && player != null) player.KeepMasterStrike();
            _winding = true;
            Windup = 1f;
            CallOff(true, ago);
        }

        /// <summary>
        /// Unthrows the blow and throws it again in the new lane with the same press number and the
        /// elapsed swing time, so the lane switch does not restart the stroke; Rethrowing
        /// suppresses the thrust-string count and the master glint.
        /// </summary>
        void Reswing(int lane, float late) {
            BlowLedger.Stop(player, NetHand, AttackId, ReleaseTick, BlowEnd.Interrupted);
            float elapsed = SwingElapsed;
            bool master = MasterStrike;
            byte seq = BlowSeq;
            int oldLane = StrikeLane;
            Unthrow();
            _winding = true;
            _strikeLive = true;
            Windup = 1f;
            _planned = oldLane;
            Morphed = false;
            Relane(lane, late, true);
            _morphHold = 0f;
            _winding = false;
            _seqNext = seq;
            Rethrowing = true;
            try {
                Swing();
            } finally {
                Rethrowing = false;
            }
            MasterStrike = master;
            _swingTime = elapsed;
        }

        /// <summary>
        /// Undoes what Swing did: the recorded step, the finish, the side flip and the stamina
        /// spent.
        /// </summary>
        void Unthrow() {
            bool flipped = FlipsOnSwing;
            IsAttacking = false;
            EndedBy = BlowEnd.Interrupted;
            _strikeLive = false;
            Unlist();
            if (_steps.Count > 0) _steps.RemoveAt(_steps.Count - 1);
            Finishing = null;
            if (flipped) SetSide(-Side);
            if (player != null && player.Stamina != null && LastStrikeCost > 0f) player.Stamina.Give(LastStrikeCost);
        }

        /// <summary>
        /// Early enough to be parried: the first 0.1 s of a swing or a windup of 0.8 and over.
        /// </summary>
        public bool ParryMoment => IsAttacking ? _swingTime < 0.1f : Windup >= 0.8f;

        protected float SwingTimeScale => Mathf.Max(0.05f, swingDurationScale * (CurrentGrip.stroke > 0f ? CurrentGrip.stroke : 1f));

        /// <summary>
        /// Dividing stiffness by the scale squared makes the spring's period scale linearly: a
        /// scale of 1.5 gives 450 / 2.25 = 200 and a stroke 1.5 times as long.
        /// </summary>
        protected float ScaledSwingStiffness => swingStiffness / (SwingTimeScale * SwingTimeScale);

        protected float SettleVelocityScale => 1f / SwingTimeScale;

        protected virtual bool AttackPastHalfway => true;

        /// <summary>
        /// Drawn back, the reach pulls in by DrawnBack * windupPull; swinging, it goes out by
        /// AttackReach.
        /// </summary>
        protected override float ReachTarget => IsAttacking ? HoldRadius + AttackReach : HoldRadius - DrawnBack * windupPull;

        protected override float AttackExtension => AttackReach;

        /// <summary>
        /// Grip offsets must be captured before MeasureReversed reads the hands. ApplyGrip and
        /// FlipSide then set the opening side, and _restSide is taken after that flip.
        /// </summary>
        protected override void Awake() {
            base.Awake();
            if (weaponSprite) {
                switchEdgeSide = weaponSprite.flipX;
                edgeRotationOffset = weaponSprite.transform.localEulerAngles.z;
            }
            _gripOffsets = new Vector2[] { mainGrip.localPosition, offGrip.localPosition };
            _gripAngles = new float[] { mainGrip.localEulerAngles.z, offGrip.localEulerAngles.z };
            _baseEdgeSide = switchEdgeSide;
            Current = CurrentGrip.attack;
            MeasureReversed();
            ApplyGrip(true);
            FlipSide();
            _restSide = Side;
            ApplyEdgeLook();
            if (flailHead != null) gameObject.AddComponent<FlailHead>();
        }

        protected virtual int LaneForSide(int side) => 0;

        protected int CockedLane => LaneForSide(Side);

        protected virtual int SwingLane => 0;

        /// <summary>
        /// Sidelines the hand toward the lane being held: an aim 45 degrees off the lane shifts
        /// half of stanceShift. With raise, a high lane lifts the windup toward 0.2 and others let
        /// it fall to 0.
        /// </summary>
        void HoldStance(float dt, bool raise) {
            if (player == null || KeepsSide) {
                StanceShift = Mathf.MoveTowards(StanceShift, 0f, dt * 80f);
                return;
            }
            int lane = _winding && _planned.HasValue ? _planned.Value : player.Stance;
            float shift = Mathf.Clamp(Vector2.SignedAngle(AimDirection, Lane.Direction(lane)) / 90f, -1f, 1f) * stanceShift;
            StanceShift = Mathf.MoveTowards(StanceShift, shift, dt * 80f);
            if (raise) Windup = Mathf.MoveTowards(Windup, lane == 0 ? 0.2f : 0f, dt * 3f);
        }

        public int? WantLane { get; set; }

        public float MorphedQuickSeconds => DrawTime * StrikeWindup * morphedQuickWindup;

        public bool Morphed { get; private set; }

        public bool OverTheTop => Morphed && Current == Strike.Cut && (IsAttacking ? StrikeLane : NextLane) == 0;

        /// <summary>
        /// Starts a draw with a new wobble and clears every lane-switch and riposte mark.
        /// </summary>
        void FreshLane(int? lane) {
            _planned = lane;
            _wobble = UnityEngine.Random.Range(-headWobble, headWobble);
            Morphed = false;
            _offLaneSince = -1f;
            _morphHold = 0f;
            _riposteDraw = false;
        }

        public bool Relane(int lane) => Relane(lane, 0f, false);

        /// <summary>
        /// One switch per blow, only during a draw and not past commit unless stamped. A quick draw
        /// (master strike or riposte) loses its quickness to at least morphedQuickWindup. A player
        /// then waits morphDelay less the lateness; lateness beyond it advances the draw instead.
        /// Example: delay 0.1, 0.15 late, 0.5 s draw adds 0.1 to Windup.
        /// </summary>
        bool Relane(int lane, float late, bool stamped) {
            if (IsAttacking || Morphed || lane == NextLane) return false;
            if (player is PlayerMovement ? !_winding : Windup < 0.05f) return false;
            if (!stamped && PastCommit) return false;
            WantLane = lane;
            if (LaneForSide(Side) != lane && LaneForSide(-Side) == lane) TakeLaneSide(-Side);
            _planned = lane;
            Morphed = true;
            MorphedAt = Time.time;
            if (player != null && (player.MasterStrikeReady || _riposteDraw)) {
                float from = WindupSeconds;
                _hookFollow = false;
                _riposteDraw = false;
                _windupScale = Mathf.Max(_windupScale, morphedQuickWindup);
                Windup = DuelRules.Rescale(Windup, from, WindupSeconds);
            }
            if (player != null && player.Stamina != null) {
                using (Stamina.Back(player.Stamina, late)) player.Stamina.Spend(morphCost);
            }
            if (player is PlayerMovement) {
                _morphHold = morphDelay - late;
                if (_morphHold < 0f) {
                    Windup = Mathf.Min(1f, Windup - _morphHold / Mathf.Max(0.01f, WindupSeconds));
                    _morphHold = 0f;
                }
            }
            return true;
        }

        /// <summary>
        /// Online, a stance change stamped during this draw is judged at its settle tick; offline
        /// the new lane has to be held morphSettle seconds before it counts.
        /// </summary>
        void PlayerMorph(PlayerMovement mover) {
            if (Morphed || !_planned.HasValue || mover.Stance == _planned.Value) {
                _offLaneSince = -1f;
                return;
            }
            FollowDriver follow = Follow;
            if (follow != null && follow.StanceTick >= _windupStamp) {
                double settled = follow.StanceTick + morphSettle * NetHz;
                if (ServerTick >= settled && BeforeCommit(settled))
                    Relane(mover.Stance, Mathf.Max(0f, Ago(follow.StanceTick) - morphSettle), true);
                return;
            }
            if (_offLaneSince < 0f) _offLaneSince = Time.time;
            if (Time.time - _offLaneSince >= morphSettle) Relane(mover.Stance);
        }

        public int StrikeLane => _locked ?? SwingLane;

        /// <summary>
        /// The planned lane, else the holder's stance, else the lane of the current side.
        /// </summary>
        public int NextLane => _planned ?? (player != null ? player.Stance : CockedLane);

        public bool RunningBlow { get; private set; }
        public bool MasterStrike { get; private set; }
        public bool LastSwingLanded { get; private set; }

        /// <summary>A blow got somewhere.</summary>
        public void Landed() { if (!LastSwingLanded && IsAttacking) MasterLanded(); LastSwingLanded = true; }
        /// <summary>
        /// A master strike that was not lane-switched glints on landing, with a camera punch for
        /// the local holder.
        /// </summary>
        void MasterLanded() {
            if (!MasterStrike || Morphed) return;
            MasterGlint.Struck(this);
            if (PlayerMovement.Mine(player)) {
                CameraFeel.Current?.Punch(0.08f);
                CameraShaker.Shake(CameraShaker.Kind.LandedHit, 0.6f);
            }
        }

        public byte BlowSeq { get; private set; }
        internal BlowEnd EndedBy { get; private set; }

        /// <summary>By attack id rather than cooldown timing.</summary>
        public void Landed(int attackId) {
            if (attackId < 0 || attackId != _blowId) return;
            if (IsAttacking) { if (!LastSwingLanded) MasterLanded(); LastSwingLanded = true; return; }
            // Counted once, only for a blow that ended by running out.
            if (LastSwingLanded || _lateLanded || EndedBy != BlowEnd.Finished) return;
            _lateLanded = true;
            // A finished blow confirmed as landed refunds half its recovery, but never below the
            // lockout still owed or zero.
            _cooldownTimer = Mathf.Max(new[] { _cooldownTimer - recovery * 0.5f, _lockedUntil - Time.time, 0f });
        }

        public void ContactBite(float strength) {
            if (!IsAttacking) return;
            // Strength 1 keeps 55% of the hand, blade and reach velocities; 0 keeps them all.
            float bite = 1f - 0.45f * Mathf.Clamp01(strength);
            _handVelocity *= bite;
            _bladeVelocity *= bite;
            _reachVelocity *= bite;
        }

        /// <summary>A cut took the blade into something and held it.</summary>
        public void Lodged(StuckBlade stuck) {
            // Lodging ends the blow, any string and any draw, and stops all motion; a blow ended
            // this way counts as landed.
            Stuck = stuck;
            if (IsAttacking) EndedBy = BlowEnd.Stuck;
            IsAttacking = false; _strikeLive = false; _chainQueued = false;
            _chained = _floorChained = false; _combo = 0; _winding = false; Windup = 0f;
            _handVelocity = _bladeVelocity = _reachVelocity = 0f;
            LastSwingLanded = true;
            Unlist();
            HoldOff(0.2f);
        }

        /// <summary>
        /// Like lodging but timed: the weapon is held off for the bite plus 0.15 s, and Bite poses
        /// it at the hilt point when one is given.
        /// </summary>
        public void Bitten(float seconds, Vector2? hilt = null, float angle = 0f, float blendIn = 0f) {
            if (IsStuck) return;
            if (IsAttacking) EndedBy = BlowEnd.Stuck;
            IsAttacking = false; _strikeLive = false; _chainQueued = false;
            _chained = _floorChained = false; _combo = 0; _winding = false; Windup = 0f;
            _handVelocity = _bladeVelocity = _reachVelocity = 0f;
            LastSwingLanded = true;
            Unlist();
            HoldOff(seconds + 0.15f);
            if (hilt.HasValue) Bite(seconds, hilt.Value, angle, blendIn); else Bite(seconds);
        }

        public void Unlodged() { Stuck = null; HoldOff(0.15f); }


        /// <summary>
        /// Releases the current blow. For NPCs it chooses the strike and sets the string; then it
        /// locks the lane and overhead, takes the press number, logs the step, flips the side with
        /// the edge look deferred, counts thrust strings, starts the attack with its halt, takes a
        /// master strike, lunges and plays or skips the whoosh.
        /// </summary>
        [ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
        public void Swing()
        {
            Efforts.Swing(player, !oneHanded);
            if (!(player is PlayerMovement) && !_npcChosen) ChooseNpcStrike();
            _npcChosen = false;
            _strikeLive = true;
            if (!(player is PlayerMovement)) {
                StringBroken = false;
                _chained = ChainedOn;
            }
            ChainedOn = false;
            _bashLanded = false;
            _locked = NextLane;
            _overheadLocked = Current == Strike.Cut && _locked == 0 && !TopFromASide;
            _planned = null; // the plan paid for this swing - the next one chooses its own stance.
            // A press number from the draw wins; without one a fresh number is taken from
            // BlowLedger for this hand.
            BlowSeq = _seqNext >= 0 ? (byte)_seqNext : BlowLedger.PressNumber(player, InOffHand); _seqNext = -1; EndedBy = BlowEnd.Open;
            _endTick = double.NaN;
            _lateLanded = false;
            _blockSeen = player != null && player.BlockHeld;
            Record();
            RunningBlow = player != null && player.IsSprinting && player.MoveInput.sqrMagnitude > 0.01f;
            if (FlipsOnSwing) { _deferEdge = true; FlipSide(); _deferEdge = false; }
            if (!Rethrowing) {
                bool thrust = Current == Strike.Thrust;
                // A thrust within thrustStringWindow of the last one's start is strung onto it, up
                // to 4; any other blow resets the string.
                _thrustString = thrust && Time.time - _thrustAt < thrustStringWindow ? Mathf.Min(_thrustString + 1, 4) : 0;
                if (thrust) _thrustAt = Time.time;
            }
            // A running blow halts for the longer of swingCooldown and runningRecovery, and strung
            // thrusts add to either.
            float halt = RunningBlow ? Mathf.Max(swingCooldown, runningRecovery) : swingCooldown;
            StartAttack(halt + thrustStringRecovery * _thrustString);
            if (RunningBlow) player.HoldSprint(runningRecovery + 0.3f);
            IsAttacking = true;
            _blowId = AttackId;
            _swingTime = 0f;
            LastSwingLanded = false;
            MasterStrike = player != null && player.TakeMasterStrike();
            if (MasterStrike && !Morphed && !Rethrowing) MasterGlint.Swung(this);
            if (player is NpcBrain) {
                if (player.AimTarget is PlayerMovement target && Vector2.Distance(player.transform.position, target.transform.position) < Reach + target.Radius + 1f)
                    CameraFeel.Threat();
            }
            ShoveBody(AttackDirection, FacingImpulse);
            // Lunge scales with LungeRoom, a running blow's runningLunge and a reversed grip's
            // reversedLunge; 0 leaves the holder planted.
            float lunge = lungeForce
                        * LungeRoom()
                        * (RunningBlow ? runningLunge : 1f)
                        * (CurrentGrip.reversed ? reversedLunge : 1f);
            if (player != null && lunge != 0f) player.AddLunge(AimDirection * lunge, lungeDuration);

            // A whoosh already heard in the draw is not repeated; a silent-air weapon defers to
            // its Lightsaber; otherwise CombatSounds times the clip to the blade's arrival,
            // falling back to the weapon's own sound or swingSound.
            if (_swingHeard) {
                _swingHeard = false;
            } else if (silentAir) {
                if (TryGetComponent(out Lightsaber blade)) blade.Swung(RunningBlow || MasterStrike);
            } else if (CombatSounds.Ready) CombatSounds.Swing(
                _nextAir != null ? _nextAir : CombatSounds.SwingClip(this),
                transform.position, soundRange, BladeArrives() - 0.05f);
            else {
                AudioClip blow = WeaponSounds.Own(this, "swing");
                if (blow is not null)
                    AudioManager.SpawnSound(blow, transform.position, true, soundRange, 1f, true, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Combat, false, false);
                else if (swingSound != null)
                    AudioManager.SpawnSound(swingSound, transform.position, true, soundRange, 1f, true, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Combat, false, false);
            }
            _nextAir = null;
            Noise.Make(transform.position, 3f, NoiseKind.Scuffle, player);
        }

        /// <summary>Share of the lunge left with an enemy standing right there.</summary>
        float LungeRoom()
        {
            Character target = player != null ? player.AimTarget : null;
            if (target == null) return 1f;
            // Example: bodies 0.65 apart at their edges leaves 0.4 of room, half of 0.8, so half
            // the lunge.
            float room = Vector2.Distance(player.transform.position, target.transform.position)
                       - player.Radius - target.Radius - 0.25f;
            return Mathf.Clamp01(room / 0.8f);
        }

        /// <summary>
        /// A player's press only starts a draw (or chains onto a strung blow); an NPC's press
        /// throws the blow at once, as a shove if the guard shove applies.
        /// </summary>
        protected override void HandleAttackInput(float dt)
        {
            if (player is PlayerMovement mover)
            {
                if (!_winding)
                {
                    _clickKeptUntil = 0f;
                    if (Pressed && !GuardShove && StrungThere())
                    { _queuedInput = mover.AltHeld ? StrikeInput.Alt : StrikeInput.Normal; Chain(); return; }
                    if (mover.AltHeld && SaberForce.Push(this)) return;
                    _guardShove = GuardShove;
                    // A guard shove needs the Bind technique, and a hook the Hook technique;
                    // without them the shove is dropped and the hook becomes the plain blow.
                    if (_guardShove && !SkillArms.Try(player, Technique.Bind)) { _guardShove = false; return; }
                    StrikeInput input = _guardShove ? StrikeInput.Close : PickInput(mover.AltHeld);
                    Strike picked = _guardShove ? ShoveStrike : StrikeFor(input);
                    if (picked == Strike.Hook && !SkillArms.Try(player, Technique.Hook)) { input = StrikeInput.Normal; picked = StrikeFor(input); }
                    if (picked == Strike.None) return;
                    if (picked == Strike.Throw) { Throw(); return; }
                    Begin(input, picked); _seqNext = BlowLedger.PressNumber(player, InOffHand);
                    StringBroken = false; _winding = true; FreshLane(player.Stance);
                    LeadFromStance();
                    _windupFrom = Time.time;
                    _windupStamp = PressStamp();
                    _chained = false; _floorChained = false; _combo = 0;
                    // A riposte draw needs a full block within riposteWindow and the Parry
                    // technique; its share and a feint follow's combine by taking the quicker.
                    bool quick = Time.time - player.LastBlockTime < riposteWindow && !player.LastBlockWasPartial && SkillArms.Knows(player, Technique.Parry);
                    float follow = FeintFollowScale;
                    _feintFollow = follow < 1f;
                    _windupScale = Mathf.Min(follow, quick ? RiposteShare(player.LastBlockWasParry) : 1f); _riposteDraw = quick;
                }
                return;
            }
            if (GuardShove) { Begin(StrikeInput.Close, ShoveStrike); _npcChosen = true; }
            Swing();
        }

        /// <summary>
        /// Order each frame: roll, stagger or death drops the draw; a feint or guard calls it off
        /// (online only when stamped before commit); a hit since the draw began voids it; then lane
        /// switches, the morph pause, and the draw itself, which releases the blow on reaching 1.
        /// </summary>
        void WindUp(float dt, PlayerMovement mover)
        {
            if (mover.IsRolling || mover.IsStaggered || !mover.IsAlive)
            {
                _winding = false; _strikeLive = false; _seqNext = -1; _floorChained = false; Windup = 0f;
                return;
            }
            if (mover.FeintPressed || (mover.IsGuarding && !_guardShove))
            {
                FollowDriver fw = Follow;
                double callTick = fw == null ? double.NaN
                    : mover.FeintPressed ? fw.FeintTick : fw.GuardChangedTick;
                if (fw != null && !(callTick >= _windupStamp)) callTick = double.NaN;
                if (fw == null ? CallOff(false, 0f) : BeforeCommit(callTick) && CallOff(true, Ago(callTick))) return;
            }
            if (mover.Health != null && mover.Health.LastStruckAt > _windupFrom && mover.Health.LastStruckAt != _claimStruckAt)
            { VoidOwner(VoidWhy.StopHit); _winding = false; _strikeLive = false; _seqNext = -1; _combo = 0; _floorChained = false; Windup = 0f; return; }
            PlayerMorph(mover);
            if (_morphHold > 0f) { _morphHold -= dt; return; }
            Windup = Mathf.MoveTowards(Windup, 1f, dt / WindupSeconds);
            if (Windup >= 1f) { _winding = false; if (_floorChained) { _floorChained = false; _chained = true; } Swing(); }
        }

        protected override void BeginAttack() { Swing(); }

        /// <summary>
        /// Online string test: not broken, an earlier blow exists, no feint within comboGrace, and
        /// the press stamp falls within the string's grace of the last end tick.
        /// </summary>
        bool StrungThere() {
            if (Follow == null || StringBroken || AttackId <= 0 || Time.time - FeintedAt <= comboGrace) return false;
            return StringTiming.Strung(PressStamp(), _endTick, ServerTick, NetHz, _cooldownTimer, StringGrace, _endQueues);
        }
        /// <summary>
        /// A string run out, or a holder out of stamina, costs comboSpent times the recovery
        /// instead. Online a follow-up too fast for the floor draws at the floored share instead.
        /// Each follow-up costs staminaCost * comboCost * its number: 20 * 0.35 * 2 = 14 for the
        /// second.
        /// </summary>
        void Chain()
        {
            _chainQueued = false;
            _guardShove = false;
            if (_combo >= comboMax || (player != null && player.Stamina != null && !player.Stamina.CanAct)) { _combo = 0; _cooldownTimer = Mathf.Max(_cooldownTimer, recovery * comboSpent); return; }
            if (_queuedInput == StrikeInput.Alt && player is PlayerMovement && SaberForce.Push(this)) return;
            StrikeInput input = PickInput(_queuedInput == StrikeInput.Alt);
            Strike chain = StrikeFor(input);
            if (chain == Strike.Hook && player is PlayerMovement && !SkillArms.Try(player, Technique.Hook)) { input = StrikeInput.Normal; chain = StrikeFor(input); }
            if (chain == Strike.None || chain == Strike.Throw) return;
            Begin(input, chain); _seqNext = BlowLedger.PressNumber(player, InOffHand); _combo++; _cooldownTimer = 0f; _windupFrom = Time.time;
            _chained = true; Windup = 0f;
            if (player is PlayerMovement) {
                _winding = true; FreshLane(player.Stance);
                LeadFromStance();
                _windupStamp = PressStamp();
                if (CommitRules)
                {
                    float floored = DuelRules.ChainShare(comboWindup, DrawTime * StrikeWindup, 0.3f);
                    if (floored > comboWindup) { _chained = false; _floorChained = true; _windupScale = floored; }
                }
            } else ChainedOn = true;

            if (player != null && player.Stamina != null) player.Stamina.Spend(staminaCost * comboCost * _combo);
        }

        /// <summary>
        /// Recent steps as (strike, lane, grip), oldest first and at most 8.
        /// </summary>
        readonly List<(Strike strike, int lane, int grip)> _steps = new List<(Strike, int, int)>();

        /// <summary>
        /// Estimates when the blade will arrive from the windup rate and BladeArrives, and starts
        /// the whoosh early so its loudest point meets the blow. A draw dropped below 0.02 hands
        /// any early clip to LetGo to fade.
        /// </summary>
        void HearWindup(float dt) {
            float prev = Windup;
            float rate = dt > 0f ? (prev - _lastWindup) / dt : 0f;
            _lastWindup = prev;
            LetGo(dt);
            if (prev < 0.02f) {
                if (_swingHeard && _earlySwing != null && _earlySwing.isPlaying && _earlySwing.clip == _earlyClip) { _letGo = _earlySwing; _letGoClip = _earlyClip; }
                _earlySwing = null; _swingHeard = false;
                return;
            }
            if (_swingHeard || silentAir || IsAttacking || rate <= 0f || !CombatSounds.Ready || (player is PlayerMovement && !_winding)) return;
            if (_nextAir == null)
            {
                _nextAir = CombatSounds.SwingClip(this);
                _arrives = BladeArrives();
            }
            float until = (1f - prev) / rate + _arrives - 0.05f;
            if (until > CombatSounds.LoudestOf(_nextAir)) return;

            _swingHeard = true;
            _earlySwing = CombatSounds.Swing(_nextAir, transform.position, soundRange, until);
            _earlyClip = _earlySwing != null ? _earlySwing.clip : null;
            _nextAir = null;
        }

        /// <summary>Seconds the blade takes to come most of the way along its course at the stiffness the swing is thrown with.</summary>
        float BladeArrives() {
            // Integrates the swing spring in 2 ms steps until the blade covers half its course
            // (0.7 for a PiercingWeapon) or the course time runs out. Damping is swingDamping
            // times the critical value 2√k.
            float stiffness = ScaledSwingStiffness;
            float damping = swingDamping * 2f * Mathf.Sqrt(stiffness);
            float near = this is PiercingWeapon ? 0.7f : 0.5f;
            float speed = 0f, reach = 0f;
            float course = SwingMaxTime * SwingTimeScale;
            float t = 0f;
            while (reach < near && t < course)
            {
                speed += ((1f - reach) * stiffness - speed * damping) * 0.002f;
                reach += speed * 0.002f;
                t += 0.002f;
            }
            return t;
        }

        /// <summary>Fades out a windup sound that was let go before its blow came.</summary>
        void LetGo(float dt) {
            if (_letGo == null) return;
            if (!_letGo.isPlaying || _letGo.clip != _letGoClip) { _letGo = null; return; }
            // The volume falls with a 0.05 s time constant and the source stops once below 0.005.
            _letGo.volume *= Mathf.Exp(-dt / 0.05f);
            if (_letGo.volume < 0.005f) {
                _letGo.Stop();
                _letGo = null;
            }
        }

        /// <summary>
        /// Each frame it steps the grip, hears and cues the windup, then runs rest logic (player
        /// draws and strings, NPC strike choice) unless replaying. During a swing it listens for
        /// late words, queues presses, fires close-blow contact, ends on a block after landing,
        /// checks clashes, applies the pending edge and finishes the blow with its cooldown.
        /// </summary>
        protected override void StepAttack(float dt) {
            TickGrip(dt);
            HearWindup(dt);
            CueCommit();
            if (!IsAttacking && !NetworkPlayback) {
                FlushEdge();
                _locked = null;
                if (IsRestingOnBack && !_winding && Side != _restSide) SetSide(_restSide);
                if (player is PlayerMovement mover) {
                    if (!_winding) _planned = null;
                    HoldStance(dt, !_winding);
                    if (!_winding && mover.SpecialKeyPressed && HandlesSecondary && _gripTurnedFrame != Time.frameCount && !SaberForce.Pull(this))
                        SwitchGrip();
                    if (_winding) {
                        WindUp(dt, mover);
                    } else if (mover.AttackPressed && !Stowed && InUse == null) {
                        // Online with an end tick the string is judged by StrungThere; otherwise
                        // by the local cooldown and grace.
                        bool strung = Follow != null && !double.IsNaN(_endTick)
                            ? StrungThere()
                            : _cooldownTimer > 0f && TimeSinceAttackEnded < StringGrace && AttackId > 0 && Time.time - FeintedAt > comboGrace && !StringBroken;
                        if (strung) {
                            _queuedInput = mover.AltHeld ? StrikeInput.Alt : StrikeInput.Normal;
                            Chain();
                            // An online follow-up begins its draw on the same frame so no frame of
                            // it is lost.
                            if (_winding && Follow != null) WindUp(dt, mover);
                        }
                    }
                } else if (Windup > 0.01f) {
                    // An NPC drawing without a plan picks its strike and lane once, moving to the
                    // wanted lane's side if needed.
                    if (!_planned.HasValue) {
                        ChooseNpcStrike();
                        if (WantLane.HasValue && LaneForSide(Side) != WantLane.Value && LaneForSide(-Side) == WantLane.Value)
                            TakeLaneSide(-Side);
                        FreshLane(player != null ? player.Stance : CockedLane);
                    }
                } else {
                    _planned = null;
                    _strikeLive = false;
                    _npcChosen = false;
                    HoldStance(dt, false);
                }
            }
            if (!IsAttacking) {
                Unlist();
                GoHome(false);
                return;
            }
            if (!_listed) {
                _listed = true;
                Swinging.Add(this);
            }
            if (LateWord()) return;
            if (player is PlayerMovement presser && presser.AttackPressed && !Stowed) {
                _chainQueued = true;
                _queuedInput = presser.AltHeld ? StrikeInput.Alt : StrikeInput.Normal;
            }
            if ((Bashing || Butting) && !_bashLanded && _swingTime >= (Butting ? 0.1f : 0.06f) * SwingTimeScale)
                BashHit(Butting);
            if (Hooking && !_bashLanded && _swingTime >= HookOut) {
                ShoveBody(-AimDirection, FacingImpulse * 0.6f);
                HookHit();
            }
            // Once a blow has landed, holding the block ends it straight away, with no queued
            // follow-up.
            if (LastSwingLanded && player != null && player.BlockHeld) {
                _chainQueued = false;
                IsAttacking = false;
                EndedBy = BlowEnd.Finished;
                Unlist();
                return;
            }
            StanceShift = Mathf.MoveTowards(StanceShift, 0f, dt * 200f);
            Clash();
            _swingTime += dt;
            if (_edgePending && (AttackPastHalfway || _swingTime >= 0.3f * SwingTimeScale)) ApplyEdgeLook();
            if (AttackSettled || _swingTime > SwingMaxTime * SwingTimeScale) {
                IsAttacking = false;
                _strikeLive = false;
                EndedBy = BlowEnd.Finished;
                // Cooldown is the longest of: the recovery (half after a landing, times skill,
                // plus tiredness and strung thrusts) and the lockout owed.
                _cooldownTimer = Mathf.Max(_cooldownTimer,
                    (LastSwingLanded ? recovery * 0.5f : recovery) * SkillRecover + TiredPenalty + thrustStringRecovery * _thrustString,
                    _lockAfter);
                _lockedUntil = Time.time + _lockAfter;
                _lockAfter = 0f;
                if (Follow != null) {
                    _endTick = ServerTick;
                    _endQueues = TiredPenalty <= 0f;
                }
                if (_chainQueued && TiredPenalty <= 0f) {
                    Chain();
                    return;
                }
                _chainQueued = false;
            }
        }

        protected override void ResetAttackState() {
            _swingTime = 0f;
            GoHome(true);
        }

        protected override void OnStowed() { _winding = false; _chainQueued = false; _strikeLive = false; _planned = null; Windup = 0f; }

        protected override void FlipSideForGuard() { FlipSide(); }

        /// <summary>
        /// A turn made while a blow is under way is remembered; the first update after the blow
        /// ends takes the new facing without mirroring, so the side stays where the blow left it. A
        /// turn at rest mirrors the side and the pose.
        /// </summary>
        protected override void UpdateSide() {
            if (IsRestingOnBack || KeepsSide) {
                _sideFacingLeft = false;
                return;
            }
            bool facingLeft = player != null ? player.FacingLeft : AimDirection.x < 0f;
            if (facingLeft == _sideFacingLeft) {
                _turnedMidBlow = false;
                return;
            }
            if (IsAttacking || _winding || Windup > 0.01f) {
                _turnedMidBlow = true;
                return;
            }
            _sideFacingLeft = facingLeft;
            if (_turnedMidBlow) {
                _turnedMidBlow = false;
                return;
            }
            SetSide(-Side);
            MirrorPose();
        }

        public bool NetSideRelative => Side * (_sideFacingLeft ? -1 : 1) > 0;

        /// <summary>
        /// Turns a side relative to facing into an absolute one: positive is +1 facing right and -1
        /// facing left.
        /// </summary>
        public int SideFromRelative(bool positive) {
            int side = positive ? 1 : -1;
            return _sideFacingLeft ? -side : side;
        }

        protected virtual void TakeLaneSide(int side) { SetSide(side); }

        protected virtual void FlipSide() { SetSide(-Side); }

        /// <summary>
        /// Redraws the edge at once unless Swing deferred it, in which case it becomes pending.
        /// </summary>
        protected void SetSide(int side) {
            Side = side;
            if (_deferEdge) {
                _deferEdge = false;
                _edgePending = true;
                return;
            }
            ApplyEdgeLook();
        }

        void FlushEdge() {
            _deferEdge = false;
            if (_edgePending) ApplyEdgeLook();
        }

        /// <summary>
        /// The edge mirrors for a SingleEdged weapon off its rest side, XOR the grip's other face.
        /// With a Turn transform the mirror goes into _edgeMirror as its x scale; without one the
        /// sprite is flipped and its rotation negated. Hand homes and angles are reflected across
        /// the blade.
        /// </summary>
        void ApplyEdgeLook() {
            if (_gripOffsets == null) {
                _edgePending = true;
                return;
            }
            _edgePending = false;
            bool mirrored = (SingleEdged && Side != _restSide) ^ CurrentGrip.otherFace;
            _edgeMirror = mirrored ? -1f : 1f;
            if (weaponSprite) {
                weaponSprite.flipX = _turn != null ? _baseEdgeSide : _baseEdgeSide ^ mirrored;
                float angle = _turn != null || !mirrored ? edgeRotationOffset : -edgeRotationOffset;
                _spriteHomeRot = Quaternion.Euler(0f, 0f, angle);
            }
            _mainHome = mirrored ? AcrossBlade(_gripOffsets[0]) : _gripOffsets[0];
            _offHome = mirrored ? AcrossBlade(_gripOffsets[1]) : _gripOffsets[1];
            _mainHomeRot = Quaternion.Euler(0f, 0f, mirrored ? 2f * spriteBladeAngle - _gripAngles[0] : _gripAngles[0]);
            _offHomeRot = Quaternion.Euler(0f, 0f, mirrored ? 2f * spriteBladeAngle - _gripAngles[1] : _gripAngles[1]);
            PoseGrip();
        }

        /// <summary>
        /// Reflects p across the blade line. Example: base (0,0), tip (0,1) and p (0.1, 0.2) give
        /// (-0.1, 0.2).
        /// </summary>
        Vector2 AcrossBlade(Vector2 p) {
            Vector2 along = _bladeTip - _bladeBase;
            if (along.sqrMagnitude < 0.0001f) return p;
            along.Normalize();
            Vector2 from = p - _bladeBase;
            return _bladeBase + 2f * Vector2.Dot(from, along) * along - from;
        }

        /// <summary>
        /// Only for a weapon that keeps its side: it returns home after returnAfter seconds of
        /// rest, or at once with now.
        /// </summary>
        protected void GoHome(bool now = false) {
            if (!KeepsSide || Side == HomeSide) return;
            if (now || TimeSinceAttackEnded >= returnAfter) SetSide(HomeSide);
        }

        /// <summary>
        /// True when any weapon swinging and able to harm the victim has its holder within reach
        /// plus the victim's radius plus 0.6.
        /// </summary>
        public static bool SwingComingAt(Character victim) {
            if (victim == null) return false;
            foreach (MeleeWeapon weapon in Swinging) {
                if (weapon == null || !weapon.IsAttacking || weapon.player == null || weapon.player == victim || !Factions.CanHarm(weapon.player, victim)) continue;
                float reach = weapon.Reach + victim.Radius + 0.6f;
                if (((Vector2)weapon.player.transform.position - (Vector2)victim.transform.position).sqrMagnitude < reach * reach) return true;
            }
            return false;
        }

        protected override void OnDisable() {
            base.OnDisable();
            Unlist();
        }

        void Unlist() {
            if (!_listed) return;
            _listed = false;
            Swinging.Remove(this);
        }

        Vector2 Hilt => transform.position;

        /// <summary>
        /// Tests each other swinging weapon of a hostile holder on about the same ground height:
        /// the two blades crossing now, this tip's sweep from last frame crossing the other blade,
        /// or the other's sweep crossing this one. Without authority over clashes involving a
        /// remote holder, a bind is applied only as ContactClient allows. At most one clash is
        /// taken per frame.
        /// </summary>
        void Clash() {
            if (player == null || Time.time < _nextClash) return;
            for (int i = Swinging.Count - 1; i >= 0; i--) {
                MeleeWeapon other = Swinging[i];
                if (other == null || other == this || other.player == null || other.player == player || !other.IsAttacking || Time.time < other._nextClash) continue;
                if (!Factions.CanHarm(player, other.player) && !Factions.CanHarm(other.player, player)) continue;
                if (Mathf.Abs(player.GroundY - other.player.GroundY) > 0.5f) continue;
                if (!(Crosses(Hilt, BladeTip, other.Hilt, other.BladeTip, out Vector2 point)
                    || (Swept(out Vector2 from) && Cuts(from, BladeTip, other.Hilt, other.BladeTip, out point))
                    || (other.Swept(out Vector2 otherFrom) && Cuts(otherFrom, other.BladeTip, Hilt, BladeTip, out point))))
                    continue;
                if (!CombatNet.DecidesClashes && (CombatNet.Remote(player) || CombatNet.Remote(other.player))) {
                    if (!ContactClient.Binds(this, other)) continue;
                    Bind(this, other, point, -1);
                    ContactClient.Bound(this, other, point);
                    break;
                }
                int loser = Bind(this, other, point, -2);
                if (CombatNet.Active) CombatNet.Clashed(this, other, point, loser);
                break;
            }
            _tipWas = BladeTip;
            _tipFrame = Time.frameCount;
        }

        /// <summary>
        /// The sweep is valid only when the tip was recorded on the previous frame.
        /// </summary>
        bool Swept(out Vector2 from) {
            from = _tipWas;
            return IsAttacking && Time.frameCount - _tipFrame == 1;
        }

        internal bool ClashCooling => Time.time < _nextClash;

        /// <summary>
        /// Both blows bounce, the holders are knocked 2.5 apart and lose 8 stamina. With loser -2
        /// the one with less breath, measured before the spend and by more than 0.25, loses: 0.3
        /// against 0.7 makes the first lose. 0 and 1 stagger the first or second holder, and -1
        /// staggers nobody.
        /// </summary>
        internal static int Bind(MeleeWeapon a, MeleeWeapon b, Vector2 point, int loser = -2) {
            a._nextClash = b._nextClash = Time.time + 0.4f;
            Character first = a.player;
            Character second = b.player;
            bool aSwinging = a.IsAttacking;
            bool bSwinging = b.IsAttacking;
            a.Bounce();
            b.Bounce();
            if (aSwinging) a.EndedBy = BlowEnd.Bound;
            if (bSwinging) b.EndedBy = BlowEnd.Bound;
            Vector2 apart = first.transform.position - second.transform.position;
            apart = apart.sqrMagnitude > 0.0001f ? apart.normalized : UnityEngine.Random.insideUnitCircle.normalized;
            first.AddKnockback(apart * 2.5f);
            second.AddKnockback(-apart * 2.5f);
            float firstBreath = first.Stamina != null ? first.Stamina.Fraction : 1f;
            float secondBreath = second.Stamina != null ? second.Stamina.Fraction : 1f;
            first.Stamina?.Spend(8f);
            second.Stamina?.Spend(8f);
            if (loser == -2) loser = firstBreath + 0.25f < secondBreath ? 0 : secondBreath + 0.25f < firstBreath ? 1 : -1;
            if (loser == 0) first.Stagger(BladeCaughtOpen, false);
            else if (loser == 1) second.Stagger(BladeCaughtOpen, false);
            HitMaterial material = ProceduralWeapon.Meets(a, b);
            ImpactEffects.Hit(material, point, apart, 1f, 0.5f);
            if (aSwinging && a.Current == Strike.Cut)
                HaftBind.Met(a, second, a.GetComponentInChildren<WeaponDamage>()?.Harm ?? 0f, default(StuckBlade.Held));
            else if (bSwinging && b.Current == Strike.Cut)
                HaftBind.Met(b, first, b.GetComponentInChildren<WeaponDamage>()?.Harm ?? 0f, default(StuckBlade.Held));
            (b.GetComponentInParent<Lightsaber>() != null ? b : a).GetComponentInChildren<WeaponDamage>()?.ClashSound(material);
            Noise.Make(point, 10f, NoiseKind.Clash, first);
            if (PlayerMovement.Mine(first) || PlayerMovement.Mine(second)) {
                CameraShaker.Shake(CameraShaker.Kind.Parry, 0.9f);
                CameraFeel.Current?.Stop(0.07f);
            }
            return loser;
        }

        /// <summary>
        /// Counts as crossing when the segments intersect or the tips are within 0.1, meeting
        /// halfway between the tips.
        /// </summary>
        static bool Crosses(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, out Vector2 point) {
            if (Cuts(a1, a2, b1, b2, out point)) return true;
            point = (a2 + b2) * 0.5f;
            return Vector2.Distance(a2, b2) < 0.1f;
        }

        /// <summary>
        /// Segment intersection by cross products: parallel segments never cut, and t and u must
        /// both fall within 0 to 1.
        /// </summary>
        static bool Cuts(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, out Vector2 point) {
            point = (a2 + b2) * 0.5f;
            Vector2 a = a2 - a1;
            Vector2 b = b2 - b1;
            float cross = a.x * b.y - a.y * b.x;
            if (Mathf.Abs(cross) <= 1e-05f) return false;
            Vector2 d = b1 - a1;
            float t = (d.x * b.y - d.y * b.x) / cross;
            float u = (d.x * a.y - d.y * a.x) / cross;
            if (t < 0f || t > 1f || u < 0f || u > 1f) return false;
            point = a1 + a * t;
            return true;
        }

        /// <summary>
        /// Past halfway the recoil only damps the motion; before it the side flips and the hand and
        /// blade velocities reverse. The reach always recoils inward.
        /// </summary>
        public override void Bounce() {
            if (!IsAttacking) return;
            IsAttacking = false;
            EndedBy = BlowEnd.Interrupted;
            _strikeLive = false;
            _chainQueued = false;
            _combo = 0;
            _cooldownTimer = bounceCooldown;
            _timeSinceAttack = 0f;
            if (AttackPastHalfway) {
                _handVelocity *= bounceRecoil;
                _bladeVelocity *= bounceRecoil;
            } else {
                Side = -Side;
                _handVelocity = -_handVelocity * bounceRecoil;
                _bladeVelocity = -_bladeVelocity * bounceRecoil;
            }
            _reachVelocity = -Mathf.Abs(_reachVelocity) * bounceRecoil;
            ShoveBody(-AimDirection, bodyImpulse * bounceImpulseScale);
            if (PlayerMovement.Mine(player)) CameraShaker.Shake(CameraShaker.Kind.Block, 0.6f);
        }

        [Header("Stroke")]
        [Tooltip("Spring driving the attack. Slashing: carries the hand across the aim. Piercing: lunges the reach out.")]
        public float swingStiffness = 450f;
        [Tooltip("Under 1 overshoots past the target and settles back - the snap of a real cut or lunge.")]
        public float swingDamping = 0.4f;
        [Tooltip("How long the swing takes, as a multiple of the springs above. 1 = as tuned, 2 = twice as slow, 0.5 = twice as fast. Only the timing changes - the arc, the overshoot and the whip all keep their shape.")]
        [Min(0.05f)] public float swingDurationScale = 1f;
        [Tooltip("How far either side of the aim a cut is out in front, in degrees. A friend it finds further round - behind the shoulder as it is drawn back, or past the far side as it whips through - is not struck by it.")]
        [Range(60f, 180f)] public float cutArc = 100f;
        /// <summary>
        /// -1 when ApplyEdgeLook mirrors the edge, and PoseGrip writes it into the Turn's x scale.
        /// </summary>
        float _edgeMirror = 1f;
        [Tooltip("How readily a cut from it bites and stays in what it hits - bone closing on the edge. An axe's heavy wedge of a head a lot, a sword's thin blade seldom, a mace never. Its thrusts go by it a little too.")]
        [Range(0f, 1f)] public float bite = 0.12f;

        [Header("Lunge")]
        [Tooltip("How hard the attack throws you forward along the aim - the step behind a cut. Same scale as the bow's kick backwards, so 3.6 is a medium step: half that is a light shuffle, double it commits you. 0 = planted, you swing without moving.")]
        public float lungeForce = 3.6f;
        [Tooltip("Seconds the lunge may outrun your walking speed. Longer carries you further; past it the usual speed cap reels you back in. Steering and rolling are never taken away, so a swing can always be rolled out of.")]
        [Min(0f)] public float lungeDuration = 0.18f;

        [Header("Running Blow")]
        [Tooltip("A blow thrown from a flat-out sprint does this many times the damage and poise damage - everything behind it - but it is one blow, not the start of a string.")]
        [Min(1f)] public float runningDamage = 1.4f;
        [Tooltip("And lunges this many times harder.")]
        [Min(0f)] public float runningLunge = 1.8f;
        [Tooltip("Seconds from throwing it before another swing - long enough to be punished for missing.")]
        [Min(0f)] public float runningRecovery = 1.1f;
        [Tooltip("With the other hand full - a second blade or a shield - how long the hand is left out on the far side after a stroke before it goes back to its own. Swing again before then and it cuts back from there.")]
        [Min(0f)] public float returnAfter = 0.35f;

        [Header("Bounce")]
        [Tooltip("Seconds you cannot attack after the weapon hits something solid.")]
        public float bounceCooldown = 0.45f;
        [Tooltip("How hard the swing kicks back off the impact.")]
        public float bounceRecoil = 0.6f;
        [Tooltip("Body impulse multiplier on a bounce - a blocked hit shakes you more than a clean swing.")]
        public float bounceImpulseScale = 2f;
        [Tooltip("How far the swing carries. The camera sees about nine units either side, so this much reaches just past the edge of the screen and no further.")]
        public float soundRange = 10f;

        [Header("Timing")]
        [Tooltip("Seconds the blow is drawn back before it goes - the tell, and the moment it can still be called off. A light blade is quick, a heavy one slow. An NPC takes about as long, a master a little less.")]
        [Min(0.05f)] public float windupTime = 0.3f;
        [Tooltip("Seconds after a swing before the next can start - getting the weapon back under control. Half that after a blow that went in. The guard and a roll are never held up by it.")]
        [Min(0f)] public float recovery = 0.2f;

        [Header("Combo")]
        [Tooltip("Blows that can follow one another in a string, after the first. Clicked again during a swing or just after it, the next comes straight off the follow-through - no recovery, a short windup, from the other side.")]
        [Min(0f)] public int comboMax = 3;
        [Tooltip("Share of the windup a follow-up takes - the swing coming round is most of the draw.")]
        [Range(0.1f, 1f)] public float comboWindup = 0.5f;
        [Tooltip("Stamina each follow-up costs on top of the swing, as a share of the swing's own cost - the second twice this, the third three times: a long string runs the breath out fast.")]
        [Min(0f)] public float comboCost = 0.35f;
        [Tooltip("Seconds after a swing ends that a click still carries on the string.")]
        [Min(0f)] public float comboGrace = 0.25f;
        [Tooltip("A string run all the way out: the recovery after the last blow is this many times the usual.")]
        [Min(1f)] public float comboSpent = 1.8f;
        /// <summary>
        /// Time of the last grip turn made mid-string, read by StringGrace.
        /// </summary>
        float _turnedInString = float.NegativeInfinity;

        [Header("Riposte")]
        [Tooltip("Seconds after catching a blow that a blow of its own is a riposte - it comes quicker.")]
        [Min(0f)] public float riposteWindow = 0.6f;

        [Tooltip("Share of the windup a riposte takes - after a block, and after a parry. Quicker than a fresh blow, never so quick it cannot be seen coming.")]
        public Vector2 riposteWindup = new Vector2(0.65f, 0.5f);

        [Tooltip("How much of that quickening a heavy weapon loses - nothing up to a one-handed sword's heft, this share of it at a maul's in both hands. A greatsword or a poleaxe answers slower than an arming sword.")]
        [Range(0f, 1f)] public float riposteHeft = 0.6f;
        [Tooltip("Seconds a blow that was blocked keeps its thrower from another after it - long enough for the answer to come first. The guard can still go up.")]
        [Min(0f)] public float blockedLockout = 0.45f;
        [Tooltip("The same, for a blow that was parried.")]
        [Min(0f)] public float parriedLockout = 0.65f;
        [Tooltip("Seconds on top of the parrier's riposte (drawn back and come across) that a parried blow keeps its thrower from rolling - the parrier's time to see the parry and answer it. Never shorter than the lockout above.")]
        [Min(0f)] public float riposteStunBuffer = 0.4f;

        [Header("Held Round")]
        [Tooltip("Reach it is judged to have held the other way round, past the hilt's own - the whole length swung behind it and the step into it. Without it the one holding it fights from right on top of them.")]
        [Min(0f)] public float reversedReach = 0.3f;
        [Tooltip("How much further the step into a blow carries held the other way round - it has to get that reach.")]
        [Min(1f)] public float reversedLunge = 1.8f;
        /// <summary>
        /// Draw share for a fresh blow, set at the draw's start from feint follow and riposte,
        /// raised by a lane switch or the online chain floor.
        /// </summary>
        float _windupScale = 1f;

        [Header("Moveset")]
        [Tooltip("The ways it can be held, and what each button does in each. The special key goes from one to the next. Empty: one plain grip - its own blow, a thrust on the alternate (a spear: nothing), a bash up close - and the special key throws it.")]
        public WeaponGrip[] grips = Array.Empty<WeaponGrip>();
        [Tooltip("Blows in a string, in order, that finish with something more.")]
        public ComboRecipe[] combos = Array.Empty<ComboRecipe>();
        [Tooltip("Closer than this between the two bodies and a blow comes out as the grip's close one - the pommel, the haft - rather than a swing that has no room.")]
        [Min(0f)] public float closeGap = 0.35f;
        [Tooltip("A long weapon's dead ground: closer than this between the two bodies and a cut, a thrust or a hook goes past them - the point is beyond them, only the haft is there - so a spear works from behind a friend's shield. The close blows (pommel, butt) still land. -1 works it out: poles and spears only; 0 for none.")]
        public float minGap = -1f;
        [Tooltip("Share of its reach inside which only the hilt or the haft finds anybody and a blow lands weak - a long blade crowded up against them has no room to cut. -1 the usual for its kind (a sword 0.3, a spear 0.5).")]
        [Range(-1f, 1f)] public float innerReach = -1f;
        [Tooltip("A thrust from a weapon made for cutting: how far it goes out, and how hard it lands against a cut.")]
        public float stabReach = 0.45f;
        [Range(0f, 2f)] public float stabDamage = 0.85f;
        [Tooltip("How far a thrust is drawn back at a full windup - the point held on them, the arm cocked - before it is driven out.")]
        [Min(0f)] public float stabDrawBack = 0.3f;
        [Tooltip("Share of the resting side offset the hand keeps while a thrust is drawn back - in close to the line of it.")]
        [Range(0f, 1f)] public float stabHandIn = 0.4f;

        [Header("Bash")]
        [Tooltip("Damage of a bash - the pommel, the haft - before the grip's own share.")]
        [Min(0f)] public float bashDamage = 8f;
        [Tooltip("How hard it knocks them about.")]
        [Min(0f)] public float bashPoise = 45f;
        [Tooltip("How hard it shoves them back.")]
        [Min(0f)] public float bashPush = 4.5f;
        [Tooltip("How far it drives out.")]
        [Min(0f)] public float bashReach = 0.18f;
        [Tooltip("Into a raised guard it does no harm - it drives the guard back and costs whoever holds it this much, as if a blow this hard had landed on it.")]
        [Min(0f)] public float bashGuardCost = 30f;

        [Header("Hook")]
        [Tooltip("Damage of a hook that catches them - before the grip's own share. Little: it is for pulling, not cutting.")]
        [Min(0f)] public float hookDamage = 5f;
        [Tooltip("How hard it knocks them about.")]
        [Min(0f)] public float hookPoise = 30f;
        [Tooltip("How hard it drags them in toward whoever hooked them.")]
        [Min(0f)] public float hookPull = 5f;
        [Tooltip("Seconds whoever is pulled in is stunned - no moving, blocking or striking. The player too.")]
        [Min(0f)] public float hookStun = 0.5f;
        [Tooltip("Chance it catches the weapon instead and tears it out of their hands.")]
        [Range(0f, 1f)] public float hookDisarm = 0.2f;
        [Tooltip("Seconds a raised shield hooked down stays down - no guard to be had until it passes.")]
        [Min(0f)] public float hookGuardBreak = 1.2f;
        [Tooltip("A hook takes this many times the breath of a swing.")]
        [Min(0f)] public float hookCost = 1.6f;
        [Tooltip("And hauling on it once it has caught - a body pulled in, a shield dragged down, a weapon wrenched away - this much more.")]
        [Min(0f)] public float hookHaulCost = 18f;
        [Tooltip("A thrust straight after a thrust (within the window) takes this much more breath than the one before it.")]
        [Min(0f)] public float thrustStringCost = 0.4f;
        [Tooltip("And this many more seconds to come back from, for each thrust strung before it.")]
        [Min(0f)] public float thrustStringRecovery = 0.12f;
        [Tooltip("A thrust started this soon after the last one's start is strung onto it.")]
        [Min(0f)] public float thrustStringWindow = 1.4f;
        /// <summary>
        /// Start time of the last thrust, for the string window.
        /// </summary>
        float _thrustAt = float.NegativeInfinity;
        [Tooltip("How far past a stab the hook is driven - out behind them.")]
        [Min(0f)] public float hookPast = 0.15f;
        [Tooltip("How far back in toward the body it is raked once it has caught.")]
        [Min(0f)] public float hookRake = 0.2f;
        [Tooltip("Seconds after a hook catches them in which the next blow is a master strike thrown with no windup - they are still being hauled off balance. 0 for none.")]
        [Min(0f)] public float hookFollowWindow = 1f;
        [Tooltip("That blow's windup, as a share of a plain one's.")]
        [Range(0.01f, 1f)] public float hookFollowWindup = 0.03f;
        /// <summary>
        /// Time until which a hook's follow window is open; spent by the first draw that begins
        /// inside it.
        /// </summary>
        float _hookOpenUntil = -1f;
        [Tooltip("Degrees the head is turned over so the hook faces them - part of it drawn back, all of it as it rakes.")]
        public float hookTwist = 55f;

        [Header("Butt")]
        [Tooltip("A butt strike - the shaft swung round end for end - hits this many times as hard as a bash, with the whole length of it behind the blow.")]
        [Min(0f)] public float buttDamage = 1.6f;
        [Tooltip("And knocks them about this many times as much.")]
        [Min(0f)] public float buttPoise = 1.3f;
        [Tooltip("How much further it reaches than a bash - the butt sticks out behind the hands.")]
        [Min(0f)] public float buttReach = 0.35f;
        [Tooltip("Degrees the weapon turns over as it swings the butt round - drawn back to about half of it first.")]
        public float buttTurn = 200f;
        [Tooltip("Turned end over end for a grip held round the other way, how far it is lifted as it goes over - toward you.")]
        [Min(0f)] public float gripLift = 0.12f;
        [Tooltip("Seconds taken turning the weapon from one grip to the next.")]
        [Min(0f)] public float gripSwitchTime = 0.35f;
        [Tooltip("Held the other way round: where along the blade the hands close on it, from the crossguard (0) to the tip (1) - the leading hand, and the other.")]
        public Vector2 reversedHands = new Vector2(1f / 3f, 2f / 3f);
        [Tooltip("An NPC: chance it throws the grip's alternate blow rather than its own, where it has one.")]
        [Range(0f, 1f)] public float npcAltChance = 0.3f;
        [Tooltip("An NPC right up against somebody: chance it throws the grip's close blow - a pommel, a butt - rather than its real one. Every time, and a close fighter only ever jabs.")]
        [Range(0f, 1f)] public float npcCloseChance = 0.35f;
        [Tooltip("How close is close enough to find a gap: the space between the two bodies, metres.")]
        [Min(0f)] public float gapRange = 0.7f;
        [Tooltip("Share of what their armour would have stopped that a thrust into a gap gets past.")]
        [Range(0f, 1f)] public float gapPierce = 0.85f;

        Quaternion _spriteHomeRot = Quaternion.identity;
        Quaternion _hitboxHomeRot = Quaternion.identity;
        Quaternion _mainHomeRot = Quaternion.identity;
        Quaternion _offHomeRot = Quaternion.identity;

        /// <summary>
        /// The strike being drawn or swung, or the last one; read together with _strikeLive.
        /// </summary>
        public Strike Current { get; private set; } = Strike.Cut;

        [Header("High guard")]
        [Tooltip("How far a blow from the high guard can wander off the head it is aimed at, across the line - it may miss.")]
        [Min(0f)] public float headWobble = 0.16f;
        /// <summary>
        /// Id of the parried blow and when the parry landed; -1 and negative infinity mean none.
        /// </summary>
        int _parriedBlow = -1;
        float _parriedAt = float.NegativeInfinity;
        /// <summary>
        /// Block time that already granted a free blow.
        /// </summary>
        float _freeFrom = float.NegativeInfinity;
        /// <summary>
        /// Cached automatic MinGap; negative until worked out.
        /// </summary>
        float _autoGap = -1f;
        /// <summary>
        /// Frame of the last grip switch, so one press never turns it twice.
        /// </summary>
        int _gripTurnedFrame = -1;

        [Header("Feint")]
        [Tooltip("Seconds after a feint before the next windup can start.")]
        public float feintRecovery = 0.1f;
        [Tooltip("Stamina a feint takes.")]
        public float feintCost = 6f;
        [Tooltip("Seconds after a feint's recovery that a blow begun is its follow-up, drawn back quicker - in before a parry the feint drew out has its guard back.")]
        public float feintFollowWindow = 0.5f;
        [Tooltip("Share of its windup a feint's follow-up takes.")]
        [Range(0.2f, 1f)] public float feintFollowWindup = 0.6f;
        public float FeintedAt { get; private set; } = float.NegativeInfinity;

        [Header("Online")]
        [Tooltip("How hard the blade twitches as a player's blow passes its commit point online - the moment it can no longer be called off or turned to another lane. Every screen sees it, and hears a breath.")]
        [Min(0f)] public float commitTwitch = 220f;
        /// <summary>
        /// Server tick of the press that began the current draw; stamps earlier than it belong to
        /// an earlier pose.
        /// </summary>
        double _windupStamp = double.NegativeInfinity;
        /// <summary>
        /// Attack id the server confirmed landed, so Unlanded does not take back its credit.
        /// </summary>
        int _landedThere = -1;
        /// <summary>
        /// LastStruckAt already answered by StopHit, so WindUp does not void the draw again for it.
        /// </summary>
        float _claimStruckAt = float.NaN;

        [Header("Stance")]
        [Tooltip("Degrees the hand shifts round toward the lane the guard is held in - a hint of it, not a change of side.")]
        public float stanceShift = 10f;

        [Header("Switching sides mid-windup")]
        [Tooltip("Stamina it costs to take a blow being drawn back over to another lane - about half a feint. One a blow.")]
        [Min(0f)] public float morphCost = 3.5f;
        [Tooltip("Seconds a switch of lane adds to the windup before the blow can go - the blade has to travel over.")]
        [Min(0f)] public float morphDelay = 0.1f;
        [Tooltip("The player: seconds a new lane has to be held during the windup before it counts as a switch, so a wobble of the mouse does not spend it.")]
        [Min(0f)] public float morphSettle = 0.06f;
        [Tooltip("Share of a plain windup a riposte or a master strike takes once it is switched to another lane - the quick answer is given up, and the blade has the whole way over to go.")]
        [Min(1f)] public float morphedQuickWindup = 1.4f;
        [Tooltip("A cut taken over from a side to the high guard mid-windup and brought down on the head: how much harder it rings it (Concussion) - a hammer weighted to come over the top. 1 for anything else.")]
        [Min(1f)] public float overTopRing = 1f;
        public float MorphedAt { get; private set; } = float.NegativeInfinity;
        /// <summary>
        /// Time the current lane first differed from the plan during a draw; -1 when it does not.
        /// </summary>
        float _offLaneSince = -1f;
        /// <summary>
        /// Press number of the draw under way, -1 with none.
        /// </summary>
        int _seqNext = -1;
        /// <summary>
        /// Attack id of the current blow, -1 before the first.
        /// </summary>
        int _blowId = -1;
        /// <summary>
        /// Server tick when the last blow finished, NaN until one has finished online.
        /// </summary>
        double _endTick = double.NaN;
        /// <summary>
        /// Frame the tip position was recorded, for Swept.
        /// </summary>
        int _tipFrame = -10;

        /// <summary>
        /// Head transforms cached by character for head blows.
        /// </summary>
        static readonly Dictionary<Character, Transform> Heads = new Dictionary<Character, Transform>();
        /// <summary>
        /// Weapons with a blow in flight, added by StepAttack and removed by Unlist; Clash and
        /// SwingComingAt walk it.
        /// </summary>
        static readonly List<MeleeWeapon> Swinging = new List<MeleeWeapon>();
    }
}

/*
 * Lodges a melee weapon in a struck flesh part, keeps it there while the wielder pulls at it, then
 * slides it out and hands the pose back to the weapon. TryLodge rolls the chance on the deciding
 * side, and Begin works out the entry geometry in the struck part's local frame so the lodge
 * follows the moving body. Other machines rebuild the same lodge from a LodgeWord through FromNet
 * and Told. Pose drives a phase machine of In, then Out, then Blend, then None, with Left for a
 * weapon abandoned in the body offline, while Update and FixedUpdate handle roll-offs, lost
 * weapons and the pulling forces. Clip swaps the weapon's sprite materials to a clipping shader
 * and creates any through copies, and Unclip must follow to restore them.
 */
using System.Collections.Generic;
using Camera;
using Core;
using MyBox;
using Net;
using Net.Combat;
using Net.Npcs;
using UnityEngine;
using UnityEngine.Rendering;

namespace Player
{
    // A blade that lodges in a body it enters and has to be pulled out of it.
    public class StuckBlade : MonoBehaviour
    {
        /// <summary>
        /// Seconds for the shortest drive into the body; DriveFor stretches it up to 0.16 s for
        /// longer moves.
        /// </summary>
        const float DriveTime = 0.07f;
        /// <summary>
        /// Seconds of the slide out in PoseOut; also reused as a stamp size in Shake and as the
        /// haul duration in Drag.
        /// </summary>
        const float OutTime = 0.12f;
        const float BlendTime = 0.18f;
        /// <summary>
        /// StillHeld turns false once a blade has been lodged this many seconds, which frees it.
        /// </summary>
        const float GiveUpAfter = 6f;
        /// <summary>
        /// Slack in stretch before the body is pulled; also the base give chance in Jerk and the
        /// extra chance on a dead victim.
        /// </summary>
        const float ArmsGive = 0.1f;
        /// <summary>
        /// A stretch this far past the slack frees the blade at once in FixedUpdate.
        /// </summary>
        const float LetGoAt = 0.6f;
        /// <summary>
        /// Seconds a weapon left in a body stays there before Lying drops it as a pickup.
        /// </summary>
        const float FallsOutAfter = 120f;

        // Where the weapon lay when it struck, if the caller knows it.
        public readonly struct Held
        {
            /// <summary>
            /// World position the pose starts from; Begin moves the weapon origin here.
            /// </summary>
            public readonly Vector2 Hilt;
            public readonly Vector2 Dir;
            public readonly bool Known;

            /// <summary>
            /// A near-zero direction becomes Vector2.right; Known is false when either hilt
            /// coordinate is NaN, and default(Held) never runs this constructor, so TryLodge's
            /// default argument also counts as unknown.
            /// </summary>
            public Held(Vector2 hilt, Vector2 dir)
            {
                Hilt = hilt;
                Dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector2.right;
                Known = !float.IsNaN(hilt.x) && !float.IsNaN(hilt.y);
            }
        }

        /// <summary>
        /// In covers both the drive and the lodged hold, Out the slide free, Blend the ease back to
        /// the weapon's own pose, and Left a weapon abandoned in the body as a pickup.
        /// </summary>
        enum Phase
        {
            None,
            In,
            Out,
            Blend,
            Left,
        }

        /// <summary>
        /// _t is time within the current phase and is reset at each phase change; _since is total
        /// time lodged and is checked against GiveUpAfter.
        /// </summary>
        Phase _phase;
        float _t;
        float _since;

        // Set when the lodge was told by the host; this copy only follows.
        bool _net;
        /// <summary>
        /// Network id of the wielder; together with _off it names this lodge in StuckNet messages.
        /// </summary>
        uint _holderId;
        bool _off;
        /// <summary>
        /// Seconds StillHeld has been false; a told copy frees itself only once this passes
        /// NetLostAfter.
        /// </summary>
        float _lost;
        const float NetLostAfter = 1f;

        MeleeWeapon _weapon;
        Hurtbox _part;
        Transform _anchor;
        Character _victim;

        // Stored in the victim's local frame.
        Vector2 _fromLocal, _toLocal;
        /// <summary>
        /// Degrees relative to the anchor's z rotation, so adding the anchor's current angle turns
        /// them back into world angles.
        /// </summary>
        float _fromAngle, _toAngle;
        float _drive = DriveTime;

        /// <summary>
        /// Centre of the struck part in the anchor's frame; Hole turns it into a world point for
        /// blood, clipping and pull directions.
        /// </summary>
        Vector2 _holeLocal;
        /// <summary>
        /// Clipping radius around the hole, between 0.05 and 0.25.
        /// </summary>
        float _radius;
        /// <summary>
        /// Pull-out direction in the anchor frame, and how far the Out slide travels.
        /// </summary>
        Vector2 _outLocal;
        float _outDistance;
        bool _thrust;
        bool _through;

        /// <summary>
        /// Set from the hard-armour flag; it multiplies the hold by 2.2, halves the give chance and
        /// picks the stuck sound.
        /// </summary>
        bool _metal;
        /// <summary>
        /// Whether this blade is counted in the victim's ImpaledBy, so Pin never counts it twice.
        /// </summary>
        bool _pinning;
        /// <summary>
        /// Set from the turned-blow flag; it suppresses all seeping, smearing and tearing blood.
        /// </summary>
        bool _dry;
        float _nextSeep;

        /// <summary>
        /// True when the blade points mostly sideways or down (dir.y below 0.15); through copies
        /// and left weapons then sort in front of the body.
        /// </summary>
        bool _frontExit;
        float _dealt;

        /// <summary>
        /// Pull needed to free the blade; Jerk and FixedUpdate add to _pulled, and on the deciding
        /// side reaching _hold frees it.
        /// </summary>
        float _hold;
        float _pulled;
        float _nextJerk;
        float _lastInput;
        float _wiggle;
        float _wiggleVelocity;

        /// <summary>
        /// Last pose written while In or Out, which is where Blend starts and the fallback for
        /// Hole.
        /// </summary>
        Vector2 _leftAt;
        float _leftAngle;

        // Where the blade sits under the skin (x along it, y off it), and
        // the angle of the rod it swings on.
        Vector2 _embed;
        /// <summary>
        /// World angle of the blade swinging as a rod, sprung toward its target in Rod.
        /// </summary>
        float _rod;
        float _rodVelocity;

        /// <summary>
        /// The point of the blade that stays in the wound, kept in the anchor frame and as a sprung
        /// world point.
        /// </summary>
        Vector2 _stuckLocal;
        Vector2 _stuckAt;
        Vector2 _stuckVelocity;

        /// <summary>
        /// Reach from the pivot to the hands; _stretch is how far the stuck point lies beyond reach
        /// plus embed length, and _towardHands points from the stuck point to the pivot.
        /// </summary>
        float _holdAt;
        float _stretch;
        Vector2 _towardHands;

        float _leftFor;
        Vector2 _outFrom;
        Vector2 _outWay;
        float _outAngle;
        /// <summary>
        /// Set by PoseIn or LetGo and consumed on the next Update, which drops or leaves the
        /// weapon.
        /// </summary>
        bool _rolledOff;

        /// <summary>
        /// One clipping material shared by all blades, created on the first Clip; the property
        /// block is shared too.
        /// </summary>
        static Material _lodged;
        static MaterialPropertyBlock _block;
        static readonly int InsideId = Shader.PropertyToID("_Inside");
        static readonly int KeepId = Shader.PropertyToID("_Keep");

        /// <summary>
        /// Worn is a scratch list for HardOver; All holds every enabled blade so LetGoOf can find
        /// those in one body.
        /// </summary>
        static readonly List<ArmorPiece> Worn = new();
        static readonly List<StuckBlade> All = new();

        public bool Holding => _phase == Phase.In;

        public bool Active => _phase != Phase.None;

        /// <summary>
        /// Returns true only when a lodge starts. Example for a thrust with KeenBite 0.4 into an
        /// unarmoured torso for 24 damage: 0.08 + 0.2 = 0.28, times 1.3 is 0.364, amount 0.8 gives
        /// InverseLerp 0.714, so the chance is about 0.26.
        /// </summary>
        public static bool TryLodge(MeleeWeapon weapon, Hurtbox part, Damagable damagable, float dealt, bool corpse, Held held = default)
        {
            // Online, only the deciding side rolls; the others receive the result through FromNet.
            if (Authority.Online && !Authority.Decides)
                return false;

            if (weapon == null || part == null || part.Renderer == null || part.Box == null
                || damagable == null || weapon.player == null || weapon.IsStuck || weapon.KeenBite <= 0f
                || damagable.material != Core.Enums.HitMaterial.Flesh)
                return false;

            var strike = weapon.Current;
            bool thrust = strike == Strike.Thrust;
            if (strike != Strike.Cut && !thrust)
                return false;
            if (!part.gameObject.activeInHierarchy || (part.Part != null && part.Part.IsSevered))
                return false;

            // 30 damage or more counts as full strength; below 9 (amount 0.3) the InverseLerp
            // later makes the chance zero.
            float amount = Mathf.Clamp01(dealt / 30f);
            var victim = damagable.Owner;
            // A dead flag only for bodies not already passed in as a corpse, so the dead and
            // corpse branches never both apply.
            bool dead = !corpse && damagable.IsDead;

            // A blow that armour stopped or soaked only lodges through hard
            // armour with a heavy hit.
            bool hard = HardOver(part);
            bool turned = damagable.LastBlowStopped || damagable.LastBlowSoaked;
            // A stopped or soaked blow lodges only through hard armour and only with more than 24
            // damage.
            if (turned && !(hard && amount > 0.8f))
                return false;

            float chance = thrust ? 0.08f + weapon.KeenBite * 0.5f : weapon.KeenBite;
            chance *= part.region switch
            {
                Hurtbox.Region.Head => thrust ? 0.8f : 1.3f,
                Hurtbox.Region.Torso => thrust ? 1.3f : 1.1f,
                Hurtbox.Region.Arm => 0.6f,
                _ => 0.8f,
            };
            chance *= Mathf.InverseLerp(0.3f, 1f, amount);
            if (hard)
                chance *= turned ? 0.25f : 0.5f;

            // Even a zero chance becomes 0.1 here; a chance of 0.1 becomes 0.1 × 3.5 + 0.1 = 0.45,
            // and the cap is 0.85.
            if (dead)
                chance = Mathf.Min(0.85f, chance * 3.5f + ArmsGive);

            if (corpse)
                chance *= 0.6f;

            if (Random.value >= chance)
                return false;

            // Only an unarmoured thrust outside the head can pass through: 70% on the dead, 30%
            // above 0.85 strength, otherwise never, and Begin can still cancel it for a short
            // blade.
            bool through = thrust && !hard && part.region != Hurtbox.Region.Head
                && Random.value < (dead ? 0.7f : amount > 0.85f ? 0.3f : 0f);

            // One StuckBlade per weapon is reused, and an active lodge is finished first, which
            // reports its freeing if it was held here.
            var blade = weapon.GetComponent<StuckBlade>();
            if (blade == null)
                blade = weapon.gameObject.AddComponent<StuckBlade>();
            if (blade.Active)
                blade.Finish();
            // The hard-armour flag is passed in as metal, the turned flag as dry, and corpse or
            // dead as dead.
            blade.Begin(weapon, part, victim, thrust, through, hard, turned, dealt, corpse || dead, held);

            var word = default(LodgeWord);
            if (Authority.Online)
            {
                // Built after Begin because it reads the fields Begin sets; a bad word is rolled
                // back with Abandon, which sends nothing.
                word = blade.Word(victim);
                if (!word.Sane() || word.Attacker == 0 || word.Victim == 0 || word.Attacker == word.Victim)
                {
                    blade.Abandon();
                    return false;
                }
            }

            // A head lodge on a living victim adds half the dealt damage again, or a quarter if
            // armour turned the blow.
            if (part.region == Hurtbox.Region.Head && !corpse && !dead)
                damagable.Suffer(dealt * (turned ? 0.25f : 0.5f));

            if (Authority.Online)
                StuckNet.Lodged(in word);

            return true;
        }

        static float DriveFor(Vector2 from, Vector2 to)
        {
            // A move of 0.1 or less takes 0.07 s and one of 1 or more takes 0.16 s; 0.55 lands
            // halfway, at 0.115 s.
            return Mathf.Lerp(DriveTime, 0.16f, Mathf.InverseLerp(ArmsGive, 1f, Vector2.Distance(from, to)));
        }

        /// <summary>
        /// Snapshot of the lodge in the anchor's frame for other machines; the start pose is left
        /// out because each machine drives from its own, and a missing part is sent as an empty
        /// name.
        /// </summary>
        internal LodgeWord Word(Character victim) => new()
        {
            Attacker = _holderId, Victim = NpcNet.IdOfAny(victim), Off = _off,
            Part = _part != null ? _part.name : "", Thrust = _thrust, Through = _through,
            Metal = _metal, Dry = _dry, FrontExit = _frontExit,
            To = _toLocal, Hole = _holeLocal, OutLocal = _outLocal, Embed = _embed, Stuck = _stuckLocal,
            ToAngle = _toAngle, Radius = _radius, OutDistance = _outDistance, HoldAt = _holdAt, Dealt = _dealt,
        };

        /// <summary>
        /// Receiving side of a lodge: no roll and no authority check, just the same component reuse
        /// as TryLodge.
        /// </summary>
        public static void FromNet(MeleeWeapon weapon, Hurtbox part, Character victim, in LodgeWord w)
        {
            if (weapon == null || weapon.player == null || part == null || part.Renderer == null)
                return;
            var blade = weapon.GetComponent<StuckBlade>();
            if (blade == null)
                blade = weapon.gameObject.AddComponent<StuckBlade>();
            if (blade.Active)
                blade.Finish();
            blade.Told(weapon, part, victim, in w);
        }

        /// <summary>
        /// Mirrors Begin but takes the geometry from the word instead of working it out.
        /// </summary>
        void Told(MeleeWeapon weapon, Hurtbox part, Character victim, in LodgeWord w)
        {
            _net = true;
            _lost = 0f;
            _holderId = w.Attacker;
            _off = w.Off;
            _weapon = weapon;
            _part = part;
            _anchor = part.transform;
            _victim = victim;
            _thrust = w.Thrust;
            _through = w.Through;
            _metal = w.Metal;
            _dry = w.Dry;
            _frontExit = w.FrontExit;
            _dealt = w.Dealt;
            _toLocal = w.To;
            _toAngle = w.ToAngle;
            _holeLocal = w.Hole;
            _radius = w.Radius;
            _outLocal = w.OutLocal;
            _outDistance = w.OutDistance;
            _embed = w.Embed;
            _stuckLocal = w.Stuck;
            _holdAt = w.HoldAt;

            // An infinite hold means pulls here never free the copy; it ends on OutHeard or after
            // losing hold for NetLostAfter.
            _hold = float.MaxValue;
            _pulled = 0f;
            _since = 0f;
            _t = 0f;
            _wiggle = _wiggleVelocity = 0f;
            _lastInput = Time.time;
            _nextJerk = Time.time + 0.25f;
            _nextSeep = Time.time + 0.2f;

            // Each machine starts the drive from its own weapon pose.
            var tip = (Vector2)weapon.transform.position;
            var blade0 = weapon.BladeTip - tip;
            var dir = blade0.sqrMagnitude > 1e-6f ? blade0.normalized : weapon.AimDirection;
            float startAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            float victimAngle = _anchor.eulerAngles.z;

            _fromLocal = _anchor.InverseTransformPoint(tip);
            _fromAngle = startAngle - victimAngle;
            // The drive length is measured in world space between the current weapon origin and
            // the told target.
            _drive = DriveFor(tip, _anchor.TransformPoint(_toLocal));
            _stuckAt = _anchor.TransformPoint(_stuckLocal);
            _stuckVelocity = Vector2.zero;

            _leftAt = tip;
            _leftAngle = startAngle;
            _outFrom = tip;
            _outAngle = startAngle;
            _outWay = -dir;
            _towardHands = -dir;

            _rod = startAngle;
            _rodVelocity = 0f;
            _stretch = 0f;

            // The weapon is marked lodged before the phase, pin count and clipping; Clip needs
            // _through and _frontExit already set.
            weapon.Lodged(this);
            _phase = Phase.In;
            Pin(true);
            Clip();

            if (_victim != null && _victim.IsAlive)
                _victim.Stagger(0.4f);

            if (PlayerMovement.Mine(weapon.player))
                CameraShaker.Shake(CameraShaker.Kind.LandedHit, _through ? 1.2f : 0.8f);
        }

        // Whether hard armour covers the struck part.
        static bool HardOver(Hurtbox part)
        {
            // Worn is handed to OnBody and then scanned; any hard piece covering the part's region
            // by more than 0.4 counts.
            var wearer = part.Owner;
            if (wearer == null)
                return false;
            wearer.OnBody<ArmorPiece>(false, Worn);
            foreach (var piece in Worn)
            {
                if (piece != null && piece.Hard && piece.Covers(part.region) > 0.4f)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// The deciding side's setup: it finds where the edge met the part, the shift that seats
        /// the blade, the pull-out path and the hold strength, all in the anchor frame.
        /// </summary>
        void Begin(MeleeWeapon weapon, Hurtbox part, Character victim, bool thrust, bool through, bool metal, bool dry, float dealt, bool dead, Held laid)
        {
            _net = false;
            _lost = 0f;
            _holderId = NpcNet.IdOfAny(weapon.player);
            _off = weapon.InOffHand;
            _weapon = weapon;
            _part = part;
            _anchor = part.transform;
            _victim = victim;
            _thrust = thrust;
            _metal = metal;
            _dry = dry;
            _nextSeep = Time.time + 0.2f;
            _dealt = dealt;
            _pulled = 0f;
            _since = 0f;
            _t = 0f;
            _wiggle = _wiggleVelocity = 0f;
            _lastInput = Time.time;
            _nextJerk = Time.time + Random.Range(0.25f, 0.45f);

            // tip is the weapon's origin and blade0 its blade tip; dir runs from the first to the
            // second.
            var tip = (Vector2)weapon.transform.position;
            var blade0 = weapon.BladeTip;

            // A known pose at the strike replaces the weapon's current one
            // for the entry geometry; the drive still starts from where the
            // weapon is now.
            var dir = blade0 - tip;
            float length0 = dir.magnitude;
            dir = length0 > 1e-4f ? dir / length0 : weapon.AimDirection;
            float angle0 = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            var fromEdge = tip;
            float fromAngle = angle0;
            // With a known pose the origin moves to the given hilt and the blade tip is laid
            // length0 along the given direction, keeping the blade's length.
            if (laid.Known)
            {
                blade0 = laid.Hilt;
                dir = laid.Dir;
                tip = blade0;
                blade0 = blade0 + dir * length0;
                angle0 = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            }
            // A part 0.4 wide (extents.x 0.2) gives a radius of 0.16.
            _radius = Mathf.Clamp(part.Box.bounds.extents.x * 0.8f, 0.05f, 0.25f);
            var center = part.Center;
            var normal = new Vector2(-dir.y, dir.x);

            // Where the edge met the part.
            var weaponHit = weapon.GetComponentInChildren<WeaponDamage>();
            var meeting = weaponHit != null ? weaponHit.GetComponent<Collider2D>() : null;
            // along is the point on the blade nearest the part's centre; the collider's closest
            // point replaces it only when the pose is unknown, finite and within 0.3 of it.
            var along = Nearest(tip, blade0, center);
            var onEdge = meeting != null && meeting.enabled && !laid.Known ? meeting.ClosestPoint(center) : along;
            if (!Finite(onEdge) || Vector2.Distance(onEdge, along) > 0.3f)
                onEdge = along;

            // local is the shift that moves the meeting point onto the centre, at most 0.35 long;
            // it is applied to the whole blade.
            var local = Vector2.ClampMagnitude(center - onEdge, 0.35f);
            var hole = onEdge;

            if (thrust)
            {
                // Example: a blade 1 long with radius 0.16 gives answer 0.35 and needs more than
                // 0.82 of length to pass through.
                float answer = Mathf.Clamp(length0 * 0.35f, 0.1f, 0.35f);
                through &= length0 > _radius * 2f + answer + 0.15f;
                if (through)
                    local += dir * Mathf.Max(0f, Vector2.Dot(center + dir * (_radius + answer) - (blade0 + local), dir));
                // Keeps the weapon origin at least radius plus 0.05 behind the centre along the
                // blade by shifting the blade back.
                float given = Vector2.Dot(center - (tip + local), dir);
                if (given < _radius + 0.05f)
                    local -= dir * (_radius + 0.05f - given);
                _outLocal = _anchor.InverseTransformDirection(-dir);
                // Distance from the near surface of the part to the blade tip along the blade,
                // plus 0.05, so the slide clears the body.
                _outDistance = Vector2.Dot(blade0 + local - (center - dir * _radius), dir) + 0.05f;
            }
            else
            {
                // A cut comes out from the centre back toward the meeting point, a fixed radius
                // plus 0.1, and never counts as through.
                var across = center - hole;
                var back = across.sqrMagnitude > 1e-4f ? across.normalized : weapon.AimDirection;
                _outLocal = _anchor.InverseTransformDirection(-back);
                _outDistance = _radius + 0.1f;
                through = false;
            }
            _through = through;
            _frontExit = dir.y < 0.15f;

            _holeLocal = _anchor.InverseTransformPoint(center);

            // Where the blade sits, along and across it, measured from the tip.
            var off = hole - tip;
            // Meeting point relative to the weapon origin: x along the blade, y across it.
            _embed = new Vector2(Vector2.Dot(off, dir), Vector2.Dot(off, normal));
            // An offset more than 0.2 past the blade's length collapses onto the blade, clamped to
            // its length.
            if (_embed.magnitude > length0 + 0.2f)
                _embed = new Vector2(Mathf.Clamp(_embed.x, 0f, length0), 0f);
            _stuckLocal = _anchor.InverseTransformPoint(hole + local);
            _stuckAt = hole + local;
            _stuckVelocity = Vector2.zero;

            float victimAngle = _anchor.eulerAngles.z;
            _fromLocal = _anchor.InverseTransformPoint(fromEdge);
            _toLocal = _anchor.InverseTransformPoint(tip + local);
            _fromAngle = fromAngle - victimAngle;
            _toAngle = angle0 - victimAngle;
            _drive = DriveFor(fromEdge, tip + local);

            _leftAt = tip;
            _leftAngle = angle0;
            _outFrom = tip;
            _outAngle = angle0;
            _outWay = -dir;
            _towardHands = -dir;

            // How far from the hands the blade is held.
            var hilt = weapon.pivot != null ? (Vector2)weapon.pivot.position : (Vector2)weapon.player.transform.position;
            // Never less than the weapon's HoldReach, so a close lodge does not pull the hands in.
            _holdAt = Mathf.Max(weapon.HoldReach, Vector2.Distance(hilt, tip + local));
            _rod = angle0;
            _rodVelocity = 0f;
            _stretch = 0f;

            // Example: a cut into a hard-armoured torso with KeenBite 0.5 gives 0.8 × 1.15 × 2.2 ×
            // 1.2, about 2.43; an unarmoured through thrust into the torso gives 0.55 × 1.2 × 1.2,
            // about 0.79.
            _hold = thrust ? 0.55f : 0.8f;
            _hold *= part.region switch
            {
                Hurtbox.Region.Head => 1.4f,
                Hurtbox.Region.Torso => thrust ? 1f : 1.15f,
                _ => 0.9f,
            };
            if (metal)
                _hold *= 2.2f;
            if (through)
                _hold *= 1.2f;
            if (dead)
                _hold *= 0.85f;
            _hold *= 0.8f + weapon.KeenBite * 0.8f;

            weapon.Lodged(this);
            _phase = Phase.In;
            Pin(true);
            Clip();

            if (_victim != null && _victim.IsAlive)
                _victim.Stagger(0.4f);

            if (PlayerMovement.Mine(weapon.player))
                CameraShaker.Shake(CameraShaker.Kind.LandedHit, _through ? 1.2f : 0.8f);
        }

        /// <summary>
        /// Overwrites the weapon's pose for this frame; Blend returns before UpdateClip because
        /// clipping ended with Out, and None and Left leave the pose alone.
        /// </summary>
        internal void Pose(float dt, ref Vector2 position, ref float angle)
        {
            switch (_phase)
            {
                case Phase.In: PoseIn(dt, ref position, ref angle); break;
                case Phase.Out: PoseOut(dt, ref position, ref angle); break;
                case Phase.Blend: PoseBlend(dt, ref position, ref angle); return;
                default: return;
            }

            UpdateClip(position, angle);
        }

        void PoseIn(float dt, ref Vector2 position, ref float angle)
        {
            _t += dt;
            _since += dt;

            // _lost counts up only while the hold is lost and resets once it returns.
            bool held = StillHeld();
            _lost = held ? 0f : _lost + dt;

            // On the deciding side a rolling wielder leaves the pose frozen here, and the next
            // Update drops or leaves the weapon.
            if (!held && !_net && RolledOff())
            {
                _rolledOff = true;
                position = _leftAt;
                angle = _leftAngle;
                return;
            }

            // A told copy waits a moment for the host's word before letting go.
            if (!held && (!_net || _lost > NetLostAfter || _anchor == null))
            {
                // Free switches to Out, and a zero-step PoseOut writes its first pose this frame
                // without advancing time or dripping.
                Free();
                PoseOut(0f, ref position, ref angle);
                return;
            }

            // Pulls, bleeding and smears run every lodged frame, including during the drive.
            Tug();
            Seep();
            Smeared();
            Spring.Step(ref _wiggle, ref _wiggleVelocity, 0f, 180f, 0.35f, dt);

            // During the drive the pose is eased in the anchor frame so it follows a moving body,
            // and the rod and stuck-point springs are reset so Rod starts from rest.
            if (_t < _drive)
            {
                float a = Smooth(_t / _drive);
                position = _anchor.TransformPoint(Vector2.Lerp(_fromLocal, _toLocal, a));
                angle = Mathf.LerpAngle(_fromAngle, _toAngle, a) + _anchor.eulerAngles.z;
                _rod = angle;
                _rodVelocity = 0f;
                _stuckAt = _anchor.TransformPoint(_stuckLocal);
                _stuckVelocity = Vector2.zero;
            }
            else
            {
                Rod(dt, ref position, ref angle);
            }

            _leftAt = position;
            _leftAngle = angle;

            // Only the deciding side frees through pulling; a told copy waits for OutHeard.
            if (!_net && _pulled >= _hold)
                Free();
        }

        // The blade swings as a rigid rod from the stuck point toward the
        // wielder's hands.
        void Rod(float dt, ref Vector2 position, ref float angle)
        {
            Vector2 at = _anchor.TransformPoint(_stuckLocal);

            // Stretch draws the stuck point toward the hands by at most 0.075 (0.25 × 0.3), and
            // the sprung point is kept within 0.08 of the wound.
            var pull = at + _towardHands * (Mathf.Clamp(_stretch, 0f, 0.25f) * 0.3f);
            Spring.Step(ref _stuckAt.x, ref _stuckVelocity.x, pull.x, 160f, 0.35f, dt);
            Spring.Step(ref _stuckAt.y, ref _stuckVelocity.y, pull.y, 160f, 0.35f, dt);
            _stuckAt = at + Vector2.ClampMagnitude(_stuckAt - at, 0.08f);
            var target = _stuckAt;

            var pivot = _weapon.pivot != null ? (Vector2)_weapon.pivot.position : (Vector2)_weapon.player.transform.position;
            var toward = target - pivot;
            float length = toward.magnitude;
            var direction = length > 1e-4f ? toward / length : _weapon.AimDirection;
            // hand is where the grip sits at full reach from the pivot toward the stuck point.
            var hand = pivot + direction * _holdAt;

            // Example: pivot 1.2 from the stuck point, reach 0.6 and embed 0.5 give a stretch of
            // 0.1, just at the slack, so nothing is pulled yet.
            _stretch = length - _holdAt - _embed.magnitude;
            _towardHands = -direction;
            // Aim from the hand to the stuck point, minus the embed offset's own angle, so turning
            // the blade by it lands the embed point on the stuck point.
            float along = Mathf.Atan2(target.y - hand.y, target.x - hand.x) * Mathf.Rad2Deg
                - Mathf.Atan2(_embed.y, _embed.x) * Mathf.Rad2Deg;
            // Unwrapped next to the current rod angle so the spring never turns the long way
            // round.
            float want = _rod + Mathf.DeltaAngle(_rod, along);
            Spring.Step(ref _rod, ref _rodVelocity, want, 55f, 0.3f, dt);

            float a = (_rod + _wiggle) * Mathf.Deg2Rad;
            var along2 = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            var across = new Vector2(-along2.y, along2.x);
            // The weapon origin sits back from the stuck point along and across the turned blade
            // by the embed offset.
            var hilt = target - along2 * _embed.x - across * _embed.y;

            // Out of reach: the blade comes free.
            if (!Finite(hilt) || Vector2.Distance(hilt, pivot) > _holdAt + _embed.magnitude + 1.5f)
            {
                // Full pull makes the end of PoseIn free the blade; the pose stays as it was this
                // frame.
                _pulled = _hold;
                return;
            }
            position = hilt;
            angle = _rod + _wiggle;
        }

        static bool Finite(Vector2 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y);

        /// <summary>
        /// Slides from the last lodged pose along _outWay by _outDistance over OutTime, eased, with
        /// the angle held.
        /// </summary>
        void PoseOut(float dt, ref Vector2 position, ref float angle)
        {
            _t += dt;
            float k = Mathf.Clamp01(_t / OutTime);
            position = _outFrom + _outWay * (_outDistance * Smooth(k));
            angle = _outAngle;
            _leftAt = position;
            _leftAngle = angle;

            // dt above zero skips the setup call from PoseIn; each later frame drips three times
            // from the blade near the hole.
            if (!_dry && dt > 0f && _weapon != null)
            {
                float angleRad = angle * Mathf.Deg2Rad;
                var along = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
                var point = position + along * (_embed.x + _radius);
                float groundY = _part != null ? _part.GroundY : point.y - 0.5f;
                var ways = _outWay * Random.Range(1.5f, 3.5f) + Random.insideUnitCircle * 0.5f;
                for (int i = 0; i < 3; i++)
                {
                    Blood.Drip(new Vector2(point.x, groundY), Mathf.Max(0.02f, point.y - groundY),
                        new Vector3(ways.x, ways.y, Random.Range(0.2f, 1f)), _victim, Random.value < 0.4f ? 2 : 1);
                }
            }

            if (k < 1f)
                return;

            // Clipping ends before Blend so the weapon draws whole while it eases back.
            Unclip();
            _phase = Phase.Blend;
            _t = 0f;
        }

        /// <summary>
        /// position and angle arrive as the weapon's own pose; the blade eases from its last lodged
        /// pose to it over BlendTime, then Finish runs.
        /// </summary>
        void PoseBlend(float dt, ref Vector2 position, ref float angle)
        {
            _t += dt;
            float a = Smooth(Mathf.Clamp01(_t / BlendTime));
            position = Vector2.Lerp(_leftAt, position, a);
            angle = Mathf.LerpAngle(_leftAngle, angle, a);
            if (a >= 1f)
                Finish();
        }

        // Bleeds from the wound while the blade is in; slower on a corpse.
        void Seep()
        {
            if (_dry || Time.time < _nextSeep || _part == null || _part.Renderer == null)
                return;
            bool live = _victim != null && _victim.IsAlive;
            // A corpse seeps more slowly over time: after 10 s lodged the 0.25 to 0.5 s gap is
            // multiplied by 4.
            _nextSeep = Time.time + Random.Range(0.25f, 0.5f) * (live ? 1f : 1f + _since * 0.3f);

            var hole = Hole;
            Blood.StainBody(_part.Renderer, hole + Random.insideUnitCircle * _radius * 0.4f,
                Blood.Stamp.Small, Random.Range(0.06f, 0.16f), _victim, BodyMarks.From.Inside);

            float groundY = _part.GroundY;
            Blood.Drip(new Vector2(hole.x, groundY), Mathf.Max(0.02f, hole.y - groundY),
                Random.insideUnitCircle * 0.3f, _victim, 1);

            // Some drips run down the blade toward the hilt.
            var weapon = _weapon;
            if (weapon != null && Random.value < 0.5f)
            {
                var hilt = (Vector2)weapon.transform.position;
                // Drips land between 10% and 60% of the way from the hole to the weapon origin, on
                // the wielder's ground.
                var point = Vector2.Lerp(hole, hilt, Random.Range(ArmsGive, LetGoAt));
                float dripGroundY = weapon.player != null ? weapon.player.GroundY : groundY;
                Blood.Drip(new Vector2(point.x, dripGroundY), Mathf.Max(0.02f, point.y - dripGroundY), Vector3.zero, _victim, 1);
            }
        }

        /// <summary>
        /// A living victim smears at its feet only while stretched past the slack; a corpse smears
        /// where its body lies.
        /// </summary>
        void Smeared()
        {
            if (_dry || _anchor == null)
                return;
            if (_victim != null && _victim.IsAlive)
            {
                if (_stretch > ArmsGive && _victim.rb != null)
                    Blood.Smear(_victim, new Vector2(_victim.rb.position.x, _victim.GroundY), 3f, 0.08f);
                return;
            }
            var body = Body();
            if (body != null)
                Blood.Smear(body, body.position, 8f, OutTime);
        }

        // Whether the wielder can still keep hold of the lodged blade.
        bool StillHeld()
        {
            // Any of death, stagger, roll or knockback of the wielder, a vanished or severed part,
            // GiveUpAfter or stowing ends the hold.
            var wearer = _weapon != null ? _weapon.player : null;
            if (wearer == null || !wearer.IsAlive || wearer.IsStaggered || wearer.IsRolling || wearer.IsKnockedBack)
                return false;
            if (_anchor == null || !_anchor.gameObject.activeInHierarchy
                || (_part != null && _part.Part != null && _part.Part.IsSevered))
                return false;
            return _since < GiveUpAfter && !_weapon.Stowed;
        }

        /// <summary>
        /// Only flags the request; the next Update leaves or drops the weapon, and a told copy
        /// ignores it.
        /// </summary>
        public void LetGo()
        {
            if (_phase == Phase.In && !_net)
                _rolledOff = true;
        }

        // The wielder rolled away and the blade can be left in the body.
        bool RolledOff()
        {
            // Unlike StillHeld this needs the wielder to be rolling and the weapon to have a
            // WeaponPickup.
            var wearer = _weapon != null ? _weapon.player : null;
            if (wearer == null || !wearer.IsAlive || !wearer.IsRolling || wearer.IsStaggered || wearer.IsKnockedBack)
                return false;
            if (_anchor == null || !_anchor.gameObject.activeInHierarchy)
                return false;
            if (_part != null && _part.Part != null && _part.Part.IsSevered)
                return false;
            return !_weapon.Stowed && _weapon.GetComponent<WeaponPickup>() != null;
        }

        // Online the blade is pulled free and dropped at the wound instead of
        // being left stuck.
        void DropThere()
        {
            // The pickup, hole and ground are read before Free changes the phase; Free also
            // reports the freeing.
            var wearer = _weapon.player;
            var dropped = _weapon.GetComponent<WeaponPickup>();
            var at = Hole;
            float groundY = _victim != null ? _victim.GroundY : at.y - 0.5f;

            Free();

            if (dropped == null)
                return;
            var carrier = wearer != null ? CharacterInventory.Of(wearer) : null;
            if (carrier != null)
                carrier.LeaveIn(dropped);
            dropped.Toss(at, Random.insideUnitCircle * 0.6f, groundY);
        }

        // The wielder's pulls: the player on attack input, an NPC on a timer.
        void Tug()
        {
            // A told copy only shakes for the local player and never adds pull or reports it. A
            // player pulls with 0.35 at most every BlendTime, and an NPC every 0.3 to 0.55 s with
            // 0.22 to 0.4 by skill, where no brain or negative skill counts as 0.5, giving 0.31.
            var wearer = _weapon.player;

            if (_net)
            {
                if (wearer is PlayerMovement p && PlayerMovement.Mine(wearer) && p.AttackPressed && Time.time >= _nextJerk)
                {
                    _lastInput = Time.time;
                    Shake(Breath(wearer, 0.35f));
                    _nextJerk = Time.time + BlendTime;
                }
                return;
            }

            if (wearer is PlayerMovement player)
            {
                if (player.AttackPressed && Time.time >= _nextJerk)
                {
                    _lastInput = Time.time;
                    Jerk(0.35f);
                    _nextJerk = Time.time + BlendTime;
                }
                return;
            }

            if (Time.time < _nextJerk)
                return;
            var brain = wearer as NpcBrain;
            float skill = brain != null && brain.skill >= 0f ? Mathf.Clamp01(brain.skill) : 0.5f;
            Jerk(Mathf.Lerp(0.22f, 0.4f, skill));
            _nextJerk = Time.time + Random.Range(0.3f, 0.55f);
        }

        void Jerk(float power)
        {
            power = Breath(_weapon.player, power);
            // Example: hold 0.8 and pulled 0.4 give k 0.5 and a give of 0.1 + 0.25 × 0.6 = 0.25,
            // or 0.125 through metal; on success the blade frees at the end of the frame.
            _pulled += power * Random.Range(0.8f, 1.3f);
            float k = Mathf.Clamp01(_pulled / _hold);
            float give = (ArmsGive + k * k * LetGoAt) * (_metal ? 0.5f : 1f);
            if (Random.value < give)
            {
                _pulled = _hold;
            }

            // Sent even offline; other machines hear it through TugHeard.
            Net.Combat.StuckNet.Tugged(_holderId, _off, power);
            Shake(power);
        }

        static float Breath(Character wielder, float power)
        {
            if (wielder == null || wielder.Stamina == null)
                return power;
            // Without stamina a pull is weaker, not impossible.
            power *= wielder.Stamina.CanAct ? 1f : 0.5f;
            // Stamina is spent on every pull, even a weakened one.
            wielder.Stamina.Spend(5f);
            return power;
        }

        // A pull made on another machine.
        internal void TugHeard(float power)
        {
            // The local player's own weapon is skipped because Tug has already shaken it here.
            if (_phase != Phase.In || _weapon == null || PlayerMovement.Mine(_weapon.player))
                return;
            Shake(power);
        }

        internal void OutHeard()
        {
            if (_phase == Phase.In)
                Free();
        }

        /// <summary>
        /// outward points from the wound to the wielder; the victim is dragged along it and the
        /// wielder lunges along it too.
        /// </summary>
        void Shake(float power)
        {
            if (_weapon == null || _weapon.player == null)
                return;
            var victim = _weapon.player;
            var outward = (Vector2)victim.transform.position - Hole;
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : -_weapon.AimDirection;
            // Kicks to the wiggle, the stuck point and the rod make the blade judder before the
            // springs settle it.
            _wiggleVelocity += Random.Range(-1f, 1f) * 320f;

            _stuckVelocity += outward * (power * 2.5f) + Random.insideUnitCircle * power;
            _rodVelocity += Random.Range(-1f, 1f) * 200f * power;

            Drag(outward, power * 5f);

            victim.AddLunge(outward * (power * 1.5f), ArmsGive);
            if (_victim != null && _victim.IsAlive)
            {
                _victim.Stagger(0.2f);
                if (Random.value < 0.35f && _victim.TryGetComponent<HumanVoice>(out var voice))
                    voice.PlayVoice();
            }

            if (!_dry && _part != null && _part.Renderer != null)
            {
                Blood.StainBody(_part.Renderer, Hole + Random.insideUnitCircle * _radius * 0.5f,
                    Blood.Stamp.Small, Random.Range(0.05f, OutTime), _victim, BodyMarks.From.Inside);

                float groundY = _part.GroundY;
                Blood.Drip(new Vector2(Hole.x, groundY), Mathf.Max(0.02f, Hole.y - groundY),
                    outward * Random.Range(0.3f, 1f), _victim, 1);
            }

            var hit = _weapon.GetComponentInChildren<WeaponDamage>();
            if (hit != null)
                hit.StuckSound(_metal);

            if (PlayerMovement.Mine(victim))
                CameraShaker.Shake(CameraShaker.Kind.Bump, 0.5f);
        }

        // When the wielder pulls beyond the slack, the body is dragged toward
        // him and he is held back.
        void FixedUpdate()
        {
            // Forces apply only after the drive, while the weapon and wielder exist.
            if (_phase != Phase.In || _t < _drive || _weapon == null || _weapon.player == null || _anchor == null)
                return;

            // Example: stretch 0.3 gives over 0.2; pulled then grows by 0.16 per second and the
            // wielder is held back with a force of 6.
            float over = _stretch - ArmsGive;
            if (over <= 0f)
                return;

            _pulled += over * 0.8f * Time.fixedDeltaTime;

            var body = _weapon.player.rb;
            Pull(_towardHands, over, body != null ? body.linearVelocity : Vector2.zero);
            if (body != null)
                body.AddForce(-_towardHands * (over * 30f));

            // A stretch of 0.7 or more frees the blade outright on the deciding side.
            if (over >= LetGoAt && !_net)
                _pulled = _hold;
        }

        // Only the part of the velocity along `toward` is made up.
        void Pull(Vector2 toward, float over, Vector2 going)
        {
            bool living = _victim != null && _victim.IsAlive;
            var body = living ? _victim.rb : Body();
            if (body == null)
                return;

            float need = Mathf.Max(0f, Vector2.Dot(going, toward)) + over * 8f - Vector2.Dot(body.linearVelocity, toward);
            if (need <= 0f)
                return;

            // Scaled by mass; a living victim takes it as a 0.15 s lunge, a corpse as one impulse.
            var impulse = toward * (need * body.mass * (living ? 0.35f : 0.5f));
            if (living)
            {
                Haul(impulse, 0.15f);
                return;
            }

            body.AddForce(impulse, ForceMode2D.Impulse);
        }

        /// <summary>
        /// Only a simulated dynamic body on the part or above it can be pushed; anything else
        /// returns null.
        /// </summary>
        Rigidbody2D Body()
        {
            if (_anchor == null)
                return null;
            var body = _anchor.GetComponent<Rigidbody2D>();
            if (body == null)
                body = _anchor.GetComponentInParent<Rigidbody2D>();
            return body != null && body.simulated && body.bodyType == RigidbodyType2D.Dynamic ? body : null;
        }

        void Drag(Vector2 toward, float amount)
        {
            if (_victim != null && _victim.IsAlive)
            {
                Haul(toward * amount, OutTime);
                return;
            }

            var body = Body();
            if (body != null)
                body.AddForce(toward * (amount * 1.5f), ForceMode2D.Impulse);
        }

        /// <summary>
        /// A victim that is a puppet gets only a zero knockback instead of the lunge.
        /// </summary>
        void Haul(Vector2 impulse, float duration)
        {
            if (Authority.IsPuppet(_victim))
            {
                _victim.AddKnockback(Vector2.zero);
                return;
            }
            _victim.AddLunge(impulse, duration);
        }

        /// <summary>
        /// Falls back to the last pose once the anchor is gone.
        /// </summary>
        Vector2 Hole => _anchor != null ? (Vector2)_anchor.TransformPoint(_holeLocal) : _leftAt;

        /// <summary>
        /// Only a lodged blade can be freed, so repeated calls after the first do nothing.
        /// </summary>
        void Free()
        {
            if (_phase != Phase.In)
                return;

            // Only the deciding side reports it.
            if (!_net)
                StuckNet.Freed(_holderId, _off);

            _phase = Phase.Out;
            _t = 0f;
            Pin(false);

            float ang = _leftAngle * Mathf.Deg2Rad;

            _outFrom = _leftAt;
            _outAngle = _leftAngle;

            // A thrust comes back out along the blade; a cut toward the hands.
            _outWay = _thrust
                ? -new Vector2(Mathf.Cos(ang), Mathf.Sin(ang))
                : _towardHands.sqrMagnitude > 1e-4f ? _towardHands
                    : _anchor != null ? (Vector2)_anchor.TransformDirection(_outLocal) : Vector2.zero;

            var wearer = _weapon != null ? _weapon.player : null;
            var at = Hole;
            var outward = wearer != null ? ((Vector2)wearer.transform.position - at) : Vector2.zero;
            // With the wielder on the wound, a random direction is used.
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : Random.insideUnitCircle.normalized;

            Torn(outward);

            if (wearer != null)
            {
                wearer.AddLunge(outward * 1.2f, 0.15f);
                if (PlayerMovement.Mine(wearer))
                    CameraShaker.Shake(CameraShaker.Kind.LandedHit, 0.7f);
            }
        }

        // The wound, blood and sound of the blade tearing out.
        void Torn(Vector2 toward)
        {
            var at = Hole;
            // The wound uses at least 20 damage, scaled to 0.7 on a corpse.
            float impact = _dealt;

            if (!_dry && _part != null && _part.Renderer != null)
            {
                bool living = _victim != null && _victim.IsAlive;
                var from = _weapon != null ? _weapon.player : null;

                if (_victim != null)
                    Blood.Wound(_victim, _part, toward, Mathf.Max(20f, impact) * (living ? 1f : 0.7f), from);

                if (_anchor != null)
                {
                    // The spurt object rides on the anchor and is destroyed half a second after
                    // the spurt ends.
                    var spout = new GameObject("Torn Out");
                    spout.transform.SetParent(_anchor, false);
                    spout.transform.position = at;
                    float time = living ? Random.Range(2f, 4f) : Random.Range(1f, 2f);
                    Blood.Spurt(spout.transform, _victim, toward, time, living ? 0.8f : 0.35f);
                    Object.Destroy(spout, time + 0.5f);
                }

                for (int i = 0; i < 3; i++)
                    Blood.StainBody(_part.Renderer, at + Random.insideUnitCircle * _radius * 0.6f,
                        Blood.Stamp.Large, Random.Range(0.12f, 0.3f), _victim, BodyMarks.From.Inside);

                Gore.Cut(_part, at, toward, _through ? 0.8f : 0.6f);
            }

            if (_weapon != null)
            {
                BloodyBlade.Wet(_weapon, _dry ? 0.2f : 1f);
                var weaponHit = _weapon.GetComponentInChildren<WeaponDamage>();
                if (weaponHit != null)
                    weaponHit.StuckSound(_metal);
            }

            if (_anchor != null)
                Drag(toward, 0.4f);

            if (_victim != null && _victim.IsAlive)
            {
                _victim.Stagger(0.35f);
                if (_victim.TryGetComponent<HumanVoice>(out var voice))
                    voice.Scream();
            }
        }

        // Counts the blades pinning the victim.
        void Pin(bool on)
        {
            // Calls that repeat the current state change nothing, and the count never drops below
            // zero.
            if (on == _pinning)
                return;
            _pinning = on;
            if (_victim != null)
                _victim.ImpaledBy = Mathf.Max(0, _victim.ImpaledBy + (on ? 1 : -1));
        }

        // Drops the lodge without reporting it.
        void Abandon()
        {
            // Like Finish but sends no freeing, for a lodge the network never heard of.
            Pin(false);
            Unclip();
            _phase = Phase.None;
            if (_weapon != null)
                _weapon.Unlodged();
        }

        void Finish()
        {
            // Only a lodge still held on the deciding side is reported; the Out and Blend paths
            // were reported by Free.
            if (_phase == Phase.In && !_net)
                StuckNet.Freed(_holderId, _off);

            Pin(false);
            Unclip();
            _phase = Phase.None;
            if (_weapon != null)
                _weapon.Unlodged();
        }

        void Update()
        {
            // The roll-off request is handled here rather than in PoseIn: online the weapon is
            // dropped at the wound, offline it is left stuck.
            if (_rolledOff)
            {
                _rolledOff = false;
                if (_phase == Phase.In && _weapon != null && _weapon.player != null)
                {
                    if (Authority.Online)
                        DropThere();
                    else
                        Leave();
                }
            }

            if (_phase == Phase.Left)
            {
                Lying();
                return;
            }

            if (_phase == Phase.None)
                return;

            // A destroyed, disabled or dropped weapon ends any phase other than Left.
            if (_weapon == null || !_weapon.isActiveAndEnabled || _weapon.player == null)
                Finish();
        }

        // Leaves the weapon stuck in the body as a pickup.
        void Leave()
        {
            var wearer = _weapon.player;
            var dropped = _weapon.GetComponent<WeaponPickup>();
            // Without a pickup the blade is simply pulled free on the next PoseIn.
            if (dropped == null)
            {
                _pulled = _hold;
                return;
            }

            // The weapon's current transform becomes the pose it is embedded with.
            var from = transform.position;
            var rotation = transform.rotation;

            _phase = Phase.Left;
            _leftFor = 0f;

            Pin(false);
            _weapon.Unlodged();

            var carrier = wearer != null ? wearer.GetComponentInChildren<CharacterInventory>(true) : null;
            if (carrier != null)
                carrier.LeaveIn(dropped);

            // In front of the part or behind it, depending on which way it points.
            var part = _part != null ? _part.Renderer : null;
            bool clear = _towardHands.y < 0.15f;
            // Example: a part at sorting order 10 puts the weapon at 13 in front or 7 behind.
            int at = part != null ? part.sortingOrder + (clear ? 3 : -3) : 0;
            dropped.Embed(_anchor, from, rotation, part != null ? part.sortingLayerID : 0, at);
            if (wearer != null && PlayerMovement.Mine(wearer))
                CameraShaker.Shake(CameraShaker.Kind.Bump, 0.6f);
        }

        /// <summary>
        /// A Left weapon tears out when someone holds and enables it again, drops after
        /// FallsOutAfter or when the body is gone, and otherwise keeps its clipping posed.
        /// </summary>
        void Lying()
        {
            _leftFor += Time.deltaTime;

            if (_weapon == null)
            {
                _phase = Phase.None;
                Unclip();
                return;
            }

            // Picked up again: it tears out of the body.
            if (_weapon.player != null && _weapon.isActiveAndEnabled)
            {
                var out0 = (Vector2)_weapon.player.transform.position - Hole;
                Torn(out0.sqrMagnitude > 1e-4f ? out0.normalized : Vector2.up);
                Unclip();
                _phase = Phase.None;
                return;
            }

            if (_anchor == null || _leftFor > FallsOutAfter)
            {
                Unclip();
                _phase = Phase.None;
                if (_weapon.TryGetComponent<WeaponPickup>(out var dropped))
                    dropped.Drop(transform.position);
                return;
            }

            // The sprite blade angle is added so the clip matches Pose's angle convention.
            UpdateClip(transform.position, transform.eulerAngles.z + _weapon.spriteBladeAngle);
        }

        void OnDisable()
        {
            // Leaving All first keeps LetGoOf from touching a disabled blade.
            All.Remove(this);
            if (_phase != Phase.None)
                Finish();
        }

        void OnEnable() => All.Add(this);

        // Ends every blade lodged in the given body.
        public static void LetGoOf(Character body)
        {
            if (body == null)
                return;
            // Left weapons are dropped where they lie; every other active phase is finished.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var blade = All[i];
                if (blade == null || blade._phase == Phase.None || blade._victim != body)
                    continue;
                if (blade._phase != Phase.Left)
                    blade.Finish();
                else
                {
                    blade.Unclip();
                    blade._phase = Phase.None;
                    if (blade._weapon != null && blade._weapon.TryGetComponent<WeaponPickup>(out var dropped))
                        dropped.Drop(blade.transform.position);
                }
            }
        }

        /// <summary>
        /// Clamped to the segment: from (0,0) to (2,0) and point (3,1) give (2,0).
        /// </summary>
        static Vector2 Nearest(Vector2 from, Vector2 to, Vector2 point)
        {
            var span = to - from;
            float length = span.sqrMagnitude;
            if (length <= 1e-6f)
                return from;
            return from + span * Mathf.Clamp01(Vector2.Dot(point - from, span) / length);
        }

        /// <summary>
        /// Smoothstep: 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // The weapon's sprites are drawn with a material that hides the part
        // inside the body; a blade run through gets copies drawn on the far
        // side of the body.
        const int TipOffset = 3;
        /// <summary>
        /// Each clipped renderer with the material it had, for Unclip to restore; each through copy
        /// with the sprite it mirrors.
        /// </summary>
        readonly List<(SpriteRenderer clipped, Material material)> _clipped = new();
        readonly List<(SpriteRenderer tip, SpriteRenderer source)> _tips = new();
        static readonly List<SpriteRenderer> Found = new();

        /// <summary>
        /// A missing shader leaves nothing clipped, and UpdateClip then returns at once.
        /// </summary>
        void Clip()
        {
            if (_lodged == null)
            {
                var shader = Resources.Load<Shader>("LodgedSprite");
                if (shader == null)
                    return;
                _lodged = new Material(shader) { name = "Lodged Sprite" };
            }

            // Found is shared scratch, filled with the weapon's active sprite renderers.
            _weapon.GetComponentsInChildren(false, Found);
            foreach (var look in Found)
            {
                if (look == null || look.sprite == null)
                    continue;
                _clipped.Add((look, look.sharedMaterial));
                look.sharedMaterial = _lodged;
            }

            if (!_through || _part.Renderer == null)
                return;

            // Sorted against the whole character, not just the struck part.
            var anchor = _anchor.GetComponentInParent<SortingGroup>();
            var root = anchor != null ? anchor.transform : _anchor;
            var skin = _part.Renderer;
            // Finds the frontmost (front exit) or backmost sorting order among the character's
            // sprites on the struck part's layer.
            int behind = skin.sortingOrder;
            root.GetComponentsInChildren(false, Found);
            foreach (var look in Found)
            {
                if (look != null && look.sortingLayerID == skin.sortingLayerID)
                    behind = _frontExit ? Mathf.Max(behind, look.sortingOrder) : Mathf.Min(behind, look.sortingOrder);
            }
            int hilt = _weapon.weaponSprite != null ? _weapon.weaponSprite.sortingOrder : 0;
            foreach (var (look, _) in _clipped)
            {
                var tip = new GameObject("Through");
                tip.transform.SetParent(root, false);
                var copy = tip.AddComponent<SpriteRenderer>();
                copy.sharedMaterial = _lodged;
                copy.sortingLayerID = skin.sortingLayerID;
                // Example: frontmost 10, a front exit, a look at order 5 and a hilt at 4 give 14,
                // so the copies keep their order relative to each other.
                copy.sortingOrder = behind + (_frontExit ? TipOffset : -TipOffset) + (look.sortingOrder - hilt);
                copy.spriteSortPoint = skin.spriteSortPoint;
                _tips.Add((copy, look));
            }
        }

        /// <summary>
        /// _Inside carries the hole and radius for every clipped sprite; _Keep points back along
        /// the blade for a thrust and is zero for a cut, while the through copies get the forward
        /// direction.
        /// </summary>
        void UpdateClip(Vector2 position, float angle)
        {
            if (_clipped.Count == 0)
                return;
            _block ??= new MaterialPropertyBlock();

            var hole = Hole;
            float angleRad = angle * Mathf.Deg2Rad;
            var meeting = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));

            var inside = new Vector4(hole.x, hole.y, _radius, 0f);
            var keep = _thrust ? new Vector4(-meeting.x, -meeting.y, 1f, 0f) : Vector4.zero;
            foreach (var (look, _) in _clipped)
            {
                if (look == null)
                    continue;
                Set(look, inside, keep);
            }

            var born = new Vector4(meeting.x, meeting.y, 1f, 0f);
            foreach (var (tip, source) in _tips)
            {
                if (tip == null || source == null)
                    continue;
                tip.sprite = source.sprite;
                tip.flipX = source.flipX;
                tip.flipY = source.flipY;
                tip.color = source.color;
                tip.enabled = source.enabled;

                // Each copy follows its source as posed by the blade.
                var from = source.transform;
                var onto = tip.transform;
                // Each part's offset from the weapon origin is turned by the posed angle and
                // scaled, so the copy matches the posed blade.
                var offset = _weapon.transform.InverseTransformPoint(from.position);
                var turn = Quaternion.Euler(0f, 0f, angle - _weapon.spriteBladeAngle);
                var reach = (Vector3)position + turn * Vector3.Scale(offset, _weapon.transform.lossyScale);
                onto.SetPositionAndRotation(
                    new Vector3(reach.x, reach.y, from.position.z),
                    turn * Quaternion.Inverse(_weapon.transform.rotation) * from.rotation);
                var parent = onto.parent != null ? onto.parent.lossyScale : Vector3.one;
                var copied = from.lossyScale;
                // NonZero keeps a near-zero parent scale from blowing up the division.
                onto.localScale = new Vector3(copied.x / NonZero(parent.x), copied.y / NonZero(parent.y), 1f);
                source.GetPropertyBlock(_block);
                _block.SetVector(InsideId, inside);
                _block.SetVector(KeepId, born);
                tip.SetPropertyBlock(_block);
            }
        }

        static float NonZero(float value) => Mathf.Abs(value) < 1e-4f ? 1f : value;

        static void Set(SpriteRenderer look, Vector4 inside, Vector4 keep)
        {
            look.GetPropertyBlock(_block);
            _block.SetVector(InsideId, inside);
            _block.SetVector(KeepId, keep);
            look.SetPropertyBlock(_block);
        }

        void Unclip()
        {
            // A material is restored only if the renderer still uses the clipping one, so a
            // material changed meanwhile is kept.
            foreach (var (look, material) in _clipped)
            {
                if (look != null && look.sharedMaterial == _lodged)
                    look.sharedMaterial = material;
            }
            _clipped.Clear();
            foreach (var (tip, _) in _tips)
            {
                if (tip != null)
                {
                    tip.enabled = false;
                    Destroy(tip.gameObject);
                }
            }
            _tips.Clear();
        }
    }
}

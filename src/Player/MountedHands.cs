using Animals;
using Core;
using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// What the rider's HANDS do in the saddle: carrying shields on the horse, holding the
    /// drawn weapon at the grip, and couching it when asked.
    /// </summary>
    [DefaultExecutionOrder(29004)]
    [DisallowMultipleComponent]
    public sealed class MountedHands : MonoBehaviour
    {
        /// <summary>
        /// Weapon drawn amount above which a two-handed weapon takes the second hand off the reins.
        /// </summary>
        private const float Raised = 0.5f;
        private const float Ahead = 0.38f;
        private const float Swing = 28f;
        /// <summary>
        /// Stamina spent once each time the couch goes live, not every frame it stays live.
        /// </summary>
        private const float LowerCost = 6f;
        /// <summary>
        /// Used twice: as the couch spring's damping and as the seconds a rider stays jarred after
        /// a couched hit. Changing it changes both.
        /// </summary>
        private const float Jarred = 0.9f;
        private const float PoleLeast = 1.8f;
        private const float PoleMost = 4f;
        /// <summary>
        /// Sprite length in world units from which an unmapped weapon counts as hafted.
        /// </summary>
        private const float PoleLong = 2f;
        /// <summary>
        /// Horse speed at or below which saddle fire can still be begun.
        /// </summary>
        private const float SpanUpTo = 1.6f;
        private const float SpanPace = 0.5f;
        /// <summary>
        /// Degrees either side of the horse's facing. A bow may aim within 150°, leaving a 60° cone
        /// behind the horse closed; other weapons leave 110° closed.
        /// </summary>
        private const float BowArc = 150f;
        private const float ShotArc = 125f;

        private Character _who;
        /// <summary>
        /// Kept across frames. It only grows from what is found under this body and shrinks when a
        /// shield stops being ridden, so a shield that leaves the hierarchy is still released.
        /// </summary>
        private readonly System.Collections.Generic.List<Shield> _shields = new System.Collections.Generic.List<Shield>();
        /// <summary>
        /// Reused buffer; GetComponentsInChildren refills it each frame without allocating.
        /// </summary>
        private readonly System.Collections.Generic.List<Shield> _found = new System.Collections.Generic.List<Shield>();
        private bool _up;
        private Lance _lance;

        public static MountedHands Of(Character who) =>
            who != null && who.TryGetComponent<MountedHands>(out var h) ? h : null;

        /// <summary>
        /// Whether a weapon can be couched: a spear, or a two-handed melee weapon long enough
        /// and with a point.
        /// </summary>
        public static bool CanCouch(ProceduralWeapon weapon) =>
            weapon is MeleeWeapon melee && weapon.IsWeapon && !weapon.IsRanged && weapon.Reach <= PoleMost &&
            (weapon.weaponType == WeaponType.Spear
             || (!weapon.oneHanded && weapon.Reach >= PoleLeast && Pointed(melee)));

        public static bool CouchOnly(ProceduralWeapon weapon) => false;

        /// <summary>Anything in a hand at all can be carried in the saddle; only its reach,
        /// weight and grip decide whether it can also be couched (<see cref="CanCouch"/>).</summary>
        public static bool Rideable(ProceduralWeapon weapon) => weapon != null;

        /// <summary>
        /// A two-handed melee weapon with an off-hand grip that is not couched; its spare
        /// hand is put on the off grip.
        /// </summary>
        public static bool BothHands(ProceduralWeapon weapon) =>
            weapon != null && !weapon.IsRanged && weapon.IsWeapon && weapon.InBothHands
            && weapon.offGrip != null && !weapon.Couched;

        /// <summary>A thrusting weapon with a haft: a thrust grip, and a haft by the known
        /// haft map or, failing that, by the sprite's length.</summary>
        private static bool Pointed(MeleeWeapon weapon)
        {
            // Results are cached per weapon instance, so later changes to its grips or sprite are
            // not seen until the cache is cleared. Past 256 entries the whole cache is dropped to
            // bound its size.
            if (Poled.TryGetValue(weapon, out var memo)) { return memo; }
            if (Poled.Count > 256) { Poled.Clear(); }
            // A piercing weapon or any grip that thrusts, unless it thrusts as blunt, makes it
            // pointed; either way it must also be hafted.
            bool v = weapon is PiercingWeapon;
            foreach (var grip in weapon.grips)
                v |= grip != null && (grip.attack == Strike.Thrust || grip.alt == Strike.Thrust)
                                  && grip.thrustsAs != WeaponType.Blunt;
            var sprite = weapon.weaponSprite != null ? weapon.weaponSprite.sprite : null;
            bool hafted = HaftMap.Knows(sprite)
                ? HaftMap.Hafted(sprite)
                : sprite != null
                  && Mathf.Max(sprite.rect.width, sprite.rect.height) / sprite.pixelsPerUnit >= PoleLong
                  && weapon.weaponType != WeaponType.Blunt;
            v &= hafted;
            Poled[weapon] = v;
            return v;
        }

        /// <summary>
        /// Whether saddle fire can still be begun: on foot, or on a horse no faster than a
        /// walk.
        /// </summary>
        public static bool CanLoad(Character who)
        {
            var riding = who != null ? who.Riding : null;
            return riding == null || !riding.Busy || riding.Horse == null
                   || riding.Horse.Speed <= SpanUpTo;
        }

        /// <summary>
        /// Draw pace: half speed in the saddle, full speed otherwise.
        /// </summary>
        public static float LoadPace(Character who) =>
            who != null && who.Mounted ? SpanPace : 1f;

        /// <summary>
        /// Keeps a seated rider's aim out of the arc behind the horse: an aim further from
        /// the horse's facing than the weapon's arc is turned back to the arc's edge, at the
        /// same distance. Inside the arc the aim is returned untouched.
        /// </summary>
        public static Vector2 KeepOffHorse(Character who, ProceduralWeapon weapon, Vector2 aim)
        {
            var riding = who != null ? who.Riding : null;
            if (riding == null || !riding.Sat || riding.Horse == null) return aim;
            Vector2 from = who.transform.position;
            var to = aim - from;
            // An aim on the rider has no direction to measure, so it is returned unchanged.
            if (to.sqrMagnitude < 0.0001f) return aim;
            var facing = riding.Horse.WayToWorld(Vector2.right);
            float ahead = Mathf.Atan2(facing.y, facing.x) * Mathf.Rad2Deg;
            float arc = weapon is BowWeapon ? BowArc : ShotArc;
            // Example: horse facing 0°, aim at 170°, arc 125°: off is 170, past the arc, so the
            // aim is moved to 125° at the same distance. At -170° it goes to -125°.
            float off = Mathf.DeltaAngle(ahead, Mathf.Atan2(to.y, to.x) * Mathf.Rad2Deg);
            if (Mathf.Abs(off) <= arc) return aim;
            float edge = (ahead + Mathf.Sign(off) * arc) * Mathf.Deg2Rad;
            return from + new Vector2(Mathf.Cos(edge), Mathf.Sin(edge)) * to.magnitude;
        }

        /// <summary>How far the weapon is lowered into the couch, 0..1.</summary>
        public float Lowered => Mathf.Clamp01(_down);

        private readonly System.Collections.Generic.List<ProceduralWeapon> _weapons =
            new System.Collections.Generic.List<ProceduralWeapon>();

        /// <summary>
        /// Whether the couch is live: the weapon is lowered far enough to strike with it.
        /// </summary>
        public bool Couched => _live;

        /// <summary>
        /// The weapon held couched while <see cref="Couched"/> is set. Read-only.
        /// </summary>
        public ProceduralWeapon CouchedWeapon => _live ? _couched : null;

        /// <summary>
        /// Spring position and velocity. The spring can overshoot 0..1, hence the clamp wherever it
        /// is read.
        /// </summary>
        private float _down;
        private float _downV;
        /// <summary>
        /// Time.time before which the couch cannot be wanted.
        /// </summary>
        private float _jarredUntil;

        private ProceduralWeapon _couched;
        private bool _live;

        /// <summary>
        /// Whether the weapon is asked down into the couch. Armed by <see cref="Couch"/>,
        /// consumed by the next LateUpdate.
        /// </summary>
        private bool _asked;

        /// <summary>Asks for the couch this frame. The lowering itself is a spring.</summary>
        public void Couch() => _asked = true;

        private void Awake()
        {
            _who = GetComponent<Character>();
            _lance = GetComponent<Lance>();
        }

        private void OnEnable()
        {
            // A static event: it must be removed on disable, or a disabled component keeps
            // reacting to hits.
            WeaponDamage.LandedOn += Landed;
        }

        private void OnDisable()
        {
            WeaponDamage.LandedOn -= Landed;
            // Clears the weapon's Couched flag so it does not stay couched after this component
            // stops.
            Lower(null);
        }

        private void LateUpdate()
        {
            var riding = _who != null ? _who.Riding : null;
            if (riding == null || !riding.Busy)
            {
                // Down runs once on leaving the saddle; _up keeps it from repeating every frame.
                if (_up) Down(riding);
                return;
            }
            _up = true;
            StepShields(riding);
            // A ready lance places itself; nothing here settles the hands for it.
            if (_lance != null && _lance.Ready) { return; }
            _up = true;
            // Null when not seated. StepCouch still runs with it, so the couch springs back to 0
            // before the early return below.
            var rider = riding.Sat ? riding.RiderDrawn : null;

            _who.OnBody(true, _weapons);
            ProceduralWeapon held = null;
            // The first drawn main-hand weapon is the one held.
            foreach (var candidate in _weapons)
                if (candidate != null && candidate.isActiveAndEnabled && !candidate.InOffHand
                    && !candidate.Stowed && candidate.DrawnAmount > 0.02f) { held = candidate; break; }
            float couched = StepCouch(held, rider, riding, Time.deltaTime);
            if (rider == null) return;
            // A two-handed weapon raised past Raised and not couched needs the second hand, so
            // LetGo is called.
            if (BothHands(held) && held.DrawnAmount > Raised && couched < 0.05f)
                riding.LetGo();
            // The left hand follows the right for ranged weapons and uncouched two-handed ones,
            // and only while the hands are free.
            bool lower = held != null
                         && (held.IsRanged || (BothHands(held) && couched < 0.05f))
                         && riding.HandsFree;
            rider.Sitting.holdRight = held != null
                ? Vector3.Lerp(HoldAt(rider, riding.Horse), CouchAt(rider, riding.Horse), couched)
                : (Vector3?)null;
            rider.Sitting.holdLeft = lower ? rider.Sitting.holdRight : null;
            // Brace grows with couching and with speed up to Paced(6): fully couched at half that
            // pace gives 3, at that pace or faster 6.
            rider.Sitting.brace = 6f * couched * Mathf.Clamp01(riding.Horse.Speed / riding.Horse.Paced(6f));
            if (held != null) Place(held, riding, couched, lower);
        }

        /// <summary>The shields this body carries right now, carried on the horse while
        /// they are ridden, and let go once they are not.</summary>
        private void StepShields(Riding riding)
        {
            var rider = riding.RiderDrawn;
            GetComponentsInChildren(true, _found);
            foreach (var found in _found)
                if (!_shields.Contains(found))
                    _shields.Add(found);
            // Backwards, so RemoveAt does not skip the next shield.
            for (int i = _shields.Count - 1; i >= 0; i--)
            {
                var shield = _shields[i];
                if (shield == null || shield.Owner != _who || !shield.Ridden
                    || shield.Planted || shield.Interactable)
                {
                    // A shield still ours goes back onto our body; one owned by someone else goes
                    // back under its current parent.
                    if (shield != null && rider != null)
                        rider.Uncarry(shield.transform,
                            shield.Owner == _who ? _who.transform : shield.transform.parent);
                    _shields.RemoveAt(i);
                    continue;
                }
                // Unseated, the shield stays tracked but is not carried.
                if (rider == null) continue;
                rider.Carry(shield.transform);
                // Carried along the horse's facing rather than the body's.
                var astride = riding.Horse != null ? riding.Horse.WayToWorld(Vector2.right) : _who.FacingVector;
                shield.Ride(astride, rider.LeftNear == shield.leftArm);
            }
        }

        /// <summary>Puts each carried shield back on the body and forgets it.</summary>
        private void LetShieldsGo(Riding riding)
        {
            var rider = riding != null ? riding.RiderDrawn : null;
            foreach (var shield in _shields)
            {
                if (shield == null) continue;
                // Without a seated rider the shield is re-parented directly, keeping its world
                // position.
                if (rider != null) rider.Uncarry(shield.transform, _who.transform);
                else if (shield.Owner == _who && shield.transform.parent != _who.transform)
                    shield.transform.SetParent(_who.transform, true);
            }
            _shields.Clear();
        }

        /// <summary>
        /// The couching gesture. Returns the smoothed lowering, 0..1. The couch is wanted
        /// while it is asked for, a couchable weapon is drawn and not attacking, the rider is
        /// not jarred and has stamina to act; it goes live once lowered past 0.75.
        /// </summary>
        private float StepCouch(ProceduralWeapon held, HorseRider rider, Riding riding, float dt)
        {
            bool want = _asked && held != null
                        && rider != null && CanCouch(held) && held.IsDrawn && !held.IsAttacking
                        && Time.time >= _jarredUntil
                        && (_who.Stamina == null || _who.Stamina.CanAct);
            // Consumed every step: Couch must be called each frame to keep the weapon lowered.
            _asked = false;
            // A change of weapon clears the old one's flag and drops the live state before the
            // spring continues.
            if (held != _couched)
                Lower(held);
            Spring.Step(ref _down, ref _downV, want ? 1f : 0f, 26f, Jarred, dt);
            bool live = want && _down > 0.75f;
            // Only on the frame the couch goes live, so the fresh blow and the stamina cost happen
            // once per couching.
            if (live && !_live)
            {
                held.FreshBlow();
                _who.Stamina?.Spend(LowerCost);
            }
            _live = live;
            if (_couched != null) _couched.Couched = live;
            if (want) held.KeepDrawn();
            float d = Mathf.Clamp01(_down);
            // Smoothstep eases both ends: 0.25 becomes about 0.156, 0.5 stays 0.5.
            return d * d * (3f - 2f * d);
        }

        /// <summary>
        /// The couched weapon is given up, or a different one is taken into the hand.
        /// </summary>
        private void Lower(ProceduralWeapon now)
        {
            if (_couched != null) _couched.Couched = false;
            _couched = now;
            _live = false;
        }

        /// <summary>
        /// Offsets in sprite pixels, divided by the horse's pixel scale when used.
        /// </summary>
        private static readonly Vector3 Thigh = new Vector3(2.5f, 1f, -3f);
        /// <summary>Where the couching hand is carried from: chest height at the armpit.</summary>
        private static readonly Vector3 Armpit = new Vector3(-0.5f, 3f, -2.6f);
        private static readonly System.Collections.Generic.Dictionary<ProceduralWeapon, bool> Poled =
            new System.Collections.Generic.Dictionary<ProceduralWeapon, bool>();

        /// <summary>Where the hand is held couched, from the armpit and a little ahead.</summary>
        private static Vector3 CouchAt(HorseRider rider, Horse horse)
        {
            var pose = rider.Shown;
            float scale = horse.PixelScale;
            float unit = 1f / horse.Withers;
            var shoulder = pose.hip + pose.up * (4.5f / scale);
            // The shoulder terms cancel, so the couch offset does not follow the pose.
            return shoulder + Armpit / scale + new Vector3(Ahead * unit, -0.1f * unit, 0f) - shoulder;
        }

        /// <summary>The couch angle: the horse's facing, turned toward the aim by at most
        /// <see cref="Swing"/> degrees either way.</summary>
        private float CouchAngle(Riding riding, Vector2 hand)
        {
            var facing = riding.Horse.WayToWorld(Vector2.right);
            float ahead = Mathf.Atan2(facing.y, facing.x) * Mathf.Rad2Deg;
            var aim = _who.AimPoint - hand;
            // An aim on the hand gives no direction, so the plain facing is used.
            if (aim.sqrMagnitude < 0.01f) return ahead;
            // Example: facing 0° and aim at 60° gives a couch angle of 28°.
            return ahead + Mathf.Clamp(Mathf.DeltaAngle(ahead, Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg), -Swing, Swing);
        }

        /// <summary>Where the hand is held uncouched, at the thigh.</summary>
        private static Vector3 HoldAt(HorseRider rider, Horse horse)
        {
            var pose = rider.Shown;
            float scale = horse.PixelScale;
            float unit = 1f / horse.Withers;
            var shoulder = pose.hip + pose.up * (4.5f / scale);
            // Measured from the shoulder, like the couch offset, so the two can be blended.
            return pose.hip + Thigh / scale + Vector3.up * (0.5f * unit) - shoulder;
        }

        private void Place(ProceduralWeapon weapon, Riding riding, float couched, bool both)
        {
            if (both && riding.HandLeft != null && weapon.offGrip != null)
                riding.HandLeft.position = new Vector3(weapon.offGrip.position.x,
                    weapon.offGrip.position.y, riding.HandLeft.position.z);
            var hand = riding.HandRight;
            if (hand == null) return;

            // While couched the weapon is turned to the couch angle and moved so its grip
            // sits in the hand; otherwise the hand follows the grip.
            var t = weapon.transform;
            var near = weapon.MainGripNow;
            var map = hand.GetComponentInChildren<SpriteRenderer>(true);
            if (couched > 0.001f)
            {
                // spriteBladeAngle converts between the transform's rotation and the blade's
                // direction, so the blend is done in blade angles.
                float angle = Mathf.LerpAngle(t.eulerAngles.z + weapon.spriteBladeAngle,
                    CouchAngle(riding, hand.position), couched);
                t.rotation = Quaternion.Euler(0f, 0f, angle - weapon.spriteBladeAngle);
                if (near != null)
                {
                    var turned = near.position - t.position;
                    // Moves the weapon so its grip comes to the hand, keeping the weapon's z.
                    var settled = Vector3.Lerp(t.position, hand.position - turned, couched);
                    t.position = new Vector3(settled.x, settled.y, t.position.z);
                }
            }
            else if (near != null)
            {
                hand.position = new Vector3(near.position.x, near.position.y, hand.position.z);
            }
            if (map != null && weapon.weaponSprite != null)
            {
                weapon.weaponSprite.sortingLayerID = map.sortingLayerID;
                // One order below the hand sprite, so the hand is drawn over the weapon.
                weapon.weaponSprite.sortingOrder = map.sortingOrder - 1;
            }
        }

        /// <summary>
        /// Where the weapon hangs on a seated rider; left untouched when the rider has no
        /// hang point.
        /// </summary>
        public static void Hang(ProceduralWeapon weapon, ref Vector2 throat, ref float angle)
        {
            var was = weapon != null && weapon.player != null ? weapon.player.Riding : null;
            var rider = was != null ? was.RiderDrawn : null;
            if (rider == null || !rider.Hang(out var at, out var turn)) return;
            throat = at;
            angle = turn;
        }

        /// <summary>
        /// A live couched hit by this rider: may unhorse a seated victim or knock one on foot
        /// down, jars the rider and the horse, shakes the camera and wears or breaks the weapon.
        /// </summary>
        private void Landed(WeaponDamage hit, Character attacker, Character victim, Hurtbox part)
        {
            // Only this rider's hits with the very weapon couched, and only while live.
            if (attacker != _who || hit == null || hit.Weapon == null || hit.Weapon != _couched
                || !_live || victim == null) return;
            var riding = _who.Riding;
            var horse = riding != null ? riding.Horse : null;
            if (horse == null) return;
            // Closing speed as a share of 9: 4.5 gives 0.5.
            float share = Mathf.Clamp01(MountedPower.Speed(_who, victim, true) / 9f);
            var ahead = horse.WayToWorld(Vector2.right).normalized;
            var theirs = victim.Riding;
            if (theirs != null && theirs.Sat)
            {
                var lance = victim.GetComponent<Lance>();
                // A victim without a Lance holds its seat at 0.5.
                float seat = lance != null ? lance.seat : 0.5f;
                // Chance (share - 0.35) × 1.6, times (1 - seat): share 1 at seat 0.5 gives 0.5. At
                // share 0.35 or less the victim is never unhorsed, only struck.
                if (Random.value < Mathf.Clamp01((share - 0.35f) * 1.6f) * (1f - seat))
                    theirs.Unhorse(ahead * (4f * share)
                                   + ((Vector2)(victim.transform.position - _who.transform.position)).normalized * 2f,
                        1.8f, 0.35f);
                else
                    theirs.RiderDrawn?.Sitting.Struck(560f * share, -220f * share);
            }
            else if (!victim.Mounted && Random.value < Mathf.Clamp01((share - 0.25f) * 1.5f))
            {
                var fall = victim.OnBody<FallOver>(true);
                if (fall != null) fall.Fall(ahead, Random.Range(1.2f, 2.2f), -1f, false, null);
            }
            riding.RiderDrawn?.Sitting.Struck(260f * share, 0f);
            horse.Jolt(-1f, 0.6f * share);
            // The striker is jarred whatever happened to the victim, blocking the couch for Jarred
            // seconds.
            _jarredUntil = Time.time + Jarred;
            Shake(victim, part, share);
            Splits(part != null ? (Vector2)part.transform.position : (Vector2)victim.transform.position, ahead, share);
        }

        /// <summary>Breaks or wears the couched weapon's haft; a lance takes full wear,
        /// any other haft a quarter.</summary>
        private void Splits(Vector2 at, Vector2 toward, float share)
        {
            // Wear and breakage run only where Net.Authority.Decides holds.
            if (!(_couched is MeleeWeapon melee) || !Net.Authority.Decides) return;
            var wear = WeaponWear.Of(melee);
            if (wear == null) return;
            // A lance is recognised only by "lance" in its object name, case-insensitive.
            bool lance = melee.name.IndexOf("lance", System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (lance
                    ? Breakage.LanceBreaks(share, wear.wood, wear.Haft, null)
                    : Breakage.CouchedHaftBreaks(share, wear.wood, wear.Haft, null))
            {
                HaftBind.BreakAt(melee, at, toward, false);
                return;
            }
            wear.Weaken(Breakage.LanceWear(share, wear.wood) * (lance ? 1f : 0.25f));
        }

        private static void Shake(Character victim, Hurtbox part, float share)
        {
            var at = part != null ? (Vector2)part.transform.position : (Vector2)victim.transform.position;
            // Strength runs 10 to 16 and duration 0.6 to 1.2 with share.
            global::Camera.CameraShaker.ShakeAt(global::Camera.CameraShaker.Kind.LandedHit, at,
                10f + 6f * share, 0.6f + 0.6f * share);
        }

        /// <summary>Leaving the saddle: shields let go, the couch dropped and the seat's
        /// hand holds cleared.</summary>
        private void Down(Riding riding)
        {
            _up = false;
            LetShieldsGo(riding);
            Lower(null);
            // The spring is reset so the next mounting starts from 0.
            _down = _downV = 0f;
            var rider = riding != null ? riding.RiderDrawn : null;
            if (rider != null)
            {
                rider.Sitting.holdRight = null;
                rider.Sitting.holdLeft = null;
                rider.Sitting.brace = 0f;
            }
        }
    }
}

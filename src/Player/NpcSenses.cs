/*
 * Gives an NPC its senses. On a staggered timer it gathers nearby characters, sorts out the
 * allies, and narrows the harmable ones to the nearest few plus any it is already following. Each
 * of those is judged by facing, light, posture and line of sight, and a per-character notice value
 * builds up over successive scans until the character counts as seen. From the characters seen it
 * picks the nearest as Threat and the nearest it starts fights with as Hostile, and it also finds
 * the nearest loose weapon. Queries such as Sees, NoticeOf and StillInRange read what the last
 * scan left in _visible and _notice, and StillInRange and Track share a single grace target. Torch
 * and fire lists are static and shared by every instance.
 */
using UnityEngine;

namespace Player
{
    public class NpcSenses : MonoBehaviour
    {
        /// <summary>
        /// When the mask is 0, no raycast is made. CanSee then relies on the height volumes or the
        /// navmesh, and Settled never settles when height volumes exist.
        /// </summary>
        [Tooltip("What blocks line of sight. Leave empty and only the terrain below blocks it.")]
        public LayerMask sightBlockers;
        [Tooltip("How far it notices anyone, in daylight, straight in front of it.")]
        public float sightRange = 8f;
        [Tooltip("Once it has a target, it keeps track of it out to here before losing interest.")]
        public float loseRange = 20f;
        [Tooltip("Seconds between scans. Nothing needs this every frame.")]
        public float scanInterval = 0.25f;
        [Tooltip("Whether cliffs and water block sight. They have no colliders, so this asks the navmesh instead.")]
        public bool terrainBlocksSight = true;
        [Tooltip("How long a target stays tracked after slipping out of sight, before it has to go and look.")]
        public float loseSightGrace = 2f;
        [Tooltip("Somebody it is already after this close stays seen whatever the light, a crouch or a sapling between them.")]
        public float keepInReach = 6f;
        [Tooltip("How far an ally counts as nearby, for morale and for hearing a shout.")]
        public float allyRange = 6f;
        [Tooltip("How far it will look for a weapon lying on the ground.")]
        public float weaponSearchRange = 10f;

        [Header("Eyes")]
        [Tooltip("Degrees in front of it it sees clearly, all of them together.")]
        [Range(10f, 360f)]
        public float fieldOfView = 120f;
        [Tooltip("Degrees it sees anything at all out of the corner of its eye, all of them together.")]
        [Range(10f, 360f)]
        public float peripheral = 220f;
        [Tooltip("Share of its sight it has out of the corner of its eye.")]
        [Range(0f, 1f)]
        public float peripheralSight = 0.45f;
        [Tooltip("Somebody this close is felt, whatever way it faces.")]
        public float feltWithin = 1.2f;
        [Tooltip("Share of its sight it has in full dark - a moonless night with no fire near.")]
        [Range(0f, 1f)]
        public float darkSight = 0.35f;
        [Tooltip("Share of its sight left for somebody crouched, and for somebody standing still.")]
        public Vector2 crouchedAndStill = new Vector2(0.6f, 0.85f);
        [Tooltip("Seconds it takes to notice somebody, from right in front of it to at the very edge of its sight.")]
        public Vector2 noticeTime = new Vector2(0.2f, 1.6f);

        private readonly System.Collections.Generic.List<Character> _visible = new System.Collections.Generic.List<Character>();
        /// <summary>
        /// Notice progress per character, from 0 to 1, kept across scans. An entry that was not
        /// refreshed in a scan loses half a unit per second and is removed at 0.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Character, float> _notice = new System.Collections.Generic.Dictionary<Character, float>();
        /// <summary>
        /// Snapshot of _notice's keys, so the decay loop can change the dictionary while it walks
        /// them.
        /// </summary>
        private readonly System.Collections.Generic.List<Character> _noticeKeys = new System.Collections.Generic.List<Character>();
        /// <summary>
        /// Rebuilt every scan from allies within allyRange, with no sight test.
        /// </summary>
        public readonly System.Collections.Generic.List<Character> Allies = new System.Collections.Generic.List<Character>();

        /// <summary>
        /// Nearest seen character it starts fights with, or null.
        /// </summary>
        public Character Hostile { get; private set; }
        public int AlliesNearby => Allies.Count;
        public WeaponPickup LooseWeapon { get; private set; }
        private Character _self;
        private NpcBrain _brain;
        private float _nextScan;
        private Character _graceTarget;
        private float _graceUntil;
        /// <summary>
        /// Time of the previous scan. The difference from it is the dt that drives notice build-up
        /// and decay.
        /// </summary>
        private float _lastScan;

        private void Awake()
        {
            // Searches this object and its parents, so the senses can sit on a child of the
            // character.
            _self = GetComponentInParent<Character>();
            // Null for a character that is not an NpcBrain, and every brain-dependent rule then
            // falls back to the plain fields.
            _brain = _self as NpcBrain;
            // A random first delay inside one interval spreads many NPCs' scans over different
            // frames.
            _nextScan = UnityEngine.Random.value * scanInterval;
            _lastScan = Time.time;
        }

        private void OnEnable()
        {
            // Resets the clock so time spent disabled does not become one huge dt, which would
            // fill notice at once or wipe it.
            _lastScan = Time.time;
        }

        private void Update()
        {
            using (Environment.BuildTimes.Time("NPC senses"))
                UpdateTimed();
        }

        private void UpdateTimed()
        {
            // _self null means no Character was found, and no scan runs.
            if (Time.time < _nextScan || _self == null) return;
            // Counts as dormant when the brain reports Far or BandRear, or when its Lod tier is
            // SimTier.Near.
            bool dormant = _brain != null && (_brain.Far || _brain.BandRear || (_brain.Lod != null && _brain.Lod.Tier == Core.SimTier.Near));
            _nextScan = Time.time + Mathf.Max(0.02f, scanInterval) * (dormant ? 4f : (Alert ? 1f : 1.6f));
            // The timer still advances while marching, but the scan is skipped, so the last
            // Hostile, Threat and _visible stay as they were.
            if (_brain != null && _brain.Marching) return;

            Scan();
        }

        /// <summary>
        /// Nearest seen harmable character, whether or not it starts fights with it.
        /// </summary>
        public Character Threat { get; private set; }

        /// <summary>Looks at what is around it now, rather than waiting for the next scan.</summary>
        public void LookNow()
        {
            // Runs outside the timer, and dt is measured from the last scan of either kind.
            if (_self != null) Scan();
        }

        private Vector2 Looking => _brain != null ? _brain.LookDirection : _self.FacingVector;
        /// <summary>
        /// Alert widens the clear cone to at least 180 degrees, speeds noticing and shortens the
        /// scan interval.
        /// </summary>
        private bool Alert => _brain != null && (_brain.IsFighting || _brain.IsFrightened || _brain.Edgy);

        private float SightFor(Character other)
        {
            // Only between two NPCs that both belong to a band does sight stretch to at least
            // HostSight.
            if (_brain == null || _brain.Band == null || !(other is NpcBrain brain) || brain.Band == null) return sightRange;
            return Mathf.Max(sightRange, HostSight);
        }

        private float RangeToward(Vector2 origin, Vector2 at, float baseRange, bool tracking)
        {
            // Applied in order: SightScale, a sleep cap, Visor's factor, a height bonus, a footing
            // cap, the facing cone (only when not tracking), then light.
            float range = baseRange * (_brain != null ? _brain.SightScale : 1f);
            // Asleep ignores facing and light entirely and sees no farther than 0.6.
            if (_brain != null && _brain.Asleep) return Mathf.Min(range, 0.6f);
            range *= Visor.Sight(_self, at - origin);
            // Standing height adds 22% per unit, so a height of 1 gives 1.22 times the range.
            range *= 1f + Mathf.Max(0f, _self.standingHeight) * 0.22f;
            if (_self.Footing != null) range = Mathf.Min(range, _self.Footing.ViewReach + 1f);

            if (!tracking)
            {
                Vector2 facing = Looking;
                // With no usable facing vector the target counts as straight ahead.
                float off = facing.sqrMagnitude > 0.0001f ? Vector2.Angle(facing, at - origin) : 0f;
                float cone = Alert ? Mathf.Max(fieldOfView, 180f) : fieldOfView;
                // With the defaults, calm and 70 degrees off: 70 is over 60 but under 110, so 8
                // becomes 3.6, and in full dark that becomes 3.6 × 0.35 = 1.26.
                if (off > peripheral * 0.5f) range = Mathf.Min(range, feltWithin);
                else if (off > cone * 0.5f) range *= peripheralSight;
            }
            // Someone already followed never fades below 0.6 of range in the dark.
            float dark = tracking ? Mathf.Max(darkSight, 0.6f) : darkSight;
            return range * Mathf.Lerp(dark, 1f, LightAt(at));
        }

        private void Scan()
        {
            // The dt floor of 0.01 keeps two scans in the same instant from adding nothing.
            float dt = Mathf.Max(0.01f, Time.time - _lastScan);
            _lastScan = Time.time;
            // The previous targets are captured before being cleared, so anyone followed last scan
            // counts as tracking in this one.
            Character hadHostile = Hostile;
            Character hadThreat = Threat;
            Character hadTarget = _brain != null ? _brain.Target : null;
            Character hadSought = _brain != null ? _brain.Sought : null;
            Hostile = null;
            Threat = null;
            Allies.Clear();
            _visible.Clear();
            ScanWeapons(transform.position);

            float bestThreat = float.MaxValue, bestHostile = float.MaxValue;
            Vector2 origin = transform.position;
            float eye = Stealth.EyeHeight(_self);
            // The navmesh sample of the origin is taken lazily at most once per scan by CanSee.
            _originOnMesh = 0;

            _noticeKeys.Clear();
            // Taken before looking, so entries first added during this scan are not decayed in it.
            _noticeKeys.AddRange(_notice.Keys);

            // Uses the spatial crowd query when available, otherwise every character.
            var crowd = Core.Crowd.InUse ? Round(origin) : Character.All;
            for (int i = 0; i < crowd.Count; i++)
            {
                var other = crowd[i];
                if (other == null || other == _self || !other.IsAlive) continue;
                Vector2 at = other.transform.position;
                float far = Vector2.Distance(origin, at);

                // Allies are never sight-tested. They only count as nearby.
                if (Core.Factions.AreAllies(_self, other))
                {
                    if (far <= allyRange) Allies.Add(other);
                    continue;
                }
                if (!Core.Factions.CanHarm(_self, other)) continue;

                bool tracking = other == hadTarget || other == hadThreat || other == hadHostile || other == hadSought;
                // A cheap distance cut before any costly test. Followed targets use loseRange.
                if (far > Core.LodRules.SightCutoff(tracking ? loseRange : SightFor(other))) continue;

                _candidates.Add(new Candidate { Who = other, Distance = far, Tracking = tracking });
            }

            // Walking the map in whatever order the characters were made in picked the wrong ones whenever more stood in range than the scan could look at, leaving some out of sight however plain they stood.
            if (_candidates.Count > MostLooked) _candidates.Sort(Nearer);
            int looked = 0;
            foreach (var candidate in _candidates)
            {
                // Followed targets are always looked at, even past the limit. Without sorting, at
                // most 12 of them plus untracked ones are looked at, and the order cannot change
                // Threat or Hostile because those compare distances.
                if (looked >= MostLooked && !candidate.Tracking) continue;
                looked++;
                Look(candidate.Who, candidate.Distance, candidate.Tracking, origin, eye, dt, ref bestThreat, ref bestHostile);
            }
            _candidates.Clear();

            foreach (var other in _noticeKeys)
            {
                if (other == null || !_seenThisScan.Contains(other))
                {
                    // Anyone not passed through Notice this scan, including followed targets,
                    // decays by dt × 0.5. Destroyed characters are dropped.
                    float left = other != null && _notice.TryGetValue(other, out var n) ? n - dt * 0.5f : 0f;
                    if (left <= 0f || other == null) _notice.Remove(other);
                    else _notice[other] = left;
                }
            }
            _seenThisScan.Clear();
        }

        private void Look(Character other, float distance, bool tracking, Vector2 origin, float eye, float dt, ref float bestThreat, ref float bestHostile)
        {
            Vector2 at = other.transform.position;
            // Conspicuous shrinks or stretches the range by posture, movement and footing.
            float range = RangeToward(origin, at, tracking ? loseRange : SightFor(other), tracking) * Conspicuous(other, tracking);
            bool near = tracking && distance <= keepInReach * (_brain != null ? _brain.SightScale : 1f);
            // Characters kept apart by buildings never see each other.
            if (Environment.Building.Apart(_self, other)) return;

            // Followed or fully noticed characters, if not near and inside range, get the same
            // Seen test the player gets.
            if ((tracking || (_notice.TryGetValue(other, out var had) && had >= 1f)) && !near && distance <= range)
            {
                if (!Seen(origin, eye, other, distance, range)) return;
            }
            else
            {
                // Near targets and those already out of range skip the clearness query, taking 1.
                float clearness = near || distance > range ? 1f : Clear(origin, eye, other);
                // Clearness shrinks range to between 30% and 100%: range 8 at clearness 0.5
                // becomes 5.2.
                range *= Mathf.Lerp(0.3f, 1f, clearness);
                if (!near && (distance > range || clearness < 0.05f)) return;
            }

            // Distance over range feeds Notice as the position toward the edge of sight. Followed
            // targets count as fully noticed at once.
            float share = tracking ? 1f : Notice(other, distance / Mathf.Max(0.01f, range), dt);
            if (share < 1f) return;

            _visible.Add(other);
            if (distance < bestThreat) { bestThreat = distance; Threat = other; }
            // Threat and Hostile each keep the nearest found across all Look calls of the scan.
            if (Core.Factions.StartsFightsWith(_self, other) && distance < bestHostile) { bestHostile = distance; Hostile = other; }
        }

        private System.Collections.Generic.List<Character> Round(Vector2 origin)
        {
            // Asks for a radius covering allies, sight (HostSight when in a band) and loseRange,
            // filling the reused _round list.
            Core.Crowd.Near(origin, Core.LodRules.SensesReach(allyRange, _brain != null && _brain.Band != null ? Mathf.Max(sightRange, HostSight) : sightRange, loseRange), _round);
            return _round;
        }

        /// <summary>Orders candidates nearest first.</summary>
        private static readonly System.Comparison<Candidate> Nearer = (a, b) => a.Distance.CompareTo(b.Distance);

        private float Notice(Character other, float edge, float dt)
        {
            // Marked so the decay loop leaves this character alone this scan.
            _seenThisScan.Add(other);
            _notice.TryGetValue(other, out var had);
            if (had >= 1f) return had;

            // Defaults, calm, halfway to the edge: needed is 0.9 s. With dt 0.4, notice goes
            // 0.444, 0.889, then 1, so it is seen on the third scan.
            float needed = Mathf.Lerp(noticeTime.x, noticeTime.y, Mathf.Clamp01(edge)) * (Alert ? 0.4f : 1f);
            float now = Mathf.Min(1f, had + dt / Mathf.Max(0.05f, needed));
            _notice[other] = now;
            // Suspect fires once, on the scan notice first climbs past 0.35 without yet reaching
            // 1. A jump from below 0.35 straight to 1 skips it.
            if (now >= DarkSightTypical && had < DarkSightTypical && now < 1f && _brain != null)
                _brain.Suspect(other.transform.position);
            return now;
        }

        /// <summary>
        /// How visible someone is to anything watching them - whatever those eyes could make of it - at their own place and the light there, their body and what they are doing.
        /// </summary>
        public static float Visibility(Character other) =>
            other == null ? 0f : Conspicuous(other, false) * Mathf.Lerp(DarkSightTypical, 1f, LightAt(other.transform.position));

        /// <summary>
        /// Crouching and standing still stop counting once followed, but sprinting and footing
        /// still apply.
        /// </summary>
        private static float Conspicuous(Character other, bool tracking)
        {
            float speed = other.rb != null ? other.rb.linearVelocity.magnitude : 0f;
            float share = 1f;
            if (other.IsCrouching && !tracking) share *= 0.6f;
            // Sprinting only raises the share when moving at least 0.3. Crouched and still gives
            // 0.6 × 0.85 = 0.51.
            if (speed < 0.3f && !tracking) share *= 0.85f;
            else if (other.IsSprinting) share *= 1.15f;
            // Footing's Showing maps onto 0.15 to 1 of the share.
            if (other.Footing != null) share *= Mathf.Lerp(0.15f, 1f, other.Footing.Showing);
            return share;
        }

        public WeaponPickup LooseWeaponNow()
        {
            // Refreshes the weapon choice immediately rather than waiting for the next scan.
            ScanWeapons(transform.position);
            return LooseWeapon;
        }

        /// <summary>Finds the nearest weapon lying loose within reach.</summary>
        private void ScanWeapons(Vector2 origin)
        {
            LooseWeapon = null;
            float best = float.MaxValue;
            var weapons = WeaponPickup.LooseWeapons;
            for (int i = 0; i < weapons.Count; i++)
            {
                var pickup = weapons[i];
                if (pickup == null || pickup.IsEquipped || !pickup.enabled || pickup.Weapon == null || !pickup.Weapon.IsWeapon) continue;
                // A weapon the brain reports no way to reach is passed over, even if it is the
                // nearest.
                if (_brain != null && _brain.NoWayTo(pickup)) continue;
                float far = Vector2.Distance(origin, pickup.transform.position);
                // Using >= keeps the first of equally near weapons.
                if (far > weaponSearchRange || far >= best) continue;
                best = far;
                LooseWeapon = pickup;
            }
        }

        /// <summary>
        /// 0 means not yet sampled, 1 means the origin is on the navmesh, and 2 means sampling
        /// failed, in which case terrain never blocks.
        /// </summary>
        private int _originOnMesh;
        private Vector3 _originSample;

        /// <summary>
        /// Shared by all instances and refreshed at most every two seconds by LightAt.
        /// </summary>
        private static readonly System.Collections.Generic.List<Environment.TorchFlame> Flames = new System.Collections.Generic.List<Environment.TorchFlame>();
        private static readonly System.Collections.Generic.List<Environment.Fire> Fires = new System.Collections.Generic.List<Environment.Fire>();
        /// <summary>
        /// Starts at negative infinity so the first LightAt call gathers the lists.
        /// </summary>
        private static float _nextLightLook = float.NegativeInfinity;
        /// <summary>
        /// Torch light fades to nothing at this distance. Fires reach 9 instead.
        /// </summary>
        private const float FlameReach = 6f;

        private readonly System.Collections.Generic.HashSet<Character> _seenThisScan = new System.Collections.Generic.HashSet<Character>();
        private readonly System.Collections.Generic.List<Character> _round = new System.Collections.Generic.List<Character>();
        private readonly System.Collections.Generic.List<Candidate> _candidates = new System.Collections.Generic.List<Candidate>();

        private struct Candidate { public Character Who; public float Distance; public bool Tracking; }

        private const float HostSight = 25f;
        private const int MostLooked = 12;
        /// <summary>
        /// Also the notice level at which the brain is told to suspect.
        /// </summary>
        private const float DarkSightTypical = 0.35f;

        /// <summary>Whether this one is actually seeing anybody - its eyes, with whatever light and cover between - rather than being inside their range.</summary>
        public bool Sees(Character other) => other != null && _visible.Contains(other);

        /// <summary>Everybody its eyes have seen now.</summary>
        public System.Collections.Generic.IReadOnlyList<Character> Visible => _visible;

        /// <summary>How far along its own recognising it is - 0 not at all, 1 the same as having seen them outright.</summary>
        public float NoticeOf(Character other)
        {
            if (other == null) return 0f;
            // Seen characters report 1 even when their _notice entry is lower, since followed ones
            // skip Notice.
            if (_visible.Contains(other)) return 1f;
            return _notice.TryGetValue(other, out var known) ? known : 0f;
        }

        /// <summary>Whether it could see a point - in front, in range, light enough and nothing in the way.</summary>
        public bool CanSeePoint(Vector2 point)
        {
            if (_self == null) return false;
            Vector2 origin = transform.position;
            float distance = Vector2.Distance(origin, point);
            // Within feltWithin it counts as seen, even asleep and with no line-of-sight test.
            if (distance < feltWithin) return true;
            if (_brain != null && _brain.Asleep) return false;

            Vector2 facing = Looking;
            // Only the peripheral angle applies here, with no narrower clear cone.
            if (facing.sqrMagnitude > 0.0001f && Vector2.Angle(facing, point - origin) > peripheral * 0.5f)
                return false;
            // Uses only scale and light, without the height, footing or Visor factors that
            // RangeToward applies.
            float range = sightRange * (_brain != null ? _brain.SightScale : 1f) * Mathf.Lerp(darkSight, 1f, LightAt(point));
            if (distance > range) return false;

            // Forces a fresh navmesh sample, since this can be called between scans from a moved
            // origin.
            _originOnMesh = 0;
            return CanSee(origin, point);
        }

        /// <summary>Whether they are still worth having in mind - in range and either still visible or only just gone.</summary>
        public bool StillInRange(Character target)
        {
            if (target == null || !target.IsAlive) return false;
            // Measured as plain distance, with no sight involved.
            if (Vector2.Distance(transform.position, target.transform.position) > loseRange) return false;
            if (_visible.Contains(target))
            {
                // A single grace slot: confirming a different visible target moves the grace onto
                // it.
                _graceTarget = target;
                _graceUntil = Time.time + loseSightGrace;
                return true;
            }
            // Only just gone: still held until the grace runs out.
            return _graceTarget == target && Time.time < _graceUntil;
        }

        /// <summary>Keeps hold of somebody a while even around a corner, without waiting for a scan that comes too late.</summary>
        public void Track(Character target)
        {
            _graceTarget = target;
            // The grace lasts at least two scan intervals, so a scan runs before it can expire.
            _graceUntil = Time.time + Mathf.Max(loseSightGrace, scanInterval * 2f);
            // Makes the next Update scan, unless the brain is marching.
            _nextScan = Time.time;
        }

        /// <summary>How clear the view of them is, from the settled answer where there is one.</summary>
        private float Clear(Vector2 origin, float eye, Character other) => Settled(origin, other, out var clear) ? clear : Stealth.Clear(origin, eye, other);

        /// <summary>Judges the same way the player is judged, so an NPC spots somebody where they would.</summary>
        private bool Seen(Vector2 origin, float eye, Character other, float far, float range) => Settled(origin, other, out var clear) ? Stealth.Shows(clear, far, range) : Stealth.Seen(origin, eye, other, far, range);

        /// <summary>Where there are no height volumes the plain sightline answers it; otherwise only a blocking collider settles it, as unseen. True only where it had its answer.</summary>
        private bool Settled(Vector2 origin, Character other, out float clear)
        {
            Vector2 at = other.transform.position;
            clear = 0f;
            // With no height volumes, the plain sightline settles it as 1 or 0.
            if (WorldLight.HeightVolume.All.Count == 0) { clear = CanSee(origin, at) ? 1f : 0f; return true; }
            Vector2 toThem = at - origin;
            float far = toThem.magnitude;
            // With no blocker layers, or a target on top of it, the question is left to Stealth.
            if (sightBlockers.value == 0 || far <= 0.01f) return false;
            // Settles only when a collider blocks, with clear left at 0.
            return Blocked(origin, toThem / far, far);
        }

        private bool CanSee(Vector2 origin, Vector2 target)
        {
            Vector2 toTarget = target - origin;
            float distance = toTarget.magnitude;
            if (distance < 0.01f) return true;

            if (sightBlockers.value != 0 && Blocked(origin, toTarget / distance, distance))
                return false;

            // With height volumes, the answer comes from Stealth.Open, which decides whether the
            // terrain is bypassed.
            if (WorldLight.HeightVolume.All.Count > 0)
                return Stealth.Open(origin, Stealth.EyeHeight(_self), target, 0.6f);
            else if (_self != null && _self.standingHeight > 1.0f)
                return true;

            // Cliffs have no collider, so the navmesh answers for them.
            if (!terrainBlocksSight) return true;
            // Sampled on first use in a scan and reused for every later target.
            if (_originOnMesh == 0)
                _originOnMesh = Core.NavPath.TrySampleLineEnd(origin, out _originSample) ? 1 : 2;
            return _originOnMesh == 2 || Core.NavPath.IsClearLineFrom(_originSample, target);
        }

        /// <summary>What blocks line of sight - terrain has no collider, so it stays a navmesh check below.</summary>
        public static bool BlocksSight(Collider2D collider) =>
            collider != null && !collider.isTrigger && collider.GetComponentInParent<Character>() == null
            && collider.GetComponentInParent<WeaponPickup>() == null && collider.GetComponentInParent<ItemPickup>() == null
            && collider.GetComponentInParent<Arrow>() == null
            && collider.GetComponentInParent<BodyPartSway>() == null
            && collider.GetComponentInParent<RagdollPart>() == null;

        /// <summary>
        /// A static buffer of 16 hits shared by every instance, so only the first 16 hits along a
        /// ray are checked.
        /// </summary>
        private static readonly RaycastHit2D[] SightHits = new RaycastHit2D[16];

        /// <summary>Whether a collider on the sight-blocking layers lies in the way.</summary>
        private bool Blocked(Vector2 origin, Vector2 direction, float distance)
        {
            // Triggers are excluded by the filter, and BlocksSight excludes them again.
            var filter = new ContactFilter2D { useLayerMask = true, layerMask = sightBlockers, useTriggers = false };
            int hits = Physics2D.Raycast(origin, direction, filter, SightHits, distance);
            for (int i = 0; i < hits; i++)
                if (BlocksSight(SightHits[i].collider))
                    return true;
            return false;
        }

        /// <summary>
        /// How well lit a point is, 0 to 1: daylight and shade, and any lit torch or fire near it.
        /// The torches and fires are gathered at most once every two seconds.
        /// </summary>
        public static float LightAt(Vector2 at)
        {
            return LightAt(at, false);
        }

        private static float LightAt(Vector2 at, bool fresh)
        {
            var clock = World.WorldClock.Instance;
            // Without a world clock it is always treated as day.
            float dark = clock != null ? clock.Night01 : 0f;
            // At full night in full shade, lighting is 0.2 × 0.55 = 0.11.
            float lighting = Mathf.Lerp(1f, 0.2f, dark) * (1f - 0.45f * (fresh ? Stealth.ShadeNow(at) : Stealth.Shade(at)));
            // Fully lit points return without walking the torches and fires.
            if (lighting >= 0.99f) return 1f;

            if (Time.time >= _nextLightLook)
            {
                _nextLightLook = Time.time + 2f;
                Flames.Clear();
                Flames.AddRange(Environment.TorchFlame.All);
                Fires.Clear();
                Fires.AddRange(Environment.Fire.Active);
            }

            float flame = 0f;
            foreach (var torch in Flames)
            {
                if (torch == null || !torch.IsLit) continue;
                // Linear falloff: a lit torch 3 units away gives 0.5. Beyond 6 the value goes
                // negative and loses to the starting 0.
                flame = Mathf.Max(flame, 1f - Vector2.Distance(torch.transform.position, at) / FlameReach);
            }
            foreach (var fire in Fires)
            {
                if (fire == null || !fire.IsLit) continue;
                flame = Mathf.Max(flame, 1f - Vector2.Distance(fire.transform.position, at) / 9f);
            }
            // The brightest source wins. Ambient light and flames are not added together.
            return Mathf.Clamp01(Mathf.Max(lighting, flame));
        }
    }
}

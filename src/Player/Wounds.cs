/*
 * Keeps a body's wounds and, each frame, bleeds them, lets them close, drips or soaks blood, and
 * turns them into hampering. Take makes a new wound from a hit or deepens a nearby one, and
 * Disembowel adds a mortal one. Press, Dress and Stitch lessen one wound, picked through Gushing,
 * NextToDress or NextToStitch. Update sums the flow into health owed and blood lost, and charges
 * what is owed every half second. Feel folds the wounds and the blood lost into per-limb values
 * and four Impairment parts; it runs after each change and at least every quarter second.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The wounds a body carries: how they bleed, what they hamper, and how they are pressed, dressed,
    /// stitched and closed.
    /// </summary>
    public class Wounds : MonoBehaviour
    {
        /// <summary>
        /// Severity is the depth, 0 to 1 (a full stab reaches 1.1). Bleed is health a second at
        /// full flow, bleedLeft and bleedTotal are seconds left and seconds it began with, and
        /// local is the hit in its part's space.
        /// </summary>
        public class Wound
        {
            public Hurtbox part;
            public Hurtbox.Region region;
            public WoundKind kind;
            public float severity;
            public float bleed;
            public float bleedLeft;
            public float bleedTotal;
            public Vector2 local;
            public float nextDrip;
            /// <summary>
            /// Dressed and stitched wounds close dressedCloses times faster in Update.
            /// </summary>
            public bool dressed;
            public float dressing;
            /// <summary>
            /// Points in the part's space that a dressing reddens; Dress sorts them nearest first,
            /// and bandSoaked counts how many have been painted.
            /// </summary>
            public List<Vector2> band;
            public int bandSoaked;
            public float soakedBy;
            /// <summary>
            /// A time, not a flag: pressure lasts only until then.
            /// </summary>
            public float pressedUntil;
            public bool stitched;
            /// <summary>
            /// Mortal wounds are never counted as needing stitches.
            /// </summary>
            public bool mortal;
            public float stitching;

            /// <summary>
            /// An undressed wound needs dressing if it still bleeds over 0.08 a second or is deeper
            /// than 0.35.
            /// </summary>
            public bool NeedsDressing => !dressed && (Bleeding > 0.08f || severity > 0.35f);

            /// <summary>
            /// A blunt hit deeper than 0.25 on a head, arm or leg counts as a broken bone; on the
            /// torso it never does.
            /// </summary>
            public bool Broken => kind == WoundKind.Blunt && region != Hurtbox.Region.Torso && severity > 0.25f;

            /// <summary>
            /// Reads as Broken, or else a wound that is neither blunt nor a burn and is deeper than
            /// 0.3 or has a base bleed over 0.6.
            /// </summary>
            public bool NeedsStitching =>
                !stitched && !mortal &&
                (Broken || kind != WoundKind.Blunt && kind != WoundKind.Burn && (severity > 0.3f || bleed > 0.6f));

            // Bleeds full until its last ten seconds, then less and less as it clots.
            public float Bleeding =>
                bleedLeft > 0f ? bleed * Mathf.Clamp01(bleedLeft / Mathf.Min(10f, bleedTotal)) : 0f;
        }

        [Header("Taking Them")]
        [Tooltip("A hit that does less than this leaves no wound."), Min(0f)]
        public float minDamage = 3f;
        /// <summary>
        /// Severity is damage over this, clamped to 1, then scaled by kind; 20 damage from a stab
        /// gives 0.5 × 1.1 = 0.55.
        /// </summary>
        [Tooltip("Damage that makes the worst wound there is. Less makes a lesser one."), Min(1f)]
        public float damageForWorst = 40f;

        [Header("Bleeding")]
        [Tooltip("Health a second the worst cut bleeds."), Min(0f)]
        public float bleed = 1.2f;
        /// <summary>
        /// Lerped by severity: a wound of severity 0.55 bleeds for 15 + 0.55 × 45 ≈ 39.8 seconds.
        /// </summary>
        [Tooltip("Seconds a wound bleeds before it clots, from a nick to the worst.")]
        public Vector2 bleedsFor = new Vector2(15f, 60f);
        [Tooltip("Health a second a belly opened with the guts out bleeds - it does not clot, it is the end of whoever it is."), Min(0f)]
        public float disembowelBleed = 6f;
        [Tooltip("How much less the player bleeds."), Range(0f, 1f)]
        public float playerBleeds = 0.6f;

        [Header("Crippling")]
        [Tooltip("How much of it the player feels - the same wounds hamper them less."), Range(0f, 1f)]
        public float playerHampered = 0.6f;
        [Tooltip("Max stamina each wound takes at its worst."), Min(0f)]
        public float staminaPerWound = 25f;
        [Tooltip("Share of all its blood it can lose before it is as dizzy and weak as it gets."), Range(0.1f, 1f)]
        public float faintAt = 0.5f;

        [Header("Closing")]
        [Tooltip("How much of the worst wound closes each second, on the player and on anybody else.")]
        public Vector2 closes = new Vector2(0.005f, 0.002f);
        [Tooltip("Share of all its blood it makes back each second."), Min(0f)]
        public float bloodBack = 0.002f;

        [Header("Dressing")]
        [Tooltip("Share of its bleeding a dressed wound keeps."), Range(0f, 1f)]
        public float dressedBleeds = 0.08f;
        [Tooltip("How many times quicker a dressed wound closes."), Min(1f)]
        public float dressedCloses = 4f;
        [Tooltip("Share of its bleeding a wound keeps while a hand is pressed hard on it."), Range(0f, 1f)]
        public float pressedBleeds = 0.45f;

        [Header("Stitching")]
        [Tooltip("Share of its bleeding a stitched wound keeps."), Range(0f, 1f)]
        public float stitchedBleeds = 0.12f;
        [Tooltip("Share of its depth a wound loses once it is sewn shut - what it takes from the body goes with it."), Range(0f, 1f)]
        public float stitchCloses = 0.5f;
        [Tooltip("Share of its depth a broken bone loses once it is set and splinted - the limp and the hanging arm with it."), Range(0f, 1f)]
        public float setCloses = 0.6f;
        [Tooltip("Share of the ringing in its head a knock seen to takes away."), Range(0f, 1f)]
        public float settlesHead = 0.7f;

        readonly List<Wound> _wounds = new List<Wound>();

        /// <summary>
        /// With a 20-point band only the nearest 12 points ever redden, and all 12 are red once
        /// this much health has soaked in.
        /// </summary>
        [Tooltip("Health bled into a dressing that turns all of it red it is going to go."), Min(0.1f)]
        public float soaksFully = 4f;

        Character _body;
        Impairment _impairment;
        bool _player;
        /// <summary>
        /// Blood lost so far, net of what is made back; it drives BloodLost.
        /// </summary>
        float _lost;
        /// <summary>
        /// Health bled but not yet taken from the body; it is charged and cleared every half
        /// second.
        /// </summary>
        float _owed;
        float _nextTick;
        float _nextFelt;

        /// <summary>
        /// The values passed when painting the band point nearest the wound and the farthest one;
        /// SoakThrough lerps between them.
        /// </summary>
        const float SoakedDeep = 230f;
        const float SoakedPale = 110f;

        public IReadOnlyList<Wound> All => _wounds;

        public float StaminaLoss { get; private set; }
        public float Bleeding { get; private set; }
        public float LeftLeg { get; private set; }
        public float RightLeg { get; private set; }
        public float LeftArm { get; private set; }
        public float RightArm { get; private set; }

        /// <summary>
        /// Example: MaxHealth 100 and faintAt 0.5 give 1 at 50 lost, and 0.5 at 25 lost.
        /// </summary>
        public float BloodLost =>
            _body != null && _body.Health != null && _body.Health.MaxHealth > 0f
                ? Mathf.Clamp01(_lost / (_body.Health.MaxHealth * faintAt))
                : 0f;

        /// <summary>
        /// The share of StaminaLoss that this one wound makes up, scaled the way Feel scales it.
        /// </summary>
        public float StaminaLossOf(Wound wound) => wound.severity * staminaPerWound * (_player ? playerHampered : 1f);

        void Awake()
        {
            _body = GetComponent<Character>();
            _impairment = GetComponent<Impairment>();
            // Decides whether the player's lesser bleeding and hampering apply to this body.
            _player = Dismemberment.Spares(_body);
        }

        /// <summary>The latest wound on a part - or on any part, with none given.</summary>
        public Wound Newest(Hurtbox part)
        {
            // Scans from the end because new wounds are appended; a reopened wound keeps its old
            // place.
            for (var i = _wounds.Count - 1; i >= 0; i--)
                if (part == null || _wounds[i].part == part)
                    return _wounds[i];
            return null;
        }

        public bool NeedsDressing
        {
            get
            {
                foreach (var wound in _wounds)
                    if (wound.NeedsDressing) return true;
                return false;
            }
        }

        public Wound NextToDress()
        {
            Wound worst = null;
            // Ranks wounds by current flow plus depth; on a tie the earlier one stays.
            foreach (var wound in _wounds)
                if (wound.NeedsDressing &&
                    (worst == null || wound.Bleeding + wound.severity > worst.Bleeding + worst.severity))
                    worst = wound;
            return worst;
        }

        public Wound Gushing(float atLeast)
        {
            Wound worst = null;
            // Ranks by unpressed flow, since the Bleeding property ignores pressure.
            foreach (var wound in _wounds)
                if (!wound.dressed && wound.Bleeding >= atLeast && (worst == null || wound.Bleeding > worst.Bleeding))
                    worst = wound;
            return worst;
        }

        public void Press(Wound wound)
        {
            // Pressure lasts only 0.15 seconds, so the caller has to keep calling this every frame
            // to hold it.
            if (wound != null) wound.pressedUntil = Time.time + 0.15f;
        }

        public void Dress(Wound wound)
        {
            // Ignores wounds that belong to another body, as well as ones already dressed.
            if (wound == null || wound.dressed || !_wounds.Contains(wound)) return;
            wound.dressed = true;
            wound.bleed *= dressedBleeds;
            if (wound.band != null)
            {
                // The band soaks from the wound outwards, a little unevenly.
                var centre = wound.local;
                var order = new List<(Vector2 point, float key)>(wound.band.Count);
                foreach (var point in wound.band)
                    order.Add((point, (point - centre).sqrMagnitude + Random.value * 0.0004f));
                order.Sort((a, b) => a.key.CompareTo(b.key));
                for (var i = 0; i < order.Count; i++) wound.band[i] = order[i].point;
                wound.bandSoaked = 0;
                // A head start: with soaksFully 4 and a 12-point reach, the first bleed paints
                // ceil(0.6 / 4 × 12) = 2 points at once.
                wound.soakedBy = 0.6f;
            }
            Feel();
        }

        public bool NeedsStitching
        {
            get
            {
                foreach (var wound in _wounds)
                    if (wound.NeedsStitching) return true;
                return false;
            }
        }

        public Wound NextToStitch()
        {
            Wound worst = null;
            foreach (var wound in _wounds)
                if (wound.NeedsStitching && (worst == null || wound.bleed + wound.severity > worst.bleed + worst.severity))
                    worst = wound;
            if (worst != null) return worst;

            // Nothing that needs it - then anything that still may be sewn.
            foreach (var wound in _wounds)
                if (!wound.stitched && !wound.mortal && wound.kind != WoundKind.Burn &&
                    (wound.severity > 0.08f || wound.Bleeding > 0.02f) &&
                    (worst == null || wound.bleed + wound.severity > worst.bleed + worst.severity))
                    worst = wound;
            return worst;
        }

        public void Stitch(Wound wound)
        {
            if (wound == null || wound.stitched || !_wounds.Contains(wound)) return;
            wound.stitched = true;
            // A broken bone is set rather than sewn: only its depth goes down, and on the head the
            // concussion settles too.
            if (wound.Broken)
            {
                wound.severity *= 1f - setCloses;
                if (wound.region == Hurtbox.Region.Head && TryGetComponent<Concussion>(out var concussion))
                    concussion.Settle(settlesHead);
            }
            else
            {
                wound.bleed *= stitchedBleeds;
                // Capping bleedLeft at ten puts the wound on its clotting ramp, so it dries up
                // over the next ten seconds at most.
                wound.bleedLeft = Mathf.Min(wound.bleedLeft, 10f);
                wound.severity *= 1f - stitchCloses;
            }
            Feel();
        }

        public void Mend()
        {
            _wounds.Clear();
            _lost = _owed = 0f;
            Bleeding = StaminaLoss = 0f;
            LeftArm = RightArm = LeftLeg = RightLeg = 0f;
            // Clearing its part of the impairment lets a mended body move freely again.
            _impairment?.Clear(this);
        }

        /// <summary>How hurt a part is, all its wounds together, 0 to 1.</summary>
        public float Hurt(Hurtbox part)
        {
            // Treats wounds as independent shares: two of 0.5 leave 0.25 whole, so the part is
            // 0.75 hurt.
            var whole = 1f;
            foreach (var wound in _wounds)
                if (wound.part == part)
                    whole *= 1f - Mathf.Clamp01(wound.severity);
            return 1f - whole;
        }

        public Wound Take(Hurtbox part, WoundKind kind, float damage, Vector2 point)
        {
            // Hits below minDamage, and hits on a missing or dead body, leave no wound and return
            // null.
            if (damage < minDamage || _body == null || !_body.IsAlive) return null;

            // A hit with no part is taken as a torso wound.
            var region = part != null ? part.region : Hurtbox.Region.Torso;
            float kindDepth;
            switch (kind)
            {
                case WoundKind.Stab: kindDepth = 1.1f; break;
                case WoundKind.Blunt: kindDepth = 0.8f; break;
                case WoundKind.Burn: kindDepth = 0.7f; break;
                default: kindDepth = 1f; break;
            }
            var severity = Mathf.Clamp01(damage / damageForWorst) * kindDepth;

            float kindBleed;
            switch (kind)
            {
                case WoundKind.Stab: kindBleed = 1.2f; break;
                case WoundKind.Arrow: kindBleed = 0.7f; break;
                case WoundKind.Blunt: kindBleed = 0.1f; break;
                case WoundKind.Burn: kindBleed = 0f; break;
                default: kindBleed = 1f; break;
            }
            float regionBleed;
            switch (region)
            {
                case Hurtbox.Region.Head: regionBleed = 1.1f; break;
                case Hurtbox.Region.Arm: regionBleed = 0.8f; break;
                case Hurtbox.Region.Leg: regionBleed = 0.9f; break;
                default: regionBleed = 1f; break;
            }
            // A bloodless body gets zero flow. Example: bleed 1.2, a stab of 0.55 on the torso of
            // someone other than the player gives 1.2 × 0.55 × 1.2 × 1 ≈ 0.79.
            var flow = (Blood.Bloodless(_body) ? 0f : 1f) * bleed * severity * (_player ? playerBleeds : 1f) * kindBleed * regionBleed;

            var local = part != null ? (Vector2)part.transform.InverseTransformPoint(point) : Vector2.zero;
            // Lerp clamps, so a severity above 1 still lasts bleedsFor.y.
            var lasts = Mathf.Lerp(bleedsFor.x, bleedsFor.y, severity);

            // A hit of the same kind close to an old wound opens that one further.
            foreach (var old in _wounds)
            {
                if (old.part != part || old.kind != kind) continue;
                // Within 0.12 units (0.0144 is its square). Only the first matching wound is
                // reopened.
                if ((old.local - local).sqrMagnitude > 0.0144f) continue;
                // Depths combine like Stack: 0.4 deepened by 0.3 becomes 1 − 0.6 × 0.7 = 0.58.
                old.severity = 1f - (1f - old.severity) * (1f - severity);
                // The stronger flow, plus half the new one, so reopening always bleeds more than
                // either hit alone.
                old.bleed = Mathf.Max(old.bleed, flow) + flow * 0.5f;
                old.bleedLeft = Mathf.Max(old.bleedLeft, lasts);
                old.bleedTotal = Mathf.Max(old.bleedTotal, old.bleedLeft);
                Feel();
                return old;
            }

            var wound = new Wound
            {
                part = part, region = region, kind = kind, severity = severity,
                bleed = flow, bleedLeft = lasts, bleedTotal = lasts, local = local
            };
            _wounds.Add(wound);
            Feel();
            return wound;
        }

        public void Disembowel(Hurtbox part, Vector2 point)
        {
            if (_body == null || !_body.IsAlive) return;
            // Set mortal, so no stitching picks it; after 120 seconds it clots like any other
            // wound.
            _wounds.Add(new Wound
            {
                part = part, region = Hurtbox.Region.Torso, kind = WoundKind.Cut, severity = 1f,
                bleed = disembowelBleed * (_player ? playerBleeds : 1f),
                bleedLeft = 120f, bleedTotal = 120f, mortal = true,
                local = part != null ? (Vector2)part.transform.InverseTransformPoint(point) : Vector2.zero
            });
            Feel();
        }

        void Update()
        {
            if (_body == null) return;
            if (!_body.IsAlive)
            {
                // Clears only once after death, so a dead body drops all its hampering and bleeds
                // no more.
                if (_wounds.Count > 0)
                {
                    _wounds.Clear();
                    _impairment?.Clear(this);
                }
                return;
            }

            var dt = Time.deltaTime;
            var closing = _player ? closes.x : closes.y;
            var total = 0f;
            // Runs backwards so that RemoveAt does not skip the wound after a removed one.
            for (var i = _wounds.Count - 1; i >= 0; i--)
            {
                var wound = _wounds[i];
                var flow = wound.Bleeding * (Time.time < wound.pressedUntil ? pressedBleeds : 1f);
                total += flow;
                wound.bleedLeft -= dt;
                // Example: a dressed wound on the player closes 0.005 × 4 = 0.02 a second, so a
                // depth of 0.5 takes 25 seconds.
                wound.severity = Mathf.Max(0f, wound.severity - closing * (wound.dressed || wound.stitched ? dressedCloses : 1f) * dt);
                if (flow > 0f && wound.dressed) SoakThrough(wound, flow);
                else if (flow > 0f) Drip(wound, flow);
                // A wound goes only once it has both stopped bleeding and closed to 0.02 or less.
                if (wound.severity <= 0.02f && wound.bleedLeft <= 0f) _wounds.RemoveAt(i);
            }

            Bleeding = total;
            _owed += total * dt;
            // The body makes back bloodBack of its max health each second, and _lost never goes
            // below zero.
            _lost = Mathf.Max(0f, _lost + total * dt - (_body.Health != null ? _body.Health.MaxHealth * bloodBack * dt : 0f));

            if (Time.time >= _nextTick && _owed > 0f)
            {
                _nextTick = Time.time + 0.5f;
                // Health is taken only where CombatNet.Runs holds for this body, but what is owed
                // is cleared either way.
                if (_body.Health != null && Net.Combat.CombatNet.Runs(_body))
                    _body.Health.Suffer(_owed);
                _owed = 0f;
            }

            // Keeps the hampering current as blood is lost and made back, even when no wound
            // changes.
            if (Time.time >= _nextFelt) Feel();
        }

        // A dressed wound reddens its band, from the wound outwards, as it bleeds into it.
        void SoakThrough(Wound wound, float flow)
        {
            if (wound.band == null || wound.band.Count == 0 || wound.part == null || wound.part.Renderer == null) return;
            wound.soakedBy += flow * Time.deltaTime;
            // Only the nearest 60% of the band's points ever redden.
            var reach = Mathf.CeilToInt(wound.band.Count * 0.6f);
            var due = Mathf.Min(reach, Mathf.CeilToInt(wound.soakedBy / soaksFully * reach));
            // Stops while the soaking owed does not yet reach a new point.
            if (due <= wound.bandSoaked) return;
            var renderer = wound.part.Renderer;
            // Without marks on this renderer nothing is painted, though soakedBy still grows.
            if (!BodyMarks.Takes(renderer)) return;
            var t = wound.part.transform;
            while (wound.bandSoaked < due)
            {
                // 0 at the wound and near 1 at the farthest point painted, so the red fades
                // outwards.
                var along = (float)wound.bandSoaked / Mathf.Max(1, reach);
                BodyMarks.Bleed(renderer, (Vector2)t.TransformPoint(wound.band[wound.bandSoaked]), 0,
                    (byte)Mathf.Lerp(SoakedDeep, SoakedPale, along), 0, BodyMarks.From.Outside);
                wound.bandSoaked++;
            }
        }

        void Drip(Wound wound, float flow)
        {
            if (wound.part == null || Time.time < wound.nextDrip) return;
            // More flow means quicker drips: flow 1 gives 0.075–0.25 seconds between drips, and
            // any flow at or below 0.1 gives 0.75–2.5 seconds.
            wound.nextDrip = Time.time + Random.Range(0.15f, 0.5f) / Mathf.Max(0.2f, flow * 2f);
            Vector2 at = wound.part.transform.TransformPoint(wound.local);
            var ground = _body.GroundY;
            // The drop starts on the ground under the wound and is given the wound's height above
            // the ground, never under 0.02. The last argument is 2 about four times in ten,
            // otherwise 1.
            Blood.Drip(new Vector2(at.x, ground), Mathf.Max(0.02f, at.y - ground), Vector3.zero, _body, Random.value < 0.4f ? 2 : 1);
            // About three drips in ten also stain the body at the wound.
            if (wound.part.Renderer != null && Random.value < 0.3f)
                Blood.StainBody(wound.part.Renderer, at, 0, Random.Range(0.04f, 0.1f), _body, BodyMarks.From.Inside);
        }

        // What the wounds and the blood lost hamper, passed on to the body.
        void Feel()
        {
            // Set first so that Update waits a quarter second before calling this again.
            _nextFelt = Time.time + 0.25f;
            float hands = 0f, legs = 0f, head = 0f, breath = 0f, stamina = 0f;
            float leftArm = 0f, rightArm = 0f, leftLeg = 0f, rightLeg = 0f;
            foreach (var wound in _wounds)
            {
                var depth = wound.severity;
                // Blunt hits hamper limbs, hands, legs and head a fifth more than cuts of the same
                // depth.
                var blunt = wound.kind == WoundKind.Blunt ? 1.2f : 1f;
                // Summed, not stacked, so stamina loss can go past staminaPerWound once there is
                // more than one wound.
                stamina += depth * staminaPerWound;
                // A wound with no part counts as on the right.
                var left = OnLeft(wound.part);
                if (wound.region == Hurtbox.Region.Leg)
                {
                    if (left) leftLeg = Stack(leftLeg, depth * blunt);
                    else rightLeg = Stack(rightLeg, depth * blunt);
                }
                else if (wound.region == Hurtbox.Region.Arm)
                {
                    if (left) leftArm = Stack(leftArm, depth * blunt);
                    else rightArm = Stack(rightArm, depth * blunt);
                }
                // Head wounds also hamper the hands a little; torso wounds hamper breath and, a
                // little, the legs.
                switch (wound.region)
                {
                    case Hurtbox.Region.Arm:
                        hands = Stack(hands, depth * 0.9f * blunt);
                        break;
                    case Hurtbox.Region.Leg:
                        legs = Stack(legs, depth * blunt);
                        break;
                    case Hurtbox.Region.Head:
                        head = Stack(head, depth * 0.9f * blunt);
                        hands = Stack(hands, depth * 0.2f);
                        break;
                    default:
                        breath = Stack(breath, depth * 0.8f);
                        legs = Stack(legs, depth * 0.15f);
                        break;
                }
            }

            // Blood lost adds dizziness to the head, weakness to the hands and shortness of
            // breath.
            var lost = BloodLost;
            head = Stack(head, lost * 0.6f);
            hands = Stack(hands, lost * 0.4f);
            breath = Stack(breath, lost * 0.5f);

            var felt = _player ? playerHampered : 1f;
            StaminaLoss = stamina * felt;
            LeftLeg = leftLeg * felt;
            RightLeg = rightLeg * felt;
            LeftArm = leftArm * felt;
            RightArm = rightArm * felt;
            // The per-limb values above are kept even on a body that has no Impairment.
            if (_impairment == null) return;
            _impairment.Set(this, Impairment.Part.Hands, hands * felt);
            _impairment.Set(this, Impairment.Part.Legs, legs * felt);
            _impairment.Set(this, Impairment.Part.Head, head * felt);
            _impairment.Set(this, Impairment.Part.Breath, breath * felt);
        }

        /// <summary>
        /// Combines two shares of hampering so they never pass 1: 0.5 then 0.5 gives 0.75.
        /// </summary>
        static float Stack(float had, float more) => 1f - (1f - had) * (1f - Mathf.Clamp01(more));

        static bool OnLeft(Hurtbox part)
        {
            if (part == null) return false;
            var name = part.name;
            // Tells sides apart by the part's name only; anything that does not match is taken as
            // right.
            return name.EndsWith("L") || name.Contains("Left") || name.Contains("left");
        }

        /// <summary>
        /// Swords cut, spears stab, bows shoot arrows; every other weapon counts as blunt.
        /// </summary>
        public static WoundKind KindFor(Core.Enums.WeaponType weapon)
        {
            switch (weapon)
            {
                case Core.Enums.WeaponType.Sword: return WoundKind.Cut;
                case Core.Enums.WeaponType.Spear: return WoundKind.Stab;
                case Core.Enums.WeaponType.Bow: return WoundKind.Arrow;
                default: return WoundKind.Blunt;
            }
        }
    }
}

/*
 * Declares an NPC brain's tuning numbers and running state for fighting, fleeing, law-keeping and
 * social life, as fields and one property. Most public fields are [NonSerialized], so every brain
 * starts from the initializer written here. The few public fields left serialized take whatever a
 * scene or prefab saved: personality, courage and skill ranges, torches, law, spots, wandering and
 * facing. Private fields record when things were seen or done, with negative infinity, positive
 * infinity, -1 or int.MinValue standing for "not yet". Collections are readonly, so their contents
 * can change but the references cannot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
        /// <summary>
        /// A time field that starts at negative infinity, like this one and _arrowDrawFor, stands
        /// for something that has not happened yet. Every finite moment is later than it, so a
        /// finite time minus it is positive infinity and any elapsed-time test reads as long ago.
        /// </summary>
        float _arrowProofAt = float.NegativeInfinity;
        /// <summary>
        /// Positive infinity is the opposite mark: no finite moment reaches it, so anything timed
        /// against this field or _shotLands counts as not yet due until a real time is stored.
        /// </summary>
        float _arrowDueAt = float.PositiveInfinity;
        float _arrowDrawFor = float.NegativeInfinity;
        float _shotSide = 1f;
        float _shotLands = float.PositiveInfinity;
        float _leadBias = 1f;
        float _giveLast = float.NegativeInfinity;

        /// <summary>
        /// Every field under this header, like most public fields in the class, is [NonSerialized].
        /// Unity neither saves it in scenes or prefabs nor draws it in the inspector, so each brain
        /// starts with the value written here and only code changes it.
        /// </summary>
        [Header("Arms")]
        [Tooltip("Seconds between weighing up what it carries against the one in front of it.")]
        [NonSerialized] public float armsLook = 1f;

        [Tooltip("How much better something it carries has to look to change to it mid-fight - for a veteran. A green one needs a lot more before it bothers, and barely reads armour at all.")]
        [NonSerialized] public float betterBy = 1.25f;

        /// <summary>
        /// x is the far threshold and y the near one, so x has to stay above y. At 7 and 3.5 they
        /// leave a 3.5-unit band in which a target crosses neither line.
        /// </summary>
        [Tooltip("Farther off than this, a bow it carries comes out; closer than the second, the bow goes and a blade comes out.")]
        [NonSerialized] public Vector2 bowRange = new Vector2(7f, 3.5f);

        /// <summary>
        /// At 2.5 units this is under a third of torchFetchRange's 8, so a dropped weapon mid-fight
        /// is fetched from much closer than a thrown-down torch.
        /// </summary>
        [Tooltip("How far it goes mid-fight for a better weapon lying about - its own knocked out of its hands, say.")]
        [NonSerialized] public float fetchRange = 2.5f;

        [Tooltip("How much a one-handed weapon is worth more with a shield to go with it.")]
        [NonSerialized] public float shieldWorth = 1.25f;

        /// <summary>
        /// [Range] and [Min] only shape how the inspector draws a field. On a [NonSerialized] field
        /// nothing is drawn, so these attributes bound nothing here and code can store values
        /// outside 0 to 1.
        /// </summary>
        [Tooltip("Share of an arrow getting through what it wears under which it stops hiding from a bow and just walks at it.")]
        [Range(0f, 1f)]
        [NonSerialized] public float arrowProofBelow = 0.35f;

        // When it found nothing to fight with, or -1 while it still has one.
        float _emptySince = -1f;

        /// <summary>
        /// Negative infinity, so before anything is stored here any "until" test against it is
        /// already past.
        /// </summary>
        float _throwBackUntil = float.NegativeInfinity;

        [Header("Reputation")]
        [Tooltip("How much seeing somebody cut down one of its own - or someone it would stand up for - counts against them.")]
        [NonSerialized] public float witnessedHarm = 1.5f;

        /// <summary>
        /// Set against witnessedHarm: if it were taken off as a flat amount each second, 0.02 would
        /// need 75 seconds to wear away one sighting worth 1.5.
        /// </summary>
        [Tooltip("How much it forgets of what it saw somebody do, a second.")]
        [NonSerialized] public float reputationFade = 0.02f;

        /// <summary>
        /// Holds one running score per character, keyed by reference. Writing through the indexer
        /// replaces a score that is already there, while Add on an existing key throws.
        /// </summary>
        readonly Dictionary<Character, float> _reputation = new Dictionary<Character, float>();
        /// <summary>
        /// A set, so adding the same body twice is a no-op and Add returns false the second time,
        /// which tells a first sighting from a repeat.
        /// </summary>
        readonly HashSet<Character> _bodiesSeen = new HashSet<Character>();

        /// <summary>
        /// The distances under this header nest. A friend is noticed out to 8, an enemy within 7
        /// puts hauling first, and one within careBreaksAt's 2 ends the care altogether.
        /// dragDistance 3.5 and patchUpDistance 4 are short moves well inside that.
        /// </summary>
        [Header("Care")]
        [Tooltip("How far it notices a friend who needs help.")]
        [NonSerialized] public float careRange = 8f;

        /// <summary>
        /// At 0.3 this asks less nerve than clutchNerve's 0.5, so going to a friend is easier than
        /// fighting on with a wound pouring.
        /// </summary>
        [Tooltip("Nerve it takes to go to a friend while there is an enemy about.")]
        [Range(0f, 1f)]
        [NonSerialized] public float helpCourage = 0.3f;

        [Tooltip("An enemy nearer than this and a friend lying in the open is hauled away before anything else.")]
        [NonSerialized] public float dangerRange = 7f;

        [Tooltip("How far it hauls somebody before it sees to them.")]
        [NonSerialized] public float dragDistance = 3.5f;

        [Tooltip("How long after dying a friend is still gone to - after that it is plainly a corpse.")]
        [NonSerialized] public float deadNoticed = 60f;

        /// <summary>
        /// Both bleeding thresholds are health a second. At this 0.25, a 100-health body would last
        /// 400 seconds on that rate alone; at clutchBleeding's 2 it would last 50.
        /// </summary>
        [Tooltip("Bleeding this much health a second, it pulls out of a fight its friends are keeping up to bind itself.")]
        [NonSerialized] public float patchUpBleeding = 0.25f;

        [Tooltip("How far back from the fight it goes to do it.")]
        [NonSerialized] public float patchUpDistance = 4f;

        [Tooltip("An enemy this close and it drops whatever it is seeing to and fights.")]
        [NonSerialized] public float careBreaksAt = 2f;

        /// <summary>
        /// Eight times patchUpBleeding at the defaults, keeping the past-a-bandage line well above
        /// the bind-it line.
        /// </summary>
        [Tooltip("One wound pouring this much health a second - an artery, the throat - is past a bandage: it drops out of the fight at once, clamps its hands on it and calls for somebody.")]
        [NonSerialized] public float clutchBleeding = 2f;

        [Tooltip("Nerve it takes to fight on with something pouring while the one who did it is right there.")]
        [Range(0f, 1f)]
        [NonSerialized] public float clutchNerve = 0.5f;

        /// <summary>
        /// At 45 seconds the grudge outlasts memoryDuration's 20, so a hitter is held in mind more
        /// than twice as long as an ordinary lost trail is followed.
        /// </summary>
        [Header("Grudge")]
        [Tooltip("Seconds it holds a grudge against whoever hit it - it keeps after them out of sight, and knows them on sight.")]
        [NonSerialized] public float grudgeTime = 45f;

        [Tooltip("Places it looks round about where it lost them, before it gives up.")]
        [Min(0)]
        [NonSerialized] public int searchSpots = 4;

        [Tooltip("How far from where it lost them it looks.")]
        [NonSerialized] public float searchRadius = 4f;

        [Tooltip("Seconds it stays on edge after a fight - weapon out, quicker to go and look.")]
        [NonSerialized] public float edgyFor = 60f;

        /// <summary>
        /// Holds Transforms rather than Characters, unlike _bodiesSeen and _bodiesGoneTo. Being a
        /// set, marking the same one twice changes nothing.
        /// </summary>
        readonly HashSet<Transform> _knownDead = new HashSet<Transform>();
        float _lastBlockedAt = float.NegativeInfinity;

        /// <summary>
        /// Measured 0 to 1 through the windup. On windupRange's skilled 0.4 seconds, 0.6 falls 0.24
        /// seconds in; on the clumsy 0.95 it falls about 0.57 seconds in.
        /// </summary>
        [Header("Committed")]
        [Tooltip("How far into its windup, 0 to 1, the blow is committed: from there to the end of the swing a hit does not make it flinch, falter, guard or roll - it trades - and knocks its stance far less.")]
        [Range(0f, 1f)]
        [NonSerialized] public float commitFrom = 0.6f;

        /// <summary>
        /// At 0.35 a committed one takes about a third of the poise damage: a blow worth 20 poise
        /// counts as 7.
        /// </summary>
        [Tooltip("Share of a blow's poise damage it takes while committed.")]
        [Range(0f, 1f)]
        [NonSerialized] public float committedPoise = 0.35f;

        /// <summary>
        /// With hits landing every 0.5 seconds, the first makes it flinch. The next one able to do
        /// so is the hit at 1.5 seconds, so at most one hit in three makes it flinch.
        /// </summary>
        [Tooltip("Seconds after flinching from a hit before another can make it flinch - it cannot be kept reeling.")]
        [NonSerialized] public float flinchCooldown = 1.2f;

        [Header("Being Charged")]
        [Tooltip("Somebody sprinting at it from within this far is met rather than let in.")]
        [NonSerialized] public float chargeSense = 4f;

        [Tooltip("Chance a veteran sees a charge coming in time to meet it. A green one mostly just gets run over.")]
        [Range(0f, 1f)]
        [NonSerialized] public float chargeRead = 0.85f;

        /// <summary>
        /// Together with chargeSense: a runner at exactly this 2.5 units a second, starting from
        /// the 4-unit edge, arrives in 1.6 seconds. That is about six of reactionTime's green
        /// 0.26-second reactions.
        /// </summary>
        [Tooltip("How fast they have to be coming at it, units a second, to count as a charge.")]
        [NonSerialized] public float chargeSpeed = 2.5f;

        float _chargeSeenAt = float.NegativeInfinity;

        /// <summary>
        /// Public and serialized, unlike the fields around it, so a prefab's saved value overrides
        /// 60. [Min(1f)] keeps the inspector field at one second or more.
        /// </summary>
        [Tooltip("Seconds over which the intent it has seen in its foe fades by two thirds once they stop.")]
        [Min(1f)]
        public float intentFade = 60f;

        // The rank it is running to - for the hall, in the angle; Common anywhere it is out in the world
        // proper.
        [NonSerialized] public NpcKit.Rank station = NpcKit.Rank.Common;

        // When it answered the shout - an answerer keeps to the one who called, for a fair while, however
        // far a chase takes it from the spot.
        float _answeredAt = float.NegativeInfinity;

        // When it picked up and went after a fight somebody nearby was having, so it rolls once a fight
        // rather than once a frame.
        float _followedRoll = float.NegativeInfinity;

        /// <summary>
        /// At 9 this sits beyond bowRange's 7 draw line, and pointBlank's 1.4 lies well inside
        /// bowRange's 3.5 put-away line. By default a crossbow therefore comes out farther off and
        /// stays in hand closer in than a bow.
        /// </summary>
        [Header("Crossbow")]
        [Tooltip("How far off it shoots a crossbow from - flat and hard, it does not need them as close as a bow does.")]
        [NonSerialized] public float crossbowRange = 9f;

        [Tooltip("A loaded crossbow stays in its hands until they are this close - it shoots them rather than reach for a blade.")]
        [NonSerialized] public float pointBlank = 1.4f;

        /// <summary>
        /// Worked with spanRoom: at the assumed 2 units a second, somebody just at the 6 units of
        /// room wanted needs 3 seconds to arrive.
        /// </summary>
        [Tooltip("How fast it reckons somebody comes at it, at the least, when it weighs up whether there is time to span.")]
        [NonSerialized] public float spanClosing = 2f;

        [Tooltip("How far it goes to span in the lee of a friend's shield rather than where it stands.")]
        [NonSerialized] public float spanCover = 6f;

        [Tooltip("Room it wants between it and them before it bends down to span.")]
        [NonSerialized] public float spanRoom = 6f;

        /// <summary>
        /// Frame stamps here start at -1, or -10 for _gunFrame. Unity counts frames from zero, so
        /// no real frame carries that number.
        /// </summary>
        int _looseFrame = -1;

        /// <summary>
        /// Set against skilledStepOutScale's 0.4: the master's figure is two fifths of this one. A
        /// straight blend by skill would put a middling hand at 0.7.
        /// </summary>
        [Header("Duel")]
        [Tooltip("Scales how often it steps out of reach of a blow instead of guarding it - more against a heavy weapon or a string of blows - so it whiffs and can be punished.")]
        [Min(0f)]
        [NonSerialized] public float stepOutScale = 1f;

        [Tooltip("Step Out Scale for a master: one who can take a blow on the guard gives ground less.")]
        [Min(0f)]
        [NonSerialized] public float skilledStepOutScale = 0.4f;

        /// <summary>
        /// Counted inward from the edge of their reach. Against a 2-unit reach, a step back counts
        /// as clearing from 1.4 units outward.
        /// </summary>
        [Tooltip("How far inside the edge of their reach a step back still takes it clear. Deeper in than this it guards rather than step back into a blow that follows it.")]
        [Min(0f)]
        [NonSerialized] public float stepClear = 0.6f;

        [Tooltip("Scales how often it strikes first into a slow windup - a quick blow that lands before theirs and stops it.")]
        [Min(0f)]
        [NonSerialized] public float stopHitScale = 1f;

        [Tooltip("Scales how often it holds a blow at the top of its windup a moment before letting it go - off the beat.")]
        [Min(0f)]
        [NonSerialized] public float delayScale = 1f;

        // Their recent swings, and what it made of them.
        readonly List<float> _theirSwingTimes = new List<float>();
        /// <summary>
        /// A fixed length of three that cannot grow, so any lane used to index it has to map into 0
        /// to 2 or the access throws.
        /// </summary>
        readonly float[] _theirLanes = new float[3];
        /// <summary>
        /// -1 stands for "no swing yet" in this field and the other id fields: _rolledSwing,
        /// _metSwing, _windupShownId, _releaseShownId and _blowFor.
        /// </summary>
        int _watchedSwingId = -1;
        int _rolledSwing = -1;
        int _regripFrame = -1;

        // When it was hit, recent - a mauled one strikes to punish rather than tempo, and parries first.
        readonly List<float> _hitTimes = new List<float>();
        float _stopRolledFor = float.NegativeInfinity;

        // The lane of its own last blow - a follow-up that backs away off it comes back round the other way.
        int _lastLane = int.MinValue;

        // When it began to clear out of someone's way, for how long it has been doing it.
        float _clearingSince = -1f;

        int _ringRadiusFrame = -1;

        // When it began to wait for a place, for how long it has been waiting.
        float _waitingSince = float.PositiveInfinity;

        // Whether it had a place when the frame began - the next body down re-lays itself when one opens.
        bool _slotFree = true;

        /// <summary>
        /// Private, so unlike commitFrom, which shares its 0.6 default, it cannot be set from
        /// outside the class. _guardReadFrom's 0.3 is half of it.
        /// </summary>
        float _relanePoint = 0.6f;

        // How much of its windup a read on its guard has to be in after - past that it is not reading the guard.
        float _guardReadFrom = 0.3f;

        [Header("Surround")]
        [Tooltip("This near the target it stops walking straight at them and goes for its own place round them - the first in front, the rest to the sides and behind.")]
        [NonSerialized] public float surroundFrom = 5f;

        [Tooltip("Seconds it will spend getting round to its place before it just goes in from wherever it is.")]
        [NonSerialized] public float flankPatience = 3f;

        [Tooltip("With this many or more of its side on the target, it starts going round to its own side from this many times Surround From - so a pack arrives from every side, not in one column.")]
        [NonSerialized] public int packFlankFrom = 3;

        [NonSerialized] public float packFlankReach = 2.5f;

        /// <summary>
        /// Two caps meet here: maxAttackers' 2 is the base, and this 4 is the ceiling however large
        /// the pack. Under packPerSlot's rule of one extra place for every 2 beyond the first, a
        /// pack of 5 has 4 beyond the first and earns 2 extra places, reaching 4. A bigger pack
        /// gains nothing more.
        /// </summary>
        [Tooltip("Most of them swinging at one target at once, however big the pack - more round one body and they cut each other.")]
        [NonSerialized] public int maxPackAttackers = 4;

        [Tooltip("Degrees round the target either side of it where nobody else of its side may be swinging when it goes in - the blows come from different sides, not one heap.")]
        [NonSerialized] public float attackSpread = 50f;

        [Tooltip("Room each one waiting keeps beside the next round the target - a big pack stands in a wider ring rather than a heap.")]
        [NonSerialized] public float elbowRoom = 1.2f;

        /// <summary>
        /// At 90 degrees a second, a place moved to the far side of the target, 180 degrees round,
        /// takes two seconds to reach.
        /// </summary>
        [Tooltip("Degrees a second its place round the target drifts when the ring reshuffles, rather than jumping.")]
        [NonSerialized] public float slotTurnSpeed = 90f;

        /// <summary>
        /// At 1.5 units a second, easing the circling distance from 3 to 6 units takes two seconds.
        /// </summary>
        [Tooltip("Units a second the distance it circles at eases toward a new one.")]
        [NonSerialized] public float ringEase = 1.5f;

        float _flankGiveUp = float.NegativeInfinity;
        int _slotFrame = -1;
        int _ringCount = 1;

        // When it last began to dread being hit, and for how long.
        float _dreadSince = float.NegativeInfinity;
        /// <summary>
        /// Negative infinity, so before any dread begins its end already lies in the past.
        /// </summary>
        float _dreadUntil = float.NegativeInfinity;

        // When it was last picked up from its feet, so a brawler who gets dropped squares up rather than
        // being jerked back to his feet before he knows it.
        float _pickedUpAt = float.NegativeInfinity;

        [Header("Guns")]
        [Tooltip("How far off it shoots a gun from, at most - nearer still where the player's view is shorter that way.")]
        [NonSerialized] public float gunRange = 22f;

        /// <summary>
        /// x is the bold end and has to stay under y, the careful end. Both lie inside gunRange's
        /// 22, and gunBackOff's 4.5 falls inside the near end of 7.
        /// </summary>
        [Tooltip("The band it keeps to against somebody who shoots back - the bold nearer the first, the careful the second.")]
        [NonSerialized] public Vector2 gunStandOff = new Vector2(7f, 14f);

        /// <summary>
        /// Twice coverRadius's 3.5: a gun user looks twice as far for a wall as one hiding from a
        /// bow.
        /// </summary>
        [Tooltip("How far it looks round itself for a wall to fight from.")]
        [NonSerialized] public float gunCoverRadius = 7f;

        [Tooltip("Against a blade, how near it lets them come before it backs off shooting.")]
        [NonSerialized] public float gunBackOff = 4.5f;

        /// <summary>
        /// -10 rather than -1, but still a frame number no real frame has.
        /// </summary>
        int _gunFrame = -10;
        int _peeksBeforeMove = 3;
        float _peekSide = 1f;
        /// <summary>
        /// -1 is the "none yet" mark for times here and in _pinnedSince, _edgeSince, _clearingSince
        /// and _doorWaitSince. Being finite, a time minus -1 is just that time plus one, not
        /// infinity, so this mark is told apart by its value rather than by the arithmetic.
        /// </summary>
        float _lostLineAt = -1f;
        float _pinnedSince = -1f;
        float _strafeSide = 1f;
        /// <summary>
        /// One Cover for its own position and one for theirs, created with the brain. readonly
        /// fixes the references, so state changes on these two objects rather than by swapping
        /// them.
        /// </summary>
        readonly Cover _ownCover = new Cover();
        readonly Cover _theirCover = new Cover();

        [Header("Harness")]
        [Tooltip("Share of a blow getting through where it lands under which it lets its armour take it rather than guard.")]
        [Range(0f, 1f)]
        [NonSerialized] public float trustBelow = 0.3f;

        /// <summary>
        /// On a 100-health body, 0.08 caps a blow left to the armour at 8 health.
        /// </summary>
        [Tooltip("Share of its health a blow it lets its armour take may still cost it, at most.")]
        [Range(0f, 1f)]
        [NonSerialized] public float trustHarm = 0.08f;

        float _initiative = 0.5f;

        [NonSerialized] public float MarchNotice = 5f;
        bool _getsAt = true;

        /// <summary>
        /// barkRole, keepsLaw, useSpots, the torch chance and factions, the personality sliders,
        /// wanderRadius, the courage and skill fields, sprintShare and facing are serialized public
        /// fields. Whatever a scene, prefab or editor tool saved overrides these initializers, so
        /// changing a default here does not reach objects already saved.
        /// </summary>
        [Header("Law")]
        [Tooltip("Who it speaks as in barks: guard, noble, soldier, peasant, bandit... Empty: by its faction - a soldier on a guard post, or dealing with somebody for the law, speaks as a guard. The Dialogue Studio sets it from the character's role.")]
        public string barkRole = "";

        [Tooltip("A soldier keeps the law - warns, orders off, takes and, last of all, fights whoever breaks it. Off for one who is no watchman. Only soldiers ever keep it.")]
        public bool keepsLaw = true;

        float _occupiedAt = -1f;

        /// <summary>
        /// At the defaults the leashes run: soldier 60, guard 40, bandit 30, civilian 18. A guard's
        /// 40 is counted from its post, and its own village plus leashVillageMargin's 12 counts as
        /// ground besides.
        /// </summary>
        [Header("Leash")]
        [Tooltip("How far from its post a guard keeping the law goes after anybody - besides anywhere in its own village.")]
        [NonSerialized] public float leashGuard = 40f;

        [Tooltip("How far from where it belongs any other soldier goes after anybody.")]
        [NonSerialized] public float leashSoldier = 60f;

        [Tooltip("How far from its camp a bandit goes after anybody.")]
        [NonSerialized] public float leashBandit = 30f;

        [Tooltip("How far from home anybody else goes after anybody.")]
        [NonSerialized] public float leashCivilian = 18f;

        [Tooltip("How far past the edge of its village a guard is still on its own ground.")]
        [NonSerialized] public float leashVillageMargin = 12f;

        [Tooltip("Seconds after a blow that it fights back past its ground, rather than turn its back on them.")]
        [NonSerialized] public float leashPressed = 3f;

        /// <summary>
        /// At 90 seconds this is thirty times leashPressed's 3.
        /// </summary>
        [Tooltip("Seconds it lets be whoever it gave up on, for as long as they keep off its ground.")]
        [NonSerialized] public float leashLetBe = 90f;

        float _blowAt = float.NegativeInfinity;

        // The plan in its head for its current fight and tell, and the worth it scored for each of
        // NpcMinds.Ours (-1 where one does not apply) - for the player's gizmo and readout only.
        int _planMade = -1;
        int _doing = -1;
        /// <summary>
        /// Sized once, when the brain is constructed, with one slot per entry of NpcMinds.Ours. It
        /// is not readonly, so the array can be replaced, and indexing it by a position in
        /// NpcMinds.Ours relies on the two lengths matching.
        /// </summary>
        float[] _scores = new float[NpcMinds.Ours.Length];

        /// <summary>
        /// Separate from _bodiesSeen. Being a set, adding a character already present leaves it
        /// unchanged.
        /// </summary>
        readonly HashSet<Character> _bodiesGoneTo = new HashSet<Character>();

        /// <summary>
        /// Has no tooltip. Its x of 3.5 equals bowRange's near line, and its y of 10 lies just past
        /// crossbowRange's 9.
        /// </summary>
        [NonSerialized]
        public Vector2 missileRange = new Vector2(3.5f, 10f);

        [Header("Legs")]
        [Tooltip("How far ahead a step it takes on its own - backing off, circling, stepping out - is checked for ground.")]
        [NonSerialized] public float stepLookahead = 0.7f;

        /// <summary>
        /// Added to staminaReserve's 45, the defaults keep 99 stamina back while running.
        /// </summary>
        [Tooltip("Stamina it keeps back from running, on top of what it keeps for a swing, so it arrives with some left.")]
        [NonSerialized] public float chaseReserve = 54f;

        float _safeSide = 1f;
        /// <summary>
        /// Capacity 32 is reserved up front, so filling it with up to 32 does not reallocate. More
        /// still fits, because the list grows.
        /// </summary>
        readonly List<Character> _around = new List<Character>(32);

        // When a door it is held on opened, for how long it has been waiting - it gets through in the end, or
        // gives up.
        float _doorWaitSince = -1f;
        int _pressedAt = -1;

        [Header("Pack")]
        [Tooltip("Friends on the same enemy within this of them count as its pack.")]
        [NonSerialized] public float packRange = 6f;

        /// <summary>
        /// Counted with itself included, so the default 4 is itself and three friends.
        /// </summary>
        [Tooltip("Pack size, itself included, at which it is as bold as it gets.")]
        [NonSerialized] public int packFull = 4;

        [Tooltip("Nerve a full pack adds.")]
        [Range(0f, 1f)]
        [NonSerialized] public float packNerve = 0.2f;

        [Tooltip("How much a full pack cuts the waiting, and the room it keeps.")]
        [Range(0f, 1f)]
        [NonSerialized] public float packPress = 0.6f;

        [Tooltip("Extra attackers allowed on the enemy at once for every this many in the pack beyond the first.")]
        [NonSerialized] public int packPerSlot = 2;

        [Tooltip("Chance, at a full pack and full nerve, that it runs straight at an archer instead of hiding.")]
        [Range(0f, 1f)]
        [NonSerialized] public float packRush = 0.7f;

        [Header("Dropping")]
        [Tooltip("Chance a completely fearful one lets go of its weapon when it turns and runs. Courage brings it down.")]
        [Range(0f, 1f)]
        [NonSerialized] public float panicDrop = 0.45f;

        // How many are fighting this one's target - recounted as this one looks, not every frame.
        int _pack = 1;

        float _healSeenAt = float.PositiveInfinity;

        /// <summary>
        /// Carries past panicRadius and allyDeathRadius, which are both 7.
        /// </summary>
        [Tooltip("How far its shout carries.")]
        [NonSerialized] public float shoutRange = 9f;

        // What it has been told, oldest first. It acts on the newest that is any use.
        readonly List<Notice> _notices = new List<Notice>();

        // When sight last had its foe.
        float _lostAt = float.NegativeInfinity;

        readonly List<int> _keys = new List<int>();
        float _keysAt = float.NegativeInfinity;

        [Header("Reach")]
        [Tooltip("Reach longer or shorter than theirs by more than this and it fights like it - a spear keeping them on the point, a dagger getting inside.")]
        [NonSerialized] public float reachEdge = 0.25f;

        /// <summary>
        /// Compared with reachUsed's 0.8: on a 2.5-unit weapon the tip is struck from 2.3 units, an
        /// ordinary blow from 2.0.
        /// </summary>
        [Tooltip("The longer weapon: share of its reach it strikes from - the tip, not half way up the blade.")]
        [Range(0f, 1f)]
        [NonSerialized] public float tipReach = 0.92f;

        /// <summary>
        /// x is the bold end and y the timid one, so here x is the smaller value, the reverse of
        /// windupRange's order.
        /// </summary>
        [Tooltip("Seconds it waits at a long weapon's edge for an opening before going in anyway - a bold one, a timid one.")]
        [NonSerialized] public Vector2 rushPatience = new Vector2(1f, 3.5f);

        float _edgeSince = -1f;
        float _rushUntil = float.NegativeInfinity;
        float _hugUntil = float.NegativeInfinity;
        float _rushSide = 1f;

        [Header("Reading The Fight")]
        [Tooltip("Seconds of their swinging it weighs up at once.")]
        [NonSerialized] public float pressureWindow = 6f;

        /// <summary>
        /// Four swings in pressureWindow's six seconds is one every 1.5 seconds. Being a float, it
        /// allows a fractional count.
        /// </summary>
        [Tooltip("Swings at it inside that window that count as all-out aggression.")]
        [NonSerialized] public float pressureSwings = 4f;

        [Tooltip("Chance, every second or so of fighting, that a completely green and fearful one falters - freezes, glances about, flinches back. Skill and nerve bring it down toward nothing; being pressed raises it.")]
        [Range(0f, 1f)]
        [NonSerialized] public float falterChance = 0.35f;

        [Tooltip("Chance a blow that lands makes a green and fearful one flinch back, or lose its nerve outright.")]
        [Range(0f, 1f)]
        [NonSerialized] public float flinchOnHit = 0.6f;

        /// <summary>
        /// On 100 health, 0.2 means a blow taking 20 or more.
        /// </summary>
        [Tooltip("Share of its health a blow landing in its windup has to take before the swing is lost for it - less, and it trades, unless it reels or its nerve goes.")]
        [Range(0f, 1f)]
        [NonSerialized] public float windupBreakHurt = 0.2f;

        [Tooltip("How surely a blow landing in its windup breaks it off, for one with no nerve at all; the steady keep swinging.")]
        [Range(0f, 1f)]
        [NonSerialized] public float windupBreakNerve = 0.8f;

        [Tooltip("Chance a trader swings straight back into a blow it sees coming, instead of guarding.")]
        [Range(0f, 1f)]
        [NonSerialized] public float tradeChance = 0.55f;

        /// <summary>
        /// Against a foe with 100 stamina, the line falls at 35.
        /// </summary>
        [Tooltip("Their stamina under this share and a guarded one stops waiting and goes for them.")]
        [Range(0f, 1f)]
        [NonSerialized] public float exploitBelow = 0.35f;

        /// <summary>
        /// A first-in, first-out queue, so Peek and Dequeue always return the oldest entry still
        /// held.
        /// </summary>
        readonly Queue<float> _theirSwings = new Queue<float>();

        [Header("Parry")]
        [Tooltip("Scales how often it goes for a parry rather than a plain block. Its skill does most of it - a green one almost never, a master nine times in ten.")]
        [Min(0f)]
        [NonSerialized] public float parryScale = 1f;

        [Tooltip("Scales how often a practised one sees a guard come up against its windup and calls the blow off - then comes in for real once the guard has come down.")]
        [Min(0f)]
        [NonSerialized] public float parryReadScale = 1f;

        [Tooltip("Scales how often a practised one throws a feint - starts a blow and calls it off, to draw a parry out - then comes in for real.")]
        [Min(0f)]
        [NonSerialized] public float feintScale = 1f;

        [Tooltip("Chance a feint it had not reacted to yet draws a parry out of it anyway - into thin air, and its guard drops after. A green one bites more, a master less.")]
        [Range(0f, 1f)]
        [NonSerialized] public float feintBait = 0.45f;

        /// <summary>
        /// Like the other green-to-master pairs, x is the slow end and y the quick one. From 0.26
        /// down to 0.16 seconds, a master acts about a tenth of a second sooner.
        /// </summary>
        [Tooltip("Seconds it takes to act on something it saw - their blade going back, a blow let go, a roll - from a green one to a master. Every one is rolled a little either way.")]
        [NonSerialized] public Vector2 reactionTime = new Vector2(0.26f, 0.16f);

        /// <summary>
        /// 0.24 down to 0.035 seconds: a green one's misjudgement can be nearly seven times a
        /// master's.
        /// </summary>
        [Tooltip("How far off, in seconds, it reads when a blow it saw being drawn back will land - from a green one to a master. Too early and a parry is spent before the blow; too late and it lands.")]
        [NonSerialized] public Vector2 timingError = new Vector2(0.24f, 0.035f);

        float _feintSeen = float.NegativeInfinity;
        int _metSwing = -1;
        float _planFor = float.NegativeInfinity;
        /// <summary>
        /// int.MinValue marks "no lane" here and in _lastLane and _theirStance. It is the one int
        /// whose negation is itself when unchecked, and negating it throws in a checked context, so
        /// it cannot be flipped to the other side like a real lane.
        /// </summary>
        int _readLane = int.MinValue;

        [Tooltip("Scales how often it aims its blows at the head rather than the body.")]
        [Min(0f)]
        [NonSerialized] public float headAimScale = 1f;

        /// <summary>
        /// Holds one Law.Deed per character: a deed written through the indexer replaces the
        /// earlier one for that character.
        /// </summary>
        readonly Dictionary<Character, Law.Deed> _sawDo = new Dictionary<Character, Law.Deed>();
        /// <summary>
        /// A set, so a character is either in it or not; telling of the same one twice adds
        /// nothing.
        /// </summary>
        readonly HashSet<Character> _toldOf = new HashSet<Character>();
        readonly Dictionary<Character, float> _nextRumour = new Dictionary<Character, float>();

        [Header("Social")]
        [Tooltip("Chance, now and then while it stands about, that it looks for somebody to talk to.")]
        [Range(0f, 1f)]
        [NonSerialized] public float chatChance = 0.3f;

        [Tooltip("Seconds a talk lasts, picked between these.")]
        [NonSerialized] public Vector2 chatFor = new Vector2(10f, 30f);

        [Tooltip("Chance it greets the player going past, when it has no quarrel with them.")]
        [Range(0f, 1f)]
        [NonSerialized] public float greetChance = 0.55f;

        float _waveBackAt = -1f;
        float _nodBackAt = -1f;

        [Header("Spots")]
        [Tooltip("Idle, it goes and uses chairs, walls, fires round about on its own.")]
        public bool useSpots = true;

        [Tooltip("Chance, each time it would set off wandering, that it looks for a spot instead.")]
        [Range(0f, 1f)]
        [NonSerialized] public float spotChance = 0.45f;

        [Header("Stepping")]
        [Tooltip("How hard a dodging step pushes off - to the side, back, or in.")]
        [NonSerialized] public float stepImpulse = 5.5f;

        [Tooltip("Seconds the push carries it.")]
        [NonSerialized] public float stepTime = 0.22f;

        /// <summary>
        /// Against staminaReserve's 45, the reserve covers five steps at 8 each with 5 to spare.
        /// </summary>
        [Tooltip("Stamina a dodging step costs.")]
        [NonSerialized] public float stepCost = 8f;

        /// <summary>
        /// A step's push lasts stepTime's 0.22 seconds and the next may not start for 0.45, so one
        /// push has ended before another is allowed.
        /// </summary>
        [Tooltip("Seconds between dodging steps.")]
        [NonSerialized] public float stepCooldown = 0.45f;

        [Tooltip("Who carries one at night - rolled once at spawn.")]
        [Range(0f, 1f)]
        public float torchChance = 0.7f;

        /// <summary>
        /// An array initializer on a serialized field. A newly added component gets the single
        /// Soldier entry, but a saved prefab keeps its own list.
        /// </summary>
        [Tooltip("The factions that carry torches.")]
        public Core.Enums.Faction[] torchFactions = { Core.Enums.Faction.Soldier };

        [Tooltip("How dark it has to be before it takes it out; it is put away again once it is this much lighter.")]
        [NonSerialized] public Vector2 torchNight = new Vector2(0.6f, 0.25f);

        [Tooltip("How far it goes back for one it threw down.")]
        [NonSerialized] public float torchFetchRange = 8f;

        /// <summary>
        /// The personality sliders are serialized with 0-to-1 ranges and default to the middle,
        /// 0.5, except variety at 0.3. A prefab's saved value overrides each of them.
        /// </summary>
        [Tooltip("How brave: whether it stands or runs, how close it comes, how much it takes to break it.")]
        [Range(0f, 1f)]
        public float courageLevel = 0.5f;

        [Tooltip("How much it wants the fight: waits less, stands closer, strings more swings together, jumps on openings, backs off less. Low is wary and patient.")]
        [Range(0f, 1f)]
        public float aggression = 0.5f;

        [Tooltip("How well it fights as one of a side: keeps to its turn, holds the shield wall, pulls back to bind a wound, falls back on its friends when it is alone. Low is a rabble - everybody in at once, every man for himself.")]
        [Range(0f, 1f)]
        public float discipline = 0.5f;

        [Tooltip("How much it notices: how far it sees and hears, how long it remembers where you were, how long it holds a grudge.")]
        [Range(0f, 1f)]
        public float awareness = 0.5f;

        [Tooltip("How much its own side means to it: how far it will go to help a friend, how brave it has to be to do it, and whether a friend falling breaks it or makes it angry.")]
        [Range(0f, 1f)]
        public float loyalty = 0.5f;

        [Tooltip("How much each one of these differs from the numbers above, so a band of them is not all the same man.")]
        [Range(0f, 1f)]
        public float variety = 0.3f;

        float _visorAt = float.PositiveInfinity;
        float _wallPostAt = -10f;
        /// <summary>
        /// _seenAt and _seenWhen are the same length, 8, so one index reaches a matching slot in
        /// each.
        /// </summary>
        readonly Vector2[] _seenAt = new Vector2[8];
        readonly float[] _seenWhen = new float[8];

        // Windups already read, by the swing's id.
        int _windupShownId = -1;
        int _releaseShownId = -1;

        /// <summary>
        /// Timestamps of what their foe was seen doing. Each starts at negative infinity, so before
        /// the first sighting each reads as long past.
        /// </summary>
        float _theirWindupAt = float.NegativeInfinity;
        float _theirReleaseAt = float.NegativeInfinity;
        float _theirSwingEndAt = float.NegativeInfinity;
        float _theirRollAt = float.NegativeInfinity;
        float _theirRollEndAt = float.NegativeInfinity;
        float _theirGuardUpAt = float.NegativeInfinity;
        float _theirDrawAt = float.NegativeInfinity;
        float _theirLooseAt = float.NegativeInfinity;
        float _theirFeintAt = float.NegativeInfinity;
        float _lastParriedAt = float.NegativeInfinity;
        float _theirStruckSeen = float.NegativeInfinity;
        float _theirBlockSeen = float.NegativeInfinity;
        float _lastGuardedAt = float.NegativeInfinity;

        // The blow the guard is up to until it is shown landed or parried, and when it was shown.
        float _blowShownAt = float.NegativeInfinity;
        int _blowFor = -1;

        // Where their guard was seen held, and since when.
        int _theirStance = int.MinValue;
        float _theirStanceAt = float.NegativeInfinity;

        // The share of its blows that still landed this swing, 1 when none has, and of theirs.
        float _mineThrough = 1f;
        float _theirsThrough = 1f;

        // When they last read as having spent their stamina.
        float _theirLastSpend = float.NegativeInfinity;

        // When it last weaved itself into the clear of a blow or a swing that came too early, for how long.
        float _steppedInAt = float.NegativeInfinity;

        [Tooltip("How far from where it was placed it roams when it has no patrol points.")]
        public float wanderRadius = 3f;

        /// <summary>
        /// 0.44 of its speed is under half of fleeSpeed's 1, and just under retreatSpeed's 0.45.
        /// </summary>
        [Tooltip("Fraction of its own speed it walks at while patrolling.")]
        [Range(0.1f, 1f)]
        [NonSerialized] public float walkSpeed = 0.44f;

        [Tooltip("How close it has to get before it calls a walk done.")]
        [NonSerialized] public float arriveDistance = 0.2f;

        [Tooltip("Seconds it stands still between walks, picked at random from this range.")]
        [NonSerialized] public Vector2 pauseRange = new Vector2(1f, 3f);

        [Tooltip("Gives up on a walk after this long, so nothing can get it stuck.")]
        [NonSerialized] public float walkTimeout = 5f;

        /// <summary>
        /// courage and skill start at -1 and are serialized though hidden in the inspector. -1 lies
        /// outside both courageRange (0.1 to 0.9) and skillRange (0.15 to 0.85), so it cannot be
        /// mistaken for any value rolled from them.
        /// </summary>
        [Header("Nerve")]
        [HideInInspector]
        public float courage = -1f;

        [Tooltip("Courage is rolled from here at spawn, so a crowd is not all the same. Ignored while rolling by faction.")]
        public Vector2 courageRange = new Vector2(0.1f, 0.9f);

        [Tooltip("Roll courage from the faction's range in Resources/FactionNerve instead. Off, a soldier is as likely to be a coward as a farmhand.")]
        public bool courageByFaction = true;

        /// <summary>
        /// Paired with nerveToFight's 0.5. Between 0.35 and 0.5 it arms but does not turn to fight;
        /// below 0.35 it only runs.
        /// </summary>
        [Tooltip("Above this it will go and grab a weapon rather than only run.")]
        [Range(0f, 1f)]
        [NonSerialized] public float nerveToArm = 0.35f;

        [Tooltip("Above this it turns and fights once armed, instead of running.")]
        [Range(0f, 1f)]
        [NonSerialized] public float nerveToFight = 0.5f;

        [Tooltip("Skill is rolled from here at spawn, so a crowd is not all equally dangerous.")]
        public Vector2 skillRange = new Vector2(0.15f, 0.85f);

        [Tooltip("How practised this one is, 0 to 1: how fast it swings, how often it guards, dodges and punishes, how well it keeps its breath, how steady it is, and how it answers somebody who keeps coming at it.")]
        [Skill]
        public float skillLevel = 0.5f;

        [HideInInspector]
        public float skill = -1f;

        [Header("Fright")]
        [Tooltip("Seconds it stands frozen staring at whatever startled it.")]
        [NonSerialized] public Vector2 startleRange = new Vector2(0.3f, 0.8f);

        [Tooltip("Seconds it backs away watching before it turns and runs.")]
        [NonSerialized] public Vector2 retreatRange = new Vector2(0.6f, 1.4f);

        [Tooltip("Fraction of its own speed it backs away at, facing the threat.")]
        [Range(0.1f, 1f)]
        [NonSerialized] public float retreatSpeed = 0.45f;

        [Tooltip("This close and there is no running - it fights, or it is caught.")]
        [NonSerialized] public float corneredDistance = 1.6f;

        [Header("Fleeing")]
        [Tooltip("How far it tries to get from whatever scared it before picking a new spot.")]
        [NonSerialized] public float fleeDistance = 6f;

        [Tooltip("Seconds it keeps running after the last scare.")]
        [NonSerialized] public float fleeDuration = 4f;

        [Tooltip("Fraction of its own speed it runs at. Panic is faster than patrol.")]
        [Range(0.1f, 1f)]
        [NonSerialized] public float fleeSpeed = 1f;

        [Tooltip("Sprints while running for its life.")]
        [NonSerialized] public bool sprintWhenFleeing = true;

        /// <summary>
        /// At 0.82 it flees at a slightly larger share of a sprint than sprintShare's 0.8 for
        /// chasing. Both fields are bounded 0.5 to 1 in the inspector.
        /// </summary>
        [Tooltip("Share of a person's sprint it runs away at - well under a chase, so somebody in armour can still run it down.")]
        [Range(0.5f, 1f)]
        [NonSerialized] public float fleeSprintShare = 0.82f;

        /// <summary>
        /// On a 1.5-unit weapon, 0.8 closes to 1.2 units before swinging.
        /// </summary>
        [Header("Combat")]
        [Tooltip("Fraction of the weapon's own reach it closes to before swinging. Under 1 so the blow lands properly instead of only grazing at full stretch.")]
        [Range(0.3f, 1f)]
        [NonSerialized] public float reachUsed = 0.8f;

        [Tooltip("How close it gets with nothing in its hands.")]
        [NonSerialized] public float unarmedRange = 0.8f;

        [Tooltip("How far a bow or the like holds off at.")]
        [NonSerialized] public float rangedDistance = 6f;

        /// <summary>
        /// Half of rangedDistance's 6: it holds off at 6 and gives ground under 3.
        /// </summary>
        [Tooltip("Closer than this and a ranged one gives ground instead of shooting.")]
        [NonSerialized] public float rangedTooClose = 3f;

        [Tooltip("Seconds it holds a draw before loosing. Longer means harder shots.")]
        [NonSerialized] public Vector2 drawRange = new Vector2(0.5f, 1.1f);

        [Tooltip("Fraction of its own speed it moves at while fighting.")]
        [Range(0.1f, 1f)]
        [NonSerialized] public float chaseSpeed = 1f;

        [Tooltip("Share of the sprint a person has that it runs at - below one, so somebody fresh can outrun it.")]
        [Range(0.5f, 1f)]
        public float sprintShare = 0.8f;

        /// <summary>
        /// x is the clumsy 0.95 seconds and y the skilled 0.4. At windupVariance's 0.1, a tenth of
        /// those is 0.095 and 0.04 seconds.
        /// </summary>
        [Tooltip("Seconds it winds up before a blow lands - the window you get to dodge in. First value is a clumsy one, second is a skilled one; its own skill picks between them.")]
        [NonSerialized] public Vector2 windupRange = new Vector2(0.95f, 0.4f);

        [Tooltip("How much each windup varies at random, as a fraction. 0 = every attack is timed identically and trivial to read.")]
        [Range(0f, 0.6f)]
        [NonSerialized] public float windupVariance = 0.1f;

        [Tooltip("How far it steps back between swings. 0 = it stands and trades blows.")]
        [NonSerialized] public float backOffDistance = 1.6f;

        [Tooltip("Seconds it spends backing off after a swing.")]
        [NonSerialized] public Vector2 backOffRange = new Vector2(0.3f, 0.8f);

        [Header("Targeting")]
        [Tooltip("How often it looks around for someone better to be fighting. It still switches instantly when struck - this is only for changing its mind.")]
        [NonSerialized] public float retargetInterval = 1.2f;

        /// <summary>
        /// Read as a ratio of distances, 1.6 means that with its current target 8 away only
        /// somebody nearer than 5 wins it over.
        /// </summary>
        [Tooltip("How much closer a new target has to be before it is worth turning away from the current one. 1 switches on any advantage and makes it dither between two; higher means it commits.")]
        [Range(1f, 4f)]
        [NonSerialized] public float retargetAdvantage = 1.6f;

        [Header("Memory")]
        [Tooltip("Seconds it keeps looking for someone after losing sight of them, before it settles down again.")]
        [NonSerialized] public float memoryDuration = 20f;

        [Tooltip("Seconds spent poking around a spot once it gets there.")]
        [NonSerialized] public float investigateTime = 3f;

        [Tooltip("Notoriety at which it runs on sight, no provocation needed. 0 disables it.")]
        [NonSerialized] public float wantedToFear = 3f;

        [Header("Panic")]
        [Tooltip("How far the sight of someone fleeing carries.")]
        [NonSerialized] public float panicRadius = 7f;

        [Tooltip("Seconds between shouting its panic to everyone nearby.")]
        [NonSerialized] public float panicInterval = 0.6f;

        [Tooltip("How much nerve an ally going down where it can see takes off it, until that comes back.")]
        [Range(0f, 1f)]
        [NonSerialized] public float allyDeathShake = 0.22f;

        [Tooltip("How far off a death still shakes it.")]
        [NonSerialized] public float allyDeathRadius = 7f;

        /// <summary>
        /// Worked with allyDeathShake's 0.22: three deaths would come to 0.66, so if the shakes add
        /// up, this 0.6 cap binds from the third.
        /// </summary>
        [Tooltip("The most its nerve can ever be shaken, however many go down around it.")]
        [Range(0f, 1f)]
        [NonSerialized] public float maxShaken = 0.6f;

        /// <summary>
        /// At 0.06 a second, a full 0.6 of shaken nerve takes ten seconds to come back.
        /// </summary>
        [Tooltip("Nerve recovered per second once nothing new has happened.")]
        [NonSerialized] public float nerveRecovery = 0.06f;

        [Header("Throwing")]
        [Tooltip("Chance a frightened one hurls its weapon at what scared it instead of carrying it away. Rolled once per fright, and only ever by the ones who were never going to fight.")]
        [Range(0f, 1f)]
        [NonSerialized] public float throwChance = 0.4f;

        [Tooltip("Above this nerve it holds on to its weapon - it still means to use it.")]
        [NonSerialized] public float throwCourage = 0.5f;

        [Tooltip("How far off it will throw from. Closer than X it is already too late, further than Y it would never land.")]
        [NonSerialized] public Vector2 throwRange = new Vector2(2f, 7f);

        [Header("Archery")]
        [Tooltip("Chance a shot is a handful of arrows rather than one. Skill scales it, so a poor shot never tries.")]
        [Range(0f, 1f)]
        [NonSerialized] public float multishotChance = 0.25f;

        [Tooltip("How much likelier it is with a crowd in front of the bow - that is what a spread shot is for.")]
        [NonSerialized] public float multishotCrowdBonus = 2.5f;

        [Tooltip("How many bodies around the target count as a crowd.")]
        [NonSerialized] public int multishotCrowd = 2;

        [Tooltip("Most arrows it will ever put on the string at once. The bow has its own ceiling too.")]
        [NonSerialized] public int maxMultishot = 3;

        [Tooltip("How close to the target another body has to be to count towards the crowd.")]
        [NonSerialized] public float multishotSpread = 3f;

        /// <summary>
        /// With maxMultishot's 3 arrows there are two gaps, so the last arrow goes on 0.3 seconds
        /// after the first.
        /// </summary>
        [Tooltip("Seconds between arrows going on the string, so they come round one after another.")]
        [NonSerialized] public float nockGap = 0.15f;

        /// <summary>
        /// This 0.35 equals nerveToArm, and suspicionCourage's 0.7 sits above it; the two split
        /// courage into three bands.
        /// </summary>
        [Tooltip("Under this courage, seeing someone flee makes it flee too.")]
        [Range(0f, 1f)]
        [NonSerialized] public float panicCourage = 0.35f;

        [Tooltip("Under this courage it only gets uneasy and watches; above it goes and looks. Soldiers always go and look.")]
        [Range(0f, 1f)]
        [NonSerialized] public float suspicionCourage = 0.7f;

        [Header("Poise")]
        [Tooltip("How far outside its reach a cautious one hovers while it sizes the target up. Courage closes this to nothing, so the fearless walk straight in.")]
        [NonSerialized] public float standOff = 1.6f;

        /// <summary>
        /// x 0 is what a fearless one waits and y 1.6 a timid one. skilledHesitation's 0.8 is half
        /// the timid end.
        /// </summary>
        [Tooltip("Seconds spent circling before darting in. X is what a fearless one waits, Y a timid one - its courage picks between them.")]
        [NonSerialized] public Vector2 hesitation = new Vector2(0f, 1.6f);

        [Tooltip("The longest a timid master circles before going in - practice cuts the dithering.")]
        [NonSerialized] public float skilledHesitation = 0.8f;

        [Tooltip("How long one held off by a crowd circles before it looks for a way in again.")]
        [NonSerialized] public float waitingHesitation = 0.7f;

        [Tooltip("Fraction of its speed it strafes at while circling.")]
        [Range(0f, 1f)]
        [NonSerialized] public float circleSpeed = 0.55f;

        /// <summary>
        /// At 0.5 this stays under unarmedRange's 0.8, the shortest attack distance among the
        /// defaults.
        /// </summary>
        [Header("Crowding")]
        [Tooltip("How close another body gets before it starts giving way. Keep this under the shortest attack distance, or they will shove each other out of reach.")]
        [NonSerialized] public float personalSpace = 0.5f;

        [Tooltip("How hard it steers out of somebody else's way. 0 walks straight through them.")]
        [Range(0f, 2f)]
        [NonSerialized] public float givesWay = 1f;

        [Tooltip("How fast it shuffles apart when standing still and overlapping, as a fraction of its speed.")]
        [Range(0f, 1f)]
        [NonSerialized] public float shuffleApart = 0.35f;

        [Tooltip("How many of them may be swinging at one target at a time. The rest hold off and circle until a place comes free - six at once is a scrum, not a fight.")]
        [NonSerialized] public int maxAttackers = 2;

        [Tooltip("How much further out the ones waiting their turn hold, on top of the ring they would keep anyway.")]
        [NonSerialized] public float waitingRoom = 1.4f;

        /// <summary>
        /// The floor under standOff's 1.6: however far courage closes that gap, at least 0.4 units
        /// remain.
        /// </summary>
        [Tooltip("The least room anyone keeps outside their own reach, however brave. Without it the fearless walk into each other and trade blows nose to nose.")]
        [NonSerialized] public float minStandOff = 0.4f;

        [Tooltip("How fast it keeps stepping in while winding up if the target backs off, as a fraction of its speed. 0 = it plants its feet and you can just walk away.")]
        [Range(0f, 1f)]
        [NonSerialized] public float windupAdvance = 0.35f;

        [Header("Combos")]
        [Tooltip("Chance each swing is followed by another. Skill scales it, so a farmhand swings once and a veteran strings them together.")]
        [Range(0f, 1f)]
        [NonSerialized] public float comboChance = 0.55f;

        [Tooltip("Nerve it finds going after somebody with a bow in their hands - they cannot fight back up close.")]
        [Range(0f, 1f)]
        [NonSerialized] public float archerBoldness = 0.3f;

        [Tooltip("How much more it strings swings together on somebody with a bow in their hands.")]
        [Range(0f, 1f)]
        [NonSerialized] public float archerPress = 0.35f;

        /// <summary>
        /// At 3, a string is a first swing and at most two follow-ups.
        /// </summary>
        [Tooltip("Most swings in one string.")]
        [Min(1)]
        [NonSerialized] public int maxCombo = 3;

        /// <summary>
        /// Both ends stay above riposteFloor's (0.4, 0.2), at 0.45 and 0.22.
        /// </summary>
        [Tooltip("Windup before each follow-up swing. First value is a clumsy one, second a skilled one.")]
        [NonSerialized] public Vector2 comboWindup = new Vector2(0.45f, 0.22f);

        [Header("Stamina")]
        [Tooltip("Below this share of its stamina it stops pressing and backs off to get its breath - a careful fighter does, a clumsy one fights on until it is empty. Skill scales it.")]
        [Range(0f, 1f)]
        [NonSerialized] public float breathLow = 0.35f;

        /// <summary>
        /// Above breathLow's 0.35, which leaves a band between 0.35 and 0.7 where it has neither
        /// run low nor got its breath back.
        /// </summary>
        [Tooltip("Share of its stamina it waits to have back before it goes in again.")]
        [Range(0f, 1f)]
        [NonSerialized] public float breathBack = 0.7f;

        [Tooltip("Stamina it keeps back from swinging, to have a block or a roll left in it. Skill scales it.")]
        [Min(0f)]
        [NonSerialized] public float staminaReserve = 45f;

        [Tooltip("Extra room it gives while it gets its breath back.")]
        [NonSerialized] public float breathRoom = 1.2f;

        [Tooltip("How much more it presses somebody who has run themselves out of stamina.")]
        [Range(0f, 1f)]
        [NonSerialized] public float pressTired = 0.35f;

        [Header("Hearing")]
        [Tooltip("How well it hears, 0 deaf to 2 sharp. Scales every noise's range for it.")]
        [Range(0f, 2f)]
        [NonSerialized] public float hearing = 1f;

        [Tooltip("Seconds between noises it bothers to turn toward - it does not spin at every footstep.")]
        [NonSerialized] public float hearingAttention = 1.2f;

        [Header("Tactics")]
        [Tooltip("How far it will go to get behind a friend's shield when somebody is shooting at it.")]
        [NonSerialized] public float shieldCover = 7f;

        [Tooltip("How far it looks for a wall or a tree to put between itself and a drawn bow.")]
        [NonSerialized] public float coverRadius = 3.5f;

        /// <summary>
        /// x 0.8 seconds for a brave one, y 2.5 for a timid one: the timid end is about three times
        /// as long.
        /// </summary>
        [Tooltip("Longest it waits in cover, from a brave one to a timid one - then it goes whatever the bow is doing.")]
        [NonSerialized] public Vector2 coverHold = new Vector2(0.8f, 2.5f);

        [Tooltip("With a shield against a bow: how fast it walks in behind it, raised, as a fraction of its speed.")]
        [Range(0.1f, 1f)]
        [NonSerialized] public float shieldAdvance = 0.7f;

        [Tooltip("Shields this close together against the same bow close up into one line.")]
        [NonSerialized] public float wallWithin = 4f;

        /// <summary>
        /// Shields 0.75 apart: a line of five spans four gaps, 3 units, inside wallWithin's 4.
        /// </summary>
        [Tooltip("Room between shields in a wall.")]
        [NonSerialized] public float wallSpacing = 0.75f;

        [Tooltip("Degrees it swings wide of the straight line to an archer, away from the rest of its side - so they come at it from more than one way.")]
        [NonSerialized] public float flankAngle = 35f;

        [Tooltip("This near an archer it stops being careful and just goes for them.")]
        [NonSerialized] public float closeIn = 2.8f;

        [Header("Riposte")]
        [Tooltip("Chance it answers a blow it caught on its guard with one of its own, straight back - skill scales it.")]
        [Range(0f, 1f)]
        [NonSerialized] public float riposteChance = 0.45f;

        [Tooltip("The riposte chance of a master - its skill moves it from the one above toward this.")]
        [Range(0f, 1f)]
        [NonSerialized] public float skilledRiposteChance = 0.8f;

        /// <summary>
        /// From 0.15 down to 0.05 seconds: a master's answer comes three times as fast as a green
        /// one's.
        /// </summary>
        [Tooltip("How long the answer takes to come, from the block. A skilled one is at the short end.")]
        [NonSerialized] public Vector2 riposteDelay = new Vector2(0.15f, 0.05f);

        [Tooltip("The shortest an answer off a block or a parry - or a follow-up in a string - is ever drawn back, a green one, a master: quick, but never quicker than somebody watching can read. The player's own answer stays quick.")]
        [NonSerialized] public Vector2 riposteFloor = new Vector2(0.4f, 0.2f);

        [Tooltip("How readily it switches a blow it is drawing back to another side when it sees their guard waiting there (the morph, MeleeWeapon.Relane; skill sets the base chance). 0 never.")]
        [NonSerialized] public float relaneScale = 1f;

        [Tooltip("The shortest any fresh blow is ever drawn back - a punish, a blow begun on the way in, one in a pack - a green one, a master. Readable by a man, whatever started it.")]
        [NonSerialized] public Vector2 windupFloor = new Vector2(0.45f, 0.3f);

        [Tooltip("How much likelier the answer gets with each blow after the first caught in a row - somebody hammering away at the guard is open between every one.")]
        [Range(0f, 1f)]
        [NonSerialized] public float riposteBuild = 0.2f;

        [Header("Openings")]
        [Tooltip("Chance it jumps on a target that is staggered, bounced, or just whiffed. Skill scales it.")]
        [Range(0f, 1f)]
        [NonSerialized] public float punishChance = 0.8f;

        /// <summary>
        /// 0.45 of windupRange's skilled 0.4 seconds is 0.18, under windupFloor's master end of
        /// 0.3.
        /// </summary>
        [Tooltip("Windup multiplier on a punish - it saw the opening, so the tell is short.")]
        [Range(0.1f, 1f)]
        [NonSerialized] public float punishWindupScale = 0.45f;

        [Tooltip("Seconds after the target's swing ends that count as an opening.")]
        [NonSerialized] public float whiffWindow = 0.3f;

        /// <summary>
        /// Proportional to the health taken: at 0.4 per full bar, losing half a bar costs 0.2
        /// nerve.
        /// </summary>
        [Header("Wounds")]
        [Tooltip("Nerve lost per full health bar taken off it. Does not come back - a badly hurt one stays shaken.")]
        [Range(0f, 2f)]
        [NonSerialized] public float woundShake = 0.4f;

        [Header("Blocking")]
        [Tooltip("Chance it raises its guard against a swing it sees coming. Skill scales it like the dodge.")]
        [Range(0f, 1f)]
        [NonSerialized] public float blockChance = 0.35f;

        [Tooltip("The block chance of a master - its skill moves it from the one above toward this.")]
        [Range(0f, 1f)]
        [NonSerialized] public float skilledBlockChance = 0.6f;

        [Tooltip("How practice comes with skill: 1 evenly; below 1 a middling hand has more of a master's craft (block, answer, dodge, step-out, dithering).")]
        [Range(0.3f, 1f)]
        [NonSerialized] public float practiseCurve = 0.5f;

        [Tooltip("Seconds it holds a reactive guard.")]
        [NonSerialized] public Vector2 blockHold = new Vector2(0.4f, 0.9f);

        [Tooltip("Chance it closes in behind its guard while the target draws a bow. Skill scales it.")]
        [Range(0f, 1f)]
        [NonSerialized] public float arrowGuardChance = 0.6f;

        [Tooltip("Seconds it holds its guard up against a drawn bow.")]
        [NonSerialized] public Vector2 arrowGuardHold = new Vector2(1f, 2f);

        [Tooltip("With a shield on its arm it blocks this many times as often - the shield is what it is for.")]
        [NonSerialized] public float shieldBlockScale = 2.2f;

        /// <summary>
        /// Over one second that is two rolls. At 0.55 each, both miss with chance 0.45 × 0.45,
        /// about 0.2, before skill scales it.
        /// </summary>
        [Tooltip("With a shield, and the enemy close enough to swing: chance each half second it puts the shield up before anything is even coming. Skill scales it.")]
        [Range(0f, 1f)]
        [NonSerialized] public float shieldReady = 0.55f;

        [Header("Dodging")]
        [Tooltip("Chance it tries to roll clear of a blow it sees coming. Its skill scales this, so a practised fighter dodges far more often than a farmhand.")]
        [Range(0f, 1f)]
        [NonSerialized] public float dodgeChance = 0.25f;

        /// <summary>
        /// Unlike blocking, where 0.35 rises to 0.6 for a master, the dodge chance falls from 0.25
        /// to 0.15 as skill grows.
        /// </summary>
        [Tooltip("The dodge chance of a master - lower, as one who can guard a blow has less need to leap from it.")]
        [Range(0f, 1f)]
        [NonSerialized] public float skilledDodgeChance = 0.15f;

        [Tooltip("Chance it rolls aside from a loaded bow drawn on it, about when it would loose. Skill scales it like the dodge.")]
        [Range(0f, 1f)]
        [NonSerialized] public float arrowDodgeChance = 0.55f;

        /// <summary>
        /// 40 degrees either way lets the line swing through 80 degrees in all.
        /// </summary>
        [Tooltip("Degrees it jinks off the line either way, closing on somebody with a bow.")]
        [Range(0f, 90f)]
        [NonSerialized] public float weaveAngle = 40f;

        [Tooltip("How quickly it changes which way it jinks.")]
        [NonSerialized] public float weaveSpeed = 0.9f;

        [Tooltip("How much skill swings the chance. At 2, a fully skilled one is twice as likely to dodge as the number above, and a hopeless one half as likely.")]
        [Min(1f)]
        [NonSerialized] public float dodgeSkillScale = 2f;

        /// <summary>
        /// More than three times stepCooldown's 0.45, so dodging steps can come far oftener than
        /// rolls.
        /// </summary>
        [Tooltip("Seconds before it may try to dodge again - it cannot roll continuously.")]
        [NonSerialized] public float dodgeCooldown = 1.5f;

        [Tooltip("Rolls sideways rather than straight back, which clears a swing better. 0 = straight away, 1 = fully sideways.")]
        [Range(0f, 1f)]
        [NonSerialized] public float dodgeSideways = 0.8f;

        /// <summary>
        /// Serialized, and defaulting to Down, as LookDirection starts at Vector2.down.
        /// </summary>
        [Header("Idle")]
        [Tooltip("Which way it faces before its first walk. Being shoved never turns it.")]
        public Core.Enums.Dir facing = Core.Enums.Dir.Down;

        /// <summary>
        /// _steering and _memory are created once with each brain, and readonly keeps those
        /// references for its life.
        /// </summary>
        readonly NpcSteering _steering = new NpcSteering();
        readonly NpcMemory _memory = new NpcMemory();
        float _errandSpeed = 0.5f;
        float _circleSide = 1f;

        /// <summary>
        /// Read as the tooltip puts it, a ranged one with courage 0.4 beyond 4 units fights with
        /// 0.55, which is over nerveToFight's 0.5.
        /// </summary>
        [Tooltip("Ranged: further off the enemy than this, it has the nerve of rangedBoldness more courage.")]
        [NonSerialized] public float rangedSafeDistance = 4f;

        [Tooltip("Courage a bow or crossbow at a safe distance is worth.")]
        [NonSerialized] public float rangedBoldness = 0.15f;

        /// <summary>
        /// Private, starting at -1 like courage and skill.
        /// </summary>
        float _practised = -1f;

        // Which way it is facing.
        public Vector2 LookDirection { get; private set; } = Vector2.down;
    }
}

/*
 * Holds the numbers that steer NPC behaviour as one Unity asset, and hands out one per faction.
 * For looks the faction up in a static cache. Failing that, it loads an asset through ModResources
 * by the faction's name, then a Default asset, and finally a hidden in-memory instance carrying
 * the initialisers declared here; whichever it finds is cached for that faction. ApplyTo pushes
 * the values onto an NpcBrain by reflection, pairing each public instance field here with a public
 * instance field of the same name and type there. Both caches are static, so every instance and
 * every faction share them.
 */
using System.Collections.Generic;
using System.Reflection;
using MyBox;
using UnityEngine;
using static Core.Enums;
using Modding;
using FieldInfo = System.Reflection.FieldInfo;

namespace Player
{
    /// <summary>
    /// Tunables shared across NPC AI, loadable overrides via
    /// ModResources.Load("NpcTuning/{Faction}") or "NpcTuning/Default".
    /// </summary>
    [CreateAssetMenu(fileName = "NpcTuning", menuName = "NPC/Tuning")]
    public class NpcTuning : ScriptableObject
    {
        // --- Walking about ---

        [Header("Walking")]

        [Tooltip("Fraction of its own speed it walks at while patrolling.")]
        [Range(0.1f, 1f)]
        public float walkSpeed = 0.44f;

        /// <summary>
        /// Has no Range, unlike walkSpeed above, so the inspector accepts zero or a negative value
        /// here.
        /// </summary>
        [Tooltip("How close it has to get before it calls a walk done.")]
        public float arriveDistance = 0.2f;

        /// <summary>
        /// A pair of seconds with x as the low end and y as the high end by default (1 to 3).
        /// Nothing here keeps x below y, so an edited asset can swap them.
        /// </summary>
        [Tooltip("Seconds it stands still between walks, picked at random from this range.")]
        public Vector2 pauseRange = new Vector2(1f, 3f);

        /// <summary>
        /// Five seconds by default. As a plain float with no Min, an asset may set it to zero or
        /// less.
        /// </summary>
        [Tooltip("Gives up on a walk after this long, so nothing can get it stuck.")]
        public float walkTimeout = 5f;

        // --- Deciding what to do about them ---

        [Tooltip("Above this it will go and grab a weapon rather than only run.")]
        [Range(0f, 1f)] public float nerveToArm = 0.35f;
        /// <summary>
        /// Sits above nerveToArm (0.5 against 0.35), so by default a band of nerve from 0.35 to 0.5
        /// arms without fighting. Both sliders run 0 to 1, but nothing keeps them in that order.
        /// </summary>
        [Tooltip("Above this it turns and fights once armed, instead of running.")]
        [Range(0f, 1f)] public float nerveToFight = 0.5f;

        /// <summary>
        /// In the same world units as the other distances here. The default 4 lies between
        /// rangedTooClose (3) and rangedDistance (6) further down.
        /// </summary>
        [Tooltip("Ranged: further off the enemy than this, a bow or crossbow gives it the nerve of rangedBoldness more courage.")]
        public float rangedSafeDistance = 4.0f;
        /// <summary>
        /// The slider caps it at 0.5, half the width of the 0 to 1 nerve thresholds above. The
        /// default 0.15 is the amount the rangedSafeDistance tooltip refers to.
        /// </summary>
        [Tooltip("Courage a bow or crossbow at a safe distance is worth - shooting from there is not facing a blade.")]
        [Range(0f, 0.5f)] public float rangedBoldness = 0.15f;

        // --- Fright: startled, not yet decided ---

        [Header("Fright")]

        [Tooltip("Seconds it stands frozen staring at whatever startled it.")]
        public Vector2 startleRange = new Vector2(0.3f, 0.8f);
        /// <summary>
        /// Like startleRange, x is the shorter time and y the longer by default. Run one after the
        /// other, the two pairs span 0.3 + 0.6 = 0.9 to 0.8 + 1.4 = 2.2 seconds at their defaults.
        /// </summary>
        [Tooltip("Seconds it backs away watching before it turns and runs.")]
        public Vector2 retreatRange = new Vector2(0.6f, 1.4f);
        /// <summary>
        /// At 0.45 this is almost walkSpeed (0.44) and well under fleeSpeed (1.0).
        /// </summary>
        [Tooltip("Fraction of its own speed it backs away at, facing the threat.")]
        [Range(0.1f, 1f)] public float retreatSpeed = 0.45f;
        /// <summary>
        /// Defaults to 1.6, the same value as backOffDistance and standOff. It has no Range, so it
        /// is not held below throwRange.x (2) or any other distance.
        /// </summary>
        [Tooltip("This close and there is no running - it fights, or it is caught.")]
        public float corneredDistance = 1.6f;

        // --- Fleeing ---

        [Header("Fleeing")]

        [Tooltip("How far it tries to get from whatever scared it before picking a new spot.")]
        public float fleeDistance = 6f;

        /// <summary>
        /// Four seconds by default. fleeDistance above is in world units, this one in seconds.
        /// </summary>
        [Tooltip("Seconds it keeps running after the last scare.")]
        public float fleeDuration = 4f;

        /// <summary>
        /// Defaults to the top of its slider. Against walkSpeed 0.44 that makes the default run
        /// about 1.0 / 0.44 ≈ 2.3 times the patrol fraction.
        /// </summary>
        [Tooltip("Fraction of its own speed it runs at. Panic is faster than patrol.")]
        [Range(0.1f, 1f)] public float fleeSpeed = 1.0f;

        /// <summary>
        /// The only bool in the asset. ApplyTo copies it like the numbers, but only onto a bool
        /// field of this name.
        /// </summary>
        [Tooltip("Sprints while running for its life.")]
        public bool sprintWhenFleeing = true;

        /// <summary>
        /// Its slider floor is 0.5, not the 0.1 of the other speed fractions. The default 0.82 is a
        /// share of a sprint, not of base speed.
        /// </summary>
        [Tooltip("Share of a person's sprint it runs away at - well under a chase, so somebody in armour can still run it down.")]
        [Range(0.5f, 1f)] public float fleeSprintShare = 0.82f;

        // --- Combat movement and timing ---

        [Header("Combat")]

        [Tooltip("Fraction of the weapon's own reach it closes to before swinging. Under 1 so the blow lands properly instead of only grazing at full stretch.")]
        [Range(0.3f, 1f)] public float reachUsed = 0.8f;
        /// <summary>
        /// The default 0.8 is above personalSpace (0.5), which the personalSpace tooltip asks to
        /// stay under the shortest attack distance.
        /// </summary>
        [Tooltip("How close it gets with nothing in its hands.")]
        public float unarmedRange = 0.8f;
        /// <summary>
        /// Six by default, twice rangedTooClose (3). The three units between them are the band
        /// where, going by both tooltips, a ranged one neither closes nor gives ground.
        /// </summary>
        [Tooltip("How far a bow or the like holds off at.")]
        public float rangedDistance = 6f;
        /// <summary>
        /// Nothing ties this to rangedDistance. An asset with this at or above rangedDistance
        /// leaves no band between them.
        /// </summary>
        [Tooltip("Closer than this and a ranged one gives ground instead of shooting.")]
        public float rangedTooClose = 3f;
        /// <summary>
        /// Seconds, x low and y high (0.5 to 1.1). Unlike windupRange, this pair runs low to high.
        /// </summary>
        [Tooltip("Seconds it holds a draw before loosing. Longer means harder shots.")]
        public Vector2 drawRange = new Vector2(0.5f, 1.1f);

        /// <summary>
        /// Equal to fleeSpeed by default, and on the same 0.1 to 1 slider.
        /// </summary>
        [Tooltip("Fraction of its own speed it moves at while fighting.")]
        [Range(0.1f, 1f)] public float chaseSpeed = 1.0f;

        /// <summary>
        /// Here x (0.95) is larger than y (0.4), so the pair runs clumsy to skilled, slow to quick,
        /// not low to high. Halfway between the two is 0.675 seconds.
        /// </summary>
        [Tooltip("Seconds it winds up before a blow lands - the window you get to dodge in. First value is a clumsy one, second is a skilled one; its own skill picks between them.")]
        public Vector2 windupRange = new Vector2(0.95f, 0.4f);

        /// <summary>
        /// A fraction of the windup, not seconds: on a 0.4 second windup, 0.1 is 0.04 seconds. The
        /// slider stops at 0.6.
        /// </summary>
        [Tooltip("How much each windup varies at random, as a fraction. 0 = every attack is timed identically and trivial to read.")]
        [Range(0f, 0.6f)] public float windupVariance = 0.1f;

        /// <summary>
        /// The tooltip names zero as standing still. No Min keeps it from going negative.
        /// </summary>
        [Tooltip("How far it steps back between swings. 0 = it stands and trades blows.")]
        public float backOffDistance = 1.6f;
        /// <summary>
        /// x is the shorter time and y the longer, 0.3 to 0.8 seconds.
        /// </summary>
        [Tooltip("Seconds it spends backing off after a swing.")]
        public Vector2 backOffRange = new Vector2(0.3f, 0.8f);

        // --- Choosing who to fight ---

        [Header("Targeting")]

        [Tooltip("How often it looks around for someone better to be fighting. It still switches instantly when struck - this is only for changing its mind.")]
        public float retargetInterval = 1.2f;

        /// <summary>
        /// A ratio, 1 to 4 on the slider. At 1.6, with a current target 8 units off, a newcomer
        /// would have to be within 8 / 1.6 = 5 units, if the ratio divides distance as the tooltip
        /// reads.
        /// </summary>
        [Tooltip("How much closer a new target has to be before it is worth turning away from the current one. 1 switches on any advantage and makes it dither between two; higher means it commits.")]
        [Range(1f, 4f)] public float retargetAdvantage = 1.6f;

        // --- Memory: chasing an unseen enemy ---

        [Header("Memory")]

        [Tooltip("Seconds it keeps looking for someone after losing sight of them, before it settles down again.")]
        public float memoryDuration = 20f;

        /// <summary>
        /// Three seconds, well inside memoryDuration's twenty.
        /// </summary>
        [Tooltip("Seconds spent poking around a spot once it gets there.")]
        public float investigateTime = 3f;

        /// <summary>
        /// Zero doubles as an off switch, so the lowest working threshold is any value above zero.
        /// </summary>
        [Tooltip("Notoriety at which it runs on sight, no provocation needed. 0 disables it.")]
        public float wantedToFear = 3f;

        // --- Panic spreading ---

        [Header("Panic")]

        [Tooltip("How far the sight of someone fleeing carries.")]
        public float panicRadius = 7f;
        /// <summary>
        /// At 0.6 seconds this allows at most about 1 / 0.6 ≈ 1.7 shouts a second.
        /// </summary>
        [Tooltip("Seconds between shouting its panic to everyone nearby.")]
        public float panicInterval = 0.6f;

        /// <summary>
        /// If each death takes its full share, the maxShaken cap (0.6) is reached on the third
        /// death: 0.22, 0.44, then 0.66 clipped to 0.6.
        /// </summary>
        [Tooltip("How much nerve an ally going down where it can see takes off it, until that comes back.")]
        [Range(0f, 1f)] public float allyDeathShake = 0.22f;
        /// <summary>
        /// Same default as panicRadius, 7.
        /// </summary>
        [Tooltip("How far off a death still shakes it.")]
        public float allyDeathRadius = 7f;

        /// <summary>
        /// With nerveRecovery at 0.06, a full 0.6 of shaking takes 0.6 / 0.06 = 10 seconds to wear
        /// off at that rate.
        /// </summary>
        [Tooltip("The most its nerve can ever be shaken, however many go down around it.")]
        [Range(0f, 1f)] public float maxShaken = 0.6f;
        /// <summary>
        /// A rate per second, not per frame or per event.
        /// </summary>
        [Tooltip("Nerve recovered per second once nothing new has happened.")]
        public float nerveRecovery = 0.06f;

        // --- Throwing a weapon away ---

        [Header("Throwing")]

        [Tooltip("Chance a frightened one hurls its weapon at what scared it instead of carrying it away. Rolled once per fright, and only ever by the ones who were never going to fight.")]
        [Range(0f, 1f)] public float throwChance = 0.4f;
        /// <summary>
        /// Has no Range, unlike the other nerve thresholds, so an asset can set it outside 0 to 1.
        /// </summary>
        [Tooltip("Above this nerve it holds on to its weapon - it still means to use it.")]
        public float throwCourage = 0.5f;
        /// <summary>
        /// x is the near limit and y the far one. The near 2 sits just beyond corneredDistance
        /// (1.6).
        /// </summary>
        [Tooltip("How far off it will throw from. Closer than X it is already too late, further than Y it would never land.")]
        public Vector2 throwRange = new Vector2(2f, 7f);

        // --- Archery refinements ---

        [Header("Archery")]

        [Tooltip("Chance a shot is a handful of arrows rather than one. Skill scales it, so a poor shot never tries.")]
        [Range(0f, 1f)] public float multishotChance = 0.25f;
        /// <summary>
        /// A multiplier with no Range. If it multiplies multishotChance as the tooltip reads, 0.25
        /// × 2.5 = 0.625, and a larger bonus or chance can push the product past 1.
        /// </summary>
        [Tooltip("How much likelier it is with a crowd in front of the bow - that is what a spread shot is for.")]
        public float multishotCrowdBonus = 2.5f;
        /// <summary>
        /// An int, so ApplyTo copies it only onto an int field of this name; a float field there is
        /// skipped.
        /// </summary>
        [Tooltip("How many bodies around the target count as a crowd.")]
        public int multishotCrowd = 2;
        [Tooltip("Most arrows it will ever put on the string at once. The bow has its own ceiling too.")]
        public int maxMultishot = 3;
        /// <summary>
        /// Measured around the target, not around the shooter.
        /// </summary>
        [Tooltip("How close to the target another body has to be to count towards the crowd.")]
        public float multishotSpread = 3.0f;
        /// <summary>
        /// With maxMultishot at 3, arrows going on one after another span two gaps, 0.3 seconds,
        /// from first to last.
        /// </summary>
        [Tooltip("Seconds between arrows going on the string, so they come round one after another.")]
        public float nockGap = 0.15f;

        /// <summary>
        /// This shows under the Archery heading in the inspector, since a Header labels every field
        /// after it until the next Header. Its default equals nerveToArm's, 0.35.
        /// </summary>
        [Tooltip("Under this courage, seeing someone flee makes it flee too.")]
        [Range(0f, 1f)] public float panicCourage = 0.35f;

        /// <summary>
        /// Twice panicCourage by default. Going by the two tooltips, courage between 0.35 and 0.7
        /// neither flees at the sight of a flight nor goes to look.
        /// </summary>
        [Tooltip("Under this courage it only gets uneasy and watches; above it goes and looks. Soldiers always go and look.")]
        [Range(0f, 1f)] public float suspicionCourage = 0.7f;

        // --- Poise: knowing when to walk away ---

        [Header("Poise")]

        [Tooltip("How far outside its reach a cautious one hovers while it sizes the target up. Courage closes this to nothing, so the fearless walk straight in.")]
        public float standOff = 1.6f;

        /// <summary>
        /// x is the fearless wait (0) and y the timid one (1.6). If courage picks linearly, courage
        /// 0.5 lands at 0.8 seconds, the same as skilledHesitation.
        /// </summary>
        [Tooltip("Seconds spent circling before darting in. X is what a fearless one waits, Y a timid one - its courage picks between them.")]
        public Vector2 hesitation = new Vector2(0f, 1.6f);

        [Tooltip("The longest a timid master circles before going in - practice cuts the dithering.")]
        public float skilledHesitation = 0.8f;

        /// <summary>
        /// A single value, not a pair like hesitation.
        /// </summary>
        [Tooltip("How long one held off by a crowd circles before it looks for a way in again.")]
        public float waitingHesitation = 0.7f;

        /// <summary>
        /// Its slider reaches 0, unlike most speed fractions here, so circling can be set to a
        /// standstill.
        /// </summary>
        [Tooltip("Fraction of its speed it strafes at while circling.")]
        [Range(0f, 1f)] public float circleSpeed = 0.55f;

        // --- Open ground ---

        [Header("Crowding")]

        [Tooltip("How close another body gets before it starts giving way. Keep this under the shortest attack distance, or they will shove each other out of reach.")]
        public float personalSpace = 0.5f;

        /// <summary>
        /// The slider goes to 2, past full strength, with zero as walking straight through.
        /// </summary>
        [Tooltip("How hard it steers out of somebody else's way. 0 walks straight through them.")]
        [Range(0f, 2f)] public float givesWay = 1.0f;

        [Tooltip("How fast it shuffles apart when standing still and overlapping, as a fraction of its speed.")]
        [Range(0f, 1f)] public float shuffleApart = 0.35f;

        /// <summary>
        /// An int, 2 by default. maxPackAttackers (4) further down is a separate cap.
        /// </summary>
        [Tooltip("How many of them may be swinging at one target at a time. The rest hold off and circle until a place comes free - six at once is a scrum, not a fight.")]
        public int maxAttackers = 2;

        [Tooltip("How much further out the ones waiting their turn hold, on top of the ring they would keep anyway.")]
        public float waitingRoom = 1.4f;

        /// <summary>
        /// 0.4 against standOff's 1.6. Per both tooltips, courage closes standOff toward nothing
        /// but never below this.
        /// </summary>
        [Tooltip("The least room anyone keeps outside their own reach, however brave. Without it the fearless walk into each other and trade blows nose to nose.")]
        public float minStandOff = 0.4f;

        [Tooltip("How fast it keeps stepping in while winding up if the target backs off, as a fraction of its speed. 0 = it plants its feet and you can just walk away.")]
        [Range(0f, 1f)] public float windupAdvance = 0.35f;

        // --- Fighting in turn: follow-ups, tiredness, hearing ---

        [Header("Combos")]

        [Tooltip("Chance each swing is followed by another. Skill scales it, so a farmhand swings once and a veteran strings them together.")]
        [Range(0f, 1f)] public float comboChance = 0.55f;

        [Tooltip("Nerve it finds going after somebody with a bow in their hands - they cannot fight back up close.")]
        [Range(0f, 1f)] public float archerBoldness = 0.3f;
        [Tooltip("How much more it strings swings together on somebody with a bow in their hands.")]
        [Range(0f, 1f)] public float archerPress = 0.35f;

        /// <summary>
        /// Min(1) only stops the inspector from entering zero or less. A value written by code or
        /// data is not clamped.
        /// </summary>
        [Tooltip("Most swings in one string.")]
        [Min(1)] public int maxCombo = 3;

        /// <summary>
        /// x clumsy and y skilled, 0.45 and 0.22, roughly half of windupRange's 0.95 and 0.4.
        /// </summary>
        [Tooltip("Windup before each follow-up swing. First value is a clumsy one, second a skilled one.")]
        public Vector2 comboWindup = new Vector2(0.45f, 0.22f);

        /// <summary>
        /// breathLow (0.35) and breathBack (0.7) leave a gap. By their tooltips, one that backs off
        /// at 35% waits for 70% before going in again, so it does not flip back and forth at a
        /// single threshold.
        /// </summary>
        [Header("Stamina")]

        [Tooltip("Below this share of its stamina it stops pressing and backs off to get its breath - a careful fighter does, a clumsy one fights on until it is empty. Skill scales it.")]
        [Range(0f, 1f)] public float breathLow = 0.35f;
        /// <summary>
        /// Nothing here keeps this above breathLow.
        /// </summary>
        [Tooltip("Share of its stamina it waits to have back before it goes in again.")]
        [Range(0f, 1f)] public float breathBack = 0.7f;
        /// <summary>
        /// In stamina points, not a share. chaseReserve (54) further down is kept on top of it, 99
        /// in all at the defaults.
        /// </summary>
        [Tooltip("Stamina it keeps back from swinging, to have a block or a roll left in it. Skill scales it.")]
        [Min(0f)] public float staminaReserve = 45f;
        [Tooltip("Extra room it gives while it gets its breath back.")]
        public float breathRoom = 1.2f;

        [Tooltip("How much more it presses somebody who has run themselves out of stamina.")]
        [Range(0f, 1f)] public float pressTired = 0.35f;

        /// <summary>
        /// At 1.0 noise ranges stay as they are. Going by the tooltip, at 2 a 5-unit noise would
        /// reach 10, and at 0.5 only 2.5.
        /// </summary>
        [Header("Hearing")]

        [Tooltip("How well it hears, 0 deaf to 2 sharp. Scales every noise's range for it.")]
        [Range(0f, 2f)] public float hearing = 1.0f;

        [Tooltip("Seconds between noises it bothers to turn toward - it does not spin at every footstep.")]
        public float hearingAttention = 1.2f;

        // --- Using cover ---

        [Header("Tactics")]

        [Tooltip("How far it will go to get behind a friend's shield when somebody is shooting at it.")]
        public float shieldCover = 7f;
        /// <summary>
        /// Half of shieldCover's 7.
        /// </summary>
        [Tooltip("How far it looks for a wall or a tree to put between itself and a drawn bow.")]
        public float coverRadius = 3.5f;
        /// <summary>
        /// x is the brave wait (0.8) and y the timid one (2.5).
        /// </summary>
        [Tooltip("Longest it waits in cover, from a brave one to a timid one - then it goes whatever the bow is doing.")]
        public Vector2 coverHold = new Vector2(0.8f, 2.5f);
        [Tooltip("With a shield against a bow: how fast it walks in behind it, raised, as a fraction of its speed.")]
        [Range(0.1f, 1f)] public float shieldAdvance = 0.7f;
        [Tooltip("Shields this close together against the same bow close up into one line.")]
        public float wallWithin = 4f;
        /// <summary>
        /// If this is the gap between neighbours, four shields in a wall have three gaps, 3 × 0.75
        /// = 2.25 units.
        /// </summary>
        [Tooltip("Room between shields in a wall.")]
        public float wallSpacing = 0.75f;
        [Tooltip("Degrees it swings wide of the straight line to an archer, away from the rest of its side - so they come at it from more than one way.")]
        public float flankAngle = 35f;
        /// <summary>
        /// At 2.8 this is just under rangedTooClose (3).
        /// </summary>
        [Tooltip("This near an archer it stops being careful and just goes for them.")]
        public float closeIn = 2.8f;

        /// <summary>
        /// riposteChance (0.45) is the green end and skilledRiposteChance (0.8) the master's. Skill
        /// moves the chance between the two, so the pair need not be ordered.
        /// </summary>
        [Header("Riposte")]

        [Tooltip("Chance it answers a blow it caught on its guard with one of its own, straight back - skill scales it.")]
        [Range(0f, 1f)] public float riposteChance = 0.45f;

        [Tooltip("The riposte chance of a master - its skill moves it from the one above toward this.")]
        [Range(0f, 1f)] public float skilledRiposteChance = 0.8f;

        /// <summary>
        /// x (0.15) is the green delay and y (0.05) the skilled one, so here too the pair runs slow
        /// to quick.
        /// </summary>
        [Tooltip("How long the answer takes to come, from the block. A skilled one is at the short end.")]
        public Vector2 riposteDelay = new Vector2(0.15f, 0.05f);

        /// <summary>
        /// Like riposteDelay, x (0.4) is the green floor and y (0.2) the master's.
        /// </summary>
        [Tooltip("The shortest an answer off a block or a parry - or a follow-up in a string - is ever drawn back, a green one, a master: quick, but never quicker than somebody watching can read. The player's own answer stays quick.")]
        public Vector2 riposteFloor = new Vector2(0.4f, 0.2f);

        /// <summary>
        /// Has no Range. Zero is the off value named in the tooltip.
        /// </summary>
        [Tooltip("How readily it switches a blow it is drawing back to another side when it sees their guard waiting there (the morph, MeleeWeapon.Relane; skill sets the base chance). 0 never.")]
        public float relaneScale = 1.0f;

        /// <summary>
        /// If punishWindupScale multiplies windupRange, a punish would come to 0.95 × 0.45 ≈ 0.43
        /// for a green one and 0.4 × 0.45 = 0.18 for a master. Both are under this floor (0.45,
        /// 0.3), so the floor would decide at the defaults.
        /// </summary>
        [Tooltip("The shortest any fresh blow is ever drawn back - a punish, a blow begun on the way in, one in a pack - a green one, a master. Readable by a man, whatever started it.")]
        public Vector2 windupFloor = new Vector2(0.45f, 0.3f);

        [Tooltip("How much likelier the answer gets with each blow after the first caught in a row - somebody hammering away at the guard is open between every one.")]
        [Range(0f, 1f)] public float riposteBuild = 0.2f;

        // --- Answering something you own ---

        [Header("Openings")]

        [Tooltip("Chance it jumps on a target that is staggered, bounced, or just whiffed. Skill scales it.")]
        [Range(0f, 1f)] public float punishChance = 0.8f;

        /// <summary>
        /// The slider floor is 0.1, so the inspector never scales a punish windup down to nothing.
        /// </summary>
        [Tooltip("Windup multiplier on a punish - it saw the opening, so the tell is short.")]
        [Range(0.1f, 1f)] public float punishWindupScale = 0.45f;

        [Tooltip("Seconds after the target's swing ends that count as an opening.")]
        public float whiffWindow = 0.3f;

        /// <summary>
        /// The slider reaches 2. At 0.4, losing half a health bar would cost 0.2 nerve if the loss
        /// scales linearly.
        /// </summary>
        [Header("Wounds")]

        [Tooltip("Nerve lost per full health bar taken off it. Does not come back - a badly hurt one stays shaken.")]
        [Range(0f, 2f)] public float woundShake = 0.4f;

        [Header("Blocking")]

        [Tooltip("Chance it raises its guard against a swing it sees coming. Skill scales it like the dodge.")]
        [Range(0f, 1f)] public float blockChance = 0.35f;

        [Tooltip("The block chance of a master - its skill moves it from the one above toward this.")]
        [Range(0f, 1f)] public float skilledBlockChance = 0.6f;

        /// <summary>
        /// The slider bottoms out at 0.3, not 0, and 1 means practice comes evenly with skill.
        /// </summary>
        [Tooltip("How practice comes with skill: 1 evenly; below 1 a middling hand has more of a master's craft (block, answer, dodge, step-out, dithering).")]
        [Range(0.3f, 1f)] public float practiseCurve = 0.5f;

        [Tooltip("Seconds it holds a reactive guard.")]
        public Vector2 blockHold = new Vector2(0.4f, 0.9f);

        [Tooltip("Chance it closes in behind its guard while the target draws a bow. Skill scales it.")]
        [Range(0f, 1f)] public float arrowGuardChance = 0.6f;

        [Tooltip("Seconds it holds its guard up against a drawn bow.")]
        public Vector2 arrowGuardHold = new Vector2(1f, 2f);

        /// <summary>
        /// Has no Range. Multiplied straight, 0.35 × 2.2 = 0.77 and the skilled 0.6 × 2.2 = 1.32,
        /// which is past 1.
        /// </summary>
        [Tooltip("With a shield on its arm it blocks this many times as often - the shield is what it is for.")]
        public float shieldBlockScale = 2.2f;

        [Tooltip("With a shield, and the enemy close enough to swing: chance each half second it puts the shield up before anything is even coming. Skill scales it.")]
        [Range(0f, 1f)] public float shieldReady = 0.55f;

        // --- Evasion ---

        [Header("Dodging")]

        [Tooltip("Chance it tries to roll clear of a blow it sees coming. Its skill scales this, so a practised fighter dodges far more often than a farmhand.")]
        [Range(0f, 1f)] public float dodgeChance = 0.25f;

        /// <summary>
        /// Lower than dodgeChance (0.15 against 0.25), so skill moves this chance down, not up.
        /// </summary>
        [Tooltip("The dodge chance of a master - lower, as one who can guard a blow has less need to leap from it.")]
        [Range(0f, 1f)] public float skilledDodgeChance = 0.15f;

        [Tooltip("Chance it rolls aside from a loaded bow drawn on it, about when it would loose. Skill scales it like the dodge.")]
        [Range(0f, 1f)] public float arrowDodgeChance = 0.55f;

        [Tooltip("Degrees it jinks off the line either way, closing on somebody with a bow.")]
        [Range(0f, 90f)] public float weaveAngle = 40f;

        [Tooltip("How quickly it changes which way it jinks.")]
        public float weaveSpeed = 0.9f;

        /// <summary>
        /// The tooltip's example at the default 0.25: 0.25 × 2 = 0.5 at full skill, 0.25 / 2 =
        /// 0.125 at none. Min(1) keeps a shrinking scale out of the inspector.
        /// </summary>
        [Tooltip("How much skill swings the chance. At 2, a fully skilled one is twice as likely to dodge as the number above, and a hopeless one half as likely.")]
        [Min(1f)] public float dodgeSkillScale = 2f;

        [Tooltip("Seconds before it may try to dodge again - it cannot roll continuously.")]
        public float dodgeCooldown = 1.5f;

        /// <summary>
        /// Zero is straight back and 1 fully sideways. The default 0.8 leans mostly sideways.
        /// </summary>
        [Tooltip("Rolls sideways rather than straight back, which clears a swing better. 0 = straight away, 1 = fully sideways.")]
        [Range(0f, 1f)] public float dodgeSideways = 0.8f;

        // --- Reputation: what it remembers of other people's behaviour ---

        [Header("Reputation")]

        [Tooltip("How much seeing somebody cut down one of its own - or someone it would stand up for - counts against them.")]
        public float witnessedHarm = 1.5f;

        /// <summary>
        /// At 0.02 a second, one witnessedHarm of 1.5 takes 1.5 / 0.02 = 75 seconds to fade if the
        /// fade is linear.
        /// </summary>
        [Tooltip("How much it forgets of what it saw somebody do, a second.")]
        public float reputationFade = 0.02f;

        // --- Care: going to see to somebody who needs it ---

        [Header("Care")]

        [Tooltip("How far it notices a friend who needs help.")]
        public float careRange = 8f;

        [Tooltip("Nerve it takes to go to a friend while there is an enemy about.")]
        [Range(0f, 1f)] public float helpCourage = 0.3f;

        /// <summary>
        /// Equal to allyDeathRadius and panicRadius, 7.
        /// </summary>
        [Tooltip("An enemy nearer than this and a friend lying in the open is hauled away before anything else.")]
        public float dangerRange = 7f;

        [Tooltip("How far it hauls somebody before it sees to them.")]
        public float dragDistance = 3.5f;

        [Tooltip("How long after dying a friend is still gone to - after that it is plainly a corpse.")]
        public float deadNoticed = 60f;

        /// <summary>
        /// A quarter of a health point a second, one eighth of clutchBleeding (2).
        /// </summary>
        [Tooltip("Bleeding this much health a second, it pulls out of a fight its friends are keeping up to bind itself.")]
        public float patchUpBleeding = 0.25f;

        [Tooltip("How far back from the fight it goes to do it.")]
        public float patchUpDistance = 4f;

        /// <summary>
        /// At 2 this sits just above corneredDistance (1.6).
        /// </summary>
        [Tooltip("An enemy this close and it drops whatever it is seeing to and fights.")]
        public float careBreaksAt = 2f;

        [Tooltip("One wound pouring this much health a second - an artery, the throat - is past a bandage: it drops out of the fight at once, clamps its hands on it and calls for somebody.")]
        public float clutchBleeding = 2f;

        [Tooltip("Nerve it takes to fight on with something pouring while the one who did it is right there.")]
        [Range(0f, 1f)] public float clutchNerve = 0.5f;

        // --- Keeping after it, and staying vigilant ---

        [Header("Grudge")]

        [Tooltip("Seconds it holds a grudge against whoever hit it - it keeps after them out of sight, and knows them on sight.")]
        public float grudgeTime = 45f;

        /// <summary>
        /// An int with Min(0), so the inspector allows zero spots.
        /// </summary>
        [Tooltip("Places it looks round about where it lost them, before it gives up.")]
        [Min(0)] public int searchSpots = 4;
        [Tooltip("How far from where it lost them it looks.")]
        public float searchRadius = 4f;

        /// <summary>
        /// Sixty seconds, longer than grudgeTime's 45.
        /// </summary>
        [Tooltip("Seconds it stays on edge after a fight - weapon out, quicker to go and look.")]
        public float edgyFor = 60f;

        // --- Faults: reading the swing in mid-air ---

        [Header("Committed")]

        [Tooltip("How far into its windup, 0 to 1, the blow is committed: from there to the end of the swing a hit does not make it flinch, falter, guard or roll - it trades - and knocks its stance far less.")]
        [Range(0f, 1f)] public float commitFrom = 0.6f;
        /// <summary>
        /// A share: a blow worth 20 poise would cost 0.35 × 20 = 7 while committed.
        /// </summary>
        [Tooltip("Share of a blow's poise damage it takes while committed.")]
        [Range(0f, 1f)] public float committedPoise = 0.35f;
        [Tooltip("Seconds after flinching from a hit before another can make it flinch - it cannot be kept reeling.")]
        public float flinchCooldown = 1.2f;

        [Header("Being Charged")]

        [Tooltip("Somebody sprinting at it from within this far is met rather than let in.")]
        public float chargeSense = 4f;
        [Tooltip("Chance a veteran sees a charge coming in time to meet it. A green one mostly just gets run over.")]
        [Range(0f, 1f)] public float chargeRead = 0.85f;
        /// <summary>
        /// A speed in units a second. chargeSense above is a distance.
        /// </summary>
        [Tooltip("How fast they have to be coming at it, units a second, to count as a charge.")]
        public float chargeSpeed = 2.5f;

        // --- Feel ---

        [Header("Duel")]

        [Tooltip("Scales how often it steps out of reach of a blow instead of guarding it - more against a heavy weapon or a string of blows - so it whiffs and can be punished.")]
        [Min(0f)] public float stepOutScale = 1f;
        /// <summary>
        /// 0.4 against stepOutScale's 1, so skill moves this scale down.
        /// </summary>
        [Tooltip("Step Out Scale for a master: one who can take a blow on the guard gives ground less.")]
        [Min(0f)] public float skilledStepOutScale = 0.4f;
        [Tooltip("How far inside the edge of their reach a step back still takes it clear. Deeper in than this it guards rather than step back into a blow that follows it.")]
        [Min(0f)] public float stepClear = 0.6f;
        [Tooltip("Scales how often it strikes first into a slow windup - a quick blow that lands before theirs and stops it.")]
        [Min(0f)] public float stopHitScale = 1f;
        [Tooltip("Scales how often it holds a blow at the top of its windup a moment before letting it go - off the beat.")]
        [Min(0f)] public float delayScale = 1f;

        // --- Surrounding a target rather than lining up one behind the other ---

        [Header("Surround")]

        [Tooltip("This near the target it stops walking straight at them and goes for its own place round them - the first in front, the rest to the sides and behind.")]
        public float surroundFrom = 5f;

        /// <summary>
        /// Seconds. surroundFrom above is a distance.
        /// </summary>
        [Tooltip("Seconds it will spend getting round to its place before it just goes in from wherever it is.")]
        public float flankPatience = 3f;

        /// <summary>
        /// An int, 3 by default, copied only onto an int field of the same name.
        /// </summary>
        [Tooltip("With this many or more of its side on the target, it starts going round to its own side from this many times Surround From - so a pack arrives from every side, not in one column.")]
        public int packFlankFrom = 3;
        /// <summary>
        /// Carries no Tooltip, Range or Min, so the inspector offers no hint or limit for it. A
        /// Header above it does not change that.
        /// </summary>
        public float packFlankReach = 2.5f;

        /// <summary>
        /// An int, twice maxAttackers (2) by default.
        /// </summary>
        [Tooltip("Most of them swinging at one target at once, however big the pack - more round one body and they cut each other.")]
        public int maxPackAttackers = 4;

        [Tooltip("Degrees round the target either side of it where nobody else of its side may be swinging when it goes in - the blows come from different sides, not one heap.")]
        public float attackSpread = 50f;

        [Tooltip("Room each one waiting keeps beside the next round the target - a big pack stands in a wider ring rather than a heap.")]
        public float elbowRoom = 1.2f;

        /// <summary>
        /// Degrees a second: at 90, a quarter turn round the target takes one second.
        /// </summary>
        [Tooltip("Degrees a second its place round the target drifts when the ring reshuffles, rather than jumping.")]
        public float slotTurnSpeed = 90f;

        [Tooltip("Units a second the distance it circles at eases toward a new one.")]
        public float ringEase = 1.5f;

        [Header("Legs")]

        [Tooltip("How far ahead a step it takes on its own - backing off, circling, stepping out - is checked for ground.")]
        public float stepLookahead = 0.7f;

        /// <summary>
        /// Stamina points added to staminaReserve (45), 99 kept back in all at the defaults.
        /// </summary>
        [Tooltip("Stamina it keeps back from running, on top of what it keeps for a swing, so it arrives with some left.")]
        public float chaseReserve = 54f;

        // --- Closing round one target, or falling back from it ---

        [Header("Pack")]

        [Tooltip("Friends on the same enemy within this of them count as its pack.")]
        public float packRange = 6f;

        /// <summary>
        /// An int that counts itself in the pack.
        /// </summary>
        [Tooltip("Pack size, itself included, at which it is as bold as it gets.")]
        public int packFull = 4;

        [Tooltip("Nerve a full pack adds.")]
        [Range(0f, 1f)] public float packNerve = 0.2f;

        [Tooltip("How much a full pack cuts the waiting, and the room it keeps.")]
        [Range(0f, 1f)] public float packPress = 0.6f;

        /// <summary>
        /// If every packPerSlot members beyond the first add one place, a pack of 5 has 4 beyond
        /// the first, so 4 / 2 = 2 extra places. Added to maxAttackers 2 that makes 4, the same as
        /// maxPackAttackers.
        /// </summary>
        [Tooltip("Extra attackers allowed on the enemy at once for every this many in the pack beyond the first.")]
        public int packPerSlot = 2;

        [Tooltip("Chance, at a full pack and full nerve, that it runs straight at an archer instead of hiding.")]
        [Range(0f, 1f)] public float packRush = 0.7f;

        [Header("Dropping")]

        [Tooltip("Chance a completely fearful one lets go of its weapon when it turns and runs. Courage brings it down.")]
        [Range(0f, 1f)] public float panicDrop = 0.45f;

        // --- Knowing where things are ---

        [Header("Perception")]

        [Tooltip("How far its shout carries.")]
        public float shoutRange = 9f;

        [Header("Reach")]

        [Tooltip("Reach longer or shorter than theirs by more than this and it fights like it - a spear keeping them on the point, a dagger getting inside.")]
        public float reachEdge = 0.25f;
        /// <summary>
        /// Above reachUsed (0.8), so the longer weapon strikes from nearer its full reach than an
        /// ordinary blow.
        /// </summary>
        [Tooltip("The longer weapon: share of its reach it strikes from - the tip, not half way up the blade.")]
        [Range(0f, 1f)] public float tipReach = 0.92f;
        /// <summary>
        /// x is the bold wait (1.0) and y the timid one (3.5).
        /// </summary>
        [Tooltip("Seconds it waits at a long weapon's edge for an opening before going in anyway - a bold one, a timid one.")]
        public Vector2 rushPatience = new Vector2(1.0f, 3.5f);

        // --- Telling an opening ---

        [Header("Reading The Fight")]

        [Tooltip("Seconds of their swinging it weighs up at once.")]
        public float pressureWindow = 6f;

        /// <summary>
        /// A float, not an int. Four swings in the six-second pressureWindow is one every 1.5
        /// seconds.
        /// </summary>
        [Tooltip("Swings at it inside that window that count as all-out aggression.")]
        public float pressureSwings = 4f;

        [Tooltip("Chance, every second or so of fighting, that a completely green and fearful one falters - freezes, glances about, flinches back. Skill and nerve bring it down toward nothing; being pressed raises it.")]
        [Range(0f, 1f)] public float falterChance = 0.35f;

        [Tooltip("Chance a blow that lands makes a green and fearful one flinch back, or lose its nerve outright.")]
        [Range(0f, 1f)] public float flinchOnHit = 0.6f;

        [Tooltip("Share of its health a blow landing in its windup has to take before the swing is lost for it - less, and it trades, unless it reels or its nerve goes.")]
        [Range(0f, 1f)] public float windupBreakHurt = 0.2f;

        [Tooltip("How surely a blow landing in its windup breaks it off, for one with no nerve at all; the steady keep swinging.")]
        [Range(0f, 1f)] public float windupBreakNerve = 0.8f;

        [Tooltip("Chance a trader swings straight back into a blow it sees coming, instead of guarding.")]
        [Range(0f, 1f)] public float tradeChance = 0.55f;

        /// <summary>
        /// The default 0.35 equals breathLow's, though this one reads the opponent's stamina, not
        /// its own.
        /// </summary>
        [Tooltip("Their stamina under this share and a guarded one stops waiting and goes for them.")]
        [Range(0f, 1f)] public float exploitBelow = 0.35f;

        [Header("Parry")]

        [Tooltip("Scales how often it goes for a parry rather than a plain block. Its skill does most of it - a green one almost never, a master nine times in ten.")]
        [Min(0f)] public float parryScale = 1f;
        [Tooltip("Scales how often a practised one sees a guard come up against its windup and calls the blow off - then comes in for real once the guard has come down.")]
        [Min(0f)] public float parryReadScale = 1f;
        [Tooltip("Scales how often a practised one throws a feint - starts a blow and calls it off, to draw a parry out - then comes in for real.")]
        [Min(0f)] public float feintScale = 1f;
        [Tooltip("Chance a feint it had not reacted to yet draws a parry out of it anyway - into thin air, and its guard drops after. A green one bites more, a master less.")]
        [Range(0f, 1f)] public float feintBait = 0.45f;
        /// <summary>
        /// x is the green reaction time (0.26) and y the master's (0.16), so the pair runs slow to
        /// quick.
        /// </summary>
        [Tooltip("Seconds it takes to act on something it saw - their blade going back, a blow let go, a roll - from a green one to a master. Every one is rolled a little either way.")]
        public Vector2 reactionTime = new Vector2(0.26f, 0.16f);
        /// <summary>
        /// Again green to master: 0.24 seconds of misjudgement down to 0.035.
        /// </summary>
        [Tooltip("How far off, in seconds, it reads when a blow it saw being drawn back will land - from a green one to a master. Too early and a parry is spent before the blow; too late and it lands.")]
        public Vector2 timingError = new Vector2(0.24f, 0.035f);
        [Tooltip("Scales how often it aims its blows at the head rather than the body.")]
        [Min(0f)] public float headAimScale = 1f;

        // --- Talk ---

        [Header("Social")]

        [Tooltip("Chance, now and then while it stands about, that it looks for somebody to talk to.")]
        [Range(0f, 1f)] public float chatChance = 0.3f;

        /// <summary>
        /// Ten to thirty seconds, x low and y high.
        /// </summary>
        [Tooltip("Seconds a talk lasts, picked between these.")]
        public Vector2 chatFor = new Vector2(10f, 30f);

        [Tooltip("Chance it greets the player going past, when it has no quarrel with them.")]
        [Range(0f, 1f)] public float greetChance = 0.55f;

        [Header("Spots")]

        [Tooltip("Chance, each time it would set off wandering, that it looks for a spot instead.")]
        [Range(0f, 1f)] public float spotChance = 0.45f;

        // --- Footwork ---

        [Header("Stepping")]

        [Tooltip("How hard a dodging step pushes off - to the side, back, or in.")]
        public float stepImpulse = 5.5f;
        [Tooltip("Seconds the push carries it.")]
        public float stepTime = 0.22f;
        /// <summary>
        /// A step costs 8, so five steps would take 40 of staminaReserve's 45.
        /// </summary>
        [Tooltip("Stamina a dodging step costs.")]
        public float stepCost = 8f;
        /// <summary>
        /// At 0.45 seconds this is longer than the 0.22 seconds a step carries, so steps cannot
        /// overlap.
        /// </summary>
        [Tooltip("Seconds between dodging steps.")]
        public float stepCooldown = 0.45f;

        // --- Moving with what they carry ---

        [Header("Torch")]

        [Tooltip("How dark it has to be before it takes it out; it is put away again once it is this much lighter.")]
        public Vector2 torchNight = new Vector2(0.6f, 0.25f);
        /// <summary>
        /// torchNight above runs high to low, out at 0.6 darkness and away at 0.25. The gap keeps
        /// it from flicking in and out near one level.
        /// </summary>
        [Tooltip("How far it goes back for one it threw down.")]
        public float torchFetchRange = 8f;

        [Header("Arms")]

        [Tooltip("Seconds between weighing up what it carries against the one in front of it.")]
        public float armsLook = 1.0f;

        /// <summary>
        /// A ratio for a veteran: a weapon scoring 10 would need something scoring 12.5 or more to
        /// replace it.
        /// </summary>
        [Tooltip("How much better something it carries has to look to change to it mid-fight - for a veteran. A green one needs a lot more before it bothers, and barely reads armour at all.")]
        public float betterBy = 1.25f;

        /// <summary>
        /// x (7) is the far switch to the bow and y (3.5) the near switch back to a blade. Between
        /// them, whatever is out stays out.
        /// </summary>
        [Tooltip("Farther off than this, a bow it carries comes out; closer than the second, the bow goes and a blade comes out.")]
        public Vector2 bowRange = new Vector2(7f, 3.5f);

        [Tooltip("How far it goes mid-fight for a better weapon lying about - its own knocked out of its hands, say.")]
        public float fetchRange = 2.5f;

        [Tooltip("How much a one-handed weapon is worth more with a shield to go with it.")]
        public float shieldWorth = 1.25f;

        [Tooltip("Share of an arrow getting through what it wears under which it stops hiding from a bow and just walks at it.")]
        [Range(0f, 1f)] public float arrowProofBelow = 0.35f;

        // --- Leaning on armour ---

        [Header("Harness")]

        [Tooltip("Share of a blow getting through where it lands under which it lets its armour take it rather than guard.")]
        [Range(0f, 1f)] public float trustBelow = 0.3f;

        /// <summary>
        /// A share of health: 0.08 of a 100-point bar is 8 points at most.
        /// </summary>
        [Tooltip("Share of its health a blow it lets its armour take may still cost it, at most.")]
        [Range(0f, 1f)] public float trustHarm = 0.08f;

        // --- Where they will give over a fight ---

        [Header("Leash")]

        [Tooltip("How far from its post a guard keeping the law goes after anybody - besides anywhere in its own village. A HomePost with a range of its own overrides it.")]
        public float leashGuard = 40f;

        /// <summary>
        /// Leash defaults run civilian 18, bandit 30, guard 40, soldier 60.
        /// </summary>
        [Tooltip("How far from where it belongs any other soldier goes after anybody.")]
        public float leashSoldier = 60f;

        [Tooltip("How far from its camp a bandit goes after anybody.")]
        public float leashBandit = 30f;

        [Tooltip("How far from home anybody else goes after anybody.")]
        public float leashCivilian = 18f;

        [Tooltip("How far past the edge of its village a guard is still on its own ground.")]
        public float leashVillageMargin = 12f;

        [Tooltip("Seconds after a blow that it fights back past its ground, rather than turn its back on them.")]
        public float leashPressed = 3f;

        /// <summary>
        /// Ninety seconds, against leashPressed's three.
        /// </summary>
        [Tooltip("Seconds it lets be whoever it gave up on, for as long as they keep off its ground.")]
        public float leashLetBe = 90f;

        // Remember each faction's answer rather than reload it for every new character.
        static readonly Dictionary<Faction, NpcTuning> ByFaction = new Dictionary<Faction, NpcTuning>();

        /// <summary>
        /// The fallback when no tuning asset is found. Never saved, never seen - it only
        /// keeps For from handing back null.
        /// </summary>
        static NpcTuning _builtIn;

        /// <summary>
        /// Returns a tuning for the faction and never null: a cached one that still exists,
        /// otherwise the faction's own asset, otherwise the shared Default asset, otherwise the
        /// single built-in instance. Factions that fall back share one object, so changing a field
        /// on what this returns changes it for every faction pointing at that object and for every
        /// later ApplyTo from it.
        /// </summary>
        public static NpcTuning For(Faction faction)
        {
            // The != null test uses Unity's object comparison, so an entry whose asset has since
            // been destroyed counts as missing and is loaded again rather than returned.
            if (ByFaction.TryGetValue(faction, out var cached) && cached != null)
            {
                return cached;
            }

            // The path is the folder followed by the enum value's name, so a faction's asset has
            // to be named exactly after its enum member. Default is tried only when that first
            // load gives null.
            cached = ModResources.Load<NpcTuning>("NpcTuning/" + faction) ?? ModResources.Load<NpcTuning>("NpcTuning/Default");

            if (cached == null)
            {
                // Created once and reused by every faction that finds no asset, so they all share
                // one object carrying the initialisers declared above.
                if (_builtIn == null)
                {
                    _builtIn = ScriptableObject.CreateInstance<NpcTuning>();
                    // HideAndDontSave keeps the instance out of the hierarchy and out of saved
                    // data, and Unity does not unload it as unused, so it outlives scene changes.
                    _builtIn.hideFlags = HideFlags.HideAndDontSave;
                }

                cached = _builtIn;
            }

            // Every outcome, the built-in one included, is stored under the faction. An asset that
            // becomes loadable later is therefore not picked up for that faction while the cached
            // object still exists.
            ByFaction[faction] = cached;
            return cached;
        }

        /// <summary>
        /// Copies this tuning onto the brain's fields by name - the fields are named to
        /// match on both ends, which is the whole reason this doesn't take the list by
        /// hand. Pairs are worked out once, so this never regrets being called.
        /// </summary>
        static (FieldInfo source, FieldInfo target)[] _pairs;

        /// <summary>
        /// Overwrites each matched brain field with this asset's value. Brain fields with no
        /// same-named, same-typed field here keep what they had.
        /// </summary>
        public void ApplyTo(NpcBrain brain)
        {
            // A null brain leaves everything as it was.
            if (brain == null)
            {
                return;
            }

            // The pairs depend only on the two types, never on this instance, so one static array
            // serves every tuning and every brain. Only the first call pays for the reflection.
            if (_pairs == null)
            {
                List<(FieldInfo, FieldInfo)> pairs = new List<(FieldInfo, FieldInfo)>();

                // Only public instance fields are scanned, so the static members here are never
                // paired.
                foreach (FieldInfo source in typeof(NpcTuning).GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Matched by exact name, case included. A brain field that is private or
                    // static is not found, and the tuning field is skipped.
                    FieldInfo target = typeof(NpcBrain).GetField(source.Name, BindingFlags.Public | BindingFlags.Instance);

                    // Types must match exactly. A float here against an int there, or the reverse,
                    // is dropped without a message, so renaming or retyping a field on either side
                    // silently stops it being copied.
                    if (target != null && target.FieldType == source.FieldType)
                    {
                        pairs.Add((source, target));
                    }
                }

                _pairs = pairs.ToArray();
            }

            foreach ((FieldInfo source, FieldInfo target) in _pairs)
            {
                // GetValue boxes value types, and a Vector2 lands on the brain as its own copy, so
                // later edits to this asset do not reach a brain already applied. SetValue writes
                // the field directly and runs no inspector clamp, so values outside a Range or Min
                // pass through unchanged.
                target.SetValue(brain, source.GetValue(this));
            }
        }
    }
}

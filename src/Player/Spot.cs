using System.Collections;
using System.Collections.Generic;
using System.Text;
using Audio;
using Core;
using static Core.Enums;
using Environment;
using MyBox;
using UnityEngine;
using UnityEngine.Audio;

namespace Player
{
    /// <summary>
    /// Clicking a child in the scene view selects this object.
    /// </summary>
    [SelectionBase]
    public class Spot : MonoBehaviour
    {
        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable, so it holds only enabled places.
        /// </summary>
        public static readonly List<Spot> All = new List<Spot>();

        /// <summary>
        /// Its own name, the same however often the place is made again - place/site/use-n, from
        /// Spot.MakeId. What the studio's assignment map knows it by. Empty: none given.
        /// </summary>
        [Separator("What It Is For")]
        [Tooltip("Its own name, the same however often the place is made again - place/site/use-n, from Spot.MakeId. What the studio's assignment map knows it by. Empty: none given.")]
        public string id = "";

        /// <summary>
        /// The household or owner it belongs to, by key - for the assignment map. Empty: nobody's in particular.
        /// </summary>
        [Tooltip("The household or owner it belongs to, by key - for the assignment map. Empty: nobody's in particular.")]
        public string household = "";

        /// <summary>
        /// What it is used with - anvil, stall, wheel, fire. Only a word for the map and the schedules; nothing checks it.
        /// </summary>
        [Tooltip("What it is used with - anvil, stall, wheel, fire. Only a word for the map and the schedules; nothing checks it.")]
        public string needs = "";

        /// <summary>
        /// What the place is for. Any: told by its posture and task.
        /// </summary>
        [Tooltip("What the place is for. Any: told by its posture and task.")]
        public Use use;

        /// <summary>
        /// The ground it belongs to: a stranger never works here, nor idles here at all.
        /// </summary>
        [Tooltip("The ground it belongs to: a stranger never works here, nor idles here at all.")]
        public PrivateArea area;

        /// <summary>
        /// The hours of the day it is used, from and to (over midnight if 'to' is less). 0 and 0: whenever its When says.
        /// </summary>
        [Tooltip("The hours of the day it is used, from and to (over midnight if 'to' is less). 0 and 0: whenever its When says.")]
        public Vector2 hours;

        [Separator("Body")]
        public Posture posture = Posture.Sit;

        [ConditionalField(nameof(posture), false, Posture.Lean)]
        public LeanStyle lean;

        /// <summary>
        /// Which side the wall is on, leaning a shoulder against it: -1 its left, 1 its right.
        /// </summary>
        [Tooltip("Which side the wall is on, leaning a shoulder against it: -1 its left, 1 its right.")]
        [ConditionalField(nameof(lean), false, LeanStyle.Shoulder)]
        public float wallSide = 1f;

        /// <summary>
        /// A back to lean against, sitting.
        /// </summary>
        [Tooltip("A back to lean against, sitting.")]
        [ConditionalField(nameof(posture), false, Posture.Sit)]
        public bool backrest;

        /// <summary>
        /// Degrees it faces - 0 right, 90 away from us, 180 left, 270 toward us. Lying, the way its head points.
        /// </summary>
        [Tooltip("Degrees it faces - 0 right, 90 away from us, 180 left, 270 toward us. Lying, the way its head points.")]
        [Range(0f, 360f)]
        public float facing = 270f;

        /// <summary>
        /// How high the seat, the bed or the rail is off the ground. Drag the handle in the scene.
        /// </summary>
        [Tooltip("How high the seat, the bed or the rail is off the ground. Drag the handle in the scene.")]
        [Min(0f)]
        public float height = 0.22f;

        /// <summary>
        /// Where it stands to use it, from the spot - on the navmesh. A chair or a bed is usually cut out
        /// of it, so this is beside it; the body is moved onto it from there.
        /// </summary>
        [Tooltip("Where it stands to use it, from the spot - on the navmesh. A chair or a bed is usually cut out of it, so this is beside it; the body is moved onto it from there.")]
        public Vector2 approach;

        /// <summary>
        /// Where the hands work, from the spot - the anvil's face, the fire, the pot, the bowl on the table.
        /// </summary>
        [Tooltip("Where the hands work, from the spot - the anvil's face, the fire, the pot, the bowl on the table.")]
        public Vector2 workPoint = new Vector2(0f, -0.25f);

        /// <summary>
        /// How high the work is off the ground.
        /// </summary>
        [Tooltip("How high the work is off the ground.")]
        [Min(0f)]
        public float workHeight = 0.3f;

        /// <summary>
        /// With no picture above: the tool it is worked with, by name - axe, hammer, sledge, broadaxe,
        /// mallet, cleaver, spade, shovel, hoe, flail, pitchfork, sickle, scythe, pick - drawn as the
        /// game's own. Empty: told by what the spot is (WorkTools).
        /// </summary>
        [Tooltip("With no picture above: the tool it is worked with, by name - axe, hammer, sledge, broadaxe, mallet, cleaver, spade, shovel, hoe, flail, pitchfork, sickle, scythe, pick - drawn as the game's own. Empty: told by what the spot is (WorkTools).")]
        public string tool = "";

        [Separator("Hands")]
        public Task task;

        /// <summary>
        /// Held in the hand while it is here - a hammer, an axe, a broom, a mug. Drawn pointing up in the sprite.
        /// </summary>
        [Tooltip("Held in the hand while it is here - a hammer, an axe, a broom, a mug. Drawn pointing up in the sprite.")]
        public Sprite held;

        /// <summary>
        /// Where in the held sprite the hand grips it, 0 the bottom to 1 the top.
        /// </summary>
        [Tooltip("Where in the held sprite the hand grips it, 0 the bottom to 1 the top.")]
        [Range(0f, 1f)]
        public float grip = 0.2f;

        /// <summary>
        /// Heard as each blow lands. Empty: the sound of what it lands on - an anvil, a block, the ground.
        /// </summary>
        [Tooltip("Heard as each blow lands. Empty: the sound of what it lands on - an anvil, a block, the ground.")]
        public AudioResource blowSound;

        /// <summary>
        /// What a blow throws off where it lands - sparks off an anvil, chips off a block.
        /// </summary>
        [Tooltip("What a blow throws off where it lands - sparks off an anvil, chips off a block.")]
        public bool blowEffects = true;
        public HitMaterial blowMaterial = HitMaterial.Metal;

        [Range(0f, 1f)]
        public float blowVolume = 0.6f;

        /// <summary>
        /// Cheering: how worked up it gets. Low, it mostly watches and claps; high, arms up and jumping.
        /// Each one still swells and settles on its own.
        /// </summary>
        [Tooltip("Cheering: how worked up it gets. Low, it mostly watches and claps; high, arms up and jumping. Each one still swells and settles on its own.")]
        [ConditionalField(nameof(task), false, Task.Cheer)]
        [Range(0f, 1f)]
        public float excitement = 0.8f;

        /// <summary>
        /// Only this one uses it - their bed, their anvil. Empty, anybody.
        /// </summary>
        [Tooltip("Only this one uses it - their bed, their anvil. Empty, anybody.")]
        public NpcBrain owner;

        /// <summary>
        /// When idlers use it. A bed says Night; a schedule sends them whenever it likes.
        /// </summary>
        [Tooltip("When idlers use it. A bed says Night; a schedule sends them whenever it likes.")]
        public When when;

        /// <summary>
        /// Idle NPCs round about may use it on their own. Off, only a schedule sends anyone here.
        /// </summary>
        [Separator("Who, and When")]
        [Tooltip("Idle NPCs round about may use it on their own. Off, only a schedule sends anyone here.")]
        public bool forIdlers = true;

        /// <summary>
        /// Seconds an idler stays, picked between these - longer the more tired it is.
        /// </summary>
        [Tooltip("Seconds an idler stays, picked between these - longer the more tired it is.")]
        public Vector2 stayFor = new Vector2(20f, 60f);

        /// <summary>
        /// Starts the scene already on it and stays - a crowd round an arena, a regular in his chair.
        /// Knocked off it by something, it comes back once that is over. One with a schedule follows its
        /// schedule instead.
        /// </summary>
        [Tooltip("Starts the scene already on it and stays - a crowd round an arena, a regular in his chair. Knocked off it by something, it comes back once that is over. One with a schedule follows its schedule instead.")]
        public NpcBrain startsHere;

        float _nextReturn;

        /// <summary>
        /// Who is on it, or null. A chair is one body at a time; claiming and letting go keeps two from
        /// being seated in it at once.
        /// </summary>
        public Character Occupant { get; private set; }

        void OnEnable()
        {
            All.Add(this);
            // Marks the id table for a rebuild on the next Find.
            _byIdStale = true;
            LookOver.Add(Returning);
        }

        static readonly Dictionary<string, Spot> ById = new Dictionary<string, Spot>();
        static bool _byIdStale = true;
        /// <summary>
        /// Starts at -1 so the very first Find always rebuilds.
        /// </summary>
        static int _byIdFrame = -1;

        /// <summary>
        /// The live place with this id, or null. Kept in a table that is rebuilt, at most once a frame,
        /// after places are switched on or off. Destroyed ones drop out.
        /// </summary>
        public static Spot Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // The table is rebuilt only when something was switched on or off and not already
            // rebuilt this frame. A place switched on later in the same frame is not found until
            // the next frame.
            if (_byIdStale && _byIdFrame != Time.frameCount)
            {
                _byIdStale = false;
                _byIdFrame = Time.frameCount;
                ById.Clear();
                foreach (var s in All)
                    if ((Object)s != null && !string.IsNullOrEmpty(s.id)) ById[s.id] = s;
            }
            // Lookups between rebuilds can still hit stale entries. The checks drop any place that
            // has since been destroyed or disabled, or whose id was changed after it was indexed.
            return ById.TryGetValue(id, out var at) && (Object)at != null && at.isActiveAndEnabled && at.id == id ? at : null;
        }

        /// <summary>
        /// A body that is already here, say: sat on this chair when the scene starts, holds it, and is
        /// taken back onto it - by his meals, by something startling it off - once it is over.
        /// </summary>
        IEnumerator Start()
        {
            if (startsHere == null) yield break;
            // Waiting a frame lets the cast's own setup run first. The occupant is checked again
            // because it may have been destroyed in that frame.
            yield return null;                              // after the scene's cast is on the map
            if (startsHere == null || startsHere.GetComponent<NpcSchedule>() != null) yield break;
            var to = Approach;
            var rb = startsHere.GetComponent<Rigidbody2D>();
            // The body and the transform are both moved, so physics and the transform agree on
            // where he stands this frame.
            if (rb != null) { rb.position = to; rb.linearVelocity = Vector2.zero; }
            var at = startsHere.transform;
            at.position = new Vector3(to.x, to.y, at.position.z);
            startsHere.SetHome(to);
            startsHere.wanderRadius = 0f;                   // born on the spot; fetched back, never set off down the road
            startsHere.UseSpot(this, true);
            // The first check for putting him back comes two seconds after he is seated.
            _nextReturn = Time.time + 2f;
        }

        /// <summary>
        /// The cast member is off it, idle and free to come back: put back where he was meant to be,
        /// looked at a couple of seconds apart.
        /// </summary>
        void Return()
        {
            var who = startsHere;
            if (who == null || Time.time < _nextReturn) return;
            // The two-second wait is reset before the checks, so a cast member who fails them is
            // looked at again two seconds later, not every frame.
            _nextReturn = Time.time + 2f;
            // It waits while he is dead, already on some spot, busy or headed somewhere, on a
            // schedule, or while someone else holds the place.
            if (!who.IsAlive || who.OnSpot || who.Current != NpcBrain.State.Idle
                || who.Target != null || who.GetComponent<NpcSchedule>() != null || !IsFreeFor(who)) return;
            var to = Approach;
            // Beyond 0.35 he walks to the approach point. Within it, he is put on the spot from
            // where he stands.
            if (Vector2.Distance(who.transform.position, to) > 0.35f)
                who.Travel(to, 0.5f);
            else
                who.UseSpot(this, instant: false);
        }

        void OnDisable()
        {
            All.Remove(this);
            // A place switched off holds nobody, so a claim cannot outlive it.
            Occupant = null;
            _byIdStale = true;
        }

        void Reset()
        {
            stayFor = new Vector2(20f, 60f);
            workPoint = new Vector2(0f, -0.25f);
        }

        /// <summary>
        /// A dead occupant does not hold the place, and the current occupant asking again gets
        /// true, so claiming twice is harmless.
        /// </summary>
        public bool IsFreeFor(Character who)
            => Occupant == null || Occupant == who || !Occupant.IsAlive;

        /// <returns>False if someone else is already on it.</returns>
        public bool Claim(Character who)
        {
            if (!IsFreeFor(who)) return false;
            Occupant = who;
            return true;
        }

        public void Release(Character who)
        {
            // Only the occupant can let go; a release by anyone else is ignored.
            if (Occupant == who) Occupant = null;
        }

        /// <summary>
        /// The place, on the ground.
        /// </summary>
        public Vector2 Ground => transform.position;

        /// <summary>
        /// Where it is stood or sat down near, from the spot - also how it leaves it.
        /// </summary>
        public Vector2 Approach => Ground + approach;

        /// <summary>
        /// The way it faces.
        /// </summary>
        public Vector2 Facing => new Vector2(Mathf.Cos(facing * Mathf.Deg2Rad), Mathf.Sin(facing * Mathf.Deg2Rad));

        /// <summary>
        /// The seat, the bed, the rail - where a body meant to be on this is set down: up out of it.
        /// </summary>
        public Vector2 Surface => Ground + Vector2.up * height;

        /// <summary>
        /// With the defaults, workPoint (0, -0.25) and workHeight 0.3, Work comes out at Ground +
        /// (0, 0.05).
        /// </summary>
        public Vector2 WorkGround => Ground + workPoint;

        /// <summary>
        /// Where the hands work on it: the anvil's face, the fire, the pot, the bowl on the table.
        /// </summary>
        public Vector2 Work => WorkGround + Vector2.up * workHeight;

        /// <summary>
        /// The way it faces, on four. Dead ahead takes the larger axis; a tie goes across.
        /// </summary>
        public Dir FacingDir
        {
            get
            {
                var f = Facing;
                // Facing 45 gives (0.71, 0.71), a tie, and comes out Right. Facing 270 gives
                // roughly (0, -1) and comes out Down.
                if (Mathf.Abs(f.x) >= Mathf.Abs(f.y)) return f.x < 0 ? Dir.Left : Dir.Right;
                return f.y < 0 ? Dir.Down : Dir.Up;
            }
        }

        string _called, _calledFrom;

        /// <summary>
        /// A short name for it, told by its id or else its object's name: the last part, without a
        /// leading "Spot " or a trailing number.
        /// </summary>
        public string Called
        {
            get
            {
                var raw = string.IsNullOrEmpty(id) ? name : id;
                // The cached result is keyed on the raw string, so renaming the object or changing
                // the id recomputes it.
                if (_calledFrom == raw) return _called;
                var at = raw.LastIndexOf('/');
                var called = raw.Substring(at + 1);
                if (called.StartsWith("Spot ")) called = called.Substring(5);
                var dash = called.LastIndexOf('-');
                _calledFrom = raw;
                // "market/stall/Spot Bench-2" gives "Bench". The number is cut only after a dash
                // that is not first, so "-3" stays as it is. "bench-" also stays, since an empty
                // tail does not parse.
                _called = dash > 0 && int.TryParse(called.Substring(dash + 1), out _) ? called.Substring(0, dash) : called;
                return _called;
            }
        }

        /// <summary>
        /// Worked at with a blow that lands - a tool's swing goes through it at its site.
        /// </summary>
        public bool Strikes => task == Task.Hammer || task == Task.Chop || task == Task.Dig;

        /// <summary>
        /// Worked two-handed - the tool planted and gripped low, where one-handed ones are held out.
        /// </summary>
        public bool TwoHanded => task == Task.Chop || task == Task.Sweep || task == Task.Dig;

        /// <summary>
        /// Working here means a tool, whatever the spot is for.
        /// </summary>
        public bool IsWork => task == Task.Hammer || task == Task.Chop || task == Task.Sweep || task == Task.Dig
                              || task == Task.Stir || task == Task.Scrub || task == Task.Milk
                              || task == Task.Pour || task == Task.Gather
                              || use == Use.Work || use == Use.Sell || use == Use.TendAnimal || use == Use.Watch;

        /// <summary>
        /// What it is for, told by its task when none is set.
        /// </summary>
        public Use Kind => use != Use.Any ? use : task switch
        {
            Task.Pray => Use.Pray,
            Task.Drink => Use.Drink,
            Task.Eat => Use.Eat,
            Task.Stir => Use.Cook,
            Task.Hammer or Task.Chop or Task.Sweep or Task.Dig or Task.Scrub => Use.Work,
            Task.Milk or Task.Pour or Task.Gather => Use.TendAnimal,
            _ => posture == Posture.Lie ? Use.Sleep : posture == Posture.Sit ? Use.Sit : Use.Any,
        };

        public bool OpenFor(Character who, float hour)
        {
            // 0 and 0 is whenever it is: a schedule or a goal says so.
            if (hours.x != hours.y)
            {
                // With hours (22, 6), hour 23 and hour 3 are open and hour 12 is not. Any equal
                // pair, not just 0 and 0, leaves it open all day.
                var between = hours.x < hours.y
                    ? hour >= hours.x && hour < hours.y
                    : hour >= hours.x || hour < hours.y;            // over midnight: the night shift
                if (!between) return false;
            }
            // The area only restricts places that count as work. Other uses are not checked
            // against it here.
            return area == null || !IsWork || area.Owns(who);
        }

        public enum Posture { Stand, Sit, Lie, Lean, Kneel }

        /// <summary>
        /// How it leans against the wall: its back, a shoulder, or the elbows.
        /// </summary>
        public enum LeanStyle { Back, Shoulder, Elbows }
        /// <summary>
        /// Unity saves enum fields as their numbers, so inserting or reordering members here
        /// changes what saved spots hold.
        /// </summary>
        public enum Task { Rest, Eat, Drink, WarmHands, Pray, Hammer, Chop, Sweep, Dig, Stir, Scrub, Cheer, Milk, Pour, Gather, Hoe, Glean }
        /// <summary>
        /// Inserting or reordering members here likewise remaps saved values.
        /// </summary>
        public enum Use { Any, Work, Sell, Sit, Sleep, Cook, Watch, Pray, Drink, Eat, TendAnimal }

        /// <summary>
        /// An id from its parts: each trimmed and lower-cased, spaces and slashes made dashes, other
        /// characters dropped or made plain, and the non-empty ones joined by '/'.
        /// </summary>
        public static string MakeId(params string[] parts)
        {
            var s = new StringBuilder();
            foreach (var p in parts) if (!string.IsNullOrEmpty(p))
            {
                var at = s.Length;
                var t = p.Trim().ToLowerInvariant();
                for (var i = 0; i < t.Length; i++)
                {
                    var ch = t[i];
                    // A slash inside one part becomes a dash, so the only '/' in an id are those
                    // between parts. Other ASCII punctuation and whitespace other than a space,
                    // such as a tab, is dropped.
                    if (char.IsLetterOrDigit(ch) && ch < 128 || ch == '-' || ch == '_' || ch == '.') s.Append(ch);
                    else if (ch == ' ' || ch == '/' || ch == '\\') s.Append('-');
                    else if (ch > 127) s.Append(Plain(ch));
                }
                // The separator goes in front of a part only once that part has produced
                // characters, so an empty part or one that is all punctuation leaves no doubled or
                // leading '/'. MakeId("Market Square", "Stall/2", "") gives
                // "market-square/stall-2".
                if (s.Length > at) s.Insert(at, at > 0 ? "/" : "");
            }
            return s.ToString();
        }

        /// <summary>
        /// One character as the characters it is drawn by - decomposed, its base letters kept and
        /// its marks dropped ('ü' to 'u').
        /// </summary>
        static string Plain(char ch)
        {
            // 'é' decomposes to 'e' plus a combining mark, and only the 'e' is kept. A character
            // with no plain base letter, such as 'ø' or '€', comes out empty and is dropped.
            var d = ch.ToString().Normalize(NormalizationForm.FormD);
            var s = new StringBuilder();
            foreach (var c in d) if (c < 128 && char.IsLetterOrDigit(c)) s.Append(c);
            return s.ToString();
        }

        /// <summary>
        /// Inserting or reordering members here likewise remaps saved values.
        /// </summary>
        public enum When { Anytime, Day, Night }

        /// <summary>
        /// One shared action serves every place: it walks All by index and skips entries Unity has
        /// destroyed.
        /// </summary>
        static readonly System.Action Returning = () =>
        {
            for (int i = 0; i < All.Count; i++)
            {
                var s = All[i];
                // The cast to Object makes the null test use Unity's check, which also catches
                // destroyed components.
                if ((Object)s != null) s.Return();
            }
        };

        void OnDrawGizmos()
        {
            // Orange while someone holds it.
            Gizmos.color = Occupant != null ? new Color(1f, 0.6f, 0.3f, 0.9f) : Marker;
            var a = (Vector3)Ground;
            var b = (Vector3)Surface;
            Gizmos.DrawLine(a, b);                          // up out of the ground to the handle
            Gizmos.DrawLine(b + Vector3.left * 0.06f, b + Vector3.right * 0.06f);
            Gizmos.DrawLine(a, a + (Vector3)(Facing * 0.15f));
            // Drawn only when the approach is more than 0.01 from the spot.
            if (approach.sqrMagnitude > 1e-4f)              // where it is stood near, and how it leaves it
            {
                Gizmos.color = new Color(Marker.r, Marker.g, Marker.b, 0.35f);
                Gizmos.DrawLine(a, Approach);
            }
        }

        static readonly Color Marker = new Color(0.45f, 0.85f, 1f, 0.9f);
    }
}

using System.Collections.Generic;
using static Core.Enums;
using Interaction;
using Player;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// Which floor a character is standing on (suppose it's not the ground), and what that floor does in return:
    /// a higher floor carries the character and what is drawn of them up to the level of that floor.
    ///
    /// The character's colliders are let through the colliders of the floor they stand on, and through what
    /// overhangs it, so they can walk on it rather than bump into it.
    ///
    /// Characters are also carried up and down stairs and ladders here, and routed between floors along them.
    /// </summary>
    public class Levels : MonoBehaviour
    {
        private sealed class Standing
        {
            public Character who;
            public Transform lift;
            // The floor the character is standing on.
            public Platform on;
            // The stairs they are climbing, and where along them (0 at the bottom, Length at the top), when that
            // is where they are rather than on a floor.
            public Steps steps;
            public bool ours;
            public bool faced;
            public float along;
            // The floor whose colliders are currently let through.
            public Platform passes;
            // The colliders over that floor that are let through as well, and until when that holds.
            public Platform underOf;
            public float underAt;
            public readonly List<Collider2D> under = new List<Collider2D>();
            public CharacterInventory carries;
            public bool looked;
            // The character is not standing on anything at the moment and is falling to this point.
            public bool dropping;
            public Vector2 lands;
            public float fall;
            public float falling;
            public float fellFrom;
            public Platform landsOn;
            public float landsHigh;
            public readonly Core.NavPath route = new Core.NavPath();
            /// <summary>
            /// 1 going up, -1 going down, 0 not decided.
            /// </summary>
            public int climbs;
            public Steps boarding;
            public Steps cameOff;
            /// <summary>
            /// Starting at -10 means no request or coming off counts at first.
            /// </summary>
            public float boardedAt = -10f;
            public float cameOffAt = -10f;
        }

        /// <summary>
        /// This is the request window in seconds, the least share of a push along stairs that moves
        /// them, and a squared reach at a ladder's bottom.
        /// </summary>
        private const float BoardsFor = 0.2f;
        private const float BoardsNear = 0.25f;
        private const float Settles = 2.5f;
        private const float ToldSlack = 0.3f;
        private const float SafeFall = 1.1f;
        private const float FallHurts = 16f;
        private const float ClimbsUp = 0.7f;
        private const float ClimbsDown = 0.5f;
        private const float OverTheTop = 0.55f;
        private const float HurriedClimb = 1.6f;

        // How far from the character, at most, to lay out the walkable when comparing the ways off a floor.
        private const float WalkLooked = 24f;

        // Which route was decided for a hop, kept a little while, per character per pair of floors.
        private sealed class Chosen
        {
            public Steps way;
            public bool upward;
            public Platform from;
            public Platform to;
            public float until;
        }

        private static readonly Dictionary<Character, Standing> Of = new Dictionary<Character, Standing>();
        private static readonly List<Character> Gone = new List<Character>();
        // How many hops it is from each floor to the one a character wants.
        private static readonly Dictionary<Platform, int> Hopped = new Dictionary<Platform, int>();
        private static readonly Queue<Platform> Hopping = new Queue<Platform>();
        private static readonly List<Collider2D> Body = new List<Collider2D>();
        private static readonly List<Collider2D> Beneath = new List<Collider2D>();
        private static readonly Dictionary<Platform, CastleWall> WallOf = new Dictionary<Platform, CastleWall>();
        private static readonly Dictionary<Character, Chosen> Choices = new Dictionary<Character, Chosen>();
        private static readonly List<(Steps way, bool upward, Platform onto, Vector2 foot, Vector2 head)> Ways
            = new List<(Steps way, bool upward, Platform onto, Vector2 foot, Vector2 head)>();

        private float _nextSweep;
        private static Levels _instance;
        private static int _groundHops;

        /// <summary>
        /// A character getting on to the floor they are standing on.
        /// </summary>
        internal static void Stand(Character who, Platform on)
        {
            if (who == null || on == null)
                return;
            Standing standing = Ensure(who);
            standing.on = on;
            standing.steps = null;
            standing.dropping = false;
            standing.along = 0f;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            // This runs after every scene load, but only the first creates the object, which then
            // survives later loads.
            if (_instance != null)
                return;
            // A leftover level from before belongs to characters that may not exist any more.
            Of.Clear();
            GameObject go = new GameObject("Levels");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<Levels>();
        }

        private static Standing Ensure(Character who)
        {
            if (!Of.TryGetValue(who, out Standing standing))
            {
                standing = new Standing {who = who};
                Of[who] = standing;
            }

            return standing;
        }

        /// <summary>The floor a character is standing on, if it is one rather than the ground.</summary>
        public static Platform LevelOf(Character who)
        {
            if (who == null || !Of.TryGetValue(who, out Standing standing))
                return null;
            return standing.on != null ? standing.on : standing.steps != null ? standing.steps.platform : null;
        }

        /// <summary>The floor a character is standing on, if they are standing on one rather than going up or down a flight of stairs.</summary>
        public static Platform On(Character who)
        {
            return who != null && Of.TryGetValue(who, out Standing standing) && standing.on != null
                ? standing.on
                : null;
        }

        /// <summary>The stairs a character is going up or down, if that is where they are rather than on a floor.</summary>
        public static Steps StepsOf(Character who)
        {
            return who != null && Of.TryGetValue(who, out Standing standing) ? standing.steps : null;
        }

        /// <summary>
        /// Are two characters on different floors - not standing on the same one of anything?
        /// </summary>
        public static bool Apart(Character a, Character b)
        {
            if (Of.Count == 0 || a == null || b == null)
                return false;
            Of.TryGetValue(a, out Standing sa);
            Of.TryGetValue(b, out Standing sb);
            Steps wayA = sa != null ? sa.steps : null;
            Steps wayB = sb != null ? sb.steps : null;
            if (wayA != null || wayB != null)
                return wayA != wayB;

            Platform floorA = sa != null && sa.on != null ? sa.on : null;
            Platform floorB = sb != null && sb.on != null ? sb.on : null;
            // Both on the ground are apart only when their heights differ by more than 0.9.
            return floorA != floorB || (floorA == null && Mathf.Abs(a.standingHeight - b.standingHeight) > 0.9f);
        }

        /// <summary>
        /// The direction a character means to move, bent along the stairs they are on or held inside the
        /// floor they are standing on.
        /// </summary>
        public static bool Keep(Character who, ref Vector2 move)
        {
            // A character is only ever standing on even one floor while levels are being used at all.
            if (Of.Count == 0 || who == null || !Of.TryGetValue(who, out Standing standing))
                return false;

            // A character that has just asked to get on to a way is left to walk on to it.
            if (standing.steps == null && Boarded(standing, standing.boarding))
                return true;

            float speed = move.magnitude;
            if (standing.steps != null)
            {
                float along = speed > 0.0001f ? Vector2.Dot(move / speed, standing.steps.Way) : 0f;
                // Pushing sideways across a stairway gets nowhere; otherwise they go along it.
                move = Mathf.Abs(along) < BoardsFor ? Vector2.zero : standing.steps.Way * (Mathf.Sign(along) * speed);
                return true;
            }

            if (standing.on == null)
                return false;

            if (speed < 0.0001f)
                return true;
            Vector2 from = who.transform.position;
            // This looks 0.4 ahead along the move. What is left once that point is held inside the
            // floor becomes the direction. Under 0.05 left (0.0025 squared), the edge is straight
            // ahead and they stop.
            Vector2 held = standing.on.Clamp(from + (move / speed) * 0.4f) - from;
            move = held.sqrMagnitude < 0.0025f ? Vector2.zero : held.normalized * speed;
            return true;
        }

        /// <summary>
        /// Whether a character has just asked to get on to this way - and, for a ladder, did not just come off it.
        /// </summary>
        private static bool Boarded(Standing standing, Steps way)
        {
            // A request lasts BoardsFor seconds (0.2). A ladder they came off is refused for
            // Settles seconds (2.5) after that; stairs never are.
            return standing != null && way != null && standing.boarding == way &&
                   Time.time - standing.boardedAt < BoardsFor &&
                   (!way.ladder || way != standing.cameOff || Time.time - standing.cameOffAt >= Settles);
        }

        private static void Board(Character who, Steps way)
        {
            Standing standing = Ensure(who);
            standing.boarding = way;
            standing.boardedAt = Time.time;
        }

        /// <summary>
        /// Whether the character is climbing a ladder, and which way they are meant to be going along it.
        /// </summary>
        public static bool OnRungs(Character who, out Vector2 push)
        {
            push = Vector2.zero;
            if (who == null || !Of.TryGetValue(who, out Standing standing) || standing.steps == null ||
                !standing.steps.ladder)
                return false;

            Steps way = standing.steps;
            // With no direction recorded, within 0.5 of the top means going down and anything
            // lower means going up.
            int climbs = standing.climbs != 0 ? standing.climbs : who.standingHeight > way.High - 0.5f ? -1 : 1;
            push = way.Way * climbs;
            return true;
        }

        /// <summary>
        /// Whether a ladder is in use by someone else already - another character coming towards the end
        /// they are about to board from, or near that end. Only one at a time on each.
        /// </summary>
        private static bool Busy(Steps way, bool atHead, Character me)
        {
            foreach (Standing other in Of.Values)
            {
                if (other.steps != way || other.who == null || other.who == me || !other.who.IsAlive)
                    continue;

                // Another climber counts when heading for that same end (up for the head, down for
                // the foot), or when within 1 of that end's height whichever way they go.
                if (!(atHead ? other.climbs == 1 : other.climbs == -1) &&
                    Mathf.Abs(other.who.standingHeight - (atHead ? way.High : way.Low)) >= 1f)
                    continue;

                return true;
            }

            return false;
        }

        private void FixedUpdate()
        {
            // Nothing to carry with no stairs, standings, cliffs or building floors at all.
            if (Steps.All.Count == 0 && Of.Count == 0 && Cliff.All.Count == 0 && Building.Floors.Count == 0)
                return;

            List<Character> everyone = Character.All;
            for (int i = 0; i < everyone.Count; i++)
                Step(everyone[i]);
        }

        private static void Step(Character who)
        {
            if (who == null || who.rb == null)
                return;

            if (who.Mounted)
            {
                who.standingHeight = 0f;
                return;
            }

            // A height they were told about within the last second still holds.
            if (who.toldHeight >= 0f && Time.time - who.toldAt < 1f)
            {
                Told(who);
                return;
            }

            Standing standing = Of.TryGetValue(who, out Standing seen) ? seen : null;

            // Already falling to another level: carried on, not settled again.
            if (standing != null && standing.dropping)
            {
                Dropped(who, standing);
                return;
            }

            if (standing == null || (standing.on == null && standing.steps == null))
            {
                // ours marks that this class set their height. It is undone once when they leave
                // their last floor, not on every step.
                if (standing != null && standing.ours)
                {
                    // They have let go of their floor.
                    standing.ours = false;
                    who.standingHeight = 0f;
                    Unface(who, standing);
                    Pass(who, standing, null);
                }

                Vector2 there = who.rb.position;
                Steps reached = null;
                foreach (Steps way in Steps.All)
                {
                    // Only ways that start from the ground, with no lower floor, are looked for
                    // here.
                    if (way == null || way.platform == null || way.lower != null)
                        continue;

                    if (way.ladder)
                    {
                        // Got on to when asked for at the bottom, not whenever they come within reach.
                        if (who is PlayerMovement || !Boarded(standing, way))
                            continue;
                        Vector2 off = there - way.bottom;
                        if (off.sqrMagnitude > BoardsNear)
                            continue;
                        if (Busy(way, false, who))
                            continue;
                        reached = way;
                        break;
                    }

                    // Stairs are got on to from the ground within their first Foot of length.
                    if (way.Over(there, out float levelAt, out float offIt) && levelAt < way.Foot)
                        reached = way;

                    if (reached != null)
                        break;
                }

                if (reached == null)
                {
                    Ground(who, standing, there);
                    return;
                }

                standing = Ensure(who);
                standing.steps = reached;
                standing.along = 0f;
                standing.climbs = 1;
            }

            Vector2 placed = who.rb.position;
            float height = 0f;
            // A ladder lets go of a character who has died or been knocked down.
            if (standing.steps != null && standing.steps.ladder)
            {
                if (!who.IsAlive || who.IsDown)
                {
                    LetGo(who, standing, standing.steps);
                    return;
                }
            }

            if (standing.steps != null && standing.steps.ladder)
            {
                Climb(who, standing, standing.steps, out height);
                placed = who.rb.position;
            }
            else if (standing.steps != null)
            {
                Steps way = standing.steps;
                way.Over(placed, out float levelAt, out float offIt);

                // Off either end of a flight of stairs is on the floor at that end.
                if (levelAt < -0.02f)
                {
                    // There is 0.02 of slack below the foot. With no lower floor, on stays null,
                    // and Ground takes them from the next step.
                    standing.steps = null;
                    standing.on = way.lower;
                    height = way.Low;
                }
                else if (levelAt > way.Length)
                {
                    // Past the top, the height is set below from the floor's own height.
                    standing.on = way.platform;
                    standing.steps = null;
                }
                else
                {
                    float half = way.width * 0.5f;
                    // Held to the stairs' width, and Hold cancels what pushes them off.
                    if (Mathf.Abs(offIt) > half)
                        Hold(who, way.At(levelAt, Mathf.Clamp(offIt, -half, half)));

                    height = way.HeightAt(levelAt);
                    bool down = Vector2.Dot(who.rb.linearVelocity, way.Way) < -0.01f;

                    var slopeRise = (way.High - way.Low) / Mathf.Max(0.1f, way.Length);
                    Vector2 going = new Vector2(way.Way.x, way.Way.y + slopeRise);
                    float goingAmount = going.magnitude;
                    if (who.Footing != null)
                        who.Footing.Underfoot(Mathf.Clamp(1f - (down ? 0.5f : 0.6f) / Mathf.Max(1f, goingAmount), 0.25f, 0.8f));
                }
            }

            if (standing.steps == null || !standing.steps.ladder)
                Unface(who, standing);

            if (standing.on != null)
            {
                Platform floor = standing.on;

                // Getting on to a way down from this floor, at its head.
                foreach (Steps way in floor.steps)
                {
                    if (way == null)
                        continue;
                    float levelAt = 0f;
                    if (way.ladder)
                    {
                        // Non-players are taken on only when asked, within 0.5 of the top or about
                        // 0.45 of the bottom (0.2 squared), and with the head free.
                        if (who is PlayerMovement || !Boarded(standing, way))
                            continue;
                        Vector2 off = placed - way.top;
                        if (off.sqrMagnitude > BoardsNear)
                        {
                            off = placed - way.bottom;
                            if (off.sqrMagnitude > BoardsFor)
                                continue;
                        }
                        if (Busy(way, true, who))
                            continue;
                    }
                    else if (!AtHead(who, way, placed, out levelAt) &&
                             (!Boarded(standing, way) || !AtHead(way, placed, ToldSlack, out levelAt)))
                        continue;
                    standing.steps = way;
                    standing.on = null;
                    standing.climbs = -1;
                    standing.along = way.ladder ? way.Length - 0.001f : levelAt;
                    height = way.HeightAt(standing.along);
                    // Past the head they are set back on it, on the centre line.
                    if (!way.ladder && Vector2.Dot(placed - way.bottom, way.Way) > way.Length)
                        who.rb.position = way.At(levelAt, 0f);
                    break;
                }

                // Getting on to a way up from this floor, at its foot.
                for (int i = 0; standing.on != null && i < floor.ups.Count; i++)
                {
                    Steps way = floor.ups[i];
                    if (way == null || way.platform == null)
                        continue;
                    float levelAt = 0f;
                    if (way.ladder)
                    {
                        if (who is PlayerMovement || !Boarded(standing, way))
                            continue;
                        Vector2 off = placed - way.bottom;
                        if (off.sqrMagnitude > BoardsNear)
                            continue;
                        if (Busy(way, false, who))
                            continue;
                    }
                    else if (!way.Over(placed, out levelAt, out _) || levelAt >= way.Foot)
                        continue;
                    standing.steps = way;
                    standing.on = null;
                    standing.climbs = 1;
                    standing.along = way.ladder ? 0f : levelAt;
                    height = way.HeightAt(standing.along);
                }

                if (standing.on != null)
                {
                    Vector2 kept = floor.Clamp(placed);
                    // They are put back only when more than 0.0001 outside the floor.
                    if ((kept - placed).sqrMagnitude > 1e-08f)
                        Hold(who, kept);
                    height = floor.height;
                }
            }

            who.standingHeight = height;
            standing.ours = true;
            // While on stairs, the colliders let through are those of the floor at the top.
            Pass(who, standing, standing.on != null ? standing.on : standing.steps != null ? standing.steps.platform : null);
        }

        /// <summary>
        /// A character told the height they are at: the floor or stairs at that height under them become
        /// where they stand.
        /// </summary>
        private static void Told(Character who)
        {
            float height = who.toldHeight;
            Vector2 at = who.rb.position;
            Of.TryGetValue(who, out Standing known);
            Platform said = null;
            Steps way = null;
            float along = 0f;
            if (height > 0.15f)
            {
                // A floor the character is on here already is the one they said about.
                if (known?.steps != null && known.steps.Over(at, out along, out _) && Mathf.Abs(known.steps.HeightAt(along) - height) < ToldSlack)
                    way = known.steps;
                else if (known?.on != null && Mathf.Abs(known.on.height - height) < ToldSlack && known.on.Contains(at, ToldSlack))
                    said = known.on;
                // Otherwise the first stairs, then the first floor, within ToldSlack (0.3) of the
                // told height and under them are taken.
                for (int i = 0; way == null && said == null && i < Steps.All.Count; i++)
                {
                    Steps candidate = Steps.All[i];
                    if (candidate != null && candidate.platform != null &&
                        candidate.Over(at, out along, out _) &&
                        Mathf.Abs(candidate.HeightAt(along) - height) < ToldSlack)
                        way = candidate;
                }

                for (int i = 0; way == null && said == null && i < Platform.All.Count; i++)
                {
                    Platform candidate = Platform.All[i];
                    if (candidate != null && Mathf.Abs(candidate.height - height) < ToldSlack && candidate.Contains(at, ToldSlack))
                        said = candidate;
                }
            }

            // Told onto the ground and not on a level: nothing more to do.
            if (known == null && said == null && way == null && height <= 0.001f)
            {
                who.standingHeight = 0f;
                return;
            }

            known ??= Ensure(who);
            known.dropping = false;
            // A change of way clears the direction, so OnRungs works it out again from height.
            if (known.steps != way)
                known.climbs = 0;
            known.on = said;
            known.steps = way;
            known.along = along;
            // ours holds only when they are above the ground.
            known.ours = height > 0.001f;
            who.standingHeight = height;
            if (way == null || !way.ladder)
                Unface(who, known);
            Pass(who, known, said != null ? said : way != null ? way.platform : null);
        }

        /// <summary>
        /// A character on no floor: either they walk off a ledge and start falling, or they stand at the
        /// height of the cliff or building floor under their feet.
        /// </summary>
        private static void Ground(Character who, Standing standing, Vector2 feet)
        {
            if (Cliff.All.Count > 0 && who.IsAlive && Cliff.LedgeDrop(feet, who.MoveInput, out Vector2 out_, out float drop))
            {
                if (standing == null)
                    standing = Ensure(who);
                standing.dropping = true;
                standing.landsOn = null;
                standing.landsHigh = 0f;
                standing.lands = out_;
                standing.fall = drop;
                standing.fellFrom = Mathf.Abs(drop);
                standing.falling = 0.5f;
                standing.ours = true;
                who.rb.position = out_;
                who.rb.linearVelocity = Vector2.zero;
                who.standingHeight = drop;
                return;
            }

            // The higher of the cliff and the building floor under their feet holds them.
            float were = Cliff.All.Count > 0 ? Cliff.HeightAt(feet) : 0f;
            if (Building.Floors.Count > 0)
                were = Mathf.Max(were, Building.FloorAt(feet));
            // With nothing raised under them, standingHeight is left as it was.
            if (were <= 0.001f)
                return;

            if (standing == null)
                standing = Ensure(who);
            standing.ours = true;
            who.standingHeight = were;
        }

        /// <summary>
        /// Carried down a fall: held still where it lands while the height runs out, then set on the
        /// floor it was falling to and hurt for the fall.
        /// </summary>
        private static void Dropped(Character who, Standing standing)
        {
            float delta = Time.fixedDeltaTime;
            // falling is a speed that grows by 12.74 every second, and each fixed step takes speed
            // × step off what is left. With a 0.02 s step and falling starting at 0.5, the first
            // step raises it to 0.7548 and takes about 0.015 off.
            standing.falling += 12.74f * delta;
            float left = Mathf.Abs(standing.fall) - standing.falling * delta;
            // The sign of fall is kept while its size runs down to zero. A fall of zero finishes
            // on the first step and does no harm.
            standing.fall = Mathf.Sign(standing.fall) * Mathf.Max(0f, left);

            who.rb.position = standing.lands;
            who.rb.linearVelocity = Vector2.zero;

            if (left > 0f)
            {
                who.standingHeight = standing.landsHigh + standing.fall;
                return;
            }

            standing.dropping = false;
            standing.on = standing.landsOn;
            standing.ours = standing.landsOn != null || standing.landsHigh > 0.001f;
            who.standingHeight = standing.landsHigh;

            if (who.IsAlive)
                Landed(who, standing.fellFrom);
        }

        /// <summary>
        /// Letting go of a ladder drops to the floor at its foot, just past the foot of it.
        /// </summary>
        private static void LetGo(Character who, Standing standing, Steps way)
        {
            float level = way.Low;
            Unface(who, standing);
            standing.steps = null;
            standing.on = null;
            standing.climbs = 0;
            standing.dropping = true;
            standing.landsOn = way.lower;
            standing.landsHigh = level;
            // They land 0.3 before the foot, inside the lower floor when there is one.
            standing.lands = way.lower != null ? way.lower.Clamp(way.At(-0.3f, 0f)) : way.At(-0.3f, 0f);
            // Never negative; from at or below the foot they land on the next step with no damage.
            standing.fall = Mathf.Max(0f, who.standingHeight - level);
            standing.fellFrom = standing.fall;
            standing.falling = 0f;
            standing.ours = true;
            who.rb.position = standing.lands;
            who.rb.linearVelocity = Vector2.zero;
            Pass(who, standing, way.lower);
        }

        /// <summary>
        /// Landing from too high hurts, and from higher still knocks the character over.
        /// </summary>
        public static void Landed(Character who, float height)
        {
            if (who == null || height <= SafeFall)
                return;

            float fell = height - SafeFall;
            Damagable damagable = who.GetComponentInChildren<Damagable>();
            if (damagable != null)
                damagable.Damage(Mathf.Pow(fell, 1.4f) * FallHurts, Vector2.down, DamageType.True, fell * 30f);
            // A long drop knocks them over, further the longer it was.
            if (height > 2.6f)
            {
                FallOver fallOver = who.GetComponentInChildren<FallOver>();
                if (fallOver != null)
                    fallOver.Fall(who.FacingVector, 0.6f + fell * 0.25f, -1f);
            }

            if (who.Footing != null)
                who.Footing.Underfoot(0.9f);
        }

        /// <summary>
        /// Sets which floor this character's colliders are let through - their own one, once they are
        /// on one.
        /// </summary>
        private static void Pass(Character who, Standing standing, Platform floor)
        {
            // Colliders over a floor are let through only while standing on that floor itself, not
            // while on its stairs.
            Under(who, standing, standing.on != null && standing.on == floor ? floor : null);
            if (standing.passes == floor)
                return;
            who.GetComponents(Body);
            // The first pass restores collisions with the old floor and the second ignores the new
            // one. When the two are the same, it has already returned above. Body holds only
            // colliders on the character's own object, and triggers are left out.
            for (int s = 0; s < 2; s++)
            {
                Platform p = s == 0 ? standing.passes : floor;
                if (p == null)
                    continue;
                foreach (Collider2D block in p.blocks)
                {
                    if (block == null)
                        continue;
                    foreach (Collider2D body in Body)
                        if (body != null && !body.isTrigger)
                            Physics2D.IgnoreCollision(body, block, s == 1);
                }
            }

            standing.passes = floor;
        }

        /// <summary>
        /// Lets the character's colliders through the smaller colliders lying within the floor they are
        /// standing on, so they can walk over them on that floor.
        /// </summary>
        private static void Under(Character who, Standing standing, Platform floor)
        {
            // A floor without an area of its own, or one that claims the ground, has nothing over it to let through.
            if (floor != null)
            {
                if (!floor.HasArea || floor.claimsGround)
                    floor = null;
            }

            // Worked out again only once a second for the same floor.
            if (floor == standing.underOf && (floor == null || Time.time < standing.underAt))
                return;

            // Body is shared by every character, so it is filled for this one before Overlook
            // restores the old set.
            who.GetComponents(Body);

            // The old set is closed and cleared before a new one is gathered, so nothing stays
            // ignored after they leave the floor. The same floor is gathered again only once
            // underAt has passed; a change of floor redoes it at once.
            Overlook(standing, false);
            standing.underOf = floor;
            standing.underAt = Time.time + 1f;
            if (floor == null)
                return;
            Rect area = floor.Bounds;
            ContactFilter2D filter;
            filter = default;
            filter.NoFilter();
            Beneath.Clear();
            // NoFilter takes every layer and triggers too; triggers are dropped below.
            Physics2D.OverlapArea(area.min, area.max, filter, Beneath);
            foreach (Collider2D above in Beneath)
            {
                if (above == null || above.isTrigger || floor.blocks.Contains(above))
                    continue;
                Bounds bounds = above.bounds;
                // Only colliders centred inside the floor's rectangle count, even where they reach
                // outside it.
                if (!area.Contains(bounds.center))
                    continue;
                // Anything as wide or as tall as the floor itself is left solid.
                if (bounds.size.x >= area.width || bounds.size.y >= area.height)
                    continue;
                // Characters, gates, locks and stairs are never let through.
                if (((Component) above).GetComponentInParent<Character>() != null ||
                    ((Component) above).GetComponentInParent<SwingingGate>() != null ||
                    ((Component) above).GetComponentInParent<Lock>() != null ||
                    ((Component) above).GetComponentInParent<Steps>() != null)
                    continue;
                standing.under.Add(above);
            }

            Overlook(standing, true);
        }

        /// <summary>
        /// Either lets the character's colliders through the colliders over their floor or closes them again.
        /// </summary>
        private static void Overlook(Standing standing, bool pass)
        {
            foreach (Collider2D block in standing.under)
            {
                if (block == null)
                    continue;
                foreach (Collider2D body in Body)
                    if (body != null && !body.isTrigger)
                        Physics2D.IgnoreCollision(body, block, pass);
            }

            if (!pass)
                standing.under.Clear();
        }

        /// <summary>
        /// Lets everyone standing on a floor through its colliders again, for when those have changed.
        /// </summary>
        public static void Repass (Platform floor)
        {
            if (floor == null || Of.Count == 0)
                return;
            foreach (Standing standing in Of.Values)
            {
                if (standing.passes != floor || standing.who == null)
                    continue;
                // Clearing passes keeps Pass from returning early, so the floor's current blocks
                // are ignored again.
                standing.passes = null;
                Pass(standing.who, standing, floor);
            }
        }

        private static void Unface(Character who, Standing standing)
        {
            if (!standing.faced)
                return;
            standing.faced = false;
            who.Rungs = 0f;
            who.ClearFacingOverride();
        }

        /// <summary>
        /// Which way along the rungs the character means to be going - 1 up, -1 down, 0 when they don't mean either.
        /// </summary>
        private static float Pushing(Character who, Steps way)
        {
            Vector2 move = who.MoveInput;
            float got = move.magnitude;
            if (got < 0.1f)
                return 0f;
            float along = Vector2.Dot(move / got, way.Way);
            // Needs a push of at least 0.1, with at least 0.35 of its direction along the way.
            return along > 0.35f ? 1f : along < -0.35f ? -1f : 0f;
        }

        public static void Mount(Character who, Steps way, bool fromHead)
        {
            if (who == null || way == null || who.rb == null)
                return;

            Standing standing = Ensure(who);
            standing.on = null;
            standing.steps = way;
            standing.dropping = false;
            standing.along = fromHead ? way.Length - 0.001f : 0f;
            standing.climbs = fromHead ? -1 : 1;
            standing.ours = true;
            // The body goes to the foot from either end; from the head, only the height starts at
            // the top.
            who.rb.position = way.At(0f, 0f);
            who.rb.linearVelocity = Vector2.zero;
            who.standingHeight = way.HeightAt(standing.along);
        }

        private static bool AtHead(Character who, Steps way, Vector2 here, out float along)
        {
            Vector2 from = here - way.bottom;
            Vector2 upward = way.Way;
            along = Vector2.Dot(from, upward);
            // Sideways offset from the centre line, from the 2D cross product.
            float off = Mathf.Abs(upward.x * from.y - upward.y * from.x);
            if (off > way.width * 0.5f || along < way.Length - way.Foot)
                return false;
            if (along <= way.Length)
                return true;
            // A little past the head still counts, but only while they are pushing down the way.
            Vector2 wish = who.MoveInput;
            float moved = wish.magnitude;
            // Up to BoardsNear (0.25) past the head counts if pushing at least 0.35 down the way.
            // along is then pulled back to just inside.
            if (along > way.Length + BoardsNear || moved < 0.1f || Vector2.Dot(wish / moved, -upward) < 0.35f)
                return false;

            along = way.Length - 0.01f;
            return true;
        }

        private static bool AtHead(Steps way, Vector2 here, float past, out float along)
        {
            Vector2 from = here - way.bottom;
            Vector2 upward = way.Way;
            along = Vector2.Dot(from, upward);
            float off = Mathf.Abs(upward.x * from.y - upward.y * from.x);
            if (off > way.width * 0.5f || along < way.Length - way.Foot || along > way.Length + past)
                return false;
            along = Mathf.Min(along, way.Length - 0.01f);
            return true;
        }

        /// <summary>
        /// Carries a character along a ladder by the direction they push, and off it on to the floor at
        /// either end. Returns whether they are still on it.
        /// </summary>
        private static bool Climb(Character who, Standing standing, Steps way, out float height)
        {
            float length = Mathf.Max(0.01f, way.Length);
            float top = way.High, bottom = way.Low;
            float input = Pushing(who, way);
            // The player is told by the stick they are pushing up or down.
            if (who is PlayerMovement && Mathf.Abs(who.MoveInput.y) > 0.35f)
                input = Mathf.Sign(who.MoveInput.y);
            float still = input > 0f ? ClimbsUp : input < 0f ? -ClimbsDown : 0f;
            if (who.IsSprinting)
                still *= HurriedClimb;
            // Slower over the top.
            if (way.HeightAt(standing.along) > top - 0.4f)
                still *= OverTheTop;
            // still is a height per second, turned here into distance along the ladder. A ladder 3
            // long rising from 0 to 2 goes 0.7 × 3 / 2 = 1.05 along per second going up.
            standing.along += still * Time.fixedDeltaTime * length / Mathf.Max(0.1f, top - bottom);
            height = way.HeightAt(standing.along);

            if (standing.along >= length)
            {
                // They step 0.08 past the head on to its floor. cameOff keeps them from being
                // taken straight back on to this ladder for Settles seconds.
                who.rb.position = way.At(length + 0.08f, 0f);
                standing.on = way.platform;
                standing.steps = null;
                standing.cameOff = way;
                standing.cameOffAt = Time.time;
                height = top;
                return false;
            }

            // Leaving by the bottom needs them at the foot, not pushing up and pushing some way.
            // Standing still at the foot keeps them on.
            if (standing.along <= 0f && input <= 0f && who.MoveInput.sqrMagnitude > 0.01f)
            {
                // Off the bottom on to the floor at its foot.
                who.rb.position = way.At(-0.06f, 0f);
                standing.steps = null;
                standing.on = way.lower;
                standing.cameOff = way;
                standing.cameOffAt = Time.time;
                height = bottom;
                return false;
            }

            standing.along = Mathf.Max(0f, standing.along);

            // On a ladder the body is held at its foot with no velocity, and only standingHeight
            // carries them up it.
            who.rb.position = way.At(0f, 0f);
            who.rb.linearVelocity = Vector2.zero;

            // The inventory is looked up once, and a missing one is remembered too.
            if (!standing.looked)
            {
                standing.looked = true;
                standing.carries = who.GetComponent<CharacterInventory>();
            }

            if (standing.carries != null)
            {
                // A ladder is for people, not for what they carry - put it away.
                if (standing.carries.CurrentWeaponHeld != null && standing.carries.CurrentWeaponHeld.Weapon != null)
                    standing.carries.CurrentWeaponHeld.Weapon.Sheathe();
                if (standing.carries.OffHandHeld != null && standing.carries.OffHandHeld.Weapon != null)
                    standing.carries.OffHandHeld.Weapon.Sheathe();
            }

            who.SetFacingOverride(way.Way);
            // Rung spacing: a ladder 3 high gets round(3 × 32 / 6) = 16 rungs, 0.1875 apart.
            // However short the ladder, it counts as at least 2 rungs.
            who.Rungs = (top - bottom) / Mathf.Max(2f, Mathf.Round((top - bottom) * 32f / 6f));
            who.LadderTop = top;
            standing.faced = true;
            return true;
        }

        /// <summary>
        /// Puts the character where the way wants them and kills the velocity driving them back out
        /// the way they were moved in from.
        /// </summary>
        private static void Hold(Character who, Vector2 at)
        {
            Vector2 was = who.rb.position;
            who.rb.position = at;

            Vector2 correction = at - was;
            if (correction.sqrMagnitude < 1e-08f)
                return;

            correction.Normalize();
            // What is driving the character against the correction is taken off them; movement along it is left alone.
            float inward = -Vector2.Dot(who.rb.linearVelocity, correction);
            if (inward > 0f)
                who.rb.linearVelocity = who.rb.linearVelocity + correction * inward;
        }

        private void LateUpdate()
        {
            using var _time = BuildTimes.Time("Levels");
            List<Character> everyone = Character.All;
            HeightPassing.Tick();
            for (int i = 0; i < everyone.Count; i++)
            {
                Character who = everyone[i];
                if (who == null)
                    continue;

                float carry = who.standingHeight + who.hop;
                // A non-finite height becomes 0, so the lift never takes one.
                if (!float.IsFinite(carry))
                    carry = 0f;
                Of.TryGetValue(who, out Standing known);
                // Characters never lifted and at zero height get no "Raised" object.
                if ((known == null || known.lift == null) && carry <= 0.001f)
                    continue;

                if (known == null)
                    known = Ensure(who);

                Transform parent = who.transform;
                if (known.on != null && CutUnder(known.on, who.transform.position))
                    Unseen.Hide(who);
                if (known.lift == null)
                {
                    GameObject go = new GameObject("Raised");
                    known.lift = go.transform;
                    known.lift.SetParent(parent, false);
                }

                // Every child but the lift is moved under it, so all that is drawn rises with it.
                // This runs each frame, so children added later are moved too.
                if (parent.childCount > 1)
                {
                    for (int c = parent.childCount - 1; c >= 0; c--)
                    {
                        Transform child = parent.GetChild(c);
                        if (child != known.lift)
                            child.SetParent(known.lift, false);
                    }
                }

                if (!Mathf.Approximately(known.lift.localPosition.y, carry))
                    known.lift.localPosition = new Vector3(0f, carry, 0f);
            }

            if (Time.time < _nextSweep)
                return;

            _nextSweep = Time.time + 5f;
            Gone.Clear();
            foreach (KeyValuePair<Character, Standing> standing in Of)
            {
                // Unity's == treats a destroyed character as null, so its entry is found here
                // though the key is still held.
                if (standing.Key == null)
                    Gone.Add(standing.Key);
            }

            // Removed after the loop, since a dictionary cannot change while being enumerated.
            foreach (Character gone in Gone)
                Of.Remove(gone);
            Gone.Clear();
            foreach (Character gone in Choices.Keys)
                if (gone == null)
                    Gone.Add(gone);
            foreach (Character gone in Gone)
                Choices.Remove(gone);
            // The cache is dropped whole past 64 floors.
            if (WallOf.Count > 64)
                WallOf.Clear();
        }

        /// <summary>
        /// Whether the castle wall the floor belongs to is shown cut away at that point. A floor with no
        /// wall is never cut.
        /// </summary>
        private static bool CutUnder(Platform floor, Vector2 at)
        {
            if (Application.isBatchMode)
                return false;
            // A floor with no wall is cached as null too, so the lookup is not repeated.
            if (!WallOf.TryGetValue(floor, out CastleWall wall))
                WallOf[floor] = wall = floor.GetComponentInParent<CastleWall>();
            return wall != null && wall.PieceShown(wall.PieceAt(at)) < 0.5f;
        }

        /// <summary>
        /// Sets the direction to move towards, when the floors between the character and the place
        /// they ask to be - the player's goal, or a character's target - mean that it is not one
        /// straight line along the ground.
        /// </summary>
        public static bool Route(Character who, ref Vector2 goal, Character chased, out Vector2 straight)
        {
            straight = Vector2.zero;
            if (Platform.All.Count == 0 || who == null)
                return false;

            Of.TryGetValue(who, out Standing known);
            Platform on = known != null ? known.on : null;
            Steps up = known != null ? known.steps : null;
            Platform to = chased != null ? Bound(chased) : Platform.At(goal);

            Vector2 here = who.transform.position;
            if (up != null)
            {
                Hops(to);
                // Off whichever end is fewer hops from where they want to be.
                Vector2 exit = Hop(up.platform) < Hop(up.lower) ? up.top + up.Way * ToldSlack : up.bottom - up.Way * ToldSlack;
                straight = (exit - here).normalized;
                return true;
            }

            if (on == to)
            {
                if (on == null)
                    return false;

                straight = Across(known, on, here, goal);
                return true;
            }

            Steps way = Choose(who, on, to, here, goal, out bool upward);
            // With no way found, a character on a floor gets a zero direction and stops. On the
            // ground they walk to the goal as it is.
            if (way == null)
                return on != null;

            Vector2 foot = upward ? way.bottom : way.top;
            Vector2 towards = upward ? way.Way : -way.Way;

            if (on != null)
            {
                // Along the floor the character is on to the way, then on to it.
                if ((foot - here).sqrMagnitude < 0.04f)
                {
                    Board(who, way);
                    // Going up boards at the foot, going down at the head, and that is the end
                    // checked.
                    straight = way.ladder && Busy(way, !upward, who) ? Vector2.zero : towards;
                }
                else
                    straight = Across(known, on, here, foot);
                return true;
            }

            // From the ground: on to the way once there.
            if ((foot - here).sqrMagnitude < (way.ladder ? BoardsNear : 0.09f))
            {
                Board(who, way);
                if (way.ladder && Busy(way, !upward, who))
                {
                    straight = Vector2.zero;
                    return true;
                }
                // They aim 0.08 past the foot, on to the way. When already that close, they take
                // the way's own direction.
                Vector2 over = foot + towards * 0.08f - here;
                straight = over.sqrMagnitude > 0.0025f ? over.normalized : towards;
                return true;
            }

            // Walked there along the ground.
            goal = foot;
            return false;
        }

        /// <summary>
        /// The floor a character counts as on - their floor when there is one, or the floor their stairs
        /// or ladder belongs to.
        /// </summary>
        private static Platform Bound(Character who)
        {
            if (who == null || !Of.TryGetValue(who, out Standing standing))
                return null;
            if (standing.on != null || standing.steps == null)
                return standing.on;

            Steps way = standing.steps;
            if (!way.ladder)
                return way.platform;
            // On a ladder, going down or stopped below its midpoint counts as on its upper floor;
            // otherwise it counts as the lower one.
            return standing.climbs < 0 || (standing.climbs == 0 && who.standingHeight < (way.Low + way.High) * 0.5f)
                ? way.platform
                : way.lower;
        }

        /// <summary>
        /// The direction to head for a point on the character's own floor - along the walkable route
        /// there when one is found, in a straight line otherwise.
        /// </summary>
        private static Vector2 Across(Standing standing, Platform floor, Vector2 here, Vector2 to)
        {
            // Outside play mode, or with no standing, the direction is the straight one within the
            // floor.
            if (standing == null || !Application.isPlaying)
                return floor.Toward(here, to);
            standing.route.Floor = Core.NavGrid.LayerOf(floor);
            Vector2 along = standing.route.Direction(here, to);
            return standing.route.HasRoute ? along : floor.Toward(here, to);
        }

        /// <summary>
        /// The way a hop between two floors goes, decided once per character per pair of floors, for a
        /// while - so they do not change their mind every few frames.
        /// </summary>
        private static Steps Choose(Character who, Platform from, Platform to, Vector2 here, Vector2 goal, out bool upward)
        {
            // A choice is reused only for the same pair of floors, within 1.5 s, while its way is
            // still active. A null choice is never reused, so it is worked out again on each call.
            if (Choices.TryGetValue(who, out Chosen chosen) && chosen.from == from && chosen.to == to &&
                Time.time < chosen.until && chosen.way != null && chosen.way.isActiveAndEnabled)
            {
                upward = chosen.upward;
                return chosen.way;
            }

            Steps route = Next(from, to, here, goal, out upward);
            // The whole cache is dropped past 256 characters.
            if (Choices.Count > 256)
                Choices.Clear();
            Choices[who] = new Chosen {way = route, upward = upward, from = from, to = to, until = Time.time + 1.5f};
            return route;
        }

        /// <summary>How far walking it is to a point, along the walkable laid out, or -1 when that is not known.</summary>
        private static float Walked(Core.NavGrid.Reach reach, Vector2 to)
        {
            if (reach == null)
                return -1f;
            if (reach.To(to, out float metres))
                return metres;
            // The cell of the point itself is blocked, so it is counted from an open cell near enough to it.
            if (Core.NavGrid.Place(to, 0.6f, out Vector2 near) && reach.To(near, out float rounded))
                return rounded + Vector2.Distance(near, to);
            return -1f;
        }

        private static int Hop(Platform floor)
        {
            return floor == null ? _groundHops : Hopped.TryGetValue(floor, out int metres) ? metres : int.MaxValue;
        }

        /// <summary>
        /// This is a breadth-first count of hops from the target floor across every active way. The
        /// ground cannot be a key in Hopped, so its count is kept in _groundHops. Floors that are
        /// never reached read as int.MaxValue.
        /// </summary>
        private static void Hops(Platform to)
        {
            Hopped.Clear();
            Hopping.Clear();
            _groundHops = to == null ? 0 : int.MaxValue;
            if (to != null)
                Hopped[to] = 0;
            // Queue takes null, so the ground can be where the count starts.
            Hopping.Enqueue(to);
            while (Hopping.Count > 0)
            {
                Platform floor = Hopping.Dequeue();
                // Every floor taken off the queue already has a count, so adding 1 never
                // overflows.
                int metres = Hop(floor) + 1;
                foreach (Steps way in Steps.All)
                {
                    if (way == null || way.platform == null || !way.isActiveAndEnabled)
                        continue;
                    if (way.platform != floor && way.lower != floor)
                        continue;
                    Platform other = way.platform == floor ? way.lower : way.platform;
                    // Only a smaller count replaces one already there. With every hop counting 1,
                    // the first count a floor gets is its least.
                    if (Hop(other) <= metres)
                        continue;
                    if (other == null) _groundHops = metres;
                    else Hopped[other] = metres;
                    Hopping.Enqueue(other);
                }
            }
        }

        private static Steps Next(Platform from, Platform to, Vector2 here, Vector2 goal, out bool upward)
        {
            upward = false;
            Hops(to);
            int left = Hop(from);
            // No way links this floor to the target.
            if (left == int.MaxValue)
                return null;

            Steps route = null;
            float best = float.MaxValue;
            Ways.Clear();
            foreach (Steps way in Steps.All)
            {
                if (way == null || way.platform == null || !way.isActiveAndEnabled)
                    continue;
                bool up = way.lower == from;
                bool down = way.platform == from;
                if (!up && !down)
                    continue;

                Platform other = up ? way.platform : way.lower;
                // Only ways leading to a floor strictly fewer hops from the target are kept.
                if (Hop(other) >= left)
                    continue;

                Vector2 foot = up ? way.bottom : way.top;
                Vector2 head = up ? way.top : way.bottom;
                Ways.Add((way, up, other, foot, head));
            }

            // Several ways out of this floor are scored by how long each one takes, walking there and
            // climbing the rest. The walkable is only laid out when there is more than one to compare,
            // over an area reaching the farthest of them.
            Core.NavGrid.Reach reach = null;
            if (Ways.Count > 1 && Application.isPlaying)
            {
                float far = 0f;
                foreach (var way in Ways)
                    far = Mathf.Max(far, Vector2.Distance(here, way.foot));
                // The radius is 1.4 times the farthest foot plus 3, at most WalkLooked. Feet up to
                // 10 away give 17.
                float radius = Mathf.Min(WalkLooked, far * 1.4f + 3f);
                reach = from != null
                    ? Core.NavGrid.Spread(here, radius, Core.NavGrid.LayerOf(from))
                    : Core.NavGrid.Spread(here, radius, false);
            }

            foreach (var candidate in Ways)
            {
                Steps way = candidate.way;
                Vector2 foot = candidate.foot;
                // Walking there, or a penalised straight line where the walk cannot be measured.
                float stretch = Vector2.Distance(here, foot);
                float walked = Walked(reach, foot);
                // Stairs walked 5 to, 3 long, with their head 2 from the goal score 10. A ladder
                // walked 2 to and 3 long scores 14 before its head distance. When the walkable was
                // laid out but the foot is not on it, straight distance × 1.5 + 10 stands in.
                float score = (walked >= 0f ? walked : reach != null ? stretch * 1.5f + 10f : stretch) +
                              way.Length * (way.ladder ? 4f : 1f) +
                              (candidate.onto == to ? Vector2.Distance(candidate.head, goal) : 0f);
                // On equal scores the first way kept stays.
                if (score >= best)
                    continue;
                best = score;
                route = way;
                upward = candidate.upward;
            }

            return route;
        }

    }
}

using System;
using System.Collections.Generic;
using Core;
using UnityEngine;

namespace Player
{
    /// <summary>A band of fighting men that fight together.</summary>
    public sealed class NpcBand
    {
        /// <summary>Every band that is out there: a shared list so a band can read what the bands
        /// of its own side have seen.</summary>
        public static readonly List<NpcBand> All = new List<NpcBand>();

        /// <summary><i>false</i> turns off the measured fighting of a band in line, so the line
        /// marches on its enemy instead.</summary>
        public static bool LineFighting = true;

        public enum Order { Hold, Advance, Engage, Shoot, Rout }
        public enum Shape { Line, Loose, Mob, Skirmish }

        public readonly string Name;
        public readonly Shape Formation;

        public const float ContactRange = 3.5f;
        public const float ShootRange = 20f;
        private const float EngageRange = 7f;
        private const float Pace = 1.1f;
        private const float LeaderGap = 3f;
        public const float Measure = 1.7f;                               // how far apart the two lines stand while the line surges
        public const float Lull = 2.5f;                                  // how far apart the two lines stand in a lull
        public const float GivenGround = 4f;                             // how far apart the two lines stand while the line gives ground
        private const float PoleUp = 0.45f;                              // how far forward pikes in the rear ranks stand

        public NpcBrain Leader { get; private set; }
        public Vector2 Anchor { get; private set; }          // the middle of the band where it is kept
        public Vector2 Facing { get; private set; }         // the way it is going
        public Vector2? Goal { get; set; }                 // where it is trying to get to, if it has somewhere to be
        /// <summary>A band that does not rout however low its morale falls.</summary>
        public bool Unbreakable { get; set; }
        public readonly List<NpcBrain> Members = new List<NpcBrain>();

        /// <summary>The order the leader has given.</summary>
        public Order Given { get; private set; } = Order.Advance;
        private float _gap = 2.5f;                                  // the distance from the front of the band to where the enemy is kept

        /// <summary>The front rank is pressing the enemy.</summary>
        public bool Surging { get; private set; }
        /// <summary>The front rank is giving ground.</summary>
        public bool Giving { get; private set; }

        /// <summary>The time the line began to give ground.</summary>
        private float _givingSince;

        /// <summary>The time the line began to surge.</summary>
        private float _surgingSince;

        /// <summary>How long after first engaging the band counts as opening the fight.</summary>
        private const float OpeningFor = 12f;
        private float _engagedAt = float.NegativeInfinity;

        /// <summary>A band in line fights as a line rather than man by man.</summary>
        public bool Fights => LineFighting && Formation == Shape.Line;
        public bool Opening => Time.time - _engagedAt < OpeningFor;

        /// <summary>A line with pikes in its rear ranks.</summary>
        public bool HasPoles { get; private set; }

        /// <summary>How many of the band have fallen near a place, recently.</summary>
        public int FallsNear(Vector2 at, float within, float since)
        {
            var n = 0;
            for (var i = _falls.Count - 1; i >= 0; i--)
            {
                if (Time.time - _falls[i].Time > FallKept) { _falls.RemoveAt(i); continue; }
                if (Time.time - _falls[i].Time > since) continue;
                if ((_falls[i].At - at).sqrMagnitude > within * within) continue;
                n++;
            }
            return n;
        }

        /// <summary>How many men the band started with.</summary>
        private readonly int _strength;

        private readonly bool _shooters;                             // the band is all bowmen
        /// <summary>The speed the band marches at.</summary>
        public float MarchPace { get; set; } = 1.1f;

        /// <summary>How many files the band is drawn up in.</summary>
        public int Files { get; private set; } = 1;

        /// <summary>Where in each rank the men stand: ranks from the front, slots from the left.</summary>
        private Dictionary<NpcBrain, Vector2Int> _cell = new Dictionary<NpcBrain, Vector2Int>();
        private bool _settled;                                       // the men are in their places, so a loss is closed up rather than reranked
        private const float Straggle = 1.6f;                         // how far a man may be off his slot and still be holding the line
        /// <summary>The order before the one given, which a man does until he has heard the new one.</summary>
        private NpcBand.Order _was;
        private float _nextThink;
        private const float ThinkEvery = 0.3f;
        private const float BowsBehind = 3f;                         // how far back of the line bowmen stand
        private const float DressFor = 4f;                           // how long a rank is given to dress itself before it moves
        private float _dressingSince = -1f;
        private const float CalledFor = 2f;                          // how long an enemy called out is still known

        private readonly NavPath _route = new NavPath();
        private readonly List<Character> _seen = new List<Character>();

        /// <summary>An enemy called out by somebody else: the band knows of him for a while.</summary>
        public void Sighted(Character enemy)
        {
            if (enemy == null) return;
            var first = !_called.ContainsKey(enemy);
            _called[enemy] = Time.time;
            if (first) _nextThink = 0;
        }

        private readonly Dictionary<Character, float> _called = new Dictionary<Character, float>();
        private readonly List<Character> _calledGone = new List<Character>();

        /// <summary>The distance between the lines in a lull, given by the reach of the pikes in the
        /// rear ranks.</summary>
        private float _lull = Lull;

        private readonly List<NpcBrain> _order = new List<NpcBrain>(), _rank = new List<NpcBrain>();

        /// <summary>The drill of the band: the mean over its men of their skill and discipline.</summary>
        private float _drill = 0f;

        private float _orderAt = float.NegativeInfinity;
        private readonly List<Character> _targets = new List<Character>();
        private readonly HashSet<Character> _targeted = new HashSet<Character>();
        private Vector2? _front;                                  // where the enemy's front is
        private float _frontSeenAt = float.NegativeInfinity;      // the last time anybody was seen ahead of the line
        private const float FrontKept = 10f;                      // how long the front is kept after nobody is seen ahead
        private readonly List<float> _ahead = new List<float>();
        private float _nextCloseUp;
        private const float CloseUpEvery = 6f;
        private Vector2? _leaderAt;
        private const float OnLeaderSlack = 0.8f;

        public NpcBand(string name, Shape formation, IEnumerable<NpcBrain> members, Vector2 facing)
        {
            Name = name;
            Formation = formation;
            // A facing of near zero length cannot be normalised, so the band faces down.
            Facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector2.down;
            var sum = Vector2.zero;
            foreach (var m in members)
            {
                if (m == null) continue;
                Members.Add(m);
                m.Band = this;
                sum += (Vector2)m.transform.position;
            }
            // Kept at 1 or more, because Steady divides by it.
            _strength = Mathf.Max(1, Members.Count);
            float drill = 0f;
            // A negative skill counts as 0.5. Drill weighs skill 0.6 and discipline 0.4.
            foreach (var m in Members) drill += Mathf.Clamp01(m.skill >= 0f ? m.skill : 0.5f) * 0.6f + Mathf.Clamp01(m.discipline) * 0.4f;
            _drill = Members.Count > 0 ? drill / Members.Count : 0.5f;
            // An empty band does not count as bowmen.
            _shooters = Members.Count > 0 && Members.TrueForAll(m => m.ArmedToShoot);
            Anchor = Members.Count > 0 ? sum / Members.Count : Vector2.zero;
            Given = _was = _shooters ? Order.Shoot : Order.Hold;
            ChooseLeader();
            Rank();
            All.Add(this);
        }

        /// <summary>Take the band out of everyone — it has broken up.</summary>
        public void Disband()
        {
            // A man whose Band already points to another band keeps it.
            foreach (var m in Members)
                if (m != null && m.Band == this) m.Band = null;
            Members.Clear();
            All.Remove(this);
        }

        /// <summary>Break every band up.</summary>
        public static void DisbandAll()
        {
            Shares.Clear();
            for (var i = All.Count; i-- > 0;) All[i].Disband();
        }

        /// <summary>Clears the statics so a run does not carry bands over to the next one.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            All.Clear();
            Shares.Clear();
            _tickedFrame = -1;
        }

        private static int _tickedFrame = -1;

        /// <summary>Advance everything. Once a frame, wherever it is asked from.</summary>
        public static void TickAll()
        {
            // Several callers may ask in the same frame; only the first one ticks.
            if (_tickedFrame == Time.frameCount) return;
            _tickedFrame = Time.frameCount;
            // Backward, because a band left with no men removes itself from All during its own
            // Tick.
            for (var i = All.Count; i-- > 0;) All[i].Tick();
        }

        private void Tick()
        {
            // Backward, because members are removed as they are found. Vacate is handed the entry
            // even when it is null and returns on null.
            for (var i = Members.Count; i-- > 0;)
            {
                var m = Members[i];
                if (m == null || !m.IsAlive || m.Band != this)
                {
                    Members.RemoveAt(i);
                    // A fall is recorded only where a position can still be read; the entry is
                    // removed either way.
                    if (m != null) _falls.Add(((Vector2)m.transform.position, Time.time));
                    Vacate(m);
                }
            }
            if (Members.Count == 0) { All.Remove(this); return; }
            // Members move every frame, but the band thinks only every 0.3 s, or at once after
            // Sighted sets _nextThink to 0.
            if (Time.time >= _nextThink) { _nextThink = Time.time + ThinkEvery; Think(); }

            if (Given == Order.Advance && Goal.HasValue) March(Goal.Value, MarchPace);
            // Bowmen walk to their place behind the line only while no known enemy is within 16;
            // after that they stay and shoot.
            if (Given == Order.Shoot && Goal.HasValue && NearestKnown(Anchor, 16f) == null) March(BehindLine(Goal.Value), MarchPace);
            if (Given == Order.Engage && _seen.Count > 0)
            {
                // A band not fighting as a line closes on the enemy's middle at 0.66, halting once
                // within its half-depth plus 1.5.
                if (Fights) ToMeasure();
                else if (Vector2.Distance(Anchor, EnemyMiddle) > HalfDepth + 1.5f) March(EnemyMiddle, 0.66f);
            }
        }

        /// <summary>Where a band of bowmen stops in order to shoot: a short way behind the nearest
        /// line of its own side; and wherever the goal is when there is no such line.</summary>
        private Vector2 BehindLine(Vector2 goal)
        {
            var me = AnyMember;
            NpcBand nearest = null;
            var best = float.MaxValue;
            foreach (var b in All)
            {
                if (b == this || b.Formation != Shape.Line) continue;
                var m = b.AnyMember;
                if (me == null || m == null || !Factions.AreAllies(me, m)) continue;
                var d = (b.Anchor - Anchor).sqrMagnitude;
                if (d < best) { best = d; nearest = b; }
            }
            return nearest != null ? nearest.Anchor - nearest.Facing * (nearest.HalfDepth + BowsBehind) : goal;
        }

        private float HalfDepth => Ranks * Depth * 0.5f;

        private void March(Vector2 goal, float pace)
        {
            // While the line is dressing on itself it stays where it stopped.
            if ((goal - Anchor).sqrMagnitude < 1f || Dressing()) { return; }
            var dir = _route.Direction(Anchor, goal);
            if (dir.sqrMagnitude < 0.0001f) return;              // its way there is closed: stay until it opens
            Anchor += dir * pace * Time.deltaTime;
            Facing = Vector2.Lerp(Facing, dir, Time.deltaTime * 2f).normalized;
        }

        /// <summary>True while a rank is dressing on itself: it has stopped to let the men who have
        /// come loose of it get back, for a while at most.</summary>
        private bool Dressing()
        {
            if (!Straggling()) { _dressingSince = -1f; return false; }
            if (_dressingSince < 0f) _dressingSince = Time.time;
            // The halt lasts DressFor seconds at most. _dressingSince is not reset until nobody
            // straggles, so a lasting straggle costs one 4-second halt and the band then marches
            // on.
            return Time.time - _dressingSince < DressFor;
        }

        private bool Straggling()
        {
            var off = 0;
            var foot = 0;
            foreach (var m in Members)
            {
                if (m.Target != null) continue;                  // meeting something is its own reason
                foot++;
                if ((Slot(m) - (Vector2)m.transform.position).sqrMagnitude > Straggle * Straggle) off++;
            }
            // Straggling when over a third of the men not meeting anybody are more than 1.6 off
            // their slots. With 9 such men, 4 off counts and 3 off does not.
            return foot > 0 && off * 3 > foot;
        }

        private void Think()
        {
            if (Leader == null || !Leader.IsAlive || Leader.Band != this)
            {
                // The time of the loss is taken only once, when the leader is first found gone, so
                // the 3-second wait runs from that moment.
                if (Leader != null) { _leaderLostAt = Time.time; Leader = null; }
                // Without a leader for a while before another is taken up.
                if (Time.time - _leaderLostAt >= 3f) ChooseLeader();
            }
            // Look must come first: See, Steady, Decide and ShareOut all read the enemies it
            // gathers.
            Look();
            See();
            if (!_settled) Rank();
            Steady();
            Decide();
            Posture();
            CloseUp();
            PoleGap();
            Weigh();
            // Once engaged the ranks are kept: a loss is closed up from behind rather than reranked.
            if (Given == Order.Engage) _settled = true;
            // Outside an engagement assignments are dropped, so Assigned returns null.
            if (OrderNow == Order.Engage) ShareOut();
            else _assigned.Clear();
        }

        private void Look()
        {
            _seen.Clear();
            _calledGone.Clear();
            // Stale entries are gathered first and removed afterwards, because a dictionary cannot
            // be changed while it is enumerated.
            foreach (var c in _called)
                if (c.Key == null || !c.Key.IsAlive || Time.time - c.Value > CalledFor) _calledGone.Add(c.Key);
                else if (!_seen.Contains(c.Key)) _seen.Add(c.Key);
            foreach (var c in _calledGone) _called.Remove(c);
            foreach (var m in Members)
            {
                if (m.Target != null && m.Target.IsAlive && !_seen.Contains(m.Target) && Factions.CanHarm(m, m.Target)) _seen.Add(m.Target);
                var sight = m.InSight;
                if (sight == null) continue;
                for (var i = 0; i < sight.Count; i++)
                {
                    var c = sight[i];
                    // Sightings must be standing and ones the man would start a fight with. His
                    // own target needs only to be alive and one he can harm.
                    if (c != null && c.IsAlive && !c.IsDown && !_seen.Contains(c) && Factions.StartsFightsWith(m, c)) _seen.Add(c);
                }
            }
        }

        private void Rank()
        {
            var inPlace = 0;
            foreach (var m in Members) if (Place(m) == 0) inPlace++;
            // The line's leader stands in its front rank, so the front is wide enough to hold him
            // beside the men with big shields.
            var lead = Leader != null && Leads(Leader) ? Leader : null;
            // A line's front rank is widened to hold every big-shield man, plus the leader if he
            // has no big shield. For example, 20 men give ceil(√50) = 8 files, but 10 shields make
            // it 10, or 11 with the leader. The clamp to 3–18 wins over both.
            Files = Formation != Shape.Line
                ? FilesFor(Formation, Members.Count)
                : Mathf.Clamp(Mathf.Max(FilesFor(Formation, Members.Count),
                             inPlace + ((lead != null && Place(lead) != 0) ? 1 : 0)), 3, 18);
            var right = new Vector2(Facing.y, -Facing.x);
            _order.Clear();
            _order.AddRange(Members);
            // Ties within a Place go to whoever already stands furthest forward, so men step back
            // into ranks rather than pushing through each other.
            _order.Sort((a, b) =>
            {
                if (a == lead || b == lead) return a == b ? 0 : (a == lead ? -1 : 1);
                var k = Place(a).CompareTo(Place(b));
                return k != 0 ? k : Vector2.Dot((Vector2)b.transform.position - Anchor, Facing).CompareTo(Vector2.Dot((Vector2)a.transform.position - Anchor, Facing));
            });
            _cell.Clear();
            for (var start = 0; start < _order.Count; start += Files)
            {
                var n = Mathf.Min(Files, _order.Count - start);
                _rank.Clear();
                for (var i = 0; i < n; i++) _rank.Add(_order[start + i]);
                // Within a rank, men are placed left to right in the order they stand across the
                // facing, so nobody crosses the line to reach his slot.
                _rank.Sort((a, b) => Vector2.Dot((Vector2)a.transform.position - Anchor, right).CompareTo(Vector2.Dot((Vector2)b.transform.position - Anchor, right)));
                // Centres a short last rank. With 8 files and 5 men, integer division gives an
                // offset of 1.
                var off = (Files - n) / 2;
                // The leader stands at the middle of his rank.
                if (lead != null && _rank.Remove(lead)) _rank.Insert(n / 2, lead);
                for (var i = 0; i < n; i++) _cell[_rank[i]] = new Vector2Int(off + i, start / Files);
            }
        }

        /// <summary>A man has left his place: before the band is settled it is reranked; after, the
        /// men behind him in his file each step up a rank.</summary>
        private void Vacate(NpcBrain gone)
        {
            if (gone == null || !_cell.TryGetValue(gone, out var cell)) return;
            _cell.Remove(gone);
            if (!_settled) { Rank(); return; }
            // Each man directly behind in the same file moves up one rank, until the first empty
            // rank in that file ends the chain.
            var rank = cell.y + 1;
            while (true)
            {
                NpcBrain behind = null;
                foreach (var c in _cell)
                    if (c.Value.x == cell.x && c.Value.y == rank) { behind = c.Key; break; }
                if (behind == null) break;
                _cell[behind] = new Vector2Int(cell.x, rank - 1);
                rank++;
            }
        }

        /// <summary>Where a man is ranked: the men with big shields first, then the rest, then the
        /// men with long reach.</summary>
        private static int Place(NpcBrain m) => Shield.Big(m) ? 0 : m.LongReach ? 2 : 1;

        /// <summary>The man who leads the line and stands in it.</summary>
        public bool Leads(NpcBrain m) => m != null && m == Leader && Formation == Shape.Line && !m.ArmedToShoot;

        /// <summary>
        /// Must agree with Slot. The file goes across from −(Files − 1)/2 to +(Files − 1)/2
        /// spacings; rank 0 is the furthest forward. With 3 ranks, rank 0 sits one Depth ahead of
        /// the anchor and rank 2 one Depth behind it.
        /// </summary>
        private Vector2 CellOffset(Vector2Int cell) =>
            new Vector2(Facing.y, -Facing.x) * ((cell.x - (Files - 1) * 0.5f) * Spacing)
          - Facing * ((cell.y - (Ranks - 1) * 0.5f) * Depth);

        /// <summary>How many files a band is drawn up in. A loose band or a skirmish spreads its men
        /// in one wide rank; a mob and a line are drawn up nearer to a square.</summary>
        public static int FilesFor(Shape shape, int n) => shape switch
        {
            Shape.Loose => Mathf.Clamp(n, 1, 14),
            Shape.Skirmish => Mathf.Clamp(n, 1, 14),
            Shape.Mob => Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(n * 1.5f)), 1, 16),
            _ => Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(n * Lull)), 3, 18),
        };

        /// <summary>How far apart a rank's men keep across its width.</summary>
        public static float SpacingOf(Shape shape) =>
              shape == Shape.Loose || shape == Shape.Skirmish ? 1.8f
            : shape == Shape.Mob ? 1.3f : 1.05f;

        /// <summary>How far apart the ranks keep, front to back.</summary>
        public static float DepthOf(Shape shape) =>
              shape == Shape.Loose || shape == Shape.Skirmish ? Straggle
            : shape == Shape.Mob ? 1.3f : 1.15f;

        /// <summary>How tightly a band keeps its places: a band of drilled men closer, one of
        /// undrilled men with more room between them.</summary>
        private float Tightness => Mathf.Lerp(1.2f, 0.82f, _drill);

        private float Spacing => SpacingOf(Formation) * Tightness;
        private float Depth => DepthOf(Formation) * Tightness;

        /// <summary>Where a man stands in his rank.</summary>
        public Vector2 Slot(NpcBrain m)
        {
            if (!_cell.TryGetValue(m, out var cell)) return m.transform.position;
            var right = new Vector2(Facing.y, -Facing.x);
            // A long-reach man behind the front rank stands 0.45 ahead of his slot, which PoleGap
            // allows for.
            var slot = Anchor + right * ((cell.x - (Files - 1) * 0.5f) * Spacing) - Facing * ((cell.y - (Ranks - 1) * 0.5f) * Depth);
            // The men with long reach behind the front rank stand a little further forward.
            if (cell.y > 0 && m.LongReach) slot += Facing * PoleUp;
            // A mob does not hold to the grid: each man goes a little off his place, by a steady
            // amount of his own.
            if (Formation == Shape.Mob) slot += Jitter(m) * 0.35f;
            // A place that cannot be walked is moved to the nearest one on the mesh.
            return Core.NavGrid.Walkable(slot) || !Core.NavPath.TryPlaceOnMesh(slot, out var to, OnLeaderSlack) ? slot : to;
        }

        private static Vector2 Jitter(NpcBrain m)
        {
            // A direction taken from the man's hash code.
            var a = (m.GetHashCode() % 360) * Mathf.Deg2Rad;
            // A negative hash code gives a negative angle, which is still a unit direction. The
            // offset stays the same for as long as the man's hash code does.
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }

        /// <summary>
        /// A long-reach man in the second rank counts as front, since he fights over the front
        /// rank.
        /// </summary>
        public bool AtFront(NpcBrain m) => _cell.TryGetValue(m, out var c) && (c.y == 0 || (c.y == 1 && m.LongReach));
        public int RankOf(NpcBrain m) => _cell.TryGetValue(m, out var c) ? c.y : -1;
        /// <summary>
        /// Example: 23 places in 8 files make 3 ranks.
        /// </summary>
        private int Ranks => Mathf.Max(1, Mathf.CeilToInt((float)_cell.Count / Mathf.Max(1, Files)));

        // ---- steadiness -------------------------------------------------

        /// <summary>How the band holds together: 1 is a band in good order and 0 is one that has
        /// nothing in its favour. It falls with what its men have lost, with the loss of its leader
        /// and with enemies behind it, and rises when it outnumbers the enemies near it.</summary>
        public float Morale { get; private set; } = 1f;

        private float _leaderLostAt = float.NegativeInfinity;           // when the band lost its leader
        private readonly List<(Vector2 At, float Time)> _falls = new List<(Vector2 At, float Time)>();
        private const float FallKept = 8f;                              // how long a fall is remembered

        private void Steady()
        {
            var lost = 1f - (float)Members.Count / _strength;
            // Right after the loss, and until a new leader is taken, this costs 0.2. It then fades
            // to 0 over the 20 s from the loss. A band that never lost a leader has an infinite
            // ratio, which the clamp in Lerp turns into 0.
            var orphaned = Leader == null && !float.IsNegativeInfinity(_leaderLostAt)
                ? 0.2f : Mathf.Lerp(0.2f, 0f, (Time.time - _leaderLostAt) / 20f);
            var behind = 0; var near = 0;
            foreach (var c in _seen)
            {
                var gap = (Vector2)c.transform.position - Anchor;
                if (gap.sqrMagnitude > 12f * 12f) continue;
                near++;
                if (Vector2.Dot(gap, Facing) < -Depth * 2f) behind++;
            }
            // Each enemy within 12 that stands more than two ranks' depth behind the anchor costs
            // 0.06, up to 0.3 at five.
            var flanked = Mathf.Min(0.3f, behind * 0.06f);
            // Plus or minus up to 0.15. With 20 men and 10 enemies near: 10 / 20 × 0.15 = +0.075.
            // With 5 men and 15 near: −10 / 15 × 0.15 = −0.1.
            var outnumbered = near == 0 ? 0f
                : Mathf.Clamp((float)(Members.Count - near) / Mathf.Max(Members.Count, near), -1f, 1f)
                  * 0.15f;
            // Losses are scaled by 1.1, so a band that has lost half its men loses 0.55 from this
            // alone.
            var target = Mathf.Clamp01(1f - lost * Pace - orphaned - flanked + outnumbered);
            // Morale falls by up to 0.15 a think but climbs by only 0.015. At one think per 0.3 s,
            // a full fall takes about 2 s and a full recovery about 20 s.
            Morale = target < Morale
                ? Mathf.MoveTowards(Morale, target, 0.15f)
                : Mathf.MoveTowards(Morale, target, 0.015f);
        }

        // ---- the decision -----------------------------------------------

        /// <summary>What the band does: rout when its morale breaks, shoot when it is all bowmen,
        /// engage when an enemy is close, advance when it has a goal and the heart for it, else hold.</summary>
        private void Decide()
        {
            Order order;
            // Rout below 0.2, advance only from 0.4. A band between the two that has a goal holds
            // where it is.
            if (Morale < 0.2f && !Unbreakable) order = Order.Rout;
            else if (_shooters) order = Order.Shoot;
            else if (EnemyWithin(EngageRange) || AnyInContact()) order = Order.Engage;
            else if (Goal.HasValue && (Morale >= 0.4f || Unbreakable)) order = Order.Advance;
            else order = Order.Hold;
            if (order == Given) return;
            // Taken before Given changes, so men who have not heard the new order keep doing the
            // old one.
            _was = OrderNow;
            // Set only on the first engagement, so Opening covers just the first 12 seconds of the
            // band's first fight.
            if (order == Order.Engage && float.IsNegativeInfinity(_engagedAt)) _engagedAt = Time.time;
            Given = order;
            _orderAt = Time.time;
            Shout(order);
        }

        /// <summary>When a band engages or routs, its leader calls it out.</summary>
        private void Shout(Order order)
        {
            if (Leader == null) return;
            string line;
            switch (order)
            {
                case Order.Engage: line = "charge"; break;
                case Order.Rout: line = "regroup"; break;
                default: line = null; break;
            }
            if (line != null) Leader.Call(line);
        }

        /// <summary>The order a man follows: a new order reaches him a moment after it is given,
        /// later the further he is from his leader; until then he follows the one before.</summary>
        public Order OrderFor(NpcBrain m)
        {
            // The delay is 0.15 s plus 1 s for every 25 units from the leader: a man 10 away hears
            // after 0.55 s. With no leader everyone waits 0.6 s.
            var distanceToLeader = Leader != null ? 0.15f + Vector2.Distance(Leader.transform.position, m.transform.position) / 25f : 0.6f;
            return Time.time >= _orderAt + distanceToLeader ? Given : _was;
        }

        private Order OrderNow => Given;

        private bool EnemyWithin(float range)
        {
            foreach (var c in _seen)
                foreach (var m in Members)
                    if (((Vector2)c.transform.position - (Vector2)m.transform.position).sqrMagnitude < range * range) return true;
            return false;
        }

        private bool AnyInContact()
        {
            foreach (var m in Members)
                if (m.IsFighting && m.Target != null && Vector2.Distance(m.transform.position, m.Target.transform.position) < ContactRange) return true;
            return false;
        }

        // ---- leadership -------------------------------------------------

        /// <summary>The man with the most worth in him takes the band; the rest follow his order.</summary>
        private void ChooseLeader()
        {
            NpcBrain best = null;
            var bestWorth = float.MinValue;
            foreach (var m in Members)
            {
                // Ties keep the earlier member.
                var worth = m.skill + (m.chivalry > 0 ? 0.3f : 0f) + m.courage * 0.2f;
                if (worth > bestWorth) { bestWorth = worth; best = m; }
            }
            Leader = best;
        }

        // ---- who fights whom --------------------------------------------

        private readonly Dictionary<NpcBrain, Character> _assigned = new Dictionary<NpcBrain, Character>();
        private readonly Dictionary<Character, int> _load = new Dictionary<Character, int>();

        /// <summary>How far a skirmish takes its enemies from.</summary>
        private const float SkirmishReach = 25f;

        /// <summary>How far any other band takes its enemies from.</summary>
        private const float ShareReach = 14f;

        private const float ShareFor = 3f;

        /// <summary>How many men may go at one enemy, and when it was worked out.</summary>
        private static readonly Dictionary<Character, (float At, int Count)> Shares = new Dictionary<Character, (float At, int Count)>();

        private void ShareOut()
        {
            _assigned.Clear();
            _load.Clear();
            var me = AnyMember;
            if (me == null) return;
            _targets.Clear();
            _targeted.Clear();
            foreach (var b in All)
            {
                var m = b.AnyMember;
                if (b != this && (m == null || !Factions.AreAllies(me, m))) continue;
                // A skirmish fights further out than a line does.
                var reach = Formation == Shape.Skirmish ? SkirmishReach : ShareReach;
                // The enemies this band and its allies know of, in reach.
                foreach (var c in b._seen)
                {
                    if (c == null || !c.IsAlive || c.IsDown) continue;
                    // Reach is chosen by this band's shape and measured from this band's anchor,
                    // for allies' sightings as well.
                    if (((Vector2)c.transform.position - Anchor).sqrMagnitude >= reach * reach) continue;
                    if (!_targeted.Add(c)) continue;
                    _targets.Add(c);
                }
                if (b == this) continue;
                // The enemies the allies already have men on.
                foreach (var e in b._assigned)
                {
                    // Men that allied bands have already sent count toward each enemy's load, so
                    // bands spread out over their enemies. This band's own assignments were
                    // cleared above.
                    _load.TryGetValue(e.Value, out var n);
                    _load[e.Value] = n + 1;
                }
            }
            if (_targets.Count == 0) return;
            foreach (var m in Members)
            {
                if (m.ArmedToShoot) continue;
                var stand = (Vector2)m.transform.position;
                Character pick = null;
                var least = float.MaxValue;
                foreach (var c in _targets)
                {
                    _load.TryGetValue(c, out var n);
                    var share = Share(c);
                    if (n >= share) continue;
                    // Distance plus 1.5 for each man already on the enemy. An enemy 6 away with
                    // one man on him (7.5) is preferred to a free one 8 away. Earlier members pick
                    // first.
                    var worth = Vector2.Distance(stand, c.transform.position) + n * 1.5f
                                - (Formation == Shape.Skirmish ? Prize(c) : 0f);
                    if (worth < least) { least = worth; pick = c; }
                }
                if (pick == null) continue;
                _assigned[m] = pick;
                _load.TryGetValue(pick, out var taken);
                _load[pick] = taken + 1;
            }
        }

        /// <summary>How much a skirmish prefers an enemy: bowmen most, then the men at the wings
        /// of a line, the more the further out they stand.</summary>
        private static float Prize(Character enemy)
        {
            if (enemy is not NpcBrain m) return 0f;
            if (m.ArmedToShoot) return 8f;
            var band = m.Band;
            if (band == null || band.Formation != Shape.Line || band.Files < 2) return 0f;
            var right = new Vector2(band.Facing.y, -band.Facing.x);
            // The share of the half-width out from the middle, times 4. With 10 files at 1.05 the
            // half-width is 5.25, so a man 2.6 out is worth about 2.
            return Mathf.Clamp01(Mathf.Abs(Vector2.Dot((Vector2)m.transform.position - band.Anchor, right)) / Mathf.Max(0.5f, band.Files * band.Spacing * 0.5f)) * 4f;
        }

        /// <summary>How many men may go at one enemy: three at a man whose armour a cut gets
        /// through poorly, else two. Worked out again every few seconds.</summary>
        private static int Share(Character enemy)
        {
            // Shares is static, so all bands use the same count for an enemy for 3 seconds.
            if (Shares.TryGetValue(enemy, out var shared) && Time.time - shared.At < 3f) return shared.Count;
            var many = ArmorPiece.Through(enemy, WoundKind.Cut) < 0.4f ? 3 : 2;
            Shares[enemy] = (Time.time, many);
            return many;
        }

        /// <summary>The enemy a man has been given, while the band is engaged and he does not fight
        /// from his place in the line.</summary>
        public Character Assigned(NpcBrain m) =>
            OrderFor(m) != Order.Engage || FromPlace(m) ? null
            : _assigned.TryGetValue(m, out var c) && c != null && c.IsAlive ? c : null;

        /// <summary>A man who fights from his place in the line rather than going after an enemy.</summary>
        private bool FromPlace(NpcBrain m) => Fights && !m.ArmedToShoot && m.LineWeight >= 0.3f;

        /// <summary>Whether this man is free to go at an enemy.</summary>
        public bool Lets(NpcBrain m, Character enemy)
        {
            if (enemy == null) return false;
            if (OrderFor(m) == Order.Rout) return true;         // a man running may cut whoever comes close enough
            var here = Vector2.Distance(m.transform.position, enemy.transform.position);
            if (m.ArmedToShoot) return here <= ShootRange;
            // From his place in the line a man takes whoever is in his reach.
            if (OrderFor(m) == Order.Engage && FromPlace(m)) return m.InLineReach(enemy);
            if (OrderFor(m) == Order.Engage)
            {
                // His own man, anybody in contact, or anybody who has not yet got enough men on him.
                if (_assigned.TryGetValue(m, out var mine) && mine == enemy) return true;
                // An enemy with no load recorded counts as free.
                return here <= ContactRange || !_load.TryGetValue(enemy, out var n) || n < Share(enemy);
            }
            return here <= ContactRange;
        }

        /// <summary>How many enemies the band knows of.</summary>
        public int Known => _seen.Count;

        /// <summary>The nearest enemy known to this band or its allies within a reach.</summary>
        public Character NearestKnown(Vector2 from, float reach)
        {
            var me = AnyMember;
            Character nearest = null;
            // Starting from reach squared means only enemies inside the reach are returned;
            // otherwise the result is null.
            var best = reach * reach;
            foreach (var b in All)
            {
                var m = b.AnyMember;
                if (b != this && (me == null || m == null || !Factions.AreAllies(me, m))) continue;
                foreach (var c in b._seen)
                {
                    if (c == null || !c.IsAlive || c.IsDown) continue;
                    var d = ((Vector2)c.transform.position - from).sqrMagnitude;
                    if (d < best) { best = d; nearest = c; }
                }
            }
            return nearest;
        }

        /// <summary>
        /// The first member stands for the band's side in faction checks.
        /// </summary>
        private NpcBrain AnyMember => Members.Count > 0 ? Members[0] : null;

        /// <summary>How much of the band's front has enemies in front of it, from 0 to 1.</summary>
        public float FrontHeld { get; private set; }

        public IReadOnlyList<Character> Seen => _seen;

        /// <summary>Where the enemy's front is: taken from the enemies ahead of the band's width.</summary>
        private void See()
        {
            _ahead.Clear();
            var right = new Vector2(Facing.y, -Facing.x);
            var halfWidth = Files * Spacing * 0.5f + 3f;
            foreach (var c in _seen)
            {
                var gap = (Vector2)c.transform.position - Anchor;
                if (Mathf.Abs(Vector2.Dot(gap, right)) <= halfWidth && Vector2.Dot(gap, Facing) > -HalfDepth)
                    _ahead.Add(Vector2.Dot(gap, Facing));
            }
            if (_ahead.Count == 0)
            {
                // With nobody ahead, the front and FrontHeld are kept for FrontKept seconds, so a
                // short gap in sight does not drop the line out of its measured fight.
                if (Time.time - _frontSeenAt > FrontKept)
                {
                    _front = null;
                    FrontHeld = Mathf.MoveTowards(FrontHeld, 0f, 0.3f);
                }
                return;
            }
            _frontSeenAt = Time.time;
            _ahead.Sort();
            // The front is taken at the 30th percentile of distances ahead, not the nearest, so a
            // few men run out ahead do not drag it forward. With 10 ahead it is index 3, the
            // fourth nearest; with one ahead it is index 0.
            var front = Anchor + Facing * _ahead[Mathf.Min(_ahead.Count - 1, _ahead.Count * 3 / 10)];
            _front = _front.HasValue ? Vector2.Lerp(_front.Value, front, 0.35f) : front;
            // Full when the enemies ahead number 60% of the files plus one. With 10 files, 7 ahead
            // gives (7 − 1) / 6 = 1; a lone enemy gives 0.
            var held = Mathf.Clamp01((_ahead.Count - 1f) / Mathf.Max(1f, Files * 0.6f));
            FrontHeld = Mathf.MoveTowards(FrontHeld, held, 0.24f);
        }

        /// <summary>The gap kept in a lull, from the mean reach of the pikes in the rear ranks.</summary>
        private void PoleGap()
        {
            var reach = 0f;
            var poles = 0;
            foreach (var c in _cell)
            {
                if (c.Value.y < 1 || c.Key == null || !c.Key.IsAlive || !c.Key.LongReach) continue;
                reach += c.Key.WeaponReach;
                poles++;
            }
            HasPoles = poles > 0;
            // Pikes behind the front rank stand Depth − PoleUp back from it, so the lull is their
            // mean reach plus 0.25, less that setback. With Depth 1.15 and reach 2.5: 2.5 + 0.25 −
            // 0.7 = 2.05, kept within 1.85 to 2.5.
            _lull = poles == 0 ? Lull : Mathf.Clamp(reach / poles + 0.25f - (Depth - PoleUp), 1.85f, Lull);
        }

        /// <summary>How much the band has the better of the line it faces, from -1 to 1.</summary>
        public float Offense { get; private set; }

        private void Weigh()
        {
            var other = FacingBand();
            if (other == null || Members.Count == 0 || other.Members.Count == 0)
            {
                Offense = Mathf.MoveTowards(Offense, 0f, 0.3f);
                return;
            }
            var poles = PoleShare(this) - PoleShare(other);
            var numbers = (float)(Members.Count - other.Members.Count) / Mathf.Max(Members.Count, other.Members.Count);
            var steel = SteelOf(this) - SteelOf(other);
            // Example: 40% pikes against none gives 0.8 by itself; 30 men against 20 adds 10 / 30
            // ≈ 0.33. Offense moves 0.15 per think.
            Offense = Mathf.MoveTowards(Offense, Mathf.Clamp(poles * 2f + numbers + steel * 1.2f, -1f, 1f), 0.15f);
        }

        /// <summary>The mean steel of the band's men who are meeting somebody.</summary>
        private static float SteelOf(NpcBand band)
        {
            var sum = 0f;
            var n = 0;
            foreach (var m in band.Members)
            {
                if (m == null || m.Target == null) continue;
                sum += m.Steel;
                n++;
            }
            return n > 0 ? sum / n : 0f;
        }

        /// <summary>The share of the band's men with long reach.</summary>
        private static float PoleShare(NpcBand band)
        {
            var n = 0;
            foreach (var m in band.Members)
                if (m != null && m.LongReach) n++;
            return band.Members.Count > 0 ? (float)n / band.Members.Count : 0f;
        }

        /// <summary>The other line most of whose men this band has seen.</summary>
        private NpcBand FacingBand()
        {
            NpcBand best = null;
            var most = 0;
            foreach (var b in All)
            {
                if (b == this || b.Members.Count == 0 || b.Formation != Shape.Line) continue;
                var n = 0;
                foreach (var c in _seen)
                    if (c is NpcBrain m && m.Band == b) n++;
                // A band must have at least one seen man to be chosen. On a tie, the band found
                // first is kept.
                if (n > most) { most = n; best = b; }
            }
            return best;
        }

        /// <summary>A settled line that has lost many of its places draws in on its men and ranks
        /// them again, now and then.</summary>
        private void CloseUp()
        {
            if (!_settled || !Fights || Surging || Time.time < _nextCloseUp || Members.Count < 2) return;
            _nextCloseUp = Time.time + CloseUpEvery;
            // Ranks is worked out from the number of places, so this catches a thinned rear rank.
            // With 10 files and 11 places there are 2 ranks and 20 places, and 11 < 14 closes up;
            // with 20 places it does not.
            if (_cell.Count >= Files * Ranks * 0.7f) return;
            var sum = Vector2.zero;
            foreach (var m in Members) sum += (Vector2)m.transform.position;
            Anchor = Vector2.Lerp(Anchor, sum / Members.Count, 0.5f);
            Rank();
        }

        /// <summary>Whether the front rank as a whole is pressing or giving ground.</summary>
        private void Posture()
        {
            var front = 0;
            var pressing = 0;
            var giving = 0;
            foreach (var c in _cell)
            {
                if (c.Value.y > 0 || c.Key == null || !c.Key.IsAlive) continue;
                front++;
                if (c.Key.Doing == NpcBrain.Intention.Press) pressing++;
                else if (c.Key.Doing == NpcBrain.Intention.Give) giving++;
            }
            if (front == 0) return;
            // Surging starts when half the front rank presses at Offense 0, falling to 30% at
            // Offense 1. With 10 in front and Offense 0.5, 4 pressing starts it.
            if (!Surging && pressing >= front * Mathf.Lerp(0.5f, 0.3f, Mathf.Clamp01(Offense)))
            {
                Surging = true;
                _surgingSince = Time.time;
            }
            else if (Surging && Time.time - _surgingSince > 2f && pressing * 10 < front * 3) Surging = false;
            // Giving starts once 40% of the front rank gives ground. It ends only after 3 seconds,
            // once fewer than 20% still give.
            if (!Giving && giving * 5 >= front * 2)
            {
                Giving = true;
                _givingSince = Time.time;
                // Returning here only skips the release check in the same think in which giving
                // began.
                return;
            }
            if (Giving && Time.time - _givingSince > 3f && giving * 5 < front) Giving = false;
        }

        /// <summary>Keeps the line its gap from the enemy's front: close while it surges, far while
        /// it gives ground, the lull otherwise.</summary>
        private void ToMeasure()
        {
            if (!_front.HasValue) return;
            var offense = Mathf.Clamp01(Offense);
            // Surging wants 1.7, down to 1.2 at full Offense. Giving wants 4. Otherwise it wants
            // the lull from PoleGap. _gap eases toward this at 1.5 a second, so the line does not
            // lurch when the posture flips.
            var want = Surging ? Measure - offense * 0.5f : Giving ? GivenGround : _lull;
            _gap = Mathf.MoveTowards(_gap, want, Time.deltaTime * 1.5f);
            // The distance from the front rank, not from the anchor, to the enemy's front.
            // HalfDepth minus half a rank is the front rank's offset ahead of the anchor: with 3
            // ranks of 1.15 that is 1.725 − 0.575 = 1.15.
            var ahead = Vector2.Dot(_front.Value - Anchor, Facing) - (HalfDepth - Depth * 0.5f);
            // The line moves toward its gap from the front at no more than 0.55 a second backward,
            // and forward at 1.1 × (0.8 + 0.5 × Offense) a second: 0.88 at Offense 0, up to 1.43
            // at Offense 1.
            Anchor += Facing * Mathf.Clamp(ahead - _gap, -0.55f * Time.deltaTime, Pace * (0.8f + offense * 0.5f) * Time.deltaTime);
            KeepOnLeader();
            var toEnemy = EnemyMiddle - Anchor;
            // The line turns toward the enemy at only 0.3 a second, and not at all when the
            // enemy's middle is within 1 unit.
            if (toEnemy.sqrMagnitude > 1f) Facing = Vector2.Lerp(Facing, toEnemy.normalized, Time.deltaTime * 0.3f).normalized;
        }

        /// <summary>Keeps the line near where its leader actually stands.</summary>
        private void KeepOnLeader()
        {
            if (Leader == null || !Leads(Leader) || !Leader.IsAlive || Leader.IsDown || !_cell.TryGetValue(Leader, out var cell))
            {
                _leaderAt = null;
                return;
            }
            var at = (Vector2)Leader.transform.position;
            // His position is smoothed first, so a single step does not jerk the whole line.
            _leaderAt = _leaderAt.HasValue ? Vector2.Lerp(_leaderAt.Value, at, Time.deltaTime * OnLeaderSlack) : at;
            var anchor = _leaderAt.Value - CellOffset(cell);
            var off = anchor - Anchor;
            // The leader may drift 0.8 from his slot without moving the line. Beyond that the
            // anchor is drawn at 0.77 a second, only far enough to bring him back within that
            // slack.
            if (off.sqrMagnitude > OnLeaderSlack * OnLeaderSlack)
                Anchor = Vector2.MoveTowards(Anchor, anchor - off.normalized * OnLeaderSlack, 0.77f * Time.deltaTime);
        }

        /// <summary>The middle of the enemies the band knows of, or a little ahead of it when it
        /// knows of none.</summary>
        public Vector2 EnemyMiddle
        {
            get
            {
                if (_seen.Count == 0) return Anchor + Facing * 5f;
                var sum = Vector2.zero;
                foreach (var c in _seen) sum += (Vector2)c.transform.position;
                return sum / _seen.Count;
            }
        }
    }
}

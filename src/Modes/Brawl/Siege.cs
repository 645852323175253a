using System.Collections.Generic;
using System.Text;
using Core;
using Environment;
using Modding;
using Net;
using Net.Npcs;
using Net.Wire;
using Player;
using UnityEngine;
using UnityEngine.Splines;

namespace Modes.Brawl
{
    /// A versus of NPCs: waves of attackers come over and over again, taking the castle a line
    /// at a time, while the players hold each line for as long as they can.
    ///
    /// A line falls when attackers stand on it and no defender does; the more attackers on it,
    /// the faster it goes. Defenders standing alone on the line just lost win it back.
    public static class Siege
    {
        public const string SceneName = "SasovSiege";

        /// <summary>
        /// 15 s with no variant and 10 s under one. Stragglers waits 5 s more than this while
        /// holding.
        /// </summary>
        public static float RespawnAfter => Variant == null ? FallenFor : WaveRestGrowth;

        /// The standing room when the map decides nothing of its own.
        public readonly static Vector2 Centre = new Vector2(28f, -10f);

        /// Room to stand and move around, to all four cardinal directions, from the centre.
        public const float HalfW = 110f;
        public const float HalfH = 90f;

        /// Nobody comes for this long after the players step on the first line.
        public const float Grace = 60f;

        /// How long the fallen castle stays before the round starts over.
        public const float FallenFor = 15f;

        public const float LookEvery = 0.25f;
        public const float SendEvery = 1f;

        /// How much faster the point comes for each attacker on it, capped at three times.
        private const float RatePerPlayer = 0.2f;

        private const float CorpseFor = 8f;

        /// Bots filling the lobby, counted as players.
        public static int Bots;
        /// At what alive count to start a profile, for reading where the peak hitch goes.
        public static int ProfileAt;
        public const int ProfileFrames = 1500;
        private static int _profileEnds = -1;

        /// Most attackers alive at once, and how that grows with players.
        public static int MostAlive = 40;
        public static int AliveBase = 10;
        public static int PerPlayer = 5;

        private readonly static List<NpcBrain> Horde = new List<NpcBrain>();
        private readonly static List<NpcBrain> Unsettled = new List<NpcBrain>();
        private readonly static System.Random Dice = new System.Random();

        public static string LineTitle { get; private set; } = "";

        private static Vector2 _goalAt;
        private static float _goalRadius;
        /// The ring drawn round the goal when the line has no area of its own.
        private static readonly List<Vector2[]> GoalLines = new List<Vector2[]>();
        private static Vector2 _ringAt;
        private static float _ringRadius = -1f;

        private static readonly Dictionary<Net.PlayerSlot, float> DownSince = new Dictionary<Net.PlayerSlot, float>();
        private static readonly List<Net.PlayerSlot> DownGone = new List<Net.PlayerSlot>();
        private static readonly Dictionary<NpcBrain, float> StuckSince = new Dictionary<NpcBrain, float>();
        private static readonly List<NpcBrain> Unstuck = new List<NpcBrain>();

        /// Stuck peasants, bucketed by where they're standing, for the report to write down.
        private static readonly Dictionary<Vector2Int, int> StuckAt = new Dictionary<Vector2Int, int>();

        private static float _began;
        private static float _owed;
        private static float _nextLook;
        private static float _nextSend;
        private static float _lastLook;
        private static bool _changed;
        private static bool _warned;

        private static uint _nextId;
        /// The variant's company the wave is being drawn up out of.
        private static ModSieges.Attacker _formingAttacker;

        private static float _nextStraggler;

        /// The field laid down for a map without lines of its own.
        private static GameObject _field;
        private static bool _groundKnown;

        private enum Kind { Peasant, Militia, ManAtArms, Archer }

        public static bool Active => ArenaRules.IsSiege;

        public enum Phase : byte
        {
            Waiting,
            Holding,
            Fallen
        }

        public static Phase Now { get; private set; }
        /// The line being fought over; goes up by one when it's taken.
        public static int Line { get; private set; }
        public static int Lines { get; private set; }
        /// 0..1 of the line currently being taken.
        public static float Taken { get; private set; }
        /// The line in force right now: the first while waiting, the current one while holding.
        private static SiegeLine Wanted =>
            Now == Phase.Waiting ? (SiegeLine.All.Count > StartLine ? SiegeLine.All[StartLine] : null) :
            Now == Phase.Holding ? Current : null;

        /// What the minimap and objective star read instead of the scene's lines: the edges, and
        /// the area of the line in force.
        public static IReadOnlyList<Vector2[]> MapLines(IReadOnlyList<Vector2[]> edges)
        {
            // Nothing is added for a fallen castle, or outside siege play.
            if (!Active || Now == Phase.Fallen) return edges;
            var line = Wanted;
            var area = line != null ? line.Area : null;
            if (area == null)
            {
                var at = line != null ? line.At : _goalAt;
                var reach = line != null ? line.radius : _goalRadius;
                // A client with no goal received yet (radius 0) gets the edges alone.
                if (reach <= 0f) return edges;
                // The ring is rebuilt only when its spot or radius changes.
                if (at != _ringAt || reach != _ringRadius || GoalLines.Count == 0)
                {
                    // 28 segments. The first point is repeated at the end to close the ring.
                    const int n = 28;
                    area = new Vector2[n + 1];
                    for (int i = 0; i <= n; i++)
                    {
                        float a = (float)i / n * Mathf.PI * 2f;
                        area[i] = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * reach;
                    }
                    _ringAt = at;
                    _ringRadius = reach;
                    GoalLines.Clear();
                    GoalLines.Add(area);
                }
                area = GoalLines[0];
            }
            if (edges == null || edges.Count == 0)
            {
                // No edges this round leaves only the ring.
                if (GoalLines.Count != 1 || GoalLines[0] != area)
                {
                    // The cached list is taken over by the area to return. Its radius is forgotten
                    // so the ring is rebuilt next time.
                    GoalLines.Clear();
                    GoalLines.Add(area);
                    _ringRadius = -1f;
                }
                // The cached list itself, which changes on later calls.
                return GoalLines;
            }
            var all = new List<Vector2[]>(edges.Count + 1);
            all.AddRange(edges);
            all.Add(area);
            return all;
        }
        public static int Peasants { get; private set; }
        /// The wave the attackers are on: 0 before the first.
        public static int Wave { get; private set; }
        /// Between waves: nobody comes.
        public static bool Resting { get; private set; }
        public static float RestEndsAt { get; private set; }
        public static float RestLeft => Mathf.Max(0f, RestEndsAt - Time.time);
        /// How long the lines have been held this round, so far.
        public static float Held { get; private set; }

        /// When the fallen castle gives way to a new round, from the host's clock.
        public static float EndsAt { get; private set; }
        public static float TimeLeft => Mathf.Max(0f, EndsAt - Time.time);

        public static bool MayComeBack => !Active || Now == Phase.Waiting;

        /// The variant whose rules this play is using, taken from ArenaRules.
        private static ModSieges.Siege Variant =>
            ArenaRules.Current?.ModSiege;

        /// Which line the fight starts at: 0 when no variant says otherwise.
        private static int StartLine => Variant == null
            ? 0 : Mathf.Clamp(Variant.StartLine, 0, Mathf.Max(0, SiegeLine.All.Count - 1));

        /// <summary>
        /// Runs before the first scene loads, so statics start clean even without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Clear();

        public static void Clear()
        {
            Now = Phase.Waiting;
            Line = 0;
            Lines = 0;
            Taken = 0f;
            LineTitle = "";
            _goalRadius = 0f;
            Peasants = 0;
            Held = 0f;
            EndsAt = 0f;
            Wave = 0;
            Resting = false;
            RestEndsAt = 0f;
            _waveLeft = 0;
            ClearBands();
            Horde.Clear();
            Unsettled.Clear();
            Walks.Clear();
            CameOn.Clear();
            Ways.Clear();
            Stops.Clear();
            DownSince.Clear();
            StuckSince.Clear();
            _waysMade = false;
            _groundKnown = false;
            _goalOf = null;
            _owed = 0f;
            _nextLook = _nextSend = 0f;
            _changed = _warned = false;
            _nextId = 0x5E000000;
        }

        public static void RegisterNet()
        {
            NetEvents.On(NetEvent.Siege, OnSiege, false);
            Net.Requests.Handle(Net.Request.SiegeKit, SiegeShop.OnKit);
        }

        /// Someone needs the state sent again now rather than at the next second.
        public static void Tell() { _changed = true; }

        /// Somewhere a fresh body can spawn: back on the current line, inside the walls.
        public static Vector2 Spot(System.Random r)
        {
            // While waiting, everyone spawns on the last line.
            var line = Now == Phase.Waiting && SiegeLine.All.Count > 0 ? SiegeLine.All[SiegeLine.All.Count - 1] : Current;
            if (line != null) return line.Spawn(r);
            return Mid + new Vector2((float)(r.NextDouble() * 2 - 1), (float)(r.NextDouble() * 2 - 1)) * 4f;
        }

        private static SiegeLine Current =>
            Line >= 0 && Line < SiegeLine.All.Count ? SiegeLine.All[Line] : null;

        /// A newcomer gets the state straight away, not at the next change.
        public static void Joined(PlayerSlot p) { _changed = true; }

        /// Advances the mode. True while a player spawning now should do so at the line.
        public static bool Tick()
        {
            if (!Active) return false;

            bool spawnAtLine = false;
            float now = Time.time;
            // Bots count as players, so a lobby of only bots still runs the round.
            int players = Roster.All.Count + Bots;

            Field();
            Lines = SiegeLine.All.Count;
            if (Lines == 0 && !_warned)
            {
                _warned = true;
                Debug.LogWarning("[Siege] no SiegeLine in the scene: nothing to hold");
            }

            switch (Now)
            {
                case Phase.Waiting:
                    if (players > 0 && Lines > 0)
                    {
                        // Now, not when the match begins: the wait in the lobby is the time to build the grid.
                        NavGrid.Want(Ground);
                        // With only bots in the lobby there's nobody to step on the line, so the
                        // round begins at once.
                        if (OnFirstLine() || Roster.All.Count == 0) Begin();
                    }
                    break;

                case Phase.Holding:
                    if (players == 0)
                    {
                        // Everyone left: the round is given up and waits for players again.
                        Reset();
                        To(Phase.Waiting);
                        break;
                    }
                    Held = now - _began;
                    if (Spawn(players, Time.deltaTime)) spawnAtLine = true;
                    if (now >= _nextLook)
                    {
                        // The first look after Begin has no previous look (_lastLook is 0), so it
                        // counts as one LookEvery.
                        float gap = _lastLook > 0f ? now - _lastLook : LookEvery;
                        _lastLook = now;
                        _nextLook = now + LookEvery;
                        if (Look(gap)) spawnAtLine = true;
                    }
                    break;

                case Phase.Fallen:
                    if (now >= EndsAt)
                    {
                        Reset();
                        ArenaLoot.ClearGround();
                        Player.Blood.ClearGround();
                        To(Phase.Waiting);
                        if (players > 0)
                        {
                            // After a fall everyone is sent back, the living included.
                            RaiseAll(onlyDead: false);
                            spawnAtLine = true;
                        }
                    }
                    break;
            }

            Stragglers(now);
            Settle();
            Profile();

            // The send clock is unscaled, so slowed or paused time doesn't hold up the state.
            float unscaled = Time.unscaledTime;
            if (_changed || unscaled >= _nextSend)
            {
                _changed = false;
                _nextSend = unscaled + SendEvery;
                Send();
            }
            return spawnAtLine;
        }

        /// Players left down for too long are raised, once a second at most.
        private static void Stragglers(float now)
        {
            if (now < _nextStraggler) return;
            _nextStraggler = now + 1f;
            foreach (var p in Roster.All)
            {
                var b = p.Body;
                if (b != null && b.IsAlive) { DownSince.Remove(p); continue; }
                if (!DownSince.TryGetValue(p, out float since)) { DownSince[p] = now; continue; }
                // Down 3 s while waiting, or RespawnAfter + 5 while holding (20 s with no variant,
                // 15 s under one). Never while fallen, where the round's end raises everyone.
                float after = Now == Phase.Waiting ? 3f
                            : Now == Phase.Holding ? RespawnAfter + 5f
                            : float.MaxValue;
                if (now - since < after) continue;
                // A failed respawn keeps its start time and is tried again next second.
                if (!ModeFlow.Respawn(p, SpawnCause.Respawn)) continue;
                // Restarted so someone raised and killed again waits the full time again.
                DownSince[p] = now;
                Debug.Log($"[Siege] {p.Name} was left down {now - since:0}s: raised");
            }

            // Whoever left the roster isn't waited on.
            DownGone.Clear();
            foreach (var p in DownSince.Keys) if (!OnRoster(p)) DownGone.Add(p);
            foreach (var p in DownGone) DownSince.Remove(p);
        }

        private static bool OnRoster(PlayerSlot slot)
        {
            foreach (var p in Roster.All) if (p == slot) return true;
            return false;
        }

        /// The room the attackers come from and the defenders defend.
        private static Rect Ground => new Rect(Mid.x - HalfX, Mid.y - HalfY, HalfX * 2f, HalfY * 2f);
        private static Vector2 Mid => ArenaMap.Current != null && !ArenaMap.Current.Siege
            ? ArenaMap.Current.Centre : Centre;
        private static float HalfX => ArenaMap.Current != null && !ArenaMap.Current.Siege
            ? ArenaMap.Current.HalfW : HalfW;
        private static float HalfY => ArenaMap.Current != null && !ArenaMap.Current.Siege
            ? ArenaMap.Current.HalfH : HalfH;

        /// A scene without lines of its own, played under a variant, gets a field laid down: the
        /// variant's own lines, or one line in the middle with ways in from the edges.
        private static void Field()
        {
            // Laid down once, and only for a scene without lines, played under a variant.
            if (_field != null || SiegeLine.All.Count > 0 || Variant == null) return;
            NavGrid.Want(Ground);   // now, not at the lines: the wait is for exactly this
            if (Variant.Lines.Count > 0) { OwnLines(); return; }

            // Inset 2.5 from the room's edge, with two ways in per side. The default room gives x
            // = ±107.5 at y = ±43.75, and y = ±87.5 at x = ±53.75.
            float ex = HalfX - 2.5f, ey = HalfY - 2.5f;
            var edge = new Vector2[]
            {
                new Vector2(-ex, -ey * 0.5f), new Vector2(-ex, ey * 0.5f),
                new Vector2(ex, -ey * 0.5f), new Vector2(ex, ey * 0.5f),
                new Vector2(-ex * 0.5f, -ey), new Vector2(ex * 0.5f, -ey),
                new Vector2(-ex * 0.5f, ey), new Vector2(ex * 0.5f, ey),
            };
            // Pulled in to standing ground.
            var ways = new List<Vector2>();
            foreach (var e in edge) if (ArenaGround.Fit(Mid + e, Mid, out var placed)) ways.Add(placed);
            // No field is laid when no way in fits, so this is tried again on the next tick.
            if (ways.Count == 0) return;

            _field = new GameObject("Siege Field");

            var goal = new GameObject("The field");
            goal.transform.SetParent(_field.transform, false);
            goal.transform.position = ArenaGround.FitOrMiddle(Mid, Mid);
            var line = goal.AddComponent<SiegeLine>();
            line.order = 0;
            line.title = "The field";
            line.radius = 3.5f;
            line.takeFor = 30f;
            line.spawnSpread = 3.0f;

            for (int i = 0; i < ways.Count; i++)
            {
                var door = new GameObject("Horde Spawn");
                door.transform.SetParent(_field.transform, false);
                door.transform.position = ways[i];
                var start = door.AddComponent<HordeSpawn>();
                start.radius = 1f;
            }

            // Ways are laid again with the new spawns.
            _waysMade = false;
            Debug.Log($"[Siege] {Variant.Title} on {ArenaMap.Current?.Title}: a field held in the middle, {ways.Count} ways in from the edges");
        }

        /// Lines of the variant's own, laid where it says, each with its defenders' spawns, and
        /// its ways in (or the edges, when it gives none).
        private static void OwnLines()
        {
            var ways = new List<(Vector2, ModSieges.Way)>();
            foreach (var way in Variant.Ways)
                if (ArenaGround.Fit(Mid + way.At, Mid, out var placed)) ways.Add((placed, way));
            // Edges are used only when the variant lists no ways at all. When it lists some and
            // none fit, no field is laid.
            if (Variant.Ways.Count == 0)
            {
                float ex = HalfX - 2.5f, ey = HalfY - 2.5f;
                var edge = new Vector2[]
                {
                    new Vector2(-ex, -ey * 0.5f), new Vector2(-ex, ey * 0.5f),
                    new Vector2(ex, -ey * 0.5f), new Vector2(ex, ey * 0.5f),
                    new Vector2(-ex * 0.5f, -ey), new Vector2(ex * 0.5f, -ey),
                    new Vector2(-ex * 0.5f, ey), new Vector2(ex * 0.5f, ey),
                };
                foreach (var e in edge)
                    if (ArenaGround.Fit(Mid + e, Mid, out var placed)) ways.Add((placed, null));
            }
            // No ways in, no lines: tried again on the next tick.
            if (ways.Count == 0) return;

            _field = new GameObject("Siege Field");
            for (int i = 0; i < Variant.Lines.Count; i++)
            {
                var held = Variant.Lines[i];
                var go = new GameObject(held.Title);
                // Off while it's set up, so the line registers with its spawns in place.
                go.SetActive(false);
                go.transform.SetParent(_field.transform, false);
                go.transform.position = ArenaGround.FitOrMiddle(Mid + held.At, Mid);
                var line = go.AddComponent<SiegeLine>();
                line.order = i;
                line.title = held.Title;
                line.radius = held.Radius;
                line.takeFor = held.TakeFor;
                line.spawnSpread = 2.5f;
                foreach (var spawn in held.Spawns)
                {
                    var spot = new GameObject("Defenders");
                    spot.transform.SetParent(go.transform, false);
                    spot.transform.position = ArenaGround.FitOrMiddle(Mid + spawn, go.transform.position);
                }
                go.SetActive(true);
            }

            foreach (var (at, way) in ways)
            {
                var door = new GameObject("Horde Spawn");
                door.transform.SetParent(_field.transform, false);
                door.transform.position = at;
                var start = door.AddComponent<HordeSpawn>();
                start.radius = 1.5f;
                if (way != null)
                {
                    start.fromLine = way.From;
                    start.untilLine = way.Until;
                    start.weight = way.Weight;
                }
            }

            _waysMade = false;
            Debug.Log($"[Siege] {Variant.Title} on {ArenaMap.Current?.Title}: {Variant.Lines.Count} lines of its own, {ways.Count} ways in");
        }

        /// True when a living player stands on the line the fight starts at.
        private static bool OnFirstLine()
        {
            var first = SiegeLine.All.Count > StartLine ? SiegeLine.All[StartLine] : null;
            if (first == null) return false;
            foreach (var p in Roster.All)
            {
                var body = p.Body;
                if (body != null && body.IsAlive && first.Contains(body.transform.position)) return true;
            }
            return false;
        }

        private static void Begin()
        {
            NavGrid.Want(Ground);
            Line = StartLine;
            Taken = 0f;
            Regain = 0f;
            _began = Time.time;
            _owed = 0f;
            _lastLook = 0f;
            Held = 0f;
            LineTitle = Current != null ? Current.title : "";
            Wave = 0;
            Resting = true;
            // A negative variant Grace means the default 60 s.
            RestEndsAt = _began + (Variant != null && Variant.Grace >= 0f ? Variant.Grace : Grace);
            _waveLeft = 0;
            To(Phase.Holding);
        }

        private static void To(Phase phase)
        {
            Now = phase;
            _changed = true;
        }

        private static void Reset()
        {
            foreach (var b in Horde) NpcNet.Drop(b);
            ClearBands();
            Horde.Clear();
            Unsettled.Clear();
            Walks.Clear();
            CameOn.Clear();
            Peasants = 0;
            Line = StartLine;
            Taken = 0f;
            Regain = 0f;
            Wave = 0;
            Resting = false;
            _waveLeft = 0;
            _changed = true;
            Gateways.ResetAll();
            SiegeRanks.Clear();
            SiegeShop.Clear();
        }

        /// One check on who's where. True when the horde took the whole line this tick.
        private static bool Look(float dt)
        {
            var line = Current;
            if (line == null) return false;
            // Bodies destroyed since the last look leave the horde and their walks.
            if (Horde.RemoveAll(b => b == null) > 0)
            {
                // Destroyed attackers still sit as keys in Walks and CameOn. They are gathered
                // first, since a dictionary can't lose keys while its keys are walked.
                WalksGone.Clear();
                foreach (var b in Walks.Keys) if (b == null) WalksGone.Add(b);
                foreach (var b in WalksGone) { Walks.Remove(b); CameOn.Remove(b); }
            }

            int hordeCount = 0, hordeAt = 0;
            Vector2 goal = Goal(line);
            // Runs before the count, so those taken away this look are dropped.
            Wedged();
            foreach (var b in Horde)
            {
                if (!b.IsAlive) continue;
                hordeCount++;
                Steer(b, goal);
                if (OnLine(line, goal, b.transform.position)) hordeAt++;
            }
            SteerBands(goal);

            int ownCount = 0, ownAt = 0;
            foreach (var p in Roster.All)
            {
                var body = p.Body;
                if (body == null || !body.IsAlive) continue;
                ownCount++;
                if (OnLine(line, goal, body.transform.position)) ownAt++;
            }
            if (Peasants != hordeCount) { Peasants = hordeCount; _changed = true; }

            if (Time.time >= _nextReport)
            {
                _nextReport = Time.time + ReportEvery;
                Report(line);
            }

            // Winning back the lost line comes before taking more.
            if (Regained(dt)) return false;

            // Taking goes on alongside regaining, except on the tick the line is won back. Then
            // Line has dropped, and this tick's counts were for the other line.
            float before = Taken;
            // Taking speeds up by 0.2 per extra attacker on the line, up to three times. With
            // takeFor 30, one attacker alone takes it in 30 s, six in 15 s, and eleven or more in
            // 10 s. With no live defender and no bots at all, any live attacker anywhere brings
            // the 3× rate, even with nobody on the line. Defenders alone bring it back down at the
            // base rate.
            float rate = 1f / Mathf.Max(1f, line.takeFor);
            // Nobody to defend at all: the line goes three times as fast.
            if (ownCount == 0 && Bots == 0 && hordeCount > 0) Taken += dt * rate * 3f;
            else if (hordeAt > 0 && ownAt == 0) Taken += dt * rate * Mathf.Min(1f + RatePerPlayer * (hordeAt - 1), 3f);
            else if (ownAt > 0 && hordeAt == 0) Taken -= dt * rate;
            // Contested: stood still.

            Taken = Mathf.Clamp01(Taken);
            // 0.004 is just over one step of the byte Taken is sent as. Smaller moves wait for the
            // once-a-second send.
            if (Mathf.Abs(Taken - before) > 0.004f) _changed = true;
            if (Taken < 1f) return false;

            Line++;
            Taken = 0f;
            Regain = 0f;
            _changed = true;
            if (Line >= SiegeLine.All.Count)
            {
                // Line stays on the last index, so Current and the clients' line number stay in
                // range through the fall.
                Line = SiegeLine.All.Count - 1;
                LineTitle = "";
                EndsAt = Time.time + FallenFor;
                To(Phase.Fallen);
                return false;
            }
            LineTitle = Current.title;
            // Attackers turn to the new line, and defenders who fell are revived on it.
            March();
            RaiseAll(onlyDead: true);
            return true;
        }

        private const float WedgedFor = 30f;
        private const float WedgedClear = 30f;

        /// A peasant stuck with nothing to fight for long enough, and with no defender near, is
        /// taken away.
        private static void Wedged()
        {
            float now = Time.time;
            Unstuck.Clear();
            foreach (var b in Horde)
            {
                // Battering, climbing (Rungs above 0) or fighting a live target all count as busy,
                // and start the count over.
                if (b == null || !b.IsAlive || !b.Stuck || b.Battering || b.Rungs > 0f
                    || (b.Target != null && b.Target.IsAlive)) { StuckSince.Remove(b); continue; }
                if (!StuckSince.TryGetValue(b, out float since)) { StuckSince[b] = now; continue; }
                // Taken away only after WedgedFor (30 s) stuck with no defender within WedgedClear
                // (30).
                if (now - since < WedgedFor || DefenderNear(b.transform.position, WedgedClear)) continue;
                Unstuck.Add(b);
            }
            foreach (var b in Unstuck)
            {
                StuckSince.Remove(b);
                Debug.Log($"[Siege] a peasant wedged at ({b.transform.position.x:0},{b.transform.position.y:0}) " +
                          $"taken away");
                NpcNet.Drop(b);
            }
            // Entries for attackers that left the horde are never removed one by one. This bounds
            // the table instead.
            if (StuckSince.Count > Horde.Count + 16) StuckSince.Clear();
        }

        private static bool DefenderNear(Vector2 at, float reach)
        {
            foreach (var p in Roster.All)
            {
                var b = p.Body;
                if (b != null && b.IsAlive && ((Vector2)b.transform.position - at).sqrMagnitude <= reach * reach) return true;
            }
            return false;
        }

        private const float AtGoal = 2.5f;

        private static bool OnLine(SiegeLine line, Vector2 goal, Vector2 p)
        {
            // Inside the line, or within a step of the spot the attackers are walking to.
            return line.Contains(p) || (p - goal).sqrMagnitude <= AtGoal * AtGoal;
        }

        // --- Getting a taken line back ---

        /// What the defenders have won back of the line last lost, 0..1.
        public static float Regain { get; private set; }
        /// The last line taken: null before any has fallen.
        public static SiegeLine Lost => Line > StartLine && Line - 1 < SiegeLine.All.Count ? SiegeLine.All[Line - 1] : null;

        private const float RegainClear = 3f;

        /// Defenders standing on the line that fell, with no attacker near it, win it back.
        private static bool Regained(float dt)
        {
            var line = Lost;
            if (line == null) return false;

            int hordeAt = 0, ownAt = 0;
            foreach (var b in Horde)
            {
                if (b != null && b.IsAlive && line.Near(b.transform.position, RegainClear)) hordeAt++;
            }
            foreach (var p in Roster.All)
            {
                var body = p.Body;
                if (body != null && body.IsAlive && line.Contains(body.transform.position)) ownAt++;
            }

            float before = Regain;
            float rate = 1f / Mathf.Max(1f, line.takeFor);
            // Regain falls twice as fast as it rises once an attacker is within RegainClear (3) of
            // the lost line. Attackers are counted by nearness, defenders only by standing inside
            // it.
            if (ownAt > 0 && hordeAt == 0) Regain += dt * rate;
            else if (hordeAt > 0) Regain -= dt * rate * 2f;
            Regain = Mathf.Clamp01(Regain);
            if (Mathf.Abs(Regain - before) > 0.004f) _changed = true;
            if (Regain < 1f) return false;

            // Line drops back one, and Stops are cleared through March, since Goal sees a new
            // line.
            Line--;
            Taken = 0f;
            Regain = 0f;
            LineTitle = Current.title;
            _changed = true;
            // The attackers turn back to the line that's theirs to take again.
            March();
            Debug.Log($"[Siege] line {Line} '{LineTitle}' won back");
            return true;
        }

        private const float ReportEvery = 30f;
        private static float _nextReport;
        private static SiegeLine _goalOf;
        private static Vector2 _goal;
        private static bool _goalFound;

        /// Where the stuck ones are and how the line stands, every thirty seconds.
        private static void Report(SiegeLine line)
        {
            StuckAt.Clear();
            int stuck = 0, fighting = 0;
            foreach (var b in Horde)
            {
                if (b == null || !b.IsAlive) continue;
                if (b.Target != null) { fighting++; continue; }
                if (!b.Stuck) continue;
                stuck++;
                var p = (Vector2)b.transform.position;
                // Buckets of 8 units. Floor sends negatives down, so x = -3 falls in the bucket at
                // -8.
                var key = new Vector2Int(Mathf.FloorToInt(p.x / 8f) * 8, Mathf.FloorToInt(p.y / 8f) * 8);
                StuckAt[key] = StuckAt.TryGetValue(key, out int n) ? n + 1 : 1;
            }

            // Worst cluster first.
            var worst = new List<KeyValuePair<Vector2Int, int>>(StuckAt);
            worst.Sort((a, b) => b.Value.CompareTo(a.Value));
            var places = new System.Text.StringBuilder();
            // The five worst clusters at most.
            for (int i = 0; i < worst.Count && i < 5; i++)
                places.Append($" {worst[i].Value} at ({worst[i].Key.x},{worst[i].Key.y})");

            Debug.Log($"[Siege] wave {Wave}{(Resting ? " (rest)" : $" {_waveLeft} to come")} | " +
                      $"line {Line} '{line.title}' taken {Taken:0.00} | peasants {Peasants} fighting {fighting} stuck {stuck}{(stuck > 0 ? " -" + places : "")}");
        }

        // --- The attackers, walking ---

        private const float WayEvery = 2f;
        private const float WayNext = 2.5f;
        private const float WayJoin = 25f;
        private const float WayLost = 12f;
        private const int JoinShort = 4;
        private const float RallyLongest = 25f;
        private const int RallyAhead = 8;

        /// The ways in: points a walker follows to the lines.
        private static readonly List<Vector2[]> Ways = new List<Vector2[]>();
        /// For each way, the index at which it reaches each line (-1 where it doesn't).
        private static readonly List<int[]> WayLines = new List<int[]>();
        private static readonly Dictionary<NpcBrain, (int, int)> Walks = new Dictionary<NpcBrain, (int, int)>();
        private static readonly List<NpcBrain> WalksGone = new List<NpcBrain>();
        /// Where each way stops for the current line.
        private static readonly Dictionary<int, int> Stops = new Dictionary<int, int>();
        private static readonly List<Vector2> Legs = new List<Vector2>();
        /// The index on its way each attacker came on at.
        private static readonly Dictionary<NpcBrain, int> CameOn = new Dictionary<NpcBrain, int>();
        private static bool _waysMade;

        /// Every living attacker turns to the current line.
        private static void March()
        {
            var line = Current;
            if (line == null) return;
            var goal = Goal(line);
            foreach (var b in Horde) if (b != null) Steer(b, goal);
            SteerBands(goal);
        }

        /// Where on the ground the attackers walk to for this line.
        private static Vector2 Goal(SiegeLine line)
        {
            if (line != _goalOf)
            {
                _goalOf = line;
                _goalFound = false;
                _goal = line.At;
                Stops.Clear();
            }
            // Placing is retried on every call until it succeeds. Until then the line's own spot
            // is the goal.
            if (!_goalFound && NavGrid.Place(line.At, 8f, out var stood))
            {
                _goal = stood;
                _goalFound = true;
                Stops.Clear();
            }
            return _goal;
        }

        /// Lays the ways in once: from the drawn horde paths, or from the roads, then from each
        /// spawn no way passes near.
        private static void MakeWays()
        {
            if (_waysMade) return;
            _waysMade = true;
            Ways.Clear();
            WayLines.Clear();
            Stops.Clear();

            var runs = new List<Vector2[]>();
            foreach (var path in HordePath.All) path.Ways(runs, WayEvery);
            bool drawn = runs.Count > 0;
            if (!drawn)
            {
                foreach (var road in Road.All)
                    if (road != null) HordePath.Ways(road.GetComponent<SplineContainer>(), runs, WayEvery);
            }

            // Roads are kept 3 units inside the room.
            var inside = new Rect(Mid.x - HalfX + 3f, Mid.y - HalfY + 3f, HalfX * 2f - 6f, HalfY * 2f - 6f);
            var first = SiegeLine.All.Count > 0 ? SiegeLine.All[0].At : Mid;
            foreach (var points in runs)
            {
                var run = new List<Vector2>();
                // Runs one past the end so the last run is flushed. Road points outside the inset
                // rectangle split a road into runs, and runs under 3 points are dropped. Drawn
                // paths are never split.
                for (int i = 0; i <= points.Length; i++)
                {
                    if (i < points.Length && (drawn || inside.Contains(points[i])))
                    {
                        run.Add(points[i]);
                        continue;
                    }
                    if (run.Count >= 3)
                    {
                        // A road runs toward the first line.
                        if (!drawn && (run[0] - first).sqrMagnitude < (run[run.Count - 1] - first).sqrMagnitude)
                            run.Reverse();
                        var mended = Mend(run);
                        if (mended != null) Ways.Add(mended);
                    }
                    run.Clear();
                }
            }

            int plotted = 0;
            if (SiegeLine.All.Count > 0)
            {
                foreach (var spawn in HordeSpawn.All)
                {
                    // A spawn within its radius plus WayJoin (25) of an existing way gets no way
                    // of its own. Spawns of weight 0 are skipped.
                    if (spawn == null || spawn.weight <= 0f
                        || NearAny(spawn.transform.position, spawn.radius + WayJoin)) continue;
                    var way = Plot(spawn.transform.position, Goal(SiegeLine.All[0]));
                    if (way == null) continue;
                    Ways.Add(way);
                    plotted++;
                }
            }

            Through();
            Debug.Log($"[Siege] {Ways.Count} ways in: {Ways.Count - plotted} from {(drawn ? "the drawn horde paths" : "the roads")}, {plotted} plotted from spawns");
        }

        /// Joins every way to one walk through all the lines, in order.
        private static void Through()
        {
            int count = SiegeLine.All.Count;
            while (WayLines.Count < Ways.Count) WayLines.Add(null);
            // WayLines is padded to Ways first, so it stays index-aligned even when there are no
            // lines.
            if (count == 0) return;

            var stands = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                var line = SiegeLine.All[i];
                stands[i] = NavGrid.Place(line.At, 8f, out var on) ? on : line.At;
                Debug.Log($"[Siege] line {i} '{line.title}' at ({line.At.x:0.0},{line.At.y:0.0}), stood on at ({stands[i].x:0.0},{stands[i].y:0.0})"
                          + (NavGrid.Walkable(line.At) ? "" : " - its spot is not walkable"));
            }

            var through = new List<Vector2> { stands[0] };
            var reached = new int[count];
            for (int i = 1; i < count; i++) reached[i] = -1;
            for (int i = 1; i < count; i++)
            {
                var leg = Plot(stands[i - 1], stands[i]);
                // One failed leg ends the walk, so every later line is left at -1.
                if (leg == null) break;
                for (int k = 1; k < leg.Length; k++) through.Add(leg[k]);
                reached[i] = through.Count - 1;
            }

            for (int w = 0; w < Ways.Count; w++)
            {
                var way = Ways[w];
                int join = -1;
                float best = 15f * 15f;
                for (int i = 0; i < way.Length; i++)
                {
                    float d = (way[i] - stands[0]).sqrMagnitude;
                    if (d <= best) { best = d; join = i; }
                }
                if (join < 0) continue;

                var joined = new List<Vector2>(join + 1 + through.Count);
                for (int i = 0; i <= join; i++) joined.Add(way[i]);
                joined.AddRange(through);
                var at = new int[count];
                // Maps each line's index on the through walk to its index in the joined way. The
                // first join + 1 points come from the way, so through[k] lands at join + 1 + k.
                // For example, with join 10, a line reached at through index 40 sits at 51.
                for (int i = 0; i < count; i++) at[i] = reached[i] < 0 ? -1 : join + 1 + reached[i];
                Ways[w] = joined.ToArray();
                WayLines[w] = at;
            }
            Debug.Log($"[Siege] through the castle: {through.Count} points over {count} lines, reached {System.Array.FindAll(reached, r => r >= 0).Length} of them");
        }

        /// A run of points put on walkable ground, with the gaps between them walked; cut short
        /// where there's no walking on.
        private static Vector2[] Mend(List<Vector2> run)
        {
            var placed = new List<Vector2>();
            foreach (var p in run) if (NavGrid.Place(p, 3f, out var on)) placed.Add(on);
            // Points with no walkable ground within 3 are dropped. Two placed points at least are
            // needed to mend between.
            if (placed.Count < 2) return null;

            var mended = new List<Vector2> { placed[0] };
            int cut = -1;
            for (int i = 1; i < placed.Count; i++)
            {
                var from = mended[mended.Count - 1];
                var to = placed[i];
                if (NavGrid.WalkLine(from, to))
                {
                    mended.Add(to);
                    continue;
                }
                var leg = Plot(from, to);
                // Points are about WayEvery (2) apart, so leg.Length × 2 is roughly the leg's
                // walked length. A gap is refused when the plot ends more than 2 units short, or
                // when it walks more than four times the straight distance plus 12. For a gap of
                // 10 that means more than 26 points.
                if (leg == null || (leg[leg.Length - 1] - to).sqrMagnitude > 4f
                    || leg.Length * 2f > Vector2.Distance(from, to) * 4f + 12f)
                {
                    cut = i;
                    break;
                }
                for (int k = 1; k < leg.Length; k++) mended.Add(leg[k]);
            }
            if (cut >= 0)
                Debug.Log($"[Siege] a way in cut short at ({placed[cut].x:0},{placed[cut].y:0}): no walking on from there");
            // What was mended up to a cut is kept, if it's 3 points or more.
            if (mended.Count < 3) return null;
            return mended.ToArray();
        }

        private static bool NearAny(Vector2 at, float reach)
        {
            foreach (var way in Ways)
                foreach (var p in way)
                    if ((p - at).sqrMagnitude <= reach * reach) return true;
            return false;
        }

        /// A walk over the ground from one spot to another, in steps of WayEvery.
        private static Vector2[] Plot(Vector2 from, Vector2 to)
        {
            // Only the start is placed on the grid. The end is used as given.
            if (NavGrid.Place(from, 8f, out var start)) from = start;
            var points = new List<Vector2> { from };
            var here = from;
            int tries = 0;
            // Up to 40 routes, each continuing from where the last ended, until within 2 units. A
            // route that doesn't move the walker (under 1 unit) ends it.
            while (tries < 40 && (here - to).sqrMagnitude > 4f)
            {
                if (!NavGrid.Route(here, to, Legs) || Legs.Count < 2)
                {
                    Debug.LogWarning($"[Siege] no way over the ground from ({here.x:0},{here.y:0}) to ({to.x:0},{to.y:0})");
                    break;
                }
                var end = Legs[Legs.Count - 1];
                for (int i = 1; i < Legs.Count; i++)
                {
                    var a = Legs[i - 1];
                    var b = Legs[i];
                    int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / WayEvery));
                    for (int j = 1; j <= steps; j++) points.Add(Vector2.Lerp(a, b, (float)j / steps));
                }
                if ((end - here).sqrMagnitude < 1f) break;
                here = end;
                tries++;
            }
            // Under 3 points isn't a way.
            if (points.Count < 3) return null;
            var last = points[points.Count - 1];
            Debug.Log($"[Siege] plotted a way from ({from.x:0},{from.y:0}) to ({last.x:0},{last.y:0}), {points.Count} points");
            return points.ToArray();
        }

        /// The nearest point on any way within reach; short of the line's stop when asked.
        private static bool Nearest(Vector2 at, float reach, out int way, out int index, bool shortOfLine = false)
        {
            MakeWays();
            way = index = -1;
            float best = reach * reach;
            var line = Current;
            bool stopShort = shortOfLine && line != null;
            Vector2 goal = stopShort ? Goal(line) : default;
            for (int w = 0; w < Ways.Count; w++)
            {
                // Joining stops JoinShort (4) points before the way's stop, so a new man has a
                // stretch to walk in on. Ways are made here on first use.
                int last = stopShort ? Mathf.Max(0, Stop(w, goal) - JoinShort) : Ways[w].Length - 1;
                for (int i = 0; i <= last; i++)
                {
                    float d = (Ways[w][i] - at).sqrMagnitude;
                    // The comparison is strict, so a point exactly at reach isn't joined.
                    if (d < best)
                    {
                        best = d;
                        way = w;
                        index = i;
                    }
                }
            }
            return way >= 0;
        }

        /// Where a way stops for the current line: where it reaches the line, or its nearest
        /// point to the goal.
        private static int Stop(int way, Vector2 goal)
        {
            // Stops are cached per way and cleared whenever the goal or the ways change. They must
            // be, as the fallback depends on the goal.
            if (Stops.TryGetValue(way, out int stop)) return stop;
            var lines = way < WayLines.Count ? WayLines[way] : null;
            // Without a recorded reach for this line (no WayLines, or the through walk broke
            // before it), the way's nearest point to the goal is used.
            if (lines != null && Line >= 0 && Line < lines.Length && lines[Line] >= 0)
            {
                Stops[way] = lines[Line];
                return lines[Line];
            }
            var points = Ways[way];
            float best = float.MaxValue;
            stop = points.Length - 1;
            for (int i = 0; i < points.Length; i++)
            {
                float d = (points[i] - goal).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    stop = i;
                }
            }
            Stops[way] = stop;
            return stop;
        }

        /// The start of a wave: those who've come hold a little way along their walk.
        private static bool Rallying =>
            Now == Phase.Holding && !Resting && _waveLeft > 0 && Time.time - _waveBegan < RallyLongest;

        private static void Steer(NpcBrain b, Vector2 goal)
        {
            b.MarchGoal = goal;
            if (!Walks.TryGetValue(b, out var walk) || walk.Item1 < 0 || walk.Item1 >= Ways.Count)
            {
                b.MarchOn = goal;
                return;
            }
            // Progress is written back, since Along moves it on.
            b.MarchOn = Along(ref walk, b.transform.position, goal, CameOn.TryGetValue(b, out int came) ? came : -1);
            Walks[b] = walk;
        }

        /// The next point to walk to along a way, moving on past those already reached.
        private static Vector2 Along(ref (int, int) walk, Vector2 here, Vector2 goal, int joined)
        {
            var points = Ways[walk.Item1];
            int stop = Stop(walk.Item1, goal);
            // Only during rallying, and only for walkers with a recorded join point: they hold
            // RallyAhead (8) points past where they came on, roughly 16 units. NextWave clears
            // CameOn, so earlier waves aren't held back.
            if (Rallying && joined >= 0) stop = Mathf.Min(stop, Mathf.Min(points.Length - 1, joined + RallyAhead));

            // Far off the walk: pick it up again at the nearest point.
            if (walk.Item2 < stop && (here - points[walk.Item2]).sqrMagnitude > WayLost * WayLost)
            {
                // Picked up again only up to the stop, so the walk index may move backward.
                float best = float.MaxValue;
                for (int i = 0; i <= stop; i++)
                {
                    float d = (points[i] - here).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        walk.Item2 = i;
                    }
                }
            }
            while (walk.Item2 < stop && (here - points[walk.Item2]).sqrMagnitude < WayNext * WayNext) walk.Item2++;

            // A walker held short by the rally waits at that point. Only one that reached the
            // way's real stop heads for the goal itself. Points within WayNext (2.5) are passed
            // over before this check.
            if (walk.Item2 >= stop) return stop >= Stop(walk.Item1, goal) ? goal : points[stop];
            return points[walk.Item2];
        }

        // --- Companies ---

        private const float FormLongest = 12f;
        private const float BandPace = 1.8f;

        private static readonly List<Player.NpcBand> Bands = new List<Player.NpcBand>();
        private static readonly Dictionary<Player.NpcBand, (int, int, int)> BandWalks = new Dictionary<Player.NpcBand, (int, int, int)>();
        /// The company being drawn up at its spawn.
        private static readonly List<NpcBrain> Forming = new List<NpcBrain>();
        private static HordeSpawn _formingFrom;
        private static Kind _formingKind;
        private static int _formingSize;
        private static int _bandsMade;
        private static float _formingSince;

        private static int CompanyOf(Kind kind)
        {
            switch (kind)
            {
                // Next excludes the upper bound, so sizes run militia 5–8, men-at-arms 4–6, bowmen
                // 3–5 and peasants 6–10.
                case Kind.Militia: return Dice.Next(5, 9);
                case Kind.ManAtArms: return Dice.Next(4, 7);
                case Kind.Archer: return Dice.Next(3, 6);
                default: return Dice.Next(6, 11);
            }
        }

        private static Player.NpcBand.Shape ShapeOf(Kind kind)
        {
            switch (kind)
            {
                case Kind.Peasant: return Player.NpcBand.Shape.Mob;
                case Kind.Archer: return Player.NpcBand.Shape.Loose;
                default: return Player.NpcBand.Shape.Line;
            }
        }

        private static string BandName(Kind kind)
        {
            switch (kind)
            {
                case Kind.Militia: return "Militia";
                case Kind.ManAtArms: return "Men-at-arms";
                case Kind.Archer: return "Bowmen";
                default: return "Peasants";
            }
        }

        /// Sends the company drawn up so far off as a band.
        private static void DrawUp()
        {
            // Men killed while forming are dropped before the company is counted.
            Forming.RemoveAll(b => b == null || !b.IsAlive);
            // Under two live ones there's nothing to march as a band.
            if (Forming.Count >= 2)
            {
                // The anchor is the members' mean position. The band's goal is given relative to
                // it.
                var anchor = Vector2.zero;
                foreach (var b in Forming) anchor += (Vector2)b.transform.position;
                anchor /= Forming.Count;
                var goal = Current != null ? Goal(Current) : Mid;
                string name = _formingAttacker != null ? _formingAttacker.Name : BandName(_formingKind);
                // Parsed regardless of case. An unknown shape name falls back to the kind's shape.
                var shape = _formingAttacker != null && System.Enum.TryParse(_formingAttacker.Shape, true, out Player.NpcBand.Shape s)
                    ? s : ShapeOf(_formingKind);
                // _bandsMade is never reset by Clear, so band numbers keep counting across rounds.
                var band = new Player.NpcBand(
                    $"{name} {++_bandsMade}", shape, Forming, goal - anchor)
                    { MarchPace = BandPace,
                      Unbreakable = true };
                var start = Forming[0];
                var walk = Walks.TryGetValue(start, out var w) ? w : (-1, 0);
                // The company walks the first man's way from his progress, and rallies from his
                // join point.
                BandWalks[band] = (walk.Item1, walk.Item2, CameOn.TryGetValue(start, out int ci) ? ci : -1);
                Bands.Add(band);
                SteerBand(band, goal);
            }
            Forming.Clear();
            _formingFrom = null;
        }

        /// A company marches along the way its first man came on.
        private static void SteerBand(Player.NpcBand band, Vector2 goal)
        {
            // A member battering a gate holds the company where it is.
            foreach (var member in band.Members)
            {
                // A null goal holds the band where it stands.
                if (member != null && member.IsAlive && member.Battering) { band.Goal = null; return; }
            }

            if (!BandWalks.TryGetValue(band, out var walk) || walk.Item1 < 0 || walk.Item1 >= Ways.Count)
            {
                band.Goal = goal;
                return;
            }
            var state = (walk.Item1, walk.Item2);
            band.Goal = Along(ref state, band.Anchor, goal, BandWalks[band].Item3);
            BandWalks[band] = (state.Item1, state.Item2, walk.Item3);
        }

        private static void SteerBands(Vector2 goal)
        {
            // Walked backward so bands can be removed in place.
            for (int i = Bands.Count - 1; i >= 0; i--)
            {
                var band = Bands[i];
                // A band is dropped once it's gone from NpcBand.All or has no living member.
                if (Player.NpcBand.All.Contains(band)
                    && band.Members.Exists(m => m != null && m.IsAlive))
                {
                    SteerBand(band, goal);
                    continue;
                }
                // All of it dead or gone: done.
                band.Disband();
                BandWalks.Remove(band);
                Bands.RemoveAt(i);
            }
        }

        /// Done with the round, either way.
        private static void ClearBands()
        {
            foreach (var band in Bands) band.Disband();
            Bands.Clear();
            BandWalks.Clear();
            Forming.Clear();
            _formingFrom = null;
        }

        // --- Starting a new one ---

        private static void RaiseAll(bool onlyDead)
        {
            // Respawn can change the roster: copied first.
            var all = new List<Net.PlayerSlot>(Roster.All);
            foreach (var p in all)
            {
                if (onlyDead && p.Body != null && p.Body.IsAlive) continue;
                ModeFlow.Respawn(p, SpawnCause.Respawn);
            }
        }

        // --- Wave sizing ---

        public const float WaveRest = 45f;
        public const float WaveRestGrowth = 10f;
        public const float WaveRestMost = 90f;
        public const float WaveLongest = 180f;
        public const float WaveCleared = 0.8f;
        private const int WaveFirst = 4;
        private const int WaveFirstPerPlayer = 2;
        private const float WaveGrowth = 0.4f;

        /// Most attackers alive at once, with players.
        private static int Cap(int players, float minutes)
        {
            if (players <= 0) return 0;
            // Capped at MostAlive. For example, 3 players give min(40, 10 + 5 × 3) = 25, then the
            // variant's scale is applied.
            return Mathf.RoundToInt(Mathf.Min(MostAlive, AliveBase + PerPlayer * players) * Numbers);
        }

        /// A variant's own scale on every number of attackers.
        private static float Numbers => Variant == null ? 1f : Variant.Numbers;

        /// The rest after a wave: the variant's, or growing with each wave up to a most.
        private static float RestAfter(int wave)
        {
            if (Variant != null && Variant.Rest >= 0f) return Variant.Rest;
            // Without a variant rest: 45 s after wave 1, 55 s after wave 2, and so on. It reaches
            // the 90 s most from wave 6.
            return Mathf.Min(WaveRest + WaveRestGrowth * Mathf.Max(0, wave - 1), WaveRestMost);
        }

        private static int WaveSize(int players, int wave)
        {
            // For example, 3 players on wave 3 give (4 + 2 × 3) × (1 + 0.4 × 2) = 18, before the
            // variant's scale.
            return Mathf.RoundToInt((WaveFirst + WaveFirstPerPlayer * players) *
                                    (1f + WaveGrowth * Mathf.Max(0, wave - 1)) * Numbers);
        }

        /// How fast the owed attackers are fed in.
        private static float Rate(int players)
        {
            // For example, 3 players feed (0.6 + 0.6) = 1.2 men a second, before the variant's
            // scale.
            return (0.6f + RatePerPlayer * players) * Numbers;
        }

        /// One wave's end: when dragged on too long, the rest of it is taken away.
        private static void EndWave(bool dragged)
        {
            if (dragged)
            {
                // Only a dragged wave drops its living attackers. A cleared one leaves the few
                // that remain.
                foreach (var b in Horde) if (b != null && b.IsAlive) NpcNet.Drop(b);
            }
            Resting = true;
            // The rest is sized from the wave just ended.
            RestEndsAt = Time.time + RestAfter(Wave);
            _changed = true;
            RaiseAll(onlyDead: true);
            Debug.Log($"[Siege] wave {Wave} over");
        }

        private static void NextWave(int players)
        {
            Resting = false;
            Wave++;
            _waveLeft = _waveSize = WaveSize(players, Wave);
            _waveBegan = Time.time;
            // Clears the rally join points, so only this wave's men are held.
            CameOn.Clear();
            _lastMade = Time.time;
            _owed = 0f;
            _changed = true;
            Debug.Log($"[Siege] wave {Wave}: {_waveLeft} coming");
        }

        /// How many of the wave are still to come.
        private static int _waveLeft;
        private static int _waveSize;
        private static float _lastMade;
        private static float _waveBegan;

        /// What the attackers' kits are picked against.
        private const string AttackersArms = "Chalice";

        /// Within this of a live defender, a spawn is not open.
        private const float SpawnClear = 22f;

        /// The forming spawn was already not open when picked.
        private static bool _formingNear;

        /// A check on the wave going on now: rest, feed in the next man, or end the wave.
        private static bool Spawn(int players, float dt)
        {
            float now = Time.time;
            float elapsed = now - _began;
            if (players == 0) return false;

            // Nobody comes until the ground is known, or 150 s have gone by.
            if (!_groundKnown)
            {
                // Nobody comes until the grid for the ground is known, or 150 s after Begin. Ways
                // are then laid again on the known ground.
                if (!NavGrid.Known(Ground) && elapsed < 150f) { NavGrid.Want(Ground); return false; }
                _groundKnown = true;
                _waysMade = false;
            }

            if (Resting)
            {
                if (now < RestEndsAt) return false;
                // The next wave starts feeding in this same call.
                NextWave(players);
            }

            // A company marches out when it's whole, the wave is out, it waited too long, or its
            // spawn has a defender near.
            if (Forming.Count > 0 && (Forming.Count >= _formingSize || _waveLeft <= 0
                || now - _formingSince > FormLongest
                || _formingFrom == null || (!_formingNear && !Open(_formingFrom))))
                DrawUp();

            if (_waveLeft <= 0)
            {
                // Rests once few of the wave are left, or when the wave has dragged on too long.
                bool few = Peasants <= Mathf.FloorToInt(_waveSize * (1f - WaveCleared));
                // "Few" is counted against all living attackers, not just this wave's. A wave of
                // 18 rests at floor(18 × 0.2) = 3 or fewer. "Dragged" counts WaveLongest (180 s)
                // from the last man made, not from the wave's start.
                bool dragged = !few && now - _lastMade >= WaveLongest;
                if (!few && !dragged) return false;
                EndWave(dragged);
                return true;
            }

            // Owed men are capped at 4. A long block on the cap can then release only a short
            // burst once room opens.
            _owed = Mathf.Min(_owed + Rate(players) * dt, 4f);
            // Horde.Count also holds dead bodies still in the world. This bound (MostAlive ×
            // Numbers + 32) limits bodies, while Peasants limits the living.
            if (_owed < 1f || Peasants >= Cap(players, 0f) || Horde.Count >= Mathf.RoundToInt(MostAlive * Numbers) + 32) return false;

            if (Forming.Count == 0 || _formingFrom == null)
            {
                _formingFrom = Pick();
                // A spawn already crowded when picked (the Farthest fallback) is remembered as
                // such. Otherwise the defender-near rule would draw the company up straight away.
                _formingNear = _formingFrom != null && !Open(_formingFrom);
                _formingKind = KindIn(Wave);
                // The variant's size is drawn with CompanyMax + 1, since Next excludes its upper
                // bound. Either size is capped by what's left of the wave.
                _formingAttacker = AttackerIn(Wave);
                // The company's own strength when the variant gave it one.
                _formingSize = Mathf.Min(_waveLeft, _formingAttacker != null
                    ? Dice.Next(_formingAttacker.CompanyMin, _formingAttacker.CompanyMax + 1)
                    : CompanyOf(_formingKind));
                _formingSince = now;
            }
            var at = _formingFrom;
            if (at == null) return false;
            var spot = at.Spot(Dice);
            _owed--;
            _waveLeft--;
            _lastMade = now;
            // Counted now rather than at the next Look, so the cap holds for the men made before
            // the recount.
            Peasants++;
            // Joined to the nearest way in, short of the line, when there's one within reach.
            bool bound = Nearest(spot, at.radius + WayJoin, out int way, out int index, shortOfLine: true);
            // A man is put on the grid within 4 of the spawn point. Failing that, he goes near his
            // way's join point, jittered by up to 0.8 each way. Failing both, he goes at the raw
            // point.
            var placed = NavGrid.Place(spot, 4f, out var island);
            var npc = placed ? Make(island, bound ? way : -1, index, _formingKind)
                : bound ? Make(Ways[way][index] + new Vector2((float)Dice.NextDouble() - 0.5f,
                        (float)Dice.NextDouble() - 0.5f) * 1.6f, way, index, _formingKind)
                : Make(spot, -1, -1, _formingKind);
            if (npc != null) Forming.Add(npc);
            if (Forming.Count >= _formingSize) DrawUp();
            return false;
        }

        /// Which kind of company comes: later waves draw on the tougher ones more often.
        private static Kind KindIn(int wave)
        {
            // Shares by wave. Wave 1 is all peasants, and wave 2 is 12 % bowmen. Wave 5 is 10 %
            // men-at-arms, 24 % bowmen, 45 % militia and 21 % peasants. By wave 8 the three reach
            // 40 %, 30 % and 60 %, so the rolls are used up: no peasants come, and militia get the
            // last 30 %.
            float heavy = Mathf.Clamp((wave - 4) * 0.1f, 0f, WaveGrowth);
            float captain = Mathf.Clamp((wave - 2) * 0.15f, 0f, 0.6f);
            float archer = wave >= 2 ? Mathf.Clamp(0.12f + 0.04f * (wave - 2), 0f, 0.3f) : 0f;
            double r = Dice.NextDouble();
            return r < heavy ? Kind.ManAtArms : r < heavy + archer ? Kind.Archer : r < heavy + archer + captain ? Kind.Militia : Kind.Peasant;
        }

        /// A variant's attacker for this wave, by share among those come in by now.
        private static ModSieges.Attacker AttackerIn(int wave)
        {
            if (Variant == null) return null;
            float total = 0f;
            foreach (var a in Variant.Attackers) if (wave >= a.From) total += a.Share;
            // With no attacker yet come in by this wave, the first in the list comes.
            if (total <= 0f) return Variant.Attackers[0];
            double r = Dice.NextDouble() * total;
            // Weighted by Share: r walks down the shares until it runs out.
            foreach (var a in Variant.Attackers) if (wave >= a.From && (r -= a.Share) <= 0) return a;
            return Variant.Attackers[Variant.Attackers.Count - 1];
        }

        /// Takes every worn piece off the body, destroying it.
        private static void Strip(NpcBrain b)
        {
            var wear = b.GetComponent<Player.Outfit>();
            if (wear == null) return;
            // A copy is walked, since TakeOff may change what's worn. Only pieces on this body are
            // taken off.
            foreach (var piece in new List<Player.ArmorPiece>(wear.Worn))
            {
                if (piece == null || !piece.transform.IsChildOf(b.transform)) continue;
                foreach (var lost in wear.TakeOff(piece))
                    if (lost != null)
                    {
                        var p = lost.GetComponentInParent<ItemPickup>();
                        UnityEngine.Object.Destroy(p != null ? p.gameObject : lost.gameObject);
                    }
            }
        }

        /// What a variant's attacker is named, wears and carries.
        private static void Dress(RosterEntry entry, ModSieges.Attacker a)
        {
            entry.Name = a.Name;
            entry.Weapon = a.Weapon;
            entry.OffHand = a.OffHand;
            entry.Clothes.AddRange(a.Clothes);
            entry.Carried.AddRange(a.Carried);
        }

        /// The kit a kind is dressed from, and what it's called.
        private static string KitOf(Kind kind, out string name)
        {
            switch (kind)
            {
                case Kind.Militia:
                    name = "Militiaman";
                    return "militia";
                case Kind.ManAtArms:
                    name = "Man-at-arms";
                    return "manatarms";
                case Kind.Archer:
                    if (Wave >= 4 && Dice.NextDouble() < 0.5)
                    {
                        name = "Crossbowman";
                        return "crossbowman";
                    }
                    name = "Archer";
                    return "hunter";
                default:
                    name = "Peasant";
                    return "peasant";
            }
        }

        /// Thrown weapons, more often in later waves.
        private static void Missiles(RosterEntry entry, Kind kind)
        {
            // Each wave after the first adds 3 % to every throwing chance. On wave 6 a peasant
            // carries an axe 35 % of the time.
            float later = 0.03f * Mathf.Max(0, Wave - 1);
            switch (kind)
            {
                case Kind.Peasant:
                    if (Dice.NextDouble() < 0.2 + later) entry.Carried.Add("thing/Throwingaxe");
                    break;
                case Kind.Militia:
                    // The two axes are rolled only when the javelin roll fails.
                    if (Dice.NextDouble() < 0.45 + later)
                    {
                        entry.Carried.Add("thing/Javelin");
                    }
                    else if (Dice.NextDouble() < 0.3 + later)
                    {
                        entry.Carried.Add("thing/Throwingaxe");
                        entry.Carried.Add("thing/Throwingaxe");
                    }
                    break;
                case Kind.ManAtArms:
                    if (Dice.NextDouble() < 0.3 + later) entry.Carried.Add("thing/Throwingaxe");
                    break;
            }
        }

        /// Kit, look and weapons for a stock attacker of a kind.
        private static void Kitted(RosterEntry entry, Kind kind)
        {
            string kit = KitOf(kind, out string name);
            // The look's seed is stored in the entry alongside the picks made from it.
            int look = Dice.Next();
            var plan = Player.Outfitter.Pick(Player.NpcKit.Find(kit), new System.Random(look), AttackersArms);
            entry.Name = name;
            entry.Kit = kit;
            entry.Look = look;
            entry.Arms = AttackersArms;
            foreach (var piece in plan.Clothes) entry.Clothes.Add(Player.Outfitter.IdOf(piece));
            // Some peasants come unarmed.
            entry.Weapon = kind == Kind.Peasant && Dice.NextDouble() < 0.12 ? "" : Player.Outfitter.IdOf(plan.Weapon);
            entry.OffHand = Player.Outfitter.IdOf(plan.OffHand);
            foreach (var thing in plan.Carried) entry.Carried.Add(Player.Outfitter.IdOf(thing));
            Missiles(entry, kind);
        }

        /// A spawn that serves the current line with no living defender near it.
        private static bool Open(HordeSpawn s)
        {
            if (!s.Serves(Line)) return false;
            float clear = s.radius + SpawnClear;
            var point = (Vector2)s.transform.position;
            foreach (var p in Roster.All)
            {
                var b = p.Body;
                if (b != null && b.IsAlive && ((Vector2)b.transform.position - point).sqrMagnitude <= clear * clear) return false;
            }
            return true;
        }

        private static readonly List<HordeSpawn> OpenSpawns = new List<HordeSpawn>();

        /// An open spawn at random, by weight; the farthest from the defenders when none is open.
        private static HordeSpawn Pick()
        {
            float total = 0f;
            OpenSpawns.Clear();
            foreach (var s in HordeSpawn.All)
            {
                if (s == null || !Open(s)) continue;
                OpenSpawns.Add(s);
                total += s.weight;
            }
            // With no open spawn, or all open weights at 0, the farthest spawn serving the line is
            // used.
            if (total <= 0f) return Farthest();
            float r = (float)Dice.NextDouble() * total;
            foreach (var s in OpenSpawns) { r -= s.weight; if (r <= 0f) return s; }
            return null;
        }

        /// The spawn serving the current line farthest from the nearest living defender.
        private static HordeSpawn Farthest()
        {
            HordeSpawn best = null;
            float score = -1f;
            foreach (var s in HordeSpawn.All)
            {
                if (s == null || !s.Serves(Line)) continue;
                float near = float.MaxValue;
                foreach (var p in Roster.All)
                {
                    var b = p.Body;
                    if (b == null || !b.IsAlive) continue;
                    near = Mathf.Min(near, ((Vector2)b.transform.position - (Vector2)s.transform.position).sqrMagnitude);
                }
                // With no living defender, every spawn scores the same, so the first serving one
                // is kept. Null when no spawn serves the line.
                if (near > score) { score = near; best = s; }
            }
            return best;
        }

        private static NpcBrain Make(Vector2 at, int way, int index, Kind kind)
        {
            var entry = new RosterEntry
            {
                Id = _nextId++, Prefab = "body/NPC",
                Faction = "Bandit", At = at, Facing = (float)Dice.NextDouble() * 360f,
                Wander = 0f
            };
            // A variant's attacker is dressed from its own lists; a stock one from its kind's kit.
            var attacker = _formingAttacker;
            if (attacker != null) Dress(entry, attacker);
            else Kitted(entry, kind);
            var b = RosterSpawner.Spawn(entry);
            if (b == null) return null;
            if (attacker != null && attacker.Skin >= 0) BodyLook.Put(b.gameObject, attacker.Paint, attacker.Skin);
            if (attacker != null)
            {
                // An attacker whose variant lists no clothes comes with none.
                if (attacker.Clothes.Count == 0) Strip(b);
                b.mute = attacker.Skin >= 0;
            }
            // Skill grows with the waves, a little more for the tougher kinds.
            int wave = Mathf.Max(0, Wave - 1);
            float bonus = attacker != null ? 0f
                : kind == Kind.ManAtArms ? 0.25f : kind == Kind.Militia ? 0.1f : 0f;
            float floor = attacker != null ? attacker.Skill : 0.02f;
            b.courage = 1f;
            b.fearless = true;
            float learned = wave * (attacker != null ? attacker.Learns : 1f);
            // The range climbs with each wave after the first. A stock man on wave 5 rolls
            // 0.22–0.49, plus 0.25 for a man-at-arms or 0.1 for militia. Skill never goes over
            // 0.9.
            b.skill = Mathf.Min(0.9f, Random.Range(floor + 0.05f * learned, floor + 0.23f + 0.06f * learned) + bonus);
            b.Reckless = attacker != null && attacker.Reckless;
            if (attacker != null) SiegeShop.Priced(b, attacker.Bounty);
            // ±10 %, so men marching together don't all notice at once.
            b.MarchNotice = attacker != null ? attacker.Notice * Random.Range(0.9f, 1.1f)
                : kind == Kind.Archer ? Random.Range(SpawnClear, 26f) : Random.Range(14f, 18f);
            // Way -1 means no walk, and Steer then sends him straight at the goal. CameOn is where
            // the rally holds him from.
            Walks[b] = (way, index);
            CameOn[b] = index;
            Steer(b, Current != null ? Goal(Current) : Mid);
            Horde.Add(b);
            Unsettled.Add(b);
            _changed = true;
            return b;
        }

        /// On a debug build, profiles ProfileFrames frames once ProfileAt peasants are alive.
        private static void Profile()
        {
            // Runs at most once per session: -1 is not started, above 0 is running, and 0 is done.
            // Clear doesn't reset it.
            if (ProfileAt <= 0 || !Debug.isDebugBuild) return;
            if (_profileEnds < 0 && Peasants >= ProfileAt)
            {
                _profileEnds = Time.frameCount + ProfileFrames;
                UnityEngine.Profiling.Profiler.logFile = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(Application.consoleLogPath) ?? ".", "siege.raw");
                UnityEngine.Profiling.Profiler.enableBinaryLog = true;
                UnityEngine.Profiling.Profiler.enabled = true;
                Debug.Log($"[Siege] profiling {ProfileFrames} frames from {Peasants} peasants to {UnityEngine.Profiling.Profiler.logFile}");
                return;
            }
            if (_profileEnds > 0 && Time.frameCount >= _profileEnds)
            {
                _profileEnds = 0;
                UnityEngine.Profiling.Profiler.enabled = false;
                UnityEngine.Profiling.Profiler.enableBinaryLog = false;
                Debug.Log($"[Siege] profile written, {Peasants} peasants now");
            }
        }

        private static void Settle()
        {
            for (int i = Unsettled.Count - 1; i >= 0; i--)
            {
                if (Unsettled[i] == null || NpcNet.CorpseFor(Unsettled[i], CorpseFor)) Unsettled.RemoveAt(i);
            }
        }

        // --- The numbers ---

        private static void Send()
        {
            foreach (var p in Roster.All)
            {
                // The host's own player reads the statics directly. Only the HUD is made sure of.
                if (p.IsLocal) { SiegeHud.Ensure(); continue; }
                var w = BitWriter.Rent();
                w.U8((byte)Now);
                // The order and widths here must match OnSiege exactly. Taken and Regain go as
                // bytes of 1/255, Held as whole seconds, and the timers as tenths capped at 6553.5
                // s.
                w.U8((byte)Mathf.Clamp(Line, 0, 255));
                w.U8((byte)Mathf.Clamp(Lines, 0, 255));
                w.U8((byte)Mathf.RoundToInt(Taken * 255f));
                w.U16((ushort)Mathf.Clamp(Peasants, 0, 0xFFFF));
                w.U32((uint)Mathf.Max(0f, Held));
                // Tenths of a second.
                w.U16((ushort)Mathf.Min(TimeLeft * 10f, 0xFFFF));
                var line = Wanted;
                // While waiting, the title is the line to step on first, since LineTitle is empty
                // then.
                w.Str8((Now == Phase.Waiting && line != null ? line.title : LineTitle) ?? "", 40);
                w.U8((byte)Mathf.Clamp(Wave, 0, 255));
                w.Bool(Resting);
                w.U16((ushort)Mathf.Min(RestLeft * 10f, 0xFFFF));
                w.U8((byte)Mathf.RoundToInt(Regain * 255f));
                SiegeShop.Write(w, p);
                w.F32(line != null ? line.At.x : 0f);
                w.F32(line != null ? line.At.y : 0f);
                w.F16(line != null ? line.radius : 0f);
                NetEvents.ToOwner(p, NetEvent.Siege, w);
                w.Return();
            }
        }

        private static void OnSiege(uint tick, ref BitReader r)
        {
            // The host keeps its own state.
            if (Authority.Decides) return;
            var was = Now;
            Now = (Phase)r.U8();
            // Mirrors the host clearing blood when a fallen round starts over.
            if (was == Phase.Fallen && Now != Phase.Fallen) Player.Blood.ClearGround();
            Line = r.U8();
            Lines = r.U8();
            Taken = r.U8() / 255f;
            Peasants = r.U16();
            Held = r.U32();
            // Timers arrive as time left and are rebuilt on this clock.
            EndsAt = Time.time + r.U16() / 10f;
            LineTitle = r.Str8(40);
            // Optional tails are read only when there are enough bits for them: 25 bits for wave,
            // rest flag and rest time, 8 for Regain, and 80 for the goal's two floats and
            // half-float.
            if (r.BitsLeft >= 25)
            {
                Wave = r.U8();
                Resting = r.Bool();
                RestEndsAt = Time.time + r.U16() / 10f;
            }
            Regain = r.BitsLeft >= 8 ? r.U8() / 255f : 0f;
            SiegeShop.Read(ref r);
            if (r.BitsLeft >= 80) { _goalAt = new Vector2(r.F32(), r.F32()); _goalRadius = r.F16(); }
            SiegeHud.Ensure();
        }
    }
}

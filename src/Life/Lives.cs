/*
 * Keeps per-village beggars and barber-surgeons, and at most two peddlers on a round of stops, as
 * NPC bodies, but only while some player is close to each one. On the deciding side, Update runs
 * Tick once a second. Tick checks that the feature may run, gathers player positions and rebuilds
 * the plan whenever the village data, the area count or the world clock rate has changed enough.
 * It then makes or lets go each lifer by its distance to the nearest player. Peddler routes are
 * built on demand by RouteOf and cached per stop pair until the next plan. Clients only run the
 * alms and barber hooks once a second.
 */
using System;
using System.Collections.Generic;
using Core;
using static Core.Enums;
using Environment;
using Interaction;
using Unity.Mathematics;
using Modes;
using Net.Bodies;
using Net.Npcs;
using Player;
using UnityEngine;
using World;

namespace Life
{
    /// <summary>Sets down beggars, barber-surgeons and peddlers near the players
    /// and lets them go again when nobody is about.</summary>
    public sealed class Lives : MonoBehaviour
    {
        /// <summary>
        /// SubsystemRegistration runs before any scene loads, so clearing the static here means a
        /// play session started without a domain reload does not find the previous session's runner
        /// and skip Boot.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // A destroyed runner from the last session compares equal to null in Unity but would
            // still block Boot if it were left here.
            _runner = null;
        }

        /// <summary>One per boot.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Guards against a second runner if Boot is ever reached again while the first still
            // exists.
            if (_runner != null) return;
            var go = new GameObject("Lives");
            // The runner survives scene changes, so the lifer records and cached routes outlive a
            // scene load.
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<Lives>();
        }

        /// <summary>
        /// The single live runner; Peddlers reads from it and Boot checks it.
        /// </summary>
        private static Lives _runner;

        /// <summary>Off means no lifers at all.</summary>
        public static bool On = true;

        public static double RobbedAt = double.NegativeInfinity;

        /// <summary>How many are standing about just now.</summary>
        public static int Count { get; private set; }

        /// <summary>Fills <paramref name="into"/> with every set-down peddler's living brain.</summary>
        public static void Peddlers(List<NpcBrain> into)
        {
            // The list is always cleared first, so a caller reusing a buffer gets an empty list
            // when no runner exists yet.
            into.Clear();
            if (_runner == null) return;
            // Peddlers that are not embodied, or whose brain has died, are left out.
            foreach (var pa in _runner._peddlers)
                if (pa.Brain != null && pa.Brain.IsAlive) into.Add(pa.Brain);
        }

        /// <summary>
        /// Each pair is a making radius and a larger letting-go radius. The gap (70 to 130, 110 to
        /// 170) keeps a lifer near the edge from being made and let go on alternate ticks. Barbers
        /// use the beggar pair.
        /// </summary>
        const float BeggarNear = 70f, BeggarGone = 130f;
        const float PeddlerNear = 110f, PeddlerGone = 170f;

        // A lifer who dies stays gone for a day of in-game minutes rather than
        // being set down again on the next tick.
        const double DeadFor = 24 * 60 * 1d;

        /// <summary>
        /// High bits of beggar NPC ids; the low 24 bits come from the key's hash in MakeBeggar.
        /// </summary>
        const uint Ids = 0x7E000000u;
        /// <summary>
        /// High bits of barber NPC ids, combined the same way in MakeBarber.
        /// </summary>
        const uint BarberIds = 0x79000000u;

        /// <summary>
        /// Positions of the players that count for this tick, refilled by Players before anything
        /// is measured.
        /// </summary>
        readonly List<Vector2> _players = new();

        /// <summary>
        /// Road network built from all roads in Plan, used by RouteOf; stays null until a plan with
        /// at least two stops exists.
        /// </summary>
        RoadGraph _roads;

        /// <summary>
        /// Cache of thinned routes keyed by directional indices into _stops, so (a,b) and (b,a) are
        /// built separately; cleared on every replan because the indices change.
        /// </summary>
        readonly Dictionary<(int, int), List<Vector2>> _routes = new();
        /// <summary>
        /// Clock rate the current plan was built with; starts at 0 so the first tick's rate check
        /// always triggers a plan.
        /// </summary>
        float _rate;
        /// <summary>
        /// Unscaled-time deadlines for the three throttled jobs in Update.
        /// </summary>
        float _nextTick;
        float _nextClient;
        float _nextBeg;
        /// <summary>
        /// Snapshot of what the current plan was built from; -1 forces the first Tick to plan.
        /// </summary>
        int _placesVersion = -1, _areas = -1;

        readonly List<Beggar> _beggars = new();
        readonly List<Barber> _barbers = new();
        readonly List<Peddler> _peddlers = new();
        /// <summary>
        /// Peddler stops in key order, with a castle stop last when one is found; PeddlerPlan
        /// indices are mapped back to this list.
        /// </summary>
        readonly List<PeddlerPlan.Stop> _stops = new();

        // ---- the tick -----------------------------------------------------

        void Update()
        {
            // Unscaled time keeps the throttles running while the game's time scale is zero.
            float now = Time.unscaledTime;
            if (Net.Authority.IsClient)
            {
                // Clients make no lifers; they only run the alms and barber hooks, at most once a
                // second.
                if (now >= _nextClient)
                {
                    _nextClient = now + 1f;
                    Alms.ClientTick();
                    BarberCare.OnBarbers();
                }
                return;
            }

            // Begging runs twice as often as the main tick, only for beggars whose brain exists.
            if (now >= _nextBeg)
            {
                _nextBeg = now + 0.5f;
                foreach (var b in _beggars)
                    if (b.Brain != null) Alms.Beg(b.Brain);
            }

            // The heavier tick runs once a second and is timed under the "Lives" label.
            if (now < _nextTick) return;
            _nextTick = now + 1f;
            using (BuildTimes.Time("Lives"))
                Tick();
        }

        void Tick()
        {
            bool online = Net.Authority.Online;
            // Offline, only the local player's body counts; online, local stays null so Players
            // reads every live player body.
            PlayerMovement local = online ? null : Net.Roster.Local?.Body;
            // Any failing condition lets every lifer go at once. Online, this instance must both
            // decide and be serving NPCs; offline, a local body is required.
            bool live = On && ValleyRelief.Active != null && GameModes.Allows(Modes.Feature.Villagers)
                && (online ? Net.Authority.Decides && NpcNet.Serving : local != null);
            if (!live)
            {
                LetAllGo();
                return;
            }

            // Refreshed before the plan check, so every lifer in this tick is measured against the
            // same positions.
            Players(local);

            float rate = Rate;
            // The plan is rebuilt when village places change, an area appears or vanishes, or the
            // clock rate drifts by more than 10 percent of the planned rate. For example, planned
            // 2.0: 2.15 keeps the plan, 2.3 rebuilds it. A rebuild lets every current body go
            // first, because Plan replaces the records that hold them.
            if (_placesVersion != Law.Reputation.PlacesVersion || _areas != VillageArea.All.Count
                || Mathf.Abs(rate - _rate) > _rate * 0.1f)
            {
                LetAllGo();
                _rate = rate;
                Plan();
                _placesVersion = Law.Reputation.PlacesVersion;
                _areas = VillageArea.All.Count;
            }

            TickBeggars();
            TickBarbers();
            TickPeddlers();
            Alms.Prune();
            BarberCare.OnBarbers();

            // Barbers are not counted; only embodied beggars and peddlers are.
            int count = 0;
            foreach (var b in _beggars) count += b.Body != null ? 1 : 0;
            foreach (var p in _peddlers) count += p.Body != null ? 1 : 0;
            Count = count;
        }

        static float Rate
        {
            get
            {
                // With no clock the rate is 1. Otherwise it is minutes per second times the speed
                // multiplier, clamped to 0.05..60; for example 30 × 4 = 120 is held at 60.
                var clock = WorldClock.Instance;
                if (clock == null) return 1f;
                return Mathf.Clamp(clock.minutesPerSecond * clock.SpeedMultiplier, 0.05f, 60f);
            }
        }

        void Players(PlayerMovement player)
        {
            _players.Clear();
            // A local body replaces the player list entirely, so offline only that one position is
            // used.
            if (player != null)
            {
                _players.Add(player.transform.position);
                return;
            }

            var all = PlayerBodies.All;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].IsAlive) _players.Add(all[i].transform.position);
        }

        float Nearest(Vector2 at)
        {
            float best = float.PositiveInfinity;
            for (int i = 0; i < _players.Count; i++)
                best = Mathf.Min(best, (_players[i] - at).sqrMagnitude);
            // Squared distances are compared and a single square root is taken at the end. With no
            // players it stays positive infinity, so every embodied lifer is past its letting-go
            // radius and none is made.
            return float.IsPositiveInfinity(best) ? best : Mathf.Sqrt(best);
        }

        // ---- the places ---------------------------------------------------

        void Plan()
        {
            // All records are rebuilt from scratch; callers let every body go first, since the old
            // records are the only hold on those bodies.
            _beggars.Clear();
            _barbers.Clear();
            _peddlers.Clear();
            _stops.Clear();
            _routes.Clear();

            var lodging = new List<Vector2>();

            foreach (var area in VillageArea.All)
            {
                if (area == null || !area.isActiveAndEnabled) continue;

                // Areas whose outline, taken with the argument 4, has fewer than three points are
                // skipped, as are those whose point average lies outside the current mode's world.
                var outline = area.Outline(4);
                if (outline.Count < 3) continue;

                Vector2 mid = Vector2.zero;
                foreach (var p in outline) mid += p;
                mid /= outline.Count;
                if (!GameModes.Current.InWorld(mid)) continue;

                var book = VillageBook.Of(area);

                // Beggar and barber seats need the village book; without it the area still gets a
                // peddler stop.
                if (book != null && BeggarSeat(area, book, out var b)) _beggars.Add(b);
                if (book != null && BarberSeat(area, book, out var ba)) _barbers.Add(ba);

                // The peddler stops on the green if there is one, else at the tavern front, else
                // at the well, else at the outline's average point.
                Vector2 at = book?.Green ??
                    (book?.Tavern != null ? book.Tavern.Front
                     : (book?.Well ?? mid));
                _stops.Add(new PeddlerPlan.Stop { Key = area.name, At = at, Tavern = book?.Tavern != null || area.tavern });
                // Lodging is kept index-aligned with _stops: the tavern front, or the front of the
                // lived household nearest the stop.
                lodging.Add(book?.Tavern != null ? book.Tavern.Front : NearestHouse(book, at));
            }

            // Sorting by key makes stop order independent of the order of VillageArea.All. The
            // castle stop is appended after, so it is always last.
            SortStops(lodging);
            if (CastleStop(out var castle)) { _stops.Add(new PeddlerPlan.Stop { Key = "castle", At = castle, Tavern = false }); lodging.Add(castle); }

            // With fewer than two stops no peddler is planned, though beggars and barbers already
            // added stay.
            if (_stops.Count < 2) return;

            _roads = new RoadGraph(Lanes(), 8f);
            // The value passed as units per minute shrinks as the clock speeds up; at rate 2 it is
            // 1.45 / 2 = 0.725, and the floor of 0.05 caps it at 29.
            float unitsPerMinute = 1.45f / Mathf.Max(0.05f, _rate);
            // Four or more stops give a second peddler walking the same stops and lodgings in
            // reverse.
            var ways = _stops.Count >= 4 ? 2 : 1;

            for (int w = 0; w < ways; w++)
            {
                var order = new List<PeddlerPlan.Stop>(_stops);
                var places = new List<Vector2>(lodging);
                if (w == 1) { order.Reverse(); places.Reverse(); }

                var p = new Peddler { Index = w, Key = $"life:peddler:{w}", Lodging = places.ToArray(), Runner = this };

                // Route is keyed on the base graph's stop indices, not this plan's.
                var map = new int[order.Count];
                // Plan indices are mapped back to _stops indices, so both peddlers share one route
                // cache. In the reversed plan, index 0 maps to the last base stop.
                for (int i = 0; i < order.Count; i++) map[i] = _stops.IndexOf(order[i]);

                // Each peddler gets a different fixed seed, 1438 for the first and 9357 for the
                // second, and measures legs by the cached road route length.
                p.Plan = new PeddlerPlan(order, 1438 + w * 7919, unitsPerMinute,
                    (a, b) => RouteLength(map[a], map[b]));
                p.Map = map;
                _peddlers.Add(p);
            }
        }

        void SortStops(List<Vector2> lodging)
        {
            var pairs = new List<(PeddlerPlan.Stop, Vector2)>();
            for (int i = 0; i < _stops.Count; i++) pairs.Add((_stops[i], lodging[i]));
            // Ordinal compare gives the same order on every machine. Stops and lodgings are sorted
            // as pairs so their indices stay aligned.
            pairs.Sort((a, b) => string.CompareOrdinal(a.Item1.Key, b.Item1.Key));
            _stops.Clear();
            lodging.Clear();
            foreach (var (s, l) in pairs) { _stops.Add(s); lodging.Add(l); }
        }

        static Vector2 NearestHouse(VillageBook book, Vector2 at)
        {
            // Without a book, or with no lived household, the stop itself is the lodging.
            if (book == null) return at;
            var best = at;
            float d2 = float.MaxValue;
            foreach (var h in book.Households)
            {
                if (!h.Lived) continue;
                float d = (h.Front - at).sqrMagnitude;
                if (d < d2) { d2 = d; best = h.Front; }
            }
            return best;
        }

        static bool BeggarSeat(VillageArea area, VillageBook book, out Beggar beggar)
        {
            beggar = null;

            Vector2 door, inside, outward;
            // A church with pews is preferred; its door, inside seat and outward direction come
            // from ChurchDoor. Otherwise the tavern is used, and with neither there is no beggar.
            if (book.Pews.Count > 0)
            {
                var grounds = new List<Vector2>(book.Pews.Count);
                var faces = new List<Vector2>(book.Pews.Count);
                foreach (var p in book.Pews) { grounds.Add(p.Ground); faces.Add(p.Faces); }

                LifeRules.ChurchDoor(grounds, faces, book.Altar?.Ground, out door, out inside, out outward);
            }
            else if (book.Tavern != null)
            {
                var h = book.Tavern;
                // Outward is taken from the tavern's middle toward its front, falling back to
                // straight down when the two nearly coincide, which avoids normalising a zero
                // vector.
                var o = h.Front - h.Middle;
                if (o.sqrMagnitude < 0.0001f) o = Vector2.down;
                o.Normalize();
                door = h.Front;
                // The seat is 0.8 out from the door and 1.6 along the left perpendicular (-o.y,
                // o.x). With o = (0,-1): door + (0,-0.8) + (1.6,0).
                inside = door + o * 0.8f + new Vector2(-o.y, o.x) * 1.6f;
                outward = o;
            }
            else return false;

            // Facing is the outward angle in degrees, so a seat facing (0,-1) gets -90.
            beggar = new Beggar
            {
                Village = area.name,
                Door = door,
                Seat = new Alms.Seat
                {
                    Id = $"beg/{area.name}",
                    At = inside,
                    Facing = Mathf.Atan2(outward.y, outward.x) * Mathf.Rad2Deg,
                },
            };
            return true;
        }

        /// <summary>A stop just outside the castle gate nearest to the villages.</summary>
        bool CastleStop(out Vector2 stop)
        {
            // Fails when no object of that name exists, no stops exist yet, or the castle lies
            // outside the current world.
            stop = default;
            var castle = GameObject.Find("SasovCastle");
            if (castle == null || _stops.Count == 0) return false;
            var castleAt = (Vector2)castle.transform.position;
            if (!GameModes.Current.InWorld(castleAt)) return false;

            // Nearest stop to the castle, not stop 0.
            var origin = _stops[0].At;
            // The gate chosen is the one closest to the village stop nearest the castle, so the
            // castle leg joins the round on the castle's village side.
            foreach (var s in _stops)
                if ((s.At - castleAt).sqrMagnitude < (origin - castleAt).sqrMagnitude) origin = s.At;

            float best = float.MaxValue;
            bool found = false;
            foreach (var c in CastleArea.All)
            {
                if (c == null) continue;
                // Only castle areas within 160 units of the castle object are searched; the
                // squares are compared to avoid a root.
                if (((Vector2)c.transform.position - castleAt).sqrMagnitude > 160f * 160f) continue;
                foreach (var w in c.walls)
                {
                    if (w == null || !w.TryGetComponent<UnityEngine.Splines.SplineContainer>(out var spline)
                        || spline.Splines.Count == 0) continue;

                    // Built gates take precedence over the declared gate list when any exist.
                    IReadOnlyList<CastleWall.Gate> gates = w.BuiltGates.Count > 0 ? w.BuiltGates : w.gates;
                    foreach (var gate in gates)
                    {
                        // Gates narrower than 1.6 are skipped. A gate's position is its clamped
                        // fraction along the wall's first spline.
                        if (gate == null || gate.width < 1.6f) continue;
                        float3 cfloat3 = spline.EvaluatePosition(0, Mathf.Clamp01(gate.at));
                        var c2 = new Vector2(cfloat3.x, cfloat3.y);
                        float d = (c2 - origin).sqrMagnitude;
                        if (d >= best) continue;
                        best = d;
                        var outward = c2 - castleAt;
                        // The stop sits 4 units beyond the gate, away from the castle centre, with
                        // straight down as the fallback direction.
                        stop = c2 + (outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector2.down) * 4f;
                        found = true;
                    }
                }
            }
            return found;
        }

        // ---- roads --------------------------------------------------------

        static List<Vector2[]> Lanes()
        {
            var lanes = new List<Vector2[]>();
            foreach (var road in Road.All)
            {
                // Every spline of every road becomes a polyline. Splines shorter than 6 units are
                // dropped.
                if (road == null || !road.TryGetComponent<UnityEngine.Splines.SplineContainer>(out var spline)) continue;
                for (int s = 0; s < spline.Splines.Count; s++)
                {
                    float len = spline.CalculateLength(s);
                    if (len < 6f) continue;
                    // Samples are at most 6 units apart. A 20-unit spline gets ceil(20/6)+1 = 5
                    // points at t = 0, 0.25, 0.5, 0.75 and 1.
                    int n = Mathf.CeilToInt(len / 6f) + 1;
                    var lane = new Vector2[n];
                    for (int i = 0; i < n; i++)
                    {
                        float3 p = spline.EvaluatePosition(s, (float)i / (n - 1));
                        lane[i] = new Vector2(p.x, p.y);
                    }
                    lanes.Add(lane);
                }
            }
            return lanes;
        }

        internal List<Vector2> RouteOf(int a, int b)
        {
            // Routes are built once per ordered stop pair and reused until the next Plan clears
            // the cache.
            if (_routes.TryGetValue((a, b), out var cached)) return cached;
            var route = new List<Vector2>();
            // The road graph is tried first with the value 80 passed along. When there is no graph
            // or no route, the leg falls back to a straight line.
            if (_roads == null || !_roads.Route(_stops[a].At, _stops[b].At, route, 80f))
            {
                route.Clear();
                // The straight fallback is cut into segments of at most 18 units. A 50-unit leg
                // gives n = 3 and points at 0, 1/3, 2/3 and 1.
                int n = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(_stops[a].At, _stops[b].At) / 18f));
                for (int i = 0; i <= n; i++) route.Add(Vector2.Lerp(_stops[a].At, _stops[b].At, (float)i / n));
            }
            // Both road and straight routes are thinned at 18 units before caching, so lengths and
            // positions along them come from the same list.
            var done = RoadGraph.Thinned(route, 18f);
            _routes[(a, b)] = done;
            return done;
        }

        float RouteLength(int a, int b) => RoadGraph.Length(RouteOf(a, b));

        // ---- lifers -------------------------------------------------------

        void TickBeggars()
        {
            var now = Acquaintance.Now;
            foreach (var b in _beggars)
            {
                if (b.Body != null)
                {
                    // A body whose brain is gone or dead is dropped from the record without LetGo,
                    // and the beggar is held back for DeadFor.
                    if (b.Brain == null || !b.Brain.IsAlive)
                    {
                        Alms.Unseat(b.Brain);
                        DropPlace(b);
                        b.Body = null;
                        b.Brain = null;
                        b.DeadUntil = now + DeadFor;
                        continue;
                    }
                }

                // An embodied beggar is measured from where its body stands; an absent one from
                // its seat.
                float nearest = Nearest(b.Body != null ? (Vector2)b.Body.transform.position : b.Seat.At);
                if (b.Body != null) { if (nearest > BeggarGone) LetGo(b); continue; }
                if (nearest > BeggarNear || now < b.DeadUntil) continue;
                // Making can fail quietly, for example when the nav grid is not ready; the next
                // tick then tries again.
                MakeBeggar(b);
            }
        }

        void MakeBeggar(Beggar b)
        {
            // A 16×16 rectangle centred on the seat is requested from the nav grid, and nothing is
            // made until that area is known.
            var footprint = new Rect(b.Seat.At - Vector2.one * 8, Vector2.one * 16);
            NavGrid.Want(footprint);
            if (!NavGrid.Known(footprint)) return;

            // Seat and door are snapped to walkable ground within 3 units only once per record;
            // the snapped points are kept, so later spawns skip this.
            if (!b.Placed)
            {
                if (NavGrid.Place(b.Seat.At, radius: 3f, out var p)) b.Seat.At = p;
                if (NavGrid.Place(b.Door, radius: 3f, out var d)) b.Door = d;
                b.Placed = true;
            }

            string key = $"life:beggar:{b.Village}";
            // The id keeps the fixed high byte and takes the low 24 bits from the key's hash, so
            // the same village gets the same id each time.
            var go = Body(b.Seat.At, "Beggar", key, Ids | (uint)(Hash(key) & 0xFFFFFF),
                out bool asleep, kit: "peasant");
            if (go == null) return;

            var brain = go.GetComponent<NpcBrain>();
            b.Body = go;
            b.Brain = brain;
            // The spot made for the seat is owned by the record and destroyed by DropPlace when
            // the beggar goes.
            b.Place = Alms.Place(b.Seat, brain);
            brain.SetHome(b.Seat.At);

            var plan = Schedule(go);
            plan.travelSpeed = 0.3f;
            // Begging from 7.5 and going in at 19, with the day read as hours by the schedule.
            plan.blocks.Add(new NpcSchedule.Block { name = "Begging", start = 7.5f,
                activity = new UseSpotActivity { spot = b.Place } });
            plan.blocks.Add(new NpcSchedule.Block { name = "Porch", start = 19,
                activity = new InsideActivity { door = b.Door } });

            // Waking comes only after the schedule has its blocks, as Body requires for offline
            // bodies.
            if (asleep) BodyKit.Wake(go);
            Alms.Take(brain, b.Seat);
        }

        static void DropPlace(Beggar b)
        {
            // Destroys the spot's whole game object, not just the component.
            if (b.Place != null) UnityEngine.Object.Destroy(b.Place.gameObject);
            b.Place = null;
        }

        void LetGo(Beggar b)
        {
            // Order matters: the seat is freed while the brain reference still exists, then the
            // spot and body go.
            Alms.Unseat(b.Brain);
            DropPlace(b);
            LetGo(b.Body);
            b.Body = null;
            b.Brain = null;
        }

        // ---- a barber -----------------------------------------------------

        static bool BarberSeat(VillageArea area, VillageBook book, out Barber barber)
        {
            barber = null;
            // A barber needs a tavern and the Trading feature.
            if (book.Tavern == null || !GameModes.Allows(Modes.Feature.Trading)) return false;
            var h = book.Tavern;
            var o = h.Front - h.Middle;
            if (o.sqrMagnitude < 0.0001f) o = Vector2.down;
            o.Normalize();
            barber = new Barber
            {
                Village = area.name,
                Door = h.Front,
                At = h.Front + o * 1.2f + new Vector2(-o.y, o.x) * -2.2f,
            };
            return true;
        }

        void TickBarbers()
        {
            var now = Acquaintance.Now;
            foreach (var b in _barbers)
            {
                // As with beggars, a dead barber is forgotten without LetGo and held back for
                // DeadFor.
                if (b.Body != null && (b.Brain == null || !b.Brain.IsAlive))
                {
                    b.Body = null; b.Brain = null;
                    b.DeadUntil = now + DeadFor;
                    continue;
                }

                var at = b.Body != null ? (Vector2)b.Body.transform.position : b.At;
                float nearest = Nearest(at);
                // Barbers reuse the beggar radii: let go beyond 130, made within 70.
                if (b.Body != null) { if (nearest > BeggarGone) { LetGo(b.Body); b.Body = null; b.Brain = null; } continue; }
                if (nearest > BeggarNear || now < b.DeadUntil) continue;
                MakeBarber(b);
            }
        }

        void MakeBarber(Barber b)
        {
            var footprint = new Rect(b.At - Vector2.one * 8, Vector2.one * 16);
            NavGrid.Want(footprint);
            if (!NavGrid.Known(footprint)) return;

            if (!b.Placed)
            {
                // The stand and door are snapped once, as for beggars.
                if (NavGrid.Place(b.At, radius: 3f, out var p)) b.At = p;
                if (NavGrid.Place(b.Door, radius: 3f, out var d)) b.Door = d;
                b.Placed = true;
            }

            string key = $"life:barber:{b.Village}";
            var go = Body(b.At, "Barber-surgeon", key, BarberIds | (uint)(Hash(key) & 0xFFFFFF),
                out bool asleep, kit: "peasant");
            if (go == null) return;

            var brain = go.GetComponent<NpcBrain>();
            b.Body = go;
            b.Brain = brain;
            brain.SetHome(b.At);

            var plan = Schedule(go);
            plan.travelSpeed = 0.35f;
            // Barbering wanders within 1.2 units of the stand from 7; indoors from 20.
            plan.blocks.Add(new NpcSchedule.Block { name = "Barbering", start = 7,
                activity = new WanderActivity { place = b.At, radius = 1.2f } });
            plan.blocks.Add(new NpcSchedule.Block { name = "Indoors", start = 20,
                activity = new InsideActivity { door = b.Door } });

            if (asleep) BodyKit.Wake(go);

            // The barber is set up as a merchant only after it is awake.
            Merchant.Seat
            (
                go,
                "Barber",
                key,
                "Barber-surgeon"
            );
        }

        // ---- peddlers -----------------------------------------------------

        void TickPeddlers()
        {
            var now = Acquaintance.Now;
            foreach (var p in _peddlers)
            {
                // A dead peddler waits DeadFor before its plan may put it back in the world.
                if (p.Body != null && (p.Brain == null || !p.Brain.IsAlive))
                {
                    p.Body = null; p.Brain = null;
                    p.DeadUntil = now + DeadFor;
                    continue;
                }

                if (p.Body != null)
                {
                    // Distance is measured from the body, which may have walked far from where the
                    // plan started it.
                    if (Nearest(p.Body.transform.position) > PeddlerGone) { LetGo(p.Body); p.Body = null; p.Brain = null; }
                    continue;
                }

                if (now < p.DeadUntil) continue;
                // An absent peddler still follows its plan in time, so it reappears wherever the
                // plan says it should be now, even mid-route.
                var at = p.WhereNow(out var w);
                if (Nearest(at) > PeddlerNear) continue;
                MakePeddler(p, at, w);
            }
        }

        void MakePeddler(Peddler p, Vector2 at, PeddlerPlan.Where w)
        {
            var footprint = new Rect(at - Vector2.one * 8, Vector2.one * 16);
            NavGrid.Want(footprint);
            if (!NavGrid.Known(footprint)) return;

            // The spawn point is snapped to walkable ground within 4 units, or kept as is when
            // nothing is found.
            if (NavGrid.Place(at, radius: 4, out var q)) at = q;

            // The peddler id is a fixed prefix ORed with the peddler's index, so the two peddlers
            // get distinct ids.
            var go = Body(at, "Peddler", p.Key, 0x7EF00000u | (uint)p.Index,
                out bool asleep, kit: "peasant", side: Faction.Civilian, armed: false);
            if (go == null) return;

            var brain = go.GetComponent<NpcBrain>();
            p.Body = go;
            p.Brain = brain;

            // The peddler always carries a torch, but only outdoors, and only against its own
            // faction's torch setting.
            brain.torchFactions = new[] { brain.faction };
            brain.torchChance = 1f;
            brain.torchOutdoorsOnly = true;

            var plan = Schedule(go);
            plan.travelSpeed = 0.32f;
            plan.leaveEarly = false;
            // A single block starting at 0 keeps PeddlerActivity in charge all day; leaveEarly is
            // turned off for it.
            plan.blocks.Add(new NpcSchedule.Block { name = "Round", start = 0,
                activity = new PeddlerActivity(p) });

            if (asleep) BodyKit.Wake(go);
            Merchant.Seat
            (
                go,
                "Craftsman",
                p.Key,
                "Peddler"
            );
        }

        // ---- bodies -------------------------------------------------------

        /// <summary>Makes an NPC body at <paramref name="at"/>: through the NPC
        /// maker when online, otherwise from the NPC prefab, dressed from the kit.
        /// Off the network the body comes back asleep, so the caller wakes it
        /// once its schedule is in.</summary>
        public static GameObject Body(Vector2 at, string name, string key, uint id,
            out bool asleep, string kit = "peasant", Faction side = Faction.Civilian, bool armed = false)
        {
            asleep = false;
            // Online, NpcMaker builds the body and asleep stays false; offline, the body comes
            // from the prefab.
            if (Net.Authority.Online)
            {
                var made = NpcMaker.Make(new NpcMaker.Order
                {
                    Name = name, Kit = kit, Side = side, Unarmed = !armed,
                    Key = key, Id = id,
                }, at, Vector2.down);

                return made == null ? null : made.gameObject;
            }

            var prefab = PrefabTable.Get("body/NPC");
            if (prefab == null) return null;

            var go = BodyKit.Make(prefab, new Vector3(at.x, at.y, 0));
            go.name = name;

            var brain = go.GetComponent<NpcBrain>();
            if (brain == null)
            {
                // Could become null if the prefab lacks NPCBrain.
                Destroy(go.transform.parent != null ? go.transform.parent.gameObject : go);
                return null;
            }

            brain.faction = side;
            // The dress is seeded from the key's hash, so the same lifer is dressed the same way
            // each time it is made.
            var weapons = Outfitter.Dress(brain, NpcKit.Find(kit), null, Hash(key), false);
            // Unarmed bodies have weapon, off-hand and carried items stripped after dressing.
            if (weapons != null && !armed)
            {
                weapons.weapon = null;
                weapons.offHand = null;
                weapons.carried = global::System.Array.Empty<GameObject>();
            }

            asleep = true;
            return go;
        }

        /// <summary>The body's schedule, added if missing, with its blocks cleared.</summary>
        public static Player.NpcSchedule Schedule(GameObject body)
        {
            // The schedule is reused when present and its blocks are cleared, so callers always
            // start from an empty day.
            if (!body.TryGetComponent<Player.NpcSchedule>(out var plan))
                plan = body.AddComponent<Player.NpcSchedule>();
            plan.blocks.Clear();
            return plan;
        }

        /// <summary>Lets a lifer's body go: shelved while the NPC server is
        /// serving, destroyed otherwise.</summary>
        public static void LetGo(GameObject body)
        {
            if (body == null) return;

            // While serving, a body with a brain is never destroyed here: a living one is shelved
            // and a dead one is left untouched.
            if (NpcNet.Serving && body.TryGetComponent<NpcBrain>(out var brain))
            {
                if (brain.IsAlive) NpcNet.Shelve(brain);
                return;
            }

            Destroy(body);
        }

        void LetAllGo()
        {
            // Beggars go through their own LetGo so their seat and spot are freed too. Every
            // record is cleared whether or not it had a body.
            foreach (var b in _beggars) if (b.Body != null) LetGo(b);
            foreach (var b in _barbers) { if (b.Body != null) LetGo(b.Body); b.Body = null; b.Brain = null; }
            foreach (var p in _peddlers) { if (p.Body != null) LetGo(p.Body); p.Body = null; p.Brain = null; }
            Count = 0;
        }

        public static int Hash(string s)
        {
            // This is 32-bit FNV-1a over UTF-16 chars, masked to a non-negative value. It depends
            // only on the string, so ids and dress seeds stay stable from run to run.
            unchecked
            {
                int h = (int)2166136261u;
                foreach (char c in s) h = (h ^ c) * 16777619;
                return h & int.MaxValue;
            }
        }

        // ---- records ------------------------------------------------------

        sealed class Beggar
        {
            /// <summary>
            /// The village name, used in the seat id and the NPC key.
            /// </summary>
            public string Village;
            public Alms.Seat Seat;
            public Vector2 Door;
            public GameObject Body;
            public NpcBrain Brain;
            public Spot Place;
            /// <summary>
            /// Set once the seat and door have been snapped to the nav grid.
            /// </summary>
            public bool Placed;
            /// <summary>
            /// Acquaintance time before which the beggar may not be made again; negative infinity
            /// means it may be made at once.
            /// </summary>
            public double DeadUntil = double.NegativeInfinity;
        }

        sealed class Barber
        {
            public string Village;
            /// <summary>
            /// The barber's stand, snapped to the nav grid once when Placed is first set.
            /// </summary>
            public Vector2 At;
            public Vector2 Door;
            public GameObject Body;
            public NpcBrain Brain;
            public bool Placed;
            public double DeadUntil = double.NegativeInfinity;
        }

        public sealed class Peddler
        {
            public int Index;
            public string Key;
            public PeddlerPlan Plan;
            /// <summary>
            /// Lodging points in this peddler's plan order; the second peddler's are reversed along
            /// with its stops.
            /// </summary>
            public Vector2[] Lodging;
            /// <summary>
            /// Plan stop index to base stop index in the runner's stop list, used only for route
            /// lookups.
            /// </summary>
            public int[] Map;
            public GameObject Body;
            public NpcBrain Brain;
            /// <summary>
            /// The runner that owns the route cache; Route goes through it.
            /// </summary>
            internal Lives Runner;
            public double DeadUntil = double.NegativeInfinity;

            public Vector2 StopAt(int stop) => Plan.Stops[stop].At;

            public Vector2 LodgingOf(int stop)
            {
                // An index outside the lodging list falls back to the stop's own point.
                if (stop < 0 || stop >= Lodging.Length) return StopAt(stop);
                return Lodging[stop];
            }

            public List<Vector2> Route(int from, int to) => Runner.RouteOf(Map[from], Map[to]);

            public Vector2 WhereNow(out PeddlerPlan.Where w)
            {
                // The plan is read at the current Acquaintance time. While walking, the position
                // is w.Along along the cached route from From to To; while lodging, it is the
                // lodging of From; otherwise it is the stop From.
                w = Plan.At(Acquaintance.Now);
                if (w.Doing == PeddlerPlan.Doing.Walking)
                    return RoadGraph.Along(Route(w.From, w.To), w.Along, out _);
                return w.Doing == PeddlerPlan.Doing.Lodging ? LodgingOf(w.From) : StopAt(w.From);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using Core;
using static Core.Enums;
using Environment;
using Interaction;
using Modes;
using Net;
using Net.Bodies;
using Net.Npcs;
using Testing;
using UnityEngine;
using UnityEngine.Splines;
using World;

namespace Player
{
    /// <summary>Ordinary people for the world to have, around the villages and along the roads</summary>
    public sealed class AmbientFolk : MonoBehaviour
    {
        public static bool On = true;

        public static int GuardsPerVillage = 2;
        public static int FolkPerVillage = 12;
        public static int RoadFolk = 6;

        /// <summary>
        /// The online budget: how many village people may be kept at once, counted by each
        /// village's Size.
        /// </summary>
        public static int MostOnline = 100;

        public static int Count { get; private set; }

        static readonly Queue<GameObject> ToLetGo = new Queue<GameObject>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            ToLetGo.Clear();
            // Cleared when the play session starts, so bodies and ids from the last one are not
            // carried over when statics outlive it.
            _nextId = 0;
        }

        static AmbientFolk _runner;
        float _nextLook;

        /// <summary>The people of one place the game put somewhere, kept while somebody is near it</summary>
        sealed class Placed
        {
            public Vector2 Middle;
            public float Made;                       // When the last of them was made
            public readonly List<GameObject> Folk = new List<GameObject>();
            public readonly Queue<Func<GameObject>> ToMake = new Queue<Func<GameObject>>();
        }

        readonly Dictionary<UnityEngine.Object, Placed> _placed = new Dictionary<UnityEngine.Object, Placed>();
        readonly List<UnityEngine.Object> _placedGone = new List<UnityEngine.Object>();
        AmbientFolk.Placed _ambush;               // The brigands waiting for travellers
        float _nextCampLook;
        /// <summary>
        /// No ambush is tried before 120 s of play.
        /// </summary>
        float _nextAmbush = 120f;                 // The first, not soon after the world is made
        Environment.CampGenerator[] _camps = new Environment.CampGenerator[0];

        // A place's people are made within PlaceWithin of a player and let go past PlaceGone
        const float PlaceWithin = 80f;
        const float PlaceGone = 140f;

        // Brigands waiting for travellers: how far ahead on the road, and how likely by day and by night
        const float AmbushNear = 55f;
        const float AmbushFar = 80f;
        const float AmbushDay = 0.2f;
        const float AmbushNight = 0.45f;

        // A camp's people: at most this many, whatever the camp asks for
        const int CampMost = 6;

        // A village is filled once somebody comes within FillWithin of its edge and emptied past EmptyPast, with Hold
        // between the two so walking along its edge does not fill it twice
        const float FillWithin = 70f;
        const float EmptyPast = 130f;
        const float Hold = 30f;

        // Travellers: started between RoadNear and RoadFar of a player, let go past RoadGone, walking a Journey along points RoadStep apart
        const float RoadNear = 45f;
        const float RoadFar = 95f;
        const float RoadGone = 140f;
        const float RoadStep = 6f;
        const float Journey = 240f;

        const float LookEvery = 0.5f;

        const uint ResidentIds = 0x7C000000u;
        const uint FolkIds = 0x7D000000u;

        /// <summary>
        /// The cost of a make that earns one frame's rest before the next; see the rest worked out
        /// in Tick.
        /// </summary>
        const float MakeMsPerFrame = 3f;

        /// <summary>
        /// One settlement: what area it is over, its place and how wide it is, where the people are measured from
        /// and the people and ground taken for it.
        /// </summary>
        sealed class Village
        {
            public VillageArea Area;
            public List<Vector2> Outline;          // The village's own outline
            public Vector2 Middle;                 // The average of the outline's points
            public float Radius;                   // How far the far corners are, out from that middle
            public Rect Box;

            public int Wanted;                     // Still to be made
            public int Guards;
            public int Tried;                      // How many have been made, of those Wanted and Guards
            public int Size;                       // What this village stands for overall, set once it is Filled
            public bool Filled;

            public VillageBook Book;               // The village's book, when it has one
            public List<Villager> People;          // One to each household, then a second to each that is not a cottar's

            public readonly List<GameObject> Folk = new List<GameObject>();
            public List<(Vector2 spot, Vector2 facing)> Posts = new List<(Vector2, Vector2)>();

            // What has been taken between jobs, so two people do not want one chair and somebody is left with nowhere
            public readonly List<Spot> Taken = new List<Spot>();
        }

        readonly Dictionary<VillageArea, Village> _villages = new Dictionary<VillageArea, Village>();

        // The villages, nearest first
        readonly List<(float dist, Village v)> _order = new List<(float, Village)>();

        // Where the players are
        readonly List<Vector2> _players = new List<Vector2>();

        int _nextMake;
        int PlacedCount
        {
            get
            {
                int n = _ambush != null ? _ambush.Folk.Count : 0;
                foreach (Placed p in _placed.Values) n += p.Folk.Count;
                return n;
            }
        }

        void LookAtPlaces()
        {
            bool online = Authority.Online;

            if (!online && Time.time >= _nextCampLook)
            {
                // Looked for again every ten seconds: there are not many
                _nextCampLook = Time.time + 10f;
                _camps = FindObjectsByType<Environment.CampGenerator>(FindObjectsSortMode.None);
            }

            // Toll houses: a keeper at the nearest spot, and a guard on the road beside it when there is one
            foreach (Building building in Building.All)
            {
                if (building == null || _placed.ContainsKey(building) || !building.isActiveAndEnabled
                    || building.name.IndexOf("Toll House", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Vector2 at = building.transform.position;
                if (Nearest(at) >= PlaceWithin || !GameModes.Current.InWorld(at)) continue;
                // Ready asks for unread ground and answers false, so the toll house is tried again
                // at the next look, half a second on.
                if (!Ready(new Rect(at - Vector2.one * 12f, Vector2.one * 24f))) continue;

                _placed[building] = Tollkeepers(at);
            }

            // Camps are only peopled offline, and the list of camps is only refreshed offline.
            foreach (CampGenerator camp in online ? Array.Empty<CampGenerator>() : _camps)
            {
                if (camp == null || _placed.ContainsKey(camp)) continue;
                Vector2 at = camp.transform.position;

                if (Nearest(at) >= PlaceWithin) continue;
                if (!Ready(new Rect(at - Vector2.one * 10f, Vector2.one * 20f))) continue;
                _placed[camp] = Campers(camp);
            }

            _placedGone.Clear();
            // Collected first because the dictionary cannot be changed while it is enumerated. A
            // destroyed key compares equal to null under Unity's rules, so its place is let go
            // too.
            foreach (KeyValuePair<UnityEngine.Object, Placed> placed in _placed)
                if (placed.Key == null || Nearest(placed.Value.Middle) > PlaceGone) _placedGone.Add(placed.Key);

            foreach (UnityEngine.Object gone in _placedGone)
            {
                Let(_placed[gone]);
                _placed.Remove(gone);
            }

            // The road brigands, around the first player
            if (!online && _players.Count > 0) LookForAmbush(_players[0]);
        }

        /// <summary>Whether somebody can stand on ground of this place yet, asking for it to be read if not</summary>
        static bool Ready(Rect area)
        {
            if (NavGrid.Known(area)) return true;
            NavGrid.Want(area);
            return false;
        }

        bool MakeOnePlaced()
        {
            foreach (Placed placed in _placed.Values)
                if (MakeFrom(placed)) return true;

            // The ambush is only made from after every place has nothing left to make.
            return _ambush != null && MakeFrom(_ambush);
        }

        static bool MakeFrom(Placed placed)
        {
            if (placed.ToMake.Count == 0) return false;

            // A maker that gives back null still uses the frame's one make and still moves Made
            // on.
            GameObject made = placed.ToMake.Dequeue()();
            if (made != null) placed.Folk.Add(made);
            placed.Made = Time.time;

            return true;
        }

        static void Let(Placed placed)
        {
            foreach (GameObject body in placed.Folk) LetGo(body);
            placed.Folk.Clear();
            // Makers still queued are dropped, so none runs for a place that is gone.
            placed.ToMake.Clear();       // Nobody waiting to be made, now the place is gone
        }

        void LetPlacesGo()
        {
            foreach (Placed placed in _placed.Values) Let(placed);
            _placed.Clear();
            if (_ambush != null) Let(_ambush);
            _ambush = null;
        }

        /// <summary>
        /// A toll house's keeper, at the spot nearest the house, and when a road passes close a guard posted on it
        /// beside the house, looking along the road.
        /// </summary>
        Placed Tollkeepers(Vector2 house)
        {
            // The spot nearest the house, within eight
            Vector2 bar;
            Placed placed = new Placed { Middle = house };

            Spot spot = null;
            // Squared, so only spots within 8 of the house are taken.
            float best = 8f * 8f;
            foreach (Spot s in Spot.All)
            {
                float d = s != null ? (s.Ground - house).sqrMagnitude : float.MaxValue;
                if (d >= best) continue;
                best = d;
                spot = s;
            }

            // The keeper stands at that spot, or without one a little towards the road from the house, or below it
            bool onRoad = NearestRoad(house, 16f, out bar, out Vector2 along);
            Vector2 door = spot != null ? spot.Approach
                : (onRoad ? Vector2.MoveTowards(house, bar, 3f) : house + Vector2.down * 3f);

            // The keeper is inside at night and at the toll from six until nine in the evening
            placed.ToMake.Enqueue(() =>
            {
                if (!NavGrid.Place(door, 2.5f, out Vector2 keepAt)) return null;
                GameObject person = MakeArmed(keepAt, "Tollkeeper", Faction.Soldier, "watchman", true);
                if (person == null) return null;

                List<NpcSchedule.Block> where = Schedule(person).blocks;
                where.Add(new NpcSchedule.Block { name = "In", start = 0, activity = new InsideActivity { door = keepAt } });
                where.Add(new NpcSchedule.Block { name = "Toll", start = 6,
                    activity = new GuardActivity { place = keepAt, facing = DirOf(onRoad ? bar - keepAt : Vector2.down) } });
                where.Add(new NpcSchedule.Block { name = "In", start = 21, activity = new InsideActivity { door = keepAt } });
                BodyKit.Wake(person);
                return person;
            });

            if (!onRoad) return placed;

            Vector2 beat = new Vector2(-along.y, along.x);                     // across the road
            if (Vector2.Dot(beat, house - bar) < 0) beat = -beat;              // the side this house is already on
            Vector2 want = bar + beat * 1.8f;                                  // a little off the road
            Vector2 looking = Vector2.Dot(along, bar - house) >= 0 ? along : -along;   // along the road

            placed.ToMake.Enqueue(() =>
            {
                if (!NavGrid.Place(want, 2.5f, out Vector2 stands)) return null;
                GameObject guard = MakeArmed(stands, "Toll Watch", Faction.Soldier, "watchman", true);
                if (guard == null) return null;

                // Carries a torch by night
                Torchbearer(guard);
                Schedule(guard).blocks.Add(new NpcSchedule.Block { name = "Bar", start = 0,
                    activity = new GuardActivity { place = stands, facing = DirOf(looking) } });
                BodyKit.Wake(guard);
                return guard;
            });

            return placed;
        }

        /// <summary>The nearest road point within reach, and the way the road runs there</summary>
        bool NearestRoad(Vector2 from, float within, out Vector2 at, out Vector2 along)
        {
            at = from;
            along = Vector2.right;
            float best = within * within;
            bool any = false;

            foreach (Road road in Road.All)
            {
                if (road == null) continue;
                foreach (Lane lane in LanesOf(road))
                    for (int i = 1; i < lane.Points.Length; i++)
                    {
                        float d = (lane.Points[i] - from).sqrMagnitude;
                        if (d >= best) continue;
                        best = d; at = lane.Points[i];
                        along = (lane.Points[i] - lane.Points[i - 1]).normalized;
                        any = true;
                    }
            }

            return any;
        }

        /// <summary>A camp's crew: woodcutters, carters, brigands or soldiers, by the kind of camp</summary>
        static Placed Campers(CampGenerator camp)
        {
            Vector2 middle = camp.transform.position;
            Placed placed = new Placed { Middle = middle };
            CampKind kind = camp.camp.kind;

            // A camp asking for none or fewer still gets one, and never more than six.
            int count = Mathf.Clamp(camp.camp.people, 1, CampMost);
            List<Spot> spots = new List<Spot>(camp.GetComponentsInChildren<Spot>(true));
            Shuffle(spots);

            // Half the brigand camps are poachers instead, told by the camp's key, so the same camp is the same every time it is made
            bool poachers = kind == CampKind.Bandits && (camp.siteKey.GetHashCode() & 1) == 0;

            // Brigand and soldier camps keep one man on watch; the rest use the camp's spots, or wander by the fire without one
            int watchers = (kind == CampKind.Bandits || kind == CampKind.Soldiers) ? 1 : 0;

            for (int i = 0; i < count; i++)
            {
                var (base_, side, kit, armed) = Camper(kind, poachers, i);

                // Spots are handed out from the end of the shuffled list, each once. The watcher,
                // the first person, never gets one. Without spots, the rest wander.
                Spot spot = i >= watchers && spots.Count > 0 ? spots[spots.Count - 1] : null;
                if (spot != null) spots.RemoveAt(spots.Count - 1);

                // A watcher stands a little out from the fire rather than by a chair
                bool watcher = i < watchers;
                float angle = i * 2.39996f;
                // Each person is the same turn further round the fire than the last: the watcher 7
                // out, the rest 3.
                Vector2 edge = middle + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (watcher ? 7f : 3f);

                placed.ToMake.Enqueue(() =>
                {
                    if (!NavGrid.Place(spot != null ? spot.Approach : edge, 3f, out Vector2 at)) return null;

                    GameObject person = MakeArmed(at, base_, side, kit, armed);
                    if (person == null) return null;

                    ScheduleActivity act = spot != null ? (ScheduleActivity)new UseSpotActivity { spot = spot }
                        : watcher ? new GuardActivity { place = at, facing = DirOf(at - middle) }
                        : new WanderActivity { place = middle, radius = 4 };

                    // The watch carries a torch when the light goes
                    if (watcher) Torchbearer(person);

                    Schedule(person).blocks.Add(new NpcSchedule.Block { name = "Camp", start = 0, activity = act });
                    BodyKit.Wake(person);
                    return person;
                });
            }

            return placed;
        }

        static (string name, Faction side, string kit, bool armed) Camper(CampKind kind, bool poachers, int i) => kind switch
        {
            CampKind.Bandits => poachers ? ("Poacher", Faction.Bandit, "hunter", true) : ("Brigand", Faction.Bandit, "brigand", true),
            CampKind.Soldiers => ("Soldier", Faction.Soldier, i % 3 == 0 ? "militia" : "manatarms", true),
            CampKind.Caravan => i < 2 ? ("Caravan Guard", Faction.Soldier, "mercenary", true) : ("Merchant's Man", Faction.Civilian, "peasant", false),
            CampKind.Carters => ("Carter", Faction.Civilian, "peasant", false),
            CampKind.CharcoalBurners => ("Charcoal Burner", Faction.Civilian, "peasant", false),
            _ => ("Woodcutter", Faction.Civilian, "peasant", false),
        };

        static void Shuffle<T>(List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // Range with ints excludes the top, so i + 1 lets an item stay where it is.
                int j = UnityEngine.Random.Range(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// Now and then, more often at night, sets brigands waiting beside a road some way ahead of a player who is on a
        /// road away from the villages, and lets them go once they are far behind or all down.
        /// </summary>
        void LookForAmbush(Vector2 here)
        {
            if (_ambush != null)
            {
                bool travellersGone = Vector2.Distance(here, _ambush.Middle) > PlaceGone;
                // Hold is used here in seconds: the last was made more than 30 s ago and every
                // body is missing, has no brain or is dead.
                bool finished = _ambush.ToMake.Count == 0 && Time.time > _ambush.Made + Hold
                                && _ambush.Folk.TrueForAll(b => b == null
                                || !b.TryGetComponent<NpcBrain>(out NpcBrain f) || !f.IsAlive);
                // Either the player has gone far from them, or they have all been made a while ago and none of them stands alive

                if (travellersGone || finished) { Let(_ambush); _ambush = null; }
                // The look ends here whether or not the ambush was let go, so a new one is
                // considered at the next look at the earliest.
                return;
            }

            if (Time.time < _nextAmbush) return;
            // Moved on before the roll, so a failed roll, a village nearby or no road also waits
            // the full two to five minutes.
            _nextAmbush = Time.time + UnityEngine.Random.Range(120f, 300f);

            WorldClock clock = WorldClock.Instance;
            // Before 5:30 or after 20:30. Without a clock, the day odds are used.
            bool night = clock != null && (clock.Hours < 5.5f || clock.Hours > 20.5f);
            if (UnityEngine.Random.value > (night ? AmbushNight : AmbushDay)) return;
            if (NearVillage(here, 60f) || !OnRoad(here, 12f)) return;

            // Points partway along a road, each with the way the road runs there
            List<(Vector2 at, Vector2 along)> spots = new List<(Vector2, Vector2)>();
            foreach (Road road in Road.All)
            {
                if (road == null) continue;

                foreach (Lane lane in LanesOf(road))
                    for (int i = 1; i < lane.Points.Length; i++)
                    {
                        float d = Vector2.Distance(here, lane.Points[i]);
                        // Strictly between 55 and 80 from the player, and at least Hold (30) clear
                        // of every village's radius.
                        if (d <= AmbushNear || d >= AmbushFar || NearVillage(lane.Points[i], Hold)) continue;
                        spots.Add((lane.Points[i], (lane.Points[i] - lane.Points[i - 1]).normalized));
                    }
            }
            if (spots.Count == 0) return;

            var (ambush, along) = spots[UnityEngine.Random.Range(0, spots.Count)];
            // _nextAmbush has already moved on, so unread ground loses this chance until the next
            // one, two to five minutes later.
            if (!Ready(new Rect(ambush - Vector2.one * 8f, Vector2.one * 16f))) return;

            Placed placed = new Placed { Middle = ambush };
            Vector2 beside = new Vector2(-along.y, along.x) * (UnityEngine.Random.value < 0.5f ? 1 : -1);
            int count = night ? 4 : 3;

            // Spread along the road, on one side of it
            for (int i = 0; i < count; i++)
            {
                // Spaced 2.2 apart along the road, centred on the chosen point. Four are at -3.3,
                // -1.1, 1.1 and 3.3, three at -2.2, 0 and 2.2. Each stands 3 to 5 off to the same
                // side.
                Vector2 want = ambush + beside * UnityEngine.Random.Range(3f, 5f)
                    + along * ((i - (count - 1) * 0.5f) * 2.2f);
                Vector2 looking = -beside;               // At the road, for somebody coming along it

                placed.ToMake.Enqueue(() =>
                {
                    if (!NavGrid.Place(want, 2.5f, out Vector2 stands)) return null;
                    GameObject person = MakeArmed(stands, "Brigand", Faction.Bandit, "brigand", true);
                    if (person == null) return null;

                    Schedule(person).blocks.Add(new NpcSchedule.Block { name = "Waiting", start = 0,
                        activity = new GuardActivity { place = stands, facing = DirOf(looking) } });
                    BodyKit.Wake(person);
                    return person;
                });
            }

            _ambush = placed;
        }

        bool NearVillage(Vector2 at, float margin)
        {
            foreach (Village v in _villages.Values)
                if (Vector2.Distance(at, v.Middle) < v.Radius + margin) return true;
            return false;
        }

        /// <summary>Whether a road passes within reach of here</summary>
        bool OnRoad(Vector2 at, float within)
        {
            foreach (Road road in Road.All)
            {
                if (road == null) continue;
                foreach (Lane lane in LanesOf(road))
                    foreach (Vector2 p in lane.Points)
                        if ((p - at).sqrMagnitude < within * within) return true;
            }
            return false;
        }

        /// <summary>A man by name and kit, armed or not, made for whichever mode this is</summary>
        static GameObject MakeArmed(Vector2 at, string name, Faction side, string kit, bool armed)
        {
            if (Authority.Online) return Online(at, name, side, kit, armed);

            GameObject prefab = PrefabTable.Get("body/NPC");
            if (prefab == null) return null;

            GameObject body = BodyKit.Make(prefab, at);
            body.name = name;
            NpcBrain brain = body.GetComponent<NpcBrain>();
            if (brain == null)
            {
                // The whole parent is destroyed, not only the body, so nothing of a brainless make
                // is left.
                Destroy(body.transform.parent.gameObject);
                return null;
            }
            brain.faction = side;

            // Dressed by the outfitter from the kit; the unarmed lose the kit's weapons and whatever it has them carry
            StartArmed arms = Outfitter.Dress(brain, NpcKit.Find(kit), null, UnityEngine.Random.Range(0, int.MaxValue), false);
            // The kit still dresses the unarmed; only its weapons and carried things are taken
            // away.
            if (!armed && arms != null) { arms.weapon = null; arms.offHand = null; arms.carried = new GameObject[0]; }
            return body;
        }

        /// <summary>Gives a body a torch to carry when the light goes</summary>
        static void Torchbearer(GameObject body)
        {
            if (!body.TryGetComponent<NpcBrain>(out NpcBrain brain)) return;
            brain.torchFactions = new[] { brain.faction };     // Its own side carries them
            brain.torchChance = 1;
        }

        /// <summary>The facing nearest to a way</summary>
        static Dir DirOf(Vector2 way)
        {
            // A tie goes to up or down, and a zero way faces down.
            if (Mathf.Abs(way.x) > Mathf.Abs(way.y)) return way.x > 0 ? Dir.Right : Dir.Left;
            return way.y > 0 ? Dir.Up : Dir.Down;
        }

        /// <summary>Lets go the travellers who are gone or far from every player</summary>
        void LookAtRoads()
        {
            // Walked backwards so RemoveAt does not skip the next traveller.
            for (int i = _travellers.Count - 1; i >= 0; i--)
            {
                GameObject body = _travellers[i];
                if (body == null || Nearest(body.transform.position) > RoadGone) { LetGo(body); _travellers.RemoveAt(i); }
            }
        }

        bool MakeOneTraveller()
        {
            // No more than RoadFolk travellers, and at most one try every fifteen frames.
            if (_travellers.Count >= RoadFolk || Time.frameCount % 15 != 0 || _players.Count == 0) return false;

            Vector2 player = _players[UnityEngine.Random.Range(0, _players.Count)];
            _starts.Clear();
            foreach (Road road in Road.All)
            {
                if (road == null) continue;
                foreach (Lane lane in LanesOf(road))
                    for (int i = 0; i < lane.Points.Length; i++)
                    {
                        float d = Vector2.Distance(player, lane.Points[i]);
                        if (d <= RoadNear || d >= RoadFar) continue;
                        // With more than one player, a start near any other player is also
                        // refused. With one player, the distance check above already covers it.
                        if (_players.Count != 1 && Nearest(lane.Points[i]) <= RoadNear) continue;
                        if (!GameModes.Current.InWorld(lane.Points[i])) continue;
                        _starts.Add((lane, i));
                    }
            }

            if (_starts.Count == 0) return false;
            var (road_, start) = _starts[UnityEngine.Random.Range(0, _starts.Count)];

            Rect around = new Rect(road_.Points[start] - Vector2.one, Vector2.one * 2f);
            if (!NavGrid.Known(around)) { NavGrid.Want(around); return false; }

            int step = UnityEngine.Random.value < 0.5f ? 1 : -1;
            // With Journey 240 and RoadStep 6, up to 40 road points are walked. Every third is
            // kept, giving at most 14 waypoints about 18 apart. Fewer are kept when the lane ends
            // first.
            int want = Mathf.CeilToInt(Journey / RoadStep);
            List<Vector2> there = new List<Vector2>();
            for (int i = start, n = 0; i >= 0 && i < road_.Points.Length && n < want; n++, i += step)
                if (n % 3 == 0) there.Add(road_.Points[i]);
            if (there.Count < 2) return false;

            // The way back leaves out both ends, so a, b, c, d becomes a, b, c, d, c, b.
            for (int i = there.Count - 2; i > 0; i--) there.Add(there[i]);        // Out and back

            NavGrid.Place(there[0], 3f, out Vector2 from);

            GameObject body = MakeCivilian(from, "Traveller");
            // Counts as this frame's work even when no body came back.
            if (body == null) return true;

            Torchbearer(body);                                           // Night travellers carry a torch themselves
            NpcSchedule schedule = Schedule(body);
            // Between 0.45 and 0.6.
            schedule.travelSpeed = UnityEngine.Random.Range(AmbushNight, 0.6f);
            schedule.blocks.Add(new NpcSchedule.Block { name = "Journey", start = 0, activity = new PatrolActivity { points = there } });
            BodyKit.Wake(body);
            _travellers.Add(body);
            return true;
        }

        readonly Dictionary<Road, List<Lane>> _roads = new Dictionary<Road, List<Lane>>();
        readonly List<GameObject> _travellers = new List<GameObject>();

        readonly List<VillageArea> _gone = new List<VillageArea>();
        readonly List<(Lane, int)> _starts = new List<(Lane, int)>();

        /// <summary>One spline of a road, read once as points RoadStep apart</summary>
        sealed class Lane
        {
            public Vector2[] Points;
        }

        List<Lane> LanesOf(Road road)
        {
            if (_roads.TryGetValue(road, out List<Lane> known)) return known;

            List<Lane> lanes = new List<Lane>();
            // Stored before it is filled, so a road without a spline is cached as having no lanes
            // and is not looked at again. The cache is only cleared when everyone is let go.
            _roads[road] = lanes;
            if (!road.TryGetComponent<SplineContainer>(out SplineContainer spline)) return lanes;

            for (int s = 0; s < spline.Splines.Count; s++)
            {
                float length = spline.CalculateLength(s);
                // Also keeps every lane long enough to give at least five points.
                if (length < 24f) continue;                              // Too short to be worth walking

                // Points per lane: a 50-long spline gives ceil(50 / 6) + 1 = 10 points, evaluated
                // at even steps of the spline's t from 0 to 1.
                int count = Mathf.CeilToInt(length / RoadStep) + 1;
                Vector2[] points = new Vector2[count];
                for (int i = 0; i < count; i++)
                {
                    // The spline's z is dropped; only x and y are used.
                    Unity.Mathematics.float3 p = spline.EvaluatePosition(s, (float)i / (count - 1));
                    points[i] = new Vector2(p.x, p.y);
                }
                lanes.Add(new Lane { Points = points });
            }
            return lanes;
        }

        /// <summary>
        /// A man made through the network's maker: under an id from his key when he has one, so he is the same man
        /// each time, or else under the next free one.
        /// </summary>
        static GameObject Online(Vector2 at, string name, Faction side, string kit, bool armed, string key = null)
        {
            NpcMaker.Order order = new NpcMaker.Order
            {
                // The key a man is made under: his stored place and home are found under it, so he goes back to the life he had
                // from before rather than being made anew.
                Id = key != null ? ResidentIds | ((uint)Hash(key) & 0xFFFFFFu) : FolkIds | (_nextId++ & 0xFFFFFFu),
                Name = name,
                Kit = kit,
                Side = side,
                Unarmed = !armed,
                Key = key,
            };

            NpcBrain brain = NpcMaker.Make(order, at, Vector2.down);
            return brain != null ? brain.gameObject : null;
        }

        static uint _nextId;

        /// <summary>The key a villager is kept under: his household and his rank in it</summary>
        static string KeyOf(Villager person) => "v:" + person.Home.Key + "/" + person.Rank;

        /// <summary>One unarmed civilian by name, in a peasant's kit</summary>
        static GameObject MakeCivilian(Vector2 at, string name, string key = null)
        {
            if (Authority.Online) return Online(at, name, Faction.Civilian, "peasant", false, key);

            GameObject prefab = PrefabTable.Get("body/NPC");
            if (prefab == null) return null;

            GameObject body;
            using (BuildTimes.Timer t = BuildTimes.Time("Folk body"))
                body = BodyKit.Make(prefab, at);

            body.name = name;
            NpcBrain brain = body.GetComponent<NpcBrain>();
            if (brain == null)
            {
                Destroy(body.transform.parent.gameObject);
                return null;
            }
            brain.faction = Faction.Civilian;

            StartArmed arms;
            using (BuildTimes.Timer t = BuildTimes.Time("Folk dressed"))
                arms = Outfitter.Dress(brain, NpcKit.Find("peasant"), null, UnityEngine.Random.Range(0, int.MaxValue), false);

            if (arms != null) { arms.weapon = null; arms.offHand = null; arms.carried = new GameObject[0]; }
            return body;
        }

        static NpcSchedule Schedule(GameObject body)
        {
            // Every caller starts from an empty day, including on a body that already had a
            // schedule.
            if (!body.TryGetComponent<NpcSchedule>(out NpcSchedule schedule)) schedule = body.AddComponent<NpcSchedule>();
            schedule.blocks.Clear();
            return schedule;
        }

        void LetAllGo()
        {
            LetPlacesGo();
            foreach (Village village in _villages.Values) Empty(village);
            foreach (GameObject body in _travellers) LetGo(body);
            _travellers.Clear();
            _roads.Clear();
            Count = 0;
        }

        /// <summary>
        /// Runs from a boot method: made once the first scene has loaded, with nothing to place by hand, so a
        /// village is never missing its people because somebody forgot it. It stops where it is switched off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Only one runner, even if this runs again.
            if (_runner != null) return;

            GameObject obj = new GameObject("Ambient Folk");
            // Kept across scene loads, so the people it made are still tracked.
            DontDestroyOnLoad(obj);
            _runner = obj.AddComponent<AmbientFolk>();
        }

        private void Update()
        {
            using (BuildTimes.Time("Ambient folk")) Tick();
        }

        void Tick()
        {
            // Runs before any of the early returns below, so queued bodies keep draining while
            // this is switched off.
            LetSome();

            // Online, every living player's body counts; offline, the one player
            bool online = Authority.Online;
            PlayerMovement player = online ? null : PlayerMovement.Find();
            if (!On || ValleyRelief.Active == null
                || (online ? !Authority.Decides || !NpcNet.Serving || !GameModes.Allows(Feature.Villagers) : player == null))
            {
                // Checked against Count so there is nothing to let go once everything has gone.
                if (Count > 0) LetAllGo();
                return;
            }

            Players(player);

            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + LookEvery;
                LookAtVillages();
                LookAtRoads();
                LookAtPlaces();
            }

            // At most one person a frame, and after a costly one a rest of a frame for every MakeMsPerFrame it took,
            // up to twenty, so the game keeps moving while a village fills.
            if (Time.frameCount >= _nextMake)
            {
                double before = BuildTimes.Now;
                bool worked;
                // The order is the priority: a villager is made before a place's people, and those
                // before a traveller. Only the first that works runs this frame.
                using (BuildTimes.Time("Ambient folk made")) worked = MakeOneVillager() || MakeOnePlaced() || MakeOneTraveller();
                if (worked)
                    _nextMake = Time.frameCount + Mathf.Clamp(
                        Mathf.CeilToInt((float)(BuildTimes.Now - before) / MakeMsPerFrame), 1, 20);
            }

            Count = _travellers.Count + PlacedCount;
            foreach (Village v in _villages.Values) Count += v.Folk.Count;
        }

        /// <summary>Queues a folk body to be let go, a few to the frame</summary>
        static void LetGo(GameObject body)
        {
            if (body != null) ToLetGo.Enqueue(body);
        }

        /// <summary>
        /// The queued bodies, let go a few to the frame: shelved with the network while it serves them and they live,
        /// destroyed otherwise.
        /// </summary>
        const int LetPerFrame = 2;

        static void LetSome()
        {
            // Only bodies that still exist use up the two for the frame. Destroyed ones are
            // dequeued without counting.
            for (int i = 0; i < LetPerFrame && ToLetGo.Count > 0; )
            {
                GameObject body = ToLetGo.Dequeue();
                if (body == null) continue;

                // While the network serves, a body with a brain is only shelved while alive. A
                // body without a brain, or with the network not serving, is destroyed.
                if (NpcNet.Serving && body.TryGetComponent<NpcBrain>(out NpcBrain brain))
                {
                    // Handed back to the network while alive
                    if (brain.IsAlive) NpcNet.Shelve(brain);
                }
                else Destroy(body);

                i++;
            }
        }

        void Players(PlayerMovement player)
        {
            _players.Clear();

            if (player != null)
            {
                _players.Add(player.transform.position);
                return;
            }

            // Online: where each living player is
            IReadOnlyList<PlayerMovement> bodies = PlayerBodies.All;
            for (int i = 0; i < bodies.Count; i++)
                if (bodies[i] != null && bodies[i].IsAlive) _players.Add(bodies[i].transform.position);
        }

        float Nearest(Vector2 at)
        {
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < _players.Count; i++) nearest = Mathf.Min(nearest, (_players[i] - at).sqrMagnitude);
            // With no players this stays infinite, so every "let go past" test passes and every
            // "within" test fails. The square root is taken once, at the end.
            return float.IsPositiveInfinity(nearest) ? nearest : Mathf.Sqrt(nearest);
        }

        void LookAtVillages()
        {
            _order.Clear();
            foreach (VillageArea area in VillageArea.All)
            {
                if (area == null) continue;

                if (!_villages.TryGetValue(area, out Village known))
                {
                    known = Read(area);
                    if (known == null) continue;
                    known.Area = area;
                    _villages[area] = known;
                }

                if (!GameModes.Current.InWorld(known.Middle)) continue;

                float gap = Nearest(known.Middle) - known.Radius;
                _order.Add((known.Filled ? gap - Hold : gap, known));
            }

            _order.Sort((a, b) => a.dist.CompareTo(b.dist));

            int budget = Authority.Online ? MostOnline : int.MaxValue;

            foreach (var (dist, v) in _order)
            {
                VillageArea area = v.Area;

                // A filled village keeps its people until it is too far or no longer fits the budget
                if (v.Filled)
                {
                    // A filled village is emptied once its gap from the nearest player passes
                    // EmptyPast (130) but is only filled inside FillWithin (70). A village whose
                    // Size is more than what nearer villages have left of the budget is emptied
                    // even when it is close.
                    if (dist + Hold > EmptyPast || v.Size > budget) Empty(v);
                    else budget -= v.Size;                               // Counted against what comes next
                    continue;
                }

                if (dist >= FillWithin) continue;

                int wanted = GuardsOf(area) + PostsMost(area) + FolkFor(area);
                // Skipped rather than stopping, so a smaller village further on can still fit in
                // what is left.
                if (wanted > budget) continue;

                budget -= wanted;

                // Asked for at every look, and filled once the ground is read
                NavGrid.Want(v.Box);
                // Asked for every time, including before the ground is read. The budget stays
                // taken for this look even while the village waits, so farther villages do not
                // take its share.
                if (!NavGrid.Known(v.Box)) continue;

                v.Filled = true;
                v.Guards = GuardsOf(area);
                v.Posts = Posts(v, area);
                v.Book = VillageBook.Of(area);
                v.People = v.Book != null ? Households(v.Book, FolkOf(area)) : null;
                v.Wanted = v.Guards + v.Posts.Count + (v.People != null ? v.People.Count : FolkOf(area));
                v.Size = v.Wanted;

                // Gives back the difference between the upper estimate and the real count. For
                // example, a town with GuardsPerVillage 2 and FolkPerVillage 12 reserves 4 guards
                // + 4 posts + 30 folk = 38. If only 2 posts are found and its book gives 20
                // people, Size is 26 and 12 go back to the budget.
                budget += wanted - v.Size;
            }

            _gone.Clear();
            foreach (var kv in _villages)
            {
                // Unity's null test: the area was destroyed, and its village is emptied before it
                // is dropped.
                if (kv.Key == null) _gone.Add(kv.Key);
            }

            foreach (VillageArea area in _gone)
            {
                Empty(_villages[area]);
                _villages.Remove(area);
            }
        }

        static int GuardsOf(VillageArea area) => area.kind switch
        {
            VillageArea.Kind.Town => GuardsPerVillage * 2,            // A town has watches, not a man or two at the gates
            VillageArea.Kind.Market => GuardsPerVillage + 1,
            _ => GuardsPerVillage,
        };

        /// <summary>
        /// Where a road crosses the village's outline, a watchman beside it facing in, none within fifteen of another,
        /// up to the village's most.
        /// </summary>
        List<(Vector2 spot, Vector2 facing)> Posts(Village v, VillageArea area)
        {
            List<(Vector2, Vector2)> posts = new List<(Vector2, Vector2)>();
            int most = PostsMost(area);

            foreach (Road road in Road.All)
            {
                if (road == null) continue;

                foreach (Lane lane in LanesOf(road))
                    for (int i = 1; i < lane.Points.Length && posts.Count < most; i++)
                    {
                        bool insideA = Within(v.Outline, lane.Points[i - 1]);
                        bool insideB = Within(v.Outline, lane.Points[i]);
                        if (insideA == insideB) continue;       // The road does not cross the outline here

                        // One that already has a man beside it is not given another
                        Vector2 outside = insideA ? lane.Points[i - 1] : lane.Points[i];
                        Vector2 inside = insideA ? lane.Points[i] : lane.Points[i - 1];
                        bool manned = false;
                        // A crossing within 15 of one already manned gets no second post.
                        foreach ((Vector2 other, Vector2 _) in posts) manned |= (other - outside).sqrMagnitude < 15f * 15f;
                        if (manned) continue;

                        Vector2 facing = (inside - outside).normalized;
                        // 1.6 to one side of the road where it crosses, not on it.
                        if (!NavGrid.Place(outside + new Vector2(-facing.y, facing.x) * 1.6f, 2f, out Vector2 at)) continue;

                        posts.Add((at, facing));
                    }
            }

            return posts;
        }

        static int PostsMost(VillageArea area) => area.kind switch
        {
            VillageArea.Kind.Town => 4,
            VillageArea.Kind.Market => 3,
            _ => 2,
        };

        static int FolkOf(VillageArea area) => area.kind switch
        {
            VillageArea.Kind.Town => FolkPerVillage * 5 / 2,
            VillageArea.Kind.Market => FolkPerVillage * 7 / 4,
            _ => FolkPerVillage,
        };

        /// <summary>The most folk a village may want: its own count, or its book's households where there are more</summary>
        static int FolkFor(VillageArea area)
        {
            VillageBook book = VillageBook.Of(area);
            return book != null ? Mathf.Max(FolkOf(area), book.Households.Count) : FolkOf(area);
        }

        static Village Read(VillageArea area)
        {
            List<Vector2> ring = area.Outline(4);
            // Fewer than three points make no outline.
            if (ring.Count < 3) return null;

            Vector2 low = ring[0], high = ring[0], sum = Vector2.zero;
            foreach (Vector2 p in ring) { low = Vector2.Min(low, p); high = Vector2.Max(high, p); sum += p; }

            // The plain average of the outline's points, not the area's centre of mass. Radius is
            // the farthest point from it.
            Vector2 middle = sum / ring.Count;
            float radius = 0;
            foreach (Vector2 p in ring) radius = Mathf.Max(radius, Vector2.Distance(p, middle));

            return new Village
            {
                Outline = ring,
                Middle = middle,
                Radius = radius,
                Box = Rect.MinMaxRect(low.x, low.y, high.x, high.y),
            };
        }

        bool MakeOneVillager()
        {
            foreach (var (dist, v) in _order)
            {
                if (!v.Filled || v.Wanted <= 0) continue;

                v.Wanted--;
                // The numbering runs: guards first, then posts, then people. With 2 guards and 3
                // posts, numbers 0 and 1 are guards, 2 to 4 are posts 0 to 2, and 5 onwards are
                // people 0, 1 and so on. Wanted drops even when the make fails, so a failed person
                // is not tried again until the village is emptied and refilled.
                int number = v.Tried++;

                GameObject body;
                int rank = number - v.Guards - v.Posts.Count;

                if (number < v.Guards) body = MakeGuard(v, number);
                else if (rank < 0) body = MakePost(v.Posts[number - v.Guards]);
                else if (v.People != null) body = rank < v.People.Count ? MakeResident(v.People[rank]) : null;
                else body = MakeVillager(v);

                if (body != null) v.Folk.Add(body);
                // True even when nothing was made, so that frame's one make has been used and
                // placed folk and travellers wait.
                return true;
            }

            return false;
        }

        /// <summary>
        /// One of the village's own watchmen: walks a ring just inside its outline and never stops, every other one
        /// the other way round.
        /// </summary>
        GameObject MakeGuard(Village v, int which)
        {
            // A ring of points just inside the outline
            List<Vector2> ring = new List<Vector2>();
            // About eight ring points whatever the outline's size. An outline of 30 points takes
            // every third, giving 10. Each is 80% of the way out from the middle.
            int step = Mathf.Max(1, v.Outline.Count / 8);
            for (int i = 0; i < v.Outline.Count; i += step)
                if (NavGrid.Place(Vector2.Lerp(v.Middle, v.Outline[i], 0.8f), 3f, out Vector2 at)) ring.Add(at);

            if (ring.Count < 2) return null;
            // Odd-numbered guards walk the ring backwards.
            if (which % 2 == 1) ring.Reverse();                  // Some go round the other way

            // From a different point in the ring each, so they are not walking with one another
            int start = UnityEngine.Random.Range(0, ring.Count);
            List<Vector2> route = new List<Vector2>(ring.Count);
            for (int i = 0; i < ring.Count; i++) route.Add(ring[(start + i) % ring.Count]);

            if (Authority.Online)
            {
                GameObject guard = Online(route[0], "Village Guard", Faction.Soldier, "watchman", true);
                if (guard != null) Schedule(guard).blocks.Add(new NpcSchedule.Block { name = "Round", start = 0, activity = new PatrolActivity { points = route } });
                return guard;
            }

            // The guard body when there is one, and the plain one otherwise
            GameObject prefab = PrefabTable.Get("body/Guard");
            // Only the plain body is dressed below; the guard body is used as it comes.
            bool guardBody = prefab != null;
            if (prefab == null) prefab = PrefabTable.Get("body/NPC");
            if (prefab == null) return null;

            GameObject body = BodyKit.Make(prefab, route[0]);
            body.name = "Village Guard";

            NpcBrain brain = body.GetComponent<NpcBrain>();
            if (brain == null)
            {
                Destroy(body.transform.parent.gameObject);
                return null;
            }
            brain.faction = Faction.Soldier;

            // The guard body comes dressed; the plain one is kitted as a watchman
            if (!guardBody) Outfitter.Dress(brain, NpcKit.Find("watchman"), null, UnityEngine.Random.Range(0, int.MaxValue), false);

            Schedule(body).blocks.Add(new NpcSchedule.Block { name = "Round", start = 0, activity = new PatrolActivity { points = route } });
            using (BuildTimes.Time("Folk woken")) BodyKit.Wake(body);

            return body;
        }

        GameObject MakeVillager(Village v)
        {
            if (!Inside(v, out Vector2 home)) return null;
            if (!Inside(v, out Vector2 work)) return null;
            if (!Inside(v, out Vector2 after)) return null;

            NavGrid.Place(Vector2.Lerp(v.Middle, after, 0.3f), 3f, out Vector2 noon);      // Towards the middle of the village

            GameObject body = MakeCivilian(home, "Villager");
            if (body == null) return null;

            // One skew moves every block of this villager by the same amount, up to an hour either
            // way.
            float skew = UnityEngine.Random.Range(-1f, 1f);                  // Nothing keeps to the exact hour

            List<NpcSchedule.Block> blocks = Schedule(body).blocks;
            blocks.Add(new NpcSchedule.Block { name = "Asleep", start = 0, activity = new InsideActivity { door = home } });
            blocks.Add(new NpcSchedule.Block { name = "Morning", start = 5.5f + skew, activity = new WanderActivity { place = home, radius = 4 } });

            // At a free spot of the right kind in the village, or wandering near a place when there is none
            Spot work_ = FreeSpot(v, Spot.Use.Work, Spot.Use.Cook, Spot.Use.TendAnimal, Spot.Use.Sell);
            Spot meal_ = FreeSpot(v, Spot.Use.Eat, Spot.Use.Sit);
            Spot drink_ = FreeSpot(v, Spot.Use.Drink, Spot.Use.Sit, Spot.Use.Pray);
            // The same work spot serves the morning and the afternoon.
            blocks.Add(new NpcSchedule.Block { name = "Work", start = 8 + skew, activity = Doing(work_, work, 6f) });
            blocks.Add(new NpcSchedule.Block { name = "Noon", start = 12 + skew, activity = Doing(meal_, noon, 5f) });
            blocks.Add(new NpcSchedule.Block { name = "Afternoon", start = 13.5f + skew, activity = Doing(work_, after, 6f) });
            blocks.Add(new NpcSchedule.Block { name = "Evening", start = 18 + skew, activity = Doing(drink_, home, 3f) });
            blocks.Add(new NpcSchedule.Block { name = "In", start = 21 + skew, activity = new InsideActivity { door = home } });
            using (BuildTimes.Time("Folk woken")) BodyKit.Wake(body);
            return body;
        }

        /// <summary>Every household's first man, then a second for each household that is not a cottar's, up to `most`</summary>
        static List<Villager> Households(VillageBook book, int most)
        {
            List<Villager> people = new List<Villager>();
            for (int round = 0; round < 2; round++)
                foreach (VillageBook.Household home in book.Households)
                {
                    // The first round takes every household whatever `most` is, so the list can be
                    // longer than FolkOf. FolkFor therefore reserves the larger of the two. Only
                    // the second round stops at `most`.
                    if (round == 1 && people.Count >= most) break;
                    if (round == 1 && home.Trade == VillageBook.Trade.Cottar) continue;

                    people.Add(Person(book, home, round, people.Count));
                }
            return people;
        }

        /// <summary>A household's man and the hours of his day, drawn from his own seed so they are the same every time</summary>
        static Villager Person(VillageBook book, VillageBook.Household home, int rank, int index)
        {
            // Made from a stable hash of the household's key and the rank, then kept non-negative
            // for System.Random. The same household and rank always roll the same day.
            int seed = unchecked(Hash(home.Key) * 7 + rank * 104729) & 0x7FFFFFFF;
            System.Random roll = new System.Random(seed);
            float R(float a, float b) => a + (float)roll.NextDouble() * (b - a);

            bool innkeeper = home.Trade == VillageBook.Trade.Innkeeper;   // Up later and abed later

            Villager person = new Villager { Book = book, Home = home, Rank = rank, Index = index, Seed = seed };
            person.Wake = R(4.9f, 5.8f) + (innkeeper ? 0.5f : 0f);
            person.Work = person.Wake + R(1.1f, 1.6f);
            person.Dinner = R(11.1f, 11.8f);
            person.Afternoon = person.Dinner + R(0.8f, 1.2f);
            person.Back = R(16.8f, 17.6f);
            person.Supper = R(18.55f, 19.0f);
            person.Evening = person.Supper + R(0.5f, 0.8f);
            person.Bed = innkeeper ? R(22.0f, 22.6f) : R(20.2f, 21.5f);
            person.Thirst = R(0.05f, 0.40f);
            return person;
        }

        static int Hash(string s)
        {
            unchecked
            {
                // 32-bit FNV-1a. Unlike string.GetHashCode, it does not depend on the runtime, so
                // keys and seeds come out the same between runs.
                int h = (int)2166136261;
                foreach (char c in s) h = (h ^ c) * 16777619;
                return h;
            }
        }

        /// <summary>One man of a household: at its front, named by its trade, with his day and the key to his house</summary>
        static GameObject MakeResident(Villager person)
        {
            VillageBook.Household home = person.Home;
            if (!NavGrid.Place(home.Front, 3f, out Vector2 at)) at = home.Front;

            // Stored by what the household is and where the man stands in it, so a man who leaves and comes back is the same one
            string key = KeyOf(person);
            // Whether he was kept from before, and so already has his key
            bool kept = NpcMaker.Kept(key);

            GameObject body = MakeCivilian(at, Called(home.Trade, person.Rank), key);
            if (body == null) return null;

            NpcBrain brain = body.GetComponent<NpcBrain>();
            person.Brain = brain;
            brain.SetHome(home.Front);
            // Checked first so a kept man does not get his house's ground twice.
            if (home.Ground.Length > 0 && !brain.privateAreas.Contains(home.Ground)) brain.privateAreas.Add(home.Ground);
            Torchbearer(body);
            brain.torchOutdoorsOnly = true;                               // Only outdoors

            Merchant.Seat(body, home.Trade, home.Key, person.Rank);

            System.Random roll = new System.Random(person.Seed);
            NpcSchedule schedule = Schedule(body);
            schedule.leaveEarly = false;
            schedule.travelSpeed = 0.42f + (float)roll.NextDouble() * 0.14f;   // His own walk, so they do not move as a flock
            List<NpcSchedule.Block> blocks = schedule.blocks;

            blocks.Add(Block("Bed", person.Bed, person, VillageDay.Part.Sleep));
            blocks.Add(Block("Morning", person.Wake, person, VillageDay.Part.Morning));
            blocks.Add(Block("Work", person.Work, person, VillageDay.Part.Work));
            blocks.Add(Block("Dinner", person.Dinner, person, VillageDay.Part.Meal));
            blocks.Add(Block("Afternoon", person.Afternoon, person, VillageDay.Part.Work));
            blocks.Add(Block("Home", person.Back, person, VillageDay.Part.Back));
            blocks.Add(Block("Supper", person.Supper, person, VillageDay.Part.Meal));
            blocks.Add(Block("Evening", person.Evening, person, VillageDay.Part.Evening));

            using (BuildTimes.Time("Folk woken")) BodyKit.Wake(body);

            // Only a man not kept from before is given the key, so one who comes back does not get
            // a second.
            if (!kept) Interaction.KeyItems.Give(CharacterInventory.Of(brain), Interaction.DoorKeys.HouseOf(home.Key), Interaction.DoorKeys.HouseLabel(home.Trade), 1);   // The key to his house
            return body;
        }

        static NpcSchedule.Block Block(string name, float start, Villager person, VillageDay.Part part) => new NpcSchedule.Block
        {
            name = name,
            start = Mathf.Repeat(start, 24f),
            activity = new VillagerActivity(person, part),
        };

        /// <summary>What a household's man is called, by its trade and his rank in it</summary>
        static string Called(VillageBook.Trade trade, int rank) => trade switch
        {
            VillageBook.Trade.Smith => rank == 0 ? "Smith" : "Smith's Journeyman",
            VillageBook.Trade.Innkeeper => rank == 0 ? "Innkeeper" : "Innkeeper's Man",
            VillageBook.Trade.Craftsman => rank == 0 ? "Craftsman" : "Apprentice",
            VillageBook.Trade.Cottar => "Cottar",
            _ => rank == 0 ? "Farmer" : "Farmhand",
        };

        static ScheduleActivity Doing(Spot spot, Vector2 place, float radius)
        {
            return spot != null ? (ScheduleActivity)new UseSpotActivity { spot = spot } : new WanderActivity { place = place, radius = radius };
        }

        /// <summary>
        /// A free spot of one of these kinds inside the village, picked at random and taken, so a second villager
        /// does not stand to work at the same anvil as the first
        /// </summary>
        Spot FreeSpot(Village v, params Spot.Use[] uses)
        {
            Spot pick = null;
            float best = -1f;
            foreach (Spot spot in Spot.All)
            {
                if (spot == null || !spot.isActiveAndEnabled || v.Taken.Contains(spot) || spot.Occupant != null) continue;
                if (Array.IndexOf(uses, spot.Kind) < 0) continue;
                if (!v.Box.Contains(spot.Ground) || !Within(v.Outline, spot.Ground)) continue;

                // Each candidate draws a random number and the highest wins, so every free spot of
                // the kinds asked for is equally likely without a list being built.
                float draw = UnityEngine.Random.value;
                if (draw <= best) continue;
                best = draw; pick = spot;
            }

            // Taken stays until the village is emptied, so the same spot is not handed out twice
            // in one filling.
            if (pick != null) v.Taken.Add(pick);
            return pick;
        }

        GameObject MakePost((Vector2 spot, Vector2 facing) post)
        {
            GameObject body = MakeArmed(post.spot, "Village Watch", Faction.Soldier, "watchman", true);
            if (body == null) return null;

            Schedule(body).blocks.Add(new NpcSchedule.Block
            {
                name = "Post",
                start = 0,
                activity = new GuardActivity { place = post.spot, facing = DirOf(post.facing) },
            });

            using (BuildTimes.Time("Folk woken")) BodyKit.Wake(body);
            return body;
        }

        static bool Inside(Village v, out Vector2 at)
        {
            for (int tries = 0; tries < 24; tries++)
            {
                Vector2 want = new Vector2(UnityEngine.Random.Range(v.Box.xMin, v.Box.xMax), UnityEngine.Random.Range(v.Box.yMin, v.Box.yMax));
                if (!Within(v.Outline, want)) continue;
                // Checked again, because placing on the grid may move the point outside the
                // outline.
                if (NavGrid.Place(want, 2f, out at) && Within(v.Outline, at)) return true;
            }

            // After 24 misses the middle is handed back, but false stops the caller from using it.
            at = v.Middle;
            return false;
        }

        static bool Within(List<Vector2> ring, Vector2 p)
        {
            bool on = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Vector2 a = ring[i], b = ring[j];
                // Even-odd crossing test. The division only runs when the two ends lie on opposite
                // sides of p.y, so b.y - a.y is never zero there. A point exactly on an edge may
                // count either way.
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) on = !on;
            }
            return on;
        }

        static void Empty(Village v)
        {
            v.Taken.Clear();
            foreach (GameObject body in v.Folk) LetGo(body);
            if (v.People != null) foreach (Villager villager in v.People) villager.Forget();
            v.People = null;
            v.Folk.Clear();
            v.Wanted = 0;
            // Tried goes back to zero so a refill numbers from the guards again.
            v.Tried = 0;
            v.Filled = false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Core;
using Interaction;
using Player;
using Storage;
using UnityEngine;
using UnityEngine.Rendering;

namespace Environment
{
    /// <summary>
    /// Dresses the rooms a <see cref="Building"/> has just cut: where the bed stands, where the table sits,
    /// where the chest and the hearth go, and which way the thing faces. The building says what each room
    /// is; this works out what fits, what fits differently, and what does not fit at all.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(Building))]
    public class Furnishing : PlaceGenerator
    {
        /// <summary>How well off its household is: a clay oven or a stove of glazed tiles, a straw tick or a box bed under a red blanket, a plain chest or one bound with iron.</summary>
        [Range(0f, 1f), Tooltip("How well off its household is: a clay oven or a stove of glazed tiles, a straw tick or a box bed under a red blanket, a plain chest or one bound with iron.")]
        public float wealth = 0.4f;

        // What was bought for it at the last run, re-applied each time its place is dressed. Nothing to
        // re-apply off an authored building keeps what is placed.
        [SerializeField, HideInInspector] private List<Spot> fitted = new List<Spot>();
        /// <summary>
        /// Parallel to fitted, index for index.
        /// </summary>
        [SerializeField, HideInInspector] private List<float> fittedHeights = new List<float>();
        [SerializeField, HideInInspector] private List<bool> fittedMoved = new List<bool>();
        [SerializeField, HideInInspector] private List<Vector2> fittedAt = new List<Vector2>();
        [SerializeField, HideInInspector] private List<float> fittedFacing = new List<float>();

        // Aside from which level each was left on, as it was on the last run. A cupboard bought upstairs is
        // the wall it stands by, and the last run's upstairs names no room below.
        [SerializeField, HideInInspector] private List<Spot> within = new List<Spot>();
        /// <summary>
        /// Parallel to within, index for index.
        /// </summary>
        [SerializeField, HideInInspector] private List<int> withinLevels = new List<int>();
        /// <summary>
        /// Static, so it is shared by every Furnishing. Entries leave only through OnDisable.
        /// </summary>
        private static readonly Dictionary<Spot, int> Levels = new Dictionary<Spot, int>();

        // The setting this was last dressed from, so it is dressed over what it is already dressed in only
        // when that has changed. Same idea the prop copies use.
        [SerializeField, HideInInspector] private int laidFor;
        [SerializeField, HideInInspector] private string storeProp = "";
        [SerializeField, HideInInspector] private Vector2 storeAt;
        [SerializeField, HideInInspector] private int storeKind;
        [SerializeField, HideInInspector] private int storeTrade;
        [SerializeField, HideInInspector] private bool storeDwelling;

        // The built instances of everything dressed on a raised level, and the floor each belongs to, in
        // the order they were built. Only those are switched: what is below stands on the ground whatever
        // the floor above is doing, and the building's own floors are built elsewhere, in the same order.
        private readonly List<(GameObject made, int level)> _upstairs = new List<(GameObject, int)>();
        private readonly List<Spot> _hooked = new List<Spot>();
        /// <summary>
        /// -1 matches no level, so Floors applies the first shown level it sees.
        /// </summary>
        private int _shown = -1;
        private Building _building;
        private PrivateArea _ground;
        /// <summary>
        /// These _laying fields are captured on the main thread when a task starts and read back
        /// when it is taken up.
        /// </summary>
        private Task<(GenPlan plan, InteriorDressing.Store stored)> _laying;
        private List<Spot> _layingSpots;
        private List<FurnishPlan.Seat> _layingSeats;
        private int _layingFor;
        private Player.VillageBook.Trade _layingTrade;

        private Building Building => _building != null ? _building : _building = GetComponent<Building>();

        /// <see cref="PlaceGenerator.OnEnable"/>
        protected override void OnEnable()
        {
            base.OnEnable();

            if (!Application.isPlaying)
            {
                // The instances a saved one of these left behind belong to it and to nothing else. Left
                // where they were they would be dressed over again, and written out again below them.
                Transform left = transform.Find(HooksName);
                // DestroyImmediate, because Destroy is unavailable outside play mode.
                if (left != null) DestroyImmediate(left.gameObject);
            }

            if (Building != null)
            {
                // Removing before adding keeps repeated OnEnable calls from subscribing Look
                // twice.
                Building.Rebuilt -= Look;
                Building.Rebuilt += Look;
            }

            Look();
        }

        /// <summary>Which level the shell had at the last dressing, or -1 for one never dressed.</summary>
        public static int LevelOf(Spot spot)
            => spot != null && Levels.TryGetValue(spot, out int level) ? level : -1;

        /// <see cref="PlaceGenerator.OnDisable"/>
        protected override void OnDisable()
        {
            if (Building != null) Building.Rebuilt -= Look;

            // Whatever it bought for you, whether or not it is in use. Cutting one new room into the house
            // must not leave the cupboard it just bought standing in the room from before.
            foreach (Spot spot in within) if (spot != null) Levels.Remove(spot);

            // Otherwise the static table would keep this instance's spots after it is disabled.
            foreach (Spot spot in _hooked) if (spot != null) Levels.Remove(spot);
            _hooked.Clear();
            _upstairs.Clear();

            base.OnDisable();
        }

        /// <see cref="PlaceGenerator.OnValidate"/>
        protected override void OnValidate()
        {
            // What furnishes a building follows the building's turn and never takes one of its own.
            turn = 0f;

            base.OnValidate();
        }

        /// <see cref="PlaceGenerator.LateUpdate"/>
        protected override void LateUpdate()
        {
            base.LateUpdate();

            // A dressing may be away on another thread. TakeUp is checked before anything else, because an
            // earlier run's one not yet taken up may still be sitting where the dropped one was built.
            TakeUp();
            // Runs after TakeUp, so anything taken up this frame is switched to the shown level.
            Floors();
        }

        /// <see cref="PlaceGenerator.Generate"/>
        public override void Generate(bool hooks)
        {
            base.Generate(false);

            // Dressed off the shell it was just laid for, so a second look at the same one is the same
            // dressing rather than a new one. Without this the run would be re-rolled every time the shell
            // is. A shell not provably that one had nothing laid over what it was dressed in, so that is
            // taken from it by a look instead.
            if (Building != null && Building.RoomGrid(0, out _, out _)) laidFor = Signature(Building);
        }

        /// <summary>
        /// Dresses whatever the place it is on last looked one way in, when that has not been done yet.
        /// On the ground and off an authored building this runs the dressing where it stands, like
        /// everywhere the pass runs; off a living shell's at the seed the shell was built from, the same
        /// as what stands there was drawn at, and the dressing happens on a thread so a building being
        /// built next to you does not stop you doing anything while what is inside it is worked out.
        /// </summary>
        private void Look()
        {
            Building building = Building;
            // Without a ground-floor room grid nothing is dressed.
            if (building == null || !building.interior || !building.RoomGrid(0, out _, out RectInt _)) return;

            int signature = Signature(building);
            // Same cut and a non-empty plan: only the recorded heights and moves are re-applied.
            if (signature == laidFor && Plan != null && !Plan.Empty)
            {
                Fitted();
                return;
            }

            if (!Application.isPlaying)
            {
                // In the editor, dressing runs at once on the main thread.
                Generate(false);
                laidFor = signature;
                Fitted();
                return;
            }

            // A task already running for this same signature is left alone. A different signature
            // starts a new task and overwrites _laying and the _laying fields, so the earlier
            // task's result is never taken up.
            if (_laying != null && _layingFor == signature) return;

            // Copied is true here, so each floor's room array is a clone. The thread then never
            // reads an array the building may rewrite while the task runs.
            Read(building, transform, out List<FurnishPlan.Floor> floors, out List<Building.FloorWay> ways,
                out List<Spot> spots, out List<FurnishPlan.Seat> seats, true);
            Belonging(spots);

            Vector2 at = transform.position;
            float rich = wealth;
            int dice = Dice(new GenRoll(seed), at);
            Player.VillageBook.Trade trade = TradeOf(household, seats, floors);
            int dressed = dice ^ Text(household);
            _layingSpots = spots;
            _layingSeats = seats;
            _layingFor = signature;
            _layingTrade = trade;

            // Only locals captured above go into the task. Transforms, fields and other Unity
            // objects are read on the main thread beforehand, because the task runs on a pool
            // thread.
            _laying = Task.Run(() =>
            {
                GenPlan into = new GenPlan();
                FurnishPlan.Lay(into, floors, ways, seats, at, rich, dice);
                InteriorDressing.Store stored = InteriorDressing.Lay(into, floors, ways, seats, at, rich, dressed, trade);
                return (into, stored);
            });
        }

        /// <summary>
        /// Takes up the dressing a thread made, once it has made it: the instances a dropped one left are
        /// the ones it would write out again, so they are retired first, and the data is adopted and built.
        /// </summary>
        private void TakeUp()
        {
            // Taken up at most once. _laying is cleared before the result is read, so a faulted
            // task is logged once rather than every frame.
            if (_laying == null || !_laying.IsCompleted) return;
            Task<(GenPlan plan, InteriorDressing.Store stored)> laying = _laying;
            _laying = null;

            if (laying.IsFaulted)
            {
                // A faulted task wraps its error in an AggregateException, so the inner exception
                // is logged when there is one. Nothing is adopted, and laidFor keeps its old
                // value.
                Debug.LogException(laying.Exception?.InnerException ?? (System.Exception)laying.Exception, this);
                return;
            }

            Transform left = transform.Find(HooksName);
            // Destroy is deferred to the end of the frame in play mode, so the old holder still
            // exists while the new plan is adopted this frame.
            if (left != null) Destroy(left.gameObject);
            _hooked.Clear();

            // Placed compares each built item against storeProp and storeAt to find the chest, so
            // the store is recorded before the plan is adopted.
            Stored(laying.Result.stored, _layingTrade);
            Adopt(laying.Result.plan, hooks: false);
            // Recorded after adoption, from the same spots and seats the thread dressed.
            Kept(_layingSpots, _layingSeats);
            laidFor = _layingFor;
            Fitted();
        }

        /// <summary>
        /// The dice the bed and table are dealt from, on top of what the run made. The place's own spot is
        /// taken from it rather than read off whichever shell is what it decorates, which is what a chest
        /// dealt by place needs to matter.
        /// </summary>
        private static int Dice(GenRoll roll, Vector2 at)
            => roll.Next() ^ Mathf.RoundToInt(at.x * 7f) ^ Mathf.RoundToInt(at.y * 13f) << 8;

        /// <see cref="PlaceGenerator.Lay"/>
        protected override void Lay(GenPlan into, GenRoll roll)
        {
            Building building = Building;
            if (building == null) return;

            Read(building, transform, out List<FurnishPlan.Floor> floors, out List<Building.FloorWay> ways,
                out List<Spot> spots, out List<FurnishPlan.Seat> seats, false);
            Belonging(spots);

            Vector2 at = transform.position;
            int dice = Dice(roll, at);
            Player.VillageBook.Trade trade = TradeOf(household, seats, floors);

            FurnishPlan.Lay(into, floors, ways, seats, at, wealth, dice);
            Stored(InteriorDressing.Lay(into, floors, ways, seats, at, wealth, dice ^ Text(household), trade), trade);
            Kept(spots, seats);
        }

        /// <summary>
        /// The kind of household a place this trade decorates is kept by, when the place names itself;
        /// otherwise what the pieces in it say, for one whose shape does not.
        /// </summary>
        private static Player.VillageBook.Trade TradeOf(string home, List<FurnishPlan.Seat> seats, List<FurnishPlan.Floor> floors)
        {
            if (!string.IsNullOrEmpty(home))
            {
                foreach (VillageArea area in VillageArea.All)
                {
                    if (area == null) continue;
                    // The first area whose ledger holds this household decides. Areas are tried in
                    // VillageArea.All order.
                    VillageBook.Household hold = VillageBook.Of(area)?.Households.Find(x => x.Key == home);
                    if (hold != null) return hold.Trade;
                }
            }

            // Checked in this order, so a house with both a tap and a forge counts as an
            // innkeeper. With no match, Cottar.
            if (seats.Exists(s => s.kind == "tap")
                || floors.Exists(f => Array.Exists(f.names, n => FurnishPlan.RoleOf(n) == FurnishPlan.Role.Taproom))) return Player.VillageBook.Trade.Innkeeper;
            if (seats.Exists(s => s.kind == "forge" || s.kind == "anvil")
                || floors.Exists(f => Array.Exists(f.names, n => FurnishPlan.RoleOf(n) == FurnishPlan.Role.Forge))) return Player.VillageBook.Trade.Smith;
            if (seats.Exists(s => s.kind == "thresh" || s.kind == "tend")
                || floors.Exists(f => Array.Exists(f.names, n => FurnishPlan.RoleOf(n) is FurnishPlan.Role.Byre or FurnishPlan.Role.Stable or FurnishPlan.Role.Threshing))) return Player.VillageBook.Trade.Farmer;
            if (seats.Exists(s => s.kind is "workbench" or "counter" or "desk")
                || floors.Exists(f => Array.Exists(f.names, n => FurnishPlan.RoleOf(n) is FurnishPlan.Role.Workshop or FurnishPlan.Role.Shop))) return Player.VillageBook.Trade.Craftsman;
            return Player.VillageBook.Trade.Cottar;
        }

        /// <summary>Stores what the household keeps and what needs looking up afterwards; there is nothing stored to keep when the room had no chest room.</summary>
        private void Stored(InteriorDressing.Store store, Player.VillageBook.Trade trade)
        {
            // An empty storeProp means there is no chest to key. The trade is written even so.
            storeProp = store != null && store.Laid ? store.prop : "";
            storeAt = store != null ? store.at : Vector2.zero;
            storeKind = store != null ? (int)store.kind : 0;
            storeDwelling = store != null && store.dwelling;
            storeTrade = (int)trade;
        }

        private static void Read(Building b, Transform own, out List<FurnishPlan.Floor> floors, out List<Building.FloorWay> ways,
            out List<Spot> spots, out List<FurnishPlan.Seat> seats, bool copied)
        {
            floors = new List<FurnishPlan.Floor>();
            for (int level = 0; level < b.FloorCount; level++)
            {
                if (!b.RoomGrid(level, out int[] rooms, out RectInt frame)) continue;

                FurnishPlan.Floor floor = new FurnishPlan.Floor
                {
                    level = level,
                    // Read by value below, so the building's arrays are handed over rather than copied:
                    // only a dressing off the living shell, where the two must not alias, copies them.
                    rooms = copied ? (int[])rooms.Clone() : rooms,
                    frame = frame,
                    names = new string[b.RoomCountOf(level)],
                };
                for (int i = 0; i < floor.names.Length; i++) floor.names[i] = b.LookOf(level, i)?.name ?? "";
                b.GapsOf(level, floor.gaps);
                floors.Add(floor);
            }

            ways = new List<Building.FloorWay>();
            b.WaysOf(ways);

            spots = Spots(b, own);
            // Seats are built from spots one for one, so seats[i] always describes spots[i]. Kept
            // depends on that pairing.
            seats = spots.ConvertAll(Seat);
        }

        /// <summary>
        /// Which place the spots in among the furnishings belong to, from the names they bought for.
        /// When none of its own bought what stands in it, a chest inside it names its keeper instead,
        /// which is what a decorated ruin without a ledger's residents has to go on.
        /// </summary>
        private void Belonging(List<Spot> spots)
        {
            Dictionary<string, int> votes = new Dictionary<string, int>();
            Dictionary<PrivateArea, int> grounds = new Dictionary<PrivateArea, int>();
            foreach (Spot spot in spots)
            {
                if (!string.IsNullOrEmpty(spot.household))
                {
                    votes[spot.household] = votes.TryGetValue(spot.household, out int had) ? had + 1 : 1;
                }

                if (spot.area != null) grounds[spot.area] = grounds.TryGetValue(spot.area, out int saw) ? saw + 1 : 1;
            }

            string whose = "";
            foreach (KeyValuePair<string, int> vote in votes)
            {
                // Strict greater-than, so on a tie the household the dictionary yields first keeps
                // the vote.
                if (whose == "" || vote.Value > votes[whose]) whose = vote.Key;
            }

            // The private ground the most of it is laid on is what the place stands for, on a place the
            // bake laid before any of this carried it.
            _ground = null;
            foreach (KeyValuePair<PrivateArea, int> tally in grounds)
            {
                // The same tally for private ground. _ground is reset first, so a place with no
                // grounded spots falls back to PrivateArea.At later.
                if (_ground == null || tally.Value > grounds[_ground]) _ground = tally.Key;
            }

            if (whose == "") return;

            household = whose;
            int cut = whose.LastIndexOf('/');
            // Split at the last '/'. "a/b/c" gives placeKey "a/b" and siteKey "c". With no '/', or
            // one only at the start, the whole string is the placeKey and the GameObject's name is
            // the siteKey.
            placeKey = cut > 0 ? whose.Substring(0, cut) : whose;
            siteKey = cut > 0 ? whose.Substring(cut + 1) : name;
        }

        /// <summary>
        /// Goes in where it is laid rather than where it stopped, because where it stopped is only the
        /// nearest plot with room where that would measure from, which need not be the floor it stands on
        /// at its own place, and on which the offer to stand in it would be swapped for another from the
        /// floor above.
        /// </summary>
        protected override void Hooked(Spot spot, GenSpot from)
        {
            spot.area = _ground != null ? _ground : PrivateArea.At(spot.transform.position);
            Levels[spot] = from.floor;

            _hooked.Add(spot);
        }

        /// <summary>
        /// Re-remembers the spots the last dressing holds, so what is borrowed when this one is dressed in
        /// turn is theirs rather than what the dressing before them bought.
        /// </summary>
        private void Kept(List<Spot> spots, List<FurnishPlan.Seat> seats)
        {
            within.Clear();
            withinLevels.Clear();
            for (int i = 0; i < seats.Count; i++)
            {
                within.Add(spots[i]);
                withinLevels.Add(seats[i].floor);
            }

            fitted.Clear();
            fittedHeights.Clear();
            fittedMoved.Clear();
            fittedAt.Clear();
            fittedFacing.Clear();
            for (int i = 0; i < seats.Count; i++)
            {
                // Only seats with a height of their own (0 or more) or a move are recorded. A
                // moved seat without a height keeps the spot's current height.
                if (seats[i].height < 0f && !seats[i].moved) continue;
                fitted.Add(spots[i]);
                fittedHeights.Add(seats[i].height >= 0f ? seats[i].height : spots[i].height);
                fittedMoved.Add(seats[i].moved);
                fittedAt.Add(seats[i].movedTo);
                fittedFacing.Add(seats[i].movedFacing);
            }
        }

        private static List<Spot> Spots(Building building, Transform own)
        {
            List<Spot> spots = new List<Spot>();
            // In play the Spot registry is used. In the editor the scene is searched, and inactive
            // spots are excluded.
            IEnumerable<Spot> all = Application.isPlaying ? Spot.All : FindObjectsByType<Spot>(FindObjectsInactive.Exclude);
            foreach (Spot spot in all)
            {
                if (spot == null) continue;

                // One a dressing put down is not a way station, and gets that the way a place's own does:
                // dressed again with whatever else is now in the room.
                if (spot.transform.parent != null && spot.transform.parent.name == HooksName && spot.transform.IsChildOf(own)) continue;

                Vector2 local = spot.transform.position;
                for (int level = 0; level < building.FloorCount; level++)
                {
                    // A negative RoomAt means the spot is outside every room on that level. A spot
                    // found on any level is added once.
                    if (building.RoomAt(level, local) < 0) continue;
                    spots.Add(spot);
                    break;
                }
            }

            // Read in order, so the spot a rule steps down from and a rule picks at the turn of a table
            // do not depend on what order the scene happens to keep them in.
            spots.Sort((x, y) => x.transform.position.x == y.transform.position.x
                ? x.transform.position.y.CompareTo(y.transform.position.y)
                : x.transform.position.x.CompareTo(y.transform.position.x));
            return spots;
        }

        private static FurnishPlan.Seat Seat(Spot spot) => new FurnishPlan.Seat
        {
            kind = spot.Called.ToLowerInvariant(),
            at = spot.transform.position,
            work = spot.workPoint,
            facing = spot.facing,
            sits = spot.posture == Spot.Posture.Sit,
            lies = spot.posture == Spot.Posture.Lie,
            kneels = spot.posture == Spot.Posture.Kneel,
        };

        /// <summary>
        /// Holds out, against the wall of where the place stands and the rooms it holds, whatever it holds
        /// that the rooms it holds now cannot carry, and puts it by where it stood when it still could.
        /// Called after the run it is dressed in, so what was fit before is what is looked at.
        /// </summary>
        private void Fitted()
        {
            // Only in play mode. The editor leaves spots as authored.
            if (!Application.isPlaying) return;

            // Everything known to be what this shell put down is accounted for first: what it could not nail
            // fast enough is not put up by what it did not remember, where the one before it had remembered
            // it and its level with it.
            Vector2 anchor = transform.position;
            // Bounded by both lists, because serialized parallel lists may differ in length.
            for (int i = 0; i < within.Count && i < withinLevels.Count; i++)
                if (within[i] != null) Levels[within[i]] = withinLevels[i];

            for (int i = 0; i < fitted.Count && i < fittedHeights.Count; i++)
            {
                Spot spot = fitted[i];
                if (spot == null) continue;
                spot.height = fittedHeights[i];

                // Back by the offset the place was put, rather than back where it was bought, which stayed
                // where it was when the place moved.
                if (i < fittedMoved.Count && fittedMoved[i] && i < fittedAt.Count && i < fittedFacing.Count)
                {
                    // fittedAt is an offset from this object's position, so a moved place carries
                    // its moved spots with it.
                    Vector2 to = anchor + fittedAt[i];
                    spot.transform.position = new Vector3(to.x, to.y, spot.transform.position.z);
                    // Facing is wrapped into [0, 360), so -90 becomes 270.
                    spot.facing = Mathf.Repeat(fittedFacing[i], 360f);
                }
            }
        }

        /// <summary>
        /// The rooms, the stairs and the furnishings as the building and what furnishes it currently show
        /// them. Enough to say, without looking at anything again, whether the building has been cut
        /// differently since it was last dressed.
        /// </summary>
        private int Signature(Building b)
        {
            // Plain int arithmetic, which wraps on overflow without error. Wealth counts in
            // hundredths, so 0.404 and 0.4 give the same signature.
            int sig = (seed * 31 + Mathf.RoundToInt(wealth * 100f)) * 31 + 1;

            for (int level = 0; level < b.FloorCount; level++)
            {
                if (!b.RoomGrid(level, out int[] cells, out RectInt frame)) continue;
                sig = sig * 31 + frame.x;
                sig = sig * 31 + frame.y;
                sig = sig * 31 + frame.width;
                sig = sig * 31 + frame.height;
                // Only every fifth cell feeds the signature, so a change confined to the other
                // cells leaves it unchanged.
                for (int i = 0; i < cells.Length; i += 5) sig = sig * 31 + cells[i];
                for (int r = 0; r < b.RoomCountOf(level); r++) sig = sig * 31 + Text(b.LookOf(level, r)?.name);
            }

            foreach (Building.Stair stair in b.stairs)
                sig = sig * 31 + Mathf.RoundToInt(stair.foot.x * 50f) + Mathf.RoundToInt(stair.head.y * 70f);

            foreach (Spot spot in Spots(b, transform))
            {
                Vector2 local = spot.transform.position;
                // Spot positions count in twentieths of a unit and facing in whole degrees, so a
                // move under about 0.025 may leave the signature unchanged.
                sig = sig * 31 + Mathf.RoundToInt(local.x * 20f);
                sig = sig * 31 + Mathf.RoundToInt(local.y * 20f);
                sig = sig * 31 + Mathf.RoundToInt(spot.facing);
            }

            return sig;
        }

        private static int Text(string s)
        {
            int h = 17;
            string t = s ?? "";
            // Polynomial string hash seeded with 17, where null and empty both give 17. "ab" gives
            // 17*31+97 = 624, then 624*31+98 = 19442.
            for (int i = 0; i < t.Length; i++) h = h * 31 + t[i];
            return h;
        }

        /// <summary>
        /// Levels above the ground floor are shown only while the shell is, and laid on top of what is
        /// below rather than beside it.
        /// </summary>
        protected override void Placed(GameObject made, GenItem item)
        {
            Building b = Building;
            // Floor 0 is the ground. Anything above it is upstairs.
            bool up = item.floor > 0;
            bool island = InteriorKit.Has(item.prop);

            // The models too, not just these: one imported under another name would drape the floor
            // otherwise, because the default sorting is to the floor but for what the project says.
            if (island)
            {
                foreach (SpriteRenderer sprite in made.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    // Island sprites are forced onto Default and sorted by pivot, whatever layer
                    // their prefab carries.
                    sprite.sortingLayerName = "Default";
                    sprite.spriteSortPoint = SpriteSortPoint.Pivot;
                }
            }

            if (up)
            {
                foreach (SpriteRenderer sprite in made.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    // Goes with what it stands on: the drift made for what is on the floor is below it
                    // there, and the same must hold below it here or the letter shows what it was eaten with.
                    bool below = sprite.sortingLayerName == "GroundClutter";
                    sprite.sortingLayerName = "Roof";
                    // Below whatever it stands on, so a thing stood on the table rides up with the table
                    // rather than laid over it: the two say so between them, and a tie between a floor's
                    // own and this one is broken where the two are stood together, not resolved here.
                    sprite.sortingOrder = below ? -170 : 0;
                }
                // Upper-floor pieces neither collide nor mark the nav, so they cannot block or
                // steer movement on the floor below them.
                foreach (Collider2D collider in made.GetComponentsInChildren<Collider2D>(true)) collider.enabled = false;
                foreach (NavMark mark in made.GetComponentsInChildren<NavMark>(true)) mark.enabled = false;
            }

            // An island is raised by exactly what the hull is raised by, or it would stand in the hull's bank.
            float rise = b != null ? b.FloorHeight(item.floor) : 0f;
            GameObject holder = made;
            if (island)
            {
                holder = Dressed(made, item, rise, up);
            }
            else
            {
                if (rise > 0.01f)
                {
                    // Raised by the same level it is laid on, so what the shell draws under its own floor
                    // lands under a table stood on that floor. FollowsRock leaves the mark where the room's
                    // dressing put it: only the level has changed, and a thing somewhere a ledger does not
                    // place is raised by exactly that level.
                    OnRock on = made.AddComponent<OnRock>();
                    on.followsRock = true;
                    // The lift is what remains after the cliff height already under the item,
                    // clamped at zero. With rise 2 and a cliff of 0.5 it is 1.5; with a cliff of 3
                    // it is 0. HeightAt is asked only when any cliff exists.
                    on.raise = Mathf.Max(0f, rise - (Cliff.All.Count > 0 ? Cliff.HeightAt(made.transform.position) : 0f));
                }
                if (FurnitureKit.Has(item.prop) && FurnitureKit.Of(item.prop).seat) holder = Sat(made, item, FurnitureKit.Of(item.prop));
                // The chest is recognised by prop name and by position within 0.001 units, since
                // sqrMagnitude below 0.000001 means a distance below 0.001. Only ground-floor,
                // non-island items qualify. An empty storeProp matches nothing.
                if (!up && storeProp.Length > 0 && item.prop == storeProp && (item.at - storeAt).sqrMagnitude < 0.000001f)
                    Store(made);
            }

            if (up)
            {
                _upstairs.Add((holder, item.floor));
                // The holder is switched rather than made, because Sat or Dressed may have moved
                // made under a new parent object.
                holder.SetActive(b != null && b.ShownLevel == item.floor);
            }
        }

        /// <summary>
        /// Holds out what is raised with the hull and what is raised within it, and where the thing's own
        /// width should be the whole of what may go under it. The mark stays where its room put it: what
        /// can be raised this high and still fit under the roof is what the room was dealt.
        /// </summary>
        private static GameObject Dressed(GameObject made, GenItem item, float height, bool up)
        {
            if (height > 0.01f) made.transform.position += Vector3.up * height;
            // Lifts under 0.01 get no holder, and the model is returned as it is.
            if (item.lift < 0.01f) return made;

            // DontSave keeps these runtime holders out of saved scenes.
            GameObject seat = new GameObject(made.name) { hideFlags = HideFlags.DontSave };
            seat.transform.SetParent(made.transform.parent, false);
            // The holder sits lift below the raised model. SetParent keeps world position (true),
            // so the model itself does not move.
            seat.transform.position = made.transform.position - Vector3.up * item.lift;
            made.transform.SetParent(seat.transform, true);

            // Over the same level the hull is, counted from where the same points on it stand rather than
            // where the side it is on starts: it is raised with the near side, sorts with the island.
            SortingGroup group = seat.AddComponent<SortingGroup>();
            group.sortingLayerName = up ? "Roof" : "Default";
            group.sortingOrder = 0;
            return seat;
        }

        /// <summary>
        /// Gives the chest its lid, its key and what it starts with, once a chest has been built rather
        /// than at the thread's end: a chest dropped by a run the main thread moved on from would
        /// otherwise be keyed by ground it is no longer standing on.
        /// </summary>
        private void Store(GameObject made)
        {
            // No chest in edit mode or without a household, because the key is built from the
            // household.
            if (!Application.isPlaying || string.IsNullOrEmpty(household)) return;
            // Never adds a second Chest to the same object.
            if (made.GetComponent<Chest>() != null) return;

            PrivateArea ground = _ground != null ? _ground : PrivateArea.At(made.transform.position);
            Vector3 place = transform.position;

            // The keyed one is, outside its curtilage too: left to the ground it stood on, a bed carried a
            // room over would open a chest from the room before it. The dwelling's own is recognised from
            // wherever it stands by what it keeps rather than by the bed near it, so the kitchen one can
            // stand in any room of the house: what was stuck on a spot nobody had to be closest to.
            string key = storeDwelling
                ? household + "/chest"
                : household + "/chest@" + Mathf.RoundToInt(place.x * 10f) + "," + Mathf.RoundToInt(place.y * 10f);

            ContainerKind kind = (ContainerKind)storeKind;

            // The chest it had carries the lid, which is the last thing to close however long it stays.
            Chest chest = made.AddComponent<Chest>();
            chest.kind = kind;
            chest.key = key;
            chest.ownerArea = ground != null ? ground.Key : "";

            // The pinned one for the burgh is the household's as much as the ground is: the person it
            // stands for is the one it answers to, where a house key holder chest answers to anyone.
            string lock1 = DoorKeys.For(made.transform.position, out string label);
            // A lock only where a key was found. An "area:" key locks only iron-bound chests.
            chest.hasLock = lock1.Length > 0 && (kind == ContainerKind.IronBound || !lock1.StartsWith("area:", StringComparison.Ordinal));
            chest.locked = true;
            chest.keyId = chest.hasLock ? lock1 : "";
            chest.keyLabel = label;

            GameObject lid = new GameObject("Lid") { hideFlags = HideFlags.DontSave };
            // The same parent as the chest, so that when whichever floor is answering switches the chest
            // off switches everything reading on from it off with it.
            lid.transform.SetParent(made.transform.parent, false);
            // The lid renderer starts disabled.
            SpriteRenderer sheet = lid.AddComponent<SpriteRenderer>();
            sheet.enabled = false;
            chest.look = sheet;

            // What it starts with, on the first run to find it stored and kept from then on. The contents
            // are the same whoever opens it first, so the run happening elsewhere first still stores right.
            List<(string item, int amount)> kept = InteriorDressing.Contents((Player.VillageBook.Trade)storeTrade, wealth, (int)KeyRules.Cut(key), kind);
            foreach ((string item, int amount) keep in kept)
            {
                // Items the content table cannot resolve are skipped rather than added empty.
                ItemData keeping = Saving.Content.Item("item/" + keep.item);
                if (keeping != null) chest.contents.Add(new CharacterInventory.StartingItem { item = keeping, amount = (uint)keep.amount });
            }
        }

        /// <summary>
        /// A seat is raised by its own one-sided width rather than by half its transform the way something
        /// flat is, and what stands at its back is hooked to it rather than to the floor it was lifted off.
        /// </summary>
        private static GameObject Sat(GameObject made, GenItem item, FurnitureKit.Piece piece)
        {
            float a = item.turn * Mathf.Deg2Rad;
            Vector2 across = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            Vector2 face = new Vector2(-across.y, across.x);
            // Vertical half-extent of the rotated footprint plus a 0.02 margin. At turn 0, across
            // is (1,0) and face is (0,1), so a piece 2 across and 1 deep gives 0.5 + 0.02 = 0.52.
            // At turn 90 the same piece gives 1.02.
            float half = Mathf.Abs(across.y) * piece.across * 0.5f + Mathf.Abs(face.y) * piece.deep * 0.5f + 0.02f;

            GameObject seat = new GameObject(made.name) { hideFlags = HideFlags.DontSave };
            seat.transform.SetParent(made.transform.parent, false);
            seat.transform.position = made.transform.position + Vector3.up * half;
            made.transform.SetParent(seat.transform, true);

            // Over the same level the thing is, rather than whatever the pixels put its pivot at, so that a
            // man leant against it can have a defined place in under as well as in front: the two are
            // raised together and sorted between them.
            SpriteRenderer device = made.GetComponentInChildren<SpriteRenderer>(true);
            SortingGroup group = seat.AddComponent<SortingGroup>();
            // The group takes the layer and order of the first child sprite, so wrapping the seat
            // does not move it in the sort.
            group.sortingLayerID = device != null ? device.sortingLayerID : SortingLayer.NameToID("Default");
            group.sortingOrder = device != null ? device.sortingOrder : 0;
            return seat;
        }

        /// <summary>
        /// Where the hearths dressed at or near a place are, anywhere in one of its rooms, so a pan on a
        /// hook can say which one it hears.
        /// </summary>
        public static void HearthsNear(Vector2 at, float within, List<Vector2> into)
        {
            into.Clear();
            // A square around the point is a cheap overlap test, made before each hearth's
            // distance is checked.
            Rect near = new Rect(at.x - within, at.y - within, within * 2f, within * 2f);
            foreach (PlaceGenerator generator in PlaceGenerator.All)
            {
                // Unplanned or empty dressings are skipped.
                if (generator is not Furnishing v || v.plan == null || v.plan.Empty) continue;
                Vector2 local = v.transform.position;
                if (!new Rect(v.plan.bounds.position + local, v.plan.bounds.size).Overlaps(near)) continue;
                foreach (GenItem item in v.plan.items)
                    if (item.prop == "Hearth_Open" && (local + item.at - at).sqrMagnitude <= within * within) into.Add(local + item.at);
            }
        }

        private void Floors()
        {
            Building b = Building;
            if (b == null || _upstairs.Count == 0) return;
            int shown = b.ShownLevel;
            // Works only when the shown level changes, not every frame.
            if (shown == _shown) return;
            _shown = shown;

            // Walked backwards so RemoveAt does not skip the next entry.
            for (int i = _upstairs.Count - 1; i >= 0; i--)
            {
                (GameObject made, int level) = _upstairs[i];
                if (made == null) _upstairs.RemoveAt(i);
                else made.SetActive(level == shown);
            }
        }
    }
}

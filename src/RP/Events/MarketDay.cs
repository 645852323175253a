/*
 * Runs the market day on the side that decides. One runner object, created once after the scene
 * loads, checks every few seconds for the castle village's green. When a player comes near on a
 * trading day before five, it spawns four traders and three villagers. Traders walk to their
 * awnings, pay a toll to the castle treasury on arrival and head back after half past five, and an
 * extra watchman joins while the rules double the watch. Players rent stalls through StallSpot
 * objects, which ask RentFor directly on a host or offline, or through a request to the server. A
 * held stall then sells from its holder's pack, and a remote holder is told over a net event.
 */
using System.Collections.Generic;
using Core;
using static Core.Enums;
using Faction = Core.Enums.Faction;
using Environment;
using Games;
using Interaction;
using Law;
using Life;
using Modes;
using Modes.Rp;
using Net;
using Net.Npcs;
using Net.Wire;
using Newtonsoft.Json.Linq;
using Player;
using RP.Items;
using Saving;
using UnityEngine;
using Work.Glue;
using World;

namespace RP.Events {

    /// <summary>
    /// MARKET DAY: on market days traders travel in to set up their awnings on the green of
    /// the castle village, some of them coming from Ladomer, and villagers gather around
    /// them. Players rent one of four stalls for four coins for the day, and a stall whose
    /// holder stands at it sells a ware now and then to the village's buying merchants. While
    /// the watch is doubled a watchman keeps the law on the green.
    /// </summary>
    public sealed class MarketDay : MonoBehaviour {
        /// <summary>
        /// Update's tick in unscaled seconds. Spawning, walking, tolls and sales are all checked at
        /// most this often, so arrival distances and sale timers are only sampled every three
        /// seconds.
        /// </summary>
        const float Every = 3f;
        /// <summary>A player this close to the green wakes the bodies out there.</summary>
        const float Near = 220f;
        /// <summary>
        /// High bits of every body id this runner asks for. Body ORs in _nextId masked to its low
        /// 20 bits, so ids stay inside this block and repeat after 1,048,576 spawns.
        /// </summary>
        const uint Ids = 0x7EC00000u;
        const string Place = "sasovpodhradie";
        /// <summary>
        /// Request kind for renting: BootNet registers OnRent under it and StallSpot sends it from
        /// a client.
        /// </summary>
        internal const int RentReqKind = 147;
        /// <summary>
        /// Net event that carries a sale notice to a remote stall holder; OnSold reads it.
        /// </summary>
        internal const int SoldEvt = 146;
        /// <summary>
        /// Master switch read by Wanted. Clearing it makes the next tick disperse every spawned
        /// body.
        /// </summary>
        public static bool On = true;
        /// <summary>
        /// The stall book of rentals and sale counts. Renting, Sales and StallSpot all share it,
        /// the Store section saves it, and ResetStatics restores it with null.
        /// </summary>
        public static readonly StallBook Stalls = new StallBook();
        static MarketDay _runner;
        static uint _nextId;
        /// <summary>Each player's own stall: a row on the green south of its middle.</summary>
        static readonly Vector2[] PlayerOffsets = {
            new(-6f, -3f), new(-2f, -4.5f), new(2f, -4.5f), new(6f, -3f) };
        /// <summary>The merchants' awnings: a row on the green north of its middle.</summary>
        static readonly Vector2[] SellerOffsets = {
            new(-6f, 3f), new(-2f, 4.5f), new(2f, 4.5f), new(6f, 3f) };
        /// <summary>The village's buying merchants whose bids price a stall's wares.</summary>
        static readonly string[] Buyers = { "Innkeeper", "Craftsman", "Smith", "Farmer" };
        /// <summary>
        /// Town's cache. _found tells whether the castle village's green was seen on the last scan.
        /// </summary>
        static bool _found;
        static Vector2 _square;
        static Vector2 _ladomer;
        /// <summary>
        /// VillageArea count at the last scan. -1 forces the first call to Town to scan.
        /// </summary>
        static int _areas = -1;
        /// <summary>
        /// Day last peopled. int.MinValue lets the first day qualify, and People sets it before
        /// spawning, so each day gets one attempt even if nobody spawns or everyone is later
        /// dispersed.
        /// </summary>
        int _peopled = int.MinValue;
        readonly List<Seller> _sellers = new();
        readonly List<NpcBrain> _crowd = new();
        /// <summary>
        /// Per stall index, the Time.time before which Sales leaves that stall alone.
        /// </summary>
        readonly float[] _nextSale = new float[4];
        readonly System.Random _roll = new();
        /// <summary>
        /// The extra watchman, or null; only Watch and Disperse set it.
        /// </summary>
        NpcBrain _watch;
        float _next;
        float _nextCry;

        /// <summary>
        /// Per-trader state. Sent is set once the walk to the awning is ordered, Paid once the
        /// trader reaches it and pays the toll, and Leaving after half past five. From is the road
        /// spot the trader came from and returns to.
        /// </summary>
        sealed class Seller {
            public NpcBrain Brain;
            public Vector2 Stall;
            public Vector2 From;
            public int Toll;
            public string Cry;
            public bool Paid;
            public bool Leaving;
            public bool Sent;
        }

        sealed class Store : IStoreSection {
            public string Key => "marketday";

            /// <summary>
            /// Yields null where this side does not decide, so only the deciding side writes a
            /// stall book into the save.
            /// </summary>
            public JToken Capture() => Authority.Decides ? Stalls.Capture() : null;

            public void Restore(JToken data, int phase) {
                // Only phase 0 restores the stall book; any other phase is ignored.
                if (phase == 0) {
                    Stalls.Restore(data);
                }
            }
        }

        /// <summary>
        /// Static fields keep their values across play sessions when Unity's domain reload is off,
        /// so they are cleared here before anything else loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() {
            _runner = null;
            _areas = -1;
            _found = false;
            Stalls.Restore(null);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void BootNet() {
            // Registered before scene load, so the rent handler, the sale event and the save
            // section exist before any runner or stall spot acts.
            Requests.Handle(RentReqKind, OnRent);
            NetEvents.On(SoldEvt, OnSold, false);
            Stores.Register(new Store());
        }

        /// <summary>One runner and four stall spots (the spots are not part of the scene;
        /// they are the green's furniture for the day).</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() {
            // A second call finds the runner and creates nothing more.
            if (_runner != null) {
                return;
            }
            GameObject go = new("Market Day");
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<MarketDay>();
            // A headless side gets the runner but no stall spots, since the spots only serve a
            // local player's prompt.
            if (Headless.Active) {
                return;
            }
            for (int i = 0; i < 4; i++) {
                // Layer 2 is Unity's built-in Ignore Raycast layer. Each spot is created at the
                // origin and only moves to its stall once StallSpot.Update sees a local player
                // near it.
                GameObject spot = new("Market Stall " + i) { layer = 2 };
                DontDestroyOnLoad(spot);
                StallSpot at = spot.AddComponent<StallSpot>();
                at.Index = i;
            }
        }

        /// <summary>The world's clock in total minutes.</summary>
        public static double Now => WorldClock.Instance != null ? WorldClock.Instance.TotalMinutes : 0d;
        /// <summary>
        /// Without a world clock the hour reads 12 and Now reads 0, so Today is whatever
        /// MarketDayRules.DayOf gives for minute zero.
        /// </summary>
        public static float Hour => WorldClock.Instance != null ? WorldClock.Instance.Hours : 12f;
        public static int Today => MarketDayRules.DayOf(Now);

        /// <summary>Runs only where this side decides and is no client, while the mode allows
        /// villagers, the NPC net serves when online, and at least one player body exists.</summary>
        static bool Wanted =>
            On && Authority.Decides && !Authority.IsClient
            && GameModes.Allows(Feature.Villagers)
            && (!Authority.Online || NpcNet.Serving)
            && PlayerBodies.All.Count > 0;

        /// <summary>The green of the castle village: its village book's green, tavern front or
        /// well, else the area's middle; Ladomer's middle answers for the road.</summary>
        public static bool Town(out Vector2 square) {
            // Rescans only when the number of village areas changes. A renamed or moved area keeps
            // the cached result while the count stays the same.
            if (_areas != VillageArea.All.Count) {
                _areas = VillageArea.All.Count;
                _found = false;
                bool north = false;
                // Only active areas whose lowercased name contains "podhradie" or "ladomer" count;
                // if several match, the last one scanned wins.
                foreach (VillageArea area in VillageArea.All) {
                    if (area == null || !area.isActiveAndEnabled) {
                        continue;
                    }
                    string name = area.name.ToLowerInvariant();
                    bool sasov = name.Contains("podhradie");
                    bool lad = name.Contains("ladomer");
                    if (!sasov && !lad) {
                        continue;
                    }
                    System.Collections.Generic.List<Vector2> corners = area.Outline(4);
                    if (corners.Count < 3) {
                        continue;
                    }
                    // Mean of the outline's corners. A square with corners (0,0), (10,0), (10,10)
                    // and (0,10) gives (5,5), used only when the village book has no green, tavern
                    // front or well.
                    Vector2 at = Vector2.zero;
                    foreach (Vector2 p in corners) {
                        at += p;
                    }
                    at /= corners.Count;
                    VillageBook mine = VillageBook.Of(area);
                    Vector2 mid = mine?.Green ?? mine?.Tavern?.Front ?? mine?.Well ?? at;
                    if (sasov) {
                        _square = mid;
                        _found = true;
                    } else {
                        _ladomer = mid;
                        north = true;
                    }
                }
                // With no Ladomer area found, the road is placed 300 units west of this scan's
                // green.
                if (!north) {
                    _ladomer = _square + Vector2.left * 300f;
                }
            }
            square = _square;
            return _found;
        }

        /// <summary>Each player's own stand on the green (the row those stalls stand on).</summary>
        public static Vector2 PlayerStall(int i) => _square + PlayerOffsets[Mathf.Clamp(i, 0, PlayerOffsets.Length - 1)];

        /// <summary>
        /// Counts living player bodies strictly inside the radius, comparing squared distances to
        /// avoid square roots.
        /// </summary>
        static int PlayersNear(Vector2 at, float within) {
            int n = 0;
            float w2 = within * within;
            foreach (PlayerMovement body in PlayerBodies.All) {
                if (body != null && body.IsAlive && ((Vector2)body.transform.position - at).sqrMagnitude < w2) {
                    n++;
                }
            }
            return n;
        }

        void Update() {
            if (Time.unscaledTime < _next) {
                return;
            }
            _next = Time.unscaledTime + Every;
            // When the runner is no longer wanted or the green is lost, whatever was spawned is
            // let go. Nothing is spawned until both hold again.
            if (!Wanted || !Town(out Vector2 square)) {
                if (_sellers.Count > 0 || _crowd.Count > 0 || _watch != null) {
                    Disperse();
                }
                return;
            }
            using var timing = BuildTimes.Time("Market day");
            int day = Today;
            float hour = Hour;
            bool near = PlayersNear(square, Near) > 0;
            // Peopling needs a player within 220 units, traders about by the rules, an hour before
            // 17, and a day not yet peopled.
            if (near && _peopled != day && MarketDayRules.TradersAbout(day, hour) && hour < 17f) {
                People(day, square);
            }
            // These steps run every tick in this order. Sellers pays tolls before Crowd picks a
            // paid seller's cry, and Watch needs this tick's nearness.
            Sellers(hour);
            Crowd(day, hour, square);
            Watch(day, hour, near, square);
            Sales(day, hour);
            // Once no player is near, sellers and crowd are let go. Because _peopled already holds
            // today, they do not come back that day; the watchman is handled by Watch.
            if (!near && (_sellers.Count > 0 || _crowd.Count > 0)) {
                Disperse();
            }
        }

        /// <summary>A road spot near the green, kept off any player's own.</summary>
        bool Approach(Vector2 to, Vector2 way, float far, out Vector2 at) {
            at = to;
            for (int i = 0; i < 6; i++) {
                float a = (float)(_roll.NextDouble() - 0.5) * 1.2f;
                // A zero-length way falls back to due east.
                Vector2 dir = way.sqrMagnitude > 0.01f ? way.normalized : Vector2.right;
                dir = new Vector2(dir.x * Mathf.Cos(a) - dir.y * Mathf.Sin(a), dir.x * Mathf.Sin(a) + dir.y * Mathf.Cos(a));
                Vector2 want = to + dir * far;
                Rect box = new(want - Vector2.one * 6f, Vector2.one * 12f);
                NavGrid.Want(box);
                if (NavGrid.Known(box) && NavGrid.Place(want, 4f, out Vector2 spot) && PlayersNear(spot, 30f) <= 0) {
                    at = spot;
                    return true;
                }
            }
            return false;
        }

        NpcBrain Body(Vector2 at, string name, string kit, Faction side, bool armed) {
            // _nextId advances even when no body comes back, so ids are never reused within a
            // session.
            GameObject go = Lives.Body(at, name, null, Ids | (_nextId++ & 0x000FFFFFu), out bool fresh, kit, side, armed);
            if (go == null) {
                return null;
            }
            // Only a freshly made body is dressed with its kit; one that comes back already made
            // is used as it is.
            if (fresh) {
                BodyKit.Wake(go);
            }
            return go.GetComponent<NpcBrain>();
        }

        /// <summary>Steadies a body on its post: its home, the post's range and how far it wanders.</summary>
        static void Post(NpcBrain man, Vector2 at, float range, float wander) {
            // Reuses an existing HomePost or adds one. A wander of 0 keeps a trader standing at
            // his post.
            HomePost post = man.GetComponent<HomePost>() ?? man.gameObject.AddComponent<HomePost>();
            post.At = at;
            post.Range = range;
            man.SetHome(at);
            man.wanderRadius = wander;
        }

        void People(int day, Vector2 square) {
            _peopled = day;
            // One random axis is shared by both local traders and the crowd's later members, so
            // they all come in from the same side of the green.
            float angle = (float)(_roll.NextDouble() * Mathf.PI * 2d);
            Vector2 axis = new(Mathf.Cos(angle), Mathf.Sin(angle));
            // Ladomer folk approach from the Ladomer side. Tolls are 4 coins for each local trader
            // and 1 for each Ladomer villager, 10 in all if all four arrive.
            Vector2 toward = _ladomer - square;
            (string craft, string kind, string title, string cry, int toll, bool north)[] came = {
                ("Merchant", "Craftsman", "Merchant", "market_trader", 4, false),
                ("Ironmonger", "Smith", "Ironmonger", "market_trader", 4, false),
                ("Villager", "Farmer", "Villager from Ladomer", "market_ladomer", 1, true),
                ("Villager", "Farmer", "Villager from Ladomer", "market_ladomer", 1, true),
            };
            for (int i = 0; i < came.Length; i++) {
                var c = came[i];
                // Row i always takes awning i. A row whose approach or body fails is skipped, and
                // that awning stays empty for the day.
                if (!Approach(square, c.north ? toward : axis, 45f, out Vector2 yard)) {
                    continue;
                }
                NpcBrain man = Body(yard, c.craft, "peasant", Faction.Civilian, false);
                if (man == null) {
                    continue;
                }
                Vector2 stall = square + SellerOffsets[i];
                Post(man, stall, 60f, 0f);
                string hall = c.north ? "ladomer" : "sasovcastle";
                // Each seat gets a key from the hall, the day and the row, so the third trader on
                // day 12 gets "market:ladomer/12/2".
                Interaction.Merchant.Seat(man.gameObject, c.kind, "market:" + hall + "/" + day + "/" + i, c.title, null);
                _sellers.Add(new Seller { Brain = man, Stall = stall, From = yard, Toll = c.toll, Cry = c.cry });
            }
            for (int i = 0; i < 3; i++) {
                // Three villagers; the first comes along the Ladomer road. Each is posted on the
                // green itself with a 14-unit range and 8-unit wander.
                if (!Approach(square, i == 0 ? toward : axis, 35f, out Vector2 yard)) {
                    continue;
                }
                NpcBrain man = Body(yard, "Villager", "peasant", Faction.Civilian, false);
                if (man == null) {
                    continue;
                }
                Post(man, square, 14f, 8f);
                man.Travel(square, 0.4f);
                _crowd.Add(man);
            }
            Debug.Log($"[market] market day {day}: {_sellers.Count} sellers, {_crowd.Count} about the green");
        }

        void Sellers(float hour) {
            // Walks backwards so RemoveAt leaves the remaining indices valid.
            for (int i = _sellers.Count - 1; i >= 0; i--) {
                Seller seller = _sellers[i];
                if (seller.Brain == null || !seller.Brain.IsAlive) {
                    _sellers.RemoveAt(i);
                    continue;
                }
                Vector2 at = seller.Brain.transform.position;
                // At 17:30 a seller is turned once toward his road spot, which becomes his new
                // post.
                if (!seller.Leaving && hour >= 17.5f) {
                    seller.Leaving = true;
                    Post(seller.Brain, seller.From, 30f, 0f);
                    seller.Brain.Travel(seller.From, 0.45f);
                }
                if (seller.Leaving) {
                    // A leaving seller is let go when within 3 units of his road spot (9 squared),
                    // or as soon as no player is within 35 units to see him vanish.
                    if ((at - seller.From).sqrMagnitude < 9f || PlayersNear(at, 35f) <= 0) {
                        Lives.LetGo(seller.Brain.gameObject);
                        _sellers.RemoveAt(i);
                    }
                    continue;
                }
                if (!seller.Sent) {
                    seller.Sent = true;
                    seller.Brain.Travel(seller.Stall, 0.4f);
                }
                // Arrival counts within 2.5 units. The home is moved onto the awning and the toll
                // is paid once, guarded by Paid.
                if (!seller.Paid && (at - seller.Stall).sqrMagnitude < 2.5f * 2.5f) {
                    seller.Paid = true;
                    seller.Brain.SetHome(seller.Stall);
                    Toll(seller.Toll);
                }
            }
        }

        /// <summary>Tolls pay the castle treasury; nobody there means the toll is simply gone.</summary>
        static void Toll(int denars) {
            // Without a treasury, a chest, or an intact holding, the toll is not recorded
            // anywhere.
            Treasury hall = Treasury.Of(Holdings.Of("SasovCastle"));
            if (hall == null || hall.Chest == null || hall.Disbanded) {
                return;
            }
            // Put's return is treated as the part left over, so a return of 1 on a 4-coin toll
            // records 3 as made.
            int put = denars - TreasuryCoin.Put(hall.Chest.Model, denars);
            CoinBook.Made("toll", put, null);
        }

        /// <summary>Sends the crowd home once stalls close, and at most one voice speaks about
        /// the green each stretch, only while stalls are open and somebody is there to hear:
        /// a seated merchant's cry or a villager's.</summary>
        void Crowd(int day, float hour, Vector2 square) {
            // Destroyed and dead villagers are dropped first, so the later index pick only sees
            // live ones.
            _crowd.RemoveAll(c => c == null || !c.IsAlive);
            // Once stalls are closed and the hour is 17 or later, the whole crowd is let go
            // together.
            if (_crowd.Count > 0 && !MarketDayRules.StallsOpen(day, hour) && hour >= 17f) {
                foreach (NpcBrain man in _crowd) {
                    Lives.LetGo(man.gameObject);
                }
                _crowd.Clear();
            }
            if (Time.time < _nextCry || !MarketDayRules.StallsOpen(day, hour) || PlayersNear(square, 16f) <= 0) {
                return;
            }
            // The next voice waits 18 to 38 seconds of scaled game time, so pausing the game
            // pauses cries.
            _nextCry = Time.time + 18f + (float)_roll.NextDouble() * 20f;
            // The pick is uniform over sellers and crowd. With 4 sellers and 3 villagers, a pick
            // of 5 speaks through crowd[1], and a pick landing on an unpaid or leaving seller
            // stays silent this stretch. With both lists empty, Next(0) gives 0 and nobody speaks.
            int pick = _roll.Next(_sellers.Count + _crowd.Count);
            if (pick < _sellers.Count) {
                if (_sellers[pick].Paid && !_sellers[pick].Leaving) {
                    BarkCaller.Remark(_sellers[pick].Brain, _sellers[pick].Cry, true);
                }
            } else if (_crowd.Count > 0) {
                BarkCaller.Remark(_crowd[pick - _sellers.Count], "market_crowd", true);
            }
        }

        /// <summary>The watchman: while the rules double the watch and players are near, one
        /// more keeps the law on the green; otherwise he is let go.</summary>
        void Watch(int day, float hour, bool near, Vector2 square) {
            // The extra man is needed only while the rules double the watch and a player is near.
            bool extra = MarketDayRules.WatchDoubled(day, hour) && near;
            // A dead watchman is forgotten; a living one who is no longer needed is let go. A new
            // one may come in the same tick.
            if (_watch != null && (!_watch.IsAlive || !extra)) {
                if (_watch.IsAlive) {
                    Lives.LetGo(_watch.gameObject);
                }
                _watch = null;
            }
            // He comes from about 30 units north. If no spot is found, the next tick tries again.
            if (_watch == null && extra && Approach(square, Vector2.up, 30f, out Vector2 yard)) {
                _watch = Body(yard, "Watchman", "watchman", Faction.Soldier, true);
                if (_watch != null) {
                    _watch.keepsLaw = true;
                    Post(_watch, square, 40f, 22f);
                    BarkCaller.Remark(_watch, "market_watch", true);
                }
            }
        }

        /// <summary>
        /// Lets go of every live body and clears all three lists. _peopled is left as it is, so the
        /// same day is not repeopled.
        /// </summary>
        void Disperse() {
            foreach (Seller seller in _sellers) {
                if (seller.Brain != null && seller.Brain.IsAlive) {
                    Lives.LetGo(seller.Brain.gameObject);
                }
            }
            foreach (NpcBrain man in _crowd) {
                if (man != null && man.IsAlive) {
                    Lives.LetGo(man.gameObject);
                }
            }
            if (_watch != null && _watch.IsAlive) {
                Lives.LetGo(_watch.gameObject);
            }
            _sellers.Clear();
            _crowd.Clear();
            _watch = null;
        }

        /// <summary>While stalls are open, a held stall whose holder stands at it sells now
        /// and then, up to the day's quota of sales.</summary>
        void Sales(int day, float hour) {
            if (!MarketDayRules.StallsOpen(day, hour)) {
                return;
            }
            for (int i = 0; i < 4; i++) {
                string stall = Stalls.Holder(i, day);
                // Skips a stall that is unheld today, whose timer is not due, or that has made 30
                // sales.
                if (stall == null || Time.time < _nextSale[i] || Stalls.Sales(i) >= 30) {
                    continue;
                }
                // The timer is reset before the holder's presence is checked, so an absent holder
                // waits a full 28 to 52 seconds (40 × 0.7 to 40 × 1.3) before the next chance.
                _nextSale[i] = Time.time + 40f * (0.7f + (float)_roll.NextDouble() * 0.6f);
                PlayerSlot slot = SlotOf(stall);
                Character holder = slot?.Body;
                // The holder must be alive and within 2.5 units of their own stall's spot.
                if (holder == null || !holder.IsAlive || ((Vector2)holder.transform.position - PlayerStall(i)).sqrMagnitude >= 2.5f * 2.5f) {
                    continue;
                }
                Sell(i, slot, holder);
            }
        }

        /// <summary>The best bid among the village's buying merchants for an item, skipping
        /// any merchant that is sold out of it.</summary>
        public static double BestBid(string id, int soldToday) {
            double best = 0d;
            foreach (string house in Buyers) {
                MerchantKind kind = MerchantBook.KindAt(house, Place);
                if (kind == null) {
                    continue;
                }
                int stock = MerchantBook.Ref(kind, id);
                if (stock <= 0) {
                    continue;
                }
                // The bid falls with soldToday through WorthFor; a bid flagged sold out is ignored
                // however high it is.
                double bid = MerchantBook.WorthFor(kind, id, stock, soldToday, 1d, out bool soldOut);
                if (!soldOut && bid > best) {
                    best = bid;
                }
            }
            return best;
        }

        /// <summary>
        /// Linear search of the roster by account. A holder who is not in the roster gives null,
        /// and their stall sells nothing.
        /// </summary>
        static PlayerSlot SlotOf(string account) {
            IReadOnlyList<PlayerSlot> list = Roster.All;
            for (int i = 0; i < list.Count; i++) {
                if (list[i]?.Body != null && Reputation.AccountOf(list[i].Body) == account) {
                    return list[i];
                }
            }
            return null;
        }

        /// <summary>One ware out of the holder's pack, the one the best bid pays most for,
        /// sold for coin; the holder hears of it wherever they play.</summary>
        static void Sell(int stall, PlayerSlot slot, Character body) {
            CharacterInventory stock = CharacterInventory.Of(body);
            if (stock == null) {
                return;
            }
            ItemData best = null;
            string bestId = null;
            int bestPrice = 0;
            // Instanced items and items CoinBook gives a worth above zero are never sold.
            foreach (StackKey row in stock.Rows) {
                if (row.Item == null || !row.Inst.Equals(default(InstanceId))) {
                    continue;
                }
                string full = Saving.Content.Id(row.Item);
                // Strips the "item/" prefix, so "item/apple" becomes "apple"; Told puts the prefix
                // back.
                string id = full != null && full.StartsWith("item/") ? full.Substring("item/".Length) : full;
                if (id == null || CoinBook.WorthOf(id) > 0) {
                    continue;
                }
                // Price comes from MarketDayRules.Sale on the best bid, given how often this stall
                // already sold the same id. Only a strictly higher price replaces the best, so
                // ties keep the earlier row and a row priced 0 is never chosen.
                int take = MarketDayRules.Sale(BestBid(id, Stalls.SoldOf(stall, id)));
                if (take > bestPrice) {
                    bestPrice = take;
                    best = row.Item;
                    bestId = id;
                }
            }
            // If removing the one item fails, no coin is paid and no sale is counted.
            if (best == null || !stock.RemoveItem(best, 1).Item1) {
                return;
            }
            Money.Give(bestPrice, stock);
            CoinBook.Made("merchant.sale", bestPrice, body);
            Stalls.Sold(stall, bestId);
            // Offline or local holders hear of the sale at once. Anyone else is sent the id, cut
            // to 60, and the price clamped to 0 to 65535.
            if (!Authority.Online || slot.IsLocal) {
                Told(bestId, bestPrice);
                return;
            }
            BitWriter to = BitWriter.Rent();
            to.Str8(bestId, 60);
            to.U16((ushort)Mathf.Clamp(bestPrice, 0, ushort.MaxValue));
            NetEvents.ToOwner(slot, SoldEvt, to);
            to.Return();
        }

        static void OnSold(uint tick, ref BitReader r) {
            // Reads in the order Sell writes: the id string, then the 16-bit price.
            string what = r.Str8(60);
            int coins = r.U16();
            Told(what, coins);
        }

        static void Told(string id, int price) {
            // Shows nothing when there is no local body or the id matches no item.
            ItemData item = id == null ? null : Saving.Content.Item("item/" + id);
            Character mine = Roster.Local?.Body;
            if (mine != null && item != null) {
                ChoreTarget.Say(mine, Loc.F("Sold at your stall: {0} for {1}", Loc.T(item.ItemName), Money.Short(price)));
            }
        }

        // --- renting: asked at the stall's front, decided against the server's own book
        // (four coins or no stall, one day at a time) ---

        public static string RentFor(Character body, int stall) {
            // Checks run in this order, and each refusal is a plain text that the caller
            // localises: the stall exists and the body lives, stalls are open, the body is within
            // 3.5 units, the renter holds this stall or another today, and the stall is free.
            int day = Today;
            if (body == null || !body.IsAlive || stall < 0 || stall >= 4 || !Town(out Vector2 square)) {
                return "There is no stall here.";
            }
            if (!MarketDayRules.StallsOpen(day, Hour)) {
                return "Stalls are let only on market day, from seven till five.";
            }
            if (((Vector2)body.transform.position - PlayerStall(stall)).sqrMagnitude > 3.5f * 3.5f) {
                return "There is no stall here.";
            }
            string account = Reputation.AccountOf(body);
            if (Stalls.StallOf(account, day) == stall) {
                return "This stall is yours for the day.";
            }
            if (Stalls.StallOf(account, day) >= 0) {
                return "You have a stall already today.";
            }
            if (Stalls.Holder(stall, day) != null) {
                return "That stall is taken today.";
            }
            CharacterInventory inv = CharacterInventory.Of(body);
            // The coin total is checked before the book is asked, so a renter short of coin books
            // nothing. The four coins are taken only once Rent has agreed.
            if (inv == null || Money.Total(inv) < 4 || !Stalls.Rent(stall, account, day)) {
                return "You have not the coin for a stall.";
            }
            Money.Pay(4, inv, null);
            Treasury hall = Treasury.Of(Holdings.Of("SasovCastle"));
            // Rent goes into the castle treasury. With no treasury, or if Put leaves any coin
            // over, it is recorded as gone; otherwise it is recorded as moved.
            if (hall == null || hall.Chest == null || hall.Disbanded || TreasuryCoin.Put(hall.Chest.Model, 4) != 0) {
                CoinBook.Gone("rent", 4, body);
            } else {
                CoinBook.Moved("rent", 4);
            }
            return "The stall is yours for the day; stand by it and people will buy.";
        }

        static Deny OnRent(PlayerSlot who, ref BitReader args, BitWriter reply) {
            // The stall index comes in as one byte, so a client can only name stalls 0 to 255;
            // RentFor refuses anything from 4 up.
            int stall = args.U8();
            if (who?.Body == null) {
                return Deny.NotAllowed;
            }
            // Refusals are still answered with Deny.None, so the client always gets a text to
            // show. Only a slot without a body is denied.
            reply.Str8(RentFor(who.Body, stall), 120);
            return Deny.None;
        }
    }

    /// <summary>One stall spot on the green. It offers renting only while stalls are open and
    /// the local player stands near it, and then sits at its stall.</summary>
    public sealed class StallSpot : MonoBehaviour, IInteractable, IRequestsItself {
        /// <summary>
        /// Set by Boot to 0 through 3. It picks both the stall's spot on the green and the stall
        /// asked for.
        /// </summary>
        public int Index;
        bool _enabled = true;
        CircleCollider2D _reach;
        bool _on;
        bool _asking;
        float _next;

        /// <summary>
        /// The trigger starts disabled, so no prompt shows until Update finds the local player near
        /// an open stall.
        /// </summary>
        void Awake() {
            _reach = gameObject.AddComponent<CircleCollider2D>();
            _reach.isTrigger = true;
            _reach.radius = 1.2f;
            _reach.enabled = false;
        }

        void Update() {
            if (Time.unscaledTime < _next) {
                return;
            }
            // Rechecked every half second of unscaled time. The spot is near when the local body
            // lives, stalls are open, the green is found and the body is within 12 units.
            _next = Time.unscaledTime + 0.5f;
            Character body = Roster.Local?.Body;
            bool ours = body != null && body.IsAlive
                && MarketDayRules.StallsOpen(MarketDay.Today, MarketDay.Hour)
                && MarketDay.Town(out _)
                && ((Vector2)body.transform.position - MarketDay.PlayerStall(Index)).sqrMagnitude < 12f * 12f;
            if (ours) {
                Vector2 at = MarketDay.PlayerStall(Index);
                transform.position = new(at.x, at.y);
            }
            // The collider is switched only when the state changes.
            if (ours != _on) {
                _on = ours;
                _reach.enabled = ours;
            }
        }

        public bool Interactable {
            // The setter changes only the outer switch. Offering also needs the near state and no
            // request in flight.
            get => _enabled && _on && !_asking;
            set => _enabled = value;
        }

        public string InteractionText => "Rent a stall";
        public Vector3? PromptAt => transform.position + Vector3.up * 0.6f;
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted() => Interact(Roster.Local?.Body, -1);

        public bool CanInteract(Character actor) => Interactable && actor != null;

        public void Interact(Character actor, int option) {
            if (actor == null || !Interactable) {
                return;
            }
            // A host or offline side answers straight from RentFor. A client sends the stall index
            // and blocks further prompts until the reply comes.
            if (!Authority.IsClient) {
                ChoreTarget.Say(actor, Loc.T(MarketDay.RentFor(actor, Index)));
                return;
            }
            _asking = true;
            BitWriter to = BitWriter.Rent();
            to.U8((byte)Index);
            Requests.Send(MarketDay.RentReqKind, to, null, (Deny result, ref BitReader r) => {
                _asking = false;
                // A denied request only clears the block; nothing is said to the player.
                if (result != Deny.None) {
                    return;
                }
                ChoreTarget.Say(actor, Loc.T(r.Str8(120)));
            });
            to.Return();
        }
    }
}

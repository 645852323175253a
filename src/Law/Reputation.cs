using System.Collections.Generic;
using Dialogue;
using Environment;
using Modes;
using Net;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using UnityEngine;
using World;
using Object = UnityEngine.Object;

namespace Law
{
    /// <summary>
    /// What the village remembers about a player, and how a deed seen by witnesses
    /// travels from pool to pool.
    ///
    /// <para>Each village pool is one area of the map. A witness who sees a crime tells
    /// the pool they hear from, and the news then walks on to every pool within reach,
    /// weaker at each step. The doer has to be a player with an account; a deed done by
    /// an NPC is nobody's news.</para>
    ///
    /// <para>Each pool keeps the strongest it has heard of each kind of deed, fading with
    /// a half-life that depends on the deed, and remembers the victim's name of the
    /// loudest named deed it holds.</para>
    /// </summary>
    public static class Reputation
    {
        static bool _listening;

        /// <summary>
        /// Converts map units to metres, so 1000 units between two pool middles is 1.45 km.
        /// </summary>
        const float MetresPerUnit = 1.45f;
        public const float FearAt = 0.6f;
        public const float ShunAt = 0.3f;
        public const float HeardAt = 0.15f;
        const float WalkPace = 1.4f;
        const double TellingMinutes = 10d;
        const double HopHours = 2d;
        const double HoursPerKm = 1d;
        /// <summary>
        /// Pools more than 20 km apart, about 13,800 map units, never pass news to each other
        /// directly.
        /// </summary>
        const float FarthestKm = 20f;
        /// <summary>
        /// A multiplier on the hop time from a quick pool. A 3 km hop takes (2 + 3) × 0.6 × 60 =
        /// 180 town minutes from a quick pool, and 300 from a slow one.
        /// </summary>
        const float QuickPlaces = 0.6f;
        /// <summary>
        /// A word weaker than this after Carries is not passed on to any further pool.
        /// </summary>
        const float Weakest = 0.2f;

        /// <summary>The ground a pool stands on: its outline, the bounding box around it,
        /// and the middle of the outline for measuring between pools.</summary>
        sealed class Place
        {
            public VillageArea area;
            public string key;
            public Vector2[] line;
            public Rect box;
            public Vector2 middle;
            public bool quick;
        }

        static readonly List<Place> Places = new List<Place>();

        /// <summary>Set when a village pool is laid out: the place list is rebuilt the
        /// next time it is read.</summary>
        static bool _placesDirty = true;

        /// <summary>Bumped every time the place list is rebuilt; zero until it first is.</summary>
        public static int PlacesVersion { get; private set; }

        /// <summary>
        /// Clears _listening so the next Listen subscribes again. PlacesVersion goes back to 0, the
        /// value meaning the list has never been built.
        /// </summary>
        static void ResetPlaces()
        {
            Places.Clear();
            _placesDirty = true;
            PlacesVersion = 0;
            _listening = false;
        }

        static void Listen()
        {
            if (_listening) return;
            _listening = true;
            // Removing the handler before adding it keeps OnLaid from ever being subscribed twice.
            VillageArea.Laid -= OnLaid;
            VillageArea.Laid += OnLaid;
        }

        static void OnLaid(Rect _)
        {
            _placesDirty = true;
        }

        /// <summary>Rebuild the list when it is marked dirty or a pool it holds has been
        /// destroyed.</summary>
        static void TakePlaces()
        {
            Listen();
            // Gone catches a pool that was destroyed without a Laid event.
            if (!_placesDirty && !Gone()) return;
            _placesDirty = false;
            Places.Clear();
            foreach (VillageArea em in VillageArea.All)
            {
                if (em == null || !em.isActiveAndEnabled) continue;
                List<Vector2> outline = em.Outline(6);
                // An outline with fewer than three points encloses nothing, so it gets no index.
                if (outline.Count < 3) continue;
                Vector2 topLeft = outline[0], bottomRight = outline[0], sum = Vector2.zero;
                foreach (Vector2 p in outline)
                {
                    topLeft = Vector2.Min(topLeft, p);
                    bottomRight = Vector2.Max(bottomRight, p);
                    sum += p;
                }
                // This is the average of the outline points, not the area centroid, so points
                // bunched on one side pull it that way.
                Vector2 middle = sum / outline.Count;
                Places.Add(new Place
                {
                    area = em,
                    // A pool's name and the middle of the ground it covers: enough to tell
                    // two built on the same plot apart.
                    key = em.name + "@" + Mathf.RoundToInt(middle.x) + "," + Mathf.RoundToInt(middle.y),
                    line = outline.ToArray(),
                    box = Rect.MinMaxRect(topLeft.x, topLeft.y, bottomRight.x, bottomRight.y),
                    middle = middle,
                    quick = em.kind != VillageArea.Kind.Village || em.tavern
                });
            }

            // Sorted by key, so index i is the same pool on every machine whatever order
            // the scene happened to load them in.
            Places.Sort((a, b) => string.CompareOrdinal(a.key, b.key));
            PlacesVersion++;
        }

        static bool Gone()
        {
            // A destroyed Unity object compares equal to null here, even though the reference is
            // still held.
            for (int i = 0; i < Places.Count; i++) if (Places[i].area == null) return true;
            return false;
        }

        static int VillageCount
        {
            get { TakePlaces(); return Places.Count; }
        }

        /// <summary>The pool a point is in, measured against the ground each one covers.
        /// -1 where no pool's ground lies.</summary>
        public static int VillageAt(Vector2 at, float margin = 0f)
        {
            TakePlaces();
            // Where pools overlap, the one first in key order wins.
            for (int i = 0; i < Places.Count; i++) if (Holds(Places[i], at, margin)) return i;
            return -1;
        }

        /// <summary>Whether a point is in pool `village`. An index past the end holds
        /// nothing.</summary>
        public static bool InVillage(int village, Vector2 at, float margin = 0f)
        {
            TakePlaces();
            // An index that is negative or past the end gives false instead of throwing.
            return village >= 0 && village < Places.Count && Holds(Places[village], at, margin);
        }

        /// <summary>The pool nearest a point: zero distance for one the point is inside,
        /// otherwise the distance to its outline. -1 where no pool is within
        /// `within`.</summary>
        public static int NearestVillage(Vector2 at, float within)
        {
            TakePlaces();
            int best = -1;
            float bestDistance = within;
            for (int i = 0; i < Places.Count; i++)
            {
                float d = Holds(Places[i], at) ? 0f : Edge(Places[i], at);
                // The comparison is strict, so a pool exactly `within` away is not chosen. On a
                // tie the lower index is kept.
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = i;
                }
            }
            return best;
        }

        public static string VillageName(int village)
        {
            TakePlaces();
            return village >= 0 && village < Places.Count ? Places[village].area.name : null;
        }

        static string KeyOf(int village)
        {
            return village >= 0 && village < Places.Count ? Places[village].key : null;
        }

        /// <summary>The pool a key names now, or -1 where that pool is gone.</summary>
        static int IndexOf(string key)
        {
            // A seed restored from a save can name a pool that no longer exists. It resolves to -1
            // and is then ignored.
            if (key == null) return -1;
            TakePlaces();
            for (int i = 0; i < Places.Count; i++) if (Places[i].key == key) return i;
            return -1;
        }

        /// <summary>Walking from a point to a pool's ground: the distance to its outline
        /// when the point is outside, and half the distance to its middle when inside.</summary>
        static float WalkFrom(Vector2 at, int village)
        {
            Place place = Places[village];
            // Standing 40 units from the middle of a pool counts as a 20 unit walk. Standing 40
            // units outside its outline counts as 40.
            return Holds(place, at) ? Vector2.Distance(at, place.middle) * 0.5f
                                    : Edge(place, at);
        }

        /// <summary>Kilometres between the middles of two pools.</summary>
        static float KmBetween(int a, int b)
        {
            return Vector2.Distance(Places[a].middle, Places[b].middle) * MetresPerUnit / 1000f;
        }

        static bool Quick(int village)
        {
            return village >= 0 && village < Places.Count && Places[village].quick;
        }

        /// <summary>Whether a point is in the pool's ground: inside its outline, checked
        /// against the bounding box first so a point far from it costs nothing. `margin`
        /// also counts a point that close to the outline.</summary>
        static bool Holds(Place place, Vector2 p, float margin = 0f)
        {
            Rect b = place.box;
            // The margin widens the box too, so points just outside the outline reach the edge
            // test below.
            if (p.x < b.xMin - margin || p.x > b.xMax + margin
                || p.y < b.yMin - margin || p.y > b.yMax + margin)
                return false;
            Vector2[] l = place.line;
            bool inside = false;
            // Even-odd ray casting. The first test only passes when the two ends of an edge differ
            // in y, so the division below never divides by zero.
            for (int i = 0, j = l.Length - 1; i < l.Length; j = i++)
            {
                if ((l[i].y > p.y) != (l[j].y > p.y)
                    && p.x < (l[j].x - l[i].x) * (p.y - l[i].y) / (l[j].y - l[i].y) + l[i].x)
                    inside = !inside;
            }
            if (inside) return true;
            // Only reached when the point is outside the outline, so the cost of the edge scan is
            // paid only for those points.
            return margin > 0f && Edge(place, p) <= margin;
        }

        /// <summary>How far a point is from the pool's outline: the distance to the nearest
        /// of its edges.</summary>
        static float Edge(Place place, Vector2 p)
        {
            Vector2[] l = place.line;
            float best = float.MaxValue;
            for (int i = 0, j = l.Length - 1; i < l.Length; j = i++)
            {
                Vector2 a = l[j], s = l[i] - a;
                // Two equal consecutive points make a zero-length edge. It is measured as the
                // single point a.
                float t = s.sqrMagnitude > 1e-6f
                    ? Mathf.Clamp01(Vector2.Dot(p - a, s) / s.sqrMagnitude) : 0f;
                // Squared distances are compared, and only the final one is rooted.
                best = Mathf.Min(best, (p - (a + s * t)).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }

        // --------------------------------------------------------------- register

        sealed class Told
        {
            public Deed deed;
            public string victim;      // whoever the deed was done to, by name
            /// <summary>
            /// In town minutes, from Now.
            /// </summary>
            public double at;

            /// <summary>Where the deed happened.</summary>
            public Vector2 where;
            /// <summary>
            /// Pools are kept by key rather than index, so a seed still means the same pool after
            /// the list is rebuilt or a save is loaded.
            /// </summary>
            public readonly List<(string village, double at, float strength)> seeds
                = new List<(string village, double at, float strength)>();

            /// <summary>When each pool hears it and how loudly, computed by Spread.</summary>
            public double[] arrives;
            public float[] strength;

            /// <summary>The place list the spread above was computed over: see
            /// PlacesVersion.</summary>
            public int placesVersion = -1;
        }

        sealed class Account
        {
            /// <summary>Newest at the end.</summary>
            public readonly List<Told> deeds = new List<Told>();
            public Known[] known;
            /// <summary>
            /// Negative infinity makes the first read rebuild the cache.
            /// </summary>
            public float knownAt = float.NegativeInfinity;

            /// <summary>Which state the cached known list was combined over.</summary>
            public int knownVersion = -1;
            public int knownPlaces = -1;
        }

        static readonly Dictionary<string, Account> Accounts
            = new Dictionary<string, Account>();
        static int _version;

        public static JToken Capture()
        {
            JObject accounts = null;
            foreach (KeyValuePair<string, Account> kv in Accounts)
            {
                // An account with no deeds writes nothing.
                if (kv.Value.deeds.Count == 0) continue;
                JArray list = new JArray();
                foreach (Told told in kv.Value.deeds)
                {
                    JArray seeds = new JArray();
                    foreach ((string village, double at, float strength) in told.seeds)
                        seeds.Add(new JArray(village, System.Math.Round(at, 1), System.Math.Round(strength, 3)));
                    JObject entry = new JObject
                    {
                        ["d"] = (int) told.deed,
                        ["t"] = System.Math.Round(told.at, 1),
                        ["x"] = System.Math.Round(told.where.x, 1),
                        ["y"] = System.Math.Round(told.where.y, 1),
                        ["s"] = seeds
                    };
                    if (told.victim != null) entry["n"] = told.victim;
                    list.Add(entry);
                }
                (accounts ?? (accounts = new JObject()))[kv.Key] = list;
            }
            // Null when no account holds a deed.
            return accounts == null ? null : new JObject { ["accounts"] = accounts };
        }

        public static void Restore(JToken data)
        {
            Accounts.Clear();
            AccountOfBody.Clear();
            // Bumping the version invalidates every cached Known list. Clearing AccountOfBody
            // drops roster answers that belonged to the previous session.
            _version++;
            if (!(data is JObject obj) || !(obj["accounts"] is JObject accounts)) return;
            foreach (JProperty prop in accounts.Properties())
            {
                if (!(prop.Value is JArray list)) continue;
                Account account = new Account();
                foreach (JToken entry in list)
                {
                    if (!(entry is JObject fields)) continue;
                    Told told = new Told
                    {
                        deed = (Deed) (byte) ((int?) fields["d"] ?? 0),
                        victim = (string) fields["n"],
                        at = (double?) fields["t"] ?? 0d,
                        where = new Vector2((float?) fields["x"] ?? 0f, (float?) fields["y"] ?? 0f)
                    };
                    // A None deed, or one saved without seeds, is not restored.
                    if (told.deed == Deed.None || !(fields["s"] is JArray seeds)) continue;
                    foreach (JToken s in seeds)
                    {
                        if (!(s is JArray pair) || pair.Count < 3) continue;
                        // Seed merges any repeated pool key, keeping the earliest time and the
                        // loudest word.
                        Seed(told, (string) pair[0], (double) pair[1], (float) pair[2]);
                    }
                    // A deed whose seeds all had a null pool name is dropped.
                    if (told.seeds.Count > 0) account.deeds.Add(told);
                }
                if (account.deeds.Count > 0) Accounts[prop.Name] = account;
            }
        }

        /// <summary>Whether reputation is kept here: the game mode allows it and this
        /// machine is not a client.</summary>
        public static bool On => GameModes.Allows(Feature.Reputation) && !Authority.IsClient;

        /// <summary>
        /// Runs at the start of every play session, so nothing left in a static carries over when
        /// the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Accounts.Clear();
            AccountOfBody.Clear();
            _version = 0;
            ResetPlaces();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Unsubscribing first: the restart pass runs this again.
            Justice.Seen -= OnSeen;
            Justice.Seen += OnSeen;
            Stores.Register(new Section());
        }

        /// <summary>What pool `village` has heard of a player: the strongest of each kind
        /// of deed carried there.</summary>
        public static Known Heard(int village, Character who)
        {
            // A negative pool, the feature being off, or someone who is not a player all give an
            // empty Known.
            if (village < 0 || !On || !(who is PlayerMovement)) return default;
            string token = AccountOf(who);
            if (token == null || !Accounts.TryGetValue(token, out Account account)
                || account.deeds.Count == 0)
                return default;
            Known[] known = KnownBy(account);
            // A pool added since the cached read gives an empty Known until the cache is rebuilt.
            return village < known.Length ? known[village] : default;
        }

        /// <summary>Whether an NPC will have nothing to do with a person.</summary>
        public static bool Shuns(NpcBrain npc, Character who)
        {
            return npc != null && npc.Shuns(who);
        }

        /// <summary>The account a player's deeds are kept under: "local" offline, the
        /// roster's account online, none for anyone who is not a player.</summary>
        public static string AccountOf(Character who)
        {
            if (!(who is PlayerMovement)) return null;
            // Offline, every player shares the single "local" account.
            if (!Authority.Online) return "local";
            // A roster answer is reused for a few seconds.
            const float holds = 5f;
            float now = Time.unscaledTime;
            // A null roster answer is stored but never reused, so the roster is asked again on the
            // next call.
            if (AccountOfBody.TryGetValue(who, out (string account, float at) held)
                && now - held.at < holds && held.account != null) return held.account;
            string result = Roster.ByBody(who)?.Account;
            AccountOfBody[who] = (result, now);
            return result;
        }

        static readonly Dictionary<Character, (string account, float at)> AccountOfBody
            = new Dictionary<Character, (string account, float at)>();

        /// <summary>The town's clock in minutes, the one every journey time is counted
        /// in.</summary>
        static double Now => WorldClock.Instance != null ? WorldClock.Instance.TotalMinutes : Time.time;

        /// <summary>Town minutes per real second: the clock's shared rate, falling back to
        /// its own setting before the rate is set.</summary>
        static double MinutesPerSecond
        {
            get
            {
                WorldClock clock = WorldClock.Instance;
                // Town minutes per second are held between 0.05 and 60, whatever the clock
                // reports.
                return clock == null ? 1d : Mathf.Clamp(
                    clock.Rate > 0f ? clock.Rate : clock.minutesPerSecond, 0.05f, 60f);
            }
        }

        static void OnSeen(Justice.Crime crime, IReadOnlyList<NpcBrain> witnesses)
        {
            // An offender who is not a player still reaches the witnesses' own grudges below. Only
            // the register entry needs an account.
            if (crime.offender == null || witnesses == null || witnesses.Count == 0) return;
            Deed deed = DeedOf(crime);
            if (deed == Deed.None) return;

            // Every witness's own brain keeps its own grudge, whatever else happens to
            // the deed, and this runs in a single-player game too.
            for (int i = 0; i < witnesses.Count; i++)
                if (witnesses[i] != null) witnesses[i].Learned(crime.offender, deed);

            if (!On) return;
            string account = AccountOf(crime.offender);
            if (account == null) return;
            double now = Now;
            var told = new Told { deed = deed, victim = NameOf(crime.victim), at = now,
                where = crime.at };
            for (int i = 0; i < witnesses.Count; i++)
            {
                NpcBrain villager = witnesses[i];
                if (villager == null) continue;
                int pool = villager.HearsFrom;
                // A witness who hears from no pool tells the nearest one within 1400 units. If
                // none is that close, their telling is lost.
                if (pool < 0) pool = NearestVillage(crime.at, 1400f);
                if (pool < 0) continue;
                // The news reaches the pool after the telling time plus the walk from
                // where the deed happened, in town minutes.
                float toPool = WalkFrom(crime.at, pool);
                // Map units over a walking pace of 1.4 units per second, turned into town minutes.
                // At 140 units and 1 minute per second the walk is 100 minutes, so the news lands
                // 110 minutes after the deed.
                double walk = toPool / 1.4f * MinutesPerSecond;

                // 10 town minutes of telling before the walk starts. Several witnesses of one pool
                // merge into one seed.
                Seed(told, KeyOf(pool), now + 10d + walk);
            }

            // No witness reached any pool, so no deed is recorded.
            if (told.seeds.Count == 0) return;
            if (!Accounts.TryGetValue(account, out Account ledger))
                Accounts[account] = ledger = new Account();
            ledger.deeds.Add(told);

            // Kept to a fixed number per account: the faintest goes.
            if (ledger.deeds.Count > MostDeeds)
                ledger.deeds.RemoveAt(Faintest(ledger));
            _version++;
        }

        const int MostDeeds = 32;

        /// <summary>Keeps the soonest, and the strongest word for it.</summary>
        static void Seed(Told told, string place, double at, float strength = 1f)
        {
            // A null key comes from an index that is out of range. It adds nothing.
            if (place == null) return;
            for (int i = 0; i < told.seeds.Count; i++)
            {
                if (told.seeds[i].village != place) continue;
                told.seeds[i] = (place, System.Math.Min(told.seeds[i].at, at),
                    Mathf.Max(told.seeds[i].strength, strength));
                return;
            }
            told.seeds.Add((place, at, strength));
        }

        public static Deed DeedOf(in Justice.Crime crime)
        {
            switch (crime.offence)
            {
                case Offence.Murder:
                    // Killing a lawman counts as its own, heavier deed.
                    return crime.victim is NpcBrain npc && npc.IsLawman
                        ? Deed.KilledGuard : Deed.Killed;
                case Offence.Assault: return Deed.Hurt;
                case Offence.Theft:
                case Offence.Pickpocket: return Deed.Stole;
                case Offence.Lockpicking: return Deed.PickedLock;
                default: return Deed.None;
            }
        }

        static string NameOf(Character who)
        {
            if (who == null) return null;
            // Offline, a player victim is left unnamed.
            if (who is PlayerMovement) return Net.Authority.Online ? Net.CharacterName.OfBody(who) : null;
            DialogueSpeaker speaker = who.GetComponentInChildren<DialogueSpeaker>(true);
            return speaker != null && !string.IsNullOrEmpty(speaker.displayName)
                ? speaker.displayName : null;
        }

        /// <summary>How many days it takes a deed's word to fall to half.</summary>
        static float HalfLifeDays(Deed deed)
        {
            switch (deed)
            {
                case Deed.KilledGuard: return 16f;
                case Deed.Killed: return 10f;
                case Deed.Hurt: return 4f;
                case Deed.Stole: return 3f;
                default: return 2f;
            }
        }

        /// <summary>How much of its strength a deed keeps with each pool it is passed on
        /// to.</summary>
        static float Carries(Deed deed)
        {
            // For Killed the pools hear 1 → 0.75 → 0.56 → 0.42 → 0.32 → 0.24, and the last passes
            // nothing on because 0.18 is below Weakest. For Stole the news goes only two hops: 1 →
            // 0.5 → 0.25.
            return deed == Deed.KilledGuard ? .8f : deed == Deed.Killed ? .75f
                : deed == Deed.Hurt ? .6f : deed == Deed.Stole ? .5f
                : .4f;
        }

        /// <summary>The first arrival time at every pool, and how strongly each got it:
        /// starting from the pools the witnesses told, each pool in order of arrival passes
        /// the news on to every pool within reach, weaker by Carries, until it is too weak
        /// to be told.</summary>
        static void Spread(Told told)
        {
            int n = VillageCount;
            // The version is stamped before the arrays are filled, so callers can compare it with
            // PlacesVersion.
            told.placesVersion = PlacesVersion;
            if (told.arrives == null || told.arrives.Length != n)
            {
                told.arrives = new double[n];
                told.strength = new float[n];
            }
            for (int i = 0; i < n; i++)
            {
                told.arrives[i] = double.PositiveInfinity;
                told.strength[i] = 0f;
            }
            foreach ((string village, double at, float strength) in told.seeds)
            {
                int i = IndexOf(village);
                if (i < 0 || i >= n) continue;
                told.arrives[i] = System.Math.Min(told.arrives[i], at);
                told.strength[i] = Mathf.Max(told.strength[i], strength);
            }

            float spends = Carries(told.deed);
            bool[] done = DoneBuffer(n);
            // Pools are served in order of earliest arrival, like a shortest-path search. A served
            // pool's time is final and it is never lowered again.
            for (int served = 0; served < n; served++)
            {
                int from = -1;
                for (int i = 0; i < n; i++)
                    if (!done[i] && !double.IsPositiveInfinity(told.arrives[i])
                        && (from < 0 || told.arrives[i] < told.arrives[from])) from = i;
                if (from < 0) break;
                done[from] = true;
                float word = told.strength[from] * spends;
                // A served pool still counts as having heard. It just passes nothing on.
                if (word < Weakest) continue;
                for (int to = 0; to < n; to++)
                {
                    if (done[to] || to == from) continue;
                    float km = KmBetween(from, to);
                    if (km > FarthestKm) continue;
                    double due = told.arrives[from] + (HopHours + km * HoursPerKm)
                        * (Quick(from) ? QuickPlaces : 1f) * 60d;
                    if (due < told.arrives[to]) told.arrives[to] = due;
                    // Time and strength are merged separately. A pool's time is the earliest any
                    // teller reached it, and its strength is the loudest word from any teller,
                    // which need not be the same one.
                    told.strength[to] = Mathf.Max(told.strength[to], word);
                }
            }
        }

        static bool[] DoneBuffer(int count)
        {
            // One shared buffer that only ever grows. It is cleared up to count on each use.
            if (_done.Length < count) _done = new bool[count];
            System.Array.Clear(_done, 0, count);
            return _done;
        }

        /// <summary>How strongly pool `village` holds a deed now: zero before it has arrived,
        /// then its strength halving every HalfLifeDays.</summary>
        static float Said(Told told, int village, double now)
        {
            if (village >= told.arrives.Length || now < told.arrives[village]) return 0f;
            // 1440 town minutes make a day. A Killed deed heard 5 days ago keeps 0.5^(5/10), about
            // 0.71, of its strength.
            double days = (now - told.arrives[village]) / 1440d;
            return told.strength[village]
                * Mathf.Pow(.5f, (float)(days / HalfLifeDays(told.deed)));
        }

        /// <summary>Per pool, what that account is held to have done. Cached briefly.</summary>
        static Known[] KnownBy(Account account)
        {
            // The cache lives 5 seconds of unscaled time, so deeds fade in steps of up to 5
            // seconds while it is held.
            float now = Time.unscaledTime;
            int n = VillageCount;
            if (account.known != null && account.known.Length == n && account.knownVersion == _version
                && account.knownPlaces == PlacesVersion && now - account.knownAt < CacheFor)
                return account.known;
            account.known = account.known != null && account.known.Length == n
                ? account.known : new Known[n];
            account.knownAt = now;
            account.knownVersion = _version;
            account.knownPlaces = PlacesVersion;
            System.Array.Clear(account.known, 0, n);
            double day = Now;
            float[] loudest = LoudestBuffer(n);
            // Walking backwards means RemoveAt(i) never shifts a deed that has yet to be read.
            for (int i = account.deeds.Count - 1; i >= 0; i--)
            {
                Told told = account.deeds[i];
                if (told.placesVersion != PlacesVersion) Spread(told);

                // A deed no pool still holds, and none is yet to hear, is dropped once
                // it is old enough.
                bool heard = false;
                for (int village = 0; village < n; village++)
                {
                    float word = Said(told, village, day);
                    // A word at or below 0.01 counts as forgotten. A deed still on its way to a
                    // pool keeps it alive.
                    if (word <= .01f)
                    {
                        if (village < told.arrives.Length && day < told.arrives[village]) heard = true;
                        continue;
                    }
                    heard = true;
                    // Deeds of the same kind add up at a pool, capped at 3. Two fresh killings
                    // heard at full strength read 2.
                    account.known[village].Add(told.deed, word);

                    // The victim's name of the loudest named deed a pool holds.
                    if (told.victim != null && word > loudest[village])
                    {
                        loudest[village] = word;
                        account.known[village].Victim = told.victim;
                    }
                }
                // A Killed deed at full strength falls to 0.01 in about 66 days. It is dropped
                // only then, and only once an hour of town time has passed since the deed.
                if (!heard && day - told.at > DropAfter) account.deeds.RemoveAt(i);
            }
            return account.known;
        }

        /// <summary>Seconds a combined reading is reused; version checks still cut
        /// straight through when a deed is added or the places change.</summary>
        const float CacheFor = 5f;

        static float[] LoudestBuffer(int count)
        {
            if (_loudest.Length < count) _loudest = new float[count];
            System.Array.Clear(_loudest, 0, count);
            return _loudest;
        }

        static bool[] _done = new bool[0];
        static float[] _loudest = new float[0];

        /// <summary>Town minutes after which a deed nobody holds any more is dropped.</summary>
        const double DropAfter = 60d;

        /// <summary>The index of the deed whose loudest word, faded by its age, is the
        /// weakest.</summary>
        static int Faintest(Account account)
        {
            double now = Now;
            int drop = 0;
            float lowest = float.MaxValue;
            for (int i = 0; i < account.deeds.Count; i++)
            {
                Told told = account.deeds[i];
                if (told.placesVersion != PlacesVersion) Spread(told);
                float word = 0f;
                for (int village = 0; village < told.strength.Length; village++)
                    word = Mathf.Max(word, told.strength[village]
                        * Mathf.Pow(.5f, (float)((now - told.at) / 1440d / HalfLifeDays(told.deed))));
                // The comparison is strict, so on a tie the older deed goes.
                if (word < lowest) { lowest = word; drop = i; }
            }
            return drop;
        }

        /// <summary>The register's part of a save.</summary>
        sealed class Section : IStoreSection
        {
            public string Key => "reputation";
            public JToken Capture() => On ? Reputation.Capture() : null;
            /// <summary>
            /// Only phase 0 restores the register. Other phases are ignored.
            /// </summary>
            public void Restore(JToken data, int phase) { if (phase == 0) Reputation.Restore(data); }
        }
    }

    /// <summary>What one pool holds of an account: the strongest of each kind of deed it
    /// has heard, faded by time.</summary>
    public struct Known
    {
        public float Killed, KilledGuard, Hurt, Stole, PickedLock;

        /// <summary>The victim of the loudest named deed this pool has heard.</summary>
        public string Victim;

        /// <summary>The ceiling a deed's word stops at.</summary>
        const float Cap = 3f;

        /// <summary>
        /// The strongest of the violent deeds.
        /// </summary>
        public float Blood => Mathf.Max(KilledGuard, Mathf.Max(Killed, Hurt));
        public float Any => Mathf.Max(Blood, Mathf.Max(Stole, PickedLock));

        /// <summary>The worst deed heard at least this strongly, in a fixed order of
        /// severity.</summary>
        public Deed Worst(float atLeast)
        {
            // A weaker guard killing outranks a louder theft once both pass atLeast.
            return KilledGuard >= atLeast ? Deed.KilledGuard
                : Killed >= atLeast ? Deed.Killed
                : Hurt >= atLeast ? Deed.Hurt
                : Stole >= atLeast ? Deed.Stole
                : PickedLock >= atLeast ? Deed.PickedLock : Deed.None;
        }

        /// <summary>What a pool carries of one kind of deed.</summary>
        public float Of(Deed deed)
        {
            switch (deed)
            {
                case Deed.Killed: return Killed;
                case Deed.KilledGuard: return KilledGuard;
                case Deed.Hurt: return Hurt;
                case Deed.Stole: return Stole;
                case Deed.PickedLock: return PickedLock;
                default: return 0f;
            }
        }

        /// <summary>Adds to one kind of deed, capped.</summary>
        public void Add(Deed deed, float amount)
        {
            switch (deed)
            {
                // A kind of deed never reads above 3, however many times it is heard.
                case Deed.Killed: Killed = Mathf.Min(3f, Killed + amount); break;
                case Deed.KilledGuard: KilledGuard = Mathf.Min(3f, KilledGuard + amount); break;
                case Deed.Hurt: Hurt = Mathf.Min(3f, Hurt + amount); break;
                case Deed.Stole: Stole = Mathf.Min(3f, Stole + amount); break;
                case Deed.PickedLock: PickedLock = Mathf.Min(3f, PickedLock + amount); break;
            }
        }
    }

    /// <summary>Sentencing out of the offender's purse: what is owed is paid to the
    /// officer, and an offender who cannot cover it is escorted.</summary>
    public sealed class PurseSentencing : ISentencing
    {
        public static readonly PurseSentencing Instance = new PurseSentencing();

        public Sentence Pass(Character offender, NpcBrain officer, Offence charge, int owed, out int paid)
        {
            // Set first, so paid is always assigned on every path.
            paid = 0;
            // Nothing owed releases the offender without touching the purse.
            if (owed <= 0) return Sentence.Released;

            var purse = offender != null ? offender.GetComponentInChildren<CharacterInventory>(true) : null;
            if (purse == null) return Sentence.Escorted; // nothing to charge

            var payee = officer != null ? officer.GetComponentInChildren<CharacterInventory>(true) : null;
            // A partial payment is still taken and recorded. The offender is then escorted.
            paid = Games.Money.PayUpTo(owed, purse, payee);
            Modes.Rp.CoinBook.Gone("fine", paid, offender);
            if (paid < owed) return Sentence.Escorted; // could not cover it
            return Sentence.Fined;
        }
    }
}

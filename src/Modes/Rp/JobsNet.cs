using System;
using System.Collections.Generic;
using RP.Glue;
using RP.Items;
using RP.Jobs;
using UnityEngine;

namespace Modes.Rp
{
    using static Core.Enums;
    using Environment;
    using Interaction;
    using Law;
    using Life;
    using Net;
    using Net.Admin;
    using Net.Items;
    using Net.Npcs;
    using Net.Replication;
    using Net.Wire;
    using Player;
    using Saving;
    using UI.Pixel;

    /// <summary>The errands network. The board rides the account: each player gets their own offers and their
    /// own jobs, written onto sealed copies of shared items. The authority keeps the board and tells each owner
    /// about theirs.</summary>
    public static class JobsNet
    {
        public const string Section = "jobs";

        /// <summary>The castle's place.</summary>
        public const string Castle = "sasovcastle";

        /// <summary>The steward's key: the one the castle's purse closes to.</summary>
        public const string CastleKey = "castle:sasov";
        static Runner _runner;

        /// <summary>
        /// These reply codes go on the wire as one byte and are switched on in Answer, so the
        /// values must stay fixed.
        /// </summary>
        public const byte Offered = 0;
        public const byte Paid = 1;
        public const byte Reminded = 2;
        public const byte None = 3;
        public const byte Handed = 4;
        public const byte Taken = 5;
        public const byte Pointed = 6;

        const float StandEvery = 3f;
        const float ExpireEvery = 10f;
        const float WhereEvery = 2f;

        public static IReadOnlyList<Job> MyJobs => Mine;

        /// <summary>Bumps whenever my own jobs change, so the journal knows to repaint.</summary>
        public static int Version { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Without a world clock, both the day and the minute read 0.
            Board.Today = () => World.WorldClock.Instance != null ? World.WorldClock.Instance.Day : 0;

            // The board's unit is the game minute, same as the clock the poll runs on.
            Board.Minute = () => World.WorldClock.Instance != null
                ? Math.Floor(World.WorldClock.Instance.TotalMinutes)
                : 0;

            Board.PurseOf = PurseOf;
            Board.WorthOf = WorthOf;
            Board.Sold = Sold;
            Board.NightWatch = false;
            Board.AfternoonWatch = false;
            JobWords.HouseOf = HouseOf;

            // The handler is removed before it is added, so a second Boot never subscribes twice.
            WorldItems.LetGo -= LetGo;
            WorldItems.LetGo += LetGo;
            GateWarden.Business = CastleBusiness;
            // These ids must match the ones AskOver and TakeOver send. Requests and events are
            // separate channels, so 224 and 225 can mean different things on each.
            Requests.Handle(224, OnAsk);
            Requests.Handle(235, OnTake);
            Requests.Handle(225, OnGiveUp);
            NetEvents.On(224, OnList, false);
            NetEvents.On(225, OnEnded, false);
            NetEvents.On(223, OnWhere, false);
            Justice.Welcomed = Welcomed;
            Stores.Register(new Store());

            Roster.Joined -= Joined;
            Roster.Joined += Joined;
            Character.Woke -= Woke;
            Character.Woke += Woke;
        }

        /// <summary>Back to a fresh world.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // SubsystemRegistration runs before BeforeSceneLoad, so statics left over from an
            // earlier play session are cleared before Boot wires things up again.
            Board.Clear();
            Mine.Clear();
            Live.Clear();
            Homes.Clear();
            // A stamp is never negative, so -1 forces the next BuildWorld to rebuild.
            _worldBuilt = -1;
            _runner = null;
        }

        public static bool On => GameModes.Allows(Feature.Trading);

        /// <summary>The errand tales, read lazily from errands.json and read again after <see cref="ForgetTales"/>.</summary>
        public static JobTales Tales => _tales ??= BuildTales();

        static JobTales _tales;

        public static void ForgetTales() => _tales = null;

        /// <summary>Reads errands.json; a broken file leaves an empty set of tales.</summary>
        static JobTales BuildTales()
        {
            try
            {
                // Any failure to read or parse is caught, and play goes on with no tales.
                return JobTales.Parse(RpResources.ReadText("errands.json"));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[jobs] errands.json: " + e.Message);
                return new JobTales();
            }
        }

        /// <summary>Where the player should go next for this job: the person asked, the spot to watch, or the
        /// places of a patrol round not yet walked.</summary>
        public static void Targets(Job j, List<Vector2> into)
        {
            into.Clear();
            if (j == null || j.State != JobState.Open) return;
            BuildWorld();
            var w = Board.World;

            switch (j.Kind)
            {
                case JobKind.Letter:
                case JobKind.Fetch:
                case JobKind.Wood:
                case JobKind.Parcel:
                case JobKind.Collect:
                    Person(w, j, into);
                    return;

                case JobKind.Watch:
                    into.Add(new Vector2(j.X, j.Y));
                    return;

                case JobKind.Patrol:
                    if (j.RoundsDone)
                    {
                        Person(w, j, into);
                        return;
                    }
                    var rounds = j.RoundPlaces;
                    for (int i = 0; i < rounds.Length; i++)
                    {
                        // Leg is a bitmask of walked round places, where bit i set means place i
                        // is done. For example, Leg 5 (binary 101) lists only place 1. The shift
                        // binds tighter than the mask.
                        if ((j.Leg & 1 << i) != 0) continue;
                        var place = w.Place(rounds[i]);
                        if (place != null) into.Add(new Vector2(place.WatchX, place.WatchY));
                    }
                    return;
            }
        }

        /// <summary>Who the player has to see next for this job, and in which place.</summary>
        public static bool WhoNow(Job j, out string key, out string place)
        {
            key = place = null;
            if (j == null || j.State != JobState.Open) return false;

            switch (j.Kind)
            {
                case JobKind.Letter:
                case JobKind.Parcel:
                    key = j.To;
                    place = j.ToPlace;
                    return true;

                case JobKind.Collect:
                    // A collect runs in two legs: leg 0 sends the player to To, and any other leg
                    // sends them back to the Giver.
                    key = j.Leg == 0 ? j.To : j.Giver;
                    place = j.Leg == 0 ? j.ToPlace : j.GiverPlace;
                    return true;

                case JobKind.Fetch:
                case JobKind.Wood:
                    key = j.Giver;
                    place = j.GiverPlace;
                    return true;

                case JobKind.Patrol:
                    if (!j.RoundsDone) return false;
                    key = j.Giver;
                    place = j.GiverPlace;
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>The spot of the person this job waits on: the castle itself, where they stand now, their home,
        /// or else their place.</summary>
        static void Person(JobWorld w, Job j, List<Vector2> into)
        {
            if (!WhoNow(j, out var key, out var placeId)) return;

            var place = w.Place(placeId);
            // A castle job points at the castle itself rather than at one wandering guard.
            if (place != null && place.Castle)
            {
                into.Add(new Vector2(place.X, place.Y));
                return;
            }

            // A live position beats the household's stored spot. The place is the last resort.
            if (LiveSpot(j, key, out var at))
            {
                into.Add(at);
                return;
            }

            var one = w.Person(key);
            if (one != null)
            {
                into.Add(new Vector2(one.X, one.Y));
                return;
            }

            if (place != null) into.Add(new Vector2(place.X, place.Y));
        }

        static int _worldBuilt = -1;

        /// <summary>Every place a person can ask for work, resolved afresh from the scene, because households come
        /// and go. Rebuilt when the villages or the castle gate change.</summary>
        static void BuildWorld()
        {
            bool castle = GateWarden.GateOf("sasov", out var gate);
            // This stamp changes when the village count or the gate's presence changes. For
            // example, 5 villages with the gate found gives 11, and without it gives 10. A world
            // with no places is rebuilt even when the stamp matches.
            int stamp = VillageArea.All.Count * 2 + (castle ? 1 : 0);
            if (_worldBuilt == stamp && Board.World.Places.Count > 0) return;
            _worldBuilt = stamp;

            var w = new JobWorld();

            foreach (var village in VillageArea.All)
            {
                var book = village != null ? VillageBook.Of(village) : null;
                // Villages without a book, or outside the current mode's world, offer no work.
                if (book == null || !GameModes.Current.InWorld(village.transform.position)) continue;
                var place = new JobPlace
                {
                    Id = MerchantBook.Fold(village.name),
                    X = village.transform.position.x,
                    Y = village.transform.position.y,
                    WatchX = (book.Well ?? book.Green ?? (Vector2)village.transform.position).x,
                    WatchY = (book.Well ?? book.Green ?? (Vector2)village.transform.position).y
                };
                foreach (var h in book.Households)
                {
                    // Only lived-in households are listed. Each is listed by its head, under "/0".
                    if (!h.Lived) continue;
                    place.People.Add(new JobPerson
                    {
                        Key = "v:" + h.Key + "/0",
                        Role = h.Trade.ToString(),
                        Place = place.Id,
                        X = h.Middle.x,
                        Y = h.Middle.y
                    });
                }
                // A place with nobody in it, or whose folded name is empty, is left out.
                if (place.People.Count > 0 && place.Id.Length > 0) w.Places.Add(place);
            }

            var c = GameObject.Find("SasovCastle");
            if (c != null)
            {
                var p = (Vector2)c.transform.position;
                // The castle is watched from its gate when a gate is found, and from its centre
                // otherwise.
                var watch = castle ? gate : p;
                var place = new JobPlace { Id = Castle, X = p.x, Y = p.y, WatchX = watch.x, WatchY = watch.y, Castle = true };
                place.People.Add(new JobPerson { Key = CastleKey, Role = "Steward", Place = Castle, X = p.x, Y = p.y });
                w.Places.Add(place);
            }

            Board.World = w;
            Board.Tales = Tales;
        }

        /// <summary>The townsfolk this one can ask: who they are, and where they stand right now (they wander).</summary>
        public static JobPerson PersonOf(Character npc)
        {
            // Only living, non-bandit NPCs can be asked.
            if (npc is not NpcBrain brain || !npc.IsAlive || npc.faction == Core.Enums.Faction.Bandit) return null;
            BuildWorld();
            var at = (Vector2)npc.transform.position;

            // The castle's guards all speak for the castle's purse.
            if (AtCastle(npc))
            {
                var can = NpcNet.KeyOf(brain);
                // Without a network key, a guard is told apart by name and rounded home. For
                // example, a guard homed at (12.4, -3.6) gets name@12,-4.
                if (string.IsNullOrEmpty(can)) can = npc.name + "@" + Mathf.RoundToInt(brain.Home.x) + "," + Mathf.RoundToInt(brain.Home.y);
                // Every guard gets a key of its own under the steward's key. PurseOf maps any such
                // key back to the castle's purse.
                return new JobPerson { Key = CastleKey + "/" + can, Role = "Guard", Place = Castle, X = at.x, Y = at.y, Purse = CastleKey };
            }

            var key = NpcNet.KeyOf(brain);
            if (string.IsNullOrEmpty(key) || !key.StartsWith("v:", StringComparison.Ordinal)) return null;
            if (Board.World.Person(key) != null) return Board.World.Person(key);
            // Another member of the household: same household, same trade, standing where they are.
            int at0 = key.LastIndexOf('/');
            var home = at0 > 2 ? Board.World.Person(key.Substring(0, at0) + "/0") : null;
            if (home == null) return null;
            return new JobPerson { Key = key, Role = home.Role, Place = home.Place, X = at.x, Y = at.y };
        }

        /// <summary>True when this one stands within forty units of the castle.</summary>
        static bool AtCastle(Character npc)
        {
            if (npc == null) return false;
            var obj = GameObject.Find("SasovCastle");
            // 1600 is forty squared, compared against the squared distance.
            return obj != null && ((Vector2)obj.transform.position - (Vector2)npc.transform.position).sqrMagnitude <= 1600f;
        }

        /// <summary>The purse an errand's coin comes out of: the castle's steward for the castle's folk, otherwise
        /// the merchant of the person's own trade, or their household.</summary>
        static IJobPurse PurseOf(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (key == CastleKey || key.StartsWith(CastleKey + "/", StringComparison.Ordinal)) return Of(CastleKey, "Steward", Castle);

            var one = Board.World.Person(key) ?? Board.World.Person(key.Substring(0, Math.Max(0, key.LastIndexOf('/'))) + "/0");
            var place = one?.Place;
            place ??= MerchantBook.PlaceOfKey(key);
            // Only villager roles parse as a trade. Steward, guard or an unparsed role falls back
            // to the household purse.
            var kind = one != null && Enum.TryParse<VillageBook.Trade>(one.Role, out var trade) ? MerchantBook.ForTrade(trade) : null;
            return Of(key, kind != null ? kind.Id : "Household", place);
        }

        static IJobPurse Of(string key, string kind, string place)
        {
            var k = MerchantBook.KindAt(kind, place);
            var m = k != null ? MerchantState.Of(key, k) : null;
            return m != null ? new Purse(m) : null;
        }

        /// <summary>
        /// An item with no content entry is worth 0.
        /// </summary>
        static int WorthOf(string id)
            => Saving.Content.Item("item/" + id) != null ? MerchantBook.Ref(null, id) : 0;

        static bool Sold(string id)
        {
            foreach (var p in Board.World.Places)
            foreach (var one in p.People)
            {
                if (!Enum.TryParse<VillageBook.Trade>(one.Role, out var trade)) continue;
                if (MerchantBook.ForTrade(trade)?.Ware(id) is { Thing: false }) return true;
            }
            return false;
        }

        /// <summary>Where a person stands at home, and where their place's door is. The castle is nobody's house.</summary>
        static (float x, float y, float doorX, float doorY)? HouseOf(string key)
        {
            BuildWorld();
            var one = Board.World.Person(key);
            var house = one != null ? Board.World.Place(one.Place) : null;
            // A castle place, or an unknown person, yields no house.
            return house is { Castle: false } ? (one!.X, one.Y, house.WatchX, house.WatchY) : null;
        }

        /// <summary>Ask someone for work. Rules live in <see cref="Board"/>; here the word becomes money or a seal.</summary>
        public static (byte what, string why, JobOutcome detail) Ask(Character worker, Character npc, string account)
        {
            var person = On ? PersonOf(npc) : null;
            var inventory = CharacterInventory.Of(worker);
            if (person == null || inventory == null || string.IsNullOrEmpty(account))
                return (None, "no_work", null);

            var bag = new Bag(inventory);
            var back = Board.Deliver(account, person.Key, bag, new RpCoinWallet(inventory), person.House);
            if (back.Ok)
            {
                if (npc is NpcBrain delivered)
                    Acquaintance.Note(delivered, worker, Dealing.Helped, 1);
                return (Paid, null, back);
            }

            // Some jobs moved on without any being paid, such as a parcel handed along a chain.
            // The reply carries the moved jobs.
            if (back.Moved.Count > 0) return (Handed, null, back);
            // A delivery that failed for lack of bag space is reported at once, before any new
            // offer is made.
            if (back.Why == "no_room") return (None, "no_room", null);

            // A known murderer is offered nothing, here or elsewhere.
            if (Justice.KnownFor(worker) == Offence.Murder) return (None, "no_work", null);

            // With nothing here, the player is pointed toward someone elsewhere who holds work for
            // them, and only when that person is known in the world.
            var far = Board.Elsewhere(account, person.Key, person.House);
            if (far != null && Board.World.Person(far.To) is { } to)
            {
                var from = (Vector2)npc.transform.position;
                var there = JobWords.Way(from.x, from.y, to.X, to.Y, 6f, 35f);
                var pointed = new JobOutcome { Job = far };
                return (Pointed, there, pointed);
            }

            // The seed mixes the day, the person and the account, so the same ask on the same day
            // draws the same offer. unchecked lets the product and hashes wrap instead of
            // throwing.
            int seed = unchecked((int)(Board.Today() * 7919) ^ person.Key.GetHashCode() ^ account.GetHashCode());
            var one = Board.Offer(account, person, seed);
            // An "already" refusal becomes a reminder. Any other refusal is a plain no.
            return one.Ok ? (Offered, null, one) : (one.Why == "already" ? Reminded : None, one.Why, one);
        }

        /// <summary>Take the errand someone has written down for you, if they still hold one.</summary>
        public static (byte what, string why, JobOutcome detail) TakeOffer(Character worker, Character npc, string account)
        {
            var person = On ? PersonOf(npc) : null;
            var inventory = CharacterInventory.Of(worker);
            if (person == null || inventory == null || string.IsNullOrEmpty(account))
                return (None, "no_work", null);

            var back = Board.Take(account, person, new Bag(inventory));
            return back.Ok ? (Taken, null, back) : (None, back.Why, back);
        }

        /// <summary>A player takes the errand someone is holding out.</summary>
        static Deny OnTake(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var body = who?.Body;
            var npc = NpcNet.CharacterOf(args.VarU());
            if (body == null || !body.IsAlive || npc == null || !npc.IsAlive)
                return Deny.Gone;
            // 10.240001 is just over 3.2 squared, so the player must stand within about 3.2 units
            // of the NPC.
            if (((Vector2)npc.transform.position - (Vector2)body.transform.position).sqrMagnitude > 10.240001f)
                return Deny.TooFar;

            var (what, why, detail) = TakeOffer(body, npc, who.Account);
            reply.U8(what);
            reply.Str8(why ?? "");
            Write(reply, detail);
            Tell(who);
            return Deny.None;
        }

        /// <summary>A player asks someone for work.</summary>
        static Deny OnAsk(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var body = who?.Body;
            var npc = NpcNet.CharacterOf(args.VarU());
            if (body == null || !body.IsAlive)
                return Deny.Gone;
            if (npc == null || !npc.IsAlive)
                return Deny.Gone;
            if (((Vector2)npc.transform.position - (Vector2)body.transform.position).sqrMagnitude > 10.240001f)
                return Deny.TooFar;

            var (what, why, detail) = Ask(body, npc, who.Account);
            reply.U8(what);
            reply.Str8(why ?? "");
            Write(reply, detail);
            Tell(who);
            return Deny.None;
        }

        /// <summary>A reply carries the jobs it decided: those done, else those moved, else the one job.</summary>
        static void Write(BitWriter w, JobOutcome o)
        {
            // The reply keeps only the first non-empty group. For example, 2 done jobs and 1 moved
            // job sends the 2 done. A null outcome writes a count of 0.
            var list = o?.Done.Count > 0 ? o.Done : o?.Moved.Count > 0 ? o.Moved : o?.Job != null ? new List<Job> { o.Job } : null;
            w.VarU((uint)(list?.Count ?? 0));
            if (list != null) foreach (var job in list) job.Write(w);
        }

        /// <summary>A player gives up one errand.</summary>
        static Deny OnGiveUp(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            uint id = args.VarU();
            if (who == null || !Board.GiveUp(who.Account, id)) return Deny.Gone;
            Tell(who);
            return Deny.None;
        }

        /// <summary>Sends a player the list of their own jobs; the local player just reads the board.</summary>
        static void Tell(PlayerSlot who)
        {
            if (who == null) return;
            // The local player and an offline game read the board directly, with no wire.
            if (who.IsLocal || !Authority.Online)
            {
                TellHere(who.Account);
                return;
            }

            var jobs = Board.Of(who.Account);
            var w = BitWriter.Rent();
            w.VarU((uint)jobs.Count);
            foreach (var j in jobs) j.Write(w);
            NetEvents.ToOwner(who, 224, w);
            w.Return();
        }

        public static void TellHere(string account)
        {
            Mine.Clear();
            Mine.AddRange(Board.Of(account));
            Version++;
        }

        static void Joined(PlayerSlot slot)
        {
            if (!Authority.Decides || slot == null) return;
            Tell(slot);
        }

        static void OnList(uint tick, ref BitReader r)
        {
            // The authority already holds the board, so it ignores these events.
            if (Authority.Decides) return;
            int n = (int)r.VarU();
            Mine.Clear();
            for (int i = 0; i < n; i++) Mine.Add(Job.Read(ref r));
            Version++;
        }

        // A job that ends is told to the account it belongs to, wherever that player is.
        static void Ended(PlayerSlot who, Job j)
        {
            if (who == null) return;
            if (who.IsLocal || !Authority.Online) { Show(j); return; }
            var w = BitWriter.Rent();
            j.Write(w);
            NetEvents.ToOwner(who, 225, w);
            w.Return();
        }

        static void OnEnded(uint tick, ref BitReader r)
        {
            if (Authority.Decides) return;
            Show(Job.Read(ref r));
        }

        /// <summary>The card for a job that ended or changed hands.</summary>
        static void Show(Job j)
        {
            if (j.State == JobState.Done)
                Popups.QuestCard(PopupArt.Card.Completed, JobWords.Title(j), JobWords.Ended(j));
            else if (j.State == JobState.Open)
                Popups.QuestCard(PopupArt.Card.Updated, JobWords.Title(j), JobWords.Objective(j));
            else
                Popups.QuestCard(PopupArt.Card.Failed, JobWords.Title(j), JobWords.Ended(j));
        }

        /// <summary>Where my jobs' people stand, by job, as the server last told this client.</summary>
        static readonly Dictionary<uint, (uint body, string key, Vector2 at)> Live = new Dictionary<uint, (uint, string, Vector2)>();

        /// <summary>Whether this person is standing where they would be asked, judged the way the server will judge
        /// it: by where their brain stands, not where a client drew them this frame.</summary>
        static bool LiveSpot(Job j, string key, out Vector2 at)
        {
            at = default;
            if (Authority.Decides)
            {
                var npc = NpcNet.ByKey(key);
                if (npc == null) return false;
                at = npc.transform.position;
                return true;
            }
            // A report is used only while its key matches the person the job waits on now. After a
            // leg changes, the stale entry for the previous person is ignored.
            if (!Live.TryGetValue(j.Id, out var lived) || lived.key != key) return false;
            // A body of 0 means there was no entity to follow, so the spot the server reported is
            // used as it stands.
            var body = lived.body != 0 ? NetEntities.Find(new NetId(lived.body)) : null;
            at = body != null ? (Vector2)body.transform.position : lived.at;
            return true;
        }

        static readonly Dictionary<PlayerSlot, double> Looked = new Dictionary<PlayerSlot, double>();

        // Per player, reused: the job, who is asked for it, their body and where they stand.
        static readonly List<(uint job, string key, uint body, Vector2 at)> Told = new List<(uint, string, uint, Vector2)>();

        static void TellWhere()
        {
            // Where-reports are only sent while online. They skip the local player and anyone
            // without an account.
            if (!Authority.Online) return;
            foreach (var who in Roster.All)
            if (who != null && !who.IsLocal && !string.IsNullOrEmpty(who.Account))
            {
                Told.Clear();
                foreach (var j in Board.All)
                {
                    // Accounts are matched without regard to case, here and in StandAll and
                    // Carriers.
                    if (!string.Equals(j.Account, who.Account, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!WhoNow(j, out var key, out _)) continue;
                    var npc = NpcNet.ByKey(key);
                    if (npc == null) continue;

                    Told.Add((j.Id, key, NpcNet.IdOf(npc).Value, npc.transform.position));
                }
                // Nothing is sent to a player with no person to find.
                if (Told.Count == 0) continue;

                var w = BitWriter.Rent();
                w.VarU((uint)Told.Count);
                foreach (var (id, key, body, at) in Told)
                {
                    // The field order (id, key, body, x, y) must match the reads in OnWhere.
                    w.VarU(id); w.Str8(key); w.U32(body); w.F32(at.x); w.F32(at.y);
                }
                NetEvents.ToOwner(who, 223, w);
                w.Return();
            }
        }

        static void OnWhere(uint tick, ref BitReader r)
        {
            if (Authority.Decides) return;
            int n = (int)r.VarU();
            // Each report replaces the whole table, so jobs missing from it lose their live spot.
            Live.Clear();
            for (int i = 0; i < n; i++)
            {
                uint id = r.VarU(); string key = r.Str8(); uint body = r.U32();
                float x = r.F32(), y = r.F32();
                Live[id] = (body, key, new Vector2(x, y));
            }
        }

        /// <summary>A player is welcome in a private area or at a mark when the home of someone on one of their
        /// open jobs lies in it.</summary>
        static bool Welcomed(Character who, UnityEngine.Object place)
        {
            // Only players are ever welcomed this way.
            if (!On || who == null || place == null || !(who is PlayerMovement)) return false;
            var spots = HomesOf(who);
            if (spots.Count == 0) return false;

            foreach (var spot in spots)
            {
                bool inside = place is PrivateArea area
                    ? PrivateArea.At(spot) == area
                    : place is Core.NavMark mark && mark.Holds(spot);
                if (inside) return true;
            }
            return false;
        }

        // -------------------------------------------------------------- the homes a player may walk into

        /// <summary>Per character, kept for a second: the homes of the people on their open jobs.</summary>
        static readonly Dictionary<Character, (float at, List<Vector2> homes)> Homes = new Dictionary<Character, (float, List<Vector2>)>();

        /// <summary>Every home this one has business in, resolved fresh each time the cache goes stale.</summary>
        static List<Vector2> HomesOf(Character who)
        {
            float now = Time.unscaledTime;
            // The homes are cached for one unscaled second per character. The returned list is
            // reused and refilled later, so callers must not keep it.
            if (Homes.TryGetValue(who, out var seen) && now - seen.at < 1f) return seen.homes;

            var spots = seen.homes ?? new List<Vector2>();
            spots.Clear();
            // The entry is stored before filling, so early returns below still leave a fresh,
            // empty cache.
            Homes[who] = (now, spots);

            // The server reads the account's jobs; otherwise the local player's own copy.
            IReadOnlyList<Job> jobs = null;
            if (Authority.Decides)
            {
                var slot = Roster.ByBody(who);
                if (slot != null && !string.IsNullOrEmpty(slot.Account)) jobs = Board.Of(slot.Account);
            }
            // A client knows only the local player's jobs, so other characters get no homes there.
            if (jobs == null && who == PlayerMovement.Local) jobs = Mine;
            if (jobs == null) return spots;

            BuildWorld();
            foreach (var j in jobs)
            {
                if (j.State != JobState.Open) continue;
                AddHome(j.Giver, spots);
                AddHome(j.To, spots);
            }
            return spots;
        }

        static void AddHome(string key, List<Vector2> into)
        {
            // Only villager keys have a house. Castle keys and unknown keys add nothing.
            if (string.IsNullOrEmpty(key) || !key.StartsWith("v:", StringComparison.Ordinal)) return;
            var one = Board.World.Person(key);
            if (one == null)
            {
                int at = key.LastIndexOf('/');
                one = at > 2 ? Board.World.Person(key.Substring(0, at) + "/0") : null;
            }
            if (one != null) into.Add(new Vector2(one.X, one.Y));
        }

        /// <summary>A sealed errand item now in someone else's bag: the board learns who carries it, and both the
        /// carrier and the job's owner hear of it.</summary>
        static void Carriers()
        {
            List<Job> anyone = null;
            foreach (var j in Board.All)
            if (JobBoard.Carried(j))
            {
                (anyone ??= new List<Job>()).Add(j);
            }
            if (anyone == null) return;

            foreach (var mover in Roster.All)
            {
                var inv = mover?.Body != null && !string.IsNullOrEmpty(mover.Account) ? CharacterInventory.Of(mover.Body) : null;
                if (inv == null) continue;

                var bag = new Bag(inv);
                foreach (var j in anyone)
                {
                    // The job's own account carrying its item is no handover.
                    if (string.Equals(j.Account, mover.Account, StringComparison.OrdinalIgnoreCase)) continue;
                    if (bag.Count(j.Item, j.Seal) <= 0) continue;

                    // The owner is read before CarriedBy, so the account that held the job is the
                    // one told even if the board reassigns it.
                    var holder = Roster.ByAccount(j.Account);
                    // Cards and lists go out only when the board accepts this carrier for the
                    // seal.
                    if (Board.CarriedBy(j.Seal, mover.Account) == null) continue;

                    NowCarries(mover, j);
                    Tell(mover);
                    if (holder != null)
                    {
                        Tell(holder);
                    }
                }
            }
        }

        // The card arrives the way the job came to the player: at once for the local player, over the wire otherwise.
        static void NowCarries(PlayerSlot who, Job j)
        {
            if (who.IsLocal || !Authority.Online)
            {
                Popups.QuestCard(PopupArt.Card.Started, JobWords.Title(j), JobWords.Objective(j));
                return;
            }
            var w = BitWriter.Rent();
            j.Write(w);
            NetEvents.ToOwner(who, 225, w);
            w.Return();
        }

        static bool LetGo(uint seal)
        {
            // Only the authority releases a seal. Elsewhere the item is let go as usual.
            if (!Authority.Decides) return false;
            var j = Board.LetGo(seal);
            if (j == null) return false;

            var who = Roster.ByAccount(j.Account);
            if (who != null) { Ended(who, j); Tell(who); }
            return true;
        }
        static bool CastleBusiness(Character who, string faction)
        {
            // Only the castle's own faction counts, and only for open jobs that touch the castle
            // by key or by place.
            if (faction != "sasov" || Roster.ByBody(who) is not { } one || string.IsNullOrEmpty(one.Account)) return false;
            foreach (var j in Board.Of(one.Account))
            if (j.State == JobState.Open && (OfCastle(j.Giver) || OfCastle(j.To) || j.GiverPlace == Castle || j.ToPlace == Castle)) return true;
            return false;
        }

        static bool OfCastle(string key)
            => !string.IsNullOrEmpty(key) && (key == CastleKey || key.StartsWith(CastleKey + "/", StringComparison.Ordinal));

        static void StandAll()
        {
            Carriers();
            double minute = Board.Minute();
            foreach (var who in Roster.All)
            if (who?.Body != null && !string.IsNullOrEmpty(who.Account))
            {
                bool standing = false;
                foreach (var j in Board.All)
                    if ((j.Kind == JobKind.Watch || j.Kind == JobKind.Patrol) && j.State == JobState.Open
                        && string.Equals(j.Account, who.Account, StringComparison.OrdinalIgnoreCase))
                        standing = true;
                if (!standing) { Looked.Remove(who); continue; }

                // On the first pass with a standing job, last equals now, so no minutes are
                // credited until the next pass. Dropping the entry when no watch or patrol is open
                // means the next one starts fresh.
                double last = Looked.TryGetValue(who, out var seen) ? seen : minute;
                Looked[who] = minute;

                var at = (Vector2)who.Body.transform.position;
                var inv = CharacterInventory.Of(who.Body);
                var o = Board.Stand(who.Account, at.x, at.y, who.Body.IsAlive,
                    inv != null ? new RpCoinWallet(inv) : null, last);
                foreach (var j in o.Done) Ended(who, j);

                // Jobs that moved but stay open get an updated card. The ones that closed were
                // already told through Done or the board.
                foreach (var j in o.Moved) if (j.State == JobState.Open) Ended(who, j);
                if (o.Done.Count > 0 || o.Moved.Count > 0) Tell(who);
            }
        }

        /// <summary>Starts the runner once, while playing.</summary>
        internal static void Run()
        {
            // The Unity null check also treats a destroyed runner as missing, so it is made again.
            if (_runner || !Application.isPlaying) return;
            // The host is hidden, never saved and kept across scene loads.
            var host = new GameObject("Jobs") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(host);
            _runner = host.AddComponent<Runner>();
        }

        sealed class Runner : MonoBehaviour
        {
            float _stand, _expire, _where;

            void Update()
            {
                // Only the authority runs the board. The timers start at 0, so stand, where and
                // expire all fire on the first frame.
                if (!Authority.Decides || !JobsNet.On) return;
                using var t = PerfClock.Time(PerfClock.Slot.Jobs);

                float now = Time.unscaledTime;
                if (now >= _stand)
                {
                    _stand = now + StandEvery;
                    StandAll();
                }

                if (now >= _where) { _where = now + WhereEvery; TellWhere(); }

                if (now >= _expire)
                {
                    _expire = now + ExpireEvery;
                    // Expired jobs are only told to owners who are present. The rest find them in
                    // their list later.
                    foreach (var j in Board.Expire())
                    if (Roster.ByAccount(j.Account) is { } who) { Ended(who, j); Tell(who); }
                }
            }
        }


        static void Woke(Character who)
        {
            if (!(who is NpcBrain) || who.faction == Core.Enums.Faction.Bandit || !On) return;
            // The trigger is added only once, even if Woke fires again for the same NPC.
            if (who.transform.Find("Work") != null) return;

            var obj = new GameObject("Work") { hideFlags = HideFlags.DontSave };
            obj.transform.SetParent(who.transform, false);
            obj.layer = who.gameObject.layer;
            var col = obj.AddComponent<CircleCollider2D>();
            col.isTrigger = true;
            col.radius = 0.5f;
            obj.AddComponent<WorkAsk>();

            // Turning down has a trigger of its own.
            var no = new GameObject("Work Decline") { hideFlags = HideFlags.DontSave };
            no.transform.SetParent(who.transform, false);
            no.layer = who.gameObject.layer;
            var lim = no.AddComponent<CircleCollider2D>();
            lim.isTrigger = true;
            lim.radius = 0.5f;
            no.AddComponent<WorkDecline>();

            Run();
        }

        // -------------------------------------------------------------- what they say

        public static void AskOver(Character npc) => Over(224, npc);
        public static void TakeOver(Character npc) => Over(235, npc);

        static void Over(byte request, Character npc)
        {
            uint id = NpcNet.IdOfAny(npc);
            // An NPC with no network id cannot be asked, so nothing is sent.
            if (id == 0) return;

            var w = BitWriter.Rent();
            w.VarU(id);
            Requests.Send(request, w, null,
                (Deny result, ref BitReader payload) => {
                    // A denied request (gone or too far) shows no answer at all.
                    if (result != Deny.None) return;
                    var what = payload.U8();
                    var why = payload.Str8();
                    int n = (int)payload.VarU();
                    var more = new List<Job>();
                    for (int i = 0; i < n; i++) more.Add(Job.Read(ref payload));
                    Answer(npc, what, why, more);
                });
            w.Return();
        }

        public static void Answer(Character npc, byte what, string why, IReadOnlyList<Job> jobs)
        {
            switch (what)
            {
                case Offered:
                    // An empty job list falls through to the plain refusal below.
                    if (jobs.Count == 0) break;
                    DialogueView.Say(npc, JobWords.Offer(jobs[0]), 0f);
                    Pending[npc] = (jobs[0], Time.unscaledTime);
                    return;

                case Taken:
                    if (jobs.Count == 0) break;
                    Pending.Remove(npc);
                    DialogueView.Say(npc, JobWords.Agreed(jobs[0]), 0f);
                    Popups.QuestCard(PopupArt.Card.Started, JobWords.Title(jobs[0]), JobWords.Objective(jobs[0]));
                    return;

                case Paid:
                    if (jobs.Count == 0) break;
                    DialogueView.Say(npc, JobWords.Thanks(jobs[0]), 0f);
                    foreach (var j in jobs) Popups.QuestCard(PopupArt.Card.Completed, JobWords.Title(j), JobWords.Ended(j));
                    return;

                case Handed:
                    if (jobs.Count == 0) break;
                    // The job moved on: a word about the handover and a page in the journal.
                    DialogueView.Say(npc, JobWords.Handover(jobs[0]), 0f);
                    Popups.QuestCard(PopupArt.Card.Updated, JobWords.Title(jobs[0]), JobWords.Objective(jobs[0]));
                    return;

                case Reminded:
                    if (jobs.Count == 0) break;
                    Pending.Remove(npc);
                    DialogueView.Say(npc, JobWords.No(why, AtCastle(npc)), 0f);
                    return;

                case Pointed:
                    // Nothing here, but someone elsewhere has work: she only says where. No card, no page.
                    if (jobs.Count == 0) break;
                    DialogueView.Say(npc, JobWords.Pointed(jobs[0], why), 0f);
                    return;
            }

            Pending.Remove(npc);
            // "nothing" gets the stale line. Any other reason gets the normal no, worded for the
            // castle when the NPC stands there.
            DialogueView.Say(npc, why == "nothing" ? JobWords.Stale() : JobWords.No(why, AtCastle(npc)), 0f);
        }

        /// <summary>Whether <paramref name="npc"/> is holding one of my open jobs for me to fetch (adds to the quest page).</summary>
        public static bool HoldsFrom(Character npc)
        {
            if (Mine.Count == 0 || PersonOf(npc) is not { } one) return false;
            foreach (var j in Mine)
                if (j.State == JobState.Open && j.Giver == one.Key) return true;
            return false;
        }

        static readonly Dictionary<Character, (Job job, float at)> Pending = new Dictionary<Character, (Job, float)>();
        public static readonly JobBoard Board = new JobBoard();
        static readonly List<Job> Mine = new List<Job>();

        public const float OfferWaits = 90f;

        /// <summary>The job this one was just offered, while there's still time to answer it.</summary>
        public static Job PendingFrom(Character npc)
        {
            if (npc == null || !Pending.TryGetValue(npc, out var o)) return null;
            // An offer lapses after OfferWaits unscaled seconds, or when the NPC dies. It is then
            // forgotten.
            if (Time.unscaledTime - o.at <= OfferWaits && npc.IsAlive) return o.job;
            Pending.Remove(npc);
            return null;
        }

        /// <summary>Turn down the job this one just offered.</summary>
        public static void TurnDown(Character npc, Character me)
        {
            // Only an offer still pending can be turned down. The board hears of it only on the
            // authority.
            if (!Pending.Remove(npc)) return;
            DialogueView.Say(npc, JobWords.TurnedDown(), 0f);

            if (Authority.Decides && me != null && Roster.ByBody(me) is { } slot)
                if (PersonOf(npc) is { } person) Board.TurnDown(slot.Account, person.Key);
        }

        /// <summary>Add my own work to the quest page: someone's held out the job, or the item is already with me.</summary>
        public static void AddTo(List<QuestView> into)
        {
            var body = Roster.Local?.Body;
            var inv = body != null ? CharacterInventory.Of(body) : null;
            JobWords.AddTo(into, Mine, id =>
                inv != null && Saving.Content.Item("item/" + id) is { } d ? (int)inv.AmountOf(d) : 0);
        }

        /// <summary>A merchant's takings, as the purse an errand pays from.</summary>
        sealed class Purse : RP.Jobs.IJobPurse
        {
            readonly Interaction.MerchantState _s;
            /// <summary>
            /// The merchant restocks before its purse is read.
            /// </summary>
            public Purse(Interaction.MerchantState s) { _s = s; _s.Restock(); }
            public int Coin => _s.Purse;
            /// <summary>
            /// A take never leaves the purse negative. A negative amount or one over the coin held
            /// is refused.
            /// </summary>
            public bool Take(int d) { if (d < 0 || d > _s.Purse) return false; _s.Purse -= d; return true; }
            /// <summary>
            /// Negative gifts are clamped to 0.
            /// </summary>
            public void Give(int d) => _s.Purse += Math.Max(0, d);
        }

        /// <summary>The checks the board does against my bag. A seal is what tells a written errand apart from an
        /// identical plain one, and counting or taking plain items only ever weighs what no errand lays a claim to.</summary>
        sealed class Bag : RP.Jobs.IJobBag
        {
            readonly CharacterInventory _inv;
            public Bag(CharacterInventory inv) { _inv = inv; }

            static ItemData Data(string item) => Saving.Content.Item("item/" + item);

            /// <summary>
            /// The seal rides in the Maker tag. This is what tells an errand copy apart from a
            /// plain one.
            /// </summary>
            static ItemTag Sealed(uint seal)
                => new ItemTag(TagFlags.Maker, 0, 0, seal);

            public int Count(string item, uint seal)
            {
                var d = Data(item);
                if (d == null || _inv == null) return 0;
                // With seal 0 the count is the plain amount minus every errand-sealed copy of the
                // same item. For example, 5 apples of which 2 are sealed counts 3. With a seal,
                // only that sealed instance is counted.
                return seal == 0
                    ? (int)_inv.AmountOf(d) - Errands(d)
                    : (int)_inv.AmountOf(Net.Items.Instances.Key(d, Sealed(seal)));
            }

            // A copy carrying an errand's seal belongs to the errand: plain counting and taking leave it alone.
            static bool Errand(StackKey key)
                => !key.IsPlain && RP.Jobs.JobRules.IsSeal(Net.Items.Instances.TagOf(key.Inst).Maker);

            int Errands(ItemData data)
            {
                int n = 0;
                foreach (var row in _inv.Rows)
                    if (ReferenceEquals(row.Item, data) && Errand(row)) n += (int)_inv.AmountOf(row);
                return n;
            }

            public bool Take(string item, uint seal, int n)
            {
                var d = Data(item);
                if (d == null || _inv == null || n <= 0) return false;
                if (seal != 0) return _inv.RemoveItem(Net.Items.Instances.Key(d, Sealed(seal)), (uint)n).Item1;
                // When no errand copy of the item is held, a single plain removal is enough and
                // the row walk is skipped.
                if (Errands(d) == 0) return _inv.RemoveItem(d, (uint)n).Item1;

                // Plain takes that must skip errand copies go row by row over a snapshot, because
                // RemoveItem changes the rows being walked. The first pass takes untagged stacks
                // and the second takes tagged stacks that carry no errand seal. For example, 4
                // wanted from a plain row of 3 and a tagged row of 2 takes 3, then 1.
                if (Count(item, 0) < n) return false;
                var snapshot = new List<StackKey>(_inv.Rows);
                int left = n;
                for (int pass = 0; pass < 2 && left > 0; pass++)
                foreach (var row in snapshot)
                    if (left > 0 && ReferenceEquals(row.Item, d) && row.IsPlain == (pass == 0) && !Errand(row))
                    {
                        uint take = Math.Min((uint)left, _inv.AmountOf(row));
                        if (take > 0 && _inv.RemoveItem(row, take).Item1) left -= (int)take;
                    }
                // The walk only starts after the count check, so a false here can only follow a
                // failed RemoveItem, and any rows already removed stay removed.
                return left <= 0;
            }

            public bool Give(string item, uint seal, int n)
            {
                var d = Data(item);
                if (d == null || _inv == null || n <= 0) return false;
                // Seal 0 adds plain items. Any other seal adds sealed copies.
                return seal == 0
                    ? _inv.AddItem(d, (uint)n).Item1
                    : _inv.AddItem(d, Sealed(seal), (uint)n).Item1;
            }
        }

        /// <summary>Saves and restores the board; only the authority captures it.</summary>
        sealed class Store : IStoreSection
        {
            public string Key => Section;
            /// <summary>
            /// A client captures nothing, so only the authority's board is saved.
            /// </summary>
            public Newtonsoft.Json.Linq.JToken Capture() => !Authority.Decides ? null : Board.Capture();
            /// <summary>
            /// The board is restored in phase 0 only. Later phases leave it as is.
            /// </summary>
            public void Restore(Newtonsoft.Json.Linq.JToken data, int phase) { if (phase == 0) Board.Restore(data); }
        }
    }
}

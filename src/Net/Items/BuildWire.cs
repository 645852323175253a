/*
 * Keeps network rows for loose objects lying in the world, carries build state as bits, and routes
 * build requests and events between the host and everyone else. WorldThings, while Live, gives an
 * uncarried object a registry row that names either its scene place or its content. Held and Taken
 * drop that row again. BuildWire writes and reads one build in a fixed field order that both ends
 * must share. BuildNet hooks its handlers at load, broadcasts build changes only from an online
 * host, answers place and work requests, hands late joiners the whole book, and saves it.
 * NetBuildLink lets a non-host drive a build chore by sending Begin, Finish and Cancel ops to the
 * host.
 */
using System.Collections.Generic;
using System.Linq;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using Player;
using RP.Build;
using RP.Camp;
using UnityEngine;

namespace Net.Items
{
    /// Loose things lying in the world, and the rows that stand for them on the wire.
    public static class WorldThings
    {
        /// <summary>
        /// Objects that have already gone up with a scene binding in this session. Begin and End
        /// clear it, and it compares by identity rather than through Unity's overloaded equality.
        /// </summary>
        private static readonly HashSet<GameObject> SceneAnnounced =
            new HashSet<GameObject>(new ByReference());

        /// Two things stand for the same body only when they are the same one.
        private sealed class ByReference : IEqualityComparer<GameObject>
        {
            public bool Equals(GameObject a, GameObject b) => ReferenceEquals(a, b);
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any override, so hashing agrees with the identity
            /// test in Equals.
            /// </summary>
            public int GetHashCode(GameObject go) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(go);
        }

        /// Whether a session is running.
        public static bool Live { get; private set; }

        /// A thing has come to rest in the world for everyone: its own book row.
        public static void Loose(GameObject thing)
        {
            if (!Live || thing == null || !thing.activeInHierarchy) return;
            if (!NetEntities.IdOf(thing).IsNone) return;   // it has a row already
            // GetComponentInParent also looks at the object itself, so a character's own object
            // and anything under one are both skipped.
            if (thing.GetComponentInParent<Character>() != null) return;   // carried by someone
            // When the parent already resolves to a row through IdOfOrParent, the thing travels as
            // part of that row instead of getting one of its own.
            if (thing.transform.parent != null
                && !ReplicationRuntime.Registry.IdOfOrParent(thing.transform.parent.gameObject).IsNone) return;
            EntityKind kind = KindOf(thing);
            Binding bind;
            // what stood where its maker put it goes up once, and names the place
            string bornId = Saving.SaveWorld.BornIdOf(thing);
            // SceneAnnounced.Add is tested last, so the set records the thing only when it has a
            // born id not yet in Taken. Remove never clears the set, so an object dropped again
            // after being held falls to the content branch.
            if (bornId != null && !Saving.SaveWorld.Taken.Contains(bornId) && SceneAnnounced.Add(thing))
            {
                bind = Binding.Scene(Bodies.SceneEntities.KeyOf(thing));
            }
            else
            {
                // With no content to render, the thing gets no row and is not tracked.
                ContentId content = ContentOf(thing, kind);
                if (content.IsNone) return;
                bind = Binding.Content(content);
            }
            NetEntities.Add(thing, kind, bind, 0ul);
            // Tracking starts only after the row exists, and Remove undoes both.
            ItemRest.Track(thing);
        }

        /// A thing has been taken up into a hand: its row goes.
        public static void Held(GameObject thing) => Remove(thing);

        /// A thing has been taken away: its row goes.
        public static void Taken(GameObject thing) => Remove(thing);

        /// <summary>
        /// Held and Taken both end here. Untrack and Forget run even when the thing had no row.
        /// </summary>
        private static void Remove(GameObject thing)
        {
            if (!Live || thing == null) return;
            NetId id = NetEntities.IdOf(thing);
            if (!id.IsNone) NetEntities.Remove(id, 4);
            ItemRest.Untrack(thing);
            ThingAdapter.Forget(thing);
        }

        public static EntityKind KindOf(GameObject thing)
        {
            // The armour check passes true, so inactive children count too. A pickup holding an
            // armour piece anywhere below it is a Thing.
            if (thing.TryGetComponent(out ItemPickup it)
                && it.GetComponentInChildren<ArmorPiece>(true) == null)
                return EntityKind.Item;       // a pickup with no armour piece in it
            return EntityKind.Thing;          // anything else
        }

        /// The content a materialisation renders as.
        ///
        /// An item reads its own ItemData; anything else asks its body.
        public static ContentId ContentOf(GameObject thing, EntityKind kind)
        {
            if (kind == EntityKind.Item)
            {
                // ItemPickup is checked again here, so Item passed for an object without one
                // yields None, and Loose then skips it.
                return thing.TryGetComponent(out ItemPickup it)
                    ? NetContent.Of(it.ItemData) : ContentId.None;
            }
            return BodyContent.Of(thing);
        }

        /// Announces every loose thing already lying in the world, and returns how
        /// many rows that added.
        public static int AnnounceAll()
        {
            if (!Live) return 0;
            // The result is the registry count after minus before, with a missing registry
            // counting as 0. For example, 10 rows before and 13 after returns 3.
            int before = ReplicationRuntime.Registry != null
                ? ReplicationRuntime.Registry.Count : 0;
            // items nobody has equipped
            foreach (ItemPickup item in ItemPickup.All.ToArray())
                if (item != null && !item.IsEquipped
                    && item.isActiveAndEnabled)
                    Loose(item.gameObject);

            // weapons that are neither equipped nor on a rack
            foreach (WeaponPickup w in new List<WeaponPickup>(WeaponPickup.LooseWeapons))
                if (w != null && !w.IsEquipped && w.RackSlot == null
                    && w.gameObject.activeInHierarchy)
                    Loose(w.gameObject);

            // shields dropped or planted with no owner
            foreach (Shield s in Shield.All.ToArray())
                if (s != null && (s.Dropped || s.Planted)
                    && s.Owner == null && s.gameObject.activeInHierarchy)
                    Loose(s.gameObject);
            // loose body armour
            foreach (LooseArmor a in LooseArmor.All.ToArray())
                if (a != null && a.isActiveAndEnabled)
                    Loose(a.gameObject);
            return (ReplicationRuntime.Registry != null
                ? ReplicationRuntime.Registry.Count : 0) - before;
        }

        internal static void Begin()
        {
            // Begin and End both empty the set, so scene announcements never carry from one
            // session into the next.
            Live = true;
            SceneAnnounced.Clear();
        }

        internal static void End()
        {
            Live = false;
            SceneAnnounced.Clear();
        }

        /// <summary>
        /// Runs before anything else at load, so play entered without a domain reload still starts
        /// not live with an empty set.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => End();
    }

    /// A build's state as it travels on the wire.
    public static class BuildWire
    {
        /// The most kinds of brought resources one build tells.
        public const int MostBrought = 8;

        /// What a joiner needs to see the same build.
        public static void WriteBuild(BitWriter w, BuildState b, double now)
        {
            // The order of writes here must match ReadBuild field for field. Moving, adding or
            // dropping one shifts every later read.
            w.VarU(b.Id);
            w.U8((byte)b.Kind);
            w.F32(b.X);
            w.F32(b.Y);
            w.Bool(b.Turned);
            w.U64(b.Owner);
            // Null faction goes out as empty, and the reader turns empty back into null.
            w.Str8(b.Faction ?? "", 255);
            // Visited travels as an age on the sender's clock, never negative. If the host's now
            // is 100 and Visited is 94, it sends 6; a reader whose now is 50 sets Visited to 44.
            w.F32((float)System.Math.Max(0d, now - b.Visited));
            w.F32(b.Worked);
            w.Bool(b.Done);
            w.F32(b.Health);
            // The count is capped at 8. With 10 kinds, 8 is written, and the loop stops after the
            // first 8 in the dictionary's enumeration order.
            int t = System.Math.Min(MostBrought, b.Brought.Count);
            w.VarU((uint)t);
            int told = 0;
            foreach (KeyValuePair<string, int> part in b.Brought)
            {
                if (told++ >= t) break;
                w.Str8(part.Key, 255);
                // Negative amounts go out as 0, since VarU is unsigned.
                w.VarU((uint)System.Math.Max(0, part.Value));
            }
            w.F32((float)b.Fuel);
            w.Bool(b.Rack != null);
            if (b.Rack != null)
            {
                w.Str8(b.Rack.Item ?? "", 255);
                w.VarU((uint)System.Math.Max(0, b.Rack.Count));
                w.F32(b.Rack.Done);
                // Spent is packed into a byte. For example, 0.5 becomes 128, which reads back as
                // 128/255, about 0.502.
                w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(b.Rack.Spent * 255f), 0, 255));
                w.U64(b.Rack.Owner);
            }
            w.Bool(b.Plot != null);
            if (b.Plot != null)
            {
                w.Str8(b.Plot.Seed ?? "", 255);
                w.U64(b.Plot.Owner);
                w.F32(b.Plot.Grown);
                w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(b.Plot.Wet * 255f), 0, 255));
                w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(b.Plot.Weeds * 255f), 0, 255));
                // A positive Ripe goes out as its age. Zero or less goes out as -1, which the
                // reader takes as not ripe.
                w.F32(b.Plot.Ripe > 0d ? (float)System.Math.Max(0d, now - b.Plot.Ripe) : -1f);
            }
        }

        public static BuildState ReadBuild(ref BitReader r, double now)
        {
            // An unknown kind throws before any further field is read, so the rest of the message
            // is abandoned.
            BuildState b = new BuildState { Id = r.VarU(), Kind = (BuildKind)r.U8() };
            // a kind newer than this build: there is nothing to build from
            if (BuildSpecs.Of(b.Kind) == null) throw new WireException($"build: no kind {(byte)b.Kind}");
            b.X = r.F32();
            b.Y = r.F32();
            b.Turned = r.Bool();
            b.Owner = r.U64();
            // An empty faction string reads back as null.
            b.Faction = r.Str8(255) is { Length: > 0 } f ? f : null;
            b.Visited = now - System.Math.Max(0f, r.F32());
            // Placed is not on the wire, so it is set to the same time as Visited.
            b.Placed = b.Visited;
            b.Worked = Mathf.Max(0f, r.F32());
            b.Done = r.Bool();
            b.Health = r.F32();
            uint kinds = r.VarU();
            // an upper bound on the resources in one build
            if (kinds > MostBrought) throw new WireException($"build: {kinds} kinds brought");
            for (int i = 0; i < (int)kinds; i++)
                b.Brought[r.Str8(255)] = (int)System.Math.Min(1000, r.VarU());
            // Fuel is kept within 0 to 720.
            b.Fuel = System.Math.Max(0d, System.Math.Min(720d, r.F32()));
            if (r.Bool())
                b.Rack = new CampCooking
                {
                    Item = r.Str8(255),
                    Count = (int)System.Math.Min(1000, r.VarU()),
                    Done = Mathf.Clamp01(r.F32()),
                    Spent = r.U8() / 255f,
                    Owner = r.U64(),
                };
            if (r.Bool())
            {
                GardenPlot plot = new GardenPlot
                {
                    Seed = r.Str8(255),
                    Owner = r.U64(),
                    Grown = Mathf.Clamp01(r.F32()),
                    Wet = r.U8() / 255f,
                    Weeds = r.U8() / 255f,
                };
                float ripe = r.F32();
                // -1 (any negative) becomes 0, and the writer treats 0 as not ripe, so the marker
                // survives a round trip.
                plot.Ripe = ripe >= 0f ? now - ripe : 0d;
                // a seed this build never had is not a plot that can be kept
                b.Plot = Garden.Of(plot.Seed) != null ? plot : null;
            }
            return b;
        }

        /// <summary>
        /// Sent as a byte, so declaration order fixes the values: Begin 0, Finish 1, Cancel 2.
        /// </summary>
        public enum Op : byte
        {
            Begin,
            Finish,
            Cancel,
        }
    }

    public static class BuildNet
    {
        /// <summary>
        /// The same key names the join-state section and the save section.
        /// </summary>
        private const string Section = "builds";

        /// <summary>
        /// Requests and events go through separate dispatchers here, so 24 and 25 each name both a
        /// request and an event.
        /// </summary>
        internal const byte PlaceRequest = 24;
        internal const byte WorkRequest = 25;
        private const byte StateEvent = 24;
        private const byte GoneEvent = 25;
        private const byte ToldEvent = 26;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            Requests.Handle(PlaceRequest, OnPlace);
            Requests.Handle(WorkRequest, OnWork);
            NetEvents.On(StateEvent, OnState, false);
            NetEvents.On(GoneEvent, OnGone, false);
            NetEvents.On(ToldEvent, OnTold, false);
            JoinState.Write(Section, WriteJoin);
            JoinState.Read(Section, ReadJoin);
            Saving.Stores.Register(new Store());
            // Removing before adding leaves exactly one subscription even if Boot runs again.
            Builds.Changed -= Changed;
            Builds.Changed += Changed;
            Builds.Removed -= Removed;
            Builds.Removed += Removed;
            Authority.Changed -= RoleChanged;
            Authority.Changed += RoleChanged;
        }

        /// A change of role is a change of world: what was known is forgotten, and
        /// the host shows its own books again.
        private static void RoleChanged(Role role)
        {
            // Every role change wipes the known builds. Only a deciding host puts its own back on
            // show.
            Builds.ForgetAll();
            if (Authority.Decides) Builds.ShowAll();
        }

        /// The host is who builds, so the host is who speaks.
        private static void Changed(BuildState b)
        {
            // Offline, or on a non-host, nothing is sent. Clients hear changes only through
            // OnState.
            if (!Authority.Online || !Authority.Decides) return;
            // Each rented writer is returned once it has been sent.
            BitWriter w = BitWriter.Rent();
            BuildWire.WriteBuild(w, b, Builds.Now);
            NetEvents.ToAll(StateEvent, w);
            w.Return();
        }

        private static void Removed(uint id)
        {
            if (!Authority.Online || !Authority.Decides) return;
            BitWriter w = BitWriter.Rent();
            w.VarU(id);
            NetEvents.ToAll(GoneEvent, w);
            w.Return();
        }

        /// One thing said to one body. To the host's own is said where it stands;
        /// to anyone else's it is sent to its owner.
        public static void Tell(Player.Character who, string why)
        {
            if (why == null || who == null) return;
            // Offline, or for a body that is not a puppet, the words are said right here with no
            // network traffic.
            if (!Authority.Online || !Authority.IsPuppet(who))
            {
                Work.Glue.ChoreTarget.Say(who, CampCodes.Words(why));
                return;
            }
            PlayerSlot to = Roster.ByBody(who);
            // A body with no roster slot gets nothing.
            if (to == null) return;
            BitWriter w = BitWriter.Rent();
            w.U8(BuildCodes.Code(why));
            NetEvents.ToOwner(to, ToldEvent, w);
            w.Return();
        }

        /// The whole book to someone arriving late.
        private static bool WriteJoin(PlayerSlot who, BitWriter w)
        {
            double now = Builds.Now;
            // The count goes first, then every build, all aged against one shared now.
            w.VarU((uint)Builds.Book.Builds.Count);
            foreach (BuildState b in Builds.Book.Builds.Values) BuildWire.WriteBuild(w, b, now);
            return true;
        }

        private static Deny OnPlace(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            Player.Character body = who?.Body;
            // A slot with no body is Invalid, while a dead body is NotAllowed.
            if (body == null) return Deny.Invalid;
            if (!body.IsAlive) return Deny.NotAllowed;   // no raising a camp out of a corpse
            BuildKind kind = (BuildKind)args.U8();
            Vector2 at = new Vector2(args.F32(), args.F32());
            bool turned = args.Bool();
            // an asker cannot build a screen away by lying about where they are
            if (Vector2.Distance(body.transform.position, at) > 4.5f)
            {
                reply.U8(BuildCodes.Code("too_far"));
                // A refusal still returns Deny.None with a code byte, so the asker shows a message
                // rather than seeing the request fail.
                return Deny.None;
            }
            string why;
            Builds.Place(body, kind, at, turned, out why);
            // The reply carries whatever code Place left in why. OnPlaced stays silent when that
            // byte decodes to null.
            reply.U8(BuildCodes.Code(why));
            return Deny.None;
        }

        private static Deny OnWork(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            Player.Character body = who?.Body;
            if (body == null) return Deny.Invalid;
            var op = (BuildWire.Op)args.U8();
            switch (op)
            {
                case BuildWire.Op.Begin:
                {
                    uint id = args.VarU();
                    var kind = (Work.ChoreKind)args.U8();
                    string words = args.Str8(255);
                    string why = BuildJobs.Begin(
                        body,
                        id,
                        kind,
                        words.Length > 0 ? words : null,
                        out uint ticket,
                        out float seconds
                    );
                    reply.U8(BuildCodes.Code(why));
                    // Only success adds the ticket and the time in tenths of a second. For
                    // example, 2.34 s goes out as 23 and reads back as 2.3.
                    if (why == null) { reply.VarU(ticket); reply.VarU((uint)Mathf.RoundToInt(seconds * 10f)); }
                    return Deny.None;
                }
                case BuildWire.Op.Finish:
                {
                    uint ticket = args.VarU();
                    string why = BuildJobs.Finish(body, ticket, out string toBook);
                    reply.U8(BuildCodes.Code(why));
                    // Finish always writes two code bytes. The client reads the second only if it
                    // is there.
                    reply.U8(BuildCodes.Code(toBook));
                    return Deny.None;
                }
                case BuildWire.Op.Cancel:
                    // Cancel writes no reply body.
                    BuildJobs.Cancel(body);
                    return Deny.None;
                default: return Deny.Invalid;
            }
        }

        /// Ask the host to put a thing down.
        public static void AskPlace(BuildKind kind, Vector2 at, bool turned)
        {
            // A fresh writer, not rented, is handed to Send.
            BitWriter w = new BitWriter(32);
            w.U8((byte)kind);
            w.F32(at.x);
            w.F32(at.y);
            w.Bool(turned);
            Requests.Send(PlaceRequest, w, null, OnPlaced);
        }

        private static void OnPlaced(Deny result, ref BitReader payload)
        {
            // A code byte, if present, decides. With none, result 0 means success and anything
            // else reads as unknown.
            string why = payload.BitsLeft >= 8
                ? BuildCodes.Why(payload.U8())
                : (byte)result == 0 ? null : "unknown";
            if (why == null) return;
            Player.Character body = Roster.Local?.Body;
            if (body is not null) Work.Glue.ChoreTarget.Say(body, CampCodes.Words(why));
        }

        private static void OnState(uint tick, ref BitReader r)
        {
            // The host's own Builds already hold this state, so it ignores its own broadcast.
            if (Authority.Decides) return;    // our own book is already saying it
            Builds.Heard(BuildWire.ReadBuild(ref r, Builds.Now));
        }

        private static void OnGone(uint tick, ref BitReader r)
        {
            if (Authority.Decides) return;
            Builds.HeardGone(r.VarU());
        }

        private static void OnTold(uint tick, ref BitReader r)
        {
            string why = BuildCodes.Why(r.U8());
            if (why == null) return;
            Player.Character body = Roster.Local?.Body;
            if (body is not null) Work.Glue.ChoreTarget.Say(body, CampCodes.Words(why));
        }

        private static void ReadJoin(ref BitReader r)
        {
            // Everything known is dropped before the joiner's book is read. A ReadBuild exception
            // stops the loop partway through.
            Builds.ForgetAll();
            uint count = r.VarU();
            double now = Builds.Now;
            for (int i = 0; i < count; i++) Builds.Heard(BuildWire.ReadBuild(ref r, now));
        }

        private sealed class Store : Saving.IStoreSection
        {
            public string Key => Section;

            public Newtonsoft.Json.Linq.JToken Capture()
            {
                // only the host keeps the builds
                if (!Authority.Decides) return null;
                var builds = new Newtonsoft.Json.Linq.JArray();
                foreach (BuildState b in Builds.Book.Builds.Values) builds.Add(b.ToJson());
                return builds;
            }

            public void Restore(Newtonsoft.Json.Linq.JToken data, int phase)
            {
                // Only phase 0 with an array does anything. Entries FromJson cannot read are
                // skipped.
                if (phase != 0 || !(data is Newtonsoft.Json.Linq.JArray arr)) return;
                var list = new List<BuildState>();
                foreach (Newtonsoft.Json.Linq.JToken t in arr)
                {
                    BuildState b = BuildState.FromJson(t);
                    if (b != null) list.Add(b);
                }
                Builds.Restore(list);
            }
        }
    }

    /// Continues whichever build job this player is on, where the host keeps the books.
    ///
    /// Offers and Looked are worked out here from the build as last heard; the work
    /// itself is asked of the host.
    public sealed class NetBuildLink : Work.IChoreLink
    {
        /// <summary>
        /// The link keeps only the build id and looks the build up each time, so it follows
        /// whatever was last heard.
        /// </summary>
        private readonly uint _build;
        private readonly Player.Character _worker;
        private readonly List<Work.ChoreOffer> _offers = new List<Work.ChoreOffer>();

        public NetBuildLink(Player.Character worker, uint build)
        {
            _worker = worker;
            _build = build;
            // Refreshing in the constructor means Offers is filled before first use.
            Refresh();
        }

        public IReadOnlyList<Work.ChoreOffer> Offers => _offers;

        public string Looked => BuildOffers.Looked(Builds.Get(_build), Builds.Now);

        public bool Exists => Builds.Get(_build) != null;

        public void Refresh()
        {
            BuildState b = Builds.Get(_build);
            var inventory = _worker != null
                ? _worker.GetComponentInChildren<Player.CharacterInventory>() : null;
            // With no build or no inventory, the offers are emptied rather than left stale.
            if (b == null || inventory == null) { _offers.Clear(); return; }
            BuildOffers.For(b, new CampBag(inventory), Work.Glue.Dressing.ActorOf(_worker), _offers);
        }

        /// <summary>
        /// Uses the same decoding rule as OnPlaced.
        /// </summary>
        private static string Code(Deny result, ref BitReader payload)
        {
            if (payload.BitsLeft < 8) return (byte)result == 0 ? null : "unknown";
            return BuildCodes.Why(payload.U8());
        }

        public void Begin(Work.ChoreOffer offer, System.Action<uint, float, string> done)
        {
            BitWriter w = new BitWriter(48);
            w.U8((byte)BuildWire.Op.Begin);
            w.VarU(_build);
            w.U8((byte)offer.Kind);
            w.Str8(offer.Item ?? "", 255);
            // The worker is copied to a local so the reply callback says its words to that body.
            Player.Character worker = _worker;
            Requests.Send(BuildNet.WorkRequest, w, null, (Deny result, ref BitReader payload) =>
            {
                string why = Code(result, ref payload);
                if (why != null)
                {
                    Work.Glue.ChoreTarget.Say(worker, CampCodes.Words(why));
                    // On refusal the reason is said first, then done gets ticket 0, time 0 and
                    // "broken".
                    done?.Invoke(0, 0f, "broken");
                    return;
                }
                uint ticket = payload.VarU();
                // Turns tenths back into seconds.
                float seconds = payload.VarU() / 10f;
                done?.Invoke(ticket, seconds, null);
            });
        }

        public void Finish(uint ticket, float elapsed, System.Action<string, string> done)
        {
            // The elapsed time stays here; a "too_fast" answer is handed back so the
            // work can be tried again.
            BitWriter w = new BitWriter(16);
            w.U8((byte)BuildWire.Op.Finish);
            w.VarU(ticket);
            Player.Character worker = _worker;
            Requests.Send(BuildNet.WorkRequest, w, null, (Deny result, ref BitReader payload) =>
            {
                string why = Code(result, ref payload);
                // The second byte, the words to record, is read whether or not the first was a
                // refusal.
                string told = payload.BitsLeft >= 8 ? BuildCodes.Why(payload.U8()) : null;
                // too_fast goes back unchanged and says nothing, so the caller can try again.
                if (why == "too_fast")
                {
                    done?.Invoke(why, null);
                    return;
                }
                if (why != null)
                {
                    Work.Glue.ChoreTarget.Say(worker, CampCodes.Words(why));
                    done?.Invoke("broken", null);
                    return;
                }
                // On success, done gets no error and the recorded words, if any.
                done?.Invoke(null, told != null ? CampCodes.Words(told) : null);
            });
        }

        public void Cancel()
        {
            BitWriter w = new BitWriter(4);
            w.U8((byte)BuildWire.Op.Cancel);
            // Fire and forget: there is no reply callback.
            Requests.Send(BuildNet.WorkRequest, w, null, null);
        }
    }
}

/*
 * Keeps berry patches and picking jobs on the side that decides, and connects them to the world's
 * chore system. A patch stores only its count after the last pick and the world minute of that
 * pick, and regrowth is worked out from the time that has passed whenever the count is asked for.
 * A picking is a ticketed job: Begin checks the spot and opens a job for the character, then
 * Finish with the same ticket hands over one berry and lowers the count. Clients reach the book
 * through NetForageLink over request 190, and other peers call it directly through
 * LocalForageLink. ForageField creates and removes ForageTarget triggers around the local body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Net;
using Net.Items;
using Net.Wire;
using Newtonsoft.Json.Linq;
using Player;
using RP.Items;
using Saving;
using UnityEngine;
using Work;

namespace RP.Foraging
{
    // ===================================================================== //
    //                          THE BOARD                                    //
    // ===================================================================== //

    /// <summary>
    /// The server's half, and the whole of the rules.
    ///
    /// Berries grow back, one every so many hours of the kind, up to its
    /// stock. Two of you cannot pick the same bush at once.
    ///
    /// What is picked is ordinary food: carried, sold or given.
    /// </summary>
    public static class ForageBook
    {
        /// <summary>
        /// Reason codes handed back to callers, where null means success; NetForageLink.Code also
        /// returns TooFar.
        /// </summary>
        public const string TooFar = "too_far";
        public const string Off = "off";

        /// <summary>
        /// Ticket counter shared by every job; Begin skips zero, which is the ticket a failed begin
        /// reports.
        /// </summary>
        private static uint _tickets;

        /// <summary>Patch key → (berries left when first looked, at,
        /// in minutes). Untouched patches are full and are not stored.</summary>
        private static readonly Dictionary<ulong, Patch> Patches =
            new Dictionary<ulong, Patch>();

        /// <summary>
        /// One job per character; a second Begin overwrites the first, so only the newest ticket
        /// can finish.
        /// </summary>
        private static readonly Dictionary<Character, Job> Jobs
            = new Dictionary<Character, Job>();

        /// <summary>
        /// Scratch lists used by Tidy, so keys are removed only after the dictionary has been
        /// enumerated.
        /// </summary>
        private static readonly List<ulong> Grown = new List<ulong>();
        private static readonly List<Character> Gone = new List<Character>();

        /// <summary>
        /// Empties the static state at subsystem registration, so a play session that skips the
        /// domain reload starts with no patches, jobs or tickets.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Patches.Clear();
            Jobs.Clear();
            _tickets = 0u;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Registers the save section, so Patches is written and read together with the world.
            Saving.Stores.Register(new Section());
        }

        /// <summary>
        /// Regrowth time in world minutes; without a world clock it falls back to real seconds
        /// divided by 60.
        /// </summary>
        private static double Minutes =>
            World.WorldClock.Instance != null
                ? World.WorldClock.Instance.TotalMinutes
                : Time.timeAsDouble / 60d;

        /// <summary>
        /// Real seconds; used only to time jobs against their Seconds, independent of the world
        /// clock.
        /// </summary>
        private static double Now => Time.timeAsDouble;

        /// <summary>How many berries the patch holds now.</summary>
        public static int Left(ForageSpot spot)
        {
            Forage.Sort kind = Forage.Of(spot.Kind);
            if (!Patches.TryGetValue(spot.Key, out Patch patch))
                return kind.Stock;
            // Time that runs backwards is clamped to zero, so the count can never fall below what
            // was stored.
            double hours = Math.Max(0, Minutes - patch.At) / 60.0;
            // Example: Left 1, RegrowHours 2, 180 minutes gone gives 1 + 1.5 = 2.5, floored to 2,
            // then capped at Stock.
            int back = Mathf.FloorToInt(patch.Left +
                                        (float)(hours / kind.RegrowHours));
            return Mathf.Min(kind.Stock, back);
        }

        /// <summary>A picking begins. Returns its number, and how long it
        /// takes.</summary>
        public static string Begin(Character who, ForageSpot spot,
                                   out uint ticket, out float seconds)
        {
            ticket = 0;
            seconds = 0;

            // The order of the checks decides which reason the caller sees when several apply.
            if (!Forage.Active) return Off;
            if (who == null || !who.IsAlive) return "unknown";

            Vector2 at = spot.Point;
            if (!Modes.GameModes.Current.InWorld(at) || !Forage.Real(spot))
                return "nothing";

            // 7.5625 is 2.75 squared, so the character must stand within 2.75 units of the spot's
            // point.
            if (((Vector2)who.transform.position - at).sqrMagnitude >
                7.5625f)
                return TooFar;

            if (Left(spot) < 1) return "nothing";

            // Only another character's job on the same patch key blocks; a character restarting at
            // its own spot is let through, and destroyed characters are skipped.
            foreach (KeyValuePair<Character, Job> other in Jobs)
                if (other.Key != who && other.Key != null &&
                    other.Value.Spot.Key == spot.Key)
                    return "busy";

            seconds = Forage.Of(spot.Kind).Seconds;
            // If the counter wraps to zero it is incremented once more, so a granted ticket is
            // never 0.
            ticket = ++_tickets != 0u ? _tickets : ++_tickets;
            Jobs[who] = new Job
            {
                Ticket = ticket,
                Spot = spot,
                Began = Now,
                Seconds = seconds,
            };
            return null;
        }

        /// <summary>The end of one. On success the berries are in your
        /// hand (or lying where you stand) and the patch is one fewer.</summary>
        public static string Finish(Character who, uint ticket, out ItemData got)
        {
            got = null;
            if (who == null || !Jobs.TryGetValue(who, out Job job) ||
                job.Ticket != ticket)
                return "bad_ticket";

            // A finish must come at least 90% of the duration minus 0.3 s after the start: 4 s
            // allows 3.3 s. The job stays open here, so the same ticket may be finished again
            // later.
            if (Now - job.Began < job.Seconds * 0.9f - 0.3f)
                return "too_fast";

            // From here on the job is gone, so any failure below needs a fresh Begin.
            Jobs.Remove(who);

            ForageSpot spot = job.Spot;
            Vector2 at = spot.Point;
            if (!who.IsAlive ||
                ((Vector2)who.transform.position - at).sqrMagnitude >
                7.5625f)
                return TooFar;

            // The count is read again at finish, since time has passed since Begin.
            int left = Left(spot);
            if (left < 1) return "nothing";

            got = Saving.Content.Item("item/" + Forage.Of(spot.Kind).Item);
            if (got == null)
            {
                Debug.LogWarning("[RP foraging] no item '" +
                                 Forage.Of(spot.Kind).Item + "'");
                return "unknown";
            }

            // The stored count and minute restart regrowth from now; since Left floors, any part
            // of a berry grown back before this pick is dropped.
            Patches[spot.Key] = new Patch { Left = left - 1, At = Minutes };

            // Picking on land someone staked out is picking their berries:
            // the berry comes out marked and taken, it is THEFT. Unmarked
            // patches, the whole of the wilds, are the commons and the
            // pick goes in plain.
            if (Forage.Theft(who, at))
            {
                Environment.PrivateArea lot = Environment.PrivateArea.At(at);
                // The first listed owner of the private area is the one wronged; with no area or
                // no owners it is null.
                Player.Character owner = lot != null && lot.owners.Count > 0
                    ? lot.owners[0] : null;
                var village = Interaction.StolenGoods.VillageOf(owner, at);
                Storage.StolenMark mark = Storage.StolenMark.Of(
                    Interaction.StolenGoods.Today,
                    Interaction.StolenGoods.VillageMark(village),
                    Storage.StorageLaw.NameHash(lot != null ? lot.Key : null));
                // The berry carries a stolen mark built from the day, the village mark and the
                // hash of the lot's key, and the theft is reported at the item's price.
                Give(who, got, at, Storage.StorageLaw.Marked(ItemTag.None, mark));
                Law.Justice.Report(Law.Offence.Theft, who, owner, at,
                                   got.Price, null);
            }
            else
                Give(who, got, at, ItemTag.None);

            // Tidy runs only after a successful pick.
            Tidy();
            return null;
        }

        /// <summary>The spot someone is picking at, if any.</summary>
        public static ForageSpot Working(Character who, out bool working)
        {
            // With no job, the default spot is returned and working is false.
            working = false;
            if (who == null || !Jobs.TryGetValue(who, out Job job))
                return default(ForageSpot);
            working = true;
            return job.Spot;
        }

        public static void Cancel(Character who)
        {
            // Cancelling drops the job only; the patch is not touched.
            if (who != null) Jobs.Remove(who);
        }

        private static void Give(Character who, ItemData item, Vector2 at,
                                 ItemTag tag)
        {
            // Tries the inventory, tagged or plain; if there is no inventory or the add reports
            // failure, the berry is spawned on the ground just beside the character.
            CharacterInventory bag = CharacterInventory.Of(who);
            if (bag != null &&
                (tag.IsNone
                     ? bag.AddItem(item, 1).Item1
                     : bag.AddItem(item, tag, 1).Item1))
                return;
            WorldItems.Spawn(item, 1, (Vector2)who.transform.position +
                             new Vector2(0.3f, -0.25f));
        }

        private static void Tidy()
        {
            // Pruning starts only above 512 patches; patches whose last pick is more than 4320
            // minutes old are dropped and so read as full again, the same cutoff Capture uses.
            if (Patches.Count > 512)
            {
                Grown.Clear();
                foreach (KeyValuePair<ulong, Patch> p in Patches)
                    if (Minutes - p.Value.At > 4320d)
                        Grown.Add(p.Key);
                foreach (ulong k in Grown) Patches.Remove(k);
            }

            // Removes jobs whose character has since been destroyed, since Unity reports those as
            // null.
            Gone.Clear();
            foreach (Character c in Jobs.Keys)
                if (c == null) Gone.Add(c);
            foreach (Character c in Gone) Jobs.Remove(c);
        }

        /// <summary>
        /// One open picking: its ticket, the spot, the real start time and the duration it was
        /// granted.
        /// </summary>
        private sealed class Job
        {
            public uint Ticket;
            public ForageSpot Spot;
            public double Began;
            public float Seconds;
        }

        /// <summary>The patches that are still growing back, kept with
        /// the world.</summary>
        private sealed class Section : IStoreSection
        {
            public string Key => "forage";

            public JToken Capture()
            {
                // Only the authority saves patch state; others return null.
                if (!Net.Authority.Decides) return null;
                JObject all = new JObject();
                // Keys become 16-digit hex and each value is [left, minute], rounded; patches
                // older than 4320 minutes are not written.
                foreach (KeyValuePair<ulong, Patch> p in Patches)
                    if (Minutes - p.Value.At <= 4320d)
                        all[p.Key.ToString("x16")] = new JArray(
                            Math.Round((double)p.Value.Left, 3),
                            Math.Round(p.Value.At, 1));
                return all;
            }

            public void Restore(JToken data, int phase)
            {
                // Acts only in phase 0 and only on an object; the table is cleared first, so a
                // restore replaces it rather than merging. Bad keys and short rows are skipped.
                if (phase != 0 || !(data is JObject all)) return;
                Patches.Clear();
                foreach (KeyValuePair<string, JToken> p in all)
                {
                    if (!ulong.TryParse(p.Key, NumberStyles.HexNumber, null,
                                        out ulong key))
                        continue;
                    if (p.Value is JArray row && row.Count >= 2)
                        Patches[key] = new Patch
                        {
                            Left = (float)row[0],
                            At = (double)row[1],
                        };
                }
            }
        }

        private struct Patch
        {
            /// <summary>
            /// Stored as a float although Finish always writes a whole count.
            /// </summary>
            public float Left;
            public double At;
        }
    }

    // ===================================================================== //
    //                              THE WIRE                                 //
    // ===================================================================== //

    /// <summary>
    /// One picking in the books, asked of the server: its own clock,
    /// the patch's stock — the last pick of it from anyone — and nobody
    /// else at the same bush.
    /// </summary>
    public sealed class NetForageLink : IChoreLink
    {
        /// <summary>
        /// Seconds of unscaled time after which a cached zero is forgotten.
        /// </summary>
        public const float AskAgain = 30f;

        /// <summary>
        /// Per patch key, the last count the server reported and the unscaled time it was heard.
        /// </summary>
        private static readonly
            Dictionary<ulong, (int left, float at)> Told =
            new Dictionary<ulong, (int, float)>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Told.Clear();

        private readonly ForageSpot _spot;
        private readonly List<ChoreOffer> _offers = new List<ChoreOffer>(1);
        private readonly Player.Character _worker;
        private bool _asking;

        /// <summary>What the book said about this spot: -1 nobody has
        /// looked in the last <see cref="AskAgain"/> s, 0 nothing to do.</summary>
        public static int Known(ForageSpot spot)
        {
            // -1 means nothing is cached; a zero older than AskAgain is removed so the spot can be
            // tried again, while non-zero counts do not expire here.
            if (!Told.TryGetValue(spot.Key, out (int left, float at) told))
                return -1;
            if (told.left == 0 && Time.unscaledTime - told.at > AskAgain)
            {
                Told.Remove(spot.Key);
                return -1;
            }
            return told.left;
        }

        private static void Tell(ForageSpot spot, int left)
        {
            // Beyond 256 entries the whole cache is emptied instead of old entries being removed
            // one by one.
            if (Told.Count > 256) Told.Clear();
            Told[spot.Key] = (left, Time.unscaledTime);
        }

        public NetForageLink(Character worker, ForageSpot spot)
        {
            _worker = worker;
            _spot = spot;
            // Builds the offer from the cache first, then asks the server for a fresh count.
            Offered();
            Refresh();          // the journey here is where the answer comes
        }

        public IReadOnlyList<ChoreOffer> Offers => _offers;
        public string Looked => null;       // this is a deed, not an inspection
        public bool Exists => true;

        private void Offered()
        {
            _offers.Clear();
            int left = Known(_spot);
            // An unknown count is offered as 1, so there is something to pick before the answer
            // comes.
            ChoreOffer offer = Forage.Offer(_spot, left < 0 ? 1 : left,
                Forage.Theft(_worker, _spot.Point));
            if (offer != null) _offers.Add(offer);
        }

        private static string Code(Deny result, ref BitReader payload)
        {
            // Reading the reason byte moves the reader on, so callers read the count or ticket
            // that follows it.
            if (payload.BitsLeft >= 8)
                return Net.Crafting.ForageWire.Why(payload.U8());
            return result == Deny.TooFar ? ForageBook.TooFar : result == Deny.None
                ? null : "unknown";
        }

        public void Refresh()
        {
            // Only one query at a time; the flag is cleared in the reply, including on failure, so
            // a later Refresh can try again.
            if (_asking) return;
            _asking = true;
            BitWriter w = new BitWriter(16);
            // Opcode 0 queries, 1 begins, 2 finishes and 3 cancels, all through request 190.
            w.U8(0);
            Net.Crafting.ForageWire.WriteSpot(w, _spot);
            ForageSpot spot = _spot;
            Requests.Send(190, w, null, (Deny result, ref BitReader payload) =>
            {
                _asking = false;
                if (Code(result, ref payload) != null) return;
                if (payload.BitsLeft >= 8) Tell(spot, payload.U8());
                Offered();
            });
        }

        public void Begin(ChoreOffer offer, Action<uint, float, string> done)
        {
            BitWriter w = new BitWriter(16);
            w.U8(1);
            Net.Crafting.ForageWire.WriteSpot(w, _spot);
            ForageSpot spot = _spot;
            Requests.Send(190, w, null, (Deny result, ref BitReader payload) =>
            {
                string why = Code(result, ref payload);
                if (why != null)
                {
                    // A "nothing" caches zero, so the target is unusable until AskAgain runs out.
                    if (why == "nothing") Tell(spot, 0);
                    done?.Invoke(0, 0f, why);
                    return;
                }
                uint ticket = payload.VarU();
                // The duration comes in tenths of a second: 45 becomes 4.5 s.
                float seconds = payload.VarU() / 10f;
                done?.Invoke(ticket, seconds, null);
            });
        }

        public void Finish(uint ticket, float elapsed,
                           Action<string, string> done)
        {
            BitWriter w = new BitWriter(16);
            w.U8(2);
            w.VarU(ticket);
            // Elapsed is sent in whole milliseconds, clamped at zero: 3.2 s becomes 3200.
            w.VarU((uint)Math.Max(0, Math.Round(elapsed * 1000f)));
            ForageSpot spot = _spot;
            Requests.Send(190, w, null, (Deny result, ref BitReader payload) =>
            {
                string why = Code(result, ref payload);
                // A too_fast reply leaves the cache as it is, and the offer is rebuilt in every
                // case.
                if (payload.BitsLeft >= 8 && why != "too_fast")
                    Tell(spot, payload.U8());
                Offered();
                done?.Invoke(why, null);
            });
        }

        public void Cancel()
        {
            // Sends the opcode alone, with no spot or ticket, and ignores the reply.
            BitWriter w = new BitWriter(4);
            w.U8(3);
            Requests.Send(190, w, null, null);
        }
    }

    // ===================================================================== //
    //                              THE BODIES                               //
    // ===================================================================== //

    public sealed class LocalForageLink : IChoreLink
    {
        private readonly ForageSpot _spot;
        private readonly Player.Character _worker;
        private readonly List<ChoreOffer> _offers = new List<ChoreOffer>(1);

        public LocalForageLink(Player.Character worker, ForageSpot spot)
        {
            _worker = worker;
            _spot = spot;
            Refresh();
        }

        public IReadOnlyList<ChoreOffer> Offers => _offers;
        public string Looked => null;
        public bool Exists => true;

        public void Refresh()
        {
            _offers.Clear();
            // The count is read straight from the book, so the offer is never based on a stale
            // number.
            ChoreOffer offer = Forage.Offer(_spot, ForageBook.Left(_spot),
                Forage.Theft(_worker, _spot.Point));
            if (offer != null) _offers.Add(offer);
        }

        public void Begin(ChoreOffer offer, Action<uint, float, string> done)
        {
            string why = ForageBook.Begin(_worker, _spot, out uint ticket,
                out float seconds);
            done?.Invoke(ticket, seconds, why);
        }

        public void Finish(uint ticket, float elapsed,
                           Action<string, string> done)
        {
            // The picked item is dropped here; Give has already placed it.
            string why = ForageBook.Finish(_worker, ticket, out _);
            Refresh();
            done?.Invoke(why, null);
        }

        public void Cancel() => ForageBook.Cancel(_worker);
    }

    /// <summary>
    /// What a patch of berries is in the world: somewhere to stand and
    /// pick, usable while the bush has anything left.
    /// </summary>
    public sealed class ForageTarget : Work.Glue.ChoreTarget, Interaction.IRequestsItself
    {
        public ForageSpot Spot { get; private set; }

        public static ForageTarget Make(ForageSpot spot, Transform under)
        {
            var go = new GameObject("Forage " + spot.Kind)
            {
                layer = 2,
            };
            go.transform.SetParent(under, false);
            go.transform.position = spot.Point;

            var col = go.AddComponent<CircleCollider2D>();
            col.isTrigger = true;
            // A trigger circle, slightly larger for spots on trees.
            col.radius = spot.OnTree ? 0.5f : 0.45f;

            var dot = go.AddComponent<ForageTarget>();
            dot.Spot = spot;
            return dot;
        }

        protected override IChoreLink MakeLink(Player.Character worker)
        {
            // Clients go through the network link; every other peer calls ForageBook directly.
            return Net.Authority.IsClient
                ? (IChoreLink)new NetForageLink(worker, Spot)
                : new LocalForageLink(worker, Spot);
        }

        /// <summary>
        /// On clients an unknown count (-1) still counts as usable; only a cached zero hides the
        /// spot.
        /// </summary>
        protected override bool Usable =>
            Forage.Active && (Net.Authority.IsClient
                ? NetForageLink.Known(Spot) != 0
                : ForageBook.Left(Spot) > 0);

        protected override bool OffersLook => false;

        public override string InteractionText
        {
            get
            {
                // The label comes from the first offer of the link belonging to whoever works
                // here, falling back to the localized name of the kind's place.
                ChoreOffer offer = LinkOf(Work.Glue.WorkRunner
                    .Here(transform.position))?.Offers is
                        IReadOnlyList<ChoreOffer> list && list.Count > 0
                    ? list[0] : null;
                return offer != null ? offer.Label
                    : Core.Loc.T(Forage.Of(Spot.Kind).Place);
            }
        }

        public override Vector2 WorkPoint => Spot.Point;

        protected override float WorkHeight(ChoreOffer offer) =>
            Forage.Of(Spot.Kind).Height;
    }

    /// <summary>Keeps a <see cref="ForageTarget"/> wherever a wild patch
    /// is near, and gathers it up when nobody is. Nothing is spawned for
    /// the wilds as a whole: the thicket exists where someone arrived.</summary>
    public sealed class ForageField : MonoBehaviour
    {
        private static ForageField _runner;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _runner = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // One runner per session, and none at all when running headless.
            if (_runner != null || Core.Headless.Active) return;
            var go = new GameObject("Foraging");
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<ForageField>();
        }

        public const float Radius = 7f;
        private float _next;
        private float _lastLook;
        private readonly Dictionary<ulong, ForageTarget> _shown =
            new Dictionary<ulong, ForageTarget>();
        private readonly List<ForageSpot> _near = new List<ForageSpot>();
        private readonly HashSet<ulong> _keep = new HashSet<ulong>();
        private readonly List<ulong> _drop = new List<ulong>();

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            // Rescans at most twice a second of unscaled time.
            _next = Time.unscaledTime + 0.5f;

            Player.Character me = Net.Roster.Local?.Body;
            // The `is null` test catches only a missing body; the later `== null` also catches one
            // that has been destroyed. With no body, the worker is looked up at the last position,
            // or at the origin before there is one.
            if (me is null)
                me = Work.Glue.WorkRunner.Here(_lastAt.x < float.MaxValue
                    ? _lastAt : Vector2.zero);

            if (!Forage.Active || me == null || !me.IsAlive)
            {
                Clear();
                return;
            }

            Vector2 at = me.transform.position;
            // Skips the scan if the body moved less than 1.5 units and the last look was under 4 s
            // ago.
            if ((at - _lastAt).sqrMagnitude < 1.5f * 1.5f &&
                Time.unscaledTime - _lastLook < 4f) return;
            _lastAt = at;
            _lastLook = Time.unscaledTime;

            // Outside the world nothing is near, so every shown target becomes one to drop.
            bool inside = Modes.GameModes.Current.InWorld(at);
            _near.Clear();
            if (inside) Forage.Near(at, Radius, _near);

            _keep.Clear();
            foreach (ForageSpot spot in _near)
            {
                _keep.Add(spot.Key);
                // A target is kept only if its spot still equals the one found; otherwise it is
                // destroyed and made again.
                if (_shown.TryGetValue(spot.Key, out ForageTarget w) &&
                    w != null && w.Spot.Equals(spot)) continue;
                if (w != null) Destroy(w.gameObject);
                _shown[spot.Key] = ForageTarget.Make(spot, transform);
            }

            // While the local worker is busy nothing is removed, so a target being worked stays in
            // place.
            if (Work.Glue.WorkRunner.LocalBusy) return;

            _drop.Clear();
            foreach (KeyValuePair<ulong, ForageTarget> p in _shown)
                if (!_keep.Contains(p.Key)) _drop.Add(p.Key);
            foreach (ulong key in _drop)
            {
                if (_shown.TryGetValue(key, out ForageTarget w) && w != null)
                    Destroy(w.gameObject);
                _shown.Remove(key);
            }
        }

        private void Clear()
        {
            // Also does nothing while busy; afterwards _lastAt returns to the sentinel, so the
            // next Update scans at once.
            if (_shown.Count == 0 || Work.Glue.WorkRunner.LocalBusy) return;
            foreach (ForageTarget w in _shown.Values)
                if (w != null) Destroy(w.gameObject);
            _shown.Clear();
            _lastAt = new Vector2(float.MaxValue, float.MaxValue);
        }

        /// <summary>
        /// Max-value sentinel meaning no position yet, which forces a scan and makes Update look up
        /// the worker at the origin.
        /// </summary>
        private Vector2 _lastAt = new Vector2(float.MaxValue, float.MaxValue);
    }
}

/*
 * Hosts the world's crafting stations and trader stalls on top of CraftService and Market. It
 * keeps the station list with positions and answers wire requests, checking range and the
 * recipe-list hash before handing the work to CraftService or Market. It then turns the resulting
 * craft and economy events into reply items, per-player notices, host events and a capped log.
 * Anything that changes a station bumps its Version and marks it changed; FlushPulses pushes a
 * compact pulse to players within PulseRange, and Sight briefs players who walk into range later.
 * Tick drives the crafting clock, stops jobs and rakes whose people walked off or overran, then
 * flushes and refreshes sight. Outbox and HostEvents only grow here; nothing in this class clears
 * them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Crafting;
using RP.Data;
using RP.Economy;
using RP.Items;
using Net.Wire;
using RP.Skills;
using RP.Util;

namespace RP.Stations
{
    // ============================================================================
    //  The crafting + economy host.  One per world.  The authority lives in
    //  CraftService / Market; this type is the standing-station list, the
    //  per-player out-queue, and the wire.
    // ============================================================================
    public sealed class StationServer
    {
        /// <summary>
        /// Source of Crafting, Market, Data, Skills and PendingEconomyEvents; set once by the
        /// constructor and never null afterwards.
        /// </summary>
        public readonly RpWorldState World;

        /// <summary>
        /// Incremented on every haggle opened and mixed into the haggle seed, so two haggles by the
        /// same actor at the same station for the same item still get different seeds.
        /// </summary>
        uint _haggleCount;

        /// <summary>
        /// Host-supplied lookups, each optional. Most paths reach BagOf through Bag, which turns a
        /// missing delegate or a null result into EmptyStore; Remove passes the raw result,
        /// possibly null, to Craft.Cancel.
        /// </summary>
        public Func<ulong, IItemStore> BagOf;
        /// <summary>
        /// A missing wallet shows as 0 coin in the view and is passed as null to Market.
        /// </summary>
        public Func<ulong, IWallet> WalletOf;
        /// <summary>
        /// A missing delegate or null name becomes an empty string wherever Name is used.
        /// </summary>
        public Func<ulong, string> NameOf;
        /// <summary>
        /// Distance from an actor to a station key; a missing delegate or NaN counts as in range in
        /// InRange.
        /// </summary>
        public Func<ulong, ulong, double> DistanceTo;
        /// <summary>
        /// Round-trip time per actor: clamped to 0..2 s when credited to a rake, passed unclamped
        /// in the finish report, 0 when missing.
        /// </summary>
        public Func<ulong, double> RttOf;
        /// <summary>
        /// The players present; when null, Near returns nobody and Sight does nothing, so no pulses
        /// go out.
        /// </summary>
        public Func<IEnumerable<ulong>> Players;
        /// <summary>
        /// Mood and skill for a haggle between an actor and a trader id; without it a haggle opens
        /// with mood 0 and skill 0.5.
        /// </summary>
        public Func<ulong, string, HaggleContext> HaggleContextOf;

        /// <summary>
        /// Keyed by station key. Add updates an existing entry in place, so its Version survives a
        /// re-add.
        /// </summary>
        readonly Dictionary<ulong, StationInfo> _stations = new Dictionary<ulong, StationInfo>();
        /// <summary>
        /// Per station type, the recipe list from the book and its hash. Entries are filled on
        /// first use and nothing here removes them, so a recipe index a client sends refers into
        /// the same list it was shown.
        /// </summary>
        readonly Dictionary<string, (List<Recipe> recipes, uint hash)> _lists
            = new Dictionary<string, (List<Recipe> recipes, uint hash)>(StringComparer.Ordinal);
        /// <summary>
        /// At most one open haggle per actor; opening another overwrites the first.
        /// </summary>
        readonly Dictionary<ulong, OpenHaggle> _haggles = new Dictionary<ulong, OpenHaggle>();
        /// <summary>
        /// At most one rake per actor, keyed by the taker rather than the piece's owner.
        /// </summary>
        readonly Dictionary<ulong, Rake> _rakes = new Dictionary<ulong, Rake>();

        // Stations touched since the last flush, and which stations each
        // player has already been sent.
        readonly HashSet<ulong> _changed = new HashSet<ulong>();
        /// <summary>
        /// Per player, the station keys recorded as sent while within PulseRange; Sight removes a
        /// key when the player leaves range so re-entry triggers a new brief.
        /// </summary>
        readonly Dictionary<ulong, HashSet<ulong>> _sight = new Dictionary<ulong, HashSet<ulong>>();
        /// <summary>
        /// Reused by Sight to skip duplicate players and to find _sight entries for players no
        /// longer present.
        /// </summary>
        readonly HashSet<ulong> _alive = new HashSet<ulong>();
        /// <summary>
        /// Shared buffer returned by Near and reused by Sight; a caller must finish with Near's
        /// result before anything calls Near again.
        /// </summary>
        readonly List<ulong> _scratch = new List<ulong>();

        // ----- ranges and timings ----------------------------------------------
        public double UseRange = 3.0;
        /// <summary>
        /// Radius beyond which a job, helper or rake is stopped and a finish counts as out of
        /// range; wider than UseRange, so a little drift during work does not stop it.
        /// </summary>
        public double LeaveRange = 5.0;
        /// <summary>
        /// Players within this radius receive pulses and are counted as near for tend alerts.
        /// </summary>
        public double PulseRange = 30.0;
        /// <summary>
        /// Seconds added to a job's allowance and to a rake's lifetime before Tick stops them as
        /// expired.
        /// </summary>
        public double JobGrace = 120.0;
        /// <summary>
        /// Seconds after opening within which a haggle may still be closed.
        /// </summary>
        public double HaggleLife = 150.0;
        // How long taking a tended piece takes.
        public double RakeSeconds = 20.0;

        // Events for the host to persist.
        public readonly List<HostEvent> HostEvents = new List<HostEvent>();

        // ----- the out-queue ---------------------------------------------------
        public readonly List<StationOut> Outbox = new List<StationOut>();
        /// <summary>
        /// Kept to the most recent 500 lines by Log.
        /// </summary>
        public readonly List<string> GmLog = new List<string>();

        /// <summary>
        /// Each hook is wired to this host only when still unset, so a value assigned beforehand
        /// wins. The name lambdas read NameOf at call time, so NameOf may be assigned after
        /// construction.
        /// </summary>
        public StationServer(RpWorldState world)
        {
            World = world ?? throw new ArgumentNullException(nameof(world));
            var craft = World.Crafting;
            // CraftService asks for nearby stations through this hook, answered from this host's
            // positions by Nearby.
            if (craft.Settings.Nearby == null)
                craft.Settings.Nearby = (k, t, r) => Nearby(k, t, r);
            if (craft.Settings.ActorName == null)
                craft.Settings.ActorName = a => NameOf?.Invoke(a) ?? "";
            var market = World.Market;
            if (market.ActorName == null)
                market.ActorName = a => NameOf?.Invoke(a) ?? "";
        }

        public CraftService Craft => World.Crafting;
        public Market Market => World.Market;
        public RecipeBook Book => World.Crafting.Book;

        public IEnumerable<StationInfo> Stations => _stations.Values;
        public int Count => _stations.Count;

        // ===== the world's stations =========================================

        public StationInfo Add(ulong key, string type, double x, double y,
            ulong owner = 0, string trader = null, string id = null)
        {
            // Upsert: an unknown key gets a fresh StationInfo, a known one is overwritten field by
            // field and keeps its Version.
            if (!_stations.TryGetValue(key, out var si))
                _stations[key] = si = new StationInfo { Key = key };
            si.Type = type; si.X = x; si.Y = y; si.Owner = owner;
            // An empty trader becomes null, so every later Trader != null check means a real
            // trader.
            si.Trader = string.IsNullOrEmpty(trader) ? null : trader;
            si.Id = id;
            // Registers with CraftService only when the station is unknown there or its type or
            // owner differ; re-adding an identical station leaves CraftService untouched.
            if (!Craft.HasStation(key)
                || Craft.StationOf(key).Item1 != type
                || Craft.StationOf(key).Item2 != owner)
            {
                Craft.AddStation(key, type, owner);
            }
            return si;
        }

        // Crafting state first, then the stations it does not know yet.
        public void Restore(JObject crafting)
        {
            // Loading crafting state first means the comparison below runs against the restored
            // stations, and only host stations missing or differing there are re-registered.
            Craft.Restore(crafting);
            foreach (var si in _stations.Values)
            {
                if (!Craft.HasStation(si.Key)
                    || Craft.StationOf(si.Key).Item1 != si.Type
                    || Craft.StationOf(si.Key).Item2 != si.Owner)
                {
                    Craft.AddStation(si.Key, si.Type, si.Owner);
                }
            }
            // A restore starts the host's own clocks; a haggle or rake from
            // before is gone with them.
            _haggles.Clear(); _rakes.Clear();
            // With sight forgotten, the next Sight re-sends pulses for every touched station each
            // player can see, since Versions are kept.
            _sight.Clear();
        }

        public void AddPlan(StationPlan plan)
        {
            // Each planned station goes through Add, so planning twice updates rather than
            // duplicates.
            foreach (var s in plan.Stations)
                Add(s.Key, s.Type, s.X, s.Y, s.OwnerActor, s.Trader, s.Id);
        }

        /// <summary>
        /// Null for an unknown key.
        /// </summary>
        public StationInfo Info(ulong key) => _stations.TryGetValue(key, out var si) ? si : null;

        // The node went away: stop the job, hand the inputs back, tell the
        // crafter.
        public void Remove(ulong key, double now)
        {
            // Order: cancel the running job so its inputs go back to the crafter, tell them why,
            // remove the station from CraftService, then drop the host entry and any rakes on it.
            // An unknown key does nothing.
            if (!_stations.ContainsKey(key)) return;
            (uint token, string recipe, ulong station)? mine = null;
            var job = Craft.JobAt(key, now);
            // The tuple is filled only when CraftService reports a job at this station.
            if (job is { } j) mine = (j.Token, j.Recipe, key);
            if (mine is { } m)
            {
                ulong actor = job.Value.Actor;
                var o = Craft.Cancel(actor, m.token, BagOf?.Invoke(actor), now);
                // No reply exists here, so items handed back reach the crafter as notices rather
                // than reply contents.
                Route(o.Events, null, actor);
                Notice(actor, new StationNotice
                { Kind = NoticeKind.Stopped, Station = key, Recipe = m.recipe,
                  Item = "station_gone", Skill = -1, Token = m.token });
            }
            // Requester 0 with no reply: every give or drop from removing the station goes out as
            // a notice.
            Route(Craft.RemoveStation(key, now).Events, null, 0);
            _stations.Remove(key);
            // Iterates a copy because removing from a dictionary while enumerating it would throw.
            foreach (var kv in new List<KeyValuePair<ulong, Rake>>(_rakes))
                if (kv.Value.Key == key) _rakes.Remove(kv.Key);
        }

        /// <summary>
        /// True when some other station of the given type lies within range of station key, by
        /// plane distance compared squared with a 1e-9 slack. Example: stations at (0,0) and (3,4),
        /// range 5: 9+16=25 ≤ 25+1e-9, so true. An unknown key gives false.
        /// </summary>
        bool Nearby(ulong key, string type, double range)
        {
            if (!_stations.TryGetValue(key, out var a)) return false;
            foreach (var o in _stations.Values)
            {
                if (ReferenceEquals(o, a) || o.Type != type) continue;
                if ((o.X - a.X) * (o.X - a.X) + (o.Y - a.Y) * (o.Y - a.Y) <= range * range + 1e-9)
                    return true;
            }
            return false;
        }

        // The book a station serves, with the list's version.  The view
        // carries the version and no list.
        public (List<Recipe> recipes, uint hash) ListOf(string type)
        {
            // A null type yields an empty list with the empty list's hash and is not cached.
            if (type == null) return (new List<Recipe>(), StationView.HashOf(new List<Recipe>()));
            if (_lists.TryGetValue(type, out var l)) return l;
            // Built once per type and cached with its hash; the hash is what clients must echo
            // back as RecipeHash.
            var r = Book.ForStation(type, true);
            _lists[type] = l = (r, StationView.HashOf(r));
            return l;
        }

        /// <summary>
        /// A missing delegate or null result becomes the shared EmptyStore, so callers never get
        /// null.
        /// </summary>
        IItemStore Bag(ulong actor) => BagOf?.Invoke(actor) ?? EmptyStore.Instance;

        // An unknown distance counts as in range.
        bool InRange(ulong actor, ulong key, double range)
        {
            // Without a DistanceTo delegate every range check passes.
            double d = DistanceTo?.Invoke(actor, key) ?? double.NaN;
            return double.IsNaN(d) || d <= range;
        }

        string Name(ulong actor) => NameOf?.Invoke(actor) ?? "";

        // ===== what to send ==================================================

        public StationView ViewFor(ulong actor, ulong key, double now)
        {
            // Builds one actor's full view of a station; an unknown key gives null. Coin, loaded
            // items, recipe states and trader lines are all specific to the actor.
            if (!_stations.TryGetValue(key, out var info)) return null;
            var bag = Bag(actor);
            var w = WalletOf?.Invoke(actor);
            var st = World.Data.Stations.Type(info.Type);
            var v = new StationView
            {
                Key = key, Version = info.Version, Type = info.Type ?? "",
                Trader = info.Trader ?? "",
                Coin = w?.Denars ?? 0,
                Capacity = Craft.StationState(key).Item3,
                Loadable = st?.Load ?? false,
                Fee = Craft.FeeDue(key),
            };

            // A running job is shown to everyone, flagged Mine for its crafter and Helping for
            // listed helpers.
            var job = Craft.JobAt(key, now);
            if (job is { } j)
                v.Job = new JobLine
                {
                    Token = j.Token, Actor = j.Actor, ActorName = Name(j.Actor),
                    Recipe = j.Recipe ?? "", Done = (float)j.Done, Need = (float)j.Need,
                    Workers = j.Workers, Mine = j.Actor == actor,
                    Helping = j.Helpers != null && j.Helpers.Contains(actor),
                };

            // Recipes are added in cached-list order, so a line's index is the index Begin and
            // LoadRecipe expect.
            var (list, hash) = ListOf(info.Type);
            v.RecipeHash = hash;
            // What this actor has loaded into the station; it counts toward each ingredient in
            // LineFor.
            var loaded = Craft.LoadedAt(key, actor);
            for (int i = 0; i < list.Count; i++)
                v.Recipes.Add(LineFor(actor, key, i, list[i], bag, loaded, job, v));

            // One line per passive piece at the station, whoever owns it.
            foreach (var p in Craft.PassiveDetails(key, now))
            {
                var line = new PassiveLine
                {
                    Token = p.Token, Owner = p.Owner, OwnerName = Name(p.Owner),
                    Recipe = p.Recipe ?? "", Left = (float)p.Left, VentLeft = (float)p.VentLeft,
                    VentOpen = p.VentOpen, Ready = p.Ready, Mine = p.Owner == actor,
                };
                line.Pending.AddRange(p.Pending);
                v.Passive.Add(line);
            }

            v.Loaded.AddRange(loaded);
            // Sell and buy lines only for stations that list a trader.
            if (info.Trader != null) TraderLines(actor, info.Trader, bag, v);
            return v;
        }

        RecipeLine LineFor(ulong actor, ulong key, int index, Recipe r, IItemStore bag,
            List<ItemStack> loaded, JobInfo? job, StationView v)
        {
            // Level is the actor's level in the recipe's skill, or 0 for a recipe with no skill.
            var row = new RecipeLine
            {
                Index = index, Recipe = r,
                Level = r.Skill is { } sk ? World.Skills.Of(actor).Level(sk) : 0,
            };

            // Per ingredient, the whole group: what the player carries plus what
            // they loaded, summed over options.
            row.Have = new int[r.In.Count];
            // Per ingredient, carried plus loaded counts summed over every option. Example:
            // options iron and bronze, 2 iron carried and 1 bronze loaded: Have is 3.
            for (int i = 0; i < r.In.Count; i++)
            {
                int have = 0;
                foreach (var id in r.In[i].Options)
                {
                    have += bag.Count(id);
                    foreach (var st in loaded)
                        if (st.Id == id) have += st.Count;
                }
                row.Have[i] = have;
            }

            // Per tool, whether any of its options is carried, as bits 0-31.
            for (int i = 0; i < r.Tools.Count && i < 32; i++)
            {
                // Bit i is set when any option of tool i is carried; tools past index 31 are never
                // reported. Example: tools 0 and 2 carried gives 0b101 = 5.
                foreach (var id in Book.ToolOptions(r.Tools[i]))
                    if (bag.HasTool(id)) { row.Tools |= 1u << i; break; }
            }

            // Disabled and non-craft recipes short-circuit before the begin preview.
            if (!r.Enabled) { row.State = RecipeState.Disabled; return row; }
            if (r.Kind != RecipeKind.Craft) { row.State = RecipeState.NotHere; return row; }

            // The same preview the host runs again when the craft begins.
            var why = Craft.WouldBegin(actor, key, r.Id, bag);
            // A null reason means Ready, then refined: a running job turns it into Join, and a fee
            // above the viewer's coin into NoMoney. Coin is 0 without a wallet, so any fee then
            // shows NoMoney.
            row.State = StateOf(why);
            if (why == null && job != null) row.State = RecipeState.Join;
            // Too poor for the bench's fee.
            else if (why == null && v.Fee > 0 && v.Coin < v.Fee)
                row.State = RecipeState.NoMoney;
            return row;
        }

        /// <summary>
        /// Maps the preview's reason codes to line states; any code not listed shows as NotHere.
        /// </summary>
        static RecipeState StateOf(string why) => why switch
        {
            null => RecipeState.Ready,
            "missing_input" => RecipeState.MissingInput,
            "missing_tool" => RecipeState.MissingTool,
            "skill_too_low" => RecipeState.SkillTooLow,
            "station_busy" => RecipeState.Busy,
            "station_full" => RecipeState.Full,
            "needs_nearby" => RecipeState.NeedsNearby,
            "part_mismatch" or "missing_part" => RecipeState.MissingPart,
            "too_many_running" => RecipeState.TooMany,
            "recipe_disabled" => RecipeState.Disabled,
            "already_working" => RecipeState.Working,
            _ => RecipeState.NotHere,
        };

        void TraderLines(ulong actor, string trader, IItemStore bag, StationView v)
        {
            // An unknown trader adds no lines.
            var def = World.Data.Traders.Get(trader);
            if (def == null) return;

            // Sorted ordinally so the lines come in a stable order on every view.
            var buys = new List<string>(def.Buys.Keys);
            buys.Sort(StringComparer.Ordinal);
            foreach (var item in buys)
            {
                // Only real items the actor carries untagged are offered for sale.
                if (!World.Data.Items.IsItem(item)) continue;
                int carried = bag.Count(item, ItemTag.None);
                if (carried <= 0) continue;
                // The one-unit quote decides whether the line may be haggled: not a fixed-price
                // trader, a haggle counter, and not glutted.
                var one = Market.QuoteSell(trader, item, 1);
                var line = new SellLine
                {
                    Item = item, Have = carried,
                    Haggle = !def.Fixed && one.Counter == Counter.Haggle && one.Reason != "glutted",
                    OneAccepted = one.Accepted, OneTotal = one.Total,
                    Reason = one.Reason ?? "",
                };
                // The whole-lot quote is fetched when more than one is carried or the line can't
                // be haggled, so a single haggleable piece shows only one-unit figures.
                if (carried > 1 || !line.Haggle)
                {
                    var all = Market.QuoteSell(trader, item, carried);
                    line.AllAccepted = all.Accepted;
                    line.AllTotal = all.Total;
                    // An empty one-unit reason falls back to the whole-lot reason.
                    if (string.IsNullOrEmpty(line.Reason)) line.Reason = all.Reason ?? "";
                }
                v.Sell.Add(line);
            }

            var sells = new List<string>(def.Sells.Keys);
            sells.Sort(StringComparer.Ordinal);
            foreach (var item in sells)
            {
                // Every item the trader sells is listed; Thing is set for sells flagged so or for
                // gear that is not a plain item.
                var (price, left, _) = Market.QuoteBuy(trader, item);
                v.Buy.Add(new BuyLine
                {
                    Item = item, Price = price, Left = left,
                    Thing = def.Sells[item].Thing || (World.Data.Items.IsGear(item) && !World.Data.Items.IsItem(item)),
                });
            }
        }

        // ===== requests ======================================================

        public Net.Deny Handle(ulong actor, byte kind, ref BitReader args, BitWriter reply,
            double now)
        {
            // Decodes, runs Do, writes the reply, and maps a failure reason to a deny code; a
            // success passes null.
            var q = StationRequest.Read(kind, ref args);
            var o = Do(actor, q, now);
            o.Write(reply);
            return StationDeny.ToNet(o.Ok ? null : o.Reason);
        }

        public StationReply Do(ulong actor, StationRequest q, double now)
        {
            // An unknown station is refused before the kind is looked at, so no kind handler sees
            // a missing StationInfo.
            if (!_stations.TryGetValue(q.Key, out var info))
            {
                // Unknown station: everything about it is refused.
                return StationReply.Refused(q.Kind, "unknown_station");
            }

            StationReply r;
            switch (q.Kind)
            {
                // Open changes nothing; the reply carries the view attached at the end of Do.
                case 160: // station_open: the view is the answer
                    r = new StationReply { Kind = q.Kind, Ok = true };
                    break;

                case 161:
                    r = Begin(actor, info, q, now);
                    break;

                case 162:
                    r = Finish(actor, q, now);
                    break;

                case 163:
                    // A nonzero token matching the actor's own rake stops the rake; any other
                    // token is a craft cancel.
                    r = _rakes.TryGetValue(actor, out var mine0) && mine0.Token == q.Token && q.Token != 0
                        ? StopRaking(actor, q.Kind)
                        : FromCraft(q.Kind, actor, Craft.Cancel(actor, q.Token, Bag(actor), now));
                    break;

                case 164:
                    // An empty item means load for a whole recipe; otherwise a single item and
                    // count.
                    if (!InRange(actor, q.Key, UseRange))
                        r = StationReply.Refused(q.Kind, "too_far_from_station");
                    else if (string.IsNullOrEmpty(q.Item))
                        r = LoadRecipe(actor, info, q);
                    else
                        r = FromCraft(q.Kind, actor, Craft.Load(actor, q.Key, q.Item, q.Count, Bag(actor)));
                    break;

                case 165:
                    r = !InRange(actor, q.Key, UseRange)
                        ? StationReply.Refused(q.Kind, "too_far_from_station")
                        : FromCraft(q.Kind, actor, Craft.Unload(actor, q.Key, Bag(actor)));
                    break;

                case 166:
                    r = !InRange(actor, q.Key, UseRange)
                        ? StationReply.Refused(q.Kind, "too_far_from_station")
                        : FromCraft(q.Kind, actor, Craft.Tend(actor, q.Key, now));
                    break;

                case 167:
                    r = !InRange(actor, q.Key, UseRange)
                        ? StationReply.Refused(q.Kind, "too_far_from_station")
                        : Collect(actor, info, q, now);
                    break;

                // All four trade kinds share Trade, which switches on the kind again.
                case 168:
                case 169:
                case 170:
                case 171:
                    r = Trade(actor, info, q, now);
                    break;

                default:
                    // Any unlisted kind is refused as unknown_recipe.
                    r = StationReply.Refused(q.Kind, "unknown_recipe");
                    break;
            }
            // Restamped so every handler's reply carries the request's kind.
            r.Kind = q.Kind;

            // A successful change repaints the nearby pulse; opening the
            // station or a haggle changes nothing there.
            if (r.Ok && q.Kind != 160 && q.Kind != 169) Touch(q.Key);
            // The view is attached even to refusals, so the client always sees current state.
            r.View = ViewFor(actor, q.Key, now);
            // Pulses for anything this request touched are queued before the reply is returned.
            FlushPulses(now);
            return r;
        }

        StationReply Begin(ulong actor, StationInfo info, StationRequest q, double now)
        {
            // Checks range, then that the client's hash matches the cached list so its index means
            // the same recipe, then the index bounds.
            if (!InRange(actor, info.Key, UseRange))
                return StationReply.Refused(q.Kind, "too_far_from_station");

            var (list, hash) = ListOf(info.Type);
            if (q.RecipeHash != hash) return StationReply.Refused(q.Kind, "recipe_book_mismatch");
            if (q.Recipe < 0 || q.Recipe >= list.Count)
                return StationReply.Refused(q.Kind, "unknown_recipe");

            var r = list[q.Recipe];
            // The request fields go straight through: CraftService resolves
            // them.
            var o = Craft.Begin(actor, info.Key, r.Id, Bag(actor), now,
                new BeginOptions { Choices = q.Choices, Steel = q.Steel });
            // Items handed out at begin reach the requester through the reply.
            var rep = FromCraft(q.Kind, actor, o);
            if (o.Ok)
            {
                // On success the reply also carries the job token, duration, minigame name and
                // seed the client needs to run the work.
                rep.Token = o.Token;
                rep.Seconds = (float)o.Seconds;
                rep.Minigame = o.Minigame ?? "";
                rep.Seed = o.Seed;
                // Level and quality cap are computed from the actor's skill and the steel choice
                // the client sent.
                rep.Level = r.Skill is { } sk ? World.Skills.Of(actor).Level(sk) : 0;
                rep.QualityCap = r.QualityCapFor(rep.Level, q.Steel);
            }
            return rep;
        }

        // "Load the forge" - fill what the player carries, in the recipe's own
        // options order.
        StationReply LoadRecipe(ulong actor, StationInfo info, StationRequest q)
        {
            // The same hash and index checks as Begin; range was checked by Do before coming here.
            var (list, hash) = ListOf(info.Type);
            if (q.RecipeHash != hash) return StationReply.Refused(q.Kind, "recipe_book_mismatch");
            if (q.Recipe < 0 || q.Recipe >= list.Count)
                return StationReply.Refused(q.Kind, "unknown_recipe");
            var r = list[q.Recipe];
            var bag = Bag(actor);
            // Accumulates count and events across every successful load call.
            var last = new CraftOutcome();
            string why = "missing_input";
            // Every carried option of every ingredient is tried, each with the ingredient's count,
            // not just the first option.
            foreach (var ing in r.In)
            {
                foreach (var id in ing.Options)
                {
                    if (bag.Count(id) <= 0) continue;
                    var o = Craft.Load(actor, info.Key, id, ing.Count, bag);
                    if (o.Ok) { last.Count += o.Count; foreach (var e in o.Events) last.Events.Add(e); }
                    else why = o.Reason;
                }
            }
            // Succeeds if anything was loaded at all; otherwise the last load failure's reason, or
            // missing_input when nothing carried matched.
            last.Ok = last.Count > 0;
            last.Reason = last.Ok ? null : why;
            return FromCraft(q.Kind, actor, last);
        }

        StationReply Collect(ulong actor, StationInfo info, StationRequest q, double now)
        {
            // A ready passive piece whose recipe is tended is raked: a timed
            // take, with a warning to the owner when the taker is someone else.
            PassiveInfo? mine = null;
            // With a token, the ready piece with that token; without one, the first ready piece,
            // replaced by the actor's own first ready piece when the current pick belongs to
            // someone else.
            foreach (var p in Craft.PassiveDetails(info.Key, now))
            {
                if (!p.Ready) continue;
                if (q.Token != 0 ? p.Token == q.Token
                    : !(mine is { } m) || (p.Owner == actor && m.Owner != actor))
                    mine = p;
            }
            // No ready piece: CraftService decides with a plain collect.
            if (mine is null)
                return FromCraft(q.Kind, actor, Craft.Collect(actor, info.Key, Bag(actor), now, q.Token));

            // Raking only applies when RakeSeconds is positive and the recipe is tended; otherwise
            // the piece is collected at once.
            var recipe = Book.Get(mine.Value.Recipe);
            if (RakeSeconds > 0 && recipe?.Tend != null)
            {
                // One rake per piece: the owner takes it over from anyone
                // else, everyone else is refused.
                foreach (var kv in _rakes)
                    if (kv.Key != actor && kv.Value.Key == info.Key && kv.Value.Token == mine.Value.Token)
                    {
                        // Another actor is raking this piece: the owner takes it over and the
                        // other is told owner_came; anyone else is refused.
                        if (actor != mine.Value.Owner)
                            return StationReply.Refused(q.Kind, "being_raked");
                        var elsewhere = kv.Key;
                        _rakes.Remove(elsewhere);
                        Notice(elsewhere, new StationNotice
                        { Kind = NoticeKind.Stopped, Station = info.Key, Recipe = mine.Value.Recipe,
                          Item = "owner_came", Skill = -1, Token = mine.Value.Token });
                        break;
                    }
                // A first request, or one for a different piece, starts a rake and tells the
                // client how long it takes; the client must ask again later to take it.
                if (!_rakes.TryGetValue(actor, out var r0)
                    || r0.Key != info.Key || r0.Token != mine.Value.Token)
                {
                    _rakes[actor] = new Rake
                    { Key = info.Key, Owner = mine.Value.Owner,
                      Token = mine.Value.Token, Started = now };
                    if (mine.Value.Owner != actor)
                        Notice(mine.Value.Owner, new StationNotice
                        { Kind = NoticeKind.BeingTaken, Station = info.Key,
                          Recipe = mine.Value.Recipe, Item = Name(actor), Skill = -1,
                          Token = mine.Value.Token });
                    return new StationReply { Kind = q.Kind, Ok = true,
                        Token = mine.Value.Token, Seconds = (float)RakeSeconds };
                }
                // Up to 2 s of round-trip time is credited to the taker.
                double rtt = Math.Max(0, Math.Min(RttOf?.Invoke(actor) ?? 0.0, 2.0));
                // Example: RakeSeconds 20 needs elapsed plus rtt of at least 18 s. Started at 100,
                // asked at 117 with rtt 0.5: 17.5 < 18, refused; asked at 117.5: 18, allowed.
                if (now - r0.Started + rtt < RakeSeconds * 0.9 - 1e-9)
                    return StationReply.Refused(q.Kind, "too_fast");
                // The rake is used up before collecting, whatever the collect returns.
                _rakes.Remove(actor);
            }
            return FromCraft(q.Kind, actor, Craft.Collect(actor, info.Key, Bag(actor), now, mine.Value.Token));
        }

        StationReply StopRaking(ulong actor, byte kind)
        {
            // Succeeds even when the actor had no rake.
            _rakes.Remove(actor);
            return new StationReply { Kind = kind, Ok = true };
        }

        StationReply Finish(ulong actor, StationRequest q, double now)
        {
            // A crafter away from the bench still finishes; whether they stood
            // in range goes to CraftService with the report.
            var job = Craft.ActiveJobOf(actor);
            bool near = job is { } m && m.Item1 == q.Token && InRange(actor, m.Item3, LeaveRange);
            // With no active job the report says in range; CraftService judges the token itself.
            var o = Craft.Finish(actor, q.Token, new FinishReport
            {
                Rtt = RttOf?.Invoke(actor) ?? 0,
                // Negative = no number posted.
                Quality = q.Quality >= 0 ? q.Quality : (int?)null,
                Cracked = q.Cracked, Flaws = q.Flaws,
                InRange = near || job == null,
            }, Bag(actor), now);
            var rep = FromCraft(q.Kind, actor, o);
            // The banked grade rides back with the reply.
            foreach (var e in o.Events)
                if (e.Kind == CraftEventKind.Finished) rep.Quality = e.Quality;
            // Repaints the job's own station; Do also touches the requested key.
            if (o.Ok && job is { } mine) Touch(mine.Item3);
            return rep;
        }

        // Buying or selling against the trader listed in a station.
        StationReply Trade(ulong actor, StationInfo info, StationRequest q, double now)
        {
            // A station without a trader refuses every trade kind, then range is checked.
            if (info.Trader == null)
                return StationReply.Refused(q.Kind, "no_trader_here");
            if (!InRange(actor, info.Key, UseRange))
                return StationReply.Refused(q.Kind, "too_far_from_station");

            var bag = Bag(actor);
            var w = WalletOf?.Invoke(actor);
            MarketOutcome o;
            switch (q.Kind)
            {
                case 168:
                    // Sells count units of an item with the given tag.
                    o = Market.SellBulk(actor, info.Trader, q.Item, q.Count, bag, w, q.Tag);
                    break;

                case 171:
                    // Buys count units; items and any drops come back through FromMarket.
                    o = Market.Buy(actor, info.Trader, q.Item, q.Count, bag, w);
                    break;

                case 169:
                    // The host opens from its own numbers - the wire never
                    // carries a price to haggle over.  The context is rounded
                    // to what the reply carries.
                    var ctx = HaggleContextOf?.Invoke(actor, info.Trader) ?? new HaggleContext(0.0, 0.5);
                    ctx = new HaggleContext((float)ctx.Mood, (float)ctx.Skill);
                    var def = Market.OpenHaggle(info.Trader, q.Item, q.Tag, ctx);
                    if (!def.Ok) return StationReply.Refused(q.Kind, def.Reason);
                    // Items whose top price is below 4 are refused with use_bulk.
                    if (def.MaxPrice < 4)
                        return StationReply.Refused(q.Kind, "use_bulk");
                    // The actor must carry at least one of that item with that tag before a haggle
                    // opens.
                    if (bag.Count(q.Item, q.Tag) < 1)
                        return StationReply.Refused(q.Kind, "missing_items");
                    // Replaces any haggle this actor had open anywhere.
                    _haggles[actor] = new OpenHaggle
                    { Key = info.Key, Item = q.Item, Tag = q.Tag, Terms = def,
                      Expires = now + HaggleLife };
                    return new StationReply
                    {
                        Kind = q.Kind, Ok = true, HasTerms = true,
                        Worth = def.Worth, Purse = def.Purse, MaxPrice = def.MaxPrice,
                        Shrewd = (float)def.Shrewd,
                        Mood = (float)ctx.Mood,
                        Skill = (float)ctx.Skill,
                        // Unique per haggle opened.
                        Seed = RpRandom.Mix(RpRandom.Mix(actor, info.Key), q.Item + "#" + (++_haggleCount)),
                    };

                default: // 170 haggle_close
                    // Closing must match the open haggle's station, item and tag.
                    if (!_haggles.TryGetValue(actor, out var h) || h.Key != info.Key
                        || h.Item != q.Item || h.Tag != q.Tag)
                        return StationReply.Refused(q.Kind, "no_haggle_open");
                    // Removed before the expiry check, so a lapsed haggle cannot be retried.
                    _haggles.Remove(actor);
                    if (now > h.Expires) return StationReply.Refused(q.Kind, "haggle_lapsed");
                    // Settled against the terms this host opened with.
                    o = Market.SettleHaggle(actor, info.Trader, q.Item, q.Agreed, bag, w, q.Tag, h.Terms);
                    break;
            }
            // Items, drops, tolls and suspicious sales from the market are turned into reply
            // contents, notices and host events.
            return FromMarket(q.Kind, actor, info.Key, o);
        }

        StationReply FromCraft(byte kind, ulong actor, CraftOutcome o)
        {
            // A success carries an empty reason; a failure its reason or empty.
            var r = new StationReply
            {
                Kind = kind, Ok = o.Ok,
                Reason = o.Ok ? "" : (o.Reason ?? ""),
                Count = o.Count, Token = o.Token,
            };
            // Given with the reply, so the requester's own items land in the reply instead of
            // notices.
            Route(o.Events, r, actor);
            return r;
        }

        StationReply FromMarket(byte kind, ulong actor, ulong key, MarketOutcome o)
        {
            // Count and Total come straight from the market outcome.
            var r = new StationReply
            {
                Kind = kind, Ok = o.Ok,
                Reason = o.Ok ? (o.Reason ?? "") : (o.Reason ?? ""),
                Count = o.Count, Total = o.Total,
            };
            if (!o.Ok) r.Reason = o.Reason ?? "";
            foreach (var e in o.Events)
            {
                switch (e.Kind)
                {
                    case EconomyEventKind.Bought:
                        // Bought items go back in the reply with their tag.
                        r.Given.Add(new ItemStack(e.Item, e.Count, e.Tag));
                        break;
                    case EconomyEventKind.GearBought:
                        // One host event per piece of gear bought.
                        r.Given.Add(new ItemStack(e.Item, e.Count));
                        // At least one host event even when the count is 0. Example: count 3 gives
                        // three GearGiven events of Count 1.
                        for (int i = 0; i < Math.Max(1, e.Count); i++)
                            HostEvents.Add(new HostEvent { Kind = HostEventKind.GearGiven, Actor = actor,
                                Station = key, Item = e.Item, Count = 1, Quality = -1 });
                        break;
                    case EconomyEventKind.Dropped:
                        r.Dropped.Add(new ItemStack(e.Item, e.Count, e.Tag));
                        // Drops go both in the reply and to the host as a persistable event.
                        HostEvents.Add(new HostEvent { Kind = HostEventKind.ItemsDropped, Actor = actor,
                            Station = key, Item = e.Item, Count = e.Count, Tag = e.Tag });
                        break;
                    case EconomyEventKind.TollPaid:
                        // The toll amount goes to the actor as a notice.
                        Notice(actor, new StationNotice { Kind = NoticeKind.Toll,
                            Station = key, Value = (int)e.Value, Skill = -1 });
                        break;
                    case EconomyEventKind.Suspicious:
                        // Logged and also recorded as a host event.
                        Log($"suspicious sale: {e}");
                        HostEvents.Add(new HostEvent { Kind = HostEventKind.Suspicious, Actor = actor,
                            Station = key, Item = e.Item, Count = e.Count, Reason = e.Reason });
                        break;
                    default: break;
                }
            }
            return r;
        }

        // Every craft-side event out.  `reply` is the requester's when there is
        // one: what the requester receives comes back there instead of as a
        // notice.
        void Route(List<CraftEvent> events, StationReply reply, ulong requester)
        {
            // Worth of what was handed out, for the theft record.
            long stolen = 0;
            // Stolen sums the worth of everything given or dropped earlier in this batch. Example:
            // 30 given and 10 dropped before a Collected by another actor records 40.
            foreach (var e in events)
            {
                switch (e.Kind)
                {
                    case CraftEventKind.ItemsGiven:
                        stolen += WorthOf(e.Item, e.Count, e.Tag);
                        // The requester's items go into the reply; anyone else's, or all of them
                        // when there is no reply, go out as notices.
                        if (reply != null && e.Actor == requester)
                            reply.Given.Add(new ItemStack(e.Item, e.Count, e.Tag));
                        else
                            Notice(e.Actor, new StationNotice { Kind = NoticeKind.Given,
                                Station = e.Station, Recipe = e.Recipe, Item = e.Item,
                                Count = e.Count, Skill = -1 });
                        break;
                    case CraftEventKind.ItemsDropped:
                        stolen += WorthOf(e.Item, e.Count, e.Tag);
                        // Drops are always recorded for the host, whoever receives them.
                        HostEvents.Add(new HostEvent { Kind = HostEventKind.ItemsDropped,
                            Actor = e.Actor, Station = e.Station, Item = e.Item,
                            Count = e.Count, Tag = e.Tag });
                        if (reply != null && e.Actor == requester)
                            reply.Dropped.Add(new ItemStack(e.Item, e.Count, e.Tag));
                        else
                            Notice(e.Actor, new StationNotice { Kind = NoticeKind.Dropped,
                                Station = e.Station, Recipe = e.Recipe, Item = e.Item,
                                Count = e.Count, Skill = -1 });
                        break;
                    case CraftEventKind.GearGiven:
                        // Gear is recorded for the host with its quality; only the requester's
                        // reply lists it, with no notice to others.
                        HostEvents.Add(new HostEvent { Kind = HostEventKind.GearGiven,
                            Actor = e.Actor, Station = e.Station, Item = e.Item,
                            Count = e.Count, Tag = e.Tag, Quality = e.Quality });
                        if (reply != null && e.Actor == requester)
                            reply.Given.Add(new ItemStack(e.Item, e.Count, e.Tag));
                        break;
                    case CraftEventKind.Assembled:
                        // Assembly is recorded with its parts for the host.
                        HostEvents.Add(new HostEvent { Kind = HostEventKind.Assembled,
                            Actor = e.Actor, Station = e.Station, Item = e.Item, Tag = e.Tag,
                            Quality = e.Quality, Parts = e.Parts });
                        break;
                    case CraftEventKind.Applied:
                        // The target is stored in the host event's Reason field.
                        HostEvents.Add(new HostEvent { Kind = HostEventKind.Applied,
                            Actor = e.Actor, Station = e.Station, Item = e.Item,
                            Tag = e.Tag, Reason = e.Target });
                        break;
                    case CraftEventKind.XpGained:
                        // Skill -1 means the event carried no skill.
                        Notice(e.Actor, new StationNotice { Kind = NoticeKind.Xp,
                            Station = e.Station, Recipe = e.Recipe, Value = (int)e.Value,
                            Skill = e.Skill.HasValue ? (int)e.Skill.Value : -1 });
                        break;
                    case CraftEventKind.LevelUp:
                        Notice(e.Actor, new StationNotice { Kind = NoticeKind.LevelUp,
                            Station = e.Station, Value = (int)e.Value,
                            Skill = e.Skill.HasValue ? (int)e.Skill.Value : -1 });
                        break;
                    case CraftEventKind.ToolUsedUp:
                        // The used-up tool is named in the notice's Item.
                        Notice(e.Actor, new StationNotice { Kind = NoticeKind.ToolUsedUp,
                            Station = e.Station, Recipe = e.Recipe, Item = e.Item,
                            Count = e.Count, Skill = -1 });
                        break;
                    case CraftEventKind.FeeCharged:
                        // The fee amount goes to the actor as a notice.
                        Notice(e.Actor, new StationNotice { Kind = NoticeKind.Fee,
                            Station = e.Station, Recipe = e.Recipe, Value = (int)e.Value,
                            Skill = -1 });
                        break;
                    case CraftEventKind.Suspicious:
                        // Logged, and recorded with the recipe in the host event's Item field.
                        Log($"suspicious: {e}");
                        HostEvents.Add(new HostEvent { Kind = HostEventKind.Suspicious,
                            Actor = e.Actor, Station = e.Station, Item = e.Recipe,
                            Quality = e.Quality, Reason = e.Reason });
                        break;
                    case CraftEventKind.TendDue:
                        // One alert to the owner and to whoever is within
                        // earshot, and the station re-pushed once.
                        {
                            // One notice object is shared by every recipient.
                            var ping = new StationNotice { Kind = NoticeKind.TendDue,
                                Station = e.Station, Recipe = e.Recipe,
                                Value = (int)e.Value, Skill = -1 };
                            Notice(e.Owner, ping);
                            // Near returns the shared buffer; Notice does not call Near, so
                            // iterating it here stays intact.
                            foreach (var near in Near(e.Station))
                                if (near != e.Owner) Notice(near, ping);
                            Touch(e.Station);
                        }
                        break;
                    case CraftEventKind.TendMissed:
                        // The owner hears of the missed tend and the station is repainted.
                        Notice(e.Owner, new StationNotice { Kind = NoticeKind.TendMissed,
                            Station = e.Station, Recipe = e.Recipe, Skill = -1 });
                        Touch(e.Station);
                        break;
                    case CraftEventKind.Tended:
                        // Someone else tended: the owner hears it.
                        if (e.Actor != e.Owner)
                            Notice(e.Owner, new StationNotice { Kind = NoticeKind.Tended,
                                Station = e.Station, Recipe = e.Recipe,
                                Item = Name(e.Actor), Skill = -1 });
                        // Repainted whoever tended.
                        Touch(e.Station);
                        break;
                    case CraftEventKind.PassiveReady:
                        // The owner hears the piece is ready.
                        Notice(e.Owner, new StationNotice { Kind = NoticeKind.Ready,
                            Station = e.Station, Recipe = e.Recipe, Skill = -1 });
                        Touch(e.Station);
                        break;
                    case CraftEventKind.Collected:
                        // The owner is told, and the host records and logs it with the worth
                        // summed so far.
                        if (e.Actor != e.Owner)
                        {
                            // Taking from another crafter is theft: the owner
                            // is told, and the host records and logs it.
                            Notice(e.Owner, new StationNotice { Kind = NoticeKind.TakenByOther,
                                Station = e.Station, Recipe = e.Recipe,
                                Item = Name(e.Actor), Skill = -1, Token = e.Token });
                            HostEvents.Add(new HostEvent { Kind = HostEventKind.TookOthers,
                                Actor = e.Actor, Owner = e.Owner, Station = e.Station,
                                Item = e.Recipe, Value = (int)Math.Min(int.MaxValue, stolen) });
                            Log($"theft: {Name(e.Actor)} ({e.Actor}) took {Name(e.Owner)}'s ({e.Owner}) {e.Recipe}, {stolen} d");
                        }
                        Touch(e.Station);
                        break;
                    // These only repaint the station.
                    case CraftEventKind.Finished:
                    case CraftEventKind.Started:
                    case CraftEventKind.Joined:
                    case CraftEventKind.Cancelled:
                    case CraftEventKind.PassiveStarted:
                    case CraftEventKind.Loaded:
                    case CraftEventKind.Unloaded:
                        Touch(e.Station);
                        break;
                }
            }
        }

        // Reference price, or the quality price for a graded item.
        long WorthOf(string item, int count, ItemTag tag)
        {
            // No item data or an empty item counts as worth 0.
            var items = World.Data.Items;
            if (items == null || string.IsNullOrEmpty(item)) return 0;
            // Graded items use the price at their grade, others the reference price.
            int p = tag.HasQuality ? items.PriceAt(item, tag) : items.RefPrice(item);
            // Negative prices or counts are clamped to 0; the product is long. Example: price 12,
            // count 5 gives 60.
            return (long)Math.Max(0, p) * Math.Max(0, count);
        }

        /// <summary>
        /// Public route into Notice for the host, with the same rules.
        /// </summary>
        public void Tell(ulong to, StationNotice n) => Notice(to, n);

        void Notice(ulong to, StationNotice n)
        {
            // Actor 0 means nobody, so ownerless events send nothing.
            if (to == 0) return;   // nobody to tell
            var list = new List<StationNotice> { n };
            // Each notice is serialized alone into its own payload and queued as kind 161.
            var w = new BitWriter(64);
            StationNotice.WriteAll(w, list);
            var bytes = new byte[w.ByteLength];
            // Copied to exactly ByteLength so the queued payload holds only the written bytes.
            System.Array.Copy(w.Buffer, bytes, bytes.Length);
            Outbox.Add(new StationOut { To = to, Kind = 161, Payload = bytes });
        }

        void Log(string line)
        {
            GmLog.Add(line);
            // Drops the oldest lines beyond the most recent 500.
            if (GmLog.Count > 500) GmLog.RemoveRange(0, GmLog.Count - 500);
        }

        // ===== pulses ========================================================

        void Touch(ulong key)
        {
            // Key 0 or an unknown station is ignored.
            if (key == 0 || !_stations.TryGetValue(key, out var si)) return;
            // A newer Version marks a newer pulse, and Sight only briefs stations whose Version is
            // above 0.
            si.Version++;
            _changed.Add(key);
        }

        List<ulong> Near(ulong key)
        {
            // Returns the shared buffer, cleared on each call.
            _scratch.Clear();
            if (Players == null) return _scratch;
            foreach (ulong p in Players())
                if (InRange(p, key, PulseRange)) _scratch.Add(p);
            return _scratch;
        }

        // The busy/passive/flags summary a visitor's screen opens on.
        public StationPulse PulseOf(ulong key, double now)
        {
            // An unknown station still yields a pulse, with Version 0 and no job.
            var p = new StationPulse { Key = key, Recipe = "", Helpers = Array.Empty<ulong>() };
            _stations.TryGetValue(key, out var info);
            if (info != null) p.Version = info.Version;
            var job = Craft.JobAt(key, now);
            if (job is { } j)
            {
                p.Busy = j.Actor; p.Recipe = j.Recipe ?? "";
                p.Token = j.Token; p.Done = (float)j.Done; p.Need = (float)j.Need;
                // The helpers are copied into an array.
                p.Helpers = j.Helpers?.ToArray() ?? Array.Empty<ulong>();
                p.Workers = j.Workers;
            }
            foreach (var d in Craft.PassiveDetails(key, now))
            {
                // Counts passive pieces; Burning is set if any piece is not ready, Ready if any
                // is.
                p.Passive++;
                p.Burning |= !d.Ready;
                p.VentOpen |= d.VentOpen;
                p.Ready |= d.Ready;
            }
            return p;
        }

        void FlushPulses(double now)
        {
            if (_changed.Count == 0) return;
            // Snapshot then clear, so the changed set starts empty for the next round.
            var changed = new List<ulong>(_changed);
            _changed.Clear();
            foreach (ulong key in changed)
            {
                // One byte array per station is shared by every recipient.
                var pulse = PulseOf(key, now).ToBytes();
                foreach (ulong p in Near(key))
                {
                    Outbox.Add(new StationOut { To = p, Kind = 160, Payload = pulse });
                    // Marks the station as sent so Sight does not brief the same player again.
                    SeenBy(p).Add(key);
                }
            }
        }

        /// <summary>
        /// Creates the player's set on first use.
        /// </summary>
        HashSet<ulong> SeenBy(ulong player)
            => _sight.TryGetValue(player, out var s) ? s : _sight[player] = new HashSet<ulong>();

        // A player coming into range of a touched station gets its pulse;
        // players no longer present are forgotten.
        void Sight(double now)
        {
            if (Players == null) return;
            _alive.Clear();
            foreach (ulong p in Players())
            {
                // A player listed twice by Players is handled once.
                if (!_alive.Add(p)) continue;
                var seen = SeenBy(p);
                foreach (var key in _stations.Values)
                {
                    // Out of range: forgotten, so walking back in triggers a fresh brief.
                    if (!InRange(p, key.Key, PulseRange))
                    { seen.Remove(key.Key); continue; }
                    // Already sent while in range: nothing to do.
                    if (!seen.Add(key.Key)) continue;
                    // Walked back into sight: brief them - but only when there
                    // is something (Version 0 = never touched).
                    if (key.Version != 0)
                        Outbox.Add(new StationOut { To = p, Kind = 160,
                            Payload = PulseOf(key.Key, now).ToBytes() });
                }
            }
            // Only when _sight holds more players than are present does it look for leavers to
            // forget.
            if (_sight.Count > _alive.Count)
            {
                _scratch.Clear();
                foreach (ulong p in _sight.Keys) if (!_alive.Contains(p)) _scratch.Add(p);
                foreach (ulong p in _scratch) _sight.Remove(p);
            }
        }

        // ===== the clock =====================================================

        public void Tick(double now)
        {
            // Events from the crafting clock have no requester, so everything goes out as notices.
            Route(Craft.Tick(now), null, 0);

            // Helpers beyond LeaveRange are stopped one by one; the crafter is stopped if they
            // walked off or ran past allowance plus JobGrace.
            foreach (var j in Craft.ActiveJobs(now))
            {
                // Helpers past the working radius are dropped from the job.
                if (j.Helpers != null)
                    foreach (ulong h in j.Helpers)
                        if (!InRange(h, j.Station, LeaveRange)) Stop(h, j, now, "walked_off");
                // Standing in the world, far past the working radius.
                bool walked = !InRange(j.Actor, j.Station, LeaveRange);
                // An abandoned or hung client must not pin the station forever.
                bool expired = now - j.StartedAt > Allowance(j) + JobGrace;
                if (walked || expired)
                    Stop(j.Actor, j, now, walked ? "walked_off" : "expired");
            }

            // Rakes lapse after jobs are checked.
            Rakes(now);

            // Suspicious economy events go to the log.
            foreach (var e in World.PendingEconomyEvents)
                if (e.Kind == EconomyEventKind.Suspicious)
                    Log($"suspicious: {e}");
            // Suspicious entries are logged, then the whole pending list is cleared.
            World.PendingEconomyEvents.Clear();

            // Flushing first marks those stations as sent, so Sight does not brief the same
            // players twice.
            FlushPulses(now);
            Sight(now);
        }

        // The longest a minigame recipe may take: at least 1800 s, or three
        // times its work time.
        public static double MinigameAllowance(Recipe r)
            => Math.Max(1800.0,
                        (r?.Work ?? 0) * SkillRules.TimeMul(0) * 3.0);

        double Allowance(JobInfo j)
        {
            // An unknown or timed recipe gets three times its need, at least 3 s; a minigame
            // recipe gets MinigameAllowance. Example: Need 0.5 gives 3 s.
            var r = Book.Get(j.Recipe);
            return r == null || r.IsTimed
                ? Math.Max(j.Need, 1.0) * 3.0
                : MinigameAllowance(r);
        }

        // ----- rakes lapse on walking off, running out of time, or the piece
        //       no longer being ready ---------------------------------------

        void Rakes(double now)
        {
            // Iterates a copy of the rakes so lapsed ones can be removed along the way.
            if (_rakes.Count == 0) return;
            foreach (var kv in new List<KeyValuePair<ulong, Rake>>(_rakes))
            {
                var r = kv.Value;
                bool walked = !InRange(kv.Key, r.Key, LeaveRange);
                // Example: RakeSeconds 20 and JobGrace 120 lapse a rake 180 s after it started.
                bool expired = now - r.Started > RakeSeconds * 3 + JobGrace;
                bool ready = false;
                foreach (var p in Craft.PassiveDetails(r.Key, now))
                    ready |= p.Token == r.Token && p.Ready;
                if (!walked && !expired && ready) continue;
                _rakes.Remove(kv.Key);
                // Reason precedence: walked_off, then expired, else station_gone for a piece no
                // longer ready or present.
                Notice(kv.Key, new StationNotice { Kind = NoticeKind.Stopped, Station = r.Key,
                    Item = walked ? "walked_off" : expired ? "expired" : "station_gone", Skill = -1,
                    Token = r.Token });
            }
        }

        void Stop(ulong actor, JobInfo j, double now, string why)
        {
            // A failed cancel sends nothing and leaves the job alone.
            var o = Craft.Cancel(actor, j.Token, Bag(actor), now);
            if (!o.Ok) return;
            // Cancel events are routed with no requester, so returned inputs arrive as notices.
            Route(o.Events, null, 0);
            // On top of the cancel-event line, not instead of it: the reason is
            // only known here.
            Notice(actor, new StationNotice { Kind = NoticeKind.Stopped, Station = j.Station,
                Recipe = j.Recipe, Item = why, Skill = -1, Token = j.Token });
        }

        // ===== lifecycle ======================================================

        // Departure: every job the player holds is cancelled and handed back.
        public void Left(ulong actor, IItemStore bagOrNull, double now)
        {
            // Drops every per-player record here before cancelling the player's jobs.
            _haggles.Remove(actor);
            _rakes.Remove(actor);
            _sight.Remove(actor);
            // Every job the player holds is cancelled against the given bag, which may be null.
            var o = Craft.CancelAllFor(actor, bagOrNull, now);
            Route(o.Events, null, 0);
            // Pulses for stations freed by the cancels go out at once.
            FlushPulses(now);
        }

        // ===== host-side records ==============================================

        sealed class OpenHaggle
        {
            /// <summary>
            /// Station key the haggle was opened at; closing must come at the same station.
            /// </summary>
            public ulong Key;
            public string Item;
            public ItemTag Tag;
            /// <summary>
            /// Terms the host opened with; the close settles against these rather than anything the
            /// client sends.
            /// </summary>
            public HaggleTerms Terms;
            /// <summary>
            /// Absolute time after which closing is refused as lapsed.
            /// </summary>
            public double Expires;
        }

        sealed class Rake
        {
            /// <summary>
            /// Station key and piece token of the piece being raked.
            /// </summary>
            public ulong Key;
            public ulong Owner;
            public uint Token;
            /// <summary>
            /// Time the rake began, measured against RakeSeconds when the taker asks again.
            /// </summary>
            public double Started;
        }

        // Stands in for a player with no known bag: holds nothing, takes
        // nothing, gives nothing back.
        sealed class EmptyStore : IItemStore
        {
            /// <summary>
            /// One shared instance, used wherever Bag has no real store.
            /// </summary>
            public static readonly EmptyStore Instance = new EmptyStore();

            public int Count(string id) => 0;

            public int Count(string id, ItemTag tag) => 0;

            public bool HasTool(string id) => false;

            public List<ItemStack> Take(string id, int count, ItemTag? only = default)
                => new List<ItemStack>();

            /// <summary>
            /// Returns the full count it was asked to give.
            /// </summary>
            public int Give(string id, int count, ItemTag tag = default) => count;
        }
    }
}

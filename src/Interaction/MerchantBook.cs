using System;
using System.Collections.Generic;
using RP.Economy;
using RP.Glue;
using RP.Data;
using RP.Items;
using RP.Util;
using Storage;
using UnityEngine;
using Trade = Player.VillageBook.Trade;

namespace Interaction
{
    // === The shop, as data ===
    // A merchant is a trade, a purse and what it keeps: its wares (each with a stock and what it restocks per day)
    // and the lines it buys, read from merchants.json.
    //
    // Wares and buys are lists keyed by item id; "thing/<id>" names a placed thing rather than an item.
    public sealed class MerchantKind
    {
        public string Id = "";
        public string En = "";
        public string Sk = "";
        public string Trade = "";
        /// <summary>
        /// The place these terms were scaled for.
        /// </summary>
        public string Place = "";	// the place these terms were scaled for
        public double F = 0.5;	// what the buyer pays of REF (its trader f)
        public double G = 1.25;	// what it charges over REF
        /// <summary>
        /// At scales Purse, Refill and PurseMax by the place's purse multiplier, rounding each to a
        /// whole number.
        /// </summary>
        public int Purse;
        public int Refill;
        public int PurseMax;
        // The fence: the share of what honest goods fetch that this shopkeeper pays for stolen ones.
        // 0 = refuses stolen goods outright.
        public double Fence;
        public readonly List<MerchantWare> Wares = new List<MerchantWare>();
        /// <summary>
        /// Per item id: D is how much the shop wants on hand, C how many leave per restock, and F
        /// its own share of REF. A null F falls back to the merchant's F, and a D or C of 0 means
        /// unset.
        /// </summary>
        public readonly Dictionary<string, (double D, double C, double? F)> Buys =
            new Dictionary<string, (double, double, double?)>(StringComparer.Ordinal);
        /// <summary>
        /// This indexes Wares. Add keeps the two in step, so Wares must be filled only through Add.
        /// </summary>
        private readonly Dictionary<string, MerchantWare> _wares = new Dictionary<string, MerchantWare>(StringComparer.Ordinal);

        /// <summary>
        /// Null for a null or unlisted id.
        /// </summary>
        public MerchantWare Ware(string id) => id != null && _wares.TryGetValue(id, out var w) ? w : null;

        // One shopkeeper, in one place: the markup over REF, what it pays and its purse scale off the place's
        // ask, bid and purse multipliers.
        internal MerchantKind At(MerchantPlace place)
        {
            // Each call makes a new kind, but its wares are the same objects as this kind's, so a
            // ware changed on one shows on the other. Example: F 0.5 at a place with bid 0.8 gives
            // 0.4, and purse 120 at a purse multiplier of 1.5 gives 180.
            var k = new MerchantKind
            {
                Id = Id, En = En, Sk = Sk, Trade = Trade, Place = place.Id,
                F = F * place.Bid, G = G * place.Ask,
                Fence = Fence,
                Purse = (int)Math.Round(Purse * place.Purse),
                Refill = (int)Math.Round(Refill * place.Purse),
                PurseMax = (int)Math.Round(PurseMax * place.Purse),
            };
            foreach (var w in Wares) k.Add(w);
            // A line without its own f stays null, so FactorFor falls back to the already scaled F
            // rather than scaling it twice.
            foreach (var kv in Buys) k.Buys[kv.Key] = (kv.Value.D, kv.Value.C, kv.Value.F == null ? (double?)null : kv.Value.F.Value * place.Bid);
            return k;
        }

        internal void Add(MerchantWare w)
        {
            // An empty id, or one already listed, is ignored, so the first ware under an id wins.
            if (string.IsNullOrEmpty(w.Id) || _wares.ContainsKey(w.Id)) return;
            Wares.Add(w);
            _wares[w.Id] = w;
        }

        // How much of an item this shopkeeper wants to keep on hand.
        public double Demand(string id)
        {
            // Things are never bought back. A buy line's D wins when it is positive. Otherwise a
            // sold ware asks for its stock (at least 1), and anything else has no demand, which
            // Refusal turns into a refusal.
            if (id == null || MerchantBook.IsThing(id)) return 0;
            if (Buys.TryGetValue(id, out var b) && b.D > 0) return b.D;
            var w = Ware(id);
            return w != null ? Math.Max(1, w.Stock) : 0;
        }

        // The share of REF this shopkeeper pays for that item: its buy line's own f, else the merchant's.
        public double FactorFor(string id) => id != null && Buys.TryGetValue(id, out var b) && b.F != null ? b.F.Value : F;

        // How many units leave per restock: the buy line's C where it has one, else half of what is over.
        public int Outflow(string id, int over) =>
            Math.Max(1, id != null && Buys.TryGetValue(id, out var b) && b.C > 0 ? (int)Math.Ceiling(b.C) : (over + 1) / 2);
    }

    /// <summary>
    /// One place's multipliers: Ask scales the markup G, Bid scales the buy factors, and Purse
    /// scales the purse figures. Read floors Ask at 0.1 and the other two at 0.
    /// </summary>
    public sealed class MerchantPlace
    {
        public string Id = "";
        public double Ask = 1;
        public double Bid = 1;
        public double Purse = 1;
    }

    /// <summary>
    /// Loaded lazily. Every public lookup calls Load, which reads the book once and keeps it until
    /// Forget, Use or a reset.
    /// </summary>
    public static class MerchantBook
    {
        // merchants.json ships in Resources/RP/.
        public const string File = "merchants.json";

        // What a merchant sells from the world rather than from a list: "thing/<id>" names a
        // prefab.
        public const string ThingPrefix = "thing/";

        /// <summary>
        /// Null until loaded. After a failed read it is left empty but not null, so Load does not
        /// retry until Forget.
        /// </summary>
        static Dictionary<string, MerchantKind> _kinds;

        // What a thing stands for, when the host has a better answer than the base price.
        public static Func<string, ItemTag, int> RefSource;

        // The world clock in minutes, which rules how fresh a shop's food is.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() => Clock = () => World.WorldClock.Instance != null ? World.WorldClock.Instance.TotalMinutes : 0;
        /// <summary>
        /// Null means there is no clock, and all food then counts as fresh. A world without a clock
        /// instance reads as minute 0.
        /// </summary>
        public static Func<double> Clock;

        /// <summary>
        /// The share of full price that food of this age fetches. Anything not food, or any food
        /// while Clock is null, counts as 1.
        /// </summary>
        public static float FreshShare(string id, ItemTag tag) =>
            Clock != null && tag.IsFood ? RP.Camp.Freshness.PriceShare(RP.Camp.Freshness.Of(id, tag, Clock())) : 1f;

        /// <summary>
        /// Drops the book and the REF cache so the next lookup reads them again.
        /// </summary>
        public static void Forget() { _kinds = null; Refs.Clear(); }

        /// <summary>
        /// Runs before any scene loads, so statics from an earlier play session do not carry over.
        /// Boot sets Clock again afterwards.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _kinds = null; Places.Clear(); AtPlace.Clear(); RefSource = null; Refs.Clear(); }

        /// <summary>
        /// Ordinal and case-sensitive.
        /// </summary>
        public static bool IsThing(string id) => id != null && id.StartsWith(ThingPrefix, StringComparison.Ordinal);

        public static MerchantKind Kind(string id)
        {
            Load();
            return id != null && _kinds.TryGetValue(id, out var k) ? k : null;
        }

        // The merchant whose trade this building carries, or null when no merchant carries it.
        public static MerchantKind ForTrade(Trade trade)
        {
            Load();
            // Matched by the trade's name. When several merchants carry one trade, whichever the
            // dictionary yields first is returned.
            var name = trade.ToString();
            foreach (var k in _kinds.Values)
                if (k.Trade == name) return k;
            return null;
        }

        static void Load()
        {
            if (_kinds != null) return;
            _kinds = new Dictionary<string, MerchantKind>(StringComparer.Ordinal);
            // Stays null when the economy data cannot be read. Parse then falls back to built-in
            // terms, and the refuse share keeps its current value.
            TraderDefs traders = null;
            try
            {
                var data = RpItemRegistry.Data;
                traders = data.Traders;
                _refuseShare = data.Economy.RefuseBelowShare;
                SoldLately.Shared.HalfAt = data.Economy.RepeatHalfAt;
                SoldLately.Shared.HalfLifeHours = data.Economy.RepeatHalfLifeHours;
                SoldLately.Shared.Floor = data.Economy.RepeatFloor;
            }
            catch (Exception e) { Debug.LogWarning("[merchants] no RP economy data: " + e.Message); }
            var text = RpResources.ReadText(File);
            // A missing or unreadable file leaves the book empty, with a warning, rather than
            // throwing.
            if (string.IsNullOrEmpty(text)) { Debug.LogWarning("[merchants] Resources/RP/" + File + " is missing"); return; }
            Newtonsoft.Json.Linq.JObject root;
            try { root = Newtonsoft.Json.Linq.JObject.Parse(text); }
            catch (Exception e) { Debug.LogWarning("[merchants] " + File + ": " + e.Message); return; }
            Read(root, traders);
        }

        // Tests read the same document merchants.json does, from their own copy.
        public static void Use(string merchantsJson, TraderDefs traders, double refuseShare = 0.15)
        {
            // Replaces the book without reading Resources. Clock is cleared, so food never ages in
            // these prices, and RefSource is left as it is.
            _kinds = new Dictionary<string, MerchantKind>(StringComparer.Ordinal);
            _refuseShare = refuseShare;
            Refs.Clear();
            Clock = null;
            Read(Newtonsoft.Json.Linq.JObject.Parse(merchantsJson), traders);
        }

        static void Read(Newtonsoft.Json.Linq.JObject root, TraderDefs traders)
        {
            // The place tables are rebuilt from scratch on every read.
            AtPlace.Clear();
            Places.Clear();
            foreach (var m in Js.Arr(root, "merchants"))
            {
                var k = Parse(m, traders);
                // A row without an id is dropped. A later row under one id replaces an earlier
                // one.
                if (k.Id.Length > 0) _kinds[k.Id] = k;
            }
            foreach (var kv in Js.Obj(root, "places"))
            {
                if (kv.Value is not Newtonsoft.Json.Linq.JObject p) continue;
                // Keys are folded, so Place finds a place by any spelling that folds alike. Ask is
                // floored at 0.1 so the markup never vanishes.
                var place = new MerchantPlace
                    { Id = Fold(kv.Key), Ask = Math.Max(0.1, Js.Dbl(p, "ask", 1)), Bid = Math.Max(0, Js.Dbl(p, "bid", 1)), Purse = Math.Max(0, Js.Dbl(p, "purse", 1)) };
                // A name that folds to nothing is not stored.
                if (place.Id.Length > 0) Places[place.Id] = place;
            }
            StolenGoods.Configure(root["stolen"]);
        }

        // The place's identity: case-folded, accents, apostrophes, dashes and spaces struck out - so "D'Hara" and "DHara" and
        // "d hara" are one place.
        public static string Fold(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new System.Text.StringBuilder(name.Length);
            // FormD splits an accented letter into its base letter and a combining mark. The mark
            // is not ASCII, so it is dropped along with every other non-ASCII character, and a
            // letter with no ASCII base vanishes.
            var d = name.Normalize(System.Text.NormalizationForm.FormD);
            foreach (var c in d)
                if (c < 128 && char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        public static MerchantPlace Place(string name)
        {
            Load();
            // Tries the exact key first, then the folded name. Returns null for an empty or
            // unknown name.
            return string.IsNullOrEmpty(name) || !Places.TryGetValue(name, out var p) && !Places.TryGetValue(Fold(name), out p) ? null : p;
        }

        static readonly Dictionary<string, MerchantPlace> Places = new Dictionary<string, MerchantPlace>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by (kind id, folded place id), and cleared only when the book is read again.
        /// </summary>
        static readonly Dictionary<(string, string), MerchantKind> AtPlace = new Dictionary<(string, string), MerchantKind>();
        public static IEnumerable<MerchantPlace> AllPlaces { get { Load(); return Places.Values; } }

        // Every merchant type, one shop each, at its typical place.
        public static IEnumerable<MerchantKind> AllKinds { get { Load(); return _kinds.Values; } }

        // A placed store's own key, "Place/type", is where it stands: the place when its name matches a place in
        // the book, nothing when it does not.
        public static string PlaceOfKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Anything up to the first colon is a prefix, and the name runs from there to the next
            // slash. Example: "a:Old Mill/baker" gives "oldmill" when Old Mill is in the book. No
            // slash, or an empty name, gives null.
            var colon = key.IndexOf(':');
            var lead = colon >= 0 ? colon + 1 : 0;
            var slash = key.IndexOf('/', lead);
            var name = slash > lead ? key.Substring(lead, slash - lead) : null;
            return name != null && Place(name) != null ? Fold(name) : null;
        }

        // The shopkeeper's terms at one place, cached per (shop, place).
        public static MerchantKind KindAt(string id, string place)
        {
            var k = Kind(id);
            var p = k != null ? Place(place) : null;
            // An unknown kind gives null. An unknown or empty place gives the kind's unscaled
            // terms.
            if (p == null) return k;
            var key = (k.Id, p.Id);
            // Built once per pair, so every caller gets the same scaled kind.
            return AtPlace.TryGetValue(key, out var at) ? at : AtPlace[key] = k.At(p);
        }

        // One row of merchants.json -> a kind. Each unset number falls back to this merchant's own trader and
        // then to a built-in.
        static MerchantKind Parse(Newtonsoft.Json.Linq.JToken m, TraderDefs traders)
        {
            // No traders, or an unknown trader name, leaves archetype null, and the built-ins
            // apply.
            var archetype = traders?.Get(Js.Str(m, "trader", null));
            var k = new MerchantKind
            {
                Id = Js.Str(m, "id", ""),
                En = Js.Str(m, "en", ""),
                Sk = Js.Str(m, "sk", ""),
                Trade = Js.Str(m, "trade", ""),
                Purse = Js.Int(m, "purse", 0),
                Refill = Js.Int(m, "refill", 0),
            };
            k.F = Js.Dbl(m, "f", archetype?.F ?? 0.5);
            k.G = Js.Dbl(m, "g", archetype?.G ?? 1.25);
            // Without a trader PurseMax, this is four times the purse and at least 4: purse 50
            // gives 200, and purse 0 gives 4.
            k.PurseMax = Js.Int(m, "purseMax", archetype is { PurseMax: > 0 } ? archetype.PurseMax : Math.Max(k.Purse, 1) * 4);
            // Clamped to 0..1.
            k.Fence = Math.Max(0, Math.Min(1, Js.Dbl(m, "fence", 0)));
            foreach (var s in Js.Arr(m, "sells"))
            {
                var thing = Js.Bool(s, "thing", false);
                var name = Js.Str(s, "id", "");
                if (name.Length == 0) continue;
                // Stock is at least 1. perDay defaults to half the stock, at least 1: stock 5
                // gives 2, and stock 1 gives 1. A ref or price of 0 means unset.
                var stock = Math.Max(1, Js.Int(s, "stock", 1));
                k.Add(new MerchantWare
                {
                    Id = thing ? ThingPrefix + name : name,
                    Thing = thing,
                    Stock = stock,
                    PerDay = Math.Max(1, Js.Int(s, "perDay", Math.Max(1, stock / 2))),
                    Ref = Js.Int(s, "ref", 0),
                    Price = Js.Int(s, "price", 0),
                });
            }
            // The trader's lines, then the merchant's own - later rows replace earlier, so a line the merchant sets
            // retires the trader's line under that key. Per-type rows are never trader lines.
            if (archetype != null)
                foreach (var kv in archetype.Buys)
                    if (!kv.Value.PerType && kv.Value.D > 0)
                        k.Buys[kv.Key] = (kv.Value.D, kv.Value.C, kv.Value.F);
            // Missing D and C read as 0. A missing f stays null and falls back to the merchant's
            // F.
            foreach (var kv in Js.Obj(m, "buys"))
                k.Buys[kv.Key] = (Js.Dbl(kv.Value, "D", 0), Js.Dbl(kv.Value, "C", 0), Js.DblOrNull(kv.Value, "f"));
            return k;
        }

        // What the shop counts an item worth: the ware's own REF, the host's answer, the quality-stamped variant's
        // price, the catalog's base price, or the key-item list's price. 0 = nothing one can put a price on.
        static readonly Dictionary<string, int> Refs = new Dictionary<string, int>(StringComparer.Ordinal);

        public static int Ref(MerchantKind k, string id, ItemTag tag = default)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            var w = k?.Ware(id);
            // A ware's own REF belongs to one shop, so it is checked before the shared cache.
            if (w != null && w.Ref > 0) return w.Ref;
            // The host's answer wins.
            if (RefSource != null) return Math.Max(0, RefSource(id, tag));
            var thing = IsThing(id);
            var kind = thing ? id.Substring(ThingPrefix.Length) : id;
            // A quality-stamped item is one variant's price.
            if (tag.HasQuality)
            {
                // Not cached, since the cache is keyed by id alone. A registry failure prices the
                // item at 0.
                try { return Math.Max(0, RpItemRegistry.Defs.PriceAt(kind, tag)); }
                catch (Exception) { return 0; }
            }
            // Keyed by id only, and it holds zeros too, so an unpriceable item is not looked up
            // again until Forget or Use.
            if (Refs.TryGetValue(id, out var cached)) return cached;
            var p = -1;
            // A registry failure leaves -1, which falls through to the key items.
            try { p = RpItemRegistry.Defs.RefPrice(kind); } catch (Exception) { }
            if (p <= 0 && !thing)
            {	// the game's own key-item list
                var keyItem = KeyItems.Item(id, ItemTag.None);
                p = keyItem != null ? Mathf.Max(0, keyItem.Price) : 0;
            }
            p = Math.Max(0, p);	// a negatively-priced item is nothing to the shops
            Refs[id] = p;
            return p;
        }

        // The price a shop charges for ONE of an item as stamped.
        public static int Ask(MerchantKind k, string id, ItemTag tag, int held)
        {
            var w = k.Ware(id);
            // A ware's fixed price beats the computed one.
            var price = w != null && w.Price > 0 ? w.Price : AskFor(k, id, Ref(k, id, tag), held);
            // Food that is no longer fresh costs its share of the price; spoiled food costs nothing.
            float share = FreshShare(id, tag);
            if (share >= 1f || price <= 0) return price;
            // Rounded up, with 1e-9 so float noise on an exact product does not add a coin. The
            // price stays at least 1 while any share is left. Example: price 10 at share 0.33
            // gives 4.
            return share <= 0f ? 0 : Math.Max(1, (int)Math.Ceiling(price * share - 1e-9));
        }

        // The price a priced REF stands for at this shop - REF times the ask, over the ware's stock (or the
        // shop's demand) and how many it already holds.
        public static int AskFor(MerchantKind k, string id, int r, int held)
        {
            if (r <= 0) return 0;	// nothing one can put a price on
            var w = k.Ware(id);
            // A listed ware prices off its stock, and anything else off the shop's demand.
            var stock = w != null ? w.Stock : k.Demand(id);
            return Math.Max(1, PriceRules.SellPrice(r, k.G, stock, held));
        }


        // Whether this shop will take a stack at all: things, kept items, key items, coins and seals are never
        // bought, nor is anything the shop has no demand for or cannot price.
        public static StoreDeny Refusal(MerchantKind k, ItemStack s, IStoreCatalog catalog)
        {
            // Things are refused before the catalog is asked. Kept is told apart from other
            // refusals.
            if (IsThing(s.Id)) return StoreDeny.Unwanted;
            var info = catalog.Info(s.Id, s.Tag);
            if (info.Kept) return StoreDeny.Kept;
            if (info.IsKey || s.Tag.IsKey || Modes.Rp.CoinBook.WorthOf(s.Id) > 0 || (s.Tag.HasMaker && RP.Jobs.JobRules.IsSeal(s.Tag.Maker))) return StoreDeny.Unwanted;
            // Both demand and a REF are needed, so an item the shop cannot price is refused even
            // when the shop wants it.
            return k.Demand(s.Id) > 0 && Ref(k, s.Id, s.Tag) > 0 ? StoreDeny.None : StoreDeny.Unwanted;
        }

        // What one unit is worth to this shop now, or 0 once it has stopped buying it; glutted says which. The share
        // is the judgment on the goods themselves (Judge), and multiplies in.
        public static double Worth(MerchantKind k, ItemStack s, int held, double share, out bool glutted)
            => WorthFor(k, s.Id, Ref(k, s.Id, s.Tag), held, share, out glutted);

        // The same reading from a caller's REF.
        public static double WorthFor(MerchantKind k, string id, int r, int held, double share, out bool glutted)
        {
            var stock = k.Demand(id);
            var factor = k.FactorFor(id);
            // When PriceRules.Refuses says so at this refuse share, the worth is 0.
            glutted = PriceRules.Refuses(r, factor, stock, held, _refuseShare);
            return glutted ? 0 : PriceRules.BuyValue(r, factor, stock, held) * share;
        }

        // Set from the economy data at load, or by a caller that builds its book with Use.
        static double _refuseShare = 0.15;

        // The judgment on one stack at a shop: spoiled food is refused, the goods are judged (stolen, suspected),
        // freshness scales the share, and goods sold lately move at a lesser rate.
        public static StoreDeny Judge(MerchantKind k, ItemStack s, in TradeEyes eyes, out double share, out TradeNote note)
        {
            float fresh = FreshShare(s.Id, s.Tag);
            // Spoiled food is refused before the goods are judged, and carries no note.
            if (fresh <= 0f) { share = 0; note = TradeNote.None; return StoreDeny.Unwanted; }
            var deny = JudgeGoods(k, s, in eyes, out share, out note);
            share *= fresh;
            // The repeat-sale factor applies only to goods that are not refused.
            var again = deny == StoreDeny.None && eyes.Again != null ? eyes.Again(s.Id) : 1;
            // Factors from 0.995 up count as no cut, so a near-miss adds no Again note.
            if (again < 0.995) { share *= again; note |= TradeNote.Again; }
            return deny;
        }

        static StoreDeny JudgeGoods(MerchantKind k, ItemStack s, in TradeEyes eyes, out double share, out TradeNote note)
        {
            share = 1;
            note = TradeNote.None;
            // Suspicion above 0.02 cuts the share and notes Suspected.
            var pressing = eyes.Thief > 0.02f;
            if (Storage.StorageLaw.Hot(s.Tag, eyes.Today))
            {
                var origin = s.Tag.StolenFrom;
                // StolenFrom 0 means no known owner. Goods stolen from this keeper or its house
                // are recognised whatever the fence.
                if (origin != 0 && (origin == eyes.Self || origin == eyes.House))
                { note = TradeNote.His; return StoreDeny.Recognised; }
                // Goods stolen in this village are recognised only when StolenGoods knows them.
                if (s.Tag.StolenPlace != 0 && s.Tag.StolenPlace == eyes.Village && StolenGoods.Known(s.Id, s.Tag))
                { note = TradeNote.Here; return StoreDeny.Recognised; }
                if (k.Fence <= 0) return StoreDeny.NoFence;
                // From a suspicion of 0.15 up, no fence deals.
                if (eyes.Thief >= 0.15f) return StoreDeny.Thief;
                // Example: fence 0.6 and suspicion 0.1 give 0.6 × 0.7 = 0.42. Below 0.15 the cut
                // factor stays above 0.55.
                share = k.Fence * (1 - 3f * eyes.Thief);
                note = TradeNote.Fenced | (pressing ? TradeNote.Suspected : TradeNote.None);
                return StoreDeny.None;
            }
            if (pressing)
            {	// clean goods off a suspected thief
                // Example: suspicion 0.3 gives 0.7, and the share never drops below half.
                share = Math.Max(0.5, 1 - eyes.Thief);
                note = TradeNote.Suspected;
            }
            return StoreDeny.None;
        }

        // What the keeper already holds of an item.
        public static int Held(Storage.IStoreSide stock, string id)
        {
            var n = 0;
            for (var j = 0; j < stock.Count; j++)
            {
                var st = stock[j];
                // Sums every stack of the id whatever its tag, skipping empty stacks.
                if (st.Count > 0 && st.Id == id) n += st.Count;
            }
            return n;
        }

        public static TradeQuote QuoteBuy(MerchantKind k, Storage.IStoreSide stock, ItemStack s, int want, int coin)
        {
            // A null kind, an empty stack or nothing wanted gives an Invalid quote.
            if (k == null || s.Count <= 0 || want <= 0) return TradeQuote.Not(StoreDeny.Invalid);
            want = Math.Min(want, s.Count);
            var held = Held(stock, s.Id);
            var q = new TradeQuote();
            while (q.Go < want)
            {
                // Each unit is priced against what the shop still holds after the units before it
                // have left.
                var next = Ask(k, s.Id, s.Tag, held - q.Go);
                if (next <= 0) { q.Why = StoreDeny.Unwanted; break; }
                // Stops at the first unit the coin cannot cover. Go and Total then cover the units
                // bought so far, and Why says what stopped the run.
                if (q.Total + next > coin) { q.Why = StoreDeny.Poor; break; }
                q.Total += next;
                q.Go++;
            }
            return q;
        }

        public static TradeQuote QuoteSell(MerchantKind k, Storage.IStoreSide stock, ItemStack s, int want, int purse, IStoreCatalog catalog, in TradeEyes eyes)
        {
            if (k == null || s.Count <= 0 || want <= 0) return TradeQuote.Not(StoreDeny.Invalid);
            var deny = Refusal(k, s, catalog);
            // This first Judge only decides whether to deal; the share is read on a second call.
            if (deny == StoreDeny.None) deny = Judge(k, s, in eyes, out _, out _);
            if (deny != StoreDeny.None) return TradeQuote.Not(deny);
            Judge(k, s, in eyes, out var share, out _);
            want = Math.Min(want, s.Count);
            var held = Held(stock, s.Id);
            var value = 0.0;
            var q = new TradeQuote();
            while (q.Go < want)
            {
                // Each unit is valued as if the ones before it were already held.
                var next = Worth(k, s, held + q.Go, share, out var glutted);
                if (glutted) { q.Why = StoreDeny.Glutted; break; }
                // The purse is checked against the floored running total, so fractions add up
                // across units: three units at 0.4 come to 1 coin.
                if ((int)Math.Floor(value + next + 1e-9) > purse) { q.Why = StoreDeny.Broke; break; }
                value += next;
                q.Go++;
            }
            q.Total = (int)Math.Floor(value + 1e-9);
            // The units would change hands for no coin at all.
            if (q.Go > 0 && q.Total <= 0) return TradeQuote.Not(StoreDeny.Trifle);
            return q;
        }

        // How a keeper prices a row of the trading panel: the shop's ask for what it sells, what it pays for what
        // it buys - with the same refusals QuoteBuy and QuoteSell quote with. A wanted item worth less than a coin
        // is priced as one coin for a lot.
        public static TradePrice PriceOf(MerchantKind k, Storage.IStoreSide stock, StoreSide side, ItemStack s, IStoreCatalog catalog, in TradeEyes eyes)
        {
            if (k == null || s.Count <= 0) return TradePrice.Not(StoreDeny.Invalid);
            var held = Held(stock, s.Id);
            var fresh = FreshShare(s.Id, s.Tag);
            // The box side is what the shop sells, priced by its ask.
            if (side == StoreSide.Box)
            {
                var ask = Ask(k, s.Id, s.Tag, held);
                if (ask <= 0) return TradePrice.Not(StoreDeny.Unwanted);
                if (fresh >= 1f) return new TradePrice { Deals = true, Each = ask, Lot = 1 };
                // Usual is the ask for the same goods with the food stamp removed, shown beside
                // the aged price.
                return new TradePrice { Deals = true, Each = ask, Lot = 1, Note = TradeNote.Ageing, Usual = Ask(k, s.Id, s.Tag.WithoutFood(), held) };
            }
            var deny = Refusal(k, s, catalog);
            var share = 1.0;
            var note = TradeNote.None;
            if (deny == StoreDeny.None) deny = Judge(k, s, in eyes, out share, out note);
            if (deny != StoreDeny.None)
            {
                var refused = TradePrice.Not(deny);
                // Spoiled is noted only when freshness caused the refusal. Refusal is asked again
                // to tell that apart from the shop not wanting the item.
                refused.Note = note | (fresh <= 0f && deny == StoreDeny.Unwanted && Refusal(k, s, catalog) == StoreDeny.None ? TradeNote.Spoiled : TradeNote.None);
                return refused;
            }
            var each = Worth(k, s, held, share, out var glutted);
            if (glutted) return TradePrice.Not(StoreDeny.Glutted);
            var r = Ref(k, s.Id, s.Tag);
            // The worth with nothing held and no judgment cut, which is the reference the notes
            // compare against.
            var usualWorth = WorthFor(k, s.Id, r, 0, 1, out _);
            // Glut: the shop's holding alone takes the worth below three-quarters of the usual.
            if (held > 0 && Worth(k, s, held, 1, out _) < 0.75 * usualWorth) note |= TradeNote.Glut;
            if (fresh < 1f) note |= TradeNote.Ageing;
            // Usual is shown only when a note explains why the price differs.
            var usual = note != TradeNote.None ? Math.Max(1, (int)Math.Floor(usualWorth + 1e-9)) : 0;
            if (each >= 1) return new TradePrice { Deals = true, Each = (int)Math.Floor(each + 1e-9), Lot = 1, Note = note, Usual = usual };
            // Under one coin each, the lot size comes from PriceRules.LotSize on that worth.
            return new TradePrice { Deals = true, Each = 1, Lot = PriceRules.LotSize(each), Note = note, Usual = usual };
        }
    }

    // What a shop sees of the world while it judges goods: the day, the place, who is asking and how suspect they are.
    public struct TradeEyes
    {
        public int Today;
        public uint Village;
        public uint Self;
        public uint House;
        public float Thief;
        public int Hour;
        public Func<string, double> Again;
        public int Lately;

        /// <summary>
        /// Again is a delegate and is left out of the comparison. Suspicion counts as the same
        /// within 0.005.
        /// </summary>
        public bool Same(in TradeEyes o) =>
            Today == o.Today && Hour == o.Hour && Village == o.Village && Self == o.Self && House == o.House
            && Math.Abs(Thief - o.Thief) < 0.005f && Lately == o.Lately;
    }

    /// <summary>
    /// Go is how many units change hands and Total their coin. Not carries only a refusal.
    /// </summary>
    public struct TradeQuote { public int Go, Total; public StoreDeny Why; public static TradeQuote Not(StoreDeny why) { return new TradeQuote { Why = why }; } }
}

/*
 * Loads the game's JSON data files through a caller-supplied reader into RpDataSet and builds
 * services from it. Any file that cannot be read or parsed is logged in LoadErrors and replaced by
 * an empty default. NewCraftService and NewMarket wire that data into new services. RpWorldState
 * owns one shared set of skills, documents, kits, market and crafting, with a shared document
 * store. Its Tick advances the market by real time, then by whole game minutes, then runs dawn
 * once per game day, and last ticks crafting. Snapshot and Restore save the world as one JSON
 * object, leaving crafting out when it is saved in its own section.
 */
using System; using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Items; using RP.Crafting; using RP.Skills; using RP.Economy; using RP.Weapons;

namespace RP.Data
{
    /// The game's data files, loaded once and shared. Each file is
    /// optional: a missing or unreadable file adds a load error and its
    /// part falls back to empty defaults.
    public sealed class RpDataSet
    {
        public ItemDefs Items;
        public RecipeBook Recipes;
        public StationDefs Stations;
        public EconomyConfig Economy;
        public TraderDefs Traders;
        public RoleKits Kits;
        public SkillRules Skills;
        public SourceDefs Sources;
        public PartsBook Weapons;
        public MineBudget Mine;
        public JObject MineJson;
        /// <summary>
        /// Filled in file order; a reader exception, an empty text and a parse error each add one
        /// entry.
        /// </summary>
        public readonly List<string> LoadErrors = new List<string>();

        /// Every file Load reads, in order.
        public static readonly string[] Files =
        { "items.json", "recipes.json", "stations.json", "mine.json", "economy.json",
          "traders.json", "kits.json", "skills.json",
          "sources.json", "parts.json", "WeaponParts/weaponparts.json" };

        /// `read(name)` returns the file's text, or null/empty when absent.
        public static RpDataSet Load(System.Func<string, string> read)
        {
            RpDataSet d = new RpDataSet();

            // Returns null for every failure so each section below can choose its own empty
            // default.
            JObject Get(string name)
            {
                string s;
                try { s = read(name); } catch (Exception e) { d.LoadErrors.Add(name + ": " + e.Message); return null; }
                if (string.IsNullOrEmpty(s)) { d.LoadErrors.Add(name + ": missing"); return null; }
                try { return JObject.Parse(s); }
                catch (Exception e) { d.LoadErrors.Add(name + ": " + e.Message); return null; }
            }

            // Every file is read once, up front, even when a later section ignores it.
            JObject items = Get("items.json"), recipes = Get("recipes.json"),
                    stations = Get("stations.json"), mine = Get("mine.json"),
                    econ = Get("economy.json"), traders = Get("traders.json"),
                    kits = Get("kits.json"), skills = Get("skills.json"),
                    sources = Get("sources.json"), parts = Get("parts.json"),
                    weapons = Get("WeaponParts/weaponparts.json");

            d.Items = items != null ? ItemDefs.Parse(items) : ItemDefs.Parse(new JObject());
            d.Recipes = recipes != null ? RecipeBook.Parse(recipes) : RecipeBook.Parse(new JObject());
            d.Stations = stations != null ? StationDefs.Parse(stations) : StationDefs.Parse(new JObject());
            d.Economy = econ != null ? EconomyConfig.Parse(econ) : new EconomyConfig();
            d.Traders = traders != null ? TraderDefs.Parse(traders) : new TraderDefs();
            d.Kits = kits != null ? RoleKits.Parse(kits) : RoleKits.Parse(new JObject());
            d.Skills = skills != null ? SkillRules.Parse(skills) : SkillRules.Default();
            d.Sources = sources != null ? SourceDefs.Parse(sources) : new SourceDefs();
            // Given both the weapon and parts objects, either of which may be null; its problems
            // are reported only when both files loaded.
            d.Weapons = PartsBook.Parse(weapons, parts);
            if (weapons != null && parts != null) foreach (string p in d.Weapons.Problems) d.LoadErrors.Add("weapons: " + p);
            d.MineJson = mine ?? new JObject();
            d.Mine = MineBudget.Parse(d.MineJson);
            // Price overrides from economy.json are applied to the items last, after both have
            // been parsed.
            d.Items.SetOverrides(d.Economy.RefOverrides);
            return d;
        }

        /// Drop recipes that cannot be made in this build. Returns the
        /// ids that were removed.
        public List<string> Prune(System.Func<string, bool> exists) { return Recipes.Prune(exists, Stations.Has); }

        /// Gear that is not an item is checked as a thing; everything
        /// else as an item.
        public List<string> PruneAgainst(System.Func<string, bool> isItem, System.Func<string, bool> isThing)
        { return Prune(id => Items.IsGear(id) && !Items.IsItem(id) ? isThing(id) : isItem(id)); }

        /// One craft service with the build's rules wired in.
        public CraftService NewCraftService(SkillBook skills, CraftSettings settings = null)
        {
            if (settings == null) settings = new CraftSettings();
            // A fee of 0 in the passed settings means "use the economy's fee"; a non-zero fee is
            // kept.
            if (settings.StationFee == 0) settings.StationFee = Economy.StationFee;
            if (Weapons != null && !Weapons.IsEmpty)
            {
                PartsBook parts = Weapons;
                // Hooks the caller already supplied are kept; the weapon rules are only added when
                // weapon data exists.
                if (settings.PartsFit == null) settings.PartsFit = (r, p) => WeaponRules.Fit(parts, r, p);
                if (settings.Assemble == null) settings.Assemble = (r, p) => WeaponRules.Assemble(parts, Items, p);
            }
            return new CraftService(Recipes, Items, Stations, skills, settings);
        }

        /// The shared market.
        public Market NewMarket() { return new Market(Economy, Traders, Items, Mine); }
    }

    /// The world's shared simulation state. Tick advances the market
    /// first and the crafting jobs second.
    public sealed class RpWorldState
    {
        public readonly SkillBook Skills = SkillBook.Process ?? new SkillBook();
        public readonly RP.Items.DocumentStore Documents = new RP.Items.DocumentStore();
        public readonly RpDataSet Data;
        public readonly CraftService Crafting;
        public readonly Market Market;
        public readonly RoleKits Kits;
        /// The wallet a player pays station fees from; when it returns
        /// null the craft goes ahead without a fee.
        public System.Func<ulong, IWallet> WalletOf;
        /// True when crafting belongs to its own save section and must
        /// be neither saved here nor restored from here.
        public bool CraftingInOwnSection;
        private double _gameMinuteCarry;
        public readonly List<EconomyEvent> PendingEconomyEvents = new List<EconomyEvent>();

        /// <summary>
        /// The order matters: the market must exist before the fee hook that uses it, and the
        /// crafting settings must be filled before the service is built from them.
        /// </summary>
        public RpWorldState(RpDataSet data, CraftSettings craft = null)
        {
            Data = data ?? throw new System.ArgumentNullException(nameof(data));
            Kits = data.Kits.NewLedger();
            Market = data.NewMarket(); Market.Documents = Documents;
            if (craft == null) craft = new CraftSettings();
            // Crafting and the market share one document store, so documents written at a bench
            // are the same ones the market sees.
            if (craft.Documents == null) craft.Documents = Documents;
            craft.StationFee = craft.StationFee > 0 ? craft.StationFee : data.Economy.StationFee;
            if (craft.ChargeFee == null)
                craft.ChargeFee = (actor, station, fee) => { IWallet w = WalletOf?.Invoke(actor); return w == null || Market.ChargeStationFee(actor, w, PendingEconomyEvents); };
            Crafting = data.NewCraftService(Skills, craft);
        }

        public List<CraftEvent> Tick(double now, double realSeconds, double gameMinutes, int onlinePlayers,
                                     int gameDay, int gameHour, int activeMinersYesterday)
        {
            Market.AdvanceRealTime(realSeconds, onlinePlayers);
            // Game minutes build up until at least one whole minute, then all of it is passed at
            // once. Example: 0.4 per tick reaches 1.2 on the third tick, and the market gets 1.2.
            _gameMinuteCarry += gameMinutes;
            if (_gameMinuteCarry >= 1)
            {
                Market.AdvanceGameTime(_gameMinuteCarry);
                _gameMinuteCarry = 0;
            }
            // Dawn fires on the first tick of a new game day at hour 6 or later, once per day.
            if (gameHour >= 6 && gameDay != _lastDawnDay)
            {
                _lastDawnDay = gameDay;
                PendingEconomyEvents.AddRange(Market.Dawn(activeMinersYesterday));
            }
            // Only crafting events are returned; economy events go to PendingEconomyEvents.
            return Crafting.Tick(now);
        }

        /// <summary>
        /// Starts at int.MinValue so the first tick at or after hour 6 always counts as a new dawn.
        /// </summary>
        private int _lastDawnDay = int.MinValue;

        public JObject Snapshot()
        {
            // Version marker 1; crafting is added only when it is not saved in its own section.
            JObject o = new JObject { ["v"] = 1, ["skills"] = Skills.Snapshot(), ["kits"] = Kits.Snapshot(), ["documents"] = Documents.Snapshot(), ["market"] = Market.Snapshot(),
                                      ["lastDawnDay"] = _lastDawnDay };
            if (!CraftingInOwnSection) o["crafting"] = Crafting.Snapshot();
            return o;
        }

        public void Restore(JObject o)
        {
            // Kits are restored before the null check, so a null object still reaches the kit
            // ledger.
            Kits.Restore(o?["kits"]);
            if (o == null) return;
            Skills.Restore(o["skills"] as JObject);
            if (o["documents"] is JObject doc) Documents.Restore(doc);
            // Crafting is left alone when it lives in its own section, so that section's restore
            // is not overwritten.
            if (!CraftingInOwnSection) Crafting.Restore(o["crafting"] as JObject);
            Market.Restore(o["market"] as JObject);
            // A missing value resets to int.MinValue, so the next tick at or after hour 6 runs
            // dawn again.
            _lastDawnDay = o["lastDawnDay"] != null ? (int)o["lastDawnDay"] : int.MinValue;
        }
    }
}

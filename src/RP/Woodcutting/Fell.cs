/*
 * Felling simulation: each accepted blow first deepens a notch on the side the actor stands, then
 * cuts through either on the notch side or from the back, and the tree falls once that cut reaches
 * 10000 points. Only trees that carry cuts, are falling, or are regrowing have a TreeRecord;
 * untouched standing trees come from the host's TreeInfo on each blow. Tick lands falls after
 * their tip time, hands out the seeded yield, and runs a periodic clock pass that heals old cuts
 * and regrows stumps. Every outcome is appended to Events in order for the host to read, and
 * Snapshot and Restore carry the records across saves.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Util;

namespace RP.Woodcutting
{

/// <summary>
/// Felling: blows cut a notch on one side, then finish through on the same
/// side (a slow fall) or from the back. The tree falls, lands, and its yield
/// is shared among those whose cuts brought it down. Cuts heal when left
/// alone, and stumps regrow on the game clock.
/// </summary>
public sealed class FellingSim
{
    /// <summary>
    /// When null is passed to the constructor, TreesConfig.Default() is used instead, so Config is
    /// never null after construction.
    /// </summary>
    public readonly TreesConfig Config;
    /// <summary>
    /// Seed is mixed with the spot's packed key and its felling count for every random choice: log
    /// count, loot ties, and the loose wrong-side fall. The same world therefore repeats the same
    /// outcomes.
    /// </summary>
    public readonly ulong Seed;
    /// <summary>
    /// This maps an XP action name to an amount. If it is left null, Xp events still go out, but
    /// with a Count of 0.
    /// </summary>
    public Func<string, int> XpFor;

    /// <summary>
    /// This is the gap between clock passes, measured on each clock separately: host seconds for
    /// `now` and game minutes for `gameMinutes`.
    /// </summary>
    public const double SlowPassSeconds = 1.0;
    public double GameNow { get; private set; }
    public readonly List<FellEvent> Events = new List<FellEvent>();

    /// <summary>Growth on/off.</summary>
    public bool Grows = true;

    /// <summary>
    /// Holds only trees that have something to remember. ClockPass drops standing trees once they
    /// have no cuts, and drops stumps once they have fully regrown.
    /// </summary>
    readonly Dictionary<TreeKey, TreeRecord> _trees = new Dictionary<TreeKey, TreeRecord>();
    /// <summary>
    /// Stores the host time of each actor's last accepted blow, which TooSoon uses for its cooldown
    /// check. Denied blows do not update it.
    /// </summary>
    readonly Dictionary<ulong, double> _lastBlow = new Dictionary<ulong, double>();
    /// <summary>
    /// Scratch copy of the dictionary keys, so ClockPass can remove entries from _trees while it
    /// iterates.
    /// </summary>
    readonly List<TreeKey> _keys = new List<TreeKey>();
    /// <summary>
    /// Trees waiting to land. Tick drops any key whose record is gone or is no longer Falling.
    /// </summary>
    readonly List<TreeKey> _falling = new List<TreeKey>();
    /// <summary>
    /// Both clocks start at negative infinity, so the first Tick after construction or Restore
    /// always runs a clock pass.
    /// </summary>
    double _slowNow = double.NegativeInfinity;
    double _slowGame = double.NegativeInfinity;

    public FellingSim(TreesConfig config, ulong seed = 1438UL)
    {
        Config = config ?? TreesConfig.Default();
        Seed   = seed;
    }

    /// <summary>Trees (and stumps) the world holds.</summary>
    public int Count => _trees.Count;

    /// <summary>Every tree the world holds.</summary>
    public IEnumerable<TreeRecord> Records => _trees.Values;

    /// <summary>
    /// Returns null when the spot has no record, which means it is an untouched standing tree.
    /// </summary>
    public TreeRecord Record(TreeKey key) => _trees.TryGetValue(key, out TreeRecord r) ? r : null;
    public TreeView View(TreeKey key) => _trees.TryGetValue(key, out TreeRecord r) ? r.View() : default;

    // ===== The blow =========================================================

    /// <summary>
    /// One blow. Positions are in world units.
    ///
    /// `woodcutting` is the player's level. `tool` is the item name, read
    /// against Config.ChopFactor.
    /// </summary>
    public FellDeny Chop(TreeInfo tree, ulong actor, float x, float y,
                         string tool, int woodcutting, double now)
    {
        // An existing record's Kind takes precedence over the host's, so a stump keeps the species
        // it was felled as.
        TreeRecord r = Record(tree.Key);
        TreesConfig.Species sp = Config.SpeciesOf(r != null ? r.Kind : tree.Kind);

        // Checks run in order, and every one runs before a record is created, so a refused blow
        // leaves no record and no cooldown. Protected trees and tools without a chop factor emit
        // Shook; every other refusal emits Denied.
        if (r != null && !r.Fellable) return Deny(tree.Key, actor, FellDeny.NotStanding);
        if (tree.Protected || sp.Protected)
            return Shake(tree.Key, actor, FellDeny.Protected);

        double tf = Config.ChopFactor(tool);
        if (tf <= 0) return Shake(tree.Key, actor, FellDeny.NoTool);
        if (!Near(x, y, tree.Key.FootX, tree.Key.FootY)) return Deny(tree.Key, actor, FellDeny.TooFar);
        if (TooSoon(actor, now)) return Deny(tree.Key, actor, FellDeny.TooSoon);

        // The record is created lazily on the first accepted blow, with FullTall taken from the
        // host's height.
        if (r == null) { r = new TreeRecord { Key = tree.Key, Kind = tree.Kind, FullTall = tree.Tall }; _trees[tree.Key] = r; }
        TreeView before = r.View();
        // LastBlowGame is on the game clock and drives cut healing, while _lastBlow is on the host
        // clock and drives the per-actor cooldown.
        _lastBlow[actor] = now;
        r.LastBlowGame = GameNow;
        // A blow struck exactly at the foot's x counts as Right.
        sbyte side   = Side.Of(x, tree.Key.FootX);
        float tall   = r.CurrentTall(Config);
        TreesConfig.Size size = Config.SizeFor(tall);
        // Notch points come from the size's Notch hits and through or back points from its Back
        // hits. Both are scaled by level and tool factor.
        int ptsNotch   = TreesConfig.Hits(size.Notch, woodcutting, tf);
        int ptsThrough = TreesConfig.Hits(size.Back,  woodcutting, tf);
        // Step turns a hit count into points per blow, rounded up so the cut finishes in that many
        // hits. For example, 3 hits gives (10000+2)/3 = 3334 points, and three blows reach 10000.
        // A hit count of 0 or less gives 10000, which completes the cut in one blow.
        int pNotch     = Step(ptsNotch);
        int pThrough   = Step(ptsThrough);
        r.Blows++;

        if (Config.IsAxe(tool))
        {
            Add(new FellEvent { Kind = FellEventKind.Wear, Key = r.Key, Actor = actor,
                                Item = tool, A = (int)System.Math.Round(Config.AxeWearPerHit * 100) });
        }

        // frac stays -1 unless this blow finished the notch or worked a through or back cut. It
        // gates the creak warning below.
        bool second = false, wrongSide = false;
        int frac = -1, stepPts = pThrough;
        // Before any notch is complete, either side can be notched. The first side to reach 10000
        // becomes NotchSide.
        if (r.NotchSide == Side.None)
        {
            if (side < 0)
            {
                int b = r.NotchLeft;
                // Progress is clamped to 10000, and Worked is credited only with the points
                // actually added, so an overshooting blow earns no extra share of the yield.
                r.NotchLeft = Math.Min(10000, r.NotchLeft + pNotch);
                r.Worked(actor, r.NotchLeft - b);
            }
            else
            {
                int b = r.NotchRight;
                r.NotchRight = Math.Min(10000, r.NotchRight + pNotch);
                r.Worked(actor, r.NotchRight - b);
            }
            Add(new FellEvent { Kind = FellEventKind.Cut, Key = r.Key, Actor = actor,
                                Side = side, A = Q(r.DepthOf(side)) });
            // Completing the notch sets frac to 0, so the creak check measures the whole through
            // cut that is still ahead.
            if ((side < 0 ? r.NotchLeft : r.NotchRight) >= 10000)
            {
                // Loose records whether the opposite side already had a cut that counts by
                // TreeRecord.RealCut. Only a loose tree can fall the wrong way when cut from the
                // back.
                r.Loose = TreeRecord.RealCut(r.DepthOf((sbyte)(-side)));
                r.NotchSide = side;
                Add(new FellEvent { Kind = FellEventKind.NotchDone, Key = r.Key, Actor = actor,
                                    Side = side, A = r.Loose ? 1 : 0 });
                frac = 0;
            }
        }
        else if (side == r.NotchSide)
        {
            // A blow on the notch side advances the through cut. Finishing it gives the slow fall
            // toward the notch.
            int b = r.Through;
            r.Through   = Math.Min(10000, r.Through + pThrough);
            r.Worked(actor, r.Through - b);
            Add(new FellEvent { Kind = FellEventKind.Cut, Key = r.Key, Actor = actor,
                                Side = side, A = Q(r.DepthOf(side)) });
            frac = r.Through; stepPts = pThrough;
            second = r.Through >= 10000;
        }
        else
        {
            // A blow from the far side advances the back cut. Finishing it drops the tree toward
            // the notch, or, when Loose, possibly toward the cutter.
            int b = r.Back;
            r.Back = Math.Min(10000, r.Back + pThrough);
            r.Worked(actor, r.Back - b);
            Add(new FellEvent { Kind = FellEventKind.Cut, Key = r.Key, Actor = actor,
                                Side = side, A = Q(r.DepthOf(side)) });
            frac = r.Back; stepPts = pThrough;
            wrongSide = r.Back >= 10000;
        }

        if (second || wrongSide)
        {
            sbyte dir = r.NotchSide;
            // The roll mixes in Blows as well as Fellings, so each finishing blow gets its own
            // seeded draw with probability LooseWrongSideShare.
            if (!second && r.Loose &&
                new RpRandom(RpRandom.Mix(RpRandom.Mix(Seed, (ulong)r.Key.Packed), (ulong)(r.Fellings * 4096 + r.Blows)))
                .Chance(Config.LooseWrongSideShare))
                dir = side;
            Fall(r, actor, dir, /*slow*/ second, now);
        }
        else if (frac >= 0 && !r.Creaking)
        {
            // The warning counts the blows this cut still takes.
            int left = (10000 - frac + stepPts - 1) / stepPts;
            // The count of blows left is ceil((10000 - frac) / stepPts). For example, with 2500
            // points per blow and frac at 5000, (5000 + 2499) / 2500 = 2 blows. Creaking is set so
            // the warning fires once per felling.
            if (left <= Config.WarnHitsLeft)
            {
                r.Creaking = true;
                Add(new FellEvent { Kind = FellEventKind.Creak, Key = r.Key, Actor = actor, Side = r.NotchSide, A = left });
            }
        }

        Changed(r, before);
        return FellDeny.None;
    }

    // ===== The fall ==========================================================

    void Fall(TreeRecord r, ulong actor, sbyte dir, bool slow, double now)
    {
        // The height is frozen at the moment of the fall, so the yield, fall damage and zone use
        // the height the tree had when it fell.
        r.FallTall   = r.CurrentTall(Config);
        // A tree that was already Felled, meaning it regrew, records its current Growth in FellAs.
        // A first-time tree records Stump.
        r.FellAs     = r.Stage == TreeStage.Felled ? r.Growth : Growth.Stump;
        r.Stage      = TreeStage.Falling;
        r.FallDir    = dir;
        r.Slow       = slow;
        r.FallAt     = now;
        r.Faller     = actor;
        r.Creaking   = false;
        r.Quiet      = false;
        // Tick finishes the fall by calling Land once the tip time has passed.
        _falling.Add(r.Key);

        double tip = slow ? Config.SlowTipSeconds : Config.TipSeconds;
        Add(new FellEvent { Kind = FellEventKind.Shout, Key = r.Key, Actor = actor, Item = Config.ShoutEn });
        Add(new FellEvent { Kind = FellEventKind.Fall, Key = r.Key, Actor = actor,
                            Side = dir, A = slow ? 1 : 0, X = (float)tip });

        TreesConfig.Size size = Config.SizeFor(r.FallTall);
        // Felling XP is chosen by the size at the frozen height and goes to the actor who struck
        // the finishing blow.
        Xp(r.Key, actor, size.Large ? Config.XpFellLarge : Config.XpFellSmall);
    }

    /// <summary>
    /// Called only from Tick. It turns the falling tree into a stump, reports the landing, and
    /// splits the yield among the workers.
    /// </summary>
    void Land(TreeRecord r)
    {
        TreesConfig.Size size = Config.SizeFor(r.FallTall);
        r.Stage         = TreeStage.Felled;
        r.Growth        = Growth.Stump;
        r.FelledAtGame  = GameNow;
        // A fall restored from a save lands quietly, without harm.
        bool quiet      = r.Quiet;
        r.Quiet         = false;
        
        // A quiet landing reports 0 damage and sets B to 1. Otherwise A carries the size's
        // FallDamage, and Zone gives the rectangle the trunk covers.
        Add(new FellEvent
        {
            Kind   = FellEventKind.Landed,
            Key    = r.Key,
            Actor  = r.Faller,
            Side   = r.FallDir,
            A      = quiet ? 0 : size.FallDamage,
            B      = quiet ? 1 : 0,
            Zone   = Zone(r),
        });

        // The yield is computed before ClearCuts and Fellings++, so it uses this felling's seed.
        List<KeyValuePair<string, int>> wood = Yield(r);
        var who             = new List<KeyValuePair<ulong, int>>(r.Work);
        // If nobody's work was recorded, the faller takes the whole yield with a weight of 1.
        if (who.Count == 0 && r.Faller != 0) who.Add(new KeyValuePair<ulong, int>(r.Faller, 1));
        // Salt 11 keeps the tie-break draw separate from the log-count draw, which uses salt 7
        // with the same spot and felling.
        ulong seed          = RpRandom.Mix(RpRandom.Mix(Seed, (ulong)r.Key.Packed), (ulong)(r.Fellings * 4096 + 11));
        string logs         = Config.SpeciesOf(r.Kind).Log;
        foreach (KeyValuePair<ulong, List<KeyValuePair<string, int>>> pile in Split(wood, who, seed))
        {
            int logCount = 0;
            foreach (KeyValuePair<string, int> g in pile.Value)
            {
                Add(new FellEvent { Kind = FellEventKind.Gain, Key = r.Key, Actor = pile.Key,
                                    Item = g.Key, Count = g.Value, X = r.Key.FootX, Y = r.Key.FootY - 0.35f });
                if (g.Key == logs) logCount += g.Value;
            }
            // Each log of the species' log item gained earns one XpLog event. Bark, brushwood and
            // extras earn none.
            for (int i = 0; i < logCount; i++) Xp(r.Key, pile.Key, Config.XpLog);
        }

        // Fellings is raised only after the split, so every seed of the next felling of this spot
        // differs from this one's.
        r.ClearCuts();
        r.Fellings++;
    }

    // ===== The yield ========================================================

    /// <summary>What a fall hands out: the species' logs, its bark when there
    /// are logs, branchwood, and the size's and species' extras.</summary>
    public List<KeyValuePair<string, int>> Yield(TreeRecord r)
    {
        // Give merges repeated items into one entry. It ignores empty names and counts of zero or
        // less, so missing config items simply drop out.
        var wood = new List<KeyValuePair<string, int>>();
        void Give(string item, int count)
        {
            if (string.IsNullOrEmpty(item) || count <= 0) return;
            for (int i = 0; i < wood.Count; i++)
                if (wood[i].Key == item) { wood[i] = new KeyValuePair<string, int>(item, wood[i].Value + count); return; }
            wood.Add(new KeyValuePair<string, int>(item, count));
        }

        // Standing trees have no FallTall yet, so the current height stands in. This lets Yield
        // preview the drop before a fall.
        TreesConfig.Size size = Config.SizeFor(r.FallTall > 0 ? r.FallTall : r.CurrentTall(Config));
        TreesConfig.Species sp = Config.SpeciesOf(r.Kind);
        if (sp.Only.Count > 0)
        {
            // A species with a fixed yield gives only that.
            foreach (KeyValuePair<string, int> o in sp.Only) Give(o.Key, o.Value);
            return wood;
        }
        // When LogsMax does not exceed LogsMin the count is fixed. Otherwise a draw seeded by spot
        // and felling picks it, and the upper bound passed is LogsMax + 1.
        int logs = size.LogsMin;
        if (size.LogsMax > size.LogsMin)
        {
            var rg = new RpRandom(RpRandom.Mix(RpRandom.Mix(Seed, (ulong)r.Key.Packed), (ulong)(r.Fellings * 4096 + 7)));
            logs = rg.Range(size.LogsMin, size.LogsMax + 1);
        }
        Give(sp.Log, logs);
        // Bark is given only when at least one log is.
        if (logs > 0) Give(sp.BarkItem, sp.BarkCount);
        Give(Config.BrushwoodItem,  size.Brushwood);
        foreach (KeyValuePair<string, int> e in size.Extra) Give(e.Key, e.Value);
        foreach (KeyValuePair<string, int> e in sp.Extra)   Give(e.Key, e.Value);
        return wood;
    }

    /// <summary>
    /// Largest-remainder split of each pile among the blows that counted.
    /// Equal contributions break by the seeded value of the id, never by the
    /// id itself, so the order the players are given in does not change the
    /// result.
    /// </summary>
    public static List<KeyValuePair<ulong, List<KeyValuePair<string, int>>>> Split(
        IReadOnlyList<KeyValuePair<string, int>> wood,
        IReadOnlyList<KeyValuePair<ulong, int>> work,
        ulong tieSeed)
    {
        // Entries with zero or negative weight are dropped. sum is a long so that many large
        // weights cannot overflow.
        var who = new List<KeyValuePair<ulong, int>>();
        long sum = 0;
        if (work != null) foreach (KeyValuePair<ulong, int> w in work) if (w.Value > 0) { who.Add(w); sum += w.Value; }
        // The sort puts the heaviest weights first. Equal weights are ordered by Mix(tieSeed, id),
        // so the caller's list order never affects who gets remainders.
        who.Sort((a, b) => a.Value != b.Value ? b.Value.CompareTo(a.Value)
                                              : RpRandom.Mix(tieSeed, a.Key).CompareTo(RpRandom.Mix(tieSeed, b.Key)));

        var take = new List<KeyValuePair<ulong, List<KeyValuePair<string, int>>>>();
        // An empty worker list or null wood gives an empty result, never an exception.
        if (who.Count == 0 || wood == null) return take;

        int n = who.Count;
        var mine = new int[n];
        var rest = new long[n];
        var by   = new int[n];
        var out_ = new List<KeyValuePair<string, int>>[n];
        foreach (KeyValuePair<string, int> g in wood)
        {
            if (g.Value <= 0) continue;
            int given = 0;
            for (int j = 0; j < n; j++)
            {
                // Each worker first gets floor(count × weight / sum). For example, 5 logs split
                // 2:1 gives 3 and 1, with remainders 1 and 2 out of 3.
                long w = (long)g.Value * who[j].Value;
                mine[j] = (int)(w / sum);
                rest[j] = w % sum;
                given  += mine[j];
                by[j]   = j;
            }
            // Workers with the largest remainders get the leftover units first. Equal remainders
            // go to the earlier worker in the sorted order.
            Array.Sort(by, (a, b) => rest[a] != rest[b] ? rest[b].CompareTo(rest[a]) : a.CompareTo(b));
            int p = 0;
            // The floors fall short by fewer than n, so this hands out at most one extra unit per
            // worker. In the example, the worker with remainder 2 gets the fifth log, ending at 3
            // and 2.
            while (given < g.Value) { mine[by[p]]++; given++; p = (p + 1) % n; }
            for (int j = 0; j < n; j++)
                if (mine[j] > 0) (out_[j] ??= new List<KeyValuePair<string, int>>()).Add(new KeyValuePair<string, int>(g.Key, mine[j]));
        }
        // Only workers who received at least one item appear. They keep the weight-sorted order.
        for (int j = 0; j < n; j++) if (out_[j] != null) take.Add(new KeyValuePair<ulong, List<KeyValuePair<string, int>>>(who[j].Key, out_[j]));
        return take;
    }

    /// <summary>
    /// A standing tree, or one with no fall direction, is aimed along its notch at its current
    /// height. A fallen tree uses its actual direction and frozen height.
    /// </summary>
    public FellZone Zone(TreeRecord r) =>
        FellZone.For(r.Key.FootX, r.Key.FootY,
                     r.Stage == TreeStage.Standing || r.FallDir == Side.None ? r.NotchSide : r.FallDir,
                     r.Stage == TreeStage.Standing ? r.CurrentTall(Config) : r.FallTall,
                     (float)Config.FallZoneWidth);

    // ===== Time ==============================================================

    /// <summary>
    /// Advance the world to host now: falls finish, and once each
    /// SlowPassSeconds of either clock cuts heal and stumps regrow. A jump
    /// back in either clock re-reads at once.
    /// </summary>
    public void Tick(double now, double gameMinutes)
    {
        // GameNow is updated first, so blows between ticks stamp LastBlowGame and FelledAtGame
        // with this game time.
        GameNow = gameMinutes;

        // Removing an entry steps the index back, so the entry that slides into its slot is not
        // skipped.
        for (int i = 0; i < _falling.Count; i++)
        {
            TreeKey k = _falling[i];
            if (!_trees.TryGetValue(k, out TreeRecord r) || r.Stage != TreeStage.Falling)
            {
                _falling.RemoveAt(i--);
                continue;
            }
            double tip = r.Slow ? Config.SlowTipSeconds : Config.TipSeconds;
            // A restored fall is Quiet and lands on the first Tick, whatever its FallAt was.
            if (r.Quiet || now >= r.FallAt + tip)
            {
                TreeView before = r.View();
                _falling.RemoveAt(i--);
                Land(r);
                Changed(r, before);
            }
        }

        // A pass runs when either clock has advanced by at least 1.0 since the last pass, or has
        // gone backward, so a clock reset re-reads growth and healing at once.
        if (now >= _slowNow + SlowPassSeconds || now < _slowNow
            || gameMinutes >= _slowGame + SlowPassSeconds || gameMinutes < _slowGame)
        {
            _slowNow = now;
            _slowGame = gameMinutes;
            ClockPass(gameMinutes);
        }
    }

    /// <summary>
    /// Visits every record that is not falling. It heals stale cuts, drops records that no longer
    /// differ from a plain standing tree, and advances regrowth on the game clock.
    /// </summary>
    void ClockPass(double gameMinutes)
    {
        _keys.Clear();
        _keys.AddRange(_trees.Keys);
        foreach (TreeKey k in _keys)
        {
            TreeRecord r = _trees[k];
            if (r.Stage == TreeStage.Falling) continue;

            // Cuts heal once CutsHealAt game minutes have passed since the last blow. A CutsHealAt
            // of 0 or less turns healing off.
            if (r.Fellable && r.HasCuts && Config.CutsHealAt > 0
                && gameMinutes - r.LastBlowGame >= Config.CutsHealAt)
            {
                TreeView before = r.View();
                r.ClearCuts();
                Add(new FellEvent { Kind = FellEventKind.Healed, Key = k });
                // A healed standing tree has nothing left to store, so its record is removed. Only
                // Changed is reported, because there is no record left to compare.
                if (r.Stage == TreeStage.Standing) { _trees.Remove(k); Add(new FellEvent { Kind = FellEventKind.Changed, Key = k }); continue; }
                Changed(r, before);
            }

            // A standing record that survives this far is kept only while it has cuts.
            if (r.Stage == TreeStage.Standing)
            {
                if (!r.HasCuts) _trees.Remove(k);
                continue;
            }

            // Age counts from FelledAtGame. When growth is off, Growth stays as it is and the
            // stump never finishes.
            double age  = gameMinutes - r.FelledAtGame;
            bool done   = Grows && age >= Config.FullAt;
            // Growth only ever moves up in rank. A lower stage from At, such as after the game
            // clock moved back, changes nothing.
            Growth now  = Grows ? Growths.At(age, Config) : r.Growth;
            bool grew   = Growths.Rank(now) > Growths.Rank(r.Growth);
            if (done || grew)
            {
                TreeView before = r.View();
                if (done)
                {
                    _trees.Remove(k);
                    Add(new FellEvent { Kind = FellEventKind.Regrown, Key = k });
                    Add(new FellEvent { Kind = FellEventKind.Changed, Key = k });
                }
                else
                {
                    // Moving to a higher growth stage also clears any cuts made on the earlier
                    // stage.
                    if (grew)
                    {
                        r.Growth = now;
                        r.ClearCuts();
                        Add(new FellEvent { Kind = FellEventKind.Grew, Key = k, A = (byte)now });
                    }
                    Changed(r, before);
                }
            }
        }
    }

    // ===== Save and restore ==================================================

    public JObject Snapshot()
    {
        // Records are sorted by X and then Y, so the same world always writes the same JSON,
        // whatever the dictionary order.
        var trees = new JArray();
        var sorted = new List<TreeRecord>(_trees.Values);
        sorted.Sort((a, b) => a.Key.X != b.Key.X ? a.Key.X.CompareTo(b.Key.X) : a.Key.Y.CompareTo(b.Key.Y));
        foreach (TreeRecord r in sorted) trees.Add(r.ToJson());
        return new JObject { ["v"] = 1, ["trees"] = trees };
    }

    /// <summary>
    /// Everything is replaced, including per-actor cooldowns. A missing or non-array "trees" leaves
    /// the world empty, and entries that FromJson rejects are skipped.
    /// </summary>
    public void Restore(JToken data)
    {
        _trees.Clear();
        _lastBlow.Clear();
        _falling.Clear();
        _slowNow = _slowGame = double.NegativeInfinity;
        JArray trees = data?["trees"] as JArray;
        if (trees == null) return;
        foreach (JToken t in trees)
        {
            TreeRecord r = TreeRecord.FromJson(t);
            if (r == null) continue;
            // Restored falls are queued as Quiet, so the next Tick lands them without harm.
            if (r.Stage == TreeStage.Falling) { r.Quiet = true; _falling.Add(r.Key); }
            _trees[r.Key] = r;
        }
    }

    // ===== Helpers ===========================================================

    /// <summary>Points one blow adds, out of 10000, for a cut that takes the
    /// given number of hits.</summary>
    public static int Step(int hits) => hits > 0 ? (10000 + hits - 1) / hits : 10000;

    /// <summary>
    /// Depth is quantized to 0..15 for Cut events. For example, 0.5 becomes 8, and 1.0 becomes 16,
    /// which is clamped to 15.
    /// </summary>
    static int Q(float depth) => Math.Max(0, Math.Min(15, (int)Math.Round(depth * 16f)));

    bool Near(float x, float y, float fx, float fy)
    {
        double dx = x - fx, dy = y - fy;
        // Reach is compared squared, so no square root is needed. A point exactly at Reach still
        // counts as near.
        return dx * dx + dy * dy <= Config.Reach * Config.Reach;
    }

    public bool NearFoot(TreeKey key, float x, float y) => Near(x, y, key.FootX, key.FootY);

    /// <summary>
    /// An actor with no recorded blow is never too soon.
    /// </summary>
    bool TooSoon(ulong actor, double now)
        => _lastBlow.TryGetValue(actor, out double last) && now - last < Config.MinHitSeconds;

    FellDeny Deny(TreeKey key, ulong actor, FellDeny why)
    {
        Add(new FellEvent { Kind = FellEventKind.Denied, Key = key, Actor = actor, A = (byte)why });
        return why;
    }

    FellDeny Shake(TreeKey key, ulong actor, FellDeny why)
    {
        Add(new FellEvent { Kind = FellEventKind.Shook, Key = key, Actor = actor, A = (byte)why });
        return why;
    }

    /// <summary>An XP event for the actor: the action's name and the XP the
    /// host gives for it.</summary>
    void Xp(TreeKey key, ulong actor, string action)
    {
        // Actor 0 stands for no actor and earns no XP. An empty action name is also skipped.
        if (string.IsNullOrEmpty(action) || actor == 0) return;
        Add(new FellEvent { Kind = FellEventKind.Xp, Key = key, Actor = actor,
                            Item = action, Count = XpFor?.Invoke(action) ?? 0 });
    }

    void Changed(TreeRecord r, TreeView before)
    {
        // Changed is emitted only when the record's view really differs from the view before the
        // step.
        if (r.View().Equals(before)) return;
        Add(new FellEvent { Kind = FellEventKind.Changed, Key = r.Key });
    }

    void Add(FellEvent e) => Events.Add(e);
}

/// <summary>A tree's place in the world, in pixels; positions are floats in units.</summary>
public readonly struct TreeKey : IEquatable<TreeKey>
{
    /// <summary>
    /// This is both the pixel scale for keys and, in Packed and Unpack, the shift width of 32 bits.
    /// </summary>
    public const int PixelsPerUnit = 32;
    public readonly int X;
    public readonly int Y;

    public TreeKey(int x, int y) { X = x; Y = y; }

    /// <summary>From world coordinates.</summary>
    public static TreeKey At(float x, float y) => new TreeKey(Px(x), Px(y));

    /// <summary>
    /// Rounding is half away from zero, so both 1.5/32 and -1.5/32 units round outward, to 2 and
    /// -2.
    /// </summary>
    public static int Px(float v) => (int)Math.Round(v * PixelsPerUnit, MidpointRounding.AwayFromZero);

    /// <summary>The foot, back in world coordinates.</summary>
    public float FootX => X / (float)PixelsPerUnit;
    public float FootY => Y / (float)PixelsPerUnit;

    // x in the top half, y below, y through uint so its sign stays out of x.
    public long Packed => ((long)X << PixelsPerUnit) | (uint)Y;
    /// <summary>
    /// This reverses Packed. The high 32 bits are X, and the low 32 bits, read as uint and cast
    /// back, restore a negative Y.
    /// </summary>
    public static TreeKey Unpack(long packed) => new TreeKey((int)(packed >> PixelsPerUnit), (int)(uint)packed);

    /// <summary>The key as a stable string.</summary>
    public string Stable => "tree:" + X + "," + Y;

    public Net.Wire.WorldKey WorldKey => Net.Wire.WorldKey.Of(Stable);

    public bool Equals(TreeKey other) => X == other.X && Y == other.Y;
    public override bool Equals(object obj) => obj is TreeKey k && Equals(k);
    /// <summary>
    /// Equality compares X and Y, so two keys built from world positions that round to the same
    /// pixels refer to the same tree.
    /// </summary>
    public override int GetHashCode() => X * 73856093 ^ Y * 19349663;
    public static bool operator ==(TreeKey a, TreeKey b) => a.Equals(b);
    public static bool operator !=(TreeKey a, TreeKey b) => !a.Equals(b);
    public override string ToString() => Stable;
}

/// <summary>What the host gives a blow: where the tree is, its kind and
/// height, and whether the spot is protected.</summary>
public struct TreeInfo
{
    public TreeKey Key;
    public int Kind;
    public float Tall;
    public bool Protected;

    public TreeInfo(TreeKey key, int kind, float tall, bool protectedHere = false)
    {
        Key = key;
        Kind = kind;
        Tall = tall;
        Protected = protectedHere;
    }
}

/// <summary>Which side of the trunk: -1, 1, or 0 none.</summary>
public static class Side
{
    public const sbyte None  = 0;
    public const sbyte Left  = -1;
    public const sbyte Right = 1;
    public static string Name(sbyte side) => side < 0 ? "left" : side > 0 ? "right" : "none";
    /// <summary>
    /// A blow at the foot's exact x counts as Right.
    /// </summary>
    public static sbyte Of(float x, float footX) => x < footX ? Left : Right;
}

public static class Growths
{
    /// <summary>Whether a regrowing tree stands.</summary>
    public static bool Stands(Growth g) => g == Growth.Sapling || g == Growth.Young;
    /// <summary>
    /// Stump and any other value rank 0, which is below Shoots at 1, Sapling at 2 and Young at 3.
    /// ClockPass relies on this order to move growth only forward.
    /// </summary>
    public static int Rank(Growth g) => g switch { Growth.Shoots => 1, Growth.Sapling => 2, Growth.Young => 3, _ => 0 };

    /// <summary>What a tree that fell <paramref name="age"/> game minutes ago is.</summary>
    public static Growth At(double age, TreesConfig c)
        => age >= c.YoungAt ? Growth.Young
         : age >= c.SaplingAt ? Growth.Sapling
         : age >= c.ShootsAt ? Growth.Shoots
         : Growth.Stump;

    /// <summary>
    /// Values outside 0..3 read as Stump, so a bad saved number cannot produce an unknown stage.
    /// </summary>
    public static Growth Of(int n) => n is >= 0 and <= 3 ? (Growth)(byte)n : Growth.Stump;
}

/// <summary>The falling part of a tree, as a rectangle in world units.</summary>
public struct FellZone
{
    public float X0, X1, Y0, Y1;

    /// <summary>
    /// Builds the ground a fall covers: from the foot out to one tree height on the fall side, with
    /// a band of the given width centred on the foot's y.
    /// </summary>
    public static FellZone For(float footX, float footY, sbyte dir, float tall, float width)
    {
        // A negative dir reaches left. Zero or positive reaches right. For example, foot 10,
        // height 6, left gives X 4..10.
        float far = footX + (dir < 0 ? -tall : tall);
        return new FellZone
        {
            X0 = Math.Min(footX, far), X1 = Math.Max(footX, far),
            Y0 = footY - width * 0.5f, Y1 = footY + width * 0.5f,
        };
    }

    public bool Contains(float x, float y) => x >= X0 && x <= X1 && y >= Y0 && y <= Y1;
    /// <summary>
    /// Min and max order the ends, so the zone is empty only when the height is zero.
    /// </summary>
    public bool IsEmpty => X1 <= X0;
    public override string ToString() => $"x {X0:0.##}..{X1:0.##} y {Y0:0.##}..{Y1:0.##}";
}

/// <summary>One thing that happened, in the order it happened.</summary>
public struct FellEvent
{
    public FellEventKind Kind;
    public TreeKey Key;
    public ulong Actor;
    public sbyte Side;
    public int A, B;
    public string Item;
    public int Count;
    public float X, Y;
    public FellZone Zone;

    /// <summary>
    /// A is read as a deny reason only on Denied and Shook events. On other kinds the same field
    /// carries depth, counts or damage.
    /// </summary>
    public FellDeny Deny => Kind == FellEventKind.Denied || Kind == FellEventKind.Shook ? (FellDeny)(byte)A : FellDeny.None;

    public override string ToString()
        => $"{Kind} {Key} actor {Actor} side {RP.Woodcutting.Side.Name(Side)} A {A} B {B}"
         + (Item != null ? $" {Item} x{Count}" : "")
         + (Kind == FellEventKind.Landed ? $" zone {Zone}" : "")
         + (Kind == FellEventKind.Denied || Kind == FellEventKind.Shook ? $" {Deny}" : "");
}

/// <summary>
/// Hit points lost in a fall. At or below the floor there is no harm at all,
/// and above it the fall takes at most what stands between the health and
/// the floor, so a trunk can wound and cannot kill.
/// </summary>
public static class Accident
{
    /// <summary>
    /// Example: with health 10, damage 15 and minHp 1, the result is min(15, 9) = 9, leaving 1. At
    /// health 0.5 the result is 0. Zero, negative or NaN damage also gives 0.
    /// </summary>
    public static float Hurt(float health, float damage, float minHp = 1f)
        => damage <= 0 || float.IsNaN(damage) || health <= minHp
            ? 0f : Math.Min(damage, health - minHp);
}
}

/*
 * Serializes station traffic over the bit-level wire: the full StationView a station sends, player
 * StationRequests keyed by a request kind byte, StationReplies that may carry a fresh view,
 * batched StationNotices, and the small StationPulse. Each type pairs a Write with a Read that
 * must consume fields in exactly the same order, because nothing in the stream marks where one
 * field ends. Writers clamp negative quantities to zero before unsigned encoding. Readers pass
 * every length and count through StationView.Count, which throws a WireException once a value is
 * over its cap. Recipe lines travel as indexes into the station's recipe list and are checked
 * against a hash of that list on read.
 */
using System;
using System.Collections.Generic;
using Net.Wire;
using RP.Crafting;
using RP.Items;
using RP.Skills;

namespace RP.Stations
{
    /// <summary>
    /// One thing a station tells about itself: what is on its book, what it
    /// costs, what it holds, what it will trade, and who is using it now.
    /// </summary>
    public sealed class StationView
    {
        public ulong Key;
        public uint Version;
        public string Type = "";
        public string Trader = "";
        public int Fee;
        public int Coin;
        public JobLine Job;
        /// <summary>
        /// Hash of the sender's recipe list for this station type. Read compares it with HashOf
        /// over the local recipe book.
        /// </summary>
        public uint RecipeHash;
        public readonly List<RecipeLine> Recipes = new();
        public int Capacity;
        public readonly List<PassiveLine> Passive = new();
        public bool Loadable;
        public readonly List<ItemStack> Loaded = new();
        public readonly List<SellLine> Sell = new();
        public readonly List<BuyLine> Buy = new();
        /// <summary>
        /// Set by Read when the local recipe list hashes differently from RecipeHash. Recipe lines
        /// are then dropped rather than matched to the wrong recipes.
        /// </summary>
        public bool Mismatch;

        /// <summary>
        /// Any non-empty trader name marks the station as a counter.
        /// </summary>
        public bool IsCounter => !string.IsNullOrEmpty(Trader);

        /// <summary>
        /// Folds each recipe id into a 32-bit FNV-style hash with the FNV offset basis and prime,
        /// using the value Fnv.Hash32 gives for the id, then folds a comma after it. The result
        /// depends on both the ids and their order, so two lists with the same recipes in a
        /// different order do not match. An empty list returns the offset basis 2166136261
        /// unchanged.
        /// </summary>
        public static uint HashOf(List<Recipe> list)
        {
            uint hash = 2166136261u;
            foreach (var recipe in list)
            {
                hash = (hash ^ Fnv.Hash32(recipe.Id)) * 16777619u;
                hash = (hash ^ (uint)',') * 16777619u;
            }
            return hash;
        }

        /// <summary>
        /// Linear search for the line whose resolved recipe has this id, returning null when none
        /// matches. When Mismatch left Recipes empty, every lookup returns null.
        /// </summary>
        public RecipeLine Line(string recipeId)
        {
            foreach (var line in Recipes)
                if (line.Recipe?.Id == recipeId) return line;
            return null;
        }

        /// <summary>
        /// Writes fields in the exact order Read consumes them. Signed quantities that travel as
        /// unsigned VarU are clamped at zero first, because a negative value cast to uint would
        /// become a huge number that Count rejects on the receiving side.
        /// </summary>
        public void Write(BitWriter w)
        {
            w.U64(Key);
            w.VarU(Version);
            w.Str8(Type, 255);
            w.Str8(Trader, 255);
            w.VarU((uint)Math.Max(0, Fee));
            w.VarU((uint)Math.Max(0, Coin));

            // A presence flag comes before the optional job so Read knows whether to consume its
            // fields.
            w.Bool(Job != null);
            if (Job != null)
            {
                w.U32(Job.Token);
                w.U64(Job.Actor);
                w.Str8(Job.ActorName, 40);
                w.Str8(Job.Recipe, 255);
                w.F32(Job.Done);
                w.F32(Job.Need);
                // At least one worker is sent, and Read also lifts zero to one.
                w.VarU((uint)Math.Max(1, Job.Workers));
                w.Bool(Job.Mine);
                w.Bool(Job.Helping);
            }

            w.U32(RecipeHash);
            w.VarU((uint)Recipes.Count);
            foreach (var line in Recipes)
            {
                // A line is sent as its index in the station's recipe list, not as the recipe
                // itself. The receiver resolves that index against its own list.
                w.VarU((uint)line.Index);
                w.U8((byte)line.State);
                w.VarU((uint)Math.Max(0, line.Level));
                w.VarU((uint)line.Have.Length);
                // Have entries follow their own length prefix, and Read caps that length at 64.
                foreach (int have in line.Have) w.VarU((uint)Math.Max(0, have));
                w.VarU(line.Tools);
            }

            w.VarU((uint)Math.Max(0, Capacity));
            w.VarU((uint)Passive.Count);
            foreach (var p in Passive)
            {
                w.U32(p.Token);
                w.U64(p.Owner);
                w.Str8(p.OwnerName, 40);
                w.Str8(p.Recipe, 255);
                w.F32(p.Left);
                w.F32(p.VentLeft);
                w.Bool(p.VentOpen);
                w.Bool(p.Ready);
                w.Bool(p.Mine);
                // Each passive batch carries its pending stacks inline, right after its flags.
                Stacks(w, p.Pending);
            }

            w.Bool(Loadable);
            Stacks(w, Loaded);

            w.VarU((uint)Sell.Count);
            foreach (var s in Sell)
            {
                w.Str8(s.Item, 255);
                w.VarU((uint)Math.Max(0, s.Have));
                w.Bool(s.Haggle);
                w.VarU((uint)Math.Max(0, s.OneAccepted));
                w.VarU((uint)Math.Max(0, s.OneTotal));
                w.VarU((uint)Math.Max(0, s.AllAccepted));
                w.VarU((uint)Math.Max(0, s.AllTotal));
                w.Str8(s.Reason, 255);
            }

            w.VarU((uint)Buy.Count);
            foreach (var b in Buy)
            {
                w.Str8(b.Item, 255);
                w.VarU((uint)Math.Max(0, b.Price));
                // Left goes out signed, so the default of -1 comes back intact, unlike the clamped
                // fields.
                w.VarS(b.Left);
                w.Bool(b.Thing);
            }
        }

        /// <summary>
        /// Writes a stack count and then, for each stack, its id, its clamped count and its tag.
        /// ReadStacks is the mirror of this method.
        /// </summary>
        internal static void Stacks(BitWriter w, List<ItemStack> list)
        {
            w.VarU((uint)list.Count);
            foreach (var stack in list)
            {
                w.Str8(stack.Id, 255);
                w.VarU((uint)Math.Max(0, stack.Count));
                Tag(w, stack.Tag);
            }
        }

        /// <summary>
        /// Encodes a tag as a byte length followed by the raw bytes. A length of zero stands for
        /// ItemTag.None, so a none tag costs a single varint.
        /// </summary>
        internal static void Tag(BitWriter w, ItemTag tag)
        {
            byte[] bytes = tag.IsNone ? null : tag.ToBytes();
            w.VarU((uint)(bytes?.Length ?? 0));
            if (bytes != null) w.Bytes(bytes, 0, bytes.Length);
        }

        internal static ItemTag Tag(ref BitReader r)
        {
            // Tags longer than 32 bytes are refused before any buffer is allocated.
            int length = Count(ref r, 32);
            if (length == 0) return ItemTag.None;
            var bytes = new byte[length];
            r.Bytes(bytes, 0, length);
            // Parsing failures are rethrown as WireException, so callers handle every bad stream
            // through the same exception type.
            try { return ItemTag.FromBytes(bytes); }
            catch (Exception e) { throw new WireException("Bad item tag: " + e.Message); }
        }

        /// <summary>
        /// Appends to the given list instead of returning a new one, which lets callers fill their
        /// readonly lists. It accepts at most 256 stacks, with a count of up to 2^20 each.
        /// </summary>
        internal static void ReadStacks(ref BitReader r, List<ItemStack> into)
        {
            int n = Count(ref r, 256);
            for (int i = 0; i < n; i++)
            {
                string id = r.Str8(255);
                int count = Count(ref r, 1 << 20);
                into.Add(new ItemStack(id, count, Tag(ref r)));
            }
        }

        /// <summary>
        /// Every length and count read goes through this guard: one varint, rejected with
        /// WireException when above most, so a corrupt value cannot size an array or drive a loop.
        /// The uint-to-int comparison is done in long, so most may be int.MaxValue and the cast
        /// back to int cannot overflow.
        /// </summary>
        internal static int Count(ref BitReader r, int most)
        {
            uint n = r.VarU();
            if (n > most) throw new WireException(string.Format("Count {0} over {1}", n, most));
            return (int)n;
        }

        /// <summary>
        /// Rebuilds a view in the same order Write used. The book supplies this side's recipe list
        /// for the station type. A null book gives an empty list, whose hash matches only a sender
        /// that also had no recipes.
        /// </summary>
        public static StationView Read(ref BitReader r, RecipeBook book)
        {
            // Fee is capped at 2^20 and coin at int.MaxValue. A larger value aborts the whole
            // read.
            var view = new StationView
            {
                Key = r.U64(),
                Version = r.VarU(),
                Type = r.Str8(255),
                Trader = r.Str8(255),
                Fee = Count(ref r, 1 << 20),
                Coin = Count(ref r, int.MaxValue),
            };

            if (r.Bool())
            {
                // Workers is lifted to at least one, matching the writer.
                view.Job = new JobLine
                {
                    Token = r.U32(),
                    Actor = r.U64(),
                    ActorName = r.Str8(255),
                    Recipe = r.Str8(255),
                    Done = r.F32(),
                    Need = r.F32(),
                    Workers = Math.Max(1, Count(ref r, 64)),
                    Mine = r.Bool(),
                    Helping = r.Bool(),
                };
            }

            view.RecipeHash = r.U32();
            var recipes = book?.ForStation(view.Type, true) ?? new List<Recipe>();
            // The mismatch is computed before the lines are read, so each line can be accepted or
            // dropped as it arrives.
            view.Mismatch = HashOf(recipes) != view.RecipeHash;

            // Every line's fields are consumed even when the line is dropped, which keeps the
            // reader aligned with the rest of the stream.
            int lines = Count(ref r, 512);
            for (int i = 0; i < lines; i++)
            {
                var line = new RecipeLine
                {
                    Index = Count(ref r, 4096),
                    State = (RecipeState)r.U8(),
                    Level = Count(ref r, 1000),
                };
                int haves = Count(ref r, 64);
                line.Have = new int[haves];
                for (int j = 0; j < haves; j++) line.Have[j] = Count(ref r, int.MaxValue);
                line.Tools = r.VarU();
                // A line is kept only when the lists agree and its index falls inside the local
                // list. For example, with 5 local recipes, a line with index 5 or more is skipped.
                if (!view.Mismatch && line.Index < recipes.Count)
                {
                    line.Recipe = recipes[line.Index];
                    view.Recipes.Add(line);
                }
            }

            view.Capacity = Count(ref r, 1000);

            int passives = Count(ref r, 256);
            for (int i = 0; i < passives; i++)
            {
                var p = new PassiveLine
                {
                    Token = r.U32(),
                    Owner = r.U64(),
                    OwnerName = r.Str8(255),
                    Recipe = r.Str8(255),
                    Left = r.F32(),
                    VentLeft = r.F32(),
                    VentOpen = r.Bool(),
                    Ready = r.Bool(),
                    Mine = r.Bool(),
                };
                ReadStacks(ref r, p.Pending);
                view.Passive.Add(p);
            }

            view.Loadable = r.Bool();
            ReadStacks(ref r, view.Loaded);

            int sells = Count(ref r, 512);
            for (int i = 0; i < sells; i++)
            {
                view.Sell.Add(new SellLine
                {
                    Item = r.Str8(255),
                    Have = Count(ref r, int.MaxValue),
                    Haggle = r.Bool(),
                    OneAccepted = Count(ref r, int.MaxValue),
                    OneTotal = Count(ref r, int.MaxValue),
                    AllAccepted = Count(ref r, int.MaxValue),
                    AllTotal = Count(ref r, int.MaxValue),
                    Reason = r.Str8(255),
                });
            }

            int buys = Count(ref r, 512);
            for (int i = 0; i < buys; i++)
            {
                view.Buy.Add(new BuyLine
                {
                    Item = r.Str8(255),
                    Price = Count(ref r, int.MaxValue),
                    Left = r.VarS(),
                    Thing = r.Bool(),
                });
            }

            return view;
        }
    }

    /// <summary>
    /// A request's kind is not part of its own encoding. Write starts with the key, and Read takes
    /// the kind as an argument, so the caller must carry the kind alongside the payload.
    /// </summary>
    public struct StationRequest
    {
        public byte Kind;
        public ulong Key;
        public int Recipe;
        public uint RecipeHash;
        public int[] Choices;
        public bool Steel;
        public uint Token;
        public int Quality;
        public bool Cracked;
        public int Flaws;
        public int ElapsedMs;
        public string Item;
        public int Count;
        public ItemTag Tag;
        public int Agreed;

        /// <summary>
        /// Read also builds requests through this method, so any field a kind does not carry keeps
        /// these defaults: Quality -1, Item empty, and the rest zero or null.
        /// </summary>
        public static StationRequest Of(byte kind, ulong key) =>
            new StationRequest { Kind = kind, Key = key, Quality = -1, Item = "" };

        /// <summary>
        /// Writes only the payload for the kind. Kinds with no case here, such as 160, 165 and 166,
        /// send the key alone.
        /// </summary>
        public void Write(BitWriter w)
        {
            w.U64(Key);
            switch (Kind)
            {
                case 161:
                {
                    w.VarU((uint)Math.Max(0, Recipe));
                    w.U32(RecipeHash);
                    // At most 16 choices are sent, the same cap Read enforces.
                    int n = Math.Min(Choices?.Length ?? 0, 16);
                    w.VarU((uint)n);
                    for (int i = 0; i < n; i++) w.VarS(Choices[i]);
                    w.Bool(Steel);
                    break;
                }
                case 162:
                    w.U32(Token);
                    w.VarS(Quality);
                    w.Bool(Cracked);
                    w.VarU((uint)Math.Max(0, Flaws));
                    w.VarU((uint)Math.Max(0, ElapsedMs));
                    break;
                case 163:
                case 167:
                    w.U32(Token);
                    break;
                case 164:
                    w.Str8(Item ?? "", 255);
                    w.VarU((uint)Math.Max(0, Count));
                    // Kind 164 names either an item or a recipe. The recipe travels as its index
                    // plus one, with zero meaning an item was named. For example, an empty Item
                    // with Recipe 3 writes 4 followed by the hash, while a set Item writes 0 and
                    // no hash, which Read turns back into Recipe -1.
                    w.VarU((uint)(string.IsNullOrEmpty(Item) ? Math.Max(0, Recipe) + 1 : 0));
                    if (string.IsNullOrEmpty(Item)) w.U32(RecipeHash);
                    break;
                case 168:
                case 171:
                    w.Str8(Item ?? "", 255);
                    w.VarU((uint)Math.Max(0, Count));
                    StationView.Tag(w, Tag);
                    break;
                case 169:
                    w.Str8(Item ?? "", 255);
                    StationView.Tag(w, Tag);
                    break;
                case 170:
                    w.Str8(Item ?? "", 255);
                    StationView.Tag(w, Tag);
                    w.VarU((uint)Math.Max(0, Agreed));
                    break;
            }
        }

        /// <summary>
        /// Reads the payload for a kind received separately. Unknown kinds throw WireException
        /// instead of being skipped, since the length of their payload is not known.
        /// </summary>
        public static StationRequest Read(byte kind, ref BitReader r)
        {
            var req = Of(kind, r.U64());
            switch (kind)
            {
                case 160:
                case 165:
                case 166:
                    break;
                case 161:
                {
                    req.Recipe = StationView.Count(ref r, 4096);
                    req.RecipeHash = r.U32();
                    int n = StationView.Count(ref r, 16);
                    req.Choices = new int[n];
                    for (int i = 0; i < n; i++) req.Choices[i] = r.VarS();
                    req.Steel = r.Bool();
                    break;
                }
                case 162:
                    req.Token = r.U32();
                    req.Quality = r.VarS();
                    req.Cracked = r.Bool();
                    req.Flaws = StationView.Count(ref r, 1000);
                    req.ElapsedMs = StationView.Count(ref r, int.MaxValue);
                    break;
                case 163:
                case 167:
                    req.Token = r.U32();
                    break;
                case 164:
                {
                    req.Item = r.Str8(255);
                    req.Count = StationView.Count(ref r, 10000);
                    // The limit of 4097 gives the decoded index the same upper bound of 4096 that
                    // kind 161 allows.
                    int recipe = StationView.Count(ref r, 4097);
                    req.Recipe = recipe - 1;
                    // A hash follows only when a recipe was named, mirroring the writer.
                    if (recipe > 0) req.RecipeHash = r.U32();
                    break;
                }
                case 168:
                case 171:
                    req.Item = r.Str8(255);
                    req.Count = StationView.Count(ref r, 10000);
                    req.Tag = StationView.Tag(ref r);
                    break;
                case 169:
                    req.Item = r.Str8(255);
                    req.Tag = StationView.Tag(ref r);
                    break;
                case 170:
                    req.Item = r.Str8(255);
                    req.Tag = StationView.Tag(ref r);
                    req.Agreed = StationView.Count(ref r, 1 << 24);
                    break;
                default:
                    throw new WireException("Not a station request: " + kind);
            }
            return req;
        }

        /// <summary>
        /// Returns exactly ByteLength bytes, copied out of the writer's buffer, which may be longer
        /// than what was written.
        /// </summary>
        public byte[] ToBytes()
        {
            var w = new BitWriter(64);
            Write(w);
            var bytes = new byte[w.ByteLength];
            Array.Copy(w.Buffer, bytes, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// The station key is shown in hex.
        /// </summary>
        public override string ToString() =>
            string.Format("req {0} st={1:x} r={2} tok={3} {4}x{5}", Kind, Key, Recipe, Token, Item, Count);
    }

    /// <summary>
    /// Unlike StationRequest, a reply writes its own kind first, so Read needs no kind argument.
    /// </summary>
    public sealed class StationReply
    {
        public bool Ok;
        public byte Kind;
        public string Reason = "";
        public uint Token;
        public float Seconds;
        public string Minigame = "";
        public ulong Seed;
        public int QualityCap;
        public int Level;
        public int Quality = -1;
        public int Count;
        public int Total;
        public bool HasTerms;
        public int Worth;
        public int Purse;
        public int MaxPrice;
        public float Shrewd;
        public float Mood;
        public float Skill;
        public readonly List<ItemStack> Given = new();
        public readonly List<ItemStack> Dropped = new();
        public StationView View;

        /// <summary>
        /// Builds a failed reply. A null reason becomes an empty string, so Write and ToString
        /// always have text to use.
        /// </summary>
        public static StationReply Refused(byte kind, string reason) =>
            new StationReply { Kind = kind, Ok = false, Reason = reason ?? "" };

        public void Write(BitWriter w)
        {
            w.U8(Kind);
            w.Bool(Ok);
            w.Str8(Reason ?? "", 255);
            w.U32(Token);
            w.F32(Seconds);
            w.Str8(Minigame ?? "", 255);
            w.U64(Seed);
            w.VarU((uint)Math.Max(0, QualityCap));
            w.VarU((uint)Math.Max(0, Level));
            w.VarS(Quality);
            w.VarU((uint)Math.Max(0, Count));
            w.VarU((uint)Math.Max(0, Total));
            // HasTerms gates the six haggling fields. When it is false, those fields are neither
            // written nor read.
            w.Bool(HasTerms);
            if (HasTerms)
            {
                w.VarU((uint)Math.Max(0, Worth));
                w.VarU((uint)Math.Max(0, Purse));
                w.VarU((uint)Math.Max(0, MaxPrice));
                w.F32(Shrewd);
                w.F32(Mood);
                w.F32(Skill);
            }
            StationView.Stacks(w, Given);
            StationView.Stacks(w, Dropped);
            // An optional full view may follow, after a presence flag.
            w.Bool(View != null);
            View?.Write(w);
        }

        /// <summary>
        /// Mirrors Write. The book is passed on so that an embedded view goes through the same
        /// recipe hash check as a standalone one. QualityCap and Level are refused above 100.
        /// </summary>
        public static StationReply Read(ref BitReader r, RecipeBook book)
        {
            var reply = new StationReply
            {
                Kind = r.U8(),
                Ok = r.Bool(),
                Reason = r.Str8(255),
                Token = r.U32(),
                Seconds = r.F32(),
                Minigame = r.Str8(255),
                Seed = r.U64(),
                QualityCap = StationView.Count(ref r, 100),
                Level = StationView.Count(ref r, 100),
                Quality = r.VarS(),
                Count = StationView.Count(ref r, int.MaxValue),
                Total = StationView.Count(ref r, int.MaxValue),
                HasTerms = r.Bool(),
            };
            if (reply.HasTerms)
            {
                reply.Worth = StationView.Count(ref r, int.MaxValue);
                reply.Purse = StationView.Count(ref r, int.MaxValue);
                reply.MaxPrice = StationView.Count(ref r, int.MaxValue);
                reply.Shrewd = r.F32();
                reply.Mood = r.F32();
                reply.Skill = r.F32();
            }
            StationView.ReadStacks(ref r, reply.Given);
            StationView.ReadStacks(ref r, reply.Dropped);
            if (r.Bool()) reply.View = StationView.Read(ref r, book);
            return reply;
        }

        public byte[] ToBytes()
        {
            var w = new BitWriter(512);
            Write(w);
            var bytes = new byte[w.ByteLength];
            Array.Copy(w.Buffer, bytes, bytes.Length);
            return bytes;
        }

        public override string ToString()
        {
            if (!Ok) return string.Format("refused {0}: {1}", Kind, Reason);
            return string.Format("ok {0} tok={1} {2:0.#}s {3} n={4} {5}d", Kind, Token, Seconds, Minigame, Count, Total);
        }
    }

    public struct StationNotice
    {
        public NoticeKind Kind;
        public ulong Station;
        public string Recipe;
        public string Item;
        public int Count;
        public int Value;
        public int Skill;
        public uint Token;
        public double Heard;

        public override string ToString() =>
            string.Format("{0} {1} {2}x{3} v{4}", Kind, Recipe, Item, Count, Value);

        /// <summary>
        /// Only the first 64 notices are written, the cap ReadAll enforces. Any notices beyond that
        /// are not sent.
        /// </summary>
        public static void WriteAll(BitWriter w, List<StationNotice> list)
        {
            int n = Math.Min(list.Count, 64);
            w.VarU((uint)n);
            for (int i = 0; i < n; i++)
            {
                var notice = list[i];
                w.U8((byte)notice.Kind);
                w.U64(notice.Station);
                w.Str8(notice.Recipe ?? "", 255);
                w.Str8(notice.Item ?? "", 64);
                w.VarS(notice.Count);
                w.VarS(notice.Value);
                w.VarS(notice.Skill);
                w.VarU(notice.Token);
            }
        }

        public static List<StationNotice> ReadAll(ref BitReader r)
        {
            int n = StationView.Count(ref r, 64);
            var list = new List<StationNotice>(n);
            for (int i = 0; i < n; i++)
            {
                list.Add(new StationNotice
                {
                    Kind = (NoticeKind)r.U8(),
                    Station = r.U64(),
                    Recipe = r.Str8(255),
                    Item = r.Str8(255),
                    Count = r.VarS(),
                    Value = r.VarS(),
                    Skill = r.VarS(),
                    Token = r.VarU(),
                });
            }
            return list;
        }

        /// <summary>
        /// Builds the display text for this notice. t translates format strings and defaults to
        /// returning its input. itemName maps an item id to a name and falls back to the id.
        /// skillName does the same for Skill, falling back to the SkillId enum name with negative
        /// values clamped to 0.
        /// </summary>
        public string Words(Func<string, string> itemName, Func<int, string> skillName, Func<string, string> t = null)
        {
            if (t == null) t = s => s;
            string item = string.IsNullOrEmpty(Item) ? "" : itemName?.Invoke(Item) ?? Item;
            string skill = skillName?.Invoke(Skill) ?? ((SkillId)Math.Max(0, Skill)).ToString();

            switch (Kind)
            {
                case NoticeKind.Xp:
                    return "+" + Value + " " + skill;
                case NoticeKind.LevelUp:
                    return string.Format(t("{0} rose to {1}"), skill, Value);
                case NoticeKind.Given:
                    // A single item shows just its name. With Count 3, the name is followed by "
                    // x3".
                    return Count <= 1 ? item : item + " x" + Count;
                case NoticeKind.Dropped:
                    return string.Format(t("{0} x{1} lies at your feet"), item, Count);
                case NoticeKind.ToolUsedUp:
                    return string.Format(t("{0} is used up"), item);
                case NoticeKind.Fee:
                    return string.Format(t("Fee {0} d"), Value);
                case NoticeKind.TendDue:
                    return t("A vent has opened - cover it");
                case NoticeKind.TendMissed:
                    return t("A vent was left open - charcoal lost");
                case NoticeKind.Tended:
                    // Tended, TakenByOther and BeingTaken put a name in Item and use it as it
                    // stands, without passing it through itemName.
                    return string.Format(t("{0} covered the vent"), Item);
                case NoticeKind.Ready:
                    return t("The work is ready to take");
                case NoticeKind.TakenByOther:
                    return string.Format(t("{0} took your finished work"), Item);
                case NoticeKind.Stopped:
                    // For Stopped, Item holds a reason code rather than an item id. Unknown codes
                    // get a general line.
                    switch (Item)
                    {
                        case "walked_off": return t("You walked away from the work");
                        case "expired": return t("The work was left too long");
                        case "owner_came": return t("Its owner came for it");
                        default: return t("The work stopped");
                    }
                case NoticeKind.Finished:
                    return t("The work is done");
                case NoticeKind.Toll:
                    return string.Format(t("Toll {0} d"), Value);
                case NoticeKind.BeingTaken:
                    return string.Format(t("{0} is raking out your finished work"), Item);
                default:
                    // Kinds without their own message fall back to the enum name.
                    return Kind.ToString();
            }
        }
    }

    /// <summary>
    /// Compact status for a single station. Workers is not sent; it is derived on read.
    /// </summary>
    public struct StationPulse
    {
        public ulong Key;
        public ulong Busy;
        public string Recipe;
        public uint Token;
        public float Done;
        public float Need;
        public int Workers;
        public ulong[] Helpers;
        public int Passive;
        public bool Burning;
        public bool VentOpen;
        public bool Ready;
        public uint Version;

        /// <summary>
        /// Which look the station wears: 0 idle, 1 at work, 2 ready, 3 vent open.
        /// </summary>
        public int Look
        {
            get
            {
                // The order of these checks sets priority: an open vent wins over work, and work
                // wins over a ready batch.
                if (VentOpen) return 3;
                if (Burning || Busy != 0ul) return 1;
                return Ready ? 2 : 0;
            }
        }

        public void Write(BitWriter w)
        {
            w.U64(Key);
            w.U64(Busy);
            w.Str8(Recipe ?? "", 255);
            w.U32(Token);
            w.F32(Done);
            w.F32(Need);
            // Up to 8 helpers are sent.
            int n = Math.Min(Helpers?.Length ?? 0, 8);
            w.VarU((uint)n);
            for (int i = 0; i < n; i++) w.U64(Helpers[i]);
            w.VarU((uint)Math.Max(0, Passive));
            w.Bool(Burning);
            w.Bool(VentOpen);
            w.Bool(Ready);
            w.VarU(Version);
        }

        public static StationPulse Read(ref BitReader r)
        {
            var pulse = new StationPulse
            {
                Key = r.U64(),
                Busy = r.U64(),
                Recipe = r.Str8(255),
                Token = r.U32(),
                Done = r.F32(),
                Need = r.F32(),
            };
            int n = StationView.Count(ref r, 8);
            pulse.Helpers = new ulong[n];
            for (int i = 0; i < n; i++) pulse.Helpers[i] = r.U64();
            // Counts the busy actor plus the helpers, or zero when nobody is busy. For example, a
            // set Busy with 2 helpers gives 3.
            pulse.Workers = pulse.Busy != 0ul ? 1 + n : 0;
            pulse.Passive = StationView.Count(ref r, 1000);
            pulse.Burning = r.Bool();
            pulse.VentOpen = r.Bool();
            pulse.Ready = r.Bool();
            pulse.Version = r.VarU();
            return pulse;
        }

        public byte[] ToBytes()
        {
            var w = new BitWriter(64);
            Write(w);
            var bytes = new byte[w.ByteLength];
            Array.Copy(w.Buffer, bytes, bytes.Length);
            return bytes;
        }
    }
}

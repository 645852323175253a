using System;
using System.Collections.Generic;
using Games;
using Interaction;
using Net;
using Net.Replication;
using Net.Wire;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using UnityEngine;
using Faction = Modes.Rp.Faction;

namespace Modes.Rp
{
    /// <summary>
    /// Factions. The deciding side keeps a book of each faction's name, arms, look and roll, and sends
    /// it out. Every other machine reads what it was told. A body nobody mapped as a member reads as the wilds.
    /// </summary>
    public static class FactionWorld
    {
        public const string SasovArms = "Celje";
        public const string SasovName = "Šášov";

        /// <summary>The leader Šášov is seeded with, so the seed needs no admin at the keyboard.</summary>
        public const string SasovLeader = "steam:76561190000000001";

        /// <summary>Groschen the charter costs.</summary>
        public const int FoundingFeeGroschen = 50;

        /// <summary>What the charter costs, paid when the book takes it.</summary>
        public static int FoundingFee => 200;

        public static readonly FactionBook Book = new FactionBook();

        /// <summary>Person → faction, every player body that is in a faction, rebuilt by the deciding side.</summary>
        static readonly Dictionary<Character, string> Bodies = new Dictionary<Character, string>();

        /// <summary>Body → faction for the men nobody is pulling.</summary>
        static readonly Dictionary<Character, string> Npcs = new Dictionary<Character, string>();

        static readonly Dictionary<Character, uint> NpcIds = new Dictionary<Character, uint>();
        static bool _seeded;

        /// <summary>What each shirt is cut to, so dressing happens once per change and not every frame.</summary>
        static readonly Dictionary<string, string> Dressed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Accounts put out of a faction while offline, whose shirt is to be taken off when they return.</summary>
        static readonly HashSet<string> Unclad = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static int _told = -1, _rosterCount = -1;
        static float _nextMap, _tellAt;
        static bool _dirty;

        /// <summary>The men whose bodies were destroyed, gathered before they are taken off the map.</summary>
        static readonly List<Character> Gone = new List<Character>();

        /// <summary>Unique stacks landing in an inventory, checked once per frame by the deliveries.</summary>
        static readonly List<(CharacterInventory, InstanceId)> Arrived = new List<(CharacterInventory, InstanceId)>();

        /// <summary>When a name last wrote a letter — at most one per name in three seconds.</summary>
        static readonly Dictionary<string, float> Wrote = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Tells every man of either faction the line, with both names.</summary>
        internal static void AlliesTold(string line, Faction a, Faction b)
        {
            foreach (var slot in Net.Roster.All)
            {
                var f = slot != null ? Book.Of(slot.Account) : null;
                if (ReferenceEquals(f, a) || ReferenceEquals(f, b)) FactionNet.Said(slot, line, a.Name, b.Name);
            }
        }

        /// <summary>The slot's own faction, rank, ask and choice, and for members the roll and the asks waiting.</summary>
        static void TellMine(Net.PlayerSlot slot)
        {
            if (slot == null || string.IsNullOrEmpty(slot.Account)) return;
            var f = Book.Of(slot.Account);
            var rank = f != null ? f.RankOf(slot.Account) : FactionRank.None;
            var w = BitWriter.Rent();
            w.Str8(f != null ? f.Id : "", MaxFaction);
            w.U8((byte)rank);
            w.Str8(Book.AskedOf(slot.Account)?.Id ?? "", MaxFaction);
            w.Bool(Book.Chosen(slot.Account));
            // A slot with no faction still writes both counts as zero, so the client reads the
            // same layout either way.
            if (f == null) { w.U16(0); w.U8(0); }
            else
            {
                var men = new List<FactionMember>(f.Members.Values);
                // Members are ordered by rank, highest first, then by name ignoring case. When
                // there are more than MaxTold (400), the lowest-ranked are the ones left out.
                men.Sort((a, b) => a.Rank != b.Rank ? b.Rank.CompareTo(a.Rank) : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                int n = Mathf.Min(men.Count, MaxTold);
                w.U16((ushort)n);
                for (int i = 0; i < n; i++)
                {
                    w.Str8(men[i].Account, MaxFaction);
                    w.Str8(string.IsNullOrEmpty(men[i].Name) ? men[i].Account : men[i].Name, MaxName);
                    w.U8((byte)men[i].Rank);
                    w.Bool(Net.Roster.ByAccount(men[i].Account) != null);
                }
                // Only the men who may answer are told who asked.
                int m = rank >= FactionRank.Captain ? Mathf.Min(f.Asks.Count, MaxFaction) : 0;
                w.U8((byte)m);
                for (int i = 0; i < m; i++) { w.Str8(f.Asks[i].Account, MaxFaction); w.Str8(f.Asks[i].Name, MaxName); }
            }
            FactionNet.Tell(slot, TagMine, w);
            w.Return();
        }

        public static bool Active => Net.Authority.Online && GameModes.Current is RpMode;
        public static bool Deciding => Active && Net.Authority.Decides;

        /// <summary>
        /// Statics can survive between play sessions in the editor when domain reload is off, so
        /// everything is reset before each run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Book.Clear(); Bodies.Clear(); Npcs.Clear(); NpcIds.Clear(); Dressed.Clear();
            Unclad.Clear(); Arrived.Clear(); Wrote.Clear();
            _told = _rosterCount = -1; _seeded = _dirty = false; _nextMap = _tellAt = 0f;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            Stores.Register(new Section());
            FactionQuery.FactionOf = FactionOf;
            FactionQuery.FactionOfAccount = OfAccount;
            FactionQuery.RankIn = RankIn;
            FactionQuery.Allied = Allied;
            // Only the deciding side checks a carried letter.
            FactionQuery.HasSafeConduct = (who, faction) => Deciding && FactionLetters.Carries(who, faction, Book);
            Core.Factions.Sworn = Sworn;
            ModeFlow.Arrived += OnArrived;
            ModeFlow.Departed += OnDeparted;
            // Unsubscribing before subscribing keeps a single handler if Boot runs more than once.
            CharacterMaking.Made -= OnMade;
            CharacterMaking.Made += OnMade;
            CharacterInventory.RowChanged -= OnRow;
            CharacterInventory.RowChanged += OnRow;
            FactionCommands.Register();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Runner()
        {
            var go = new GameObject("Factions");
            // The runner object survives scene loads and is hidden from the hierarchy.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            go.AddComponent<FactionRunner>();
        }

        /// <summary>A slot's given name — the chosen character name.</summary>
        internal static string NameOf(Net.PlayerSlot slot)
            => slot == null ? "" : Net.CharacterName.Of(slot);

        /// <summary>Sasov's present leader.</summary>
        public static bool LeadsSasov(Character who)
        {
            if (!Deciding || who == null) return false;
            var slot = Net.Roster.ByBody(who);
            var leader = Book.Get("sasov")?.Leader;
            return slot != null && leader != null && string.Equals(slot.Account, leader, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Faction of a body per this machine's view — null means the wilds.</summary>
        public static string FactionOf(Character who)
        {
            if (who == null) return null;
            // Only the deciding side reads its own maps. Other machines answer from what they were
            // told, and only while the mode is active.
            if (!Net.Authority.Decides) return Active ? FactionView.OfAny(who) : null;
            if (!Active) return null;
            if (Bodies.TryGetValue(who, out var f) || Npcs.TryGetValue(who, out f)) return f;
            return null;
        }

        /// <summary>Faction of an account as this machine sees it.</summary>
        static string OfAccount(string account)
        {
            if (string.IsNullOrEmpty(account) || !Active) return null;
            if (Net.Authority.Decides) return Book.Of(account)?.Id;
            var slot = Net.Roster.ByAccount(account);
            return slot == null ? null : FactionView.OfPeer(slot.Peer);
        }
        static FactionRank RankIn(Character who, string faction)
        {
            if (who == null || faction == null || !Active) return FactionRank.None;
            var slot = Net.Roster.ByBody(who);
            // A body with no slot is an unpulled man.
            if (slot == null)
            {
                // A man nobody is pulling is a plain member of his faction.
                return FactionOf(who) == faction ? FactionRank.Member : FactionRank.None;
            }
            if (!Net.Authority.Decides)
                return FactionView.OfPeer(slot.Peer) == faction ? FactionView.RankOfPeer(slot.Peer) : FactionRank.None;
            var f = Book.Of(slot.Account);
            return f != null && f.Id == faction ? f.RankOf(slot.Account) : FactionRank.None;
        }
        /// <summary>
        /// A faction is always allied with itself, even when the mode is inactive.
        /// </summary>
        static bool Allied(string a, string b) => a != null && b != null && (a == b || (Active
            && (Net.Authority.Decides ? Book.Allied(a, b) : FactionView.Allied(a, b))));

        /// <summary>Sworn men spare one another — judged on the deciding side only.</summary>
        static bool Sworn(Character a, Character b)
        {
            // This is a cheap early out: with nobody mapped, nobody can be sworn.
            if (!Deciding || (Bodies.Count == 0 && Npcs.Count == 0)) return false;
            var fa = FactionOf(a);
            if (fa == null) return false;
            var fb = FactionOf(b);
            return fb != null && Book.Allied(fa, fb);
        }

        /// <summary>Faction named → put the body under that faction and carry the look; null/empty → back
        /// out to the wilds.</summary>
        public static void Enlist(Character npc, string faction)
        {
            // Player bodies are never enlisted here. Their faction comes from the book through the
            // roster.
            if (npc == null || npc is PlayerMovement) return;
            if (string.IsNullOrEmpty(faction))
            {
                Npcs.Remove(npc);
                if (NpcIds.TryGetValue(npc, out var lostId)) { NpcIds.Remove(npc); TellMen(null, new List<(uint, string)> { (lostId, "") }); }
                return;
            }
            Npcs[npc] = faction;
            // Off the deciding side, the mapping is only recorded locally. Seeding, dressing and
            // telling happen only where the book is kept.
            if (!Deciding) return;
            Seed();
            if (Book.Get(faction)?.Look != null) FactionCoat.Wear(npc);
            var id = Net.Replication.NetEntities.IdOf(npc.gameObject);
            if (id.IsNone) return; // not replicated — nothing on a client for it to find
            NpcIds[npc] = id.Value;
            TellMen(null, new List<(uint, string)> { (id.Value, faction) });
        }

        /// <summary>Id → faction on the men nobody is pulling; an empty name takes a body back to the wilds.
        /// To everybody, or to one slot.</summary>
        static void TellMen(Net.PlayerSlot to, List<(uint, string)> men)
        {
            if (men.Count == 0) return;
            var w = BitWriter.Rent();
            // At most MaxToldMen (1000) entries are sent. An empty list sends nothing at all.
            int n = Mathf.Min(men.Count, MaxToldMen);
            w.U16((ushort)n);
            // A null faction goes out as an empty name, which a client reads as back to the wilds.
            for (int i = 0; i < n; i++) { w.U32(men[i].Item1); w.Str8(men[i].Item2 ?? "", MaxFaction); }
            if (to != null) FactionNet.Tell(to, TagMen, w); else FactionNet.TellAll(TagMen, w);
            w.Return();
        }

        internal static void Tick()
        {
            if (!Deciding) return;
            Seed();
            float t = Time.unscaledTime;
            if (Arrived.Count > 0) Deliveries();
            // A join or a leave changes the roster count, which marks the roll for sending even
            // when the book is unchanged.
            if (Net.Roster.All.Count != _rosterCount) { _rosterCount = Net.Roster.All.Count; _dirty = true; }
            if (Book.Version != _told) _dirty = true;
            // Tells are batched. At most one full tell goes out per TellBatch. If the book changes
            // at t=10.0 and again at 10.1, one tell goes out at 10.0 and the second waits for
            // 10.25. Between tells, the map is rebuilt once a second.
            if (_dirty && t >= _tellAt)
            {
                // The version is recorded before sending, so a change made during the tell is seen
                // on the next tick.
                _dirty = false; _told = Book.Version; _tellAt = t + TellBatch;
                Map(); Dress(); TellEverybody();
            }
            else if (t >= _nextMap)
                Map();
        }

        /// <summary>Sasov as the world starts out. Once, so a saved book keeps its men.</summary>
        static void Seed()
        {
            // The flag is set before seeding so that a reentrant call does nothing.
            if (_seeded) return;
            _seeded = true;
            Book.Seed("sasov", SasovName, SasovArms, FactionLook.Sasov(), SasovLeader, "", true);
        }

        /// <summary>Body → faction rebuilt from the roster, and the men nobody is pulling whose bodies were
        /// destroyed told gone. A rebuild, not incremental, once a second or on every tell.</summary>
        static void Map()
        {
            _nextMap = Time.unscaledTime + 1f;
            // The whole map is rebuilt from the roster rather than patched, so bodies that left or
            // changed faction drop out without any bookkeeping.
            Bodies.Clear();
            foreach (var slot in Net.Roster.All)
            {
                var body = slot?.Body;
                if (body == null) continue;
                var f = Book.Of(slot.Account);
                if (f != null) Bodies[body] = f.Id;
            }

            // Gathered first, so nothing is removed from the dictionary while it is walked.
            Gone.Clear();
            // A destroyed Unity object compares equal to null through Unity's == operator even
            // though the C# reference remains. That is why such keys can still be found and
            // removed.
            foreach (var npc in Npcs.Keys)
                if (npc == null) Gone.Add(npc);
            if (Gone.Count == 0) return;
            var deadMen = new List<(uint, string)>();
            foreach (var npc in Gone)
            {
                Npcs.Remove(npc);
                if (NpcIds.TryGetValue(npc, out var id)) { NpcIds.Remove(npc); deadMen.Add((id, "")); }
            }
            TellMen(null, deadMen);
        }

        /// <summary>Puts the faction's coat on every living member and strips it off the rest, once per change.</summary>
        static void Dress()
        {
            foreach (var slot in Net.Roster.All)
            {
                // Dead or bodiless slots are skipped without a record, so they are dressed on a
                // later tell.
                if (slot?.Body == null || !slot.Body.IsAlive || string.IsNullOrEmpty(slot.Account)) continue;
                var f = Book.Of(slot.Account)?.Id;
                // A missing entry reads as null, so an account with no faction and no record is
                // skipped and never stripped. Accounts put out while offline are handled through
                // Unclad on arrival.
                Dressed.TryGetValue(slot.Account, out var at);
                if (f == at) continue; // nothing changed since
                if (f == null) FactionCoat.Strip(slot.Body); else FactionCoat.Wear(slot.Body);
                Dressed[slot.Account] = f;
            }
        }

        /// <summary>Remembers an account put out while offline, so his shirt comes off when he returns.</summary>
        internal static void PutOut(string account)
        {
            // Only accounts with no slot online are remembered. An online man's body is stripped
            // by Dress on the next tell.
            if (!string.IsNullOrEmpty(account) && Net.Roster.ByAccount(account) == null) Unclad.Add(account);
        }

        /// <summary>A faction that is gone from the book has its treasury disbanded. No-op when the faction
        /// is still on the book or was never one.</summary>
        internal static void MaybeGone(string faction)
        {
            if (!string.IsNullOrEmpty(faction) && Book.Get(faction) == null) Treasury.Disband(faction);
        }

        /// <summary>Bounds of the wire: counts that fit their fields, text lengths and the batching of tells.</summary>
        const int MaxToldLocal = 255, MaxToldMap = 65535, MaxFaction = 255;
        const int MaxToldMen = 1000, MaxTold = 400, MaxName = 96, MaxWhy = 200;
        const float TellBatch = 0.25f, WriteCooldown = 3f;
        const int TagRoll = 113, TagMine = 114, TagChoice = 116, TagMen = 117;

        static void TellEverybody()
        {
            var w = BitWriter.Rent(); WriteRoll(w); FactionNet.TellAll(TagRoll, w); w.Return();
            foreach (var slot in Net.Roster.All) TellMine(slot);
        }

        static void WriteRoll(BitWriter w)
        {
            int nf = Mathf.Min(Book.All.Count, MaxFaction);
            w.U8((byte)nf);
            for (int i = 0; i < nf; i++)
            {
                var f = Book.All[i];
                w.Str8(f.Id, MaxFaction);
                w.Str8(f.Name, MaxName);
                w.Str8(f.Arms, MaxFaction);
                // The member count is capped at 65535 to fit its U16 field.
                w.U16((ushort)Mathf.Min(f.Members.Count, MaxToldMap));
                w.Bool(f.Look != null);
                f.Look?.Write(w);
                int n = Mathf.Min(f.Allies.Count, MaxFaction);
                w.U8((byte)n);
                // The decrementing counter stops writing after n allies, so the number of names
                // matches the count byte already written.
                foreach (var ally in f.Allies)
                    if (n-- > 0) w.Str8(ally, MaxFaction);
            }
            var rows = new List<(ulong, Faction, FactionRank)>();
            foreach (var slot in Net.Roster.All)
            {
                var f = slot != null ? Book.Of(slot.Account) : null;
                // The rows are capped at MaxToldLocal (255) because their count goes out as a
                // single byte.
                if (f != null && rows.Count < MaxToldLocal) rows.Add((slot.Peer, f, f.RankOf(slot.Account)));
            }
            w.U8((byte)rows.Count);
            foreach (var (peer, f, rank) in rows)
            {
                w.U64(peer);
                w.Str8(f.Id, MaxFaction);
                w.U8((byte)rank);
            }
        }

        /// <summary>A man arriving is renamed in the book, re-dressed, told the men nobody is pulling and
        /// offered the choice of a side.</summary>
        static void OnArrived(Net.PlayerSlot slot, PlayerMovement body, SpawnCause cause)
        {
            if (!Deciding || slot == null || string.IsNullOrEmpty(slot.Account)) return;
            Seed();
            Book.Rename(slot.Account, NameOf(slot));
            // Dropping the record forces Dress to re-dress this account on the next tell.
            Dressed.Remove(slot.Account);
            // A returning account put out while away takes his shirt off.
            if (Unclad.Remove(slot.Account) && Book.Of(slot.Account) == null) FactionCoat.Strip(body);
            // Setting the tell time to zero makes the next tick send at once, whatever the batch
            // window.
            _dirty = true; _tellAt = 0f; // tell at once
            // Only a true arrival, not a respawn, gets the map of unpulled men sent to this slot
            // alone and the offer of a side.
            if (cause == SpawnCause.Join && NpcIds.Count > 0)
            {
                var men = new List<(uint, string)>();
                foreach (var kv in NpcIds)
                    if (kv.Key != null && Npcs.TryGetValue(kv.Key, out var f)) men.Add((kv.Value, f));
                TellMen(slot, men);
            }
            if (cause == SpawnCause.Join) OfferChoice(slot);
        }

        /// <summary>A character just made is offered the choice of a side.</summary>
        static void OnMade(Net.PlayerSlot slot, PlayerMovement body) { if (Deciding) OfferChoice(slot); }

        /// <summary>Asks a made character to choose a side, unless he has chosen, is in a faction or has asked to join one.</summary>
        static void OfferChoice(Net.PlayerSlot slot)
        {
            if (slot == null || string.IsNullOrEmpty(slot.Account) || !CharacterMaking.IsMade(slot)) return;
            if (Book.Chosen(slot.Account) || Book.Of(slot.Account) != null || Book.AskedOf(slot.Account) != null) return;
            var w = BitWriter.Rent();
            FactionNet.Tell(slot, TagChoice, w);
            w.Return();
        }

        static void OnDeparted(Net.PlayerSlot slot, LeaveReason why)
        {
            if (!Deciding || slot == null) return;
            if (!string.IsNullOrEmpty(slot.Account)) { Dressed.Remove(slot.Account); Wrote.Remove(slot.Account); }
            _dirty = true;
        }

        /// <summary>
        /// This always returns Deny.None. A refusal travels as text in the reply, and a null reason
        /// is written as an empty string, which the caller reads as success.
        /// </summary>
        static Deny Done(BitWriter reply, string why)
        {
            reply.Str8(why ?? "", MaxWhy);
            return Deny.None;
        }

        /// <summary>Signed in on the deciding side — the only men the book has to do with.</summary>
        static bool Fit(Net.PlayerSlot who) => Deciding && who != null && !string.IsNullOrEmpty(who.Account);

        /// <summary>
        /// All three arguments are read before any refusal, so an unfit caller still consumes the
        /// whole request. Mode 2 only changes the look, mode 1 founds, and any other mode is
        /// invalid.
        /// </summary>
        internal static Deny OnCharter(Net.PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            byte mode = args.U8();
            string name = args.Str8(MaxName);
            var look = Modes.Brawl.Arms.Read(ref args);
            if (!Fit(who)) return Deny.NotAllowed;
            Seed();
            if (mode == FactionNet.CharterArms)
            {
                return Done(reply, Book.SetLook(who.Account, look));
            }
            if (mode != FactionNet.CharterFound) return Deny.Invalid;
            if (who.Body == null || !who.Body.IsAlive) return Done(reply, "You cannot do that now.");
            // Order matters here: the book's checks come first, then the coin check, and payment
            // comes only after Found succeeds. A charter the book refuses therefore costs nothing.
            // With a fee of 200, a man holding 199 is refused before anything is written.
            string error = Book.CanFound(who.Account, name, look, out _);
            if (error != null) return Done(reply, error);
            // The fee is paid here, once, when the book accepts the charter.
            var inv = CharacterInventory.Of(who.Body);
            if (inv == null || !Money.CanAfford(FoundingFee, inv))
                return Done(reply, "You have too little coin for the charter.");
            error = Book.Found(who.Account, NameOf(who), name, look, out var made);
            if (error != null) return Done(reply, error);
            // This charges FoundingFee (200), not FoundingFeeGroschen.
            Money.Pay(FoundingFee, inv, null);
            CoinBook.Gone("fee.founding", FoundingFee, who.Body);
            Treasury.Found(made.Id, made.Name, who.Body.transform.position, who.Body);
            FactionNet.Said(who, "You founded {0}.", made.Name);
            return Done(reply, null);
        }

        internal static Deny OnAsk(Net.PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            string faction = args.Str8(MaxFaction);
            if (!Fit(who)) return Deny.NotAllowed;
            Seed();
            if (string.IsNullOrEmpty(faction))
            {
                Book.Withdraw(who.Account);
                // Choosing the wilds withdraws any ask and records the choice, so the offer of a
                // side is not made again.
                Book.Choose(who.Account); // the wilds too are an answer, and the ask is asked once
                return Done(reply, null);
            }
            string error = Book.Ask(who.Account, NameOf(who), faction);
            // Officers are told only when the ask was accepted, and only those online at rank
            // Captain or above.
            if (error == null) foreach (var lord in Officers(Book.Get(faction)))
                    FactionNet.Said(lord, "{0} asks to join {1}.", NameOf(who), Book.Get(faction).Name);
            return Done(reply, error);
        }

        internal static Deny OnAnswer(Net.PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            string account = args.Str8(MaxFaction);
            bool taken = args.Bool();
            if (!Fit(who)) return Deny.NotAllowed;
            string error = Book.Answer(who.Account, account, taken, out var f);
            // The asking account may be offline, in which case no slot is found for him.
            if (error == null) FactionNet.Said(Net.Roster.ByAccount(account), taken ? "{0} took you in." : "{0} turned you away.", f.Name);
            return Done(reply, error);
        }

        internal static Deny OnRank(Net.PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            string account = args.Str8(MaxFaction);
            var rank = (FactionRank)args.U8();
            // The cast to byte also rejects any value above Leader that the wire could carry.
            if (!Fit(who) || (byte)rank > (byte)FactionRank.Leader) return Deny.NotAllowed;
            // The faction is taken before SetRank. When the new rank is None, the account is no
            // longer on the book afterwards, so Book.Of would return null and Ranked could not
            // name the faction.
            var f = Book.Of(who.Account);
            string error = Book.SetRank(who.Account, account, rank);
            if (error != null) return Done(reply, error);
            Ranked(f, account, rank);
            return Done(reply, null);
        }

        /// <summary>Tells a man his new rank in the faction, or that he was put out of it.</summary>
        internal static void Ranked(Faction f, string account, FactionRank rank)
        {
            var slot = Net.Roster.ByAccount(account);
            if (f == null) return;
            // Being put out is recorded for Unclad so the shirt comes off when the account next
            // arrives.
            if (rank == FactionRank.None) { FactionNet.Said(slot, "You were put out of {0}.", f.Name); PutOut(account); return; }
            if (rank == FactionRank.Leader) FactionNet.Said(slot, "You lead {0} now.", f.Name);
            else FactionNet.Said(slot, "Your rank in {1}: {0}.", "~" + RankName(rank), f.Name);
        }

        internal static Deny OnLeave(Net.PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            if (!Fit(who)) return Deny.NotAllowed;
            string error = Book.Leave(who.Account, out var f, out bool abandoned);
            if (error != null) return Done(reply, error);
            FactionNet.Said(who, abandoned ? "{0} is no more." : "You left {0}.", f.Name);
            if (abandoned) MaybeGone(f.Id);
            return Done(reply, null);
        }

        internal static Deny OnWrite(Net.PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // Reads everything before any refusal.
            byte kind = args.U8();
            string faction = args.Str8(MaxFaction);
            ulong target = args.U64();
            int days = args.U8();
            string line = args.Str8(MaxFaction);
            if (!Fit(who)) return Deny.NotAllowed;
            if (who.Body == null || !who.Body.IsAlive) return Done(reply, "You cannot do that now.");
            float nowT = Time.unscaledTime;
            // The cooldown starts only when a letter is actually given, so refused attempts do not
            // hold the writer back.
            if (Wrote.TryGetValue(who.Account, out float heldUpTo) && nowT - heldUpTo < WriteCooldown)
                return Done(reply, "You cannot do that now.");
            var own = Book.Of(who.Account);
            var lordship = own?.RankOf(who.Account) ?? FactionRank.None;
            if (own == null) return Done(reply, "You are in no faction.");
            FactionLetter letter;
            switch (kind)
            {
                // Alliances are declared or ended only by the leader, never toward the writer's
                // own faction, and only when the current state allows it.
                case FactionNet.LetterAlliance or FactionNet.LetterEnding: // declare or revoke an alliance
                {
                    var them = Book.Get(faction);
                    if (lordship != FactionRank.Leader) return Done(reply, "Only the leader can do that.");
                    if (them == null || ReferenceEquals(them, own)) return Done(reply, "There is no such faction.");
                    bool now = own.Allies.Contains(them.Id);
                    if (kind == FactionNet.LetterAlliance && now) return Done(reply, "They are allies already.");
                    if (kind == FactionNet.LetterEnding && !now) return Done(reply, "They are not allies.");
                    letter = kind == FactionNet.LetterAlliance ? FactionLetters.OfAlliance(own, them, who, line)
                        : FactionLetters.OfEnding(own, them, who, line);
                    break;
                }
                case FactionNet.LetterConduct: // a safe conduct
                {
                    var man = Net.Roster.ByPeer(target);
                    if (lordship < FactionRank.Captain) return Done(reply, "Your rank is too low for that.");
                    if (man == null || ReferenceEquals(man, who) || string.IsNullOrEmpty(man.Account))
                        return Done(reply, "Nobody named.");
                    letter = FactionLetters.OfConduct(own, who, man,
                        Array.IndexOf(FactionNet.ConductDays, days) >= 0 ? days : 3, line);
                    break;
                }
                default: return Deny.Invalid;
            }
            if (!FactionLetters.Give(who, letter, NameOf(who), own.Name)) return Done(reply, "You cannot do that now.");
            Wrote[who.Account] = nowT;
            return Done(reply, null);
        }

        /// <summary>Tearing up or sealing a carried letter: an alliance letter is sealed by the leader of the
        /// faction it is addressed to, and the alliance is entered in the book.</summary>
        internal static Deny OnLetter(Net.PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var inst = new InstanceId(args.VarU());
            byte act = args.U8();
            string to = args.Str8(MaxFaction);
            if (!Fit(who)) return Deny.NotAllowed;

            // Only a stack the caller actually carries may be opened.
            var inv = who.Body != null ? CharacterInventory.Of(who.Body) : null;
            StackKey owned = default;
            if (inv != null)
                foreach (var key in inv.Rows)
                    if (key.Inst == inst) owned = key;
            var letter = owned.IsNone ? null : FactionLetters.Of(inst);
            if (letter == null) return Done(reply, "You do not carry it.");
            // Act 2 tears up one copy of the letter. Act 1 seals it, and only an alliance letter
            // addressed to the sealer's own faction can be sealed.
            if (act == FactionNet.ActTear) { inv.RemoveItem(owned, 1); return Done(reply, null); }
            if (act != FactionNet.ActSeal) return Deny.Invalid;
            var them = Book.Of(who.Account);
            var from = Book.Get(letter.From);
            if (letter.Kind != "alliance" || them == null || them.Id != letter.To) return Done(reply, "It is not for you to seal.");
            if (them.RankOf(who.Account) != FactionRank.Leader) return Done(reply, "Only the leader can do that.");
            if (from == null) return Done(reply, "There is no such faction.");
            // The book is entered before the letter is rewritten, so a refused alliance leaves the
            // letter unsealed.
            var error = Book.Ally(from.Id, them.Id);
            if (error != null) return Done(reply, error);
            FactionLetters.Rewrite(inst, FactionLetters.Sealing(letter, to));
            AlliesTold("{0} and {1} are allied.", from, them);
            return Done(reply, null);
        }

        /// <summary>A unique stack landing in an inventory, kept for the deliveries.</summary>
        static void OnRow(CharacterInventory inv, StackKey key, uint count)
        {
            // Only unique stacks that are actually gained are kept, because only these can be
            // letters.
            if (count == 0 || !key.IsUnique || !Deciding || inv == null) return;
            Arrived.Add((inv, key.Inst));
        }

        /// <summary>A letter ending an alliance ends it when it reaches the hand of the addressed faction's
        /// leader, and is marked as ended.</summary>
        static void Deliveries()
        {
            foreach (var (inv, inst) in Arrived)
            {
                if (inv == null) continue;
                var letter = FactionLetters.Of(inst);
                // Only letters of kind "end" act. Marking a letter "ended" keeps it from acting
                // when it lands again.
                if (letter == null || letter.Kind != "end") continue;
                var slot = Net.Roster.ByBody(inv.GetComponentInParent<Character>());
                var f = Book.Get(letter.To);
                var from = Book.Get(letter.From);
                // The letter ends the alliance only in the hands of the addressed faction's
                // present leader, and only while both factions still exist.
                if (slot != null && f != null && from != null && string.Equals(f.Leader, slot.Account, StringComparison.OrdinalIgnoreCase))
                {
                    letter.Kind = "ended";
                    FactionLetters.Rewrite(inst, letter);
                    // Only a landing that changes the book says it.
                    if (Book.Unally(from.Id, f.Id) == null)
                        AlliesTold("The alliance of {0} and {1} is ended.", from, f);
                }
            }
            // The list is cleared after every pass, so a landing that does not qualify is not
            // retried.
            Arrived.Clear();
        }

        /// <summary>The online men of the faction who may answer asks.</summary>
        static List<Net.PlayerSlot> Officers(Faction f)
        {
            var list = new List<Net.PlayerSlot>();
            if (f == null) return list;
            foreach (var slot in Net.Roster.All)
                if (slot != null && f.RankOf(slot.Account) >= FactionRank.Captain) list.Add(slot);
            return list;
        }

        public static string RankName(FactionRank rank)
        {
            // None and any unknown rank read as "Villager".
            return rank switch
            {
                FactionRank.Leader => "Leader",
                FactionRank.Commander => "Commander",
                FactionRank.Captain => "Captain",
                FactionRank.Member => "Member",
                _ => "Villager",
            };
        }

        /// <summary>The factions' save section. Capture returns null when there is nothing worth saving:
        /// not deciding, or an empty book. The unclad accounts ride with the book. Restore runs on phase 0.</summary>
        sealed class Section : IStoreSection
        {
            public string Key => "factions";

            public JToken Capture()
            {
                // Seeding before capture means a fresh world saves Šášov too.
                if (Deciding) Seed();
                // Nothing is saved off the deciding side or with an empty book, so an existing
                // save is not overwritten by an empty one.
                if (Book.All.Count == 0 || !Net.Authority.Decides) return null;
                var state = (JObject)Book.Capture();
                if (Unclad.Count > 0) state["unclad"] = new JArray(new List<string>(Unclad).ToArray());
                return state;
            }

            public void Restore(JToken data, int phase)
            {
                if (phase != 0) return;
                Book.Restore(data);
                // Unclad accounts are replaced by the saved set, not merged with it. Blank entries
                // are dropped.
                Unclad.Clear();
                if (data is JObject o && o["unclad"] is JArray a)
                    foreach (var t in a) if (!string.IsNullOrEmpty((string)t)) Unclad.Add((string)t);
                _seeded = false; // seed again over the restored book
                Seed();
            }
        }
    }
}

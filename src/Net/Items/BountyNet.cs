/*
 * Runs a faction bounty system across host and clients. Leaders spend treasury coin to post prices
 * on other players' heads, and those prices are paid to whoever kills the target. Callers on the
 * deciding side run the checks directly; clients send the same checks as requests and apply the
 * board, treasury rows, lead lists and popups that the host pushes as events. The host also sends
 * this state to joining players, writes it to saves, and uses a hidden Runner to resend lead lists
 * and return lapsed or owed coin to treasuries.
 */
using System;
using System.Collections.Generic;
using Core;
using Games;
using Interaction;
using Modes.Rp;
using Net.Persist;
using Net.Replication;
using Net.Wire;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using Storage;
using UI.Pixel;
using UnityEngine;
using World;

namespace Net.Items
{
    public static class BountyNet
    {
        /// <summary>
        /// Sent as a single byte by ChestOp and read back in OnChest; any value outside these three
        /// reaches the default branch of Do and is refused as Invalid.
        /// </summary>
        public enum Op : byte { ChangeLock = 0, Upgrade = 1, Lift = 2 }

        /// <summary>
        /// One row of the target picker filled by Names; Online is true when the account's roster
        /// slot currently has a body.
        /// </summary>
        public struct Person { public string Account, Name; public bool Online; }

        /// <summary>
        /// Seconds between the last hit and death within which the attacker still earns the bounty:
        /// a hit 16 s before the death earns nothing.
        /// </summary>
        public const float KillCredit = 15f;
        /// <summary>
        /// Reach for chest operations in world units; Do compares squared distance against 9, so a
        /// player standing 3.1 units away gets TooFar.
        /// </summary>
        private const float Hand = 3f;
        /// <summary>
        /// Caps the target list twice: on the host after sorting, and in the client's read loop, so
        /// a longer reply cannot grow the list past 100.
        /// </summary>
        private const int MostNames = 100;
        /// <summary>
        /// Once this many accounts are known, new accounts are ignored, but names of accounts
        /// already present can still be updated.
        /// </summary>
        private const int MostKnown = 2000;
        /// <summary>
        /// Key used for both the join-state section and the save section, so the two stay paired.
        /// </summary>
        private const string KeysSection = "treasuries";
        private const string BoardSection = "bounties";

        /// <summary>
        /// Account to display name, with case-insensitive keys so accounts that differ only in case
        /// share one entry; filled through Know, read by Names and Post, and saved with the board.
        /// </summary>
        private static readonly Dictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last comma-joined leader list sent to each remote slot, so TellLeads only sends when
        /// that list changes.
        /// </summary>
        private static readonly Dictionary<PlayerSlot, string> SentLeads = new Dictionary<PlayerSlot, string>();
        /// <summary>bounty coin given back for a price withdrawn while its treasury had no room, paid into the
        /// chest when room comes back.</summary>
        private static readonly Dictionary<string, int> Owed = new Dictionary<string, int>();
        /// <summary>
        /// Factions the local player leads, as last told by the host. Only OnLeads fills it, and it
        /// skips the deciding side, so this stays empty on the host.
        /// </summary>
        private static readonly HashSet<string> Mine = new HashSet<string>();
        /// <summary>
        /// Scratch lists reused between ticks; Paid holds a snapshot of the Owed keys so Lapse can
        /// change Owed while it walks them.
        /// </summary>
        private static readonly List<PlayerSlot> Slots = new List<PlayerSlot>();
        private static readonly List<string> Paid = new List<string>();
        /// <summary>
        /// Save snapshots taken when a host or server goes offline, so a save made after the
        /// session ended still holds the pre-wipe state.
        /// </summary>
        private static JToken _lastKeys, _lastBoard;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Handlers are attached by removing and then adding each one, so running Boot again
            // never leaves a duplicate subscription.
            Requests.Handle(Rpc.BountyChest, OnChest);
            Requests.Handle(Rpc.BountyNames, OnNames);
            Requests.Handle(Rpc.BountyPost, OnPost);
            Requests.Handle(Rpc.BountyDown, OnTakeDown);
            NetEvents.On(Ev.BountyChest, OnChestRow);
            NetEvents.On(Ev.BountyLeadChanged, OnLeads);
            NetEvents.On(Ev.BountyBoard, OnBoard);
            NetEvents.On(Ev.BountyTold, OnTold);
            JoinState.Write(KeysSection, WriteKeys);
            JoinState.Read(KeysSection, ReadKeys);
            JoinState.Write(BoardSection, WriteBoard);
            JoinState.Read(BoardSection, ReadBoard);
            Stores.Register(new Keys());
            Stores.Register(new Board());
            Damagable.AnyDied -= Died;
            Damagable.AnyDied += Died;
            Roster.Joined -= Joined;
            Roster.Joined += Joined;
            Roster.Left -= Left;
            Roster.Left += Left;
            Authority.Changed -= RoleChanged;
            Authority.Changed += RoleChanged;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Known.Clear();
            SentLeads.Clear();
            Owed.Clear();
            Mine.Clear();
            _role = Role.Offline;
            _runner = null;
            _lastBoard = null;
            _lastKeys = null;
        }

        static Role _role;
        static void RoleChanged(Role role)
        {
            // Board, treasury rows and leads on a client are copies of host state, so entering or
            // leaving the client role wipes them.
            if (role == Role.Client || _role == Role.Client) { Bounties.Clear(); Treasury.Rows.Clear(); Mine.Clear(); }
            if (role == Role.Offline && (_role == Role.Server || _role == Role.Host))
            {
                // Clearing the snapshots first matters: Capture returns the cached clone when
                // offline and one exists, so without this it would hand back an old snapshot.
                // Capturing has to happen before the wipe that follows.
                _lastKeys = null; _lastBoard = null;
                _lastKeys = new Keys().Capture(); _lastBoard = new Board().Capture();
                Bounties.Clear(); Treasury.Rows.Clear(); Known.Clear();
                Owed.Clear();
            }
            // Cleared on every role change so the next TellLeads resends every remote player's
            // lead list.
            SentLeads.Clear();
            _role = role;
            switch (role)
            {
                case Role.Offline: break;
                case Role.Client: break;
                // The default branch covers every role other than Offline and Client. Only that
                // side ticks TellLeads and Lapse, so it gets one hidden Runner that survives scene
                // loads.
                default:
                    if (_runner == null)
                    {
                        var go = new GameObject("Bounty Net") { hideFlags = HideFlags.HideAndDontSave };
                        UnityEngine.Object.DontDestroyOnLoad(go);
                        _runner = go.AddComponent<Runner>();
                    }
                    break;
            }
        }

        static Runner _runner;

        /// <summary>
        /// In-game minutes used to stamp and expire bounties; 0 when there is no clock, and Lapse
        /// skips expiry in that case.
        /// </summary>
        static double Now => WorldClock.Instance != null ? WorldClock.Instance.TotalMinutes : 0;

        public static bool ILead(string faction)
            => faction != null && Mine.Contains(faction);

        /// <summary>
        /// Adds each treasury the local body leads, then on a client also the host-sent factions; a
        /// faction found by both paths is listed once.
        /// </summary>
        public static List<string> MyLeads()
        {
            var list = new List<string>();
            var body = Roster.Local?.Body;
            foreach (var t in Treasury.All)
                if (t != null && !list.Contains(t.faction) && t.LedBy(body))
                    list.Add(t.faction);
            if (Authority.IsClient) foreach (var f in Mine) if (!list.Contains(f)) list.Add(f);
            return list;
        }

        public static string TitleOf(string faction)
        {
            var t = Treasury.Of(faction);
            if (t != null && !string.IsNullOrEmpty(t.title)) return t.title;
            // Falls back to the treasury's own title, then to a fixed label for one faction, then
            // to the raw faction id.
            return faction == "sasov" ? "Šášov castle" : faction;
        }

        /// <summary>
        /// The deciding side runs Do at once and toasts any refusal. A client sends the chest key
        /// and op, and on an accepted Lift adds the chest's weight to what it carries. The chest
        /// kind is read before sending so the reply callback does not depend on the treasury
        /// object.
        /// </summary>
        public static void ChestOp(Treasury t, Op op)
        {
            var body = Roster.Local?.Body;
            if (t == null || t.Chest == null || body == null) return;
            if (!Authority.IsClient)
            {
                var deny = Do(t, body, op);
                if (deny != Deny.None) ItemsClient.Toast(deny);
                return;
            }
            var args = BitWriter.Rent();
            args.U64(t.Chest.NetKey.Value);
            args.U8((byte)op);
            var kind = t.Chest.kind;
            Requests.Send(Rpc.BountyChest, args, null, (Deny result, ref BitReader payload) =>
            {
                if (result != Deny.None) { ItemsClient.Toast(result); return; }
                var b = Roster.Local?.Body;
                if (op == Op.Lift && b != null && b.Carrying != null) b.Carrying.Take(Treasury.HeavyOf(kind));
            });
            args.Return();
        }

        static Deny Do(Treasury t, Player.Character body, Op op)
        {
            // Checks run in order: alive, then within reach, then the op itself; Rekey reports
            // success as a bool, which is turned into NotAllowed here.
            if (body == null || !body.IsAlive) return Deny.Gone;
            if (((Vector2)body.transform.position - (Vector2)t.transform.position).sqrMagnitude > Hand * Hand) return Deny.TooFar;
            switch (op)
            {
                case Op.ChangeLock: return t.Rekey(body) ? Deny.None : Deny.NotAllowed;
                case Op.Upgrade: return t.Upgrade(body);
                case Op.Lift: return t.Lift(body);
                default: return Deny.Invalid;
            }
        }

        /// <summary>
        /// Done receives the refusal, the coin in the faction's chest and up to MostNames
        /// candidates. The client reads the reply in the order OnNames writes it: coin, count, then
        /// account, name and online flag for each entry.
        /// </summary>
        public static void AskNames(string faction, Action<Deny, int, List<Person>> done)
        {
            if (!Authority.IsClient)
            {
                var mine = new List<Person>();
                var deny = Names(Roster.Local, faction, out int had, mine);
                done?.Invoke(deny, had, mine);
                return;
            }
            var args = BitWriter.Rent();
            args.Str8(faction, 32);
            Requests.Send(Rpc.BountyNames, args, null, (Deny result, ref BitReader payload) =>
            {
                var list = new List<Person>();
                int coin = 0;
                // A refusal or a reply too short to hold the coin value leaves coin at 0 and the
                // list empty.
                if (result == Deny.None && payload.BitsLeft >= 8)
                {
                    coin = (int)payload.VarU();
                    uint many = payload.VarU();
                    for (int i = 0; i < many && i < MostNames; i++)
                        list.Add(new() { Account = payload.Str8(64), Name = payload.Str8(64), Online = payload.Bool() });
                }
                done?.Invoke(result, coin, list);
            });
            args.Return();
        }

        public static void Post(string faction, string target, int denars, Action<Deny> done)
        {
            if (!Authority.IsClient)
            {
                done?.Invoke(Post(Roster.Local, faction, target, denars));
                return;
            }
            var args = BitWriter.Rent();
            args.Str8(faction, 32);
            args.Str8(target, 64);
            // Negative amounts go out as 0, which the host then refuses because it is below the 40
            // denar minimum.
            args.VarU((uint)Mathf.Max(0, denars));
            Requests.Send(Rpc.BountyPost, args, null, (Deny result, ref BitReader payload) => done?.Invoke(result));
            args.Return();
        }

        public static void TakeDown(int id, Action<Deny> done)
        {
            if (!Authority.IsClient)
            {
                done?.Invoke(TakeDown(Roster.Local, id));
                return;
            }
            var args = BitWriter.Rent();
            args.VarU((uint)Mathf.Max(0, id));
            Requests.Send(Rpc.BountyDown, args, null, (Deny result, ref BitReader payload) => done?.Invoke(result));
            args.Return();
        }

        // ---- wire ----

        static void OnChestRow(uint tick, ref BitReader r)
        {
            // The row is always read, so the reader moves past it, but only a non-deciding side
            // applies it.
            var row = Treasury.Read(ref r);
            if (!Authority.Decides) Treasury.Heard(row);
        }

        static void OnLeads(uint tick, ref BitReader r)
        {
            // The count and names are read before the deciding-side check so the reader is fully
            // consumed; at most 16 factions are kept.
            uint many = r.VarU();
            var list = new List<string>();
            for (int i = 0; i < many && i < 16; i++) list.Add(r.Str8(32));
            if (Authority.Decides) return;
            Mine.Clear();
            Mine.UnionWith(list);
        }

        static void OnBoard(uint tick, ref BitReader r)
        {
            if (!Authority.Decides) Bounties.Read(ref r, Now);
        }

        static void OnTold(uint tick, ref BitReader r)
        {
            byte kind = r.U8();
            string name = r.Str8(64), by = r.Str8(64);
            int denars = (int)r.VarU();
            // Fields are read in the order Tell writes them: kind byte, name, poster, denars.
            if (!Authority.Decides) Show(kind, name, by, denars);
        }

        /// <summary>
        /// Kind 0 shows a claim card naming the target; any other kind shows the target a
        /// price-on-head card with the poster's title localized.
        /// </summary>
        static void Show(byte kind, string name, string by, int denars)
        {
            string coin = Money.Short(denars);
            if (kind == 0)
                Popups.QuestCard(PopupArt.Card.Completed, Loc.T("Bounty claimed"), $"{name} - {coin}");
            else
                Popups.QuestCard(PopupArt.Card.Started, Loc.T("A price on your head"), $"{Loc.T(by)} - {coin}");
        }

        static Deny OnChest(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // Both the key and the op are read before the treasury lookup, so a stale key still
            // consumes the whole request.
            var t = Treasury.Of(new WorldKey(args.U64()));
            var op = (Op)args.U8();
            if (t == null) return Deny.Gone;
            return Do(t, who?.Body, op);
        }

        static Deny OnNames(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var list = new List<Person>();
            var deny = Names(who, args.Str8(32), out int coin, list);
            if (deny != Deny.None) return deny;
            reply.VarU((uint)coin);
            reply.VarU((uint)list.Count);
            foreach (var p in list) { reply.Str8(p.Account, 64); reply.Str8(p.Name, 64); reply.Bool(p.Online); }
            return Deny.None;
        }

        static Deny OnPost(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            string faction = args.Str8(32), target = args.Str8(64);
            // Clamped before casting so a huge value cannot wrap negative: 3,000,000,000 becomes
            // 2,147,483,647, which Post then refuses as above 10000.
            int denars = (int)Math.Min(int.MaxValue, args.VarU());
            return Post(who, faction, target, denars);
        }

        static Deny OnTakeDown(PlayerSlot who, ref BitReader args, BitWriter reply)
            => TakeDown(who, (int)args.VarU());

        // ---- host side ----

        static Deny Leader(PlayerSlot who, string faction, out Player.Character body)
        {
            body = who?.Body;
            if (body == null || !body.IsAlive) return Deny.Gone;
            if (!BountyBoard.Near(body)) return Deny.TooFar;
            if (!FactionQuery.AtLeast(body, faction, FactionRank.Leader)) return Deny.NotAllowed;
            return Deny.None;
        }

        /// <summary>
        /// Returns the chest's coin and the candidates. Known is refreshed first. The caller's own
        /// account and unnamed entries are skipped, online players sort first and then by name
        /// ignoring case, and trimming comes after sorting, so offline players are cut first.
        /// </summary>
        static Deny Names(PlayerSlot who, string faction, out int coin, List<Person> into)
        {
            coin = 0;
            var deny = Leader(who, faction, out _);
            if (deny != Deny.None) return deny;
            var t = Treasury.Of(faction);
            if (t == null || t.Chest == null || t.Disbanded) return Deny.Gone;
            coin = TreasuryCoin.Total(t.Chest.Model);
            Learn();
            foreach (var pair in Known)
            {
                if (Bounties.Same(pair.Key, who.Account) || string.IsNullOrEmpty(pair.Value)) continue;
                into.Add(new Person { Account = pair.Key, Name = pair.Value, Online = Roster.ByAccount(pair.Key)?.Body != null });
            }
            into.Sort((a, b) => a.Online != b.Online ? (a.Online ? -1 : 1) : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            if (into.Count > MostNames) into.RemoveRange(MostNames, into.Count - MostNames);
            return Deny.None;
        }

        /// <summary>
        /// Every check runs before TreasuryCoin.Take, so a refused post never removes coin. The
        /// target must be a known, named account other than the poster, and the amount must be 40
        /// to 10000 inclusive: 39 and 10001 are Invalid. The target is then told the bounty's
        /// Denars as returned by Bounties.Post.
        /// </summary>
        static Deny Post(PlayerSlot who, string faction, string target, int denars)
        {
            var deny = Leader(who, faction, out _);
            if (deny != Deny.None) return deny;
            var t = Treasury.Of(faction);
            if (t == null || t.Chest == null || t.Disbanded) return Deny.Gone;
            Learn();
            if (string.IsNullOrEmpty(target) || Bounties.Same(target, who.Account) || !Known.TryGetValue(target, out var name) || string.IsNullOrEmpty(name))
                return Deny.Invalid;
            if (denars < 40 || denars > 10000) return Deny.Invalid;
            if (!Bounties.HasRoom(faction, target)) return Deny.NoRoom;
            if (!TreasuryCoin.Take(t.Chest.Model, denars)) return Deny.NoMoney;
            CoinBook.Moved("bounty.posted", denars);
            var b = Bounties.Post(faction, t.title, target, name, denars, Now);
            Debug.Log($"[bounty] {who.Name} ({who.Account}) posted {denars} d of {faction}'s on {name} ({target}): {b.Denars} d now");
            Broadcast();
            Tell(Roster.ByAccount(target), 1, name, t.title, b.Denars);
            return Deny.None;
        }

        /// <summary>
        /// Only leaders of the bounty's own faction can remove it; the coin goes back through
        /// Refund, which may leave part of it owed.
        /// </summary>
        static Deny TakeDown(PlayerSlot who, int id)
        {
            var b = Bounties.Find(id);
            if (b == null) return Deny.Gone;
            var deny = Leader(who, b.Faction, out _);
            if (deny != Deny.None) return deny;
            Bounties.Remove(b);
            Refund(b);
            Debug.Log($"[bounty] {who.Name} took down {b.Faction}'s {b.Denars} d on {b.TargetName}");
            Broadcast();
            return Deny.None;
        }

        /// <summary>every price on this account's head pulled down and returned to the chest that paid it in,
        /// only those of one faction when one is given; returns how many came down, their denars and the
        /// display name.</summary>
        public static int Clear(string account, string faction, out int denars, out string name)
        {
            denars = 0;
            name = null;
            int taken = 0;
            foreach (var b in new List<Bounty>(Bounties.All))
                if (Bounties.Same(b.Target, account) && (faction == null || b.Faction == faction))
                {
                    Bounties.Remove(b);
                    Refund(b);
                    denars += b.Denars;
                    name = b.TargetName;
                    taken++;
                }
            if (taken > 0) Broadcast();
            return taken;
        }

        /// <summary>back into the treasury it came out of, or set aside while that treasury cannot take it.</summary>
        static void Refund(Bounty b)
        {
            var t = Treasury.Of(b.Faction);
            // Put returns what did not fit, so a 500 refund into a chest with room for 320 leaves
            // 180 added to Owed for that faction; a missing treasury or chest owes the whole sum.
            // The coin log always records the full refund.
            int left = t != null && t.Chest != null ? TreasuryCoin.Put(t.Chest.Model, b.Denars) : b.Denars;
            CoinBook.Moved("bounty.back", b.Denars);
            if (left > 0)
                Owed[b.Faction] = (Owed.TryGetValue(b.Faction, out var n) ? n : 0) + left;
        }

        static void Died(Damagable dead)
        {
            // Only an online deciding side pays claims, and only when the victim is a player body
            // whose account has a price on it.
            if (!Authority.Online || !Authority.Decides || dead == null
                || dead.Owner is not Player.PlayerMovement victimsBody) return;
            string body = Roster.ByBody(victimsBody)?.Account;
            if (body == null || Bounties.OnHead(body) <= 0) return;
            Player.Character killer = Time.time - dead.LastAttackerAt <= KillCredit ? dead.LastAttacker : null;
            var slot = Roster.ByBody(killer);
            // Claims are refused for a kill with no credited attacker, a self-kill, or a killer on
            // the victim's own account. Otherwise every price on the head is taken and paid at
            // once.
            if (slot == null || slot.Body == null || (object)killer == victimsBody || Bounties.Same(slot.Account, body)) return;
            var taken = Bounties.TakeOn(body);
            int denars = 0;
            foreach (var b in taken) denars += b.Denars;
            string name = taken.Count > 0 ? taken[0].TargetName : "";
            Pay(slot.Body, denars);
            CoinBook.Moved("bounty.paid", denars);
            Debug.Log($"[bounty] {slot.Name} ({slot.Account}) claimed {denars} d on {name} ({body})");
            Broadcast();
            Tell(slot, 0, name, "", denars);
        }

        /// <summary>
        /// Host-side posting with no leader, reach, or amount checks; any refusal returns false and
        /// sends no popup to the target.
        /// </summary>
        public static bool PostFor(string faction, string target, string name, int denars)
        {
            var t = Treasury.Of(faction);
            if (t == null || t.Chest == null || t.Disbanded || string.IsNullOrEmpty(target)
                || !Bounties.HasRoom(faction, target) || !TreasuryCoin.Take(t.Chest.Model, denars)) return false;
            CoinBook.Moved("bounty.posted", denars);
            Bounties.Post(faction, t.title, target, name, denars, Now);
            Broadcast();
            return true;
        }

        /// <summary>
        /// Pays the killer every price on the target and returns the total; returns 0 when the
        /// killer has no slot or body, or the target has no price.
        /// </summary>
        public static int PayOut(string target, Player.Character killer)
        {
            var slot = Roster.ByBody(killer);
            if (slot == null || slot.Body == null || Bounties.OnHead(target) <= 0) return 0;
            var taken = Bounties.TakeOn(target);
            int total = 0;
            foreach (var b in taken) total += b.Denars;
            Pay(slot.Body, total);
            CoinBook.Moved("bounty.paid", total);
            Broadcast();
            Tell(slot, 0, taken.Count > 0 ? taken[0].TargetName : "", "", total);
            return total;
        }

        /// <summary>
        /// Gives the coin, then measures how much actually arrived in the inventory; the rest is
        /// dropped as coin items at the body. For example, 250 left and a coin worth 100 spawns two
        /// of them and leaves 50 for the next coin kind.
        /// </summary>
        static void Pay(Player.Character body, int denars)
        {
            var inv = CharacterInventory.Of(body);
            if (inv == null || denars <= 0) return;
            int added = Money.Total(inv);
            Money.Give(denars, inv);
            int left = denars - (Money.Total(inv) - added);
            for (int i = 0; i < Money.Coins.Length && left > 0; i++)
            {
                int n = left / Money.Coins[i].Value;
                var data = Money.Coin(i);
                if (n <= 0 || data == null) continue;
                WorldItems.Spawn(data, n, (Vector2)body.transform.position, default, default);
                left -= n * Money.Coins[i].Value;
            }
        }

        /// <summary>kind 0 claimed, 1 posted</summary>
        static void Tell(PlayerSlot to, byte kind, string name, string by, int denars)
        {
            if (to == null) return;
            if (to.IsLocal) { Show(kind, name, by, denars); return; }
            var m = BitWriter.Rent();
            m.U8(kind);
            m.Str8(name, 64);
            m.Str8(by, 64);
            m.VarU((uint)Mathf.Max(0, denars));
            NetEvents.ToOwner(to, Ev.BountyTold, m);
            m.Return();
        }

        /// <summary>
        /// Called on a treasury row change; only an online deciding side sends the row to everyone.
        /// </summary>
        public static void RowChanged(Treasury.Row row)
        {
            if (row == null || !Authority.Online || !Authority.Decides) return;
            var m = BitWriter.Rent();
            Treasury.Write(m, row);
            NetEvents.ToAll(Ev.BountyChest, m);
            m.Return();
        }

        static void Broadcast()
        {
            // Each broadcast sends the whole board stamped with the current in-game minute, not
            // just the change.
            if (!Authority.Online || !Authority.Decides) return;
            var m = BitWriter.Rent();
            Bounties.Write(m, Now);
            NetEvents.ToAll(Ev.BountyBoard, m);
            m.Return();
        }

        // ---- the leader list and the rosters ----

        static void Joined(PlayerSlot slot)
        {
            // Names are recorded on both join and leave, so players stay targetable after they
            // disconnect.
            if (Authority.Decides && slot != null) Know(slot.Account, CharacterName.Of(slot));
        }

        static void Left(PlayerSlot slot)
        {
            // The sent-list entry is dropped on leave, so a returning player is told their leads
            // again.
            SentLeads.Remove(slot);
            if (Authority.Decides && slot != null) Know(slot.Account, CharacterName.Of(slot));
        }

        static void Know(string account, string name)
        {
            // Empty accounts or names and the literal account "local" are never stored.
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(name) || account == "local") return;
            if (Known.Count >= MostKnown && !Known.ContainsKey(account)) return;
            Known[account] = name;
        }

        /// <summary>
        /// Gathers accounts from the roster and the character store, then refreshes the name of
        /// every known account. Iterating a copy of the keys lets the loop overwrite entries
        /// without changing the dictionary it is enumerating.
        /// </summary>
        static void Learn()
        {
            foreach (var s in Roster.All) if (s != null) Know(s.Account, CharacterName.Of(s));
            if (CharacterStore.Store != null)
                foreach (var pair in CharacterStore.Store.Live)
                {
                    if (pair.Value == null) continue;
                    Know(pair.Key, CharacterName.OfAccount(pair.Key) ?? pair.Value.Name);
                }
            var keys = new List<string>(Known.Keys);
            foreach (var account in keys)
            {
                string named = CharacterName.OfAccount(account);
                if (named != null && named.Length > 0) Known[account] = named;
            }
        }

        // ---- join state ----

        static bool WriteKeys(PlayerSlot who, BitWriter data)
        {
            // Returning false sends nothing for this section when there are no rows; otherwise a
            // count followed by each row.
            if (Treasury.Rows.Count == 0) return false;
            data.VarU((uint)Treasury.Rows.Count);
            foreach (var row in Treasury.Rows.Values) Treasury.Write(data, row);
            return true;
        }

        static void ReadKeys(ref BitReader data)
        {
            uint many = data.VarU();
            // Reads at most 256 rows, whatever count the sender wrote.
            for (int i = 0; i < many && i < 256; i++) Treasury.Heard(Treasury.Read(ref data));
        }

        static bool WriteBoard(PlayerSlot who, BitWriter data)
        {
            if (Bounties.All.Count == 0) return false;
            Bounties.Write(data, Now);
            return true;
        }

        static void ReadBoard(ref BitReader data)
            => Bounties.Read(ref data, Now);

        static void TellLeads()
        {
            // Builds, for each remote player with a body, a comma-joined list of the factions they
            // lead, and sends it only when it differs from the last one sent. An empty list still
            // goes out as count 0, so a demoted client's lead list is cleared. With no treasuries
            // at all, nothing is sent.
            if (Treasury.All.Count == 0) return;
            Slots.Clear();
            Slots.AddRange(Roster.All);
            foreach (var slot in Slots)
            {
                if (slot == null || slot.IsLocal || slot.Body == null) continue;
                string list = "";
                foreach (var t in Treasury.All)
                    if (t != null && FactionQuery.AtLeast(slot.Body, t.faction, FactionRank.Leader))
                        list += (list.Length > 0 ? "," : "") + t.faction;
                if (SentLeads.TryGetValue(slot, out var had) && had == list) continue;
                SentLeads[slot] = list;
                string[] factions = list.Length > 0 ? list.Split(',') : System.Array.Empty<string>();
                var m = BitWriter.Rent();
                m.VarU((uint)factions.Length);
                foreach (string f in factions) m.Str8(f, 32);
                NetEvents.ToOwner(slot, Ev.BountyLeadChanged, m);
                m.Return();
            }
        }

        static void Lapse()
        {
            if (WorldClock.Instance != null)
            {
                // Lapsed prices go back through Refund and trigger one broadcast; with no clock
                // this step is skipped, but owed coin is still retried.
                var lapsed = Bounties.TakeLapsed(Now);
                if (lapsed != null)
                {
                    foreach (var b in lapsed)
                    {
                        Refund(b);
                        Debug.Log($"[bounty] {b.Faction}'s {b.Denars} d on {b.TargetName} lapsed, back to the treasury");
                    }
                    Broadcast();
                }
            }
            if (Owed.Count == 0) return;
            Paid.Clear();
            Paid.AddRange(Owed.Keys);
            // Retries owed coin every tick: 180 owed to a chest with room for 100 leaves 80 owed,
            // and a faction is dropped once nothing remains.
            foreach (var faction in Paid)
            {
                var t = Treasury.Of(faction);
                if (t == null || t.Chest == null) continue;
                int left = TreasuryCoin.Put(t.Chest.Model, Owed[faction]);
                if (left > 0) Owed[faction] = left;
                else Owed.Remove(faction);
            }
        }

        /// <summary>
        /// Save section shaped as chests keyed by faction plus owed coin per faction. Clients save
        /// nothing, an offline host saves a copy of its session-end snapshot, and when both maps
        /// are empty there is no section.
        /// </summary>
        sealed class Keys : IStoreSection
        {
            public string Key => KeysSection;

            public JToken Capture()
            {
                if (Authority.IsClient) return null;
                if (!Authority.Online && _lastKeys != null) return _lastKeys.DeepClone();
                var chests = new JObject();
                foreach (var row in Treasury.Rows.Values)
                    chests[row.Faction] = Treasury.ToJson(row);
                var owed = new JObject();
                foreach (var pair in Owed)
                    if (pair.Value > 0) owed[pair.Key] = pair.Value;
                return chests.Count > 0 || owed.Count > 0 ? new JObject { ["chests"] = chests, ["owed"] = owed } : null;
            }

            public void Restore(JToken data, int phase)
            {
                // Only phase 0 applies. Clearing the snapshot makes later saves reflect live
                // state, and owed amounts replace the current ones, with negatives read as 0.
                if (phase != 0 || Authority.IsClient || data is not JObject o) return;
                _lastKeys = null;
                if (o["chests"] is JObject chests)
                    foreach (var pair in chests)
                        Treasury.Heard(Treasury.FromJson(pair.Key, pair.Value));
                Owed.Clear();
                if (o["owed"] is JObject owed)
                    foreach (var pair in owed)
                        Owed[pair.Key] = Math.Max(0, (int)pair.Value);
            }
        }

        /// <summary>
        /// Saves the board as Bounties captures it, plus a people map of Known, so offline players
        /// can still be targeted after a reload.
        /// </summary>
        sealed class Board : IStoreSection
        {
            public string Key => BoardSection;

            public JToken Capture()
            {
                if (Authority.IsClient) return null;
                if (!Authority.Online && _lastBoard != null) return _lastBoard.DeepClone();
                var j = (JObject)Bounties.Capture();
                var people = new JObject();
                foreach (var pair in Known) people[pair.Key] = pair.Value;
                j["people"] = people;
                return j;
            }

            public void Restore(JToken data, int phase)
            {
                if (phase != 0 || Authority.IsClient) return;
                _lastBoard = null;
                Bounties.Restore(data);
                // Names are restored through Know, so the empty-name, "local" and size-cap rules
                // apply to loaded data too.
                if (data is JObject o && o["people"] is JObject people)
                    foreach (var pair in people)
                        Know(pair.Key, (string)pair.Value);
            }
        }

        /// <summary>
        /// Ticks only while online on the deciding side, using unscaled time so pausing does not
        /// stop it: leads every 2 s and expiry every 5 s, and both fire on the first frame because
        /// the timers start at 0.
        /// </summary>
        sealed class Runner : MonoBehaviour
        {
            float _leadsAt, _lapseAt;

            void Update()
            {
                if (!Authority.Online || !Authority.Decides) return;
                float now = Time.unscaledTime;
                if (now >= _leadsAt) { _leadsAt = now + 2; TellLeads(); }
                if (now >= _lapseAt) { _lapseAt = now + 5; Lapse(); }
            }

            void OnDestroy()
            {
                // Clears the static reference only when it points at this instance, so destroying
                // a stray copy cannot drop the live one.
                if (_runner == this) _runner = null;
            }
        }
    }
}

/*
 * Synchronises chest storage between the deciding host and guests. A guest calls Ask. The server's
 * OnOpen checks reach, builds a LocalStorageLink, records the viewer and replies with ownership
 * and a JSON snapshot. The guest restores that snapshot and wraps it in a RemoteStorageLink. Guest
 * moves, shifts, take-alls and key turns are dry-run on copies and, when they would succeed, sent
 * as requests that the server checks again against its own link. The server pushes snapshots to
 * each watcher of a changed chest and lid state to players in range, while a polling Runner drops
 * players who walk away and catches changes made elsewhere.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Net.Items
{
    /// <summary>
    /// How a chest's contents travel between machines: one watched window per player, and a model
    /// that follows it (moves → the actor's confirmation; lids → everyone near).
    /// </summary>
    public static class ContainersNet
    {
        // ---------------------------------------------------------------- setup

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Each request kind maps to a server-side handler below; a handler gets the sender's
            // slot, the argument reader and a reply writer, and returns a Deny.
            Requests.Handle(RequestKind.ContainerOpen, OnOpen);
            Requests.Handle(RequestKind.ContainerClose, OnClose);
            Requests.Handle(RequestKind.ContainerMove, OnMove);
            Requests.Handle(RequestKind.ContainerShift, OnShift);
            Requests.Handle(RequestKind.ContainerAll, OnAll);
            Requests.Handle(RequestKind.ContainerTurn, OnTurn);
            // Only guests act on these events: each handler returns at once when
            // Authority.Decides, so the host ignores its own broadcasts.
            NetEvents.On(NetEventKind.ContainerState, OnContainer, false);
            NetEvents.On(NetEventKind.ContainerLid, OnLid, false);
            // Removing before adding keeps Left subscribed once, even if Boot runs more than once
            // in the same domain.
            Roster.Left -= Left;
            Roster.Left += Left;
        }

        /// <summary>
        /// Unity calls SubsystemRegistration before BeforeSceneLoad, so viewers, sent baselines and
        /// the runner reference from an earlier play session are cleared before Boot registers
        /// handlers.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Viewing.Clear();
            Sent.Clear();
            _runner = null;
        }

        // ---------------------------------------------------------------- kinds

        /// <summary>
        /// Ask the server to open a chest's window here. The reply carries whose the chest is and a
        /// snapshot, and opens the window over a remote link; if that fails, the chest is let go again.
        /// </summary>
        public static bool Ask(Interaction.Chest chest, Player.Character actor)
        {
            // Returns false without sending when there is no chest or actor or the chest has no
            // network key; true only means the request went out.
            if (chest == null || actor == null || chest.NetKey.IsNone) return false;
            var b = Net.Wire.BitWriter.Rent();
            b.U64(chest.NetKey.Value);
            Requests.Send(RequestKind.ContainerOpen, b, null, (Deny result, ref Net.Wire.BitReader r) =>
            {
                // A denial, or a chest or actor destroyed while waiting, drops the reply.
                if (result != Deny.None || chest == null || actor == null) return;
                // Reply layout matches OnOpen: one byte of ownership, then the snapshot string.
                var whose = (Storage.Ownership)r.U8();
                ReadSnapshot(ref r, chest);
                var inv = Player.CharacterInventory.Of(actor);
                // If the window can't be opened, Closed tells the server to release the viewer
                // entry it just created.
                if (inv == null || !Interaction.StorageWindow.OpenWith(chest, actor,
                        new RemoteStorageLink(chest, Interaction.BagStore.Side(inv), whose))) Closed(chest);
            });
            b.Return();
            return true;
        }

        /// <summary>Stop watching: tell the server to let go of the chest.</summary>
        public static void Closed(Interaction.Chest chest)
        {
            // There is nothing to release for a chest without a network key.
            if (chest == null || chest.NetKey.IsNone) return;
            var b = Net.Wire.BitWriter.Rent();
            b.U64(chest.NetKey.Value);
            Requests.Send(RequestKind.ContainerClose, b, null);
            b.Return();
        }

        // ---------------------------------------------------------------- moves

        internal static void SendMove(Interaction.Chest chest, Storage.StoreSide side, RP.Items.ItemStack what,
            int index, int toSlot, int n)
        {
            // Wire layout read back by OnMove: key, side byte, item id and tag, signed slot hint,
            // signed target slot, unsigned count. The stack's own count is not sent; the server
            // locates the item by id and tag.
            var b = Net.Wire.BitWriter.Rent();
            b.U64(chest.NetKey.Value);
            b.U8((byte)side);
            WriteStack(b, what);
            // index and toSlot go signed so a target of -1 survives the trip; the count goes
            // unsigned.
            b.VarS(index);
            b.VarS(toSlot);
            b.VarU((uint)n);
            Requests.Send(RequestKind.ContainerMove, b, null);
            b.Return();
        }

        /// <summary>
        /// Box-only reorder; the layout of key, from, to and count matches OnShift, which clamps
        /// each value to int.MaxValue.
        /// </summary>
        internal static void SendShift(Interaction.Chest chest, int from, int to, int n)
        {
            var b = Net.Wire.BitWriter.Rent();
            b.U64(chest.NetKey.Value);
            b.VarU((uint)from);
            b.VarU((uint)to);
            b.VarU((uint)n);
            Requests.Send(RequestKind.ContainerShift, b, null);
            b.Return();
        }

        /// <summary>
        /// Take-all from one side; OnAll rejects any side byte other than Bag or Box.
        /// </summary>
        internal static void SendAll(Interaction.Chest chest, Storage.StoreSide side)
        {
            var b = Net.Wire.BitWriter.Rent();
            b.U64(chest.NetKey.Value);
            b.U8((byte)side);
            Requests.Send(RequestKind.ContainerAll, b, null);
            b.Return();
        }

        /// <summary>
        /// open true asks the server to Unlock, false to Relock; see OnTurn.
        /// </summary>
        internal static void SendTurn(Interaction.Chest chest, bool open)
        {
            var b = Net.Wire.BitWriter.Rent();
            b.U64(chest.NetKey.Value);
            b.Bool(open);
            Requests.Send(RequestKind.ContainerTurn, b, null);
            b.Return();
        }

        // ---------------------------------------------------------------- to the guests

        private const float Slack = 1f;

        /// <summary>
        /// Guest side of Changed: restores the full snapshot into the local chest model and
        /// refreshes the open window's ownership if that window shows this chest.
        /// </summary>
        static void OnContainer(uint tick, ref Net.Wire.BitReader r)
        {
            if (Authority.Decides) return;
            var chest = Interaction.Chest.Find(new Net.Wire.WorldKey(r.U64()));
            var whose = (Storage.Ownership)r.U8();
            // Read even when the chest isn't found, so the whole message is consumed; ReadSnapshot
            // ignores a null chest.
            ReadSnapshot(ref r, chest);
            if (chest != null && Interaction.StorageWindow.Link is RemoteStorageLink link
                                                             && link.Chest == chest) link.Whose = whose;
        }

        // ---------------------------------------------------------------- who's watching

        private static readonly Dictionary<PlayerSlot, Viewer> Viewing = new Dictionary<PlayerSlot, Viewer>();
        /// <summary>
        /// Last version and lock state broadcast per chest; Runner compares against it to spot
        /// changes that didn't come through these handlers. Entries exist only while someone
        /// watches the chest.
        /// </summary>
        private static readonly Dictionary<Interaction.Chest, (int version, bool locked)> Sent
            = new Dictionary<Interaction.Chest, (int, bool)>();

        /// <summary>The lid travels to everyone near, not just the watchers.</summary>
        private const float LidSeen = 14f;

        /// <summary>
        /// Applies the lid on guests; a chest that can't be found here is skipped after the message
        /// is read.
        /// </summary>
        static void OnLid(uint tick, ref Net.Wire.BitReader r)
        {
            if (Authority.Decides) return;
            var chest = Interaction.Chest.Find(new Net.Wire.WorldKey(r.U64()));
            bool open = r.Bool();
            if (chest != null) chest.Lid(open);
        }

        /// <summary>
        /// A player leaving the roster loses their window, just as when walking away.
        /// </summary>
        static void Left(PlayerSlot slot) => Stop(slot);

        /// <summary>A player has a window; the server keeps the link it opened.</summary>
        sealed class Viewer { public Interaction.Chest chest; public Storage.LocalStorageLink link; public Player.Character body; }

        // ---------------------------------------------------------------- server: windows/moves

        static Viewer Open(PlayerSlot who, Net.Wire.WorldKey key)
        {
            // Returns the viewer only if the player has a window on exactly this chest and is
            // still in reach; otherwise the handlers answer TooFar.
            if (who == null || !Viewing.TryGetValue(who, out var v) || v.chest == null || v.chest.NetKey != key)
                return null;
            return Near(v.body, v.chest) ? v : null;
        }

        /// <summary>In reach — with the client's own slack, so a step away doesn't slam it shut.</summary>
        static bool Near(Player.Character body, Interaction.Chest chest)
        {
            // Dead bodies and disabled chests are never in reach.
            if (body == null || !body.IsAlive || chest == null || !chest.isActiveAndEnabled) return false;
            Vector2 at = body.transform.position;
            var col = chest.GetComponent<Collider2D>();
            // Distance is measured to the nearest point of an enabled 2D collider, so a large
            // chest is reachable from its edge; without one, it is measured to its transform
            // position.
            Vector2 pt = col != null && col.enabled ? col.ClosestPoint(at) : (Vector2)chest.transform.position;
            // Example: if HaulRange were 2, the server would accept distances up to 3 units.
            return Vector2.Distance(at, pt) <= Interaction.Chest.HaulRange + Slack;
        }

        /// <summary>
        /// Server side of Ask. Reach is checked before anything changes, and a body without an
        /// inventory is Invalid.
        /// </summary>
        static Deny OnOpen(PlayerSlot who, ref Net.Wire.BitReader args, Net.Wire.BitWriter reply)
        {
            var chest = Interaction.Chest.Find(new Net.Wire.WorldKey(args.U64()));
            var body = who != null ? who.Body : null;
            if (chest == null || !Near(body, chest)) return Deny.TooFar;
            var inv = Player.CharacterInventory.Of(body);
            if (inv == null) return Deny.Invalid;
            // A player watches at most one chest: any earlier window is released, and its lid
            // broadcast, before the new one is recorded.
            Stop(who);
            var whose = chest.WhoseTo(body);
            var side = Interaction.BagStore.Side(inv);
            var model = chest.Model;

            // The server-side link acts on the real bag side and chest model as this body, with
            // ownership computed for it.
            var link = new Storage.LocalStorageLink(side, model, Interaction.Chest.ActorId(body), whose);
            // Theft reports and key turns made through this link are passed on to the window's
            // theft handling and the chest.
            link.Stolen += (taken, call) => Interaction.StorageWindow.Theft(chest, body, taken, call);
            link.Turned += open => chest.Turned(open);

            Viewing[who] = new Viewer { chest = chest, link = link, body = body };
            // Baseline for Runner, so this open doesn't cause an immediate resend.
            Sent[chest] = (chest.Model.Version, chest.Model.Lock.Locked);
            // A chest whose lock still holds stays shut; the lid is broadcast either way, so
            // nearby players match the server.
            if (!chest.Model.Lock.Holds) chest.Opened(true);
            Lid(chest);

            reply.U8((byte)whose);
            WriteSnapshot(reply, chest);
            // Starts the poller the first time a window opens.
            Run();
            return Deny.None;
        }

        static Deny OnClose(PlayerSlot who, ref Net.Wire.BitReader args, Net.Wire.BitWriter reply)
        {
            var key = new Net.Wire.WorldKey(args.U64());
            // A close for any chest other than the one being watched is ignored, so a late close
            // can't end a newer window; the answer is always None.
            if (who != null && Viewing.TryGetValue(who, out var v) && v.chest != null && v.chest.NetKey == key) Stop(who);
            return Deny.None;
        }

        static Deny OnMove(PlayerSlot who, ref Net.Wire.BitReader args, Net.Wire.BitWriter reply)
        {
            var v = Open(who, new Net.Wire.WorldKey(args.U64()));
            var side = (Storage.StoreSide)args.U8();
            var what = ReadStack(ref args);
            int index = args.VarS();
            int to = args.VarS();
            // The count arrives unsigned and is clamped before the cast: 3000000000 becomes
            // 2147483647 rather than a negative int.
            int n = (int)System.Math.Min(int.MaxValue, args.VarU());
            if (v == null) return Deny.TooFar;
            if (side != Storage.StoreSide.Bag && side != Storage.StoreSide.Box) return Deny.Invalid;
            // A target of -1 passes; any other target must be a box slot index. The source index
            // isn't bounds-checked here because Find replaces it.
            if (n <= 0 || to < -1 || to >= v.chest.Model.Count) return Deny.Invalid;

            // The slot travels, but the item decides: a guest's list may be out of date.
            var from = side == Storage.StoreSide.Bag ? v.link.Bag : v.link.Box;
            // Example: the guest sent index 2 for an item now in bag row 0; row 2 no longer
            // matches, so on a non-fixed side the search returns 0.
            int at = Find(from, what, index);
            if (at < 0) return Deny.Gone;
            // The move runs on the server's link with the resolved index; its own denial goes into
            // the reply byte, while the request itself answers None.
            var result = v.link.Move(side, at, to, n);
            reply.U8((byte)result.Deny);
            // Broadcast even when nothing moved, which also brings a guest with a stale dry run
            // back in line.
            Changed(v.chest);
            return Deny.None;
        }

        static Deny OnShift(PlayerSlot who, ref Net.Wire.BitReader args, Net.Wire.BitWriter reply)
        {
            var v = Open(who, new Net.Wire.WorldKey(args.U64()));
            // Clamping to int.MaxValue keeps these non-negative, so only the upper bounds need
            // checking.
            int from = (int)System.Math.Min(int.MaxValue, args.VarU());
            int to = (int)System.Math.Min(int.MaxValue, args.VarU());
            int n = (int)System.Math.Min(int.MaxValue, args.VarU());
            if (v == null) return Deny.TooFar;
            if (from >= v.chest.Model.Count || to >= v.chest.Model.Count || n <= 0) return Deny.Invalid;
            // The Shift result isn't reported back; watchers see the outcome in the snapshot
            // Changed sends.
            v.link.Shift(Storage.StoreSide.Box, from, to, n);
            Changed(v.chest);
            return Deny.None;
        }

        static Deny OnAll(PlayerSlot who, ref Net.Wire.BitReader args, Net.Wire.BitWriter reply)
        {
            var v = Open(who, new Net.Wire.WorldKey(args.U64()));
            var side = (Storage.StoreSide)args.U8();
            if (v == null) return Deny.TooFar;
            if (side != Storage.StoreSide.Bag && side != Storage.StoreSide.Box) return Deny.Invalid;
            // Runs with no notes list; the guest already collected its own notes during the dry
            // run.
            v.link.All(side, null);
            Changed(v.chest);
            return Deny.None;
        }

        static Deny OnTurn(PlayerSlot who, ref Net.Wire.BitReader args, Net.Wire.BitWriter reply)
        {
            var v = Open(who, new Net.Wire.WorldKey(args.U64()));
            bool open = args.Bool();
            if (v == null) return Deny.TooFar;
            // Any StoreDeny other than None is reported to the guest as Locked.
            var deny = open ? v.link.Unlock() : v.link.Relock();
            Changed(v.chest);
            return deny == Storage.StoreDeny.None ? Deny.None : Deny.Locked;
        }

        /// <summary>Where in this side the guest meant a stack: its slot if it still fits, else any slot.</summary>
        static int Find(Storage.IStoreSide side, RP.Items.ItemStack what, int hint)
        {
            // The hint wins when it is in range and holds a non-empty stack with the same id and
            // tag.
            if (hint >= 0 && hint < side.Count && Same(side[hint], what)) return hint;
            // A fixed side is not searched, so a stale hint there ends in Gone instead of moving a
            // lookalike stack from another slot.
            if (side.Fixed) return -1;
            // Otherwise the first non-empty slot with the same id and tag is used.
            for (int i = 0; i < side.Count; i++) if (Same(side[i], what)) return i;
            return -1;
        }

        /// <summary>A non-empty stack with the same id and tag as the guest's.</summary>
        static bool Same(RP.Items.ItemStack a, RP.Items.ItemStack b) => a.Count > 0 && a.Id == b.Id && a.Tag == b.Tag;

        // ---------------------------------------------------------------- server: watchers

        /// <summary>They moved away, or closed the window: let go, close the lid, forget the chest if nobody watches.</summary>
        static void Stop(PlayerSlot who)
        {
            // Does nothing for a player with no window.
            if (who == null || !Viewing.TryGetValue(who, out var v)) return;
            Viewing.Remove(who);
            if (v.chest == null) return;
            // The lid closes and is broadcast; the Sent baseline is dropped only when no other
            // viewer remains on this chest, which also stops Runner polling it.
            if (v.chest.IsOpen) v.chest.Opened(false);
            if (!Watched(v.chest)) Sent.Remove(v.chest);
            Lid(v.chest);
        }

        static bool Watched(Interaction.Chest chest)
        {
            // Linear scan over all current viewers.
            foreach (var v in Viewing.Values) if (v.chest == chest) return true;
            return false;
        }

        /// <summary>The lid to everyone within the seeing distance, so stragglers see it close too.</summary>
        static void Lid(Interaction.Chest chest)
        {
            // Payload matches OnLid, key then open flag, sent with ToRadius over LidSeen around
            // the chest.
            var b = Net.Wire.BitWriter.Rent();
            b.U64(chest.NetKey.Value);
            b.Bool(chest.IsOpen);
            NetEvents.ToRadius(chest.transform.position, LidSeen, NetEventKind.ContainerLid, b);
            b.Return();
        }

        /// <summary>The contents changed: remember, and send the new state to everyone watching.</summary>
        static void Changed(Interaction.Chest chest)
        {
            // A null chest is ignored.
            if (chest == null) return;
            // Updating the baseline first means Runner won't send this same change again on its
            // next pass.
            Sent[chest] = (chest.Model.Version, chest.Model.Lock.Locked);
            foreach (var kv in Viewing)
            {
                if (kv.Value.chest != chest) continue;
                var b = Net.Wire.BitWriter.Rent();
                b.U64(chest.NetKey.Value);
                // Ownership is computed per watching body, so watchers may get different bytes
                // alongside the same snapshot.
                b.U8((byte)chest.WhoseTo(kv.Value.body));
                WriteSnapshot(b, chest);
                // Sent only to each viewer's own slot; players nearby who aren't watching get only
                // lid events.
                NetEvents.ToOwner(kv.Key, NetEventKind.ContainerState, b);
                b.Return();
            }
        }

        /// <summary>Quiet polling while someone's in them: steps away, and changes made by others.</summary>
        private static readonly List<PlayerSlot> Walked = new List<PlayerSlot>();
        /// <summary>
        /// Scratch lists reused on every poll.
        /// </summary>
        private static readonly List<Interaction.Chest> Moved = new List<Interaction.Chest>();

        sealed class Runner : MonoBehaviour
        {
            float _next;
            void Update()
            {
                // Polls at most every 0.2 seconds of unscaled time, so a timeScale of zero doesn't
                // stop it, and only where Authority.Decides.
                if (!Authority.Decides || Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.2f;
                Walked.Clear();
                // Stop removes from Viewing, so players who walked away are collected first;
                // changing a Dictionary while enumerating it throws.
                foreach (var kv in Viewing) if (!Near(kv.Value.body, kv.Value.chest)) Walked.Add(kv.Key);
                foreach (var who in Walked) Stop(who);
                Moved.Clear();
                // Changed writes Sent, so differing chests are gathered before any broadcast.
                // Destroyed chests compare equal to null under Unity's equality and are skipped.
                foreach (var kv in Sent)
                    if (kv.Key != null && (kv.Key.Model.Version != kv.Value.version
                                                 || kv.Key.Model.Lock.Locked != kv.Value.locked)) Moved.Add(kv.Key);
                foreach (var c in Moved) Changed(c);
            }
            /// <summary>
            /// Clears the static reference when the runner object is destroyed, so the next Run
            /// creates a new one.
            /// </summary>
            void OnDestroy() { if (_runner == this) _runner = null; }
        }
        private static Runner _runner;

        static void Run()
        {
            if (_runner != null) return;
            // Hidden, not saved, and kept across scene loads, so one poller lasts the session.
            var go = new GameObject("Containers Net") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }

        // ---------------------------------------------------------------- wire

        static void WriteSnapshot(Net.Wire.BitWriter w, Interaction.Chest chest) =>
            w.Str16(chest.Model.Seen().ToString(Newtonsoft.Json.Formatting.None), 12000);

        static void ReadSnapshot(ref Net.Wire.BitReader r, Interaction.Chest chest)
        {
            // The string is read before the null check so the reader always advances past it; its
            // length is capped at 12000 here as on the writing side.
            string json = r.Str16(12000);
            if (chest == null) return;
            // A parse failure throws before Restore runs, leaving the model as it was.
            try { chest.Model.Restore(Newtonsoft.Json.Linq.JToken.Parse(json)); }
            catch (Newtonsoft.Json.JsonException) { }   // a malformed snapshot is ignored
        }

        static void WriteStack(Net.Wire.BitWriter w, RP.Items.ItemStack s)
        {
            // A null id goes out as an empty string and a missing tag as empty, which ReadStack
            // turns back into ItemTag.None; each field is capped at 255.
            w.Str8(s.Id ?? "", 255);
            w.Str8(s.Tag.IsNone ? "" : s.Tag.ToString(), 255);
        }

        static RP.Items.ItemStack ReadStack(ref Net.Wire.BitReader r)
        {
            string id = r.Str8(255);
            string tagText = r.Str8(255);
            var tag = RP.Items.ItemTag.None;
            // An unparsable tag falls back to None rather than failing the request.
            if (!string.IsNullOrEmpty(tagText))
                try { tag = RP.Items.ItemTag.Parse(tagText); } catch (System.FormatException) { }
            // Count is 0 because only id and tag identify the stack; Same checks the count of the
            // server's stack, not this one.
            return new RP.Items.ItemStack(id, 0, tag);
        }
    }

    /// <summary>
    /// A guest's link to a chest: moves, shifts and take-all are tried on local copies, and when they
    /// would succeed the same order goes to the server.
    /// </summary>
    public sealed class RemoteStorageLink : Storage.IStorageLink
    {
        /// <summary>
        /// The chest whose model the guest mirrors; Box, Catalog and Lock all read through it, so a
        /// restored snapshot shows here at once.
        /// </summary>
        public readonly Interaction.Chest Chest;

        public RemoteStorageLink(Interaction.Chest chest, Storage.IStoreSide bag, Storage.Ownership whose)
        {
            Chest = chest;
            Bag = bag;
            Whose = whose;
        }

        // ---------------------------------------------------------------- link

        public Storage.IStoreSide Bag { get; }
        public Storage.IStoreSide Box => Chest.Model;
        public Storage.IStoreCatalog Catalog => Chest.Model.Catalog;
        public Storage.StoreLock Lock => Chest.Model.Lock;
        /// <summary>
        /// Settable so OnContainer can refresh ownership while the window is open.
        /// </summary>
        public Storage.Ownership Whose { get; set; }

        /// <summary>
        /// Raised locally right after a turn request is sent, before any answer from the server.
        /// </summary>
        public event System.Action<bool> Turned;

        public Storage.StoreResult Move(Storage.StoreSide from, int index, int toSlot, int n)
        {
            // A held lock denies before any dry run.
            if (Lock.Holds) return Storage.StoreResult.Denied(Storage.StoreDeny.Locked, from);
            var src = from == Storage.StoreSide.Bag ? Bag : (Storage.IStoreSide)Chest.Model;
            if (index < 0 || index >= src.Count) return Storage.StoreResult.Denied(Storage.StoreDeny.Invalid, from);
            // Captured from the live side, so the order sent names the item the player actually
            // picked.
            var item = src[index];

            // Try the move on copies first, then send the same order to the server, once.
            CopyBag bag;
            Storage.StorageModel box;
            Copies(out bag, out box);
            // Source and destination are the copies, so the live bag and chest model are untouched
            // by this call.
            var result = Storage.StoreTransfer.Move(from == Storage.StoreSide.Bag ? bag : (Storage.IStoreSide)box,
                index, from == Storage.StoreSide.Bag ? box : (Storage.IStoreSide)bag, toSlot, n, Catalog, null, from);
            // Only a take from the box can involve someone else's deposit.
            result.NotTheirs = from == Storage.StoreSide.Box ? NotMine(index, result.Moved) : 0;
            // Sent once, and only if the dry run moved something; the server repeats the move on
            // its own data and may still refuse.
            if (result.Moved > 0) ContainersNet.SendMove(Chest, from, item, index, toSlot, n);
            return result;
        }

        public bool Shift(Storage.StoreSide side, int from, int to, int n)
        {
            // Only the box can be reordered.
            if (Lock.Holds || side != Storage.StoreSide.Box) return false;
            Storage.StorageModel box;
            CopyBag bag;
            Copies(out bag, out box);
            // The dry-run shift on the box copy decides whether the order is sent.
            if (!box.Shift(from, to, n)) return false;
            ContainersNet.SendShift(Chest, from, to, n);
            return true;
        }

        public int All(Storage.StoreSide from, List<Storage.StoreResult> into)
        {
            if (Lock.Holds) return 0;
            CopyBag bag;
            Storage.StorageModel box;
            Copies(out bag, out box);
            var notes = new List<Storage.StoreResult>();
            // A take-all into the box passes StoredByAll to StoreTransfer.All; a take-all out of
            // the box passes null in that place.
            int moved = from == Storage.StoreSide.Box
                ? Storage.StoreTransfer.All(box, bag, Catalog, null, null, notes, Storage.StoreSide.Box)
                : Storage.StoreTransfer.All(bag, box, Catalog, null, Storage.StoreTransfer.StoredByAll, notes,
                    Storage.StoreSide.Bag);
            if (moved > 0) ContainersNet.SendAll(Chest, from);
            // Notes come from the dry run; into may be null.
            into?.AddRange(notes);
            return moved;
        }

        // ---------------------------------------------------------------- the key

        public Storage.StoreDeny Unlock()
        {
            // Unlock needs a lock that holds and a key in the bag matching its cut. The turn is
            // only requested; Lock here changes when the server's snapshot arrives.
            if (!Lock.Holds) return Storage.StoreDeny.Invalid;
            if (Storage.KeyRules.FindKey(Bag, Lock.Cut) < 0) return Storage.StoreDeny.Locked;
            ContainersNet.SendTurn(Chest, true);
            Turned?.Invoke(true);
            return Storage.StoreDeny.None;
        }

        public Storage.StoreDeny Relock()
        {
            // Relock needs a fitted lock that is not already locked, and the same key in the bag.
            if (!Lock.Fitted || Lock.Locked) return Storage.StoreDeny.Invalid;
            if (Storage.KeyRules.FindKey(Bag, Lock.Cut) < 0) return Storage.StoreDeny.Locked;
            ContainersNet.SendTurn(Chest, false);
            Turned?.Invoke(false);
            return Storage.StoreDeny.None;
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>
        /// How much of what was taken from this slot was put in by someone else: taking back one's own
        /// deposit doesn't count. If the slot's depositor isn't the local player, all of it counts.
        /// </summary>
        private int NotMine(int slot, int moved)
        {
            // Example: 5 taken from a slot whose depositor is the local player with 3 deposited
            // counts 2; a different depositor, or no local actor id, counts all 5.
            string me = Interaction.Chest.ActorId(Roster.Local?.Body);
            string who = Chest.Model.DepositorOf(slot, out int n);
            return me == null || who != me ? moved : System.Math.Max(0, moved - n);
        }

        /// <summary>Copies of the bag and the box for a dry run, so the live sides stay untouched.</summary>
        private void Copies(out CopyBag bag, out Storage.StorageModel box)
        {
            // The bag copy takes the rows and the weight limit; the box copy is rebuilt from a
            // snapshot with the same size, weight limit and catalog.
            bag = new CopyBag(Bag, Catalog);
            box = new Storage.StorageModel(Box.Count, Box.MaxKg, Catalog);
            box.Restore(Chest.Model.Snapshot());
            box.Lock.Fitted = false;    // the dry run ignores the lock
        }

        /// <summary>A guest's bag for a dry run: a copy of its rows, with no room limits.</summary>
        private sealed class CopyBag : Storage.IStoreSide
        {
            /// <summary>
            /// Rows copied from the live bag at construction.
            /// </summary>
            private readonly List<RP.Items.ItemStack> _rows = new List<RP.Items.ItemStack>();
            private readonly Storage.IStoreCatalog _catalog;

            public CopyBag(Storage.IStoreSide of, Storage.IStoreCatalog catalog)
            {
                _catalog = catalog;
                for (int i = 0; i < of.Count; i++) _rows.Add(of[i]);
                MaxKg = of.MaxKg;
            }

            public int Count => _rows.Count;
            public bool Fixed => false;
            /// <summary>
            /// Out-of-range reads return a default stack instead of throwing.
            /// </summary>
            public RP.Items.ItemStack this[int index] => index >= 0 && index < _rows.Count ? _rows[index] : default(RP.Items.ItemStack);

            public float Kg
            {
                get
                {
                    float kg = 0;
                    // Weight is recomputed from every row and the catalog on each read.
                    foreach (var s in _rows) kg += s.Count * _catalog.Info(s.Id, s.Tag).Kg;
                    return kg;
                }
            }

            public float MaxKg { get; }
            public int Version => 0;   // the dry run keeps no version

            /// <summary>
            /// Always accepts the full amount, so the dry run never fails for lack of room in the
            /// bag.
            /// </summary>
            public int Fits(string id, RP.Items.ItemTag tag, int n, int slot) => n;

            public int Put(string id, RP.Items.ItemTag tag, int n, int slot, string by)
            {
                // Merges into the first row with the same id and tag, ignoring the requested slot;
                // otherwise a new row is appended.
                for (int i = 0; i < _rows.Count; i++)
                    if (_rows[i].Id == id && _rows[i].Tag == tag) { _rows[i] = new RP.Items.ItemStack(id, _rows[i].Count + n, tag); return n; }
                _rows.Add(new RP.Items.ItemStack(id, n, tag));
                return n;
            }

            public bool Take(int index, int n, string by, out int notTheirs)
            {
                notTheirs = 0;
                // Fails on a bad index or when the row holds fewer than n.
                if (index < 0 || index >= _rows.Count || _rows[index].Count < n) return false;
                var s = _rows[index];
                // An emptied row is kept with count 0, so later indices don't shift; the taker's
                // identity is ignored and notTheirs stays 0.
                _rows[index] = new RP.Items.ItemStack(s.Id, s.Count - n, s.Tag);
                return true;
            }

            public bool Shift(int from, int to, int n) => false;   // a bag doesn't shift
        }
    }
}

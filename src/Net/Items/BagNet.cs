using System;
using System.Collections.Generic;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Items
{
    // The server tells each player the truth of their own bag; the client
    // mirrors the rows it hears and applies them to its local bag.
    public static class BagNet
    {
        static bool _serving;
        static int _quiet;
        // Whether a full has been heard since the client state was reset.
        static CharacterInventory _own;
        // Changes made inside are sent as quiet rows, which the player is
        // not told of.
        static bool _heard;
        /// <summary>
        /// A counter rather than a flag, so nested calls stay quiet until the outermost returns;
        /// the finally restores it even if the change throws.
        /// </summary>
        public static void Quietly(Action change) { _quiet++; try { change(); } finally { _quiet--; } }
        /// <summary>
        /// Read when each row is sent, so only rows sent from inside Quietly go out quiet.
        /// </summary>
        public static byte RowKind => _quiet > 0 ? NetEvents.BagRowQuiet : NetEvents.BagRow;
        public static bool Announces(byte kind) => kind != NetEvents.BagRowQuiet;

        public static readonly BagOverlay Overlay = new BagOverlay();

        // One changed row, sent to the bag's owner.
        public static void SendRow(PlayerSlot slot, ItemKey wire, uint count)
        {
            var w = BitWriter.Rent();
            BagModel.WriteDelta(w, new BagDelta { Key = wire, Count = count });
            NetEvents.ToOwner(slot, RowKind, w);
            w.Return();
        }

        // A full can be dozens of rows; items outside the catalog are left out.
        public static void SendFull(PlayerSlot slot, CharacterInventory inv)
        {
            if (slot == null || inv == null) return;
            // Rows is one shared buffer. It is cleared before use and again after, so no call sees
            // another's rows.
            Rows.Clear();
            foreach (var key in inv.Rows)
            {
                var wire = ItemKeys.Of(key);
                // Tell runs before the full is sent, so each instance reaches the client ahead of
                // the rows that name it.
                if (!wire.IsNone) { Tell(slot, wire.Instance); Rows.Add(new BagDelta { Key = wire, Count = inv.AmountOf(key) }); }
            }
            var w = BitWriter.Rent();
            BagWire.WriteFull(w, Rows);
            NetEvents.ToOwner(slot, NetEvents.BagFull, w);
            w.Return();
            Rows.Clear();
        }

        static readonly Dictionary<ulong, HashSet<uint>> Known = new Dictionary<ulong, HashSet<uint>>();
        static readonly Dictionary<ulong, PlayerMovement> SentFor = new Dictionary<ulong, PlayerMovement>();
        static readonly Dictionary<CharacterInventory, PlayerSlot> Owners = new Dictionary<CharacterInventory, PlayerSlot>();
        static readonly List<BagDelta> Rows = new List<BagDelta>();
        static readonly List<CharacterInventory> Gone = new List<CharacterInventory>();

        internal static void Serve()
        {
            // Keeps the handlers from being subscribed twice, which would send every row twice.
            if (_serving) return;
            _serving = true;
            CharacterInventory.RowChanged += OnRowChanged;
            CharacterInventory.Replaced += OnReplaced;
        }

        // Someone's body arriving is a full to them. A body without a bag
        // is said to nobody; peers that left are forgotten.
        internal static void ServerTick()
        {
            // Rebuilt every tick, so a bag never stays mapped to a slot that has since changed
            // bodies.
            Owners.Clear();
            var all = Roster.All;
            int remote = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var slot = all[i];
                if (slot == null || slot.IsLocal) continue;          // our own record's the server's straight word
                remote++;
                var body = slot.Body;
                var inv = body != null ? CharacterInventory.Of(body) : null;
                if (inv != null) Owners[inv] = slot;
                SentFor.TryGetValue(slot.Peer, out var said);
                // A full is sent only when the peer's body differs from the one last sent for. Two
                // nulls also match, so a bodiless peer is skipped.
                if (ReferenceEquals(said, body)) continue;
                // A body without a bag is not recorded, so it is checked again next tick.
                if (inv == null) continue;
                SentFor[slot.Peer] = body;
                SendFull(slot, inv);
            }
            // Counting first keeps the usual tick free of lookups; a sweep happens only when there
            // are more entries than remote players.
            if (SentFor.Count > remote)
            {
                // Leavers are collected first because removing from SentFor while enumerating its
                // keys would throw.
                var gone = new List<ulong>();
                foreach (var peer in SentFor.Keys) if (Roster.ByPeer(peer) == null) gone.Add(peer);
                // Known goes too, so a returning peer is told its instances afresh.
                foreach (var p in gone) { SentFor.Remove(p); Known.Remove(p); }
            }
        }

        // Each bag's owner is cached, so a change costs a hash, not a pass
        // over the roster.
        static PlayerSlot OwnerOf(CharacterInventory inv)
        {
            if (inv == null) return null;
            // A cached owner counts only while it still has a body; otherwise the roster is
            // scanned and the cache refilled.
            if (Owners.TryGetValue(inv, out var owner) && owner != null && owner.Body != null) return owner;
            var all = Roster.All;
            for (int i = 0; i < all.Count; i++)
            {
                var slot = all[i];
                if (slot == null || slot.IsLocal || slot.Body == null) continue;
                if (CharacterInventory.Of(slot.Body) != inv) continue;
                Owners[inv] = slot;
                return slot;
            }
            return null;
        }

        // One change straight to its owner the instant it happens.
        static void OnRowChanged(CharacterInventory inv, StackKey key, uint count)
        {
            var slot = OwnerOf(inv);
            if (slot == null) return;                                 // the full at the body's arrival carries it
            var wire = ItemKeys.Of(key);
            if (wire.IsNone)
            {
                Debug.LogWarning($"[items] {key} is not in the content catalog: {slot.Name}'s machine cannot be told of it");
                return;
            }
            Tell(slot, wire.Instance);
            SendRow(slot, wire, count);
        }

        static void OnReplaced(CharacterInventory inv)
        {
            var slot = OwnerOf(inv);
            if (slot != null) SendFull(slot, inv);
        }

        // The first time each player is told of an instance they hold, the
        // instance itself goes before it: a mirror drops what it cannot
        // resolve.
        public static void Tell(PlayerSlot slot, InstanceId id)
        {
            if (slot == null || id.IsNone || !Instances.TryGet(id, out var inst)) return;
            if (!Known.TryGetValue(slot.Peer, out var told)) Known[slot.Peer] = told = new HashSet<uint>();
            // A unique instance's number is reused, so the instance and its
            // version together identify what the player was told.
            var card = InstanceTable.IsUnique(id)
                ? id.Value ^ ((uint)inst.Version << 20) : id.Value;
            // Add returns false for a card already told, so nothing is sent twice.
            if (!told.Add(card)) return;
            var w = BitWriter.Rent();
            InstanceTable.Write(w, id, NetContent.Of(inst.Type), inst);
            NetEvents.ToOwner(slot, NetEvents.ItemInstance, w);
            w.Return();
        }

        // The local bag, with the overlay attached - null without a body.
        // A new bag gets the rows heard so far.
        public static CharacterInventory Own
        {
            get
            {
                var body = Roster.Local?.Body;
                var inv = body != null ? CharacterInventory.Of(body) : null;
                if (!ReferenceEquals(inv, _own))
                {
                    // The overlay leaves the old bag, so predictions show on one bag only.
                    if (_own != null) _own.Overlay = null;
                    _own = inv;
                    // Rows are applied only once a full has been heard; before that, the empty
                    // mirror would wipe the bag.
                    if (inv != null) { inv.Overlay = Overlay; if (_heard) inv.ApplyRows(Mirror); }
                }
                return inv;
            }
        }

        internal static void OnInstance(uint tick, ref BitReader r)
        {
            var inst = InstanceTable.Read(ref r, out var id, out var content);
            // A null from the catalog becomes "", which marks the content as unknown here.
            inst.Type = NetContent.IdOf(content) ?? "";
            if (inst.Type.Length == 0) // the catalogs differ
            { Debug.LogWarning($"[items] instance {id.Value} of an unknown content {content.Value} - the catalogs differ"); return; }
            Instances.Table.Put(id, inst);
        }

        internal static void OnFull(uint tick, ref BitReader r)
        {
            Read.Clear();
            BagWire.ReadFull(ref r, Read);
            // A full replaces the mirror outright; rows whose key is not in the catalog are
            // dropped.
            Mirror.Clear();
            foreach (var d in Read)
            {
                var key = ItemKeys.Of(d.Key);
                if (!key.IsNone) Mirror.Add(new KeyValuePair<StackKey, uint>(key, d.Count));
            }
            // Set before Own is read, so a bag attached during that read also gets the mirror.
            _heard = true;
            Own?.ApplyRows(Mirror);
        }

        // Both rows carry the same truth; the kind tells whether to say so.
        internal static void OnRow(uint tick, ref BitReader r) => Heard(ref r, NetEvents.BagRow);
        internal static void OnQuietRow(uint tick, ref BitReader r) => Heard(ref r, NetEvents.BagRowQuiet);

        static void Heard(ref BitReader r, byte kind)
        {
            var d = BagModel.ReadDelta(ref r);
            var key = ItemKeys.Of(d.Key);
            if (key.IsNone) return; // the catalogs differ
            // Remembered before applying, so a bag that appears later still gets this row.
            Remember(key, d.Count);
            Own?.ApplyRow(key, d.Count, Announces(kind));
        }

        static void Remember(StackKey key, uint count)
        {
            for (int i = 0; i < Mirror.Count; i++)
            {
                if (!Mirror[i].Key.Equals(key)) continue;
                // A zero count removes the row, so the mirror holds only positive counts.
                if (count == 0) Mirror.RemoveAt(i); else Mirror[i] = new KeyValuePair<StackKey, uint>(key, count);
                return;
            }
            // A zero for a key not held adds nothing.
            if (count > 0) Mirror.Add(new KeyValuePair<StackKey, uint>(key, count));
        }

        static readonly List<KeyValuePair<StackKey, uint>> Mirror = new List<KeyValuePair<StackKey, uint>>();

        // The decode buffer the fulls reread, so its lists make no garbage.
        static readonly List<BagDelta> Read = new List<BagDelta>();

        // Stopping a host leaves the server side as a fresh process would.
        internal static void Unserve()
        {
            _serving = false;
            // A Quietly left mid-way by a stopped host must not leave later rows quiet.
            _quiet = 0;
            CharacterInventory.RowChanged -= OnRowChanged;
            CharacterInventory.Replaced -= OnReplaced;
            Known.Clear();
            SentFor.Clear();
            Owners.Clear();
        }

        internal static void ResetClient()
        {
            if (_own != null) _own.Overlay = null;
            _own = null;
            Overlay.Clear();
            Mirror.Clear();
            _heard = false;
        }

        /// <summary>
        /// SubsystemRegistration runs on entering play mode even without a domain reload, so
        /// statics from the last session are cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Unserve(); ResetClient(); }
    }
}

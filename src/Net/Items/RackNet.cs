/*
 * Keeps weapon racks in step across a session. On the host, hang and take requests are checked for
 * reach and applied to the rack. The host then broadcasts each changed rack's slots as content
 * ids. Clients lay those ids onto their local racks and keep them in _told, so racks built later
 * and players joining later get the same contents. Saved looks are stored as content names and
 * wait in _restored until their rack exists. On the host the Runner lays them; in solo play, with
 * no Runner, LayPending does.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Net.Items
{
    using Player;
    using Replication;
    using Wire;

    /// <summary>Racks everyone shares: which weapon stands in each slot.</summary>
    public static class RackNet
    {
        /// <summary>
        /// The last slot contents sent or received for each rack key. The host compares against it
        /// to skip unchanged broadcasts, clients lay it onto racks built later, and joiners receive
        /// all of it.
        /// </summary>
        private static readonly Dictionary<WorldKey, ContentId[]> _told = new Dictionary<WorldKey, ContentId[]>();
        private const float Reach = 2.5f;
        private const string Section = "racks";
        /// <summary>
        /// Content names loaded from a save that still wait for their rack; an entry is removed
        /// once it is laid.
        /// </summary>
        private static readonly Dictionary<WorldKey, string[]> _restored = new Dictionary<WorldKey, string[]>();
        /// <summary>
        /// Exists only while the role is not Offline; RoleChanged creates and destroys it.
        /// </summary>
        private static Runner _runner;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            Requests.Handle(Msg.RackHang, OnHang);
            Requests.Handle(Msg.RackTake, OnTake);
            NetEvents.On(Msg.RackState, OnState);
            JoinState.Write(Section, WriteJoin);
            JoinState.Read(Section, ReadJoin);
            Saving.Stores.Register(new Store());
            // Removing the handler before adding it keeps a single subscription if Boot runs more
            // than once.
            Authority.Changed -= RoleChanged;
            Authority.Changed += RoleChanged;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _told.Clear();
            _restored.Clear();
            _runner = null;
        }

        private static void RoleChanged(Role role)
        {
            // Emptying _told on every role change means the host's next Runner tick re-tells every
            // rack, because nothing earlier matches.
            _told.Clear();
            if (role == Role.Offline)
            {
                if (_runner != null) UnityEngine.Object.Destroy(_runner.gameObject);
                _runner = null;
                return;
            }
            if (_runner == null)
            {
                // The runner is hidden and kept across scene loads, so one instance serves the
                // whole session.
                var go = new GameObject("Rack Net") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<Runner>();
            }
        }

        private static ContentId[] Now(Interaction.WeaponRack rack)
        {
            // Yields one id per slot, with None for an empty slot, so its length always equals the
            // slot count.
            var ids = new ContentId[rack.slots.Length];
            for (var i = 0; i < ids.Length; i++)
            {
                var pickup = rack.WeaponAt(i);
                ids[i] = pickup != null ? Bodies.BodyContent.Of(pickup.gameObject) : ContentId.None;
            }
            return ids;
        }

        private static bool Same(ContentId[] a, ContentId[] b)
        {
            // A null or different-length array counts as different, so the first Tell for a rack
            // always sends.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static void Lay(Interaction.WeaponRack rack, ContentId[] ids)
        {
            for (var i = 0; i < rack.slots.Length; i++)
            {
                // Ids shorter than the slot list empty the remaining slots, and extra ids are
                // ignored. With 3 slots and ids [A], slot 0 gets A and slots 1 and 2 are cleared.
                var id = i < ids.Length ? ids[i] : ContentId.None;
                var have = rack.WeaponAt(i);
                // A slot already showing the right content is left alone. Otherwise the old pickup
                // is destroyed, and the slot stays empty when there is no prefab for the id or no
                // slot transform.
                if (have != null && Bodies.BodyContent.Of(have.gameObject) == id) continue;
                if (have != null) UnityEngine.Object.Destroy(have.gameObject);
                var prefab = Bodies.BodyContent.Prefab(id);
                if (prefab == null || rack.slots[i] == null) continue;
                var pickup = UnityEngine.Object.Instantiate(prefab, rack.slots[i].position, Quaternion.identity);
                // A spawned object without a WeaponPickup can't be racked, so it is removed again.
                if (pickup.TryGetComponent(out WeaponPickup w)) w.Rack(rack.slots[i]);
                else UnityEngine.Object.Destroy(pickup);
            }
        }

        private static void Write(BitWriter w, WorldKey key, ContentId[] ids)
        {
            w.U64(key.Value);
            // Wire layout: a 64-bit key, a varint count, then a 16-bit id per slot. Read must
            // consume the same layout.
            w.VarU((uint)ids.Length);
            foreach (var id in ids) w.U16(id.Value);
        }

        private static WorldKey Read(ref Net.Wire.BitReader r, out ContentId[] ids)
        {
            var key = new WorldKey(r.U64());
            var count = r.VarU();
            // At most 64 ids are kept, but every counted id is still read so the reader stays
            // aligned. With a count of 70, all 70 are read and the first 64 are stored.
            ids = new ContentId[(int)Math.Min(count, 64u)];
            for (var i = 0; i < count; i++)
            {
                var id = new ContentId(r.U16());
                if (i < ids.Length) ids[i] = id;
            }
            return key;
        }

        // Trigger on the rack: hang a carried weapon if a slot is free, else take the nearest filled one.
        public static void Use(Interaction.WeaponRack rack, CharacterInventory inv)
        {
            if (rack == null || inv == null) return;
            var args = BitWriter.Rent();
            args.U64(rack.NetKey.Value);
            // Carrying a weapon with a free slot asks to hang it; otherwise the request names the
            // nearest filled slot. When neither applies nothing is sent, but the writer is still
            // returned.
            if (inv.HasWeapon && rack.FreeSlot() >= 0) Requests.Send(Msg.RackHang, args, null);
            else
            {
                var nearest = rack.NearestFilled(inv.transform.position);
                if (nearest >= 0)
                {
                    args.VarU((uint)nearest);
                    Requests.Send(Msg.RackTake, args, null);
                }
            }
            args.Return();
        }

        // Client: the host's word about a rack.

        private static void OnState(uint tick, ref Net.Wire.BitReader r)
        {
            var key = Read(ref r, out var ids);
            // The payload is read before this check, so the message is consumed either way. The
            // deciding side ignores it because it owns the racks.
            if (Authority.Decides) return;
            // This is stored even when the rack isn't built yet, so Built can lay it later.
            _told[key] = ids;
            var rack = Interaction.WeaponRack.Find(key);
            if (rack != null) Lay(rack, ids);
        }

        private static bool WriteJoin(PlayerSlot who, BitWriter data)
        {
            // With nothing told, the join section is left out. Otherwise a count is followed by
            // one Write record per rack.
            if (_told.Count == 0) return false;
            data.VarU((uint)_told.Count);
            foreach (var kv in _told) Write(data, kv.Key, kv.Value);
            return true;
        }

        private static void ReadJoin(ref Net.Wire.BitReader data)
        {
            var n = data.VarU();
            // At most 4096 records are read.
            for (var i = 0; i < n && i < 4096; i++)
            {
                var key = Read(ref data, out var ids);
                _told[key] = ids;
            }
        }

        // Client: a rack built later gets the content that was already known.
        public static void Built(Interaction.WeaponRack rack)
        {
            // LayPending still runs afterwards, which covers solo play where there is no Runner.
            if (Authority.IsClient && _told.TryGetValue(rack.NetKey, out var ids)) Lay(rack, ids);
            LayPending(rack);
        }

        // Solo play has no runner, so a pending loaded look is laid here instead.
        private static void LayPending(Interaction.WeaponRack rack)
        {
            // Acts only when this side decides and no runner exists, as in solo play. While a
            // runner exists, its Update lays pending looks instead.
            if (_runner != null || !Authority.Decides || !_restored.TryGetValue(rack.NetKey, out var look)) return;
            _restored.Remove(rack.NetKey);
            Restore(rack, look);
        }

        // Host: both requests name a rack and the requester's body must stand within reach of it.
        private static Interaction.WeaponRack Near(PlayerSlot who, ref Net.Wire.BitReader args, out CharacterInventory inv)
        {
            var rack = Interaction.WeaponRack.Find(new WorldKey(args.U64()));
            var player = who?.Body;
            inv = player != null ? CharacterInventory.Of(player) : null;
            // The request is refused when the rack is unknown, the requester has no body or
            // inventory, or the body is dead.
            if (rack == null || inv == null || !player.IsAlive) return null;
            var at = (Vector2)player.transform.position;
            // Reach is measured to the rack's collider when it has an enabled one.
            var frame = rack.GetComponent<Collider2D>();
            // A player 2 units from the collider's edge but 3 from the rack's centre is within the
            // 2.5 reach, because distance is taken to the edge.
            var point = frame != null && frame.enabled ? frame.ClosestPoint(at) : (Vector2)rack.transform.position;
            return Vector2.Distance(at, point) <= Reach ? rack : null;
        }

        private static Deny OnHang(PlayerSlot who, ref Net.Wire.BitReader args, BitWriter reply)
        {
            var rack = Near(who, ref args, out var inv);
            if (rack == null) return Deny.TooFar;
            if (!inv.HasWeapon) return Deny.Gone;
            if (rack.FreeSlot() < 0) return Deny.NoRoom;
            var weapon = inv.HandOverWeapon();
            // A null from HandOverWeapon means nothing was released, so the rack is not touched.
            if (weapon == null) return Deny.Busy;
            rack.Hang(weapon);
            // The broadcast goes out only when the slot contents actually changed.
            Tell(rack);
            return Deny.None;
        }

        private static Deny OnTake(PlayerSlot who, ref Net.Wire.BitReader args, BitWriter reply)
        {
            var rack = Near(who, ref args, out var inv);
            // Clamping keeps a very large varint from turning into a negative slot index.
            var slot = (int)Math.Min(int.MaxValue, args.VarU());
            if (rack == null) return Deny.TooFar;
            var weapon = rack.WeaponAt(slot);
            if (weapon == null) return Deny.Gone;
            // A held weapon is handed over first and swaps into the freed slot.
            var held = inv.HasWeapon ? inv.HandOverWeapon() : null;
            if (inv.HasWeapon) return Deny.Busy; // swap blocked
            // When taking fails, any weapon handed over above is equipped again and the rack stays
            // unchanged.
            if (!inv.TakeWeaponNow(weapon, false))
            {
                if (held != null) inv.EquipDirect(held, true);
                return Deny.NoRoom;
            }
            // The handed-over weapon goes into the slot just emptied; if it can't be hung there,
            // it goes back to the player.
            if (held != null && !rack.HangAt(held, slot))
                inv.EquipDirect(held, true); // nowhere left to put it: put it back
            rack.Taken(weapon, who.Body);
            Tell(rack);
            return Deny.None;
        }

        private static void Tell(Interaction.WeaponRack rack)
        {
            var ids = Now(rack);
            // Skips the broadcast when this rack's contents match what was last told.
            if (_told.TryGetValue(rack.NetKey, out var before) && Same(before, ids)) return;
            _told[rack.NetKey] = ids;
            var w = BitWriter.Rent();
            Write(w, rack.NetKey, ids);
            NetEvents.ToAll(Msg.RackState, w);
            w.Return();
        }

        // A loaded look is laid onto its rack once the rack exists.
        private static void Restore(Interaction.WeaponRack rack, string[] names)
        {
            var ids = new ContentId[rack.slots.Length];
            // Names are turned back into ids per slot; missing or empty names give None, and extra
            // names are dropped.
            for (var i = 0; i < ids.Length; i++) ids[i] = i < names.Length && !string.IsNullOrEmpty(names[i]) ? Bodies.BodyContent.Of(names[i]) : ContentId.None;
            Lay(rack, ids);
        }

        // One per session: tells changed racks and lays loaded looks on racks that appear later.
        private sealed class Runner : MonoBehaviour
        {
            private float _next;

            // Host, every quarter second: lay pending looks, then tell any rack whose weapons changed.
            private void Update()
            {
                // Uses unscaled time, so a zero time scale doesn't stop it, and runs only on the
                // deciding side.
                if (!Authority.Decides || Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.25f;
                foreach (var rack in Interaction.WeaponRack.All)
                {
                    if (rack == null) continue;
                    // The pending look is laid before Tell, so the same tick broadcasts the
                    // restored contents.
                    if (_restored.TryGetValue(rack.NetKey, out var look))
                    {
                        _restored.Remove(rack.NetKey);
                        Restore(rack, look);
                    }
                    Tell(rack);
                }
            }

            private void OnDestroy()
            {
                // Only clears the shared reference when it still points at this runner.
                if (_runner == this) _runner = null;
            }
        }

        private sealed class Store : Saving.IStoreSection
        {
            public string Key => Section;

            public Newtonsoft.Json.Linq.JToken Capture()
            {
                // Only the deciding side saves racks; others contribute nothing.
                if (!Authority.Decides) return null;
                var racks = new Newtonsoft.Json.Linq.JObject();
                foreach (var rack in Interaction.WeaponRack.All)
                {
                    if (rack == null) continue;
                    var look = new Newtonsoft.Json.Linq.JArray();
                    for (var i = 0; i < rack.slots.Length; i++)
                    {
                        var weapon = rack.WeaponAt(i);
                        // Each slot is saved as its content name, or "" for an empty slot or an id
                        // with no name.
                        look.Add(weapon != null ? Bodies.BodyContent.IdAt(Bodies.BodyContent.Of(weapon.gameObject)) ?? "" : "");
                    }
                    // Keys are written as 16-digit hex, which Restore parses back.
                    racks[rack.NetKey.Value.ToString("x16")] = look;
                }
                // Looks not yet laid on a rack ride along.
                foreach (var kv in _restored)
                    if (racks[kv.Key.Value.ToString("x16")] == null) racks[kv.Key.Value.ToString("x16")] = new Newtonsoft.Json.Linq.JArray(kv.Value);
                return racks;
            }

            // Only the first phase carries racks; the looks wait until their racks exist.
            public void Restore(Newtonsoft.Json.Linq.JToken data, int phase)
            {
                // Anything other than phase 0, or data that isn't an object, is ignored.
                if (phase != 0 || !(data is Newtonsoft.Json.Linq.JObject racks)) return;
                foreach (var kv in racks)
                {
                    // Entries whose key isn't hex or whose value isn't an array are skipped, and
                    // null names become "".
                    if (!ulong.TryParse(kv.Key, System.Globalization.NumberStyles.HexNumber, null, out var value)) continue;
                    if (!(kv.Value is Newtonsoft.Json.Linq.JArray names)) continue;
                    var look = new string[names.Count];
                    for (var i = 0; i < look.Length; i++) look[i] = (string)names[i] ?? "";
                    _restored[new WorldKey(value)] = look;
                }
                // In solo play the looks are laid at once on racks that already exist; with a
                // runner they are laid on its next tick.
                foreach (var rack in Interaction.WeaponRack.All)
                    if (rack != null) LayPending(rack);
            }
        }
    }
}

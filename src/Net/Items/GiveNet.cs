/*
 * Lets a player hand the selected item stack to the nearest living player, with the host checking
 * and moving the items. The giver's GiveSelected sends a GiveOffer request. The host's OnOffer
 * checks it, stores it in Out and sends GiveOffered to the receiver, whose OnOffered stores it in
 * In and puts a HandOver prompt on the giver's body. Clicking that prompt calls Take, which sends
 * GiveAccept. The host's OnAccept removes the offer, tells both sides it ended, and moves the
 * items if the checks pass. The client's In and _out fields and the host's Out are cleared on a
 * role change and at subsystem registration.
 */
using System;
using System.Collections.Generic;
using Core;
using Net;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Items
{
    /// Handing what you carry to another player.
    ///
    /// The giver sends an offer through the host and the receiver accepts it.
    /// The host checks that both are alive and close together, then moves the
    /// stack from one inventory to the other.
    public static class GiveNet
    {
        /// Hand distance. An offer holds for twenty seconds.
        public const float Reach = 2.2f;
        /// <summary>
        /// Offers lapse this many seconds after they are made. Each machine measures this with its
        /// own Time.unscaledTime: the host in Offer.until and the clients in Incoming.until and
        /// _outUntil.
        /// </summary>
        const float Holds = 20f;

        /// <summary>
        /// A received offer as the receiver's client keeps it in In, keyed by the giver's peer id.
        /// </summary>
        public struct Incoming
        {
            public string from;
            public StackKey key;
            public uint count;
            public float until;
        }

        /// Host keeps at most one outgoing offer per character and another
        /// offer replaces it.
        static readonly Dictionary<PlayerSlot, Offer> Out = new Dictionary<PlayerSlot, Offer>();
        /// <summary>
        /// Client side, keyed by giver peer, so a newer offer from the same giver overwrites the
        /// older one.
        /// </summary>
        static readonly Dictionary<ulong, Incoming> In = new Dictionary<ulong, Incoming>();

        /// <summary>
        /// Host-side record of a pending offer, stored in Out under the giver's slot.
        /// </summary>
        struct Offer
        {
            public PlayerSlot to;
            public StackKey key;
            public uint count;
            public float until;
        }

        /// <summary>
        /// Each -= before += keeps the Left and RoleChanged handlers from being subscribed twice if
        /// Boot runs again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            Requests.Handle(Msg.GiveOffer, OnOffer);
            Requests.Handle(Msg.GiveAccept, OnAccept);
            Requests.Handle(Msg.GiveWithdraw, OnWithdraw);
            NetEvents.On(Msg.GiveOffered, OnOffered);
            NetEvents.On(Msg.GiveEnded, OnEnded);
            Roster.Left -= Left;
            Roster.Left += Left;
            Authority.Changed -= RoleChanged;
            Authority.Changed += RoleChanged;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Out.Clear();
            In.Clear();
            // Only the count is reset; HeldOut tests _outCount first, so the stale target, key and
            // expiry are ignored.
            _outCount = 0;
        }

        /// Whatever was offered is gone with the role it was made under.
        static void RoleChanged(Role role)
        {
            Out.Clear();
            In.Clear();
            _outCount = 0;
        }

        // ------------------------------------------------------------
        // Client

        /// Nearest living player inside reach, or null. The score is squared
        /// distance.
        public static PlayerSlot Nearest()
        {
            var me = Roster.Local;
            var mine = me != null ? me.Body : null;
            if (!Authority.Online || mine == null) return null;
            PlayerSlot found = null;
            // Starting from Reach squared (4.84) means only players within reach qualify, and each
            // closer match lowers the bar; a player 1.5 away scores 2.25.
            float best = Reach * Reach;
            foreach (var other in Roster.All)
            {
                if (other == null || ReferenceEquals(other, me)) continue;
                if (other.Body == null || !other.Body.IsAlive) continue;
                // Casting to Vector2 drops z, so depth does not affect distance.
                float d = ((Vector2)other.Body.transform.position - (Vector2)mine.transform.position).sqrMagnitude;
                if (d <= best) { best = d; found = other; }
            }
            return found;
        }

        /// Something is selected and someone is near.
        public static bool CanGive(CharacterInventory inv) =>
            inv != null && !inv.SelectedKey.IsNone && Nearest() != null;

        /// Units held out by our own live offer for the item.
        static uint _outCount;
        static float _outUntil;
        static ulong _outTo;
        static StackKey _outKey;

        public static uint HeldOut(StackKey key)
        {
            // Returns 0 once the offer has expired or is for a different item, so labels fall back
            // to plain "Give".
            if (_outCount == 0 || Time.unscaledTime >= _outUntil || _outKey != key) return 0;
            return _outCount;
        }

        public static string Label(CharacterInventory inv)
        {
            uint held = inv != null ? HeldOut(inv.SelectedKey) : 0;
            return held > 0 ? Loc.F("Give ({0})", held) : "Give";
        }

        /// One more unit of the selected item each time it is offered to the
        /// same player, or everything held when shift is down.
        public static bool GiveSelected(CharacterInventory inv)
        {
            var to = Nearest();
            if (inv == null || to == null) return false;
            var key = inv.SelectedKey;
            ItemKey ik = ItemKeys.Of(key);
            uint have = inv.AmountOf(key);
            if (ik.IsNone || have == 0) return false;
            bool all = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            uint out_ = _outTo == to.Peer ? HeldOut(key) : 0;
            // A first press gives out_ = 0, so count = 1. Another press on the same player within
            // 20 s gives HeldOut = 1, so count = 2, always capped at have. Holding shift sends
            // everything. A different target restarts at 1.
            uint count = all ? have : Math.Min(have, out_ + 1);
            // Stored before sending so Label shows the new count at once. It lapses after Holds,
            // or when GiveEnded names us as giver.
            _outTo = to.Peer; _outKey = key; _outCount = count; _outUntil = Time.unscaledTime + Holds;

            var w = BitWriter.Rent();
            w.U64(to.Peer);
            ik.Write(w);
            w.VarU(count);
            Requests.Send(Msg.GiveOffer, w);
            w.Return();
            return true;
        }

        /// <summary>
        /// Expired entries stay in In; only the time check hides them.
        /// </summary>
        public static bool Held(ulong giver, out Incoming offer) =>
            In.TryGetValue(giver, out offer) && Time.unscaledTime < offer.until;

        public static void Take(ulong giver)
        {
            var w = BitWriter.Rent();
            w.U64(giver);
            Requests.Send(Msg.GiveAccept, w);
            w.Return();
            // Removed locally at once, so the HandOver prompt destroys itself on its next Update.
            In.Remove(giver);
        }

        // client receive
        static void OnOffered(uint tick, ref BitReader r)
        {
            ulong giver = r.U64();
            var from = r.Str8(255);
            var ik = ItemKey.Read(ref r);
            uint count = r.VarU();
            // The whole message is read before the host returns here, since the host keeps its own
            // Out table.
            if (Authority.Decides) return;
            var key = ItemKeys.Of(ik);
            if (key.IsNone) return;
            // Expiry restarts from when this client received the offer.
            In[giver] = new Incoming { from = from, key = key, count = count, until = Time.unscaledTime + Holds };

            // The giver's body gets a prompt to take the offer.
            var slot = Roster.ByPeer(giver);
            // Adds at most one prompt per body; an existing prompt keeps its Giver.
            if (slot?.Body != null && !slot.Body.TryGetComponent<HandOver>(out _))
                slot.Body.gameObject.AddComponent<HandOver>().Giver = giver;
        }

        static void OnEnded(uint tick, ref BitReader r)
        {
            ulong giver = r.U64();
            if (Authority.Decides) return;
            In.Remove(giver);
            // GiveEnded goes to both parties with the giver's peer, so the giver clears its own
            // held-out count here.
            if (Roster.Local != null && giver == Roster.Local.Peer) _outCount = 0;
        }

        /// <summary>
        /// Drops the leaver's own offer and every offer made to them. The list copy is needed
        /// because removing from a Dictionary while enumerating it throws.
        /// </summary>
        static void Left(PlayerSlot slot)
        {
            Out.Remove(slot);
            // Offers made to the player who left are dropped as well.
            var toThem = new List<KeyValuePair<PlayerSlot, Offer>>(Out);
            foreach (var kv in toThem)
                if (ReferenceEquals(kv.Value.to, slot)) Out.Remove(kv.Key);
        }

        // ------------------------------------------------------------
        // Host

        static bool Together(PlayerSlot a, PlayerSlot b, float slack)
        {
            var ab = a != null ? a.Body : null;
            var bb = b != null ? b.Body : null;
            // The host allows slack beyond Reach: 2.8 at offer time and 3.0 at accept, compared
            // squared (7.84 and 9.0).
            float d = Reach + slack;
            return ab != null && bb != null && ab.IsAlive && bb.IsAlive &&
                ((Vector2)ab.transform.position - (Vector2)bb.transform.position).sqrMagnitude <= d * d;
        }

        static Deny OnOffer(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var to = Roster.ByPeer(args.U64());
            var key = ItemKeys.Of(ItemKey.Read(ref args));
            uint count = args.VarU();
            if (to == null || ReferenceEquals(to, who)) return Deny.Gone;
            if (!Together(who, to, 0.6f)) return Deny.TooFar;
            var inv = CharacterInventory.Of(who.Body);
            // A count of 0, or more units than the giver holds now, is denied.
            if (inv == null || key.IsNone || count == 0 || inv.AmountOf(key) < count) return Deny.Gone;

            // A new offer to another player or of another item ends the old one with GiveEnded.
            // The same player and item simply overwrite the count and expiry.
            if (Out.TryGetValue(who, out var old) && (!ReferenceEquals(old.to, to) || old.key != key)) Ended(who, old);
            Out[who] = new Offer { to = to, key = key, count = count, until = Time.unscaledTime + Holds };
            ItemKey ik = ItemKeys.Of(key);
            BagNet.Tell(to, ik.Instance);

            var w = BitWriter.Rent();
            w.U64(who.Peer);
            w.Str8(CharacterName.Of(who), 255);
            ik.Write(w);
            w.VarU(count);
            // Only the receiver's owner gets the offer event.
            NetEvents.ToOwner(to, Msg.GiveOffered, w);
            w.Return();
            return Deny.None;
        }

        static Deny OnAccept(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var giver = Roster.ByPeer(args.U64());
            // Only the player the offer was made to can accept it.
            if (giver == null || !Out.TryGetValue(giver, out var off) || !ReferenceEquals(off.to, who)) return Deny.Gone;
            Out.Remove(giver);
            // The offer is removed and ended before any check, so every denial below still cancels
            // it, and the giver must offer again.
            Ended(giver, off);

            if (Time.unscaledTime > off.until) return Deny.Timeout;
            if (!Together(giver, who, 0.8f)) return Deny.TooFar;
            var from = CharacterInventory.Of(giver.Body);
            var to = CharacterInventory.Of(who.Body);
            // Rechecked because the giver's inventory may have changed since the offer.
            if (from == null || to == null || from.AmountOf(off.key) < off.count) return Deny.Gone;
            if (!from.RemoveItem(off.key, off.count).Item1) return Deny.Gone;
            if (!to.AddItem(off.key, off.count).Item1)
            {
                // If the receiver has no room, the items go back to the giver.
                from.AddItem(off.key, off.count); // theirs full: put it back where it was
                return Deny.NoRoom;
            }
            return Deny.None;
        }

        static Deny OnWithdraw(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            if (Out.TryGetValue(who, out var off))
            {
                Out.Remove(who);
                Ended(who, off);
            }
            // Succeeds even when there was no offer to withdraw.
            return Deny.None;
        }

        static void Ended(PlayerSlot giver, Offer offer)
        {
            var w = BitWriter.Rent();
            w.U64(giver.Peer);
            NetEvents.ToOwner(offer.to, Msg.GiveEnded, w);
            // One writer serves both sends and is returned afterwards.
            NetEvents.ToOwner(giver, Msg.GiveEnded, w);
            w.Return();
        }
    }

    /// Sits on another player's body while we hold an offer from them.
    /// One click takes it.
    public sealed class HandOver : MonoBehaviour, Interaction.IInteractable, Interaction.IRequestsItself
    {
        public ulong Giver;

        /// <summary>
        /// The setter is ignored, so the prompt is usable exactly while the offer is held.
        /// </summary>
        public bool Interactable { get => GiveNet.Held(Giver, out _); set { } }

        public string InteractionText
        {
            get
            {
                if (!GiveNet.Held(Giver, out var offer) || offer.key.Item == null) return null;
                // Three units read as the localized name followed by " x3"; a single unit adds no
                // suffix.
                var what = Loc.T(offer.key.Item.ItemName) + (offer.count > 1 ? " x" + offer.count : "");
                return Loc.F("Take {0} from {1}", what, offer.from);
            }
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        public void OnInteracted() => GiveNet.Take(Giver);

        public void Interact(Player.Character actor, int option) => GiveNet.Take(Giver);

        void Update()
        {
            // The component removes itself once the offer expires, is taken or is ended.
            if (!GiveNet.Held(Giver, out _)) Destroy(this);
        }
    }
}

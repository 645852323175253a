using System;
using System.Collections.Generic;
using Interaction;
using Modes;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Items
{
    // The helper's half of every interaction: ask, then wait.
    //
    // At the press it shows what it expects - the pack filling, the thing
    // going - as far as it can, and takes it back if the host says no.
    //
    // The host's half resolves what was named, checks it and runs it; an
    // id that does not travel by request is refused, and says so.
    public static class InteractNet
    {
        /// <summary>
        /// How far around the actor it looks for a fixture's collider.
        /// </summary>
        public const float FixtureSearch = 4f;

        /// <summary>
        /// Base reach before the actor's stats scale it; a multiplier of 1.2 gives 1.5 * 1.2 = 1.8.
        /// </summary>
        public const float DefaultReach = 1.5f;

        // What the running interaction said about its own refusal, if anything.
        private static Deny _outcome = Deny.None;
        /// <summary>
        /// True only while Interact runs inside OnInteract or ActFor, so a Refuse outside that
        /// window is dropped.
        /// </summary>
        private static bool _acting;

        // Objects a prediction has claimed, compared by identity.
        private static readonly ClaimBook<GameObject> Claims =
            new ClaimBook<GameObject>(new ByReference());

        /// <summary>
        /// One bucket for every peer, keyed by peer in Take; ResetServer empties it and Forget
        /// drops a single peer.
        /// </summary>
        private static readonly ActionBucket Bucket = new ActionBucket(8.0, 16.0);

        // Reused for every interaction's nearby scan, so pressing into a
        // crowd does not allocate.
        private static readonly List<Collider2D> Near = new List<Collider2D>(64);

        // For the parent walk below, the same reason.
        private static readonly List<IInteractable> Found = new List<IInteractable>();

        // Plain reference identity, not Unity's null-aware equality.
        private sealed class ByReference : IEqualityComparer<GameObject>
        {
            /// <summary>
            /// A destroyed object still matches its own entry here, where Unity's == would call it
            /// null.
            /// </summary>
            public bool Equals(GameObject a, GameObject b) => ReferenceEquals(a, b);

            /// <summary>
            /// The identity hash agrees with ReferenceEquals, so a destroyed key still hashes to
            /// where it was claimed.
            /// </summary>
            public int GetHashCode(GameObject go) =>
                System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(go);
        }


        #region Clientside
        /// <summary>
        /// Use <paramref name="target"/> for its local owner: say what is
        /// expected (see the class), ask.
        /// </summary>
        /// <remarks>
        /// Returns false only when the interaction is local and the caller is
        /// to run it itself.
        /// </remarks>
        public static bool Use(IInteractable target, int option, PlayerMovement me)
        {
            NetUse caught = NetInteractables.UseOf(target);
            // False tells the caller to run the interaction itself; nothing is sent.
            if (caught == NetUse.Here)
                return false;

            // Nothing to use, or nobody to use it.
            if (caught == NetUse.None || me == null)
                return true;

            TargetRef r = TargetOf(target);

            // Nothing the host could be told to look for.
            if (r.Tag == RefTag.None)
            {
                ItemsClient.Toast(Deny.NotMigrated);
                return true;
            }

            // No hand named, but the weapon wants the off hand and he has it free.
            if (target is WeaponPickup weapon && option < 0
                && CharacterInventory.Of(me) is var left && left != null && left.WantsOffHand(weapon))
                option = 1;

            // Predicted before sending and handed to Send with the request; null means nothing is
            // shown in advance.
            Prediction predicted = Predict(target, option, me);

            // The writer goes back to the pool only after Send has been given it, and is not
            // touched after Return.
            BitWriter w = BitWriter.Rent();
            new InteractArgs { Target = r, Option = option }.Write(w);
            // A heap's load is taken up by his own body once the world process agrees, as a bar
            // log is (BarLogs.PickUp): the world process's copy only follows what his body carries.
            Requests.Send(Act.Interact, w, predicted, target is Environment.HeavyPile pile
                ? (Deny result, ref BitReader payload) => { if (result == Deny.None && me != null && me.Carrying != null) me.Carrying.Take(pile.heavy); }
                : null);
            w.Return();
            return true;
        }


        /// <summary>
        /// How the target is named on the wire: its entity id, else its scene
        /// key, else nothing.
        /// </summary>
        public static TargetRef TargetOf(IInteractable target)
        {
            // A destroyed Object reads as null through the comparison.
            if (target is not Component c || c == null) return default;

            // The id the registry holds for it or for a parent.
            EntityRegistry reg = ReplicationRuntime.Registry;
            // With no registry there is no entity id, and the scene key is tried next.
            NetId id = reg != null ? reg.IdOfOrParent(c.gameObject) : NetId.None;
            if (!id.IsNone) return new TargetRef(id);

            // Scene content: the key each client computes for itself
            // (`WorldKeys` is the shared rule), never a registration.
            WorldKey key = WorldKeys.Scene(c.gameObject);
            // default has RefTag.None, which Use answers with a NotMigrated toast.
            return key.IsNone ? default : new TargetRef(key);
        }


        private static Prediction Predict(IInteractable target, int option, PlayerMovement me)
        {
            CharacterInventory inv = CharacterInventory.Of(me);

            // Case order matters: the armor-free ItemPickup case must come first, or the dressed
            // case would take every pickup.
            switch (target)
            {
                // A bare pickup lands on the stack; one carrying armor is
                // taken whole.
                case ItemPickup item when item.GetComponentInChildren<ArmorPiece>(true) == null:
                    // Pickups are not predicted without an inventory; shields and armor are, and
                    // TakeThing copes with a null inventory.
                    return inv == null ? null : new TakeItem(item, inv);
                case ItemPickup dressed:
                    return inv == null ? null
                        : new TakeThing(dressed, me, inv, () => inv.PickUp(dressed));
                case WeaponPickup weapon:
                    return inv == null ? null
                        : new TakeThing(weapon, me, inv, () => inv.PickUp(weapon));
                case Shield shield:
                    return new TakeThing(shield, me, inv, () => shield.TakeUp(me));
                case LooseArmor armor:
                    return new TakeThing(armor, me, inv, () => armor.WearOn(me));
                case Bed bed:
                    return new Rest(bed, me, option);

                default:
                    // Anything else is not predicted.
                    return null;
            }
        }
        #endregion


        #region Both sides
        /// <summary>
        /// Whether a prediction holds a claim on `go`.
        /// </summary>
        public static bool Claimed(GameObject go) => go != null && Claims.Claimed(go);

        /// <summary>
        /// Drops the claim on `go`.
        /// </summary>
        internal static void Gone(GameObject go) => Claims.LetGo(go);

        /// <summary>
        /// Only claims are client state here; the bucket is the host's.
        /// </summary>
        internal static void ResetClient() => Claims.Clear();

        /// <summary>
        /// The interaction refused itself: name why, so the pump can say it.
        /// </summary>
        /// <remarks>
        /// Honoured only while an interaction runs, and only the first reason
        /// counts.
        /// </remarks>
        public static void Refuse(Deny why)
        {
            // A later reason never replaces the first, and Deny.None never clears one.
            if (_acting && _outcome == Deny.None && why != Deny.None)
                _outcome = why;
        }


        /// <summary>
        /// Whether a requested interaction is running right now.
        /// </summary>
        public static bool ForRequest => _acting;


        /// <summary>
        /// Args are read before any check, so the reader is consumed whatever the verdict.
        /// </summary>
        internal static Deny OnInteract(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            InteractArgs a = InteractArgs.Read(ref args);
            PlayerMovement me = who?.Body;
            if (me == null || !me.IsAlive) return Deny.Gone;
            // Charged before the target is resolved, so a refused ask still costs; unscaled time
            // keeps the rate fixed when time scale changes.
            if (!Bucket.Take(who.Peer, Time.unscaledTimeAsDouble)) return Deny.TooSoon;

            // Gone covers nothing at all and a component already destroyed.
            IInteractable target = Resolve(a.Target, me);
            if (target == null || target is not Component tc || tc == null)
            {
                Debug.LogWarning($"[interact] {who.Name}: gone - nothing here answers {a.Target}");
                return Deny.Gone;
            }

            // Only what travels by request is answered here.
            if (NetInteractables.UseOf(target) != NetUse.Request) return Deny.NotMigrated;

            // The same predicate the host's own press uses, and the verdict
            // names the thing it measured, so "gone" is never silent.
            if (!target.Interactable || !target.CanInteract(me))
            {
                Debug.LogWarning($"[interact] {who.Name}: gone - {tc.name} at " +
                                 $"{(Vector2)tc.transform.position} is not to be used now " +
                                 $"(interactable {target.Interactable})");
                return Deny.Gone;
            }

            // The game mode may forbid it.
            if (!GameModes.Current.CanInteract(me, target)) return Deny.NotAllowed;

            // Interactables are held still while their reach is checked.
            if (!InReach(me, tc, who.RttMs / 1000f)) return Deny.TooFar;

            // Cleared before the run so an earlier interaction's reason cannot leak into this
            // verdict.
            _outcome = Deny.None;
            _acting = true;
            // A layout step running for this player is agreed only when the
            // interaction went through.
            bool layoutStep = LoadoutNet.InStep(who);
            // finally clears _acting even when Interact throws; the exception still leaves this
            // method.
            try
            {
                target.Interact(me, a.Option);
            }
            finally { _acting = false; }

            // Agree follows only a run that reported no refusal of its own.
            if (_outcome == Deny.None && layoutStep)
                LoadoutNet.Agree(who);
            return _outcome;
        }


        /// <summary>
        /// Resolves <paramref name="target"/> around a host-side actor.
        /// </summary>
        public static IInteractable Find(TargetRef target, Character near)
        {
            if (near == null) return null;
            return Resolve(target, near);
        }


        /// <summary>
        /// `OnInteract`'s checks and run after its resolve, for any actor.
        /// </summary>
        public static Deny ActFor(Character actor, IInteractable target, int option, float rtt)
        {
            if (actor == null || !actor.IsAlive) return Deny.Gone;
            if (target is not Component tc || tc == null) return Deny.Gone;
            if (NetInteractables.UseOf(target) != NetUse.Request) return Deny.NotMigrated;

            // The same gate `OnInteract` asks.
            if (!target.Interactable || !target.CanInteract(actor)) return Deny.Gone;
            if (!GameModes.Current.CanInteract(actor, target)) return Deny.NotAllowed;
            if (!InReach(actor, tc, rtt)) return Deny.TooFar;

            _outcome = Deny.None;
            _acting = true;
            try { target.Interact(actor, option); }
            finally { _acting = false; }
            return _outcome;
        }


        /// <returns>
        /// Null when there is nothing there.
        /// </returns>
        private static IInteractable Resolve(TargetRef target, Character actor)
        {
            switch (target.Tag)
            {
                case RefTag.Entity:
                {
                    // The registry vends the root; the interactable may sit
                    // on a child.
                    GameObject go = NetEntities.Find(target.Id);
                    // The root is tried first; GetComponentInChildren then searches the root and
                    // its children.
                    return go == null ? null
                        : go.TryGetComponent(out IInteractable own)
                            ? own : go.GetComponentInChildren<IInteractable>();
                }

                case RefTag.Fixture:
                {
                    GameObject reg = WorldKeys.Find<GameObject>(target.Key);
                    // A registered object with no interactable on it answers null; the scan below
                    // is not tried.
                    if (reg != null)
                        return reg.TryGetComponent(out IInteractable it) ? it : null;

                    // Unregistered: the first interactable around the actor
                    // whose own key is the one asked for, registered so the
                    // next ask finds it directly.
                    int n = Physics2D.OverlapCircle(actor.transform.position,
                        FixtureSearch, ContactFilter2D.noFilter, Near);
                    for (int i = 0; i < n; i++)
                    {
                        Collider2D c = Near[i];
                        if (c == null) continue;

                        // Includes inactive parents and the collider's own object; Found is
                        // refilled on each call, nearest first.
                        c.GetComponentsInParent(true, Found);
                        for (int f = 0; f < Found.Count; f++)
                        {
                            IInteractable it = Found[f];
                            if (it is not Component fc) continue;
                            GameObject owner = fc.gameObject;
                            // The first interactable whose key matches wins. The circle can reach
                            // past the actor's reach, and InReach still measures later.
                            if (WorldKeys.Scene(owner) != target.Key) continue;

                            // Later asks for this key take the registered branch above.
                            WorldKeys.Register(target.Key, owner);
                            return it;
                        }
                    }
                    return null;
                }

                default:
                    return null;
            }
        }


        /// <summary>
        /// Distance from the actor to the nearest enabled collider of the
        /// target, allowed for speed and round trip in `ReachRules`, and a
        /// clear path to it.
        /// </summary>
        private static bool InReach(Character actor, Component target, float rtt)
        {
            Vector2 here = actor.transform.position;

            Collider2D best = null;
            float near = float.PositiveInfinity;
            foreach (Collider2D col in target.GetComponentsInChildren<Collider2D>())
            {
                // Disabled colliders are not counted as surface to reach.
                if (!col.enabled) continue;

                // ClosestPoint returns the point itself when the actor stands inside the collider,
                // giving 0.
                float d = Vector2.Distance(here, col.ClosestPoint(here));
                if (d < near) { near = d; best = col; }
            }

            // No collider at all: measure off where the interactable stands
            // rather than refuse.
            if (best == null)
                near = Vector2.Distance(here, target.transform.position);

            // An actor with no body counts as standing still.
            float speed = actor.TryGetComponent(out Rigidbody2D rb)
                ? rb.linearVelocity.magnitude : 0f;

            // Each man's own reach, scaled by his stats.
            CharacterStats stats = actor.GetComponentInChildren<CharacterStats>();
            float reach = DefaultReach * (stats != null ? stats.ReachMultiplier : 1f);

            // near, reach and speed are in world units, rtt in seconds.
            if (!ReachRules.InReach(near, reach, speed, rtt)) return false;

            // The path as well as the distance: a wall between has a measured
            // distance and no chance of touching the thing.
            return best == null || InteractionManager.ClearPath(actor.transform, best, target);
        }
        #endregion


        #region Drop-hosted server-tick reset
        internal static void ResetServer() => Bucket.Clear();


        internal static void Forget(ulong peer) => Bucket.Forget(peer);
        #endregion


        /// <summary>
        /// Statics outlive a play session without a domain reload: start clean.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // SubsystemRegistration runs before the first scene loads, including when domain
            // reload is off.
            Claims.Clear();
            Bucket.Clear();

            _acting = false;
            _outcome = Deny.None;
        }


        // A bare pickup shown on the stack through the wait.
        private sealed class TakeItem : Prediction
        {
            private readonly ItemPickup _item;
            private readonly CharacterInventory _inv;
            private readonly GameObject _go;
            private readonly ushort _token;

            public TakeItem(ItemPickup item, CharacterInventory inv)
            {
                _item = item;
                _go = item.gameObject;
                _inv = inv;
                // One token per prediction ties the overlay entry and the shown-added entry, so
                // both settle together.
                _token = ItemsClient.NextToken();
            }

            public override void Apply()
            {
                // Claimed first, so the object reads as claimed before anything is shown.
                Claims.Claim(_go);
                StackKey key = new StackKey(_item.ItemData, _item.Instance);
                BagNet.Overlay.Predict(_token, ItemKeys.Of(key), (int)_item.Amount);
                _inv.ShowPickUp(_item);
                _inv.ShowAdded(_token, key, _item.Amount);
            }

            public override void Revert()
            {
                // On a no, the overlay and shown-added entries settle whatever happens to the
                // object.
                BagNet.Overlay.Settle(_token);
                _inv.SettleShownAdded(_token);
                if (Claims.Refused(_go) == ClaimEnd.DoAway)
                {
                    _inv.ForgetShownPickUp(_item);
                    UnityEngine.Object.Destroy(_go);
                    return;
                }

                // The object may have been destroyed during the wait.
                if (_item != null)
                    _inv.UnshowPickUp(_item);
            }

            public override bool Observed()
            {
                BagNet.Overlay.Settle(_token);
                // On a yes the shown addition lingers instead of settling.
                _inv.LingerShownAdded(_token);
                if (Claims.Granted(_go, false) == ClaimEnd.DoAway)
                {
                    _inv.ForgetShownPickUp(_item);
                    UnityEngine.Object.Destroy(_go);
                }
                return true;
            }
        }


        // A thing taken into the hands or worn; put back where it lay on a no.
        private sealed class TakeThing : Prediction
        {
            private readonly GameObject _go;
            private readonly PlayerMovement _me;
            private readonly CharacterInventory _inv;
            private readonly Action _take;
            private readonly Vector3 _at;
            private readonly float _angle;
            private readonly ArmorPiece _piece;
            private List<ArmorPiece> _wornBefore;

            public TakeThing(Component thing, PlayerMovement me, CharacterInventory inv, Action take)
            {
                _go = thing.gameObject;
                _me = me;
                _inv = inv;
                _take = take;
                // Taken at construction, before Apply moves the thing, so Revert can lay it back
                // where it lay.
                _at = _go.transform.position;
                _angle = _go.transform.eulerAngles.z;
                _piece = thing.GetComponentInChildren<ArmorPiece>(true);
                Expires = 6f;
            }

            public override void Apply()
            {
                Claims.Claim(_go);
                // The worn list is copied before the take, because wearing the new piece can
                // change outfit.Worn.
                Outfit outfit = _piece != null && _me != null ? _me.GetComponent<Outfit>() : null;
                if (outfit != null)
                    _wornBefore = new List<ArmorPiece>(outfit.Worn);
                _take();
            }

            public override void Revert()
            {
                // Destroyed during the wait: only the claim is dropped, found by reference
                // identity.
                if (_go == null)
                {
                    Claims.Refused(_go);
                    return;
                }

                // Taken off first so the pieces it displaced can go back on before the thing is
                // laid down or destroyed.
                TakeOffBody();
                WearAgain();
                if (Claims.Refused(_go) == ClaimEnd.DoAway)
                {
                    UnityEngine.Object.Destroy(_go);
                    return;
                }

                Saving.Things.Lay(_go, _at, _angle, true);
                Copies.Hold(_go);
            }

            private void TakeOffBody()
            {
                WeaponPickup weapon = _go.GetComponent<WeaponPickup>();
                Shield shield = _go.GetComponent<Shield>();
                ItemPickup item = _go.GetComponent<ItemPickup>();

                if (_inv != null)
                    _inv.CancelPickUp(weapon != null ? weapon : item != null ? (Component)item : shield);

                // With an inventory, a held weapon or shield is let go through it; without one, a
                // shield still owned drops itself.
                if (_inv != null && (weapon != null || shield != null))
                    _inv.LetGo(weapon != null ? (Component)weapon : shield);
                else if (shield != null && shield.Owner != null)
                    shield.Drop();

                if (_piece == null) return;

                if (_inv != null)
                {
                    _inv.UndoWear(_piece);
                    return;
                }

                Outfit outfit = _me != null ? _me.GetComponent<Outfit>() : null;
                if (outfit != null && _piece.transform.IsChildOf(outfit.transform))
                    outfit.TakeOff(_piece);
            }

            // What the piece pushed off the body goes back on.
            private void WearAgain()
            {
                Outfit outfit = _me != null ? _me.GetComponent<Outfit>() : null;
                if (_wornBefore == null || outfit == null) return;

                foreach (ArmorPiece piece in _wornBefore)
                {
                    // The reverted piece and pieces still on the body are skipped; only displaced
                    // ones are worn again.
                    if (piece == null || piece == _piece || piece.transform.IsChildOf(outfit.transform))
                        continue;

                    ItemPickup pickup = piece.GetComponentInParent<ItemPickup>();
                    GameObject root = pickup != null
                        ? pickup.gameObject
                        : Saving.Things.Root(piece) ?? piece.gameObject;
                    StandIn.Unmake(root);

                    if (pickup != null && _inv != null)
                        _inv.Wear(pickup, piece, pickup.transform.position);
                    else
                        outfit.Wear(piece, out _);
                }
            }

            public override bool Observed()
            {
                // Not settled while the hands are still busy with it.
                if (_inv != null && _inv.HandsBusy && _go != null)
                    return false;

                bool held = _go != null && Copies.HeldByABody(_go);
                if (Claims.Granted(_go, held) == ClaimEnd.DoAway)
                    UnityEngine.Object.Destroy(_go);
                if (!held)
                    LoadoutNet.TellAgain();
                return true;
            }
        }


        private sealed class Rest : Prediction
        {
            private readonly Bed _bed;
            private readonly PlayerMovement _me;
            private readonly int _option;

            public Rest(Bed bed, PlayerMovement me, int option)
            {
                _bed = bed;
                _me = me;
                _option = option;
            }

            public override void Apply()
            {
                if (_bed != null)
                    _bed.ShowRest(_me, _option);
            }

            public override void Revert()
            {
                if (_bed != null)
                    _bed.CancelShownRest();
            }

            public override bool Observed()
            {
                if (_bed != null)
                    _bed.ConfirmShownRest();
                return true;
            }
        }
    }
}

/*
 * Connects the item system to networking and saving. At load it lists the pickup kinds the scene
 * entity list keeps, binds request handlers and event handlers, registers two save sections, and
 * subscribes to replication start and stop, entity creation and player departure. When replication
 * starts, a server sets up world-thing tracking and its per-frame components and announces loose
 * things, while a client clears its tables and hooks the revert event; stopping resets both sides.
 * ItemsServer handles each inventory request in the same order: find the sender's living
 * inventory, charge one shared per-peer rate bucket, check the request, act, and reply with the id
 * of any object it made.
 */
using System.Collections.Generic;
using Net.Bodies;
using Net.Chat;
using Net.Replication;
using Net.Session;
using Net.Wire;
using UnityEngine;

namespace Net.Items
{
    public static class ItemsRuntime
    {
        /// <summary>
        /// Runs once before the first scene loads. Each event is unsubscribed before it is
        /// subscribed, so if Boot runs again the handler is still attached only once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            SceneEntities.AlsoHold(typeof(Player.WeaponPickup));
            SceneEntities.AlsoHold(typeof(Player.ItemPickup));
            SceneEntities.AlsoHold(typeof(Player.Shield));
            SceneEntities.AlsoHold(typeof(Player.LooseArmor));
            Requests.Handle(Act.Interact, InteractNet.OnInteract);
            Requests.Handle(Act.FetchInstance, InstancesNet.OnRead);
            Requests.Handle(Act.Notice, LoadoutNet.OnNotice);
            Requests.Handle(Act.Drop, ItemsServer.OnDrop);
            Requests.Handle(Act.Use, ItemsServer.OnUse);
            Requests.Handle(Act.Throw, ItemsServer.OnThrow);
            Requests.Handle(Act.LetGo, ItemsServer.OnLetGo);
            Requests.Handle(Act.LayDownArmour, ItemsServer.OnTakeOff);
            Requests.Handle(Act.Plant, ItemsServer.OnPlant);
            Requests.Handle(Act.Board, ItemsServer.OnBoard);
            NetEvents.On(NetEvents.ItemInstance, BagNet.OnInstance);
            NetEvents.On(NetEvents.BagFull, BagNet.OnFull);
            NetEvents.On(NetEvents.BagRow, BagNet.OnRow);
            NetEvents.On(NetEvents.BagRowQuiet, BagNet.OnQuietRow);
            NetEvents.On(19, LoadoutNet.OnCorrection);
            Saving.Stores.Register(new InstancesSection());
            Saving.Stores.Register(new ThingsSection());
            ReplicationRuntime.Started -= OnStarted;
            ReplicationRuntime.Started += OnStarted;
            ReplicationRuntime.Stopped -= OnStopped;
            ReplicationRuntime.Stopped += OnStopped;
            EntityRegistry.Made -= OnMade;
            EntityRegistry.Made += OnMade;
            Roster.Left -= OnLeft;
            Roster.Left += OnLeft;
        }

        /// <summary>
        /// Acts only while a server exists. It drops the departed peer's per-peer state in the
        /// loadout, interaction, rate-limit and instance code, so a later peer reusing that id
        /// starts with nothing left over.
        /// </summary>
        private static void OnLeft(PlayerSlot slot)
        {
            if (slot == null || ReplicationRuntime.Server == null)
            {
                return;
            }
            LoadoutNet.Forget(slot.Peer);
            InteractNet.Forget(slot.Peer);
            ItemsServer.Forget(slot.Peer);
            InstancesNet.Forget(slot.Peer);
        }

        /// <summary>
        /// The handler components are attached to the session's GameObject; if there is no session,
        /// the server or client state is still reset but no components are added. Because of the
        /// else-if, a process with a server never runs the client branch.
        /// </summary>
        private static void OnStarted()
        {
            NetSession session = NetSession.Instance;
            GameObject holder = session != null ? session.gameObject : null;
            if (ReplicationRuntime.Server != null)
            {
                // World-thing tracking begins before anything is announced, and AnnounceAll at the
                // end returns the count that the log reports.
                WorldThings.Begin();
                WorldItems.Impl = new WorldItemsImpl();
                BagNet.Serve();
                InteractNet.ResetServer();
                if (holder != null)
                {
                    Ensure<ItemsServer>(holder);
                    Ensure<ItemRest>(holder);
                }
                int loose = WorldThings.AnnounceAll();
                Debug.Log($"[items] serving: {loose} loose things in the world");
            }
            else if (ReplicationRuntime.Client != null)
            {
                Instances.Table.Clear();
                BagNet.ResetClient();
                LoadoutNet.ResetClient();
                InteractNet.ResetClient();
                ItemsClient.ResetClient();
                // Removing the handler before adding it keeps repeated starts from stacking
                // duplicate revert handlers on the same client.
                ReplicationRuntime.Client.Reverted -= ItemsClient.OnReverted;
                ReplicationRuntime.Client.Reverted += ItemsClient.OnReverted;
                if (holder != null)
                {
                    Ensure<ItemsClientRunner>(holder);
                }
            }
        }

        /// <summary>
        /// Resets both the server and client state without checking which role was running, so it
        /// serves either one.
        /// </summary>
        private static void OnStopped()
        {
            WorldThings.End();
            WorldItems.Impl = null;
            BagNet.Unserve();
            BagNet.ResetClient();
            LoadoutNet.Unserve();
            LoadoutNet.ResetClient();
            InteractNet.ResetClient();
            InteractNet.ResetServer();
            ItemsClient.ResetClient();
        }

        /// <summary>
        /// Runs on clients only. Each newly replicated object is handed to StandIn along with its
        /// content, and thrown weapons also carry who threw them.
        /// </summary>
        private static void OnMade(NetId id, GameObject go)
        {
            if (go == null || !Authority.IsClient)
            {
                return;
            }
            // A weapon counts as thrown only when its ThrowerBody is non-zero; a zero means an
            // ordinary pickup, and weapon stays null.
            Player.WeaponPickup weapon = go.TryGetComponent(out Player.WeaponPickup pickup) && pickup.ThrowerBody != 0 ? pickup : null;
            if (weapon != null)
            {
                // Tells the thrower's inventory that its throw has now been seen. The
                // null-conditional means nothing happens if no inventory is found for that body.
                Player.CharacterInventory.Of(Net.Npcs.NpcNet.CharacterOf(weapon.ThrowerBody))
                    ?.ThrowSeen();
            }
            EntityKind kind = WorldThings.KindOf(go);
            // For anything that is not a thrown weapon, the thrower is passed as 0 and the throw
            // count as 0.
            StandIn.Arrived(go, WorldThings.ContentOf(go, kind),
                weapon != null ? weapon.ThrowerBody : 0, weapon != null ? weapon.ThrowCount : (ushort)0);
        }

        /// <summary>
        /// Returns the component if the holder already has one and adds it otherwise, so repeated
        /// starts never attach a second copy.
        /// </summary>
        private static T Ensure<T>(GameObject holder) where T : Component
        {
            return holder.TryGetComponent<T>(out T got) ? got : holder.AddComponent<T>();
        }
    }

    // The instances this world has met, kept across an exit.
    public sealed class InstancesSection : Saving.IStoreSection
    {
        public const string SectionKey = "instances";

        public string Key => SectionKey;

        /// <summary>
        /// Builds Used from scratch on every capture: it gathers the instance id of every pickup
        /// and of every inventory row, then prunes the table before serialising it. For example, if
        /// pickups hold ids 3 and 7 and a bag row holds 7, then Used is {3, 7}.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken Capture()
        {
            // A shared instance that nothing holds the key of any more is not saved.
            Used.Clear();
            foreach (Player.ItemPickup thing in Player.ItemPickup.All)
            {
                if (thing != null && !thing.Instance.IsNone)
                {
                    Used.Add(thing.Instance.Value);
                }
            }
            IReadOnlyList<Player.CharacterInventory> bags =
                Player.CharacterInventory.Every;
            for (int i = 0; i < bags.Count; i++)
            {
                if (bags[i] == null)
                {
                    continue;
                }
                foreach (Player.StackKey key in bags[i].Rows)
                {
                    Player.StackKey row = key;
                    if (!row.Inst.IsNone)
                    {
                        Used.Add(row.Inst.Value);
                    }
                }
            }
            // The predicate reports whether an id is still named in Used, and the table decides
            // which shared entries go. The return value is only logged.
            int freed = Instances.Table.DropUnusedShared(id => Used.Contains(id.Value));
            if (freed > 0)
            {
                Debug.Log($"[items] {freed} shared instances nothing names any more forgotten");
            }
            return Instances.Table.Capture();
        }

        /// <summary>
        /// Acts only in phase 0, while ThingsSection restores in phase 1. The table is cleared
        /// first so entries from the running session are not mixed with the saved ones.
        /// </summary>
        public void Restore(Newtonsoft.Json.Linq.JToken data, int phase)
        {
            if (phase != 0)
            {
                return;
            }
            Instances.Table.Clear();
            Instances.Table.Restore(data);
        }

        /// <summary>
        /// A static scratch set shared by every InstancesSection and cleared at the start of each
        /// Capture, so it holds data only during a capture.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<uint> Used = new System.Collections.Generic.HashSet<uint>();
    }

    // The world's loose things themselves.
    public sealed class ThingsSection : Saving.IStoreSection
    {
        public const string SectionKey = "things";

        public string Key => SectionKey;

        /// <summary>
        /// Saves only things lying loose: pickups that are not equipped, weapons that are not
        /// equipped, racked or carrying an NpcTorch, shields that are dropped with no owner, and
        /// active armour. Objects that are not enabled or not active in the hierarchy are left out.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken Capture()
        {
            var all = new Newtonsoft.Json.Linq.JArray();
            foreach (Player.ItemPickup pickup in Player.ItemPickup.All)
            {
                if (pickup != null && !pickup.IsEquipped && pickup.isActiveAndEnabled)
                {
                    Add(all, pickup.gameObject);
                }
            }
            foreach (Player.WeaponPickup weapon in Player.WeaponPickup.LooseWeapons)
            {
                if (weapon != null && !weapon.IsEquipped && weapon.RackSlot == null
                    && weapon.gameObject.activeInHierarchy
                    && !weapon.TryGetComponent<Player.NpcTorch>(out _))
                {
                    Add(all, weapon.gameObject);
                }
            }
            foreach (Player.Shield shield in Player.Shield.All)
            {
                if (shield != null && shield.Dropped && shield.Owner == null
                    && shield.gameObject.activeInHierarchy)
                {
                    Add(all, shield.gameObject);
                }
            }
            foreach (Player.LooseArmor armour in Player.LooseArmor.All)
            {
                if (armour != null && armour.isActiveAndEnabled)
                {
                    Add(all, armour.gameObject);
                }
            }
            // The "v" field records the layout version of this section beside the list of rows.
            return new Newtonsoft.Json.Linq.JObject
            {
                ["v"] = 1,
                ["all"] = all
            };
        }

        private static void Add(Newtonsoft.Json.Linq.JArray all, GameObject thing)
        {
            if (StandIn.Is(thing))
            {
                return;
            }
            string born = Saving.SaveWorld.BornIdOf(thing);
            if (born != null && !Saving.SaveWorld.Taken.Contains(born))
            {
                return;
            }
            // Starts from the thing's saved state, or from an empty object when there is none,
            // then adds the type, position and z rotation to it.
            Newtonsoft.Json.Linq.JObject row = Saving.Things.State(thing, true) ?? new Newtonsoft.Json.Linq.JObject();
            // An ItemPickup with no ArmorPiece among its children, inactive ones included, is
            // saved as "thing/EmptyItem". Anything else uses its catalog id, and a null id means
            // the thing is not saved at all.
            string item = thing.TryGetComponent(out Player.ItemPickup empty)
                && empty.GetComponentInChildren<Player.ArmorPiece>(true) == null ? "thing/EmptyItem" : Saving.Content.ThingId(thing);
            if (item == null)
            {
                return;
            }
            row["t"] = item;
            row["p"] = Saving.Saves.Vec(thing.transform.position);
            row["r"] = Saving.Saves.Round(thing.transform.eulerAngles.z);
            all.Add(row);
        }

        /// <summary>
        /// Acts only in phase 1 and only on an object whose "all" field is an array; any other data
        /// is ignored without a message.
        /// </summary>
        public void Restore(Newtonsoft.Json.Linq.JToken data, int phase)
        {
            if (phase != 1 || data is not Newtonsoft.Json.Linq.JObject o || o["all"] is not Newtonsoft.Json.Linq.JArray all)
            {
                return;
            }
            int made = 0;
            int gone = 0;
            foreach (Newtonsoft.Json.Linq.JToken part in all)
            {
                // Entries that are not objects are skipped and left out of both counts.
                if (part is not Newtonsoft.Json.Linq.JObject row)
                {
                    continue;
                }
                UnityEngine.Vector2 at = Saving.Saves.Vec(row["p"]);
                // Spawns each thing with no rotation first. Lay then applies the saved angle,
                // defaulting to 0, and the dropped flag, defaulting to true.
                GameObject made1 = Saving.Content.Spawn((string)row["t"], at, Quaternion.identity);
                if (made1 == null)
                {
                    // A type the catalog can no longer spawn is counted in gone and then skipped.
                    gone++;
                    continue;
                }
                Saving.Things.Apply(made1, row);
                Saving.Things.Lay(made1, at, ((float?)row["r"]).GetValueOrDefault(), ((bool?)row["dropped"]).GetValueOrDefault(true));
                // Every restored thing is registered as loose with WorldThings.
                WorldThings.Loose(made1);
                made++;
            }
            Debug.Log($"[items] the world's things put back: {made}" + (gone > 0 ? $", {gone} no longer in the content catalog" : ""));
        }
    }

    // Server side of an inventory request: act on the sender's own character, never a named
    // one, and say only what happened to an inventory the sender owns.
    [DefaultExecutionOrder(31400)]
    public sealed class ItemsServer : MonoBehaviour
    {
        /// <summary>
        /// BoardReach is the farthest, in world units, a living body may stand from a planted
        /// shield and still strike it.
        /// </summary>
        private const float BoardReach = 5f;
        /// <summary>
        /// BoardSpread is how far the claimed hit point may sit from the shield's position before
        /// it is replaced.
        /// </summary>
        private const float BoardSpread = 2f;

        /// <summary>
        /// One bucket, keyed by peer, is shared by every handler here, so drops, uses, throws,
        /// let-gos, plants, blows and take-offs all draw from the same allowance.
        /// </summary>
        private static readonly ActionBucket Bucket = new ActionBucket(8d, 16d);

        /// <summary>
        /// Ticks the server side of the bag and loadout code once per frame, after ordinary
        /// updates.
        /// </summary>
        private void LateUpdate()
        {
            BagNet.ServerTick();
            LoadoutNet.ServerTick();
        }

        /// <summary>
        /// Clears every peer's rate state when the server component goes away.
        /// </summary>
        private void OnDestroy()
        {
            Bucket.Clear();
        }

        /// <summary>
        /// Returns null when the sender has no body or the body is dead, and each caller turns that
        /// into Deny.Gone.
        /// </summary>
        private static Player.CharacterInventory Inventory(PlayerSlot who)
        {
            if (who?.Body == null || !who.Body.IsAlive)
            {
                return null;
            }
            return Player.CharacterInventory.Of(who.Body);
        }

        // The single use rule, for every act that changes a player's inventory on request.
        internal static bool Rate(PlayerSlot who)
        {
            // Uses unscaled time, so pausing or changing the time scale does not change how often
            // a peer may act.
            return Bucket.Take(who.Peer, UnityEngine.Time.unscaledTimeAsDouble);
        }

        internal static void Forget(ulong peer)
        {
            Bucket.Forget(peer);
        }



        public static void Expire(GameObject thing)
        {
            Expire(thing, false);
        }

        /// <summary>
        /// Removes the network entity first, with Baked or Destroyed as the reason, then clears
        /// rest tracking and the adapter entry, draws the bake effect only when baked, and finally
        /// destroys the object. A null thing does nothing.
        /// </summary>
        public static void Expire(GameObject thing, bool baked)
        {
            if (thing == null)
            {
                return;
            }
            NetId id = NetEntities.IdOf(thing);
            if (!id.IsNone)
            {
                NetEntities.Remove(id, baked ? DespawnReason.Baked : DespawnReason.Destroyed);
            }
            ItemRest.Untrack(thing);
            ThingAdapter.Forget(thing);
            if (baked)
            {
                Player.ItemBake.Draw(thing);
            }
            Object.Destroy(thing);
        }

        internal static Deny OnDrop(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // The inventory check comes before the rate check, so a sender with no living body is
            // refused without spending an action.
            DropArgs drop = DropArgs.Read(ref args);
            Player.CharacterInventory bag = Inventory(who);
            if (bag == null)
            {
                return Deny.Gone;
            }
            // Rate limited like every other bag change.
            if (!Rate(who))
            {
                return Deny.TooSoon;
            }
            Player.StackKey key = ItemKeys.Of(drop.Key);
            // Asking for more than is held fails: holding 2 and asking to drop 3 returns Gone.
            if (key.IsNone || bag.AmountOf(key) < drop.Count)
            {
                return Deny.Gone;
            }
            GameObject made = bag.DropNow(key, drop.Count, drop.Toward);
            if (made == null)
            {
                return Deny.Invalid;
            }
            // The reply carries the network id of the dropped object, so the sender can find it.
            reply.VarU(NetEntities.IdOf(made).Value);
            return Deny.None;
        }

        internal static Deny OnUse(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            UseArgs use = UseArgs.Read(ref args);
            Player.CharacterInventory bag = Inventory(who);
            if (bag == null)
            {
                return Deny.Gone;
            }
            if (!Rate(who))
            {
                return Deny.TooSoon;
            }
            Player.StackKey key = ItemKeys.Of(use.Key);
            // A key held in zero quantity is treated as gone, not as busy.
            if (key.IsNone || bag.AmountOf(key) == 0)
            {
                return Deny.Gone;
            }
            // Aimed at somebody rather than at oneself: a character to do it to, or Gone if
            // that one is not there to be done to.
            Player.Character target = use.Patient != 0 ? Net.Npcs.NpcNet.CharacterOf(use.Patient) : null;
            if (use.Patient != 0 && target == null)
            {
                return Deny.Gone;
            }
            // A false result from UseNow is reported as Busy, which is distinct from the item
            // being missing.
            if (!bag.UseNow(key, target))
            {
                return Deny.Busy;
            }
            return Deny.None;
        }

        internal static Deny OnThrow(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            ThrowArgs toss = ThrowArgs.Read(ref args);
            Player.CharacterInventory bag = Inventory(who);
            // The body named in the throw must be the sender's own body; any other id is refused
            // as Gone before any rate is charged.
            if (bag == null || who.BodyId.Value != toss.Body)
            {
                return Deny.Gone;
            }
            if (!Rate(who))
            {
                return Deny.TooSoon;
            }
            return bag.AcceptThrow(toss);
        }

        internal static Deny OnLetGo(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            LetGoArgs drop = LetGoArgs.Read(ref args);
            Player.CharacterInventory bag = Inventory(who);
            if (bag == null)
            {
                return Deny.Gone;
            }
            if (!Rate(who))
            {
                return Deny.TooSoon;
            }
            // The stepping state is read before LetGoNow acts, so Agree is sent only when the
            // sender was stepping before the let-go.
            bool wasStepping = LoadoutNet.InStep(who);
            Component kept = bag.LetGoNow(drop.Spot, drop.Toward);
            if (kept == null)
            {
                return Deny.Gone;
            }
            if (wasStepping)
            {
                LoadoutNet.Agree(who);
            }
            reply.VarU(NetEntities.IdOf(kept.gameObject).Value);
            return Deny.None;
        }

        internal static Deny OnPlant(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            PlantArgs drop = PlantArgs.Read(ref args);
            Player.CharacterInventory bag = Inventory(who);
            if (bag == null)
            {
                return Deny.Gone;
            }
            if (!Rate(who))
            {
                return Deny.TooSoon;
            }
            bool wasStepping = LoadoutNet.InStep(who);
            // No aim to go on: the inventory's own plant direction settles it.
            Vector2 toward = drop.Toward.sqrMagnitude > 1e-4f ? drop.Toward : bag.PlantDirection();
            Player.Shield made = bag.PlantNow(toward);
            if (made == null)
            {
                return Deny.Gone;
            }
            if (wasStepping)
            {
                LoadoutNet.Agree(who);
            }
            reply.VarU(NetEntities.IdOf(made.gameObject).Value);
            return Deny.None;
        }

        // A blow to a planted shield. The attacker has to be beside it.
        internal static Deny OnBoard(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            BoardArgs blow = BoardArgs.Read(ref args);
            Player.PlayerMovement body = who?.Body;
            if (body == null || !body.IsAlive)
            {
                return Deny.Gone;
            }
            // The same use limit as every other act that changes a player's inventory.
            if (!Rate(who))
            {
                return Deny.TooSoon;
            }
            GameObject found = NetEntities.Find(new NetId(blow.Board));
            // The shield may sit on a child of the found entity, which is why the search runs
            // through children.
            Player.Shield board = found != null ? found.GetComponentInChildren<Player.Shield>() : null;
            if (board == null || !board.Planted)
            {
                return Deny.Gone;
            }
            Vector2 towerAt = board.transform.position;
            Vector2 bodyAt = body.transform.position;
            // For example, a body 6 units from the shield is more than BoardReach of 5, so the
            // blow returns TooFar.
            if (Vector2.Distance(bodyAt, towerAt) > BoardReach)
            {
                return Deny.TooFar;
            }
            // A body may not strike a shield it planted itself or one planted by an ally.
            if (board.PlantedBy == body || Player.WeaponDamage.Allied(body, board.PlantedBy))
            {
                return Deny.NotAllowed;
            }
            // A claimed spot too far from the shield is replaced by the shield's own position.
            Vector2 at = Vector2.Distance(blow.At, towerAt) <= BoardSpread ? blow.At : towerAt;
            // The push direction runs from the body toward the shield; if the two overlap,
            // Vector2.right is used instead of normalising a zero vector.
            Vector2 from = towerAt - bodyAt;
            // The harm and its kind are the server's own, read off the weapon the body wields,
            // never the numbers the client sent.
            Player.WeaponDamage blade = Net.Combat.CombatRuntime.BladeOf(body);
            if (blade == null)
            {
                return Deny.NotAllowed;
            }
            board.Take(blade.Harm, at, from.sqrMagnitude > 1e-4f ? from.normalized : Vector2.right,
                blade.Wound, body, default(Player.ShieldScar?), -1);
            // A knock only drops the shield if it is still planted after Take has run.
            if (blow.Knock && board.Planted)
            {
                board.Drop();
            }
            return Deny.None;
        }

        internal static Deny OnTakeOff(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            TakeOffArgs takeOff = TakeOffArgs.Read(ref args);
            Player.CharacterInventory bag = Inventory(who);
            if (bag == null)
            {
                return Deny.Gone;
            }
            // Same rule as every other use.
            if (!Rate(who))
            {
                return Deny.TooSoon;
            }
            // TakeOffNow returning false is the only failure after the rate check.
            if (!bag.TakeOffNow(takeOff.Piece))
            {
                // What was to come off was not still there to come off.
                return Deny.Gone;
            }
            return Deny.None;
        }
    }
}

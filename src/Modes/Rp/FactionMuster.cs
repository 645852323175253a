/*
 * Lets a local player who ranks at least captain in a soldier's faction order that soldier to
 * follow them or to go back. When a soldier NPC wakes, Woke gives it two trigger children, "Muster
 * Follow" and "Muster Back", and each child carries a FactionMuster with its back flag set to
 * match. Interacting first checks Interactable. A client then sends request 120 with the NPC's net
 * id and the flag, while the host calls Order itself. OnMuster repeats the life, distance and rank
 * checks on the host before it gives the order.
 */
using static Core.Enums;
using Interaction;
using Modes.Brawl;
using Net;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;
using Zenrilin;

namespace Modes.Rp
{
    public sealed class FactionMuster : MonoBehaviour, IInteractable, IRequestsItself
    {
        public const string FollowChild = "Muster Follow";
        public const string BackChild = "Muster Back";
        public const float Reach = 3.2f;

        public bool back;
        Character _body;

        void Awake() { _body = GetComponentInParent<Character>(); }

        static Character Me => Roster.Local == null ? null : Roster.Local.Body;

        /// <summary>
        /// Reads false unless the muster is enabled, its soldier and the local body are both alive,
        /// and Commands approves. The setter discards any value.
        /// </summary>
        public bool Interactable
        {
            get => isActiveAndEnabled && _body != null && _body.IsAlive
                && Me is { IsAlive: true } me && Commands(me, _body);
            set { }
        }

        public string InteractionText => back ? "Go back" : "Follow me";
        public Vector3? PromptAt => transform.position + Vector3.up * 1.6f;
        public float ReachBehind => back ? 0.35f : 0.30f;
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted() { Interact(Me, -1); }

        /// <summary>
        /// The option argument is ignored, and OnInteracted passes -1. Reach is checked only in
        /// OnMuster, for requests that arrive from clients.
        /// </summary>
        public void Interact(Character actor, int option)
        {
            if (actor == null || !Interactable) return;
            if (Authority.IsClient) Ask(_body, back);
            else Order(actor, _body, back);
        }

        // A captain gives orders to his own soldiers.
        public static bool Commands(Character me, Character npc) =>
            me != null && npc is NpcBrain && npc.faction == Core.Enums.Faction.Soldier
            && FactionQuery.FactionOf(npc) is { } faction
            && FactionQuery.AtLeast(me, faction, FactionRank.Captain);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Request 120 is the id Ask sends. Removing Woke before adding it keeps a single
            // subscription if Boot runs more than once.
            Requests.Handle(120, OnMuster);
            Character.Woke -= Woke; Character.Woke += Woke;
        }

        static void Ask(Character npc, bool back)
        {
            var id = Net.Npcs.NpcNet.IdOfAny(npc);
            // An id of 0 means the NPC has no network id, so nothing is sent.
            if (id == 0) return;
            var w = BitWriter.Rent();
            w.VarU(id);
            w.Bool(back);
            Requests.Send(120, w, null, null);
            w.Return();
        }

        /// <summary>
        /// Reads the id and then the flag, in the order Ask writes them. Distance is measured on x
        /// and y only, against Reach squared. With Reach 3.2 the limit is 10.24, so a soldier 3
        /// units right and 2 up (9 + 4 = 13) is TooFar.
        /// </summary>
        static Deny OnMuster(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            var id = args.VarU();
            var back = args.Bool();
            var me = who?.Body;
            var npc = Net.Npcs.NpcNet.CharacterOf(id);
            if (me == null || !me.IsAlive || npc == null || !npc.IsAlive) return Deny.Gone;
            if (((Vector2)npc.transform.position - (Vector2)me.transform.position).sqrMagnitude
                > Reach * Reach)
                return Deny.TooFar;
            if (!Commands(me, npc)) return Deny.NotAllowed;
            Order(me, npc, back);
            return Deny.None;
        }

        /// <summary>
        /// Back plans a Routine order at the soldier's own spot and facing. Follow plans around the
        /// leader's position and net id, facing from soldier to leader. It falls back to straight
        /// down when the two stand within 0.1 units (squared length 0.01), where the direction is
        /// too short to normalize usefully.
        /// </summary>
        static void Order(Character me, Character npc, bool back)
        {
            if (npc is not NpcBrain mind) return;
            var own = (Vector2)mind.transform.position;
            var unit = ZenrilinUnit.On(mind);
            if (back)
            {
                var mine = ZenrilinOrders.Plan(ZenrilinOrder.Routine, own, 0, 0, 1, own,
                    mind.LookDirection);
                unit.Apply(ZenrilinOrder.Back, in mine, null, own);
                return;
            }
            var leader = NetEntities.IdOf(me.gameObject).Value;
            var o = me.transform.position;
            var aim = (Vector2)o - own;
            aim = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector2.down;
            var follow = ZenrilinOrders.Plan(ZenrilinOrder.Follow, o, leader, 0, 1, own, aim);
            unit.Apply(ZenrilinOrder.Follow, in follow, me, o);
        }

        static void Woke(Character who)
        {
            // An existing Follow child marks a soldier as already equipped, so a second wake adds
            // no duplicates.
            if (who is not NpcBrain || who.faction != Core.Enums.Faction.Soldier
                || !GameModes.Allows(Feature.Villagers)
                || who.transform.Find(FollowChild) != null) return;
            Add(who, FollowChild, false);
            Add(who, BackChild, true);
        }

        static void Add(Character who, string name, bool back)
        {
            // DontSave keeps the generated child out of saved scenes. Parenting without keeping
            // world position puts it at the soldier's origin, and copying the layer keeps the
            // trigger on the soldier's physics layer.
            var go = new GameObject(name) { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(who.transform, false);
            go.layer = who.gameObject.layer;
            var col = go.AddComponent<CircleCollider2D>();
            col.isTrigger = true;
            col.radius = 0.5f;
            go.AddComponent<FactionMuster>().back = back;
        }
    }
}

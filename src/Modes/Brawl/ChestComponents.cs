using System;
using System.Collections.Generic;
using Interaction;
using Player;
using UnityEngine;

namespace Modes.Brawl
{
    /// The side's man, standing over there with the chest. You walk up to him rather than
    /// the chest, and he answers - follow you, then go make trouble, or stop - so the
    /// opposite chest is never a thing to poke.
    public sealed class ChestMan : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>
        /// Unity's overloaded bool treats a destroyed Character as false, so the cache is looked up
        /// again rather than keeping a dead reference.
        /// </summary>
        Character _me;
        Character Me => _me ? _me : _me = GetComponent<Character>();

        /// <summary>
        /// The prompt names the next step: once the man follows, the same interaction sends him to
        /// attack.
        /// </summary>
        public string InteractionText => CaptureChest.Following(Me) ? "Go attack" : "Follow me";
        public bool Interactable { get; set; } = true;
        public bool CanInteract(Character actor)
        {
            // Only the man's own side can talk to him, only while the mode runs and he is alive.
            // An actor with no side never matches a real side.
            return CaptureChest.Active && Me && Me.IsAlive && actor != null && Skirmish.SideOf(actor) == CaptureChest.ManSide(Me);
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted() => CaptureChest.AskFollow(Me);
    }

    /// The chest: centred right next to where you join, so running up to talk to the man
    /// is never a long walk from the fight - and spawn, while it stands, is a ring around
    /// it rather than up at the man.
    public class ChestBase : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>
        /// Filled by OnEnable and emptied by OnDisable, so only enabled chests are found. Of
        /// returns the first match for a side, or null when none is in the scene.
        /// </summary>
        public static readonly List<ChestBase> All = new();
        [Tooltip("1 red, 2 blue.")]
        [Range(1, 2)] public int side = 1;
        [Tooltip("Fighters come up within this of the chest (or at the spawn points below, when there are any).")]
        public float spawnRadius = 6f;
        [Tooltip("Optional: exact places the side comes up at.")]
        public Transform[] spawns;
        public Vector2 At => transform.position;

        /// The chest whose side this is.
        public static ChestBase Of(int side) => All.Find(b => b != null && b.side == side);
        /// Anyone on that side is at their own chest; anyone else is somebody's chest.
        static bool Mine(Character actor, int side)
        {
            return actor != null && Skirmish.SideOf(actor) == side;
        }

        /// <summary>
        /// InteractionText is given no actor, so it reads the local player's side. With no local
        /// body Mine is false and the prompt reads as a rival's.
        /// </summary>
        public string InteractionText => Mine(Net.Roster.Local?.Body, side) ? "Your chest" : "Carry off their chest";
        public bool Interactable { get; set; } = true;
        public bool CanInteract(Character actor)
        {
            // Either side may use it, but not a fighter with side 0, and only while this chest
            // sits at home.
            return CaptureChest.Active && actor != null
                && Skirmish.SideOf(actor) != 0 && CaptureChest.Goods[side] == CaptureChest.State.Home;
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        /// <summary>
        /// The side decides the action: your own chest opens the sheet, a rival's asks to steal it.
        /// With no local body nothing happens.
        /// </summary>
        public void OnInteracted()
        {
            var me = Net.Roster.Local?.Body;
            if (Mine(me, side)) CaptureChest.OpenSheet(this);
            else if (me != null) CaptureChest.AskSteal(side);
        }

        void Awake()
        {
            // You do not reach this by walking up to it any more - the man over there does -
            // and whatever IInteractable the prefab brought over with it must not unlock the
            // prompt as you run past.
            foreach (var c in GetComponentsInChildren<Chest>(true)) Destroy(c);
            CaptureChest.Looks(Picture);
        }

        void Update()
        {
            // Carried off, the coffer is no longer here. Every renderer, so a blue chest's
            // iron bands and legs go too - a prefab is not one sprite - and it comes back.
            bool home = !CaptureChest.Active || CaptureChest.Goods[side] == CaptureChest.State.Home;
            foreach (var r in GetComponentsInChildren<SpriteRenderer>()) r.enabled = home;
        }

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        public Vector2 Spot(System.Random r)
        {
            if (spawns != null && spawns.Length > 0)
            {
                // A null entry in spawns falls through to the ring rather than spawning at the
                // origin.
                var t = spawns[r.Next(spawns.Length)];
                if (t != null) return t.position;
            }
            // Distance is uniform in radius, not area, so spawns crowd the inner edge. Example:
            // spawnRadius 6 and a draw of 0.5 put a fighter 4 units out. The 2-unit floor keeps
            // anyone from landing on the chest.
            var angle = (float)(r.NextDouble() * Mathf.PI * 2f);
            var distance = Mathf.Lerp(2f, spawnRadius, (float)r.NextDouble());
            return At + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
        }

        /// Whatever it looks like, for the chest spying it.
        public Sprite Picture
        {
            get
            {
                var r = GetComponentInChildren<SpriteRenderer>();
                return r ? r.sprite : null;
            }
        }

        void OnDrawGizmos()
        {
            Gizmos.color = side == 1 ? new Color(0.8f, 0.2f, 0.2f) : new Color(0.25f, 0.4f, 0.8f);
            // The inner sphere is the 2-unit floor used by Spot; the outer is spawnRadius.
            Gizmos.DrawWireSphere(transform.position, 2f);
            Gizmos.DrawWireSphere(transform.position, spawnRadius);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // ChestBase keeps this between Scene loads. At game start, OnEnable will
            // re-populate the list for the chests currently in the new scene.
            All.Clear();
        }
    }

    /// A chest that has been dropped, wherever that happens to be: you walk up to it, not to
    /// the coffer at home, and the prompt is to walk off with it rather than to unpack.
    public sealed class ChestGoods : MonoBehaviour, IInteractable, IRequestsItself
    {
        public int side;

        /// <summary>
        /// Keyed to the local player's side, as ChestBase's prompt is.
        /// </summary>
        public string InteractionText => Skirmish.SideOf(Net.Roster.Local?.Body) == side ? "Carry your chest home" : "Carry off their chest";
        public bool Interactable { get; set; } = true;
        public bool CanInteract(Character actor)
        {
            // A dropped chest can be picked up by either side, only while it is in the Dropped
            // state.
            return CaptureChest.Active && actor != null
                && Skirmish.SideOf(actor) != 0 && CaptureChest.Goods[side] == CaptureChest.State.Dropped;
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted() => CaptureChest.AskSteal(side);
    }
}

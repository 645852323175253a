using UnityEngine;
using System.Collections.Generic;
using Core;

namespace Player
{
    /// <summary>
    /// A piece of worn armour knocked off that rests on the ground to be picked up and put back on.
    /// Its renderers' sorting is remembered when it is knocked off and restored when it is gathered.
    /// </summary>
    public class LooseArmor : MonoBehaviour, Interaction.IInteractable
    {
        /// <summary>
        /// Holds only enabled instances.
        /// </summary>
        public static readonly List<LooseArmor> All = new List<LooseArmor>();
        readonly List<(SpriteRenderer, int, int)> _sorting = new List<(SpriteRenderer, int, int)>();   // each renderer with its layer and order - restored on gathering
        ArmorPiece _piece;
        CircleCollider2D _grab;

        public bool Interactable { get; set; } = true;

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        // Why the piece could not be put on, read when the interaction opens and shown with the prompt.
        string _why;
        /// <summary>
        /// A reason is shown only while the interaction that read it is open.
        /// </summary>
        public string InteractionText => _why == null
            ? "Put on " + Outfit.Named(_piece)
            : Loc.T(Outfit.Named(_piece)) + ": " + _why;

        /// <summary>
        /// Knocks a worn piece off onto the ground. A piece held by an item is tossed with that item
        /// instead.
        /// </summary>
        public static void Drop(ArmorPiece piece, float groundY, Vector2 fling, float lift)
        {
            if (piece == null) return;
            // A piece held by an item leaves with the item.
            var item = piece.GetComponentInParent<ItemPickup>();
            if (item != null)
            {
                // A piece inside an item is tossed with it and gets no LooseArmor.
                item.Toss(item.transform.position, fling, groundY);
                return;
            }
            var t = piece.transform;
            if (!t.TryGetComponent(out LooseArmor loose)) loose = t.gameObject.AddComponent<LooseArmor>();
            loose._piece = piece;
            // Read before the piece goes onto the ground, so the stored sorting is the one it had
            // while worn.
            loose.Remember();
            // Unparented in place, keeping its world position.
            t.SetParent(null, true);
            ArmorPiece.OntoTheGround(t);
            // Spun at a random rate between -600 and 600.
            FlyingPart.Launch(t, groundY, fling, lift, Random.Range(-600f, 600f), false);
            // A small trigger, so the interaction can find the piece on the ground.
            loose._grab = t.gameObject.AddComponent<CircleCollider2D>();
            loose._grab.isTrigger = true;
            loose._grab.radius = 0.3f;
            if (piece.Hard) ImpactEffects.Hit(Core.Enums.HitMaterial.Metal, t.position, fling, 0.5f, 0.5f);
            Net.Items.WorldThings.Loose(t.gameObject);   // a part knocked off is the world's at once
        }

        /// <summary>
        /// Records each renderer's sorting layer and order, so <see cref="Gather"/> can restore them.
        /// </summary>
        void Remember()
        {
            _sorting.Clear();
            foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true))
                _sorting.Add((r, r.sortingLayerID, r.sortingOrder));
        }

        public void Gather()
        {
            foreach ((SpriteRenderer r, int layer, int order) in _sorting)
                if (r != null) { r.sortingLayerID = layer; r.sortingOrder = order; }
            // The grab collider goes too, so the piece is no longer offered.
            if (_grab) Destroy(_grab);
            Net.Items.WorldThings.Held(gameObject);   // back on a body: gravity off, like anything carried or worn
            // Only this component goes; the armour piece stays on the body.
            Destroy(this);                            // the prompt leaves with it
        }

        /// <summary>Reads why the local body could not put the piece on, for the prompt.</summary>
        public void OnInteractionBegin()
        {
            Outfit wearer = Wearer(Net.Roster.Local?.Body);
            // Only the local body's reason is read; a piece it can wear shows the plain prompt.
            _why = wearer != null && !wearer.CanWear(_piece, out string why) ? why : null;
        }

        public void OnInteractionEnd() => _why = null;

        public void OnInteracted() => Interact(Net.Roster.Local?.Body, -1);

        /// <returns>Whether interacting with it is possible.</returns>
        public bool CanInteract(Character actor) => Interactable && _piece != null && actor != null && !actor.IsDown;

        /// <summary>Puts the piece on the actor, or refuses.</summary>
        public void Interact(Character actor, int option)
        {
            if (!WearOn(actor)) Net.Items.InteractNet.Refuse(Net.Deny.NotAllowed);
        }

        /// <summary>
        /// Puts the piece on a wearer; what it displaces is knocked off onto the ground, away from the
        /// wearer.
        /// </summary>
        public bool WearOn(Character who)
        {
            Outfit wear = Wearer(who);
            // A refusal leaves its reason in _why for the prompt.
            if (wear == null || _piece == null || !wear.CanWear(_piece, out _why)) return false;
            Vector2 from = transform.position;
            Character body = wear.GetComponent<Character>();
            // With no Character on the wearer, the ground is taken at the piece's height.
            float groundY = body != null ? body.GroundY : from.y;
            if (!wear.Wear(_piece, out List<ArmorPiece> shed)) return false;
            // On a client the inventory is told of each piece shed.
            CharacterInventory carried = Net.Authority.IsClient ? CharacterInventory.Of(who) : null;
            foreach (ArmorPiece piece in shed)
            {
                // Shed pieces fly from the wearer toward where the loose piece lay, at 1.2 with
                // lift 0.8. A piece lying exactly at the wearer's position gives a zero direction,
                // so the shed pieces get no sideways fling.
                Drop(piece, groundY, (from - (Vector2)wear.transform.position).normalized * 1.2f, 0.8f);
                if (carried != null) carried.ShownOff(piece);
            }
            return true;
        }

        /// <summary>
        /// The Unity bool check treats a destroyed character as none.
        /// </summary>
        static Outfit Wearer(Character who) => who ? who.GetComponent<Outfit>() : null;
    }
}

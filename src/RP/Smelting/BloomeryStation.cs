/*
 * Checks the actor's bag for a charge of 9 IronOre and 9 Charcoal, then opens the bellows minigame
 * with a sim built from the station's smithing level. The charge leaves the bag only after the
 * board is shown and still running. When the board finishes, the score is logged and each output
 * item is added to that same bag.
 */
using Interaction;
using Player;
using Saving;
using UnityEngine;
using RP.Boards;
using UI.Pixel;
using Audio;
using Net;

namespace RP.Smelting
{
    /// <summary>
    /// Where ore becomes iron: a charge of 9 IronOre and 9 Charcoal worked through the bellows
    /// minigame. The charge comes out of the pack once the board is open; what comes back is
    /// what the minigame decides.
    /// </summary>
    public class BloomeryStation : MonoBehaviour, IInteractable
    {
        [Range(0, 100)] public int smithing = 20;                   // how skilled the one at the bellows is
        [Tooltip("Take the charge (9 IronOre, 9 Charcoal) from the bag - off for a dry run.")]
        public bool takeCharge = true;

        /// <summary>
        /// The setter discards its value; the station refuses interaction while any pixel game is
        /// open, so a second board cannot start over one already running.
        /// </summary>
        public bool Interactable { get => isActiveAndEnabled && !PixelGameHost.IsOpen; set { } }
        public string InteractionText => "Work the bellows";
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        static ItemData Item(string id) => Content.Item("item/" + id);

        public void OnInteracted() => Interact(Roster.Local?.Body, -1);

        public void Interact(Character actor, int option)
        {
            var bag = CharacterInventory.Of(actor);
            var ore = Item("IronOre");
            var coal = Item("Charcoal");
            if (takeCharge && (bag == null || ore == null || coal == null || !bag.HasItem(ore, 9) || !bag.HasItem(coal, 9)))
            {
                Debug.Log("[RP bloomery] a charge is 9 IronOre and 9 Charcoal");
                return;
            }

            var board = new BellowsBoard(new BellowsSim(smithing)) { CapsFrom = LiveCaps.Now, OutsideFrom = LiveOutside.Now };
            board.Cues.Play = (set, vol, pitch) => GameSounds.UI(set, vol, pitch);
            board.Finished += done =>
            {
                var outs = done.Sim.Outputs();
                Debug.Log($"[RP bloomery] score {done.Sim.Total:0.00}{(done.Aborted ? " (stopped early)" : "")}: " +
                          string.Join(", ", outs.ConvertAll(kv => kv.Value + " " + kv.Key)) +
                          $" ({done.Sim.PoorBlooms} poor, {done.Sim.Strokes.Count} strokes)");
                // A dry run, or no bag, only logs the result; nothing is added.
                if (bag == null || !takeCharge) return;
                foreach (var kv in outs)
                {
                    var it = Item(kv.Key);
                    // An output whose id has no item data is skipped.
                    if (it != null) bag.AddItem(it, (uint)kv.Value);
                }
            };
            PixelGameHost.Show(board);
            // The bag is non-null here, since the check above returned without one when takeCharge
            // is on. If Show did not open the board, or it already finished, nothing is taken.
            if (takeCharge && PixelGameHost.IsOpen && !board.Done)
            {
                bag.RemoveItem(ore, 9);
                bag.RemoveItem(coal, 9);
            }
        }
    }
}

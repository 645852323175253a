using UnityEngine;
using Interaction;
using UI.Pixel;
using Player;
using RP;
using RP.Boards;

namespace RP.Forging
{
    /// <summary>
    /// A smithing hearth in the world: step up to it, pick the hammer up,
    /// and forge the named piece by the same rules the server recomputes.
    ///
    /// The client's number is what becomes the item's history today; the seed is picked
    /// here (Environment.TickCount) - in the multiplayer join the server issues it with the
    /// start, the simulation stays exactly this class. The finished record goes through
    /// <see cref="ForgeCheck"/> so the boundary is exercised; acceptance does nothing
    /// downstream yet (the item-history slot is the named output point).
    /// </summary>
    public class ForgeStation : MonoBehaviour, IInteractable
    {
        [Tooltip("The shape to forge (forge.json templates): blade_arming, blade_long, blade_short, blade_messer, head, dish_skull, ...")]
        public string template = "blade_arming";
        [Tooltip("What the piece is called on the board.")]
        public string title = "Arming sword blade";
        [Tooltip("The smith's Smithing skill, 0-100, until skills exist in the RP world. Caps quality at 40 + 0.6 x this.")]
        [Range(0, 100)] public int smithing = 30;
        [Tooltip("The recipe's own quality cap (iron-only munition work: 60).")]
        [Range(1, 100)] public int recipeCap = 100;
        [Tooltip("Whether the quench trough has oil beside the water (LinseedOil or TallowCake in it).")]
        public bool hasOil = true;
        [Tooltip("Optional: the item given for a good piece, and for a cracked one (empty gives nothing - a dry run).")]
        public string output = "";
        [Tooltip("Optional: the item given for a good piece, and for a cracked one (empty gives nothing - a dry run).")]
        public string failOutput = "ScrapIron";

        /// <summary>
        /// ResetStatics clears this at subsystem registration, so entering play mode starts fresh
        /// even without a domain reload.
        /// </summary>
        static bool _shown; // helpfulness: the controls show on the first session only
        ForgeSession _issued; // what we hand over at the start - the only thing a finish record is checked against
        float _issuedAt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _shown = false;

        /// <summary>
        /// The setter ignores its value. The station can be used while it is enabled and no board
        /// is open.
        /// </summary>
        public bool Interactable { get => isActiveAndEnabled && !PixelGameHost.IsOpen; set { } }
        public string InteractionText => "Forge";
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted() => Interact(Net.Roster.Local?.Body, option: -1);

        public void Interact(Character actor, int option)
        {
            var cfg = RpData.Forge;
            // Taken before the template check; Done gives the item to this actor's inventory.
            _bag = CharacterInventory.Of(actor);
            if (!cfg.Templates.TryGetValue(template ?? "", out var tpl))
            {
                Debug.LogWarning($"[RP forge] no template '{template}'");
                return;
            }
            _issued = new ForgeSession
            {
                Template = tpl.Id,
                Seed = (ulong)System.Environment.TickCount,
                Skill = smithing,
                RecipeCap = recipeCap,
                HasOil = hasOil,
            };
            // Real time, for the elapsed-time check at the finish.
            _issuedAt = Time.realtimeSinceStartup;
            var board = new ForgeBoard(_issued.Start(cfg))
            {
                Title = title,
                FirstTime = !_shown,
                CapsFrom = LiveCaps.Now,
                OutsideFrom = LiveOutside.Now,
            };
            board.Cues.Play = (set, volume, pitch) => Audio.GameSounds.UI(set, volume, pitch);
            board.Finished += Done;
            // Set only after FirstTime has been read for this board.
            _shown = true;
            PixelGameHost.Show(board);
        }

        void Done(ForgeBoard board)
        {
            // Done may come before the sim ends; then the state so far is scored.
            var r = board.Sim.Result ?? board.Sim.Compute();
            var rec = board.Sim.Record();
            // The same check the server runs, here as the dry run:
            // the plausibility gate against what was issued.
            bool ok = ForgeCheck.Plausible(rec, _issued, board.Sim.Config,
                Time.realtimeSinceStartup - _issuedAt, rttSeconds: 0, out var why);
            Debug.Log($"[RP forge] {template}: q {r.Q} (worked {r.QRaw}, cap {r.QCap}) " +
                $"shape {r.Shape:0.00} heat {r.HeatCare:0.00} " +
                $"hardening {r.Hardening:0.00} flaws {r.Flaws} cracked {r.Cracked} " +
                $"{r.Seconds:0} s charcoal {r.Charcoal} " +
                $"- the server would {(ok ? "accept it" : "refuse it: " + why)} " +
                $"({rec.ToBytes().Length} bytes of record)");
            // An aborted piece gives nothing. A cracked one gives failOutput, otherwise output; an
            // empty id, an unknown item or no inventory gives nothing.
            if (r.Aborted) return;
            var id = r.Cracked ? failOutput : output;
            var item = string.IsNullOrEmpty(id) ? null : Saving.Content.Item("item/" + id);
            if (item != null && _bag != null) _bag.AddItem(item, 1);
        }

        CharacterInventory _bag;
    }
}

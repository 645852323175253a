using System.Collections.Generic;
using Net.Crafting;
using Player;
using RP.Economy;
using RP.Glue;
using RP.Items;
using World;

namespace RP.Husbandry.Glue
{
    /// <summary>The World side of the husbandry server: bodies, bags, purses and reach.
    /// Reach checks allow one tile of slack over the configured reach.</summary>
    public sealed class WorldHost : IHusbandryHost
    {
        /// <summary>
        /// One tile of slack over the configured reach: a reach of 2.5 checks 3.25.
        /// </summary>
        public const float Slack = 0.75f;

        /// <summary>The inventory of the actor's body, or null when he has none.</summary>
        static CharacterInventory InventoryOf(ulong actor)
        {
            Character body = Husbandry.BodyOf(actor);
            // The search includes inactive children, so an inventory on a disabled child is still
            // found.
            return body == null ? null : body.GetComponentInChildren<CharacterInventory>(true);
        }

        public RP.Items.IItemStore BagOf(ulong actor)
        {
            CharacterInventory inv = InventoryOf(actor);
            return inv == null ? null : new RpBagStore(inv);
        }

        // The body's purse.
        public IWallet WalletOf(ulong actor)
        {
            CharacterInventory inv = InventoryOf(actor);
            return inv == null ? null : new RpCoinWallet(inv);
        }

        /// <summary>The item ids the actor carries.</summary>
        public IEnumerable<string> Carried(ulong actor)
        {
            return CarriedBy(InventoryOf(actor));
        }

        public static List<string> CarriedBy(CharacterInventory inv)
        {
            var ids = new List<string>();
            if (inv == null) return ids;
            // Items without a registry id and empty slots are left out; an actor without an
            // inventory gets an empty list.
            foreach (KeyValuePair<Player.ItemData, uint> slot in inv.ToDictionary())
            {
                string id = RpItemRegistry.IdOf(slot.Key);
                if (!string.IsNullOrEmpty(id) && slot.Value > 0) ids.Add(id);
            }
            return ids;
        }

        public bool InReach(ulong actor, CareTarget target)
        {
            Character body = Husbandry.BodyOf(actor);
            return body != null && HusbandryWorld.Reaches(body.transform.position, target, (float)Husbandry.Config.Reach + Slack);
        }

        public bool AtFrame(ulong actor)
        {
            Character body = Husbandry.BodyOf(actor);
            return body != null && NearFrame(body);
        }

        /// <summary>Whether the body stands near a butcher frame, one tile past the
        /// interact reach (Slack).</summary>
        public static bool NearFrame(Character body)
        {
            // With no config the reach counts as 2.5, so the frame must lie within 3.25.
            return body != null && ButcherFrame.Near(body.transform.position, (float)(Husbandry.Config?.Reach ?? 2.5) + Slack);
        }

        /// <summary>
        /// A missing slot counts as 0 RTT; 120 ms becomes 0.12 s.
        /// </summary>
        public double RttSeconds(ulong actor) => (Husbandry.SlotOf(actor)?.RttMs ?? 0f) / 1000.0;

        public string NameOf(ulong actor) => Husbandry.SlotOf(actor)?.Name;

        // Whether the actor stands at a livestock counter.
        public bool AtHerdsman(ulong actor)
        {
            Character body = Husbandry.BodyOf(actor);
            return body != null && LivestockCounter.Near(body.transform.position, (float)Husbandry.Config.Reach + Slack);
        }

        public uint PenAt(ulong actor)
        {
            Character body = Husbandry.BodyOf(actor);
            // An actor without a body stands in pen 0.
            return body == null ? 0 : HusbandryWorld.PenAt(body.transform.position, actor);
        }
    }
}

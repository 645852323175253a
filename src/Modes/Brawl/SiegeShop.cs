using System.Collections.Generic;
using Modding;
using static Modding.ModSieges;
using Player;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// Kits in a siege, bought with the bounty earned on kills. The host keeps credits, bought and worn
    /// kits per player slot; a client holds its own copy, filled in by <see cref="Read"/>.
    /// </summary>
    public static class SiegeShop
    {
        /// <summary>What a kill pays unless <see cref="Priced"/> set another value for the body.</summary>
        public const int Bounty = 10;
        // The owned kits travel as a 16-bit mask.
        public const int MostKits = 16;
        /// <summary>
        /// Credits are capped here; they go over the wire as 16 bits.
        /// </summary>
        public const int MostCredits = 60000;

        /// <summary>
        /// Host-side tables, keyed by player slot; a slot with no entry has 0 credits, no bought
        /// kits and wears the default kit from WornBy.
        /// </summary>
        static readonly Dictionary<Net.PlayerSlot, int> Credits = new Dictionary<Net.PlayerSlot, int>();
        static readonly Dictionary<Net.PlayerSlot, int> Worn = new Dictionary<Net.PlayerSlot, int>();
        static readonly Dictionary<Net.PlayerSlot, ushort> Bought = new Dictionary<Net.PlayerSlot, ushort>();
        /// <summary>
        /// Keyed by body, not slot: a price set by Priced applies to one death, and Died removes
        /// the entry once it is read.
        /// </summary>
        static readonly Dictionary<Object, int> Worth = new Dictionary<Object, int>();

        /// <summary>
        /// Null both when no siege rules are loaded and when the kit list is empty, so callers can
        /// test Kits or Active alone.
        /// </summary>
        public static IReadOnlyList<Kit> Kits => ArenaRules.Current?.ModSiege?.Kits is List<Kit> k && k.Count > 0 ? k : null;
        public static bool Active => Siege.Active && Kits != null;

        // The local player's own, for the buttons: the host reads its tables, a client the copy
        // received through `Read`.
        public static int MyCredits => Net.Authority.Decides ? CreditsOf(Net.Roster.Local) : _credits;
        public static ushort MyOwned => Net.Authority.Decides ? OwnedBy(Net.Roster.Local) : _owned;
        public static int MyWorn => Net.Authority.Decides ? WornBy(Net.Roster.Local) : _worn;
        static int _credits, _worn;
        static ushort _owned;

        // Cleared on load and hooked to deaths.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            // Static tables outlive a play session when domain reload is off, so they are reset
            // here.
            Clear();
            _credits = _worn = 0;
            _owned = 0;
            // Unsubscribing first keeps a repeated hook from paying twice for one death.
            Damagable.AnyDied -= Died;
            Damagable.AnyDied += Died;
        }

        public static void Clear()
        {
            Credits.Clear();
            Worn.Clear();
            Bought.Clear();
            Worth.Clear();
        }

        /// <summary>What killing this body is worth; <see cref="Bounty"/> otherwise.</summary>
        public static void Priced(Character attacker, int bounty)
        {
            if (attacker != null) Worth[attacker] = bounty;
        }

        public static int CreditsOf(Net.PlayerSlot slot) =>
            slot != null && Credits.TryGetValue(slot, out int c) ? c : 0;

        /// <summary>Free and owned kit both, so the client can draw the lock without a round trip.</summary>
        public static ushort OwnedBy(Net.PlayerSlot slot)
        {
            IReadOnlyList<Kit> kits = Kits;
            // Bit i stands for kit i, so only the first MostKits kits can be marked.
            ushort bits = slot != null && Bought.TryGetValue(slot, out var b) ? b : (ushort)0;
            for (int i = 0; kits != null && i < kits.Count; i++)
            {
                // Kits costing 0 or less count as owned by everyone, even with no purchase
                // recorded.
                if (kits[i].Cost <= 0) bits |= (ushort)(1 << i);
            }
            return bits;
        }

        /// <summary>A client's request for a kit, as sent by <see cref="Ask"/>.</summary>
        public static Net.Deny OnKit(Net.PlayerSlot who, ref Net.Wire.BitReader args, Net.Wire.BitWriter reply) =>
            who != null ? Take(who, args.U8()) : Net.Deny.Gone;

        /// <summary>
        /// What a respawn hands over: the loadout dressed in the kit the slot wears.
        /// </summary>
        public static Loadout Issue(Net.PlayerSlot slot, Loadout l) => SiegeRanks.Wear(l, Kits[WornBy(slot)]);

        public static int WornBy(Net.PlayerSlot slot)
        {
            IReadOnlyList<Kit> kits = Kits;
            if (kits == null) return 0;
            // A stored index is only trusted while it is still inside the kit list.
            if (slot != null && Worn.TryGetValue(slot, out int w) && w < kits.Count) return w;
            // The default is the first free kit. With none free it is the cheapest, and ties keep
            // the earlier one: costs {30, 20, 20} give kit 1.
            int cheapest = 0;
            for (int i = 0; i < kits.Count; i++)
            {
                if (kits[i].Cost <= 0) return i;
                if (kits[i].Cost < kits[cheapest].Cost) cheapest = i;
            }
            return cheapest;
        }

        public static void Ask(int kit)
        {
            // Bounds are checked here so the index fits the byte sent to the host.
            if (!Active || kit < 0 || kit >= Kits.Count) return;
            if (Net.Authority.Decides) Take(Net.Roster.Local, kit);
            else
            {
                var w = Net.Wire.BitWriter.Rent();
                w.U8((byte)kit);
                Net.Requests.Send(Net.Request.SiegeKit, w);
                w.Return();
            }
        }

        /// <summary>The kit sheet, kept up while the shop is active. Every frame reads live.</summary>
        public static void OpenSheet()
        {
            if (!Active) return;
            UI.Pixel.FactionScreen.OpenSheet(Sheet, () => Active);
        }

        static void Sheet(UI.Pixel.FactionScreen.Sheet s)
        {
            IReadOnlyList<Kit> kits = Kits;
            // Read once so every row on this frame agrees on the same balance and worn kit.
            int credits = MyCredits;
            int worn = MyWorn;
            ushort owned = MyOwned;
            s.Title = Core.Loc.T("Kits");
            s.Sub = Core.Loc.F("{0} credits", credits);
            s.Header("A kit bought is lost on dying");
            for (int i = 0; i < kits.Count; i++)
            {
                bool has = (owned & (1 << i)) != 0;
                // Each button needs its own copy of the index; capturing i would give every button
                // the value left after the loop.
                int pick = i;
                string tag = i == worn ? Core.Loc.T("worn") : has ? Core.Loc.T("yours") : kits[i].Cost.ToString();
                // Greyed out when already worn, or when not owned and the balance is short.
                s.Choice(Core.Loc.T(kits[i].Title), () => Ask(pick), tag, i == worn || (!has && credits < kits[i].Cost), kits[i].Note.Length > 0 ? Core.Loc.T(kits[i].Note) : null);
            }
        }

        static Net.Deny Take(Net.PlayerSlot slot, int kit)
        {
            // Active is checked again because a request can arrive after the siege has ended.
            IReadOnlyList<Kit> kits = Active ? Kits : null;
            if (slot == null || kits == null || kit < 0 || kit >= kits.Count) return Net.Deny.Invalid;
            // Free kit is nobody's to be short of; owned kit isn't charged twice.
            if (WornBy(slot) == kit) return Net.Deny.None;
            // OwnedBy includes free kits, so they never reach the charge below.
            if ((OwnedBy(slot) & (1 << kit)) == 0)
            {
                int have = CreditsOf(slot);
                if (have < kits[kit].Cost) return Net.Deny.NoMoney;
                // The cost is taken before the bit is set. Both happen only after the balance
                // check, so credits never go negative here.
                Credits[slot] = have - kits[kit].Cost;
                Bought[slot] = (ushort)((Bought.TryGetValue(slot, out var b) ? b : 0) | (1 << kit));
                Net.Chat.ChatServer.Current?.TellAll("{0}", slot.Name + " takes up the " + kits[kit].Title + "'s kit.");
            }
            // Switching to an owned kit costs nothing but still re-promotes and resends.
            Worn[slot] = kit;
            BrawlMode.Promote(slot);
            Siege.Tell();
            return Net.Deny.None;
        }

        /// <summary>
        /// Server-only, by <see cref="Damagable.AnyDied"/>. A player who dies loses the kits they bought;
        /// any other body pays its worth (or <see cref="Bounty"/>) to the player who landed the last blow.
        /// </summary>
        static void Died(Damagable health)
        {
            if (!Active || !Net.Authority.Decides || health == null || health.Owner == null) return;
            // A body's worth is used once; the entry is removed so it cannot leak to a later
            // death.
            int bounty = Worth.TryGetValue(health.Owner, out int w) ? w : Bounty;
            Worth.Remove(health.Owner);

            var victim = Net.Roster.ByBody(health.Owner);
            if (victim != null)
            {
                // A dead man's kit doesn't survive him: the respawn re-arms from the slot.
                if (Bought.Remove(victim) | Worn.Remove(victim)) Siege.Tell();
                return;
            }

            // Only a blow landed within the last 15 seconds earns the bounty.
            var killer = Time.time - health.LastAttackerAt <= 15f ? Net.Roster.ByBody(health.LastAttacker) : null;
            if (killer != null && bounty > 0)
            {
                // Capped so the 16-bit send stays exact: 59995 plus a bounty of 10 stores 60000.
                Credits[killer] = Mathf.Min(MostCredits, CreditsOf(killer) + bounty);
                Siege.Tell();
            }
        }

        public static void Write(Net.Wire.BitWriter w, Net.PlayerSlot slot)
        {
            // Clamped again so the cast cannot wrap.
            w.U16((ushort)Mathf.Clamp(CreditsOf(slot), 0, 65535));
            w.U16(OwnedBy(slot));
            w.U8((byte)WornBy(slot));
        }

        public static void Read(ref Net.Wire.BitReader r)
        {
            // 40 bits covers credits (16), owned (16) and worn (8). A shorter message leaves the
            // previous copy as it was.
            if (r.BitsLeft < 40) return;
            _credits = r.U16();
            _owned = r.U16();
            _worn = r.U8();
        }
    }
}

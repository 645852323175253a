using static Modding.ModSieges;
using Net;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>How the defenders rise in rank during a siege (Brawl.BrawlMode): their kills in the round are counted,
    /// and each rank the count reaches gives them that rank's kit.
    ///
    /// The count is kept per player, so it outlasts their deaths; a player's own death clears it. It lives only as long
    /// as the round (BrawlMode.RestartRound clears it).</summary>
    public static class SiegeRanks
    {
        /// <summary>The siege's ranks, or null when it has none.</summary>
        private static System.Collections.Generic.IReadOnlyList<Rank> Ranks =>
            ArenaRules.Current?.ModSiege is {Ranks: {Count: > 0} it} ? it : null;

        /// <summary>Whether ranks decide the defenders' kit: a siege with ranks is on and the shop is not.</summary>
        public static bool Active => Siege.Active && Ranks != null && !SiegeShop.Active;

        /// <summary>
        /// Kills per player for this round.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<PlayerSlot, int> Kills = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook()
        {
            // Starts empty; removing before adding keeps the handler from running twice.
            Kills.Clear();
            Damagable.AnyDied -= Died;
            Damagable.AnyDied += Died;
        }

        /// <summary>The rank a player has earned here - the last one whose kill count they have reached, the first
        /// rank at least - or null when the siege has no ranks.</summary>
        public static Rank RankOf(PlayerSlot slot)
        {
            var ranks = Ranks;
            if (ranks == null) return null;
            var kills = slot != null && Kills.TryGetValue(slot, out var had) ? had : 0;
            // The first rank is the floor; later ranks replace it in list order whenever their
            // count is reached. Ranks at 0, 3 and 8 with 5 kills give the one at 3.
            Rank earned = ranks[0];
            foreach (var rank in ranks)
                if (kills >= rank.Kills) earned = rank;
            return earned;
        }

        /// <summary>A round's loadout: the shop's when it is on, else what the rank earned, else the loadout as it is.</summary>
        public static Loadout Issue(PlayerSlot slot, Loadout l)
        {
            // The shop overrides ranks.
            if (SiegeShop.Active) return SiegeShop.Issue(slot, l);
            var rank = Active ? RankOf(slot) : null;
            return rank != null ? Wear(l, rank) : l;
        }

        /// <summary>The rank's kit, by name: a weapon, what its hands carry, and the pieces it wears. A name BrawlKit
        /// cannot find is left off rather than the rank failing, and the pieces are settled (BrawlKit.Settle).</summary>
        public static Loadout Wear(Loadout l, Rank rank)
        {
            var weapon = System.Array.IndexOf(BrawlKit.Weapons, rank.Weapon);
            // A weapon name not found gives the fallback.
            l.Weapon = weapon >= 0 ? weapon : BrawlKit.Fallback;
            l.Hilt = new string[4];
            l.WeaponTints = new byte[3];
            // Hilts, tints and shield are cleared, so nothing of the old kit stays with the rank's
            // weapon.
            l.Shield = -1;
            for (var i = 0; i < l.Carried.Length; i++)
            {
                // Hands past the rank's list are emptied; entries past the hands are dropped.
                var one = i < rank.Carried.Count ? BrawlKit.ThingIndex(rank.Carried[i]) : -1;
                l.Carried[i] = one;
                l.CarriedHilts[i] = new string[4];
                l.CarriedTints[i] = new byte[3];
            }
            l.Pieces.Clear();
            foreach (var name in rank.Pieces)
            {
                var one = BrawlKit.PieceIndex(name);
                if (one >= 0) l.Pieces.Add(one);
            }
            BrawlKit.Settle(l.Pieces, -1);
            return l;
        }

        /// <summary>A death: a player's own death clears their count; otherwise the kill goes to the last attacker if
        /// the hit was no more than 15 seconds back and that attacker is alive. A new rank reached is announced and
        /// the player promoted.</summary>
        private static void Died(Damagable health)
        {
            // Counted only where ranks are on and only by the side that decides.
            if (!Active || !Authority.Decides || !health) return;
            var slot = Roster.ByBody(health.Owner);
            // A dead player loses their count and no one is credited, so only deaths of bodies
            // with no player add kills.
            if (slot != null) { Kills.Remove(slot); return; }
            // A hit more than 15 seconds before the death credits no one.
            var blame = Time.time - health.LastAttackerAt <= 15f ? Roster.ByBody(health.LastAttacker) : null;
            if (blame == null || !blame.Body || !blame.Body.IsAlive) return;
            var had = RankOf(blame);
            Kills.TryGetValue(blame, out var count);
            Kills[blame] = count + 1;
            var earned = RankOf(blame);
            // Promotion and the announcement come only when the count crosses into a new rank.
            if (earned == had) return;
            BrawlMode.Promote(blame);
            Net.Chat.ChatServer.Current?.TellAll("{0}", blame.Name + " is made " + earned.Title + ".");
        }

        /// <summary>Forget every kill in the round (Brawl.BrawlMode.RestartRound).</summary>
        public static void Clear() => Kills.Clear();
    }
}

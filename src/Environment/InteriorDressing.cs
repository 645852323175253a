using System.Collections.Generic;
using Storage;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// Dresses a furnished building with what its household keeps: a chest, or a sack or cask, in
    /// the room they live in, and what it holds by trade and wealth.
    /// </summary>
    public static class InteriorDressing
    {
        /// <summary>The store the dressing laid: its piece, where, what kind of container, and
        /// whether it stands where the household lives.</summary>
        public class Store
        {
            public string prop = "";
            public Vector2 at;
            public ContainerKind kind;
            public bool dwelling;

            /// <summary>Whether a store was laid at all.</summary>
            public bool Laid => !string.IsNullOrEmpty(prop);
        }

        /// <summary>Lays the household's store in the first room that is lived or slept in (else
        /// a store room, else any room), a little off its middle, and tells what it laid; null
        /// when the building has no room.</summary>
        public static Store Lay(GenPlan into, List<FurnishPlan.Floor> floors, List<Building.FloorWay> ways,
            List<FurnishPlan.Seat> seats, Vector2 at, float rich, int dice, Player.VillageBook.Trade trade)
        {
            FurnishPlan.Floor best = null;
            int bestRoom = -1, bestRank = int.MaxValue;
            foreach (FurnishPlan.Floor floor in floors)
            {
                for (int room = 0; room < floor.names.Length; room++)
                {
                    FurnishPlan.Role role = FurnishPlan.RoleOf(floor.names[room]);
                    int rank = role is FurnishPlan.Role.Living or FurnishPlan.Role.Sleeping ? 0 : role == FurnishPlan.Role.Store ? 1 : 2;
                    if (rank >= bestRank || !FurnishPlan.Middle(floor, room, out _)) continue;
                    best = floor;
                    bestRoom = room;
                    bestRank = rank;
                }
            }
            if (best == null) return null;

            FurnishPlan.Middle(best, bestRoom, out Vector2 middle);
            var roll = new System.Random(dice);
            ContainerKind kind = KindOf(trade, rich, roll);
            string prop = kind switch
            {
                ContainerKind.IronBound or ContainerKind.Strongbox => "Chest_Banded",
                ContainerKind.Sack => "Sack_Stood",
                ContainerKind.Cask => "Cask_Stood",
                _ => "Chest_Plain",
            };
            // Off the middle, so it does not stand on the room's own piece.
            Vector2 spot = middle + new Vector2(roll.NextDouble() < 0.5 ? -0.9f : 0.9f, 0.3f);
            into.Put(prop, spot);
            return new Store { prop = prop, at = spot, kind = kind, dwelling = bestRank == 0 };
        }

        /// <summary>What a household keeps its things in: the richer, the stronger.</summary>
        private static ContainerKind KindOf(Player.VillageBook.Trade trade, float rich, System.Random roll)
        {
            if (rich > 0.8f) return ContainerKind.Strongbox;
            if (rich > 0.55f) return ContainerKind.IronBound;
            if (trade == Player.VillageBook.Trade.Innkeeper) return ContainerKind.Cask;
            if (trade == Player.VillageBook.Trade.Farmer && roll.NextDouble() < 0.5) return ContainerKind.Sack;
            return rich > 0.3f ? ContainerKind.LinenChest : ContainerKind.Wooden;
        }

        /// <summary>What a store holds at first, the same for the same trade, wealth, key cut and
        /// kind: bread for all, the trade's own goods, and more of it the richer.</summary>
        public static List<(string item, int amount)> Contents(Player.VillageBook.Trade trade, float wealth, int cut, ContainerKind kind)
        {
            var roll = new System.Random(cut ^ (int)trade << 4 ^ (int)kind << 8);
            var kept = new List<(string item, int amount)>();
            int more = 1 + Mathf.RoundToInt(Mathf.Clamp01(wealth) * 3f);
            kept.Add(("BreadSlice", roll.Next(1, 1 + more)));
            switch (trade)
            {
                case Player.VillageBook.Trade.Farmer: kept.Add(("Onion", roll.Next(1, 2 + more))); break;
                case Player.VillageBook.Trade.Cottar: kept.Add(("Wood", roll.Next(1, 1 + more))); break;
                case Player.VillageBook.Trade.Smith: kept.Add(("Whetstone", 1)); break;
                case Player.VillageBook.Trade.Innkeeper: kept.Add(("RyeLoaf", roll.Next(1, 1 + more))); break;
                case Player.VillageBook.Trade.Craftsman: kept.Add(("Knife", 1)); break;
            }
            if (kind is ContainerKind.IronBound or ContainerKind.Strongbox && roll.NextDouble() < wealth) kept.Add(("Ink", 1));
            return kept;
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// Lays the furniture of a building's rooms into a plan, off the main thread: each room gets
    /// the piece its use calls for, read from the room's name, where no spot already stands.
    /// </summary>
    public static class FurnishPlan
    {
        /// <summary>The size of a room grid cell, world units.</summary>
        private const float Pixel = 0.03125f;

        /// <summary>One storey's rooms: the room each grid cell belongs to (-1 for none) over its
        /// frame, the rooms' names and the holes in its walls.</summary>
        public class Floor
        {
            public int level;
            public int[] rooms;
            public RectInt frame;
            public string[] names;
            public List<Building.WallHole> gaps = new List<Building.WallHole>();
        }

        /// <summary>A spot already in the building, as the dressing reads it, and what the dressing
        /// makes of it: the floor it stands on, its own height (below 0 for none) and where it moved.</summary>
        public class Seat
        {
            public string kind = "";
            public Vector2 at;
            public Vector2 work;
            public float facing;
            public bool sits, lies, kneels;
            public int floor;
            public float height = -1f;
            public bool moved;
            public Vector2 movedTo;
            public float movedFacing;
        }

        /// <summary>What a room is for.</summary>
        public enum Role
        {
            Living,
            Sleeping,
            Kitchen,
            Store,
            Taproom,
            Forge,
            Byre,
            Stable,
            Threshing,
            Workshop,
            Shop,
        }

        /// <summary>A room's use from its name; a room named for nothing known is lived in.</summary>
        public static Role RoleOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return Role.Living;
            string n = name.ToLowerInvariant();
            if (n.Contains("tap") || n.Contains("tavern") || n.Contains("inn")) return Role.Taproom;
            if (n.Contains("forge") || n.Contains("smithy")) return Role.Forge;
            if (n.Contains("byre") || n.Contains("cow")) return Role.Byre;
            if (n.Contains("stable")) return Role.Stable;
            if (n.Contains("thresh") || n.Contains("barn")) return Role.Threshing;
            if (n.Contains("workshop") || n.Contains("shed")) return Role.Workshop;
            if (n.Contains("shop") || n.Contains("stall")) return Role.Shop;
            if (n.Contains("bed") || n.Contains("sleep") || n.Contains("loft")) return Role.Sleeping;
            if (n.Contains("kitchen") || n.Contains("bake")) return Role.Kitchen;
            if (n.Contains("store") || n.Contains("pantry") || n.Contains("cellar")) return Role.Store;
            return Role.Living;
        }

        /// <summary>The piece a room of this use is furnished with first.</summary>
        private static string PieceOf(Role role, float rich)
        {
            switch (role)
            {
                case Role.Taproom: return "Table_Long";
                case Role.Forge: return "Forge_Hearth";
                case Role.Byre: return "Manger";
                case Role.Stable: return "Saddle_Rack";
                case Role.Threshing: return "Sheaves_Stack";
                case Role.Workshop: return "Workbench";
                case Role.Shop: return "Counter_Goods";
                case Role.Sleeping: return rich > 0.6f ? "Bed_Box" : rich > 0.3f ? "Bed_Straw" : "Bed_Pallet";
                case Role.Kitchen: return "Hearth_Open";
                case Role.Store: return "Sacks_Grain";
                default: return "Table_Meal";
            }
        }

        /// <summary>Where a room's cells lie on average, in world units, and how many it has.</summary>
        public static bool Middle(Floor floor, int room, out Vector2 middle)
        {
            Vector2 sum = Vector2.zero;
            int count = 0;
            int w = floor.frame.width;
            for (int i = 0; floor.rooms != null && i < floor.rooms.Length; i++)
            {
                if (floor.rooms[i] != room) continue;
                sum += new Vector2(floor.frame.x + i % w + 0.5f, floor.frame.y + i / w + 0.5f);
                count++;
            }
            middle = count > 0 ? sum / count * Pixel : Vector2.zero;
            return count > 0;
        }

        /// <summary>The room of a floor a world point lies in, or -1.</summary>
        public static int RoomAt(Floor floor, Vector2 world)
        {
            if (floor.rooms == null) return -1;
            int x = Mathf.FloorToInt(world.x / Pixel) - floor.frame.x;
            int y = Mathf.FloorToInt(world.y / Pixel) - floor.frame.y;
            if (x < 0 || y < 0 || x >= floor.frame.width || y >= floor.frame.height) return -1;
            int i = y * floor.frame.width + x;
            return i < floor.rooms.Length ? floor.rooms[i] : -1;
        }

        /// <summary>Sets each seat on the first floor whose rooms hold it, then furnishes each room
        /// with its piece at its middle, turned by the dice, unless a seat stands within a unit of it.</summary>
        public static void Lay(GenPlan into, List<Floor> floors, List<Building.FloorWay> ways, List<Seat> seats,
            Vector2 at, float rich, int dice)
        {
            foreach (Seat seat in seats)
            {
                foreach (Floor floor in floors)
                {
                    if (RoomAt(floor, seat.at) < 0) continue;
                    seat.floor = floor.level;
                    break;
                }
            }

            var roll = new System.Random(dice);
            foreach (Floor floor in floors)
            {
                for (int room = 0; room < floor.names.Length; room++)
                {
                    if (!Middle(floor, room, out Vector2 middle)) continue;
                    if (seats.Exists(s => s.floor == floor.level && (s.at - middle).sqrMagnitude < 1f)) continue;
                    // Nor on the foot or head of a stair or ladder.
                    if (ways.Exists(w => (w.foot - middle).sqrMagnitude < 1f || (w.head - middle).sqrMagnitude < 1f)) continue;
                    string piece = PieceOf(RoleOf(floor.names[room]), rich);
                    if (!FurnitureKit.Has(piece)) continue;
                    into.Put(piece, middle, roll.NextDouble() < 0.5);
                }
            }
        }
    }
}

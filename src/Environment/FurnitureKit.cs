/*
 * Answers size and placement questions about furniture by name from one fixed table. Has and Of
 * both look the name up in the same dictionary: Has only reports whether the name is there, while
 * Of returns the stored Piece. For a null or unlisted name, Of builds a fresh Piece of 0.6 by 0.4
 * by 0.6 that blocks, is no seat, goes Free and has turns of 1. Callers can therefore use Of
 * without checking Has first, and use Has where they must tell a measured entry from the fallback.
 * The table is built once, when the class is first touched, and nothing here changes it
 * afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

// Size data for the furniture the world actually uses, so a lay-out can wedge
// niches, corners and the wall by the edge of a bed or a crate instead of
// asking how big it is. A name missing from this table still works, it falls
// back to a small neutral size.
namespace Environment
{
    public static class FurnitureKit
    {
        /// <summary>
        /// Null is checked first because Dictionary.ContainsKey throws on a null key. Lookup uses
        /// the default string comparer, so matching is exact and case-sensitive: "Altar" is found
        /// but "altar" is not.
        /// </summary>
        public static bool Has(string name) => name != null && Pieces.ContainsKey(name);

        // A small neutral figure, for a name nobody measured.
        public static Piece Of(string name) =>
            name != null && Pieces.TryGetValue(name, out Piece p) ? p : new Piece(0.6f, 0.4f, 0.6f, true, false, Place.Free, 1);

        /// <summary>
        /// Each entry's constructor arguments follow the Piece field order: across, deep, tall,
        /// blocks, seat, place, turns. For example "Bed_Box" is 1.379 across and 0.621 tall, does
        /// not block, is a seat and goes by the Wall. A duplicate key here would throw when the
        /// class is first initialized, because a collection initializer calls Add for each entry.
        /// </summary>
        static readonly Dictionary<string, Piece> Pieces = new Dictionary<string, Piece> { { "Altar", new Piece(0.938f, 0.524f, 1.138f, true, false, Place.Wall, 16) }, { "Anvil_Block", new Piece(0.483f, 0.31f, 0.517f, true, false, Place.Free, 8) }, { "Barrel_Gantry", new Piece(0.966f, 0.69f, 0.497f, true, false, Place.Wall, 16) }, { "Basket_Apples", new Piece(0.345f, 0.345f, 0.248f, true, false, Place.Free, 1) }, { "Basket_Empty", new Piece(0.345f, 0.345f, 0.207f, true, false, Place.Free, 1) }, { "Basket_Turnips", new Piece(0.345f, 0.345f, 0.248f, true, false, Place.Free, 1) }, { "Bed_Box", new Piece(1.379f, 0.655f, 0.621f, false, true, Place.Wall, 32) }, { "Bed_Box_Red", new Piece(1.379f, 0.655f, 0.621f, false, true, Place.Wall, 32) }, { "Bed_Pallet", new Piece(1.31f, 0.566f, 0.138f, false, true, Place.Wall, 16) }, { "Bed_Straw", new Piece(1.379f, 0.621f, 0.138f, false, true, Place.Wall, 16) }, { "Bench_Loose", new Piece(1.379f, 0.276f, 0.31f, false, true, Place.Free, 32) }, { "Bench_Short", new Piece(0.828f, 0.234f, 0.31f, false, true, Place.Wall, 32) }, { "Bench_Wall", new Piece(1.379f, 0.234f, 0.31f, false, true, Place.Wall, 32) }, { "Bucket", new Piece(0.207f, 0.207f, 0.248f, true, false, Place.Free, 1) }, { "Cask_Stood", new Piece(0.4f, 0.4f, 0.552f, true, false, Place.Corner, 1) }, { "Cask_Water", new Piece(0.428f, 0.428f, 0.655f, true, false, Place.Wall, 1) }, { "Casks_Corner", new Piece(0.759f, 0.655f, 0.552f, true, false, Place.Corner, 8) }, { "Chair_High", new Piece(0.455f, 0.386f, 1f, false, true, Place.Wall, 16) }, { "Chest_Banded", new Piece(0.717f, 0.386f, 0.414f, true, false, Place.Wall, 32) }, { "Chest_Plain", new Piece(0.717f, 0.386f, 0.414f, true, false, Place.Wall, 32) }, { "Churn", new Piece(0.248f, 0.248f, 0.772f, true, false, Place.Free, 1) }, { "Coal_Heap", new Piece(0.793f, 0.621f, 0.207f, true, false, Place.Free, 8) }, { "Counter_Goods", new Piece(1.103f, 0.414f, 0.828f, true, false, Place.Free, 32) }, { "Cradle", new Piece(0.621f, 0.379f, 0.359f, true, false, Place.Free, 16) }, { "Desk_Writing", new Piece(0.579f, 0.386f, 0.862f, true, false, Place.Wall, 16) }, { "Distaff", new Piece(0.276f, 0.207f, 0.793f, false, false, Place.Free, 8) }, { "Firewood_Stack", new Piece(0.897f, 0.29f, 0.552f, true, false, Place.Wall, 32) }, { "Flails_Leaning", new Piece(0.69f, 0.241f, 0.862f, false, false, Place.Wall, 16) }, { "Forge_Hearth", new Piece(1.379f, 0.724f, 1.828f, true, false, Place.Wall, 16) }, { "Grain_Bin", new Piece(1.034f, 0.51f, 0.621f, true, false, Place.Wall, 32) }, { "Hay_Heap", new Piece(1.586f, 1.172f, 0.517f, true, false, Place.Corner, 8) }, { "Hearth_Open", new Piece(0.793f, 0.655f, 0.517f, true, false, Place.Wall, 16) }, { "Keg_Small", new Piece(0.29f, 0.29f, 0.359f, true, false, Place.Free, 1) }, { "Loom", new Piece(1.034f, 1.207f, 1.069f, true, false, Place.Wall, 16) }, { "Manger", new Piece(1.655f, 0.428f, 1.069f, true, false, Place.Wall, 32) }, { "Meat_Pole", new Piece(1.31f, 0.207f, 1.255f, true, false, Place.Wall, 32) }, { "Millstones", new Piece(1.034f, 1.31f, 1f, true, false, Place.Free, 8) }, { "Oven_Clay", new Piece(1.103f, 0.897f, 0.759f, true, false, Place.Corner, 32) }, { "Pots_Clay", new Piece(0.428f, 0.379f, 0.248f, true, false, Place.Free, 8) }, { "Quench_Tub", new Piece(0.428f, 0.428f, 0.586f, true, false, Place.Free, 1) }, { "Quern", new Piece(0.483f, 0.621f, 0.586f, true, false, Place.Wall, 8) }, { "Sack_Stood", new Piece(0.345f, 0.29f, 0.607f, true, false, Place.Free, 1) }, { "Sacks_Grain", new Piece(0.655f, 0.586f, 0.586f, true, false, Place.Wall, 8) }, { "Saddle_Rack", new Piece(0.552f, 0.31f, 0.724f, true, false, Place.Wall, 16) }, { "Serving_Board", new Piece(1.103f, 0.414f, 0.793f, true, false, Place.Free, 32) }, { "Sheaves_Small", new Piece(0.862f, 0.897f, 0.414f, true, false, Place.Wall, 16) }, { "Sheaves_Stack", new Piece(1.379f, 0.897f, 0.552f, true, false, Place.Wall, 16) }, { "Shelf_Pots", new Piece(0.897f, 0.193f, 1.31f, false, false, Place.Hung, 32) }, { "Shelf_Wall", new Piece(0.897f, 0.193f, 1.345f, false, false, Place.Hung, 32) }, { "Stall_Boards", new Piece(1.276f, 0.083f, 0.931f, true, false, Place.Out, 16) }, { "Stool_Three", new Piece(0.248f, 0.248f, 0.31f, false, true, Place.Free, 1) }, { "Stove_Tiled", new Piece(0.862f, 0.724f, 1.345f, true, false, Place.Corner, 16) }, { "Straw_Litter", new Piece(1.103f, 0.621f, 0.034f, false, false, Place.Free, 8) }, { "Table_Corner", new Piece(0.966f, 0.552f, 0.524f, true, false, Place.Free, 32) }, { "Table_Long", new Piece(1.793f, 0.552f, 0.524f, true, false, Place.Free, 32) }, { "Table_Long_Set", new Piece(1.793f, 0.552f, 0.69f, true, false, Place.Free, 32) }, { "Table_Meal", new Piece(0.966f, 0.552f, 0.621f, true, false, Place.Free, 32) }, { "Table_Toll", new Piece(0.966f, 0.552f, 0.731f, true, false, Place.Free, 32) }, { "Table_Work", new Piece(0.966f, 0.552f, 0.586f, true, false, Place.Free, 32) }, { "Tools_Leaning", new Piece(0.828f, 0.241f, 1.186f, false, false, Place.Wall, 16) }, { "Trough_Kneading", new Piece(0.862f, 0.345f, 0.586f, true, false, Place.Wall, 16) }, { "Tub_Wash", new Piece(0.566f, 0.566f, 0.234f, true, false, Place.Free, 1) }, { "Water_Bench", new Piece(0.69f, 0.234f, 0.586f, true, false, Place.Wall, 16) }, { "Workbench", new Piece(1.241f, 0.386f, 0.655f, true, false, Place.Wall, 32) } };

        /// <summary>
        /// Wall is the first member, so a default Piece with every field zero reads as Wall rather
        /// than Free. Of never returns such a default, since it builds its fallback explicitly.
        /// </summary>
        public enum Place { Wall, Corner, Hung, Out, Free }

        /// <summary>
        /// Immutable value type: every field is readonly and set once by the constructor, so a
        /// Piece handed out by Of is a copy and cannot alter the table.
        /// </summary>
        public readonly struct Piece
        {
            public readonly float across, deep, tall;
            /// <summary>
            /// The two flags are independent. The table has pieces with both false, such as Distaff
            /// and Shelf_Wall, but none with both true.
            /// </summary>
            public readonly bool blocks, seat;
            public readonly Place place;
            public readonly int turns;

            /// <summary>
            /// Stores each argument unchanged in field order with no range checks, so zero or
            /// negative sizes pass through as given.
            /// </summary>
            public Piece(float across, float deep, float tall, bool blocks, bool seat, Place place,
                int turns)
            {
                this.across = across;
                this.deep = deep;
                this.tall = tall;
                this.blocks = blocks;
                this.seat = seat;
                this.place = place;
                this.turns = turns;
            }
        }
    }
}

/*
 * Holds a fixed table that maps prop prefab names to a pair of footprint sizes, and exposes two
 * static lookups over it. Has reports whether a name is listed, and Of returns the listed pair or
 * a fallback. Both treat a null name as unlisted rather than passing it to the dictionary, which
 * would throw. The table is filled once when the type is first used and is never changed
 * afterwards, so callers need no setup and no particular call order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    // The footprints of the interior props, by prefab name: the tall side and the half.
    // A prop not listed takes a default.
    public static class InteriorKit
    {
        /// <summary>
        /// An immutable pair of sizes. Because it is a readonly struct, a Piece returned by Of is a
        /// value that no caller can alter, so the table's entries stay as written.
        /// </summary>
        public readonly struct Piece
        {
            /// <summary>
            /// The first value given to the constructor. In the table it is never smaller than
            /// half.
            /// </summary>
            public readonly float tall;
            public readonly float half;
            /// <summary>
            /// Stores both values exactly as given, with no checks, so zero or negative sizes would
            /// be kept.
            /// </summary>
            public Piece(float tall, float half)
            {
                this.tall = tall;
                this.half = half;
            }
        }

        /// <summary>
        /// Keys are matched by the default string comparer, so case and spaces must match exactly:
        /// "metla" and "opravar 2" carry no Dress_ prefix. The initializer uses indexer assignment,
        /// so a repeated key would not throw; the later entry would silently replace the earlier
        /// one.
        /// </summary>
        static readonly Dictionary<string, Piece> Pieces = new()
        {
            ["Dress_EmptyClayJug"] = new(0.375f, 0.203f),
            ["Dress_EmptyClayMug"] = new(0.281f, 0.172f),
            ["Dress_EmptyTankard"] = new(0.312f, 0.219f),
            ["Dress_BeerTankard"] = new(0.344f, 0.219f),
            ["Dress_WoodenBowl"] = new(0.25f, 0.188f),
            ["Dress_WoodenSpoon"] = new(0.375f, 0.125f),
            ["Dress_RyeLoaf"] = new(0.344f, 0.234f),
            ["Dress_WheatLoaf"] = new(0.312f, 0.203f),
            ["Dress_Cheese"] = new(0.219f, 0.188f),
            ["Dress_CurdCheese"] = new(0.344f, 0.172f),
            ["Dress_Onion"] = new(0.25f, 0.156f),
            ["Dress_Garlic"] = new(0.25f, 0.156f),
            ["Dress_BreadBoard"] = new(0.312f, 0.25f),
            ["Dress_PewterPlate"] = new(0.344f, 0.219f),
            ["Dress_PewterJug"] = new(0.406f, 0.203f),
            ["Dress_MilkJug"] = new(0.406f, 0.188f),
            ["Dress_ButterCrock"] = new(0.25f, 0.188f),
            ["Dress_Honey"] = new(0.312f, 0.188f),
            ["Dress_ClayOilLamp"] = new(0.219f, 0.188f),
            ["Dress_IronCandlestick"] = new(0.375f, 0.203f),
            ["Dress_BuckwheatPorridge"] = new(0.281f, 0.188f),
            ["Dress_MilletPorridge"] = new(0.312f, 0.188f),
            ["Dress_CabbageSoup"] = new(0.25f, 0.188f),
            ["Dress_PeaSoup"] = new(0.25f, 0.188f),
            ["Dress_DiceCup"] = new(0.219f, 0.172f),
            ["Dress_BaconSlab"] = new(0.312f, 0.203f),
            ["Dress_Pears"] = new(0.25f, 0.156f),
            ["Dress_Plums"] = new(0.25f, 0.156f),
            ["Dress_CrabApples"] = new(0.25f, 0.156f),
            ["Dress_Hazelnuts"] = new(0.25f, 0.141f),
            ["Dress_Leek"] = new(0.312f, 0.266f),
            ["Dress_Turnip"] = new(0.281f, 0.156f),
            ["Dress_Parsnip"] = new(0.438f, 0.172f),
            ["Dress_Cabbage"] = new(0.344f, 0.234f),
            ["Dress_ClayCookingPot"] = new(0.312f, 0.219f),
            ["Dress_IronCauldron"] = new(0.5f, 0.25f),
            ["Dress_FryingPan"] = new(0.375f, 0.328f),
            ["Dress_Ladle"] = new(0.281f, 0.266f),
            ["Dress_Firewood"] = new(0.469f, 0.281f),
            ["Dress_Brushwood"] = new(0.625f, 0.312f),
            ["Dress_EmptyClayPot"] = new(0.281f, 0.203f),
            ["Dress_LardPot"] = new(0.219f, 0.188f),
            ["Dress_EmptyJar"] = new(0.312f, 0.188f),
            ["Dress_Bucket"] = new(0.438f, 0.203f),
            ["Dress_FlourSack"] = new(0.5f, 0.297f),
            ["Dress_BarleySack"] = new(0.594f, 0.344f),
            ["Dress_RyeSack"] = new(0.562f, 0.328f),
            ["Dress_OatGrainSack"] = new(0.438f, 0.281f),
            ["Dress_MilletBag"] = new(0.406f, 0.203f),
            ["Dress_Basket"] = new(0.5f, 0.234f),
            ["Dress_GrainMeasure"] = new(0.469f, 0.328f),
            ["Dress_DriedNettle"] = new(0.281f, 0.234f),
            ["Dress_Lovage"] = new(0.438f, 0.234f),
            ["Dress_Hops"] = new(0.25f, 0.156f),
            ["Dress_Chamomile"] = new(0.281f, 0.188f),
            ["Dress_DriedElderflower"] = new(0.312f, 0.156f),
            ["Dress_HarvestWreath"] = new(0.438f, 0.25f),
            ["Dress_Halter"] = new(0.75f, 0.328f),
            ["Dress_Bridle"] = new(0.531f, 0.328f),
            ["Dress_SmithsTongs"] = new(0.406f, 0.312f),
            ["Dress_Horseshoe"] = new(0.281f, 0.156f),
            ["Dress_IronBar"] = new(0.625f, 0.328f),
            ["Dress_NailBundle"] = new(0.281f, 0.156f),
            ["Dress_HorseshoeNails"] = new(0.219f, 0.141f),
            ["Dress_Whetstone"] = new(0.406f, 0.203f),
            ["Dress_CarpentersChisel"] = new(0.219f, 0.234f),
            ["Dress_Gimlet"] = new(0.281f, 0.172f),
            ["Dress_Drawknife"] = new(0.375f, 0.281f),
            ["Dress_Board"] = new(0.531f, 0.344f),
            ["Dress_Log"] = new(0.531f, 0.328f),
            ["Dress_BeerKeg"] = new(0.594f, 0.359f),
            ["Dress_Firkin"] = new(0.438f, 0.281f),
            ["Dress_HayBundle"] = new(0.688f, 0.328f),
            ["Dress_Nosebag"] = new(0.438f, 0.234f),
            ["Dress_CurryComb"] = new(0.25f, 0.203f),
            ["Dress_LinenCloth"] = new(0.406f, 0.219f),
            ["Dress_GreyHomespun"] = new(0.375f, 0.344f),
            ["Dress_CoarseLinen"] = new(0.438f, 0.344f),
            ["Dress_CombedWool"] = new(0.25f, 0.234f),
            ["Dress_LinenYarn"] = new(0.469f, 0.234f),
            ["Dress_ChamberPot"] = new(0.312f, 0.203f),
            ["metla"] = new(0.906f, 0.188f),
            ["opravar 2"] = new(0.812f, 0.359f),
        };

        /// <summary>
        /// The null test must come first, because Dictionary.ContainsKey throws on a null key.
        /// </summary>
        public static bool Has(string name) => name != null && Pieces.ContainsKey(name);
        /// <summary>
        /// For example, "Dress_Onion" gives tall 0.25 and half 0.156. A null, misspelled or
        /// differently cased name such as "dress_onion" gets a new Piece(0.30, 0.15) instead. That
        /// fallback is never added to the table, so Has still returns false for the same name
        /// afterwards.
        /// </summary>
        public static Piece Of(string name) =>
            name != null && Pieces.TryGetValue(name, out var p) ? p : new Piece(0.30f, 0.15f);
    }
}

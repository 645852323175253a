/*
 * Finds how much eating an item fills the Hunger gauge, with the whole gauge counted as 1. Of
 * takes the item's content id, drops a leading "item/" and looks the bare name up in a fixed
 * table. Hunger.Ate scales the result by the share eaten and passes it to Eat, which clamps the
 * gauge to 0..1. A null id or an unlisted name gives 0, and Eat ignores that because it returns
 * early on amounts of zero or less.
 */
using System.Collections.Generic;
using Saving;
using UnityEngine;

namespace Player
{
    // What EATING an item is worth on the Hunger gauge (whole gauge as 1), by item name. An item not listed
    // feeds nothing.
    public static class HungerFoods
    {
        /// <summary>
        /// Keys use the dictionary's default ordinal comparer, so a new entry must match the id
        /// after "item/" exactly, case included. Values run from .01 up to 1. Because Eat clamps at
        /// 1, a fill of 1 tops the gauge up from any level. Spoiled or sprouted variants have their
        /// own entries, mostly worth less than their fresh forms.
        /// </summary>
        private static readonly Dictionary<string, float> Fills = new Dictionary<string, float>
        {
            // Bread and griddle fare
            ["BreadSlice"] = .15f, ["FriedBread"] = .15f, ["GriddleCake"] = .2f, ["HardRusk"] = .1f,
            ["LentenPretzel"] = .1f, ["PoppySeedRoll"] = .3f, ["Gingerbread"] = .2f,
            ["RyeLoaf"] = .8f, ["WheatLoaf"] = .7f, ["FieldRation"] = .5f,
            // Pots, dairy, meat
            ["StewBowl"] = .45f, ["CabbageSoup"] = .35f, ["PeaSoup"] = .45f, ["TripeBowl"] = .4f,
            ["BarleyGruel"] = .35f, ["BuckwheatPorridge"] = .45f, ["MilletPorridge"] = .45f, ["BryndzaDumplings"] = .6f,
            ["Cheese"] = .4f, ["CurdCheese"] = .2f, ["SheepCurd"] = .3f, ["SmokedSheepCheese"] = .4f,
            ["BryndzaKeg"] = .6f, ["MilkJug"] = .3f, ["SourMilk"] = .2f, ["Buttermilk"] = .06f, ["Zincica"] = .04f,
            ["SourCreamPot"] = .25f, ["ButterCrock"] = .3f, ["LardPot"] = .3f,
            ["BloodSausage"] = .3f, ["LiverSausage"] = .3f, ["SausageOnStick"] = .25f, ["DriedMutton"] = .3f,
            ["BaconSlab"] = .5f, ["GooseCracklings"] = .2f, ["RoastChicken"] = .7f, ["PorkKnuckle"] = .75f,
            ["PorkHam"] = .9f, ["MartinmasGoose"] = 1f, ["HenEgg"] = .05f, ["DuckEgg"] = .06f, ["GooseEgg"] = .1f,
            // Catch
            ["FreshFish"] = .15f, ["Grayling"] = .15f, ["RoachOnWithy"] = .15f, ["Barbel"] = .2f, ["Burbot"] = .2f,
            ["CatfishCut"] = .3f, ["SmokedFish"] = .2f, ["Pike"] = .4f, ["PondCarp"] = .4f,
            // Field and orchard
            ["Cabbage"] = .12f, ["Carrot"] = .03f, ["Garlic"] = .01f, ["Leek"] = .03f, ["Onion"] = .03f,
            ["Parsnip"] = .05f, ["Turnip"] = .06f, ["PickledTurnips"] = .08f, ["SauerkrautCrock"] = .1f,
            ["DriedPeas"] = .25f, ["RoastedBroadBeans"] = .08f,
            ["Mushrooms"] = .04f, ["Chanterelles"] = .02f, ["HoneyFungus"] = .03f,
            ["CrabApples"] = .04f, ["Pears"] = .06f, ["Plums"] = .04f, ["Quince"] = .04f, ["Grapes"] = .06f,
            ["Medlars"] = .04f, ["BlettedMedlars"] = .05f, ["CornelianCherries"] = .03f, ["Sloes"] = .02f,
            ["HawthornBerries"] = .02f, ["RoseHips"] = .02f, ["Lingonberries"] = .08f, ["DriedBilberries"] = .04f,
            ["DriedAppleRings"] = .1f, ["Prunes"] = .1f, ["Raisins"] = .12f, ["DriedFigs"] = .25f, ["Dates"] = .15f,
            ["Almonds"] = .2f, ["Hazelnuts"] = .12f, ["Walnuts"] = .15f, ["SweetChestnuts"] = .12f,
            ["Honey"] = .4f, ["Honeycomb"] = .25f,
            // Sweets
            ["AniseComfits"] = .03f,
            // Drink in a meal's place
            ["SmallBeer"] = .05f, ["BeerTankard"] = .06f, ["KremnicaBeer"] = .08f, ["StiavnicaBeer"] = .07f,
            ["WheatBeer"] = .07f, ["AbbeyBeer"] = .08f, ["MarchBeer"] = .09f, ["Mead"] = .06f, ["HoneyWater"] = .03f,
            ["WildCider"] = .03f, ["WineBottle"] = .03f, ["WineFlask"] = .03f, ["HlinikWine"] = .03f,
            ["TekovWhite"] = .03f, ["MartinmasWine"] = .03f, ["RhenishWine"] = .03f, ["SyrmianWine"] = .03f,
            ["SpicedWine"] = .04f,
            // Spoiled fare
            ["MouldyBreadSlice"] = .08f, ["MouldyGriddleCake"] = .1f, ["MouldyLentenPretzel"] = .05f,
            ["MouldyPoppySeedRoll"] = .15f, ["MouldyRyeLoaf"] = .4f, ["MouldyWheatLoaf"] = .35f,
            ["MustyGingerbread"] = .1f, ["MouldyCheese"] = .2f, ["MouldyBryndzaKeg"] = .3f,
            ["MouldyDumplings"] = .3f, ["MouldyHam"] = .45f, ["MouldySausage"] = .12f,
            ["RancidBacon"] = .25f, ["RancidButter"] = .15f, ["RancidLard"] = .15f, ["RancidGooseCracklings"] = .1f,
            ["SourBarleyGruel"] = .15f, ["SourPeaSoup"] = .2f, ["SourPottage"] = .2f, ["SourBeer"] = .03f,
            ["SproutedOnion"] = .02f, ["SproutedGarlic"] = .01f,
        };

        public static float Of(ItemData item)
        {
            // The lookup goes by the content id alone, so two items that share an id always fill
            // the same.
            string id = Content.Id(item);
            // No id means there is nothing to look up; 0 here makes Ate change nothing.
            if (id == null) return 0f;
            // "item/RyeLoaf" becomes "RyeLoaf". An id without the prefix is looked up as it
            // stands, so "RyeLoaf" also resolves. Only the one leading prefix is stripped.
            string bare = id.StartsWith("item/") ? id.Substring("item/".Length) : id;
            // Worked example: WheatLoaf gives .7. Eaten with share .5 through Ate, that is .35, so
            // a gauge at .5 rises to .85.
            return Fills.TryGetValue(bare, out float fill) ? fill : 0f;
        }
    }
}

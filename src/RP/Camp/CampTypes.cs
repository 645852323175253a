/*
 * Declares the fire and food vocabulary: change flags for a fire, kinds of fire and its cooking
 * slots, the fixed messages shown to a player, and the cooking and freshness scales. The texts in
 * CampWords are constants, so each message is one shared string for every use.
 */
using System;

namespace RP.Camp
{
    /// <summary>
    /// Changes combine as bits: State|Out is 3 and State|Stage is 9, so a test needs a mask.
    /// </summary>
    [Flags]
    public enum CampChange : byte
    {
        None = 0,
        State = 1,
        Out = 2,
        Gone = 4,
        Stage = 8,
    }

    public enum CampKind : byte
    {
        Fire = 0,
        Candle = 1,
        Hearth = 2,
    }

    /// <summary>
    /// Three places, Spit, Pot and Rack, numbered 0 to 2.
    /// </summary>
    public enum CampSlot : byte
    {
        Spit = 0,
        Pot = 1,
        Rack = 2,
    }

    /// <summary>
    /// Each message is a compile-time const, so a changed text only reaches code that is rebuilt
    /// against it.
    /// </summary>
    public static class CampWords
    {
        public const string Burning = "It is already burning.";
        public const string NoWood = "There is no wood on it.";
        public const string Wet = "The wood is too wet to catch.";
        public const string Rain = "It will not catch in this rain.";
        public const string Full = "It will take no more wood.";
        public const string Indoors = "Not under a roof - use the hearth.";
        public const string Road = "Not on the road.";
        public const string Ward = "No fires within the castle walls.";
        public const string Water = "The ground is too wet here.";
        public const string Blocked = "There is no room for a fire here.";
        public const string Private = "This is somebody else's ground.";
        public const string Near = "There is a fire close by already.";
        public const string Outside = "Nobody goes out that far.";
        public const string NoKit = "You need flint, steel and tinder.";
        public const string NoTinder = "You have nothing dry to catch the spark.";
        public const string NoStones = "You need six stones for a ring.";
        public const string NoSpit = "You need a willow rod or a gridiron for a spit.";
        public const string NoPot = "You need a pot.";
        public const string NoWater = "You need water for the pot.";
        public const string Little = "That is too little for a pot.";
        public const string Taken = "Something is already on it.";
        public const string NotLit = "The fire is not lit.";
        public const string Sick = "Your stomach turns.";
        public const string Lost = "It has burnt to nothing.";
        public const string NotYours = "That is not yours.";
        public const string Salted = "You rub the salt in.";
        public const string NothingToSalt = "You carry no raw meat or fish to salt.";
        public const string NoLight = "You need flint and steel, or a fire close by, to light it.";
        public const string NoHearth = "There is no hearth here.";
    }

    /// <summary>
    /// Cook and Doneness share Raw to Burnt at 0 to 3, but 4 is Spoiled in Cook and Lost in
    /// Doneness, so a cast by value gives a different name at 4.
    /// </summary>
    public enum Cook : byte
    {
        Raw = 0,
        Underdone = 1,
        Done = 2,
        Burnt = 3,
        /// <summary>Gone off: a look only, never packed into a fare.</summary>
        Spoiled = 4,
    }

    public enum Doneness : byte
    {
        Raw = 0,
        Underdone = 1,
        Done = 2,
        Burnt = 3,
        Lost = 4,
    }

    public enum FoodKind : byte
    {
        Meat = 0,
        Fowl = 1,
        Fish = 2,
        Bread = 3,
        Dairy = 4,
        Egg = 5,
        Pottage = 6,
        Cooked = 7,
        Preserved = 8,
        Garden = 9,
        Fruit = 10,
        Fungus = 11,
        Nut = 12,
        Grain = 13,
        Hide = 14,
    }

    /// <summary>
    /// FreshBand counts up from Fresh (0) to Spoiled (3); Spoiled here is 3, not 4 as in Cook.
    /// </summary>
    public enum FreshBand : byte
    {
        Fresh = 0,
        Ageing = 1,
        GoingOff = 2,
        Spoiled = 3,
    }
}

/*
 * Defines the enums for armour layers, carrying, combos, emotes, marks, noise, NPC care and
 * defence, shield edges, strikes, wood and wounds. Each is a plain int or byte enum with values
 * counting up from 0, and none is a flag set.
 */
namespace Player
{
    public enum ArmorLayer : int
    {
        None = 0,
        Cap = 1,
        Collar = 2,
        Coif = 3,
        Standard = 4,
        Helmet = 5,
        Aventail = 6,
        Bevor = 7,
        Visor = 8,
        Crest = 9,
        Hose = 10,
        Padding = 11,
        Mail = 12,
        Plate = 13,
        Coat = 14,
        Shoulders = 15,
        Rondels = 16,
        Belt = 17,
        Cloak = 18,
        Boots = 19,
        Gloves = 20,
        Shirt = 21,
        Apron = 22,
    }

    /// <summary>
    /// Values rise from Light (0) to Overloaded (3).
    /// </summary>
    public enum CarryState : byte
    {
        Light = 0,
        Laden = 1,
        HeavilyLaden = 2,
        Overloaded = 3,
    }

    public enum ComboBonus : int
    {
        Damage = 0,
        Bleed = 1,
        ArmorPierce = 2,
        Stagger = 3,
        Knockdown = 4,
        GuardBreak = 5,
        Disarm = 6,
    }

    public enum ComboSide : int
    {
        Any = 0,
        Left = 1,
        Top = 2,
        Right = 3,
    }

    public enum Emote : byte
    {
        None = 0,
        Wave = 1,
        Bow = 2,
        Flourish = 3,
        Salute = 4,
        Beckon = 5,
        Cheer = 6,
        Laugh = 7,
        Shrug = 8,
    }

    /// <summary>
    /// Mark numbers run 0 to 11 with no None, so 0 is Blood.
    /// </summary>
    public enum Mark : int
    {
        Blood = 0,
        Dirt = 1,
        Rust = 2,
        Hole = 3,
        BloodAge = 4,
        Wet = 5,
        Burn = 6,
        Bruise = 7,
        Dent = 8,
        Scratch = 9,
        Cloth = 10,
        Spare = 11,
    }

    public enum NoiseKind : int
    {
        Step = 0,
        Scuffle = 1,
        Clash = 2,
        Pain = 3,
        Scream = 4,
        Death = 5,
        Whizz = 6,
        Impact = 7,
        Shout = 8,
        Voice = 9,
        Work = 10,
        Music = 11,
    }

    /// <summary>
    /// NpcCare starts at Withdraw = 0, so a zero-initialized NpcCare reads as Withdraw, while a
    /// zero NpcCareChoice reads as None.
    /// </summary>
    public enum NpcCare : int
    {
        Withdraw = 0,
        Self = 1,
        GoTo = 2,
        Drag = 3,
        Tend = 4,
        Hold = 5,
    }

    public enum NpcCareChoice : int
    {
        None = 0,
        Withdraw = 1,
        Self = 2,
        Help = 3,
    }

    public enum NpcDefence : int
    {
        None = 0,
        Guard = 1,
        Parry = 2,
        StepOut = 3,
        Dodge = 4,
    }

    public enum ShieldEdge : byte
    {
        None = 0,
        Hide = 1,
        Lining = 2,
        Uncovered = 3,
    }

    /// <summary>
    /// Strike reserves 0 for None, so its names sit one higher than WoundKind's: Strike.Cut is 1,
    /// which cast to WoundKind gives Stab.
    /// </summary>
    public enum Strike : int
    {
        None = 0,
        Cut = 1,
        Thrust = 2,
        Bash = 3,
        Throw = 4,
        Butt = 5,
        Hook = 6,
    }

    public enum StrikeInput : int
    {
        Normal = 0,
        Alt = 1,
        Close = 2,
    }

    public enum WoodKind : byte
    {
        Ash = 0,
        Hornbeam = 1,
        Oak = 2,
        Beech = 3,
        Fir = 4,
        Aspen = 5,
    }

    public enum WoundKind : int
    {
        Cut = 0,
        Stab = 1,
        Blunt = 2,
        Arrow = 3,
        Burn = 4,
        Pain = 5,
    }
}

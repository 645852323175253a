namespace RP.Mining
{
    /// <summary>
    /// What a cell of the mine is; it lives in the low four bits of the cell byte (see
    /// <see cref="Cell"/>), so there are at most sixteen, and Air, the open cell, is 0. The values
    /// index MineConfig's Hardness and RoofS tables, in the order of its JSON kind names; every ore
    /// is declared between IronOre and ClayPocket.
    /// </summary>
    public enum CellKind : byte
    {
        Air = 0,
        Soil = 1,
        Clay = 2,
        Rock = 3,
        HardRock = 4,
        DeepRock = 5,
        Rubble = 6,
        IronOre = 7,
        CopperOre = 8,
        Galena = 9,
        GoldQuartz = 10,
        Pyrite = 11,
        AmethystGeode = 12,
        ClayPocket = 13,
        Surface = 14,
        Bedrock = 15,

        /// <summary>The open air above the ground: an open cell like any dug one.</summary>
        Sky = Air,
        /// <summary>The geode, by its stone.</summary>
        Amethyst = AmethystGeode,
    }

    /// <summary>What a miner digs with.</summary>
    public enum MineTool : byte
    {
        Hands,
        Pickaxe,
        MinersTools,
    }

    /// <summary>What a miner sees by.</summary>
    public enum MineLamp : byte
    {
        None,
        Torch,
        Lantern,
        MinersLamp,
    }

    /// <summary>What a miner sets up in a cell.</summary>
    public enum HandItem : byte
    {
        Prop,
        Ladder,
    }

    /// <summary>Why a miner came out.</summary>
    public enum ExitReason : byte
    {
        /// <summary>Walked out of the mouth.</summary>
        Walked,
        Blackout,
        CalledOut,
    }

    /// <summary>Why a dig or a placing was refused.</summary>
    public enum DenyReason : byte
    {
        NeedsTool,
        Undiggable,
        NoRoof,
        NoFloor,
        TooTall,
        NoneLeft,
        AlreadyThere,
    }

    /// <summary>What a miner asks the mine to do.</summary>
    public enum MineCommandKind : byte
    {
        Move,
        Jump,
        Pose,
        Dig,
        StopDig,
        Place,
        TakeHeap,
        CallOut,
        Leave,
    }

    /// <summary>What happened in the mine; sent in the low seven bits of a byte.</summary>
    public enum MineEventKind : byte
    {
        Joined,
        Left,
        Corrected,
        CellChanged,
        Expanded,
        DigStrike,
        Dug,
        Ore,
        Heap,
        HeapTaken,
        Denied,
        Prop,
        PropOut,
        Ladder,
        Creak,
        Dust,
        Pebbles,
        Collapse,
        Trapped,
        Freed,
        Hurt,
        Injured,
        Stunned,
        Winded,
        Rested,
        Relieved,
        Landed,
        Tallow,
        LampOut,
        Blackout,
        ToolWear,
        Assault,
        Dawn,
    }
}

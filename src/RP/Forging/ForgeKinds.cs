namespace RP.Forging
{
    /// <summary>The temper colours a piece runs through as it is drawn, in order; read by name from forge.json.</summary>
    public enum Temper : byte
    {
        Straw = 0,
        Gold = 1,
        Bronze = 2,
        Purple = 3,
        Blue = 4,
        Grey = 5,
    }

    /// <summary>What is being forged; a dish is not hardened.</summary>
    public enum PieceKind : byte
    {
        Blade,
        Head,
        Tool,
        Dish,
    }

    /// <summary>What a command asks the forge to do; logged as a byte.</summary>
    public enum ForgeCommandKind : byte
    {
        Fire,
        Bellows,
        Strike,
        Quench,
        Plunge,
        Finish,
        Abort,
    }

    /// <summary>What happened at the forge.</summary>
    public enum ForgeEventKind : byte
    {
        InFire,
        OutOfFire,
        Colour,
        Strike,
        Wild,
        TooCold,
        Crack,
        ThinSpot,
        WorkHardened,
        Annealed,
        Burn,
        Plunged,
        Quenched,
        TemperColour,
        Denied,
        Done,
    }

    /// <summary>Where a forging stands: shaped in the fire, quenched, tempered, done.</summary>
    public enum ForgeStage : byte
    {
        Forge,
        Quench,
        Temper,
        Done,
        /// <summary>The forge stage, as the board names it: the piece being shaped.</summary>
        Shaping = Forge,
    }

    /// <summary>What went wrong in a piece.</summary>
    public enum FlawKind : byte
    {
        Crack,
        ThinSpot,
        Burn,
        /// <summary>Struck too cold.</summary>
        Cold,
    }

    /// <summary>One flaw: what, in which column, at which tick.</summary>
    public struct Flaw
    {
        public FlawKind Kind;
        public int Column;
        public int Tick;
    }
}

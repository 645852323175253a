namespace RP.Crafting
{
    /// <summary>How much a recipe or a station is wanted in this build: MUST, SHOULD or LATER in the data.</summary>
    public enum Tier : byte
    {
        Must,
        Should,
        Later,
        /// <summary>The core of the build: MUST.</summary>
        Core = Must,
        /// <summary>What comes later in the game: LATER.</summary>
        Advanced = Later,
    }

    /// <summary>What a recipe does; read by name from recipes.json, "craft" when unnamed.</summary>
    public enum RecipeKind : byte
    {
        Craft,
        Assemble,
        Repair,
        Improve,
        Salvage,
        Write,
        Seal,
        /// <summary>A recipe made at the station from its inputs: the same as Craft.</summary>
        Cook = Craft,
    }

    /// <summary>Where a made thing's quality comes from; None gives it none.</summary>
    public enum QualityMode : byte
    {
        None,
        Skill,
        Minigame,
        Inherit,
    }

    /// <summary>What happened at a station's crafting.</summary>
    public enum CraftEventKind : byte
    {
        Started,
        Joined,
        Cancelled,
        Finished,
        Collected,
        Denied,
        Loaded,
        Unloaded,
        ItemsTaken,
        ItemsGiven,
        ItemsDropped,
        GearGiven,
        Assembled,
        Applied,
        DocumentWritten,
        FeeCharged,
        PassiveStarted,
        PassiveReady,
        TendDue,
        Tended,
        TendMissed,
        ToolUsedUp,
        XpGained,
        LevelUp,
        Suspicious,
    }
}

namespace RP.Crafting
{
    /// <summary>One passive job at a station, as it is told: whose, which recipe, the time left, its vent, and what it holds.</summary>
    public struct PassiveInfo
    {
        public uint Token;
        public ulong Owner;
        public string Recipe;
        public double Left;
        public bool VentOpen;
        public double VentLeft;
        public bool Ready;
        public System.Collections.Generic.List<RP.Items.ItemStack> Pending;
    }
}

namespace Modes
{
    /// <summary>Static facts about a game mode — what the mode <i>is</i>, which does not
    /// change while it runs.</summary>
    public sealed class ModeInfo
    {
        public string  Id;
        public string  Title;
        /// <summary>
        /// ServedMost only counts for a dedicated server, and only when it is larger: MaxPlayers 8
        /// with ServedMost 32 gives 32 dedicated and 8 otherwise. ServedMost 0 gives 8.
        /// </summary>
        public int     ServedMost;
        public Feature Features;
        public ushort  Protocol;
        public bool    Listed;

        /// <summary>The player cap. The greater of <see cref="MaxPlayers"/> and
        /// <see cref="ServedMost"/> for a dedicated server; <see cref="MaxPlayers"/>
        /// otherwise.</summary>
        public int MostPlayers(bool dedicated) =>
            !dedicated || ServedMost <= MaxPlayers ? MaxPlayers : ServedMost;

        /// <summary>The scene a process of this mode loads first.</summary>
        public string Scene          = "MainGame";
        public int    MaxPlayers     = 1;

        /// <summary>Who runs the world. Offline unless the mode says otherwise.</summary>
        public Hosting Hosting       = Hosting.Offline;

        /// <summary>Where its entries sit in the title menu. Negative keeps it off the title screen.</summary>
        public int     MenuOrder     = -1;
    }
}

namespace Alpha {
    /// What the ALPHA MODE ARENA remembers across a reset: the gear the player had, carried to the new roll. Plain statics, no
    /// scene behind them - the reset reloads the scene, so neither a scene object nor a component's fields would survive it.
    public static class AlphaMemory {
        /// The player's gear the last trial kept: the kit they fought in, the losses taken off. Encoded (LoadoutRecord.Encode);
        /// the next time the player enters the arena it goes back on them (ArenaTrial does the putting back).
        public static string Kept { get; set; }

        /// The roll has been read this visit to the Alpha Mode Arena: the lectern's quest step is done once.
        public static bool RollRead { get; set; }

        /// Takes the kept loadout (once - put it back then forget it), or null.
        public static LoadoutRecord TakeKept() {
            // Cleared before the decode, so a code that fails to decode is dropped rather than
            // tried again next load.
            string code = Kept; Kept = null;
            return LoadoutRecord.TryDecode(code, out LoadoutRecord r) ? r : null;
        }

        /// Enough of a memory that a deliberate new trial starts clean.
        public static void Forget() { Kept = null; RollRead = false; }
    }
}

namespace Player
{
    /// <summary>What is wanted done to the window shutters; none when nothing differs from the current state</summary>
    public sealed class VisorOrder
    {
        /// <summary>
        /// Null means nothing is pending; a value is the state still wanted.
        /// </summary>
        bool? _target;

        /// Shut (true) or raise (false): what the windows should be, else what they are
        public bool Desired(bool current) => _target ?? current;

        /// Asks for what's not yet in place; returns whether anything was asked
        public bool Request(bool shut, bool current) { _target = shut == current ? (bool?)null : shut; return _target.HasValue; }

        /// One attempt has run: forgotten, and reports the wanted state
        public bool Finish(bool current) { bool d = Desired(current); _target = null; return d; }

        public void Cancel() => _target = null;
    }
}

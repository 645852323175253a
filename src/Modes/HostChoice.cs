namespace Modes
{
    /// <summary>One option a mode asks about before hosting: a flag, its label, and
    /// the values it may take with what is shown and noted for each.</summary>
    public sealed class HostChoice
    {
        public string Flag;
        public string Label;
        /// <summary>
        /// Values, Shown and Notes are read by the same index.
        /// </summary>
        public string[] Values;
        public string[] Shown;
        public string[] Notes;
        public int Picked;

        /// <summary>The picked value, or null when nothing valid is picked.</summary>
        public string Value
        {
            get
            {
                // A missing array or an out-of-range Picked gives null rather than an exception.
                if (Values == null || Picked < 0 || Picked >= Values.Length)
                {
                    return null;
                }
                return Values[Picked];
            }
        }
    }
}

using Newtonsoft.Json.Linq;

namespace Saving
{
    /// <summary>
    /// A part of the level's save kept under its key (see <see cref="Stores"/>). Restore is called
    /// once for each phase, 0 to 2; a section acts on the phase it wants.
    /// </summary>
    public interface IStoreSection
    {
        string Key { get; }

        /// <summary>The section's state; null leaves it out of the save.</summary>
        JToken Capture();

        void Restore(JToken data, int phase);
    }
}

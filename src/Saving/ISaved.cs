using Newtonsoft.Json.Linq;

namespace Saving
{
    /// <summary>
    /// A component that keeps its own state in the save. The saver finds it on the object and
    /// names it by where it sits; null from Save leaves it out.
    /// </summary>
    public interface ISaved
    {
        /// <summary>The phase its state is put back in.</summary>
        SavePhase Phase { get; }

        JToken Save();

        void Load(JToken data);
    }
}

using Newtonsoft.Json.Linq;
using Saving;

namespace RP.Stations
{
    /// <summary>
    /// Keeps the station layer's own section.
    /// </summary>
    public sealed class StationStore : IStoreSection
    {
        /// <summary>
        /// The name under which the station layer's state lives.
        /// </summary>
        public const string SectionKey = "stations";

        readonly StationSite _site;

        public StationStore(StationSite site) => _site = site;

        public string Key => SectionKey;

        /// <summary>
        /// Null when the site has no server.
        /// </summary>
        public JToken Capture() => _site.Capture();

        /// <summary>
        /// Only phase 0 restores; every other phase is ignored.
        /// </summary>
        public void Restore(JToken data, int phase)
        {
            if (phase == 0) _site.Restore(data as JObject);
        }
    }
}

using Net.Wire;

namespace RP.Stations
{
    /// <summary>a station's actor key, derived from its plan id</summary>
    public static class StationKeys
    {
        /// <summary>
        /// Every station key hashes this prefix, so changing it changes every key.
        /// </summary>
        public const string Prefix = "rp:station/";

        /// <summary>empty id - 0</summary>
        public static ulong Of(string id) => string.IsNullOrEmpty(id) ? 0 : WorldKey.Of(Prefix + id).Value;
    }
}

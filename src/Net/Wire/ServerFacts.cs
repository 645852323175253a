using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Net.Wire
{
    public struct ServerFacts
    {
        /// <summary>
        /// Feeds both Build and the fallback version text. Changing it changes Build for the same
        /// version.
        /// </summary>
        private const ushort ProtocolId = 21;

        public string Version;        // shipped game version, empty = unstamped
        public uint Build;            // FNV-1a of "{version}/{protocol}"
        public ulong CatalogHash;     // FNV-1a of "\n"-joined ids + "\n" + count
        public string ModeId;         // stable mode identity, empty = unset
        public string ModeTitle;      // display name, empty = unset
        public ushort ModeProtocol;   // the mode's own protocol facet
        public string Mods;
        public string ModNames;

        /// <summary>
        /// Mods and ModNames are left null here. Build hashes the raw version, so null hashes like
        /// empty.
        /// </summary>
        public static ServerFacts Of(string version, IReadOnlyList<string> catalogIds,
            string modeId = null, string modeTitle = null, ushort modeProtocol = 0) =>
            new ServerFacts
            {
                Version = version ?? string.Empty,
                Build = BuildHash(version),
                CatalogHash = CatalogHashOf(catalogIds),
                ModeId = modeId ?? string.Empty,
                ModeTitle = modeTitle ?? string.Empty,
                ModeProtocol = modeProtocol,
            };

        /// <summary>
        /// FNV-1a 32-bit of "{version}/{protocol}", so two transports' clients compare equal.
        /// </summary>
        public static uint BuildHash(string version)
        {
            // A null version hashes the same as an empty one. The invariant culture keeps the
            // number text independent of locale.
            return Fnv.Hash32((version ?? string.Empty) + "/" + ProtocolId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// FNV-1a 64 over the catalog's ids in order, joined "\n", plus a trailing "\n"
        /// and the count, so "a"+"bc" cannot hash equal to "ab"+"c".
        /// </summary>
        public static ulong CatalogHashOf(IReadOnlyList<string> ids)
        {
            var text = new StringBuilder();
            // A null list and an empty list both hash "\n0". Null ids hash as empty strings.
            // Example: ["a","bc"] hashes "a\nbc\n2".
            int n = ids?.Count ?? 0;
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                    text.Append('\n');
                text.Append(ids[i] ?? string.Empty);
            }
            text.Append('\n').Append(n.ToString(CultureInfo.InvariantCulture));
            return Fnv.Hash64(text.ToString());
        }

        /// <summary>
        /// What the server botbar shows: the released game version ("0.2.7"), or a
        /// protocol+build-hash fallback for unstamped builds, e.g. "p21.1a2b3c4d".
        /// </summary>
        public string VersionText => VersionTextOf(Version, ProtocolId, Build);

        internal static string VersionTextOf(string version, ushort protocol, uint build)
        {
            // Example: empty version, protocol 21, build 0x1a2b3c4d gives "p21.1a2b3c4d". x8 pads
            // to eight hex digits.
            return string.IsNullOrEmpty(version)
                ? "p" + protocol.ToString(CultureInfo.InvariantCulture) + "." +
                  build.ToString("x8", CultureInfo.InvariantCulture)
                : version;
        }

        /// <summary>
        /// What the server botbar's Game row shows: the mode's DISPLAY NAME, falling back
        /// to the stable id and then empty. A mode that names no title shows its id rather
        /// than a blank row; nothing shows a placeholder, so no identity is ever invented.
        /// </summary>
        public string ModeText => string.IsNullOrEmpty(ModeTitle) ? ModeId ?? string.Empty : ModeTitle;
    }
}

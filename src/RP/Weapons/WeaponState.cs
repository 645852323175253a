using System;
using Newtonsoft.Json.Linq;

namespace RP.Weapons
{
    /// <summary>Рецепт и лезвие оружия в свободном <c>state</c>. Если ключа нет или он не строка,
    /// ничего не применяется: оружие остается тем, чем было.</summary>
    public static class WeaponState
    {
        public const string Build = "build";
        public const string Edge = "edge";

        /// <summary>
        /// A null o gets a new object only when there is something to store, so a null o with an
        /// empty build and a null edge returns null. An empty build leaves any stored build key
        /// untouched.
        /// </summary>
        public static JObject Write(JObject o, string build, byte[] edge)
        {
            if (!string.IsNullOrEmpty(build)) { o = o ?? new JObject(); o[Build] = build; }
            if (edge != null) { o = o ?? new JObject(); o[Edge] = Convert.ToBase64String(edge); }
            return o;
        }

        /// <summary>Разобрать состояние. <paramref name="applyBuild"/> подает рецепт строкой; лезвие —
        /// только если оно читается. Причина отказа возвращается, прочитанное остается.</summary>
        public static string Read(JObject o, Action<string> applyBuild, Action<byte[]> applyEdge)
        {
            if (o == null) { return null; }
            // A build that is not a JSON string is skipped, and no reason is returned for it.
            if (applyBuild != null && o[Build] is JValue vb && vb.Type == JTokenType.String) { applyBuild((string)vb); }
            if (applyEdge != null && o[Edge] is JValue ve && ve.Type == JTokenType.String)
            {
                // The build has already been applied by this point, so an unreadable edge leaves
                // it in place. Exceptions other than these two propagate.
                try { applyEdge(Convert.FromBase64String((string)ve)); }
                catch (Exception e) when (e is FormatException || e is System.IO.EndOfStreamException) { return "an edge that does not read (" + e.Message + ")"; }
            }
            return null;
        }
    }
}

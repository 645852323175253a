using System;
using System.Globalization;
using Net.Wire;

namespace RP.Stations
{
    /// <summary>Как аккаунт становится <c>actorId</c>.</summary>
    public static class ActorIds
    {
        public static ulong Of(string account)
        {
            // A null or empty account shares the id of "local".
            if (string.IsNullOrEmpty(account)) { account = "local"; }
            // Steam64 — сильный ключ сам по себе.
            if (account.StartsWith("steam:", StringComparison.OrdinalIgnoreCase)
                && ulong.TryParse(account.Substring("steam:".Length),
                   NumberStyles.None, CultureInfo.InvariantCulture, out ulong sid) && sid != 0)
            {
                // NumberStyles.None allows digits only, so signs, spaces or "steam:0" fall through
                // to the hash below. The prefix check ignores case, so "STEAM:123" still gives
                // 123.
                return sid;
            }
            // Иначе — хэш аккаунта без учета регистра; 0 не выдается, вместо него 1.
            ulong h = WorldKey.Of("actor:" + account.ToLowerInvariant()).Value;
            return h == 0 ? 1UL : h;
        }
    }
}

/*
 * Holds simulated round trip, jitter, loss and duplication settings parsed from colon-separated
 * text. Active is true if any of them is nonzero, and ToString writes all four back in invariant
 * format.
 */
using System;
using System.Globalization;

namespace Net.Wire
{
    public struct NetConditions
    {
        public int RttMs;
        public int JitterMs;
        public float LossPct;
        public float DupPct;

        public bool Active
        {
            get { return RttMs > 0 || JitterMs > 0 || LossPct > 0f || DupPct > 0f; }
        }

        /// "44", "44:7", "44:7:12.5", "44:7:12.5:1". Missing fields are zero.
        public static bool TryParse(string s, out NetConditions c)
        {
            // On false, c may still hold the fields parsed before the failing one.
            c = default(NetConditions);
            // Only the whole string is trimmed. Fields take digits only, with no signs or inner
            // spaces, so an empty field as in "44::3" fails. RTT is limited to 10000 and jitter to
            // 5000.
            if (string.IsNullOrWhiteSpace(s)) return false;
            var p = s.Trim().Split(':');
            if (p.Length > 4) return false;

            if (!int.TryParse(p[0], NumberStyles.None,
                CultureInfo.InvariantCulture, out c.RttMs) || c.RttMs > 10000) return false;
            if (p.Length > 1
                && (!int.TryParse(p[1], NumberStyles.None,
                        CultureInfo.InvariantCulture, out c.JitterMs) || c.JitterMs > 5000)) return false;
            if (p.Length > 2 && !Percent(p[2], out c.LossPct)) return false;
            if (p.Length > 3 && !Percent(p[3], out c.DupPct)) return false;
            return true;
        }

        static bool Percent(string s, out float pct)
        {
            // Percentages may have a decimal point, use invariant format, and must lie between 0
            // and 100.
            return float.TryParse(s, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out pct) && pct >= 0 && pct <= 100;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}", RttMs, JitterMs, LossPct, DupPct);
        }
    }
}

using System;
using System.Globalization;

namespace Modes
{
    /// <summary>
    /// A server somebody has named to use rather than browsing for one, with the
    /// title to show for it and the id of the mode it was named for.</summary>
    public sealed class FixedServer
    {
        public string Address;
        /// <summary>
        /// Zero means no port is added to Where.
        /// </summary>
        public ushort Port;

        /// <summary>The name to show for it. Empty, the address is what stands there.</summary>
        public string Title;

        /// <summary>The id of the mode it was named for, absent when none was named.</summary>
        public string Mode;

        /// <summary>The name to put in front of anybody.</summary>
        public string Shown => string.IsNullOrEmpty(Title) ? Where : Title;

        /// <summary>Address and port as one line. A v6 address is bracketed before its port is added.</summary>
        public string Where
        {
            get
            {
                string address = (Address ?? "").Trim();
                // A port already in the line wins over Port: "host:7777" with Port 8000 stays
                // "host:7777".
                if (Port == 0 || NamesPort(address))
                {
                    return address;
                }
                // A line with two or more colons and no bracket is bracketed: "::1" with Port 7777
                // gives "[::1]:7777", "host" gives "host:7777".
                return (address.IndexOf(':') >= 0 && !address.StartsWith("[", StringComparison.Ordinal) ? "[" + address + "]" : address)
                     + ":" + Port.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Whether a line already carries a port of its own: a bracketed
        /// address followed by <c>]:</c>, or an address with exactly one colon.</summary>
        public static bool NamesPort(string address)
        {
            string line = (address ?? "").Trim();
            if (line.StartsWith("[", StringComparison.Ordinal))
            {
                // "[::1]:7777" carries a port; "[::1]" alone does not.
                return line.IndexOf("]:", StringComparison.Ordinal) > 0;
            }
            int colon = line.IndexOf(':');
            // One colon reads as host and port. Two or more read as a bare v6 address.
            return colon >= 0 && colon == line.LastIndexOf(':');
        }

        /// <summary>
        /// The address is shown in parentheses only when a title differs from it.
        /// </summary>
        public override string ToString()
            => Shown + (Shown != Where ? " (" + Where + ")" : "");
    }
}

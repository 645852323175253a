using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Modding.Graphs
{
    /// <summary>One pin of a node's description: its name, what it carries and its direction.</summary>
    public sealed class PinDef
    {
        /// <summary>What the graph calls the pin, and the name a connection and a literal are kept under.</summary>
        public string Name;

        /// <summary>What the pin is called where people read it, when that differs.</summary>
        public string Title;

        /// <summary>The name of the native type the pin carries, for nodes made from types.</summary>
        public string Type;

        /// <summary>What the pin is for, shown when a node is selected.</summary>
        public string Tip;

        public PinKind Kind;

        public bool Out;

        /// <summary>What a literal takes here when none is given.</summary>
        public JToken Default;

        /// <summary>For pins that choose from named things.</summary>
        public string[] Choices;

        public string Group;

        /// <summary>A copy of the pin.</summary>
        internal PinDef Copy() => (PinDef)MemberwiseClone();

        public bool IsExec => Kind == PinKind.Exec;

        /// <summary>
        /// What the pin is called where people read it: its own title when it has one,
        /// its name made presentable otherwise.
        /// </summary>
        public string Shown => string.IsNullOrEmpty(Title) ? ModRead.Spaced(Name ?? "") : Title;
    }

    /// <summary>A palette node's description: its title, the sort of work it does, and its pins.</summary>
    public sealed class NodeDef
    {
        /// <summary>The node's id.</summary>
        public string Id;

        public string Title;

        /// <summary>The group the palette files the node under.</summary>
        public string Category;

        public string Tip;

        public NodeRole Role;

        public NodeSide Side;

        /// <summary>Named so a node can be found by search.</summary>
        public string[] Keywords = System.Array.Empty<string>();

        public bool Simple;

        /// <summary>Whether the palette lists the node.</summary>
        public bool InBook;

        public int Order;

        public PinDef[] Pins = System.Array.Empty<PinDef>();

        public string Example;

        public bool Advanced;

        public string Family;

        public string Variant;

        /// <summary>
        /// How a growable family of pins is named: empty for single letters from <c>a</c>,
        /// otherwise a prefix followed by a number from one. Null for a node that does not
        /// grow.
        /// </summary>
        public string Grows;

        public string Compact;

        public WildRule Wild;

        /// <summary>The most pins a growable family can have.</summary>
        public const int MostGrown = 16;

        /// <summary>Grown copies of this node, by the count they were grown to.</summary>
        private Dictionary<int, NodeDef> _grown;

        /// <summary>The node this one was copied from, if it was.</summary>
        private NodeDef _base;

        /// <summary>The node this one grows from; this node, for one that was not copied.</summary>
        public NodeDef Base => _base ?? this;

        /// <summary>Which of the growable family a named pin is; -1 for a name outside the family.</summary>
        public int GrowIndex(string name)
        {
            if (Grows == null || string.IsNullOrEmpty(name)) return -1;
            if (Grows.Length == 0)
            {
                // Letter names run from 'a' to 'p', the sixteen MostGrown allows. Capitals and
                // later letters are outside the family.
                if (name.Length != 1 || name[0] < 'a' || name[0] >= (char)('a' + MostGrown))
                    return -1;
                return name[0] - 'a';
            }
            // The bare prefix is not a member; there must be digits after it.
            if (name.Length <= Grows.Length || !name.StartsWith(Grows, System.StringComparison.Ordinal))
                return -1;
            // NumberStyles.None refuses signs and spaces but not leading zeros. With the prefix
            // "in", "in1" and "in01" both give 0, while "in0" and "in17" give -1.
            return int.TryParse(name.Substring(Grows.Length), System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture, out int n)
                   && n >= 1 && n <= MostGrown
                ? n - 1
                : -1;
        }

        /// <summary>The name of the family's pin at an index, by the same rule that reads them back.</summary>
        public string GrowName(int i)
        {
            // Expects i from 0 to below MostGrown; a letter past 'p' would not read back through
            // GrowIndex.
            if (Grows == null) return null;
            if (Grows.Length != 0)
                return Grows + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Index 2 gives "c" for letters, and "in3" for the prefix "in".
            return ((char)('a' + i)).ToString();
        }

        /// <summary>How many family pins the base node declares.</summary>
        public int LeastGrown => Count(Base);

        /// <summary>How many family pins this node has.</summary>
        public int GrownCount => Count(this);

        private static int Count(NodeDef d)
        {
            int n = 0;
            foreach (PinDef p in d.Pins) if (d.GrowIndex(p.Name) >= 0) n++;
            return n;
        }

        /// <summary>
        /// The node with the number of family pins asked for, kept between the declared
        /// count and <see cref="MostGrown"/>; extra pins copy the last family pin, and each
        /// grown node is built on demand and kept.
        /// </summary>
        public NodeDef Grown(int count)
        {
            NodeDef b = Base;
            if (b.Grows == null) return b;
            int few = b.LeastGrown;
            // With two declared family pins, 40 is kept to 16 and 0 is raised to 2.
            count = System.Math.Max(few, System.Math.Min(MostGrown, count));
            // Grown copies are kept on the base only, so growing any copy uses the one cache.
            if (count == few) return b;
            if ((b._grown ?? (b._grown = new Dictionary<int, NodeDef>())).TryGetValue(count, out NodeDef got))
                return got;

            var pins = new List<PinDef>(b.Pins);
            int last = -1;
            for (int i = 0; i < pins.Count; i++) if (b.GrowIndex(pins[i].Name) >= 0) last = i;
            // A node that grows but declares no family pin is returned unchanged.
            if (last < 0) return b;
            PinDef page = pins[last];
            // Grown pins are numbered only when the last declared one's title is a plain number.
            // Otherwise their title is null and Shown falls back to the name.
            bool named = !string.IsNullOrEmpty(page.Title)
                         && int.TryParse(page.Title, System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out int ordinal);
            for (int i = few; i < count; i++)
            {
                PinDef p = page.Copy();
                p.Name = b.GrowName(i);
                p.Title = named ? (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
                // New pins go right after the last family pin, in order, so later pins keep their
                // place: [a, b, out] grown to 4 is [a, b, c, d, out].
                pins.Insert(last + 1 + (i - few), p);
            }
            NodeDef g = b.Copy();
            g.Pins = pins.ToArray();
            b._grown[count] = g;
            return g;
        }

        /// <summary>A copy of this node, tuned independently.</summary>
        public NodeDef Copy()
        {
            NodeDef d = (NodeDef)MemberwiseClone();
            // Only the array is new. Its PinDef objects are shared with the original, so put a
            // copied pin in place rather than editing one.
            d.Pins = (PinDef[])Pins.Clone();
            d._grown = null;
            // Copies point at the root node, never at an intermediate copy, so a copy of a copy
            // grows from the root.
            d._base = Base;
            return d;
        }

        /// <summary>
        /// Returns the first pin with exactly this name and direction, or null when there is none.
        /// </summary>
        public PinDef Pin(string name, bool output = false)
        {
            foreach (PinDef p in Pins)
                if (p.Out == output && p.Name == name) return p;
            return null;
        }

        public IEnumerable<PinDef> Inputs { get { foreach (PinDef p in Pins) if (!p.Out) yield return p; } }

        public IEnumerable<PinDef> Outputs { get { foreach (PinDef p in Pins) if (p.Out) yield return p; } }
    }
}

using System.Text;
using Modding.Graphs;
using UnityEngine;

namespace Modding.Bench.Flow
{
    /// <summary>
    /// <para>Tips on hover - the description box, and the words of the tooltip.</para>
    /// <para>
    /// This decides whether they show at all, and turns a node or a pin into the words
    /// worth reading on one.
    /// </para>
    /// </summary>
    public static class Help
    {
        /// <summary>Shown where a node has no tip yet, rather than showing nothing at all.</summary>
        public const string Nothing = "No description yet.";


        /// <summary>Whether hovering changes anything.</summary>
        public static bool OnHover = true;


        /// <summary>
        /// What the help box should say. Null when it should say nothing - which is when
        /// hovering is switched off, so the box goes quiet as well as the tooltip.
        /// </summary>
        public static string Tip(string words)
        {
            // Switching hover off silences the help box as well as the tooltip.
            return OnHover ? words : null;
        }


        /// <summary>A node's words, or the standing words for one with none.</summary>
        public static string About(NodeDef def)
        {
            // A missing definition gives empty text. The standing words are only for a known node
            // with no tip.
            if (def == null) return "";
            return string.IsNullOrEmpty(def.Tip) ? Nothing : def.Tip;
        }


        /// <summary>
        /// The words for a node, followed by the variants it chooses between and an
        /// example, where it has them.
        /// </summary>
        public static string Line(NodeDef def, NodeFamily family = null)
        {
            if (def == null) return "";

            StringBuilder s = new StringBuilder(About(def));

            // A family of one offers no choice, so no list is written for it.
            if (family != null && family.Variants.Length > 1)
            {
                s.Append("\nOne node, a choice of: ");
                for (int i = 0; i < family.Variants.Length; i++)
                    s.Append(i > 0 ? ", " : "").Append(family.Variants[i].Label);
            }
            if (!string.IsNullOrEmpty(def.Example))
                s.Append("\nExample: ").Append(def.Example);

            return s.ToString();
        }


        /// <summary>
        /// What a pin is for: its name and the kind of thing it carries, then its own tip
        /// on a line of its own where it has one.
        /// </summary>
        public static string Pin(PinDef p)
        {
            if (p == null) return "";

            // Execution pins are described by direction; every other pin by the kind GraphFile
            // gives it.
            string kindWords = p.IsExec
                ? (p.Out ? "where the run goes on" : "where the run comes in")
                : GraphFile.Kind(p);

            // The tip gets its own line, and nothing is added after the kind when the pin has
            // none.
            return p.Shown + " · " + kindWords + (string.IsNullOrEmpty(p.Tip) ? "" : "\n" + p.Tip);
        }


        /// <summary>
        /// Every pin of one node, inputs first, in the words a bubble above it uses.
        /// The execution arrows named "in" and "then" are left out.
        /// </summary>
        /// <returns>What it is called, what it is for, what it is about, and which way it points.</returns>
        public static System.Collections.Generic.List<(string name, string kind, string tip, bool output)>
            Pins(PinDef[] pins)
        {
            System.Collections.Generic.List<(string, string, string, bool)> all =
                new System.Collections.Generic.List<(string, string, string, bool)>();

            // Two passes, inputs then outputs, put all inputs first whatever order the pins were
            // declared in. A null array gives an empty list.
            foreach (bool output in new[] { false, true })
            {
                if (pins == null) continue;

                foreach (PinDef p in pins)
                {
                    if (p.Out != output) continue;

                    // Only execution pins with these names are skipped. A data pin called "in"
                    // still appears, as in NodeLayout.Named.
                    if (p.IsExec && (p.Name == "in" || p.Name == "then")) continue;

                    // A missing tip becomes empty text, never null.
                    all.Add((p.Shown, p.IsExec ? "run" : GraphFile.Kind(p), p.Tip ?? "", p.Out));
                }
            }

            return all;
        }
    }
}

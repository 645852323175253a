using System; using System.Collections.Generic; using System.Globalization; using RP.Husbandry; using RP.Util;

namespace RP.Husbandry
{
    /// The drop tables: for each authored creature kind, the drops it leaves
    /// at each stage, with count, chance, sex, age and laying conditions.
    public sealed class DropBook : IDropBook
    {
        public readonly List<DropBook.Table> Tables = new();
        /// <summary>
        /// Lookups ignore case. A creature listed by two tables resolves to the one added last,
        /// while Tables still holds both.
        /// </summary>
        readonly Dictionary<string, DropBook.Table> _byCreature = new(StringComparer.OrdinalIgnoreCase);

        /// When set, Has counts only rows whose id it accepts as an item.
        public Func<string, bool> IsItem;

        public void Add(Table t)
        {
            Tables.Add(t);
            foreach (string c in t.Creatures) _byCreature[c] = t;
        }

        public Table Of(string kind) =>
            kind != null && _byCreature.TryGetValue(kind, out Table t) ? t : null;

        public sealed class Table
        {
            public string Name;
            public readonly List<string> Creatures = new();
            public readonly List<Row> Rows = new();
        }

        public sealed class Row
        {
            public string Id;
            public DropStage When;
            public int Sex;        // 0 any  1 female  2 male
            public int Age;        // 0 any  1 not young  2 young only
            public bool Laying;
            /// <summary>
            /// A row without count or chance fields drops exactly one, every time.
            /// </summary>
            public int Min = 1, Max = 1;
            public double Chance = 1.0;
        }

        // Hand parser for an authored drop table asset: m_Name, the
        // "creatures" list and the "drops" rows with their fields. Unknown
        // fields are skipped; a table with no creatures is no table.
        public static DropBook.Table ParseAsset(string yaml)
        {
            if (string.IsNullOrEmpty(yaml)) return null;
            var table = new DropBook.Table();
            string section = null;     // "creatures" | "drops"
            DropBook.Row row = null;
            foreach (string raw in yaml.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                string t = line.Trim();
                // m_Name is matched at any indent, so it is picked up wherever it appears.
                if (t.StartsWith("m_Name:", StringComparison.Ordinal))
                    table.Name = t.Substring(7).Trim();
                else if (line.StartsWith("  creatures:", StringComparison.Ordinal)) section = "creatures";
                else if (line.StartsWith("  drops:", StringComparison.Ordinal)) section = "drops";
                else if (line.StartsWith("  notes:", StringComparison.Ordinal) ||
                         (line.StartsWith("  ") && !line.StartsWith("  -") && !line.StartsWith("    ") && section != null))
                    section = null;
                else if (section == "creatures" && t.StartsWith("- ", StringComparison.Ordinal))
                    table.Creatures.Add(t.Substring(2).Trim());
                else if (section == "drops")
                {
                    // Each "- item:" opens a new row, and the rest of that line is not read; the
                    // id comes from the row's own id field. Fields before the first item are
                    // dropped.
                    if (t.StartsWith("- item:", StringComparison.Ordinal)) { row = new DropBook.Row(); table.Rows.Add(row); }
                    else if (row != null) Field(row, t);
                }
            }
            // A table with rows but no creatures is still discarded.
            return table.Creatures.Count > 0 ? table : null;
        }

        static void Field(DropBook.Row row, string s)
        {
            // Split at the first colon only, so "count: {x: 1, y: 3}" keeps the inner colons in
            // the value.
            int c = s.IndexOf(':');
            if (c < 0) return;
            string k = s.Substring(0, c).Trim(), v = s.Substring(c + 1).Trim();
            switch (k)
            {
                case "id": row.Id = v; break;
                // An unreadable stage becomes stage 0.
                case "when": row.When = (DropStage)Int(v); break;
                // An unreadable chance becomes 1.0, so the row always drops.
                case "chance": row.Chance = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double ch) ? ch : 1.0; break;
                case "sex": row.Sex = Int(v); break;
                case "age": row.Age = Int(v); break;
                case "laying": row.Laying = Int(v) != 0; break;
                case "count":   // count: {x: 1, y: 1}
                    int ix = v.IndexOf("x:", StringComparison.Ordinal);
                    int iy = v.IndexOf("y:", StringComparison.Ordinal);
                    if (ix >= 0 && iy > ix)
                    {
                        // Example: "{x: 1, y: 3}" reads " 1" between "x:" and the comma, and " 3}"
                        // after "y:", giving Min 1 and Max 3. Without x before y, the defaults
                        // stay.
                        row.Min = Int(v.Substring(ix + 2, v.IndexOf(',', ix) - ix - 2));
                        row.Max = Int(v.Substring(iy + 2).TrimEnd('}', ' '));
                    }
                    break;
            }
        }

        static int Int(string s)
        {
            // Anything unreadable is 0, which for sex and age means "any".
            if (!int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int r)) return 0;
            return r;
        }

        /// Whether any row for this creature at this stage fits its sex and
        /// age (and, when IsItem is set, names a known item) - asked before
        /// rolling.
        public bool Has(string kind, bool female, bool male, bool young,
            DropStage stage)
        {
            Table t = Of(kind);
            if (t == null) return false;
            foreach (Row r in t.Rows)
                if (r.When == stage && Fits(r, female, male, young, false) &&
                    (IsItem == null || IsItem(r.Id))) return true;
            return false;
        }

        /// The rows this creature leaves at a stage, each rolled: the row's
        /// chance first, then a count between its bounds.
        public List<(string, int)> Roll(string kind, bool female, bool male,
            bool young, bool laying, DropStage stage, RpRandom r)
        {
            var dropped = new List<(string, int)>();
            Table t = Of(kind);
            if (t == null) return dropped;
            foreach (Row row in t.Rows)
            {
                // A row that fails its chance skips the count roll entirely.
                if (row.When != stage || !Fits(row, female, male, young, laying) || !r.Chance(row.Chance)) continue;
                int n = r.Range(row.Min, row.Max + 1);
                // A count of 0, from a Min of 0, adds nothing.
                if (n > 0) dropped.Add((row.Id, n));
            }
            return dropped;
        }

        static bool Fits(Row r, bool female, bool male, bool young, bool laying)
        {
            // Female and male are passed separately, so a creature that is neither fails both
            // sexed rows.
            if (r.Sex == 1 && !female) return false;
            if (r.Sex == 2 && !male) return false;
            // Age 1 excludes the young; Age 2 admits only them.
            if (r.Age == 1 && young || r.Age == 2 && !young) return false;
            return !r.Laying || laying;
        }
    }
}

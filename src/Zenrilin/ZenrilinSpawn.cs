using UnityEngine;

namespace Zenrilin
{
    /// <summary>
    /// One spawn the Zenrilin tool asked for: what to make, where, and what it was told to do.
    /// </summary>
    public sealed class ZenrilinSpawn
    {
        /// <summary>
        /// The empty string means a person. A spawn whose Kind was never set, or one read back
        /// without a "kind" key, is a person.
        /// </summary>
        public const string Person = "";
        public const string Beast = "beast";
        public const string Item = "item";
        public const string Thing = "thing";

        // ---------- what each one is ----------

        /// <summary>
        /// Every spawn of one stroke shares this, which is what lets them be taken
        /// away as one.
        /// </summary>
        public uint Serial;

        /// <summary>What is spawned: <see cref="Person"/>, <see cref="Beast"/>, <see cref="Item"/> or <see cref="Thing"/>.</summary>
        public string Kind = Person;

        /// <summary>An item's or a thing's content id.</summary>
        public string Content = "";

        /// <summary>How many are made of one spawn; kept between 1 and 12 when read back.</summary>
        public int Count = 1;

        /// <summary>The <see cref="ZenrilinPalette"/> entry id, where there is one.</summary>
        public string Entry = "";

        public string Name = "";

        /// <summary>Which kit, for a person.</summary>
        public string Kit = "";

        /// <summary>Which side, under its own spelling ("Soldier", "Bandit", "Civilian").</summary>
        public string Side = "";

        public string Faction = "";

        /// <summary>The weapon and armour content ids fitted to the man.</summary>
        public string Arms = "";

        // ---------- what was chosen ----------

        /// <summary>A <see cref="ZenrilinPalette.Tier"/> index; see that table.</summary>
        public byte Tier;

        public int Look;

        /// <summary>Where the spawn is put.</summary>
        public Vector2 At;

        public float Facing;

        /// <summary>What the spawn was told to do as it arrived.</summary>
        public ZenrilinOrder Order;

        /// <summary>Where the order points.</summary>
        public Vector2 OrderAt;

        /// <summary>The unit the order is about, if any.</summary>
        public string OrderOf = Person;

        // ---------- copying ----------

        public ZenrilinSpawn Copy()
        {
            // The copy is shallow, but every field is a string, a number, a Vector2 or the order.
            // Changing the copy leaves the original as it was.
            return (ZenrilinSpawn) MemberwiseClone();
        }
    }

    /// <summary>
    /// <see cref="ZenrilinSpawn"/>'s JSON mapping: writes the spawns under short keys and
    /// reads them back, dropping those that are not whole. Floats are rounded to two
    /// places.
    /// </summary>
    public static class ZenrilinBook
    {
        public const string Key = "zenrilin";
        public const int Version = 1;

        /// <summary>
        /// A null list or a null entry is skipped. nextSerial is stored so that serials keep rising
        /// after a load.
        /// </summary>
        public static Newtonsoft.Json.Linq.JToken Write(System.Collections.Generic.IReadOnlyList<ZenrilinSpawn> men, uint nextSerial)
        {
            var entries = new Newtonsoft.Json.Linq.JArray();
            if (men != null)
                foreach (var m in men)
                {
                    if (m == null) continue;
                    var o = new Newtonsoft.Json.Linq.JObject
                    {
                        ["s"] = m.Serial,
                        ["e"] = m.Entry ?? "",
                        ["n"] = m.Name ?? "",
                        ["k"] = m.Kit ?? "",
                        ["side"] = m.Side ?? "",
                        ["f"] = m.Faction ?? "",
                        ["a"] = m.Arms ?? "",
                        ["t"] = m.Tier,
                        ["l"] = m.Look,
                        ["x"] = Round(m.At.x),
                        ["y"] = Round(m.At.y),
                        ["face"] = Round(m.Facing),
                    };
                    // A person (empty kind) leaves out kind, c and cnt. Read brings it back as a
                    // person with empty content and a count of 1.
                    if (!string.IsNullOrEmpty(m.Kind))
                    {
                        o["kind"] = m.Kind;
                        o["c"] = m.Content ?? "";
                        o["cnt"] = m.Count;
                    }
                    // The order keys are written only for a non-default order. A missing "o" reads
                    // back as the default.
                    if (m.Order != default(ZenrilinOrder))
                    {
                        o["o"] = (int) m.Order;
                        o["ox"] = Round(m.OrderAt.x);
                        o["oy"] = Round(m.OrderAt.y);
                        if (!string.IsNullOrEmpty(m.OrderOf)) o["of"] = m.OrderOf;
                    }
                    entries.Add(o);
                }

            return new Newtonsoft.Json.Linq.JObject
            {
                ["v"] = Version,
                ["next"] = nextSerial,
                ["men"] = entries,
            };
        }

        public static System.Collections.Generic.List<ZenrilinSpawn> Read(Newtonsoft.Json.Linq.JToken data, out uint nextSerial)
        {
            var men = new System.Collections.Generic.List<ZenrilinSpawn>();
            // 1 is the floor because Read drops any entry with serial 0, so 0 must never be handed
            // out.
            nextSerial = 1u;
            var obj = data as Newtonsoft.Json.Linq.JObject;
            if (obj == null) return men;

            nextSerial = System.Math.Max(1u,
                (uint?) obj.Value<long?>("next") ?? 1u);

            var entries = obj["men"] as Newtonsoft.Json.Linq.JArray;
            if (entries == null) return men;

            foreach (var t in entries)
            {
                var e = t as Newtonsoft.Json.Linq.JObject;
                if (e == null) continue;

                // Missing keys fall back to empty strings, tier 0, position (0, 0), facing 270 and
                // count 1. Tier, order and count are clamped, so a hand-edited file cannot index
                // past Tiers or ask for more than 12.
                var m = new ZenrilinSpawn
                {
                    Serial = (uint) (e.Value<long?>("s") ?? 0),
                    Entry = e.Value<string>("e") ?? "",
                    Name = e.Value<string>("n") ?? "",
                    Kit = e.Value<string>("k") ?? "",
                    Side = e.Value<string>("side") ?? "",
                    Faction = e.Value<string>("f") ?? "",
                    Arms = e.Value<string>("a") ?? "",
                    Tier = (byte) System.Math.Max(0, System.Math.Min(ZenrilinPalette.Tiers.Length - 1, e.Value<int?>("t") ?? 0)),
                    Look = e.Value<int?>("l") ?? 0,
                    At = new UnityEngine.Vector2(e.Value<float?>("x") ?? 0f, e.Value<float?>("y") ?? 0f),
                    Facing = e.Value<float?>("face") ?? 270f,
                    Order = (ZenrilinOrder) (byte) System.Math.Max(0, System.Math.Min(6, e.Value<int?>("o") ?? 0)),
                    OrderAt = new UnityEngine.Vector2(e.Value<float?>("ox") ?? 0f, e.Value<float?>("oy") ?? 0f),
                    OrderOf = e.Value<string>("of") ?? "",
                    Kind = e.Value<string>("kind") ?? "",
                    Content = e.Value<string>("c") ?? "",
                    Count = System.Math.Max(1, System.Math.Min(12, e.Value<int?>("cnt") ?? 1)),
                };
                // An entry is dropped if its serial is 0, its position is not finite, or it lacks
                // what its kind needs.
                if (m.Serial != 0 && ZenrilinCheck.Finite(m.At) && Whole(m))
                {
                    // Raising nextSerial past each kept serial means a saved "next" that is too
                    // low still cannot hand out a serial again. For example, next 5 with a kept
                    // serial 9 gives 10.
                    if (m.Serial >= nextSerial) nextSerial = m.Serial + 1;
                    men.Add(m);
                }
            }

            return men;
        }

        /// <summary>
        /// A kind other than the four constants is never whole.
        /// </summary>
        private static bool Whole(ZenrilinSpawn m)
        {
            switch (m.Kind)
            {
                case ZenrilinSpawn.Person: return !string.IsNullOrEmpty(m.Kit);
                case ZenrilinSpawn.Beast: return !string.IsNullOrEmpty(m.Entry);
                case ZenrilinSpawn.Item:
                case ZenrilinSpawn.Thing: return !string.IsNullOrEmpty(m.Content);
            }

            return false;
        }

        private static float Round(float v)
        {
            // Rounding keeps the file short, and a position comes back within 0.005 of where it
            // was.
            return (float) System.Math.Round(v, 2, System.MidpointRounding.AwayFromZero);
        }
    }
}

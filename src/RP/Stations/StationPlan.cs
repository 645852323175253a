using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Crafting;
using RP.Economy;
using RP.Util;

namespace RP.Stations
{
    /// <summary>one prop of a station's look, offset from the station's anchor</summary>
    public sealed class LookPart
    {
        public string Prop;
        public double Dx, Dy;
        public bool Flip;
    }

    /// <summary>
    /// One placed (or to-be-placed) station out of a world's stations.json: the shell reads the plan
    /// and instantiates a placement per entry.
    /// </summary>
    public sealed class PlannedStation
    {
        public string Id;
        /// <summary>the StationType name</summary>
        public string Type;
        public double X, Y;
        /// <summary>"right" (default) / "left"</summary>
        public string Facing;
        /// <summary>the owner actor id ("village" for public)</summary>
        public string Owner = "village";
        /// <summary>the trader serving at this station</summary>
        public string Trader;
        /// <summary>an existing prefab to reuse instead of the Type's placement</summary>
        public string Reuse;
        /// <summary>the station's own look parts</summary>
        public List<LookPart> Look;
        public string Note;

        /// <summary>the station's own actor key (StationKeys.Of of the id)</summary>
        public ulong Key => StationKeys.Of(Id);

        /// <summary>Facing "left", in any case</summary>
        public bool Flip => string.Equals(Facing, "left", StringComparison.OrdinalIgnoreCase);

        /// <summary>the owner as a host actor; "village" - and anything unparseable - no owner = open to anyone</summary>
        public ulong OwnerActor => ulong.TryParse(Owner, out ulong a) ? a : 0;

        public override string ToString() => $"{Id} ({Type}) at {X:0.##}, {Y:0.##}";
    }

    public sealed class StationPlan
    {
        public int Version = 1;
        public string Village = "";

        /// <summary>the village's footprint - every station's anchor must lie inside it; unbounded until the plan says otherwise</summary>
        public double MinX = double.MinValue, MinY = double.MinValue, MaxX = double.MaxValue, MaxY = double.MaxValue;

        public double ReuseRadius = 2.0;

        /// <summary>shared looks by station type</summary>
        public readonly Dictionary<string, List<LookPart>> Looks = new Dictionary<string, List<LookPart>>(StringComparer.Ordinal);
        public readonly List<PlannedStation> Stations = new List<PlannedStation>();

        public static StationPlan Parse(string json) => Parse(JObject.Parse(json));
        public static StationPlan Parse(JObject o)
        {
            var p = new StationPlan { Version = Js.Int(o, "version", 1), Village = Js.Str(o, "village", ""), ReuseRadius = Js.Dbl(o, "reuseRadius", 2) };
            // Bounds apply only with at least four entries, in the order minX, minY, maxX, maxY.
            // With fewer, the plan stays unbounded.
            if(o["bounds"] is JArray bb && bb.Count >= 4) { p.MinX = (double)bb[0]; p.MinY = (double)bb[1]; p.MaxX = (double)bb[2]; p.MaxY = (double)bb[3]; }
            foreach(KeyValuePair<string, JToken> kv in Js.Obj(o, "looks")) p.Looks[kv.Key] = Parts(kv.Value);
            foreach(JToken s in Js.Arr(o, "stations"))
            {
                // A missing owner means "village" and a missing position means 0, 0.
                var st = new PlannedStation { Id = Js.Str(s, "id", null), Type = Js.Str(s, "type", null), X = Js.Dbl(s, "x", 0), Y = Js.Dbl(s, "y", 0), Facing = Js.Str(s, "facing", null), Owner = Js.Str(s, "owner", "village"), Trader = Js.Str(s, "trader", null), Reuse = Js.Str(s, "reuse", null), Note = Js.Str(s, "note", null) };
                // Look stays null when absent, so LookOf falls back to the type's look. An
                // explicit empty array overrides the type's look with nothing.
                if(s["look"] != null) st.Look = Parts(s["look"]);
                p.Stations.Add(st);
            }
            return p;
        }

        /// <summary>the look parts of a station: its own, else its type's</summary>
        public List<LookPart> LookOf(PlannedStation s) =>
            s.Look ?? (s.Type != null && Looks.TryGetValue(s.Type, out List<LookPart> l) ? l : new List<LookPart>());

        private static List<LookPart> Parts(JToken t)
        {
            var r = new List<LookPart>();
            // Entries that are not arrays, or have fewer than three items, are skipped. The fourth
            // item, when present, is the flip.
            if(t is JArray parts) foreach(JToken p in parts)
                if(p is JArray a && a.Count >= 3) r.Add(new LookPart { Prop = (string)a[0], Dx = (double)a[1], Dy = (double)a[2], Flip = a.Count > 3 && (bool)a[3] });
            return r;
        }

        public PlannedStation Find(string id)
        {
            // Returns the first match. Duplicate ids are left to Validate.
            foreach(PlannedStation s in Stations) if(s.Id == id) return s;
            return null;
        }

        /// <summary>the station with this actor key</summary>
        public PlannedStation FindKey(ulong key)
        {
            // The key is hashed again for every station on every call.
            foreach(PlannedStation s in Stations) if(s.Key == key) return s;
            return null;
        }

        /// <summary>what the plan must get right: unique ids and keys, known types and traders, inside the bounds, no overlaps, a counter per trader, every MUST recipe reachable. Empty = clean</summary>
        public List<string> Validate(StationDefs defs, TraderDefs traders, RecipeBook book)
        {
            var bad = new List<string>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var keys = new HashSet<ulong>();
            foreach(PlannedStation s in Stations)
            {
                // Each repeat of an id is reported, and every empty id on its own.
                if(string.IsNullOrEmpty(s.Id) || !ids.Add(s.Id)) bad.Add("station id '" + s.Id + "' is empty or used twice");
                // two ids, one actor key: both would claim the same seat
                if(!keys.Add(s.Key)) bad.Add(s.Id + ": its key collides with another station's");
                // Without defs, every station is reported as an unknown type.
                if(defs?.Type(s.Type) == null) bad.Add(s.Id + ": unknown station type '" + s.Type + "'");
                // The bounds are inclusive, so an anchor exactly on an edge passes.
                if(s.X < MinX || s.X > MaxX || s.Y < MinY || s.Y > MaxY) bad.Add($"{s.Id}: at {s.X}, {s.Y} - outside the plan's bounds");
                if((s.Type == "MarketStall" || s.Type == "ChamberOffice") && string.IsNullOrEmpty(s.Trader)) bad.Add(s.Id + ": a " + s.Type + " without a trader");
                // Without traders, every named trader is reported unknown.
                if(!string.IsNullOrEmpty(s.Trader) && !(traders?.Get(s.Trader) != null)) bad.Add(s.Id + ": unknown trader '" + s.Trader + "'");
                foreach(LookPart part in LookOf(s)) if(string.IsNullOrEmpty(part.Prop)) bad.Add(s.Id + ": a look part without a prop");
            }
            // footprints must not overlap
            for(int i = 0; i < Stations.Count; i++) for(int j = i + 1; j < Stations.Count; j++)
            {
                PlannedStation a = Stations[i], b = Stations[j];
                StationType ta = defs?.Type(a.Type), tb = defs?.Type(b.Type);
                if(ta != null && tb != null)
                {
                    // Each side of a footprint is at least 0.5. Widths 2 and 1 overlap when the
                    // anchors are less than 1.5 apart in x, and the heights are checked the same
                    // way in y. Edges that only touch do not count. Unknown types are skipped
                    // here, since they were already reported.
                    double gap = Math.Max(0.5, ta.Width), gap2 = Math.Max(0.5, tb.Width);
                    double gap3 = Math.Max(0.5, ta.Height), gap4 = Math.Max(0.5, tb.Height);
                    if(Math.Abs(a.X - b.X) < (gap + gap2) / 2 && Math.Abs(a.Y - b.Y) < (gap3 + gap4) / 2) bad.Add(a.Id + " and " + b.Id + " overlap");
                }
            }
            // every trader needs a counter
            if(traders != null) foreach(TraderDef t in traders.All)
            {
                bool placed = false;
                // Only a missing counter is reported. One trader at several counters passes.
                foreach(PlannedStation s in Stations) placed |= s.Trader == t.Id;
                if(!placed) bad.Add("trader " + t.Id + " has no counter in the plan");
            }
            // every MUST recipe needs a station, and its nearby station within range
            if(book != null) foreach(Recipe r in book.All)
                if(r.Enabled && r.Tier == Tier.Must)
                {
                    bool reachable = false;
                    foreach(PlannedStation s in Stations) reachable |= r.Stations.Contains(s.Type);
                    if(!reachable) bad.Add("MUST recipe " + r.Id + " has no station in the plan (" + string.Join("|", r.Stations) + ")");
                    // Every station of a matching type is checked on its own, so each one without
                    // a neighbour gets its own line.
                    if(r.NearbyStation != null) foreach(PlannedStation s in Stations) if(r.Stations.Contains(s.Type) && !Near(s, r.NearbyStation, r.NearbyRange))
                        bad.Add($"{s.Id}: {r.Id} needs a {r.NearbyStation} within {r.NearbyRange} u");
                }
            return bad;
        }

        /// <summary>whether another station of this type stands within range</summary>
        public bool Near(PlannedStation s, string type, double range)
        {
            foreach(PlannedStation o in Stations)
                if(!ReferenceEquals(o, s) && o.Type == type && (o.X - s.X) * (o.X - s.X) + (o.Y - s.Y) * (o.Y - s.Y) <= range * range) return true;
            return false;
        }
    }
}

/*
 * Saves and loads the sim as JSON. Snapshot writes pens, then animals, in id order, leaving out
 * fields that are at their defaults, along with the clock and the id counters. Restore clears
 * every collection, the job table, the work clock and the event buffer. It then rebuilds pens and
 * animals through PutPen and Put and sets the id counters past every loaded id. 64-bit ids travel
 * as decimal strings through U and UOf. Count tables are written and read through Counts and
 * ReadCounts, which skip zero entries.
 */
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using RP.Util;

namespace RP.Husbandry
{
    public sealed partial class HusbandrySim
    {
        /// <summary>
        /// A carer's bar in progress, held in _jobs under the actor. Ticket must match at Finish.
        /// Seconds and StartedAt are on the work clock and decide whether the job has gone stale.
        /// AtFrame picks the butchering duration.
        /// </summary>
        private sealed class Job
        {
            public uint Ticket;
            public ulong Actor;
            public CareTarget Target;
            public CareAction Action;
            public string Item;
            public double Seconds, StartedAt;
            public bool AtFrame;
        }

        // ---- Persistence ---------------------------------------------------

        /// the whole of the herds and pens as JSON. Jobs in progress and the event buffer are
        /// not kept.
        public JObject Snapshot()
        {
            var pens = new JArray();
            foreach (PenRecord p in _penList)
            {
                var o = new JObject { ["id"] = p.Id, ["key"] = p.Key };
                // Owner and keeper ids are written as invariant decimal strings and read back with
                // UOf.
                if (p.Owner != 0) o["owner"] = U(p.Owner);
                if (p.Keepers.Count > 0) { var ks = new JArray(); foreach (ulong k in p.Keepers) ks.Add(U(k)); o["keepers"] = ks; }
                if (p.Shelter) o["shelter"] = true;
                if (p.Pasture) o["pasture"] = true;
                // Position and size go into one four-number array; Restore needs all four to read
                // it.
                o["at"] = new JArray { p.X, p.Y, p.W, p.H };
                if (p.Feed.Count > 0) o["feed"] = Counts(p.Feed);
                if (p.Open.Count > 0) o["openPts"] = Counts(p.Open);
                if (p.Water > 0) o["water"] = p.Water;
                if (p.Bedding > 0) o["bedding"] = p.Bedding;
                if (p.BeddingLeft > 0) o["beddingLeft"] = p.BeddingLeft;
                if (p.Nest.Count > 0) o["nest"] = Counts(p.Nest);
                // Muck is rounded to four decimals, as are the animal meters below.
                if (p.Muck > 0) o["muck"] = System.Math.Round(p.Muck, 4);
                if (p.Store.Count > 0) o["store"] = Counts(p.Store);
                pens.Add(o);
            }

            var animals = new JArray();
            foreach (AnimalRecord a in _list)
            {
                var o = new JObject
                {
                    ["id"] = a.Id, ["kind"] = a.Kind, ["pen"] = a.Pen, ["f"] = a.Female, ["seed"] = U(a.Seed),
                    ["born"] = a.BornAt, ["h"] = System.Math.Round(a.Hunger, 4), ["t"] = System.Math.Round(a.Thirst, 4),
                    ["c"] = System.Math.Round(a.Comfort, 4), ["hp"] = System.Math.Round(a.Health, 4)
                };
                if (a.Owner != 0) o["owner"] = U(a.Owner);
                if (!string.IsNullOrEmpty(a.Look)) o["look"] = a.Look;
                if (a.Mother != 0) o["mother"] = a.Mother;
                // due and sire are written only while carrying; Restore sets Carrying from the
                // presence of "due".
                if (a.Carrying) { o["due"] = a.DueAt; o["sire"] = a.Sire; }
                if (!double.IsNaN(a.LastMilk)) o["milk"] = a.LastMilk;
                if (!double.IsNaN(a.LastFleece)) o["fleece"] = a.LastFleece;
                if (!double.IsNaN(a.LastFeathers)) o["feathers"] = a.LastFeathers;
                // Fed minutes are written only when positive and not NaN.
                if (!double.IsNaN(a.FedMinutes) && a.FedMinutes > 0) o["fed"] = System.Math.Round(a.FedMinutes, 4);
                if (a.ExtraMeat > 0) o["meat"] = a.ExtraMeat;
                // Stage, cause, death time and killer are written only for dead beasts.
                if (!a.Alive)
                {
                    o["stage"] = (int)a.Stage; o["cause"] = (int)a.Cause; o["died"] = a.DiedAt;
                    if (a.KilledBy != 0) o["by"] = U(a.KilledBy);
                }
                animals.Add(o);
            }

            return new JObject
            {
                ["v"] = 1,
                ["now"] = double.IsNaN(_now) ? (JToken)JValue.CreateNull() : _now,
                ["nextAnimal"] = _nextAnimal, ["nextPen"] = _nextPen,
                ["pens"] = pens, ["animals"] = animals
            };
        }

        public void Restore(JObject o)
        {
            // Every view of the records, the job table, the work clock and the event buffer go
            // back to empty before loading.
            _animals.Clear();
            _pens.Clear();
            // the lookups and walk orders are cleared too, or stale records would survive the
            // restore
            _animalById.Clear();
            _penById.Clear();
            _list.Clear();
            _penList.Clear();
            _jobs.Clear();
            _workClock = double.NegativeInfinity;
            _events.Clear();
            _nextAnimal = 1;
            _nextPen = 1;
            _now = double.NaN;
            // A null document leaves an empty sim with the clock unstarted.
            if (o == null) return;

            _now = o["now"] == null || o["now"].Type == JTokenType.Null ? double.NaN : (double)o["now"];
            foreach (JToken t in Js.Arr(o, "pens"))
            {
                // A missing id reads as 0.
                var p = new PenRecord
                {
                    Id = (uint)Js.Int(t, "id", 0), Key = Js.Str(t, "key"), Owner = UOf(t["owner"]),
                    Shelter = Js.Bool(t, "shelter"), Pasture = Js.Bool(t, "pasture"),
                    Water = Js.Int(t, "water"), Bedding = Js.Int(t, "bedding"), BeddingLeft = Js.Dbl(t, "beddingLeft"), Muck = Js.Dbl(t, "muck")
                };
                foreach (JToken k in Js.Arr(t, "keepers")) p.Keepers.Add(UOf(k));
                // A missing or short position array leaves the pen at its default position and
                // size.
                if (t["at"] is JArray at && at.Count >= 4) { p.X = (float)at[0]; p.Y = (float)at[1]; p.W = (float)at[2]; p.H = (float)at[3]; }
                ReadCounts(t["feed"], p.Feed);
                ReadCounts(t["openPts"], p.Open);
                ReadCounts(t["nest"], p.Nest);
                ReadCounts(t["store"], p.Store);
                PutPen(p);
            }
            foreach (JToken t in Js.Arr(o, "animals"))
            {
                var a = new AnimalRecord
                {
                    Id = (uint)Js.Int(t, "id", 0), Kind = Js.Str(t, "kind"), Pen = (uint)Js.Int(t, "pen"),
                    Female = Js.Bool(t, "f"), Seed = UOf(t["seed"]), BornAt = Js.Dbl(t, "born"),
                    Hunger = Js.Dbl(t, "h"), Thirst = Js.Dbl(t, "t"), Comfort = Js.Dbl(t, "c"), Health = Js.Dbl(t, "hp", 100.0),
                    Owner = UOf(t["owner"]), Look = Js.Str(t, "look"), Mother = (uint)Js.Int(t, "mother"),
                    LastMilk = Js.Dbl(t, "milk", double.NaN), LastFleece = Js.Dbl(t, "fleece", double.NaN), LastFeathers = Js.Dbl(t, "feathers", double.NaN),
                    FedMinutes = Js.Dbl(t, "fed", 0.0), ExtraMeat = Js.Int(t, "meat"),
                    Stage = (AnimalStage)(byte)Js.Int(t, "stage"), Cause = (DeathCause)(byte)Js.Int(t, "cause"),
                    DiedAt = Js.Dbl(t, "died"), KilledBy = UOf(t["by"])
                };
                // A missing "sire" reads as 0 while Carrying is still set.
                if (t["due"] != null) { a.Carrying = true; a.DueAt = Js.Dbl(t, "due"); a.Sire = (uint)Js.Int(t, "sire"); }
                // drop kinds the config no longer knows rather than failing to load the save
                if (Config.Kind(a.Kind) != null) Put(a);
            }
            // Example: a saved nextAnimal of 5 with a loaded animal of id 9 gives 10, so new ids
            // never collide.
            _nextAnimal = System.Math.Max((uint)Js.Int(o, "nextAnimal", 1), NextAfter(_animals.Keys));
            _nextPen = System.Math.Max((uint)Js.Int(o, "nextPen", 1), NextAfter(_pens.Keys));
        }

        static uint NextAfter(IEnumerable<uint> ids)
        {
            // An empty set gives 1.
            uint n = 0;
            foreach (uint i in ids) n = System.Math.Max(n, i);
            return n + 1;
        }

        // ---- helpers -------------------------------------------------------

        static string U(ulong v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Null or unparseable tokens give 0; NumberStyles.None rejects signs, spaces and decimals.
        /// </summary>
        static ulong UOf(JToken t) => t == null || t.Type == JTokenType.Null ? 0UL : (ulong.TryParse(t.ToString(), System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out ulong v) ? v : 0UL);

        static JObject Counts(SortedDictionary<string, int> d)
        {
            var o = new JObject();
            // Zero and negative counts are left out of the saved object.
            foreach (System.Collections.Generic.KeyValuePair<string, int> kv in d) if (kv.Value > 0) o[kv.Key] = kv.Value;
            return o;
        }

        static void ReadCounts(JToken t, System.Collections.Generic.SortedDictionary<string, int> into)
        {
            if (!(t is JObject o)) return;
            // Anything that is not an object is ignored, and non-positive counts are skipped.
            foreach (JProperty p in o.Properties()) if ((int)p.Value > 0) into[p.Name] = (int)p.Value;
        }
    }
}

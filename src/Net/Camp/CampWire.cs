/*
 * Serializes a campfire's state, including its three optional cooking slots, into a bit stream and
 * rebuilds it on the other side. WriteFire and ReadFire must mirror each other field for field.
 * Each of them handles the cooking slots in the same spit, pot, rack order. Times are sent as
 * durations measured against the caller's clock, and the receiving side re-anchors them to its own
 * now.
 */
using RP.Camp;
using Net.Wire;
using UnityEngine;

namespace Net.Camp
{
    public static class CampWire
    {
        public enum Op : byte { Begin = 0, Finish = 1, Cancel = 2 }

        /// <summary>
        /// Cap on ingredient entries per cooking slot. The writer truncates to it and the reader
        /// throws past it, so both sides agree.
        /// </summary>
        public const int MostIn = 8;

        public static void WriteFire(BitWriter w, CampfireState f, double now)
        {
                w.VarU(f.Id);
                w.U8((byte)f.Kind);
                w.F32(f.X);
                w.F32(f.Y);
                w.Bool(f.Ring);
                w.Bool(f.Lit);
                w.Bool(f.Sheltered);
                // Fuel is sent as the amount left at now, not the stored value, and the reader
                // resets its reference time to its own now.
                w.F32((float)f.FuelAt(now));
                // Wetness in 0..1 is quantized to a byte: 0.5 becomes 128 and reads back as about
                // 0.502. Values outside the range are clamped.
                w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(f.Wet * 255f), 0, 255));
                w.Bool(f.OutAt >= 0);
                // The seconds since the fire went out are sent only when it is out, and a negative
                // elapsed time is sent as 0.
                if (f.OutAt >= 0) w.F32((float)System.Math.Max(0, now - f.OutAt));
                w.U64(f.Owner);
                WriteCooking(w, f.Spit);
                WriteCooking(w, f.Pot);
                WriteCooking(w, f.Rack);
        }

        static void WriteCooking(BitWriter w, CampCooking c)
        {
            // A presence flag comes first, so a null slot costs one bit and no other fields.
            w.Bool(c != null);
            if (c == null) return;
            w.Str8(c.Item ?? "", 255);
            w.VarU((uint)System.Math.Max(0, c.Count));
            w.F32(c.Done);
            w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(c.Spent * 255f), 0, 255));
            w.U64(c.Owner);
            w.Str8(c.Tool ?? "", 255);
            int n = System.Math.Min(MostIn, c.In.Count);
            w.VarU((uint)n);
            for (int i = 0; i < n; i++) { w.Str8(c.In[i].Id ?? "", 255); w.VarU((uint)System.Math.Max(0, c.In[i].Count)); }
        }

        public static CampfireState ReadFire(ref BitReader r, double now)
        {
            var f = new CampfireState { Id = r.VarU() };
            byte k = r.U8();
            // Kinds above 2 are not cast, so an unknown byte stops the read with a WireException.
            if (k > 2) throw new WireException($"fire: no kind {k}");
            f.Kind = (CampKind)k;
            f.X = r.F32();
            f.Y = r.F32();
            f.Ring = r.Bool();
            f.Lit = r.Bool();
            f.Sheltered = r.Bool();
            // Received fuel is clamped to 0..600.
            f.Fuel = System.Math.Max(0, System.Math.Min(600.0, r.F32()));
            f.AsOf = now;
            f.LaidAt = now;
            f.Wet = r.U8() / 255f;
            // Rebuilds OutAt from the elapsed seconds against the local clock, or sets -1 when the
            // fire is not out, matching the writer's >= 0 test.
            f.OutAt = r.Bool() ? now - System.Math.Max(0, r.F32()) : -1;
            f.Owner = r.U64();
            f.Spit = ReadCooking(ref r);
            f.Pot = ReadCooking(ref r);
            f.Rack = ReadCooking(ref r);
            return f;
        }

        static CampCooking ReadCooking(ref BitReader r)
        {
            if (!r.Bool()) return null;
            var c = new CampCooking { Item = r.Str8(255) };
            c.Count = (int)System.Math.Min(1000, r.VarU());
            c.Done = Mathf.Clamp(r.F32(), 0f, 10f);
            c.Spent = r.U8() / 255f;
            c.Owner = r.U64();
            string tool = r.Str8(255);
            // An empty tool string, which is what the writer sends for null, maps back to null.
            c.Tool = tool.Length > 0 ? tool : null;
            uint n = r.VarU();
            if (n > MostIn) throw new WireException($"pot: {n} things");
            // Each ingredient id is read before its count, matching the writer, and the count is
            // capped at 100.
            for (int i = 0; i < n; i++) { string id = r.Str8(255); c.In.Add(new Cookery.Into(id, (int)System.Math.Min(100, r.VarU()))); }
            return c;
        }
    }
}

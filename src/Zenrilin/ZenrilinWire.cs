/*
 * Lays each of the game master's messages out field by field on a bit stream, so every Write here
 * and its Read must keep exactly the same fields in the same order, and a change to one side needs
 * the same change on the other. List counts go first as a 16-bit number: writers cut lists at
 * MostIds, MostMarks or MostRecords, and readers check the count they get. List readers clear and
 * refill a list the caller passes in, so one list can be reused from message to message. Request
 * readers either zero bad values or refuse with null, while the roll and area readers throw
 * WireException on a bad count.
 */
using System.Collections.Generic;
using Net.Wire;
using UnityEngine;

namespace Zenrilin
{
    /// <summary>
    /// How the game master's requests and the server's words to him are laid on the wire. Every reader
    /// takes what its writer put down, in the same order; one handed something it cannot take answers null
    /// (or throws a WireException from the reader underneath), so the request is refused as invalid.
    /// </summary>
    public static class ZenrilinWire
    {
        /// <summary> The most ids one request may carry. </summary>
        public const int MostIds = 1024;

        /// <summary> The most marks one roll carries. </summary>
        public const int MostMarks = 1024;

        /// <summary> The most records or areas one word carries. </summary>
        public const int MostRecords = 256;

        /// <summary>
        /// What the game master's keys say to the body he pilots, one read: the move, the aim and whom it
        /// points at, the stance, the attack and off hand, and the one-off presses.
        /// </summary>
        public struct Pilot
        {
            public Vector2 Move;
            public bool Sprint;
            public bool Crouch;
            public bool Block;
            public bool AttackPressed;
            public bool AttackHeld;
            public bool AttackReleased;
            public bool OffPressed;
            public bool OffHeld;
            public bool Secondary;
            public byte WeaponKey;
            public byte Cycle;
            public bool DropWeapon;
            public bool DropItem;
            public bool UseItem;
            public sbyte ItemStep;
            public sbyte RideStep;
            public bool GetOff;
            public bool Leap;
            public Vector2 Aim;
            public uint AimTarget;
            public uint FaceLock;
            public int Stance;
        }

        // --- ids, moves and orders ----------------------------------------------------

        public static void WriteIds(BitWriter w, IReadOnlyList<uint> ids)
        {
            // A null list goes out as an empty one, and ids past MostIds are dropped. The cap also
            // keeps the count inside the ushort cast, so 1024 is the most ids the reader ever
            // sees.
            int count = ids == null ? 0 : Mathf.Min(ids.Count, MostIds);
            w.U16((ushort)count);
            for (int i = 0; i < count; i++) w.U32(ids[i]);
        }

        /// <summary>
        /// Returns the caller's list, filled, or null. The list is cleared before the count is
        /// read, so a refused list comes back empty.
        /// </summary>
        public static List<uint> ReadIds(ref BitReader r, List<uint> into)
        {
            into.Clear();
            int count = r.U16();
            // The count is tested before the loop, so a count above the cap is refused before any
            // id is read. For example, a count of 1025 gives null with no U32 read.
            if (count > MostIds) return null;
            for (int i = 0; i < count; i++) into.Add(r.U32());
            return into;
        }

        public static void WriteMove(BitWriter w, IReadOnlyList<uint> ids, Vector2 by)
        {
            WriteIds(w, ids);
            w.F32(by.x);
            w.F32(by.y);
        }

        /// <summary>
        /// by is set to zero first so that it is assigned on every path. If the step is not finite
        /// the whole move is refused, though into still holds the ids that were read.
        /// </summary>
        public static List<uint> ReadMove(ref BitReader r, List<uint> into, out Vector2 by)
        {
            by = Vector2.zero;
            if (ReadIds(ref r, into) == null) return null;
            by = new Vector2(r.F32(), r.F32());
            return ZenrilinCheck.Finite(by) ? into : null;
        }

        public static void WriteOrder(BitWriter w, ZenrilinOrder order, IReadOnlyList<uint> ids, Vector2 at, uint target, Vector2 facing)
        {
            w.U8((byte)order);
            WriteIds(w, ids);
            w.F32(at.x);
            w.F32(at.y);
            w.U32(target);
            w.F32(facing.x);
            w.F32(facing.y);
        }

        public static List<uint> ReadOrder(ref BitReader r, List<uint> into, out ZenrilinOrder order, out Vector2 at,
            out uint target, out Vector2 facing)
        {
            // The kind is held as a raw byte so that its range can be tested only after every
            // field has been read. That way the reader has passed the whole order whether it is
            // taken or refused.
            byte kind = r.U8();
            // The out value is assigned even when the kind turns out to be out of range and the
            // order is refused.
            order = (ZenrilinOrder)kind;
            at = facing = Vector2.zero;
            target = 0;
            if (ReadIds(ref r, into) == null) return null;
            at = new Vector2(r.F32(), r.F32());
            target = r.U32();
            facing = new Vector2(r.F32(), r.F32());
            // Only the orders the panel gives come from a seat.
            if (kind > (byte)ZenrilinOrder.Routine) return null;
            // Both points must be finite. For example, a facing of (NaN, 0) refuses the order even
            // when the kind and ids are good.
            return ZenrilinCheck.Finite(at) && ZenrilinCheck.Finite(facing) ? into : null;
        }

        // --- spawning --------------------------------------------------------------------

        public static void WriteSpawn(BitWriter w, in ZenrilinSpawnAsk ask)
        {
            // Null strings go out as empty text. Each name is capped at ZenrilinCheck.MostName,
            // the same limit ReadSpawn reads with.
            w.Str8(ask.Entry ?? "", ZenrilinCheck.MostName);
            w.U8(ask.Count);
            w.F32(ask.At.x);
            w.F32(ask.At.y);
            w.F32(ask.Facing);
            w.U8(ask.Tier);
            w.Str8(ask.Kit ?? "", ZenrilinCheck.MostName);
            w.Str8(ask.Side ?? "", ZenrilinCheck.MostName);
            w.Str8(ask.Faction ?? "", ZenrilinCheck.MostName);
            w.Str8(ask.Arms ?? "", ZenrilinCheck.MostName);
            w.U8((byte)ask.Order);
            w.F32(ask.OrderAt.x);
            w.F32(ask.OrderAt.y);
        }

        /// <summary>
        /// Never refuses a spawn and mends fields instead: an order byte above Routine becomes
        /// None, a non-finite OrderAt becomes zero and a non-finite Facing becomes 0. At is kept as
        /// it was read.
        /// </summary>
        public static ZenrilinSpawnAsk ReadSpawn(ref BitReader r)
        {
            ZenrilinSpawnAsk ask = new ZenrilinSpawnAsk
            {
                Entry = r.Str8(ZenrilinCheck.MostName),
                Count = r.U8(),
                At = new Vector2(r.F32(), r.F32()),
                Facing = r.F32(),
                Tier = r.U8(),
                Kit = r.Str8(ZenrilinCheck.MostName),
                Side = r.Str8(ZenrilinCheck.MostName),
                Faction = r.Str8(ZenrilinCheck.MostName),
                Arms = r.Str8(ZenrilinCheck.MostName),
            };
            byte order = r.U8();
            // Example: an order byte one above Routine gives ZenrilinOrder.None, so the units
            // spawn with no order, and the spawn itself is not refused.
            ask.Order = order <= (byte)ZenrilinOrder.Routine ? (ZenrilinOrder)order : ZenrilinOrder.None;
            ask.OrderAt = new Vector2(r.F32(), r.F32());
            if (!ZenrilinCheck.Finite(ask.OrderAt)) ask.OrderAt = Vector2.zero;
            if (float.IsNaN(ask.Facing) || float.IsInfinity(ask.Facing)) ask.Facing = 0f;
            return ask;
        }

        /// <summary> Records as the save writes them, so one reading of them serves both. </summary>
        public static void WriteRecords(BitWriter w, List<ZenrilinSpawn> records)
        {
            // Past MostRecords only the first 256 go out, and GetRange copies that slice.
            // Otherwise the caller's list itself is written.
            List<ZenrilinSpawn> sent = records.Count > MostRecords ? records.GetRange(0, MostRecords) : records;
            // The records travel as compact JSON text, the same form ZenrilinBook.Write makes, in
            // one Str16 with a limit of 65535.
            w.Str16(ZenrilinBook.Write(sent, 1u).ToString(Newtonsoft.Json.Formatting.None), 65535);
        }

        /// <summary>
        /// The list is cleared first. A JSON parse failure gives null with the list empty, and any
        /// other exception from ZenrilinBook.Read passes through to the caller. The second output
        /// of Read is thrown away.
        /// </summary>
        public static List<ZenrilinSpawn> ReadRecords(ref BitReader r, List<ZenrilinSpawn> into)
        {
            into.Clear();
            string text = r.Str16(65535);
            try
            {
                into.AddRange(ZenrilinBook.Read(Newtonsoft.Json.Linq.JToken.Parse(text), out _));
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }
            return into;
        }

        // --- piloting ----------------------------------------------------------------------

        public static void WritePilot(BitWriter w, in Pilot p)
        {
            // Move goes as two F16 values, while Aim goes later as full F32. ReadPilot zeroes a
            // Move that is not finite.
            w.F16(p.Move.x);
            w.F16(p.Move.y);
            // All fourteen flags go first and the small numbers after them. This is not the order
            // of the fields in Pilot, and ReadPilot must keep this wire order.
            w.Bool(p.Sprint);
            w.Bool(p.Crouch);
            w.Bool(p.Block);
            w.Bool(p.AttackPressed);
            w.Bool(p.AttackHeld);
            w.Bool(p.AttackReleased);
            w.Bool(p.OffPressed);
            w.Bool(p.OffHeld);
            w.Bool(p.Secondary);
            w.Bool(p.DropWeapon);
            w.Bool(p.DropItem);
            w.Bool(p.UseItem);
            w.Bool(p.GetOff);
            w.Bool(p.Leap);
            // WeaponKey takes 3 bits and Cycle takes 2, so they read back as at most 7 and 3.
            w.Bits(p.WeaponKey, 3);
            w.Bits(p.Cycle, 2);
            // The signed steps are shifted up by one to fit in two unsigned bits: -1, 0 and 1 go
            // as 0, 1 and 2, and ReadPilot subtracts the 1 again. So only -1 through 2 survive the
            // trip.
            w.Bits((uint)(p.ItemStep + 1), 2);
            w.Bits((uint)(p.RideStep + 1), 2);
            // Stance is clamped to the range that 2 bits can hold. For example, a stance of 5 goes
            // as 3 and -1 goes as 0.
            w.Bits((uint)Mathf.Clamp(p.Stance, 0, 3), 2);
            w.F32(p.Aim.x);
            w.F32(p.Aim.y);
            w.U32(p.AimTarget);
            w.U32(p.FaceLock);
        }

        /// <summary>
        /// Never refuses a read and mends only Move. Aim, AimTarget and FaceLock are passed on
        /// exactly as they were read.
        /// </summary>
        public static Pilot ReadPilot(ref BitReader r)
        {
            Pilot p = new Pilot
            {
                Move = new Vector2(r.F16(), r.F16()),
                Sprint = r.Bool(),
                Crouch = r.Bool(),
                Block = r.Bool(),
                AttackPressed = r.Bool(),
                AttackHeld = r.Bool(),
                AttackReleased = r.Bool(),
                OffPressed = r.Bool(),
                OffHeld = r.Bool(),
                Secondary = r.Bool(),
                DropWeapon = r.Bool(),
                DropItem = r.Bool(),
                UseItem = r.Bool(),
                GetOff = r.Bool(),
                Leap = r.Bool(),
                WeaponKey = (byte)r.Bits(3),
                Cycle = (byte)r.Bits(2),
                ItemStep = (sbyte)((int)r.Bits(2) - 1),
                RideStep = (sbyte)((int)r.Bits(2) - 1),
                Stance = (int)r.Bits(2),
                Aim = new Vector2(r.F32(), r.F32()),
                AimTarget = r.U32(),
                FaceLock = r.U32(),
            };
            if (!ZenrilinCheck.Finite(p.Move)) p.Move = Vector2.zero;
            return p;
        }

        // --- what the server tells the seat -----------------------------------------------

        public static void WriteState(BitWriter w, bool on, uint piloting, string why)
        {
            // The reason text is capped at 120, and a null reason goes out as empty text.
            w.Bool(on);
            w.U32(piloting);
            w.Str8(why ?? "", 120);
        }

        /// <summary>
        /// Does no checks of its own, so any fault comes from the BitReader.
        /// </summary>
        public static void ReadState(ref BitReader r, out bool on, out uint piloting, out string why)
        {
            on = r.Bool();
            piloting = r.U32();
            why = r.Str8(120);
        }

        public static void WriteRoll(BitWriter w, List<ZenrilinMark> marks)
        {
            // Marks past MostMarks are dropped. Is and Side each get 3 bits, so they read back as
            // 0 to 7.
            int count = Mathf.Min(marks.Count, MostMarks);
            w.U16((ushort)count);
            for (int i = 0; i < count; i++)
            {
                ZenrilinMark m = marks[i];
                w.U32(m.Id);
                w.Bits((uint)m.Is, 3);
                w.Bits(m.Side, 3);
                w.Bool(m.Dead);
                w.Bool(m.Made);
                w.F32(m.At.x);
                w.F32(m.At.y);
                // A name costs one flag bit when it is absent. When it is present it follows the
                // flag, capped at MostName.
                bool named = !string.IsNullOrEmpty(m.Name);
                w.Bool(named);
                if (named) w.Str8(m.Name, ZenrilinCheck.MostName);
            }
        }

        public static void ReadRoll(ref BitReader r, List<ZenrilinMark> into)
        {
            into.Clear();
            int count = r.U16();
            // A bad count throws here rather than giving null as ReadIds does, so the fault
            // reaches whoever reads the whole message.
            if (count > MostMarks) throw new WireException("Invalid zenrilin roll");
            for (int i = 0; i < count; i++)
            {
                ZenrilinMark m = new ZenrilinMark
                {
                    Id = r.U32(),
                    Is = (ZenrilinMark.What)r.Bits(3),
                    Side = (byte)r.Bits(3),
                    Dead = r.Bool(),
                    Made = r.Bool(),
                    At = new Vector2(r.F32(), r.F32()),
                };
                // When the flag is false, Name stays as the new mark left it.
                if (r.Bool()) m.Name = r.Str8(ZenrilinCheck.MostName);
                into.Add(m);
            }
        }

        /// <summary>
        /// Sends triggers, but the reader builds ZenrilinArea values from them. The receiver gets
        /// the place, shape, action and state of each trigger, plus a text label, not the whole
        /// trigger.
        /// </summary>
        public static void WriteAreas(BitWriter w, List<ZenrilinTrigger> triggers)
        {
            int count = Mathf.Min(triggers.Count, MostRecords);
            w.U16((ushort)count);
            for (int i = 0; i < count; i++)
            {
                ZenrilinTrigger t = triggers[i];
                w.U32(t.Id);
                w.F32(t.At.x);
                w.F32(t.At.y);
                w.Bool(t.Box);
                w.F32(t.Size.x);
                w.F32(t.Size.y);
                w.U8((byte)t.Do);
                w.Bool(t.Done);
                // The label is the text from ZenrilinTriggers.Describe, capped at 120. ReadAreas
                // reads it with the same cap.
                w.Str8(ZenrilinTriggers.Describe(t), 120);
            }
        }

        public static void ReadAreas(ref BitReader r, List<ZenrilinArea> into)
        {
            into.Clear();
            int count = r.U16();
            if (count > MostRecords) throw new WireException("Invalid zenrilin areas");
            for (int i = 0; i < count; i++)
            {
                into.Add(new ZenrilinArea
                {
                    Id = r.U32(),
                    At = new Vector2(r.F32(), r.F32()),
                    Box = r.Bool(),
                    Size = new Vector2(r.F32(), r.F32()),
                    Do = (ZenrilinDo)r.U8(),
                    Done = r.Bool(),
                    Label = r.Str8(120),
                });
            }
        }
    }
}

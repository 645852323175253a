using System;
using System.Collections.Generic;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Net.Bodies
{
    // One held thing: what it is, its one-off instance, and how much is left in
    // it.
    public struct HeldThing
    {
        public ContentId Content;
        public InstanceId Instance;
        public byte Sharpness;
        public byte Hp;

        public bool IsNone => Content.IsNone;

        public static HeldThing None =>
            new HeldThing { Content = ContentId.None };
    }

    // What a player looks like and carries. Writing, reading, and comparing
    // are AppearanceCodec's job.
    //
    // Worn pieces are drawn on the body; a thing held in the hands or a slot
    // is held data (AppearanceData.Held).
    public sealed class AppearanceData
    {
        public readonly List<WornPiece> Worn = new List<WornPiece>();

        // Held things by place, one per place. The array is fixed and never
        // reallocated. An empty slot holds ContentId None.
        public const int Places = 8;
        public readonly HeldThing[] Held = new HeldThing[Places];

        public bool VisorClosed;
        public bool TorchLit;
        public bool IsNpc;
        public uint RosterId;
        public string Name = "";

        // The name it speaks, sent in place of Name for an NPC.
        public string Speaker = "";

        public ushort Hair;
        public ushort Look;
        public uint WeaponTints;

        /// <summary>
        /// Every place starts as an explicit None.
        /// </summary>
        public AppearanceData() => ClearHeld();

        // The slot for a place. No bounds test.
        public ref HeldThing this[HeldPlace place] => ref Held[(byte)place];

        public void ClearHeld()
        {
            for (int i = 0; i < Places; i++) Held[i] = HeldThing.None;
        }

        public void Clear()
        {
            Worn.Clear();
            ClearHeld();
            VisorClosed = TorchLit = IsNpc = false;
            Name = ""; RosterId = 0; Speaker = "";
            Hair = 0; Look = 0; WeaponTints = 0;
        }
    }

    // PARSE, BUILD, AND COMPARE an appearance.
    //
    // Counts in a byte; colours 24-bit (the byte after a worn id packs the
    // colour count low and the attachment spot high).
    public static class AppearanceCodec
    {
        public const int MostWorn = 32;
        public const int MostColours = 16;
        // The spot sits in the top 3 bits of the piece's head byte, above the
        // 5-bit colour count.
        public const int MostSpot = 3;
        public const int NameBytes = 48;

        const byte VisorBit = 1, TorchBit = 2, NpcBit = 4, HairBit = 8,
            WeaponBit = 16, LookBit = 32;

        /// <summary>
        /// Read takes the fields in exactly this order, so any field added, moved or dropped here
        /// must change there too.
        /// </summary>
        public static void Write(BitWriter w, AppearanceData a)
        {
            if (a == null) throw new ArgumentNullException(nameof(a));
            if (a.Worn.Count > MostWorn) throw new ArgumentException($"At most {MostWorn} worn pieces", nameof(a));

            w.VarU((uint)a.Worn.Count);
            foreach (WornPiece p in a.Worn)
            {
                if (p.Colours.Count > MostColours)
                    throw new ArgumentException($"At most {MostColours} colours a piece", nameof(a));
                if (p.Spot > MostSpot) throw new ArgumentException($"A spot is 0-{MostSpot}", nameof(a));

                w.U16(p.Content.Value);
                w.U8(p.Condition);
                // The colour count sits in the low 5 bits and the spot in the top 3. For example,
                // 3 colours on spot 2 give 3 | (2 << 5) = 67.
                w.U8((byte)(p.Colours.Count | (p.Spot << 5)));
                foreach (PartColour c in p.Colours)
                {
                    w.U8(c.Part);
                    // Only the low 24 bits go out, so an Rgb of 0x12345678 is sent and read back
                    // as 0x345678.
                    w.Bits(c.Rgb & 0xFFFFFF, 24);
                }
            }

            // Bit i marks place i as holding something. Eight places fit one byte; places 0 and 3
            // give 0b1001 = 9.
            byte held = 0;
            for (int i = 0; i < AppearanceData.Places; i++)
                if (!a.Held[i].IsNone) held |= (byte)(1 << i);
            w.U8(held);
            // Entries follow in place order and only for set bits, so the reader walks the same
            // order.
            for (int i = 0; i < AppearanceData.Places; i++)
            {
                HeldThing h = a.Held[i];
                if (h.IsNone) continue;
                w.U16(h.Content.Value);
                w.VarU(h.Instance.Value);
                w.U8(h.Sharpness);
                w.U8(h.Hp);
            }

            // The hair, weapon and look bits are set only when the value is non-zero. A zero value
            // writes nothing and reads back as zero.
            byte flags = (byte)((a.VisorClosed ? VisorBit : 0) | (a.TorchLit ? TorchBit : 0)
                | (a.IsNpc ? NpcBit : 0) | (a.Hair != 0 ? HairBit : 0)
                | (a.WeaponTints != 0 ? WeaponBit : 0) | (a.Look != 0 ? LookBit : 0));
            w.U8(flags);
            // An NPC sends RosterId and Speaker and never Name; a player sends Name only. The
            // unsent one reads back empty.
            if (a.IsNpc) { w.U32(a.RosterId); w.Str8(a.Speaker ?? "", NameBytes); }
            else w.Str8(a.Name ?? "", NameBytes);
            if (a.Hair != 0) w.U16(a.Hair);
            // Weapon tints on 24 bits, like a colour's.
            if (a.WeaponTints != 0) w.Bits(a.WeaponTints & 0xFFFFFF, 24);
            // The look, when there is one.
            if (a.Look != 0) ModCaps.WriteLook(w, a.Look);
        }

        public static void Read(ref BitReader r, AppearanceData into)
        {
            // Clearing first keeps a reused object from keeping old pieces, and leaves any field
            // the wire omits at its default.
            into.Clear();
            uint n = r.VarU();
            // The count is checked before anything is added, so a hostile count cannot grow the
            // list past MostWorn.
            if (n > MostWorn) throw new WireException($"Appearance with {n} worn pieces");
            for (int i = 0; i < n; i++)
            {
                var p = new WornPiece { Content = new ContentId(r.U16()), Condition = r.U8() };
                int head = r.U8();
                int count = head & 0x1F, spot = head >> 5;
                p.Spot = (byte)spot;
                // The head byte allows up to 31 colours and spot 7, so this rejects what Write
                // would refuse.
                if (count > MostColours || spot > MostSpot)
                    throw new WireException($"Appearance piece with {count} colours on spot {spot}");
                for (int k = 0; k < count; k++)
                {
                    byte part = r.U8();
                    p.Colours.Add(new PartColour(part, r.Bits(24)));
                }
                into.Worn.Add(p);
            }

            // Held, one entry per set place bit.
            byte held = r.U8();
            for (int i = 0; i < AppearanceData.Places; i++)
            {
                if ((held & (1 << i)) == 0) continue;
                var h = new HeldThing { Content = new ContentId(r.U16()) };
                // Write never sets a bit for an empty place, so a set bit with None content means
                // a bad message.
                if (h.IsNone) throw new WireException(
                    $"Appearance place {i} marked held with nothing in it");
                h.Instance = new InstanceId(r.VarU());
                h.Sharpness = r.U8();
                h.Hp = r.U8();
                into.Held[i] = h;
            }

            byte flags = r.U8();
            // Any flag above the six known ones refuses the body rather than
            // dressing it wrong.
            if ((flags & ~63) != 0)
                throw new WireException($"Unknown appearance flags {flags}");
            into.VisorClosed = (flags & VisorBit) != 0;
            into.TorchLit = (flags & TorchBit) != 0;
            into.IsNpc = (flags & NpcBit) != 0;
            if (into.IsNpc) { into.RosterId = r.U32(); into.Speaker = r.Str8(NameBytes); }
            else into.Name = r.Str8(NameBytes);
            into.Hair = (flags & HairBit) != 0 ? r.U16() : (ushort)0;
            into.WeaponTints = (flags & WeaponBit) != 0 ? r.Bits(24) : 0u;
            into.Look = (flags & LookBit) != 0 ? (ushort)ModCaps.ReadLook(ref r) : (ushort)0;
        }

        // Wire bytes for an appearance, for storing it in a blob.
        public static byte[] ToBytes(AppearanceData a)
        {
            var w = new BitWriter(256);
            Write(w, a);
            // Only the written bytes are copied, since the writer's buffer can be longer than the
            // message.
            byte[] bytes = new byte[w.ByteLength];
            Array.Copy(w.Buffer, bytes, bytes.Length);
            return bytes;
        }

        public static AppearanceData FromBytes(byte[] bytes)
        {
            var a = new AppearanceData();
            // A null or empty blob gives a blank appearance rather than an error.
            if (bytes == null || bytes.Length == 0) return a;
            var r = new BitReader(bytes, 0, bytes.Length);
            Read(ref r, a);
            return a;
        }

        // Whether two appearances would produce the same wire bytes.
        public static bool Same(AppearanceData a, AppearanceData b)
        {
            // Equality is by encoding. Anything the wire leaves out (Name on an NPC, Speaker on a
            // player, colour bits above 24) is ignored, and an appearance that Write rejects makes
            // this throw.
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            byte[] x = ToBytes(a), y = ToBytes(b);
            if (x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++) if (x[i] != y[i]) return false;
            return true;
        }
    }

    // CONTENT ids INTO SCENE OBJECTS, both directions. NetContent is the
    // registry, so this only turns handles into objects and objects into
    // handles.
    public static class BodyContent
    {
        public static int Count => NetContent.Count;

        public static ContentId Of(string id)
        {
            return id == null ? ContentId.None : NetContent.Of(id);
        }

        // The kind a scene object is an instance of (Saving.Content.ThingId).
        public static ContentId Of(GameObject instance)
        {
            // Unity's bool test also treats a destroyed object as absent.
            return instance ? Of(Saving.Content.ThingId(instance)) : ContentId.None;
        }

        // The prefab an id names.
        public static GameObject Prefab(ContentId id)
        {
            return id.IsNone ? null : NetContent.Prefab(id);
        }

        public static string IdAt(ContentId id)
        {
            return id.IsNone ? null : NetContent.IdOf(id);
        }
    }

    public static class BodyNet
    {
        // Null while nothing online has claimed the network.
        public static IBodyNet Impl { get; set; }

        public static string NameOf(Player.Character body)
        {
            // Only a player body named while online.
            if (!Authority.Online || !(body is PlayerMovement)) return null;

            string name = CharacterName.OfBody(body);
            // A blank or whitespace name shows as "Player".
            return string.IsNullOrWhiteSpace(name) ? "Player" : name;
        }

        // The server's clock when something provides it, else this client's
        // own ticks.
        public static double ServerTickNow
        {
            get
            {
                // With no provider this counts 25 ticks per unscaled second, so 2.0 s gives 50.
                // Pausing or time scale does not slow it.
                return Impl == null
                    ? (double)Time.unscaledTimeAsDouble * 25.0
                    : Impl.ServerTickNow;
            }
        }

        // The stamp a guard's timing segments carry. Null is
        // UplinkClock.ClockMs.
        public static System.Func<ushort> Stamper { get; set; }

        public static ushort Stamp(double now)
        {
            return Stamper == null ? UplinkClock.ClockMs(now) : Stamper();
        }

        /// <summary>
        /// Runs before the first scene loads, so Impl and Stamper do not carry over between play
        /// sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Impl = null;
            Stamper = null;
        }
    }

    // A body feed read from the replicated entities.
    public sealed class EntitiesFeed : IBodyFeed
    {
        public static readonly EntitiesFeed Instance = new EntitiesFeed();

        public bool Sample(NetId id, out InterpSample s)
        {
            INetEntities entities = NetEntities.Impl;
            // A None id or no entity source gives false with a default sample.
            if (entities != null && !id.IsNone) return entities.Sample(id, out s);
            s = default(InterpSample);
            return false;
        }

        public NetId IdOf(GameObject go)
        {
            return NetEntities.IdOf(go);
        }
    }
}

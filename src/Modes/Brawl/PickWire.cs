/*
 * Turns a player's loadout into a fixed sequence of bytes for the network and back. Write and Read
 * must walk the same fields in the same order, so a field added to one needs the same step in the
 * other. Write caps the piece and dye counts and packs the shield index and edge into a single
 * byte. Read rejects a stream whose counts are over those caps and rebuilds the rest of the
 * loadout field by field.
 */
using System.Collections.Generic;
using Net;
using Net.Wire;
using Player;

namespace Modes.Brawl
{
    public static class PickWire
    {
        /// <summary>
        /// The shield index fills the low six bits of the shield byte, so 63 (all six set) means no
        /// shield; bit 0x80 marks a bound edge and 0x40 an uncovered one.
        /// </summary>
        public const int NoShield = 63;

        public static void Write(BitWriter w, Loadout l, ShieldEdge edge)
        {
            ModCaps.Weapon(w, l.Weapon);
            // The count travels as one byte, and Read refuses more than 32, so extra pieces are
            // dropped here.
            int n = System.Math.Min(l.Pieces.Count, 32);
            w.U8((byte)n);
            for (int i = 0; i < n; i++)
                ModCaps.Piece(w, l.Pieces[i]);
            List<(int piece, byte slot, byte dye)> worn = new List<(int, byte, byte)>();
            foreach (KeyValuePair<string, byte> pair in l.WornDyes())
            {
                // Only keys that split cleanly are kept; the slot must fit its single byte, so 0
                // to 255.
                if (Loadout.Split(pair.Key, out int piece, out int slot) && piece >= 0 && piece < 4096 && slot >= 0 && slot < 256)
                    worn.Add((piece, (byte)slot, pair.Value));
            }
            // Read refuses more than 64 dyes, so any beyond that are left off.
            int dyes = System.Math.Min(worn.Count, 64);
            w.U8((byte)dyes);
            for (int i = 0; i < dyes; i++)
            {
                ModCaps.Piece(w, worn[i].piece);
                w.U8(worn[i].slot);
                w.U8(worn[i].dye);
            }
            // Example: shield 5 with a hide edge gives 5 | 0x80 = 0x85. A negative index, or one
            // of 63 or above, is written as 63.
            w.U8((byte)(
                ((l.Shield < 0 || l.Shield >= NoShield) ? NoShield : l.Shield)
                | (Points.Bound(edge) ? 0x80 : 0) | (edge == ShieldEdge.Uncovered ? 0x40 : 0)));
            (l.Arms ?? new Arms()).Write(w);
            // Girth is clamped to 0..4 before it is narrowed to a byte.
            w.U8((byte)System.Math.Max(0, System.Math.Min(l.Girth, 4)));
            w.Str8(Hilts.Text(l.Hilt), 120);
            for (int i = 0; i < 3; i++) w.U8(l.WeaponTints[i]);
            // Slots past the end of Carried are sent as -1, so exactly three things are always
            // written.
            for (int i = 0; i < 3; i++) ModCaps.Thing(w, i < l.Carried.Length ? l.Carried[i] : -1);
            w.U8((byte)l.Eyes);
            ModCaps.Skin(w, l.Skin);
            w.U8((byte)l.Hair);
            w.U8((byte)l.Beard);
            w.U8((byte)l.HairColour);
            w.U8((byte)l.ShieldMake);
            w.U8(l.ShieldTints[0]);
            w.U8(l.ShieldTints[1]);
            for (int i = 0; i < 3; i++)
            {
                w.Str8(Hilts.Text(l.CarriedHilts[i]), 120);
                for (int t = 0; t < 3; t++) w.U8(l.CarriedTints[i][t]);
            }
            w.U8((byte)l.Banner);
            (l.BannerArms ?? new Arms()).Write(w);
        }

        public static bool Read(ref BitReader r, out Loadout l)
        {
            l = new Loadout { Weapon = ModCaps.Weapon(ref r) };
            int n = r.U8();
            // Returning false stops reading here, and the loadout built so far is discarded by the
            // caller's check.
            if (n > 32) return false;
            for (int i = 0; i < n; i++) l.Pieces.Add(ModCaps.Piece(ref r));
            int dyes = r.U8();
            if (dyes > 64) return false;
            for (int i = 0; i < dyes; i++)
            {
                int piece = ModCaps.Piece(ref r);
                int slot = r.U8();
                byte dye = r.U8();
                // An unknown dye is skipped, but its bytes have already been read, so the fields
                // after it stay aligned.
                if (Loadouts.DyeOf(dye) != null) l.Dyes[Loadout.Key(piece, slot)] = dye;
            }
            int shield = r.U8();
            // Example: 0x85 & 63 = 5, so the shield is 5; 0x3F or 0xFF reads as no shield (-1).
            l.Shield = (shield & NoShield) == NoShield ? -1 : shield & NoShield;
            // 0xFF is what Write sends for no shield with both bits set, so it means no edge. Any
            // set 0x80 comes back as Hide; Points.EdgeOf maps a bound edge back to the shield's
            // own binding.
            l.Edge = shield == 0xFF ? ShieldEdge.None
                : (shield & 0x80) != 0 ? ShieldEdge.Hide
                : (shield & 0x40) != 0 ? ShieldEdge.Uncovered : ShieldEdge.None;
            l.Arms = Arms.Read(ref r);
            r.U8();
            l.Girth = 0;
            l.Hilt = Hilts.Read(r.Str8(120));
            for (int i = 0; i < 3; i++) l.WeaponTints[i] = r.U8();
            for (int i = 0; i < 3; i++) l.Carried[i] = ModCaps.Thing(ref r);
            l.Eyes = r.U8();
            l.Skin = ModCaps.Skin(ref r);
            l.Hair = r.U8();
            l.Beard = r.U8();
            l.HairColour = r.U8();
            l.ShieldMake = r.U8();
            l.ShieldTints[0] = r.U8();
            l.ShieldTints[1] = r.U8();
            for (int i = 0; i < 3; i++)
            {
                l.CarriedHilts[i] = Hilts.Read(r.Str8(120));
                for (int t = 0; t < 3; t++) l.CarriedTints[i][t] = r.U8();
            }
            l.Banner = r.U8();
            l.BannerArms = Arms.Read(ref r);
            return true;
        }
    }
}

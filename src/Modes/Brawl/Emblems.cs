/*
 * Describes shield field kinds and emblem devices, and records one shield's chosen arms. An
 * Emblem's outline is tested with Covers, which uses a Shape function if one is set and otherwise
 * a character Picture. Arms holds a field, three tinctures, an emblem id and its dye. It can copy
 * itself, compare to another Arms, and build a dotted text key. It also serialises as six bytes,
 * and Read must take them back in the same order that Write puts them out.
 */
using Saving;
using UnityEngine;
using System;

namespace Modes.Brawl
{
    // A shield field's kind.
    public sealed class FieldKind
    {
        public Field Id;
        public string Name;
        public int Slots;       // how many tints the kind has

        public int Level;
    }

    public sealed class Emblem
    {
        public byte Id;
        public string Name;

        public int Level;

        // normalised x, y in [-1,1] → inside the device
        public Func<float, float, bool> Shape;

        // Drawn device: one char per cell, '#' = device, centred in a square.
        public string[] Picture;

        public bool Covers(float x, float y)
        {
            // Shape takes precedence, so Picture is consulted only when no Shape is set.
            if (Shape != null) return Shape(x, y);
            if (Picture == null || Picture.Length == 0) return false;
            int h = Picture.Length, w = Picture[0].Length;
            float size = Mathf.Max(h, w);
            // Maps [-1,1] onto a square of side max(h,w) and shifts so the picture sits centred.
            // For a 2-row, 4-column picture at (0,0), size is 4, fx is 2 and fy is 2 minus 1,
            // which gives 1, so the test reads Picture[1][2].
            float fx = (x + 1f) * 0.5f * size - (size - w) * 0.5f;
            float fy = (y + 1f) * 0.5f * size - (size - h) * 0.5f;
            int cx = Mathf.FloorToInt(fx), cy = Mathf.FloorToInt(fy);
            // An edge value of x or y equal to 1 floors to the width or height itself and so
            // counts as outside.
            return cy >= 0 && cy < h && cx >= 0 && cx < w && Picture[cy][cx] == '#';
        }
    }

    // A shield's field and device, recorded together.
    public sealed class Arms
    {
        public Field Field;
        public readonly byte[] Tinctures = new byte[3];
        public byte Emblem;
        public byte EmblemDye;

        /// <summary>
        /// Only the field, the first tincture or the emblem make arms count as set; the other
        /// tinctures or a dye alone do not.
        /// </summary>
        public bool Any { get { return Field != 0 || Tinctures[0] != 0 || Emblem != 0; } }

        public Arms Copy() {
            var a = new Arms { Field = Field, Emblem = Emblem, EmblemDye = EmblemDye };
            Array.Copy(Tinctures, a.Tinctures, 3);
            return a;
        }

        public bool Same(Arms o) {
            return o != null && o.Field == Field && o.Emblem == Emblem && o.EmblemDye == EmblemDye
                && o.Tinctures[0] == Tinctures[0] && o.Tinctures[1] == Tinctures[1] && o.Tinctures[2] == Tinctures[2];
        }

        public string Key { get {
            // Six byte values joined by dots, in the same order that Write uses.
            return (byte)Field + "." + Tinctures[0] + "." + Tinctures[1] + "." + Tinctures[2] + "." + Emblem + "." + EmblemDye;
        } }

        public void Write(Net.Wire.BitWriter w) {
            w.U8((byte)Field);
            w.U8(Tinctures[0]); w.U8(Tinctures[1]); w.U8(Tinctures[2]);
            w.U8(Emblem);
            w.U8(EmblemDye);
        }

        /// <summary>
        /// Reads the six bytes in exactly the order Write emits them; any change to one must be
        /// mirrored in the other.
        /// </summary>
        public static Arms Read(ref Net.Wire.BitReader r) {
            var a = new Arms { Field = (Field)r.U8() };
            a.Tinctures[0] = r.U8(); a.Tinctures[1] = r.U8(); a.Tinctures[2] = r.U8();
            a.Emblem = r.U8();
            a.EmblemDye = r.U8();
            return a;
        }
    }
}

using System;
using Modding.Graphs;
using UnityEngine;

namespace Modding.Bench.Flow
{
    /// <summary>
    /// What the canvas-based editor looks like.
    /// </summary>
    public static class FlowLook
    {
        /// <summary>
        /// 0xRRGGBB to an opaque colour: 0x8b9bb0 gives r 139/255, g 155/255, b 176/255. Bits above
        /// 24 are ignored.
        /// </summary>
        public static Color C(int rgb) => new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f);

        public static float Corners;

        public static readonly Color
            Bg = C(0x15171a),
            Panel = C(0x1a1c20);

        public static readonly Color
            Panel2 = C(0x1e2125),
            Line = C(0x2a2e34),
            Line2 = C(0x373c43),
            Text = C(0xd6d9de),
            Dim = C(0x8a909a),
            Faint = C(0x5d636c);

        public static readonly Color
            Sel = C(0x8b9bb0),
            Hover = C(0x23262b),
            Danger = C(0xb39494),
            Gold = C(0xb5a37e);

        public static readonly Color Green = C(0xa3ab98);

        /// <summary>
        /// The canvas's overlay: a flat grey at 0.6 alpha.
        /// </summary>
        public static readonly Color Mask = new Color(60 / 255f, 60 / 255f, 60 / 255f, 0.6f);

        /// <summary>
        /// Sticky note colours. The name is saved on the note and looked up here; an unknown name
        /// falls back to the first entry.
        /// </summary>
        public static readonly (string name, Color colour)[] Notes =
        {
            ("yellow", C(0xb8ab78)),
            ("green", C(0x97a88a)),
            ("blue", C(0x8b9bb0)),
            ("pink", C(0xb096a4)),
            ("grey", C(0x8a909a)),
        };

        /// <summary>
        /// Matching is exact and case-sensitive. A null or unknown name falls back to Notes[0],
        /// yellow.
        /// </summary>
        public static Color NoteColour(string name)
        {
            foreach ((string colour, Color rgb) in Notes)
                if (colour == name) return rgb;
            return Notes[0].colour;
        }

        // The pin palette: "contrast", "colourblind", or the default "bench".
        public static string Set = "bench";

        public static float DataWidth = 2f;

        public static readonly Color Run = C(0xe2e5e9);

        public static bool Curved { get; set; }

        public static Func<string, bool> IsOwnFunction = _ => false;

        /// <summary>
        /// Any other Set value uses the bench palette.
        /// </summary>
        public static Color Kind(PinKind kind) => Set switch { "contrast" => Contrast(kind), "colourblind" => Safe(kind), _ => Bench(kind) };

        public static Color Contrast(PinKind kind) => kind switch
        {
            PinKind.Exec => C(0xffffff),
            PinKind.Bool => C(0xff5c5c),
            PinKind.Int => C(0x00e5d0),
            PinKind.Float => C(0xb8ff3c),
            PinKind.Text => C(0xff66f2),
            PinKind.Vector => C(0xffb300), // amber
            PinKind.Colour => C(0xb9a3ff),
            PinKind.Object => C(0x4fc3ff),
            PinKind.Enum => C(0x00c49a),
            _ => C(0xc8ccd2),
        };

        public static Color Safe(PinKind kind) => kind switch
        {
            PinKind.Exec => Run,
            PinKind.Bool => C(0xe8742a),
            PinKind.Int => C(0x2bb38a),
            PinKind.Float => C(0xf0e442), // yellow
            PinKind.Text => C(0xd98cb8),
            PinKind.Vector => C(0xe69f00), // orange
            PinKind.Colour => C(0x5aa0e0),
            PinKind.Object => C(0x56b4e9), // sky blue
            PinKind.Enum => C(0x7fd6c2),
            _ => C(0xa8adb5),
        };

        public static Color Bench(PinKind kind) => kind switch
        {
            PinKind.Exec => Run,
            PinKind.Bool => C(0xe5736b),
            PinKind.Int => C(0x4fd1c0),
            PinKind.Float => C(0xa5d65c),
            PinKind.Text => C(0xd96ad3),
            PinKind.Vector => C(0xf2a93b),
            PinKind.Colour => C(0x9d8cff),
            PinKind.Object => C(0x6cc6f7),
            PinKind.Enum => C(0x1f9e8f),
            PinKind.List => C(0x9aa0a8),
            _ => C(0x9aa0a8),
        };

        // A typed Object/List pin wears its type's colour, so a data edge is readable without
        // reading the port names. Without a type it keeps its kind's colour.
        public static Color Kind(PinKind kind, string type)
        {
            // && binds before ||, so only Object and List pins with a non-empty type go on to the
            // type checks.
            if (kind != PinKind.Object && kind != PinKind.List || string.IsNullOrEmpty(type)) return Kind(kind);
            string t = type;
            // Case-sensitive substring tests, first group wins: a type containing both "Item" and
            // "Character" gets the item colour. These colours ignore Set.
            if (t.Contains("ItemData") || t.Contains("Item") || t.Contains("Inventory")) return C(0x7ad8e0);
            if (t.Contains("Character") || t.Contains("NpcBrain") || t.Contains("PlayerMovement") || t.Contains("Damagable") || t.Contains("Stats") || t.Contains("Wounds")) return C(0x6cc6f7);
            if (t.Contains("GameObject") || t.Contains("Transform") || t.Contains("Weapon") || t.Contains("Building") || t.Contains("Chest") || t.Contains("Lock")) return C(0x8fb0f5);
            // An unmatched List takes the current palette's Object colour. An unmatched Object
            // always gets a fixed blue.
            return kind == PinKind.List ? Kind(PinKind.Object) : C(0x6cc6f7);
        }

        /// <summary>
        /// The function flag overrides the role. The library flag matters only when function is
        /// true.
        /// </summary>
        public static Color Head(NodeRole role, bool function = false, bool library = false) => function ? (library ? C(0x3d2d59) : C(0x4e3a17)) : role switch
        {
            NodeRole.Event => C(0x5c2228),
            NodeRole.Action => C(0x22384f),
            NodeRole.Pure => C(0x1f3f2c),
            NodeRole.Flow => C(0x34393f),
            _ => C(0x3a2a2e),
        };

        /// <summary>
        /// The colour a wire is drawn in, given what it carries.
        /// </summary>
        public static Color Wire(PinKind kind) => kind == PinKind.Exec ? Run : Kind(kind);

        /// <remarks>
        /// A typed Object/List edge wears its type's colour.
        /// </remarks>
        public static Color Wire(PinKind kind, string type) => kind == PinKind.Exec ? Run : Kind(kind, type);

        /// <summary>
        /// Exec wires are drawn one unit wider, 3 against 2 at the default DataWidth.
        /// </summary>
        public static float WireWidth(PinKind kind) => kind == PinKind.Exec ? DataWidth + 1f : DataWidth;

        #region Helper

        /// <remarks>
        /// blend a colour toward another by k, opaque
        /// </remarks>
        public static Color Mix(Color a, float k, Color b) => new Color(a.r * k + b.r * (1 - k), a.g * k + b.g * (1 - k), a.b * k + b.b * (1 - k), 1);

        #endregion
    }
}

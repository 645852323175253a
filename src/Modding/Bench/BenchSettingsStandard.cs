/*
 * Fills a BenchSettings object with the bench's defaults in one pass: five sections with their
 * fields, then every default key binding. Each field is added to the section object that Section
 * returns, after an Under call that heads the fields following it. Sections get orders 10, 20, 30,
 * 40 and 50. Keys go straight onto the settings object, each under a scope:
 * BenchSettings.BenchScope for the window's own actions, and the plain strings "Graphs" and "Pixel
 * art" for the two editors.
 */
using UnityEngine;

namespace Modding.Bench
{
    /// <summary>
    /// What is in the bench's own sections: the values the graphs draw with, the way the
    /// view moves, the colours, the pixel canvas, and the bench's own keys.
    /// </summary>
    internal static class BenchSettingsStandard
    {
        /// <summary>
        /// Nothing is kept between calls; everything is registered on s in the order written here,
        /// so moving a line moves where that field or key is added.
        /// </summary>
        public static void Add(BenchSettings s)
        {
            // How the graphs are drawn and handled.
            SettingSection graphs = s.Section("graphs", "Graphs", 10);
            graphs.Under("Wires");
            // Each Choice takes pairs of (value, label) and a default written as a value, so
            // "sharp" here, like "normal" below, must match the first string of one of its pairs.
            graphs.Choice("graph.wires", "Wire style",
                new[] { ("sharp", "Sharp"), ("curved", "Curved") }, "sharp",
                "Sharp: right angles in lanes round the nodes. Curved: as Unreal draws them, falling back to the lanes, rounded, when a wire goes back, far or through a node");
            // Whole reads as id, label, minimum, maximum, default, unit, then an optional tip:
            // thickness runs from 1 to 4 px and starts at 2.
            graphs.Whole("graph.wireWidth", "Wire thickness", 1, 4, 2, "px", "A data wire at 100 %; the run's wire is a pixel thicker");
            // The range starts at 0, which is also the default.
            graphs.Whole("graph.corners", "Corner roundness", 0, 30, 0, "pt", "Sharp wires: 0 keeps every corner a crisp right angle. Curved wires: how round their lane corners are (0 is 18)");
            graphs.Whole("graph.lanes", "Lane spacing", 6, 24, 10, "pt", "The room between wires running side by side");
            graphs.Under("Nodes");
            graphs.Toggle("graph.compact", "Small maths nodes", true, "Maths, compare and logic as a symbol with no head");
            graphs.Whole("graph.pinSize", "Pin size", 10, 16, 12, "px");
            graphs.Choice("graph.contrast", "Node contrast",
                new[] { ("low", "Low"), ("normal", "Normal"), ("high", "High") }, "normal");
            graphs.Under("Grid");
            graphs.Toggle("graph.grid", "Grid", true);
            graphs.Whole("graph.gridSize", "Grid size", 10, 40, 20, "pt");
            // This toggle is separate from graph.gridSize above.
            graphs.Toggle("graph.snap", "Snap to grid", true, "Nodes land on the 10-point grid when dragged (Alt while dragging frees them)");
            graphs.Toggle("graph.guides", "Line-up guides", true, "A dragged node lines up with the nodes near it");
            graphs.Under("Zoom");
            // Number takes a step before the default: from 0.25 to 3 in steps of 0.25 gives 12
            // speeds, starting at 1.
            graphs.Number("graph.zoomSpeed", "Zoom speed", 0.25f, 3f, 0.25f, 1f, "x");
            // The default of 45 lies inside the 20 to 80 range.
            graphs.Whole("graph.simpleBelow", "Draw nodes simply below", 20, 80, 45, "%", "Zoomed out further than this, nodes drop their pins' words and boxes");
            graphs.Under("Help and the node list");
            graphs.Toggle("graph.wireValues", "Values on wires", true, "The graph debugger: the last value along a wire under the pointer");
            graphs.Toggle("graph.help", "Help on hover", true, "What a node and its pins do, in a tip under the pointer");
            graphs.Choice("graph.paletteOpens", "Node list opens on",
                new[] { ("book", "Book"), ("game", "Game code"), ("last", "Last used") }, "book");
            graphs.Toggle("graph.gameCode", "Game code nodes", true, "Every node the game's code has, beside the book's; off, only the book is listed");

            // The colours the kinds are drawn in.
            SettingSection colours = s.Section("colours", "Colours", 20);
            // This is the colours section's only field.
            colours.Choice("colours.set", "Kind colours",
                new[] { ("bench", "As they are"), ("contrast", "High contrast"), ("colourblind", "Colour-blind safe") }, "bench",
                "Colour-blind safe follows Okabe and Ito's palette; the pins' shapes tell kinds apart without colour too");

            // The window around the graphs.
            SettingSection editor = s.Section("editor", "Editor", 30);
            editor.Under("Size");
            // From 0.75 to 1.5 in steps of 0.05 gives 16 scales, starting at 1.
            editor.Number("editor.scale", "UI scale", 0.75f, 1.5f, 0.05f, 1f, "x");
            editor.Choice("editor.text", "Text size",
                new[] { ("small", "Small"), ("normal", "Normal"), ("large", "Large") }, "normal");
            editor.Under("Moving round");
            editor.Choice("editor.wheel", "Wheel",
                new[] { ("natural", "Up zooms in"), ("inverted", "Up zooms out") }, "natural");
            editor.Toggle("editor.panMiddle", "Pan with the middle button", true);
            editor.Toggle("editor.panRight", "Pan with the right button", true, "A right click without moving still opens the menu");
            editor.Toggle("editor.panSpace", "Pan with Space held", true);
            editor.Under("Safety");
            editor.Toggle("editor.confirmDelete", "Ask before deleting", false, "Deleting nodes asks first");
            // The range starts at 0, which the tip treats as off, and 0 is also the default.
            editor.Whole("editor.autosave", "Save every", 0, 30, 0, "min", "0 is off: the mod is saved only when you save it");

            // No fields of its own: the shortcuts are the keys below.
            s.Section("keys", "Shortcuts", 40);

            // This is the only Section call that names its order argument; 50 places the canvas
            // after Shortcuts at 40.
            SettingSection pix = s.Section("pixel", "Pixel canvas", order: 50);
            pix.Toggle("pixel.grid", "Grid", true);
            // The unit is null, so no suffix is given; the range is 0.1 to 0.8 in steps of 0.05,
            // starting at 0.3.
            pix.Number("pixel.onion", "Onion opacity", 0.1f, 0.8f, 0.05f, 0.3f, null,
                "How strongly the picture beneath shows through");
            pix.Whole("pixel.brush", "Brush size", 1, 8, 1, "px",
                "The brush a canvas starts with");

            // The bench's own keys, bound as the editor has always been.
            var bench = BenchSettings.BenchScope;
            // Each Key takes a scope, an id, a label and then one or more default chords; CtrlOf,
            // ShiftOf and Of each build a chord for a single key.
            s.Key(bench, "bench.save", "Save", KeyBind.CtrlOf(KeyCode.S));
            s.Key(bench, "bench.back", "Close, or back out", KeyBind.Of(KeyCode.Escape));
            s.Key(bench, "bench.undo", "Undo", KeyBind.CtrlOf(KeyCode.Z));
            // Redo gets two chords: Ctrl+Y, and a second built with the KeyBind constructor
            // directly from Z and three flags.
            s.Key(bench, "bench.redo", "Redo", KeyBind.CtrlOf(KeyCode.Y), new KeyBind(KeyCode.Z, true, true, false));
            s.Key(bench, "bench.copy", "Copy", KeyBind.CtrlOf(KeyCode.C));
            s.Key(bench, "bench.cut", "Cut", KeyBind.CtrlOf(KeyCode.X));
            s.Key(bench, "bench.paste", "Paste", KeyBind.CtrlOf(KeyCode.V));
            s.Key(bench, "bench.all", "Pick everything", KeyBind.CtrlOf(KeyCode.A));
            // Either Delete or Backspace deletes.
            s.Key(bench, "bench.delete", "Delete", KeyBind.Of(KeyCode.Delete), KeyBind.Of(KeyCode.Backspace));
            // Zoom in has three chords: =, Shift+= and keypad plus.
            s.Key(bench, "bench.zoomIn", "Zoom in", KeyBind.Of(KeyCode.Equals), KeyBind.ShiftOf(KeyCode.Equals), KeyBind.Of(KeyCode.KeypadPlus));
            s.Key(bench, "bench.zoomOut", "Zoom out", KeyBind.Of(KeyCode.Minus), KeyBind.Of(KeyCode.KeypadMinus));
            s.Key(bench, "bench.fit", "Fit to screen", KeyBind.Of(KeyCode.F));
            // F alone fits the view, and Ctrl+F finds.
            s.Key(bench, "bench.find", "Find", KeyBind.CtrlOf(KeyCode.F));

            // This scope and the pixel one below are plain strings, not a shared constant like
            // BenchScope.
            var graph = "Graphs";
            s.Key(graph, "graph.duplicate", "Duplicate", KeyBind.CtrlOf(KeyCode.D));
            s.Key(graph, "graph.palette", "Node list", KeyBind.Of(KeyCode.Space));
            // Plain C opens a comment box, while Ctrl+C in the bench scope copies.
            s.Key(graph, "graph.comment", "Comment box", KeyBind.Of(KeyCode.C));
            // The four line-up keys are Shift with W, S, A and D.
            s.Key(graph, "graph.alignTop", "Line up tops", KeyBind.ShiftOf(KeyCode.W));
            s.Key(graph, "graph.alignBottom", "Line up bottoms", KeyBind.ShiftOf(KeyCode.S));
            s.Key(graph, "graph.alignLeft", "Line up left sides", KeyBind.ShiftOf(KeyCode.A));
            s.Key(graph, "graph.alignRight", "Line up right sides", KeyBind.ShiftOf(KeyCode.D));
            s.Key(graph, "graph.straighten", "Straighten wires", KeyBind.Of(KeyCode.Q));

            var pixel = "Pixel art";
            s.Key(pixel, "pixel.pen", "Pen", KeyBind.Of(KeyCode.B));
            s.Key(pixel, "pixel.erase", "Eraser", KeyBind.Of(KeyCode.E));
            s.Key(pixel, "pixel.fill", "Fill", KeyBind.Of(KeyCode.G));
            s.Key(pixel, "pixel.pick", "Colour picker", KeyBind.Of(KeyCode.I));
            s.Key(pixel, "pixel.line", "Line", KeyBind.Of(KeyCode.L));
            s.Key(pixel, "pixel.box", "Box", KeyBind.Of(KeyCode.R));
            // Plain S selects here; Shift+S lines up bottoms under Graphs, and Ctrl+S saves.
            s.Key(pixel, "pixel.select", "Select", KeyBind.Of(KeyCode.S));
            s.Key(pixel, "pixel.shade", "Shade", KeyBind.Of(KeyCode.H));
            s.Key(pixel, "pixel.dither", "Dither", KeyBind.Of(KeyCode.D));
            s.Key(pixel, "pixel.mirror", "Mirror", KeyBind.Of(KeyCode.M));
            s.Key(pixel, "pixel.onion", "Onion skin", KeyBind.Of(KeyCode.O));
            s.Key(pixel, "pixel.brushDown", "Smaller brush", KeyBind.Of(KeyCode.LeftBracket));
            s.Key(pixel, "pixel.brushUp", "Bigger brush", KeyBind.Of(KeyCode.RightBracket));
            // Ctrl+D is also graph.duplicate's chord, but that one sits in the Graphs scope.
            s.Key(pixel, "pixel.deselect", "Drop the selection", KeyBind.CtrlOf(KeyCode.D));
        }
    }
}

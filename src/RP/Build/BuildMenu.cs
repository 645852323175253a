using System;
using System.Collections.Generic;
using Core;
using Player;
using RP.Camp;
using UI.Pixel;
using UnityEngine;
using UnityEngine.UI;

namespace RP.Build
{
    /// The list shown while placing: what can be built, in groups, what the held one costs and
    /// needs, and whether it can go where it is aimed.
    public sealed class BuildMenu : MonoBehaviour
    {
        /// <summary>
        /// Panel width, margin, row height and group heading height, in UI pixels; Height() builds
        /// the panel height from these.
        /// </summary>
        const int W = 196, Pad = 6, Row = 11, Head = 12;

        /// What the menu lists, group by group. To make one buildable this has to grow a line
        /// too, because the only other place it is written down is the placer.
        public static readonly (string, BuildKind[])[] Groups =
        {
            ("Shelter",   new[] { BuildKind.LeanTo, BuildKind.Tent, BuildKind.Bedroll, BuildKind.Shed }),
            ("Fences",    new[] { BuildKind.Fence, BuildKind.Gate }),
            ("Work",      new[] { BuildKind.Workbench, BuildKind.ChoppingBlock, BuildKind.DryingRack,
                                  BuildKind.SmokingRack, BuildKind.RenderingKettle, BuildKind.LimePit,
                                  BuildKind.FleshingBeam, BuildKind.TanningVat, BuildKind.TawingTub }),
            ("Food",      new[] { BuildKind.GardenBed, BuildKind.ClayOven, BuildKind.BrewingVat, BuildKind.Quern }),
        };

        static readonly Color32 Have = new Color32(74, 110, 52, 255), Lack = PixelUI.Blood;

        static BuildMenu _instance;
        UI.Pixel.PixelCanvas _canvas;
        RawImage _image;
        Texture2D _texture;
        Color32[] _flipped;
        int _h, _x, _y;
        bool _shown;
        BuildKind _paintedKind;
        string _paintedWhy;
        /// <summary>
        /// -2 never matches a hover index, since that is -1 or above, so the first Draw after Hide
        /// always repaints.
        /// </summary>
        int _paintedHover = -2, _paintedBag = -1;

        int _hover = -1;
        readonly List<(BuildKind, RectInt)> _lines = new List<(BuildKind, RectInt)>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _instance = null; }
        /// <summary>
        /// The menu object is made on first use and kept across scene loads.
        /// </summary>
        static BuildMenu Instance
        {
            get
            {
                if (_instance != null) return _instance;
                GameObject go = new GameObject("Build Menu");
                DontDestroyOnLoad(go);
                return _instance = go.AddComponent<BuildMenu>();
            }
        }

        void Awake()
        {
            // Whichever menu wakes last is the one the static members use.
            _instance = this;
            _canvas = PixelCanvas.Make("Build Menu Canvas", 40, false);
            _canvas.transform.SetParent(transform, false);
            _image = PixelUI.Picture("Build Menu", _canvas.Content, null, false);
            _image.enabled = false;
        }

        /// The cursor is on this menu, so a click means the list and not the build under it.
        public static bool Over
        {
            get { return _instance != null && _instance._shown && _instance.MouseIn(out _); }
        }

        /// Which kind the list line under the cursor says, or none. The menu does not know what
        /// "using one" means, so the placer routes the click.
        public static bool Hovered(out BuildKind kind)
        {
            kind = BuildKind.None;
            if (_instance == null || !_instance._shown
                || _instance._hover < 0 || _instance._hover >= _instance._lines.Count) return false;
            kind = _instance._lines[_instance._hover].Item1;
            return true;
        }

        /// Open, or keep open, the menu. <c>why</c> is why the blueprint cannot be put down, in
        /// words, or null when it can.
        public static void Show(BuildKind kind, string why, PlayerMovement me) { Instance.Draw(kind, why, me); }

        public static void Hide()
        {
            if (_instance == null) return;
            _instance._shown = false;
            _instance._image.enabled = false;
            _instance._paintedHover = -2;
        }

        void Draw(BuildKind kind, string why, PlayerMovement me)
        {
            _shown = true;
            Vector2Int view = PixelUI.Size;
            _h = Height();
            // Pinned 8 px in from the right edge: with a 640 px wide view, x is 640 - 196 - 8 =
            // 436.
            _x = view.x - W - 8;
            // Centred vertically, but never closer than 8 px to the top when the view is shorter
            // than the panel.
            _y = Mathf.Max(8, (view.y - _h) / 2);

            /// The line the cursor is on, found before it is painted. The hit rows are kept
            /// from the last paint rather than recomputed.
            _hover = -1;
            // The rows come from the previous paint, so before the first paint nothing can be
            // hovered. The rows do not overlap, so at most one matches.
            if (MouseIn(out Vector2Int m))
                for (int i = 0; i < _lines.Count; i++)
                    if (_lines[i].Item2.Contains(m)) _hover = i;

            /// How many the bag has is the only part of this that changes while it stays
            /// open, so a stamp of those counts is enough to know when to paint again.
            CharacterInventory bag = me != null ? CharacterInventory.Of(me) : null;
            // The stamp covers only the held kind's cost items. Other changes reach the picture
            // only through the other checks.
            int stamp = BagStamp(bag, kind);
            // A missing texture forces the first paint.
            if (kind != _paintedKind || why != _paintedWhy || _hover != _paintedHover
                || stamp != _paintedBag || _texture == null)
            {
                _paintedKind = kind;
                _paintedWhy = why;
                _paintedHover = _hover;
                _paintedBag = stamp;
                Paint(kind, why, bag);
            }

            PixelUI.Place(_image.rectTransform, _x, _y, W, _h);
            _image.enabled = true;
        }

        /// Where the cursor is inside the menu, in its own pixels, and whether it is inside at all.
        bool MouseIn(out Vector2Int m)
        {
            Vector2 c = Pointer.At;
            // Screen y grows upward and menu y grows downward, hence the flip. Dividing by Scale
            // turns screen pixels into UI pixels.
            m = new Vector2Int(Mathf.FloorToInt(c.x / PixelUI.Scale) - _x,
                               Mathf.FloorToInt((Screen.height - c.y) / PixelUI.Scale) - _y);
            return m.x >= 0 && m.y >= 0 && m.x < W && m.y < _h;
        }

        /// How tall the long list is, from its rows, so the panel is fitted and not
        /// measured against a guess.
        static int Height()
        {
            int lines = 0;
            foreach ((string, BuildKind[]) g in Groups) lines += g.Item2.Length;
            // Title 20, one heading per group, one row per kind, a 6 px gap, 64 px for the detail
            // block, and 6 at the bottom. With 4 groups and 19 kinds this is 20 + 48 + 209 + 6 +
            // 64 + 6 = 353.
            return 20 + Groups.Length * Head + lines * Row + 6 + 64 + 6;
        }

        /// A number that moves when anything the menu can show moves, so the picture is
        /// only written again when something in it has changed.
        static int BagStamp(CharacterInventory bag, BuildKind k)
        {
            if (bag == null) return 0;
            // This folds the counts in order. Overflow wraps silently because C# is unchecked by
            // default, and the number only has to change when a count does.
            int h = 17;
            foreach ((string id, int _) in BuildSpecs.Of(k).Cost) h = h * 31 + (int)Count(bag, id);
            return h;
        }
        static uint Count(CharacterInventory bag, string id)
        {
            // Items are looked up as "item/" plus the id. An id with no item, or no bag, counts as
            // zero.
            ItemData it = bag != null ? Saving.Content.Item("item/" + id) : null;
            return it != null ? bag.AmountOf(it) : 0u;
        }
        /// Any of the named tools, bagged or in hand.
        static bool HasTool(CharacterInventory bag, string[] anyOf)
        {
            foreach (string id in anyOf)
                if (Count(bag, id) > 0 || Carried(bag, id)) return true;
            return false;
        }
        /// The weapon kinds that are tools here travel equipped, so the bag count alone would
        /// call a held adze missing.
        static bool Carried(CharacterInventory bag, string id)
        {
            if (bag == null) return false;
            // Passing true includes inactive children, so the search also covers weapons kept on
            // disabled objects.
            foreach (WeaponPickup w in bag.GetComponentsInChildren<WeaponPickup>(true))
                if (w != null && w.IsEquipped && Saving.Content.ThingId(w.gameObject) == "thing/" + id)
                    return true;
            return false;
        }

        void Paint(BuildKind held, string why, CharacterInventory bag)
        {
            PixelPaint p = new PixelPaint(W, _h);
            p.Slab(0, 0, W, _h, PixelUI.InkDark, 2);
            p.Slab(1, 1, W - 2, _h - 2, PixelUI.PaperLight, 2);

            int y = Pad;
            PixelText.Draw(p, Loc.T("Put something up"), PixelArt.Body, Pad, y, PopupArt.GiltDark, 0);
            y += 14;

            _lines.Clear();
            foreach ((string group, BuildKind[] kinds) in Groups)
            {
                PixelText.Draw(p, Loc.T(group), PixelArt.Body, Pad, y + 1, PixelUI.InkFaint, 0);
                // The rule runs from just past the group name to the right margin.
                p.HLine(Pad + PixelText.Width(Loc.T(group), PixelArt.Body) + 4, y + 6,
                    W - 2 * Pad - PixelText.Width(Loc.T(group), PixelArt.Body) - 4, PixelUI.PaperDeep);
                y += Head;
                foreach (BuildKind k in kinds)
                {
                    // The hit area is 2 px wider than the text margin on each side and exactly one
                    // row tall, so neighbouring rows touch without overlapping.
                    RectInt row = new RectInt(Pad - 2, y - 1, W - (Pad - 2) * 2, Row);
                    // The list count before this row is added is this row's index, the same index
                    // Hovered reads.
                    bool sel = k == held, giltLine = _lines.Count == _hover;
                    if (sel) { p.Fill(row.x, row.y, row.width, row.height, PixelUI.PaperShade);
                               p.Fill(row.x, row.y, 2, row.height, PixelUI.Blood); }
                    else if (giltLine) p.Fill(row.x, row.y, row.width, row.height, PixelUI.Paper);

                    BuildSpec spec = BuildSpecs.Of(k);
                    PixelText.Draw(p, Loc.T(spec.Name), PixelArt.Body, Pad + 4, y + 1,
                        sel ? PixelUI.InkDark : PixelUI.Ink, 0);
                    /// A plus marks what the bag can pay for.
                    if (Affords(bag, spec)) PixelText.Draw(p, "+", PixelArt.Body, W - 2 * Pad, y + 1, Have, 0);
                    _lines.Add((k, row));
                    y += Row;
                }
            }
            y += 4;
            p.HLine(Pad, y, W - 2 * Pad, PixelUI.PaperDeep);
            y += 4;

            BuildSpec s = BuildSpecs.Of(held);
            /// The cost, wrapped over as many lines as it needs, then one line per tool.
            int cx = Pad;
            foreach ((string id, int n) in s.Cost)
            {
                string part = n + " " + CampOffers.NameOf(id).ToLowerInvariant();
                int pw = PixelText.Width(part, PixelArt.Body);
                // A part that would cross the right margin starts a new line. A part wider than a
                // whole line is still drawn there.
                if (cx + pw > W - Pad) { cx = Pad; y += Row; }
                PixelText.Draw(p, part, PixelArt.Body, cx, y, Count(bag, id) >= n ? Have : Lack, 0);
                cx += pw + 8;
            }
            y += Row;
            foreach (string[] tools in s.Tools)
            {
                // Only the first tool is named, but having any one of them turns the line green.
                if (tools == null || tools.Length == 0) continue;
                string line = Loc.F("Needs {0}", CampOffers.NameOf(tools[0]).ToLowerInvariant());
                PixelText.Draw(p, line, PixelArt.Body, Pad, y, HasTool(bag, tools) ? Have : Lack, 0);
                y += Row;
            }
            string text = why == null ? Loc.T("It can go here") : CampCodes.Words(why);
            PixelText.Draw(p, Fit(text, W - 2 * Pad), PixelArt.Body, Pad, y,
                           why == null ? Have : Lack, 0);
            y += 13;
            string help = Loc.T("Click: set out   R: turn   Q/E: next") + "   "
                          + Controls.Cap(Control.Build) + ": " + Loc.T("away");
            // The help line is held above the bottom edge even when a long cost list spills past
            // the 64 px reserved for details.
            PixelText.Draw(p, Fit(help, W - 2 * Pad), PixelArt.Body, Pad, Mathf.Min(y, _h - Pad - Row),
                           PixelUI.InkFaint, 0);

            // The texture is rebuilt only when the panel size changes. The flip buffer is resized
            // with it so Upload always gets matching lengths.
            if (_texture == null || _texture.width != W || _texture.height != _h)
            {
                if (_texture != null) Destroy(_texture);
                _texture = new Texture2D(W, _h, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                };
                _flipped = new Color32[W * _h];
                _image.texture = _texture;
            }
            PixelPaint.Upload(p, _texture, _flipped);
        }

        /// Whether the bag is short of nothing on the card.
        static bool Affords(CharacterInventory bag, BuildSpec s)
        {
            if (bag == null) return false;
            foreach ((string id, int n) in s.Cost)
                if (Count(bag, id) < n) return false;
            return true;
        }

        static string Fit(string text, int width)
        {
            if (PixelText.Width(text, PixelArt.Body) <= width) return text;
            // One character is trimmed at a time until the text plus "..." fits. It stops at one
            // character, so very narrow widths can still overflow.
            while (text.Length > 1 && PixelText.Width(text + "...", PixelArt.Body) > width)
                text = text.Substring(0, text.Length - 1);
            return text + "...";
        }
    }
}

/*
 * Runs a full-screen pixel page for turning installed mods on and off and for acting on one mod.
 * Each Step reads one frame of input, moves a pen between four zones (banner, list, page, bottom
 * row) and carries out a choice. Paint redraws everything and rebuilds the hit rectangles, the
 * page's button labels and the "Get" table. Step's mouse tests and choices then read what the
 * latest Paint left behind. Per-mod summaries are cached on each Mods.Found object, and thumbnails
 * are cached by file path and last write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Audio;
using Core;
using Games;
using Modding.Bench;
using Newtonsoft.Json.Linq;
using UI.Pixel;
using UnityEngine;

namespace Modding
{
    /// The Mods screen. Left is the list of installed mods, with a check box
    /// per row; right is the picked one's page: its picture, what it holds,
    /// the mods it needs, what is wrong with it and its buttons. A banner
    /// shows while a server's mods are on, and the buttons below open the
    /// Mod bench, the docs, the tools, the folders and the Workshop.
    public sealed class ModsScreen : IPixelGame, IPixelFullScreen
    {
        /// <summary>
        /// Zoom is never below 1, so the divisions below never divide by zero. With no set size the
        /// width follows the screen, for example 1920 px at Zoom 3 gives 640, but it is never under
        /// 480.
        /// </summary>
        public int Zoom => Mathf.Max(1, PixelUI.Scale);
        public int Width => _w <= 0 ? Mathf.Max(480, Mathf.CeilToInt((float)Screen.width / Zoom)) : _w;
        public int Height => _h <= 0 ? Mathf.Max(300, Mathf.CeilToInt((float)Screen.height / Zoom)) : _h;

        /// <summary>
        /// Zero from the default constructor means the size follows the screen.
        /// </summary>
        private readonly int _w, _h;

        /// The game's page on the Workshop
        private const string WorkshopPage = "https://steamcommunity.com/app/STEAM_APP_ID/workshop/";

        /// <summary>
        /// RowH is a list row's pitch in pixels, 2 of which are the gap under the row; MostW caps
        /// the sheet's width.
        /// </summary>
        private const int RowH = 24, MostW = 680;
        /// Hint ids - the two the pad, the keyboard and a click all send
        private const int HintChoose = 1, HintBack = 2;
        /// <summary>
        /// Shrink builds a 56 by 56 array, so this must stay equal to its N or Page's indexing will
        /// read the wrong pixels.
        /// </summary>
        private const int ThumbSize = 56;
        /// <summary>
        /// Drawing buffer handed to PixelPaint.Fresh by reference on every Paint.
        /// </summary>
        private PixelPaint _paint;

        /// Which part of the screen has the pen. The banner only exists while
        /// the game is in somebody else's mods.
        private enum Zone : byte { Banner, List, Page, Bottom }
        /// <summary>
        /// The pen starts in the list; Walk moves it to the bottom row whenever the list is empty.
        /// </summary>
        private Zone _zone = Zone.List;
        /// What the pen points at: the list row, and the button in the
        /// banner, the page or the bottom row
        private int _mod, _at;
        /// Frames stepped: the first is skipped so the window's own size has
        /// landed in Screen
        private int _frames;
        /// <summary>
        /// _top is the first mod index drawn. _shown is how many rows fit; List writes it during
        /// Paint and the wheel code reads it, so it stays 1 until the first paint.
        /// </summary>
        private int _top, _shown = 1;
        private Vector2Int _mouse;
        /// <summary>
        /// Message line drawn by Foot; _saidFor counts the frames it has left and Step lowers it
        /// once a frame.
        /// </summary>
        private string _said;
        private int _saidFor;

        /// <summary>
        /// Rebuilt by List on each paint; rectangle i is mod _top + i, not mod i.
        /// </summary>
        private readonly List<RectInt> _rows = new List<RectInt>();
        private readonly List<RectInt> _bottom = new List<RectInt>();
        private readonly List<RectInt> _page = new List<RectInt>(), _banner = new List<RectInt>();
        /// <summary>
        /// Labels in drawing order, two per row. In the Page zone _at indexes this list, so even
        /// indexes are the left column, left and right flip by one, and up and down move by two.
        /// </summary>
        private readonly List<string> _pageButtons = new List<string>();
        private readonly List<Hint> _hints = new List<Hint>();
        /// <summary>
        /// Filled by NetArt.Hints in Foot with each hint's rectangle and id, then read by
        /// NetArt.Clicked in the next Step.
        /// </summary>
        private readonly List<(RectInt, int)> _hits = new List<(RectInt, int)>();
        /// The "Get ..." buttons: which Workshop item each asks for, and its mod id
        private readonly Dictionary<string, (ulong, string)> _gets = new Dictionary<string, (ulong, string)>();

        /// <summary>
        /// Leaves _w and _h at zero so the size follows the screen.
        /// </summary>
        public ModsScreen() { }

        /// A set size, in place of the screen's own
        public ModsScreen(int w, int h)
        {
            _w = w;
            _h = h;
        }

        /// <summary>
        /// Set by Close and never cleared again in this class.
        /// </summary>
        public bool Done { get; private set; }

        public bool UsesMouse => true;

        public static void Open()
        {
            // Does nothing while any pixel game is already open.
            if (!PixelGameHost.IsOpen) PixelGameHost.Show(new ModsScreen());
        }

        // ---- which mods this is about ------------------------------------

        private static IReadOnlyList<Mods.Found> All => Mods.Installed;

        /// The mod the pen points at in the list
        private Mods.Found Lit => _mod >= 0 && _mod < All.Count ? All[_mod] : null;

        // ---- input -------------------------------------------------------

        public void Step(float dt, in GameInput input)
        {
            // The first Step returns before reading any input.
            if (++_frames < 2) return;             // let the window's own size land
            if (_saidFor > 0) _saidFor--;

            // The id of the footer hint under a click, or -1 when there was no click.
            int hint = input.Click ? NetArt.Clicked(_hits, input.Mouse) : -1;

            // Back is handled before any movement, so a closing frame neither moves the pen nor
            // chooses.
            if (input.Back || hint == HintBack)
            {
                Close();
                return;
            }

            // Snapshot of the pen, compared at the end to decide whether to play the slide sound.
            var was = _zone;
            int wasMod = _mod, wasAt = _at;
            Walk(input);

            // The wheel turns the list
            if (input.Wheel != 0 && All.Count > 0)
            {
                // A positive wheel lowers _top by one and a negative one raises it, clamped to the
                // last index. For example, wheel -1 at _top 3 gives 4. List later clamps _top to
                // Count - shown while drawing.
                _top = Mathf.Clamp(_top - (int)Mathf.Sign(input.Wheel), 0, Mathf.Max(0, All.Count - 1));
                // The pen stays among the rows in view, so the next paint keeps the scroll.
                _mod = Mathf.Clamp(_mod, _top, Mathf.Min(All.Count - 1, _top + _shown - 1));
            }

            // Kept for Foot, which passes it to NetArt.Hints.
            _mouse = input.Mouse;
            // Moving the mouse over anything moves the pen there. A click also chooses, but only
            // when Point found a rectangle under the mouse.
            if (input.MouseMoved || input.Click)
                if (Point(input.Mouse) && input.Click) Choose();

            // Confirm, or a click on the choose hint, acts on wherever the pen is now, after any
            // mouse move above.
            if (input.Confirm || hint == HintChoose) Choose();

            // The sound plays only when the zone, the row or the button actually changed.
            if (_zone != was || _mod != wasMod || _at != wasAt)
                GameSounds.UI("UI/Paper/Slide", 0.2f);
        }

        /// Whatever the mouse is over takes the pen - the list, what is beside
        /// it and what is under it - and says so in the cursor
        private bool Point(Vector2Int mouse)
        {
            // The tests run in this order and the first hit wins. A row hit sets the list index
            // from _top, because _rows holds only the visible rows.
            if (Over(_rows, mouse, out int i)) { _zone = Zone.List; _mod = _top + i; }
            else if (Over(_page, mouse, out i)) Go(Zone.Page, i);
            else if (Over(_bottom, mouse, out i)) Go(Zone.Bottom, i);
            else if (Over(_banner, mouse, out i)) Go(Zone.Banner, i);
            else return false;

            // The hand cursor is requested only when something is under the mouse.
            Cursors.Want(CursorArt.Kind.Hand);
            return true;
        }

        private static bool Over(List<RectInt> rects, Vector2Int mouse, out int i)
        {
            // When nothing contains the point, i ends as rects.Count; callers use it only when the
            // result is true.
            for (i = 0; i < rects.Count; i++) if (rects[i].Contains(mouse)) return true;
            return false;
        }

        private void Walk(in GameInput input)
        {
            // Whether a server's mods are on decides whether the banner can be reached at all.
            bool host = Mods.ServersOn;

            switch (_zone)
            {
                case Zone.List:
                    // Up off the top goes to the host's banner, when there is one
                    if (input.Up) { if (_mod > 0) _mod--; else if (host) Go(Zone.Banner, 0); }
                    // Down off the end goes to the buttons below
                    if (input.Down) { if (_mod < All.Count - 1) _mod++; else Go(Zone.Bottom, 0); }
                    // the mod's own page beside it, when there is one to go onto
                    if (input.Right && Lit != null && _pageButtons.Count > 0) Go(Zone.Page, 0);
                    // With no mods there are no rows to walk, so down or right goes straight to
                    // the bottom row.
                    if (All.Count == 0 && (input.Down || input.Right)) Go(Zone.Bottom, 0);
                    break;

                case Zone.Page:
                    // Up moves one row up the two-column grid, and only when the pen is not
                    // already in the first row.
                    if (input.Up && _at >= 2) _at -= 2;
                    if (input.Down)
                    {
                        // Down to a row that exists, else off the grid to Bottom.Length - 2, which
                        // is "Look again", the button next to "Back".
                        if (_at + 2 < _pageButtons.Count) _at += 2;
                        else Go(Zone.Bottom, Bottom.Length - 2);   // off the bottom, beside its neighbour
                    }
                    // Right works only from the left column and only when a right neighbour
                    // exists. Left from the right column goes to the left one, and left from the
                    // left column goes back to the list. Right takes precedence when both are
                    // pressed.
                    if (input.Right && _at % 2 == 0 && _at + 1 < _pageButtons.Count) _at++;
                    else if (input.Left) { if (_at % 2 == 1) _at--; else _zone = Zone.List; }
                    break;

                case Zone.Bottom:
                    // The bottom row clamps to 0 through 6 and does not wrap.
                    if (input.Left) _at = Mathf.Max(0, _at - 1);
                    if (input.Right) _at = Mathf.Min(Bottom.Length - 1, _at + 1);
                    // Up from the bottom goes to the list, or to the banner when there are no mods
                    // and a server's mods are on.
                    if (input.Up) { if (All.Count > 0) _zone = Zone.List; else if (host) Go(Zone.Banner, 0); }
                    break;

                case Zone.Banner:
                    // If the server's mods went off while the pen was in the banner, it falls back
                    // to the list.
                    if (!host) { _zone = Zone.List; break; }
                    if (input.Left) _at = 0;
                    if (input.Right) _at = 1;
                    // Down from the banner skips an empty list.
                    if (input.Down) { _zone = All.Count > 0 ? Zone.List : Zone.Bottom; }
                    break;
            }

            // Runs after every walk, so _mod is always a valid index, or 0 when the list is empty.
            _mod = Mathf.Clamp(_mod, 0, Mathf.Max(0, All.Count - 1));
            // The list zone is never kept while the list is empty.
            if (_zone == Zone.List && All.Count == 0) Go(Zone.Bottom, 0);
        }

        /// Onto a zone, at one of its buttons
        private void Go(Zone zone, int at)
        {
            // _at is not range-checked here. Page clamps it on its next paint, and Choose clamps
            // it for the bottom row.
            _zone = zone;
            _at = at;
        }

        private void Choose()
        {
            // Acts on the pen's zone; the bottom row is the default.
            switch (_zone)
            {
                case Zone.List:
                    Toggle();
                    break;

                case Zone.Page:
                    // _pageButtons comes from the last paint and may be shorter than _at, so the
                    // index is checked first.
                    if (_at < _pageButtons.Count) PageButton(_pageButtons[_at]);
                    break;

                case Zone.Banner:
                    // _at 0 is "Put mine back" and 1 is "Keep these", matching the order of
                    // BannerButtons.
                    if (_at == 0) { Mods.PutMineBack(); Say("Your own mods are back on."); }
                    else { Mods.KeepThese(); Say("Kept as your own."); }
                    _zone = Zone.List;
                    GameSounds.UI("UI/Paper/Write", 0.35f);
                    break;

                default:
                    // Clamped because _at may still hold an index from another zone.
                    BottomButton(Bottom[Mathf.Clamp(_at, 0, Bottom.Length - 1)]);
                    break;
            }
        }

        // ---- list --------------------------------------------------------

        /// Check it or clear it: everything it needs comes on with it, and
        /// everything that needs it goes off with it
        private void Toggle()
        {
            // Mods with a Problem cannot be switched; the list draws them with a cross instead of
            // a check.
            var found = Lit;
            if (found == null || found.Problem != null) return;

            string id = found.Id;
            bool was = found.On;
            // SwitchWith returns the ids of the other mods switched along with this one; an empty
            // list means only this one changed.
            var pulled = Mods.SwitchWith(id, !was);

            Say(pulled.Count == 0
                ? (was ? Loc.F("{0} is off.", found.Text) : Loc.F("{0} is on.", found.Text))
                : (was ? Loc.F("{0} is off, with what needs it: {1}.", found.Text, TitlesOf(pulled))
                       : Loc.F("{0} is on, with what it needs: {1}.", found.Text, TitlesOf(pulled))));

            // And wherever it sits now, so the pen is still on it
            for (int i = 0; i < All.Count; i++) if (All[i].Id == id) _mod = i;
            GameSounds.UI("UI/Paper/Write", 0.35f);
        }

        // ---- page --------------------------------------------------------

        private void PageButton(string which)
        {
            // Acts on the mod the list pen points at; labels are the same literals that Page puts
            // into _pageButtons.
            var found = Lit;
            if (found == null) return;

            switch (which)
            {
                // Both labels run Toggle, which flips the mod's current state.
                case "Switch on": case "Switch off":
                    Toggle();
                    break;

                case "Open its folder":
                    OpenFolder(found.Path);
                    break;

                // On, with everything it needs
                case "Switch on what it needs":
                    string being = found.Id;
                    // Always switches on, never flips, and brings what it needs with it.
                    var pulled = Mods.SwitchWith(being, true);
                    Say(pulled.Count > 0
                        ? Loc.F("{0} is on, with what it needs: {1}.", found.Text, TitlesOf(pulled))
                        : Loc.F("{0} is on.", found.Text));
                    for (int i = 0; i < All.Count; i++) if (All[i].Id == being) _mod = i;
                    break;

                case "Workshop page":
                    Workshop.OpenPage(found.Workshop);
                    break;

                case "Update":
                    // The message is shown only when Workshop.Get returns something.
                    if (Workshop.Get(found.Workshop, found.Text) != null)
                        Say(Loc.F("Checking {0} for an update.", found.Text));
                    break;

                // Switched off first, when it is on
                case "Unsubscribe":
                    // Uses Mods.Switch, not SwitchWith, so mods that need this one are not
                    // switched off here.
                    if (found.On) Mods.Switch(found.Id, false);
                    if (Workshop.Unsubscribe(found.Workshop))
                        Say(Loc.F("Unsubscribed from {0}: Steam removes it when the game closes.", found.Text));
                    break;

                default:
                    // Any other label is a "Get ..." button. _gets maps the label to the Workshop
                    // item id (Item1) and the needed mod's id (Item2), and is rebuilt by each
                    // Page.
                    if (_gets.TryGetValue(which, out var wants) && Workshop.Get(wants.Item1, wants.Item2) != null)
                        Say(Loc.F("Getting {0} from the Workshop: it comes in once it is down.", wants.Item2));
                    break;
            }
        }

        /// <summary>
        /// First mod with a matching id, or null when none matches.
        /// </summary>
        private static Mods.Found FoundIn(IReadOnlyList<Mods.Found> all, string id)
        {
            foreach (var f in all) if (f.Id == id) return f;
            return null;
        }

        /// <summary>
        /// Turns ids into titles joined by commas, keeping the raw id when nothing matches. For
        /// example, ["a","zz"] with only "a" installed as "Alpha" gives "Alpha, zz".
        /// </summary>
        private static string TitlesOf(List<string> ids)
        {
            var bits = new List<string>();
            foreach (string id in ids)
            {
                Mods.Found f = null;
                // No break, so with duplicate ids the last match wins.
                foreach (var x in All) if (x.Id == id) f = x;
                bits.Add(f != null ? f.Title : id);
            }

            return string.Join(", ", bits);
        }

        // ---- text and sizes ----------------------------------------------

        private static (string, bool, ulong) NeedShown(ModNeeds.Need need)
        {
            // Returns a label, whether the need is met, and a Workshop id to fetch or 0. The
            // checks run in order: missing, too old, off, then can't load. Only the first two can
            // carry an id, so only those get a "Get" button. For example, needing x 2.0 with x 1.5
            // installed gives "X 2.0 - 1.5 is here" and false.
            Mods.Found have = null;
            foreach (var f in All) if (f.Id == need.Id) have = f;

            // The required version is appended only when the need names one.
            string name = (have != null ? have.Title : need.Id)
                + (need.Version != null ? " " + need.Version : "");

            if (have == null) return (name + " - " + Loc.T("missing"), false, need.Workshop);
            if (!ModNeeds.AtLeast(have.Version, need.Version))
                return (name + " - " + Loc.F("{0} is here", string.IsNullOrEmpty(have.Version) ? "?" : have.Version), false,
                    need.Workshop != 0 ? need.Workshop : have.Workshop);
            if (!have.On) return (name + " - " + Loc.T("off"), false, 0);
            if (have.Problem != null || have.Unmet != null) return (name + " - " + Loc.T("can't load"), false, 0);
            return (name, true, 0);
        }

        // ---- bottom buttons ----------------------------------------------

        private void BottomButton(string which)
        {
            // Labels here must match the Bottom array exactly; anything unmatched falls to the
            // default.
            switch (which)
            {
                case "Mod bench":
                    // Close runs first so Done is set before the bench opens.
                    Close();
                    ModBench.Open();
                    break;

                case "Docs":
                    Close();
                    ModBench.OpenWithDocs();
                    break;

                // The tools beside the game where they are, else exported to
                // the player's own data
                case "Modding tools":
                    // A ModKit folder beside the game's data folder, using "." if GetDirectoryName
                    // returns null.
                    string folder = Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? ".", "ModKit");
                    // The presence of modkit.json decides which folder is used; otherwise the kit
                    // is exported under persistent data and that folder is opened.
                    if (!File.Exists(Path.Combine(folder, "modkit.json")))
                    {
                        folder = Path.Combine(Application.persistentDataPath, "ModKit");
                        ModKit.Export(folder);
                    }
                    OpenFolder(folder);
                    break;

                case "Mods folder":
                    string mods = Path.Combine(Application.persistentDataPath, "Mods");
                    // CreateDirectory does nothing if the folder already exists, so the open never
                    // points at a missing folder.
                    Directory.CreateDirectory(mods);
                    OpenFolder(mods);
                    break;

                case "Workshop":
                    Workshop.Open(WorkshopPage);
                    break;

                // Reads the mods again, so one dropped in the folder shows
                // without leaving
                case "Look again":
                    LookAgain();
                    break;

                // "Back" lands here, along with any label not listed above.
                default:
                    Close();
                    break;
            }
        }

        private void LookAgain()
        {
            // Remembers the picked mod's id and the count, so the pen can find it again and new
            // mods can be counted.
            string was = Lit?.Id;
            int before = All.Count;
            Mods.Reload();

            // Falls back to the first row when the picked mod is no longer there.
            _mod = 0;
            for (int i = 0; i < All.Count; i++) if (All[i].Id == was) _mod = i;
            // This is a count difference, so removing mods gives zero or less and reads as nothing
            // new. For example, 5 before and 7 after gives "2 new mods found."
            int found = All.Count - before;
            Say(found > 0 ? (found == 1 ? Loc.T("1 new mod found.") : Loc.F("{0} new mods found.", found)) : Loc.T("Looked again: nothing new."));
            GameSounds.UI("UI/Paper/Slide", 0.4f);
        }

        private static void OpenFolder(string path)
        {
            Application.OpenURL("file:///" + path.Replace('\\', '/'));
        }

        private void Say(string words)
        {
            _said = words;
            // 240 frames, about four seconds at 60 steps a second.
            _saidFor = 4 * 60;
        }

        private void Close()
        {
            Done = true;
            GameSounds.UI("UI/Paper/Fold", 0.35f);
        }

        // ---- the picture -------------------------------------------------

        public PixelPaint Paint()
        {
            // The whole picture is redrawn each paint over a night fill.
            var p = PixelPaint.Fresh(ref _paint, Width, Height);
            p.Fill(0, 0, p.W, p.H, NetArt.Night);
            // Banner adds rectangles only while a server's mods are on, so _banner is cleared
            // here; otherwise stale banner rectangles would keep catching the mouse.
            _hits.Clear();
            _banner.Clear();

            // The sheet is at most 680 wide with a 4 px margin, and centred. At Width 480 it is
            // 472 wide at x 4.
            int wide = Mathf.Min(MostW, Width - 8);
            var sheet = new RectInt((Width - wide) / 2, 4, wide, Height - 8);
            NetArt.Sheet(p, sheet);
            int y = NetArt.Title(p, "Mods", sheet);
            int x = sheet.x + 14, right = sheet.xMax - 14;

            // Broken mods are counted apart and never as on, so "on" counts only loadable mods
            // that are switched on.
            int on = 0, broken = 0;
            foreach (var f in All)
            {
                if (f.Problem != null) broken++;
                else if (f.On) on++;
            }
            // With no mods the counter is empty, so only a thin parchment patch is drawn.
            string said = All.Count == 0 ? "" : Loc.F("{0} on of {1}", on, All.Count) + (broken > 0 ? "  " + Loc.F("{0} broken", broken) : "");
            int w = TypedText.Width(said, PixelArt.Body);
            p.Fill(right - w - 6, sheet.y + 9, w + 8, 11, MapInk.Parchment);
            TypedText.Draw(p, said, PixelArt.Body, right - w, sheet.y + 10, broken > 0 ? PopupArt.Rubric : MapInk.InkLight);

            // The host's banner, when the game is in their mods
            if (Mods.ServersOn) y = Banner(p, x, y, right - x) + 4;

            // The Workshop downloads under way, above the lists
            y = Downloads(p, x, y, right - x);

            // Top of the bottom button row: the sheet's foot minus 22 for the hints, 18 for the
            // buttons and a gap of 10.
            int buttons = sheet.yMax - 22 - 18 - 10;
            // The list gets 52% of the inner width, for example 339 of 652. The page gets the rest
            // minus a 10 px gutter; both end 8 above the buttons.
            int listw = (right - x) * 52 / 100;
            List(p, new RectInt(x, y, listw, buttons - 8 - y));
            Page(p, new RectInt(x + listw + 10, y, right - x - listw - 10, buttons - 8 - y));

            // The bottom row and footer are drawn last, after List and Page have settled the pen.
            Buttons(p, x, buttons, right - x);
            Foot(p, sheet, x, right);
            return p;
        }

        /// The banner while a server's mods are on, with its two buttons
        private int Banner(PixelPaint p, int x, int y, int w)
        {
            // The bar spreads 4 px beyond the content on each side and is 22 tall.
            var bar = new RectInt(x - 4, y, w + 8, 22);
            p.Fill(bar.x, bar.y, bar.width, bar.height, MapInk.ParchmentShade);
            p.VLine(bar.x, bar.y, bar.height, PopupArt.Gilt);
            PixelText.Draw(p, "A server's mods are on in place of yours.", PixelArt.Body, x + 4, y + 6, MapInk.Ink);

            int bw = 92, gap = 6;
            // Two 92-wide buttons sit against the right edge with a 6 px gap; button 0 is drawn as
            // the main one.
            int bx = x + w - bw * 2 - gap;
            for (int i = 0; i < BannerButtons.Length; i++)
            {
                var r = new RectInt(bx + i * (bw + gap), y + 2, bw, 18);
                _banner.Add(r);
                NetArt.Button(p, r, BannerButtons[i], _zone == Zone.Banner && _at == i, true, i == 0);
            }

            // Returns the y under the bar; Paint adds 4 more.
            return y + bar.height;
        }

        /// The Workshop downloads under way, three at most, one row each
        private int Downloads(PixelPaint p, int x, int y, int w)
        {
            // Finished fetches are skipped, and past three shown the loop keeps going but draws
            // nothing.
            int shown = 0;
            foreach (var got in Workshop.Gettings)
            {
                if (got.State == Workshop.Fetch.Done || shown >= 3) continue;

                // The heading is drawn only once, above the first row shown.
                if (shown == 0) { PixelText.Draw(p, "Downloading from the Workshop", PixelArt.Caps, x, y, PopupArt.Rubric); y += 14; }

                shown++;
                string name = !string.IsNullOrEmpty(got.Name) ? got.Name : Loc.F("Workshop item {0}", got.Id);
                // A failed fetch shows Steam's reason in place of the bar.
                bool failed = got.State == Workshop.Fetch.Failed;
                ModsJoinSheet.Mark(p, x + 2, y + 2, failed ? ModsJoinSheet.Need.Failed : ModsJoinSheet.Need.Getting);
                TypedText.DrawLine(p, TypedText.Fit(name, PixelArt.Body, w / 3), PixelArt.Body, x + 14, y, MapInk.Ink);

                // The bar starts after a name column a third of the width wide.
                int barx = x + 14 + w / 3 + 8, barw = 120;
                if (failed) TypedText.Draw(p, TypedText.Fit(Loc.F("Steam couldn't get it: {0}", got.Problem), PixelArt.Body, x + w - barx),
                    PixelArt.Body, barx, y, PopupArt.Rubric);
                else
                {
                    ModsJoinSheet.Bar(p, barx, y + 2, barw, got.Part, got.Total != 0);
                    // Part is shown as a whole percent, for example 0.425 gives "42%". With Total
                    // at 0 the text reads "Waiting for Steam" and the bar is told the size is
                    // unknown.
                    string left = got.Total > 0
                        ? Mathf.FloorToInt(got.Part * 100) + "%  " + Loc.F("{0} of {1}", ModsJoinSheet.Size(got.Bytes), ModsJoinSheet.Size(got.Total))
                        : Loc.T("Waiting for Steam");
                    TypedText.DrawLine(p, left, PixelArt.Body, barx + barw + 6, y, MapInk.InkLight);
                }

                y += 13;
            }

            // A rule under the rows, only when any were drawn.
            if (shown > 0)
            {
                p.HLine(x, y + 1, w, MapInk.InkFaint);
                y += 6;
            }

            // When a download has come in
            if (Workshop.Arrived)
            {
                PixelText.Draw(p, "Downloaded - loading it in.", PixelArt.Body, x, y, PopupArt.GiltDark);
                y += 13;
            }

            return y;
        }

        /// The names, each with a check beside it
        private void List(PixelPaint p, RectInt r)
        {
            // Rebuilt on each paint. When the list is empty it stays empty, so the mouse can never
            // land on a row.
            _rows.Clear();

            if (All.Count == 0)
            {
                PixelText.Draw(p, "No mods yet.", PixelArt.Caps, r.x, r.y + 4, MapInk.Ink);
                PixelText.Draw(p, "Make one in the Mod bench, subscribe to some on the Workshop, or drop a mod's folder in the Mods folder and press Look again.",
                    PixelArt.Body, r.x, r.y + 22, MapInk.InkLight, r.width);
                return;
            }

            // At least one row. For example, a height of 200 fits 8 rows.
            int shown = Mathf.Max(1, r.height / RowH);
            _shown = shown;
            // Scrolls just enough to keep _mod in view. With _top 0, 8 shown and _mod 10, _top
            // becomes 3.
            if (_mod < _top) _top = _mod;
            else if (_mod >= _top + shown) _top = _mod - shown + 1;
            // Keeps the last page full, which also pulls back a wheel that scrolled past Count -
            // shown.
            _top = Mathf.Clamp(_top, 0, Mathf.Max(0, All.Count - shown));

            int y = r.y;
            for (int i = _top; i < All.Count && i < _top + shown; i++)
            {
                var f = All[i];
                // Each row reaches 4 px left of the list area so the highlight frames the check
                // box.
                var row = new RectInt(r.x - 4, y, r.width + 4, RowH - 2);
                _rows.Add(row);

                bool picked = i == _mod;
                // Picked rows always show as picked, but only glow while the list holds the pen.
                bool lit = picked && _zone == Zone.List;
                NetArt.RowGround(p, row, picked, true, lit);

                int cx = r.x + 8, cy = y + 5;
                // A broken mod gets an 11 px red box with two crossing diagonals instead of a
                // check.
                if (f.Problem != null)
                {
                    p.Frame(cx, cy, 11, 11, PopupArt.Rubric, 0);
                    p.Fill(cx + 1, cy + 1, 9, 9, PixelUI.PaperLight);
                    for (int k = 2; k < 9; k++)
                    {
                        p.Set(cx + k, cy + k, PopupArt.Rubric);
                        p.Set(cx + 10 - k, cy + k, PopupArt.Rubric);
                    }
                }
                else NetArt.Check(p, cx, cy, f.On, lit);

                int tx = cx + 17;
                var mod = LoadedOf(f);
                // A Problem or Unmet counts as one problem; otherwise the loaded mod's problem
                // count is used, or 0 when it is not loaded.
                int broken = f.Problem != null || f.Unmet != null ? 1 : mod != null ? mod.Problems.Count : 0;
                // Tag precedence: Can't load, Not loaded, problem count, then On or Off.
                string tag = f.Problem != null ? Loc.T("Can't load") : f.Unmet != null ? Loc.T("Not loaded") :
                    broken > 0 ? (broken == 1 ? Loc.T("1 problem") : Loc.F("{0} problems", broken)) :
                    f.On ? Loc.T("On") : Loc.T("Off");
                var tagInk = broken > 0 ? PopupArt.Rubric : f.On ? PixelUI.Moss : MapInk.InkLight;
                int tagw = TypedText.Width(tag, PixelArt.Body);
                // The title is fitted so it leaves room for the tag plus 30 px.
                TypedText.DrawLine(p, TypedText.Fit(f.Title, PixelArt.Body, r.xMax - tx - tagw - 30), PixelArt.Body, tx, y + 3, NetArt.RowInk(picked, true));
                TypedText.DrawLine(p, tag, PixelArt.Body, r.xMax - 4 - tagw, y + 3, tagInk);

                // Its version and what it holds, and where it came from
                string bits = (string.IsNullOrEmpty(f.Version) ? "" : f.Version + "  ") + Adds(f);
                TypedText.DrawLine(p, TypedText.Fit(bits, PixelArt.Body, r.xMax - tx - 54), PixelArt.Body, tx, y + 13, MapInk.InkLight);

                // "Workshop" or "Folder" follows FromWorkshop, which needs both an id and a
                // Workshop content path.
                string where = FromWorkshop(f) ? Loc.T("Workshop") : Loc.T("Folder");
                int ww = TypedText.Width(where, PixelArt.Body);
                TypedText.DrawLine(p, where, PixelArt.Body, r.xMax - 4 - ww, y + 13, MapInk.InkFaint);

                y += RowH;
            }

            // A scroll bar beside it, when the list does not fit
            if (All.Count > shown)
            {
                // The thumb's height is proportional to the visible share, at least 8. For
                // example, barh 200 with 8 of 20 shown gives 80; at _top 6 it sits 2 + 120 × 6 /
                // 12 = 62 below r.y.
                int barh = r.height - 4;
                int tall = Mathf.Max(8, barh * shown / All.Count);
                int slot = r.y + 2 + (barh - tall) * _top / Mathf.Max(1, All.Count - shown);
                p.VLine(r.xMax + 3, r.y + 2, barh, MapInk.InkFaint);
                p.Fill(r.xMax + 2, slot, 3, tall, MapInk.InkLight);
            }
        }

        // ---- the thumbnails ----------------------------------------------

        private static readonly string[] Bottom = { "Mod bench", "Docs", "Modding tools", "Mods folder", "Workshop", "Look again", "Back" };
        /// <summary>
        /// Order matters: Choose treats _at 0 as put back and 1 as keep.
        /// </summary>
        private static readonly string[] BannerButtons = { "Put mine back", "Keep these" };

        /// <summary>
        /// Keyed by file path, holding the write time seen and the pixels. Null pixels are stored
        /// too, so a file that failed to load is not retried until its time changes.
        /// </summary>
        private static readonly Dictionary<string, (DateTime, Color32[])> Thumbs = new();

        /// <summary>
        /// Per-mod summary, filled lazily: Holds when created, Named by Things, and Adds with its
        /// language by Adds.
        /// </summary>
        private sealed class About
        {
            public ModHolds Holds;                        // What it changes in the game
            public List<(string, bool)> Named;            // weapons and armour, named
            public string Language, Adds;                 // The line, cached per language
        }

        /// <summary>
        /// Keyed by the Found object itself, not its id, so a different Found for the same mod gets
        /// a fresh About.
        /// </summary>
        private static readonly ConditionalWeakTable<Mods.Found, About> Abouts = new();

        /// <summary>
        /// Runs at Unity's subsystem registration, before any scene loads, so the static cache
        /// starts empty on each play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetThumbs() => Thumbs.Clear();

        // ---- the page they open on ---------------------------------------

        /// One mod's thumbnail, shrunk to a square and held until its file
        /// changes.
        private static Color32[] ThumbOf(Mods.Found f)
        {
            // A mod with no Thumb path shows no picture and the title moves to the left edge.
            string path = f.Thumb;
            if (path == null) return null;

            var time = File.GetLastWriteTimeUtc(path);
            // A cache hit needs the same path and the same write time; a newer file is loaded
            // again.
            if (Thumbs.TryGetValue(path, out var hit) && hit.Item1 == time) return hit.Item2;

            Color32[] pixels = null;
            // Any exception while loading or shrinking leaves the pixels null, so the page simply
            // shows no picture. The texture is destroyed once its pixels are copied.
            try
            {
                var tex = ModPictures.Load(path);
                pixels = Shrink(tex.GetPixels32(), tex.width, tex.height);
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception) { }

            Thumbs[path] = (time, pixels);
            return pixels;
        }

        /// The picture fitted into a square and averaged down to it - shrinking
        /// by throwing pixels away changes what it shows
        private static Color32[] Shrink(Color32[] src, int w, int h)
        {
            // The output square; must match ThumbSize.
            const int N = 56;
            var dst = new Color32[N * N];
            // Scales so the longer side fills the square. A 200×100 picture gives step 3.57, an
            // output of 56×28, and a bottom margin of 14.
            float step = Mathf.Max(w, h) / (float)N;          // the longer side fills the square
            int ow = Mathf.Max(1, Mathf.RoundToInt(w / step)), oh = Mathf.Max(1, Mathf.RoundToInt(h / step));
            int left = (N - ow) / 2, bottom = (N - oh) / 2;

            for (int y = 0; y < oh; y++)
            for (int x = 0; x < ow; x++)
            {
                // Each output pixel averages a source block at least one pixel wide, clipped to
                // the image.
                int sx0 = Mathf.FloorToInt(x * step), sx1 = Mathf.Min(w, Mathf.Max(sx0 + 1, Mathf.FloorToInt((x + 1) * step)));
                int sy0 = Mathf.FloorToInt(y * step), sy1 = Mathf.Min(h, Mathf.Max(sy0 + 1, Mathf.FloorToInt((y + 1) * step)));
                float r = 0, g = 0, b = 0, a = 0;
                for (int sy = sy0; sy < sy1; sy++)
                for (int sx = sx0; sx < sx1; sx++)
                {
                    // GetPixels32 rows run from the bottom up, so source row sy is read from h - 1
                    // - sy, making output row 0 the top as Page draws it.
                    var c = src[(h - 1 - sy) * w + sx];        // the picture comes out upside down
                    // An alpha-weighted average: transparent pixels add nothing, so they cannot
                    // darken the edges. The result is opaque, or fully transparent when the whole
                    // block was.
                    float ca = c.a / 255f;
                    r += c.r * ca; g += c.g * ca; b += c.b * ca; a += ca;
                }
                dst[(bottom + y) * N + left + x] = a > 0 ? new Color32((byte)(r / a), (byte)(g / a), (byte)(b / a), 255) : default;
            }
            return dst;
        }

        /// The picked mod's page: its picture and name, what it holds, what it
        /// needs, what is wrong with it, what it adds, and its buttons.
        private void Page(PixelPaint p, RectInt r)
        {
            // Both lists are rebuilt here, and the mouse and Choose read them until the next
            // paint.
            _page.Clear();
            _pageButtons.Clear();
            p.VLine(r.x - 6, r.y, r.height, MapInk.InkFaint);

            var f = Lit;
            // With no mod picked only the divider is drawn and no page buttons exist.
            if (f == null) return;

            int x = r.x + 2, y = r.y, width = r.width - 4;

            // Its own picture beside its name, where it has one
            int textx = x;
            var thumb = ThumbOf(f);
            // The thumbnail is copied pixel by pixel, skipping transparent ones so the parchment
            // shows through.
            if (thumb != null)
            {
                p.Frame(x - 1, y - 1, ThumbSize + 2, ThumbSize + 2, MapInk.InkFaint, 1);
                for (int ty = 0; ty < ThumbSize; ty++)
                for (int tx = 0; tx < ThumbSize; tx++)
                    if (thumb[ty * ThumbSize + tx].a > 0) p.Set(x + tx, y + ty, thumb[ty * ThumbSize + tx]);
                textx = x + ThumbSize + 7;
            }

            TypedText.Draw(p, TypedText.Fit(f.Title, PixelArt.Caps, width - (textx - x)), PixelArt.Caps, textx, y, PopupArt.Rubric);
            string bits = string.Join("   ", new List<string>(Bits(f)));
            TypedText.Draw(p, TypedText.Fit(bits, PixelArt.Body, width - (textx - x)), PixelArt.Body, textx, y + 16, MapInk.InkLight);
            // Below the 56 px picture plus 6, or 29 below the title when there is no picture.
            y += textx != x ? ThumbSize + 6 : 29;

            var lines = new List<string>();
            if (f.Problem != null) lines.Add(f.Problem);
            if (f.Unmet != null) lines.Add(Loc.F("Not loaded: it {0}.", f.Unmet));
            var mod = LoadedOf(f);
            if (mod != null) lines.AddRange(mod.Problems);

            // "Open its folder" is always there; the switch button appears only for a mod that can
            // load.
            if (f.Problem == null) _pageButtons.Add(f.On ? "Switch off" : "Switch on");
            _pageButtons.Add("Open its folder");
            // Update and Unsubscribe only for what came from the Workshop
            if (FromWorkshop(f) && f.Workshop > 1) { _pageButtons.Add("Update"); _pageButtons.Add("Workshop page"); _pageButtons.Add("Unsubscribe"); }
            else if (f.Workshop > 1) _pageButtons.Add("Workshop page");

            // A mod that was not loaded for want of another that is here but
            // off can switch it on from here
            if (f.Unmet != null
                && f.Needs.Exists(n => FoundIn(All, n.Id) is Mods.Found have && !have.On))
                _pageButtons.Add("Switch on what it needs");

            // A mod named but not there, with somewhere to ask for it from
            _gets.Clear();
            foreach (var need in f.Needs)
            {
                var (_, have, id) = NeedShown(need);
                // Met needs, and unmet ones with no id to fetch, get no button.
                if (have || id == 0) continue;

                string get = Loc.F("Get {0}", need.Id);
                _gets[get] = (id, need.Id);
                _pageButtons.Add(get);
            }

            // Two buttons per row, so 5 buttons make 3 rows. floor is where the button block
            // starts, and the text sections stop 22 above it.
            int rows = (_pageButtons.Count + 1) / 2;
            int floor = r.yMax - rows * 21 - 2;

            var about = AboutOf(f).Holds;
            // "Holds" is drawn only when the mod holds something and there is room.
            if (about.Any && y < floor - 22)
            {
                PixelText.Draw(p, "Holds", PixelArt.Body, x, y, MapInk.Ink);
                y += 11;
                // The Adds summary, plus its languages when it has any, wrapped to the page width.
                foreach (string held in TypedText.Wrap(Adds(f) + (about.Languages.Count > 0 ? "  " + Loc.F("Languages: {0}", string.Join(", ", about.Languages)) : ""), PixelArt.Body, width - 4))
                {
                    if (y > floor - 22) break;
                    TypedText.DrawLine(p, held, PixelArt.Body, x + 4, y, MapInk.InkLight);
                    y += 10;
                }
                y += 4;
            }

            // What it needs, each framed in its own colour - found or not
            if (f.Needs.Count > 0 && y < floor - 22)
            {
                PixelText.Draw(p, "Needs", PixelArt.Body, x, y, MapInk.Ink);
                y += 11;
                const int pad = 4;
                int cx = x + 4;
                foreach (var need in f.Needs)
                {
                    var (name, have, _) = NeedShown(need);
                    name = TypedText.Fit(name, PixelArt.Body, width - 12);
                    int tagw = TypedText.Width(name, PixelArt.Body) + pad * 2;
                    // Need tags flow left to right. A tag that would pass the right edge starts a
                    // new line, unless it is already first on its line.
                    if (cx > x + 4 && cx + tagw > x + width) { cx = x + 4; y += 14; }

                    if (y > floor - 22) break;
                    // Met needs get a light frame and unmet ones a red frame, using the flag from
                    // NeedShown.
                    var body = have ? MapInk.InkLight : PopupArt.Rubric;
                    p.Frame(cx, y - 2, tagw, 13, body, 1);
                    TypedText.DrawLine(p, name, PixelArt.Body, cx + pad, y, have ? MapInk.Ink : PopupArt.RubricDark);
                    cx += tagw + 4;
                }
                y += 18;
            }

            if (lines.Count > 0)
            {
                PixelText.Draw(p, "What's wrong", PixelArt.Body, x, y, PopupArt.Rubric);
                y += 11;
                foreach (string line in lines)
                    foreach (string lineText in TypedText.Wrap("- " + line, PixelArt.Body, width))
                    {
                        // This break leaves only the current problem's wrapped lines; later
                        // problems still get a chance until y passes the limit again.
                        if (y > floor - 22) break;
                        TypedText.DrawLine(p, lineText, PixelArt.Body, x, y, PopupArt.RubricDark);
                        y += 10;
                    }
                y += 4;
            }

            // Its weapons and armour by name, while there is room; the rest
            // are counted
            var things = Things(f);
            // The Adds list needs only 12 px of room to start, less than the other sections.
            if (things.Count > 0 && y < floor - 12)
            {
                PixelText.Draw(p, "Adds", PixelArt.Body, x, y, MapInk.Ink);
                y += 11;
                for (int i = 0; i < things.Count; i++)
                {
                    // Near the floor, with more than one item left, it writes "and N more" and
                    // stops; the final item is always drawn by name. With 10 items and room
                    // running out at i 6, it reads "and 4 more".
                    if (y > floor - 20 && i < things.Count - 1) { TypedText.Draw(p, Loc.F("and {0} more", things.Count - i), PixelArt.Body, x + 4, y, MapInk.InkFaint); break; }
                    TypedText.DrawLine(p, TypedText.Fit(Shown(things[i]), PixelArt.Body, width - 4), PixelArt.Body, x + 4, y, MapInk.InkLight);
                    y += 11;
                }
            }

            // 21 px per button row (18 tall plus a 3 gap), placed so the last row ends at r.yMax.
            int bar = r.yMax - rows * 21 + 3;
            int w = (width - 4) / 2;
            for (int i = 0; i < _pageButtons.Count; i++)
            {
                // i % 2 picks the column and i / 2 the row.
                var btn = new RectInt(x + i % 2 * (w + 4), bar + i / 2 * 21, w, 18);
                _page.Add(btn);
                // Only the Unsubscribe button is drawn as the cutting kind.
                NetArt.Button(p, btn, _pageButtons[i], _zone == Zone.Page && _at == i, /*hot*/ true, /*main*/ i == 0, /*cut*/ _pageButtons[i] == "Unsubscribe");
            }

            // After the list is rebuilt, _at is pulled back into range so the keyboard never
            // points past the last button.
            if (_zone == Zone.Page) _at = Mathf.Clamp(_at, 0, Mathf.Max(0, _pageButtons.Count - 1));
        }

        private void Buttons(PixelPaint p, int x, int y, int w)
        {
            _bottom.Clear();
            // Each as wide as its label, with what is left shared out equally
            int gap = 5, n = Bottom.Length;
            // width is what remains after the gaps; wants is every label's width plus 8 px of
            // padding.
            int width = w - gap * (n - 1), wants = 0, at = x;
            for (int i = 0; i < n; i++) wants += PixelText.Width(Bottom[i], PixelArt.Caps) + 8;
            // Spare width is shared equally, so each button grows by the same amount.
            int share = Mathf.Max(0, width - wants) / n;
            for (int i = 0; i < n; i++)
            {
                // If the labels do not fit, every button falls back to an equal width / n.
                int bw = wants > width ? width / n : PixelText.Width(Bottom[i], PixelArt.Caps) + 8 + share;
                var btn = new RectInt(at, y, bw, 18);
                at += bw + gap;
                _bottom.Add(btn);
                NetArt.Button(p, btn, Bottom[i], _zone == Zone.Bottom && _at == i, /*hot*/ true, /*main*/ i == 0);
            }
        }

        private void Foot(PixelPaint p, RectInt sheet, int left, int right)
        {
            // The message shows until its frames run out, fitted to half the sheet's inner width.
            if (_said != null && _saidFor > 0)
                TypedText.Draw(p, TypedText.Fit(_said, PixelArt.Body, (right - left) / 2), PixelArt.Body, left, sheet.yMax - 20, PopupArt.GiltDark);

            _hints.Clear();
            bool pad = MenuInput.Pad;
            // The choose hint names what Choose would do: switch a loadable mod in the list, or
            // just "Choose" elsewhere.
            string choose = _zone == Zone.List && Lit != null && Lit.Problem == null
                ? (Lit.On ? "Switch off" : "Switch on") : "Choose";
            // Pad button caps or keyboard names, depending on MenuInput.Pad; the ids are the ones
            // Step tests.
            _hints.Add(new Hint(pad ? Core.Pad.Cap(PadButton.South) : "Enter", choose, HintChoose));
            _hints.Add(new Hint(pad ? Core.Pad.Cap(PadButton.East) : "Esc", "Back", HintBack));

            int width = 0;
            // The hints are right-aligned. Each one's width plus 10 is summed, then the last 10
            // are given back.
            foreach (var h in _hints) width += NetArt.HintWidth(h) + 10;
            NetArt.Hints(p, right - width + 10, sheet.yMax - 22, width, _hints, _hits, _mouse);
        }

        // ---- one mod in one line -----------------------------------------

        private static Mods.Mod LoadedOf(Mods.Found f)
        {
            // The loaded mod with the same id, or null when it was not loaded.
            foreach (var m in Mods.Loaded) if (m.Id == f.Id) return m;
            return null;
        }

        /// <summary>
        /// Needs a nonzero Workshop id and a path inside a workshop/content folder; slashes are
        /// made uniform before the test.
        /// </summary>
        private static bool FromWorkshop(Mods.Found f) => f.Workshop != 0 && f.Path.Replace('\\', '/').Contains("/workshop/content/");

        /// <summary>
        /// Version and author only when present; the source is always given.
        /// </summary>
        private static IEnumerable<string> Bits(Mods.Found f)
        {
            if (!string.IsNullOrEmpty(f.Version)) yield return Loc.F("Version {0}", f.Version);
            if (!string.IsNullOrEmpty(f.Author)) yield return Loc.F("by {0}", f.Author);
            yield return FromWorkshop(f) ? Loc.T("from the Workshop") : Loc.T("from the Mods folder");
        }

        // ---- what a mod includes - as cute bits, not as file contents ----

        private static About AboutOf(Mods.Found f) => Abouts.GetValue(f, x => new About { Holds = ModHolds.Of(x.Path, x.Manifest) });

        /// Its weapons and armour by name, each marked where it changes an
        /// existing one. Cached with the rest
        private static List<(string name, bool changes)> Things(Mods.Found f)
        {
            // Named is built once per About and reused after that, even if the manifest changes.
            var about = AboutOf(f);
            if (about.Named != null) return about.Named;

            about.Named = new List<(string, bool)>();
            Add(about.Named, f.Manifest?["weapons"] as JArray);
            // "armour" is read first, with "armor" as a fallback.
            Add(about.Named, (f.Manifest?["armour"] ?? f.Manifest?["armor"]) as JArray);

            return about.Named;
        }

        /// An entry that changes an existing one names it in "changes"; its
        /// own title, else its name spaced out, is what is shown
        private static void Add(List<(string, bool)> list, JArray entries)
        {
            // A missing array adds nothing; entries that are not objects are skipped.
            if (entries == null) return;
            foreach (var token in entries)
            {
                if (token is not JObject x) continue;
                string changes = ModRead.Text(x, "changes");
                string title = ModRead.Text(x, "title");
                if (title == null)
                {
                    string name = ModRead.Text(x, "name");
                    title = name != null ? ModRead.Spaced(name) : null;
                }
                // A changing entry is shown by its title, else by the spaced name it changes. A
                // new entry needs a title or a name, otherwise it is dropped.
                if (changes != null) list.Add((title ?? ModRead.Spaced(changes), true));
                else if (title != null) list.Add((title, false));
            }
        }

        /// <summary>
        /// Changing entries are shown with "Changes our" and their name.
        /// </summary>
        private static string Shown((string name, bool changes) thing) =>
            !thing.changes ? thing.name : Loc.F("Changes our {0}", thing.name);

        private static string Adds(Mods.Found f)
        {
            var about = AboutOf(f);
            // Cached per language and rebuilt when Loc.Language changes.
            if (about.Adds != null && about.Language == Loc.Language) return about.Adds;

            var bits = new List<string>();
            // Each part gives a count, a singular key and a plural format. A count of 1 uses the
            // singular key; any other count uses the plural format with the number.
            foreach (var (count, one, many) in about.Holds.Parts())
                bits.Add(count == 1 ? Loc.T(one) : Loc.F(many, count));
            about.Language = Loc.Language;
            // The language is stored with the line, and a mod holding nothing reads "Nothing in it
            // yet".
            return about.Adds = bits.Count > 0 ? string.Join(", ", bits) : Loc.T("Nothing in it yet");
        }
    }
}

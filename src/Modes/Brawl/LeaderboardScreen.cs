/*
 * Shows the online leaderboards as a full-screen pixel sheet with one tab per board, fetching each
 * board over HTTP and caching it in static state. Opening clears that cache and asks for the first
 * board. Step moves between tabs by key or mouse and asks for any board not yet heard. Fetch runs
 * as a coroutine through RankedClient, turns the "players" array into rows with Read and stores
 * them in Heard. Paint redraws everything each frame, and Tabs records the hit rectangles that the
 * next Step tests the mouse against.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;
using Core;
using Games;
using UI.Pixel;

namespace Modes.Brawl
{
    /// <summary>The online leaderboards, as inked boards.</summary>
    public sealed class LeaderboardScreen : IPixelGame, IPixelFullScreen
    {
        /// <summary>A board, and the column its number belongs to.</summary>
        private struct Board
        {
            /// <summary>
            /// Id picks the request (the "ranked" endpoint, or the "by" parameter for the others)
            /// and keys Heard. Title and Column go through Loc.T when drawn.
            /// </summary>
            public string Id;
            public string Title;
            public string Column;

            public Board(string id, string title, string column)
            {
                Id = id;
                Title = title;
                Column = column;
            }
        }

        /// <summary>
        /// Array order is the tab order and the range of _board; the first entry is the one asked
        /// for on opening.
        /// </summary>
        private static readonly Board[] Boards =
        {
            new Board("ranked", "Ranked", "Rating"),
            new Board("xp", "Level", "Level"),
            new Board("kills", "Kills", "Kills"),
            new Board("streak", "Best streak", "Streak"),
            new Board("damage", "Damage", "Damage"),
            new Board("time", "Time fought", Loc.In("leaderboard", "Time")),
            new Board("explored", "Explored", "Valley seen"),
        };

        /// <summary>
        /// Rank is -1 when no badge should be drawn. Value is the right-hand number and Under the
        /// second line beneath the name.
        /// </summary>
        private struct Row
        {
            public int Place;
            public int Rank;
            public int Banner;
            public string Name;
            public string SteamId;
            public string Value;
            public string Under;
        }

        private static LeaderboardScreen _shown;
        /// <summary>
        /// Any key here, even one holding an empty list, counts as answered, so Step will not ask
        /// for that board again.
        /// </summary>
        private static readonly Dictionary<string, List<Row>> Heard = new Dictionary<string, List<Row>>();
        /// <summary>
        /// Boards with a request in flight; Ask skips these, so each board has at most one request
        /// at a time.
        /// </summary>
        private static readonly HashSet<string> Asking = new HashSet<string>();
        /// <summary>Why the boards are out of reach right now, once asking has failed.</summary>
        private static string _problem;

        private PixelPaint _paint;
        private int _board;
        private int _frames;
        private float _time;
        private readonly string _me;

        public int Zoom => Mathf.Max(2, Mathf.RoundToInt(Screen.height / 360f));
        public int Width => Mathf.Max(600, Mathf.CeilToInt(Screen.width / (float)Zoom));
        public int Height => Mathf.Max(340, Mathf.CeilToInt(Screen.height / (float)Zoom));
        public bool Done { get; private set; }
        public bool UsesMouse => true;

        /// <summary>
        /// Runs on subsystem registration, so the static caches and failure text do not carry over
        /// between play sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _shown = null;
            Heard.Clear();
            Asking.Clear();
            _problem = null;
        }

        /// <summary>The boards on a sheet.</summary>
        public static void Open()
        {
            // Does nothing if another pixel game is already on screen.
            if (PixelGameHost.IsOpen) return;
            _shown = new LeaderboardScreen();
            PixelGameHost.Show(_shown);
        }

        private readonly List<RectInt> _tabs = new List<RectInt>();
        private int _hoverTab = -1;

        private LeaderboardScreen()
        {
            try
            {
                // Kept as an invariant decimal string to compare with the "steamid" text from the
                // server; if Steam throws, _me stays null and no row is highlighted.
                _me = SteamUser.GetSteamID().m_SteamID.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception) { _me = null; }
            // Each opening refetches. Asking is not cleared, so a request still in flight from an
            // earlier opening blocks a new ask for that board, and its result later fills Heard.
            Heard.Clear();
            Ask(Boards[0].Id);
        }

        private static void Ask(string board)
        {
            if (Asking.Contains(board)) return;
            Asking.Add(board);
            RankedClient.Run(Fetch(board));
        }

        public void Step(float dt, in GameInput input)
        {
            _time += dt;
            // The first Step only counts the frame, so the press that opened the screen cannot
            // also close it or change the tab.
            if (++_frames < 2) return;
            if (input.Back)
            {
                Done = true;
                _shown = null;
                return;
            }
            int previous = _board;
            // Adding Length - 1 keeps the value non-negative: from 0 with seven boards, (0 + 6) %
            // 7 = 6, the last tab.
            if (input.Left) _board = (_board + Boards.Length - 1) % Boards.Length;
            if (input.Right) _board = (_board + 1) % Boards.Length;
            _hoverTab = -1;
            // Uses the rectangles from the last Paint, so before the first paint the list is empty
            // and the mouse does nothing.
            for (int i = 0; i < _tabs.Count; i++)
            {
                if (!_tabs[i].Contains(input.Mouse)) continue;
                _hoverTab = i;
                if (input.Click) _board = i;
            }
            if (_board != previous) Audio.GameSounds.UI("UI/Paper/Slide", 0.25f, 1f);
            // A board whose request failed has no entry, so it is asked again on a later Step
            // while it stays selected.
            if (!Heard.ContainsKey(Boards[_board].Id)) Ask(Boards[_board].Id);
        }

        private static IEnumerator Fetch(string board)
        {
            // Both endpoints ask for the top 50.
            string url = board == "ranked"
                ? Reports.GameReports.Url + "/api/ranked/top?n=50"
                : Reports.GameReports.Url + "/api/play/top?n=50&by=" + board;
            using (UnityWebRequest req = UnityWebRequest.Get(url))
            {
                req.timeout = 10;
                yield return req.SendWebRequest();
                // Cleared before the result is checked, so a failed board can be asked again.
                Asking.Remove(board);
                if (req.result != UnityWebRequest.Result.Success)
                {
                    // One shared message, not kept per board.
                    _problem = Loc.T("The leaderboards do not answer right now.");
                    yield break;
                }
                JArray players;
                try
                {
                    // Malformed JSON or a missing "players" array gives null, which stores an
                    // empty list and shows the "nobody" text instead of an error.
                    players = JObject.Parse(req.downloadHandler.text)["players"] as JArray;
                }
                catch (Exception) { players = null; }
                _problem = null;
                var rows = new List<Row>();
                if (players != null) foreach (JToken p in players) rows.Add(Read(board, p));
                Heard[board] = rows;
            }
        }

        /// <summary>
        /// Missing fields fall back to 0, "" or -1. An unknown banner name gives -1, which is
        /// clamped to the first banner.
        /// </summary>
        private static Row Read(string board, JToken p)
        {
            Row row = new Row
            {
                Place = p.Value<int?>("place") ?? 0,
                Name = p.Value<string>("name") ?? "",
                SteamId = p.Value<string>("steamid"),
                Rank = board == "ranked" ? p.Value<int?>("division") ?? -1 : p.Value<int?>("rank") ?? -1,
                Banner = Mathf.Max(0, Banners.IndexOf(p.Value<string>("banner") ?? "Linen")),
            };
            switch (board)
            {
                case "ranked":
                    int rating = p.Value<int?>("rating") ?? 0;
                    row.Value = rating.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Under combines the division title with the win and loss counts.
                    row.Under = Ranked.Title(row.Rank) + "   " +
                        Loc.F("{0} won  {1} lost", p.Value<int?>("wins") ?? 0, p.Value<int?>("losses") ?? 0);
                    break;
                case "xp":
                    int xp = p.Value<int?>("xp") ?? 0;
                    int level = Progression.LevelAt(xp);
                    row.Value = level.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    row.Under = Num(xp) + " xp";
                    break;
                case "kills":
                    int kills = p.Value<int?>("kills") ?? 0;
                    int deaths = p.Value<int?>("deaths") ?? 0;
                    row.Value = Num(kills);
                    // With no deaths the ratio is the kill count itself: 12 kills and 0 deaths
                    // show "12.00", while 30 kills and 12 deaths show "2.50".
                    row.Under = Loc.F("{0} deaths   {1} per death", Num(deaths),
                        (deaths > 0 ? (float)kills / deaths : kills).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "streak":
                    row.Value = Num(p.Value<int?>("streak") ?? 0);
                    row.Under = Loc.F("{0} kills", Num(p.Value<int?>("kills") ?? 0));
                    break;
                case "damage":
                    row.Value = Num(p.Value<int?>("damage") ?? 0);
                    row.Under = Loc.F("{0} kills", Num(p.Value<int?>("kills") ?? 0));
                    break;
                case "explored":
                    // One decimal: 42.36 shows "42.4 %".
                    row.Value = (p.Value<float?>("explored") ?? 0f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " %";
                    row.Under = "";
                    break;
                // Covers "time" and any other id. 3599 seconds shows "59 min"; 7384 seconds shows
                // "2 h 3 min" (7384 / 3600 = 2, 7384 / 60 = 123, 123 % 60 = 3).
                default:
                    int seconds = p.Value<int?>("seconds") ?? 0;
                    row.Value = seconds < 3600 ? Loc.F("{0} min", seconds / 60) : Loc.F("{0} h {1} min", seconds / 3600, (seconds / 60) % 60);
                    row.Under = Loc.F("{0} kills", Num(p.Value<int?>("kills") ?? 0));
                    break;
            }
            return row;
        }

        public PixelPaint Paint()
        {
            // Gets a canvas of the current Width by Height through _paint, so a resized window
            // gets a matching sheet.
            PixelPaint p = PixelPaint.Fresh(ref _paint, Width, Height);
            RectInt sheet = new RectInt(2, 2, Width - 4, Height - 4);
            PauseArt.PaperAt(p, sheet);
            int y = NetArt.Title(p, "Leaderboards", sheet);
            y = Tabs(p, sheet.x + 16, y + 2, sheet.width - 32) + 6;
            // The row area stops 30 pixels above the sheet bottom, leaving room for the foot drawn
            // 20 above it.
            Rows(p, new RectInt(sheet.x + 16, y, sheet.width - 32, sheet.yMax - 30 - y));
            Foot(p, sheet);
            return p;
        }

        private int Tabs(PixelPaint p, int x, int y, int w)
        {
            _tabs.Clear();
            const int gap = 6;
            // Integer division shares out the width. At the minimum Width of 600, w is 564 and
            // each tab is (564 - 36) / 7 = 75, leaving 3 pixels spare on the right.
            int width = (w - gap * (Boards.Length - 1)) / Boards.Length;
            int height = 18;
            for (int i = 0; i < Boards.Length; i++)
            {
                RectInt tab = new RectInt(x + i * (width + gap), y, width, height);
                _tabs.Add(tab);
                bool current = i == _board;
                bool hot = i == _hoverTab;
                // Drawn in this order: a shadow one pixel down and right, then the border, then
                // the inner fill.
                p.Slab(tab.x + 1, tab.y + 1, tab.width, tab.height, MapInk.InkFaint);
                p.Slab(tab.x, tab.y, tab.width, tab.height, current ? PopupArt.RubricDark : MapInk.Ink);
                p.Slab(tab.x + 1, tab.y + 1, tab.width - 2, tab.height - 2,
                    current ? PopupArt.Rubric : (hot ? PixelUI.PaperLight : PixelUI.Paper));
                // Fitted to the tab less 6 pixels, then centred by its measured width.
                string label = TypedText.Fit(Loc.T(Boards[i].Title), PixelArt.Body, width - 6);
                int labelW = PixelText.Width(label, PixelArt.Body);
                PixelText.Draw(p, label, PixelArt.Body, tab.x + (tab.width - labelW) / 2, tab.y + 5,
                    current ? PixelUI.PaperLight : MapInk.Ink, 0, PixelText.Align.Left);
            }
            // Returns the tabs' bottom edge so Paint can place the rows below.
            return y + height;
        }

        private void Rows(PixelPaint p, RectInt r)
        {
            Board board = Boards[_board];
            List<Row> rows;
            if (!Heard.TryGetValue(board.Id, out rows))
            {
                // A failure message takes the place of the waiting text. Otherwise the dots cycle
                // from one to three twice a second: at 0.4 s floor(0.8) = 0 gives one dot, and at
                // 1.2 s floor(2.4) = 2 gives three.
                string wait = _problem ?? Loc.T("Asking the studio") + new string('.', 1 + Mathf.FloorToInt(_time * 2f) % 3);
                PixelText.Draw(p, wait, PixelArt.Body, r.x, r.y + 6,
                    _problem != null ? PopupArt.Rubric : MapInk.InkLight, 0, PixelText.Align.Left);
                return;
            }
            if (rows.Count == 0)
            {
                // The ranked board explains an empty list by its five placement matches.
                string none = board.Id == "ranked"
                    ? Loc.F("Nobody has finished their {0} placement matches yet.", 5)
                    : Loc.T("Nobody on this board yet.");
                PixelText.Draw(p, none, PixelArt.Body, r.x, r.y + 6, MapInk.InkLight, 0, PixelText.Align.Left);
                return;
            }
            PixelText.Draw(p, "#", PixelArt.Body, r.x + 2, r.y, MapInk.InkLight, 0, PixelText.Align.Left);
            PixelText.Draw(p, "Player", PixelArt.Body, r.x + 100, r.y, MapInk.InkLight, 0, PixelText.Align.Left);
            string column = Loc.T(board.Column);
            PixelText.Draw(p, column, PixelArt.Body, r.xMax - 4 - PixelText.Width(column, PixelArt.Body),
                r.y, MapInk.InkLight, 0, PixelText.Align.Left);
            p.HLine(r.x, r.y + 11, r.width, MapInk.InkFaint);

            int rowY = r.y + 14;
            foreach (Row row in rows)
            {
                // Rows are 22 pixels tall; any row that would cross the bottom of the area, and
                // every row after it, is not drawn.
                if (rowY + 22 > r.yMax) break;
                // Rows without a steamid never match, because _me is checked for null first.
                bool mine = _me != null && row.SteamId == _me;
                if (mine) p.Fill(r.x - 2, rowY - 1, r.width + 4, 22, PixelUI.PaperLight);
                // Place, with the medal colours for the top three.
                Color32 place = row.Place == 1 ? PopupArt.GiltDark
                    : row.Place == 2 ? new Color32(106, 114, 130, 255)
                    : row.Place == 3 ? new Color32(138, 84, 48, 255) : MapInk.InkLight;
                PixelText.Draw(p, row.Place.ToString(System.Globalization.CultureInfo.InvariantCulture), PixelArt.Caps,
                    r.x + 2, rowY + 5, place, 0, PixelText.Align.Left);
                // Banner box
                RectInt box = new RectInt(r.x + 26, rowY + 2, 56, 18);
                Banners.Draw(p, box, row.Banner, _time);
                p.Frame(box.x - 1, box.y - 1, box.width + 2, box.height + 2, MapInk.Ink);
                // The badge appears only for a division or rank of zero or more.
                if (row.Rank >= 0) PixelDraw.Icon(p, Ranked.Badge(row.Rank, 18), r.x + 84, rowY, 18, 18);
                int nameX = r.x + 106;
                // Name and Under are each fitted to half the width less 110, which keeps them
                // clear of the right-aligned value.
                PixelText.Draw(p, TypedText.Fit(row.Name, PixelArt.Body, r.width / 2 - 110), PixelArt.Body, nameX,
                    rowY + 2, mine ? PopupArt.Rubric : MapInk.Ink);
                PixelText.Draw(p, TypedText.Fit(row.Under ?? "", PixelArt.Body, r.width / 2 - 110), PixelArt.Body, nameX,
                    rowY + 12, MapInk.InkLight);
                // Right-aligned 4 pixels in from the edge, under the column header.
                int valueW = PixelText.Width(row.Value, PixelArt.Caps);
                PixelText.Draw(p, row.Value, PixelArt.Caps, r.xMax - 4 - valueW, rowY + 5, MapInk.Ink, 0, PixelText.Align.Left);
                rowY += 22;
            }
        }

        private static void Foot(PixelPaint p, RectInt sheet)
        {
            // Shows pad button caps when a pad is in use, otherwise the keyboard keys.
            string letters = MenuInput.Pad
                ? Loc.F("{0} {1} Board   {2} Back", Pad.Cap(PadButton.Left), Pad.Cap(PadButton.Right), Pad.Cap(PadButton.East))
                : Loc.T("Left / Right Board   Esc Back");
            int w = PixelText.Width(letters, PixelArt.Body);
            PixelText.Draw(p, letters, PixelArt.Body, sheet.xMax - 16 - w, sheet.yMax - 20, MapInk.InkLight,
                0, PixelText.Align.Left);
        }

        /// <summary>
        /// Groups thousands with spaces: 1234567 becomes "1 234 567".
        /// </summary>
        private static string Num(int n) => n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture).Replace(',', ' ');
    }
}

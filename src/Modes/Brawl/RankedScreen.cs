/*
 * Runs the ranked-duel sheet as a full-screen pixel game: Open creates the one shown instance,
 * turns on RankedClient watching and hands it to PixelGameHost, which then calls Step with input
 * and Paint to redraw. Paint rebuilds the whole page from RankedClient's current state on every
 * call, and along the way it stores the hit rectangles (_button, _help, _liveRows) that the next
 * Step tests the pointer against. Step toggles the rating table, joins or leaves the queue, or
 * starts spectating a live match. Back in Step and CloseForMatch both end the sheet the same way:
 * they set Done, clear _shown and turn watching off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Core;
using Games;
using Newtonsoft.Json.Linq;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// The ranked duel screen: your standing, the queue, your last match and the leaderboard.
    /// </summary>
    public sealed class RankedScreen : IPixelGame, IPixelFullScreen
    {
        /// <summary>
        /// The instance currently up, or null; CloseForMatch reaches the sheet through it, and Back
        /// clears it so a later Open starts a new one.
        /// </summary>
        private static RankedScreen _shown;

        /// <summary>
        /// Hit boxes for the live-match rows, rebuilt by LiveList on each paint; entry i lines up
        /// with RankedClient.Fought[i] as it was at that paint, so Step always tests against the
        /// previous frame's layout.
        /// </summary>
        private readonly List<RectInt> _liveRows = new List<RectInt>();
        /// <summary>
        /// Index of the live row under the pointer, -1 when none; set by Step and read by LiveList
        /// to draw the highlight and the Watch tag.
        /// </summary>
        private int _liveLit = -1;

        private PixelPaint _paint;
        /// <summary>
        /// Set by Button during Paint; until the first Paint it is a zero-sized rect, so Contains
        /// is false and nothing can be hovered.
        /// </summary>
        private RectInt _button;
        /// <summary>
        /// Set by HelpButton during Paint and tested in Step, like _button.
        /// </summary>
        private RectInt _help;
        private bool _hover;
        private bool _helpHover;
        private bool _all;               // the rating table is open
        private string _altKey;
        /// <summary>
        /// Counts Step calls so the very first one can be ignored.
        /// </summary>
        private int _frames;
        /// <summary>
        /// Seconds since the sheet opened; it drives the animated dots in Search.
        /// </summary>
        private float _time;

        // The whole screen sized to the window.
        public int Zoom { get { return Mathf.Max(2, Mathf.RoundToInt(Screen.height / 360f)); } }
        /// <summary>
        /// Width and Height are in page pixels: the window divided by Zoom, with a floor of
        /// 600x340. Example: a 1920x1080 window gives Zoom 3 and a 640x360 page, while an 800x600
        /// window gives Zoom 2, so 400x300 is raised to 600x340.
        /// </summary>
        public int Width { get { return Mathf.Max(600, Mathf.CeilToInt(Screen.width / (float)Zoom)); } }
        public int Height { get { return Mathf.Max(340, Mathf.CeilToInt(Screen.height / (float)Zoom)); } }
        public bool Done { get; private set; }
        public bool UsesMouse { get { return true; } }

        /// <summary>
        /// Open it - unless another pixel screen is already up.
        /// </summary>
        public static void Open()
        {
            // Does nothing when another pixel screen is up, so no watching is started for a sheet
            // that never shows.
            if (PixelGameHost.IsOpen)
            {
                return;
            }
            // Watching is switched on before the host shows the sheet, so polling is already
            // running by the first Paint.
            _shown = new RankedScreen();
            // Keep the queue, the live list and the leaderboard fresh while the sheet is open.
            RankedClient.Watch(true);
            PixelGameHost.Show(_shown);
        }

        /// <summary>We found a match - the sheet gets out of the way.</summary>
        public static void CloseForMatch()
        {
            if (_shown == null)
            {
                return;
            }
            // Setting Done lets the host drop the sheet. The queue is not left here, because the
            // match has already been found.
            _shown.Done = true;
            _shown = null;
            RankedClient.Watch(false);
        }

        // Statics die with the domain at Play; a sheet left up by the last run
        // would skip Open and never ask the server again.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // This runs at subsystem registration, before any scene loads, so every Play starts
            // with no sheet recorded.
            _shown = null;
        }

        private static bool Searching
        {
            get
            {
                // True from joining the queue until the match is handed over: Queued, Found or
                // Ready.
                return RankedClient.Now == RankedClient.State.Queued
                    || RankedClient.Now == RankedClient.State.Found
                    || RankedClient.Now == RankedClient.State.Ready;
            }
        }

        public void Step(float dt, in GameInput input)
        {
            _time += dt;
            // Time still advances on the skipped first frame; only input is ignored.
            if (++_frames < 2)
            {
                return;   // the click that opened the sheet is still in its queue
            }
            _altKey = input.AltKey;
            _helpHover = _help.Contains(input.Mouse);

            // The question mark opens - and closes - the rating table.
            if (input.Alt || (input.Click && _helpHover) || (_all && (input.Back || input.Click)))
            {
                // Alt or a click on "?" flips the table. While the table is open, any click or
                // Back closes it. Back always yields false, so it can close the table but never
                // open it. Example: with the table open, Back gives !true && !true = false.
                _all = !_all && !input.Back;
                Audio.GameSounds.UI(_all ? "UI/Paper/Unfold" : "UI/Paper/Slide", 0.3f, 1f);
                return;
            }
            // While the table is open it takes all input: no queue button, no spectating, no
            // Back-to-close.
            if (_all)
            {
                return;
            }
            if (input.Back)
            {
                // Back leaves the queue only while Queued; in Found or Ready the sheet closes and
                // the match goes ahead.
                if (RankedClient.Now == RankedClient.State.Queued)
                {
                    RankedClient.Leave();
                }
                Done = true;
                _shown = null;
                RankedClient.Watch(false);
                return;
            }

            _hover = _button.Contains(input.Mouse);
            // Watch a fight that is going on - only while not already in a match
            // or waiting to start one.
            _liveLit = -1;
            // Bounded by both counts because the rects come from the last paint and Fought may
            // have shrunk since then.
            for (int i = 0; i < _liveRows.Count && i < RankedClient.Fought.Count; i++)
            {
                if (_liveRows[i].Contains(input.Mouse))
                {
                    _liveLit = i;
                }
            }
            // The same rule that LiveList uses to light a row: spectating is allowed when idle or
            // merely queued, not once a match is Found or Ready. The return keeps this click from
            // also pressing the queue button.
            if (input.Click && _liveLit >= 0 && (!Searching || RankedClient.Now == RankedClient.State.Queued))
            {
                RankedClient.Spectate(RankedClient.Fought[_liveLit]);
                return;
            }
            if (input.Confirm || (input.Click && _hover))
            {
                Press();
            }
        }

        /// <summary>
        /// Acts as a toggle: Queued leaves the queue, any state outside Searching joins it, and
        /// Found or Ready do nothing.
        /// </summary>
        private static void Press()
        {
            if (RankedClient.Now == RankedClient.State.Queued)
            {
                RankedClient.Leave();
                Audio.GameSounds.UI("UI/Paper/Slide", 0.3f, 1f);
                return;
            }
            if (!Searching)
            {
                RankedClient.Queue();
                Audio.GameSounds.UI("UI/Paper/Unfold", 0.4f, 1f);
            }
        }

        public PixelPaint Paint()
        {
            // The page is rebuilt from scratch each call into the _paint buffer, at the current
            // Width and Height.
            PixelPaint page = PixelPaint.Fresh(ref _paint, Width, Height);
            RectInt sheet = new RectInt(2, 2, Width - 4, Height - 4);
            PauseArt.PaperAt(page, sheet);
            int top = NetArt.Title(page, "Ranked duels", sheet);

            // The body leaves 30 pixels at the foot of the sheet for the key hints. Example:
            // Height 360 gives a sheet.yMax of 358, so the body height is 324 - top.
            RectInt body = new RectInt(sheet.x + 16, top + 4, sheet.width - 32, sheet.yMax - 30 - top - 4);
            // The rating table opens from here - the paper's own "?" button.
            HelpButton(page, new RectInt(sheet.xMax - 34, sheet.y + 10, 18, 18));
            // The help button is drawn in both modes, so its hit box stays current whichever view
            // is shown.
            if (_all)
            {
                AllRanks(page, body);
            }

            if (!_all)
            {
                // The left column is at most 260 wide. Example: Width 640 gives a body 604 wide,
                // and 302 - 8 = 294 is capped to 260, leaving 328 for the right side.
                int left = Mathf.Min(260, body.width / 2 - 8);
                Standing(page, new RectInt(body.x, body.y, left, body.height));
                RectInt right = new RectInt(body.x + left + 16, body.y,
                                            body.width - left - 16, body.height);
                // Two tables share the right side: the leaderboard takes what the live list leaves.
                int liveBottom = LiveList(page, right);
                // The board starts where LiveList ended, so fewer live rows leave more room for
                // the leaderboard.
                Board(page, new RectInt(right.x, liveBottom, right.width, right.yMax - liveBottom));
            }
            // The foot hint is drawn in both views and changes text when the table is open.
            Foot(page, sheet, _all, _altKey);
            return page;
        }

        /// <summary>
        /// A round "?" on the right of the page; Alt opens and closes the same table.
        /// It lights in the rubric red when the pointer is on it or the table is open.
        /// </summary>
        private void HelpButton(PixelPaint p, RectInt r)
        {
            // Recorded for the next Step's hover and click test.
            _help = r;
            bool lit = _helpHover || _all;
            float cx = r.x + r.width * 0.5f, cy = r.y + r.height * 0.5f, rad = r.width * 0.5f;
            for (int y = r.y; y < r.yMax; y++)
            {
                for (int x = r.x; x < r.xMax; x++)
                {
                    // Distance from each pixel's centre to the circle's centre. Pixels within 1.2
                    // of the edge form the ink ring; for an 18-pixel box, rad is 9, so the ring is
                    // d in (7.8, 9].
                    float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                    if (d <= rad)
                    {
                        p.Set(x, y, d > rad - 1.2f ? MapInk.Ink : (lit ? PopupArt.Rubric : PixelUI.PaperLight));
                    }
                }
            }
            int w = PixelText.Width("?", PixelArt.Caps);
            // The glyph is nudged one pixel right of true centre.
            PixelText.Draw(p, "?", PixelArt.Caps, r.x + (r.width - w) / 2 + 1, r.y + 4, lit ? PixelUI.PaperLight : MapInk.Ink);
        }

        /// <summary>
        /// Every one of the 25 ranks you can be - what it is called and the rating
        /// band it covers (unranked itself is not here: the first five matches are
        /// placement). The one you are in is marked in the rubric red.
        /// </summary>
        private static void AllRanks(PixelPaint p, RectInt r)
        {
            PixelText.Draw(p, "All ranks", PixelArt.Caps, r.x, r.y, PopupArt.Rubric);
            string intro = Loc.F("Everybody starts at 1500. Your rank shows after {0}"
                                 + " placement matches.", 5);
            PixelText.Draw(p, TypedText.Fit(intro, PixelArt.Body, r.width - 90), PixelArt.Body,
                           r.x + 80, r.y + 2, MapInk.InkLight);
            p.HLine(r.x, r.y + 12, r.width, MapInk.InkFaint);

            int top = r.y + 16;
            // 5 ranks a row; the best row sits on top.
            const int rows = 5, cols = 5;
            // Each division fills one cell of a 5x5 grid: division = row*5 + col, with rows drawn
            // bottom-up. Division 0 sits bottom-left and 24 top-right.
            int cell = r.width / cols;
            int step = (r.yMax - top) / rows;
            // The badge fits inside the cell, leaving room for two lines of text under the row
            // height, and is never smaller than 16.
            int badge = Mathf.Max(16, Mathf.Min(cell - 8, step - 14));
            // For an unranked player this is negative, so no cell gets the gilt frame.
            int mine = RankedClient.Me.Division;
            for (int row = 0; row < rows; row++)
            {
                int shelf = rows - 1 - row;             // the best rank sits on top
                for (int col = 0; col < cols; col++)
                {
                    int division = row * cols + col;
                    int x = r.x + col * cell, y = top + shelf * step;
                    if (division == mine)
                    {
                        p.Fill(x + 1, y, cell - 2, step - 2, PixelUI.PaperLight);
                        p.Frame(x + 1, y, cell - 2, step - 2, PopupArt.Gilt);
                    }
                    PixelDraw.Icon(p, Ranked.Badge(division, badge), x + 4, y + (step - 2 - badge) / 2, badge, badge);
                    int tx = x + 8 + badge, tw = cell - badge - 12, ty = y + (step - 2) / 2 - 10;
                    // Bands are 50 points wide, starting at 900. Example: division 12 gives
                    // 1500-1549; division 0 reads "below 950" and 24 reads "2100+", so the ends
                    // are open.
                    int from = 900 + division * 50;
                    string band = division == 24 ? from + "+"
                        : division == 0 ? Loc.F("below {0}", from + 50)
                        : from + "-" + (from + 50 - 1);
                    PixelText.Draw(p, TypedText.Fit(Ranked.Title(division), PixelArt.Body, tw), PixelArt.Body,
                                   tx, ty, division == mine ? PopupArt.Rubric : MapInk.Ink);
                    PixelText.Draw(p, TypedText.Fit(band, PixelArt.Body, tw), PixelArt.Body,
                                   tx, ty + 11, MapInk.InkLight);
                }
            }
        }

        private void Standing(PixelPaint p, RectInt r)
        {
            RankedCard me = RankedClient.Me;
            // A negative division borrows division 0's art, which is then faded below.
            PixelPaint tag = Ranked.Badge(me.Division < 0 ? 0 : me.Division, 0);
            int x = r.x, y = r.y;
            p.Paste(tag, x, y);
            if (me.Division < 0)
            {
                // Unranked has no tier yet, so its icon is the same one washed out.
                var faded = new Color32(238, 189, 138, 170);
                // The translucent tint is blended only over pixels the badge actually covers, so
                // the transparent background stays untouched.
                for (int yy = 0; yy < tag.H; yy++)
                {
                    for (int xx = 0; xx < tag.W; xx++)
                    {
                        if (tag.Px[yy * tag.W + xx].a > 0)
                        {
                            p.Blend(x + xx, y + yy, faded);
                        }
                    }
                }
            }

            int tx = x + tag.W + 8;
            int ty = y + 10;
            PixelText.Draw(p, Ranked.Title(me.Division), PixelArt.Display, tx, ty,
                           me.Division < 0 ? MapInk.InkLight : PopupArt.Rubric);
            ty += 24;

            // While placing, the shown match is Games + 1, capped at 5 (Games 2 gives "3 of 5").
            // Once ranked, it shows the rating, plus "#place" only when Place is positive.
            string line = me.Division < 0
                ? Loc.F("Placement match {0} of {1}", Mathf.Min(5, me.Games + 1),
                        5)
                : Loc.F("Rating {0}", me.Rating) + (RankedClient.Place > 0 ? $"   {Loc.F("#{0}", RankedClient.Place)}" : "");
            PixelText.Draw(p, line, PixelArt.Caps, tx, ty, MapInk.Ink);
            ty += 16;
            PixelText.Draw(p, Loc.F("{0} won   {1} lost", me.Wins, me.Losses), PixelArt.Body, tx, ty, MapInk.InkLight);
            ty += 12;
            // The best rating appears only once it is positive.
            if (me.Peak > 0)
            {
                PixelText.Draw(p, Loc.F("Best rating {0}", me.Peak), PixelArt.Body, tx, ty, MapInk.InkLight);
            }

            // The left column stacks top to bottom. Each helper returns the y below what it drew,
            // and the next one starts there.
            int py = r.y + tag.H + 6;
            py = Button(p, new RectInt(r.x, py, r.width, 24)) + 8;
            py = Search(p, r.x, py, r.width) + 6;
            py = LastResult(p, new RectInt(r.x, py, r.width, 46));
            // The last matches take what is left below.
            Recent(p, new RectInt(r.x, py + 4, r.width, r.yMax - py - 4));
        }

        private int Button(PixelPaint p, RectInt r)
        {
            // The label follows the queue state, and Found and Ready share one label.
            string label = RankedClient.Now == RankedClient.State.Queued ? Loc.T("Leave the queue")
                         : RankedClient.Now == RankedClient.State.Found || RankedClient.Now == RankedClient.State.Ready ? Loc.T("Match found")
                         : Loc.T("Find a match");
            _button = r;
            // The button also stays lit the whole time it is Queued, which shows it now means
            // "leave".
            bool lit = _hover || RankedClient.Now == RankedClient.State.Queued;
            // The first slab is a one-pixel offset shadow; the next two are the border and the
            // face.
            p.Slab(r.x + 1, r.y + 1, r.width, r.height, MapInk.InkFaint);
            p.Slab(r.x, r.y, r.width, r.height, lit ? PopupArt.RubricDark : MapInk.Ink);
            p.Slab(r.x + 1, r.y + 1, r.width - 2, r.height - 2, lit ? PopupArt.Rubric : PixelUI.PaperLight);
            int w = PixelText.Width(label, PixelArt.Caps);
            PixelText.Draw(p, label, PixelArt.Caps, r.x + (r.width - w) / 2, r.y + 7, lit ? PixelUI.PaperLight : MapInk.Ink);
            return r.yMax;
        }

        private int Search(PixelPaint p, int x, int y, int w)
        {
            string line;
            switch (RankedClient.Now)
            {
                case RankedClient.State.Queued:
                    int waited = RankedClient.WaitedNow;
                    // One to three dots, changing twice a second. Example: _time 1.6 gives
                    // floor(3.2) = 3, and 3 % 3 = 0, so one dot.
                    string dots = new string('.', 1 + (Mathf.FloorToInt(_time * 2f) % 3));
                    // The wait shows as m:ss, so 125 seconds reads "2:05". The queue count shows
                    // at least 1, which covers the player.
                    line = Loc.F("Searching{0} {1}:{2}", dots, waited / 60, (waited % 60).ToString("00", CultureInfo.InvariantCulture))
                         + "   " + Loc.F("{0} in the queue", Mathf.Max(1, RankedClient.InQueue));
                    // With no free duel server, this message replaces the whole search line.
                    if (RankedClient.Servers == 0)
                    {
                        line = Loc.T("Every duel server is in use - you keep your place in the queue.");
                    }
                    break;
                case RankedClient.State.Found:
                    line = Loc.F("Against {0} ({1}) - starting your duel server...", RankedClient.Opponent,
                                 Ranked.Title(RankedClient.OpponentCard.Division));
                    break;
                case RankedClient.State.Ready:
                    line = Loc.F("Against {0} ({1}) - going there...", RankedClient.Opponent,
                                 Ranked.Title(RankedClient.OpponentCard.Division));
                    break;
                default:
                    // A reported problem takes the place of the rules line. Its red colour applies
                    // in every state, whenever Problem is not null.
                    line = RankedClient.Problem ?? Loc.F("One against one, first to {0} rounds. No bows.", 3);
                    break;
            }
            PixelText.Draw(p, TypedText.Fit(line, PixelArt.Body, w), PixelArt.Body, x, y,
                           RankedClient.Problem != null ? PopupArt.Rubric : MapInk.InkLight);
            return y + 10;
        }

        private static int LastResult(PixelPaint p, RectInt r)
        {
            // The result box shows only in the Done state. Otherwise it takes no space, and r.y is
            // returned unchanged.
            JObject last = RankedClient.Now == RankedClient.State.Done ? RankedClient.Result : null;
            if (last == null)
            {
                return r.y;
            }
            p.Slab(r.x, r.y, r.width, r.height, MapInk.Ink);
            p.Slab(r.x + 1, r.y + 1, r.width - 2, r.height - 2, PixelUI.PaperLight);

            // A void match shows one line: the no-show wording for reason "noshow", the called-off
            // wording for anything else.
            if (last.Value<bool?>("void") == true)
            {
                string why = last.Value<string>("reason") == "noshow"
                    ? Loc.T("Nobody came to the match - it does not count.")
                    : Loc.T("The match was called off - it does not count.");
                PixelText.Draw(p, TypedText.Fit(why, PixelArt.Body, r.width - 12), PixelArt.Body,
                               r.x + 6, r.y + 6, MapInk.Ink);
                return r.yMax;
            }

            bool won = last.Value<bool?>("won") == true;
            JArray score = last["score"] as JArray;
            string head = (won ? Loc.T("Victory") : Loc.T("Defeat"))
                        + (score != null && score.Count == 2 ? $"  {score[0]}:{score[1]}" : "");
            PixelText.Draw(p, head, PixelArt.Caps, r.x + 6, r.y + 4, won ? PopupArt.GiltDark : PopupArt.Rubric);

            string opp = last.Value<string>("opponent");
            string reason = last.Value<string>("reason") == "noshow" ? Loc.T(" (they did not come)")
                        : last.Value<string>("reason") == "left" ? Loc.T(" (they left)") : "";
            if (!string.IsNullOrEmpty(opp))
            {
                PixelText.Draw(p, TypedText.Fit(Loc.F("against {0}", opp) + reason, PixelArt.Body, r.width - 12),
                               PixelArt.Body, r.x + 6, r.y + 17, MapInk.InkLight);
            }

            RankedCard before = RankedCard.Of(last["before"]);
            RankedCard after = RankedCard.Of(last["after"]);
            // Positive when the rating went up; the minus sign on a loss comes from the number
            // itself.
            int change = after.Rating - before.Rating;
            string news;
            // The news line is chosen in order: a division change between two ranked cards, then a
            // first placement, then still placing, then the plain rating change. Example: 1510 to
            // 1494 in the same division reads "Rating 1494 (-16)".
            if (after.Division >= 0 && before.Division >= 0 && after.Division != before.Division)
            {
                news = after.Division > before.Division
                    ? Loc.F("Up to {0}!", Ranked.Title(after.Division))
                    : Loc.F("Down to {0}", Ranked.Title(after.Division));
            }
            else if (after.Division >= 0 && before.Division < 0)
            {
                news = Loc.F("Placed: {0}!", Ranked.Title(after.Division));
            }
            else if (after.Division < 0)
            {
                news = Loc.F("{0} placement matches to go", after.Placing);
            }
            else
            {
                news = Loc.F("Rating {0} ({1}{2})", after.Rating, change >= 0 ? "+" : "", change);
            }
            PixelText.Draw(p, TypedText.Fit(news, PixelArt.Body, r.width - 12), PixelArt.Body,
                           r.x + 6, r.y + 29, MapInk.Ink);
            return r.yMax;
        }

        /// <summary>
        /// Your own last matches, as many as fit in what is left.
        /// </summary>
        private static void Recent(PixelPaint p, RectInt r)
        {
            // Nothing is drawn without history or under 24 pixels of height, which is roughly the
            // header plus one row.
            if (RankedClient.History.Count == 0 || r.height < 24)
            {
                return;
            }
            PixelText.Draw(p, "Last matches", PixelArt.Caps, r.x, r.y, PopupArt.Rubric);
            p.HLine(r.x, r.y + 12, r.width, MapInk.InkFaint);
            int y = r.y + 17;
            foreach (RankedClient.Past row in RankedClient.History)
            {
                // Rows are 11 pixels apart, and the list stops at the first row that would cross
                // the bottom.
                if (y + 10 > r.yMax)
                {
                    return;
                }
                string tag = row.Void ? "-" : row.Won ? Loc.T("W") : Loc.T("L");
                PixelText.Draw(p, tag, PixelArt.Body, r.x, y,
                               row.Void ? MapInk.InkFaint : (row.Won ? PopupArt.GiltDark : PopupArt.Rubric));
                PixelText.Draw(p, TypedText.Fit(row.Opponent, PixelArt.Body, r.width - 80), PixelArt.Body,
                               r.x + 12, y, MapInk.Ink);
                // Void rows show no score or rating change.
                string line = row.Void ? ""
                    : $"{row.Mine}:{row.Theirs}  " + (row.Change >= 0 ? "+" : "") + row.Change;
                PixelText.Draw(p, line, PixelArt.Body, r.xMax - PixelText.Width(line, PixelArt.Body),
                               y, MapInk.InkLight);
                y += 11;
            }
        }

        /// <summary>
        /// The matches going on right now, with their scores - at most four.
        /// Returns the y below the last row.
        /// </summary>
        private int LiveList(PixelPaint p, RectInt r)
        {
            // Cleared first so the rects match exactly the rows drawn this frame.
            _liveRows.Clear();
            PixelText.Draw(p, "Fought now", PixelArt.Caps, r.x, r.y, PopupArt.Rubric);
            p.HLine(r.x, r.y + 12, r.width, MapInk.InkFaint);
            int y = r.y + 16;

            if (RankedClient.Fought.Count == 0)
            {
                PixelText.Draw(p, TypedText.Fit(Loc.T("No ranked match is being fought right now."),
                               PixelArt.Body, r.width), PixelArt.Body, r.x, y + 2, MapInk.InkLight);
                // The returned y leaves room for the message, so Board starts below it.
                return y + 18;
            }
            bool clickable = !Searching || RankedClient.Now == RankedClient.State.Queued;
            // Each name gets half the width minus a 70-pixel middle strip for the score. Example:
            // a width of 328 gives abreast 129 and puts the score centre at r.x + 164.
            int abreast = (r.width - 70) / 2;
            // At most four rows, each 22 pixels tall.
            for (int i = 0; i < RankedClient.Fought.Count && i < 4; i++)
            {
                RankedClient.Live row = RankedClient.Fought[i];
                // The hit box is a little wider than the row and 18 tall, and it is the area that
                // gets shaded when lit.
                RectInt rect = new RectInt(r.x - 2, y - 1, r.width + 4, 18);
                _liveRows.Add(rect);
                // A row lights only when Step would accept the click, so the highlight never
                // offers a watch that would be refused.
                bool lit = clickable && i == _liveLit;
                if (lit)
                {
                    p.Fill(rect.x, rect.y, rect.width, rect.height, new Color32(246, 210, 162, 255));
                }
                PixelDraw.Icon(p, Ranked.Badge(row.CardA.Division, 16), r.x, y, 16, 16);
                PixelText.Draw(p, TypedText.Fit(row.NameA, PixelArt.Body, abreast - 20), PixelArt.Body,
                               r.x + 20, y + 4, MapInk.Ink);
                // The score is the round wins.
                string score = row.WinsA + " : " + row.WinsB;
                int middle = r.x + abreast + 35;
                PixelText.Draw(p, score, PixelArt.Caps, middle - PixelText.Width(score, PixelArt.Caps) / 2,
                               y + 3, PopupArt.Rubric);
                string nameB = TypedText.Fit(row.NameB, PixelArt.Body, abreast - 20);
                PixelText.Draw(p, nameB, PixelArt.Body, r.xMax - 20 - PixelText.Width(nameB, PixelArt.Body),
                               y + 4, MapInk.Ink);
                PixelDraw.Icon(p, Ranked.Badge(row.CardB.Division, 16), r.xMax - 16, y, 16, 16);
                if (lit)
                {
                    string to = Loc.T("Watch");
                    int tw = PixelText.Width(to, PixelArt.Body) + 8;
                    p.Slab(middle - tw / 2, y + 12, tw, 9, PopupArt.Rubric);
                    PixelText.Draw(p, to, PixelArt.Body, middle - tw / 2 + 4, y + 13, PixelUI.PaperLight);
                }
                y += 22;
            }
            return y + 4;
        }

        private static void Board(PixelPaint p, RectInt r)
        {
            PixelText.Draw(p, "Leaderboard", PixelArt.Caps, r.x, r.y, PopupArt.Rubric);
            p.HLine(r.x, r.y + 12, r.width, MapInk.InkFaint);
            if (RankedClient.Top.Count == 0)
            {
                PixelText.Draw(p, TypedText.Fit(Loc.F("Nobody has finished their {0} placement matches yet.", 5), PixelArt.Body,
                               r.width), PixelArt.Body, r.x, r.y + 20, MapInk.InkLight);
                return;
            }
            int y = r.y + 16;
            // The player's own row is found by matching the local Steam name; an empty name
            // highlights nothing.
            string me = Net.Session.LocalIdentity.SteamName();
            foreach (RankedClient.Row row in RankedClient.Top)
            {
                // Rows are 18 pixels tall, and the list stops at the first one that would
                // overflow.
                if (y + 18 > r.yMax)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(me) && row.Name == me)
                {
                    p.Fill(r.x - 2, y - 1, r.width + 4, 18, new Color32(246, 210, 162, 255));
                }
                PixelText.Draw(p, row.Place.ToString(CultureInfo.InvariantCulture), PixelArt.Body, r.x, y + 4, MapInk.InkLight);
                PixelDraw.Icon(p, Ranked.Badge(row.Card.Division, 16), r.x + 18, y, 16, 16);
                PixelText.Draw(p, TypedText.Fit(row.Name, PixelArt.Body, r.width / 2 - 40), PixelArt.Body,
                               r.x + 38, y + 4, MapInk.Ink);
                string right = $"{Ranked.Title(row.Card.Division)}   {row.Card.Rating}   {row.Card.Wins}-{row.Card.Losses}";
                PixelText.Draw(p, right, PixelArt.Body, r.xMax - PixelText.Width(right, PixelArt.Body),
                               y + 4, MapInk.InkLight);
                y += 18;
            }
        }

        private static void Foot(PixelPaint p, RectInt sheet, bool all, string altKey)
        {
            // Falls back to "?" when the input gives no name for the Alt key.
            string hint = string.IsNullOrEmpty(altKey) ? "?" : altKey;
            // The table view shows only Back. The main view lists find, all ranks and back, with
            // pad button caps when a pad is in use and keyboard keys otherwise.
            string line = all
                ? Loc.F("{0} Back", MenuInput.Pad ? Pad.Cap(PadButton.East) : "Esc")
                : (MenuInput.Pad
                    ? Loc.F("{0} Find a match   {1} All ranks   {2} Back", Pad.Cap(PadButton.South), hint, Pad.Cap(PadButton.East))
                    : Loc.F("Enter Find a match   {0} All ranks   Esc Back", hint));
            int w = PixelText.Width(line, PixelArt.Body);
            PixelText.Draw(p, line, PixelArt.Body, sheet.xMax - 16 - w, sheet.yMax - 20, MapInk.InkLight);
        }
    }
}

/*
 * Shows two overlays during a brawl match: a countdown clock while the match runs, and an
 * end-of-match sheet with the player's stats, an optional level bar, the scoreboard and map-vote
 * cards. Each LateUpdate gathers live match state into a View snapshot, and the sheet is repainted
 * only when a key built from that snapshot changes. Paint fills the shared list of card
 * rectangles; Choose reads that list on the next frame to turn clicks into votes. The same file
 * also holds a static colour and string table, capture points ordered by position, and a tag that
 * ties an object to a single body.
 */
using System;
using System.Collections.Generic;
using Core;
using Modding;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl
{
    public sealed class MatchHud : MonoBehaviour
    {
        /// <summary>
        /// Width in pixels of the end sheet; the horizontal layout in Paint and Card is measured
        /// against it.
        /// </summary>
        private const int SheetW = 300;
        private const int RowH = 13;

        public const int ThumbW = 82;
        public const int ThumbH = 46;
        public const int CardW = 86;
        public const int CardH = 81;
        public const int CardGap = 7;

        /// <summary>
        /// Thumbnail pixels cached by map id. A failed or unusable load is stored as null, so it is
        /// not tried again.
        /// </summary>
        private static readonly Dictionary<string, Color32[]> Thumbs = new();
        private static MatchHud _instance;

        /// <summary>
        /// Card rectangles on the last painted sheet, each with its choice index, in sheet-local
        /// coordinates. Paint rebuilds the list, and Choose and Sheet hit-test against it.
        /// </summary>
        private readonly List<(RectInt, int)> _hits = new();
        private PixelSurface _clock;
        private PixelSurface _sheet;
        private PixelPaint _clockPaint;
        private PixelPaint _sheetPaint;
        /// <summary>
        /// The last text or layout key that was painted. Hiding a surface resets its key to null so
        /// the next show always repaints.
        /// </summary>
        private string _clockWas;
        private string _sheetWas;
        private Vector2Int _sheetAt;

        /// <summary>
        /// A snapshot of match state that Paint draws from. Choices, Again, Votes and Thumbs are
        /// indexed together by choice, so Card expects them to have matching lengths.
        /// </summary>
        public struct View
        {
            public bool Ending;
            public bool Counted;
            public bool Known;
            public bool Pad;
            public bool Siege;
            public int Seconds;
            public int MyVote;
            public int Over;
            public int XpNow;
            public ArenaMatch.Line Mine;
            public List<ArenaMatch.Line> Board;
            public string[] Choices;
            public bool[] Again;
            public int[] Votes;
            public string Next;
            public string PadCaps;
            public Color32[][] Thumbs;
        }

        /// <summary>
        /// Clears the instance at subsystem registration, so a reference left over from an earlier
        /// play session cannot stop Ensure from creating a new HUD.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _instance = null;

        public static void Ensure()
        {
            // No HUD is ever created in headless mode.
            if (_instance != null || Headless.Active) return;
            var holder = new GameObject("Match Hud");
            _instance = holder.AddComponent<MatchHud>();
        }

        public static void End()
        {
            if (_instance != null) Destroy(_instance.gameObject);
            _instance = null;
        }

        private void Awake()
        {
            _clock = new PixelSurface("Match Clock", 23, transform);
            _sheet = new PixelSurface("Match End", 26, transform);
        }

        private void OnDestroy()
        {
            _clock.Destroy();
            _sheet.Destroy();
        }

        /// <summary>
        /// True while any full-screen menu is open; both overlays are hidden then.
        /// </summary>
        private static bool Away =>
            PauseMenu.IsOpen || Journal.IsOpen || SettingsMenu.IsOpen || MapScreen.IsOpen || LoadoutScreen.IsOpen || PhotoMode.IsOpen;

        private void LateUpdate()
        {
            // The match counts as over when it is running and its phase is anything other than the
            // default phase.
            bool over = ArenaMatch.Runs && ArenaMatch.Now != default(ArenaMatch.Phase);
            // The clock is shown only while the match is running and clocked, not over, and no
            // menu is open.
            Clock(!Away && !over && ArenaMatch.Runs && ArenaMatch.Clocked);
            if (!over || Away)
            {
                _sheet.Hide();
                _sheetWas = null;
                return;
            }
            // Choose runs before Sheet, so a click is tested against the rectangles and offset
            // from the previous frame's paint.
            Choose();
            Sheet();
        }

        private void Clock(bool shown)
        {
            if (!shown)
            {
                _clock.Hide();
                _clockWas = null;
                return;
            }

            // Rounds up, so 125.2 seconds left gives 126 and reads "2:06"; the clock never shows
            // 0:00 while any fraction remains.
            int left = Mathf.CeilToInt(ArenaMatch.TimeLeft);
            string text = ArenaMatch.Held ? Loc.T("Waiting for a second fighter") : $"{left / 60}:{left % 60:00}";
            if (text == _clockWas) return;
            _clockWas = text;
            // The last 60 seconds are drawn in the rubric colour, but not while the match is held
            // waiting for a second fighter.
            PixelPaint paint = PaintClock(ref _clockPaint, text, !ArenaMatch.Held && left <= 60);
            // Centred horizontally, 3 pixels from the top of the clock surface.
            _clock.Show(paint, (_clock.Size.x - paint.W) / 2, 3);
        }

        /// <summary>
        /// Builds a paper strip 21 pixels tall, with 10 pixels of padding on each side of the text.
        /// kept is handed by reference to PixelPaint.Fresh so the caller's stored paint is used
        /// across calls.
        /// </summary>
        public static PixelPaint PaintClock(ref PixelPaint kept, string text, bool late)
        {
            PixelFace face = PixelArt.Body;
            int width = PixelText.Width(text, face) + 20;
            PixelPaint paint = PixelPaint.Fresh(ref kept, width, 21);
            PauseArt.PaperAt(paint, new RectInt(0, 0, width, 21));
            TypedText.DrawLine(paint, text, face, 10, 6, late ? PopupArt.Rubric : MapInk.Ink, null);
            return paint;
        }

        private void Choose()
        {
            int count = ArenaMatch.Choices.Count;
            // Voting input is read only in the Ending phase, only when there are choices, and
            // never while a text field has focus.
            if (count == 0 || ArenaMatch.Now != ArenaMatch.Phase.Ending || MenuInput.Typing) return;

            // Number keys 1, 2, 3 and so on, on either the main row or the keypad, vote for the
            // choice at that position.
            for (int i = 0; i < count; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                    ArenaMatch.Vote(i);

            // Tab left or right on a gamepad steps through the choices with wraparound. For
            // example, with 3 choices and the vote on 0, left gives (0+3-1)%3 = 2. With no vote
            // yet, either direction picks choice 0.
            int at = Mathf.Max(0, ArenaMatch.MyVote);
            if (MenuInput.Pad && MenuInput.TabLeft)
                ArenaMatch.Vote(ArenaMatch.MyVote < 0 ? 0 : (at + count - 1) % count);
            else if (MenuInput.Pad && MenuInput.TabRight)
                ArenaMatch.Vote(ArenaMatch.MyVote < 0 ? 0 : (at + 1) % count);

            if (Input.GetMouseButtonDown(0))
            {
                // The mouse position is shifted by the sheet's painted origin, so it matches the
                // sheet-local rectangles in _hits.
                int hit = NetArt.Clicked(_hits, _sheet.Mouse - _sheetAt);
                if (hit >= 0) ArenaMatch.Vote(hit);
            }
        }

        private void Sheet()
        {
            Vector2Int mouse = _sheet.Mouse - _sheetAt;
            bool pad = MenuInput.Pad;
            // With a gamepad there is no hover, so no card is highlighted and the hand cursor is
            // not asked for.
            int over = pad ? -1 : NetArt.Clicked(_hits, mouse);
            if (over >= 0) Cursors.Want(CursorArt.Kind.Hand);

            View view = Now(over, pad);
            // Only these fields trigger a repaint. A change to any other View field on its own
            // leaves the previous picture up until one of these changes.
            string key = $"{view.Ending}|{view.Seconds}|{view.MyVote}|{over}|{string.Join(",", view.Votes)}|{view.Board.Count}|{view.Mine.Xp}|{view.XpNow}|{pad}";
            if (key == _sheetWas) return;
            _sheetWas = key;

            PixelPaint paint = Paint(ref _sheetPaint, view, _hits);
            Vector2Int size = _sheet.Size;
            // Centred on the surface, but the top edge is kept at least 4 pixels down when the
            // sheet is taller than the surface.
            _sheetAt = new Vector2Int((size.x - SheetW) / 2, Mathf.Max(4, (size.y - paint.H) / 2));
            _sheet.Show(paint, _sheetAt.x, _sheetAt.y);
        }

        /// <summary>
        /// Votes is cloned, so the snapshot does not share the match's array. Next is filled only
        /// in the Travelling phase, and Again marks the choice that is the map currently loaded.
        /// </summary>
        private static View Now(int over, bool pad) => new View
        {
            Ending = ArenaMatch.Now == ArenaMatch.Phase.Ending,
            Counted = ArenaMatch.Counted,
            Known = Progression.Known,
            Pad = pad,
            Siege = ArenaRules.IsSiege,
            Seconds = Mathf.CeilToInt(ArenaMatch.TimeLeft),
            MyVote = ArenaMatch.MyVote,
            Over = over,
            XpNow = Progression.Xp,
            Mine = ArenaMatch.Mine,
            Board = ArenaMatch.Board,
            Choices = ArenaMatch.Choices.ConvertAll(m => m.Title).ToArray(),
            Again = ArenaMatch.Choices.ConvertAll(m => ReferenceEquals(m, ArenaMap.Current)).ToArray(),
            Votes = (int[])ArenaMatch.Votes.Clone(),
            Next = ArenaMatch.Now == ArenaMatch.Phase.Travelling ? ArenaMatch.Next?.Title : null,
            PadCaps = pad ? MenuInput.TabLeftCap + " " + MenuInput.TabRightCap : "",
            Thumbs = ArenaMatch.Choices.ConvertAll(m => Thumb(m.Id)).ToArray(),
        };

        /// <summary>
        /// Loads the thumbnail for a map id. It is used only if the texture is readable and exactly
        /// ThumbW by ThumbH; otherwise null is cached and returned.
        /// </summary>
        private static Color32[] Thumb(string id)
        {
            if (Thumbs.TryGetValue(id, out Color32[] known)) return known;

            Color32[] flipped = null;
            Texture2D tex = ModResources.Load<Texture2D>("PixelUI/Maps/" + id);
            if (tex != null && tex.isReadable && tex.width == ThumbW && tex.height == ThumbH)
            {
                Color32[] pixels = tex.GetPixels32();
                flipped = new Color32[pixels.Length];
                // GetPixels32 returns rows bottom first, but the paint buffers index row 0 at the
                // top, so the rows are copied in reverse order.
                for (int row = 0; row < ThumbH; row++)
                    Array.Copy(pixels, row * ThumbW, flipped, (ThumbH - 1 - row) * ThumbW, ThumbW);
            }
            Thumbs[id] = flipped;
            return flipped;
        }

        /// <summary>
        /// Lays out the whole end sheet top to bottom, reading mainly from v. If hits is not null,
        /// it is refilled with each card's rectangle. A null board or null choices are treated as
        /// empty.
        /// </summary>
        public static PixelPaint Paint(ref PixelPaint kept, View v, List<(RectInt, int)> hits)
        {
            hits?.Clear();
            List<ArenaMatch.Line> board = v.Board ?? new List<ArenaMatch.Line>();
            int choices = v.Choices?.Length ?? 0;
            // The level bar appears only when progression is known and the match counted.
            bool bar = v.Known && v.Counted;
            // The height adds up every block below. For example, counted and signed in, with 4
            // rows and 3 choices: 56+0+6+22+16+52+8+103+22 = 285. The 103 for the vote block is
            // 5+13+81+4.
            int height = 56 + (v.Counted ? 0 : 12) + 6 + (bar ? 22 : 0) + 16 + board.Count * RowH + 8 + (choices > 0 ? 103 : 0) + 22;

            PixelPaint paint = PixelPaint.Fresh(ref kept, SheetW, height);
            var frame = new RectInt(0, 0, SheetW, height);
            NetArt.Sheet(paint, frame);
            int y = NetArt.Title(paint, Loc.T("The match is over"), frame);
            PixelFace face = PixelArt.Body;

            ArenaMatch.Line mine = v.Mine;
            int alive = Mathf.RoundToInt(mine.Seconds);
            string stats = Loc.F("Kills {0}   Deaths {1}   Damage {2}   Alive {3}",
                new object[] { mine.Kills, mine.Deaths, Mathf.RoundToInt(mine.Damage), $"{alive / 60}:{alive % 60:00}" });
            TypedText.DrawLine(paint, stats, face, 14, y, MapInk.Ink, null);
            y += RowH;

            string gained = Loc.F("Experience +{0}", new object[] { mine.Xp });
            PixelText.Draw(paint, gained, PixelArt.Caps, 14, y, PopupArt.Rubric, 0, PixelText.Align.Left, null);
            y += 17;

            if (!v.Counted)
            {
                TypedText.DrawLine(paint, Loc.T(Mods.Any ? "Mods on - not counted" : "Not signed in - not counted"), face, 14, y, MapInk.InkFaint, null);
                y += 12;
            }
            y += 6;

            if (bar)
            {
                Bar(paint, 14, y, 272, v.XpNow, mine.Xp);
                y += 22;
            }

            paint.HLine(14, y, 272, MapInk.InkFaint);
            y += 4;
            TypedText.DrawLine(paint, Loc.T("Fighter"), face, 14, y, MapInk.InkLight, null);
            Right(paint, Loc.T("K"), 196, y, MapInk.InkLight);
            Right(paint, Loc.T("D"), 226, y, MapInk.InkLight);
            Right(paint, Loc.T("XP"), 286, y, MapInk.InkLight);
            y += 12;

            foreach (ArenaMatch.Line line in board)
            {
                // A row is marked as the player's when its name, kills and XP all equal Mine. Any
                // other row with the same three values is highlighted as well.
                bool me = line.Name == mine.Name && line.Kills == mine.Kills && line.Xp == mine.Xp;
                if (me) paint.Fill(10, y - 2, 280, RowH, MapInk.ParchmentShade);
                Color32 ink = me ? NetArt.Edge : MapInk.Ink;
                // Names are clipped to 160 pixels, leaving room for the right-aligned K, D and XP
                // columns ending at 196, 226 and 286.
                TypedText.DrawLine(paint, Clip(line.Name, face, 160), face, 14, y, ink, null);
                Right(paint, line.Kills.ToString(), 196, y, ink);
                Right(paint, line.Deaths.ToString(), 226, y, ink);
                Right(paint, line.Xp.ToString(), 286, y, ink);
                y += RowH;
            }
            y += 8;

            if (choices > 0)
            {
                paint.HLine(14, y, 272, MapInk.InkFaint);
                y += 5;
                string ask = v.Pad
                    ? Loc.F("Vote for the next map ({0})", new object[] { v.PadCaps })
                    : Loc.T("Vote for the next map");
                TypedText.DrawLine(paint, ask, face, 14, y, MapInk.InkLight, null);
                y += RowH;

                // Centres the row of cards. For 3 cards the row is 3*86+2*7 = 272 wide, so left =
                // 14 and the cards start at 14, 107 and 200.
                int left = (SheetW - (choices * CardW + (choices - 1) * CardGap)) / 2;
                for (int i = 0; i < choices; i++)
                {
                    var card = new RectInt(left + i * (CardW + CardGap), y, CardW, CardH);
                    Card(paint, card, v, i);
                    hits?.Add((card, i));
                }
                y += CardH + 4;
            }

            // Shows the next map's name while travelling. Otherwise it shows a countdown of
            // v.Seconds, with a separate wording in siege mode.
            string footer = v.Next != null
                ? Loc.F("Next map: {0}", new object[] { Loc.T(v.Next) })
                : v.Siege
                    ? Loc.F("Šášov is held again in {0}", new object[] { v.Seconds })
                    : Loc.F("The next match in {0}", new object[] { v.Seconds });
            // The footer is centred and pinned 18 pixels above the bottom, whatever height the
            // blocks above it took.
            TypedText.DrawLine(paint, footer, face, (SheetW - PixelText.Width(footer, face)) / 2, height - 18, MapInk.Ink, null);
            return paint;
        }

        /// <summary>
        /// Draws one vote card. The player's own vote gets the rubric edge and ink, the hovered
        /// card gets the gilt edge, and both get a shaded margin 2 pixels wide around the card.
        /// </summary>
        private static void Card(PixelPaint p, RectInt card, View v, int i)
        {
            bool mine = i == v.MyVote;
            bool over = i == v.Over;
            Color32 edge = mine ? PopupArt.Rubric : over ? PopupArt.Gilt : NetArt.Edge;
            if (mine || over)
                p.Fill(card.x - 2, card.y - 2, card.width + 4, card.height + 4, MapInk.ParchmentShade);
            p.Slab(card.x, card.y, CardW, ThumbH + 4, edge, 1);

            // Copies the thumbnail pixel by pixel inside a 2-pixel frame, skipping any pixel that
            // falls outside the paint. A missing thumbnail, or one of the wrong size, is replaced
            // by a plain well fill.
            Color32[] thumb = v.Thumbs != null && i < v.Thumbs.Length ? v.Thumbs[i] : null;
            if (thumb != null && thumb.Length == ThumbW * ThumbH)
            {
                for (int row = 0; row < ThumbH; row++)
                {
                    for (int col = 0; col < ThumbW; col++)
                    {
                        int x = card.x + 2 + col;
                        int y = card.y + 2 + row;
                        if (x >= 0 && y >= 0 && x < p.W && y < p.H)
                            p.Px[y * p.W + x] = thumb[row * ThumbW + col];
                    }
                }
            }
            else
            {
                p.Fill(card.x + 2, card.y + 2, ThumbW, ThumbH, NetArt.Well);
            }

            // The number-key badge is drawn only for keyboard and mouse, since gamepad players
            // change their vote with the tab buttons.
            if (!v.Pad)
            {
                string key = (i + 1).ToString();
                p.Slab(card.x + 3, card.y + 3, TypedText.Width(key, PixelArt.Body) + 6, 12, NetArt.Edge, 1);
                TypedText.DrawLine(p, key, PixelArt.Body, card.x + 6, card.y + 5, PixelUI.PaperLight, null);
            }

            PixelFace face = PixelArt.Body;
            // Titles are translated, marked "(again)" when they are the current map, and clipped
            // to the card width.
            string title = Clip(Loc.T(v.Choices[i]) + (v.Again[i] ? " " + Loc.T("(again)") : ""), face, CardW);
            Color32 ink = mine ? PopupArt.Rubric : NetArt.RowInk(over, v.Ending);
            TypedText.DrawLine(p, title, face, card.x + (CardW - TypedText.Width(title, face)) / 2, card.y + ThumbH + 7, ink, null);

            int votes = v.Votes[i];
            // At most 12 pips are drawn, each 4 pixels wide on a 6-pixel step, with the trailing
            // gap dropped. For example, 3 votes span 16 pixels, centred at card.x+35; the count
            // below still shows the full number.
            int pips = Mathf.Min(votes, 12);
            int span = pips * 6 - (pips > 0 ? 2 : 0);
            int pipX = card.x + (CardW - span) / 2;
            int pipY = card.y + ThumbH + 19;
            for (int k = 0; k < pips; k++)
                p.Slab(pipX + k * 6, pipY, 4, 5, PopupArt.Rubric, 1);

            string count = votes == 1 ? Loc.T("1 vote") : Loc.F("{0} votes", new object[] { votes });
            TypedText.DrawLine(p, count, face, card.x + (CardW - TypedText.Width(count, face)) / 2, pipY + 7, MapInk.InkLight, null);
        }

        /// <summary>
        /// Draws the progress within the current level. The part earned before this match is drawn
        /// in dark gilt and the part gained in this match in rubric. Level thresholds come from
        /// Progression, and the span is at least 1 to avoid dividing by zero.
        /// </summary>
        private static void Bar(PixelPaint p, int x, int y, int w, int now, int gained)
        {
            int before = Mathf.Max(0, now - gained);
            int level = Progression.LevelAt(now);
            int start = Progression.XpFor(level);
            int next = Progression.XpFor(level + 1);
            float span = Mathf.Max(1, next - start);
            int filled = Mathf.RoundToInt(w * Mathf.Clamp01((now - start) / span));
            // Experience from before this level clamps to the level's start. After a level-up the
            // dark part is therefore empty, and the whole fill shows as new.
            int had = Mathf.RoundToInt(w * Mathf.Clamp01((Mathf.Max(before, start) - start) / span));

            string label = Loc.F("Level {0}", new object[] { level });
            TypedText.DrawLine(p, label, PixelArt.Body, x, y, MapInk.Ink, null);
            // Example: start 100, next 200, now 150, gained 30. Then before is 120, filled is 136
            // and had is 54; the label reads "50 / 100", and no "A new level" appears because 120
            // is on the same level.
            if (Progression.LevelAt(before) < level)
                TypedText.DrawLine(p, Loc.T("A new level"), PixelArt.Body, x + PixelText.Width(label, PixelArt.Body) + 8, y, PopupArt.Rubric, null);
            Right(p, (now - start) + " / " + (next - start), x + w, y, MapInk.InkLight);

            int barY = y + 11;
            p.Slab(x, barY, w, 6, NetArt.Edge, 1);
            p.Fill(x + 1, barY + 1, Mathf.Max(0, had - 2), 4, PopupArt.GiltDark);
            if (filled > had)
            {
                // The rubric fill starts one pixel inside the end of the dark fill and is kept
                // clear of the frame's right edge.
                int from = Mathf.Max(1, had - 1);
                p.Fill(x + from, barY + 1, Mathf.Max(0, filled - from - 1), 4, PopupArt.Rubric);
            }
        }

        /// <summary>
        /// Draws text so that its right edge lands on the given x.
        /// </summary>
        private static void Right(PixelPaint p, string text, int right, int y, Color32 ink)
        {
            TypedText.DrawLine(p, text, PixelArt.Body, right - PixelText.Width(text, PixelArt.Body), y, ink, null);
        }

        /// <summary>
        /// Returns the text unchanged if it fits. Otherwise it drops characters from the end until
        /// the text plus ".." fits, always keeping at least one character; null is treated as
        /// empty.
        /// </summary>
        private static string Clip(string text, PixelFace face, int w)
        {
            if (text == null) text = "";
            if (PixelText.Width(text, face) <= w) return text;
            while (text.Length > 1 && PixelText.Width(text + "..", face) > w)
                text = text.Substring(0, text.Length - 1);
            return text + "..";
        }
    }

    /// <summary>
    /// Holds only static read-only data: a table of sixteen opaque colours, two arrays of string
    /// rows, and two integer arrays of eight entries each. It has no methods of its own.
    /// </summary>
    internal static class NakedArt
    {
        public static readonly Color32[] Ink =
        {
            new Color32(255, 242, 237, 255),
            new Color32(253, 213, 207, 255),
            new Color32(233, 183, 179, 255),
            new Color32(211, 156, 149, 255),
            new Color32(191, 135, 128, 255),
            new Color32(172, 116, 106, 255),
            new Color32( 73, 126, 234, 255),
            new Color32(151,  97,  85, 255),
            new Color32( 87,  91, 117, 255),
            new Color32(123,  80,  69, 255),
            new Color32(105,  64,  47, 255),
            new Color32( 20,  68, 159, 255),
            new Color32( 70,  44,  40, 255),
            new Color32( 33,  31,  56, 255),
            new Color32(  1,  16,  83, 255),
            new Color32(  1,   7,  50, 255),
        };

        public static readonly string[] Big =
        {
            ".....................abcced.............",
            ".....................bbcdef.............",
            "....................bbccdee.............",
            "....................abccdddf............",
            "....................abcccddhe...........",
            "...................abbccddejk...........",
            "...................aeeefhffjkj..........",
            "...................djmjmmjfjkh..........",
            "...................bdhfmmhfjh...........",
            "....................ceekjfhhe...........",
            "....................cehjhhkjf...........",
            "....................bfhhhkkjh...........",
            "..................abcdhhhkkkfa..........",
            "................aabccejkkkkjf...........",
            "..............aaabbbbcfjkjjhf..a........",
            ".............aaabbbbbbcefhhfedccc.......",
            ".............aaabbabbbbcceffedcccc......",
            ".............abbbaabbbbbbbdeedcccca.....",
            "............adcbbaaaaabbbbcdedcccca.....",
            "...........abfebbaaaaabbbbbcdeddcda.....",
            "...........bejkcbaaabbbbbbccddefeec.....",
            "..........adhkkdbaabbbcbbbbcddhkheda....",
            "...a.....achkkkdbbbbbbccbbccddjmkfdd....",
            ".afdc...adhjkjkfbbbbbcdcbbcddfjmmhedda..",
            ".eeeecdefkkkhejfcbbbbcddccdefhkmmkheed..",
            "beffjfjjkmke...heedccceeddefhjkh..jjffc.",
            "cehhhjjjkke....hdffeeeeeefhhhjj....jjhfa",
            "dfhjjkkkjj.....jddffffeeefhhhhj.....fhfd",
            "defhjkmmmk.....kddddeefeeeeffhj......dee",
            "..dhc..kmk.....jeddffhffffhhfhh......cee",
            "...d...........hfddeeefffhhhhhhj.....dee",
            "...............fjjfeefffffffhhjm...caeef",
            "................hkkkjjjjhhhjhhjm..mdeefj",
            "...............fffhjkkkkjjjjhhjmnkdcefj.",
            "..............djhffhjkkkjjkkjjjijbcdfh..",
            "...............mjhhfhkkkjjkkmm..bccdf...",
            "...............nmjjhjkkkkjd.j...ccdeh...",
            "...............nnnjjjkkmmmm....kceeeh...",
            "...............lonnnnnmmmnn.....eeffj...",
            "...............ioppnnnmmnnopp...hfhh....",
            "..............glooooppppppppp..pmfjj....",
            "..............llloooppppppppppppn.......",
            "..............llloopppppppppppppn.......",
            "..............llllooppppppppppppo.......",
            ".............gllllooppppppppppppo.......",
            ".............glllloopppppppoppppn.......",
            ".............lllllooppppppppppppn.......",
            ".............llllloopppppooooooon.......",
            "............gllllooopppppoooooooo.......",
            "............gllllooppnippoooooooo.......",
            "............lllloooppifppoooooooo.......",
            "...........glllloooppjhnpoooooooo.......",
            "...........gllllooopphhnpoooooooo.......",
            "...........gllllooopnbenpoooooooo.......",
            "...........lllllooopn...ppooooooo.......",
            "...........lllllooopm...ppoppoooo.......",
            "...........lllloooopif..pooppooope......",
            "...........lllloooopfh..poopppoooe......",
            "..........glllloooon.....popppoooi......",
            "..........glllloooom.....poppppooi......",
            "..........glllonnop......mnppppon.......",
            "...........iilonnm.......hinppnn........",
        };

        public static readonly int[] BigMarks = { 3, 26, 34, 38, 23, 3, 0, 32 };

        public static readonly string[] Small =
        {
            "..........bcd......",
            ".........acde......",
            ".........acdeh.....",
            ".........ejmhk.....",
            ".........afjhd.....",
            ".........ahhkf.....",
            ".......aacfkjf.....",
            "......aabbcdfecb...",
            "......bbaabbcecca..",
            ".....ahcaabbbdeea..",
            "....afkdbbcbcdjjd..",
            "beddjjdecbdcdfkkhe.",
            "dhjkj..feeeehhh..hd",
            "afhkk..hdefefff...e",
            ".......ffefffhj..ae",
            ".......ehjjjjhjmeee",
            ".......jhhkjkk.cce.",
            ".......nmjkmk..dec.",
            ".......lonnnpp.hh..",
            ".......loppppppi...",
            "......gllopppppo...",
            "......gllopppppn...",
            "......llopppoooo...",
            "......llopipoooo...",
            ".....gllophpoooo...",
            ".....lllop.pooon...",
            ".....lloon.oopon...",
            ".....llooi..opoo...",
            ".....llno...nppi...",
        };

        public static readonly int[] SmallMarks = { 1, 12, 15, 17, 10, 1, 0, 14 };
    }

    public class ObjectivePoint : MonoBehaviour
    {
        /// <summary>
        /// Every enabled point, kept up to date by OnEnable and OnDisable. Order is a scratch list
        /// that Sorted reuses.
        /// </summary>
        public static readonly List<ObjectivePoint> All = new();
        private static readonly List<ObjectivePoint> Order = new();

        [Tooltip("What it is called on the map and the bar (\"the mill\").")]
        public string title = "the field";
        [Tooltip("How near one has to stand to take it or hold it.")]
        public float radius = 4f;
        [Tooltip("Seconds one side alone in it takes to make it theirs.")]
        public float takeSeconds = 10f;
        [Tooltip("Points to the side holding it, every so many seconds.")]
        public int points = 1;
        public float everySeconds = 10f;

        [Tooltip("Tinted the holder's colour (empty: every renderer under it).")]
        public SpriteRenderer[] tinted;
        private Color[] _was;

        // Its place by where it stands.
        public int Index => Sorted().IndexOf(this);

        /// <summary>
        /// Returns null for an index outside the current sorted list.
        /// </summary>
        public static ObjectivePoint At(int index)
        {
            List<ObjectivePoint> all = Sorted();
            return index < 0 || index >= all.Count ? null : all[index];
        }

        /// <summary>
        /// Orders the enabled points by x position, then y, skipping destroyed ones. It returns the
        /// shared scratch list, which the next call clears and refills, so callers must not keep
        /// it.
        /// </summary>
        public static List<ObjectivePoint> Sorted()
        {
            Order.Clear();
            foreach (ObjectivePoint point in All)
                if (point != null) Order.Add(point);
            Order.Sort((a, b) => { Vector2 A = a.transform.position, B = b.transform.position;
                return A.x == B.x ? A.y.CompareTo(B.y) : A.x.CompareTo(B.x); });
            return Order;
        }

        /// <summary>
        /// Tints each renderer 60% of the way toward the holder side's colour when holder is 1 or
        /// 2; any other value restores the original colours.
        /// </summary>
        public void Show(int holder)
        {
            // An empty tinted list is filled with every child SpriteRenderer, including inactive
            // ones.
            if (tinted == null || tinted.Length == 0)
                tinted = GetComponentsInChildren<SpriteRenderer>(true);
            // The original colours are captured on the first call, and again only if the renderer
            // count changes; that is why restoring gives back the untinted colours.
            if (_was == null || _was.Length != tinted.Length)
            {
                _was = new Color[tinted.Length];
                for (int i = 0; i < tinted.Length; i++)
                    _was[i] = tinted[i] != null ? tinted[i].color : Color.white;
            }

            for (int i = 0; i < tinted.Length; i++)
                if (tinted[i] != null)
                    tinted[i].color = holder is > 0 and < 3 ? Color.Lerp(_was[i], Skirmish.SideInk[holder], 0.6f) : _was[i];
        }

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);
        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.9f, 0.8f, 0.3f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => All.Clear();
    }

    public sealed class PaintedFor : MonoBehaviour
    {
        public GameObject Body;

        // Take the stand-in, unless it was already taken for a different body.
        public static bool Claim(GameObject thing, GameObject body)
        {
            // Null input always counts as a successful claim. The first claim attaches the tag and
            // records the body; later claims succeed only for that same body.
            if (thing == null || body == null) return true;
            if (!thing.TryGetComponent(out PaintedFor tag))
            {
                tag = thing.AddComponent<PaintedFor>();
                tag.Body = body;
                return true;
            }
            return tag.Body == body;
        }
    }
}

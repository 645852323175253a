/*
 * Draws and runs a pixel-art notice board of bounties and, for a faction leader, a form for
 * posting a new one. Open builds the screen and hands it to PixelGameHost, which calls Step for
 * input and Paint for drawing. Each Paint rebuilds the click areas (notes, take-down buttons,
 * arrows, form controls), and the next Step hit-tests against them, so input always uses the
 * layout from the last frame drawn. Posting, taking down and fetching the list of possible targets
 * go through BountyNet with callbacks that clear the _asking and _sending flags. The board
 * re-clamps its page whenever Interaction.Bounties.Version changes.
 */
using System.Collections.Generic;
using Core;
using Games;
using Net;
using Net.Items;
using UnityEngine;
using static Core.Loc;

namespace UI.Pixel
{
    // <summary>The bounty board. A faction's leader may post a bounty paid from its treasury, and take down the
    // bounties that faction posted; everyone else only reads them.</summary>
    public sealed class BountyBoardScreen : IPixelGame
    {
        /// <summary>
        /// Canvas size in pixels; the footer text and page arrows sit near the bottom at y 266 to
        /// 268.
        /// </summary>
        public const int W = 420, H = 284;
        /// <summary>
        /// Notes lay out in a 4 by 2 grid, so PerPage must stay equal to Columns times Rows for the
        /// page maths to match the grid.
        /// </summary>
        private const int NoteW = 92, NoteH = 120, Columns = 4, Rows = 2, PerPage = 8, GapX = 10, Top = 12, GapY = 10;

        public int Width => W;
        public int Height => H;
        public bool Done { get; private set; }
        public bool UsesMouse => true;

        /// <summary>
        /// The one board currently open, so Close can tell whether it is still the shown instance.
        /// </summary>
        private static BountyBoardScreen _shown;

        /// <summary>
        /// Clears the static at startup so a stale screen does not survive when Unity keeps statics
        /// between play sessions.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _shown = null;

        public static void Open(Interaction.BountyBoard board)
        {
            // Does nothing while any other pixel game is already up.
            if (PixelGameHost.IsOpen) return;
            _shown = new BountyBoardScreen(board, BountyNet.MyLeads());
            PixelGameHost.Show(_shown);
            Audio.GameSounds.UI("UI/Paper/Slide", 0.35f);
        }

        private readonly Interaction.BountyBoard _board;
        private readonly List<string> _leads;   // the factions this player may post for

        private PixelPaint _paint;
        private int _frames;
        /// <summary>
        /// Starts at -1 so the first Step always sees a version change and clamps the page.
        /// </summary>
        private int _seen = -1;
        private int _page;
        private float _time;
        private RectInt _postNote, _prev, _next;
        /// <summary>
        /// Each take-down button drawn this frame with the id of the bounty it removes.
        /// </summary>
        private readonly List<(RectInt at, int id)> _downs = new();
        private Vector2Int _mouse;

        // <summary>The form, opened from the blank note.</summary>
        private bool _form, _asking, _sending;
        private string _faction;
        /// <summary>
        /// _picked is an index into _people, with -1 meaning nobody chosen; _scroll is the index of
        /// the first visible row.
        /// </summary>
        private int _picked = -1, _denars = 100, _coin, _scroll;
        private string _problem;
        private readonly List<BountyNet.Person> _people = new();
        private readonly List<RectInt> _rows = new();
        private RectInt _less, _more, _pin, _back, _factionAt, _list;

        public BountyBoardScreen(Interaction.BountyBoard board, List<string> leads)
        {
            _board = board;
            _leads = leads ?? new List<string>();
        }

        /// <summary>
        /// Only players who lead at least one faction see the blank note and the form.
        /// </summary>
        private bool Leader => _leads.Count > 0;
        /// <summary>
        /// One extra slot is kept for the blank note, which always comes after every bounty and so
        /// lands on the last page.
        /// </summary>
        private int Slots => Interaction.Bounties.All.Count + (Leader ? 1 : 0);
        /// <summary>
        /// Ceiling division with a floor of one page: 9 bounties plus the blank note make 10 slots,
        /// and (10 + 7) / 8 gives 2 pages; with no slots it is still 1.
        /// </summary>
        private int Pages => Mathf.Max(1, (Slots + PerPage - 1) / PerPage);

        public void Step(float dt, in GameInput input)
        {
            _time += dt;
            _mouse = input.Mouse;
            // Input is ignored until the second frame after opening.
            if (++_frames < 2) return;
            // Closes the screen when the local player has a body and it is dead.
            if (_board == null && _board is not null || Net.Roster.Local?.Body != null && !Net.Roster.Local.Body.IsAlive) { Close(); return; }

            if (_seen != Interaction.Bounties.Version)
            {
                _seen = Interaction.Bounties.Version;
                _page = Mathf.Clamp(_page, 0, Pages - 1);
            }

            // While the form is up, it takes all input and the board behind it does not react.
            if (_form) { StepForm(in input); return; }

            if (input.Back) { Close(); return; }
            int was = _page;
            // Keys and arrow clicks both move the page, clamped at either end, so clicks on a
            // dimmed arrow do nothing.
            if (input.Left || (input.Click && _prev.Contains(input.Mouse))) _page = Mathf.Max(0, _page - 1);
            if (input.Right || (input.Click && _next.Contains(input.Mouse))) _page = Mathf.Min(Pages - 1, _page + 1);
            if (_page != was) Audio.GameSounds.UI("UI/Paper/Slide", 0.25f);

            // Confirm opens the form only when it did not come with a click, so a click elsewhere
            // never opens it; it always starts on the first faction the player leads.
            if (Leader && ((input.Click && _postNote.Contains(input.Mouse)) || (input.Confirm && !input.Click)))
            {
                OpenForm(_leads[0]);
                return;
            }

            // Only one take-down may be in flight; the callback clears the flag and picks a louder
            // sound on success than on a denial.
            if (input.Click && !_sending) foreach (var (at, id) in _downs)
                    if (at.Contains(input.Mouse))
                    {
                        _sending = true;
                        BountyNet.TakeDown(id, d => { _sending = false; Audio.GameSounds.UI("UI/Paper/Slide", d == Deny.None ? 0.35f : 0.15f); });
                        break;
                    }
        }

        /// <summary>
        /// Clears the static only if it still points at this screen, so closing an older board
        /// cannot drop a newer one.
        /// </summary>
        private void Close() { Done = true; if (ReferenceEquals(_shown, this)) _shown = null; }
        #region The form

        private void OpenForm(string faction)
        {
            _form = true;
            _faction = faction;
            // Resets the form before the names arrive, so switching factions never shows the last
            // faction's people or error.
            _problem = null;
            _picked = -1;
            _scroll = 0;
            _people.Clear();
            _asking = true;
            Audio.GameSounds.UI("UI/Paper/Unfold", 0.4f);
            // The reply is dropped if the form was closed or switched to another faction
            // meanwhile, because the faction captured here no longer matches.
            BountyNet.AskNames(faction, (d, coin, people) =>
            {
                if (!_form || _faction != faction) return;
                _asking = false;
                if (d != Deny.None) { _problem = Why(d); return; }
                Fill(coin, people);
            });
        }

        /// <summary>Fills the form with the treasury and the people a bounty may be posted on.</summary>
        public void Fill(int coin, List<BountyNet.Person> people)
        {
            _asking = false;
            _coin = coin;
            _people.Clear();
            if (people != null) _people.AddRange(people);
            // Starts the reward at 100, clamped between Least and the lower of treasury and Most,
            // but never below Least. With Least 20, Most 5000 and 60 in the treasury, it starts at
            // 60; with an empty treasury it starts at 20, and CanPin then stays false.
            _denars = Mathf.Clamp(100, Interaction.Bounties.Least,
                Mathf.Max(Interaction.Bounties.Least, Mathf.Min(_coin, Interaction.Bounties.Most)));
        }

        /// <summary>Shows the form already filled in, with a person and a sum picked.</summary>
        public void ShowForm(string faction, int coin, List<BountyNet.Person> people, int picked, int denars)
        {
            _form = true;
            _faction = faction;
            Fill(coin, people);
            _picked = picked;
            _denars = denars;
        }

        private void StepForm(in GameInput input)
        {
            // Back or the back button returns to the board but keeps _people and the sum for the
            // next time the form is drawn.
            if (input.Back || (input.Click && _back.Contains(input.Mouse))) { _form = false; return; }

            // Clicking the faction title cycles through the factions led; if the current one is
            // not in the list, IndexOf gives -1 and the cycle restarts at the first.
            if (input.Click && _factionAt.Contains(input.Mouse) && _leads.Count > 1)
                OpenForm(_leads[(_leads.IndexOf(_faction) + 1) % _leads.Count]);

            // Uses the rows built by the last Form paint, which is 132 / 12 = 11, falling back to
            // 1 before the form has been drawn.
            int rows = Mathf.Max(1, _rows.Count);
            // A positive wheel scrolls up; the top row cannot pass the point where the last person
            // sits on the bottom row.
            if (input.Wheel != 0 && _list.Contains(input.Mouse)) _scroll = Mathf.Clamp(_scroll - input.Wheel, 0, Mathf.Max(0, _people.Count - rows));
            // Pressing down with nobody chosen moves from -1 to the first person.
            if (input.Down && _people.Count > 0) _picked = Mathf.Min(_people.Count - 1, _picked + 1);
            if (input.Up && _people.Count > 0) _picked = Mathf.Max(0, _picked - 1);
            // Keeps the chosen row in view: with 11 rows, picking person 14 while the list shows 0
            // to 10 moves the top row to 4.
            if (_picked >= 0)
            {
                if (_picked < _scroll) _scroll = _picked;
                else if (_picked >= _scroll + rows) _scroll = _picked - rows + 1;
            }
            // Clicks on rows past the end of the list are ignored by the bounds check.
            if (input.Click) for (int i = 0; i < _rows.Count; i++)
                    if (_rows[i].Contains(input.Mouse) && _scroll + i < _people.Count)
                    {
                        _picked = _scroll + i;
                        Audio.GameSounds.UI("UI/Paper/Slide", 0.15f);
                    }

            // Shift makes each press change the reward by 100 instead of 4.
            int step = input.Held(GameKey.Shift) ? 100 : 4;
            int most = Mathf.Max(Interaction.Bounties.Least, Mathf.Min(_coin, Interaction.Bounties.Most));
            if (input.Left || (input.Click && _less.Contains(input.Mouse))) _denars = Mathf.Max(Interaction.Bounties.Least, _denars - step);
            if (input.Right || (input.Click && _more.Contains(input.Mouse))) _denars = Mathf.Min(most, _denars + step);

            // Pins on a click on the button or on a bare Confirm, and only when CanPin allows it.
            if ((input.Click && _pin.Contains(input.Mouse) || (input.Confirm && !input.Click)) && CanPin)
            {
                _sending = true;
                _problem = null;
                // The account is read before the request so the reply does not depend on later
                // changes to _picked or _people.
                string target = _people[_picked].Account;
                BountyNet.Post(_faction, target, _denars, d =>
                {
                    _sending = false;
                    // On success the form closes and the board jumps to its last page.
                    if (d == Deny.None) { _form = false; _page = Pages - 1; Audio.GameSounds.UI("UI/Paper/Write", 0.6f); return; }
                    _problem = Why(d);
                });
            }
        }

        /// <summary>
        /// The request needs a loaded list, a valid pick and a sum between Least and the treasury;
        /// the reward buttons already hold it at or below Most.
        /// </summary>
        private bool CanPin => !_sending && !_asking && _picked >= 0 && _picked < _people.Count && _denars >= Interaction.Bounties.Least && _denars <= _coin;

        /// <summary>
        /// Maps a server denial to a message shown in red on the form; any reason not listed gets
        /// the general message.
        /// </summary>
        private static string Why(Deny d) => d switch
        {
            Deny.NoMoney => T("The treasury has not got that much."),
            Deny.TooFar => T("You are too far from the board."),
            Deny.NotAllowed => T("Only the leader may post."),
            Deny.NoRoom => T("The board is full."),
            Deny.Gone => T("There is no treasury."),
            _ => T("That cannot be posted."),
        };
        #endregion
        #region Drawing

        /// <summary>
        /// The board's brown and iron palette, dark to light.
        /// </summary>
        private static readonly Color32 Outline = new(55, 41, 31, 255), Dark = new(82, 65, 47, 255);
        private static readonly Color32 Shade = new(93, 70, 48, 255), Mid = new(103, 81, 58, 255);
        private static readonly Color32 Wood = new(112, 86, 53, 255), Light = new(122, 98, 70, 255), Lighter = new(140, 115, 84, 255);
        private static readonly Color32 Iron = new(42, 36, 32, 255), IronLight = new(106, 98, 90, 255);

        public PixelPaint Paint()
        {
            // Layers are drawn back to front, so the form and its dimming cover the board when
            // open.
            PixelPaint p = PixelPaint.Fresh(ref _paint, W, H);
            Planks(p);
            Notes(p);
            Foot(p);
            if (_form) Form(p);
            return p;
        }

        private static void Planks(PixelPaint p)
        {
            p.Fill(0, 0, W, H, Outline);
            p.Fill(2, 2, W - 4, H - 4, Dark);
            p.HLine(3, 3, W - 6, Shade);

            // The plank area leaves a 7 pixel border and 28 pixels at the bottom for the page
            // count and footer.
            int x = 7, y = 7, w = W - x * 2, h = H - 28;
            p.Fill(x - 1, y - 1, w + 2, h + 2, Outline);
            // Row boundaries of the planks; each band is one pixel shorter than the gap so the
            // outline line between planks fits.
            int[] cuts = { 0, 48, NoteW, 138, 186, 228, h };
            for (int band = 0; band + 1 < cuts.Length; band++)
            {
                int yy = y + cuts[band], hh = cuts[band + 1] - cuts[band] - 1;
                p.Fill(x, yy, w, hh, Wood);
                p.HLine(x, yy, w, Light);
                p.HLine(x, yy + hh - 1, w, Shade);
                p.Speckle(x, yy + 1, w, hh - 2, Mid, 0.06f, 1438 + band * 31);
                p.Speckle(x, yy + 1, w, hh - 2, Light, 0.03f, 977 + band * 17);
                // grain: dark streaks and a knot in each band, placed from a hash so the wall is not a tile
                for (int l = 0; l < 6; l++)
                {
                    // Seeds mix band and streak index so each plank's grain differs from its
                    // neighbours.
                    int ly = yy + 3 + (int)(PixelPaint.Hash(band, l, 7) * (hh - 6));
                    int lx = x + (int)(PixelPaint.Hash(l, band, 11) * (w - 60));
                    p.HLine(lx, ly, 20 + (int)(PixelPaint.Hash(band, l, 13) * 40), Mid);
                }
                int kx = x + 20 + (int)(PixelPaint.Hash(band, 3, 19) * (w - 40));
                int ky = yy + hh / 2;
                p.Fill(kx - 2, ky - 1, 5, 3, Shade);
                p.Fill(kx - 1, ky, 3, 1, Outline);
                // The dividing line is drawn under every band except the last, whose bottom meets
                // the outer outline.
                if (band + 1 < cuts.Length - 1) p.HLine(x, yy + hh, w, Outline);
            }
            // One nail in each corner of the frame.
            foreach (var c in new[] { new Vector2Int(4, 4), new Vector2Int(W - 6, 4), new Vector2Int(4, H - 20), new Vector2Int(W - 6, H - 20) })
                Nail(p, c.x, c.y);
        }

        private static void Nail(PixelPaint p, int x, int y)
        {
            p.Fill(x, y, 3, 3, Iron);
            p.Set(x, y, IronLight);
        }

        // <summary>The notes themselves, so the spots each one lands on are kept for clicking.</summary>
        private void Notes(PixelPaint p)
        {
            // Hit areas are rebuilt every paint; clearing _postNote means a page without the blank
            // note has nothing to click for posting.
            _downs.Clear();
            _postNote = default;
            int first = _page * PerPage;
            // Without a world clock, time counts as 0 for the days-left text.
            double now = World.WorldClock.Instance != null ? World.WorldClock.Instance.TotalMinutes : 0;
            string me = Net.Roster.Local?.Account;
            for (int slot = first; slot < first + PerPage && slot < Slots; slot++)
            {
                int i = slot - first;
                // Slot index within the page picks the grid cell: index 5 is column 1, row 1, at x
                // 10 + 102 = 112 and y 12 + 130 = 142.
                int x = 10 + i % Columns * (NoteW + GapX), y = Top + i / Columns * (NoteH + GapY);
                // Slots past the last bounty exist only for leaders and draw the blank note.
                if (slot >= Interaction.Bounties.All.Count) { PostSheet(p, x, y); continue; }
                var b = Interaction.Bounties.All[slot];
                // a little crooked, as hand-pinned ones are, told apart by hash
                int nudge = (int)(PixelPaint.Hash(b.Id, 1, 5) * 5) - 2, tilt = (int)(PixelPaint.Hash(b.Id, 2, 5) * 5) - 2;
                Note(p, b, x + nudge, y + tilt, now, me);
            }
            // Arrows are cleared first so they cannot be clicked when everything fits on one page.
            _prev = _next = default;
            if (Pages > 1)
            {
                string at = $"{_page + 1} / {Pages}";
                int w = PixelText.Width(at, PixelArt.Body);
                PixelText.Draw(p, at, PixelArt.Body, (W - w) / 2, 268, PixelUI.PaperShade);
                _prev = new RectInt(W / 2 - w / 2 - 22, 266, 16, 14);
                _next = new RectInt(W / 2 + w / 2 + 6, 266, 16, 14);
                // Arrows dim at the first and last page.
                PixelText.Draw(p, "<", PixelArt.Caps, _prev.x + 4, _prev.y + 1, _page > 0 ? PixelUI.PaperLight : Shade, 0);
                PixelText.Draw(p, ">", PixelArt.Caps, _next.x + 4, _next.y + 1, _page < Pages - 1 ? PixelUI.PaperLight : Shade, 0);
            }
        }

        private void Note(PixelPaint p, Interaction.Bounty b, int x, int y, double now, string me)
        {
            PixelDraw.Note(p, x, y, NoteW, NoteH, behind: false, rings: false);
            const int wrap = NoteW - 14;
            int left = x + 7;
            PixelText.Draw(p, "Wanted", PixelArt.Caps, left, y + 9, PopupArt.Rubric, wrap, PixelText.Align.Middle);
            // The name, as it stands now - for an NPC it is said in the reader's language.
            PixelFace script = PixelArt.Script;
            // Targets whose id starts with "npc:" have their name run through the translation
            // table; player names are drawn as they are.
            string name = b.Target != null && b.Target.StartsWith("npc:") ? T(b.TargetName ?? "") : b.TargetName ?? "";
            var lines = new List<string>(TypedText.Wrap(name, script, wrap));
            // Shows at most two name lines; all wrapped text after the first line is joined into
            // the second and then cut to fit.
            int wanted = Mathf.Min(2, lines.Count);
            string n0 = wanted > 0 ? lines[0] : "";
            string n1 = lines.Count > 1 ? string.Join(" ", lines.GetRange(1, lines.Count - 1)) : "";
            int pen = y + 24;
            foreach (string line in wanted > 1 ? new[] { n0, n1 } : new[] { n0 })
            {
                string fit = TypedText.Fit(line, script, wrap);
                TypedText.DrawLine(p, fit, script, left + (wrap - TypedText.Width(fit, script)) / 2, pen, MapInk.Ink);
                pen += script.Line;
            }
            p.HLine(left + 8, pen + 1, wrap - 16, MapInk.InkFaint);
            pen += 5;
            pen += PixelText.Draw(p, Money.Short(b.Denars), PixelArt.Caps, left, pen, PopupArt.GiltDark, wrap, PixelText.Align.Middle) + 4;
            pen += PixelText.Draw(p, Loc.F("Posted by {0}", T(b.By)), PixelArt.Body, left, pen, MapInk.InkLight, wrap, PixelText.Align.Middle) + 4;
            int daysLeft = Interaction.Bounties.DaysLeft(b, now);
            // Up to four days, each count is a separate translatable string; larger counts use a
            // formatted one.
            string days = daysLeft <= 1 ? T("Last day") : daysLeft <= 4 ? T(daysLeft + " days left") : Loc.F("{0} days left", daysLeft);
            // A note from a faction this player leads gets a take-down button, so 23 pixels at the
            // bottom are kept for it instead of 6.
            bool above = _leads.Contains(b.Faction);
            // The days line is skipped when a long name or wrapped text leaves no room for it.
            if (pen + PixelArt.Body.Line <= y + NoteH - (above ? 23 : 6))
                PixelText.Draw(p, days, PixelArt.Body, left, pen, MapInk.InkFaint, wrap, PixelText.Align.Middle);

            // Your own name stands out from every other on the wall.
            if (Interaction.Bounties.Same(b.Target, me)) p.Frame(x + 3, y + 3, NoteW - 6, NoteH - 6, PopupArt.RubricLight, 1);

            if (above)
            {
                int w = PixelText.Width("Take down", PixelArt.Body) + 12;
                var take = new RectInt(x + (NoteW - w) / 2, y + NoteH - 21, w, 15);
                // The button shows disabled while any request is pending, matching the check in
                // Step.
                var state = _sending ? PixelDraw.State.Disabled : take.Contains(_mouse) ? PixelDraw.State.Hover : PixelDraw.State.Normal;
                var r = PixelDraw.SmallButton(p, take.x, take.y, take.width, state);
                PixelText.Draw(p, "Take down", PixelArt.Body, r.x, r.y + 2, MapInk.Ink, r.width, PixelText.Align.Middle);
                // Registered so the next Step can map a click here to this bounty's id.
                _downs.Add((take, b.Id));
            }
            Nail(p, x + NoteW / 2 - 1, y + 3);
        }

        // <summary>A blank note; clicking it opens the form to post a bounty.</summary>
        private void PostSheet(PixelPaint p, int x, int y)
        {
            // Stored so Step can open the form on a click on this note.
            _postNote = new RectInt(x, y, NoteW, NoteH);
            // Hover is not shown while the form covers the board.
            bool over = _postNote.Contains(_mouse) && !_form;
            PixelDraw.Note(p, x, y, NoteW, NoteH, behind: false, rings: false);
            if (over) PixelDraw.Recolour(p, new RectInt(x + 2, y + 2, NoteW - 4, NoteH - 4), PixelUI.Paper, PixelUI.PaperLight);
            const int wrap = NoteW - 16;
            PixelText.Draw(p, "Post a bounty", PixelArt.Caps, x + 8, y + 60 - 14, over ? PopupArt.Rubric : MapInk.InkLight, wrap, PixelText.Align.Middle);
            Nail(p, x + NoteW / 2 - 1, y + 3);
        }

        private void Foot(PixelPaint p)
        {
            // The hint names the gamepad button when a pad is in use, otherwise the Escape key.
            string text = MenuInput.Pad ? Loc.F("{0} Back", Pad.Cap(PadButton.East)) : T("Esc Back");
            int w = PixelText.Width(text, PixelArt.Body);
            PixelText.Draw(p, text, PixelArt.Body, W - 12 - w, 268, PixelUI.PaperShade);
        }

        private void Form(PixelPaint p)
        {
            // Darkens every pixel already drawn 45 percent of the way toward the outline colour,
            // so the board reads as behind the form.
            for (int i = 0; i < p.Px.Length; i++) p.Px[i] = Color32.Lerp(p.Px[i], Outline, 0.45f);
            int x = 60, y = 20, w = 300, h = 236;
            PixelDraw.Note(p, x, y, w, h, behind: true, rings: false);
            PixelText.Draw(p, "Post a bounty", PixelArt.Caps, x, y + 10, PopupArt.Rubric, w, PixelText.Align.Middle);

            string who = T(BountyNet.TitleOf(_faction));
            int ww = PixelText.Width(who, PixelArt.Body);
            // The title's exact text area is the click target for cycling factions.
            _factionAt = new RectInt(x + (w - ww) / 2, y + 26, ww, 11);
            PixelText.Draw(p, who, PixelArt.Body, _factionAt.x, _factionAt.y, MapInk.InkLight, 0);

            int left = x + 14, top = y + 46, colW = 150;
            PixelText.Draw(p, "On whom", PixelArt.Body, left, top, MapInk.InkLight, 0);
            _list = new RectInt(left, top + 13, colW, 132);
            p.Fill(_list.x, _list.y, _list.width, _list.height, PixelUI.PaperShade);
            p.Frame(_list.x - 1, _list.y - 1, _list.width + 2, _list.height + 2, MapInk.InkFaint, 0);
            _rows.Clear();
            // The row count comes from the list box height, so every row rect is added even when
            // empty, and StepForm uses their count as the visible rows.
            int rows = _list.height / 12;
            // While waiting for names, one to three dots cycle three times a second.
            if (_asking) PixelText.Draw(p, new string('.', 1 + Mathf.FloorToInt(_time * 3) % 3), PixelArt.Body, _list.x + 6, _list.y + 4, MapInk.InkLight, 0);
            else if (_people.Count == 0 && _problem == null) PixelText.Draw(p, "Nobody to post on", PixelArt.Body, _list.x + 6, _list.y + 4, MapInk.InkLight, 0);
            for (int i = 0; i < rows; i++)
            {
                var at = new RectInt(_list.x, _list.y + i * 12, _list.width, 12);
                _rows.Add(at);
                int k = _scroll + i;
                if (k >= _people.Count) continue;
                var person = _people[k];
                bool chosen = k == _picked, over = at.Contains(_mouse);
                if (chosen) p.Fill(at.x, at.y, at.width, at.height, PixelUI.PaperLight);
                else if (over) p.Fill(at.x, at.y, at.width, at.height, PixelUI.Paper);
                // A small green dot marks people who are online.
                if (person.Online) p.Fill(at.x + 4, at.y + 5, 3, 3, PixelUI.Moss);
                string nm = TypedText.Fit(person.Name, PixelArt.Body, at.width - 16);
                TypedText.DrawLine(p, nm, PixelArt.Body, at.x + 11, at.y + 1, chosen ? PopupArt.Rubric : MapInk.Ink);
            }

            int right = x + 180, rightW = 106;
            PixelText.Draw(p, "Reward", PixelArt.Body, right, top, MapInk.InkLight, 0);
            string sum = Money.Short(_denars);
            PixelText.Draw(p, sum, PixelArt.Caps, right, top + 32, MapInk.Ink, rightW, PixelText.Align.Middle);
            _less = new RectInt(right, top + 14, 18, 15);
            _more = new RectInt(right + rightW - 18, top + 14, 18, 15);
            Nudge(p, _less, "-", _denars > Interaction.Bounties.Least);
            // Plus is enabled only below the lower of treasury and Most.
            Nudge(p, _more, "+", _denars < Mathf.Min(_coin, Interaction.Bounties.Most));
            PixelText.Draw(p, "In the treasury", PixelArt.Body, right, top + 58, MapInk.InkLight, rightW, PixelText.Align.Middle);
            // The treasury turns red when it holds less than the chosen reward.
            PixelText.Draw(p, Money.Short(_coin), PixelArt.Body, right, top + 70, _coin >= _denars ? MapInk.Ink : PopupArt.Rubric, rightW, PixelText.Align.Middle);
            if (_problem != null) PixelText.Draw(p, _problem, PixelArt.Body, right, top + 92, PopupArt.Rubric, rightW, PixelText.Align.Middle);

            int by = y + h - 34;
            // The rects returned here are the click areas StepForm tests on the next frame.
            _pin = Button(p, right, by, rightW, "Pin it", CanPin);
            _back = Button(p, right, by - 24, rightW, "Back to the board", true);
        }

        private void Nudge(PixelPaint p, RectInt r, string mark, bool on)
        {
            // A disabled nudge shows no hover and faint text.
            var state = !on ? PixelDraw.State.Disabled : r.Contains(_mouse) ? PixelDraw.State.Hover : PixelDraw.State.Normal;
            var at = PixelDraw.SmallButton(p, r.x, r.y, r.width, state);
            PixelText.Draw(p, mark, PixelArt.Body, at.x, at.y + 2, on ? MapInk.Ink : MapInk.InkFaint, at.width, PixelText.Align.Middle);
        }

        private RectInt Button(PixelPaint p, int x, int y, int w, string text, bool on)
        {
            // Returns the requested rect, not the drawn one, so hit testing matches the given
            // position and height.
            var want = new RectInt(x, y, w, PixelDraw.ButtonHeight);
            var state = !on ? PixelDraw.State.Disabled : want.Contains(_mouse) ? PixelDraw.State.Hover : PixelDraw.State.Normal;
            var at = PixelDraw.Button(p, x, y, w, state);
            PixelText.Draw(p, text, PixelArt.Body, at.x, at.y + (at.height - 8) / 2, on ? MapInk.Ink : MapInk.InkFaint, at.width, PixelText.Align.Middle);
            return want;
        }
        #endregion
    }
}

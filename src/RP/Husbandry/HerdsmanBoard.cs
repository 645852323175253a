/*
 * Runs the herdsman's buy and sell screen as a pixel game. Step reads one frame of input, switches
 * tabs, cycles the destination pen, moves the selection and scrolls the eight-row window. Paint
 * draws that same state, and both read the rows from Link.View, taking ForSale or Yours by the
 * current tab. A deal needs two presses on the same row within AskSeconds; the second press calls
 * Link.Buy or Link.Sell and sets _waiting until the callback answers, which blocks further deals.
 * Results and denials appear as a timed toast, and sounds queued in Cues are flushed before an
 * active Step returns.
 */
using System;
using System.Collections.Generic;
using Core;
using Games;
using Net.Crafting;
using UI.Pixel;
using UnityEngine;
using static RP.Husbandry.CareArt;

namespace RP.Husbandry
{
    /// <summary>
    /// The herdsman's stall: the beasts he sells and the ones you own, with their prices. Buy / Sell tabs, the pen a
    /// purchase goes into ("Into your pen #N") and the room left in it, his purse and yours, and every deal takes a second
    /// press to confirm.
    /// </summary>
    public sealed class HerdsmanBoard : IPixelGame
    {
        public readonly IHerdsmanLink Link;
        /// <summary>
        /// Optional; when set, Paint adds the player's own coin after the herdsman's purse.
        /// </summary>
        public Func<int> YourCoin;

        public HerdsmanBoard(IHerdsmanLink link) { Link = link ?? throw new ArgumentNullException(nameof(link)); }

        public int Width => 300;
        public int Height => 186;
        public bool Done { get; private set; }
        public bool UsesMouse => true;
        public event Action<HerdsmanBoard> Closed;

        public readonly RP.Boards.Cues Cues = new RP.Boards.Cues();
        public RP.Boards.Caps Caps = RP.Boards.Caps.Keyboard;


        public const int ListTop = 52;
        public const int ListRows = 8;
        public const int ListX = 10, ListW = 280;
        public const int TabY = 34;
        public const float AskSeconds = 3f;

        bool _selling;
        bool _waiting;          // a yes is on its way to the server
        int _picked;
        /// <summary>
        /// Index of the first visible row; Step keeps _picked inside _top to _top + ListRows - 1.
        /// </summary>
        int _top;
        /// <summary>
        /// A counter that is only ever incremented here; Pen and PenRoom wrap it onto the pen list,
        /// so it can grow freely.
        /// </summary>
        int _pen;
        string _toast;
        bool _toastGood;
        /// <summary>
        /// Seconds left to show the toast; Toast returns null once this runs out.
        /// </summary>
        float _toastFor;
        int _hover = -1;
        PixelPaint _paint;

        /// <summary>
        /// These four fields record which row the pending confirmation belongs to: the tab it was
        /// armed on, the kind for a buy or the animal id for a sale, and _askFor counting down the
        /// seconds left to confirm.
        /// </summary>
        string _askKind;
        uint _askAnimal;
        bool _askSelling;
        float _askFor;

        public bool Selling => _selling;
        public int Picked => _picked;
        public bool Asking => _askFor > 0f;
        public string Toast => _toastFor > 0f ? _toast : null;

        /// <summary>
        /// With no market view yet this yields a fresh empty list, so every count below is 0 and
        /// nothing can be picked.
        /// </summary>
        List<LivestockLine> Lines => Link.View != null ? (_selling ? Link.View.Yours : Link.View.ForSale) : new List<LivestockLine>();

        /// <summary>The pen a buy goes into (the one you chose for it).</summary>
        public uint Pen
        {
            get
            {
                var pens = Link.View?.Pens;
                // Each pen pairs an id with its room left. The double modulo maps _pen onto a
                // valid index, so _pen 5 with 3 pens picks index 2. A result of 0 means there is
                // no pen.
                return pens == null || pens.Count == 0 ? 0 : pens[((_pen % pens.Count) + pens.Count) % pens.Count].Item1;
            }
        }

        int PenRoom()
        {
            var pens = Link.View?.Pens;
            // Same wrapped index as Pen, but returns the room left in that pen.
            return pens == null || pens.Count == 0 ? 0 : pens[((_pen % pens.Count) + pens.Count) % pens.Count].Item2;
        }

        /// <summary>
        /// A toast lasts three seconds unless the caller resets _toastFor afterwards.
        /// </summary>
        void Say(string text, bool good) { _toast = text; _toastGood = good; _toastFor = 3f; }

        public void Step(float dt, in GameInput input)
        {
            if (Done) return;
            if (_toastFor > 0f) _toastFor -= dt;
            // Clamped at zero so Asking turns false exactly when the window closes.
            if (_askFor > 0f) { _askFor -= dt; if (_askFor <= 0f) _askFor = 0f; }
            // Leaving marks the board done and raises Closed; every later Step returns at once.
            if (input.Back) { Done = true; Closed?.Invoke(this); Cues.Flush(); return; }

            bool click = input.Click;
            if (input.Left || input.Right || input.Pressed(GameKey.Tab)
                || (click && TabAt(input.Mouse) >= 0 && TabAt(input.Mouse) == 1 != _selling))
            {
                // A tab click selects the tab it hit, while any key toggles. Selection, scroll and
                // any pending confirmation are reset because they index the other list.
                _selling = click && TabAt(input.Mouse) >= 0 ? TabAt(input.Mouse) == 1 : !_selling;
                _picked = 0; _top = 0; _askFor = 0f;
                Cues.Add("World/Item/Pick", 0.30f, 1.2f);
                // The click is used up so it cannot also pick or press a row.
                click = false;
            }
            // The band from y 144 to 155 is where Paint draws the pen line (52 + 8 × 11 + 4 =
            // 144), so clicking that line cycles to the next pen.
            if (input.Alt || (click && input.Mouse.y >= 144 && input.Mouse.y < 144 + 12))
            {
                _pen++; click = false; Cues.Add("World/Item/Pick", 0.30f, 1.3f);
            }

            var lines = Lines;
            _hover = RowAt(input.Mouse);
            if (lines.Count > 0)
            {
                // Down adds one and Up subtracts one, while the wheel's sign is subtracted, so a
                // wheel value of +1 moves up a row.
                int move = (input.Down ? 1 : 0) - (input.Up ? 1 : 0) - Math.Sign(input.Wheel);
                // Wraps around: with 5 lines, moving up from 0 gives (0 - 1 + 5) % 5 = 4.
                if (move != 0) _picked = (_picked + move + lines.Count) % lines.Count;
                // Moving the mouse over a row, or clicking it, makes that row the pick.
                if (_hover >= 0 && (input.MouseMoved || click)) _picked = _hover;
                // The clamp covers a list that has shrunk since the last frame.
                _picked = Math.Max(0, Math.Min(lines.Count - 1, _picked));
                if (_picked < _top) _top = _picked;
                // Scrolls to keep the pick visible: with _top 0 and _picked 9, _top becomes 9 - 8
                // + 1 = 2.
                if (_picked >= _top + ListRows) _top = _picked - ListRows + 1;
            }

            // A pending confirmation lapses as soon as the pick is on a different deal or the list
            // no longer reaches it.
            if (_askFor > 0f && (_picked >= lines.Count || !IsAsked(lines[_picked]))) _askFor = 0f;
            // A click on a row has already made that row the pick above, so clicking any row
            // counts as a press on it.
            bool press = input.Confirm || (click && _hover >= 0 && _hover == _picked);
            // While _waiting, presses are ignored until the server's answer arrives.
            if (!press || _waiting || _picked >= lines.Count) { Cues.Flush(); return; }

            var line = lines[_picked];
            // A row carrying a Reason is refused locally with its wording, without contacting the
            // server.
            if (line.Reason != null) { Say(HusbandryDeny.Words(line.Reason), false); Cues.Flush(); return; }
            // Buying needs a destination; Pen is 0 when the view lists no pens.
            if (!_selling && Pen == 0) { Say("You have no pen to put it in.", false); Cues.Flush(); return; }

            // Every deal takes two presses: the first one only asks, the second one on the same line goes through.
            if (_askFor <= 0f)
            {
                // Records the armed row so IsAsked can recognise it on the next press.
                _askFor = AskSeconds; _askSelling = _selling; _askKind = line.Kind; _askAnimal = line.Animal;
                // The question toast lasts exactly as long as the confirmation window.
                Say(Question(line), false); _toastFor = AskSeconds;
                Cues.Add("World/Item/Pick", 0.40f, 0.8f);
                Cues.Flush(); return;
            }
            if (_selling)
            {
                // The confirmation is spent before the request is sent, and _waiting stays set
                // until the callback clears it.
                _askFor = 0f; _waiting = true;
                Link.Sell(line.Animal, (paid, deny) =>
                {
                    _waiting = false;
                    if (deny != null) { Say(HusbandryDeny.Words(deny), false); return; }
                    Say(Loc.F("Sold for {0}.", Money.Short(paid)), true);
                    Cues.Add("World/Coins/Clink", 0.8f, 1.0f);
                });
            }
            else
            {
                _askFor = 0f; _waiting = true;
                // Sends the offered kind and the chosen pen's id.
                Link.Buy(line.Kind, Pen, (animal, deny) =>
                {
                    _waiting = false;
                    if (deny != null) { Say(HusbandryDeny.Words(deny), false); return; }
                    Say(Loc.F("Bought: {0} - it is in your pen.", Loc.T(CareWords.Spaced(line.Kind))), true);
                    Cues.Add("World/Coins/Clink", 0.8f, 0.9f);
                });
            }
            Cues.Flush();
        }

        /// <summary>
        /// Sales are matched by the individual animal's id and purchases by kind, and only on the
        /// tab where the ask was made.
        /// </summary>
        bool IsAsked(LivestockLine l) => _askSelling == _selling && (_selling ? l.Animal == _askAnimal : l.Kind == _askKind);

        string Question(LivestockLine l) => _selling
            ? Loc.F("Sell the {0} for {1}? Press again.", Beast(l.Kind), Money.Short(l.Price))
            : Loc.F("Buy a {0} for {1}? Press again.", Beast(l.Kind), Money.Short(l.Price));

        /// <summary>
        /// The localised name is lowercased so it reads inside a sentence.
        /// </summary>
        static string Beast(string kind) => Loc.T(CareWords.Spaced(kind)).ToLowerInvariant();

        public static string Describe(LivestockLine l)
        {
            // Builds the kind and condition, adds the young and with-young flags when set, then
            // ends with the pen number.
            var t = Loc.T(CareWords.Spaced(l.Kind)) + " - " + Loc.T(CareView.ConditionWord(l.Condition));
            if (l.Young) t += ", " + Loc.T("young");
            if (l.Carrying) t += ", " + Loc.T("with young");
            return t + " - " + Loc.F("pen #{0}", l.Pen);
        }

        static int TabAt(Vector2Int m)
        {
            // Tabs sit on a 12-pixel strip starting at TabY; Buy is hit at x 12 to 79, Sell at x
            // 84 to 159.
            if (m.y < TabY || m.y >= TabY + 12) return -1;
            if (m.x >= 12 && m.x < 12 + 68) return 0;
            if (m.x >= 12 + 72 && m.x < 12 + 72 + 76) return 1;
            return -1;
        }

        public int RowAt(Vector2Int m)
        {
            if (m.x < ListX || m.x >= ListX + ListW || m.y < ListTop) return -1;
            // Rows are 11 pixels tall, so y 75 gives r = (75 - 52) / 11 = 2, the third visible
            // row, which is list index _top + 2.
            int r = (m.y - ListTop) / 11;
            int i = _top + r;
            // Returns -1 below the eighth row or past the end of the list.
            return r >= ListRows || i >= Lines.Count ? -1 : i;
        }

        // ----------------------------------------------------------------- paint

        public PixelPaint Paint()
        {
            // Fresh hands back the buffer kept in _paint, sized to the board.
            var p = PixelPaint.Fresh(ref _paint, Width, Height);
            var sheet = Sheet(p);
            int right = sheet.xMax - 8;
            Heading(p, "The herdsman's pens", 12, ListX, right);

            // His purse once the market view has arrived, and yours when it is known
            var view = Link.View;
            // Shows "..." until the market view has arrived.
            string wallet = view != null ? Loc.F("His purse: {0}", Money.Short(view.Purse)) : "...";
            if (YourCoin != null) wallet += "   " + Loc.F("Yours: {0}", Money.Short(YourCoin()));
            PixelText.Draw(p, wallet, PixelArt.Body, 12, 22, InkSoft, 0, PixelText.Align.Left);

            Tab(p, "Buy", 12, !_selling);
            Tab(p, "Sell", 84, _selling);

            var lines = Lines;
            if (lines.Count == 0)
            {
                PixelText.Draw(p, _selling ? "You have no beasts to sell." : "He has nothing to sell.",
                    PixelArt.Body, ListX + 8, ListTop, InkSoft, 0, PixelText.Align.Left);
            }
            for (int r = 0; r < ListRows; r++)
            {
                int i = _top + r;
                if (i >= lines.Count) break;
                var l = lines[i];
                int y = ListTop + r * 11;
                // An armed row is drawn in the warning colour, and "press again" replaces its
                // price.
                bool arm = _askFor > 0f && IsAsked(l);
                if (i == _picked) CareArt.Picked(p, ListX, y, ListW);

                var left = _selling ? Describe(l) : Loc.T(CareWords.Spaced(l.Kind));
                PixelText.Draw(p, left, PixelArt.Body, ListX + 10, y, arm ? Bad : l.Reason == null ? Ink : InkSoft,
                    0, PixelText.Align.Left);
                // The right column shows the price for an allowed row, and otherwise the denial
                // wording.
                var right2 = arm ? Loc.T("press again") : l.Reason == null ? Money.Short(l.Price) : Loc.T(HusbandryDeny.Words(l.Reason));
                int w = PixelText.Width(right2, PixelArt.Body);
                PixelText.Draw(p, right2, PixelArt.Body, ListX + ListW - 4 - w, y,
                    arm || l.Reason != null ? Bad : Good, 0, PixelText.Align.Left);
            }
            // Markers above and below the list show that more rows are scrolled out of view.
            if (_top > 0) More(p, ListX + ListW - 6, ListTop - 3, true);
            if (_top + ListRows < lines.Count) More(p, ListX + ListW - 6, ListTop + ListRows * 11, false);

            // Which pen a purchase goes into, and how much room it has left
            var rule = ListTop + ListRows * 11 + 4;
            string dest = Pen == 0 ? Loc.T("You have no pen of your own.")
                : Loc.F("Into your pen #{0} - room for {1}", Pen, PenRoom());
            // Drawn in the warning colour when there is no pen or the chosen pen has no room left.
            PixelText.Draw(p, dest, PixelArt.Body, 12, rule, Pen == 0 || PenRoom() == 0 ? Bad : Ink, 0, PixelText.Align.Left);
            if (Toast != null) PixelText.Draw(p, Toast, PixelArt.Body, 12, rule + 11, _toastGood ? Good : Bad, right - 12, PixelText.Align.Left);

            // The Use hint follows the state: "Press again" while a confirmation is armed,
            // otherwise Buy or Sell.
            Boards.BoardFoot.Draw(p, 165, Width, null, InkFaint, new[]
            {
                Caps.Back, "Leave",
                Caps.Use, _askFor > 0f ? "Press again" : _selling ? "Sell" : "Buy",
                Caps.Item, "Next pen",
                Caps.Move, "Buy / Sell",
            });
            return p;
        }

        static void Tab(PixelPaint p, string word, int x, bool on)
        {
            // The fixed tab width used for both the fill and the centring of the word.
            const int w = 68;
            if (on)
            {
                p.Fill(x, TabY, w, 12, Shade);
                p.HLine(x, TabY + 11, w, Rubric);
            }
            else p.HLine(x, TabY + 11, w, InkFaint);
            string text = Loc.T(word);
            PixelText.Draw(p, text, PixelArt.Body, x + (w - PixelText.Width(text, PixelArt.Body)) / 2, TabY + 1,
                on ? Rubric : InkSoft, 0, PixelText.Align.Left);
        }
    }
}

/*
 * The shop counter board, with a Sell tab and a Buy tab over one scrolling list of at most nine
 * rows. Each Step drains the client's notices into a queue of short messages, reads keyboard and
 * mouse to move the selection, and turns a press into a sale, a purchase or a haggle request on
 * the client. Paint redraws the whole 320 by 200 face from the client's current view. When the
 * client reports a haggle ticket, the board raises Haggle, then Close, which drops its
 * subscription and raises Closed once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Games;
using RP.Boards;
using RP.Items;
using UI.Pixel;

namespace RP.Stations
{
    /// <summary>
    /// The shop counter: buying from a trader and selling to one. A line
    /// marked for haggling asks the host to open the haggle board; when its
    /// ticket comes back this board hands it on and closes.
    /// </summary>
    public sealed class CounterBoard : IPixelGame
    {
        public readonly StationClient Client;
        public readonly StationNames Names;
        public readonly Cues Cues = new Cues();

        public int Width => 320;
        public int Height => 200;
        public Caps Caps = Caps.Keyboard;
        public bool Done { get; private set; }
        public bool UsesMouse => true;
        public bool Selling = true;

        public event Action<HaggleTicket> Haggle;
        public event Action<CounterBoard> Closed;

        readonly Queue<string> _toasts = new Queue<string>();
        readonly List<StationNotice> _heard = new List<StationNotice>();
        const int ListX = 10, ListY = 44, ListW = 300, Rows = 9;

        public CounterBoard(StationClient client, StationNames names)
        {
            Client = client ?? throw new ArgumentNullException(nameof(client));
            Names = names ?? new StationNames(null);
            // Close removes this handler again, so the subscription lasts only while the board is
            // open.
            Client.HaggleReady += OnHaggle;
        }

        void OnHaggle(HaggleTicket t)
        {
            // A ticket that arrives after the board has closed is ignored, so Haggle is never
            // raised on a closed board.
            if (Done) return;
            // Haggle is raised before Close, so a host listening to both gets the ticket before
            // Closed.
            Haggle?.Invoke(t);
            Close();
        }

        void Close()
        {
            // The guard keeps Closed from firing twice, whether Back or a haggle ticket comes
            // first.
            if (Done) return;
            Done = true;
            Client.HaggleReady -= OnHaggle;
            Closed?.Invoke(this);
        }

        // ---- selection ----

        int _sel, _top;
        float _t;
        /// <summary>
        /// The length of whichever tab is open, or 0 while the client has no view yet.
        /// </summary>
        int Count => Client.View == null ? 0 : Selling ? Client.View.Sell.Count : Client.View.Buy.Count;

        /// <summary>
        /// Select the row for this item on the open tab, if that tab lists it.
        /// </summary>
        public void Pick(string item)
        {
            var v = Client.View;
            if (v == null) return;
            // If the open tab has no line for the item, the selection stays where it was.
            var n = Selling ? v.Sell.FindIndex(s => s.Item == item) : v.Buy.FindIndex(b => b.Item == item);
            if (n >= 0) { _sel = n; Scroll(); }
        }

        void Scroll()
        {
            // The selection is held inside the list, or at 0 when the list is empty.
            _sel = Mathf.Clamp(_sel, 0, Mathf.Max(0, Count - 1));
            if (_sel < _top) _top = _sel;
            // Example: with 20 lines, _top 0 and _sel moved to 12, _top becomes 12 - 9 + 1 = 4, so
            // the selected row is the last one shown.
            if (_sel >= _top + Rows) _top = _sel - Rows + 1;
            // The final clamp stops the window from running past the end. With 5 lines, _top is
            // always 0.
            _top = Mathf.Clamp(_top, 0, Mathf.Max(0, Count - Rows));
        }

        // ---- input ----

        public void Step(float dt, in GameInput input)
        {
            if (Done) return;
            // Capping dt at a tenth of a second stops one long frame from pushing the client and
            // the message timers far ahead.
            dt = Mathf.Min(dt, 0.1f);
            _t += dt;
            Client.Step(dt, false);
            // Notices are drained before Back is checked, so they are also taken on the frame the
            // board closes.
            Toasts(dt);
            if (input.Back) { Close(); Cues.Flush(); return; }
            if (input.Pressed(GameKey.Tab) || input.Left || input.Right)
            {
                // Tab toggles between the tabs, Left picks Sell and Right picks Buy. Any tab
                // change resets the selection and the scroll to the top.
                Selling = input.Pressed(GameKey.Tab) ? !Selling : !input.Right;
                _sel = 0;
                _top = 0;
                Cues.Add("World/Item/Pick", 0.3f, 1.1f);
            }
            if (input.Up || input.Down)
            {
                _sel += input.Down ? 1 : -1;
                Scroll();
                Cues.Add("World/Item/Pick", 0.2f, 1.3f);
            }
            if (input.Wheel != 0 && Count > Rows)
            {
                // A positive wheel value scrolls toward the top. This only runs when the list is
                // longer than the nine visible rows.
                _top = Mathf.Clamp(_top - input.Wheel, 0, Count - Rows);
                // The selection is pulled into the new window so it never points at a hidden row.
                _sel = Mathf.Clamp(_sel, _top, _top + Rows - 1);
            }
            Mouse(input);
            // Scroll runs again after the mouse and tab handling, so a view that shrank or a stale
            // index is clamped before Act reads _sel.
            Scroll();
            var v = Client.View;
            if (v != null && Count > 0)
            {
                // Confirm acts on one unit and Alt on the whole amount.
                if (input.Confirm || input.Alt) Act(v, input.Alt);
            }
            Cues.Flush();
        }

        void Mouse(in GameInput input)
        {
            var m = input.Mouse;
            // The tab strip, y 26 to 37, is split at x 90, where the Buy tab is drawn, and the part
            // left of it is Sell. A click here changes tab only and acts on no row.
            if (m.y >= 26 && m.y < 38 && input.Click)
            {
                // The split at x 90 is where Tabs draws the Buy tab.
                bool sell = m.x < 90;
                if (sell != Selling) { Selling = sell; _sel = _top = 0; }
                return;
            }
            if (m.x < ListX || m.x >= ListX + ListW || m.y < ListY) return;
            // Example: with _top 3, a pointer at y 70 gives (70 - 44) / 11 = 2, so row 5.
            int n = _top + (m.y - ListY) / StationArt.RowH;
            // Points below the ninth visible row, or past the end of a short list, pick nothing.
            if (n < 0 || n >= Count || n >= _top + Rows) return;
            if (input.MouseMoved) _sel = n;
            if (input.Click || input.Pressed(GameKey.MouseRight))
            {
                // A left click acts on one unit and a right click acts on everything, in the same
                // way as Confirm and Alt.
                if (Client.View != null) { _sel = n; Act(Client.View, !input.Click); }
            }
        }

        void Act(StationView v, bool all)
        {
            if (Selling)
            {
                var s = v.Sell[_sel];
                // A single-unit action on a haggle line only asks the client to open a haggle, and
                // nothing is sold. The whole-amount action still sells everything at once.
                if (!all && s.Haggle)
                {
                    Client.OpenHaggle(s.Item);
                    Cues.Add("World/Coins/Clink", 0.4f, 0.9f);
                    return;
                }
                int n = all ? s.Have : 1;
                // If the trader will not take a single unit but takes a batch, one press sells
                // that batch. For example, with OneAccepted 0 and AllAccepted 3, three are sold.
                if (!all && s.OneAccepted == 0 && s.AllAccepted > 1) n = s.AllAccepted;
                Client.Sell(s.Item, n);
            }
            else
            {
                var b = v.Buy[_sel];
                // Buying the whole amount means five units.
                Client.Buy(b.Item, all ? 5 : 1);
            }
            Cues.Add("World/Coins/Clink", 0.6f, 1f);
        }

        // ---- the server's account, in words ----

        void Toasts(float dt)
        {
            // _heard is reused on every step and cleared first, so only this step's notices are
            // turned into words.
            _heard.Clear();
            if (Client.Notices.Count > 0) Client.TakeNotices(_heard);
            // NoSkill makes any skill name in a notice come out blank.
            foreach (var n in _heard) _toasts.Enqueue(n.Words(ItemWord, NoSkill, StationArt.T));
            while (_toasts.Count > 6) _toasts.Dequeue();
            if (_toasts.Count == 0) { _toastT = 0; return; }
            _toastT += dt;
            // A message stays up for 3 s when it is the only one, and for 1.2 s while others are
            // waiting.
            if (_toastT > (_toasts.Count > 1 ? 1.2f : 3f)) { _toasts.Dequeue(); _toastT = 0; }
        }

        /// <summary>
        /// Item ids become the data's English names, then the player's language.
        /// </summary>
        string ItemWord(string id) => StationArt.T(Names.Item(id));
        static string NoSkill(int s) => "";

        float _toastT;

        // ---- paint ----

        UI.Pixel.PixelPaint _paint;

        public UI.Pixel.PixelPaint Paint()
        {
            var p = UI.Pixel.PixelPaint.Fresh(ref _paint, 320, 200);
            var portion = StationArt.Sheet(p);
            var v = Client.View;
            // The trader's name sits at the top left of the paper, or nothing is drawn there while
            // there is no view.
            UI.Pixel.PixelText.Draw(p, v != null ? Names.Trader(v.Trader) : "",
                UI.Pixel.PixelArt.Caps, portion.x + ListX, portion.y + 7, StationArt.Rubric);
            if (v != null)
            {
                var purse = StationArt.T("Your purse") + " " + StationArt.Coin(v.Coin);
                // The purse is right-aligned 12 px inside the paper's right edge.
                UI.Pixel.PixelText.Draw(p, purse, UI.Pixel.PixelArt.Body,
                    portion.xMax - 12 - UI.Pixel.PixelText.Width(purse, UI.Pixel.PixelArt.Body), portion.y + 9,
                    StationArt.InkSoft);
            }
            Tabs(p);
            if (v == null)
            {
                // While a request is pending an ellipsis is shown, otherwise the client's message.
                UI.Pixel.PixelText.Draw(p, Client.Pending > 0 ? "..." : Client.Message,
                    UI.Pixel.PixelArt.Body, ListX + 10, ListY + 16, StationArt.InkSoft);
            }
            else if (Selling) SellList(p, v);
            else BuyList(p, v);
            Foot(p, v);
            return p;
        }

        void Tabs(PixelPaint p)
        {
            // The tab positions 14 and 90 match the split at x 90 that Mouse uses for clicks on
            // the tab strip.
            Tab(p, 14, StationArt.T("Sell"), Selling);
            Tab(p, 90, StationArt.T("Buy"), !Selling);
            p.HLine(ListX, 39, ListW, StationArt.InkFaint);
        }

        static void Tab(PixelPaint p, int x, string label, bool on)
        {
            int w = UI.Pixel.PixelText.Width(label, UI.Pixel.PixelArt.Body) + 16;
            if (on)
            {
                p.Fill(x, 27, w, 12, StationArt.Shade);
                p.HLine(x, 27, w, StationArt.Rubric);
            }
            UI.Pixel.PixelText.Draw(p, label, UI.Pixel.PixelArt.Body, x + 8, 29,
                on ? StationArt.Rubric : StationArt.InkSoft);
        }

        /// <summary>A list row: icon, name, then the middle and right parts.</summary>
        void Row(PixelPaint p, int r, string item, string name, string middle, string right, Color32 rightColour, bool dim)
        {
            // Rows start at y 44 and are 11 px apart.
            int y = ListY + r * StationArt.RowH;
            // The ribbon marks the row whose list index, _top + r, is the selected one.
            if (_top + r == _sel) StationArt.Picked(p, 8, y, 302);
            StationArt.ItemIcon(p, item, 18, y - 1, StationArt.RowH - 1, dim);
            UI.Pixel.PixelText.Draw(p, UI.Pixel.PauseArt.Fit(name, UI.Pixel.PixelArt.Body, 120),
                UI.Pixel.PixelArt.Body, 32, y + 1, dim ? StationArt.InkSoft : StationArt.Ink);
            if (!string.IsNullOrEmpty(middle))
                UI.Pixel.PixelText.Draw(p, middle, UI.Pixel.PixelArt.Body, 160, y + 1, StationArt.InkSoft);
            if (!string.IsNullOrEmpty(right))
            {
                right = UI.Pixel.PauseArt.Fit(right, UI.Pixel.PixelArt.Body, 110);
                // The right text is fitted to 110 px and right-aligned so that it ends at x 306.
                UI.Pixel.PixelText.Draw(p, right, UI.Pixel.PixelArt.Body,
                    306 - UI.Pixel.PixelText.Width(right, UI.Pixel.PixelArt.Body), y + 1, rightColour);
            }
        }

        void SellList(PixelPaint p, StationView v)
        {
            if (v.Sell.Count == 0)
            {
                UI.Pixel.PixelText.Draw(p, "You carry nothing they buy", UI.Pixel.PixelArt.Body,
                    ListX + 8, ListY + 1, StationArt.InkSoft);
                return;
            }
            for (int n = 0; n < Rows && _top + n < v.Sell.Count; n++)
            {
                var s = v.Sell[_top + n];
                string right;
                var colour = StationArt.Good;
                // The cases are checked in order: haggle when only one is held, then a batch
                // price, then a single price, and otherwise the trader's refusal in red.
                if (s.Haggle && s.Have == 1) right = StationArt.T("haggle");
                else if (s.AllAccepted > 0)
                    right = s.AllAccepted == s.Have ? StationArt.F("all for {0}", StationArt.Coin(s.AllTotal))
                        : StationArt.F("{0} for {1}", s.AllAccepted, StationArt.Coin(s.AllTotal));
                else if (s.OneAccepted > 0) right = StationArt.F("{0} each", StationArt.Coin(s.OneTotal));
                else { right = StationDeny.Words(s.Reason); colour = StationArt.Bad; }
                // A line is dimmed only when the trader takes none of it and it cannot be haggled.
                Row(p, n, s.Item, StationArt.T(Names.Item(s.Item)), "x" + s.Have, right, colour,
                    s.OneAccepted == 0 && s.AllAccepted == 0 && !s.Haggle);
            }
            More(p, v.Sell.Count);
            // The selection is clamped again here, because the view can change between Step and
            // Paint.
            var sel = v.Sell[Mathf.Clamp(_sel, 0, v.Sell.Count - 1)];
            var text = sel.Haggle
                ? StationArt.F("One {0}: haggle over it at the counter", StationArt.T(Names.Item(sel.Item)).ToLowerInvariant())
                : !string.IsNullOrEmpty(sel.Reason) ? StationDeny.Words(sel.Reason)
                : StationArt.T("Sold over the counter at the going price, less the toll");
            // The hint sits at y 147, just under the nine rows of 11 px.
            UI.Pixel.PixelText.Draw(p, UI.Pixel.PauseArt.Fit(text, UI.Pixel.PixelArt.Body, ListW - 4),
                UI.Pixel.PixelArt.Body, ListX + 4, ListY + 9 * 11 + 4, StationArt.InkSoft);
        }

        void BuyList(PixelPaint p, StationView v)
        {
            if (v.Buy.Count == 0)
            {
                UI.Pixel.PixelText.Draw(p, "They sell nothing", UI.Pixel.PixelArt.Body,
                    ListX + 8, ListY + 1, StationArt.InkSoft);
                return;
            }
            for (int n = 0; n < Rows && _top + n < v.Buy.Count; n++)
            {
                var b = v.Buy[_top + n];
                // A line can be bought when stock is not 0 and its price is within the purse. A
                // negative Left shows no stock count and never blocks buying.
                bool open = b.Left != 0 && b.Price <= v.Coin;
                var left = b.Left < 0 ? "" : b.Left == 0 ? StationArt.T("sold out")
                    : StationArt.F("{0} left", b.Left);
                Row(p, n, b.Item, StationArt.T(Names.Item(b.Item)), left, StationArt.Coin(b.Price),
                    open ? StationArt.Ink : StationArt.Bad, !open);
            }
            More(p, v.Buy.Count);
            var line = v.Buy[Mathf.Clamp(_sel, 0, v.Buy.Count - 1)];
            var text = line.Thing ? StationArt.T("Handed to you: hung at your belt or back, else set at your feet")
                : StationArt.T("Into your bag; what does not fit is set at your feet");
            UI.Pixel.PixelText.Draw(p, UI.Pixel.PauseArt.Fit(text, UI.Pixel.PixelArt.Body, ListW - 4),
                UI.Pixel.PixelArt.Body, ListX + 4, ListY + 9 * 11 + 4, StationArt.InkSoft);
        }

        void More(PixelPaint p, int count)
        {
            if (_top > 0) StationArt.More(p, 160, 40, true);
            // The down arrow is drawn at the same y 147 as the hint line, and only when rows lie
            // below the window.
            if (_top + Rows < count) StationArt.More(p, 160, 40 + 9 * 11 + 4, false);
        }

        void Foot(PixelPaint p, StationView v)
        {
            // The client's message is shown only for its first 4 s.
            var notice = Client.MessageAge < 4 ? Client.Message : "";
            var colour = StationArt.Chalk;
            if (_toasts.Count > 0)
            {
                // A queued message replaces the client's message when there is none, or once that
                // message is older than 1.5 s.
                if (string.IsNullOrEmpty(notice) || Client.MessageAge > 1.5f)
                {
                    notice = _toasts.Peek();
                    colour = StationArt.Gilt;
                }
            }
            // The list alternates a key cap and its label, and BoardFoot receives it in that
            // order.
            var keys = new List<string> { Caps.Back, "Leave" };
            if (v != null && Count > 0)
            {
                if (Selling)
                {
                    var s = v.Sell[Mathf.Clamp(_sel, 0, v.Sell.Count - 1)];
                    keys.Add(Caps.Use);
                    keys.Add(s.Haggle ? "Haggle" : "Sell one");
                    // Sell all is offered only when more than one is held.
                    if (s.Have > 1) { keys.Add(Caps.Item); keys.Add("Sell all"); }
                }
                else
                {
                    keys.Add(Caps.Use);
                    keys.Add("Buy one");
                    keys.Add(Caps.Item);
                    keys.Add("Buy five");
                }
            }
            keys.Add(Caps.Turn);
            keys.Add(Selling ? "Buy" : "Sell");
            BoardFoot.Draw(p, 178, Width, notice, colour, keys.ToArray());
        }

        /// <summary>
        /// The interface's Step forwards to the public method.
        /// </summary>
        void IPixelGame.Step(float dt, in GameInput input) => Step(dt, input);
    }
}

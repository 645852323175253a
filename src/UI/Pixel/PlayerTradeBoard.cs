// The pretended exchange at a table: two sheets of paper, goods down one side and your
// own offer stacking up on the other.
//
// It reads one thing: the table as it stands now, which already carries the other one's
// decision by the time you see it - the server wrote it there, and the line is local,
// so this paints it without waiting on anything.
namespace UI.Pixel
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Core;
    using Games;
    using RP.Economy;
    using RP.Items;
    using Player;
    using UnityEngine;

    /// <summary>
    /// The trade table screen. It keeps no copy of the table: every Step and Paint reads View
    /// afresh, and every change sends a whole new offer through Offer.
    /// </summary>
    public sealed class PlayerTradeBoard : IPixelGame
    {
        public const int W = 376, H = 252, Row = 18;
        const int ListTop = 30;

        public int Focus;
        float _closing = -1f;
        // The first row the last Paint showed, so a click lands on the row under it.
        int _first;

        /// <summary>
        /// The defaults read the local character's inventory. With no local body or inventory, Bag
        /// gives null and the list is empty.
        /// </summary>
        public Func<Storage.IStoreSide> Bag = delegate { return Mine(); };

        /// <summary>
        /// The most coin the coin row may reach. It is 0 when there is no local character or
        /// inventory.
        /// </summary>
        public Func<int> Coin = delegate
        {
            var c = Net.Roster.Local?.Body;
            var i = c != null ? Player.CharacterInventory.Of(c) : null;
            return i != null ? Games.Money.Total(i) : 0;
        };
        public Func<Modes.Rp.TradeView> View = delegate { return Modes.Rp.PlayerTradeNet.Current; };
        public Action<TradeOffer> Offer = Modes.Rp.PlayerTradeNet.SetOffer;
        public Action Accept = Modes.Rp.PlayerTradeNet.AcceptTable;
        public Action Cancel = Modes.Rp.PlayerTradeNet.CancelTrade;
        public Func<string, ItemTag, PixelPaint> Icons = Interaction.StorageCatalog.Icon;
        public Func<string, ItemTag, string> NameOf = (id, tag) => Interaction.StorageCatalog.Game.Info(id, tag).Name;
        public Func<TradeWhy> Last = delegate { return Modes.Rp.PlayerTradeNet.LastWhy; };
        public Func<bool> Swapped = delegate { return Modes.Rp.PlayerTradeNet.LastDone; };

        static Storage.IStoreSide Mine()
        {
            var c = Net.Roster.Local?.Body;
            var i = c != null ? Player.CharacterInventory.Of(c) : null;
            return i != null ? Interaction.BagStore.Side(i) : null;
        }

        public static void Open() { PixelGameHost.Show(new PlayerTradeBoard()); }

        public int Width { get { return W; } }
        public int Height { get { return H; } }
        public bool UsesMouse { get { return true; } }
        public bool Done { get; private set; }

        // What the bag holds, one line per thing - the same stack can sit twice.
        public List<ItemStack> Goods()
        {
            var r = new List<ItemStack>();
            var bag = Bag?.Invoke(); if (bag == null) return r;
            for (int i = 0; i < bag.Count; i++)
            {
                ItemStack s = bag[i];
                if (s.Count <= 0) continue;
                // Coin is neither a good nor part of the bag's worth, so it is not offered at all
                // - the row underneath is how much of it you may put in.
                if (s.Id == "Groschen" || s.Id == "Denar" || s.Id == "Florin") continue;
                // Stacks with the same Id and Tag are merged into one row with their counts
                // summed, so Focus and the offer both count one line per Id and Tag.
                int at = r.FindIndex(x => x.Id == s.Id && x.Tag.Equals(s.Tag));
                if (at >= 0) r[at] = new ItemStack(s.Id, r[at].Count + s.Count, s.Tag);
                else r.Add(s);
            }
            return r;
        }

        /// <summary>
        /// The count offered for this Id and Tag, or 0 when it is not on the table. Only the first
        /// matching line counts, which Change keeps true by holding at most one.
        /// </summary>
        static int On(TradeOffer o, string id, ItemTag tag)
        {
            foreach (var l in o.Goods) if (l.Id == id && l.Tag.Equals(tag)) return l.Count;
            return 0;
        }

        /// <summary>
        /// Gives a new offer with its own Goods list, so building the next offer never edits the
        /// view's list in place.
        /// </summary>
        static TradeOffer Copy(TradeOffer o)
        {
            var c = new TradeOffer { Coin = o.Coin };
            c.Goods.AddRange(o.Goods);
            return c;
        }

        // Sets what you are putting up for one line, and sends it at once - there is nothing
        // to gather up over a paper; either side can withdraw the whole thing again.
        void Change(int by)
        {
            // With no table, nothing is sent.
            var v = View?.Invoke(); if (v == null) return;
            var goods = Goods();
            var next = Copy(v.My);

            // Focus equal to goods.Count is the coin row under the list.
            if (Focus >= goods.Count)
            {
                // The bottom row is the coin.
                next.Coin = Mathf.Clamp(next.Coin + by, 0, Coin?.Invoke() ?? 0);
            }
            else
            {
                ItemStack s = goods[Focus];
                // Held between 0 and what the bag holds. For example, with 3 in the bag and 2 set,
                // +5 gives 3.
                int now = Mathf.Clamp(On(next, s.Id, s.Tag) + by, 0, s.Count);
                // Removing before re-adding keeps one line per Id and Tag, and a count of 0 drops
                // the line entirely. A changed line moves to the end of the offer sheet.
                next.Goods.RemoveAll(l => l.Id == s.Id && l.Tag.Equals(s.Tag));
                if (now > 0) next.Goods.Add(new TradeLine(s.Id, s.Tag, now));
            }
            // The whole offer goes out on every change, not only the difference.
            Offer?.Invoke(next);
        }

        public void Step(float dt, in GameInput input)
        {
            // Once the table is gone, only this countdown runs. It closes after 1.6 s, or at once
            // on Back or Confirm, so the closing word stays readable.
            if (_closing >= 0f)
            {
                _closing -= dt;
                Done = _closing <= 0f || input.Back || input.Confirm;
                return;
            }

            // A null view starts the countdown above. The strip then shows "Traded" or the last
            // reason.
            var v = View?.Invoke();

            // The table is gone.
            if (v == null) { _closing = 1.6f; return; }

            // Adding the coin row means count is never 0, so the modulo below is safe.
            int count = Goods().Count + 1; // the goods, and the coin under them
            // Back cancels the trade itself and closes at once, without the closing countdown.
            if (input.Back) { Cancel?.Invoke(); Done = true; return; }

            if (input.Up) Focus = (Focus + count - 1) % count;
            if (input.Down) Focus = (Focus + 1) % count;
            // Keeps Focus in range if the bag shrank since the last frame.
            Focus = Mathf.Clamp(Focus, 0, count - 1);

            // With Shift held, the coin row moves by 4 and goods move by 5. Otherwise each press
            // moves by 1.
            int b = input.Held(GameKey.Shift) ? (Focus == count - 1 ? 4 : 5) : 1;
            if (input.Right) Change(b);
            if (input.Left) Change(-b);

            if (input.Click && input.Mouse.x >= 10 && input.Mouse.x < 182)
            {
                // Rows are 18 px high from y 30, so a click at y 66 picks the third row shown. A
                // click always adds one of that row.
                int r = (input.Mouse.y - ListTop) / Row;
                int i = _first + r;
                if (r >= 0 && i < count) { Focus = i; Change(1); }
            }

            // Accepting here, not when the shilling was tossed: it replaces someone's bag and
            // theirs, and people change their mind between the two.
            if (input.Pressed(GameKey.Enter) || input.Pressed(GameKey.Interact)) Accept?.Invoke();
        }

        public PixelPaint Paint()
        {
            var p = new PixelPaint(W, H);
            var v = View?.Invoke();
            var goods = Goods();

            var bag = new RectInt(4, 4, 182, 214);
            PauseArt.PaperAt(p, bag);
            PixelText.Draw(p, Loc.T("Your bag"), PixelArt.Caps, 14, 10, Storage.StorageArt.Rubric);
            int y = ListTop;
            // The bag paper ends at 218, which leaves (218 - 22 - 30) / 18 = 9 rows.
            int fit = (bag.yMax - 22 - ListTop) / Row;
            // Scrolls so that Focus is the last visible row. For example, Focus 12 with 9 rows
            // starts at row 4, never past the end of the list with the coin row included.
            int first = Mathf.Clamp(Focus - fit + 1, 0, Mathf.Max(0, goods.Count + 1 - fit));
            _first = first;
            for (int i = first; i < goods.Count + 1 && y + Row <= bag.yMax - 22; i++, y += Row)
            {
                bool coin = i == goods.Count;
                if (i == Focus) p.Slab(10, y - 1, 170, Row, PixelUI.PaperLight, 1);

                // The coin is not one of your goods, but it is the usual thing to finish a
                // purchase by putting some down, so it sits under the list.
                if (coin)
                {
                    PixelText.Draw(p, Loc.F("Coins: {0}", Money.Short(Coin?.Invoke() ?? 0)),
                        PixelArt.Body, 32, y + 4, Storage.StorageArt.Ink);
                    continue;
                }

                ItemStack s = goods[i];
                // Painted in the moment for what it is, so dirtied or repainted things come out
                // the way the one in the bag is - not a stored picture of some earlier one.
                var icon = Icons?.Invoke(s.Id, s.Tag);
                if (icon != null) PixelDraw.Icon(p, icon, 12, y, 16, 16);

                int set = v != null ? On(v.My, s.Id, s.Tag) : 0;
                string name = PauseArt.Fit(Loc.T(NameOf?.Invoke(s.Id, s.Tag) ?? s.Id), PixelArt.Body, 112);
                PixelText.Draw(p, name, PixelArt.Body, 32, y + 4, Storage.StorageArt.Ink);

                // Shows what stays in the bag out of the bag's total. For example, 5 held with 2
                // offered reads "3/5".
                string n = set > 0 ? (s.Count - set) + "/" + s.Count : "x" + s.Count;
                PixelText.Draw(p, n, PixelArt.Body, 176 - PixelText.Width(n, PixelArt.Body),
                    y + 4, set > 0 ? Storage.StorageArt.GiltDark : Storage.StorageArt.InkSoft);
            }

            Side(p, new RectInt(190, 4, 182, 105), Loc.T("Your offer"),
                v != null ? v.My : null, v != null && v.Mine);
            Side(p, new RectInt(190, 113, 182, 105),
                v != null ? Loc.F("{0}'s offer", v.OtherName) : "",
                v != null ? v.Their : null, v != null && v.Theirs);

            // The word under it, and what it costs to be wrong.
            string word = Word(v);
            if (!string.IsNullOrEmpty(word))
                PixelText.Draw(p, word, PixelArt.Body, (W - PixelText.Width(word, PixelArt.Body)) / 2, 222,
                    v == null && (Swapped?.Invoke() ?? false) ? PixelUI.PaperLight : Storage.StorageArt.Warn);

            // Hints are laid right to left from x 370. Each Hint returns the right edge for the
            // next one.
            int x = 370;
            x = Hint(p, "Esc", Loc.T("Walk away"), x, 234);
            x = Hint(p, "E", v != null && v.Mine ? Loc.T("Accepted") : Loc.T("Accept"), x, 234);
            Hint(p, "< >", Loc.T("Offer"), x, 234);
            return p;
        }

        // What the strip underneath says about how it stands.
        string Word(Modes.Rp.TradeView v)
        {
            // Once the table is gone, this shows "Traded" if the swap went through, otherwise the
            // last reason.
            if (v == null) return (Swapped?.Invoke() ?? false) ? Loc.T("Traded") : Why(Last?.Invoke() ?? TradeWhy.None);
            if (v.Mine && !v.Theirs) return Loc.F("Waiting for {0} to accept", v.OtherName);
            if (v.Theirs && !v.Mine) return Loc.F("{0} has accepted", v.OtherName);
            return Why(Last?.Invoke() ?? TradeWhy.None);
        }

        /// <summary>
        /// None and any value not listed give an empty string, and an empty string draws nothing.
        /// </summary>
        public static string Why(TradeWhy why)
        {
            switch (why)
            {
                case TradeWhy.Busy: return Loc.T("Already trading with somebody");
                case TradeWhy.TooFar: return Loc.T("You walked apart");
                case TradeWhy.Gone: return Loc.T("The other has gone");
                case TradeWhy.Bound: return Loc.T("That cannot be traded");
                case TradeWhy.Missing: return Loc.T("Something offered is no longer there");
                case TradeWhy.NoCoin: return Loc.T("Not that much coin");
                case TradeWhy.TooMany: return Loc.T("No more room on the table");
                case TradeWhy.Stale: return Loc.T("The offer changed - look again");
                case TradeWhy.NoRoom: return Loc.T("It would not all fit");
                case TradeWhy.Asked: return Loc.T("Asked - they must ask you back");
                default: return "";
            }
        }

        /// <summary>
        /// One offer sheet, shown as tiles 28 px wide, stepping 31 px.
        /// </summary>
        void Side(PixelPaint p, RectInt sheet, string title, TradeOffer o, bool accepted)
        {
            PauseArt.PaperAt(p, sheet);
            PixelText.Draw(p, PauseArt.Fit(title, PixelArt.Caps, sheet.width - 70), PixelArt.Caps,
                sheet.x + 10, sheet.y + 6, Storage.StorageArt.Rubric);
            if (accepted)
            {
                string a = Loc.T("Accepted");
                PixelText.Draw(p, a, PixelArt.Body, sheet.xMax - 10 - PixelText.Width(a, PixelArt.Body),
                    sheet.y + 9, Storage.StorageArt.GiltDark);
            }

            int x = sheet.x + 10, y = sheet.y + 24;
            if (o != null) foreach (var l in o.Goods)
                {
                    // This wraps when x + 30 passes xMax - 6. On the sheets drawn at x 190 that
                    // gives five tiles a row, at 200, 231, 262, 293 and 324.
                    if (x + ListTop > sheet.xMax - 6) { x = sheet.x + 10; y += 24; }
                    p.Slab(x, y, 28, 22, PixelUI.PaperLight, 1);
                    p.Frame(x, y, 28, 22, Storage.StorageArt.InkFaint, 1);
                    var icon = Icons?.Invoke(l.Id, l.Tag);
                    if (icon != null) PixelDraw.Icon(p, icon, x + 6, y + 2, 16, 16);
                    string n = l.Count.ToString(CultureInfo.InvariantCulture);
                    PixelText.Draw(p, n, PixelArt.Body, x + 27 - PixelText.Width(n, PixelArt.Body), y + 13, Storage.StorageArt.Ink);
                    x += 31;
                }

            // With no offer this reads 0, in the soft ink.
            string c = Loc.F("Coin: {0}", Money.Short(o != null ? o.Coin : 0));
            PixelText.Draw(p, c, PixelArt.Body, sheet.x + 10, sheet.yMax - 16,
                o != null && o.Coin > 0 ? Storage.StorageArt.Ink : Storage.StorageArt.InkSoft);
        }

        /// <summary>
        /// Draws the key cap with its label ending at `right`. It returns the cap's left edge less
        /// an 8 px gap.
        /// </summary>
        static int Hint(PixelPaint p, string key, string does, int right, int y)
        {
            int w = PixelText.Width(does, PixelArt.Body);
            int cap = ButtonCap.Width(key, 19, 10);
            int at = right - w - 4 - cap;
            ButtonCap.Draw(p, at, y, cap, key, 1, false);
            PixelText.Draw(p, does, PixelArt.Body, right - w, y + 3, PixelUI.PaperLight);
            return at - 8;
        }
    }
}

// A merchant's shelf of other people's goods, set out on paper: your bag on the left,
// his shelf on the right, and Tab moves between the two.
namespace UI.Pixel
{
    using System;
    using System.Collections.Generic;
    using Core;
    using Games;
    using RP.Economy;
    using RP.Items;
    using UnityEngine;

    /// <summary>
    /// Shows the bag and the merchant's shelf side by side. Focus indexes whichever paper OnShelf
    /// selects, and Pricing above zero means a price is being set for the focused bag row. Step
    /// reads the same Goods and Rows lists that Paint draws, so a row index means the same line in
    /// both.
    /// </summary>
    public sealed class ShelfBoard : IPixelGame
    {
        public const int W = 376, H = 252, Row = 18;

        public string Title = "Goods for sale";
        /// <summary>
        /// By default no bag is given, so Goods stays empty unless Open supplies one.
        /// </summary>
        public Func<Storage.IStoreSide> Bag = delegate { return null; };
        /// <summary>
        /// The view may be null, for example before the shelf has arrived; Rows then comes back
        /// empty and the coin owed reads as zero.
        /// </summary>
        public Func<Modes.Rp.ShelfView> View = delegate { return Modes.Rp.PlayerTradeNet.Shelf; };
        /// <summary>
        /// Each lot's Owner is compared with this string, to tell your own lots from other
        /// people's.
        /// </summary>
        public Func<string> Me = delegate { return Net.Roster.Local?.Account; };
        public Func<string, ItemTag, PixelPaint> Icons = Interaction.StorageCatalog.Icon;
        public Func<string, ItemTag, string> NameOf = (id, tag) => Interaction.StorageCatalog.Game.Info(id, tag).Name;
        /// <summary>
        /// The starting price is at least 1, so setting Pricing from it always enters pricing mode,
        /// where zero means off.
        /// </summary>
        public Func<string, int> PriceHint = id => Math.Max(1, Interaction.MerchantBook.Ref(null, id, new ItemTag()));
        /// <summary>
        /// These stay null unless Open fills them in; every call site invokes them with ?. so an
        /// unset action does nothing.
        /// </summary>
        public Action<ItemStack, int> Leave;
        public Action<ConsignLot> Buy, Withdraw;
        public Action Collect;

        /// <summary>
        /// Each action below sends its own code to the same merchant m through AtShelf, with the
        /// fields written in a fixed order.
        /// </summary>
        public static void Open(Interaction.Merchant m)
        {
            // First: ask for his shelf, so the papers below have something to show.
            Modes.Rp.PlayerTradeNet.AtShelf(m, 230, null);

            PixelGameHost.Show(new ShelfBoard
            {
                Bag = delegate
                {
                    var c = Net.Roster.Local?.Body;
                    var i = c != null ? Player.CharacterInventory.Of(c) : null;
                    return i != null ? Interaction.BagStore.Side(i) : null;
                },
                Leave = (s, price) => Modes.Rp.PlayerTradeNet.AtShelf(m, 231, w =>
                {
                    // Leave writes the item id, the tag as text, the count and the price per item,
                    // in that order.
                    w.Str8(s.Id, 255);
                    w.Str16(s.Tag.ToString(), 200);
                    w.VarU((uint)s.Count);
                    w.VarU((uint)price);
                }),
                Buy = l => Modes.Rp.PlayerTradeNet.AtShelf(m, 232, w =>
                {
                    // Buy always asks for one item and sends along the price the board is showing
                    // for that lot.
                    w.VarU((uint)l.Id);
                    w.VarU((uint)1);
                    w.VarU((uint)l.Price);
                }),
                Withdraw = l => Modes.Rp.PlayerTradeNet.AtShelf(m, 233, w => w.VarU((uint)l.Id)),
                Collect = () => Modes.Rp.PlayerTradeNet.AtShelf(m, 234, null),
            });
        }

        // What the bag holds, one line per thing - the same stack can sit twice.
        List<ItemStack> Goods()
        {
            // Each bag slot becomes its own row, and duplicates are not merged, so the same item
            // can show twice. Empty slots and the three coin ids are skipped.
            var r = new List<ItemStack>();
            var bag = Bag?.Invoke();
            if (bag == null)
            {
                return r;
            }
            for (int i = 0; i < bag.Count; i++)
            {
                if (bag[i].Count <= 0 || bag[i].Id == "Groschen" || bag[i].Id == "Denar" || bag[i].Id == "Florin")
                {
                    continue;
                }
                r.Add(bag[i]);
            }
            return r;
        }

        // Yours and the others', kept apart because the board shows them as apart.
        List<ConsignLot> Rows(Modes.Rp.ShelfView v)
        {
            // Other people's lots for sale come first, then your own lots that still have stock or
            // have sold some. Your lots are taken out of Sale so they appear only once, from Mine.
            var all = new List<ConsignLot>();
            if (v == null)
            {
                return all;
            }
            string me = Me?.Invoke();
            all.AddRange(v.Sale.FindAll(l => l.Owner != me));
            all.AddRange(v.Mine.FindAll(l => l.Left > 0 || l.Sold > 0));
            return all;
        }

        public void Step(float dt, in GameInput input)
        {
            var v = View?.Invoke();
            // Back first drops a price being set and keeps the board open; only a second Back
            // closes it.
            if (input.Back)
            {
                if (Pricing > 0)
                {
                    Pricing = 0;
                    return;
                }
                Done = true;
                return;
            }

            // Tab takes you to the other paper. What is in front of you is what Focus counts in,
            // so the cursor starts again at the top.
            if (input.Pressed(GameKey.Tab))
            {
                // Switching papers resets Focus and Pricing, because Focus now counts rows in the
                // other list.
                OnShelf = !OnShelf;
                Focus = 0;
                Pricing = 0;
            }

            // The count is taken after Tab, so it belongs to the paper now in front of you.
            int count = OnShelf ? Rows(v).Count : Goods().Count;

            // Setting a price, and through it what is done to this one line.
            if (Pricing > 0)
            {
                // Shift moves the price by 4 instead of 1, clamped to 1..9600. At 9598,
                // Shift+Right gives 9600. At 3, Shift+Left gives 1.
                int step = input.Held(GameKey.Shift) ? 4 : 1;
                if (input.Right) Pricing = Mathf.Min(9600, Pricing + step);
                if (input.Left) Pricing = Mathf.Max(1, Pricing - step);
                if (input.Pressed(GameKey.Enter) || input.Pressed(GameKey.Interact))
                    if (Focus < Goods().Count) { Leave?.Invoke(Goods()[Focus], Pricing); Pricing = 0; }
                return;
            }

            // The guard keeps the modulo from dividing by zero. With 3 rows and Focus at 0, Up
            // gives (0+3-1)%3 = 2.
            if (count > 0)
            {
                if (input.Up) Focus = (Focus + count - 1) % count;
                if (input.Down) Focus = (Focus + 1) % count;
                Focus = Mathf.Clamp(Focus, 0, count - 1);
            }

            // R collects only when the merchant holds something for you.
            if (input.Pressed(GameKey.R) && v != null && v.Owed > 0) Collect?.Invoke();

            // Enter, Interact or Right acts on the focused row. Nothing happens when the current
            // paper is empty.
            if (!(input.Pressed(GameKey.Enter) || input.Pressed(GameKey.Interact) || input.Right) || count == 0) return;

            if (!OnShelf)
            {
                // On the bag side, acting starts pricing from the hint for that item's id and does
                // nothing else this step.
                Pricing = PriceHint?.Invoke(Goods()[Focus].Id) ?? 1;
                return;
            }

            // Other people's lines are bought; your own are taken back, whole and at once.
            var line = Rows(v)[Focus];
            // Your own lots are withdrawn, and anyone else's is bought.
            if (line.Owner == Me?.Invoke())
                Withdraw?.Invoke(line);
            else
                Buy?.Invoke(line);
        }

        /// <summary>
        /// False means the bag paper is in front; true means the shelf.
        /// </summary>
        public bool OnShelf;
        public int Focus, Pricing;

        public int Width { get { return W; } }
        public int Height { get { return H; } }
        public bool UsesMouse { get { return true; } }
        public bool Done { get; private set; }

        /// <summary>
        /// Each call builds a fresh picture from the bag, the view and the local account.
        /// </summary>
        public PixelPaint Paint()
        {
            var p = new PixelPaint(W, H);
            var v = View?.Invoke();
            string me = Me?.Invoke();

            var bag = new RectInt(4, 4, 160, 214);
            PauseArt.PaperAt(p, bag);
            PixelText.Draw(p, Loc.T("Your bag"), PixelArt.Caps, 14, 10, Storage.StorageArt.Rubric);
            var goods = Goods();
            int y = 30;
            // Bag rows always start at the first good, with no scrolling offset. The loop stops
            // once the next row would pass 6 px above the paper's bottom.
            for (int i = 0; i < goods.Count && y + Row <= bag.yMax - 6; i++, y += Row)
            {
                if (!OnShelf && i == Focus) p.Slab(10, y - 1, 148, Row, PixelUI.PaperLight, 1);
                ItemStack s = goods[i];
                var icon = Icons?.Invoke(s.Id, s.Tag);
                if (icon != null) PixelDraw.Icon(p, icon, 12, y, 16, 16);
                // While pricing, the focused row shows the price per item in place of the item's
                // name.
                bool priced = !OnShelf && i == Focus && Pricing > 0;
                string name = priced
                    ? Loc.F("{0} each", Money.Short(Pricing))
                    : PauseArt.Fit(Loc.T(NameOf?.Invoke(s.Id, s.Tag) ?? s.Id), PixelArt.Body, 96);
                PixelText.Draw(p, name, PixelArt.Body, 32, y + 4, priced ? Storage.StorageArt.GiltDark : Storage.StorageArt.Ink);
                string n = "x" + s.Count;
                PixelText.Draw(p, n, PixelArt.Body, 154 - PixelText.Width(n, PixelArt.Body), y + 4, Storage.StorageArt.InkSoft);
            }

            var shop = new RectInt(168, 4, 204, 214);
            PauseArt.PaperAt(p, shop);
            PixelText.Draw(p, PauseArt.Fit(Loc.T(Title), PixelArt.Caps, shop.width - 14),
                PixelArt.Caps, shop.x + 10, shop.y + 6, Storage.StorageArt.Rubric);
            var lots = Rows(v);
            y = 30;
            // Shelf rows are 25 px tall because each lot takes two text lines: the item with how
            // many are left, and under it the owner or your sales.
            for (int i = 0; i < lots.Count && y + ShelfRow <= shop.yMax - 22; i++, y += ShelfRow)
            {
                ConsignLot l = lots[i];
                bool mine = l.Owner == me;
                if (OnShelf && i == Focus) p.Slab(shop.x + 6, y - 2, shop.width - 12, ShelfRow, PixelUI.PaperLight, 1);
                var icon = Icons?.Invoke(l.Item, l.Tag);
                if (icon != null) PixelDraw.Icon(p, icon, shop.x + 8, y, 16, 16);
                // Your own lot shows how many have sold, and the wording changes once none are
                // left.
                string who = mine ? (l.Left > 0 ? Loc.F("Yours, {0} sold", l.Sold) : Loc.F("Yours, all {0} sold", l.Sold)) : l.Name;
                string name = PauseArt.Fit(Loc.T(NameOf?.Invoke(l.Item, l.Tag) ?? l.Item) + " x" + l.Left, PixelArt.Body, shop.width - 100);
                PixelText.Draw(p, name, PixelArt.Body, shop.x + 28, y - 1, Storage.StorageArt.Ink);
                PixelText.Draw(p, PauseArt.Fit(who, PixelArt.Body, shop.width - 100), PixelArt.Body,
                    shop.x + 28, y + PixelArt.Body.Line, mine ? Storage.StorageArt.GiltDark : Storage.StorageArt.InkSoft);
                string price = Money.Short(l.Price);
                PixelText.Draw(p, price, PixelArt.Body, shop.xMax - 10 - PixelText.Width(price, PixelArt.Body),
                    y + 4, Storage.StorageArt.Ink);
            }

            long owed = v != null ? v.Owed : 0;
            // Owed is a long and is capped at int.MaxValue before it is formatted.
            string due = Loc.F("He holds {0} for you", Money.Short((int)System.Math.Min(owed, int.MaxValue)));
            PixelText.Draw(p, due, PixelArt.Body, shop.x + 10, shop.yMax - 16,
                owed > 0 ? Storage.StorageArt.GiltDark : Storage.StorageArt.InkSoft);

            // Unknown or None reasons map to empty text, so no warning line is drawn for them.
            string word = v != null ? Why(v.Why) : "";
            if (!string.IsNullOrEmpty(word))
                PixelText.Draw(p, word, PixelArt.Body, (W - PixelText.Width(word, PixelArt.Body)) / 2, 222, Storage.StorageArt.Warn);

            // Hints are laid out from right to left; each call returns the right edge for the next
            // one.
            int x = 370;
            x = Hint(p, "Esc", Pricing > 0 ? Loc.T("Cancel") : Loc.T("Close"), x, 234);
            if (Pricing > 0)
            {
                x = Hint(p, "E", Loc.T("Leave with him"), x, 234);
                Hint(p, "< >", Loc.T("Price"), x, 234);
            }
            else
            {
                x = Hint(p, "Tab", Loc.T("Other side"), x, 234);
                if (owed > 0) x = Hint(p, "R", Loc.T("Collect"), x, 234);
                // The bounds check keeps an out-of-range Focus from indexing lots.
                bool mine = OnShelf && Focus < lots.Count && lots[Focus].Owner == me;
                Hint(p, "E", !OnShelf ? Loc.T("Set a price") : mine ? Loc.T("Take back") : Loc.T("Buy one"), x, 234);
            }
            return p;
        }

        /// <summary>
        /// Turns the server's consign reason into the warning line; any value not listed gives
        /// empty text.
        /// </summary>
        public static string Why(ConsignWhy why)
        {
            switch (why)
            {
                case ConsignWhy.NotShop: return Loc.T("He sells nobody's goods but his own");
                case ConsignWhy.Bound: return Loc.T("That cannot be sold for you");
                case ConsignWhy.Stolen: return Loc.T("\"I'll not sell stolen goods under my name.\"");
                case ConsignWhy.TooMany: return Loc.T("\"I've no more room for your goods.\"");
                case ConsignWhy.Price: return Loc.T("Not a price he can ask");
                case ConsignWhy.NoCoin: return Loc.T("Not enough coin");
                case ConsignWhy.NoRoom: return Loc.T("It would not fit in your bag");
                case ConsignWhy.Stale: return Loc.T("The price changed - look again");
                case ConsignWhy.Closed: return Loc.T("Sold already");
                case ConsignWhy.Own: return Loc.T("Those are your own goods");
                default: return "";
            }
        }

        public const int ShelfRow = 25;

        /// <summary>
        /// For right 370, text width 30 and a cap 20 wide, the cap starts at 370-30-4-20 = 316, and
        /// the next hint ends at 308.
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

using UI.Pixel;
using UnityEngine;

namespace Games
{
    public abstract partial class DiceGame
    {
        /// <summary>
        /// Where die i of your pouch lies while you choose: one row across the table under the
        /// tray, centred, closer together when the pouch is large.
        /// </summary>
        protected Vector2 PouchAt(int i)
        {
            int n = _pouch != null ? _pouch.Count : 0;
            float step = n > 1 ? Mathf.Min(18f, (TableW - 40f) / (n - 1)) : 0f;
            return new Vector2(TableW / 2f + (i - (n - 1) / 2f) * step, TrayRect.yMax + 22f);
        }

        /// <summary>
        /// While you choose your pair: your pouch laid out in a row, the dice you picked raised,
        /// the one under the cursor marked and named; while others choose, who is still choosing.
        /// </summary>
        protected void DrawChoosing(PixelPaint p)
        {
            if (_toChoose.Count == 0) return;
            if (!_choosing || _pouch == null)
            {
                string wait = Names[_toChoose[0]] + " chooses dice";
                GameArt.Said(p, wait, PixelArt.Body, TableW / 2 - PixelText.Width(wait, PixelArt.Body) / 2, TrayRect.yMax + 16, new Color32(184, 168, 144, 255));
                return;
            }
            string title = _picked.Count < 2 ? $"Choose two dice  ({_picked.Count}/2)" : "Chosen";
            GameArt.Said(p, title, PixelArt.Caps, TableW / 2 - PixelText.Width(title, PixelArt.Caps) / 2, TrayRect.yMax + 2, GameArt.GoldLight);
            for (int i = 0; i < _pouch.Count; i++)
            {
                Vector2 at = PouchAt(i);
                bool picked = _picked.Contains(i);
                Dice.One(p, _pouch[i], at, picked ? 6 : 1 + i % 6, 0f, picked ? 5f : 0f);
                if (i == _cursor)
                {
                    int x = Mathf.RoundToInt(at.x), y = Mathf.RoundToInt(at.y) + 9;
                    p.HLine(x - 5, y, 11, GameArt.GoldLight);
                    p.HLine(x - 3, y + 1, 7, GameArt.Gold);
                }
            }
            if (_cursor >= 0 && _cursor < _pouch.Count && _pouch[_cursor] != null)
            {
                string name = _pouch[_cursor].Name;
                GameArt.Said(p, name, PixelArt.Body, TableW / 2 - PixelText.Width(name, PixelArt.Body) / 2, TrayRect.yMax + 34, new Color32(232, 222, 198, 255));
            }
        }

        /// <summary>
        /// Seat's pair leaves the hand for the tray, thrown from the hand toward the tray's middle
        /// at strength, to land showing a and b. reach, when the roll was recorded, seeds the
        /// tumble so every table sees the same one.
        /// </summary>
        private void Throw(int seat, float strength, int a, int b, int reach)
        {
            Vector2 from = HandAt(seat);
            Vector2 way = (TrayRect.center - from).normalized;
            System.Random tumble = reach != 0 ? new System.Random(reach) : Fx;
            Thrown = Dice.Throw(Pairs[seat][0], Pairs[seat][1], TrayRect, from, way, Mathf.Clamp01(strength), a, b, tumble);
            ThrownBy = seat;
            InTray = true;
            Holding = false;
            // Picked up again, the pair shows what it rolled.
            Shows[seat][0] = a;
            Shows[seat][1] = b;
        }

        /// <summary>The strength gauge beside the hand while the throw is held.</summary>
        protected void Meter(PixelPaint p)
        {
            if (!Holding) return;
            Vector2 at = HandAt(_aimSeat);
            int x = Mathf.RoundToInt(at.x) - 20, y = Mathf.RoundToInt(at.y) - 22;
            PixelDraw.Gauge(p, x, y, 40, Power, Power > 0.8f ? PixelUI.BloodLight : GameArt.Gold);
        }
    }
}

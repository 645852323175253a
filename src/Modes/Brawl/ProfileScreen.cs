using System;
using System.Collections.Generic;
using System.Globalization;
using Games;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>The account page: one sheet with the name and standing
    /// over the flown banner, the level bar, the arena totals on the left
    /// and the banners you may fly on the right.
    ///
    /// <see cref="ShotSize"/> draws this same sheet at a fixed size, and
    /// <see cref="Pretend"/> fills it with a made-up account, so a shot is
    /// the same code as the game page. The banners PAGE rather than being
    /// listed whole: a roster that keeps growing must not grow the sheet
    /// it's drawn on.</summary>
    public sealed class ProfileScreen : IPixelGame, IPixelFullScreen
    {
        /// <summary>Set to draw at exactly this size - width, height -
        /// instead of measuring the window.</summary>
        public static Vector2Int? ShotSize;

        /// <summary>Set to draw this account instead of the signed-in one.</summary>
        public static Shot? Pretend;

        private const int TileW = 104;
        private const int TileH = 26;
        private const int TileGapX = 8;
        private const int TileGapY = 16;

        private static ProfileScreen _shown;

        private readonly List<RectInt> _tiles = new List<RectInt>();
        private PixelPaint _paint;
        private int _hover = -1;
        private int _lit;
        private int _columns = 3;
        private int _rows = 1;      // banner rows on the sheet, ever
        private int _frames;
        private int _top;
        private float _time;
        private float _saidFor;
        private string _said;
        /// <summary>
        /// A shot with no Grants of its own falls back to the signed-in account's grants.
        /// </summary>
        private static System.Collections.Generic.ICollection<string> Held => Pretend?.Grants ?? Grants.Mine;
        private static string Problem => Pretend.HasValue ? Pretend.Value.Problem : PlayAccount.Problem;
        private static Progression.Totals Totals => Pretend.HasValue ? Pretend.Value.Totals : Progression.Mine;
        private static int Xp => Pretend.HasValue ? Pretend.Value.Xp : Progression.Xp;

        /// <summary>
        /// The sheet's pixel scale: window height over 360, at least 2. So 720 rows give 2, 1080
        /// give 3 and 1440 give 4.
        /// </summary>
        public int Zoom => Mathf.Max(2, Mathf.RoundToInt(Screen.height / 360f));   // text reads
        /// <summary>
        /// Sheet pixels, not screen pixels. For example, a 1920 x 1080 window at zoom 3 gives 640 x
        /// 360. The sheet is never smaller than 600 x 340, even if that overflows a small window.
        /// </summary>
        public int Width => ShotSize?.x ?? Mathf.Max(600, Mathf.CeilToInt(Screen.width / (float)Zoom));   // the window's own room
        public int Height => ShotSize?.y ?? Mathf.Max(340, Mathf.CeilToInt(Screen.height / (float)Zoom));
        public bool Done { get; private set; }
        public bool UsesMouse => true;

        /// <summary>Open over whatever is drawn, unless another page is
        /// already open.</summary>
        public static void Open()
        {
            // Does nothing while any page, this or another, is open.
            if (PixelGameHost.IsOpen) return;
            _shown = new ProfileScreen();
            PixelGameHost.Show(_shown);
        }

        /// <summary>Statics never survive a domain reload.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _shown = null;
            Pretend = null;
        }


        /// <summary>The screen a shot renders, drawn at
        /// <see cref="ShotSize"/>; the host owns its lifecycle.</summary>
        public static ProfileScreen ForShot() => new ProfileScreen();

        private ProfileScreen()
        {
            // Only the real account is refreshed. A shot draws its Pretend data as given.
            if (!Pretend.HasValue) PlayAccount.Refresh();
            // _lit is a position in Shown(), not a roster index. A flown banner that is hidden or
            // unknown gives -1, so the first tile is lit instead.
            _lit = Mathf.Max(0, Shown().IndexOf(Banners.IndexOf(Picked)));
        }

        /// <summary>Indices into <see cref="Banners.All"/> the account may
        /// see: the roster, minus what its grants hide. A list, not the
        /// roster - the page pages, and paging a roster that hides tiles
        /// lights tiles that are not there.</summary>
        private static List<int> Shown()
        {
            var shown = new List<int>();
            for (int i = 0; i < Banners.All.Length; i++)
                if (!Grants.HiddenFrom(Held, Banners.All[i].Id)) shown.Add(i);
            return shown;
        }


        #region Standing

        /// <summary>
        /// A missing or empty Steam name shows as "Fighter".
        /// </summary>
        private static string Name => Pretend?.Name ?? (Net.Session.LocalIdentity.SteamName() is { Length: > 0 } n ? n : "Fighter");
        private static string Picked => Pretend?.Banner ?? Progression.Banner;

        /// <summary>
        /// A shot passes -1 as its rank, so a rank-gated banner is judged as if unranked.
        /// </summary>
        private static bool Open(Banners.Banner b) =>
            Banners.Open(b, Progression.LevelAt(Xp), Held, Pretend.HasValue ? -1 : Progression.Rank);
        #endregion

        #region The quill

        public void Step(float dt, in GameInput input)
        {
            _time += dt;
            if (_saidFor > 0f) _saidFor -= dt;
            // Skips the first step, so the click or key that opened the page is not also read as a
            // pick. Paint also checks this count: below 2, the grid puts the lit row at the bottom
            // of the page and a shot applies its own lit tile.
            if (++_frames < 2) return;   // the frame the click landed in

            // Clearing _shown here lets Open build a fresh page next time.
            if (input.Back) { Done = true; _shown = null; return; }

            int count = Shown().Count, prev = _lit;
            if (input.Left) _lit = Mathf.Max(0, _lit - 1);
            if (input.Right) _lit = Mathf.Min(count - 1, _lit + 1);
            if (input.Up) _lit = Mathf.Max(0, _lit - _columns);
            if (input.Down) _lit = Mathf.Min(count - 1, _lit + _columns);
            // The largest _top: total rows minus the rows that fit. For example, 10 banners in 3
            // columns make 4 rows; with 2 rows on the sheet, _top runs 0 to 2.
            int pages = Mathf.Max(0, ((count + _columns - 1) / _columns) - _rows);
            if (input.Wheel != 0) _top = Mathf.Clamp(_top - input.Wheel, 0, pages);

            // Scroll only as far as needed to keep the lit row on the page. For example, _lit 7 in
            // 3 columns is row 2; with 2 rows on the page, _top must be 1 or 2.
            if (_lit != prev) _top = Mathf.Clamp(_top, (_lit / _columns) - _rows + 1, _lit / _columns);

            _hover = -1;
            for (int i = 0; i < _tiles.Count; i++) if (_tiles[i].Contains(input.Mouse))
            {
                _hover = i;
                // _tiles is from the last Paint, so the mouse is tested against the layout the
                // player saw.
                if (input.MouseMoved || input.Click) _lit = i;
            }
            if (_lit != prev) Audio.GameSounds.UI("UI/Paper/Slide", 0.25f, 1f);
            // Confirm picks the lit tile. A click picks only when it lands on a tile.
            if (input.Confirm || (input.Click && _hover >= 0)) Pick(_lit);
        }

        private void Pick(int i)
        {
            var shown = Shown();
            if (i < 0 || i >= shown.Count) return;
            var b = Banners.At(shown[i]);
            if (!Open(b)) { Say(Banners.Locked(b, Held)); return; }
            // Picking the banner already flown does nothing: no message and no sound.
            if (b.Id == Picked) return;
            PlayAccount.PickBanner(b.Id);
            Say(Core.Loc.F("{0} - flown from your next match.", Core.Loc.T(b.Name)));
            Audio.GameSounds.UI("UI/Paper/Unfold", 0.4f, 1f);
        }

        /// <summary>A locked banner is a task, not a price: the sheet says
        /// what the banner is waiting on.</summary>
        private void Say(string text)
        {
            _said = text;
            _saidFor = 3f;
        }

        #endregion

        #region The sheet

        public PixelPaint Paint()
        {
            var p = PixelPaint.Fresh(ref _paint, Width, Height);
            // A shot's Time offsets the clock, so it can catch the banners at a chosen moment of
            // their animation.
            float time = _time + (Pretend?.Time ?? 0f);
            // Only before the first Step, so a shot that is never stepped always lights its chosen
            // tile.
            if (Pretend.HasValue && _frames == 0) _lit = Pretend.Value.Lit;

            var box = new RectInt(2, 2, Width - 4, Height - 4);
            PauseArt.PaperAt(p, box);
            int top = NetArt.Title(p, "Profile", box);

            // One plate for name and banner together: the flown banner
            // behind, the name and the standing sitting ON it.
            var head = new RectInt(box.x + 14, top + 2, box.width - 28, 52);
            // An unknown banner id draws the first roster entry behind the name.
            int picked = Mathf.Max(0, Banners.IndexOf(Picked));
            Banners.Draw(p, head, picked, time);
            p.Frame(head.x - 1, head.y - 1, head.width + 2, head.height + 2, PopupArt.GiltDark, 0);
            NamePlate(p, head);
            RankPlate(p, head);

            top = head.yMax + 8;
            Level(p, new RectInt(head.x, top, head.width, 22));
            top += 30;

            // Sized once, so the grid's width never depends on how many
            // banners this account has shelved.
            int statW = Mathf.Min(220, (head.width - TileGapY) / 2);
            Stats(p, new RectInt(head.x, top, statW, box.yMax - 30 - top));
            BannerGrid(p, new RectInt(head.x + statW + TileGapY, top, head.width - statW - TileGapY, box.yMax - 30 - top), time);

            Foot(p, box);
            return p;
        }

        private static void NamePlate(PixelPaint p, RectInt top)
        {
            var text = TypedText.Fit(Name, PixelArt.Display, top.width / 2);
            int w = PixelText.Width(text, PixelArt.Display) + 20, h = TileH;
            int x = top.x + 10, y = top.y + (top.height - h) / 2;
            var dim = new Color32(20, 14, 13, 170);
            for (int py = y; py < y + h; py++) for (int px = x; px < x + w; px++)
                p.Blend(px, py, dim);
            p.Frame(x, y, w, h, PopupArt.GiltDark);
            PixelText.Draw(p, text, PixelArt.Display, x + 10, y + 3, PixelUI.PaperLight, shadow: PixelUI.Black);
        }

        // The standing: a division word, then the division's pin. `-1`
        // is unranked - there is no badge to show.
        private static void RankPlate(PixelPaint p, RectInt top)
        {
            // A made-up account always shows as unranked, and a dev copy shows the super-rank in
            // place of its real standing.
            int division = Pretend.HasValue ? -1 : Progression.LocalDev ? Ranked.DevDivision : Progression.Rank;
            // With the 52px head this is 48, which is exactly the largest size Badge draws as a
            // small pin.
            int size = top.height - 4;   // the plate sits 1px inside the image's rule
            string text = Ranked.Title(division);
            int w = PixelText.Width(text, PixelArt.Caps) + 12;
            int x = top.xMax - size - 4, y = top.y + 2;
            var dim = new Color32(20, 14, 13, 170);
            int px2 = x - w - 2, py2 = top.y + (top.height - 22) / 2;
            for (int py = py2; py < py2 + 22; py++) for (int px = px2; px < x - 2; px++)
                p.Blend(px, py, dim);
            p.Frame(px2, py2, x - 2 - px2, 22, PopupArt.GiltDark);
            PixelText.Draw(p, text, PixelArt.Caps, px2 + 6, py2 + 5, division < 0 ? MapInk.InkFaint : PixelUI.PaperLight, shadow: PixelUI.Black);
            if (division >= 0) PixelDraw.Icon(p, Ranked.Badge(division, size), x, y, size, size);
        }

        /// <summary>The ladder: the level, and how far this account is
        /// toward the next one.</summary>
        private static void Level(PixelPaint p, RectInt r)
        {
            int xp = Xp;
            int level = Progression.LevelAt(xp);
            int floor = Progression.XpFor(level), ceil = Progression.XpFor(level + 1);
            // At the top level, XpFor(level + 1) clamps to the same level, so ceil equals floor
            // and the bar shows full.
            float f = ceil > floor ? (xp - floor) / (float)(ceil - floor) : 1f;
            string text = Core.Loc.F("Level {0}", level);
            PixelText.Draw(p, text, PixelArt.Caps, r.x, r.y + 2, PopupArt.Rubric);
            int bx = r.x + PixelText.Width(text, PixelArt.Caps) + 12;
            string right = Core.Loc.F("{0} / {1} xp", Num(xp - floor), Num(ceil - floor));
            int rw = PixelText.Width(right, PixelArt.Body);
            int w = Mathf.Max(40, r.xMax - bx - rw - 12);
            p.Slab(bx, r.y + 4, w, 10, MapInk.Ink);
            p.Fill(bx + 1, r.y + 5, w - 2, 8, NetArt.Well);
            int fill = Mathf.RoundToInt((w - 2) * Mathf.Clamp01(f));
            if (fill > 0)
            {
                p.Fill(bx + 1, r.y + 5, fill, 8, PopupArt.Gilt);
                p.Fill(bx + 1, r.y + 5, fill, 2, PopupArt.GiltLight);
                p.Fill(bx + 1, r.y + 11, fill, 2, PopupArt.GiltDark);
            }
            // Notches, every 10%.
            for (int n = 1; n < 10; n++) p.VLine(bx + w * n / 10, r.y + 5, 8, new Color32(20, 14, 13, 255));
            PixelText.Draw(p, right, PixelArt.Body, r.xMax - rw, r.y + 5, MapInk.Ink);
        }

        private static void Stats(PixelPaint p, RectInt r)
        {
            var t = Totals;
            PixelText.Draw(p, "In the arena", PixelArt.Caps, r.x, r.y, PopupArt.Rubric);
            p.HLine(r.x, r.y + 12, r.width, MapInk.InkFaint);
            // With no deaths, the ratio is the kill count itself.
            float ratio = t.Deaths > 0 ? t.Kills / (float)t.Deaths : t.Kills;
            var stat = new[]
            {
                ("Kills", Num(t.Kills)),
                ("Deaths", Num(t.Deaths)),
                ("Kills per death", ratio.ToString("0.00", CultureInfo.InvariantCulture)),
                ("Best streak", Num(t.Streak)),
                ("Damage dealt", Num(t.Damage)),
                ("Time fought", Span(t.Seconds)),
                ("Experience", Num(Xp)),
                ("Fighting since", t.Since > 0 ? System.DateTimeOffset.FromUnixTimeMilliseconds(t.Since).ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "--"),
            };
            // Two tiles a row, as many rows as the height holds.
            int sw = (r.width - 6) / 2, sh = 30;
            int top = r.y + 18;   // the label keeps its own line above the rule
            for (int i = 0; i < stat.Length; i++)
            {
                int col = i % 2, row = i / 2;
                int x = r.x + col * (sw + 6), y = top + row * (sh + 5);
                // Stops at the first row that would cross the bottom. The stats after it are not
                // drawn.
                if (y + sh > r.yMax) break;
                p.Slab(x + 1, y + 1, sw, sh, MapInk.InkFaint);
                p.Slab(x, y, sw, sh, MapInk.Ink);
                p.Slab(x + 1, y + 1, sw - 2, sh - 2, PixelUI.PaperLight);
                PixelText.Draw(p, stat[i].Item1, PixelArt.Body, x + 6, y + 4, MapInk.InkLight);
                PixelText.Draw(p, stat[i].Item2, PixelArt.Caps, x + 6, y + 15, MapInk.Ink);
            }
        }

        /// <summary>The page, as tiles: <see cref="Banners.Banner"/> at
        /// sheet size, locked ones dimmed, the flown and the lit one
        /// framed; rows past the sheet's height page.</summary>
        private void BannerGrid(PixelPaint p, RectInt r, float t)
        {
            PixelText.Draw(p, "Banners", PixelArt.Caps, r.x, r.y, PopupArt.Rubric);
            p.HLine(r.x, r.y + 12, r.width, MapInk.InkFaint);

            // As many columns of at least TileW as fit, never fewer than one. For example, 330px
            // gives (338 / 112) = 3 columns, each (330 - 16) / 3 = 104px wide.
            _columns = Mathf.Max(1, (r.width + TileGapX) / (TileW + TileGapX));
            int w = (r.width - ((_columns - 1) * TileGapX)) / _columns;
            _tiles.Clear();
            string held = Picked;
            var shown = Shown();
            int rows = (shown.Count + _columns - 1) / _columns;
            // 18px for the header. Each row takes TileH + TileGapY = 42px, but the last row needs
            // only 10px of its gap for the name. For example, a 200px grid gives (200 - 18 + 6) /
            // 42 = 4 rows.
            _rows = Mathf.Max(1, (r.height - 18 + TileGapY - 10) / (TileH + TileGapY));
            // When the page opens, the lit row starts at the bottom. The next line clamps this to
            // 0 when the lit row is on the first page.
            if (_frames < 2) _top = (_lit / _columns) - _rows + 1;
            _top = Mathf.Clamp(_top, 0, Mathf.Max(0, rows - _rows));

            for (int i = 0; i < shown.Count; i++)
            {
                var b = Banners.All[shown[i]];
                int row = (i / _columns) - _top;
                // An empty rect as a placeholder, so _tiles stays indexed like Shown() and _lit
                // and _hover can share one index. Contains is never true for a zero-size rect, so
                // hidden rows can't be hovered.
                if (row < 0 || row >= _rows) { _tiles.Add(default); continue; }

                int x = r.x + (i % _columns) * (w + TileGapX);
                int y = r.y + 18 + (row * (TileH + TileGapY));
                var tile = new RectInt(x, y, w, TileH);
                // The hit area covers the name under the tile and the 2px frame, not just the
                // banner image.
                _tiles.Add(new RectInt(x - 2, y - 2, w + 4, TileH + TileGapY));

                bool unlocked = Open(b), lit = i == _lit, owned = b.Id == held;
                Banners.Draw(p, tile, shown[i], t);
                if (!unlocked)
                {
                    var dim = new Color32(20, 14, 13, 150);
                    for (int py = tile.y + 1; py < tile.yMax - 1; py++) for (int px = tile.x + 1; px < tile.xMax - 1; px++)
                        p.Blend(px, py, dim);
                    string locked = Banners.Locked(b, Held);
                    int lw = PixelText.Width(locked, PixelArt.Body);
                    PixelText.Draw(p, locked, PixelArt.Body, tile.x + ((tile.width - lw) / 2), tile.y + ((tile.height - 8) / 2), PixelUI.PaperLight, shadow: PixelUI.Black);
                }
                if (owned)
                {
                    p.Frame(tile.x - 1, tile.y - 1, tile.width + 2, tile.height + 2, PopupArt.Rubric, 0);
                    p.Frame(tile.x - 2, tile.y - 2, tile.width + 4, tile.height + 4, PopupArt.RubricDark, 1);
                }
                else if (lit)
                {
                    p.Frame(tile.x - 1, tile.y - 1, tile.width + 2, tile.height + 2, PopupArt.Gilt, 0);
                    p.Frame(tile.x - 2, tile.y - 2, tile.width + 4, tile.height + 4, PopupArt.GiltDark, 1);
                }
                // The name under the tile, and beside the flown one a
                // pointer in the rubric's colour.
                string banner = TypedText.Fit(Core.Loc.T(b.Name), PixelArt.Body, w - (owned ? 14 : 0));
                PixelText.Draw(p, banner, PixelArt.Body, tile.x, tile.yMax + 3, lit ? MapInk.Ink : unlocked ? MapInk.InkLight : MapInk.InkFaint);
                if (owned) NetArt.Pointer(p, tile.xMax - 4, tile.yMax + 7, PopupArt.Rubric);
            }

            // Chevrons over the rule, while there are rows above or below.
            for (int s = 0; s < 4; s++)
            {
                // Left chevron widens downward (1, 3, 5, 7px) and points up. The right chevron
                // narrows (7, 5, 3, 1px) and points down.
                if (_top > 0) p.HLine(r.xMax - 19 + 3 - s, r.y + 2 + s, 1 + (2 * s), PopupArt.Rubric);
                if (_top + _rows < rows) p.HLine(r.xMax - 7 + s - 3, r.y + 2 + s, 7 - (2 * s), PopupArt.Rubric);
            }
        }

        private void Foot(PixelPaint p, RectInt sheet)
        {
            // A problem and a pick speak in the same place; a fresh pick
            // speaks over the problem while it lasts.
            string msg = _saidFor > 0f ? _said : Problem;
            if (!string.IsNullOrEmpty(msg))
                PixelText.Draw(p, TypedText.Fit(msg, PixelArt.Body, sheet.width / 2), PixelArt.Body, sheet.x + TileGapY, sheet.yMax - 20, _saidFor > 0f ? PopupArt.Rubric : MapInk.InkLight);
            string keys = MenuInput.Pad
                ? Core.Loc.F("{0} Fly   {1} Back", Core.Pad.Cap(Core.PadButton.South), Core.Pad.Cap(Core.PadButton.East))
                : Core.Loc.T("Enter Fly   Esc Back");
            int w = PixelText.Width(keys, PixelArt.Body);
            PixelText.Draw(p, keys, PixelArt.Body, sheet.xMax - TileGapY - w, sheet.yMax - 20, MapInk.InkLight);
        }

        /// <summary>
        /// Groups digits with spaces, whatever the culture: 1234567 becomes "1 234 567".
        /// </summary>
        private static string Num(int n) => n.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ');

        private static string Span(int seconds)
        {
            // Seconds are dropped. For example, 3725 becomes "1 h 2 min", and anything under an
            // hour shows minutes only.
            int h = seconds / 3600, m = (seconds / 60) % 60;
            return h > 0 ? Core.Loc.F("{0} h {1} min", h, m) : Core.Loc.F("{0} min", m);
        }
        #endregion

        /// <summary>A made-up account for a shot.</summary>
        public struct Shot
        {
            public string Name;
            public string Banner;
            public string Problem;
            public int Xp;
            public Progression.Totals Totals;
            public System.Collections.Generic.ICollection<string> Grants;
            public float Time;
            public int Lit;
        }
    }

    // ================================================================
    //  PROGRESS
    // ================================================================

    /// <summary>Prestige and ranked standing: xp, levels, banners and
    /// divisions, for this copy and for the accounts the server told
    /// about.</summary>
    public static class Progression
    {
        public const int XpPerKill = 60;
        public const float DamagePerXp = 4f;   // a 40-point knockout pays along the way
        public const int XpPerMinute = 6;      // the clock pays even a quiet match
        private const int MostLevel = 5000;


        /// <summary>
        /// For example, level 1 needs 0 xp, level 2 needs 60 + 80 = 200, and level 3 needs 360 +
        /// 160 = 520. Levels outside 1..MostLevel clamp.
        /// </summary>
        public static int XpFor(int level)   // rises quadratically
        {
            level = Mathf.Clamp(level, 1, MostLevel);
            return (120 * (level - 1) * level / 2) + (80 * (level - 1));
        }


        /// <summary>
        /// Walks up one level at a time. Any xp under 200, including a negative amount, is level 1.
        /// </summary>
        public static int LevelAt(int xp)
        {
            int level = 1;
            while (level < MostLevel && xp >= XpFor(level + 1)) level++;
            return level;
        }

        public static int Xp { get; private set; }
        public static int Level => LevelAt(Xp);

        /// <summary>A match ended: the local copy of the xp it granted,
        /// counted only once the server's number is known.</summary>
        public static void Gained(int xp)
        {
            // Xp granted before the server's number arrives is dropped, because Heard sets the
            // total outright. Zero and negative grants are ignored.
            if (Known && xp > 0) Xp += xp;
        }
        /// <summary>Whether the server has spoken this run.</summary>
        public static bool Known { get; private set; }

        /// <summary>THIS copy may fly every banner: a dev role, the
        /// profile's dev flag, or a listed Steam id.</summary>
        public static bool LocalDev => (Net.Admin.GmNet.LocalRoles & Net.Wire.PlayerRoles.Dev) != 0 || ProfileDev || SteamDev;

        /// <summary>Steam ids that may fly every banner on this copy.</summary>
        private static readonly HashSet<ulong> DevSteamIds = new HashSet<ulong>
        {
            76561198263063394UL,
        };
        private static bool? _steamDev;
        private static bool SteamDev
        {
            get
            {
                // The lookup is cached only once Steam is ready. Until then this reports false and
                // asks again on the next read.
                if (!_steamDev.HasValue && Core.Steam.Ready)
                    _steamDev = DevSteamIds.Contains(Net.Session.LocalIdentity.SteamId());
                return _steamDev ?? false;
            }
        }

        /// <summary>The server flagged this account as a dev.</summary>
        public static bool ProfileDev { get; private set; }

        /// <summary>Account standing, for an entity whose account is not
        /// this copy's: what the server sent down, keyed by account.</summary>
        private static readonly Dictionary<string, int> XpOf = new Dictionary<string, int>();
        private static readonly Dictionary<string, string> BannerOfAccount = new Dictionary<string, string>();
        private static readonly Dictionary<string, int> RankOfAccount = new Dictionary<string, int>();
        private static readonly HashSet<string> VouchedDevs = new HashSet<string>();   // whose dev tag the server has carried down

        /// <summary>The server's word on this account's xp and dev flag.</summary>
        public static void Heard(int xp, bool dev)
        {
            // A negative figure from the server is stored as 0.
            Xp = Mathf.Max(0, xp);
            ProfileDev = dev;
            Known = true;
        }

        /// <summary>This account's arena totals, as the server last sent them.</summary>
        public static Totals Mine { get; private set; }

        #region This match, and the copies we heard


        /// <summary>The local totals, banner and standing, from MY row -
        /// the server's truth.</summary>
        public static void HeardProfile(Newtonsoft.Json.Linq.JObject p)
        {
            if (p == null) return;
            Mine = new Totals
            {
                Kills = p.Value<int?>("kills") ?? 0,
                Deaths = p.Value<int?>("deaths") ?? 0,
                Damage = p.Value<int?>("damage") ?? 0,
                Seconds = p.Value<int?>("seconds") ?? 0,
                Streak = p.Value<int?>("streak") ?? 0,
                Since = p.Value<long?>("created") ?? 0L,
            };
            string banner = p.Value<string>("banner");
            // A missing or empty banner means Linen, so Banner is never empty after this.
            Banner = string.IsNullOrEmpty(banner) ? "Linen" : banner;
            // A missing rank means unranked.
            Rank = p.Value<int?>("rank") ?? -1;
        }

        /// <summary>A pick, taken as the banner before the server confirms
        /// it; Linen when empty.</summary>
        public static void Picked(string banner) => Banner = string.IsNullOrEmpty(banner) ? "Linen" : banner;

        /// <summary>Statics never survive a domain reload.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Xp = 0;
            Known = false;
            ProfileDev = false;
            _steamDev = null;
            XpOf.Clear();
            VouchedDevs.Clear();
            BannerOfAccount.Clear();
            RankOfAccount.Clear();
            Rank = -1;
            Mine = default;
            Banner = "Linen";
        }

        /// <summary>Another account's xp, as the server sent it.</summary>
        public static void HeardOf(string account, int xp)
        {
            if (!string.IsNullOrEmpty(account)) XpOf[account] = Mathf.Max(0, xp);
        }

        public static int LevelOf(Net.PlayerSlot who)
        {
            if (who is null) return 1;
            if (who.IsLocal) return Level;
            // An account with no xp heard yet counts as level 1.
            return who.Account != null && XpOf.TryGetValue(who.Account, out int xp)
                ? LevelAt(xp)
                : 1;
        }


        public static void HeardBannerOf(string account, string banner)
        {
            if (!string.IsNullOrEmpty(account) && banner != null) BannerOfAccount[account] = banner;
        }


        public static string BannerOf(Net.PlayerSlot who)
        {
            if (who is null) return "Linen";
            if (who.IsLocal) return Banner;
            return who.Account != null && BannerOfAccount.TryGetValue(who.Account, out var b)
                ? b
                : "Linen";
        }


        public static void HeardRankOf(string account, int division)
        {
            if (!string.IsNullOrEmpty(account)) RankOfAccount[account] = division;
        }


        public static int RankOf(Net.PlayerSlot who)
        {
            if (who is null) return -1;
            if (who.IsLocal) return Rank;
            return who.Account != null && RankOfAccount.TryGetValue(who.Account, out int d) ? d : -1;
        }


        /// <summary>Whose dev tag the server has carried down.</summary>
        public static void Vouched(string account, bool dev)
        {
            if (string.IsNullOrEmpty(account)) return;
            // A false tag removes the account, so a later message can take back an earlier vouch.
            if (dev) VouchedDevs.Add(account); else VouchedDevs.Remove(account);
        }


        /// <summary>A dev: by role bits, by the server's tag, or this
        /// copy's own dev standing.</summary>
        public static bool IsDev(Net.PlayerSlot who) =>
            who is not null && ((who.Roles & Net.Wire.PlayerRoles.Dev) != 0
                || (who.Account != null && VouchedDevs.Contains(who.Account))
                || (who.IsLocal && LocalDev));

        #endregion
        /// <summary>An account's arena totals.</summary>
        public struct Totals { public int Kills, Deaths, Damage, Seconds, Streak; public long Since; }

        /// <summary>My banner, as the server last told it; Linen when none.</summary>
        public static string Banner { get; private set; } = "Linen";

        /// <summary>My standing, read back from the server. <c>-1</c>:
        /// unranked.</summary>
        public static int Rank { get; private set; } = -1;
    }

    /// <summary>The ladder's shape: the server computes the same floored
    /// number, and the two have to agree.</summary>
    public static class Ranked
    {
        public const int Placements = 5;      // unranked games before a division
        public const int Floor = 900;         // the ladder floor
        public const int Step = 50;           // rating per division
        public const int Divisions = 25;      // five ranks by five tiers
        public const int DevDivision = 25;   // the super-rank, one past the ladder's top division
        private static readonly string[] Numerals = { "I", "II", "III", "IV", "V" };

        /// <summary>The division a rating floors to, gated by the placement
        /// games - below that the player has no division.</summary>

        public static int DivisionOf(int rating, int games)   // floors to division
            => games >= Placements
                ? Mathf.Clamp(Mathf.FloorToInt((rating - Floor) / (float)Step), 0, Divisions - 1)
                : -1;

        /// <summary>The rank a division belongs to: five divisions a rank.</summary>

        public static int RankOf(int division) => Mathf.Clamp(division, 0, Divisions - 1) / 5;
        /// <summary>
        /// For example, division 13 is rank 2, tier 3, which shows as numeral "IV".
        /// </summary>
        public static int TierOf(int division) => Mathf.Clamp(division, 0, Divisions - 1) % 5;

        /// <summary>The division by name: "GOLD II". Unranked says so - a
        /// player should never wonder what their nothing is.</summary>
        public static string Title(int division)
        {
            // The dev division is checked first, because RankOf would clamp 25 down to the top
            // ladder division.
            if (division < 0) return Core.Loc.T("Unranked");
            // The dev super-rank has a name of its own, with no tier.
            return division == DevDivision ? Core.Loc.T("Cisár") : Core.Loc.T(RankArt.Names[RankOf(division)]) + " " + Numerals[TierOf(division)];
        }

        /// <summary>The badge a profile carries, cached per division and
        /// size so a busy roster draws it without allocating.</summary>
        private static readonly Dictionary<int, PixelPaint> Badges = new Dictionary<int, PixelPaint>();

        public static PixelPaint Badge(int division, int size = 0)
        {
            // The dev super-rank has a pin of its own.
            int d = division == DevDivision ? DevDivision : Mathf.Clamp(division, 0, Divisions - 1);
            // Sized badges up to 48 ride their own cache slots, distinct
            // from the full-size ones.
            bool small = size > 0 && size <= 48;
            int key = small ? d * 1000 + size : d;
            if (!Badges.TryGetValue(key, out var paint))
            {
                paint = d == DevDivision
                    ? small ? RankArt.EmperorSmall(size) : RankArt.Emperor()
                    : small ? RankArt.Small(RankOf(d), TierOf(d), size) : RankArt.Badge(RankOf(d), TierOf(d));
                Badges[key] = paint;
            }
            return paint;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Badges.Clear();
    }
}

using System;
using System.Collections.Generic;
using Interaction;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace UI.Pixel
{
    /// <summary>
    ///     Read the contents of the bag as a journal.
    ///
    ///     The book is pixel art, like everything else on screen. Each page is painted in memory, uploaded as a texture and shown 1:1 on a canvas above the game.
    ///
    ///     It *turns the page* by bending the page being lifted around the spine, over the one under it.
    /// </summary>
    public partial class Journal : MonoBehaviour
    {
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// The frame the book last shut on, or -1 if it has not.
        /// </summary>
        public static int ClosedAt { get; private set; } = -1;
        public static bool Present => _instance != null;

        private static Journal _instance;

        private const float Rise = 0.18f;
        private const float Swing = 0.4f;
        private const float TurnTime = 0.38f;
        private const int Order = 40;
        private const int Pad = 120;
        private const int Reach = 44;
        private const int MenuOrder = 60;
        private const int DragSize = 24;

        private Chapter[] _chapters;
        private int _chapter;
        private bool _menu;
        private PixelCanvas _canvas;
        private RectTransform _book;
        private RectTransform _leftHalf;
        private RectMask2D _leftMask;
        private RawImage _dim;
        private RawImage _left;
        private RawImage _right;
        private Hinge _cover;
        private PageTurn _turn;
        private Sheet _shownLeft;
        private Sheet _shownRight;
        private Sheet _nextLeft;
        private Sheet _nextRight;
        private PixelPaint _blankLeft;
        private PixelPaint _blankRight;
        private Phase _phase;
        private float _time;
        private float _repaintAt;
        private bool _cursorWas;
        private CursorLockMode _lockWas;
        private UnityEngine.Object _openedFor;
        private PixelPaint _dragIcon;
        private float _dragTurn;
        private Vector2Int _dragStart;
        private bool _dragging;
        private bool _turning;
        private bool _held;
        private bool _settling;
        private bool _forward;
        private int _turnTo;
        private Vector2 _corner;
        private Vector2 _drag;
        private Vector2 _from;
        private Vector2 _to;
        private float _turnTime;
        private Vector2Int? _padAt;
        private bool _keys;
        private Vector3 _screenMouseWas;
        private Vector2Int? _padLeft;

        private readonly List<RawImage> _tabs = new List<RawImage>();
        private readonly RawImage[] _tabCaps = new RawImage[2];
        private readonly string[] _tabCapShown = new string[2];
        private readonly int[] _tabCapW = { 19, 19 };
        private Vector2Int _mouseWas = new Vector2Int(int.MinValue, 0);
        private int _dragFrom = int.MinValue;
        private int _layerFrom = -1;
        private readonly List<int> _tabWidths = new List<int>();
        private readonly List<Vector2Int> _padSpots = new List<Vector2Int>();
        private int _padPage = -1;

        [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics ()
        {
            IsOpen = false;
            ClosedAt = -1;
            _instance = null;
        }

        [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Appear ()
        {
            if (Core.Headless.Active) return;
            // Only one journal. The object outlives scene loads.
            if (_instance != null) return;
            GameObject go = new GameObject("Journal");
            DontDestroyOnLoad(go);
            go.AddComponent<Journal>();
        }

        private void Awake ()
        {
            _instance = this;
            GameSettings.Restore();
            _chapters = new Chapter[]
            {
                new GameInventory(),
                new GameEquipment(),
                new GameQuests(),
                new GameDiary()
            };
            _shownLeft = new Sheet(true);
            _shownRight = new Sheet(false);
            _nextLeft = new Sheet(true);
            _nextRight = new Sheet(false);
            _blankLeft = PixelDraw.Page(true);
            _blankRight = PixelDraw.Page(false);

            _canvas = PixelCanvas.Make("Journal Canvas", Order, true);
            _canvas.transform.SetParent(transform, false);
            _canvas.Resized += Layout;

            _dim = PixelUI.Picture("Dim", _canvas.Content, Texture2D.whiteTexture);
            _dim.material = null;
            _dim.color = Color.clear;
            _book = PixelUI.Child("Book", _canvas.Content);

            for (int i = 0; i < _chapters.Length; i++) _tabs.Add(PixelUI.Picture("Tab " + _chapters[i].Name, _book));
            for (int i = 0; i < _tabCaps.Length; i++) _tabCaps[i] = PixelUI.Picture(i == 0 ? "Tab key back" : "Tab key on", _book);

            PixelPaint baseL = PixelDraw.Base();
            _leftHalf = PixelUI.Child("Left half", _book);
            PixelUI.Place(_leftHalf, 0, 0, 331, 413);
            RectMask2D mask = _leftHalf.gameObject.AddComponent<RectMask2D>();
            _leftMask = mask;
            RawImage bindL = PixelUI.Picture("Binding left", _leftHalf,
                PixelUI.Kept("journal base left", () => Crop(baseL, 0, 331)));
            Place(bindL, 0, 0, 331, 413);
            _left = PixelUI.Picture("Left page", _book, _shownLeft.Texture);
            Place(_left, 7, 0, 323, 386);
            RawImage bindR = PixelUI.Picture("Binding right", _book,
                PixelUI.Kept("journal base right", () => Crop(baseL, 331, 661)));
            Place(bindR, 331, 0, 330, 413);
            _right = PixelUI.Picture("Right page", _book, _shownRight.Texture);
            Place(_right, 331, 0, 323, 386);

            RectTransform leaf = PixelUI.Child("Turning leaf", _book);
            // The leaf reaches Pad (120) pixels above and below the pages, so a corner lifted off
            // the paper is still inside the rect it draws in.
            PixelUI.Place(leaf, 7, -Pad, 647, 386 + Pad + Pad);
            _turn = leaf.gameObject.AddComponent<PageTurn>();
            _turn.enabled = false;

            RectTransform coverRT = PixelUI.Child("Cover", _book);
            PixelUI.Place(coverRT, 0, -Pad, 661, 413 + Pad + Pad);
            _cover = coverRT.gameObject.AddComponent<Hinge>();
            _cover.front = PixelUI.Kept("journal cover", PixelDraw.CoverFront);
            _cover.hinge = new Vector2(330, Pad);
            _cover.frontSize = new Vector2Int(337, 416);
            _cover.frontTop = -4;
            _cover.backSize = new Vector2Int(323, 386);
            _cover.backTop = 0;

            Layout();
            _canvas.gameObject.SetActive(false);
        }

        private void OnDestroy ()
        {
            if (_instance == this)
                _instance = null;
            // Hands back the cursor and controls if destroyed while open.
            if (IsOpen) Release();
        }

        /// <summary>*The columns *[x0, x1)* of *from*.*</summary>

        private static PixelPaint Crop (PixelPaint from, int x0, int x1)
        {
            // Needs 0 ≤ x0 ≤ x1 ≤ from.W. Crop(base, 331, 661) is 330 wide and reads from column
            // 331.
            PixelPaint p = new PixelPaint(x1 - x0, from.H);
            for (int y = 0; y < from.H; y++)
                Array.Copy(from.Px, y * from.W + x0, p.Px, y * p.W, p.W);
            return p;
        }

        private static void Place(RawImage image, int x, int y, int w, int h) => PixelUI.Place(image.rectTransform, x, y, w, h);

        /// <summary>*The place of the binding's top-left inside the canvas.*</summary>

        private Vector2Int Spot
        {
            get
            {
                Vector2Int size = PixelUI.BookSize;
                // Centres the 661 × 413 binding with 30 extra columns on the right for the
                // bookmarks and keys. On an 800 × 450 canvas this gives (54, 18).
                return new Vector2Int((size.x - 661 - 30) / 2, (size.y - 413) / 2);
            }
        }

        private void Layout ()
        {
            Vector2Int size = PixelUI.BookSize;
            Place(_dim, 0, 0, size.x, size.y);
            Vector2Int spot = Spot;
            PixelUI.Place(_book, spot.x, spot.y, 661, 413);
        }

        /// <summary>*Open on a chapter.*</summary>

        public static void OpenAt (string chapter)
        {
            // Opens only from shut with a player. An unknown chapter name keeps the last chapter.
            if (_instance == null || _instance._phase != Phase.Shut || JournalGame.Player == null)
                return;
            int at = Array.FindIndex(_instance._chapters, c => c.Name == chapter);
            if (at >= 0)
                _instance._chapter = at;
            _instance.Open();
        }

        /// <summary>*Open straight on the diary, from the menu.*</summary>

        public static void OpenFromMenu ()
        {
            if (_instance == null || _instance._phase != Phase.Shut) return;
            int first = Array.FindIndex(_instance._chapters, c => c is DiaryChapter);
            // Without a diary chapter it stays shut.
            if (first < 0) return;
            _instance._menu = true;
            _instance._chapter = first;
            // Drawn above the menu. Release restores Order.
            _instance._canvas.Canvas.sortingOrder = MenuOrder;
            _instance.Open();
        }

        /// <summary>*Shut straight away, not the flip to the table an Escape asks for.*</summary>

        public static void Shut ()
        {
            if (_instance == null || _instance._phase == Phase.Shut)
                return;
            _instance.CancelTurn();
            // No closing animation here.
            _instance._layerFrom = -1;
            _instance._phase = Phase.Shut;
            _instance._canvas.gameObject.SetActive(false);
            _instance.Release();
        }

        /// <summary>*A key a game has taken means something else, a key reaching the book does not.*</summary>

        private static bool Pressed () => Input.GetKeyDown(Core.Controls.Key(Core.Control.Journal))
                                          && !Interaction.InteractionManager.ClaimsKey(Core.Controls.Key(Core.Control.Journal))
                                          || Core.Controls.PadDown(Core.Control.Journal);

        private void Update ()
        {
            // Unscaled, so the book still animates while the game's time scale is zero.
            float dt = Time.unscaledDeltaTime;
            // The pages belong to the player the book was opened for, so it shuts at once when
            // that player is gone, replaced or dead. A book opened from the menu has no player.
            if (_phase != Phase.Shut && !_menu &&
                (JournalGame.Player == null || JournalGame.Player != _openedFor || !JournalGame.Player.IsAlive))
            {
                ShutNow();
                return;
            }

            switch (_phase)
            {
                case Phase.Shut:
                    if (Pressed() && !Core.Controls.Blocked && !SettingsMenu.IsOpen
                                                            && JournalGame.Player != null && !LoadingScreen.IsUp)
                        Open();
                    return;

                case Phase.Opening:
                    _time += dt;
                    Opening(_time);
                    return;

                case Phase.Closing:
                    _time += dt;
                    Closing(_time);
                    return;

                case Phase.Open:
                    Reading(dt);
                    return;
            }
        }

        private void Open ()
        {
            _openedFor = JournalGame.Player;
            IsOpen = true;
            Core.Controls.Block(this, true);
            // The cursor state is saved before the try, so Release after a failed paint restores
            // it.
            _cursorWas = Cursor.visible;
            _lockWas = Cursor.lockState;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            try
            {
                foreach (Chapter chapter in _chapters) chapter.Opened();
                _padAt = null; _layerFrom = -1;
                Paint(_chapter, _shownLeft, _shownRight, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                ShutNow();
                return;
            }

            _left.texture = _shownLeft.Texture;
            _right.texture = _shownRight.Texture;
            Tabs(null);
            _canvas.gameObject.SetActive(true);
            _cover.enabled = true;
            _cover.back = _shownLeft.Texture;
            _phase = Phase.Opening;
            _time = 0f;
            // Posed this frame, so the first frame shows the book at the bottom of the screen
            // rather than where it was left.
            Opening(0f);
            Audio.GameSounds.UI("UI/Paper/Open");
        }

        private void Close ()
        {
            CancelTurn();
            _dragFrom = int.MinValue; _dragging = false;
            Audio.GameSounds.UI("UI/Paper/Close");
            _phase = Phase.Closing;
            _cover.enabled = true;
            _cover.back = _shownLeft.Texture;
            _time = 0f;
            Closing(0f);
        }

        private void ShutNow ()
        {
            CancelTurn();
            _dragFrom = int.MinValue; _dragging = false;
            _phase = Phase.Shut;
            _cover.enabled = false;
            _canvas.gameObject.SetActive(false);
            Release();
        }

        private void Release ()
        {
            if (_menu)
            {
                _menu = false;
                _canvas.Canvas.sortingOrder = Order;
            }

            IsOpen = false;
            ClosedAt = Time.frameCount;
            Core.Controls.Block(this, false);
            Cursor.visible = _cursorWas;
            Cursor.lockState = _lockWas;
        }

        /// <summary>*Smooth in and out, so neither the leaving nor the landing is a cut.*</summary>

        private static float Ease (float t)
        {
            // Clamping lets Opening and Closing pass a phase that has not started yet (negative)
            // or is over (above 1). Example: 0.25 gives 0.156, and 0.5 gives 0.5.
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>*Lift it off the table, then swing it open till the front is turned right over: about a third of the time rising, the rest swinging.*</summary>

        private void Opening (float t)
        {
            // Rise runs over 0–0.18 s and swing over 0.18–0.58 s, 0.58 s in all.
            float rise = Ease(t / Rise);
            float swing = Ease((t - Rise) / Swing);
            Pose(rise, swing * Mathf.PI);
            if (t >= Rise + Swing)
            {
                _phase = Phase.Open;
                _cover.enabled = false;
                // Posed once more after the cover is switched off, so the open layout is exact.
                Pose(1f, Mathf.PI);
            }
        }

        /// <summary>*The other way: swing it shut first, then settle it back down, so the book always ends up inside its own table.*</summary>

        private void Closing (float t)
        {
            float swing = Ease(t / Swing);
            float rise = Ease((t - Swing) / Rise);
            Pose(1f - rise, (1f - swing) * Mathf.PI);
            if (t >= Rise + Swing)
            {
                _phase = Phase.Shut;
                _canvas.gameObject.SetActive(false);
                Release();
            }
        }

        /// <summary>*risen is 1 on the table, 0 off the bottom edge of the screen. angle is 0 shut, PI open. The binding sits further down while the book is in the air.*</summary>

        private void Pose (float risen, float angle)
        {
            Vector2Int spot = Spot;
            // At risen 0 the binding's top sits at the screen's bottom edge.
            int drop = PixelUI.BookSize.y - spot.y;
            PixelUI.Place(_book, spot.x, spot.y + Mathf.RoundToInt((1f - risen) * drop), 661, 413);
            // Dim alpha is 0.78 × risen × clamp(angle/π + 0.3). Shut on the table that is 0.23,
            // and open it is 0.78.
            _dim.color = new Color(0f, 0f, 0f, 0.78f * risen * Mathf.Clamp01(angle / Mathf.PI + 0.3f));

            _cover.angle = angle;
            _cover.Show();

            // As the sheet turns towards you it narrows to nothing at the spine and grows back to full width at the outer edge.
            float across = Mathf.Max(0f, -Mathf.Cos(angle));
            int gone = Mathf.RoundToInt(331f * across);
            _leftMask.padding = new Vector4(331 - gone, 0, 0, 0);

            // The 0.001 margin lets a float angle at π count as open.
            _left.enabled = angle >= Mathf.PI - 0.001f;
            foreach (RawImage tab in _tabs)
                tab.enabled = angle > Mathf.PI / 2f;
            // The keys on the outside cover go too, with the bookmarks.
            foreach (RawImage cap in _tabCaps)
                cap.enabled = angle > Mathf.PI / 2f;
        }

        /// <summary>*Both sheets redrawn from a chapter.*</summary>

        private void Paint (int chapter, Sheet left, Sheet right, Vector2Int? mouse, bool gather = true)
        {
            Chapter c = _chapters[chapter];
            // The periodic carrying repaint passes gather = false and redraws from what is already
            // gathered.
            if (gather) c.Gather();
            Paint(left, c, mouse);
            Paint(right, c, mouse);
        }

        private void Paint (Sheet sheet, Chapter chapter, Vector2Int? mouse)
        {
            // Starting from the blank page each time, so nothing of the last paint is left.
            Array.Copy((sheet.Left ? _blankLeft : _blankRight).Px, sheet.Paint.Px, sheet.Paint.Px.Length);
            // The left page starts at book x 7, the right at 331.
            Vector2Int offset = new Vector2Int(sheet.Left ? 7 : 331, 0);
            Vector2Int? onPaper = mouse == null ? null : (Vector2Int?)(mouse.Value - offset);
            Pen pen = new Pen(sheet.Paint, PixelDraw.Writing(sheet.Left), onPaper);
            pen.Held = Core.Pointer.Held(0);
            pen.Dragging = _dragging ? _dragFrom : int.MinValue;
            if (sheet.Left) chapter.Left(pen);
            else chapter.Right(pen);
            pen.Finish();

            // The one it is in the middle of taking out, drawn where the cursor is.
            if (_dragging && onPaper != null && mouse.Value.x <= 330 == sheet.Left)
            {
                // The 24-pixel icon is centred on the cursor, with its shadow 2 px down and right.
                int dx = onPaper.Value.x - DragSize / 2;
                int dy = onPaper.Value.y - DragSize / 2;
                PixelDraw.Shadow(sheet.Paint, dx + 2, dy + 2, 20, 20, 3);
                PixelDraw.Icon(sheet.Paint, _dragIcon, dx, dy, DragSize, DragSize, false, _dragTurn);
            }

            // Hits, grips and drops are replaced on every paint. Hit tests use whatever was last
            // drawn.
            sheet.Hits = pen.Hits;
            sheet.Grips = pen.Grips;
            sheet.Drops = pen.Drops;
            sheet.Upload();
        }

        /// <summary>*The bookmark for each chapter, up the right-hand page, the way a book with a ribbon in it shows where you have got to.*</summary>

        private RectInt TabRect (int i) => new RectInt(652, 30 + i * 31,
            i < _tabWidths.Count ? _tabWidths[i] : 32, 26);

        /// <summary>*Their textures first, the width with them, then the places they are clicked and hovered at. A bookmark grows as far as its own word, and both follow.*</summary>

        private void Tabs (Vector2Int? mouse)
        {
            for (int i = 0; i < _chapters.Length; i++)
            {
                _tabs[i].gameObject.SetActive(!_menu || i == _chapter);
                bool chosen = i == _chapter;
                bool hover = mouse != null && TabRect(i).Contains(mouse.Value);
                Chapter chapter = _chapters[i];
                string label = hover || chosen ? chapter.Name : null;
                // The key covers index, state and language, so each look is drawn once. Only a
                // hovered or chosen bookmark carries its word and grows wider.
                Texture2D tab = PixelUI.Kept("journal bookmark " + i + chosen + hover + Core.Loc.Language,
                    () => PixelDraw.Bookmark(chapter.Tab, label, chosen));
                _tabs[i].texture = tab;
                while (_tabWidths.Count <= i) _tabWidths.Add(32);
                // The width is stored before TabRect(i) is read below, so placement uses the new
                // width.
                _tabWidths[i] = tab.width;
                RectInt was = TabRect(i);
                // It comes forward from the edge a little when the cursor is over it, and further when it is the one showing.
                Place(_tabs[i], was.x + (chosen ? 4 : hover ? 2 : 0),
                    was.y, tab.width, tab.height);
            }

            TabCaps();
        }

        /// <summary>*The keys for the chapter before and the one after, beside the bookmarks: the first above them, the second below.*</summary>

        private RectInt TabCapRect (int i) => new RectInt(661, i == 0 ? 5 : 30 + _chapters.Length * 31 + 2, _tabCapW[i] + 2, 23);

        private void TabCaps ()
        {
            for (int i = 0; i < _tabCaps.Length; i++)
            {
                if (_tabCaps[i].gameObject.activeSelf == _menu)
                    _tabCaps[i].gameObject.SetActive(!_menu);
                string cap = i == 0 ? MenuInput.TabLeftCap : MenuInput.TabRightCap;
                // Redrawn only when the key's text changes.
                if (cap == _tabCapShown[i])
                    continue;
                _tabCapShown[i] = cap;
                int w = ButtonCap.Width(cap, 19, 10);
                _tabCapW[i] = w;
                Texture2D tex = PixelUI.Kept("journal tab key " + cap, () =>
                {
                    PixelPaint p = new PixelPaint(w + 2, 23);
                    ButtonCap.Draw(p, 1, 1, w, cap);
                    return p;
                });
                _tabCaps[i].texture = tex;
                RectInt at = TabCapRect(i);
                Place(_tabCaps[i], at.x, at.y, tex.width, tex.height);
            }
        }

        /// <summary>*Where the cursor is, in book space.*</summary>

        private Vector2Int Mouse
        {
            get
            {
                Vector3 at = Core.Pointer.At;
                float s = PixelUI.BookScale;
                Vector2 pos = _book.anchoredPosition;
                // Screen y grows upwards and book y downwards. Floor, not truncation, so −0.5 maps
                // to pixel −1.
                return new Vector2Int(Mathf.FloorToInt(at.x / s - pos.x),
                    Mathf.FloorToInt((Screen.height - at.y) / s + pos.y));
            }
        }

        /// <summary>*Holding something from a page submits it: wherever it is set down is where it goes. Held still it is only a click, a cursor moving on is the whole point. Return whether it was in the hand this frame, with the paint it is held at already redrawn.*</summary>

        private bool Carrying (Vector2Int mouse, bool moved, float dt)
        {
            if (_dragFrom == int.MinValue)
                return false;

            if (!Core.Pointer.Held(0))
            {
                int was = _dragFrom;
                bool carried = _dragging;
                _dragFrom = int.MinValue;
                _dragging = false;
                // Released before it ever moved, so return false and let the same release be
                // handled as a click.
                if (!carried)
                    return false;
                bool inTheBook = mouse.x >= 0 && mouse.x < 661 && mouse.y >= 0 && mouse.y < 386;
                Sheet on = mouse.x <= 330 ? _shownLeft : _shownRight;
                // Dropped sees every value except int.MinValue. A release outside the pages passes
                // int.MinValue + 1, so a chapter can tell a drop off the book from one on a spot.
                int dropped = inTheBook
                    ? Pen.DropAt(on.Drops, mouse - new Vector2Int(on.Left ? 7 : 331, 0))
                    : int.MinValue + 1;
                if (dropped != int.MinValue)
                    _chapters[_chapter].Dropped(was, dropped);
                _repaintAt = 0.25f;
                Paint(_chapter, _shownLeft, _shownRight, mouse);
                Tabs(mouse);
                return true;
            }

            if (!_dragging)
            {
                // Up to three pixels of travel is still a click: an offset of (2, 2) squares to 8
                // and stays a click, (3, 1) squares to 10 and starts a drag.
                if ((mouse - _dragStart).sqrMagnitude <= 3f * 3f)
                    return false;
                _dragging = true;
                moved = true;
            }

            Cursors.Want(CursorArt.Kind.Grabbing);
            _repaintAt -= dt;
            bool changed = moved || _repaintAt <= 0f;
            if (changed)
            {
                // Only the quarter-second repaint gathers the chapter again. A repaint on movement
                // reuses what was gathered.
                bool periodic = _repaintAt <= 0f;
                _repaintAt = 0.25f;
                Paint(_chapter, _shownLeft, _shownRight, mouse, periodic);
            }

            return true;
        }

        /// <summary>*Which chapter is being asked for, if any: the keys for the next one and the one before, or a click on a bookmark.*</summary>

        private int Asked (Vector2Int mouse)
        {
            if (_menu)
                return -1;
            bool click = Core.Pointer.Down(0);
            int showing = Showing;
            if (MenuInput.TabRight || Input.GetKeyDown(KeyCode.PageDown) || click && TabCapRect(1).Contains(mouse))
                return (showing + 1) % _chapters.Length;
            if (MenuInput.TabLeft || Input.GetKeyDown(KeyCode.PageUp) || click && TabCapRect(0).Contains(mouse))
                return (showing + _chapters.Length - 1) % _chapters.Length;
            if (!click)
                return -1;
            for (int i = 0; i < _chapters.Length; i++)
                if (TabRect(i).Contains(mouse) && i != showing)
                    return i;
            return -1;
        }

        /// <summary>*The chapter on show, or the one a page on its way over is going to.*</summary>

        private int Showing => _turning && _settling && _to != _corner ? _turnTo : _chapter;

        private bool OverTabs (Vector2Int mouse)
        {
            // The keys are hidden in the menu, so they only count outside it.
            if (!_menu && (TabCapRect(0).Contains(mouse) || TabCapRect(1).Contains(mouse)))
                return true;
            for (int i = 0; i < _chapters.Length; i++)
                if (TabRect(i).Contains(mouse))
                    return true;
            return false;
        }

        /// <summary>*The bumper the journal's pad binding is held with, if any.*</summary>

        private static Core.PadButton LayerBumper ()
        {
            Core.PadBind bind = Core.Controls.PadKey(Core.Control.Journal);
            if (bind.Shift) return Core.PadButton.LeftBumper;
            return bind.Alt ? Core.PadButton.RightBumper : Core.PadButton.None;
        }

        private static bool LayerHeld ()
        {
            ButtonControl button = Core.Pad.Control(LayerBumper());
            return button != null && button.isPressed;
        }

        private static bool LayerPressed ()
        {
            ButtonControl button = Core.Pad.Control(LayerBumper());
            return button != null && button.wasPressedThisFrame;
        }

        private void TakeBack ()
        {
            int from = _layerFrom;
            // Used up at once, whether or not it takes effect.
            _layerFrom = -1;
            if (from < 0 || from >= _chapters.Length || !Core.Controls.PadDown(Core.Control.Journal) || !LayerHeld() || LayerPressed())
                return;
            CancelTurn();
            if (from == _chapter)
                return;
            _chapter = from;
            Paint(_chapter, _shownLeft, _shownRight, null);
            _left.texture = _shownLeft.Texture;
            _right.texture = _shownRight.Texture;
            Tabs(null);
        }

        /// <summary>*A corner of the turning leaf, in its own space.*</summary>

        private Vector2 Corner (bool forward, bool bottom) => new Vector2(forward ? 647 : 0, Pad + (bottom ? 386 : 0));

        /// <summary>
        /// Going forward the right page lifts, from leaf x 324 to 647. Going back the left page
        /// lifts, from 0 to 323.
        /// </summary>
        private RectInt TurningPage (bool forward) => new RectInt(forward ? 324 : 0, Pad, 323, 386);

        /// <summary>
        /// Book pixels to leaf space, taken at the pixel's centre. Book (330, 0) becomes (323.5,
        /// 120.5).
        /// </summary>
        private Vector2 OnLeaf (Vector2Int mouse) => new Vector2(mouse.x - 7 + 0.5f, mouse.y + Pad + 0.5f);

        /// <summary>*Paint the chapter being turned to and lift a corner of the page that goes over.*</summary>

        private void Ready (int to, bool forward, bool bottom)
        {
            _turning = true;
            _forward = forward;
            _turnTo = to;
            Paint(to, _nextLeft, _nextRight, null);
            _turn.page = TurningPage(forward);
            // The page lifted is the shown one. Its back is the new chapter's page on the far
            // side, and the new page on the same side is revealed under it.
            _turn.front = forward ? _shownRight.Paint : _shownLeft.Paint;
            _turn.back = forward ? _nextLeft.Paint : _nextRight.Paint;
            _turn.under = forward ? _nextRight.Paint : _nextLeft.Paint;
            _corner = Corner(forward, bottom);
            _drag = _corner;
            _turn.corner = _corner;
            _turn.drag = _drag;
            _turn.Repainted();
            _turn.Show();
            _turn.enabled = true;
            (forward ? _right : _left).enabled = false;
            Audio.GameSounds.UI("UI/Paper/Lift", 0.8f);
        }

        private void TurnTo (int chapter)
        {
            if (chapter < 0 || chapter >= _chapters.Length || chapter == _chapter)
                return;
            // Direction comes from the index alone, so a bookmark click may pass several chapters
            // in one turn.
            Ready(chapter, chapter > _chapter, true);
            Settle(true);
        }

        /// <summary>*Let go of the page: over to the other side, or back where it came from.*</summary>

        private void Settle (bool over)
        {
            _held = false;
            _settling = true;
            _from = _drag;
            // Over means the corner mirrored across the leaf: x 647 lands at 0 and x 0 lands at
            // 647.
            _to = over ? new Vector2(647f - _corner.x, _corner.y) : _corner;
            _turnTime = 0f;
            Audio.GameSounds.UI(over ? "UI/Paper/Flip" : "UI/Paper/Lift", over ? 1f : 0.6f);
        }

        /// <summary>*A corner lifts when the cursor comes near it, if there is a chapter that way.*</summary>

        private bool Peek (Vector2Int mouse)
        {
            if (_menu)
                return false;
            Vector2 at = OnLeaf(mouse);
            foreach (bool forward in new[] { true, false })
            {
                int to = _chapter + (forward ? 1 : -1);
                // Corners only reach the neighbouring chapters and never wrap, unlike the keys.
                if (to < 0 || to >= _chapters.Length)
                    continue;
                foreach (bool bottom in new[] { true, false })
                {
                    // Forward is tried before back and bottom before top, and the first corner
                    // within Reach (44) wins.
                    if ((at - Corner(forward, bottom)).magnitude > Reach)
                        continue;
                    Ready(to, forward, bottom);
                    // A press this same frame takes hold at once.
                    _held = Core.Pointer.Down(0);
                    _settling = false;
                    return true;
                }
            }

            return false;
        }

        private void Turning (Vector2Int mouse, float dt)
        {
            Vector2 at = OnLeaf(mouse);
            bool bottom = _corner.y > Pad;
            if (_held)
            {
                _drag = at;
                if (Core.Pointer.Up(0))
                    Settle(_forward ? _drag.x < 323.5f : _drag.x > 323.5f);
            }
            else if (!_settling)
            {
                // Past 1.6 × Reach (about 70 px) or onto a bookmark, the peeked corner falls back.
                if ((at - _corner).magnitude > Reach * 1.6f || OverTabs(mouse))
                {
                    Settle(false);
                }
                else
                {
                    // The corner follows 70% of the way towards the cursor and is nudged 12 px
                    // inward and 10 px towards the page, so it shows lifted even with the cursor
                    // right on it.
                    Vector2 wants = _corner + (at - _corner) * 0.7f + new Vector2(_forward ? -12f : 12f, bottom ? -10f : 10f);
                    // 1 - exp(-40·dt) makes the follow independent of frame rate. At 60 fps it
                    // closes about 49% of the gap each frame.
                    _drag = Vector2.Lerp(_drag, wants, 1f - Mathf.Exp(-dt * 40f));
                    if (Core.Pointer.Down(0))
                        _held = true;
                }
            }
            else
            {
                _turnTime += dt;
                float t = Ease(_turnTime / TurnTime);
                bool over = _to != _corner;
                // The corner arcs away from the page as it crosses, peaking at 386 × 0.2 ≈ 77 px
                // halfway. The leaf's Pad of 120 leaves room for that.
                float lift = over ? Mathf.Sin(Mathf.PI * t) * 386f * 0.2f * (bottom ? -1f : 1f) : 0f;
                _drag = Vector2.Lerp(_from, _to, t) + new Vector2(0f, lift);
                if (_turnTime >= TurnTime)
                {
                    if (over) Turned();
                    else CancelTurn();
                    return;
                }
            }

            _drag = Fold.Hold(_drag, TurningPage(_forward), _forward, bottom);
            _turn.drag = _drag;
            _turn.Show();
        }

        private void Turned ()
        {
            (_shownLeft, _nextLeft) = (_nextLeft, _shownLeft);
            (_shownRight, _nextRight) = (_nextRight, _shownRight);
            _chapter = _turnTo;
            _left.texture = _shownLeft.Texture;
            _right.texture = _shownRight.Texture;
            CancelTurn();
            Tabs(Mouse);
        }

        private void CancelTurn ()
        {
            _turning = _held = _settling = false;
            _turn.enabled = false;
            // During Opening the left page stays hidden until Pose shows it once the cover is
            // over.
            _left.enabled = _phase == Phase.Open || _phase == Phase.Closing;
            _right.enabled = true;
        }

        /// <summary>*One page: its paint, the texture it is shown with, and the places on it that can be clicked, picked up and dropped on.*</summary>

        private sealed class Sheet
        {
            public readonly bool Left;
            public readonly Texture2D Texture;
            public readonly PixelPaint Paint = new PixelPaint(323, 386);
            public List<Hit> Hits = new List<Hit>();
            public List<Grip> Grips = new List<Grip>();
            public List<Hit> Drops = new List<Hit>();
            /// <summary>
            /// One buffer per sheet, reused on every upload: 323 × 386 = 124,678 pixels.
            /// </summary>
            private readonly Color32[] _flipped = new Color32[323 * 386];

            public Sheet (bool left)
            {
                Left = left;
                Texture2D texture = new Texture2D(323, 386, TextureFormat.RGBA32, false);
                // Point filtering keeps pixels square when scaled. Clamp stops edge texels
                // wrapping to the far side.
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.name = left ? "Left page" : "Right page";
                Texture = texture;
            }

            public void Upload () => PixelPaint.Upload(Paint, Texture, _flipped);
        }

        private enum Phase
        {
            Shut,
            Opening,
            Open,
            Closing
        }
    }
}

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UI.Pixel
{
    /// <summary>
    /// One persistent object owns every notice queue. The top queue shows only its first notice at
    /// a time; the other four stack theirs together.
    /// </summary>
    public class Popups : MonoBehaviour
    {
        private static Popups _instance;

        private PixelCanvas _canvas;
        private readonly List<Shown> _top = new List<Shown>();
        private readonly List<Shown> _left = new List<Shown>();
        private readonly List<Shown> _right = new List<Shown>();
        private readonly List<Shown> _foot = new List<Shown>();
        private readonly List<Shown> _corner = new List<Shown>();
        /// <summary>
        /// A counter rather than a flag, so nested Quietly calls each restore only their own level.
        /// Only OnAdded reads it, so direct Item calls are never muted.
        /// </summary>
        private static int _quiet;
        private const KeyCode NextKey = KeyCode.J;
        private const KeyCode HideKey = KeyCode.K;
        private Book _book;

        /// <summary>
        /// Statics survive between play sessions when domain reload is off. Clearing them here
        /// stops a destroyed instance from being reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _instance = null; _quiet = 0; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Appear()
        {
            // Under Headless nothing is made. Only one instance is ever created.
            if (Core.Headless.Active || _instance != null) return;
            var go = new GameObject("Popups");
            DontDestroyOnLoad(go);
            go.AddComponent<Popups>();
        }

        /// <summary>
        /// Under Headless this returns null, so every public entry checks Off before calling it.
        /// </summary>
        private static Popups Instance { get { if (_instance == null) Appear(); return _instance; } }
        private static bool Off => Core.Headless.Active;

        private void Awake()
        {
            _instance = this;
            _canvas = PixelCanvas.Make("Popups Canvas", 30);
            _canvas.transform.SetParent(transform, false);
            Story.QuestLog.Changed += OnQuest;
            Player.CharacterInventory.Added += OnAdded;
            SceneManager.sceneLoaded += OnScene;
        }

        private void OnDestroy()
        {
            Story.QuestLog.Changed -= OnQuest;
            Player.CharacterInventory.Added -= OnAdded;
            SceneManager.sceneLoaded -= OnScene;
            if (_instance == this) _instance = null;
        }

        private void OnScene(Scene scene, LoadSceneMode mode)
        {
            // An additive load keeps the notices on screen; only a Single load clears them.
            if (mode == LoadSceneMode.Single) Clear();
        }

        // A new scene starts with none: nothing a scene ended on follows it in, nothing waits to play.
        public static void Clear()
        {
            if (_instance == null) return;
            foreach (var row in new[] { _instance._top, _instance._left, _instance._right, _instance._foot, _instance._corner })
            {
                foreach (var s in row)
                {
                    // Setting T to Length marks each notice as ended, so a HeldHint still holding
                    // one reports Gone after a clear.
                    s.T = s.Length;
                    if (s.Image != null) Destroy(s.Image.gameObject);
                    if (s.Texture != null) Destroy(s.Texture);
                }
                row.Clear();
            }
            _instance._book = null;
        }

        // A stable per-item number, so two torn edges of the same kind never mirror each other.
        private static int SeedOf(string s)
        {
            // The multiply wraps on overflow in C#'s default unchecked context, and the mask keeps
            // the result within 0..65535. For example, "A" gives 17*31+65 = 592. Null is read as
            // an empty title.
            int h = 17; foreach (char c in s ?? "") h = h * 31 + c;
            return h & 0xFFFF;
        }

        public static void Area(string name, string region = null)
        {
            if (Off) return;
            Instance.Add(Place.Top, t => PopupArt.Area(name, region, t),
                (t, size) => PopupArt.AreaPose(t), PopupArt.AreaLength, 3.1f, false, 0.5f,
                "UI/Paper/Unfold", 0.8f);
        }

        public static void Passing(string name, string region = null)
        {
            if (Off) return;
            Instance.Add(Place.Top, t => PopupArt.Passing(name, region, t),
                (t, size) => PopupArt.PassPose(t), PopupArt.PassLength, 0.6f, false, 0.5f,
                "UI/Paper/Slide", 0.4f);
        }

        public static void QuestCard(PopupArt.Card kind, string title, string line = null)
        {
            if (Off) return;
            // Adding the kind gives a started card and a completed card for the same title
            // different seeds.
            int seed = SeedOf(title) + (int)kind;
            Instance.Add(Place.Top, t => PopupArt.QuestCard(kind, title, line, t, seed),
                (t, size) => PopupArt.CardPose(t, size.y), PopupArt.CardLength, 2.35f, true, 0.5f,
                "UI/Paper/Unfold", 0.75f);
        }

        public static void Objective(string quest, string text, bool done, int progress, int needed)
        {
            if (Off) return;
            Instance.Add(Place.Left, t => PopupArt.Objective(quest, text, done, progress, needed, t),
                (t, size) => PopupArt.ToastPose(t, size.x, true), PopupArt.ToastLength, 1.1f, false, 0f,
                done ? "UI/Paper/Write" : "UI/Paper/Slide", done ? 0.6f : 0.45f);
        }

        // Icon and name taken at the moment it arrived: a second dress of the thing being popped up
        // would not be the item the player heard arrive.
        public static void Item(PixelPaint icon, string name, int amount)
        {
            if (Off) return;
            Instance.Add(Place.Right, t => PopupArt.Item(icon, name, amount, t),
                (t, size) => PopupArt.ToastPose(t, size.x, false), PopupArt.ToastLength, 1.1f, false, 1f,
                "UI/Paper/Slide", 0.35f);
        }

        // A page's worth in one sitting is one notice, heard once: the loot line takes the wide place,
        // and what comes with it are carried along into the words.
        public static void Items(string from, System.Collections.Generic.IReadOnlyList<Got> got)
        {
            if (Off || got == null || got.Count == 0) return;
            // A lone pickup goes through Item, so it looks and sounds the same as any single
            // arrival.
            if (got.Count == 1) { Item(got[0].Icon, got[0].Name, got[0].Amount); return; }
            // The icons and amounts are copied now, so later changes to the caller's list don't
            // alter the painted notice.
            var shown = new List<(PixelPaint, int)>(got.Count);
            foreach (var g in got) shown.Add((g.Icon, g.Amount));
            Instance.Add(Place.Right, t => PopupArt.Items(from, shown, t),
                (t, size) => PopupArt.ToastPose(t, size.x, false),
                PopupArt.ToastLength + 0.8f, 1.1f + 0.12f * got.Count, false, 1f,
                "UI/Paper/Slide", 0.4f);
        }

        // The ribbon's pick-up call is already the cue, so the notice beside it keeps quiet.
        public static void Quietly(System.Action add)
        {
            _quiet++;
            // The finally block restores the count even if the callback throws.
            try { add?.Invoke(); }
            finally { _quiet--; }
        }

        public static void Hint(string before, Core.Control key, string after, float length = 6f)
        {
            if (Off) return;
            string shown = Core.Controls.Cap(key);
            var art = PopupArt.Hint(before, shown, after);
            // The art is rebuilt only when the key's cap text changes, for example after a rebind.
            // This card repaints at 12 Hz anyway, so rebuilding every time would be wasted work.
            Instance.Add(Place.Foot, t =>
            {
                string now = Core.Controls.Cap(key);
                if (now != shown) { shown = now; art = PopupArt.Hint(before, shown, after); }
                return art;
            }, (t, size) => PopupArt.HintPose(t, length), length, 0f, true, 0.5f,
                "UI/Paper/Slide", 0.3f);
        }

        // A tip worth keeping is not another line that drifts away: it is a page card, said once,
        // turned when read, and gone when the player has had enough.
        private static readonly Core.PadBind NextPad = new Core.PadBind(Core.PadButton.South, false, true);
        private static readonly Core.PadBind HidePad = new Core.PadBind(Core.PadButton.Down, false, true);
        internal static string NextCap() => MenuInput.Pad ? Core.Pad.Cap(NextPad) : Core.Controls.KeyCap(NextKey);
        internal static string HideCap() => MenuInput.Pad ? Core.Pad.Cap(HidePad) : Core.Controls.KeyCap(HideKey);

        public static bool TipShown => _instance != null && _instance._book != null;
        public static string TipNextCap => MenuInput.Pad ? Core.Pad.Cap(NextPad) : Core.Controls.KeyCap(NextKey);
        public static string TipHideCap => MenuInput.Pad ? Core.Pad.Cap(HidePad) : Core.Controls.KeyCap(HideKey);

        /// <summary>
        /// Turned holds the card's T at the last page turn. The pose uses it to animate the turn.
        /// </summary>
        private sealed class Book { public PopupArt.TipPage[] Pages; public int Page; public Shown Card; public float Turned = -9f; }

        public static void Tip(params PopupArt.TipPage[] pages)
        {
            if (Off || pages == null || pages.Length == 0) return;
            var p = Instance;
            // The previous tip card fades out over 0.45 s instead of vanishing.
            p._book?.Card?.Let(0.45f);
            var book = new Book { Pages = pages };
            p._book = book;
            // A length of float.MaxValue means the card stays until Turn or the next Tip lets it
            // go. The pose reads book.Card, which is set below before any Update can run.
            p.Add(Place.Corner, t => PopupArt.Tip(book.Pages[book.Page], book.Page, book.Pages.Length,
                TipNextCap, TipHideCap, t),
                (t, size) => PopupArt.TipPose(t, size.x, book.Card.Length, book.Turned), float.MaxValue, 1.2f, false,
                1f, "UI/Paper/Unfold", 0.5f);
            // the cards live on between tips, so the one just set is the card to turn or dismiss
            book.Card = p._corner[p._corner.Count - 1];
        }

        // The two keys lay down literally: the one for the next page is paired with the page turning,
        // the one for putting it away dismisses it, and either closes the card when there are no pages
        // left to turn.
        private void Turn(float dt)
        {
            var b = _book;
            if (b == null) return;
            // Once the card is gone, whether cleared, expired or replaced, the book is dropped.
            if (b.Card == null || !_corner.Contains(b.Card)) { _book = null; return; }
            // No keys are taken while time is frozen (journal or settings open) or while controls
            // are blocked.
            if (dt <= 0f || Core.Controls.Blocked) return;
            // the dismiss key wins when both are down, which also holds on a shared pad key: a card the
            // player has put away must not be turned to its next page by the same press that closed it.
            if (b.Card.Length < float.MaxValue) return;
            bool away = UnityEngine.Input.GetKeyDown(HideKey) || Core.Pad.Down(HidePad);
            bool next = !away && (UnityEngine.Input.GetKeyDown(NextKey) || Core.Pad.Down(NextPad));
            // On the last page, the next key falls through and closes the card.
            if (next && b.Page + 1 < b.Pages.Length)
            {
                b.Page++;
                b.Turned = b.Card.T;
                // Extending Settles makes the card animate the turn. Setting PaintedAt to -1
                // forces a repaint with the new page.
                b.Card.Settles = b.Card.T + 1.2f;
                b.Card.PaintedAt = -1f;
                Audio.GameSounds.UI("UI/Paper/Slide", 0.5f, 1f);
            }
            else if (next | away) { b.Card.Let(0.45f); Audio.GameSounds.UI("UI/Paper/Slide", 0.35f, 1f); }
        }

        // A note that names the key on either part of a held pair wears the one in hand, and goes when the
        // caller ends it.
        public sealed class HeldHint
        {
            internal System.Action Close;
            public void Done() => Close?.Invoke();
            /// <summary>
            /// When Off, Close and Over are never set. Done then does nothing and Gone is true at
            /// once.
            /// </summary>
            public bool Gone => Over == null || Over();
            internal System.Func<bool> Over;
        }

        public static HeldHint Hint(string before, System.Func<string[]> keys, string after)
        {
            var h = new HeldHint();
            if (Off) return h;
            string[] shown = keys();
            var art = PopupArt.Hint(before, shown, after);
            Shown made = null;
            Instance.Add(Place.Foot, t =>
            {
                string[] now = keys();
                // The arrays are compared as joined strings because keys() may return a new array
                // each call.
                if (string.Join("|", now) != string.Join("|", shown))
                { shown = now; art = PopupArt.Hint(before, shown, after); }
                return art;
            }, (at, size) => PopupArt.HintPose(at, made.Length), float.MaxValue, 0f, true, 0.5f,
                "UI/Paper/Slide", 0.3f);
            made = Instance._foot[Instance._foot.Count - 1];
            // This leaves the 0.6 s outro that Step treats as moving. A second call finds nothing
            // to shorten and doesn't extend the hint.
            h.Close = () => { if (made.Length - made.T > 0.6f) made.Length = made.T + 0.6f; };
            h.Over = () => made.T >= made.Length;
            return h;
        }

        private void Add(Place at, System.Func<float, PixelPaint> art, System.Func<float, Vector2Int, PopupArt.Pose> pose,
            float length, float settles, bool lives, float pivot, string sound = null, float volume = 1f)
        {
            var s = new Shown { At = at, Art = art, Pose = pose, Length = length, Settles = settles, Lives = lives, Pivot = pivot,
                Sound = sound, Volume = volume };
            // The image starts hidden so an empty picture never shows before Step paints it.
            s.Image = PixelUI.Picture("Popup", _canvas.Content, null);
            s.Image.enabled = false;
            // New notices always go last. Tip and the held Hint rely on that to find the one just
            // added.
            List(at).Add(s);
        }

        private List<Shown> List(Place at) => at switch
        {
            Place.Top => _top,
            Place.Left => _left,
            Place.Right => _right,
            Place.Corner => _corner,
            _ => _foot
        };

        private static void OnQuest(Story.Quest quest, Story.QuestChange change, string objective)
        {
            if (quest == null) return;
            string title = quest.DisplayName;
            switch (change)
            {
                case Story.QuestChange.Started:
                    {
                        var stage = quest.GetStage(Story.QuestLog.StageOf(quest));
                        var first = stage?.objectives.Find(o => o.Shown);
                        // An objective's own line reads better than the stage heading it sits under.
                        string line = first != null ? first.text : stage != null ? stage.title : null;
                        QuestCard(PopupArt.Card.Started, title, line);
                        break;
                    }
                case Story.QuestChange.StageChanged:
                {
                    var stage = quest.GetStage(Story.QuestLog.StageOf(quest));
                    if (stage != null) QuestCard(PopupArt.Card.Updated, title,
                        string.IsNullOrEmpty(stage.title) ? stage.description : stage.title);
                    break;
                }
                case Story.QuestChange.Progressed:
                case Story.QuestChange.ObjectiveCompleted:
                {
                    var found = quest.FindObjective(objective, out _);
                    if (found == null || !found.Shown) break;
                    bool done = change == Story.QuestChange.ObjectiveCompleted;
                    // A progress report for an objective already done is dropped. Only
                    // ObjectiveCompleted shows it as done.
                    if (!done && Story.QuestLog.IsDone(quest, objective)) break;
                    // needed is never passed below 1, even when required is 0.
                    Objective(title, found.text, done, Story.QuestLog.ProgressOf(quest, objective), Mathf.Max(1, found.required));
                    break;
                }
                case Story.QuestChange.Completed:
                    QuestCard(PopupArt.Card.Completed, title);
                    break;
                case Story.QuestChange.Failed:
                    QuestCard(PopupArt.Card.Failed, title);
                    break;
            }
        }

        private static void OnAdded(Player.CharacterInventory inventory, Player.ItemData item, uint amount)
        {
            // Only pickups into the player's own inventory are shown. Anything added in the first
            // 1.5 s after a level loads is ignored.
            if (_quiet > 0 || inventory == null || item == null || inventory != JournalGame.Inventory
                || Time.timeSinceLevelLoad < 1.5f) return;
            Item(PixelUI.Pixels(item.ItemSprite), item.ItemName, (int)amount);
        }

        private void Update()
        {
            // Unscaled time keeps notices running when the time scale is zero. Only the journal
            // and settings freeze them, and a frozen notice also holds back its sound.
            float dt = Journal.IsOpen || SettingsMenu.IsOpen ? 0f : Time.unscaledDeltaTime;
            // canvas pixels line up with the screen's pixels 1:1, whatever the real resolution
            var screen = PixelUI.Size;

            Turn(dt);

            RectInt mark = default;
            if (_top.Count > 0)
            {
                // Only the first top notice is shown. The next one starts the frame after it ends.
                var s = _top[0];
                if (Step(s, dt))
                {
                    // This centres the notice. For example, a 320-wide screen and a 120-wide
                    // texture give x = 100.
                    int x = (screen.x - s.Texture.width) / 2;
                    int y = 6 + Hud.TopTaken;
                    Put(s, x, y);
                    mark = new RectInt(x, y, s.Texture.width, s.Texture.height);
                }
                else _top.RemoveAt(0);
            }

            int left = Hud.LeftTaken;
            int edge = 0;
            // Left notices are placed at x -10, so each one's visible width is its texture width
            // minus 10.
            foreach (var s in _left) if (s.Texture != null) edge = Mathf.Max(edge, s.Texture.width - 10);
            // When the top notice reaches into the left column, the left stack starts 4 px below
            // it.
            if (mark.width > 0 && mark.xMin < edge + 4) left = Mathf.Max(left, mark.yMax + 4);
            Stack(_left, dt, left, true, 2, (s, y) => Put(s, -10, y));
            Stack(_right, dt, Hud.RightFloor, false, 2, (s, y) => Put(s, screen.x - s.Texture.width + 10, y));
            Stack(_foot, dt, screen.y - 20, false, 4, (s, y) => Put(s, (screen.x - s.Texture.width) / 2, y));
            // The clock hangs the top corner, so a story paper lives under it rather than on top of it.
            Stack(_corner, dt, Hud.ClockBottom + 4, true, 4, (s, y) => Put(s, screen.x - s.Texture.width + 2, y));
        }

        private void Stack(List<Shown> list, float dt, int from, bool down, int gap, System.Action<Shown, int> lay)
        {
            int at = from;
            for (int i = 0; i < list.Count; i++)
            {
                var s = list[i];
                // After a removal, i steps back so the next notice isn't skipped. A notice that
                // survives Step always has a texture, since its first Step paints.
                if (!Step(s, dt)) { list.RemoveAt(i--); continue; }
                if (down)
                {
                    lay(s, Glide(s, at, dt)); at += s.Texture.height + gap;
                }
                else
                {
                    // above the spot by its own height, which also keeps them apart when they pile up.
                    at -= s.Texture.height; lay(s, Glide(s, at, dt)); at -= gap;
                }
            }
        }

        // A note never jumps when the one above it appears or leaves: it glides, overshoots a little,
        // settles. The start frame lands on the target, so nothing sweeps in from the screen edge.
        private static int Glide(Shown s, int y, float dt)
        {
            // The spring is born at its first target, so a new notice starts in place.
            if (!s.Slotted) { s.Slot = new HudArt.Spring(y); s.Slotted = true; }
            s.Slot.Step(y, dt, 2.6f, 0.85f);
            return Mathf.RoundToInt(s.Slot.Value);
        }

        private bool Step(Shown s, float dt)
        {
            // The sound plays once, on the first tick that advances time. Clearing Sound prevents
            // a replay.
            if (s.T == 0f && s.Sound != null && dt > 0f) { Audio.GameSounds.UI(s.Sound, s.Volume); s.Sound = null; }
            s.T += dt;
            if (s.T >= s.Length)
            {
                Destroy(s.Image.gameObject);
                if (s.Texture != null) Destroy(s.Texture);
                return false;
            }
            // Still animating: the card redraws every tick, or its motion would freeze at its rung
            // while unpaused time runs on. Once settled there is nothing to move and the texture is kept.
            bool moving = s.T < s.Settles || s.Length - s.T < 0.6f;
            // PaintedAt below zero forces a paint. That covers the first tick and a page turn.
            bool paint = s.PaintedAt < 0f || (moving && dt > 0f);
            // Paintable cards repaint on the world clock even at rest: their light belongs to the
            // scene, not to the card's own motion, so a settled card still has to follow the hour.
            if (!paint && s.Lives) paint = s.T - s.PaintedAt > 1f / 12f;
            if (paint) { Paint(s); s.PaintedAt = s.T; }
            s.Image.enabled = true;
            return true;
        }

        private static void Paint(Shown s)
        {
            var p = s.Art(s.T);
            // The texture and the upload buffer are reallocated only when the art's size changes.
            if (s.Texture == null || s.Texture.width != p.W || s.Texture.height != p.H)
            {
                if (s.Texture != null) Destroy(s.Texture);
                s.Texture = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                s.Flipped = new Color32[p.Px.Length];
                s.Image.texture = s.Texture;
            }
            PixelPaint.Upload(p, s.Texture, s.Flipped);
        }

        // x is where the card starts, y the upper edge before the card's own motion is added.
        private static void Put(Shown s, int x, int y)
        {
            var size = new Vector2Int(s.Texture.width, s.Texture.height);
            var pose = s.Pose(s.T, size);
            var t = s.Image.rectTransform;
            t.pivot = new Vector2(s.Pivot, 1);
            t.sizeDelta = size;
            // x is the left edge, so adding Pivot * width moves it to the pivot point. For
            // example, x 20, width 100 and pivot 0.5 give 70. y counts down from the top, so it is
            // negated for the UI.
            t.anchoredPosition = new Vector2(x + s.Pivot * size.x + Mathf.Round(pose.X), -(y + Mathf.Round(pose.Y)));
            t.localRotation = Quaternion.Euler(0, 0, -pose.Angle);
            s.Image.color = new Color(1, 1, 1, Mathf.Clamp(pose.Shown, 0.02f, 1f));
        }

        private sealed class Shown
        {
            public Place At;
            public System.Func<float, PixelPaint> Art;
            public System.Func<float, Vector2Int, PopupArt.Pose> Pose;
            public float Length, Settles, T, Pivot;
            public bool Lives;
            public string Sound;
            public float Volume;
            public HudArt.Spring Slot;
            public bool Slotted;
            public UnityEngine.UI.RawImage Image;
            public Texture2D Texture;
            public Color32[] Flipped;

            /// <summary>
            /// This only ever shortens the remaining time, never lengthens it.
            /// </summary>
            public void Let(float within) { if (Length - T > within) Length = T + within; }

            // T of the last repaint, so a settled card can stop costing a frame's worth of work every
            // tick while it sits still.
            public float PaintedAt = -1f;
        }

        public readonly struct Got
        {
            public readonly PixelPaint Icon;
            public readonly string Name;
            public readonly int Amount;
            public Got(PixelPaint icon, string name, int amount) { Icon = icon; Name = name; Amount = amount; }
        }

        private enum Place { Top, Left, Right, Foot, Corner }
    }
}

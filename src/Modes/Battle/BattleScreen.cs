/*
 * Runs the battle room each frame. It rebuilds the rows of the two side panels and the top bar
 * from the BattleField, lays out where each row can be clicked, reads keys, pad and mouse, steers
 * the camera, and paints everything into one pixel texture shown on a RawImage. Each row carries
 * closures (Turn, Slide, Press) that write straight into the hosts or the field, so input only has
 * to find the row under the pointer and call it. Painting runs twice a frame: first with no brush,
 * to lay out hit boxes and the solid rectangles that block map input, then again after input, to
 * draw with the hover just found. Most edits call BattleField.Save at once, but a slider drag
 * saves only when the button is let go.
 */
using System;
using System.Collections.Generic;
using Camera;
using Core;
using Modes.Brawl;
using Player;
using UI.Pixel;
using UnityEngine;
using UnityEngine.UI;

namespace Modes.Battle
{
    /// <summary>
    /// The battle room: two hosts set up on the real map and fought out there. The panels either side pick
    /// each host's arms, its men of each kind and the skills those men use; the bar at the top starts,
    /// pauses and speeds the fight.
    ///
    /// A click on the map picks a man and the camera follows him; F lets go. Space starts or pauses,
    /// R sends them again, H or Tab puts the panels by, and the number keys set the speed.
    /// </summary>
    public sealed class BattleScreen : MonoBehaviour
    {
        /// <summary>
        /// Sizes in canvas pixels: a panel's width, a row's height, a heading's height, and the
        /// width kept at the right of a row for its value and arrows.
        /// </summary>
        private const int PanelW = 164;
        private const int RowH = 13;
        private const int HeadH = 15;
        private const int ValueW = 62;
        /// <summary>
        /// Bounds for _zoom. The view's size is BaseSize divided by _zoom, so the smallest zoom
        /// shows the most of the map.
        /// </summary>
        private const float MinZoom = 0.22f;
        private const float MaxZoom = 2.5f;
        private const float Margin = 6f;
        /// <summary>
        /// How close the cursor, in screen pixels, must come to a window edge before the view
        /// starts to walk.
        /// </summary>
        private const float EdgePx = 3f;
        /// <summary>
        /// Once the two hosts together hold more men than this, setup shows the performance warning
        /// under the score.
        /// </summary>
        private const int Crowd = 100;

        private static readonly Color32 LeftInk = new Color32(47, 79, 134, 255);
        private static readonly Color32 RightInk = PopupArt.Rubric;
        private static readonly Color32 Ink = MapInk.Ink;
        private static readonly Color32 InkLight = MapInk.InkLight;
        private static readonly Color32 InkFaint = MapInk.InkFaint;
        private static readonly Color32 Shade = MapInk.ParchmentShade;

        /// <summary>
        /// _kept is handed to PixelPaint.Fresh by ref on each drawing pass.
        /// </summary>
        private PixelCanvas _canvas;
        private RawImage _image;
        private Texture2D _texture;
        /// <summary>
        /// Scratch buffer sized with _texture and passed to PixelPaint.Upload; both are remade
        /// whenever the canvas size changes.
        /// </summary>
        private Color32[] _flipped;
        private PixelPaint _kept;

        /// <summary>
        /// Rows for the left panel, the right panel and the top bar. They are cleared and rebuilt
        /// every frame by Build.
        /// </summary>
        private readonly List<Row> _left = new List<Row>();
        private readonly List<Row> _right = new List<Row>();
        private readonly List<Row> _bar = new List<Row>();
        /// <summary>
        /// Click areas laid out by the latest Paint. Mousing walks them in order and the first one
        /// holding the pointer wins.
        /// </summary>
        private readonly List<Hit> _hits = new List<Hit>();
        /// <summary>
        /// Every panel and bar rectangle from the latest Paint. Over tests the pointer against
        /// these, so a click or scroll on them never reaches the map.
        /// </summary>
        private readonly List<RectInt> _solid = new List<RectInt>();
        /// <summary>
        /// The slider row being dragged and the track it was grabbed on. While it is set, every
        /// other row ignores the mouse.
        /// </summary>
        private Row _sliding;
        private Row _hover;
        private RectInt _slidingTrack;
        private bool _hidden;
        private bool _paused;
        private bool _dragging;
        /// <summary>
        /// The world point the camera is held on, kept within a box around BrawlMode.Centre at the
        /// end of Moving.
        /// </summary>
        private Vector2 _at;
        private Vector2 _dragWas;
        private float _zoom = 0.42f;
        /// <summary>
        /// The man the camera follows. Walking, dragging, F, a fresh fight or Clear each drop him.
        /// </summary>
        private NpcBrain _follow;

        public static BattleScreen Make()
        {
            var made = new GameObject("Battle Screen");
            return made.AddComponent<BattleScreen>();
        }

        private void Awake()
        {
            // The RawImage stays off until the first Upload gives it a texture.
            _canvas = PixelCanvas.Make("Battle Canvas", 20);
            _canvas.transform.SetParent(transform, false);
            _image = PixelUI.Picture("Battle", _canvas.Content);
            _image.enabled = false;
            _at = BrawlMode.Centre;
        }

        private void OnDestroy()
        {
            // The texture is made in Upload and owned here, so it is destroyed with the screen.
            if (_texture != null) Destroy(_texture);
        }

        private static BattleField Field => BattleField.Instance;

        private static string[] _arms;
        /// <summary>
        /// Built on first read and kept for the rest of the run. Parties with no arms are skipped,
        /// so the list is the blank entry followed by each named arms in catalog order.
        /// </summary>
        private static string[] Arms
        {
            get
            {
                if (_arms != null) return _arms;
                // "" first: a host may carry no arms at all.
                var list = new List<string> { "" };
                var catalog = HeraldryCatalog.Loaded;
                if (catalog != null) foreach (var party in catalog.parties) if (party != null && !string.IsNullOrEmpty(party.arms)) list.Add(party.arms);
                return _arms = list.ToArray();
            }
        }

        private void Update()
        {
            // Nothing runs until both the field and an active camera exist.
            var field = Field;
            var cam = CameraMovement.Active;
            if (field == null || cam == null) return;

            bool away = PauseMenu.IsOpen || PhotoMode.IsOpen || LoadingScreen.IsUp;
            // The time scale is set again every frame, to 0 while paused or to the chosen speed.
            // It is left alone while a menu, photo mode or loading screen is up, or while
            // TimeScale itself is paused.
            if (!away && !TimeScale.Paused) TimeScale.Set(_paused ? 0f : BattleField.Speeds[field.Speed], "BattleScreen");

            // While away, the picture is hidden and any slider or drag is dropped, so a button
            // still held when the menu closes does not carry on.
            if (away) { _image.enabled = false; _sliding = null; _dragging = false; return; }

            // Rows are rebuilt before anything reads them. Because each row's closures capture
            // this frame's values, an arms or preset turn always steps from what is current.
            Build(field);
            Paint(field, false);            // lay the hits out first, so this frame's clicks are against today's rows
            Keys(field);
            var mouse = Mouse;
            bool overUi = Over(mouse);
            Moving(cam, overUi);
            Mousing(mouse, overUi, cam);
            // The camera is held after Moving and Mousing so it shows this frame's _at and zoom.
            cam.Hold(_at, cam.BaseSize / _zoom);
            // The second pass draws, now that Mousing has set _hover to one of this frame's rows.
            Paint(field, true);
        }

        private Vector2Int Mouse
        {
            get
            {
                // Turns the pointer into canvas pixels with the origin at the top. With a scale of
                // 3 and a 1080-high screen, a pointer at (300, 1000) gives (100, 26).
                var p = Pointer.At;
                return new Vector2Int(Mathf.FloorToInt(p.x / PixelUI.Scale), Mathf.FloorToInt((Screen.height - p.y) / PixelUI.Scale));
            }
        }

        private bool Over(Vector2Int mouse)
        {
            foreach (var r in _solid) if (r.Contains(mouse)) return true;
            return false;
        }

        private void Keys(BattleField field)
        {
            // Space does what it says on the bar: starts it, and then stops or goes on.
            if (Input.GetKeyDown(KeyCode.Space))
            {
                // In setup, Space starts the fight; once it has begun, Space only pauses and
                // resumes. R always starts afresh.
                if (field.Now == BattleField.Phase.Setup) Fight(field);
                else _paused = !_paused;
            }
            if (Input.GetKeyDown(KeyCode.R)) Fight(field);
            if (Input.GetKeyDown(KeyCode.H) || Input.GetKeyDown(KeyCode.Tab)) _hidden = !_hidden;
            if (Input.GetKeyDown(KeyCode.F)) _follow = null;
            for (int i = 0; i < BattleField.Speeds.Length; i++)
            {
                // Key 1 picks speed 0, key 2 speed 1, and so on, one key for each entry of
                // BattleField.Speeds.
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) field.Speed = i;
            }
        }

        private void Fight(BattleField field)
        {
            _paused = false;
            _follow = null;
            // Pause and follow are reset before Begin so the new fight opens running and the
            // camera is free.
            field.Begin();
        }

        private void Moving(CameraMovement cam, bool overUi)
        {
            // Unscaled: at a fast setting the ordinary clock would race, and when paused it would stop.
            float dt = Time.unscaledDeltaTime;
            // The view's size at the current zoom. Walking, edge scroll and dragging all scale by
            // it, so they move the same share of the screen at any zoom.
            float size = cam.BaseSize / _zoom;

            var walk = Vector2.zero;
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) walk.y += 1f;
            if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) walk.y -= 1f;
            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) walk.x -= 1f;
            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) walk.x += 1f;

            var stick = MenuInput.LeftStick;
            // A pad stick push under 0.2 is ignored; above it, the push is added to the keys and
            // the total is clamped to length 1 below.
            if (stick.magnitude > 0.2f) walk += stick;

            // The cursor to a screen edge walks the view too. Not while it is held to drag,
            // for then it is grabbing and wants to stay.
            var mouse = Pointer.At;
            if (Application.isFocused && !overUi && _sliding == null && !_dragging)
            {
                if (mouse.x <= EdgePx) walk.x -= 1f;
                if (mouse.x >= Screen.width - 1 - EdgePx) walk.x += 1f;
                if (mouse.y <= EdgePx) walk.y -= 1f;
                if (mouse.y >= Screen.height - 1 - EdgePx) walk.y += 1f;
            }

            // Any walk lets go of the followed man, so the follow does not pull the view back.
            if (walk.sqrMagnitude > 0.01f) _follow = null;

            float rate = 1f;
            bool held = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (held) rate = 2.5f;
            // Full speed is 1.2 view-sizes a second, or 2.5 times that with Shift. With size 10
            // and dt 0.02, one frame moves 0.24 units.
            _at += Vector2.ClampMagnitude(walk, 1f) * (size * 1.2f * rate * dt);

            // The wheel to zoom, around where it points; and - for the pad - the triggers.
            var eye = cam.GetComponent<UnityEngine.Camera>();
            float wheel = overUi ? 0f : Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f && eye != null)
            {
                var before = Under(eye, mouse, size);
                // Each notch of the wheel multiplies zoom by 1.15: from 0.42, one notch up gives
                // about 0.483, and the view shrinks to match.
                _zoom = Mathf.Clamp(_zoom * Mathf.Pow(1.15f, wheel), MinZoom, MaxZoom);
                var after = Under(eye, mouse, cam.BaseSize / _zoom);
                // The world point under the cursor is found before and after the zoom, and _at
                // moves by the difference so that point stays put. While following, the follow
                // pulls the view instead.
                if (_follow == null) _at += before - after;   // keep that spot under the pointer
            }

            var pad = Pad.Current;
            if (pad != null)
            {
                float d = pad.rightTrigger.ReadValue() - pad.leftTrigger.ReadValue();
                // The triggers zoom at a rate doubling per second at full right trigger and
                // halving at full left, clamped to the same bounds as the wheel.
                if (Mathf.Abs(d) > 0.05f) _zoom = Mathf.Clamp(_zoom * Mathf.Pow(2f, d * dt), MinZoom, MaxZoom);
            }

            // Right or middle button drags. A drag may start only off the panels, but once begun
            // it keeps going over them.
            if ((Input.GetMouseButton(1) || Input.GetMouseButton(2)) && (_dragging || !overUi))
            {
                var now = (Vector2)mouse;
                // The first frame only records where the pointer is. After that each screen pixel
                // moves 2·size/Screen.height world units, the opposite way, so the map follows the
                // hand.
                if (_dragging) { _at -= (now - _dragWas) * (2f * size / Mathf.Max(1, Screen.height)); _follow = null; }
                _dragWas = now;
                _dragging = true;
                Cursors.Want(CursorArt.Kind.Grabbing);
            }
            else _dragging = false;

            // Eases toward the followed man by 1 - e^(-8·dt) of the gap, which is the same per
            // second at any frame rate: about 12.5% of the gap per frame at 60 fps.
            if (_follow != null) _at = Vector2.Lerp(_at, _follow.transform.position, 1f - Mathf.Exp(-8f * dt));

            var centre = BrawlMode.Centre;
            // The view may not stray more than 28 units sideways or 22 up or down from the map
            // centre.
            _at = new Vector2(Mathf.Clamp(_at.x, centre.x - 28f, centre.x + 28f), Mathf.Clamp(_at.y, centre.y - 22f, centre.y + 22f));
        }

        /// <summary>
        /// Gives the world point at a screen position for a view of the given half-height centred
        /// on _at. A pointer at the right edge gives nx = 1, which is _at.x + size·aspect.
        /// </summary>
        private Vector2 Under(UnityEngine.Camera view, Vector3 screen, float size)
        {
            float aspect = view.aspect;
            float nx = screen.x / Mathf.Max(1, Screen.width) * 2f - 1f;
            float ny = screen.y / Mathf.Max(1, Screen.height) * 2f - 1f;
            return _at + new Vector2(nx * size * aspect, ny * size);
        }

        private void Mousing(Vector2Int mouse, bool overUi, CameraMovement cam)
        {
            // Shift with the change is five at a time.
            int step = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 5 : 1;
            _hover = null;

            if (_sliding != null)
            {
                Cursors.Want(CursorArt.Kind.Grabbing);
                // While dragging, the pointer's place along the track box maps to 0 at its left
                // and 1 at its right, clamped. The row's Slide then rounds it.
                _sliding.Slide?.Invoke(Mathf.Clamp01((float)(mouse.x - _slidingTrack.x) / Mathf.Max(1, _slidingTrack.width - 1)));
                // The drag ends when the left button is up, and only then is the field saved.
                if (!Input.GetMouseButton(0)) { _sliding = null; BattleField.Save(); }
                return;
            }

            foreach (var hit in _hits)
            {
                // Headings add no hit, so only these rows can be hovered or clicked.
                if (!hit.All.Contains(mouse)) continue;
                _hover = hit.Row;
                // The hand cursor shows over arrows, a track or anywhere on a button; elsewhere on
                // a row the row is still hovered.
                if (hit.Left.Contains(mouse) || hit.Right.Contains(mouse) || hit.Track.Contains(mouse) || hit.Row.Kind == Kind.Button) Cursors.Want(CursorArt.Kind.Hand);

                float wheel = Input.mouseScrollDelta.y;
                // Scrolling over a row with a Turn steps it; the map ignores this same scroll
                // because the pointer is over a solid panel.
                if (Mathf.Abs(wheel) > 0.01f && hit.Row.Turn != null) hit.Row.Turn.Invoke(wheel > 0 ? step : -step);

                if (Input.GetMouseButtonDown(0))
                {
                    if (hit.Row.Kind == Kind.Button) hit.Row.Press?.Invoke();
                    else if (hit.Left.Contains(mouse)) hit.Row.Turn?.Invoke(-step);
                    else if (hit.Right.Contains(mouse)) hit.Row.Turn?.Invoke(step);
                    else if (hit.Track.Contains(mouse)) { _sliding = hit.Row; _slidingTrack = hit.Track; }
                }
                break;
            }

            // A click out on the map picks a man, and holds on to him.
            if (!overUi && Input.GetMouseButtonDown(0))
            {
                var eye = cam.GetComponent<UnityEngine.Camera>();
                if (eye == null || Field == null) return;
                var world = (Vector2)eye.ScreenToWorldPoint(Pointer.At);
                // Picking happens only off the panels, so a click on a button never picks a man
                // too.
                _follow = Field.Nearest(world, 0.9f);
            }
        }

        // ------------------------------------------------------------------ the panel

        private void Build(BattleField field)
        {
            // Side 0 is the left host and side 1 the right host; the same numbers choose the
            // colour and the field's counts.
            Side(field, 0, _left);
            Side(field, 1, _right);
            Bar(field, _bar);
        }

        private void Side(BattleField field, int side, List<Row> rows)
        {
            rows.Clear();
            var host = field.Of(side);
            var units = BattleField.Units;
            // Live means the fight has left setup. Only then do the standing/sent figures appear.
            bool live = field.Now != BattleField.Phase.Setup;
            var ink = side == 0 ? LeftInk : RightInk;

            rows.Add(new Row { Kind = Kind.Heading, Label = side == 0 ? "Left host" : "Right host", Colour = ink });

            var arms = Arms;
            // Arms not found in the list, including a null, land on index 0 and show as None. A
            // turn moves one place either way and wraps around.
            int at = Mathf.Max(0, Array.IndexOf(arms, host.arms ?? ""));
            rows.Add(new Row { Kind = Kind.Choice, Label = "Arms", Value = string.IsNullOrEmpty(arms[at]) ? "None" : arms[at], Turn = way => { host.arms = arms[Wrap(at + Math.Sign(way), arms.Length)]; BattleField.Save(); } });

            rows.Add(new Row { Kind = Kind.Heading, Label = "Men", Value = host.Total.ToString(), Colour = Ink });
            for (int i = 0; i < units.Length; i++)
            {
                int u = i;
                // Once it is going, a kind with men sent out says how many are standing over how many were
                // put in, beside the number that were asked for.
                var left = live && field.Sent(side, u) > 0 ? $"{field.Standing(side, u)}/{field.Sent(side, u)}" : null;
                // A count turn is clamped to 0 through MostOfAKind and saved at once.
                rows.Add(new Row { Kind = Kind.Count, Label = units[u] != null ? units[u].name : "?", Value = host.counts[u].ToString(), V = host.counts[u], Colour = left != null ? InkLight : default, Turn = way => { host.counts[u] = Mathf.Clamp(host.counts[u] + way, 0, BattleField.MostOfAKind); BattleField.Save(); }, Label2 = left });
            }

            rows.Add(new Row { Kind = Kind.Heading, Label = "Skills", Colour = Ink });
            // The preset turn wraps over all but the last entry of PresetNames, so stepping never
            // lands on that last name; a trait edit sets Custom instead.
            int preset = (int)host.preset;
            rows.Add(new Row { Kind = Kind.Choice, Label = "Preset", Value = BattleField.PresetNames[preset], Turn = way => { int n = Wrap(preset + Math.Sign(way), BattleField.PresetNames.Length - 1); BattleField.Apply(host, (BattleField.Preset)n); } });
            // Roll again shows only under the Random preset and applies it once more.
            if (host.preset == BattleField.Preset.Random) rows.Add(new Row { Kind = Kind.Button, Label = "Roll again", Press = () => BattleField.Apply(host, BattleField.Preset.Random) });

            if (units.Length == 0) return;
            // The focus is clamped before use, so a stale value still picks a real kind. Turning
            // it wraps, so past the last kind comes the first.
            int focus = Mathf.Clamp(host.focus, 0, units.Length - 1);
            rows.Add(new Row { Kind = Kind.Choice, Label = "Kind", Value = units[focus] != null ? units[focus].name : "?", Turn = way => host.focus = Wrap(focus + Math.Sign(way), units.Length) });
            // One slider for each of the first eight trait names, all for the focused kind.
            for (int i = 0; i < 8; i++)
            {
                int trait = i;
                float v = host.traits[focus][trait];
                rows.Add(new Row
                {
                    Kind = Kind.Slider, Label = BattleRoster.Traits.Names[trait], V = v, Value = Mathf.RoundToInt(v * 100f).ToString(),
                    // Dragging rounds to a twentieth; the arrows step by one.
                    Slide = t => { var traits = host.traits[focus]; traits[trait] = Mathf.Round(t * 20f) / 20f; host.traits[focus] = traits; host.preset = BattleField.Preset.Custom; },
                    Turn = way => { var traits = host.traits[focus]; traits[trait] = Mathf.Clamp01(traits[trait] + 0.05f * Math.Sign(way)); host.traits[focus] = traits; host.preset = BattleField.Preset.Custom; BattleField.Save(); },
                });
            }
        }

        private void Bar(BattleField field, List<Row> rows)
        {
            rows.Clear();
            bool setup = field.Now == BattleField.Phase.Setup;
            // In setup the bar has Start and Speed; after that it also has Clear and Pause. Top
            // sizes the cells for this count.
            rows.Add(new Row { Kind = Kind.Button, Label = setup ? "Start" : "Restart", Press = () => Fight(field) });
            if (!setup)
            {
                rows.Add(new Row { Kind = Kind.Button, Label = "Clear", Press = () => { _paused = false; _follow = null; field.Clear(); } });
                rows.Add(new Row { Kind = Kind.Button, Label = _paused ? "Go on" : "Pause", Press = () => { _paused = !_paused; } });
            }
            // Speed is clamped at both ends rather than wrapped, unlike the panel choices.
            rows.Add(new Row { Kind = Kind.Choice, Label = "Speed", Value = BattleField.SpeedNames[field.Speed], Turn = way => field.Speed = Mathf.Clamp(field.Speed + Math.Sign(way), 0, BattleField.Speeds.Length - 1) });
        }

        /// <summary>
        /// A modulo that stays in 0..n-1 for negative input: Wrap(-1, 5) = (-1 + 5) % 5 = 4. An
        /// empty list gives 0.
        /// </summary>
        private static int Wrap(int i, int n) => n <= 0 ? 0 : (i % n + n) % n;

        // ------------------------------------------------------------------ paint

        private void Paint(BattleField field, bool draw)
        {
            var size = PixelUI.Size;
            // With draw false, p stays null. Each draw below is guarded, so only _hits and _solid
            // get filled.
            var p = draw ? PixelPaint.Fresh(ref _kept, size.x, size.y) : null;
            _hits.Clear();
            _solid.Clear();
            // Top always runs, even with the panels hidden, so the bar stays clickable.
            Top(p, field, size);
            if (!_hidden)
            {
                Sheet(p, _left, new RectInt(6, 6, PanelW, Height(_left)));
                Sheet(p, _right, new RectInt(size.x - 6 - PanelW, 6, PanelW, Height(_right)));
            }
            if (draw)
            {
                // The caption and key hints have no hits, so they are drawn only on the painting
                // pass.
                Foot(p, field, size);
                Upload(p);
            }
        }

        private static int Height(List<Row> rows)
        {
            // Ten pixels of padding plus each row's height: two headings and three rows give 10 +
            // 30 + 39 = 79.
            int h = 10;
            foreach (var r in rows) h += r.Kind == Kind.Heading ? HeadH : RowH;
            return h;
        }

        private void Sheet(PixelPaint p, List<Row> rows, RectInt at)
        {
            _solid.Add(at);
            if (p != null) PauseArt.PaperAt(p, at);
            // Rows begin 5 px below the top and are inset 6 px on each side.
            int y = at.y + 5;
            foreach (var r in rows)
            {
                int h = r.Kind == Kind.Heading ? HeadH : RowH;
                RowAt(p, r, new RectInt(at.x + 6, y, at.width - 12, h));
                y += h;
            }
        }

        // One row: label on the left, value on the right, and on a number row the arrows either side of it.
        private void RowAt(PixelPaint p, Row row, RectInt at)
        {
            int valueX = at.xMax - ValueW;
            Hit hit = new Hit { All = at, Row = row };

            if (row.Kind == Kind.Heading)
            {
                if (p != null)
                {
                    int y = at.y + 3;
                    PixelText.Draw(p, row.Label, PixelArt.Caps, at.x + 2, y, row.Colour, 0);
                    int w = PixelText.Width(row.Label, PixelArt.Caps);
                    int extra = string.IsNullOrEmpty(row.Value) ? 0 : PixelText.Width(row.Value, PixelArt.Body) + 6;
                    // The rule runs from after the heading text to before its value, if any, and
                    // the value sits at the right end.
                    p.HLine(at.x + w + 8, y + 6, at.width - w - 10 - extra, InkFaint);
                    if (extra > 0) PixelText.Draw(p, row.Value, PixelArt.Body, at.xMax - extra + 4, y + 1, InkLight, 0);
                }
                return;
            }

            // A row being dragged keeps its highlight even when the pointer leaves it.
            bool hover = row == _hover || row == _sliding;
            if (p != null && hover) p.Fill(at.x, at.y, at.width, at.height - 1, Shade);

            if (row.Kind == Kind.Button)
            {
                if (p != null)
                {
                    p.Frame(at.x + 1, at.y, at.width - 2, at.height - 1, Ink);
                    int w = PixelText.Width(row.Label, PixelArt.Body);
                    PixelText.Draw(p, row.Label, PixelArt.Body, at.x + (at.width - w) / 2, at.y + 2, hover ? PopupArt.Rubric : Ink, 0);
                }
                _hits.Add(hit);
                return;
            }

            if (p != null) PixelText.Draw(p, row.Label, PixelArt.Body, at.x + 3, at.y + 2, Ink, 0);

            switch (row.Kind)
            {
                case Kind.Count:
                case Kind.Choice:
                {
                    // The left and right 14 px of the value area are the arrow boxes; a click
                    // between them hits neither.
                    hit.Left = new RectInt(valueX, at.y, 14, at.height);
                    hit.Right = new RectInt(at.xMax - 14, at.y, 14, at.height);
                    if (p == null) break;
                    // A kind with none put in is drawn faint.
                    bool spare = row.Kind == Kind.Count && row.V <= 0f;
                    int vw = PixelText.Width(row.Value, PixelArt.Body);
                    PixelText.Draw(p, row.Value, PixelArt.Body, valueX + (ValueW - vw) / 2, at.y + 2, spare ? InkFaint : (hover ? PopupArt.Rubric : Ink), 0);
                    Arrow(p, valueX + 4, at.y + 6, -1, hover);
                    Arrow(p, at.xMax - 5, at.y + 6, 1, hover);
                    if (!string.IsNullOrEmpty(row.Label2))
                    {
                        int lw = PixelText.Width(row.Label2, PixelArt.Body);
                        PixelText.Draw(p, row.Label2, PixelArt.Body, valueX - lw - 3, at.y + 2, row.Colour.a > 0 ? row.Colour : InkLight, 0);
                    }
                    break;
                }
                case Kind.Slider:
                {
                    // The number is drawn beside the track, so the exact value can be read back.
                    int tx = valueX - 4, tw = 48, ty = at.y + 6;
                    hit.Track = new RectInt(tx - 3, at.y, tw + 6, at.height);
                    if (p != null)
                    {
                        p.HLine(tx, ty, tw, InkFaint);
                        // The gilt fill covers V's share of the track: V = 0.35 fills Round(16.8)
                        // = 17 px.
                        int fill = Mathf.RoundToInt(tw * Mathf.Clamp01(row.V));
                        p.HLine(tx, ty, fill, PopupArt.Gilt);
                        p.HLine(tx, ty + 1, fill, PopupArt.GiltDark);
                        // A little diamond marks the level.
                        for (int k = -2; k <= 2; k++) { int w = 2 - Mathf.Abs(k); p.HLine(tx + fill - w, ty + k, w * 2 + 1, Mathf.Abs(k) == 2 ? Ink : PopupArt.GiltLight); }
                        string v = row.Value ?? "";
                        PixelText.Draw(p, v, PixelArt.Body, at.xMax - PixelText.Width(v, PixelArt.Body), at.y + 2, hover ? PopupArt.Rubric : InkLight, 0);
                    }
                    break;
                }
            }
            _hits.Add(hit);
        }

        private static void Arrow(PixelPaint p, int x, int y, int way, bool hover)
        {
            var colour = hover ? PopupArt.Rubric : InkLight;
            // Three upright strokes of 5, 3 and 1 pixels, each stepping one pixel in the way
            // direction, so the point faces left for -1 and right for 1.
            for (int i = 0; i < 3; i++) p.VLine(x + way * i, y - (2 - i), (2 - i) * 2 + 1, colour);
        }

        // The score, the clock and the bar across the top, shrunk to the width the panels leave.
        private void Top(PixelPaint p, BattleField field, Vector2Int size)
        {
            // With the panels out, 352 leaves room for two 164 px panels with their 6 px margins
            // plus 12 more; hidden, only 12 is kept. The width never passes 260.
            int w = Mathf.Min(260, size.x - (_hidden ? 12 : 352));
            var at = new RectInt((size.x - w) / 2, 6, w, 56);
            _solid.Add(at);
            if (p != null)
            {
                PauseArt.PaperAt(p, at);
                // In setup the score shows the men asked for; afterwards it shows those still
                // standing on each side.
                int left = field.Now == BattleField.Phase.Setup ? field.Left.Total : field.Standing(0);
                int right = field.Now == BattleField.Phase.Setup ? field.Right.Total : field.Standing(1);
                string a = left.ToString(), b = right.ToString();
                int mid = at.x + at.width / 2;
                int y = at.y + 6;
                PixelText.Draw(p, a, PixelArt.Caps, mid - 10 - PixelText.Width(a, PixelArt.Caps), y, LeftInk, 0);
                PixelText.Draw(p, b, PixelArt.Caps, mid + 10, y, RightInk, 0);
                p.HLine(mid - 3, y + 5, 6, InkLight);

                string sub = field.Now switch
                {
                    BattleField.Phase.Setup => left + right > Crowd ? "This many may hurt performance" : null,
                    BattleField.Phase.Spawning => "Drawing up",
                    BattleField.Phase.Over => field.Winner == 0 ? "The left host holds the field" : field.Winner == 1 ? "The right host holds the field" : "Nobody is left standing",
                    _ => null,
                };
                // The clock is blank in setup; otherwise it reads minutes and seconds, with
                // "paused" added while paused.
                string clock = field.Now == BattleField.Phase.Setup ? "" : Clock(field.Clock) + (_paused ? "  paused" : "");
                PixelText.Draw(p, clock, PixelArt.Body, at.x + 8, y + 1, InkLight, 0);
                if (sub != null)
                {
                    int sw = PixelText.Width(sub, PixelArt.Body);
                    PixelText.Draw(p, sub, PixelArt.Body, at.x + (at.width - sw) / 2, y + RowH, field.Now == BattleField.Phase.Spawning ? InkLight : PopupArt.Rubric, 0);
                }
            }

            int cells = _bar.Count, gap = 4;
            int sw0 = at.x + 6, sy = at.y + 37;
            int choiceW = 92;
            // The one Choice cell gets 92 px, and the others share the rest. At width 260 with
            // four cells each gets (260 - 12 - 92 - 12) / 3 = 48; with two cells, 152.
            int fixedW = cells > 1 ? (at.width - 12 - choiceW - gap * (cells - 1)) / (cells - 1) : 0;
            foreach (var bit in _bar)
            {
                int cw = bit.Kind == Kind.Choice ? choiceW : fixedW;
                RowAt(p, bit, new RectInt(sw0, sy, cw, RowH));
                sw0 += cw + gap;
            }
        }

        private static string Clock(float seconds)
        {
            int s = Mathf.FloorToInt(seconds);
            // Whole seconds only: 125.7 becomes "02:05". Minutes past 99 just run to more digits.
            return (s / 60).ToString("00") + ":" + (s % 60).ToString("00");
        }

        private void Foot(PixelPaint p, BattleField field, Vector2Int size)
        {
            int y = size.y - 16;
            // Who gives the followed man's side and kind. Without them there is no caption, and a
            // fallen man is still named.
            if (_follow != null && field.Who(_follow, out int side, out int unit))
            {
                var units = BattleField.Units;
                string text = (units[unit] != null ? units[unit].name : "?") + (side == 0 ? ", left host" : ", right host") + (_follow.IsAlive ? "" : ", fallen");
                int w = PixelText.Width(text, PixelArt.Body);
                PixelText.Draw(p, text, PixelArt.Body, (size.x - w) / 2, y - 14, side == 0 ? new Color32(200, 216, 240, 255) : new Color32(240, 200, 184, 255), 0, shadow: new Color32(0, 0, 0, 200));
            }

            var keys = new[] { ("Space", field.Now == BattleField.Phase.Setup ? "Start" : "Pause"), ("R", "Restart"), ("WASD", "Move"), ("H", "Hide"), ("F", "Let go"), ("Esc", "Menu") };
            int total = 0;
            // The width is summed with the same spacing the drawing loop uses (cap, 3, label, 9),
            // so the row comes out centred.
            foreach (var k in keys) total += PauseArt.KeyCapWidth(k.Item1) + 3 + PixelText.Width(k.Item2, PixelArt.Body) + 9;
            int x = (size.x - total) / 2;
            foreach (var k in keys)
            {
                x += PauseArt.KeyCap(p, x, y, k.Item1, false) + 3;
                PixelText.Draw(p, k.Item2, PixelArt.Body, x, y + 2, new Color32(238, 226, 204, 255), 0, shadow: new Color32(0, 0, 0, 200));
                x += PixelText.Width(k.Item2, PixelArt.Body) + 9;
            }
        }

        private void Upload(PixelPaint p)
        {
            // The texture is remade only when the canvas size changes; the old one is destroyed
            // first, so only one is ever held.
            if (_texture == null || _texture.width != p.W || _texture.height != p.H)
            {
                if (_texture != null) Destroy(_texture);
                _texture = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                _flipped = new Color32[p.Px.Length];
                _image.texture = _texture;
            }
            PixelPaint.Upload(p, _texture, _flipped);
            // The image is laid over the whole canvas at its pixel size every frame, so a resized
            // screen is covered.
            PixelUI.Place(_image.rectTransform, 0, 0, p.W, p.H);
            _image.enabled = true;
        }

        /// <summary>
        /// One line of a panel or the bar. V holds the number a count or slider draws from, Label2
        /// is the standing/sent note, and each action is null where the row has none.
        /// </summary>
        private sealed class Row
        {
            public Kind Kind;
            public string Label, Value, Label2;
            public float V;
            public Color32 Colour;
            public Action<int> Turn;
            public Action<float> Slide;
            public Action Press;
        }

        private enum Kind { Heading, Choice, Count, Slider, Button, Text }

        /// <summary>
        /// All is the whole row, used for hover and buttons. Left, Right and Track are left empty
        /// on rows that lack them, so they never hold the pointer.
        /// </summary>
        private struct Hit
        {
            public RectInt All, Left, Right, Track;
            public Row Row;
        }
    }
}

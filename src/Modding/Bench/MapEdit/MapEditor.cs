/*
 * Edits a mod's map over the live game world. Begin takes a MapSession, builds its own UI Toolkit
 * page and takes over the camera and the local fighter. Each Update reads keys, moves the camera,
 * rebuilds the map when the MapDoc's version has changed, and repaints the overlay. Pointer events
 * on the view run a small gesture machine: the press chooses what is being done, each move applies
 * it through MapDoc calls, and the release ends the drag. All painting and hit-testing convert
 * between world and panel space through values that Look caches, and the side panel is rebuilt by
 * Picked after changes. Play hides the editor so the built map can be tried, and StopPlaying
 * brings the editor back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Modding.Maps;
using Newtonsoft.Json.Linq;
using Modding.Bench.Changes;
using Player;
using Modes.Brawl;
using Saving;
using World;

namespace Modding.Bench.MapEdit
{
    /// <summary>The map editor: draws <see cref="MapPiece"/>s and <see cref="MapThing"/>s over the live ground,
    /// on its own <see cref="UIDocument"/>, with its own camera input and its own save.</summary>
    public sealed class MapEditor : MonoBehaviour
    {
        /// <summary>
        /// All numbers shown, typed or stored go through the invariant culture, so "0.5" is read
        /// and written the same whatever the player's system locale is.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        // ── The editor's colours.
        static readonly Color Picked_ = new Color(0.545f, 0.608f, 0.69f);
        /// <summary>
        /// Drawn over a hovered piece's line, and as the edge of a picked knot's square.
        /// </summary>
        static readonly Color Hovered = new Color(0.84f, 0.85f, 0.87f, 0.85f);
        static readonly Color KnotFill = new Color(0.08f, 0.09f, 0.1f, 0.9f);
        static readonly Color Gold = new Color(0.71f, 0.64f, 0.49f);
        /// <summary>
        /// A dark underlay, stroked two pixels wider than each line so the line stays readable over
        /// any ground.
        /// </summary>
        static readonly Color Shade = new Color(0, 0, 0, 0.55f);

        /// <summary>Each kind's colour, one for each group, so for example the water reads as one thing.</summary>
        public static Color GroupColour(string group)
        {
            // The cases must match the group names from MapKinds.Groups exactly; any other name
            // falls to grey. These colours are shared by the palette dots, the outline rows and
            // the strokes on the map.
            switch (group)
            {
                case "Roads": return new Color(0.78f, 0.66f, 0.48f);
                case "Water": return new Color(0.45f, 0.62f, 0.78f);
                case "Ground": return new Color(0.66f, 0.56f, 0.44f);
                case "Rock": return new Color(0.66f, 0.66f, 0.64f);
                case "Woods": return new Color(0.46f, 0.62f, 0.4f);
                case "Fields": return new Color(0.78f, 0.72f, 0.42f);
                case "Grass and bushes": return new Color(0.56f, 0.7f, 0.44f);
                case "Trees": return new Color(0.42f, 0.58f, 0.36f);
                case "Castle walls": return new Color(0.75f, 0.74f, 0.7f);
                case "Fences": return new Color(0.64f, 0.5f, 0.36f);
                case "Buildings": return new Color(0.8f, 0.58f, 0.42f);
                case "Places": return new Color(0.66f, 0.56f, 0.74f);
                default: return new Color(0.72f, 0.72f, 0.72f);
            }
        }

        /// <summary>
        /// The session being edited. It is null until Begin, and Update returns early while it is
        /// null.
        /// </summary>
        MapSession _s;
        UIDocument _doc;
        VisualElement _root;
        /// <summary>
        /// The full-size element that gets the pointer and wheel events and paints the overlay
        /// through Draw.
        /// </summary>
        VisualElement _view;
        VisualElement _left, _side, _labels, _foot;
        Label _title, _state, _footAt, _footZoom, _footCount, _footBuild, _footProblems;
        Button _undo, _redo, _save, _play;
        ScrollView _leftList, _sideScroll;
        /// <summary>
        /// Holds the Cut result of the last walk check, filled in again each time Checking runs.
        /// </summary>
        readonly List<Vector2> _cut = new List<Vector2>();
        bool _walkable;
        /// <summary>
        /// Added to the camera's object on the first Walkable(true), then only enabled or disabled
        /// after that.
        /// </summary>
        Core.NavGridView _gridView;
        /// <summary>
        /// Keeps Check from starting a second Checking coroutine while one is still running.
        /// </summary>
        bool _checking;
        /// <summary>
        /// Trimmed search text shared by the palette and the outline. Empty matches everything.
        /// </summary>
        string _search = "";
        Tab _tab;
        enum Tab { Pieces, Things, Outline }

        /// <summary>
        /// Filled by MapSide through MapText.Check, and counted by State together with the
        /// session's own problems. It is only refreshed when the map page is built.
        /// </summary>
        readonly List<string> _fileProblems = new List<string>();
        string _fieldSearch = "";
        /// <summary>
        /// Made on first use in FieldRow and then reused for every field row.
        /// </summary>
        FieldContext _fields;

        // ── What a thing can be: people and beasts, props, and the catalogue's things and items.
        static bool Draft(string address) => !ModShown.Content(address);
        /// <summary>
        /// Static and filled once, on the first Things call, so they are kept across sessions and
        /// editor instances.
        /// </summary>
        static List<string> _props, _items, _catalogThings;

        /// <summary>
        /// Distances in panel pixels. SnapPx is also the fallback for pan speed and the length of a
        /// living thing's facing tick.
        /// </summary>
        const float KnotPx = 8f, HandlePx = 7f, LinePx = 7f, SnapPx = 10f;

        /// <summary>What the pointer is doing between its down and its up.</summary>
        enum Gesture { None, Pan, Box, Knot, Handle, Move, Size }

        /// <summary>
        /// Set on pointer down, read on each move and on release, and always reset to None on
        /// release.
        /// </summary>
        Gesture _gesture;
        /// <summary>
        /// _downPanel and _lastPanel are panel points; _downWorld is the world point at the press;
        /// _pointerWorld is updated on every move and is also used by Paste and the foot.
        /// </summary>
        Vector2 _downPanel, _lastPanel, _pointerWorld, _downWorld;
        /// <summary>
        /// 0 is the left button, 1 the right, 2 the middle. Up uses 1 to tell a plain right click
        /// apart from a right-button pan.
        /// </summary>
        int _downButton;
        /// <summary>
        /// Becomes true once the pointer is more than 3 panel pixels from the press (9 squared).
        /// Until then a drag changes nothing.
        /// </summary>
        bool _moved;

        // Taken when the gesture starts, so a drag is one undo step however far it goes.
        bool _dragHeavy;
        /// <summary>
        /// The knot being dragged, or for a handle drag the knot that owns the handle.
        /// </summary>
        KnotRef _dragKnot;
        /// <summary>
        /// True while the out tangent is held, false for the in tangent.
        /// </summary>
        bool _handleOut;
        /// <summary>
        /// The last snap of a knot drag, ringed in gold by Draw while it lands on a knot, line or
        /// thing. It is cleared on release.
        /// </summary>
        Snapped _snapped;
        /// <summary>
        /// The id of the spot piece whose size handle is being dragged.
        /// </summary>
        string _sizePiece;

        // ── Putting down and drawing.
        MapKind _armed;
        /// <summary>
        /// The piece being drawn, or null. After each knot is added it is looked up again by id, so
        /// it stays the map's current instance.
        /// </summary>
        MapPiece _drawing;
        string _placing;          // a thing id, waiting to be put down
        /// <summary>
        /// The turn in degrees given to the next thing put down. TurnPicked keeps it within 0 to
        /// 360.
        /// </summary>
        float _placeTurn;
        /// <summary>
        /// Per-frame camera cache from Look. _lookK is panel pixels per world unit and _lookHalf is
        /// half the view in panel pixels. They are used only while _ortho is true.
        /// </summary>
        bool _ortho;
        Vector2 _lookAt, _lookHalf;
        float _lookK = 1f;

        /// <summary>
        /// Holds the Grid, Knots and Lines toggles and the grid step. Begin reads the step from the
        /// bench settings.
        /// </summary>
        readonly Modding.Maps.MapSnap _snap = new Modding.Maps.MapSnap();

        // ── One frame's drawing comes out again next frame: most frames the map has not changed.
        readonly Dictionary<string, (int hash, List<Vector2> world, Rect box)> _drawn =
            new Dictionary<string, (int, List<Vector2>, Rect)>();
        readonly List<Vector2> _scratch = new List<Vector2>(256);

        /// <summary>
        /// The picked object's place at the press. A grid-held move snaps from here plus the
        /// pointer's total offset, so rounding does not pile up from move to move.
        /// </summary>
        Vector2 _downPlace;
        /// <summary>
        /// The knot's world place at the press. The drag aims at this point plus the pointer's
        /// offset, so the knot keeps its distance from the pointer instead of jumping onto it.
        /// </summary>
        Vector2 _knotDown;

        /// <summary>The piece or thing under the pointer.</summary>
        string _hoverId;

        /// <summary>
        /// Higher is closer in: the camera's size is BaseSize / _zoom, always clamped between
        /// FarZoom and NearZoom.
        /// </summary>
        float _zoom = 0.55f;

        /// <summary>The nearest and the farthest the editor zooms.</summary>
        public const float NearZoom = 1.6f, FarZoom = 0.12f;

        /// <summary>
        /// _builtVersion is the Doc.Version last rebuilt, and -1 forces a rebuild. _shownVersion is
        /// the version the outline and side panel were last refreshed for.
        /// </summary>
        int _builtVersion = -1, _shownVersion = -1;
        /// <summary>
        /// Unscaled time of the last rebuild, used to space rebuilds out during a drag.
        /// </summary>
        float _builtAt;
        /// <summary>
        /// True from Begin to End. It makes End safe to call twice and stops Update and Draw before
        /// Begin.
        /// </summary>
        bool _begun;
        /// <summary>
        /// Labels kept between frames and reused in order. The extra ones are hidden rather than
        /// removed.
        /// </summary>
        readonly List<Label> _labelPool = new List<Label>();

        /// <summary>Takes the editor over: its own document on the bench's panel, its own way of moving the camera.</summary>
        public void Begin(MapSession s)
        {
            // Every other member reads the session, so it is stored before anything is built.
            _s = s;

            // The UIDocument is added once and kept for later sessions; OnDestroy destroys its
            // panel settings.
            if (_doc == null)
            {
                _doc = gameObject.AddComponent<UIDocument>();
                _doc.panelSettings = BenchLook.Panel();
            }

            // A second session starts clean.
            _root = _doc.rootVisualElement;
            // The root, the label pool and the outline cache are emptied, so nothing built or
            // cached for an earlier map is reused.
            _root.Clear();
            _labelPool.Clear();
            _drawn.Clear();
            BenchLook.Dress(_root);
            _root.styleSheets.Add(Resources.Load<StyleSheet>("Bench/MapEditor"));
            _root.AddToClassList("mapedit");
            BenchTip.Hook(_root);
            // Register puts the map settings into the bench's settings before the grid step is
            // read from them.
            Register();
            // A missing, zero or negative setting gives a step of 0.5. The step must be set before
            // Shell, whose step field shows it.
            _snap.Step = BenchSettings.Current.Float("map.grid") is float g && g > 0 ? g : 0.5f;
            Shell();

            // The camera goes where we point it from now on.
            var cam = Camera.CameraMovement.Active;
            // Starts over the middle of the ground, zoomed so about 0.6 of the ground's height
            // fills the camera's base size, never less than 4 units. For example, base size 10 and
            // ground 50 high give 10 / 30 ≈ 0.33; with no camera the zoom is 0.55.
            var ground = Ground();
            _at = ground.center;
            _zoom = cam != null ? Mathf.Clamp(cam.BaseSize / Mathf.Max(4, ground.height * 0.6f), FarZoom, NearZoom) : 0.55f;
            Hold(true);
            // Marks the current version as already built, so the first Update does not rebuild a
            // map that nothing has changed.
            _builtVersion = Doc.Version;

            _begun = true;
            _playing = false;
            // Fills the side panel, the outline and the bar for the new map.
            Picked();
            Outliner();
            State();
        }

        public void End()
        {
            // Does nothing unless Begin ran. Otherwise it gives back the camera and the fighter's
            // driver, turns the far look off and empties the page.
            if (!_begun) return;
            _begun = false;
            Hold(false);
            Zenrilin.ZenrilinLook.Far(false);
            if (_doc != null && _root != null) _root.Clear();
        }
        void OnDestroy()
        {
            End();
            // The document's panel settings are destroyed along with the editor.
            if (_doc != null && _doc.panelSettings != null) Destroy(_doc.panelSettings);
        }

        /// <summary>Takes the camera and the player's own fighter for the editor, or gives them back.</summary>
        void Hold(bool on)
        {
            var follow = Camera.CameraMovement.Active;
            // Called with the editor itself in both directions, to block and unblock the game's
            // controls.
            Core.Controls.Block(this, on);
            if (on)
            {
                // The local fighter's body, which may be null when there is no local player. Then
                // nothing is swapped and nothing is given back.
                _own = Net.Roster.Local?.Body;
                // The driver is swapped only when it is not ZenrilinStill already, so a second
                // Hold(true) never records ZenrilinStill as the driver to give back.
                if (_own != null && _own.Driver != Zenrilin.ZenrilinStill.Instance)
                {
                    _ownWas = _own.Driver;
                    _own.Driver = Zenrilin.ZenrilinStill.Instance;
                }
                return;
            }
            // The camera is released only when it is given back; Update's Hold calls keep driving
            // it meanwhile.
            follow?.Release();
            // The old driver is put back only while ZenrilinStill still drives, so a driver set by
            // something else in the meantime is left as it is.
            if (_own != null && _own.Driver == Zenrilin.ZenrilinStill.Instance) _own.Driver = _ownWas;
            // Cleared so a later Hold(false) with no Hold(true) before it touches nothing.
            _own = null;
            _ownWas = null;
        }

        /// <summary>The editor's page: the map's view, the bar above it, the palette, the side panel and the foot.</summary>
        void Shell()
        {
            // Painting is tied to the view through generateVisualContent, and Update asks for a
            // repaint every frame.
            _view = BenchLook.Box("m-view");
            _view.focusable = true;
            _view.generateVisualContent += Draw;
            _root.Add(_view);
            ViewEvents();

            // The name labels ignore the pointer, so clicks on a name still reach the view under
            // it.
            _labels = BenchLook.Box("m-labels");
            _labels.pickingMode = PickingMode.Ignore;
            _root.Add(_labels);

            var frame = BenchLook.Box("m-frame");
            frame.pickingMode = PickingMode.Ignore;
            _root.Add(frame);

            var head = BenchLook.Box("b-head");
            var brand = BenchLook.Box("b-brand");
            brand.Add(new Icon("anvil", 18));
            head.Add(brand);
            head.Add(BenchLook.Strong("Map editor", "b-appname"));
            _title = BenchLook.Text("", "dim");
            head.Add(_title);
            head.Add(BenchLook.Box("sp"));
            _state = BenchLook.Text("", "b-state");
            head.Add(_state);

            var history = BenchLook.Box("b-grp");
            _undo = BenchLook.Tip(BenchLook.Btn(null, () => Undo(), "undo", "sm ghost"), "Undo (Ctrl+Z)");
            _redo = BenchLook.Tip(BenchLook.Btn(null, () => Redo(), "redo", "sm ghost"), "Redo (Ctrl+Y)");
            history.Add(_undo);
            history.Add(_redo);
            head.Add(history);

            var snap = BenchLook.Box("b-grp");
            snap.Add(Toggle("Grid", () => _snap.Grid, v => _snap.Grid = v, "Knots and things land on the grid (G); Alt drags freely"));
            snap.Add(Toggle("Knots", () => _snap.Knots, v => _snap.Knots = v, "A dragged knot lands on knots near it, of any piece"));
            snap.Add(Toggle("Lines", () => _snap.Lines, v => _snap.Lines = v, "A dragged knot lands on other pieces' lines"));
            // Text that is not a number is ignored, and the rest is clamped to 0.25 to 16 and
            // saved to the settings at once. For example, "0.1" becomes 0.25, and "1,5" is
            // rejected.
            var step = BenchLook.Field(_snap.Step.ToString(Inv), v =>
            {
                if (float.TryParse(v, System.Globalization.NumberStyles.Float, Inv, out var n))
                {
                    _snap.Step = Mathf.Clamp(n, 0.25f, 16);
                    BenchSettings.Current.Set("map.grid", _snap.Step);
                    BenchSettings.Current.SaveNow();
                }
            }, false, false);
            step.AddToClassList("num");
            step.AddToClassList("m-step");
            step.tooltip = "The grid's step, world units (one is 1.45 metres)";
            snap.Add(step);
            head.Add(snap);

            var walk = BenchLook.Box("b-grp");
            walk.Add(Toggle("Walkable", () => _walkable, Walkable, "Where people can walk, as the game's own navigation grid has it"));
            walk.Add(BenchLook.Tip(BenchLook.Btn("Check", Check, "select", "sm ghost"), "Whether every part of the ground can be walked to"));
            head.Add(walk);

            var file = BenchLook.Box("b-grp");
            _play = BenchLook.Tip(BenchLook.Btn("Try it", Play, "play", "sm"), "Walk and fight on the map as it is now (F5); F5 or Esc again to edit");
            file.Add(_play);
            _save = BenchLook.Tip(BenchLook.Btn("Save", Save, "save", "sm primary"), "Writes the map into the mod (Ctrl+S)");
            file.Add(_save);
            file.Add(BenchLook.Tip(BenchLook.Btn(null, Back, "x", "sm ghost"), "Back to the Mod bench"));
            head.Add(file);
            _root.Add(head);

            // The main row and the middle column ignore the pointer, so clicks between the side
            // panels fall through to the view underneath.
            var main = BenchLook.Box("b-main", "m-main");
            main.pickingMode = PickingMode.Ignore;
            _left = BenchLook.Box("b-list", "m-left");
            _side = BenchLook.Box("b-side", "m-side");
            var middle = BenchLook.Box("b-center", "m-middle");
            middle.pickingMode = PickingMode.Ignore;
            main.Add(_left);
            main.Add(middle);
            main.Add(_side);
            _root.Add(main);
            // Builds the left column's tabs, search field and list.
            Left();

            _foot = BenchLook.Box("b-foot");
            _footAt = BenchLook.Text("", "mono");
            _footZoom = BenchLook.Text("", "mono");
            _footCount = BenchLook.Text("");
            _footBuild = BenchLook.Text("");
            _footProblems = BenchLook.Text("", "b-problems");
            _foot.Add(_footAt);
            _foot.Add(_footZoom);
            _foot.Add(_footCount);
            _foot.Add(_footBuild);
            _foot.Add(BenchLook.Box("sp"));
            _foot.Add(_footProblems);
            _root.Add(_foot);
        }

        /// <summary>A button that switches a setting on and off, lit while it is on.</summary>
        Button Toggle(string text, Func<bool> on, Action<bool> set, string tip)
        {
            // Declared before it is assigned, so the click handler can reach its own button. The
            // lit state is read back through on() after the flip, so it matches what the setter
            // kept.
            Button b = null;
            b = BenchLook.Btn(text, () =>
            {
                set(!on());
                b.EnableInClassList("on", on());
            }, null, "sm ghost");
            b.EnableInClassList("on", on());
            b.tooltip = tip;
            return b;
        }

        /// <summary>The bar's title and saved state, and the foot's counts.</summary>
        void State()
        {
            // Returns early before Shell has run or without a document. The title reads mod id,
            // map title or else name, and the base map's title or else its scene.
            if (_title == null || Doc == null) return;
            _title.text = _s.ModId + " · " + (string.IsNullOrWhiteSpace(Map.title) ? Map.name : Map.title) + " · over " + (_s.Base?.Title ?? Map.scene);
            _state.text = Doc.Unsaved ? "Not saved" : "Saved";
            _state.EnableInClassList("unsaved", Doc.Unsaved);
            _undo.SetEnabled(Doc.CanUndo);
            _redo.SetEnabled(Doc.CanRedo);
            _footCount.text = $"{Map.pieces.Count} pieces, {Map.things.Count} things";
            int problems = _s.Problems.Count + _fileProblems.Count;
            // Singular for exactly one: 1 gives "1 problem", 3 gives "3 problems", and 0 gives an
            // empty text.
            _footProblems.text = problems > 0 ? $"{problems} problem{(problems == 1 ? "" : "s")}" : "";
        }

        void Update()
        {
            if (!_begun || _s == null) return;
            // While the map is tried, only F5 or Escape is handled, to come back. Camera, rebuild
            // and painting are left to the game.
            if (_playing)
            {
                if (Input.GetKeyDown(KeyCode.F5) || Input.GetKeyDown(KeyCode.Escape)) StopPlaying();
                return;
            }

            var follow = Camera.CameraMovement.Active;
            // With no active camera movement nothing runs this frame: no keys, rebuild or repaint.
            if (follow == null) return;
            Keys();
            Moving(follow);
            // The camera is held at the editor's own look point each frame. For example, base size
            // 10 at zoom 0.5 gives a size of 20.
            follow.Hold(_at, follow.BaseSize / _zoom);
            // The world takes its far look when zoomed out, with a margin so it does not flicker at the edge.
            Zenrilin.ZenrilinLook.Far(_zoom < (Zenrilin.ZenrilinLook.IsFar ? 0.5175f : 0.45f));
            // The rebuild comes before the foot, the repaint and the labels, so they show the map
            // as just built.
            Rebuild();
            Foot();
            _view.MarkDirtyRepaint();
            Labels();
        }

        /// <summary>Builds the map again after a change: while dragging no more than every so often, less often for slow pieces.</summary>
        void Rebuild()
        {
            // Nothing to do unless the document has moved on since the last build.
            if (Doc.Version == _builtVersion) return;
            // During a drag, rebuilds are spaced at least 0.12 s apart, or 0.45 s for slow kinds
            // (see Heavy); otherwise they happen at once. A Cliff drag is thus rebuilt about twice
            // a second.
            float wait = Doc.Dragging ? (_dragHeavy ? 0.45f : 0.12f) : 0;
            if (Time.unscaledTime - _builtAt < wait) return;
            _builtAt = Time.unscaledTime;
            _builtVersion = Doc.Version;
            _s.Rebuild();
            Changed();
        }

        /// <summary>
        /// The bar is updated after every rebuild. The outline and side panel are refreshed once
        /// per version, and the side panel is left alone mid-drag so its fields are not rebuilt
        /// under the pointer; Up refreshes it when the drag ends.
        /// </summary>
        void Changed()
        {
            State();
            if (_shownVersion == Doc.Version) return;
            _shownVersion = Doc.Version;
            Outliner();
            if (!Doc.Dragging) Picked();
        }

        void Foot()
        {
            // Shows the pointer's world place to one decimal and the zoom as a percentage, so 0.55
            // reads "55%".
            var at = _pointerWorld;
            _footAt.text = $"{at.x:0.0}, {at.y:0.0}";
            _footZoom.text = $"{Mathf.RoundToInt(_zoom * 100)}%";
            _footBuild.text = Environment.BuildQueue.Busy ? "building..." : "";
        }

        /// <summary>Moves the camera by the keys, kept near the map's bounds.</summary>
        void Moving(Camera.CameraMovement cam)
        {
            // The speed scales with the visible size: size × 1.2 × CameraSpeed units per second,
            // and 2.5 times that with Shift. Size 20 with Shift moves 60 units a second.
            float dt = Time.unscaledDeltaTime;
            float size = cam.BaseSize / _zoom;
            var dir = Vector2.zero;
            if (!Typing)
            {
                if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) dir.y++;
                // With Ctrl held, S, A and D do not move the camera, so Ctrl+S, Ctrl+A and Ctrl+D
                // only save, pick all or duplicate.
                if (Input.GetKey(KeyCode.S) && !Ctrl || Input.GetKey(KeyCode.DownArrow)) dir.y--;
                if (Input.GetKey(KeyCode.A) && !Ctrl || Input.GetKey(KeyCode.LeftArrow)) dir.x--;
                if (Input.GetKey(KeyCode.D) && !Ctrl || Input.GetKey(KeyCode.RightArrow)) dir.x++;
            }
            float fast = Shift ? 2.5f : 1;
            // ClampMagnitude keeps a diagonal from going faster than a straight move.
            _at += Vector2.ClampMagnitude(dir, 1) * (size * 1.2f * fast * CameraSpeed * dt);
            var bounds = _s.Bounds;
            // The look point may go at most 40 units past the map's bounds on each side.
            _at = new Vector2(Mathf.Clamp(_at.x, bounds.xMin - 40, bounds.xMax + 40), Mathf.Clamp(_at.y, bounds.yMin - 40, bounds.yMax + 40));
        }

        /// <summary>Zooms by wheel notches, keeping the point under the pointer where it is.</summary>
        void Zoom(float notches, Vector2 screen)
        {
            // Keeps the world point under the pointer fixed: it finds that point at the old zoom,
            // changes the zoom, and moves the look point by the difference.
            var cam = Cam;
            var follow = Camera.CameraMovement.Active;
            if (cam == null || follow == null) return;
            var before = Under(cam, screen, follow.BaseSize / _zoom);
            // Each notch multiplies the zoom by 1.15, so one notch in from 0.55 gives 0.6325, then
            // clamped to the zoom range.
            _zoom = Mathf.Clamp(_zoom * Mathf.Pow(1.15f, notches), FarZoom, NearZoom);
            _at += before - Under(cam, screen, follow.BaseSize / _zoom);
        }

        /// <summary>
        /// Works from the editor's own look point and the given size rather than the camera's
        /// current state, so both sides of a zoom change are measured the same way.
        /// </summary>
        Vector2 Under(UnityEngine.Camera view, Vector2 screen, float size)
        {
            // Screen pixels to -1..1 across the camera, guarded against a zero size. The screen
            // centre maps back to _at.
            float x = screen.x / Mathf.Max(1, Px.x) * 2 - 1;
            float y = screen.y / Mathf.Max(1, Px.y) * 2 - 1;
            return _at + new Vector2(x * size * view.aspect, y * size);
        }

        /// <summary>
        /// The Unity camera on the active camera movement, or null when there is none.
        /// </summary>
        static UnityEngine.Camera Cam =>
            Camera.CameraMovement.Active != null ? Camera.CameraMovement.Active.GetComponent<UnityEngine.Camera>() : null;

        // ── Where people can walk, from the game's own navigation grid.
        void Walkable(bool on)
        {
            // The grid view shows the walkable ground with no routes, reaching 48.
            _walkable = on;
            var cam = Cam;
            if (on && _gridView == null && cam != null)
            {
                _gridView = cam.gameObject.AddComponent<Core.NavGridView>();
                _gridView.showing = Core.NavGridView.Showing.Ground;
                _gridView.routes = false;
                _gridView.reach = 48;
            }
            if (_gridView != null) _gridView.enabled = on;
        }

        // ── Can it be walked to, over the whole ground.
        void Check()
        {
            // Only one check runs at a time.
            if (!_checking) StartCoroutine(Checking());
        }
        System.Collections.IEnumerator Checking()
        {
            // Asks the navigation grid for the whole ground and waits up to 8 unscaled seconds, a
            // frame at a time, for it to be known. It goes on even if the wait runs out, and says
            // so in the result.
            _checking = true;
            var ground = Ground();
            Core.NavGrid.Want(ground);
            var until = Time.unscaledTime + 8;
            Toast("Checking the ground...");
            while (!Core.NavGrid.Known(ground) && Time.unscaledTime < until) yield return null;

            // Looks for a walkable start near the middle, within half the ground's larger side.
            // With none found, the whole result is that one problem.
            var here = MapWalk.Start(ground.center, Mathf.Max(ground.width, ground.height) * 0.5f, Core.NavGrid.Walkable);
            MapWalk.Result r;
            if (!here.HasValue) r = new MapWalk.Result() {Problems = {"nowhere near the middle can be walked on"}};
            else
            {
                // Reach spreads from the start over a distance of width plus height, and the check
                // counts a cell as reached when the spread has a way to it.
                var reach = Core.NavGrid.Spread(here.Value, ground.width + ground.height, false);
                r = MapWalk.Check(_s.Doc.Map, ground, 0.5f, Core.NavGrid.Walkable, at => reach.To(at, out _));
            }
            _cut.Clear();
            _cut.AddRange(r.Cut);
            _checking = false;

            var modal = new BenchModal(_root, "The ground on foot", 460);
            // Both shares are rounded to whole percents, so 0.834 shows as 83%. The second is a
            // share of the walkable part only.
            modal.Body.Add(BenchLook.Text($"{Mathf.RoundToInt(r.WalkableShare * 100)}% of the ground can be walked on, " +
                $"{Mathf.RoundToInt(r.ReachedShare * 100)}% of that can be walked to from the middle.", "b-hint"));
            if (!Core.NavGrid.Known(ground)) modal.Body.Add(BenchLook.Text(
                "The grid was not made over all of it yet: check again in a moment.", "gold"));
            foreach (var p in r.Problems) modal.Body.Add(BenchLook.Text(p, "danger", "m-problem"));
            if (r.Problems.Count == 0) modal.Body.Add(BenchLook.Text("Everything can be reached.", "faint"));
            // Closes the modal and turns the walkable overlay on.
            modal.Button("Show where people can walk", () => { modal.Close(); Walkable(true); });
            modal.Button("Done", modal.Close, "primary");
        }

        // ── The left: the palette or the outline, one page at a time.
        void Left()
        {
            // The whole column is rebuilt; picking a tab sets it and refills the list.
            _left.Clear();

            var head = BenchLook.Box("b-listhead");
            head.Add(BenchLook.Seg(new[] { "Pieces", "Things", "Outline" }, (int)_tab, i => { _tab = (Tab)i; Palette(); }));
            _left.Add(head);

            // Not delayed, so the list is filtered again on every key typed.
            var search = BenchLook.Field(_search, s => { _search = s.Trim(); Palette(); }, false, false);
            search.isDelayed = false;
            search.AddToClassList("m-search");
            search.tooltip = "Search";
            _left.Add(search);

            _leftList = new ScrollView(ScrollViewMode.Vertical);
            _leftList.AddToClassList("b-scroll");
            _left.Add(_leftList);

            Palette();
        }

        /// <summary>Whether a half-remembered name is in it.</summary>
        bool Matches(string text) => _search.Length == 0 || text.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>The left's list, from the tab at hand. Cheap, and done whenever a tab or the search changes.</summary>
        void Palette()
        {
            // Safe to call before Shell, when the list does not exist yet.
            if (_leftList == null) return;
            _leftList.Clear();

            switch (_tab)
            {
                case Tab.Pieces:
                    foreach (var group in MapKinds.Groups)
                    {
                        // A kind is shown when its title, id or group matches, so typing a group's
                        // name lists every kind in it. Groups with nothing left are skipped.
                        var kinds = MapKinds.Of(group).FindAll(k =>
                            Matches(k.Title) || Matches(group) || Matches(k.Id));
                        if (kinds.Count == 0) continue;

                        var head = BenchLook.Box("b-group");
                        head.Add(BenchLook.Text(group));
                        _leftList.Add(head);

                        foreach (var kind in kinds)
                        {
                            var k = kind;
                            // Line kinds are marked "area" when closed or not a spline and "line"
                            // for an open spline. Kinds with no line get no mark.
                            var row = Row(kind.Title,
                                kind.HasLine ? (kind.Closed || kind.Lines != MapLines.Spline ? "area" : "line") : "",
                                GroupColour(group), _armed == kind, () => Arm(k));
                            row.tooltip = kind.HasLine
                                ? "Click on the map for each knot; on the first knot again, a double click, Enter or the right button to end"
                                : "Click on the map to put one down (Shift: more)";
                            _leftList.Add(row);
                        }
                    }
                    break;

                case Tab.Things:
                    Things();
                    break;

                case Tab.Outline:
                    Outliner();
                    break;
            }
        }

        VisualElement Row(string name, string sub, Color dot, bool on, Action click)
        {
            var row = BenchLook.Box("b-item", "m-row");
            row.EnableInClassList("on", on);

            var swatch = BenchLook.Box("m-dot");
            swatch.style.backgroundColor = dot;
            row.Add(swatch);

            row.Add(BenchLook.Text(name, "b-item-name", "grow"));
            if (!string.IsNullOrEmpty(sub)) row.Add(BenchLook.Text(sub, "b-item-sub"));
            row.RegisterCallback<ClickEvent>(_ => click());
            return row;
        }

        void Arm(MapKind kind)
        {
            // Any line being drawn is finished first, so it is kept or dropped by its knot count.
            // Picking the armed kind again disarms it.
            if (_drawing != null) FinishDrawing();
            _placing = null;
            _armed = _armed == kind ? null : kind;
            Palette();
        }

        void ArmThing(string thing)
        {
            // Like Arm, for things: finishing a drawing first, clearing any armed kind, and
            // toggling off when the same thing is picked again.
            if (_drawing != null) FinishDrawing();
            _armed = null;
            _placing = _placing == thing ? null : thing;
            Palette();
        }

        /// <summary>What can be put down as a thing: people and beasts, the props of the loaded kit, and the
        /// catalogue's things and items.</summary>
        void Things()
        {
            // Props come from the loaded kit sorted case-insensitively. Catalogue ids are split by
            // their "item/" and "thing/" prefixes, and all of this is built once.
            if (_props == null)
            {
                _props = new List<string>();
                var gen = Environment.GenKit.Loaded;
                if (gen != null) foreach (var name in gen.names) _props.Add(name);
                _props.Sort(StringComparer.OrdinalIgnoreCase);

                _items = new List<string>();
                _catalogThings = new List<string>();
                var catalog = UnityEngine.Resources.Load<Saving.ContentCatalog>("ContentCatalog");
                if (catalog != null) foreach (var e in catalog.entries)
                {
                    if (e.id.StartsWith("item/", StringComparison.Ordinal)) _items.Add(e.id);
                    else if (e.id.StartsWith("thing/", StringComparison.Ordinal)) _catalogThings.Add(e.id);
                }
            }

            // People and beasts show 40 rows. Props show 300 without a search, things and items
            // 30, and each of those three shows 60 while searching.
            bool search = _search.Length > 0;
            Kind("People", PaletteOf(Zenrilin.ZenrilinPalette.People, "person/"), new Color(0.86f, 0.7f, 0.5f), 40);
            Kind("Beasts", PaletteOf(Zenrilin.ZenrilinPalette.Beasts, "beast/"), new Color(0.7f, 0.82f, 0.56f), 40);
            Kind("Props", Ids(_props, "prop/"), new Color(0.7f, 0.66f, 0.6f), search ? 60 : 300);
            Kind("Things", Ids(_catalogThings, "thing/"), new Color(0.82f, 0.76f, 0.5f), search ? 60 : 30);
            Kind("Items", Ids(_items, "item/"), new Color(0.82f, 0.76f, 0.5f), search ? 60 : 30);
        }

        /// <summary>A group of the palette, with at most <paramref name="most"/> rows under it.</summary>
        void Kind(string title, IEnumerable<(string, string)> list, Color dot, int most)
        {
            // A row is kept when its id or shown name matches and MapShown.Offered allows it with
            // Draft. The header reads "30 of 85" when rows are cut.
            var offered = new List<(string, string)>();
            foreach (var t in list) if ((Matches(t.Item2) || Matches(t.Item1)) && MapShown.Offered(t.Item1, Draft)) offered.Add(t);
            if (offered.Count == 0) return;

            var head = BenchLook.Box("b-group");
            head.Add(BenchLook.Text(title));
            head.Add(BenchLook.Box("sp"));
            if (offered.Count > most)
                head.Add(BenchLook.Text($"{most} of {offered.Count}", "faint"));
            _leftList.Add(head);

            for (int i = 0; i < offered.Count && i < most; i++)
            {
                var t = offered[i];
                var row = Row(t.Item2, "", dot, _placing == t.Item1, () => ArmThing(t.Item1));
                row.tooltip = t.Item1 + " - click on the map to put it down (Shift: more, Q and E turn it)";
                _leftList.Add(row);
            }
        }

        /// <summary>Every element of an entry palette, as its own id and the name shown for it.</summary>
        static IEnumerable<(string, string)> PaletteOf(IEnumerable<Zenrilin.ZenrilinPalette.Entry> list, string kind)
        {
            // The stored id is the kind's prefix followed by the entry's id; its label is the name
            // shown.
            foreach (var e in list) yield return (kind + e.Id, e.Label);
        }

        /// <summary>Fixed ids, stored as they are and shown without their kind's.</summary>
        static IEnumerable<(string, string)> Ids(List<string> list, string prefix)
        {
            // The prefix is added only where missing, so "prop/x" and "x" both give "prop/x",
            // shown through Bare as "x".
            foreach (var id in list) yield return (id.StartsWith(prefix, StringComparison.Ordinal) ? id : prefix + id,
                Bare(id.StartsWith(prefix, StringComparison.Ordinal) ? id : prefix + id));
        }

        // ── The outline: every piece under its group, then the things.
        void Outliner()
        {
            // Only drawn while the outline tab is open.
            if (_tab != Tab.Outline || _leftList == null) return;
            _leftList.Clear();

            if (_s.Doc.Map.pieces.Count == 0 && _s.Doc.Map.things.Count == 0)
            {
                _leftList.Add(BenchLook.Text("Nothing yet: pick a piece on the Pieces page and draw it on the map.", "b-empty"));
                return;
            }

            // Pieces are listed under their group in MapKinds.Groups order, and a header is added
            // only before the group's first matching piece. A piece whose kind is not found is not
            // listed.
            foreach (var group in MapKinds.Groups)
            {
                bool header = false;
                foreach (var piece in _s.Doc.Map.pieces)
                {
                    var kind = MapKinds.Find(piece.kind);
                    if (kind == null || kind.Group != group) continue;
                    if (!Matches(piece.id) && !Matches(Title(piece))) continue;
                    if (!header)
                    {
                        var head = BenchLook.Box("b-group");
                        head.Add(BenchLook.Text(group));
                        _leftList.Add(head);
                        header = true;
                    }
                    _leftList.Add(OutlineRow(piece.id, Title(piece), piece.id, GroupColour(group), piece.off));
                }
            }

            if (_s.Doc.Map.things.Count > 0)
            {
                var head = BenchLook.Box("b-group");
                head.Add(BenchLook.Text("Things"));
                _leftList.Add(head);
                // The sub-text adds MapShown.Note where it gives one.
                foreach (var t in _s.Doc.Map.things)
                    if (Matches(t.id) || Matches(t.thing))
                        _leftList.Add(OutlineRow(t.id, Bare(t.thing), MapShown.Note(t.thing, Draft) is string missing
                            ? t.id + ", " + missing : t.id,
                            new Color(0.82f, 0.76f, 0.5f), t.off));
            }
        }

        VisualElement OutlineRow(string id, string name, string sub, Color dot, bool off)
        {
            // A click picks the row's id, adding to the pick with Shift, then refreshes both
            // panels.
            var row = Row(name, sub, dot, _s.Doc.Picked.Contains(id), () =>
            {
                _s.Doc.Pick(id, Shift);
                Picked();
                Outliner();
            });
            row.EnableInClassList("m-off", off);

            // The eye switches the piece or thing in or out of the map; off is the state when the
            // row was built.
            var eye = BenchLook.Btn(null, () => _s.Doc.Switch(id, !off), off ? "eraser" : "select", "sm ghost");
            eye.tooltip = off ? "Left out of the map: click to put it back in" : "Leave it out of the map (kept in the file)";
            // Stops the eye's click from also reaching the row and picking it.
            eye.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            row.Add(eye);
            return row;
        }

        /// <summary>The one piece picked, or null.</summary>
        MapPiece One()
        {
            // A piece only when exactly one id is picked and that id names a piece; First gives
            // that single id.
            if (_s.Doc.Picked.Count != 1) return null;
            return _s.Doc.Map.Piece(First(_s.Doc.Picked));
        }

        // ── The right: the map's settings, or the piece or things picked.
        MapThing OneThing()
        {
            // The same for a thing, so one picked id is tried as a piece first and as a thing
            // second.
            if (_s.Doc.Picked.Count != 1) return null;
            return _s.Doc.Map.Thing(First(_s.Doc.Picked));
        }

        void Picked()
        {
            if (_side == null) return;
            // Built again on every change: its scroll is kept so the page does not jump back to the top.
            float scrolled = _sideScroll?.scrollOffset.y ?? 0;
            _side.Clear();
            _sideScroll = new ScrollView(ScrollViewMode.Vertical);
            _sideScroll.AddToClassList("b-scroll");
            _side.Add(_sideScroll);

            // One piece, one thing, several picked, or nothing picked: the page is chosen in that
            // order.
            var piece = One();
            if (piece != null) PieceSide(piece);
            else
            {
                var thing = OneThing();
                if (thing != null) ThingSide(thing);
                else if (_s.Doc.Picked.Count > 1) ManySide();
                else MapSide();
            }
            // The scroll offset is put back on the next scheduler tick rather than at once, after
            // the new page's content has been added.
            _sideScroll.schedule.Execute(() => _sideScroll.scrollOffset = new Vector2(0, scrolled));
            State();
        }

        /// <summary>Adds a section to the right's page.</summary>
        VisualElement Section(string title, VisualElement right = null)
        {
            // Adds to the current scroll view, so it only works after Picked has made one.
            var section = BenchLook.Section(title, right);
            _sideScroll.Add(section);
            return section;
        }

        /// <summary>A number field, shown as <c>0.###</c> with the invariant decimal separator whatever the player's
        /// own system says, so a map edited in another language reads the same.</summary>
        static TextField Number(float value, Action<float> set, string tip = null)
        {
            // Text that is not a finite number in the invariant format is ignored. NaN, infinity
            // and "1,5" all leave the value as it was.
            var field = BenchLook.Field(value.ToString("0.###", Inv),
                s => { if (float.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out var v) && !float.IsNaN(v) && !float.IsInfinity(v)) set(v); },
                false, false);
            field.AddToClassList("num");
            if (tip != null) field.tooltip = tip;
            return field;
        }

        /// <summary>Two numbers to one property, named beside themselves so two stepped fields are still told apart.</summary>
        VisualElement Pair(string a, float x, Action<float> setX, string b, float y, Action<float> setY)
        {
            // The small names "x", "half w" and so on stand before each field, so two stepped
            // number fields in one row can be told apart.
            var row = BenchLook.Box("row", "m-pair");
            row.Add(BenchLook.Text(a, "faint"));
            row.Add(Number(x, setX));
            row.Add(BenchLook.Text(b, "faint"));
            row.Add(Number(y, setY));
            return row;
        }

        /// <summary>The map itself: its size, and the ground it is played on.</summary>
        void MapSide()
        {
            // Each edit below goes through Doc.Step with a function that returns false when
            // nothing changed, so typing the same title adds no undo step.
            var source = Section("The map");
            source.Add(BenchLook.Prop("Name", BenchLook.Text(_s.Name, "mono"),
                $"Its file is {MapText.FileOf(_s.Name)}; in the game it is {_s.ModId}.{_s.Name}"));
            source.Add(BenchLook.Prop("Title",
                BenchLook.Field(_s.Doc.Map.title, v => _s.Doc.Step(m => { if (m.title == v.Trim()) return false; m.title = v.Trim(); return true; }), false, false),
                "What the Host page and the map vote call it"));
            source.Add(BenchLook.Prop("Note",
                BenchLook.Field(_s.Doc.Map.note, v => _s.Doc.Step(m => { if (m.note == v.Trim()) return false; m.note = v.Trim(); return true; }), true, false),
                "A line about it for the Host page"));
            source.Add(BenchLook.Prop("Over", BenchLook.Text(_s.Base?.Title ?? _s.Doc.Map.scene),
                "Which of our maps it is built over (chosen when it was made)"));
            // The segment shows "Bare ground" only when bare is true; a missing value reads as
            // kept.
            var base0 = BenchLook.Seg(new[] { "Ours kept", "Bare ground" }, _s.Doc.Map.bare == true ? 1 : 0,
                i => _s.Doc.Step(m => { if (m.bare == (i == 1)) return false; m.bare = i == 1; return true; }));
            // When the map is built over a siege base, the base is always kept, so plain text
            // replaces the choice.
            if (_s.Base != null && _s.Base.Siege)
                source.Add(BenchLook.Prop("Our map", BenchLook.Text("Kept: the siege is fought over our castle", "faint")));
            else
                source.Add(BenchLook.Prop("Our map", base0, "Bare: our map's own buildings, woods and things taken away, only its ground, light and edge kept"));

            var ground = Section("The ground played on");
            var g = Ground();
            // Shows half sizes and the centre, and each field changes one value through GroundSet.
            ground.Add(Pair("half w", g.width / 2, v => GroundSet(halfW: v), "half h", g.height / 2, v => GroundSet(halfH: v)));
            ground.Add(Pair("x", g.center.x, v => GroundSet(x: v), "y", g.center.y, v => GroundSet(y: v)));
            ground.Add(BenchLook.Text(
                "Fighters are put on it and kept inside its edge. 0 keeps our map's own.", "b-hint"));

            var check = Section("Problems");
            _fileProblems.Clear();
            // The file's problems are checked again whenever this page is built, and State counts
            // them with the session's.
            MapText.Check(_s.Doc.Map, MapText.FileOf(_s.Name), _fileProblems);
            if (_fileProblems.Count + _s.Problems.Count == 0)
                check.Add(BenchLook.Text("None.", "faint"));
            foreach (var p in _fileProblems) check.Add(BenchLook.Text(p, "danger", "m-problem"));
            foreach (var p in _s.Problems) check.Add(BenchLook.Text(p, "danger", "m-problem"));

            Section("Keys").Add(BenchLook.Text(
                "Click a line to pick its piece, a knot to pick the knot (Shift: more, or drag a box). Drag knots and handles; Alt drags without snapping and breaks a mirrored handle. " +
                "Double-click a line to put a knot in. Ctrl+click past an open line's end to carry it on. Delete takes knots or pieces out. 1-4 keep a knot's tangents auto, as a corner, mirrored or free; C opens or closes a line; Q and E turn. " +
                "Ctrl+C, X, V and D copy, cut, paste and duplicate (into other maps too); Ctrl+Z and Y undo and redo; F frames what is picked. WASD or the arrows, the middle or right button and the wheel move the camera. Tab hides the panels.",
                "b-hint"));
        }

        /// <summary>One value of the ground, the rest kept as they are.</summary>
        void GroundSet(float? halfW = null, float? halfH = null, float? x = null, float? y = null)
        {
            // Fills the values not given from Ground(), which is the base map's ground while the
            // map has none of its own. For example, with a base 60 × 40 at (0, 0), setting half w
            // to 25 writes 25, 20, 0 and 0.
            _s.Doc.Step(m =>
            {
                var g = Ground();
                // Half sizes are clamped to 0 to 100. Per the hint, 0 falls back to the base's
                // ground, because Ground() needs both halves above zero.
                var w = Mathf.Clamp(halfW ?? g.width / 2, 0, 100);
                var h = Mathf.Clamp(halfH ?? g.height / 2, 0, 100);
                var cx = x ?? g.center.x;
                var cy = y ?? g.center.y;
                // Returns false when every value is already as asked, so no empty undo step is
                // made.
                if (m.halfW == w && m.halfH == h && m.x == cx && m.y == cy) return false;
                m.halfW = w;
                m.halfH = h;
                m.x = cx;
                m.y = cy;
                return true;
            });
        }

        /// <summary>More than one picked: what can be done to them all.</summary>
        void ManySide()
        {
            // Actions on every picked piece and thing. Delete refreshes the page afterwards.
            var head = Section($"{_s.Doc.Picked.Count} picked");
            var tools = BenchLook.Box("row", "m-buttons");
            tools.Add(BenchLook.Btn("Duplicate", Duplicate, "copy", "sm"));
            tools.Add(BenchLook.Btn("Copy", Copy, "copy", "sm ghost"));
            tools.Add(BenchLook.Btn("Delete", () => { _s.Doc.DeletePicked(); Picked(); }, "x", "sm danger"));
            head.Add(tools);

            if (_s.Doc.Knots.Count > 0)
            {
                var knot = Section($"{_s.Doc.Knots.Count} knots");
                // The mode row opens on the first picked knot's mode, while setting a mode applies
                // to every picked knot.
                knot.Add(KnotModes(_s.Doc.KnotOf(_s.Doc.Knots[0])?.mode ?? ""));
            }
        }

        /// <summary>The four tangent modes, as one seg row over whatever is picked.</summary>
        VisualElement KnotModes(string mode)
        {
            // Stored modes map to segments as "" to Auto, "line" to Corner, "mirror" to Mirrored
            // and "free" to Free; any other mode shows as Auto.
            int on = mode == "line" ? 1 : mode == "mirror" ? 2 : mode == "free" ? 3 : 0;
            var seg = BenchLook.Seg(new[] { "Auto", "Corner", "Mirrored", "Free" }, on,
                i => { _s.Doc.SetMode(i == 3 ? "free" : i == 2 ? "mirror" : i == 1 ? "line" : ""); Picked(); });
            seg.tooltip = "How the knots' tangents are kept: smooth through the knots beside (1), none, a corner (2), the handles mirrored (3), each handle its own (4)";
            return seg;
        }

        /// <summary>One piece: shape, place and the rest of its settings.</summary>
        void PieceSide(MapPiece p)
        {
            var kind = MapKinds.Find(p.kind);

            var tools = BenchLook.Box("row");
            tools.Add(BenchLook.Tip(BenchLook.Btn(null, Duplicate, "copy", "sm ghost"), "Duplicate (Ctrl+D)"));
            tools.Add(BenchLook.Tip(BenchLook.Btn(null, () => { _s.Doc.DeletePicked(); Picked(); }, "x", "sm ghost"), "Delete"));

            var head = Section(kind?.Title ?? p.kind, tools);

            // A refused rename shows a toast, and the page is rebuilt so the field shows the id
            // actually kept.
            head.Add(BenchLook.Prop("Id", BenchLook.Field(p.id, v => { if (!_s.Doc.Rename(p.id, v.Trim())) Toast("An id is lower-case letters, digits and _, and no other piece's"); Picked(); }, false, true),
                "Patches name it map/" + _s.Doc.Map.scene + "/" + _s.ModId + "." + "<id>"));
            head.Add(BenchLook.Prop("Name", BenchLook.Field(p.label, v => _s.Doc.Label(p.id, v.Trim()), false, false), "What the outliner calls it"));

            // Each field moves the piece along one axis, keeping the other value as it was when
            // the page was built.
            head.Add(Pair("x", p.x, v => _s.Doc.Place(p.id, new Vector2(v, p.y)),
                          "y", p.y, v => _s.Doc.Place(p.id, new Vector2(p.x, v))));
            if (kind != null && kind.HasLine)
            {
                head.Add(BenchLook.Prop("Turn", Number(p.turn, v =>
                {
                    // A footprint with no line of its own is given one first, so there is something to turn.
                    Footprinted(p, kind);
                    _s.Doc.Turn(p.id, v);
                }, "Degrees, anticlockwise (Q and E)")));
                // Scale is clamped to 0.05 to 20, and a value about equal to the current one makes
                // no step.
                head.Add(BenchLook.Prop("Scale", Number(p.scale, v => _s.Doc.Step(m =>
                    {
                        var s = Mathf.Clamp(v, 0.05f, 20);
                        if (Mathf.Approximately(p.scale, s)) return false;
                        p.scale = s;
                        return true;
                    }), "Its lines' size, about its place")));
            }

            // A building's own shape: its line, and a way back to the prefab's own.
            if (kind != null && kind.Lines == MapLines.Footprint)
            {
                var sec = Section("Its footprint");
                // With no lines, the building is drawn as its prefab has it. The button gives it a
                // line, or says a round one cannot have one.
                if (p.lines.Count == 0)
                {
                    sec.Add(BenchLook.Text("As its kind is built. Draw it to move its corners or turn it.", "faint"));
                    sec.Add(BenchLook.Btn("Draw its footprint", () => { if (!Footprinted(p, kind)) Toast("A round building keeps its own shape"); Picked(); }, "pen", "sm"));
                }
                else
                    sec.Add(BenchLook.Btn("Back to its own shape", () => { _s.Doc.Unshape(p.id); Picked(); }, "undo", "sm ghost"));
            }

            if (kind != null && kind.HasLine && p.lines.Count > 0)
            {
                var line = p.lines[0];
                var route = Section("Its line");
                route.Add(BenchLook.Text($"{line.Count} knots, {MapCurve.Length(line, 16) * p.scale:0.#} long{(line.closed ? ", closed" : "")}", "faint"));
                if (kind.Lines == MapLines.Spline)
                    route.Add(BenchLook.Prop("Closed",
                        BenchLook.Seg(new[] { "Open", "Closed" }, line.closed ? 1 : 0, i => { _s.Doc.SetClosed(p.id, 0, i == 1); Picked(); }),
                        "A closed line goes round an area; an open one runs from end to end (C)"));
                KnotSide(p, kind);
            }

            // The kind's prefab, where found, supplies the default values the fields are compared
            // with.
            if (kind != null)
                Settings(p.id, p.set, Parts(p, kind), kind.Prefab != null ? MapKit.Loaded?.Find(kind.Prefab) : null);
        }

        /// <summary>The piece's picked knot: its place, its tangents and the line's own values at it.</summary>
        void KnotSide(MapPiece p, MapKind kind)
        {
            // Shows the first picked knot that belongs to this piece. Without one there is only a
            // hint.
            var r = Doc.Knots.Find(k => k.Piece == p.id);
            var knot = Doc.KnotOf(r);
            // The heading numbers knots from one, so index 0 reads "Knot 1".
            var sec = Section(knot != null ? $"Knot {r.Knot + 1}" : "Knots");
            if (knot == null)
            {
                sec.Add(BenchLook.Text("Click a knot to set it up.", "faint"));
                return;
            }

            var w = Doc.WorldOf(r);
            sec.Add(Pair("x", w.x, v => Doc.MoveKnot(r, new Vector2(v, w.y)),
                         "y", w.y, v => Doc.MoveKnot(r, new Vector2(w.x, v))));
            if (kind.Lines == MapLines.Spline) sec.Add(KnotModes(knot.mode));

            var line = p.lines[r.Line];
            foreach (var key in kind.Data)
            {
                float value = line.At(key, r.Knot, float.NaN);
                // Island runs 0 to 1 with a default of 0, and every other key 0 to 3 with a
                // default of 1. NaN in the line means the line's own value, and the clear button
                // writes NaN back.
                var slider = new BenchSlider(0, key == "Island" ? 1f : 3f,
                    float.IsNaN(value) ? (key == "Island" ? 0f : 1f) : value, null, null, 0.05, false, true);
                slider.Set += x => Doc.SetData(r, key, (float)x);

                var row = BenchLook.Box("row");
                row.Add(slider);
                slider.style.flexGrow = 1;
                var clear = BenchLook.Btn(null, () => { Doc.SetData(r, key, float.NaN); Picked(); }, "x", "sm ghost");
                clear.tooltip = "Back to the line's own";
                clear.SetEnabled(!float.IsNaN(value));
                row.Add(clear);

                string tip;
                switch (key)
                {
                    case "Width": tip = "How wide the water is here, times the river's own width"; break;
                    case "Depth": tip = "How deep it is here, times its own depth: pools and shallows"; break;
                    default: tip = "An island of gravel or reeds in the stream here, 0 to 1"; break;
                }
                sec.Add(BenchLook.Prop(key, row, tip));
            }
        }

        /// <summary>The built piece's own components, for its settings: Unity's own, the map's and its spline left out.</summary>
        List<(string, Component)> Parts(MapPiece p, MapKind kind)
        {
            // The built object's components, taken from the session's last build. It is empty when
            // the piece has not been built.
            var parts = new List<(string, Component)>();
            var built = _s.Built != null && _s.Built.Pieces.TryGetValue(p.id, out var go) ? go : null;
            if (built == null) return parts;

            foreach (var c in built.GetComponents<Component>())
            {
                // Transform, MapId and the spline container are left out, and so is anything from
                // a UnityEngine or Modding namespace. Components with no namespace are kept.
                if (c == null || c is Transform || c is World.MapId || c is UnityEngine.Splines.SplineContainer) continue;
                var type = c.GetType();
                if (type.Namespace == null || !type.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal) && !type.Namespace.StartsWith("Modding", StringComparison.Ordinal))
                    parts.Add((type.Name, c));
            }
            return parts;
        }

        /// <summary>One thing: where it is, which way it faces, how many, who a person is, and its settings.</summary>
        void ThingSide(MapThing t)
        {
            // One thing's page: place, turn and count, who a person is, and settings for the rest.
            var tools = BenchLook.Box("row");
            tools.Add(BenchLook.Tip(BenchLook.Btn(null, Duplicate, "copy", "sm ghost"), "Duplicate (Ctrl+D)"));
            tools.Add(BenchLook.Tip(BenchLook.Btn(null, () => { Doc.DeletePicked(); Picked(); }, "x", "sm ghost"), "Delete"));

            var head = Section(Bare(t.thing), tools);
            head.Add(BenchLook.Prop("Id", BenchLook.Field(t.id, v => { if (!Doc.Rename(t.id, v.Trim())) Toast("An id is lower-case letters, digits and _, and no other's"); Picked(); }, false, true)));
            head.Add(BenchLook.Prop("What", BenchLook.Text(t.thing, "mono")));
            var note = MapShown.Note(t.thing, Draft);
            if (note != null) head.Add(BenchLook.Text(note, "faint"));

            head.Add(Pair("x", t.x, v => Doc.Place(t.id, new Vector2(v, t.y)),
                          "y", t.y, v => Doc.Place(t.id, new Vector2(t.x, v))));
            head.Add(BenchLook.Prop("Turn", Number(t.turn, v => Doc.Turn(t.id, v),
                "Degrees, anticlockwise; for people and beasts which way they face (Q and E)")));
            // Props have no count. Items go to 999 and everything else to 12, so 20 men become 12.
            if (!t.thing.StartsWith("prop/", StringComparison.Ordinal))
                head.Add(BenchLook.Prop("How many", Number(t.count, v => Doc.Step(m =>
                    {
                        int n = Mathf.Clamp(Mathf.RoundToInt(v), 1, t.thing.StartsWith("item/", StringComparison.Ordinal) ? 999 : 12);
                        if (t.count == n) return false;
                        t.count = n;
                        return true;
                    }), "Men stand in a knot round the spot; a stack of an item lies as one")));

            if (t.thing.StartsWith("person/", StringComparison.Ordinal))
            {
                var who = Section("Who");
                // Kit and side fall back to the palette entry's own values for this person.
                var entry = MapLiving.EntryOf(t.thing);
                who.Add(Choice("Kit", "kit", t, Zenrilin.ZenrilinPalette.Kits, entry != null ? entry.Kit : null, "What he wears and carries"));
                who.Add(Choice("Side", "side", t, Zenrilin.ZenrilinPalette.Sides, entry != null ? entry.Side : null, "Whom he fights for"));

                var tiers = new string[Zenrilin.ZenrilinPalette.Tiers.Length];
                for (int i = 0; i < tiers.Length; i++) tiers[i] = Zenrilin.ZenrilinPalette.Tiers[i].Name;
                // The skill comes from a saved "tier" setting, else the entry's tier, else 0,
                // clamped to the tiers that exist.
                var saved = t.set.Find(x => x.path == "tier")?.value;
                int tier = saved != null && int.TryParse(saved, out var n) ? n : entry != null ? entry.Tier : 0;
                who.Add(BenchLook.Prop("Skill", BenchLook.Seg(tiers, Mathf.Clamp(tier, 0, tiers.Length - 1),
                    i => Doc.Set(t.id, "tier", i.ToString(Inv))), "How well he fights"));
                who.Add(BenchLook.Text("People and beasts are made only when the map is played: here they are marked.", "b-hint"));
                // People and beasts end here with no component settings; a living thing is not a
                // built object while editing.
                return;
            }
            if (MapLiving.IsLiving(t.thing)) return;

            // Only props have a prefab to take default field values from.
            var prefab = t.thing.StartsWith("prop/", StringComparison.Ordinal) ? MapBuild.PropOf(t.thing) : null;
            var built = _s.Built != null && _s.Built.Things.TryGetValue(t.id, out var go) ? go : null;
            if (built == null) return;

            var parts = new List<(string, Component)>();
            // Transform and UnityEngine components are left out. A component with no namespace is
            // kept, since the null check does not equal true.
            foreach (var c in built.GetComponents<Component>())
                if (c != null && !(c is Transform) && c.GetType().Namespace?.StartsWith("UnityEngine", StringComparison.Ordinal) != true)
                    parts.Add((c.GetType().Name, c));
            Settings(t.id, t.set, parts, prefab);
        }

        /// <summary>A dropdown over one of a thing's own settings; picking its own value takes the setting away.</summary>
        VisualElement Choice(string label, string key, MapThing t, string[] options, string ours, string tip)
        {
            // Opens on the saved value or the entry's own. A value not in the options opens on the
            // first option.
            var now = t.set.Find(x => x.path == key)?.value ?? ours;
            var drop = new DropdownField(new List<string>(options), Math.Max(0, Array.IndexOf(options, now)));
            drop.AddToClassList("m-drop");
            // Picking the entry's own value removes the setting, so only real differences are
            // stored.
            drop.RegisterValueChangedCallback(e => Doc.Set(t.id, key, e.newValue == ours ? null : e.newValue));
            return BenchLook.Prop(label, drop, tip);
        }

        /// <summary>The fields of each of a piece's or thing's parts, as its kind has them or as set here.</summary>
        void Settings(string id, List<MapSet> set, List<(string, Component)> parts, GameObject prefab)
        {
            // Nothing is shown when the object has no editable parts.
            if (parts.Count == 0) return;

            var find = BenchLook.Field(_fieldSearch, s => { _fieldSearch = s.Trim(); Picked(); }, false, false);
            find.tooltip = "Find a setting";
            var head = Section("Settings", find);
            find.AddToClassList("m-find");
            head.Add(BenchLook.Text(set.Count > 0 ? $"{set.Count} set past its kind's" : "As its kind has them", "faint"));

            foreach (var (name, part) in parts)
            {
                var own = prefab != null ? prefab.GetComponent(part.GetType()) : null;
                // Fields are read from the prefab's matching component when there is one, so the
                // values shown as the kind's are the prefab's, not the live built object's.
                var fields = Inspect.Fields(own != null ? own : part, part.GetType(), name + ".", 0);
                if (_fieldSearch.Length > 0) fields = Inspect.Filter(fields, _fieldSearch);
                if (fields.Count == 0) continue;

                var sec = Section(Inspect.Label(name));
                int shown = 0;
                foreach (var node in fields)
                {
                    // At most 200 fields are shown for each part.
                    if (shown++ >= 200) break;
                    sec.Add(FieldRow(id, node, set));
                }
            }
        }

        /// <summary>One field's editor: a value like the kind's own takes the setting away.</summary>
        VisualElement FieldRow(string id, FieldNode n, List<MapSet> set)
        {
            // Made once and reused; its root is set again each call to the current page root.
            if (_fields == null) _fields = new FieldContext { Root = _root, ModFolder = _s.Folder, Toast = Toast };
            _fields.Root = _root;
            var saved = set.Find(x => x.path == n.Key)?.value;
            // A saved value wins over the kind's own.
            var value = saved != null ? MapSets.Token(saved) : n.Ours;
            return FieldEditors.Row(n, value, saved != null, v =>
            {
                // Clearing, or choosing a value equal to the kind's own, removes the setting
                // rather than storing a copy of the default.
                if (v == null || n.Ours != null && JToken.DeepEquals(v, n.Ours))
                {
                    Doc.Set(id, n.Key, null);
                    return;
                }
                Doc.Set(id, n.Key, MapSets.Text(v));
            }, _fields, 0);
        }

        /// <summary>A footprint piece with no line of its own is given one from its prefab's height volume:
        /// returns whether the piece has one.</summary>
        bool Footprinted(MapPiece p, MapKind kind)
        {
            // True at once for kinds that are not footprints and for pieces that already have a
            // line. False when there is no prefab, no height volume, or the volume is round.
            if (kind.Lines != MapLines.Footprint || p.lines.Count > 0) return true;

            var prefab = kind.Prefab != null ? MapKit.Loaded?.Find(kind.Prefab) : null;
            var vol = prefab != null ? prefab.GetComponent<WorldLight.HeightVolume>() : null;
            if (vol == null || vol.IsRound) return false;

            // This piece's own size instead of the prefab's, where it sets one.
            var size = vol.size;
            var own = p.Value("HeightVolume.size");
            // The override is used only when the piece's setting parses as a two-number JSON
            // array.
            if (own != null && MapSets.Token(own) is JArray a && a.Count == 2) size = new Vector2((float)a[0], (float)a[1]);

            // Its own outline where it has one, else a box of its size.
            _s.Doc.Shape(p.id, vol.shape == WorldLight.HeightVolume.Shape.Polygon && vol.points.Count >= 3
                ? MapKind.Footprint(vol.points) : MapKind.Footprint(size));
            return true;
        }

        /// <summary>What a kind's own prefab holds in a place: taken from the prefab itself, where no piece of a map has set one.</summary>
        string KindValue(MapKind kind, string path)
        {
            // The path is "Type.field". Only the prefab's first component with that type name is
            // read, and a missing field gives null.
            var prefab = kind.Prefab != null ? MapKit.Loaded?.Find(kind.Prefab) : null;
            if (prefab == null || path == null) return null;
            int dot = path.IndexOf('.');
            string type = path.Substring(0, dot), field = path.Substring(dot + 1);
            foreach (var c in prefab.GetComponents<Component>())
            {
                if (c == null || c.GetType().Name != type) continue;
                var f = c.GetType().GetField(field);
                if (f == null) return null;
                var v = f.GetValue(c);
                // Written as the map file stores it: a Vector2(4, 3) gives "[4, 3]", floats use
                // the invariant culture, and anything else uses its own ToString.
                return v is Vector2 w ? "[" + w.x.ToString(Inv) + ", " + w.y.ToString(Inv) + "]"
                     : v is float n ? n.ToString(Inv)
                     : v?.ToString();
            }
            return null;
        }

        /// <summary>Registers this editor's settings with the bench's, once.</summary>
        public static void Register()
        {
            // The flag is static, so the settings are added once per run, however many sessions
            // there are.
            if (_registered) return;
            _registered = true;

            var s = BenchSettings.Current.Section("map", "Map editor", 60, "How the map editor moves, snaps and draws");
            s.Under("Camera");
            // Camera speed runs 0.25 to 4 in 0.25 steps with a default of 1. The grid runs 0.25 to
            // 16 with a default of 0.5, and knot size 4 to 16 px with a default of 8.
            s.Number("map.cameraSpeed", "Camera speed", 0.25f, 4, 0.25f, 1, "x", "How fast the keys move the camera over the map");
            s.Under("Placing");
            s.Number("map.grid", "Grid step", 0.25f, 16, 0.25f, 0.5f, "u",
                "What knots and things land on with the grid on (one unit is 1.45 metres)");
            s.Whole("map.knotSize", "Knot size", 4, 16, 8, "px",
                "How big knots are drawn, and how near the pointer takes one");
        }
        static bool _registered;

        /// <summary>How fast the keys move the camera over the map.</summary>
        static float CameraSpeed
        {
            // A missing or zero setting gives 1.
            get { var v = BenchSettings.Current.Float("map.cameraSpeed"); return v > 0 ? v : 1; }
        }

        /// <summary>How big knots are drawn, and how near the pointer takes one, against the 8px they are drawn at first.</summary>
        static float KnotScale
        {
            // Measured against 8 px: a setting of 12 gives 1.5, and a missing one gives 1.
            get { int v = BenchSettings.Current.Int("map.knotSize"); return v > 0 ? v / 8f : 1; }
        }

        /// <summary>
        /// Finishes any line being drawn, puts down the armed kind or thing, and relights the
        /// palette.
        /// </summary>
        void Disarm()
        {
            if (_drawing != null) FinishDrawing();
            _armed = null;
            _placing = null;
            Palette();
        }

        // ── Where the view is, and where the world's points are on it.
        static Vector2 Px
        {
            // The camera's pixel size, or the screen's when there is no camera.
            get { var c = Cam; return c != null ? new Vector2(c.pixelWidth, c.pixelHeight) : new Vector2(Screen.width, Screen.height); }
        }

        /// <summary>Physical pixels per panel pixel.</summary>
        float PanelScale => _root != null && _root.layout.width > 1 ? Px.x / _root.layout.width : 1;

        /// <summary>
        /// Panel y runs down and screen y runs up, so y is flipped. With 1080 px and scale 1, panel
        /// y 0 becomes screen y 1080.
        /// </summary>
        Vector2 ToScreen(Vector2 panel) => new Vector2(panel.x * PanelScale, Px.y - panel.y * PanelScale);
        Vector2 ToPanel(Vector2 screen) => new Vector2(screen.x / PanelScale, (Px.y - screen.y) / PanelScale);

        /// <summary>What the camera is, for the duration of a frame: asked once, where every sizing and conversion would otherwise ask it again.</summary>
        void Look()
        {
            // The fast path is used only for an orthographic camera with no rotation; otherwise
            // the conversions ask the camera each time. It is called at the start of every event
            // and paint, because the cache holds the camera as it was at the last call.
            var cam = Cam;
            _ortho = cam != null && cam.orthographic && cam.transform.rotation == Quaternion.identity;
            if (!_ortho) return;

            float scale = PanelScale;
            _lookAt = cam.transform.position;
            // Panel pixels per world unit. A 1080 px camera with size 10 at scale 1 gives 54.
            _lookK = cam.pixelHeight / (2 * cam.orthographicSize) / scale;
            _lookHalf = new Vector2(cam.pixelWidth * 0.5f / scale, cam.pixelHeight * 0.5f / scale);
        }

        /// <summary>The world point under a point of the panel.</summary>
        Vector2 WorldAt(Vector2 panel)
        {
            // The view's centre maps to the camera's position, and y is flipped because panel y
            // runs down.
            if (_ortho) return new Vector2(_lookAt.x + (panel.x - _lookHalf.x) / _lookK,
                                           _lookAt.y - (panel.y - _lookHalf.y) / _lookK);
            var cam = Cam;
            return cam != null ? (Vector2)cam.ScreenToWorldPoint(ToScreen(panel)) : Vector2.zero;
        }

        /// <summary>Where a point in the world is on the panel.</summary>
        Vector2 PanelOf(Vector2 world)
        {
            if (_ortho) return new Vector2(_lookHalf.x + (world.x - _lookAt.x) * _lookK,
                                           _lookHalf.y - (world.y - _lookAt.y) * _lookK);
            var cam = Cam;
            return cam != null ? ToPanel(cam.WorldToScreenPoint(world)) : Vector2.zero;
        }

        /// <summary>World units per panel pixel.</summary>
        float UnitsPerPx
        {
            // For example, size 10, 1080 px and scale 1 give 20 / 1080 ≈ 0.0185 units per panel
            // pixel; with no camera it is 0.05.
            get { var c = Cam; return c != null ? c.orthographicSize * 2 / Mathf.Max(1, Px.y) * PanelScale : 0.05f; }
        }

        void ViewEvents()
        {
            _view.RegisterCallback<PointerDownEvent>(Down);
            _view.RegisterCallback<PointerMoveEvent>(MoveOver);
            _view.RegisterCallback<PointerUpEvent>(Up);
            // Wheel down zooms out. Larger deltas count as several notches, one per 3 units and at
            // least one, so a delta of 9 is 3 notches.
            _view.RegisterCallback<WheelEvent>(e => { Look(); Zoom(-Mathf.Sign(e.delta.y) * Mathf.Max(1, Mathf.Abs(e.delta.y) / 3f), ToScreen(e.localMousePosition)); e.StopPropagation(); });
            // Clears the hover when the pointer leaves, so nothing stays highlighted.
            _view.RegisterCallback<PointerLeaveEvent>(_ => _hoverId = null);
        }

        void Down(PointerDownEvent e)
        {
            Look();
            _view.Focus();
            _downPanel = _lastPanel = e.localPosition;
            _downWorld = WorldAt(e.localPosition);
            _downButton = e.button;
            _moved = false;
            // Captured so the moves and the release arrive even when the pointer leaves the view.
            _view.CapturePointer(e.pointerId);

            // The right and middle buttons always pan. Any other button but the left does nothing
            // further.
            if (e.button == 2 || e.button == 1) { _gesture = Gesture.Pan; return; }
            if (e.button != 0) return;

            var at = _downWorld;

            if (_placing != null)
            {
                // Alt puts the thing exactly where clicked. Otherwise it goes on the grid step, or
                // to the nearest 0.01 with the grid off. Shift keeps the thing armed for more.
                var put = Alt ? at : MapSnap.OnGrid(at, _snap.Grid ? _snap.Step : 0.01f);
                _s.Doc.AddThing(_placing, put, _placeTurn);
                Picked();
                if (!Shift) _placing = null;
                _gesture = Gesture.None;
                return;
            }

            // Drawing: the click puts the next knot on, and a second click of a double click ends it.
            if (_armed != null) { Draws(at, e.clickCount); _gesture = Gesture.None; return; }

            // Handles are tested before knots, so a handle lying over a knot is grabbed as a
            // handle.
            if (HandleAt(e.localPosition, out var handle, out bool outSide))
            {
                _gesture = Gesture.Handle;
                _dragKnot = handle;
                _handleOut = outSide;
                _s.Doc.BeginDrag();
                return;
            }

            if (KnotAt(e.localPosition, out var knot))
            {
                // A double click on a knot does nothing.
                if (e.clickCount == 2) return;
                // A knot already picked is not picked again, so pressing one of several picked
                // knots drags them all.
                if (!_s.Doc.Knots.Contains(knot) || Shift) _s.Doc.PickKnot(knot, Shift);
                _gesture = Gesture.Knot;
                _dragKnot = knot;
                _knotDown = _s.Doc.WorldOf(knot);
                _dragHeavy = Heavy(knot.Piece);
                _s.Doc.BeginDrag();
                Picked();
                return;
            }

            // The size handle of a single picked spot comes next, before extending or picking
            // lines.
            if (SizeAt(e.localPosition, out var sized))
            {
                _gesture = Gesture.Size;
                _sizePiece = sized;
                _s.Doc.BeginDrag();
                return;
            }

            // Ctrl with one knot picked at an open line's end carries the line on to where the click is (see MapDoc.Extend).
            if (Ctrl && _s.Doc.Knots.Count == 1 && EndOf(_s.Doc.Knots[0], out bool atEnd))
            {
                var k = _s.Doc.Knots[0];
                var put = Snap(at).At;
                _s.Doc.Extend(k.Piece, k.Line, atEnd, put);
                Picked();
                _gesture = Gesture.None;
                return;
            }

            // Anything under the pointer: a line, thing, spot or area.
            var got = PieceAt(e.localPosition, out var line, out var seg, out var t);
            if (got != null)
            {
                if (e.clickCount == 2 && line >= 0)
                {
                    // Double clicking a line puts a knot in where it was hit.
                    _s.Doc.InsertKnot(got, line, seg, t);
                    Picked();
                    _gesture = Gesture.None;
                    return;
                }
                // Pressing something already picked keeps the whole pick, so a group can be
                // dragged; picked knots are dropped.
                if (!_s.Doc.Picked.Contains(got) || Shift) _s.Doc.Pick(got, Shift);
                _s.Doc.Knots.Clear();
                // Remembers the pressed object's own place for grid-held moves, or the press point
                // when it is neither.
                _downPlace = _s.Doc.Map.Piece(got) is MapPiece mp ? new Vector2(mp.x, mp.y)
                    : _s.Doc.Map.Thing(got) is MapThing th ? new Vector2(th.x, th.y) : at;
                _gesture = Gesture.Move;
                _dragHeavy = Heavy(got);
                _s.Doc.BeginDrag();
                Picked();
                return;
            }

            // On empty ground a box pick starts, and the pick is cleared first unless Shift adds
            // to it.
            if (!Shift) _s.Doc.PickNone();
            _gesture = Gesture.Box;
            Picked();
        }

        void MoveOver(PointerMoveEvent e)
        {
            Look();
            Vector2 now = e.localPosition;
            _pointerWorld = WorldAt(now);
            if ((now - _downPanel).sqrMagnitude > 9) _moved = true;

            switch (_gesture)
            {
                case Gesture.Pan:
                    {
                        var follow = Camera.CameraMovement.Active;
                        // World units per panel pixel: 2 × size / pixel height × PanelScale. Size
                        // 20 at 1080 px and scale 1 gives about 0.037.
                        float perPixel = follow != null ? follow.BaseSize / _zoom : SnapPx;
                        var d = now - _lastPanel;
                        // The look point moves against the pointer, with y flipped, so the ground
                        // follows the hand.
                        _at -= new Vector2(d.x, -d.y) * (2f * perPixel / Mathf.Max(1, Px.y) * PanelScale);
                        break;
                    }

                case Gesture.Knot:
                    if (_moved)
                    {
                        // Snapping leaves out the dragged knot itself, so it does not land on its
                        // own place.
                        _snapped = Snap(_knotDown + (_pointerWorld - _downWorld), _dragKnot.Piece, _dragKnot.Line, _dragKnot.Knot);
                        var move = _snapped.At - _s.Doc.WorldOf(_dragKnot);

                        // A knot held is carried with the knots held with it.
                        if (_s.Doc.Knots.Count > 1) _s.Doc.MovePicked(move);
                        else _s.Doc.MoveKnot(_dragKnot, _snapped.At);
                    }
                    break;

                case Gesture.Handle:
                    if (_moved)
                    {
                        // A handle is held relative to its knot; Alt breaks a mirrored one.
                        _s.Doc.SetHandle(_dragKnot, _handleOut, _pointerWorld - _s.Doc.WorldOf(_dragKnot));
                        if (Alt)
                        {
                            var knot = _s.Doc.KnotOf(_dragKnot);
                            if (knot != null && knot.mode == "mirror") knot.mode = "free";
                        }
                    }
                    break;

                case Gesture.Move:
                    if (_moved)
                    {
                        // Free moves go by the change since the last event.
                        var deltaW = _pointerWorld - WorldAt(_lastPanel);

                        // Snapped an object to the grid: one object only, so a selection keeps its own relations.
                        if (_snap.Grid && !Alt && _s.Doc.Picked.Count == 1)
                        {
                            var id = First(_s.Doc.Picked);
                            var origin = _s.Doc.Map.Piece(id) is MapPiece mp ? new Vector2(mp.x, mp.y)
                                       : _s.Doc.Map.Thing(id) is MapThing th ? new Vector2(th.x, th.y) : Vector2.zero;
                            // With the grid on and one object picked, the place is worked out
                            // again from the press, snapped, and the move is what takes the object
                            // there.
                            deltaW = MapSnap.OnGrid(_downPlace + (_pointerWorld - _downWorld), _snap.Step) - origin;
                        }
                        _s.Doc.MovePicked(deltaW);
                    }
                    break;

                case Gesture.Size:
                    if (_moved) Resize(_sizePiece, _pointerWorld);
                    break;
            }

            // Hover is only tracked while nothing is dragged, or during a box pick.
            if (_gesture == Gesture.None || _gesture == Gesture.Box) Hover(now);
            _lastPanel = now;
        }

        void Up(PointerUpEvent e)
        {
            Look();
            _view.ReleasePointer(e.pointerId);

            switch (_gesture)
            {
                case Gesture.Box:
                    if (_moved)
                    {
                        // A box from press to release, ordered by Min and Max so any drag
                        // direction works. A box click that did not move only cleared the pick on
                        // the press.
                        var a = WorldAt(_downPanel);
                        var b = WorldAt(e.localPosition);
                        _s.Doc.PickIn(Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y)), Shift);
                        Picked();
                    }
                    break;
                case Gesture.Pan:
                    if (!_moved && _downButton == 1) Disarm();   // a right click that did not pan puts the tool down, as Escape does
                    break;
                case Gesture.Knot:
                case Gesture.Handle:
                case Gesture.Move:
                case Gesture.Size:
                    // Ends the drag as one undo step, and -1 forces a full rebuild on the next
                    // Update, since the drag's rebuilds were spaced out.
                    _s.Doc.EndDrag();
                    _builtVersion = -1;
                    Picked();
                    break;
            }
            _gesture = Gesture.None;
            // Clears the gold snap ring.
            _snapped = default;
        }

        /// <summary>Whether a piece is slow to build, so a drag of it is built again less often.</summary>
        bool Heavy(string id)
        {
            // These kinds are rebuilt less often while dragged.
            var piece = _s.Doc.Map.Piece(id);
            var kind = piece != null ? MapKinds.Find(piece.kind) : null;
            return kind != null && kind.Component is "Cliff" or "ForestArea" or "CastleWall" or "Building" or "CastleArea";
        }

        /// <summary>Any one of a set, or null.</summary>
        static string First(HashSet<string> set) { foreach (var x in set) return x; return null; }

        // ── Where a point lands: on the grid, a knot or a line, or where it is with Alt held.
        Snapped Snap(Vector2 at, string self = null, int line = -1, int knot = -1) =>
            Alt ? new Snapped() { At = at, Kind = SnapKind.None, Line = -1, Knot = -1 }
                : _snap.Snap(_s.Doc.Map, at, SnapPx * UnitsPerPx, self, line, knot);

        bool KnotAt(Vector2 panel, out KnotRef found)
        {
            found = default;
            // The reach is 8 × KnotScale panel pixels, squared. Each nearer knot narrows it, so
            // the nearest knot wins.
            var knotSize = 64 * KnotScale * KnotScale;  // how near the pointer takes a knot, squared
            bool hit = false;
            foreach (var piece in _s.Doc.Map.pieces)
            {
                if (piece.off) continue;
                for (int line = 0; line < piece.lines.Count; line++)
                    for (int i = 0; i < piece.lines[line].Count; i++)
                    {
                        var k = piece.lines[line].knots[i];
                        float d = (PanelOf(MapCurve.World(piece, new Vector2(k.x, k.y))) - panel).sqrMagnitude;
                        // Halving the squared distance gives the picked piece's knots a head
                        // start: one at 6 px (18) beats another at 5 px (25).
                        if (_s.Doc.Picked.Contains(piece.id)) d *= 0.5f;         // the picked one's knots are reached first
                        if (d < knotSize) { knotSize = d; found = new KnotRef(piece.id, line, i); hit = true; }
                    }
            }
            return hit;
        }

        /// <summary>A picked knot's own handle, nearest first: the two ends of a tangent, each its own knot's.</summary>
        bool HandleAt(Vector2 panel, out KnotRef found, out bool outSide)
        {
            // Only picked knots' handles can be grabbed, within HandlePx, and corner knots are
            // skipped.
            found = default;
            outSide = true;
            float best = HandlePx * HandlePx;
            bool hit = false;
            foreach (var r in _s.Doc.Knots)
            {
                var piece = _s.Doc.Map.Piece(r.Piece);
                var knot = _s.Doc.KnotOf(r);
                if (knot == null || knot.IsLine) continue;            // a corner has no handles
                // Handles are drawn from the resolved tangents, so an auto knot's computed handles
                // can be grabbed too.
                var resolved = MapCurve.Resolve(piece.lines[r.Line])[r.Knot];
                var at = MapCurve.World(piece, resolved.At);

                foreach (bool sideIsOut in new[] { true, false })
                {
                    var h = at + MapCurve.WorldDir(piece, sideIsOut ? resolved.Out : resolved.In);
                    float d = (PanelOf(h) - panel).sqrMagnitude;
                    if (d < best) { best = d; found = r; outSide = sideIsOut; hit = true; }
                }
            }
            return hit;
        }

        /// <summary>What is at a panel point: the nearest line first, then a thing, a spot, and the smallest closed area around it.</summary>
        string PieceAt(Vector2 panel, out int line, out int seg, out float t)
        {
            line = seg = -1;
            t = 0;
            var world = WorldAt(panel);
            // Lines are hit within LinePx panel pixels, measured in world units at the current
            // zoom. Pieces that are off are skipped here and among the areas.
            float half = LinePx * UnitsPerPx;
            string best = null;
            float bestD = half;

            foreach (var piece in _s.Doc.Map.pieces)
            {
                if (piece.off) continue;
                for (int j = 0; j < piece.lines.Count; j++)
                {
                    if (!MapCurve.Nearest(piece.lines[j], MapCurve.Local(piece, world), out int s, out float pos, out var near, out _)) continue;
                    float d = (MapCurve.World(piece, near) - world).magnitude;
                    if (d < bestD) { bestD = d; best = piece.id; line = j; seg = s; t = pos; }
                }
            }
            if (best != null) return best;

            // Things are hit within 12 px, and line-less spots within 16.8 px.
            float small = 12f * UnitsPerPx;
            foreach (var thing in _s.Doc.Map.things)
                if ((new Vector2(thing.x, thing.y) - world).magnitude < small) return thing.id;

            foreach (var piece in _s.Doc.Map.pieces)
                if (piece.lines.Count == 0 && (new Vector2(piece.x, piece.y) - world).magnitude < small * 1.4f) return piece.id;

            // Inside a closed area: the smallest, so one inside another can still be picked.
            string smallest = null;
            float area = float.MaxValue;
            foreach (var piece in _s.Doc.Map.pieces)
            {
                if (piece.off || piece.lines.Count == 0 || !piece.lines[0].closed) continue;
                if (!MapCurve.Inside(Outline(piece), world)) continue;

                // The area is scaled by scale squared, so an area of 10 at scale 2 counts 40.
                float size = Mathf.Abs(MapCurve.Area(piece.lines[0])) * piece.scale * piece.scale;
                if (size < area) { area = size; smallest = piece.id; }
            }
            return smallest;
        }

        /// <summary>Whether a knot is an open spline's own end: carried further by a click (<see cref="MapDoc.Extend"/>).</summary>
        bool EndOf(KnotRef k, out bool atEnd)
        {
            // Only open lines of spline kinds can be carried on. The last knot gives atEnd true
            // and the first gives false; a line of one knot counts as its end.
            atEnd = false;
            var piece = _s.Doc.Map.Piece(k.Piece);
            if (piece == null || k.Line >= piece.lines.Count || piece.lines[k.Line].closed) return false;
            var kind = MapKinds.Find(piece.kind);
            if (kind == null || kind.Lines != MapLines.Spline) return false;

            if (k.Knot == piece.lines[k.Line].Count - 1) { atEnd = true; return true; }
            return k.Knot == 0;
        }

        /// <summary>Whether the one picked piece, a sized spot with no line, is grabbed by its size handle.</summary>
        bool SizeAt(Vector2 panel, out string id)
        {
            // Only for a single picked spot with no line whose kind has a size or radius field,
            // within HandlePx of the handle.
            id = null;
            var piece = One();
            if (piece == null || piece.lines.Count > 0) return false;
            var kind = MapKinds.Find(piece.kind);
            if (kind == null || (kind.SizeField == null && kind.RadiusField == null)) return false;
            if ((PanelOf(SizeHandle(piece, kind)) - panel).sqrMagnitude > HandlePx * HandlePx) return false;
            id = piece.id;
            return true;
        }

        /// <summary>Where a sized piece's handle is: on its circle to the right, or at its box's upper right corner.</summary>
        Vector2 SizeHandle(MapPiece p, MapKind kind)
        {
            // A radius kind's handle sits on its circle due right, and a box kind's at its upper
            // right corner.
            var at = new Vector2(p.x, p.y);
            return kind.RadiusField != null ? at + new Vector2(SizeOf(p, kind).x, 0) : at + SizeOf(p, kind) * 0.5f;
        }

        /// <summary>How big a piece is: its radius twice over, or its size.</summary>
        /// <remarks>Taken from the prefab where the piece has not set it.</remarks>
        Vector2 SizeOf(MapPiece p, MapKind kind)
        {
            // The piece's own value comes first, then the prefab's. An unreadable radius gives 4,
            // and an unreadable or missing size gives 4 × 3.
            var field = kind.RadiusField ?? kind.SizeField;
            string value = p.Value(field) ?? KindValue(kind, field);
            if (kind.RadiusField != null)
                return float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float r)
                    ? new Vector2(r, r) : new Vector2(4, 4);
            try { var a = JArray.Parse(value ?? "[4, 3]"); return new Vector2((float)a[0], (float)a[1]); }
            catch (Exception) { return new Vector2(4, 3); }
        }

        /// <summary>A piece's size set to where the pointer is, about its middle, held to the grid.</summary>
        void Resize(string id, Vector2 world)
        {
            var piece = _s.Doc.Map.Piece(id);
            var kind = piece != null ? MapKinds.Find(piece.kind) : null;
            if (kind == null) return;

            var c = System.Globalization.CultureInfo.InvariantCulture;
            // The pointer's offset from the centre. A radius is its length; a box is twice each
            // side's offset, so it stays centred.
            var d = world - new Vector2(piece.x, piece.y);
            if (kind.RadiusField != null)
                _s.Doc.Set(id, kind.RadiusField, Mathf.Clamp(Snapped1(d.magnitude), 0.5f, 20).ToString("0.##", c));
            else
            {
                // For example, a pointer 3.2 right and 1.1 up on a 0.5 grid gives 6.4 and 2.2,
                // snapped to "[6.5, 2]". Each side is at least 0.5 and a radius is held to
                // 0.5..20.
                var size = new Vector2(Mathf.Max(0.5f, Mathf.Abs(d.x) * 2), Mathf.Max(0.5f, Mathf.Abs(d.y) * 2));
                _s.Doc.Set(id, kind.SizeField, "[" + Snapped1(size.x).ToString("0.##", c) + ", " + Snapped1(size.y).ToString("0.##", c) + "]");
            }
        }

        /// <summary>Held to the grid a step at a time, where it is on and Alt is not held.</summary>
        float Snapped1(float v) => !_snap.Grid || Alt ? v : Mathf.Max(_snap.Step, Mathf.Round(v / _snap.Step) * _snap.Step);

        // ── Drawing: a click puts a knot on, and a second click of a double click, Enter or the right button ends it.
        void Draws(Vector2 w, int clicks)
        {
            // The snap leaves out the knot about to be added, found by the line's knot count.
            var follows = _drawing?.id;
            var at = Snap(w, follows, 0, _drawing != null ? _drawing.lines[0].Count : -1).At;

            // A kind with no line is put down with one click. Shift keeps it armed for more.
            if (_armed.Lines == MapLines.None)
            {
                _s.Doc.AddPiece(_armed, at);
                Picked();
                if (!Shift) _armed = null;
                Palette();
                return;
            }

            // The first click starts the piece with its first knot.
            if (_drawing == null)
            {
                _drawing = _s.Doc.BeginPiece(_armed, at);
                Picked();
                return;
            }

            // A click near the first knot again, past three knots, ends it as a closed area.
            var first = MapCurve.World(_drawing, new Vector2(_drawing.lines[0].knots[0].x, _drawing.lines[0].knots[0].y));
            // A click within about 11.3 panel pixels of the first knot (128 squared) closes the
            // line, once it has three knots.
            if (_drawing.lines[0].Count >= 3 && (PanelOf(first) - PanelOf(at)).sqrMagnitude < 128)
            {
                FinishDrawing(closed: true);
                return;
            }

            if (clicks >= 2) { FinishDrawing(); return; }

            // Adds the knot after the last one and looks the piece up again by id.
            _s.Doc.Extend(_drawing.id, 0, true, at);
            _drawing = _s.Doc.Map.Piece(_drawing.id);
            Picked();
        }

        void FinishDrawing(bool closed = false)
        {
            // Clears _drawing before any early return, so a piece that has gone missing does not
            // leave the tool stuck mid-drawing.
            if (_drawing == null) return;
            var piece = _s.Doc.Map.Piece(_drawing.id);
            var kind = MapKinds.Find(_drawing.kind);
            _drawing = null;
            if (piece == null || kind == null) return;

            _s.Doc.Step(m =>
            {
                var line = piece.lines[0];
                // Closed when asked, when the kind is always closed, or when it is not a spline,
                // but only with three or more knots.
                if (closed || kind.Closed || kind.Lines != MapLines.Spline) line.closed = line.Count >= 3;
                // Moves the piece's place to its middle and keeps the knots where they are in the
                // world.
                MapCurve.Repivot(piece, MapCurve.Middle(piece));
                return true;
            });

            // A piece with fewer knots than its kind needs is deleted by picking it and deleting
            // the pick, with a toast.
            if (piece.lines[0].Count < kind.Least)
            {
                _s.Doc.Pick(piece.id);
                _s.Doc.DeletePicked();
                Toast($"A {kind.Title.ToLowerInvariant()} needs {kind.Least} knots");
            }
            else _s.Doc.Pick(piece.id);

            // Shift keeps the kind armed for the next piece.
            if (!Shift) _armed = null;
            Palette();
            Picked();
        }

        /// <summary>
        /// A knot's piece counts before a line, thing or area under it.
        /// </summary>
        void Hover(Vector2 panel) => _hoverId = KnotAt(panel, out var k) ? k.Piece : PieceAt(panel, out _, out _, out _);

        // ── What is drawn, one frame at a time. Most frames nothing has changed, so the outline of each line is remembered and
        // worked out again only when its own numbers change.
        List<Vector2> Outline(MapPiece p, int line = 0)
        {
            // Keyed per line, the first one by the piece's id alone.
            string key = line == 0 ? p.id : p.id + "#" + line;
            // The hash covers place, turn, scale, closedness and every knot's position, handles
            // and mode, so any change to these redraws the line.
            int hash = Hash(p, line);
            if (_drawn.TryGetValue(key, out var hit) && hit.hash == hash) return hit.world;

            // Filled in place: the list is made once, not again with every change to the map.
            var world = hit.world ?? new List<Vector2>();
            MapCurve.WorldLine(p, p.lines[line], 12, world);
            _drawn[key] = (hash, world, Box(world));
            return world;
        }

        /// <summary>The box of one of a piece's lines, for culling it without redoing that.</summary>
        Rect BoxOf(MapPiece p, int line)
            => _drawn.TryGetValue(line == 0 ? p.id : p.id + "#" + line, out var hit) ? hit.box : default;

        static Rect Box(List<Vector2> pts)
        {
            // An empty list gives an empty rect.
            if (pts.Count == 0) return default;
            float lo = pts[0].x, hi = lo, bot = pts[0].y, top = bot;
            foreach (var v in pts) { lo = Mathf.Min(lo, v.x); hi = Mathf.Max(hi, v.x);
                                     bot = Mathf.Min(bot, v.y); top = Mathf.Max(top, v.y); }
            return Rect.MinMaxRect(lo, bot, hi, top);
        }

        static int Hash(MapPiece p, int line)
        {
            // Combined by multiplying by 31 and adding; overflow wraps, since C# arithmetic is
            // unchecked by default.
            int h = p.x.GetHashCode() * 31 + p.y.GetHashCode();
            h = h * 31 + p.turn.GetHashCode();
            h = h * 31 + p.scale.GetHashCode();
            var l = p.lines[line];
            h = h * 31 + (l.closed ? 1 : 0);
            foreach (var k in l.knots) { h = h * 31 + k.x.GetHashCode(); h = h * 31 + k.y.GetHashCode();
                                         h = h * 31 + k.outX.GetHashCode(); h = h * 31 + k.outY.GetHashCode();
                                         h = h * 31 + k.inX.GetHashCode(); h = h * 31 + k.inY.GetHashCode();
                                         h = h * 31 + (k.mode?.GetHashCode() ?? 0); }
            return h;
        }

        // ── Painting.
        /// <summary>The map over the world: the ground's edge, every piece's lines or spot, the things, and what the pointer is doing.</summary>
        void Draw(MeshGenerationContext mgc)
        {
            // Nothing is drawn before Begin, without a map or camera, or while the map is tried.
            // Look runs first so every conversion below uses this frame's camera.
            if (!_begun || Map == null || Cam == null || _playing) return;
            Look();
            var p = mgc.painter2D;
            var seen = Seen();

            var ground = Ground();
            // The ground's edge, dashed, closed by repeating its first corner.
            Dashed(p, new[]
            {
                new Vector2(ground.xMin, ground.yMin), new Vector2(ground.xMax, ground.yMin),
                new Vector2(ground.xMax, ground.yMax), new Vector2(ground.xMin, ground.yMax),
                new Vector2(ground.xMin, ground.yMin)
            }, new Color(0.84f, 0.85f, 0.87f, 0.35f), 1);

            foreach (var piece in Map.pieces)
            {
                var kind = MapKinds.Find(piece.kind);
                if (kind == null) continue;
                bool picked = Doc.Picked.Contains(piece.id), hovered = piece.id == _hoverId;
                var c = GroupColour(kind.Group);
                // Pieces left out are drawn at 30% alpha.
                if (piece.off) c.a = 0.3f;

                for (int line = 0; line < piece.lines.Count; line++)
                {
                    // The outline is taken before the cull test, because BoxOf reads the box that
                    // Outline caches.
                    var world = Outline(piece, line);
                    if (!seen.Overlaps(BoxOf(piece, line))) continue;
                    // Picked lines are drawn 2.5 px wide, hovered ones 2 and the rest 1.5, each
                    // over a shade 2 px wider.
                    float width = picked ? 2.5f : hovered ? 2f : 1.5f;
                    Polyline(p, world, Shade, width + 2);
                    Polyline(p, world, picked ? Picked_ : hovered ? Hovered : c, width);
                }
                if (piece.lines.Count == 0) Spot(p, piece, kind, c, picked, hovered);
                // Knots are shown for a picked piece, or for one with a picked knot.
                if (picked || Doc.Knots.Exists(k => k.Piece == piece.id)) Knots(p, piece);
            }

            foreach (var t in Map.things) Thing(p, t);

            if (_snapped.Kind == SnapKind.Knot || _snapped.Kind == SnapKind.Line || _snapped.Kind == SnapKind.Thing)
                Ring(p, PanelOf(_snapped.At), 7, Gold, 1.5f);

            // The pick box is drawn straight in panel pixels, from the press to the last move.
            if (_gesture == Gesture.Box && _moved)
            {
                var a = _downPanel;
                var b = _lastPanel;
                p.strokeColor = Picked_;
                p.lineWidth = 1;
                p.BeginPath();
                p.MoveTo(a);
                p.LineTo(new Vector2(b.x, a.y));
                p.LineTo(b);
                p.LineTo(new Vector2(a.x, b.y));
                p.ClosePath();
                p.Stroke();
            }

            // The next run of the line being drawn, from its last knot to the pointer.
            if (_drawing != null)
            {
                // The dashed run goes from the last knot to where the pointer would snap.
                var d = Map.Piece(_drawing.id);
                if (d != null && d.lines.Count > 0 && d.lines[0].Count > 0)
                {
                    var last = d.lines[0].knots[d.lines[0].Count - 1];
                    var from = MapCurve.World(d, new Vector2(last.x, last.y));
                    Dashed(p, new[] { from, Snap(_pointerWorld, d.id, 0).At }, Gold, 1.5f);
                }
            }

            // A gold ring at the pointer while a thing or a line-less kind waits to be put down.
            if (_placing != null || _armed != null && _armed.Lines == MapLines.None)
                Ring(p, PanelOf(_pointerWorld), 6, Gold, 1.5f);
        }

        Rect Seen()
        {
            // The world under the whole root, padded by 4 units. Min and Max keep it right despite
            // panel y running down.
            var a = WorldAt(Vector2.zero);
            var b = WorldAt(new Vector2(_root.layout.width, _root.layout.height));
            float pad = 4;
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x) - pad, Mathf.Min(a.y, b.y) - pad,
                                   Mathf.Max(a.x, b.x) + pad, Mathf.Max(a.y, b.y) + pad);
        }

        // One path with round joins, so a bent stroke has no kink at its joints.
        void Polyline(Painter2D p, List<Vector2> world, Color c, float width)
        {
            // Fewer than two points draw nothing.
            if (world.Count < 2) return;
            p.strokeColor = c;
            p.lineWidth = width;
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            p.MoveTo(PanelOf(world[0]));
            for (int i = 1; i < world.Count; i++) p.LineTo(PanelOf(world[i]));
            p.Stroke();
        }

        /// <summary>A dashed line through the points in turn.</summary>
        void Dashed(Painter2D p, IReadOnlyList<Vector2> world, Color c, float width)
        {
            // Dashes are 6 panel pixels every 11, so they look the same at any zoom. A 30 px run
            // gets dashes from 0, 11 and 22, the last cut at 28.
            p.strokeColor = c;
            p.lineWidth = width;
            for (int i = 0; i + 1 < world.Count; i++)
            {
                var a = PanelOf(world[i]);
                var b = PanelOf(world[i + 1]);
                var span = b - a;
                float len = span.magnitude;
                for (float d = 0; d < len; d += 11)
                {
                    p.BeginPath();
                    p.MoveTo(Vector2.Lerp(a, b, d / len));
                    p.LineTo(Vector2.Lerp(a, b, Mathf.Min(len, d + 6) / len));
                    p.Stroke();
                }
            }
        }

        static void Ring(Painter2D p, Vector2 at, float r, Color c, float width)
        {
            // A full turn, stroked as a circle.
            p.strokeColor = c;
            p.lineWidth = width;
            p.BeginPath();
            p.Arc(at, r, Angle.Turns(0), Angle.Turns(1));
            p.Stroke();
        }

        static void Square(Painter2D p, Vector2 at, float half, Color fill, Color edge)
        {
            // Filled, then edged with a 1.5 px line.
            p.fillColor = fill;
            p.strokeColor = edge;
            p.lineWidth = 1.5f;
            p.BeginPath();
            p.MoveTo(at + new Vector2(-half, -half));
            p.LineTo(at + new Vector2(half, -half));
            p.LineTo(at + new Vector2(half, half));
            p.LineTo(at + new Vector2(-half, half));
            p.ClosePath();
            p.Fill();
            p.Stroke();
        }

        /// <summary>A piece's knots as squares, with a picked knot's handles, in panel space.</summary>
        void Knots(Painter2D p, MapPiece piece)
        {
            for (int line = 0; line < piece.lines.Count; line++)
            {
                var route = piece.lines[line];
                // Knots and handles are drawn at their resolved places, so auto knots show their
                // computed handles.
                var carried = MapCurve.Resolve(route);
                for (int i = 0; i < route.Count; i++)
                {
                    var at = PanelOf(MapCurve.World(piece, carried[i].At));
                    bool picked = _s.Doc.Knots.Contains(new KnotRef(piece.id, line, i));

                    if (picked && !route.knots[i].IsLine)
                        foreach (var tangent in new[] { carried[i].In, carried[i].Out })
                        {
                            var handle = PanelOf(MapCurve.World(piece, carried[i].At + tangent));
                            p.strokeColor = Picked_; p.lineWidth = 1;
                            p.BeginPath(); p.MoveTo(at); p.LineTo(handle); p.Stroke();
                            // An auto knot's handle dots are dark; others are filled with the pick
                            // colour.
                            p.fillColor = route.knots[i].IsAuto ? KnotFill : Picked_;   // an auto knot's handles are hollow
                            p.BeginPath(); p.Arc(handle, HandlePx / 2, Angle.Turns(0), Angle.Turns(1)); p.Fill();
                            Ring(p, handle, HandlePx / 2, Picked_, 1);
                        }

                    // Knot squares are 4.5 or 3.5 px half-wide, times KnotScale, and a picked knot
                    // is filled with the pick colour.
                    Square(p, at, (picked ? 4.5f : 3.5f) * KnotScale, picked ? Picked_ : KnotFill, picked ? Hovered : Picked_);

                    // An open line's ends are ringed.
                    if (!route.closed && (i == 0 || i == route.Count - 1))
                        Ring(p, at, 7, new Color(Picked_.r, Picked_.g, Picked_.b, 0.5f), 1);
                }
            }
        }

        /// <summary>A spot: its shape around it, and its little diamond.</summary>
        void Spot(Painter2D p, MapPiece piece, MapKind kind, Color c, bool picked, bool hovered)
        {
            // The diamond marks the place; radius and size kinds also get their outline.
            var at = PanelOf(new Vector2(piece.x, piece.y));
            var col = picked ? Picked_ : hovered ? Hovered : c;

            if (kind.RadiusField != null || kind.SizeField != null)
            {
                var s = SizeOf(piece, kind);
                var ring = new List<Vector2>();
                // Radius kinds and GroundArea or Hill draw an ellipse (the radius, or half the
                // size, on each axis). Other sized kinds draw a box. Point 32 repeats point 0 to
                // close the ring.
                if (kind.RadiusField != null || kind.Component is "GroundArea" or "Hill")
                    for (int k = 0; k <= 32; k++)
                    {
                        float a = Mathf.PI * 2 * k / 32;
                        var r = kind.RadiusField != null ? s : s * 0.5f;
                        ring.Add(new Vector2(piece.x + Mathf.Cos(a) * r.x, piece.y + Mathf.Sin(a) * r.y));
                    }
                else
                {
                    var r = s * 0.5f;
                    var at0 = new Vector2(piece.x, piece.y);
                    ring.Add(at0 + new Vector2(-r.x, -r.y));
                    ring.Add(at0 + new Vector2(r.x, -r.y));
                    ring.Add(at0 + new Vector2(r.x, r.y));
                    ring.Add(at0 + new Vector2(-r.x, r.y));
                    ring.Add(at0 + new Vector2(-r.x, -r.y));
                }
                Polyline(p, ring, Shade, 3f);
                Polyline(p, ring, col, picked ? 2f : 1.2f);
                if (picked) Square(p, PanelOf(SizeHandle(piece, kind)), 4, Gold, Hovered);
            }

            p.fillColor = picked ? Picked_ : KnotFill;
            p.strokeColor = col;
            p.lineWidth = 1.5f;
            p.BeginPath();
            p.MoveTo(at + new Vector2(0, -6)); p.LineTo(at + new Vector2(6, 0));
            p.LineTo(at + new Vector2(0, 6));  p.LineTo(at + new Vector2(-6, 0));
            p.ClosePath();
            p.Fill();
            p.Stroke();
        }

        void Thing(Painter2D p, MapThing t)
        {
            // The same colours as the palette's groups, by the id's prefix.
            var at = PanelOf(new Vector2(t.x, t.y));
            bool picked = _s.Doc.Picked.Contains(t.id), hovered = t.id == _hoverId;
            var c = t.thing.StartsWith("person/", StringComparison.Ordinal) ? new Color(0.86f, 0.7f, 0.5f)
                  : t.thing.StartsWith("beast/", StringComparison.Ordinal) ? new Color(0.7f, 0.82f, 0.56f)
                  : t.thing.StartsWith("prop/", StringComparison.Ordinal) ? new Color(0.7f, 0.66f, 0.6f)
                  : new Color(0.82f, 0.76f, 0.5f);
            var col = picked ? Picked_ : hovered ? Hovered : c;
            if (t.off) col.a = 0.35f;

            if (MapLiving.IsLiving(t.thing))
            {
                // A circle, and a short line for which way it faces.
                p.fillColor = KnotFill;
                p.BeginPath();
                p.Arc(at, 6, Angle.Turns(0), Angle.Turns(1));
                p.Fill();
                Ring(p, at, 6, col, picked ? 2f : 1.5f);
                // The turn is anticlockwise in the world; panel y runs down, so sine is negated.
                // At 90° the tick points up the screen, SnapPx long.
                float a = t.turn * Mathf.Deg2Rad;
                p.BeginPath();
                p.MoveTo(at);
                p.LineTo(at + new Vector2(Mathf.Cos(a), -Mathf.Sin(a)) * SnapPx);
                p.Stroke();
                return;
            }

            // A prop or an item: a small square.
            Square(p, at, picked ? 4.5f : 3.5f, picked ? Picked_ : KnotFill, col);
        }

        // ── Names over people and beasts, and over what is picked or under the pointer.
        void Labels()
        {
            // Put reuses pooled labels in order, making more only when needed, and sets each one 9
            // px right of and 8 px above its point.
            int used = 0;
            void Put(Vector2 world, string text, bool strong)
            {
                if (used >= _labelPool.Count)
                {
                    var l = BenchLook.Text("", "m-tag");
                    l.pickingMode = PickingMode.Ignore;
                    _labels.Add(l);
                    _labelPool.Add(l);
                }
                var at = PanelOf(world);
                var label = _labelPool[used++];
                label.text = text;
                label.style.left = at.x + 9; label.style.top = at.y - 8;
                label.EnableInClassList("strong", strong);
                label.style.display = DisplayStyle.Flex;
            }

            if (!_playing && _s.Doc.Map != null && Cam != null)
            {
                Look();
                var seen = Seen();
                foreach (var t in _s.Doc.Map.things)
                {
                    // Things are named when living, picked or hovered, only while in view. A count
                    // above one is added, as in "x ×3".
                    bool named = MapLiving.IsLiving(t.thing) || _s.Doc.Picked.Contains(t.id) || t.id == _hoverId;
                    if (named && seen.Contains(new Vector2(t.x, t.y)) && used < 64)
                        Put(new Vector2(t.x, t.y), t.count > 1 ? Bare(t.thing) + " ×" + t.count : Bare(t.thing),
                            _s.Doc.Picked.Contains(t.id));
                }
                foreach (var piece in _s.Doc.Map.pieces)
                {
                    // Pieces are named only when picked or hovered, with no view test. Labels stop
                    // at 64 in all.
                    if (!_s.Doc.Picked.Contains(piece.id) && piece.id != _hoverId) continue;
                    if (used >= 64) break;
                    Put(Anchor(piece), Title(piece), _s.Doc.Picked.Contains(piece.id));
                }
            }

            // Labels not used this frame are hidden rather than removed.
            for (int i = used; i < _labelPool.Count; i++) _labelPool[i].style.display = DisplayStyle.None;
        }

        /// <summary>A thing's id without its kind's: how the map shows what it is.</summary>
        static string Bare(string thing) => thing.Substring(thing.IndexOf('/') + 1).Replace('_', ' ');

        /// <summary>Where a piece's name goes: its first knot, or its place without one.</summary>
        static Vector2 Anchor(MapPiece p)
        {
            // A piece with no line, or an empty first line, is named at its place.
            if (p.lines.Count == 0 || p.lines[0].Count == 0) return new Vector2(p.x, p.y);
            var k = p.lines[0].knots[0];
            return MapCurve.World(p, new Vector2(k.x, k.y));
        }

        /// <summary>
        /// The piece's own label, else its kind's title, else the raw kind id.
        /// </summary>
        static string Title(MapPiece p) =>
            !string.IsNullOrWhiteSpace(p.label) ? p.label : (MapKinds.Find(p.kind)?.Title ?? p.kind);

        /// <summary>
        /// Both are null before Begin.
        /// </summary>
        MapDoc Doc => _s?.Doc;
        MapFile Map => _s?.Doc?.Map;

        /// <summary>The ground shown and played on: the map's own, or that of the map it is built over.</summary>
        Rect Ground()
        {
            // The map's own ground applies only when both halves are above 0. Half sizes 20 and 15
            // at (5, 0) give x -15..25 and y -15..15.
            var m = Map;
            if (m != null && m.halfW > 0 && m.halfH > 0)
                return new Rect(m.x - m.halfW, m.y - m.halfH, m.halfW * 2, m.halfH * 2);
            // Otherwise the base map's ground, or the ring arena's when there is no base.
            var b = _s?.Base ?? ArenaMap.Ring;
            return new Rect(b.Centre.x - b.HalfW, b.Centre.y - b.HalfH, b.HalfW * 2, b.HalfH * 2);
        }

        /// <summary>Frames what is picked, or the whole ground with nothing picked.</summary>
        void Frame()
        {
            Look();
            var ground = Ground();
            bool any = false;
            foreach (var id in Doc.Picked)
            {
                // Pieces add their bounds and things a 6 × 6 box; anything with no width is
                // skipped. With nothing picked the whole ground is framed.
                var b = Map.Piece(id) is MapPiece p ? MapCurve.Bounds(p, 2)
                      : Map.Thing(id) is MapThing t ? new Rect(t.x - 3, t.y - 3, 6, 6) : default;
                if (b.width <= 0) continue;
                ground = any ? Rect.MinMaxRect(Mathf.Min(ground.xMin, b.xMin), Mathf.Min(ground.yMin, b.yMin),
                                               Mathf.Max(ground.xMax, b.xMax), Mathf.Max(ground.yMax, b.yMax)) : b;
                any = true;
            }

            var f = Camera.CameraMovement.Active;
            var cam = Cam;
            if (f == null || cam == null) return;
            _at = ground.center;
            // Fits 0.6 of the height, or of the width divided by the aspect, at least 4. Picked
            // bounds 40 × 20 at aspect 1.78 and base 10 give 13.5 and a zoom of about 0.74.
            float fit = Mathf.Max(ground.height * 0.6f, ground.width * 0.6f / Mathf.Max(0.3f, cam.aspect), 4);
            _zoom = Mathf.Clamp(f.BaseSize / fit, FarZoom, NearZoom);
        }

        /// <summary>
        /// The Command keys count as Ctrl.
        /// </summary>
        static bool Ctrl => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                         || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
        static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        static bool Alt => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        // ── The tool's own keys: while it is up and nothing else has the keyboard.
        bool Typing
        {
            get
            {
                // A key into a field belongs to it rather than to the tool.
                var f = _root?.panel?.focusController?.focusedElement as VisualElement;
                // True while a text field, or anything inside one, has focus.
                return f is TextField || f?.GetFirstAncestorOfType<TextField>() != null;
            }
        }
        void Keys()
        {
            // Keys typed into a field never reach the tool.
            if (Typing) return;

            if (Input.GetKeyDown(KeyCode.F5)) { Play(); return; }   // a try at the map
            // Escape undoes one level per press: it cancels a drag, else puts down the tool, else
            // clears the pick.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // One step back at a time: a drag, then what is armed or being drawn, then what is picked.
                if (Doc.Dragging) Doc.CancelDrag();
                else if (_drawing != null || _armed != null || _placing != null) Disarm();
                else Doc.PickNone();
                _gesture = Gesture.None;
                Picked();
                return;
            }

            // Every Ctrl combination returns here, so Ctrl+C never also opens or closes a line.
            // Ctrl+Shift+Z also redoes.
            if (Ctrl)
            {
                if (Input.GetKeyDown(KeyCode.Z)) { if (Shift) Redo(); else Undo(); return; }
                if (Input.GetKeyDown(KeyCode.Y)) { Redo(); return; }
                if (Input.GetKeyDown(KeyCode.S)) { Save(); return; }
                if (Input.GetKeyDown(KeyCode.C)) { Copy(); return; }
                if (Input.GetKeyDown(KeyCode.X)) { Copy(); Delete(); return; }
                if (Input.GetKeyDown(KeyCode.V)) { Paste(); return; }
                if (Input.GetKeyDown(KeyCode.D)) { Duplicate(); return; }
                if (Input.GetKeyDown(KeyCode.A))
                {
                    // Ctrl+A adds straight into the pick set, so it makes no undo step.
                    foreach (var p in _s.Doc.Map.pieces) _s.Doc.Picked.Add(p.id);
                    foreach (var t in _s.Doc.Map.things) _s.Doc.Picked.Add(t.id);
                    Picked();
                }
                return;
            }

            if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace)) { Delete(); return; }
            if (Input.GetKeyDown(KeyCode.F)) { Frame(); return; }
            // G flips the grid, the same as the Grid button, though the button is not relit.
            if (Input.GetKeyDown(KeyCode.G)) { _snap.Grid = !_snap.Grid; return; }
            // A knot's tangent modes: 1 auto, 2 corner, 3 mirrored, 4 free, and C opens or closes a line.
            if (Input.GetKeyDown(KeyCode.Alpha1)) { Mode(""); return; }
            if (Input.GetKeyDown(KeyCode.Alpha2)) { Mode("line"); return; }
            if (Input.GetKeyDown(KeyCode.Alpha3)) { Mode("mirror"); return; }
            if (Input.GetKeyDown(KeyCode.Alpha4)) { Mode("free"); return; }
            if (Input.GetKeyDown(KeyCode.C)) { CloseLine(); return; }

            // Turns the picked pieces and things fifteen degrees at a press.
            if (Input.GetKeyDown(KeyCode.Q)) { TurnPicked(15); return; }
            if (Input.GetKeyDown(KeyCode.E)) { TurnPicked(-15); return; }

            // Enter ends the line being drawn, left open.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { FinishDrawing(); return; }

            // Tab hides and shows the panels.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // The side panel follows the left one's state, so both are always shown or hidden
                // together.
                bool open = _left.style.display != DisplayStyle.None;
                _left.style.display = _side.style.display = open ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        // ── The document's own steps: each one a `MapDoc` action, so Ctrl+Z takes them back.
        void Undo() { if (Doc.Undo()) Picked(); }
        /// <summary>
        /// The side panel is refreshed only when there was a step to take.
        /// </summary>
        void Redo() { if (Doc.Redo()) Picked(); }
        /// <summary>
        /// Picked knots are deleted first. The document may refuse and say why, which is shown as a
        /// toast; pieces and things are deleted only when no knot is picked.
        /// </summary>
        void Delete()
        {
            // Picked knots go first, then picked pieces and things.
            if (_s.Doc.Knots.Count > 0) { var err = _s.Doc.DeleteKnots(); if (err != null) Toast("Not deleted: " + err); }
            else if (_s.Doc.Picked.Count > 0) _s.Doc.DeletePicked();
            Picked();
        }

        /// <summary>A tangent mode for the picked knots: <c>""</c> auto, <c>"line"</c> a corner, <c>"mirror"</c> or <c>"free"</c>.</summary>
        void Mode(string mode)
        {
            // Applies to every picked knot; with none picked, a toast explains the keys.
            if (_s.Doc.Knots.Count == 0) { Toast("Pick a knot first: its tangents are kept as auto (1), a corner (2), mirrored (3) or free (4)"); return; }
            _s.Doc.SetMode(mode);
            Picked();
        }

        /// <summary>Opens or closes the picked piece's line, where it is a spline.</summary>
        void CloseLine()
        {
            var p = One();
            if (p == null || p.lines.Count == 0) return;
            var kind = MapKinds.Find(p.kind);
            if (kind == null || kind.Lines != MapLines.Spline) return;
            _s.Doc.SetClosed(p.id, 0, !p.lines[0].closed);
            Picked();
        }

        /// <summary>Turns the picked pieces and things, and the thing waiting to be put down.</summary>
        void TurnPicked(float by)
        {
            // Loops over a copy of the picked ids. Each turn is set absolutely, from the current
            // turn plus the step; Q adds 15° anticlockwise.
            foreach (var id in new List<string>(Doc.Picked))
            {
                // A footprint is given a line first, so it has something to turn.
                if (Map.Piece(id) is MapPiece fp && MapKinds.Find(fp.kind) is MapKind fk)
                    if (fk.Lines == MapLines.Footprint) Footprinted(fp, fk);
                float from = Map.Piece(id) is MapPiece p ? p.turn : Map.Thing(id) is MapThing t ? t.turn : 0;
                Doc.Turn(id, from + by);
            }
            // The thing waiting to be put down turns too, wrapped into 0..360, so 350 + 15 gives
            // 5.
            if (_placing != null) _placeTurn = Mathf.Repeat(_placeTurn + by, 360);
        }

        void Copy()
        {
            // The document gives null when there is nothing to copy; otherwise the text goes to
            // the system clipboard.
            var text = Doc.Copy();
            if (text != null) { UnityEngine.GUIUtility.systemCopyBuffer = text; Toast("Copied " + Doc.Picked.Count); }
        }

        void Paste()
        {
            var text = UnityEngine.GUIUtility.systemCopyBuffer;
            // Text the document does not recognise as map clipboard text is ignored. Pasted pieces
            // go at the pointer's world place.
            if (!MapDoc.IsClip(text)) return;
            var made = Doc.Paste(text, _pointerWorld);
            Toast(made.Count > 0 ? $"Pasted {made.Count}" : "Nothing on the clipboard is map pieces");
            Picked();
        }

        void Duplicate()
        {
            // Copies are offset 2 right and 2 down in world units.
            if (_s.Doc.Duplicate(new Vector2(2, -2)).Count > 0) Picked();
        }

        // ── Saving and leaving.
        void Save()
        {
            // The map's name is set from the session first, so the file always carries the name it
            // is saved under.
            _s.Doc.Map.name = _s.Name;
            var err = _s.Save();
            Toast(err == null ? "Saved " + MapText.FileOf(_s.Name) : "Not saved: " + err);
            State();
        }

        void Back()
        {
            // With changes not saved, a modal offers to leave them or save first; otherwise the
            // editor leaves at once.
            if (Doc.Unsaved)
            {
                var m = new BenchModal(_root, "Back to the bench?", 460);
                m.Body.Add(BenchLook.Text("The map has changes not saved.", "b-hint"));
                m.Button("Leave them", () => { m.Close(); _s.Leave(); });
                m.Button("Save and go", () => { m.Close(); Save(); _s.Leave(); }, "primary");
                return;
            }
            _s.Leave();
        }

        /// <summary>
        /// Silently skipped before the page exists.
        /// </summary>
        void Toast(string text) { if (_root != null) BenchToast.Say(_root, text); }

        // ── Walking and fighting on the map as it stands.
        bool _playing;
        Vector2 _at;                    // where the camera looks while editing
        /// <summary>
        /// The local fighter whose driver was swapped, and the driver to give back.
        /// </summary>
        PlayerMovement _own;
        Player.ICharacterDriver _ownWas;

        /// <summary>Tries the map: the editor hides, the map is built as it stands, and the player's fighter is put
        /// where the camera looked, or in the middle of the ground where that cannot be walked on.</summary>
        void Play()
        {
            // A second call while trying does nothing.
            if (_playing) return;

            _playing = true;

            Disarm();
            Doc.PickNone();
            // The look point is kept before Hold(false) gives the camera and the fighter back.
            var was = _at;
            Hold(false);
            Zenrilin.ZenrilinLook.Far(false);
            _root.style.display = DisplayStyle.None;
            var body = Net.Roster.Local?.Body;
            if (body != null)
            {
                // The fighter goes where the camera looked when that is walkable, else to the
                // ground's centre, keeping its own z.
                var put = Core.NavGrid.Walkable(was) ? was : Ground().center;
                body.transform.position = new Vector3(put.x, put.y, body.transform.position.z);
            }

            // Turns on people and items for the build, and builds from a copy of the map's scene,
            // base, ground and pieces.
            _s.Built.People = _s.Built.Items = true;
            _s.Built.Built = new MapFile() { scene = Map.scene, bare = Map.bare,
                halfW = Map.halfW, halfH = Map.halfH, x = Map.x, y = Map.y, pieces = Map.Copy().pieces };
            _s.Rebuild();
            _playStarted = Time.unscaledTime;
        }

        /// <summary>When the try at the map began.</summary>
        float _playStarted;

        /// <summary>Back from a try at the map to editing it.</summary>
        void StopPlaying()
        {
            // A stop within 0.3 s of starting is ignored. Afresh is then left to set the session
            // back up for editing.
            if (!_playing || Time.unscaledTime - _playStarted < 0.3f) return;   // the press that started it is not a stop
            _playing = false;
            _root.style.display = DisplayStyle.Flex;
            _s.Afresh();
        }

        /// <summary>Said when a fighter falls while the map is tried.</summary>
        public void Fell() => Toast("Fallen: back to editing");

        /// <summary>Puts the camera where it is asked, picks a piece or one of its knots, and opens a page of the left.</summary>
        public void Show(Vector2 at, float zoom, string pick = null, int knot = -1, int tab = 0)
        {
            // The zoom is clamped to the range, and the tab index to the three tabs.
            _at = at;
            _zoom = Mathf.Clamp(zoom, FarZoom, NearZoom);
            _tab = (Tab)Mathf.Clamp(tab, 0, 2);
            Left();
            Doc.PickNone();
            if (pick != null && knot >= 0) Doc.PickKnot(new KnotRef(pick, 0, knot));
            else if (pick != null) Doc.Pick(pick);
            Picked();
        }

        /// <summary>
        /// The same as the Walkable button, without relighting it.
        /// </summary>
        public void ShowWalkable(bool on) => Walkable(on);

        /// <summary>Arms a kind of piece by its id, so the next click draws it.</summary>
        public void ArmForShots(string kind)
        {
            // Arms the kind without finishing a drawing or clearing a thing waiting to be put
            // down. An unknown id leaves nothing armed.
            _armed = MapKinds.Find(kind);
            Palette();
        }

        /// <summary>Sets where the pointer is in the world.</summary>
        public void PointerAt(Vector2 world) => _pointerWorld = world;

        /// <summary>
        /// The editor's page root, null before Begin.
        /// </summary>
        public UnityEngine.UIElements.VisualElement Root => _root;
    }
}

using System.Collections.Generic;
using Audio;
using Core;
using Environment;
using Interaction;
using Net.Admin;
using Player;
using Story;
using UnityEngine;
using UnityEngine.UI;
using World;

namespace UI.Pixel
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// The full-screen map. It paints the known world, the pins, the zone names and the active quests
    /// into one texture and lets the player pan, zoom, pick quests and set a waypoint.
    /// </summary>
    public class MapScreen : MonoBehaviour
    {
        #region Open state, for the brain's obstacle check

        public static bool IsOpen { get; private set; }

        public static int ClosedAt { get; private set; } = -1;

        /// <summary>
        /// True while the map covers the game: while it is open and while it shrinks away afterwards.
        /// Reading it costs one bool, so it can be asked every frame.
        /// </summary>
        public static bool Covering { get; private set; }

        private void Cover(bool cover)
        {
            // Without this guard, a second cover would save the already-zeroed mask, and
            // uncovering would then leave the camera drawing nothing.
            if (cover == Covering) {
                return;
            }
            Covering = cover;
            if (cover) {
                _hidden = Camera.main;
                if (_hidden != null) {
                    _hiddenMask = _hidden.cullingMask;
                    // A mask of 0 stops the main camera from drawing the world while the map
                    // covers it; the saved mask is restored when the cover lifts.
                    _hidden.cullingMask = 0;
                }
            } else if (_hidden != null) {
                _hidden.cullingMask = _hiddenMask;
                _hidden = null;
            }
        }

        /// <summary>
        /// Where the player asked to be guided to. Right-clicking the map sets it, and right-clicking a
        /// waypoint pin clears it.
        /// </summary>
        public static Vector2? Waypoint { get; private set; }

        /// <summary>
        /// While Zenrilin mode or the capture chest is active, the whole map counts as known.
        /// </summary>
        public static bool Whole => Zenrilin.ZenrilinMode.Active || Modes.Brawl.CaptureChest.Active;

        #endregion

        private static MapScreen _instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            IsOpen = false;
            ClosedAt = -1;
            Waypoint = null;
            _instance = null;
        }

        /// <summary>
        /// Creates the map screen once, after the first scene has loaded, and keeps it across scenes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Appear()
        {
            // Headless runs never open a window; skip all the canvas work.
            if (Core.Headless.Active) {
                return;
            }
            // The screen persists across scenes, so a second AfterSceneLoad call must not create
            // another one.
            if (_instance != null) {
                return;
            }
            GameObject made = new GameObject("Map Screen");
            DontDestroyOnLoad(made);
            made.AddComponent<MapScreen>();
        }

        private void Awake()
        {
            _instance = this;
            _canvas = PixelCanvas.Make("Map Canvas", 38, false);
            _canvas.transform.SetParent(transform, false);
            _image = PixelUI.Picture("Map", _canvas.Content, null, false);
            _image.enabled = false;
            // These subscriptions are removed in OnDestroy.
            Building.Settled += OnBuilt;
            Cliff.Laid += OnRockLaid;
        }

        /// <summary>
        /// A building changed this instant; the cached features are stale.
        /// </summary>
        private void OnBuilt(Building building) => _stirred = true;

        /// <summary>
        /// A rock was laid this instant; the cached features were gathered without it, so the next open
        /// gathers again and repaints the area around it.
        /// </summary>
        private void OnRockLaid(Cliff cliff)
        {
            if (cliff == null) {
                return;
            }
            _stirred = true;
            var who = cliff.GetEntityId();

            _relaid.Add(who);

            // The rock's bounds grown by a metre each side, merged with any area already remembered for it.
            var was  = cliff.Bounds;
            // Example: bounds at (10, 10) with size (4, 2) become (9, 9) with size (6, 4).
            var area = new Rect(was.position - Vector2.one, was.size + Vector2.one * 2f);
            if (_rockRects.TryGetValue(who, out Rect before)) {
                // A rock laid several times between gathers keeps the union of all its areas, so
                // none of them is missed when repainting.
                area = Rect.MinMaxRect(Mathf.Min(before.xMin, area.xMin), Mathf.Min(before.yMin, area.yMin),
                    Mathf.Max(before.xMax, area.xMax), Mathf.Max(before.yMax, area.yMax));
            }
            _rockRects[who] = area;
        }

        /// <summary>Gamepad buttons pressed this frame.</summary>
        private static bool PadA => MenuInput.PadDown(g => g.buttonSouth);

        private static bool PadB => MenuInput.PadDown(g => g.buttonEast);

        private static bool PadX => MenuInput.PadDown(g => g.buttonWest);

        private static bool PadY => MenuInput.PadDown(g => g.buttonNorth);

        private static bool PadLeftBumper => MenuInput.PadDown(g => g.leftShoulder);

        private static bool PadRightBumper => MenuInput.PadDown(g => g.rightShoulder);

        private static bool PadView => MenuInput.PadDown(g => g.selectButton);

        private static bool PadLeftStick => MenuInput.PadDown(g => g.leftStickButton);

        private static bool PadRightStick => MenuInput.PadDown(g => g.rightStickButton);

        private bool Pressed() =>
            (Input.GetKeyDown(Controls.Key(Control.Map)) && !InteractionManager.ClaimsKey(Controls.Key(Control.Map)))
            || Controls.PadDown(Control.Map);

        /// <summary>Pan held this frame, at most length 1; WASD, arrows and the left stick.</summary>
        private static Vector2 Pan()
        {
            Vector2 pan = new Vector2((Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow) ? 1f : 0f)
                                      - (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ? 1f : 0f),
                (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? 1f : 0f)
                - (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1f : 0f));
            Vector2 stick = MenuInput.LeftStick;
            // Stick input shorter than 0.2 is ignored as drift.
            if (stick.magnitude > 0.2f) pan += new Vector2(stick.x, -stick.y);
            // Clamping keeps diagonals from being faster: (1, 1) becomes about (0.71, 0.71).
            return Vector2.ClampMagnitude(pan, 1f);
        }

        private void Update()
        {
            // Unscaled time keeps panning and the open and close animation running when game time
            // is slowed or paused.
            float dt = Time.unscaledDeltaTime;
            if (!_open) {
                // The map opens only when no other screen or conversation holds the input, and
                // there is a player and a land to show.
                if (Pressed() && !Controls.Blocked && !Journal.IsOpen && !SettingsMenu.IsOpen
                    && !PixelGameHost.IsOpen && !Lockpicking.IsOpen
                    && !Dialogue.DialogueManager.InConversation
                    && JournalGame.Player != null && Hud.Land != null) {
                    Open();
                }
            } else if (Pressed() || Input.GetKeyDown(KeyCode.Escape) || PadB || JournalGame.Player == null) {
                Close();
            }

            // There is no view until the first Open.
            if (_view == null) {
                return;
            }
            // While it shrinks after closing, the map is still stepped and drawn. Only when it is
            // both closed and fully hidden does drawing stop.
            if (!_open && !_view.Showing) {
                // Closed and fully shrunk: nothing to draw.
                _dragging = false;
                return;
            }

            Vector2Int size    = PixelUI.Size;
            Vector2    winMouse = Pointer.At;
            _pad = MenuInput.Pad;

            // Where the cursor is, in the picture's own pixel coordinates. With the gamepad in charge it
            // points at the middle of the picture.
            Vector2Int mouse = _pad
                                   ? size / 2
                                   : new Vector2Int(Mathf.FloorToInt(winMouse.x / PixelUI.Scale),
                                       Mathf.FloorToInt((Screen.height - winMouse.y) / PixelUI.Scale));
            // With the gamepad in charge, the cursor sits at the middle, so it is never over the
            // list.
            bool   overList = !_pad && _view.OverList(mouse);

            // Built before any of the pointer handling below reads which quest is selected.
            Quests();

            // The sheet under the pointer while it is down. Started on the list, the drag is the list's
            // and the map takes none of it.
            Vector2 drag = Vector2.zero;
            if (_open && Pointer.Held(0)) {
                // The first held frame only records where the press began; the offset is measured
                // from the next frame on.
                if (!_dragging) {
                    _moved  = 0f;
                    _onList = overList;
                }
                else if (!_onList) {
                    // Window y grows upward and picture y grows downward, so the y difference is
                    // taken the other way round. Dividing by Scale turns window pixels into
                    // picture pixels.
                    drag = new Vector2(winMouse.x - _mouseWas.x, _mouseWas.y - winMouse.y) /
                           (float)PixelUI.Scale;
                }
                _moved    += drag.magnitude;
                _dragging =  true;
            }
            else {
                // A release that barely moved is a click; a drag is not.
                if (_dragging && _moved < 3f) {
                    Clicked();
                }
                _dragging = false;
            }
            _mouseWas = winMouse;

            // The scroll of the frame that opened the map is ignored.
            float wheel = Time.frameCount == _openedOn ? 0f : Input.mouseScrollDelta.y;
            if (_open) {
                // Over the quest list the wheel moves the selection one row a notch; over the map it zooms.
                if (overList && Mathf.Abs(wheel) > 0.01f) {
                    Select(_selected + (wheel > 0f ? -1 : 1));
                    wheel = 0f;
                }

                // Pan moves the view, while drag moves the sheet, so their signs are opposite. At
                // 170 pixels a second, half a second of held pan moves 85 pixels.
                drag -= Pan() * KeySpeed * dt;

                // E or = zooms in, Q or - zooms out, about the middle; on the pad north in, west out.
                if (Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Equals) ||
                    Input.GetKeyDown(KeyCode.KeypadPlus) || PadY) {
                    wheel  = +1f;
                    mouse  = size / 2;
                }
                else if (Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.Minus) ||
                         Input.GetKeyDown(KeyCode.KeypadMinus) || PadX) {
                    wheel  = -1f;
                    mouse  = size / 2;
                }

                // In Zenrilin mode, zooming in past the nearest level closes the map and hands the point
                // under the cursor back to Zenrilin mode.
                if (_view.AtNearest && wheel > 0.01f && Zenrilin.ZenrilinMode.Active) {
                    // False whenever the point is the middle of the picture, which the keys and
                    // pad zoom always use.
                    var  binding   = mouse != size / 2;
                    Vector2 answer = _view.WorldOf(mouse);
                    Close();
                    Zenrilin.ZenrilinMode.FromMap(answer, binding);
                    // The map has just closed, so the rest of this frame's input and drawing is
                    // skipped.
                    return;
                }

                // Space or the left stick press centres on the player.
                if (Input.GetKeyDown(KeyCode.Space) || PadLeftStick) {
                    if (JournalGame.Player != null) {
                        _view.CentreOn(JournalGame.Player.transform.position);
                    }
                }

                // Tab steps forward through the quests and Shift+Tab back; the bumpers do the same.
                bool shift                  = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                if (Input.GetKeyDown(KeyCode.Tab) && shift || PadLeftBumper) {
                    Select(_selected - 1);
                } else if (Input.GetKeyDown(KeyCode.Tab) || PadRightBumper) {
                    Select(_selected + 1);
                }

                // Enter or the pad's south button tracks the selected quest.
                if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || PadA)
                    && _selected >= 0
                    && _selected < _quests.Count) {
                    Hud.Track(_quests[_selected]);
                }

                // Ctrl+right click sends a developer there. Right click on the map sets the waypoint, or
                // clears it when clicked on the waypoint's own pin; the right stick press does the same.
                bool modified = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                if (Pointer.Down(1) && !overList && modified && GmNet.Dev) {
                    Vector2 world = _view.WorldOf(mouse);
                    // Invariant culture always writes a dot as the decimal separator. "0.##" keeps
                    // at most two decimals.
                    GmNet.Run(string.Format(System.Globalization.CultureInfo.InvariantCulture, "go {0:0.##} {1:0.##}", world.x, world.y));
                } else if ((Pointer.Down(1) && !overList) || PadRightStick) {
                    if (_view.Hovering(out MapPin hit) && hit.Waypoint) {
                        Waypoint = null;
                    } else {
                        Waypoint = _view.WorldOf(mouse);
                    }
                    Hud.RefreshPins();
                }
            }

            PlayerMovement player     = JournalGame.Player;
            Character      character  = player != null ? player.GetComponent<Character>() : null;
            Vector2        heading    = Hud.Heading(character);
            MapDot.Gather(character, _dots);
            Rect walked = _land.Walked;

            // Bounds follow what is walked, with a margin. A region's are fixed.
            _view.Bounds = _region != null
                               ? _region.Bounds
                               : new Rect(walked.xMin - 10f, walked.yMin - 10f, walked.width + 20f, walked.height + 20f);

            _pins.Clear();
            if (_region != null) {
                _pins.AddRange(_region.Pins);
            }

            _pins.AddRange(_zoneNames);

            // Quest waymarks; scattered pins stay off the map.
            if (Hud.MapPins != null) {
                foreach (MapPin pin in Hud.MapPins) {
                    if (pin.Tag != MapRegion.Scattered) {
                        _pins.Add(pin);
                    }
                }
            }

            // The player's own zone, if any, for the title; the scene's name otherwise.
            MapZone here = Hud.Zone;

            // Cursor: grabbing while dragging the map, a hand over a quest row or a pin that can be
            // clicked, an open hand over the rest of the map.
            if (_open && !_pad) {
                // && binds tighter than ||, so this reads as (over a list row) or (over the map on
                // a pin that is clickable).
                bool hand = overList && _view.HoverRow >= 0 ||
                            !overList && _view.Hovering(out MapPin pin) && (pin.Tag != null || pin.Waypoint);
                if (_dragging && !_onList && _moved >= 3f) {
                    Cursors.Want(CursorArt.Kind.Grabbing);
                } else if (hand) {
                    Cursors.Want(CursorArt.Kind.Hand);
                } else if (!overList) {
                    Cursors.Want(CursorArt.Kind.Grab);
                }
            }

            MapView.Reading reading = new MapView.Reading {
                Open       = _open,
                Size       = size,
                Player     = player != null ? (Vector2)player.transform.position : Vector2.zero,
                Facing     = Mathf.Atan2(heading.y, heading.x) * Mathf.Rad2Deg,
                Mouse      = mouse,
                Wheel      = _open ? wheel : 0f,
                Drag       = drag,
                Pins       = _pins,
                Known      = Whole ? AllKnown : _known,
                KnownVersion = Whole ? -1 - _land.Version : _land.Version,
                KnownIn    = Whole ? null : _knownIn,
                Atlas      = _region != null,
                Dots       = _dots,
                Edges      = Modes.Brawl.Siege.MapLines(Modes.Brawl.CaptureChest.MapLines(Net.Authority.Online ? PlayArea.Outlines : null)),
                Title      = here != null ? here.Name : UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                Quests     = _rows,
                Selected   = _selected,
                Reticle    = _pad && _open,
            };
            _view.Step(dt, in reading);
            Cover(_view.Covers);

            if (!_view.Showing) {
                _image.enabled = false;
                return;
            }

            PixelPaint picture;
            using (PaintMarker.Auto()) {
                picture = _view.Paint();
            }
            using (UploadMarker.Auto()) {
                Upload(picture);
            }
        }

        /// <summary>
        /// Rebuilds the active quests and their rows, keeping the selection on the same quest when it
        /// is still there.
        /// </summary>
        private void Quests()
        {
            Quest held = _selected >= 0 && _selected < _quests.Count ? _quests[_selected] : null;
            _quests.Clear();
            _rows.Clear();
            if (Hud.ActiveQuests != null) {
                foreach (Quest quest in Hud.ActiveQuests) {
                    _quests.Add(quest);
                    _rows.Add(new MapView.QuestRow {
                        Title = quest.DisplayName,
                        Line = Hud.NextOf(quest),
                        Colour = Hud.ColourFor(quest),
                        Tracked = quest == Hud.Tracked,
                    });
                }
            }
            int still = held != null ? _quests.IndexOf(held) : -1;
            // If the held quest is gone, the old index is clamped into range: with 3 quests, 5
            // becomes 2. With no quests, the clamp is between -1 and -1, so the result is -1.
            _selected = still >= 0 ? still : Mathf.Clamp(_selected, _quests.Count > 0 ? 0 : -1, _quests.Count - 1);
        }

        private void Select(int index)
        {
            // With no quests there is nothing to select, and the modulo below would divide by
            // zero.
            if (_quests.Count == 0) {
                return;
            }

            // The selection wraps both ways: with 4 quests, -1 gives (-1 % 4 + 4) % 4 = 3 and 4
            // gives 0.
            _selected = (index % _quests.Count + _quests.Count) % _quests.Count;

            // Find the selected quest's waymark and centre on it.
            Quest  selected = _quests[_selected];
            if (Hud.MapPins != null) {
                foreach (MapPin pin in Hud.MapPins) {
                    if (ReferenceEquals(pin.Tag, selected)) {
                        _view.CentreOn(pin.At);
                        return;
                    }
                }
            }
        }

        /// <summary>Click the pin beneath the pointer (or a row in the quest list) to track that quest.</summary>
        private void Clicked()
        {
            if (_onList) {
                int row = _view.HoverRow;
                if (row < 0 || row >= _quests.Count) {
                    return;
                }
                // A second click on the already-selected row tracks it.
                if (row == _selected) {
                    Hud.Track(_quests[row]);
                    return;
                }
                Select(row);
                return;
            }
            if (_view.Hovering(out MapPin pin) && pin.Tag is Quest quest) {
                Hud.Track(quest);
                // IndexOf gives -1 if the clicked quest is not in the current list.
                _selected = _quests.IndexOf(quest);
            }
        }

        /// <summary>
        /// What the drawn world is made of: the scene, the map layers and whether relief is on.
        /// </summary>
        private static int MadeFrom() =>
            ((((UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex * 31 +
               UnityEngine.SceneManagement.SceneManager.GetActiveScene().name.GetHashCode()) * 31 +
              MapArea.All.Count) * 31 + MapLine.All.Count) * 31 + MapHeight.All.Count) * 31 + (Relief.On ? 1 : 0);

        /// <summary>
        /// Opens the map from outside the key, optionally zoomed in over a point.
        /// </summary>
        public static void Show(Vector2? over = null)
        {
            if (_instance == null || _instance._open || JournalGame.Player == null
                || Hud.Land == null || Journal.IsOpen) {
                return;
            }
            _instance.Open();
            // Level and OpensOver are set after Open because Open may have replaced _view.
            if (over != null && _instance._view != null) {
                _instance._view.Level     = int.MaxValue;
                _instance._view.OpensOver = over;
            }
        }

        private void Open()
        {
            int made = MadeFrom();
            Vector2 hereNow = JournalGame.Player.transform.position;

            // A new world, or one made of something else, gets a new view; otherwise only what changed
            // is gathered again.
            if (_view == null || !ReferenceEquals(_land, Hud.Land) || made != _madeFrom) {
                _land             = Hud.Land;
                _known            = _land.Known;
                _knownIn          = _land.AnySeen;

                // The first open takes the already gathered features when there are any.
                if (_view == null && Hud.Gathered(out MapFeatures stamped, out MapRegion stampedRegion,
                        out _places)) {
                    _features = stamped;
                    _region   = stampedRegion;
                } else {
                    _features = new MapFeatures();
                    SceneRegion.Gather(_features, null, null);
                    _region = SceneRegion.Build(Hud.MapPins);
                    _places = SceneRegion.Places(Hud.MapPins);
                    Settled();
                }
                _madeFrom = made;

                // A region draws its shapes over the land; without one the land is drawn as it is.
                IMapWorld backdrop = _region != null ? new LayeredMap(_region.Shapes, _land) : (IMapWorld)_land;
                // The zoom level is carried over into the new view. -1 means there was no view, so
                // the new one keeps its own level.
                int        level    = _view?.Level ?? -1;
                // The old view is cleared before it is replaced.
                _view?.Clear();
                _view = new MapView(backdrop, _region?.Bounds ?? _land.Walked, _region != null ? RegionLevels : SceneLevels, _features, _region != null ? RegionFarther : SceneFarther);
                if (level >= 0) {
                    _view.Level = level;
                }
            }
            else {
                // Same world. Re-gather only what has changed, and forget what lies around the player
                // when they have moved since the last open.
                _dirty.Clear();
                Regather();
                // Squared distances avoid a square root: the check is whether the player moved
                // more than 4 units.
                if ((hereNow - _openedAt).sqrMagnitude > Moved * Moved) {
                    // A square 300 units on a side, centred on the player.
                    _dirty.Add(new Rect(hereNow - Vector2.one * Streamed, Vector2.one * Streamed * 2f));
                }
                if (_dirty.Count > 0) {
                    _view.Forget(_dirty);
                }
            }
            _openedAt = hereNow;
            _view.Twin = Hud.MinimapInk;

            // A new place earned since the region was built rebuilds it.
            if (_region != null) {
                int places = SceneRegion.Places(Hud.MapPins);
                if (places != _places) {
                    // If the rebuild yields no region, the previous one is kept.
                    _region = SceneRegion.Build(Hud.MapPins) ?? _region;
                    _places  = places;
                }
            }

            Names();
            Quests();
            // IndexOf gives -1 when the tracked quest is not among the active ones.
            _selected = Hud.Tracked != null ? _quests.IndexOf(Hud.Tracked) : _selected;

            _open = true;
            _openedOn = Time.frameCount;
            IsOpen = true;
            GameSounds.UI("UI/Paper/Unfold", 1f, 1f);

            // Game controls are blocked while the map is open; Close releases them.
            Controls.Block(this, true);

            // The cursor state is saved for Close to restore, then the cursor is freed for the
            // map.
            _cursorWas = UnityEngine.Cursor.visible;
            _lockWas = UnityEngine.Cursor.lockState;
            UnityEngine.Cursor.visible = true;
            UnityEngine.Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// Gathers the features again when something has changed and marks the areas that differ, so
        /// only those are repainted. An open where nothing changed costs no walk at all.
        /// </summary>
        private void Regather()
        {
            // Nothing has stirred and the standing state matches the one the features were
            // gathered at, so the features are still current.
            if (!_stirred && SceneRegion.Standing() == _features.Stood) {
                return;
            }

            MapFeatures next = new MapFeatures();
            // The rocks in _relaid are passed in, because they changed after the previous features
            // were gathered.
            SceneRegion.Gather(next, _features, _relaid);
            next.Differences(_features, _dirty);

            // The areas around rocks laid since the last gather are dirty too.
            _dirty.AddRange(_rockRects.Values);
            Settled();
            _features      = next;
            _view.Features = next;
        }

        private void Settled()
        {
            _stirred = false;
            _relaid.Clear();
            _rockRects.Clear();
        }

        /// <summary>
        /// Name labels for the discovered zones whose name no pin already carries, with a level of
        /// detail by the zone's size.
        /// </summary>
        private void Names()
        {
            _zoneNames.Clear();
            HashSet<string> named = new HashSet<string>();
            if (Hud.MapPins != null) {
                foreach (MapPin pin in Hud.MapPins) {
                    if (!string.IsNullOrEmpty(pin.Name)) {
                        named.Add(pin.Name);
                    }
                }
            }
            foreach (MapZone zone in MapZone.All) {
                if (zone == null || zone.quiet || !zone.Discovered || named.Contains(zone.Name)
                    || zone.Outline.Length < 3) {
                    continue;
                }

                float size = zone.Size;
                _zoneNames.Add(new MapPin {
                    At     = MapRegion.Middle(zone.Outline),
                    Name   = zone.Name, Words = true,
                    Seal   = -1, Glyph = -1, Detail = size > 40000f ? 0 : size > 3000f ? 1 : 2,
                });
            }
        }

        private void Close()
        {
            if (_open) {
                // The closing sound plays only if the map was actually open. The rest also runs
                // when it was already closed.
                GameSounds.UI("UI/Paper/Unfold", 0.8f, 0.9f);
            }
            _open = false;
            IsOpen = false;
            // The frame number is recorded so other code can tell whether the map closed this
            // frame.
            ClosedAt = Time.frameCount;
            Controls.Block(this, false);
            // The cursor state saved when the map opened is put back.
            UnityEngine.Cursor.visible = _cursorWas;
            UnityEngine.Cursor.lockState = _lockWas;
        }

        private void OnDestroy()
        {
            Building.Settled -= OnBuilt;
            Cliff.Laid       -= OnRockLaid;
            // This restores the camera's culling mask even if the map is destroyed while covering.
            Cover(false);
            if (_open) {
                Close();
            }
        }

        #region Upload

        /// <summary>FNV-1a over the pixels themselves.</summary>
        private static ulong Hash(Color32[] pixels)
        {
            // Each ulong word covers two Color32 pixels, so the loop takes half as many steps as
            // there are pixels.
            System.ReadOnlySpan<ulong> words = System.Runtime.InteropServices.MemoryMarshal.Cast<Color32, ulong>(pixels);
            // The seed mixes in the pixel count, so pictures of different sizes start from
            // different hashes.
            ulong                      hash  = 14695981039346656037UL ^ (ulong)pixels.Length;
            for (int i = 0; i < words.Length; i++) {
                hash = unchecked((hash ^ words[i]) * 1099511628211UL);
            }
            // Zero is never returned, so a real picture can never match the starting _sent of 0.
            return hash == 0 ? 1UL : hash;
        }

        /// <summary>
        /// Pushes the finished picture into the texture. The texture and its buffer are made again only
        /// when the size changes, and the pixels are uploaded only when the picture changed or the image
        /// was hidden.
        /// </summary>
        private void Upload(PixelPaint p)
        {
            if (_texture == null || _texture.width != p.W || _texture.height != p.H) {
                if (_texture != null) {
                    // Textures are native objects and are not freed with the managed reference, so
                    // the old one is destroyed before it is replaced.
                    Destroy(_texture);
                }
                _texture = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false) {
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                };
                // The flip buffer always matches the paint's pixel count, so the row copies stay
                // in range.
                _flipped    = new Color32[p.Px.Length];
                _image.texture = _texture;
            }

            ulong space = Hash(p.Px);
            // Once the image has been hidden, the pixels are sent again even when the hash is
            // unchanged.
            if (space != _sent || !_image.enabled) {
                _sent = space;
                // The paint arrives top row first; the texture is stored bottom-up.
                for (int row = 0; row < p.H; row++) {
                    // Example with H = 3: paint row 0 goes to texture row 2, and row 2 goes to row
                    // 0.
                    System.Array.Copy(p.Px, row * p.W, _flipped, (p.H - 1 - row) * p.W, p.W);
                }

                _texture.SetPixelData(_flipped, 0, 0);
                _texture.Apply(false);
            }

            RectTransform rt = _image.rectTransform;
            PixelUI.Place(rt, 0, 0, p.W, p.H);
            _image.enabled = true;
        }

        #endregion

        /// <summary>Pan speed of the keys and stick, in picture pixels a second.</summary>
        private const float KeySpeed = 170f;

        /// <summary>Half the side of the area forgotten around the player when they have moved.</summary>
        private const float Streamed = 150f;

        /// <summary>How far the player must have moved between opens for that area to be forgotten.</summary>
        private const float Moved = 4f;

        private static readonly float[] SceneLevels = { 0.6f, 1f, 1.6f, 2.5f, 4f };
        private static readonly float[] SceneFarther = { 0.04f, 0.07f, 0.12f, 0.2f, 0.35f };
        public static readonly float[] RegionLevels = { 0.2f, 0.32f, 0.5f, 0.8f, 1f, 1.6f, 2.5f, 4f, 5f };
        private static readonly float[] RegionFarther = { 0.01f, 0.016f, 0.025f, 0.04f, 0.06f, 0.09f, 0.13f };

        /// <summary>Everything fully known.</summary>
        private static readonly System.Func<Vector2, float> AllKnown = _ => 1f;

        private static readonly Unity.Profiling.ProfilerMarker PaintMarker = new Unity.Profiling.ProfilerMarker("MapScreen.Paint");
        private static readonly Unity.Profiling.ProfilerMarker UploadMarker = new Unity.Profiling.ProfilerMarker("MapScreen.Upload");

        private Camera _hidden;
        private int _hiddenMask;
        private bool _stirred;
        private Vector2 _openedAt;
        private MapRegion _region;
        private int _places;
        private bool _pad;
        private bool _onList;
        private float _moved;
        private PixelCanvas _canvas;
        private RawImage _image;
        private Texture2D _texture;
        private Color32[] _flipped;
        private bool _open;
        private bool _cursorWas;
        private CursorLockMode _lockWas;
        private Vector2 _mouseWas;
        private bool _dragging;
        private int _madeFrom;
        private ulong _sent;

        private MapFeatures _features = new MapFeatures();
        private readonly List<MapPin> _pins = new List<MapPin>();
        private readonly List<MapDot> _dots = new List<MapDot>();
        private readonly HashSet<EntityId> _relaid = new HashSet<EntityId>();
        private readonly Dictionary<EntityId, Rect> _rockRects = new Dictionary<EntityId, Rect>();
        private readonly List<Rect> _dirty = new List<Rect>();
        private readonly List<MapPin> _zoneNames = new List<MapPin>();
        private MapView _view;

        /// <summary>The world the map is of.</summary>
        private SceneMap _land;

        /// <summary>How well each point of the world is known.</summary>
        private System.Func<Vector2, float> _known;
        private System.Func<Rect, bool> _knownIn;

        private readonly List<Quest> _quests = new List<Quest>();

        /// <summary>The quests' rows, rebuilt alongside <see cref="_quests"/>.</summary>
        private readonly List<MapView.QuestRow> _rows = new List<MapView.QuestRow>();

        private int _selected = -1;
        private int _openedOn = -1;
    }
}

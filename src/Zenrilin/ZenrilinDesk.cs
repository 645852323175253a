/*
 * Runs the game master's desk every frame while ZenrilinMode is active. It takes over his own
 * body's driver and the camera's target, fills a View from the desk's settings and from the marks
 * and areas ZenrilinNet holds, paints the panel onto a pixel surface and publishes it as Panel.
 * Input then takes one of two paths: while a body is piloted, only its keys and a release are
 * sent; otherwise keys and the mouse change local state or become Ask calls on ZenrilinNet and
 * command lines sent through GmNet. The View's marks are kept in the same order as
 * ZenrilinNet.Marks, so an index into one finds the id in the other. When the mode ends, Off hands
 * the body and camera back and clears every pick.
 */
using System;
using System.Collections.Generic;
using Core;
using Net.Admin;
using Player;
using UI.Pixel;
using UnityEngine;
using Act = Zenrilin.ZenrilinPanel.Act;
using Cmd = Zenrilin.ZenrilinPanel.Cmd;
using Tab = Zenrilin.ZenrilinPanel.Tab;

namespace Zenrilin
{
    /// <summary>
    /// The game master's desk on his own machine: while the seat is held it paints the panel over the
    /// game, moves the camera, turns clicks and keys into the requests the server rules on, and while
    /// he pilots a body it sends his keys as pilot words. His own body stands still meanwhile, or goes
    /// by his hands when he is back in it.
    /// </summary>
    public sealed class ZenrilinDesk : MonoBehaviour
    {
        /// <summary> Above the game's sheets, under the console. </summary>
        const int Order = 40;

        /// <summary> Surface pixels a press may travel and still be a click. </summary>
        const int ClickSlop = 3;

        /// <summary> Surface pixels from a mark within which a click picks it. </summary>
        const int PickReach = 6;

        /// <summary> The panel as it was painted last, for whoever asks what the mouse is over. </summary>
        public static ZenrilinPanel Panel { get; private set; }

        /// <summary>
        /// Paints the panel and answers hit tests against what it painted last.
        /// </summary>
        readonly ZenrilinPanel _panel = new ZenrilinPanel();
        /// <summary>
        /// Refilled whole by Fill every frame before painting.
        /// </summary>
        readonly ZenrilinPanel.View _view = new ZenrilinPanel.View();
        readonly ZenrilinKeys _keys = new ZenrilinKeys();
        readonly ZenrilinHands _hands = new ZenrilinHands();
        /// <summary>
        /// Palette entries of the tab shown, in the same order as their labels in the view, so
        /// _picked indexes both; it stays empty on the Groups and Triggers tabs.
        /// </summary>
        readonly List<ZenrilinPalette.Entry> _entries = new List<ZenrilinPalette.Entry>();
        /// <summary>
        /// Ids of the picked marks; Fill drops any id that is no longer in ZenrilinNet.Marks.
        /// </summary>
        readonly List<uint> _selected = new List<uint>();
        /// <summary>
        /// Reused buffer for a group's ghost points.
        /// </summary>
        readonly List<Vector2> _points = new List<Vector2>();
        PixelSurface _surface;

        /// <summary>
        /// _on means the desk has taken over; _bolting and _placing arm the next left click on the
        /// ground.
        /// </summary>
        bool _on, _inBody, _hidden, _keysShown, _bolting, _placing, _dragging;
        Character _own;
        /// <summary>
        /// The driver the body had before the desk took it; Off restores it only while one of the
        /// desk's drivers is still set.
        /// </summary>
        ICharacterDriver _ownWas;
        /// <summary>
        /// The camera's target when the desk came on, put back by Off.
        /// </summary>
        Transform _followed;
        /// <summary>
        /// Where the last press began, in surface pixels; it decides between a click and a drag.
        /// </summary>
        Vector2Int _pressAt;
        Vector2 _pressWorld, _panFrom;
        /// <summary>
        /// Whether the left press began on a picked mark; if so, the drag moves the picks instead
        /// of drawing a box.
        /// </summary>
        bool _pressOnPicked;

        Tab _tab;
        /// <summary>
        /// Indexes into the option lists; _count starts at 1 because it is kept between 1 and
        /// MostAtOnce.
        /// </summary>
        int _picked = -1, _scroll, _side, _faction, _arms, _tier, _kit, _count = 1;
        float _turn;
        /// <summary>
        /// Server tab settings, each an index into its list, except _itemCount, which is kept
        /// between 1 and 99.
        /// </summary>
        int _player, _item, _itemCount = 1, _ban, _restart, _commandFaction, _rank;
        int _tShape, _tSize = 1, _tWho, _tDo, _tWhat, _tRepeat, _tDelay;
        /// <summary>
        /// The Server command waiting for a second press, if any.
        /// </summary>
        Cmd? _confirm;
        /// <summary>
        /// Sequence number of the last command line sent, so that only its answer is told.
        /// </summary>
        ushort _asked;
        string _said;
        /// <summary>
        /// Any real time from ZenrilinNet.SaidAt counts as newer than this.
        /// </summary>
        float _saidAt = float.NegativeInfinity;

        /// <summary> Clears the statics when play starts without a domain reload. </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Panel = null;

        void Awake()
        {
            // The surface is made before the events are subscribed, so their handlers find it in
            // place.
            _surface = new PixelSurface("Zenrilin", Order, transform);
            ZenrilinNet.Composed += SaveGroup;
            ZenrilinNet.Ended += LetGo;
            GmNet.Answered += Answered;
        }

        /// <summary>
        /// The three events are reached through their classes rather than through this desk, so
        /// they are unsubscribed here or they would keep calling a destroyed desk.
        /// </summary>
        void OnDestroy()
        {
            ZenrilinNet.Composed -= SaveGroup;
            ZenrilinNet.Ended -= LetGo;
            GmNet.Answered -= Answered;
            _surface?.Destroy();
        }

        void Update()
        {
            // On the first inactive frame Off runs once; after that the desk only returns.
            if (!ZenrilinMode.Active)
            {
                if (_on) Off();
                return;
            }
            if (!_on)
            {
                // The camera's target is taken on the first active frame so that Off can put it
                // back.
                _on = true;
                _followed = global::Camera.CameraMovement.Active?.target;
            }
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            // Without a main camera nothing is painted and no input is read that frame.
            if (cam == null) return;
            bool piloting = ZenrilinNet.Piloting != 0;
            // The piloted character can be null when the id has no body here; piloting still holds
            // true.
            Character piloted = piloting ? ZenrilinWorld.CharacterOf(ZenrilinNet.Piloting) : null;
            Hold(piloted);

            Vector2Int size = _surface.Size, mouse = _surface.Mouse;
            Fill(cam, size, mouse, piloting);
            PixelPaint p = _surface.Begin();
            // Input is read after painting, so HitAt tests the targets painted this frame.
            _panel.Paint(p, _view, size, mouse);
            _surface.Show(p);
            Panel = _panel;

            // While another screen or text entry has the keyboard, the desk still paints but takes
            // no input.
            if (PauseMenu.IsOpen || MapScreen.IsOpen || GmConsole.IsOpen || MenuInput.Typing) return;
            if (piloting)
            {
                // The pilot's keys are read against the piloted body and sent every frame; Space
                // asks to let go of it.
                if (piloted != null) ZenrilinNet.AskPilot(_keys.Read(piloted));
                if (Pointer.KeyDown(KeyCode.Space)) ZenrilinNet.AskRelease();
                return;
            }
            Keys(cam, mouse);
            Mouse(cam, mouse);
        }

        /// <summary> His own body held still, or by his hands while he is in it; the camera on whoever he plays, or free. </summary>
        void Hold(Character piloted)
        {
            // His own body is taken once, as soon as the roster has one, and its driver is saved.
            if (_own == null && Net.Roster.Local?.Body != null)
            {
                _own = Net.Roster.Local.Body;
                _ownWas = _own.Driver;
            }
            // The driver is written every frame, so any other driver set meanwhile is replaced on
            // the next one.
            if (_own != null) _own.Driver = _inBody ? _hands : ZenrilinStill.Instance;

            var follow = global::Camera.CameraMovement.Active;
            if (follow == null) return;
            // The camera follows the piloted body first, then his own body while he is in it;
            // otherwise the target is null and Keys and Mouse move the camera freely.
            follow.target = piloted != null ? piloted.transform : _inBody && _own != null ? _own.transform : null;
        }

        /// <summary> The seat is gone: the body and the camera go back as they were, and the sheets away. </summary>
        void Off()
        {
            _on = false;
            // The old driver goes back only if a desk driver is still on the body, so a driver set
            // since by other code is left in place.
            if (_own != null && (_own.Driver == ZenrilinStill.Instance || _own.Driver == _hands)) _own.Driver = _ownWas;
            _own = null;
            var follow = global::Camera.CameraMovement.Active;
            if (follow != null) follow.target = _followed;
            _followed = null;
            _inBody = false;
            LetGo();
            _panel.Hits.Clear();
            _panel.Solid.Clear();
            Panel = null;
            _surface.Hide();
        }

        /// <summary>
        /// Drops the picks, the picked row, any waiting confirmation and an armed bolt or trigger;
        /// it runs on Escape, from Off and when ZenrilinNet ends.
        /// </summary>
        void LetGo()
        {
            _selected.Clear();
            _picked = -1;
            _confirm = null;
            _bolting = _placing = false;
        }

        // ==== What one frame shows =============================================

        void Fill(UnityEngine.Camera cam, Vector2Int size, Vector2Int mouse, bool piloting)
        {
            var v = _view;
            v.Tab = _tab;
            v.Piloting = piloting;
            v.Hidden = _hidden;
            v.KeysShown = _keysShown;
            v.Bolting = _bolting;
            v.PlacingTrigger = _placing;
            v.WatchOnly = Modes.GameModes.Current?.ZenrilinWatchOnly ?? false;
            v.CanCommand = GmNet.Available;
            v.Confirm = _confirm;

            v.Entries.Clear();
            Entries(v.Entries);
            // If the list has shrunk below the picked row, the pick is dropped.
            if (_picked >= v.Entries.Count) _picked = -1;
            v.Picked = _picked;
            // The scroll is kept so the last page stays full; with 12 rows and ListRows of 8 it
            // runs from 0 to 4, and a shorter list pins it at 0.
            _scroll = Mathf.Clamp(_scroll, 0, Mathf.Max(0, v.Entries.Count - ZenrilinPanel.ListRows));
            v.Scroll = _scroll;

            var entry = Entry();
            string side = At(Sides, _side);
            // Index 0 of Sides is empty, meaning no side chosen, so the picked entry's own side is
            // shown instead.
            v.Side = side == "" ? entry?.Side ?? "" : side;
            v.Faction = At(Factions(), _faction);
            v.Arms = At(ArmsNames(), _arms);
            v.Skill = ZenrilinPalette.Tiers[_tier].Name;
            v.Kit = At(Kits, _kit);
            v.Count = _count;
            v.Turned = ZenrilinWords.Count(Mathf.RoundToInt(_turn));
            v.CanSave = _selected.Count > 0;
            v.CanForget = _tab == Tab.Groups && _picked >= 0 && ZenrilinGroups.Saved(ZenrilinGroups.All[_picked]);

            v.Player = At(Players(), _player);
            var items = Items();
            v.Item = _item < items.Count ? items[_item].Label : "";
            v.ItemCount = _itemCount;
            v.BanFor = ZenrilinCommands.BanNames[_ban];
            v.RestartIn = ZenrilinCommands.RestartNames[_restart];
            v.CommandFaction = At(Factions(), _commandFaction);
            v.Rank = ZenrilinCommands.RankNames[_rank];

            v.TShape = _tShape == 0 ? "Circle" : "Box";
            v.TSize = ZenrilinWords.Count(Mathf.RoundToInt(ZenrilinTriggers.Sizes[_tSize]));
            v.TWho = _tWho == 0 ? "Anyone" : At(Factions(), _tWho);
            v.TDo = ZenrilinTriggers.DoNames[_tDo];
            v.TWhat = What();
            v.TRepeat = _tRepeat == 0 ? "Once" : "Again";
            v.TDelay = ZenrilinWords.Count(Mathf.RoundToInt(ZenrilinTriggers.Delays[_tDelay]));
            v.CanPlaceTrigger = !v.WatchOnly;
            v.CanForgetTrigger = _tab == Tab.Triggers && _picked >= 0;

            var clock = World.WorldClock.Instance;
            v.Hour = clock != null ? ZenrilinWords.Hour(clock.Hour) : "";
            v.Weather = World.WeatherSystem.Instance?.Current?.name ?? "";

            // A newer message from ZenrilinNet replaces the local one; either is shown for 6
            // seconds of unscaled time.
            if (ZenrilinNet.SaidAt > _saidAt) Tell(ZenrilinNet.Said);
            v.Said = Time.unscaledTime - _saidAt < 6f ? _said : null;

            v.Marks.Clear();
            v.Men = 0;
            v.PilotName = "";
            var names = new List<string>();
            foreach (var m in ZenrilinNet.Marks)
            {
                // Marks off screen are clamped 4 pixels inside the edge and flagged Edge; MarkAt
                // and the box pick both skip Edge marks.
                Vector2Int at = Screen_(cam, m.At);
                var shown = new Vector2Int(Mathf.Clamp(at.x, 4, size.x - 5), Mathf.Clamp(at.y, 4, size.y - 5));
                bool picked = _selected.Contains(m.Id);
                v.Marks.Add(new ZenrilinPanel.Mark
                {
                    At = shown, Is = m.Is, Side = m.Side, Selected = picked, Made = m.Made, Dead = m.Dead,
                    Piloted = m.Id == ZenrilinNet.Piloting, Edge = shown != at, Name = m.Name,
                });
                if (m.Made) v.Men++;
                if (picked) names.Add(string.IsNullOrEmpty(m.Name) ? m.Is.ToString() : m.Name);
                if (m.Id == ZenrilinNet.Piloting) v.PilotName = m.Name ?? "";
            }
            // Picks whose marks have gone are dropped here, after the view is built.
            _selected.RemoveAll(id => !ZenrilinNet.Marks.Exists(m => m.Id == id));
            v.Selected = _selected.Count;
            v.SelectedLine = string.Join(", ", names);
            // Piloting is offered only for a single picked NPC that is not dead.
            v.CanPilot = _selected.Count == 1 && ZenrilinNet.Marks.Exists(m => m.Id == _selected[0] && m.Is == ZenrilinMark.What.Npc && !m.Dead);

            v.Areas.Clear();
            v.Box = null;
            for (int i = 0; i < ZenrilinNet.Areas.Count; i++)
            {
                var a = ZenrilinNet.Areas[i];
                // The corner At plus Size is projected and its offset taken as the half extents;
                // Abs undoes the flip of y between world and surface.
                Vector2Int at = Screen_(cam, a.At), reach = Screen_(cam, a.At + a.Size) - at;
                var half = new Vector2Int(Mathf.Abs(reach.x), Mathf.Abs(reach.y));
                bool picked = _tab == Tab.Triggers && i == _picked;
                v.Areas.Add(new ZenrilinPanel.Area { At = at, Half = half, Box = a.Box, Picked = picked, Ghost = a.Done, Label = a.Label });
                // The picked trigger's area also becomes the view's Box, twice the half extents
                // wide and high.
                if (picked) v.Box = new RectInt(at - half, half * 2);
            }

            v.Ghosts.Clear();
            // Ghosts are drawn only when not piloting and with the mouse off the panel: a picked
            // group's points around the ground under the pointer, turned by _turn, or else one
            // ghost at the mouse for a picked entry.
            if (!piloting && !_panel.Over(mouse))
            {
                var group = _tab == Tab.Groups && _picked >= 0 ? ZenrilinGroups.All[_picked] : null;
                if (group != null)
                {
                    ZenrilinCompose.Points(group, Ground(cam), _turn, _points);
                    foreach (var pt in _points) v.Ghosts.Add(Screen_(cam, pt));
                }
                else if (entry != null) v.Ghosts.Add(mouse);
            }

            // KeyLines is filled from the key caps; the pad's name is passed only when a pad is
            // connected and has a button bound.
            ZenrilinHelp.Lines(Controls.KeyCap(Controls.Key(Control.Zenrilin)),
                Pad.Connected && Controls.PadKey(Control.Zenrilin).Button != PadButton.None ? Pad.Name(Controls.PadKey(Control.Zenrilin)) : null,
                Controls.KeyCap(Controls.Key(Control.MoveUp)), Controls.KeyCap(Controls.Key(Control.MoveLeft)),
                Controls.KeyCap(Controls.Key(Control.MoveDown)), Controls.KeyCap(Controls.Key(Control.MoveRight)), v.KeyLines);
        }

        /// <summary> The rows of the tab shown. </summary>
        void Entries(List<string> into)
        {
            // Palette tabs fill _entries and then add its labels; Groups and Triggers return early
            // with _entries left empty, so Entry() is null there and _picked indexes
            // ZenrilinGroups.All or ZenrilinNet.Areas instead.
            _entries.Clear();
            switch (_tab)
            {
                case Tab.People: _entries.AddRange(ZenrilinPalette.People); break;
                case Tab.Beasts: _entries.AddRange(ZenrilinPalette.Beasts); break;
                case Tab.Weapons: case Tab.Armour: case Tab.Items:
                    // The things are listed before the palette is read for these tabs.
                    ZenrilinWorld.ListThings();
                    ZenrilinWorld.Palette.Of(_tab == Tab.Weapons ? ZenrilinPalette.Kind.Weapon : _tab == Tab.Armour ? ZenrilinPalette.Kind.Armour : ZenrilinPalette.Kind.Item, _entries);
                    break;
                case Tab.Groups: foreach (var g in ZenrilinGroups.All) into.Add(g.Name); return;
                case Tab.Triggers: foreach (var a in ZenrilinNet.Areas) into.Add(a.Label); return;
                default: return;
            }
            foreach (var e in _entries) into.Add(e.Label);
        }

        ZenrilinPalette.Entry Entry() => _picked >= 0 && _picked < _entries.Count ? _entries[_picked] : null;

        /// <summary>
        /// Both lists get an empty first item meaning none, so index 0 leaves the side or kit unset
        /// in a spawn.
        /// </summary>
        static readonly string[] Sides = Prepend(ZenrilinPalette.Sides);
        static readonly string[] Kits = Prepend(ZenrilinPalette.Kits);

        static string[] Prepend(string[] list)
        {
            var all = new string[list.Length + 1];
            all[0] = "";
            Array.Copy(list, 0, all, 1, list.Length);
            return all;
        }

        /// <summary>
        /// An index out of range reads as empty instead of throwing, so an index left stale after a
        /// list shrinks shows as none.
        /// </summary>
        static string At(IReadOnlyList<string> list, int i) => i >= 0 && i < list.Count ? list[i] : "";

        /// <summary> No faction, then the factions the book holds. </summary>
        static List<string> Factions()
        {
            // Built fresh on every call, with an empty item at index 0 for no faction, so indexes
            // into it hold only while the book stays the same.
            var all = new List<string> { "" };
            foreach (var f in Modes.Rp.FactionWorld.Book.All) all.Add(f.Id);
            return all;
        }

        /// <summary> No arms, then the coats of arms the heraldry holds. </summary>
        static List<string> ArmsNames()
        {
            var all = new List<string> { "" };
            var book = HeraldryCatalog.Loaded;
            if (book != null) foreach (var party in book.parties) if (party != null) all.Add(party.arms);
            return all;
        }

        static List<string> Players()
        {
            var all = new List<string>();
            // Empty seats are skipped, so _player can point at someone else after the roster
            // changes.
            foreach (var s in Net.Roster.All) if (s != null) all.Add(s.Name);
            return all;
        }

        static List<ZenrilinPalette.Entry> Items()
        {
            var all = new List<ZenrilinPalette.Entry>();
            ZenrilinWorld.ListThings();
            ZenrilinWorld.Palette.Of(ZenrilinPalette.Kind.Item, all);
            return all;
        }

        /// <summary> What the trigger does it with, by what it does. </summary>
        string What()
        {
            // Hour, weather and order wrap _tWhat with modulo; a group index past the end reads as
            // empty.
            switch ((ZenrilinDo)_tDo)
            {
                case ZenrilinDo.Group: return _tWhat < ZenrilinGroups.All.Count ? ZenrilinGroups.All[_tWhat].Name : "";
                case ZenrilinDo.Hour: return ZenrilinWords.Hour(ZenrilinPalette.Hours[_tWhat % ZenrilinPalette.Hours.Length]);
                case ZenrilinDo.Weather: return ZenrilinPalette.Weathers[_tWhat % ZenrilinPalette.Weathers.Length];
                case ZenrilinDo.Order: return ZenrilinWords.OrderName(ZenrilinPanel.Orders[_tWhat % ZenrilinPanel.Orders.Length]);
                default: return "";
            }
        }

        /// <summary>
        /// Unknown kinds give 1, so stepping _tWhat keeps it at 0.
        /// </summary>
        int WhatCount()
        {
            switch ((ZenrilinDo)_tDo)
            {
                case ZenrilinDo.Group: return ZenrilinGroups.All.Count;
                case ZenrilinDo.Hour: return ZenrilinPalette.Hours.Length;
                case ZenrilinDo.Weather: return ZenrilinPalette.Weathers.Length;
                case ZenrilinDo.Order: return ZenrilinPanel.Orders.Length;
                default: return 1;
            }
        }

        /// <summary>
        /// Projects a world point to surface pixels: screen pixels divided by Scale, with y flipped
        /// because screen y grows upward. With a height of 1080, Scale 4 and a point at y 1000, the
        /// result is y 20.
        /// </summary>
        Vector2Int Screen_(UnityEngine.Camera cam, Vector2 world)
        {
            Vector3 s = cam.WorldToScreenPoint(world);
            return new Vector2Int(Mathf.FloorToInt(s.x / _surface.Scale), Mathf.FloorToInt((Screen.height - s.y) / _surface.Scale));
        }

        static Vector2 Ground(UnityEngine.Camera cam) => cam.ScreenToWorldPoint(Pointer.At);

        /// <summary> The mark under the mouse, or 0. </summary>
        uint MarkAt(Vector2Int mouse)
        {
            // Walks backwards so the last mark painted wins; the view's index finds the id in
            // ZenrilinNet.Marks. Own body and edge marks are never picked, and the reach is a
            // square of PickReach on each axis.
            for (int i = _view.Marks.Count - 1; i >= 0; i--)
            {
                var m = _view.Marks[i];
                if (m.Is != ZenrilinMark.What.OwnBody && !m.Edge && Mathf.Abs(m.At.x - mouse.x) <= PickReach && Mathf.Abs(m.At.y - mouse.y) <= PickReach)
                    return ZenrilinNet.Marks[i].Id;
            }
            return 0;
        }

        void Tell(string line)
        {
            _said = line;
            _saidAt = Time.unscaledTime;
        }

        void Answered(ushort seq, string text)
        {
            // Only the answer to the last command sent is shown, and only its first line.
            if (seq == _asked) Tell(ZenrilinCommands.FirstLine(text));
        }

        // ==== Keys and the mouse =================================================

        void Keys(UnityEngine.Camera cam, Vector2Int mouse)
        {
            bool shift = Pointer.KeyHeld(KeyCode.LeftShift) || Pointer.KeyHeld(KeyCode.RightShift);
            if (!_inBody)
            {
                // Opposite keys cancel out, and ClampMagnitude keeps a diagonal from moving faster
                // than a single key.
                Vector2 pan = Vector2.zero;
                if (Pointer.KeyHeld(Controls.Key(Control.MoveUp)) || Pointer.KeyHeld(KeyCode.UpArrow)) pan.y += 1f;
                if (Pointer.KeyHeld(Controls.Key(Control.MoveDown)) || Pointer.KeyHeld(KeyCode.DownArrow)) pan.y -= 1f;
                if (Pointer.KeyHeld(Controls.Key(Control.MoveLeft)) || Pointer.KeyHeld(KeyCode.LeftArrow)) pan.x -= 1f;
                if (Pointer.KeyHeld(Controls.Key(Control.MoveRight)) || Pointer.KeyHeld(KeyCode.RightArrow)) pan.x += 1f;
                // A second of panning crosses the view's height, three times that with Shift.
                cam.transform.position += (Vector3)(Vector2.ClampMagnitude(pan, 1f) * cam.orthographicSize * 2f * (shift ? 3f : 1f) * Time.unscaledDeltaTime);
            }
            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f)
            {
                // Over the panel the wheel scrolls the list, which Fill clamps next frame;
                // elsewhere each notch zooms by 1.15 within 2 to 60, so a size of 10 goes to about
                // 8.7 on a notch up.
                if (_panel.Over(mouse)) _scroll -= (int)Mathf.Sign(wheel);
                else cam.orthographicSize = Mathf.Clamp(cam.orthographicSize * (wheel > 0f ? 1f / 1.15f : 1.15f), 2f, 60f);
            }

            // These keys go through Do, the same as the panel's buttons.
            if (Pointer.KeyDown(KeyCode.Delete)) Do(Act.Delete, 0);
            if (Pointer.KeyDown(KeyCode.R)) Do(Act.Pilot, 0);
            if (Pointer.KeyDown(KeyCode.Space)) Do(Act.Home, 0);
            if (Pointer.KeyDown(KeyCode.H)) _hidden = !_hidden;
            if (Pointer.KeyDown(KeyCode.F1)) _keysShown = !_keysShown;
            if (Pointer.KeyDown(KeyCode.Escape)) LetGo();
            // Q and E turn by 45 degrees with wraparound, so 0 turned left becomes 315.
            if (Pointer.KeyDown(KeyCode.Q)) _turn = Mathf.Repeat(_turn - 45f, 360f);
            if (Pointer.KeyDown(KeyCode.E)) _turn = Mathf.Repeat(_turn + 45f, 360f);
        }

        void Mouse(UnityEngine.Camera cam, Vector2Int mouse)
        {
            Vector2 world = Ground(cam);
            bool shift = Pointer.KeyHeld(KeyCode.LeftShift) || Pointer.KeyHeld(KeyCode.RightShift);

            // Middle or right drag pans: the ground under the pointer stays under it.
            if (Pointer.Down(1) || Pointer.Down(2)) { _panFrom = world; _pressAt = mouse; }
            // Panning starts only once the pointer has moved more than ClickSlop pixels from the
            // press.
            if ((Pointer.Held(1) || Pointer.Held(2)) && (mouse - _pressAt).sqrMagnitude > ClickSlop * ClickSlop)
                cam.transform.position += (Vector3)(_panFrom - world);
            // A right release within ClickSlop, off the panel, is an order; a middle release does
            // nothing.
            if (Pointer.Up(1) && (mouse - _pressAt).sqrMagnitude <= ClickSlop * ClickSlop && !_panel.Over(mouse))
                Command(world, mouse, shift);

            if (Pointer.Down(0))
            {
                // A press on a panel target is handled there and ends the frame's mouse handling;
                // any other press on the panel is swallowed.
                if (_panel.HitAt(mouse, out var hit)) { Do(hit.Act, hit.Value); return; }
                if (_panel.Over(mouse)) return;
                _dragging = true;
                _pressAt = mouse;
                _pressWorld = world;
                _pressOnPicked = _selected.Contains(MarkAt(mouse));
            }
            if (!_dragging || !Pointer.Up(0)) return;
            _dragging = false;
            // Release within ClickSlop is a click; a drag that began on a picked mark moves all
            // picks by the world distance dragged; any other drag picks by box.
            if ((mouse - _pressAt).sqrMagnitude <= ClickSlop * ClickSlop) Click(world, mouse, shift);
            else if (_pressOnPicked) ZenrilinNet.AskMove(_selected, world - _pressWorld);
            else
            {
                // Everyone in the box is picked, added to the picked with Shift.
                if (!shift) _selected.Clear();
                // The box runs between the two corners whichever way the drag went; a press at
                // (10,20) and release at (4,30) gives x 4, y 20, width 6, height 10.
                var box = new RectInt(Vector2Int.Min(_pressAt, mouse), Vector2Int.Max(_pressAt, mouse) - Vector2Int.Min(_pressAt, mouse));
                for (int i = 0; i < _view.Marks.Count; i++)
                {
                    var m = _view.Marks[i];
                    uint id = ZenrilinNet.Marks[i].Id;
                    // View marks and ZenrilinNet.Marks share indexes, so the id is read by the
                    // same i.
                    if (m.Is != ZenrilinMark.What.OwnBody && !m.Edge && box.Contains(m.At) && !_selected.Contains(id)) _selected.Add(id);
                }
            }
        }

        /// <summary> A left click on the ground: a bolt, a trigger or what is chosen put down there, or a body picked. </summary>
        void Click(Vector2 world, Vector2Int mouse, bool shift)
        {
            // An armed bolt or trigger takes the click and is disarmed, before any pick or spawn.
            if (_bolting) { _bolting = false; ZenrilinNet.AskBolt(world); return; }
            if (_placing) { _placing = false; PlaceTrigger(world); return; }
            uint id = MarkAt(mouse);
            if (id != 0)
            {
                // Without Shift a click picks only this mark; with Shift it toggles the mark in
                // the picks.
                if (!shift) _selected.Clear();
                if (shift && _selected.Contains(id)) _selected.Remove(id);
                else _selected.Add(id);
                return;
            }
            if (_tab == Tab.Groups && _picked >= 0)
            {
                // A picked group is laid out around the click, turned by _turn, and each body is
                // asked for separately.
                foreach (var ask in ZenrilinCompose.Place(ZenrilinGroups.All[_picked], world, _turn)) ZenrilinNet.AskSpawn(ask);
                return;
            }
            var entry = Entry();
            if (entry != null)
            {
                // _count fits in a byte because Do keeps it between 1 and MostAtOnce; facing is
                // always 270 here, whatever _turn is.
                ZenrilinNet.AskSpawn(new ZenrilinSpawnAsk
                {
                    Entry = entry.Id, Count = (byte)_count, At = world, Facing = 270f, Tier = (byte)_tier,
                    Kit = Kits[_kit], Side = Sides[_side], Faction = At(Factions(), _faction), Arms = At(ArmsNames(), _arms),
                });
                return;
            }
            // A click on empty ground with nothing to place clears the picks unless Shift is held.
            if (!shift) _selected.Clear();
        }

        /// <summary> A right click: go there (guard it with Alt), or go for the one under it (follow him with Shift). </summary>
        void Command(Vector2 world, Vector2Int mouse, bool shift)
        {
            if (_selected.Count == 0) return;
            uint target = MarkAt(mouse);
            bool alt = Pointer.KeyHeld(KeyCode.LeftAlt) || Pointer.KeyHeld(KeyCode.RightAlt);
            // A mark under the pointer means Attack, or Follow with Shift; open ground means Move,
            // or Guard with Alt.
            ZenrilinOrder order = target != 0 ? (shift ? ZenrilinOrder.Follow : ZenrilinOrder.Attack)
                : alt ? ZenrilinOrder.Guard : ZenrilinOrder.Move;
            ZenrilinNet.AskOrder(order, _selected, world, target, Vector2.down);
        }

        void PlaceTrigger(Vector2 world)
        {
            // The trigger is square, both sides taken from one size.
            float size = ZenrilinTriggers.Sizes[_tSize];
            var t = new ZenrilinTrigger
            {
                At = world, Box = _tShape == 1, Size = new Vector2(size, size), Faction = _tWho == 0 ? "" : At(Factions(), _tWho),
                Do = (ZenrilinDo)_tDo, Repeat = _tRepeat == 1, Delay = ZenrilinTriggers.Delays[_tDelay], Turn = _turn,
            };
            switch (t.Do)
            {
                case ZenrilinDo.Group: t.Group = _tWhat < ZenrilinGroups.All.Count ? ZenrilinGroups.All[_tWhat] : null; break;
                case ZenrilinDo.Hour: t.Hour = ZenrilinPalette.Hours[_tWhat % ZenrilinPalette.Hours.Length]; break;
                case ZenrilinDo.Weather: t.Weather = ZenrilinPalette.Weathers[_tWhat % ZenrilinPalette.Weathers.Length]; break;
                // An order trigger carries the ids picked now as its units.
                case ZenrilinDo.Order: t.Order = ZenrilinPanel.Orders[_tWhat % ZenrilinPanel.Orders.Length]; t.Units.AddRange(_selected); break;
            }
            ZenrilinNet.AskTrigger(t);
        }

        /// <summary>
        /// Wraps in both directions: at 0 stepping by -1 with count 5 gives (-1 % 5 + 5) % 5 = 4; a
        /// count of 0 or less gives 0.
        /// </summary>
        static int Step(int at, int way, int count) => count <= 0 ? 0 : ((at + way) % count + count) % count;

        /// <summary> What a target of the panel does. </summary>
        void Do(Act act, int value)
        {
            switch (act)
            {
                case Act.Tab:
                    // Changing tab drops the pick and scroll, since indexes belong to the old
                    // list, and disarms trigger placing; entering Groups loads them.
                    _tab = (Tab)Step((int)_tab, value, ZenrilinPanel.TabNames.Length);
                    _picked = -1;
                    _scroll = 0;
                    _placing = false;
                    if (_tab == Tab.Groups) ZenrilinGroups.Load();
                    break;
                case Act.Entry:
                    _picked = value;
                    // Picking a person sets the skill to that person's tier.
                    if (Entry() is ZenrilinPalette.Entry e && e.Kind == ZenrilinPalette.Kind.Person) _tier = e.Tier;
                    break;
                case Act.Side: _side = Step(_side, value, Sides.Length); break;
                case Act.Faction: _faction = Step(_faction, value, Factions().Count); break;
                case Act.Arms: _arms = Step(_arms, value, ArmsNames().Count); break;
                case Act.Skill: _tier = Step(_tier, value, ZenrilinPalette.Tiers.Length); break;
                case Act.Kit: _kit = Step(_kit, value, Kits.Length); break;
                // The count steps from 1 to MostAtOnce and wraps; with MostAtOnce 10, stepping up
                // from 10 gives Step(9, 1, 10) = 0, then plus 1 makes 1.
                case Act.Count: _count = Step(_count - 1, value, ZenrilinCheck.MostAtOnce) + 1; break;
                // Orders from the panel aim at ZenrilinMode.Look with no target.
                case Act.Order: ZenrilinNet.AskOrder((ZenrilinOrder)value, _selected, ZenrilinMode.Look, 0, Vector2.down); break;
                case Act.Pilot: if (_selected.Count == 1) ZenrilinNet.AskPossess(_selected[0]); break;
                case Act.Delete:
                    if (_selected.Count == 0) break;
                    // ToArray copies the ids before the picks are cleared on the next line.
                    ZenrilinNet.AskDelete(_selected.ToArray());
                    _selected.Clear();
                    break;
                case Act.Hour: ZenrilinNet.AskHour(ZenrilinPalette.Hours[value]); break;
                // A value past the weathers asks for Release.
                case Act.Weather: ZenrilinNet.AskWeather(value < ZenrilinPalette.Weathers.Length ? ZenrilinPalette.Weathers[value] : ZenrilinPalette.Release); break;
                case Act.Bolt: _bolting = !_bolting; break;
                case Act.Home:
                    // While piloting, Home lets go of the body; otherwise it moves him into or out
                    // of his own body.
                    if (ZenrilinNet.Piloting != 0) ZenrilinNet.AskRelease();
                    else _inBody = !_inBody;
                    break;
                case Act.Leave: ZenrilinMode.Toggle(); break;
                case Act.Player: _player = Step(_player, value, Players().Count); break;
                case Act.Item: _item = Step(_item, value, Items().Count); break;
                // The item count runs from 1 to 99 and wraps.
                case Act.ItemCount: _itemCount = Step(_itemCount - 1, value, 99) + 1; break;
                case Act.BanFor: _ban = Step(_ban, value, ZenrilinCommands.BanHours.Length); break;
                case Act.RestartIn: _restart = Step(_restart, value, ZenrilinCommands.RestartSeconds.Length); break;
                case Act.CommandFaction: _commandFaction = Step(_commandFaction, value, Factions().Count); break;
                case Act.Rank: _rank = Step(_rank, value, ZenrilinCommands.Ranks.Length); break;
                case Act.Command: Run((Cmd)value); break;
                case Act.Turn: _turn = Mathf.Repeat(_turn + value * 45f, 360f); break;
                case Act.SaveGroup: ZenrilinNet.AskCompose(_selected.ToArray()); break;
                case Act.ForgetGroup:
                    if (_picked < 0) break;
                    Tell(ZenrilinGroups.Forget(ZenrilinGroups.All[_picked]));
                    _picked = -1;
                    break;
                case Act.TrigShape: _tShape = Step(_tShape, value, 2); break;
                case Act.TrigSize: _tSize = Step(_tSize, value, ZenrilinTriggers.Sizes.Length); break;
                case Act.TrigWho: _tWho = Step(_tWho, value, Factions().Count); break;
                // A new kind of action resets _tWhat, because each kind draws its choices from a
                // different list.
                case Act.TrigDo: _tDo = Step(_tDo, value, ZenrilinTriggers.DoNames.Length); _tWhat = 0; break;
                case Act.TrigWhat: _tWhat = Step(_tWhat, value, WhatCount()); break;
                case Act.TrigRepeat: _tRepeat = Step(_tRepeat, value, 2); break;
                case Act.TrigDelay: _tDelay = Step(_tDelay, value, ZenrilinTriggers.Delays.Length); break;
                case Act.TrigPlace: _placing = !_placing; break;
                case Act.TrigForget: if (_picked >= 0 && _picked < ZenrilinNet.Areas.Count) ZenrilinNet.AskForgetTrigger(ZenrilinNet.Areas[_picked].Id); break;
            }
        }

        /// <summary>
        /// A Server tab command. One that changes something waits for a second press on it; asking who
        /// somebody is and going to them do not.
        /// </summary>
        void Run(Cmd cmd)
        {
            // A changing command only arms on the first press; a second press of the same one runs
            // it, and pressing another command arms that one instead.
            if (cmd != Cmd.Whois && cmd != Cmd.GoTo && _confirm != cmd)
            {
                _confirm = cmd;
                return;
            }
            _confirm = null;
            string player = At(Players(), _player), faction = At(Factions(), _commandFaction);
            var items = Items();
            string line = null;
            switch (cmd)
            {
                case Cmd.Kick: line = ZenrilinCommands.Kick(player); break;
                case Cmd.Ban: line = ZenrilinCommands.Ban(player, ZenrilinCommands.BanHours[_ban]); break;
                case Cmd.Jail: line = ZenrilinCommands.Jail(player, true); break;
                case Cmd.Free: line = ZenrilinCommands.Jail(player, false); break;
                case Cmd.ToCamera: line = ZenrilinCommands.Teleport(player, ZenrilinMode.Look); break;
                case Cmd.GoTo:
                    // Going to someone only moves this camera, to every matching mark in turn, so
                    // the last match wins; no line is sent.
                    foreach (var m in ZenrilinNet.Marks)
                        if ((m.Is == ZenrilinMark.What.Player || m.Is == ZenrilinMark.What.OwnBody) && m.Name == player && UnityEngine.Camera.main != null)
                            UnityEngine.Camera.main.transform.position = new Vector3(m.At.x, m.At.y, UnityEngine.Camera.main.transform.position.z);
                    break;
                case Cmd.Heal: line = ZenrilinCommands.Heal(player); break;
                case Cmd.Whois: line = ZenrilinCommands.Whois(player); break;
                case Cmd.Give: if (_item < items.Count) line = ZenrilinCommands.Give(player, items[_item].Content, _itemCount); break;
                case Cmd.TakeIn: line = ZenrilinCommands.FactionAdd(player, faction); break;
                case Cmd.PutOut: line = ZenrilinCommands.FactionRemove(player, faction); break;
                case Cmd.SetRank: line = ZenrilinCommands.Rank(player, ZenrilinCommands.Ranks[_rank], faction); break;
                case Cmd.ClearBounty: line = ZenrilinCommands.BountyClear(player, faction); break;
                // The words of an announcement are his own, typed on the console after the command.
                case Cmd.Announce: GmConsole.Open(ZenrilinCommands.Announce); break;
                case Cmd.Save: line = ZenrilinCommands.Save; break;
                case Cmd.Restart: line = ZenrilinCommands.Restart(ZenrilinCommands.RestartSeconds[_restart]); break;
                case Cmd.CancelRestart: line = ZenrilinCommands.CancelRestart; break;
            }
            // _asked changes only when a line is actually sent.
            if (line != null) _asked = GmNet.Run(line);
        }

        /// <summary> The picked, composed on the server, saved as a group of his own. </summary>
        void SaveGroup(List<ZenrilinSpawn> made)
        {
            // The spawns the server composed are captured and named after the current time; a
            // non-null result from Save is told instead of the saved line.
            var c = ZenrilinCompose.Capture("", made);
            c.Name = ZenrilinCompose.NameFor(c, DateTime.Now);
            Tell(ZenrilinGroups.Save(c) ?? "Saved as " + c.Name + ".");
        }
    }
}

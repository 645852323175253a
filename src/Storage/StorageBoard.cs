/*
 * Turns each frame's GameInput into actions on a StorageScreen, which holds the two sides, the
 * hand and the amount picker, while StorageArt paints from this board's public state. Step works
 * in a fixed order: clock and screen tick, device and key bookkeeping, a two-frame startup mask,
 * hover focus, a pending pick-lock close, any hold-to-steal under way, then one of the picker,
 * hand or free handlers, picked by which mode the screen is in. Takes that StealTarget marks as
 * stealing are routed through a hold gate instead of acting at once. Sound words from the screen's
 * Heard event become cues, flushed at the end of each step, and Closed fires once when the board
 * ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RP.Items;
using RP.Boards;
using UI.Pixel;
using Games;
using Core;

namespace Storage
{
    /// <summary>
    /// The storage box: one screen, two sides. Painting is in StorageArt; the input
    /// logic is here.
    /// </summary>
    public sealed class StorageBoard : IPixelGame
    {
        /// <summary>
        /// The screen model every input is applied to; the constructor rejects null and subscribes
        /// to its PickLock and Heard events.
        /// </summary>
        public readonly StorageScreen Screen;

        // The look of a stack from outside, given to the art by whoever opened this.
        public Func<string, ItemTag, PixelPaint> Icons;

        public string BoxTitle = "Chest";

        public string OwnerName = "";

        public PixelPaint BoxPicture;

        public Func<float> Carried;

        /// <summary>
        /// Cues queued during a step; every return of Step past the Done check flushes them,
        /// directly or through Close, so no cue waits for a later frame.
        /// </summary>
        public readonly Cues Cues = new Cues();

        /// <summary>What is driving, read fresh each step.</summary>
        public Func<MenuInput.Device> Device = () => MenuInput.Last;

        public Func<MenuInput.PadKind> PadKind = () => MenuInput.Kind;

        public Func<string> SideCap = () => "A/D";

        /// <summary>The last keyboard keys the host reported for confirm and alt.</summary>
        public string ConfirmKey { get; private set; } = "E";
        public string AltKey { get; private set; } = "Q";

        /// <summary>
        /// Fixed canvas size in pixels; Paint passes Width and Height to PixelPaint.Fresh on every
        /// call.
        /// </summary>
        public int Width => 376;
        public int Height => 252;

        public bool Done { get; private set; }

        public bool UsesMouse => true;

        /// <summary>Fired with whether the door was picked.</summary>
        public event Action<StorageBoard, bool> Closed;

        /// <summary>1 lock, 2 iron bands, 3 counting glass: what the door is tried with.</summary>
        public int LockKind => Screen.Link.Lock.Kind;

        /// <summary>
        /// Read-only view of the hint rectangles; HintAt scans them in list order, so where
        /// rectangles overlap the first one listed wins.
        /// </summary>
        public IReadOnlyList<(RectInt where, Hint hint)> Hints => HintRects;

        /// <summary>The mouse coordinate, -1,-1 when away.</summary>
        public Vector2Int Mouse => _mouse;

        /// <summary>The board's own clock, counting only when the host steps it.</summary>
        public float Clock { get; private set; }

        /// <summary>How long the focused stack, its place and the open tool have stayed the same.</summary>
        public float AboutFor => Clock - _aboutSince;

        /// <summary>What is under the mouse, and where; nothing while the pad drives.</summary>
        public (StoreSide Side, int Index) Hover { get; private set; } = (default, int.MinValue);
        /// <summary>
        /// Starts at the away mark (-1,-1), which Under reads as nothing because x is negative.
        /// </summary>
        private Vector2Int _mouse = new Vector2Int(-1, -1);

        /// <summary>
        /// The device seen on the previous step, kept only to notice the step on which the pad
        /// stops driving.
        /// </summary>
        private MenuInput.Device _lastDevice;

        /// <summary>Where the left mouse came down on a cell: once it moves past the
        /// dead zone while held the item comes up and follows, and releasing it first
        /// takes it up to be put down by the next click.</summary>
        private Vector2Int _pressAt;
        /// <summary>
        /// -1 means no press is pending; StepFree sets it on a plain click of a filled cell and
        /// clears it once the press turns into a drag or a carry.
        /// </summary>
        private int _pressIndex = -1;
        private StoreSide _pressSide;
        private bool _dragging;

        /// <summary>A stack taken up by a click rather than a drag.</summary>
        private bool _carried;

        /// <summary>
        /// Set by the screen's PickLock event; Step checks it before handling input and again after
        /// the handler, closing with picked true.
        /// </summary>
        private bool _pickLock;

        // How the amount picker repeats while a stick is held over it.
        private float _heldFor;
        private float _repeatIn;
        /// <summary>
        /// The step a held stick currently stands for, ±1 for steer and ±10 for lift; when it
        /// changes, the repeat timing starts over.
        /// </summary>
        private int _heldWay;

        /// <summary>
        /// Snapshot taken in Paint of side, index, focused item id and tag, hand state and picker
        /// state; when any part differs, _aboutSince moves to Clock so AboutFor counts from zero
        /// again.
        /// </summary>
        private (StoreSide, int, string, ItemTag, bool, bool) _about;
        private float _aboutSince;

        private PixelPaint _paint;

        public StorageBoard(StorageScreen screen)
        {
            Screen = screen ?? throw new ArgumentNullException(nameof(screen));
            // The event only raises a flag; the close itself happens inside Step, so it never runs
            // in the middle of a screen call.
            Screen.PickLock += () => _pickLock = true;
            Screen.Heard += Heard;
        }

        public bool PadNow => Device() == MenuInput.Device.Pad;
        public MenuInput.Device DeviceNow => Device();

        /// <summary>What is under a point, the lock buttons, the chips and the cells,
        /// drawn from the same geometry the art draws. int.MinValue for nothing.</summary>
        public (StoreSide, int) Under(Vector2Int at)
        {
            // Negative x is the away mark, so nothing is under it.
            if (at.x < 0) return (default, int.MinValue);
            // The door buttons first, because their small rectangle would otherwise
            // fall inside whichever cell is drawn behind them.
            if (Screen.Locked)
            {
                // Button 0 answers as index -3 and is live when the box can be unlocked or its
                // lock is fitted; button 1 answers as -4 and is live when it can be picked. A dead
                // button lets the point fall through to the checks below.
                for (var which = 0; which < 2; which++)
                {
                    if (!StorageLayout.LockButton(which).Contains(at)) continue;
                    var live = which == 0 ? Screen.CanUnlock || Screen.Link.Lock.Fitted : Screen.CanPick;
                    if (live) return (StoreSide.Box, which == 0 ? -3 : -4);
                }
            }
            // Negative results name controls, not cells: -1 is a side's all-chip, -2 the relock
            // chip on the box, -3 and -4 the door buttons above.
            for (var i = 0; i < 2; i++)
            {
                var side = (StoreSide)i;
                // The whole of a locked box is its lock button.
                if (side == StoreSide.Box && Screen.Locked) continue;
                if (Screen.ChipLive(side) && ChipRect(side, -1).Contains(at)) return (side, -1);
                if (side == StoreSide.Box && Screen.CanRelock && ChipRect(side, -2).Contains(at)) return (side, -2);
                // A cell counts only below both the side's cell count and the number of stacks the
                // side holds, so a point past either end reads as nothing.
                var index = StorageLayout.CellUnder(side, at, Screen.Top(side));
                if (index >= 0 && index < Screen.Cells(side) && index < Screen.Of(side).Count) return (side, index);
            }
            return (default, int.MinValue);
        }

        /// <summary>The word a side's all-control takes.</summary>
        public static string AllLabel(StoreSide side) => side == StoreSide.Box ? "Take all" : "Store all";

        public const string LockLabel = "Lock";

        /// <summary>The chip as drawn above a side.</summary>
        public RectInt ChipRect(StoreSide side, int which)
            => StorageLayout.Chip(side, which, Loc.T(AllLabel(side)), Loc.T(LockLabel));

        internal readonly List<(RectInt where, Hint hint)> HintRects = new List<(RectInt, Hint)>();

        /// <summary>
        /// What a hint rectangle stands for when clicked; Do handles Close, Move, Split, TakeAll,
        /// StoreAll, Side and MoveOne, and StepPicker handles Move, PickOne, PickHalf and PickAll.
        /// </summary>
        public enum Hint : byte
        {
            None,
            Move,
            Split,
            TakeAll,
            StoreAll,
            Side,
            Close,
            TakeUp,
            Scroll,
            MoveOne,
            PickOne,
            PickHalf,
            PickAll,
        }

        /// <summary>
        /// Which action waits on the hold gate; StepSteal runs it once the gate fills, with Stack
        /// as the default case.
        /// </summary>
        private enum Steal : byte
        {
            None,
            Stack,    // the whole of a cell
            One,      // a single item
            All,      // the box's whole contents
            Lift,     // a stack taken up to be carried
            Amount,   // the amount picker's amount
        }

        private StoreSide _stealSide;
        private int _stealIndex;
        /// <summary>
        /// None means no hold is under way; Begin sets all three fields, and StepSteal clears
        /// _stealing when the hold completes, is let go, or loses its picker.
        /// </summary>
        private Steal _stealing;

        /// <summary>
        /// Reads zero while no hold is pending, so a fill left from an earlier hold is not
        /// reported.
        /// </summary>
        public float StealFill => _stealing == Steal.None ? 0f : _steal.Fill;
        public StoreSide StealSide => _stealSide;
        public int StealIndex => _stealIndex;
        public bool StealingAll => _stealing == Steal.All;
        public bool StealingAmount => _stealing == Steal.Amount;
        /// <summary>
        /// Stepped once per frame while a steal is held; StepSteal acts the first time Step returns
        /// true, and Reset is called on every start, release and finish.
        /// </summary>
        private HoldGate _steal = new HoldGate(0.5f);

        /// <summary>
        /// Counts steps so the first two can be spent only recording the mask.
        /// </summary>
        private int _frames;

        // A confirm, or a drag, that is still under way when the board appears was
        // started on the level behind it, so the board ignores it until it is let go.
        private bool _maskConfirm;

        public void Step(float dt, in GameInput input)
        {
            // Once closed the board does nothing more, not even flushing cues.
            if (Done) return;
            Clock += dt;
            Screen.Tick(dt);

            var device = DeviceNow;
            var pad = device == MenuInput.Device.Pad;
            // True only on the first step after the device changes from pad to something else,
            // because _lastDevice is overwritten right after.
            var leftPad = _lastDevice == MenuInput.Device.Pad && !pad;
            _lastDevice = device;
            _mouse = input.Mouse;

            // Only non-pad key names are kept, so while a pad drives the shown keyboard keys stay
            // at the last ones the keyboard used; an empty or pad name leaves them as they were.
            if (!pad && !string.IsNullOrEmpty(input.ConfirmKey) && !ButtonCap.IsPad(input.ConfirmKey))
                ConfirmKey = input.ConfirmKey;
            if (!pad && !string.IsNullOrEmpty(input.AltKey) && !ButtonCap.IsPad(input.AltKey))
                AltKey = input.AltKey;

            // Steps 1 and 2 only note whether confirm or the mouse is already down and return;
            // from step 3 on the board acts.
            if (++_frames <= 2)
            {
                _maskConfirm |= input.Holding || input.MouseHeld;
                Cues.Flush();
                return;
            }
            // The mask lifts on the first step where neither is held; until then holding and
            // mouseHeld read false, so a hold begun behind the board can neither fill a steal gate
            // nor start a drag.
            if (_maskConfirm && !input.Holding && !input.MouseHeld) _maskConfirm = false;
            var holding = input.Holding && !_maskConfirm;
            var mouseHeld = input.MouseHeld && !_maskConfirm;

            // Runs before the pad-to-mouse check, so hover and focus still follow the input that
            // is swallowed there.
            Hovered(in input, pad);

            // The input that hands control back from the pad to the mouse does nothing else.
            if (leftPad && (input.Click || input.Pressed(GameKey.MouseRight) || input.Wheel != 0))
            {
                Cues.Flush();
                return;
            }

            // A pick-lock raised before input is handled closes the board ahead of any steal or
            // other input.
            if (_pickLock)
            {
                Close(true);
                return;
            }

            // While a steal is pending, StepSteal takes the whole step, so no other input acts
            // until the hold ends.
            if (StepSteal(dt, in input, holding, mouseHeld))
            {
                Cues.Flush();
                return;
            }

            // The hint is resolved once and handed to the picker or free handler; the hand handler
            // ignores it.
            var clicked = input.Click ? HintAt(input.Mouse) : Hint.None;
            // The picker wins over the hand, and the hand over free browsing, so one mode handles
            // each step.
            if (Screen.Picker.Open) StepPicker(dt, in input, pad, clicked);
            else if (Screen.Hand.Active) StepHand(in input, pad);
            else StepFree(in input, pad, holding, mouseHeld, clicked);

            // Catches a pick-lock raised while a handler ran in this same step, so the close does
            // not wait a frame.
            if (_pickLock) Close(true);
            Cues.Flush();
        }

        private void Hovered(in GameInput input, bool pad)
        {
            var (side, index) = Under(input.Mouse);
            // Under is still worked out while the pad drives, but Hover then reads nothing.
            Hover = pad ? (default(StoreSide), int.MinValue) : (side, index);
            // Focus follows the mouse only when it moved onto something with no picker open; &&
            // binds tighter than ||, so only a dragged hand freezes focus, while a click-carried
            // stack still lets it follow.
            if (pad || !input.MouseMoved || index == int.MinValue || Screen.Picker.Open || Screen.Hand.Active && _dragging) return;
            // An empty cell takes the focus only on an open box.
            if (index >= 0 && Screen.Of(side)[index].Count <= 0 && (side != StoreSide.Box || Screen.Locked)) return;
            Screen.Focus(side, index);
        }

        /// <summary>
        /// Handles input when neither the picker nor the hand is active. The checks run in fixed
        /// priority and each acts then returns, so a step triggers at most one: back, hint click,
        /// right click, left click, pending press, wheel, directions, side switch, confirm, alt,
        /// then the all-keys.
        /// </summary>
        private void StepFree(in GameInput input, bool pad, bool holding, bool mouseHeld, Hint clicked)
        {
            var shift = input.Held(GameKey.Shift);

            if (input.Back)
            {
                // Back reports whether the board should close; when it returns false the board
                // stays open.
                if (Screen.Back()) Close(false);
                return;
            }

            // A click on a hint rectangle is taken before the cell under it, so hints drawn over
            // cells win.
            if (clicked != Hint.None)
            {
                Do(clicked, shift);
                return;
            }

            var (side, index) = Under(input.Mouse);

            // On a filled cell a right click focuses it and runs the secondary action; outside
            // both sides it backs out and may close; on anything else inside a side it does
            // nothing.
            if (!pad && input.Pressed(GameKey.MouseRight) && input.Mouse.x >= 0)
            {
                if (index >= 0 && Screen.Of(side)[index].Count > 0)
                {
                    Screen.Focus(side, index);
                    Screen.Secondary();
                    return;
                }
                if (!StorageLayout.SideUnder(input.Mouse).HasValue && Screen.Back()) Close(false);
                return;
            }

            if (input.Click && index != int.MinValue)
            {
                Screen.Focus(side, index);
                // Only the take-all chip (-1) can be a steal target; the relock chip and the door
                // buttons always go to Primary, since StealTarget is false for them.
                if (index < 0)
                {
                    if (StealTarget(side, index))
                    {
                        Begin(Steal.All, side, index);
                        return;
                    }
                    Screen.Primary();
                    return;
                }
                // An empty cell takes focus from the click above but nothing more happens.
                if (Screen.Of(side)[index].Count <= 0) return;
                if (shift)
                {
                    if (StealTarget(side, index))
                    {
                        Begin(Steal.Stack, side, index);
                        return;
                    }
                    Screen.MoveStack(side, index);
                    return;
                }
                if (StealTarget(side, index))
                {
                    Begin(Steal.Lift, side, index);
                    return;
                }
                // A plain click on a filled cell only records the press; the steps that follow
                // decide between a drag and a click-carry.
                _pressAt = input.Mouse;
                _pressSide = side;
                _pressIndex = index;
                return;
            }

            // Movement is Manhattan distance from the press: from (10,10), (12,11) is 3 and starts
            // a drag, (11,11) is 2 and keeps waiting while the button stays down. Releasing before
            // leaving the dead zone takes the stack up to be carried.
            if (_pressIndex >= 0)
            {
                var moved = Mathf.Abs(input.Mouse.x - _pressAt.x) + Mathf.Abs(input.Mouse.y - _pressAt.y) > 2;
                if (mouseHeld && moved)
                {
                    // _dragging or _carried follows whether TakeUp succeeded, so a failed take
                    // leaves no hand state set.
                    _dragging = Screen.TakeUp(_pressSide, _pressIndex, int.MaxValue);
                    _carried = false;
                    _pressIndex = -1;
                    return;
                }
                if (!mouseHeld)
                {
                    _carried = Screen.TakeUp(_pressSide, _pressIndex, int.MaxValue);
                    _dragging = false;
                    _pressIndex = -1;
                    return;
                }
            }

            if (input.Wheel != 0 && !pad)
            {
                // Scrolls the side under the mouse, or the focused side when the mouse is over
                // neither; the wheel value is negated before it is passed.
                Screen.Scroll(StorageLayout.SideUnder(input.Mouse) ?? Screen.Side, -input.Wheel);
                return;
            }

            if (input.Left || input.Right || input.Up || input.Down)
            {
                // Horizontal wins: Right gives (1,0) and Left (-1,0) whatever else is held; only
                // with neither is dy set, Down 1, otherwise -1. Right with Down gives (1,0); Up
                // alone gives (0,-1).
                Screen.Step(input.Right ? 1 : input.Left ? -1 : 0, input.Left || input.Right ? 0 : input.Down ? 1 : -1);
                return;
            }

            var north = input.Pressed(GameKey.PadNorth);
            // With a pad, alt or right switches side; Tab switches with any device unless PadNorth
            // was pressed in the same step, which belongs to the all-keys below.
            if (pad && (input.Pressed(GameKey.AltKey) || input.Pressed(GameKey.MouseRight)) || input.Pressed(GameKey.Tab) && !north)
            {
                Screen.SwitchSide();
                return;
            }

            // A confirm that is also a click is left out, so a mouse click never runs the keyboard
            // confirm path.
            if (input.Confirm && !input.Click)
            {
                if (StealTarget(Screen.Side, Screen.Index))
                {
                    // The steal kind follows what confirm would do: shift on a cell takes one
                    // item, the chip (index below zero) takes all, otherwise the whole stack.
                    Begin(shift && Screen.Index >= 0 ? Steal.One : Screen.Index < 0 ? Steal.All : Steal.Stack, Screen.Side, Screen.Index);
                    return;
                }
                if (shift && Screen.Index >= 0)
                {
                    Screen.MoveOne(Screen.Side, Screen.Index);
                    return;
                }
                Screen.Primary();
                return;
            }

            if (input.Alt)
            {
                Screen.Secondary();
                return;
            }

            if (north || input.Pressed(GameKey.F) || input.Pressed(GameKey.R))
            {
                // R aims at the bag and F at the box, R first when both are pressed; PadNorth aims
                // at the box when it is focused or locked, else the bag.
                var which = input.Pressed(GameKey.R) ? StoreSide.Bag
                    : input.Pressed(GameKey.F) ? StoreSide.Box
                    : Screen.Side == StoreSide.Box || Screen.Locked ? StoreSide.Box : StoreSide.Bag;
                // Taking all from an open box that reads as stealing starts a hold instead of
                // running All at once.
                if (which == StoreSide.Box && Screen.StealingAll && !Screen.Locked)
                {
                    Begin(Steal.All, StoreSide.Box, -1);
                    return;
                }
                Screen.All(which);
            }
        }

        /// <summary>
        /// Runs a clicked hint against the focused cell with the same steal routing as the keyboard
        /// paths; a hint with no case does nothing.
        /// </summary>
        private void Do(Hint hint, bool shift)
        {
            switch (hint)
            {
                case Hint.Close:
                    if (Screen.Back()) Close(false);
                    return;
                case Hint.Move:
                    if (StealTarget(Screen.Side, Screen.Index))
                    {
                        Begin(Screen.Index < 0 ? Steal.All : Steal.Stack, Screen.Side, Screen.Index);
                        return;
                    }
                    Screen.Primary();
                    return;
                case Hint.Split:
                    Screen.Secondary();
                    return;
                case Hint.TakeAll:
                    if (Screen.StealingAll)
                    {
                        Begin(Steal.All, StoreSide.Box, -1);
                        return;
                    }
                    Screen.All(StoreSide.Box);
                    return;
                case Hint.StoreAll:
                    Screen.All(StoreSide.Bag);
                    return;
                case Hint.Side:
                    Screen.SwitchSide();
                    return;
                case Hint.MoveOne:
                    // Moving one needs a real cell, not a chip.
                    if (Screen.Index < 0) return;
                    if (StealTarget(Screen.Side, Screen.Index))
                    {
                        Begin(Steal.One, Screen.Side, Screen.Index);
                        return;
                    }
                    Screen.MoveOne(Screen.Side, Screen.Index);
                    return;
            }
        }

        /// <summary>Whether taking this from an open box is stealing, and so wants a hold.</summary>
        private bool StealTarget(StoreSide side, int index)
        {
            // Only the box side while unlocked can be stealing; index -1 asks Screen.StealingAll,
            // any cell asks Screen.Stealing, and every other control answers false.
            if (side != StoreSide.Box || Screen.Locked) return false;
            if (index == -1) return Screen.StealingAll;
            return index >= 0 && Screen.Stealing(side, index);
        }

        /// <summary>
        /// Arms a hold: records the target, resets the gate so the fill starts at zero, and posts a
        /// notice. Nothing moves until StepSteal sees the gate complete.
        /// </summary>
        private void Begin(Steal what, StoreSide side, int index)
        {
            _stealing = what;
            _stealSide = side;
            _stealIndex = index;
            _steal.Reset();
            Screen.Say("Hold to steal it", StorageScreen.NoticeKind.Theft, null, 0, false, -1);
        }

        private bool StepSteal(float dt, in GameInput input, bool holding, bool mouseHeld)
        {
            // Returns true whenever a steal was pending on entry, so Step stops there whatever
            // happens below.
            if (_stealing == Steal.None) return false;

            // A Lift starts from a mouse click, so only the mouse button keeps it going; the other
            // steals accept confirm, the mouse, PadNorth or F.
            var held = _stealing == Steal.Lift
                ? mouseHeld
                : holding || mouseHeld || input.Held(GameKey.PadNorth) || input.Held(GameKey.F);
            if (!held)
            {
                _stealing = Steal.None;
                _steal.Reset();
                Screen.Say("Let go - nothing taken", StorageScreen.NoticeKind.Plain, null, 0, false, -1);
                return true;
            }

            // An amount steal ends with no notice if the picker has closed since the hold began.
            if (_stealing == Steal.Amount && !Screen.Picker.Open)
            {
                _stealing = Steal.None;
                _steal.Reset();
                return true;
            }

            // Gate not full yet: keep holding, still swallowing the step.
            if (!_steal.Step(true, dt)) return true;

            // The hold is cleared before the action runs, so the next step starts with nothing
            // pending whatever the action does.
            var what = _stealing;
            _stealing = Steal.None;
            _steal.Reset();
            switch (what)
            {
                case Steal.All:
                    Screen.All(StoreSide.Box);
                    break;
                case Steal.One:
                    Screen.MoveOne(_stealSide, _stealIndex);
                    break;
                case Steal.Lift:
                    _dragging = Screen.TakeUp(_stealSide, _stealIndex, int.MaxValue);
                    _carried = false;
                    break;
                case Steal.Amount:
                    Screen.PickerConfirm();
                    break;
                // Reached only by Stack, since None returned at the top.
                default:
                    Screen.MoveStack(_stealSide, _stealIndex);
                    break;
            }
            return true;
        }

        private void StepHand(in GameInput input, bool pad)
        {
            var (side, index) = Under(input.Mouse);
            var over = StorageLayout.SideUnder(input.Mouse);
            var cell = over.HasValue ? StorageLayout.CellUnder(over.Value, input.Mouse, Screen.Top(over.Value)) : -1;

            // With a pad driving, the hand is cancelled on the first step it is seen, the same as
            // back.
            if (input.Back || pad)
            {
                Screen.CancelHand();
                _dragging = _carried = false;
                return;
            }

            if (input.Wheel != 0)
            {
                // Shift scales the wheel by ten: one notch with shift changes the amount by 10.
                Screen.HandAmount(input.Wheel * (input.Held(GameKey.Shift) ? 10 : 1));
                return;
            }

            // A right click drops on the side under the mouse with the last argument true, where a
            // left release or click passes false; outside both sides it cancels.
            if (input.Pressed(GameKey.MouseRight))
            {
                if (over.HasValue)
                {
                    Screen.Drop(over.Value, cell, true);
                    return;
                }
                Screen.CancelHand();
                return;
            }

            // Otherwise the hand waits: a drag ends when the button comes up, a click-carry on the
            // next click.
            if (!(_dragging && !input.MouseHeld || _carried && input.Click)) return;

            // A cell at or past the side's cell count becomes -1 before the drop.
            if (over.HasValue) Screen.Drop(over.Value, cell >= 0 && cell < Screen.Cells(over.Value) ? cell : -1, false);
            else Screen.CancelHand();
            _dragging = _carried = false;
            // Focus moves to what is under the mouse only if the hand is now empty.
            if (index != int.MinValue && !Screen.Hand.Active) Screen.Focus(side, index);
        }

        private void StepPicker(float dt, in GameInput input, bool pad, Hint clicked)
        {
            // The picker's rectangle, laid out from its source side, index and that side's
            // Screen.Top, so clicks are tested against the same box the art draws.
            var box = StorageLayout.Picker(Screen.Picker.From, Screen.Picker.Index, Screen.Top(Screen.Picker.From));
            var shift = input.Held(GameKey.Shift);

            // Back, alt, or a right click while not on a pad cancels the picker before anything
            // else is read.
            if (input.Back || !pad && input.Pressed(GameKey.MouseRight) || input.Alt)
            {
                Screen.PickerCancel();
                return;
            }

            // A click outside the box either runs a picker hint or cancels, except a click on the
            // bar below the sides.
            if (input.Click)
            {
                if (!box.Contains(input.Mouse))
                {
                    switch (clicked)
                    {
                        case Hint.Move:
                            Confirm();
                            return;
                        case Hint.PickOne:
                            Screen.PickerSet(1);
                            return;
                        case Hint.PickHalf:
                            Screen.PickerHalf();
                            return;
                        case Hint.PickAll:
                            Screen.PickerSet(Screen.Picker.Max);
                            return;
                        case Hint.None:
                            // A click on the bar below the sides leaves the picker open.
                            if (!StorageLayout.SideUnder(input.Mouse).HasValue && input.Mouse.y >= 230) return;
                            break;
                    }
                    Screen.PickerCancel();
                    return;
                }
                // Buttons in order: 0 minus, 1 plus (shift makes either 10), 2 one, 3 half, 4 max,
                // 5 confirm, 6 cancel. A click inside the box on no button does nothing.
                for (var button = 0; button < 7; button++)
                {
                    if (!StorageLayout.PickerButton(box, button).Contains(input.Mouse)) continue;
                    switch (button)
                    {
                        case 0:
                            Screen.PickerAdjust(shift ? -10 : -1);
                            return;
                        case 1:
                            Screen.PickerAdjust(shift ? 10 : 1);
                            return;
                        case 2:
                            Screen.PickerSet(1);
                            return;
                        case 3:
                            Screen.PickerHalf();
                            return;
                        case 4:
                            Screen.PickerSet(Screen.Picker.Max);
                            return;
                        case 5:
                            Confirm();
                            return;
                        default:
                            Screen.PickerCancel();
                            return;
                    }
                }
                return;
            }

            if (input.Wheel != 0)
            {
                Screen.PickerAdjust(input.Wheel * (shift ? 10 : 1));
                return;
            }
            if (input.Confirm)
            {
                Confirm();
                return;
            }
            // One sets the amount to 1, Two to the maximum, Three or PadNorth on a pad to half.
            if (input.Pressed(GameKey.One))
            {
                Screen.PickerSet(1);
                return;
            }
            if (input.Pressed(GameKey.Two))
            {
                Screen.PickerSet(Screen.Picker.Max);
                return;
            }
            if (input.Pressed(GameKey.Three) || pad && input.Pressed(GameKey.PadNorth))
            {
                Screen.PickerHalf();
                return;
            }

            // Right or Up raise, Left or Down lower; vertical moves by tens and shift multiplies
            // by ten again. Down with shift gives -1 × 10 × 10 = -100.
            var way = input.Right || input.Up ? 1 : input.Left || input.Down ? -1 : 0;
            var size = input.Up || input.Down ? 10 : 1;
            if (way != 0)
            {
                Screen.PickerAdjust(way * size * (shift ? 10 : 1));
                // Primed to the step a held stick would give, so a stick still held after the
                // press continues into the repeat without a reset.
                _heldWay = input.Up || input.Down ? way * 10 : way;
                _heldFor = 0f;
                _repeatIn = 0.38f;
                return;
            }

            var steer = input.Steer;
            var lift = -input.Lift;
            // Steer past 0.5 gives ±1 and wins; otherwise lift, negated, past 0.5 gives ±10.
            var held = Mathf.Abs(steer) > 0.5f ? (steer > 0f ? 1 : -1)
                : Mathf.Abs(lift) > 0.5f ? (lift > 0f ? 10 : -10)
                : 0;
            // A new or released direction starts over, with the first repeat waiting 0.38 in dt
            // units.
            if (held == 0 || held != _heldWay)
            {
                _heldWay = held;
                _heldFor = 0f;
                _repeatIn = 0.38f;
                return;
            }

            // After the first wait, repeats fire every 0.085 and grow with time held: ×1 up to 1,
            // ×5 past 1, ×10 past 2.5. Lift held for 1.5 gives 10 × 5 = 50 per repeat.
            _heldFor += dt;
            _repeatIn -= dt;
            if (_repeatIn > 0f) return;
            _repeatIn = 0.085f;
            Screen.PickerAdjust(held * (_heldFor > 2.5f ? 10 : _heldFor > 1f ? 5 : 1));
        }

        /// <summary>
        /// Confirming an amount taken from a stealing cell goes through a hold like any other
        /// steal; StepSteal calls PickerConfirm once the gate fills.
        /// </summary>
        private void Confirm()
        {
            var picker = Screen.Picker;
            if (StealTarget(picker.From, picker.Index))
            {
                Begin(Steal.Amount, picker.From, picker.Index);
                return;
            }
            Screen.PickerConfirm();
        }

        public Hint HintAt(Vector2Int at)
        {
            foreach (var (where, hint) in HintRects)
            {
                if (where.Contains(at)) return hint;
            }
            return Hint.None;
        }

        /// <summary>
        /// Turns the screen's sound words into cues; a word with no case adds nothing.
        /// </summary>
        private void Heard(string what)
        {
            switch (what)
            {
                case "take":   Cues.Add("World/Item/Pick", 0.7f, 1f); break;
                case "put":    Cues.Add("World/Drop/Wood", 0.5f, 1.1f); break;
                case "lift":   Cues.Add("UI/Paper/Lift", 0.5f, 1f); break;
                case "pick":   Cues.Add("UI/Paper/Slide", 0.4f, 1f); break;
                case "unlock": Cues.Add("World/Lock/Open", 0.8f, 1f); break;
                case "lock":   Cues.Add("World/Lock/Snap", 0.8f, 1f); break;
                case "coin":   Cues.Add("World/Coins/Clink", 0.6f, 1f); break;
            }
        }

        /// <summary>
        /// Only the first call marks Done, adds the close cue, flushes and fires Closed, so Abort
        /// after the board has closed does nothing.
        /// </summary>
        private void Close(bool picked)
        {
            if (Done) return;
            Done = true;
            Cues.Add("UI/Paper/Close", 0.6f, 1f);
            Cues.Flush();
            Closed?.Invoke(this, picked);
        }

        /// <summary>For the host's own ends: a furniture that stops existing mid-use
        /// still has this board open on it, and no one else can close it.</summary>
        public void Abort() => Close(false);

        public PixelPaint Paint()
        {
            // While a stack is in hand the snapshot follows that stack instead of the focused
            // cell.
            var focus = Screen.Hand.Active ? Screen.Hand.What : Screen.Focused;
            var about = (Screen.Side, Screen.Index, focus.Id, focus.Tag, Screen.Hand.Active, Screen.Picker.Open);
            // Clock only advances in Step, so repeated Paint calls without steps leave AboutFor
            // unchanged.
            if (!about.Equals(_about))
            {
                _about = about;
                _aboutSince = Clock;
            }
            var paint = PixelPaint.Fresh(ref _paint, Width, Height);
            StorageArt.Paint(paint, this);
            return paint;
        }

        /// <summary>
        /// Forwards to the public Step; leaving out in at the call site still passes input by
        /// readonly reference.
        /// </summary>
        void IPixelGame.Step(float dt, in GameInput input) => Step(dt, input);
    }
}

// Stand-in for the Input System's Mouse, Pen and Touchscreen: pointer position, movement, wheel and buttons.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Positions are screen pixels, bottom-left at (0, 0). MoveTo, Press, Release, Click and Scroll
    /// take effect at the next input update, and reach the old Input's mouse state as well.
    /// </summary>
    public class Mouse : InputDevice
    {
        private Vector2 _pendingScroll;
        private Vector2? _pendingPosition;

        public Mouse()
            : base("Mouse")
        {
            position = new Vector2Control("position", this);
            delta = new Vector2Control("delta", this);
            scroll = new Vector2Control("scroll", this);
            leftButton = new ButtonControl("leftButton", this);
            rightButton = new ButtonControl("rightButton", this);
            middleButton = new ButtonControl("middleButton", this);
        }

        public static Mouse current { get; internal set; }

        public Vector2Control position { get; }

        public Vector2Control delta { get; }

        public Vector2Control scroll { get; }

        public ButtonControl leftButton { get; }

        public ButtonControl rightButton { get; }

        public ButtonControl middleButton { get; }

        internal override void MakeCurrent()
        {
            current = this;
        }

        internal override void Removed()
        {
            if (current == this)
            {
                current = null;
            }
        }

        /// <summary>Moves the pointer to a screen position.</summary>
        public void MoveTo(Vector2 screenPosition)
        {
            lock (InputSystem.Gate)
            {
                _pendingPosition = screenPosition;
            }
        }

        /// <summary>Presses a button: 0 left, 1 right, 2 middle.</summary>
        public void Press(int button)
        {
            Button(button).Press();
            UnityEngine.InputState.Press(KeyCode.Mouse0 + button);
        }

        public void Release(int button)
        {
            Button(button).Release();
            UnityEngine.InputState.Release(KeyCode.Mouse0 + button);
        }

        /// <summary>Moves to the position, then presses and lets go of the button (down one frame, up the next).</summary>
        public void Click(Vector2 screenPosition, int button = 0)
        {
            MoveTo(screenPosition);
            Press(button);
            Release(button);
        }

        /// <summary>Turns the wheel (y up is away from the player); one notch is 120 under Windows, as here.</summary>
        public void Scroll(Vector2 amount)
        {
            lock (InputSystem.Gate)
            {
                _pendingScroll += amount;
            }
            UnityEngine.InputState.Scroll(amount / 120f);
        }

        private ButtonControl Button(int button)
        {
            switch (button)
            {
                case 0: return leftButton;
                case 1: return rightButton;
                case 2: return middleButton;
                default: throw new System.ArgumentOutOfRangeException(nameof(button));
            }
        }

        internal override void Roll()
        {
            Vector2 was = position.ReadValue();
            base.Roll();
            if (_pendingPosition.HasValue)
            {
                Vector2 at = _pendingPosition.Value;
                _pendingPosition = null;
                position.x.Force(at.x);
                position.y.Force(at.y);
                UnityEngine.InputState.MousePosition = new Vector3(at.x, at.y, 0f);
            }
            Vector2 moved = position.ReadValue() - was;
            delta.x.Force(moved.x);
            delta.y.Force(moved.y);
            scroll.x.Force(_pendingScroll.x);
            scroll.y.Force(_pendingScroll.y);
            _pendingScroll = Vector2.zero;
        }

        internal override void Clear()
        {
            base.Clear();
            _pendingScroll = Vector2.zero;
            _pendingPosition = null;
        }
    }

    /// <summary>A pen: there is none unless a test adds one.</summary>
    public class Pen : InputDevice
    {
        public Pen()
            : base("Pen")
        {
            firstBarrelButton = new ButtonControl("barrel1", this);
        }

        public static Pen current { get; internal set; }

        public ButtonControl firstBarrelButton { get; }

        internal override void MakeCurrent()
        {
            current = this;
        }

        internal override void Removed()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }

    /// <summary>A touchscreen: there is none unless a test adds one.</summary>
    public class Touchscreen : InputDevice
    {
        public Touchscreen()
            : base("Touchscreen")
        {
            primaryTouch = new TouchControl("primaryTouch", this);
        }

        public static Touchscreen current { get; internal set; }

        public TouchControl primaryTouch { get; }

        internal override void MakeCurrent()
        {
            current = this;
        }

        internal override void Removed()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }
}

// Stand-in for UI Toolkit's controls the bench builds with: TextElement, Label, Button, fields (TextField, Toggle, DropdownField), Image, ScrollView.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public interface ITextSelection
    {
        bool isSelectable { get; set; }
    }

    /// <summary>An element that shows text; it measures its text for layout (rich-text tags left out).</summary>
    public class TextElement : VisualElement, ITextSelection
    {
        private static readonly Regex _tags = new Regex("<[^<>]*>");
        private string _text = "";

        public virtual string text
        {
            get { return _text; }
            set { _text = value ?? ""; }
        }

        public bool enableRichText { get; set; } = true;

        public ITextSelection selection
        {
            get { return this; }
        }

        public bool isSelectable { get; set; }

        /// <summary>The text as it reads, tags taken out when rich text is on.</summary>
        internal string Shown
        {
            get { return enableRichText ? _tags.Replace(text ?? "", "") : text ?? ""; }
        }

        internal override Vector2 MeasureOwn(float width)
        {
            // The size is estimated by LayoutEngine.MeasureText from the character count and font
            // size, with no font glyphs, so it will not match Unity's text measurement.
            return LayoutEngine.MeasureText(this, Shown, width);
        }
    }

    public class Label : TextElement
    {
        public Label()
            : this("")
        {
        }

        public Label(string text)
        {
            AddToClassList("unity-label");
            this.text = text;
        }
    }

    /// <summary>Raises clicked when its element is clicked (by ClickEvent, as it bubbles).</summary>
    public class Clickable
    {
        private VisualElement _target;

        public Clickable(Action handler)
        {
            clicked += handler;
        }

        public event Action clicked;

        internal VisualElement target
        {
            get { return _target; }
            set
            {
                _target?.UnregisterCallback<ClickEvent>(Clicked);
                _target = value;
                _target?.RegisterCallback<ClickEvent>(Clicked);
            }
        }

        /// <summary>
        /// Unity's Clickable is a manipulator that acts on pointer down and up with its activators;
        /// here only a ClickEvent with button 0, the left button, raises clicked.
        /// </summary>
        private void Clicked(ClickEvent e)
        {
            if (e.button != 0)
            {
                return;
            }
            clicked?.Invoke();
        }
    }

    public class Button : TextElement
    {
        private Clickable _clickable;

        public Button()
            : this(null)
        {
        }

        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get { return _clickable; }
            set
            {
                if (_clickable != null)
                {
                    _clickable.target = null;
                }
                _clickable = value;
                if (_clickable != null)
                {
                    _clickable.target = this;
                }
            }
        }

        public event Action clicked
        {
            add
            {
                if (_clickable == null)
                {
                    clickable = new Clickable(null);
                }
                _clickable.clicked += value;
            }
            remove
            {
                if (_clickable != null)
                {
                    _clickable.clicked -= value;
                }
            }
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }

        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    /// <summary>A field with a value; setting it while in a panel sends ChangeEvent.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        public virtual TValueType value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value))
                {
                    return;
                }
                TValueType was = _value;
                SetValueWithoutNotify(value);
                if (panel != null)
                {
                    SendEvent(ChangeEvent<TValueType>.GetPooled(was, _value));
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
            MarkDirtyRepaint();
        }
    }

    /// <summary>What a text field lets code set about its editing.</summary>
    public interface ITextEdition
    {
        string placeholder { get; set; }

        bool isReadOnly { get; set; }

        int maxLength { get; set; }
    }

    /// <summary>
    /// A text box. Focused, it takes KeyDownEvents: characters go in at the caret (over a
    /// selection), Backspace and Delete take out, arrows, Home and End move, Enter ends a
    /// single-line edit or breaks a line. A delayed field sets its value on Enter or when focus
    /// leaves; otherwise each edit does.
    /// </summary>
    public class TextField : BaseField<string>, ITextEdition
    {
        private string _text = "";
        private int _cursor;
        private int _select;

        public TextField()
        {
            AddToClassList("unity-text-field");
            focusable = true;
            SetValueWithoutNotify("");
            RegisterCallback<FocusOutEvent>(_ => Commit());
        }

        public bool isDelayed { get; set; }

        public bool multiline { get; set; }

        public bool isReadOnly { get; set; }

        public int maxLength { get; set; } = -1;

        /// <summary>The faint text shown while the field is empty.</summary>
        public string placeholder { get; set; }

        public ITextEdition textEdition
        {
            get { return this; }
        }

        /// <summary>The text as typed so far (ahead of a delayed field's value).</summary>
        public string text
        {
            get { return _text; }
            set
            {
                _text = value ?? "";
                _cursor = _select = _text.Length;
            }
        }

        public int cursorIndex
        {
            get { return _cursor; }
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue ?? "");
            if (_text != (newValue ?? ""))
            {
                text = newValue;
            }
        }

        public void SelectAll()
        {
            _select = 0;
            _cursor = _text.Length;
        }

        public void SelectRange(int cursorIndex, int selectionIndex)
        {
            _cursor = Mathf.Clamp(cursorIndex, 0, _text.Length);
            _select = Mathf.Clamp(selectionIndex, 0, _text.Length);
        }

        internal override bool HasOwnHandling
        {
            get { return true; }
        }

        internal override void HandleOwn(EventBase e)
        {
            if (e is KeyDownEvent key && focusController?.focusedElement == this)
            {
                Edit(key);
            }
        }

        internal override Vector2 MeasureOwn(float width)
        {
            string shown = _text.Length > 0 ? _text : placeholder ?? "";
            return LayoutEngine.MeasureText(this, shown.Length > 0 ? shown : " ", multiline ? width : float.NaN);
        }

        private void Edit(KeyDownEvent e)
        {
            switch (e.keyCode)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    if (multiline && !isReadOnly)
                    {
                        Put("\n");
                    }
                    else
                    {
                        Commit();
                    }
                    return;
                case KeyCode.Backspace:
                    if (!isReadOnly && !Cut() && _cursor > 0)
                    {
                        Change(_text.Remove(_cursor - 1, 1), _cursor - 1);
                    }
                    return;
                case KeyCode.Delete:
                    if (!isReadOnly && !Cut() && _cursor < _text.Length)
                    {
                        Change(_text.Remove(_cursor, 1), _cursor);
                    }
                    return;
                case KeyCode.LeftArrow:
                    Move(_cursor - 1, e.shiftKey);
                    return;
                case KeyCode.RightArrow:
                    Move(_cursor + 1, e.shiftKey);
                    return;
                case KeyCode.Home:
                    Move(0, e.shiftKey);
                    return;
                case KeyCode.End:
                    Move(_text.Length, e.shiftKey);
                    return;
                case KeyCode.A:
                    if (e.ctrlKey || e.commandKey)
                    {
                        SelectAll();
                        return;
                    }
                    break;
            }
            // Control characters and any key with Ctrl or Command held are dropped, except Ctrl or
            // Command with A above, so copy, cut, paste and undo do nothing here, though Unity's
            // text field supports them.
            if (isReadOnly || e.character == '\0' || char.IsControl(e.character) || e.ctrlKey || e.commandKey)
            {
                return;
            }
            Put(e.character.ToString());
        }

        private void Move(int to, bool extend)
        {
            _cursor = Mathf.Clamp(to, 0, _text.Length);
            if (!extend)
            {
                _select = _cursor;
            }
        }

        /// <summary>Takes out the selection; false when nothing was selected.</summary>
        private bool Cut()
        {
            if (_select == _cursor)
            {
                return false;
            }
            int from = Math.Min(_select, _cursor), to = Math.Max(_select, _cursor);
            Change(_text.Remove(from, to - from), from);
            return true;
        }

        private void Put(string s)
        {
            Cut();
            if (maxLength >= 0 && _text.Length + s.Length > maxLength)
            {
                s = s.Substring(0, Math.Max(0, maxLength - _text.Length));
            }
            if (s.Length > 0)
            {
                Change(_text.Insert(_cursor, s), _cursor + s.Length);
            }
        }

        private void Change(string now, int cursor)
        {
            _text = now;
            _cursor = _select = cursor;
            MarkDirtyRepaint();
            if (!isDelayed)
            {
                Commit();
            }
        }

        /// <summary>Sets the value to the text typed, sending ChangeEvent when it differs.</summary>
        private void Commit()
        {
            if (value != _text)
            {
                int cursor = _cursor, select = _select;
                value = _text;
                _cursor = cursor;
                _select = select;
            }
        }
    }

    /// <summary>A check box; a click flips it.</summary>
    public class Toggle : BaseField<bool>
    {
        public Toggle()
        {
            AddToClassList("unity-toggle");
            focusable = true;
            // Only a left-button ClickEvent flips the value; Unity's Toggle also flips on a
            // navigation submit, such as Space or Enter while focused, which this stub does not
            // handle.
            RegisterCallback<ClickEvent>(e =>
            {
                if (e.button == 0)
                {
                    value = !value;
                }
            });
        }
    }

    /// <summary>A choice of strings. The stand-in opens no menu; the value is set by code.</summary>
    public class DropdownField : BaseField<string>
    {
        public DropdownField(List<string> choices, int defaultIndex)
        {
            AddToClassList("unity-base-popup-field");
            focusable = true;
            this.choices = choices ?? new List<string>();
            if (defaultIndex >= 0 && defaultIndex < this.choices.Count)
            {
                SetValueWithoutNotify(this.choices[defaultIndex]);
            }
        }

        public List<string> choices { get; set; } = new List<string>();
    }

    /// <summary>A picture; laid out at its texture's size unless sized by style.</summary>
    public class Image : VisualElement
    {
        public Image()
        {
            AddToClassList("unity-image");
        }

        public Texture image { get; set; }

        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;

        internal override Vector2 MeasureOwn(float width)
        {
            return image != null ? new Vector2(image.width, image.height) : Vector2.zero;
        }
    }

    /// <summary>
    /// A scrolling box: rows go into its content container, which sits in a clipping viewport and
    /// is moved by <see cref="scrollOffset"/> (kept within the content once laid out). The wheel
    /// scrolls it.
    /// </summary>
    public class ScrollView : VisualElement
    {
        /// <summary>Pixels the content moves per wheel line.</summary>
        private const float WheelLine = 18f;
        private readonly VisualElement _viewport;
        private readonly ScrollContent _content;
        private Vector2 _offset;

        public ScrollView()
            : this(ScrollViewMode.Vertical)
        {
        }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            mode = scrollViewMode;
            _viewport = new VisualElement { name = "unity-content-viewport" };
            _viewport.style.flexGrow = 1f;
            _viewport.style.overflow = Overflow.Hidden;
            _content = new ScrollContent(this) { name = "unity-content-container" };
            _viewport.hierarchy.Add(_content);
            hierarchy.Add(_viewport);
            RegisterCallback<WheelEvent>(Wheel);
        }

        public ScrollViewMode mode { get; set; }

        /// <summary>Held as set; the stand-in draws no scrollers.</summary>
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }

        public override VisualElement contentContainer
        {
            get { return _content; }
        }

        public Vector2 scrollOffset
        {
            get { return _offset; }
            set
            {
                _offset = value;
                Clamp();
            }
        }

        /// <summary>Scrolls just enough for the element (a descendant of the content) to be in view.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !_content.Contains(child))
            {
                throw new ArgumentException("Cannot scroll to an element outside the scroll view.");
            }
            Rect inContent = child.ChangeCoordinatesTo(_content, new Rect(0f, 0f, Safe(child.layout.width), Safe(child.layout.height)));
            Rect view = _viewport.layout;
            Vector2 at = _offset;
            if (mode != ScrollViewMode.Horizontal && !float.IsNaN(view.height))
            {
                if (inContent.yMin < at.y)
                {
                    at.y = inContent.yMin;
                }
                else if (inContent.yMax > at.y + view.height)
                {
                    at.y = inContent.yMax - view.height;
                }
            }
            if (mode != ScrollViewMode.Vertical && !float.IsNaN(view.width))
            {
                if (inContent.xMin < at.x)
                {
                    at.x = inContent.xMin;
                }
                else if (inContent.xMax > at.x + view.width)
                {
                    at.x = inContent.xMax - view.width;
                }
            }
            scrollOffset = at;
        }

        private void Wheel(WheelEvent e)
        {
            Vector2 was = _offset;
            Vector2 at = _offset;
            if (mode == ScrollViewMode.Horizontal)
            {
                at.x += (e.delta.x != 0f ? e.delta.x : e.delta.y) * WheelLine;
            }
            else
            {
                at.y += e.delta.y * WheelLine;
                at.x += e.delta.x * WheelLine;
            }
            scrollOffset = at;
            if (_offset != was)
            {
                e.StopPropagation();
            }
        }

        /// <summary>Keeps the offset within the content, once both boxes have a size.</summary>
        internal void Clamp()
        {
            Rect view = _viewport.layout, content = _content.layout;
            if (float.IsNaN(view.width) || float.IsNaN(content.width))
            {
                return;
            }
            float maxX = mode == ScrollViewMode.Vertical ? 0f : Mathf.Max(0f, content.width - view.width);
            float maxY = mode == ScrollViewMode.Horizontal ? 0f : Mathf.Max(0f, content.height - view.height);
            _offset = new Vector2(Mathf.Clamp(_offset.x, 0f, maxX), Mathf.Clamp(_offset.y, 0f, maxY));
            _content._scrollShift = -_offset;
        }

        private static float Safe(float v)
        {
            return float.IsNaN(v) ? 0f : v;
        }

        /// <summary>The content: as wide (or tall) as the viewport, and as long as its rows need.</summary>
        internal sealed class ScrollContent : VisualElement
        {
            internal ScrollContent(ScrollView owner)
            {
                Owner = owner;
            }

            internal ScrollView Owner { get; }

            internal override bool Unbounded
            {
                get { return true; }
            }
        }
    }
}

// Stand-in for UI Toolkit's VisualElement: the element tree, classes, inline style, layout read-back, coordinates, focus and scheduling.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>What can take the keyboard focus.</summary>
    public abstract class Focusable : CallbackEventHandler
    {
        private bool _focusable;

        public virtual bool focusable
        {
            get { return _focusable; }
            set { _focusable = value; }
        }

        public abstract FocusController focusController { get; }

        public virtual bool canGrabFocus
        {
            get { return focusable; }
        }

        public virtual void Focus()
        {
            focusController?.Focus(this);
        }

        public virtual void Blur()
        {
            focusController?.Blur(this);
        }
    }

    /// <summary>
    /// An element of the tree. Layout is worked out once a frame from the inline style (a plain
    /// column/row flex with absolute positions); read back through layout, contentRect, worldBound
    /// and resolvedStyle.
    /// </summary>
    public class VisualElement : Focusable
    {
        internal readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly InlineStyle _style = new InlineStyle();
        private VisualElement _parent;
        internal Panel _panel;
        private bool _enabledSelf = true;
        private ResolvedStyle _resolved;
        private VisualElementStyleSheetSet _sheets;
        private Scheduler _scheduler;

        /// <summary>The box in the parent's space; NaN sizes until the first layout.</summary>
        internal Rect _layout = new Rect(0f, 0f, float.NaN, float.NaN);

        /// <summary>How far a scroll view has moved this content.</summary>
        internal Vector2 _scrollShift;

        /// <summary>Set for a document's root: it fills its panel.</summary>
        internal bool _fillsParent;

        /// <summary>The document whose root this is.</summary>
        internal object _document;

        internal bool _repaint = true;

        public VisualElement()
        {
        }

        public string name { get; set; }

        public object userData { get; set; }

        public string tooltip { get; set; }

        public PickingMode pickingMode { get; set; }

        public IStyle style
        {
            get { return _style; }
        }

        public IResolvedStyle resolvedStyle
        {
            get { return _resolved ??= new ResolvedStyle(this); }
        }

        public VisualElementStyleSheetSet styleSheets
        {
            get { return _sheets ??= new VisualElementStyleSheetSet(); }
        }

        public IPanel panel
        {
            get { return _panel; }
        }

        public override FocusController focusController
        {
            get { return _panel?.focusController; }
        }

        public override bool canGrabFocus
        {
            get { return focusable && _panel != null && enabledInHierarchy && visible && Displayed(); }
        }

        public float scaledPixelsPerPoint
        {
            get { return _panel != null ? _panel.Scale : 1f; }
        }

        /// <summary>Painting: called with a context when the element is repainted.</summary>
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public IVisualElementScheduler schedule
        {
            get { return _scheduler ??= new Scheduler(this); }
        }

        // ---------------------------------------------------------------- tree

        /// <summary>The parent in the real tree (for a scroll view's rows, its content container).</summary>
        public VisualElement parent
        {
            get { return _parent; }
        }

        /// <summary>Where Add and the child accessors go; the element itself unless it wraps its content.</summary>
        public virtual VisualElement contentContainer
        {
            get { return this; }
        }

        public Hierarchy hierarchy
        {
            get { return new Hierarchy(this); }
        }

        public int childCount
        {
            get { return Content._children.Count; }
        }

        public VisualElement this[int key]
        {
            get { return Content._children[key]; }
        }

        private VisualElement Content
        {
            get { return contentContainer ?? this; }
        }

        public void Add(VisualElement child)
        {
            Content.hierarchy.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            Content.hierarchy.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            Content.hierarchy.Remove(element);
        }

        public void RemoveAt(int index)
        {
            Content.hierarchy.RemoveAt(index);
        }

        public void Clear()
        {
            Content.hierarchy.Clear();
        }

        public int IndexOf(VisualElement element)
        {
            return Content._children.IndexOf(element);
        }

        public IEnumerable<VisualElement> Children()
        {
            // This gives back a snapshot array, so the tree may be changed while the result is
            // walked; Unity hands back the live child list, where removing a child during a
            // foreach throws.
            return Content._children.ToArray();
        }

        /// <summary>True when the element is this one's descendant.</summary>
        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child; e != null; e = e._parent)
            {
                if (e._parent == this)
                {
                    return true;
                }
            }
            return false;
        }

        public void RemoveFromHierarchy()
        {
            _parent?.hierarchy.Remove(this);
        }

        public void BringToFront()
        {
            if (_parent != null)
            {
                _parent._children.Remove(this);
                _parent._children.Add(this);
            }
        }

        /// <summary>This element or its nearest ancestor of the type.</summary>
        public T GetFirstOfType<T>() where T : class
        {
            return this is T t ? t : GetFirstAncestorOfType<T>();
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (VisualElement e = _parent; e != null; e = e._parent)
            {
                if (e is T t)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>The real tree, past any content container.</summary>
        public struct Hierarchy
        {
            private readonly VisualElement _owner;

            internal Hierarchy(VisualElement owner)
            {
                _owner = owner;
            }

            public VisualElement parent
            {
                get { return _owner._parent; }
            }

            public int childCount
            {
                get { return _owner._children.Count; }
            }

            public VisualElement this[int key]
            {
                get { return _owner._children[key]; }
            }

            public void Add(VisualElement child)
            {
                Insert(_owner._children.Count, child);
            }

            public void Insert(int index, VisualElement child)
            {
                if (child == null)
                {
                    throw new ArgumentNullException(nameof(child));
                }
                if (child == _owner || child.Contains(_owner))
                {
                    throw new ArgumentException("An element cannot hold itself or its ancestor.");
                }
                if (child._parent == _owner)
                {
                    int at = _owner._children.IndexOf(child);
                    _owner._children.RemoveAt(at);
                    if (at < index)
                    {
                        index--;
                    }
                    _owner._children.Insert(Math.Min(index, _owner._children.Count), child);
                    return;
                }
                child.RemoveFromHierarchy();
                if (index < 0 || index > _owner._children.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                _owner._children.Insert(index, child);
                child._parent = _owner;
                if (_owner._panel != null)
                {
                    child.Attach(_owner._panel);
                }
            }

            public void Remove(VisualElement child)
            {
                if (child == null)
                {
                    throw new ArgumentNullException(nameof(child));
                }
                if (child._parent != _owner)
                {
                    throw new ArgumentException("This element is not my child.");
                }
                RemoveAt(_owner._children.IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                if (index < 0 || index >= _owner._children.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                VisualElement child = _owner._children[index];
                _owner._children.RemoveAt(index);
                child._parent = null;
                if (child._panel != null)
                {
                    child.Detach();
                }
            }

            public void Clear()
            {
                while (_owner._children.Count > 0)
                {
                    RemoveAt(_owner._children.Count - 1);
                }
            }

            public int IndexOf(VisualElement element)
            {
                return _owner._children.IndexOf(element);
            }

            public IEnumerable<VisualElement> Children()
            {
                // This is a snapshot here as well, unlike Unity, whose hierarchy Children gives
                // the live list.
                return _owner._children.ToArray();
            }
        }

        /// <summary>The element and its subtree join a panel; AttachToPanelEvent goes to each, parents first.</summary>
        internal void Attach(Panel panel)
        {
            if (_panel == panel)
            {
                return;
            }
            _panel = panel;
            _repaint = true;
            SendEvent(new AttachToPanelEvent());
            foreach (VisualElement child in _children.ToArray())
            {
                if (child._parent == this)
                {
                    child.Attach(panel);
                }
            }
        }

        /// <summary>The element and its subtree leave their panel; DetachFromPanelEvent goes to each while still in it.</summary>
        internal void Detach()
        {
            Panel was = _panel;
            if (was == null)
            {
                return;
            }
            SendEvent(new DetachFromPanelEvent());
            foreach (VisualElement child in _children.ToArray())
            {
                child.Detach();
            }
            was.Forget(this);
            _panel = null;
        }

        // ---------------------------------------------------------------- classes

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className))
            {
                _classes.Add(className);
            }
        }

        public void RemoveFromClassList(string className)
        {
            _classes.Remove(className);
        }

        public bool ClassListContains(string cls)
        {
            return _classes.Contains(cls);
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
            {
                AddToClassList(className);
            }
            else
            {
                RemoveFromClassList(className);
            }
        }

        // ---------------------------------------------------------------- queries

        /// <summary>The first element (this one included) of the type with the name and class, depth first.</summary>
        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(this, name, className).First();
        }

        public VisualElement Q(string name = null, string className = null)
        {
            return Q<VisualElement>(name, className);
        }

        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(this, name, className);
        }

        public UQueryBuilder<VisualElement> Query(string name = null, string className = null)
        {
            return new UQueryBuilder<VisualElement>(this, name, className);
        }

        // ---------------------------------------------------------------- state

        public bool enabledInHierarchy
        {
            get
            {
                for (VisualElement e = this; e != null; e = e._parent)
                {
                    if (!e._enabledSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetEnabled(bool value)
        {
            _enabledSelf = value;
            EnableInClassList("unity-disabled", !value);
            if (!value && _panel != null && _panel.focusController.focusedElement is VisualElement f && (f == this || Contains(f)))
            {
                f.Blur();
            }
        }

        /// <summary>Visibility as inherited: hidden if this element or an ancestor is set hidden.</summary>
        public bool visible
        {
            // Only inline style is read, walking up until some element sets visibility, and style
            // sheets never count here; Unity's visible reads the resolved style, so a visibility
            // hidden that comes from USS shows here as visible.
            get
            {
                for (VisualElement e = this; e != null; e = e._parent)
                {
                    StyleEnum<Visibility> v = e._style.visibility;
                    if (v.IsSet)
                    {
                        return v.value == Visibility.Visible;
                    }
                }
                return true;
            }
            set { _style.visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        /// <summary>Shown: neither it nor an ancestor has display None.</summary>
        internal bool Displayed()
        {
            for (VisualElement e = this; e != null; e = e._parent)
            {
                if (e._style.display.IsSet && e._style.display.value == DisplayStyle.None)
                {
                    return false;
                }
            }
            return true;
        }

        public void MarkDirtyRepaint()
        {
            _repaint = true;
        }

        // ---------------------------------------------------------------- geometry

        /// <summary>The box in the parent's space, as the last layout placed it.</summary>
        public Rect layout
        {
            get { return _layout; }
        }

        /// <summary>The box inside padding and border, in the element's own space.</summary>
        public Rect contentRect
        {
            get
            {
                LayoutEngine.Edges(this, out float left, out float top, out float right, out float bottom);
                return new Rect(left, top, _layout.width - left - right, _layout.height - top - bottom);
            }
        }

        /// <summary>The box in panel space, transforms included.</summary>
        public Rect worldBound
        {
            get { return Bound(WorldTransform(), new Rect(0f, 0f, _layout.width, _layout.height)); }
        }

        public Vector2 WorldToLocal(Vector2 p)
        {
            return WorldTransform().Inverse().Apply(p);
        }

        public Vector2 LocalToWorld(Vector2 p)
        {
            return WorldTransform().Apply(p);
        }

        public Vector2 ChangeCoordinatesTo(VisualElement dest, Vector2 point)
        {
            Vector2 world = LocalToWorld(point);
            return dest != null ? dest.WorldToLocal(world) : world;
        }

        public Rect ChangeCoordinatesTo(VisualElement dest, Rect rect)
        {
            Rect world = Bound(WorldTransform(), rect);
            return dest != null ? Bound(dest.WorldTransform().Inverse(), world) : world;
        }

        /// <summary>Whether a point in the element's own space falls on it.</summary>
        public virtual bool ContainsPoint(Vector2 localPoint)
        {
            return localPoint.x >= 0f && localPoint.y >= 0f && localPoint.x < _layout.width && localPoint.y < _layout.height;
        }

        /// <summary>From this element's space to its parent's: place, translate, then rotate and scale about the origin.</summary>
        internal Affine LocalTransform()
        {
            float w = float.IsNaN(_layout.width) ? 0f : _layout.width;
            float h = float.IsNaN(_layout.height) ? 0f : _layout.height;
            var m = Affine.Move(Safe(_layout.x) + _scrollShift.x, Safe(_layout.y) + _scrollShift.y);
            if (_style.translate.IsSet)
            {
                Translate t = _style.translate.value;
                m = m * Affine.Move(t.x.Of(w), t.y.Of(h));
            }
            bool turned = _style.rotate.IsSet && _style.rotate.value.angle.ToDegrees() != 0f;
            bool scaled = _style.scale.IsSet && (Vector2)_style.scale.value.value != Vector2.one;
            if (turned || scaled)
            {
                float ox = w * 0.5f, oy = h * 0.5f;
                if (_style.transformOrigin.IsSet)
                {
                    ox = _style.transformOrigin.value.x.Of(w);
                    oy = _style.transformOrigin.value.y.Of(h);
                }
                m = m * Affine.Move(ox, oy);
                if (turned)
                {
                    m = m * Affine.Turn(_style.rotate.value.angle.ToRadians());
                }
                if (scaled)
                {
                    Vector3 s = _style.scale.value.value;
                    m = m * Affine.Stretch(s.x, s.y);
                }
                m = m * Affine.Move(-ox, -oy);
            }
            return m;
        }

        internal Affine WorldTransform()
        {
            Affine m = LocalTransform();
            for (VisualElement e = _parent; e != null; e = e._parent)
            {
                m = e.LocalTransform() * m;
            }
            return m;
        }

        private static float Safe(float v)
        {
            return float.IsNaN(v) ? 0f : v;
        }

        private static Rect Bound(Affine m, Rect r)
        {
            float w = float.IsNaN(r.width) ? 0f : r.width;
            float h = float.IsNaN(r.height) ? 0f : r.height;
            Vector2 a = m.Apply(new Vector2(r.x, r.y));
            Vector2 b = m.Apply(new Vector2(r.x + w, r.y));
            Vector2 c = m.Apply(new Vector2(r.x, r.y + h));
            Vector2 d = m.Apply(new Vector2(r.x + w, r.y + h));
            float xMin = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x));
            float yMin = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y));
            float xMax = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            float yMax = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        /// <summary>What the element's own content asks for (text, a picture); children are measured apart.</summary>
        internal virtual Vector2 MeasureOwn(float width)
        {
            return Vector2.zero;
        }

        /// <summary>Where the scroll view content goes past its box.</summary>
        internal virtual bool Unbounded
        {
            get { return false; }
        }

        public override string ToString()
        {
            return GetType().Name + (string.IsNullOrEmpty(name) ? "" : " #" + name);
        }
    }

    /// <summary>A 2D affine map, x' = a x + c y + tx, y' = b x + d y + ty.</summary>
    internal struct Affine
    {
        public float A, B, C, D, X, Y;

        public static Affine Identity => new Affine { A = 1f, D = 1f };

        public static Affine Move(float x, float y) => new Affine { A = 1f, D = 1f, X = x, Y = y };

        public static Affine Stretch(float x, float y) => new Affine { A = x, D = y };

        public static Affine Turn(float radians)
        {
            float cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
            return new Affine { A = cos, B = sin, C = -sin, D = cos };
        }

        public static Affine operator *(Affine m, Affine n)
        {
            return new Affine
            {
                A = m.A * n.A + m.C * n.B,
                B = m.B * n.A + m.D * n.B,
                C = m.A * n.C + m.C * n.D,
                D = m.B * n.C + m.D * n.D,
                X = m.A * n.X + m.C * n.Y + m.X,
                Y = m.B * n.X + m.D * n.Y + m.Y
            };
        }

        public Vector2 Apply(Vector2 p)
        {
            return new Vector2(A * p.x + C * p.y + X, B * p.x + D * p.y + Y);
        }

        public Affine Inverse()
        {
            float det = A * D - B * C;
            if (Mathf.Abs(det) < 1e-12f)
            {
                return Identity;
            }
            float ia = D / det, ib = -B / det, ic = -C / det, id = A / det;
            return new Affine { A = ia, B = ib, C = ic, D = id, X = -(ia * X + ic * Y), Y = -(ib * X + id * Y) };
        }
    }
}

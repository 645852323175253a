// Stand-in for UI Toolkit's runtime panels: IPanel, the focus controller, and the once-a-frame update (input, scheduler, layout, repaint).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only the tree, the focus controller and Pick are here; Unity's IPanel also has PickAll,
    /// contextType and other members.
    /// </summary>
    public interface IPanel
    {
        VisualElement visualTree { get; }

        FocusController focusController { get; }

        /// <summary>The topmost pickable element under a point in panel space, or null.</summary>
        VisualElement Pick(Vector2 point);
    }

    /// <summary>Which element of a panel has the keyboard focus.</summary>
    public class FocusController
    {
        /// <summary>
        /// Internal and without arguments here, unlike Unity's public FocusController constructor,
        /// which takes an IFocusRing.
        /// </summary>
        internal FocusController()
        {
        }

        public Focusable focusedElement { get; private set; }

        internal void Focus(Focusable element)
        {
            if (element == null || element == focusedElement || !element.canGrabFocus)
            {
                return;
            }
            Focusable was = focusedElement;
            focusedElement = element;
            if (was != null)
            {
                was.SendEvent(new FocusOutEvent());
            }
            element.SendEvent(new FocusInEvent());
            if (was != null)
            {
                was.SendEvent(new BlurEvent());
            }
            element.SendEvent(new FocusEvent());
        }

        internal void Blur(Focusable element)
        {
            if (element == null || element != focusedElement)
            {
                return;
            }
            focusedElement = null;
            element.SendEvent(new FocusOutEvent());
            element.SendEvent(new BlurEvent());
        }
    }

    /// <summary>
    /// A panel: the tree a PanelSettings asset draws, sized to the screen over the settings' scale.
    /// All live panels update once a frame, after LateUpdate: device input is turned into events,
    /// scheduled work runs, layout is worked out (GeometryChangedEvent for each box that moved)
    /// and elements marked dirty are repainted (their generateVisualContent called).
    /// </summary>
    internal sealed class Panel : IPanel
    {
        private static readonly List<Panel> _live = new List<Panel>();
        private static bool _hooked;
        private readonly VisualElement _root;
        private readonly FocusController _focus = new FocusController();

        internal Panel(PanelSettings settings)
        {
            Settings = settings;
            _root = new VisualElement { name = "panel-root", pickingMode = PickingMode.Ignore };
            _root._panel = this;
            Hook();
            _live.Add(this);
        }

        internal PanelSettings Settings { get; }

        public VisualElement visualTree
        {
            get { return _root; }
        }

        public FocusController focusController
        {
            get { return _focus; }
        }

        /// <summary>Panel points per screen pixel, from the settings' scale.</summary>
        internal float Scale
        {
            // Only the settings' scale is read, as in Unity's constant pixel size mode; Unity's
            // other scale modes, which size the panel from a reference resolution or from the
            // screen's DPI, are not followed here. A scale of zero or below falls back to 1.
            get
            {
                float s = Settings != null ? Settings.scale : 1f;
                return s > 0f ? s : 1f;
            }
        }

        internal float SortingOrder
        {
            get { return Settings != null ? Settings.sortingOrder : 0f; }
        }

        /// <summary>Panels front first.</summary>
        internal static List<Panel> Live
        {
            get
            {
                var all = new List<Panel>(_live);
                all.Sort((a, b) => b.SortingOrder.CompareTo(a.SortingOrder));
                return all;
            }
        }

        public VisualElement Pick(Vector2 point)
        {
            return Pick(_root, point, Affine.Identity);
        }

        private static VisualElement Pick(VisualElement e, Vector2 point, Affine parentToWorld)
        {
            if (e.style.display.IsSet && e.style.display.value == DisplayStyle.None)
            {
                return null;
            }
            Affine toWorld = parentToWorld * e.LocalTransform();
            Vector2 local = toWorld.Inverse().Apply(point);
            bool inside = e.ContainsPoint(local);
            bool clips = e.style.overflow.IsSet && e.style.overflow.value == Overflow.Hidden;
            if (!clips || inside)
            {
                for (int i = e.hierarchy.childCount - 1; i >= 0; i--)
                {
                    VisualElement hit = Pick(e.hierarchy[i], point, toWorld);
                    if (hit != null)
                    {
                        return hit;
                    }
                }
            }
            if (inside && e.pickingMode == PickingMode.Position && e.visible)
            {
                return e;
            }
            return null;
        }

        /// <summary>An element left the panel: it no longer holds focus, hover or a press.</summary>
        internal void Forget(VisualElement e)
        {
            if (_focus.focusedElement == e)
            {
                _focus.Blur(e);
            }
            PanelInput.Forget(e);
        }

        internal void Close()
        {
            _live.Remove(this);
            foreach (VisualElement child in _root.hierarchy.Children())
            {
                child.RemoveFromHierarchy();
            }
        }

        private void Update()
        {
            Vector2 size = new Vector2(Screen.width, Screen.height) / Scale;
            var changed = new List<(VisualElement, Rect)>();
            LayoutEngine.Run(_root, new Rect(0f, 0f, size.x, size.y), changed);
            foreach ((VisualElement element, Rect _) in changed)
            {
                if (element.panel == this)
                {
                    element.SendEvent(new GeometryChangedEvent());
                }
            }
            Repaint(_root);
        }

        private static void Repaint(VisualElement e)
        {
            if (e.style.display.IsSet && e.style.display.value == DisplayStyle.None)
            {
                return;
            }
            if (e._repaint)
            {
                e._repaint = false;
                Action<MeshGenerationContext> paint = e.generateVisualContent;
                if (paint != null && !float.IsNaN(e.layout.width))
                {
                    try
                    {
                        paint(new MeshGenerationContext());
                    }
                    catch (Exception x)
                    {
                        Debug.LogException(x);
                    }
                }
            }
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                Repaint(e.hierarchy[i]);
            }
        }

        private static void Hook()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            EngineHost.Rendering += Frame;
            EngineHost.Resetting += Reset;
        }

        /// <summary>The frame's panel work; a panel whose settings were destroyed closes.</summary>
        private static void Frame()
        {
            foreach (Panel panel in _live.ToArray())
            {
                if (panel.Settings == null)
                {
                    panel.Close();
                }
            }
            PanelInput.FromDevices();
            Scheduler.RunDue();
            foreach (Panel panel in Live)
            {
                panel.Update();
            }
        }

        private static void Reset()
        {
            _live.Clear();
            Scheduler.Forget();
            PointerCaptureHelper.Forget();
            PanelInput.Reset();
        }
    }
}

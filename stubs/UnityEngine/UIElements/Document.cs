// Stand-in for UI Toolkit's UIDocument, PanelSettings and style sheet assets: a document puts its root in the panel its settings name.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>How a panel is drawn and scaled; one panel per settings asset.</summary>
    public class PanelSettings : ScriptableObject
    {
        private Panel _panel;

        public ThemeStyleSheet themeStyleSheet { get; set; }

        public PanelScaleMode scaleMode { get; set; }

        /// <summary>Screen pixels per panel point.</summary>
        public float scale { get; set; } = 1f;

        /// <summary>Panels of a higher order are in front, and are asked first what is under the pointer.</summary>
        public float sortingOrder { get; set; }

        public bool clearColor { get; set; }

        public DynamicAtlasSettings dynamicAtlasSettings { get; set; } = new DynamicAtlasSettings { maxSubTextureSize = 64 };

        internal Panel Panel
        {
            get { return _panel ??= new Panel(this); }
        }

        private void OnDestroy()
        {
            _panel?.Close();
            _panel = null;
        }
    }

    /// <summary>The panel's texture atlas settings; held as set.</summary>
    public struct DynamicAtlasSettings
    {
        public int maxSubTextureSize { get; set; }
    }

    /// <summary>A style sheet asset. The stand-in lays out from inline style only, so its rules are not read.</summary>
    public class StyleSheet : ScriptableObject
    {
    }

    public class ThemeStyleSheet : StyleSheet
    {
    }

    /// <summary>The style sheets added to an element.</summary>
    public sealed class VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> _sheets = new List<StyleSheet>();

        internal VisualElementStyleSheetSet()
        {
        }

        public int count
        {
            get { return _sheets.Count; }
        }

        public StyleSheet this[int index]
        {
            get { return _sheets[index]; }
        }

        /// <summary>Adds a sheet once. A missing sheet (null, as a failed load gives) is skipped with a warning rather than thrown on.</summary>
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null)
            {
                Debug.LogWarning("A style sheet that is null was not added.");
                return;
            }
            if (!_sheets.Contains(styleSheet))
            {
                _sheets.Add(styleSheet);
            }
        }

        public bool Remove(StyleSheet styleSheet)
        {
            return _sheets.Remove(styleSheet);
        }

        public bool Contains(StyleSheet styleSheet)
        {
            return styleSheet != null && _sheets.Contains(styleSheet);
        }

        public void Clear()
        {
            _sheets.Clear();
        }
    }

    /// <summary>
    /// Puts a tree of elements on screen: its root joins the panel of its PanelSettings while the
    /// component is enabled (AttachToPanelEvent then reaches every element), and leaves it when
    /// disabled or destroyed.
    /// </summary>
    public class UIDocument : MonoBehaviour
    {
        private PanelSettings _settings;
        private VisualElement _root;
        private Panel _attachedTo;

        public PanelSettings panelSettings
        {
            get { return _settings; }
            set
            {
                if (_settings == value)
                {
                    return;
                }
                Leave();
                _settings = value;
                if (isActiveAndEnabled)
                {
                    Join();
                }
            }
        }

        /// <summary>Orders documents that share a panel.</summary>
        public float sortingOrder { get; set; }

        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null)
                {
                    _root = new VisualElement { name = gameObject != null ? gameObject.name + "-container" : "document-root" };
                    _root.AddToClassList("unity-ui-document__root");
                    _root._fillsParent = true;
                }
                return _root;
            }
        }

        internal override void EngineEnable()
        {
            base.EngineEnable();
            Join();
        }

        internal override void EngineDisable()
        {
            Leave();
            base.EngineDisable();
        }

        internal override void EngineDestroy()
        {
            Leave();
            base.EngineDestroy();
        }

        private void Join()
        {
            if (_settings == null || _attachedTo != null)
            {
                return;
            }
            _attachedTo = _settings.Panel;
            VisualElement tree = _attachedTo.visualTree;
            int at = tree.hierarchy.childCount;
            for (int i = 0; i < tree.hierarchy.childCount; i++)
            {
                if (tree.hierarchy[i]._document is UIDocument other && other != null && other.sortingOrder > sortingOrder)
                {
                    at = i;
                    break;
                }
            }
            rootVisualElement._document = this;
            tree.hierarchy.Insert(at, rootVisualElement);
        }

        private void Leave()
        {
            if (_attachedTo == null)
            {
                return;
            }
            _attachedTo = null;
            _root?.RemoveFromHierarchy();
        }
    }
}

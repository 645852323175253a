// Stand-in for Unity's Canvas and CanvasGroup: where UI is laid out; a screen-space root canvas takes the screen's size.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A root canvas in screen space drives its own RectTransform as Unity does: the screen's size
    /// divided by the scale factor, centred on the screen, scaled by the scale factor, so one world
    /// unit under it is one screen pixel (overlay). In camera space with a camera, it sits
    /// planeDistance in front of the camera, scaled so the screen's height fits the view.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        private RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
        private float _scaleFactor = 1f;

        private Canvas()
        {
        }

        public RenderMode renderMode
        {
            get { return _renderMode; }
            set
            {
                _renderMode = value;
                Drive();
            }
        }

        public int sortingOrder { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public bool overrideSorting { get; set; }

        public bool pixelPerfect { get; set; }

        public Camera worldCamera { get; set; }

        public float planeDistance { get; set; } = 100f;

        /// <summary>A nested canvas answers with its root's factor.</summary>
        public float scaleFactor
        {
            get
            {
                Canvas root = rootCanvas;
                return ReferenceEquals(root, this) ? _scaleFactor : root.scaleFactor;
            }
            set
            {
                _scaleFactor = value <= 0f ? 1f : value;
                Drive();
            }
        }

        public bool isRootCanvas
        {
            get { return FindParentCanvas() is null; }
        }

        /// <summary>The topmost enabled canvas this one sits under, or itself.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas up = FindParentCanvas(); up is not null; up = up.FindParentCanvas())
                {
                    root = up;
                }
                return root;
            }
        }

        private Canvas FindParentCanvas()
        {
            Transform t = transform;
            for (Transform up = t is null ? null : t.parent; up is not null; up = up.parent)
            {
                Canvas canvas = up.GetComponent<Canvas>();
                if (canvas is not null && canvas.enabled)
                {
                    return canvas;
                }
            }
            return null;
        }

        internal override void EngineEnable()
        {
            Drive();
        }

        private void Drive()
        {
            if (transform is RectTransform rect)
            {
                DriveRoot(rect);
            }
        }

        /// <summary>
        /// Called whenever a RectTransform is read: when it holds a root canvas in screen space,
        /// its rect and place are set from the screen.
        /// </summary>
        internal static void DriveRoot(RectTransform rect)
        {
            Canvas canvas = null;
            List<Component> components = rect._gameObject._components;
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] is Canvas found && !found._destroyed)
                {
                    canvas = found;
                    break;
                }
            }
            if (canvas is null || !canvas._enabled || canvas._renderMode == RenderMode.WorldSpace || !canvas.isRootCanvas)
            {
                return;
            }
            float width = Mathf.Max(1, Screen.width);
            float height = Mathf.Max(1, Screen.height);
            float factor = canvas._scaleFactor;
            Vector2 size = new Vector2(width / factor, height / factor);
            Vector3 world;
            Vector3 scale;
            Camera camera = canvas.worldCamera;
            if (canvas._renderMode == RenderMode.ScreenSpaceCamera && camera is not null)
            {
                Transform eye = camera.transform;
                world = eye.position + eye.forward * canvas.planeDistance;
                float viewHeight = camera.orthographic
                    ? camera.orthographicSize * 2f
                    : 2f * canvas.planeDistance * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float unit = viewHeight / height * factor;
                scale = new Vector3(unit, unit, unit);
            }
            else
            {
                world = new Vector3(width * 0.5f, height * 0.5f, 0f);
                scale = new Vector3(factor, factor, factor);
            }
            Transform parent = rect.parent;
            Vector3 local = parent is null ? world : parent.InverseTransformPoint(world);
            if (parent is not null)
            {
                Vector3 above = parent.lossyScale;
                scale = new Vector3(
                    above.x == 0f ? scale.x : scale.x / above.x,
                    above.y == 0f ? scale.y : scale.y / above.y,
                    above.z == 0f ? scale.z : scale.z / above.z);
            }
            rect.DriveRoot(size, local, scale);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    /// <summary>Fades and blocks a part of the UI; it holds the values, nothing is drawn.</summary>
    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;

        private CanvasGroup()
        {
        }

        public float alpha
        {
            get { return _alpha; }
            set { _alpha = Mathf.Clamp01(value); }
        }

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }
}

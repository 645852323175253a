// Stand-in for Unity UI's CanvasScaler: works out its canvas's scale factor from the screen as the mode asks.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2
        }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] private float m_ScaleFactor = 1f;
        [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] private ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] private float m_MatchWidthOrHeight;

        protected CanvasScaler()
        {
        }

        public ScaleMode uiScaleMode
        {
            get { return m_UiScaleMode; }
            set
            {
                m_UiScaleMode = value;
                Handle();
            }
        }

        /// <summary>The factor used in constant pixel size mode.</summary>
        public float scaleFactor
        {
            get { return m_ScaleFactor; }
            set
            {
                m_ScaleFactor = Mathf.Max(0.01f, value);
                Handle();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        protected virtual void Update()
        {
            Handle();
        }

        /// <summary>Sets the canvas's scale factor for the current screen (root canvases only, as in Unity).</summary>
        protected virtual void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            // World-space canvases are simply skipped here, whereas Unity's scaler still sets
            // their dynamic pixels per unit.
            if (canvas is null || !canvas.isRootCanvas || !isActiveAndEnabled || canvas.renderMode == RenderMode.WorldSpace)
            {
                return;
            }
            // ConstantPhysicalSize uses the constant pixel factor in this stub; Unity works out
            // that mode's factor from the screen's DPI.
            float factor = m_UiScaleMode == ScaleMode.ScaleWithScreenSize ? ScreenSizeFactor() : m_ScaleFactor;
            if (canvas.scaleFactor != factor)
            {
                canvas.scaleFactor = factor;
            }
        }

        private float ScreenSizeFactor()
        {
            float width = Mathf.Max(1, Screen.width);
            float height = Mathf.Max(1, Screen.height);
            float byWidth = width / Mathf.Max(1f, m_ReferenceResolution.x);
            float byHeight = height / Mathf.Max(1f, m_ReferenceResolution.y);
            switch (m_ScreenMatchMode)
            {
                case ScreenMatchMode.Expand:
                    return Mathf.Min(byWidth, byHeight);
                case ScreenMatchMode.Shrink:
                    return Mathf.Max(byWidth, byHeight);
                default:
                    // Blended in log space, so a half match between a 2x and a 0.5x gives 1x.
                    float log = Mathf.Lerp(Mathf.Log(byWidth, 2f), Mathf.Log(byHeight, 2f), m_MatchWidthOrHeight);
                    return Mathf.Pow(2f, log);
            }
        }
    }
}

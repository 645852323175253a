// Stand-in for Unity UI's AspectRatioFitter: sizes its rect to an aspect ratio, in its parent or from one side.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class AspectRatioFitter : EventSystems.UIBehaviour
    {
        public enum AspectMode
        {
            None = 0,
            WidthControlsHeight = 1,
            HeightControlsWidth = 2,
            FitInParent = 3,
            EnvelopeParent = 4
        }

        [SerializeField] private AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] private float m_AspectRatio = 1f;

        protected AspectRatioFitter()
        {
        }

        public AspectMode aspectMode
        {
            get { return m_AspectMode; }
            set
            {
                m_AspectMode = value;
                SetDirty();
            }
        }

        /// <summary>Width over height.</summary>
        public float aspectRatio
        {
            get { return m_AspectRatio; }
            set
            {
                m_AspectRatio = Mathf.Clamp(value, 0.001f, 1000f);
                SetDirty();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            SetDirty();
        }

        protected override void OnTransformParentChanged()
        {
            SetDirty();
        }

        protected void SetDirty()
        {
            // The rect is fitted at once and is not registered with a DrivenRectTransformTracker,
            // so unlike Unity its size and anchors are not marked as driven.
            Fit();
        }

        /// <summary>Fits the rect now; a parent that changes size fits it again through its dimensions changing.</summary>
        internal void Fit()
        {
            if (!IsActive() || !(transform is RectTransform rect))
            {
                return;
            }
            switch (m_AspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rect.rect.width / m_AspectRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rect.rect.height * m_AspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    Vector2 parent = rect.parent is RectTransform up ? up.rect.size : Vector2.zero;
                    Vector2 size = parent;
                    bool wider = parent.y * m_AspectRatio < parent.x;
                    // Fit keeps inside the parent, envelope covers it.
                    if (wider == (m_AspectMode == AspectMode.FitInParent))
                    {
                        size.x = parent.y * m_AspectRatio;
                    }
                    else
                    {
                        size.y = parent.x / m_AspectRatio;
                    }
                    rect.Drive(Vector2.zero, Vector2.one, Vector2.zero, size - parent, rect.pivot);
                    break;
            }
        }
    }
}

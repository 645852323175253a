// Stand-in for Unity UI's Graphic and MaskableGraphic: a coloured, textured UI element that builds its mesh and draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Holds the colour, material and raycast switch. A change marks the mesh or the material
    /// dirty; once a frame, after LateUpdate, each dirty graphic that is active rebuilds, as the
    /// canvas does before it draws: its mesh through <see cref="OnPopulateMesh"/> into a
    /// <see cref="VertexHelper"/>, which it keeps, and its material and texture as they then read.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public abstract class Graphic : UIBehaviour
    {
        private static readonly HashSet<Graphic> _dirty = new HashSet<Graphic>();
        private static Material _defaultMaterial;

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        [NonSerialized] private bool _verticesDirty = true;
        [NonSerialized] private bool _materialDirty = true;
        [NonSerialized] private UIVertex[] _builtVertices = Array.Empty<UIVertex>();
        [NonSerialized] private int[] _builtIndices = Array.Empty<int>();
        [NonSerialized] private Material _builtMaterial;
        [NonSerialized] private Texture _builtTexture;

        static Graphic()
        {
            EngineHost.Rendering += RebuildDirty;
            EngineHost.Resetting += () =>
            {
                lock (_dirty)
                {
                    _dirty.Clear();
                }
            };
        }

        protected Graphic()
        {
        }

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color == value)
                {
                    return;
                }
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        /// <summary>The material set on it; none set reads as the default UI material.</summary>
        public virtual Material material
        {
            get { return m_Material is not null ? m_Material : defaultMaterial; }
            set
            {
                if (ReferenceEquals(m_Material, value))
                {
                    return;
                }
                m_Material = value;
                SetMaterialDirty();
            }
        }

        /// <summary>One material on the "UI/Default" shader, shared by every graphic that has none of its own.</summary>
        public virtual Material defaultMaterial
        {
            get
            {
                if (_defaultMaterial == null)
                {
                    _defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                }
                return _defaultMaterial;
            }
        }

        public virtual Material materialForRendering
        {
            get { return material; }
        }

        /// <summary>The texture drawn: white unless a kind of graphic shows one of its own.</summary>
        public virtual Texture mainTexture
        {
            get { return Texture2D.whiteTexture; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        /// <summary>The nearest enabled canvas this graphic sits under.</summary>
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t is not null; t = t.parent)
                {
                    Canvas found = t.GetComponent<Canvas>();
                    if (found is not null && found.isActiveAndEnabled)
                    {
                        return found;
                    }
                }
                return null;
            }
        }

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetVerticesDirty()
        {
            _verticesDirty = true;
            Queue();
        }

        public virtual void SetMaterialDirty()
        {
            _materialDirty = true;
            Queue();
        }

        /// <summary>The rect the mesh fills, in the graphic's own space.</summary>
        public Rect GetPixelAdjustedRect()
        {
            RectTransform rect = rectTransform;
            return rect is null ? default : rect.rect;
        }

        /// <summary>Fills the rect with one quad of the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            AddQuad(vh, r, color, new Rect(0f, 0f, 1f, 1f));
        }

        /// <summary>A quad over <paramref name="r"/> with texture coordinates over <paramref name="uv"/>.</summary>
        internal static void AddQuad(VertexHelper vh, Rect r, Color32 tint, Rect uv)
        {
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), tint, new Vector2(uv.xMin, uv.yMin));
            vh.AddVert(new Vector3(r.xMin, r.yMax), tint, new Vector2(uv.xMin, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMax), tint, new Vector2(uv.xMax, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMin), tint, new Vector2(uv.xMax, uv.yMin));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            SetVerticesDirty();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            SetAllDirty();
        }

        // ---------------------------------------------------------------- the rebuild

        /// <summary>The mesh as last built: vertices, and triangles as indices into them.</summary>
        internal UIVertex[] BuiltVertices
        {
            get { return _builtVertices; }
        }

        internal int[] BuiltIndices
        {
            get { return _builtIndices; }
        }

        internal Material BuiltMaterial
        {
            get { return _builtMaterial; }
        }

        internal Texture BuiltTexture
        {
            get { return _builtTexture; }
        }

        private void Queue()
        {
            lock (_dirty)
            {
                _dirty.Add(this);
            }
        }

        /// <summary>Rebuilds what changed, as the canvas does before it draws.</summary>
        internal void Rebuild()
        {
            if (_verticesDirty)
            {
                _verticesDirty = false;
                using var vh = new VertexHelper();
                OnPopulateMesh(vh);
                _builtVertices = vh.Vertices();
                _builtIndices = vh.Indices();
            }
            if (_materialDirty)
            {
                _materialDirty = false;
                _builtMaterial = materialForRendering;
                _builtTexture = mainTexture;
            }
        }

        private static void RebuildDirty()
        {
            Graphic[] dirty;
            lock (_dirty)
            {
                dirty = new Graphic[_dirty.Count];
                _dirty.CopyTo(dirty);
                _dirty.Clear();
            }
            foreach (Graphic graphic in dirty)
            {
                if (graphic._destroyed)
                {
                    continue;
                }
                if (!graphic.IsActive())
                {
                    // Built when it is next enabled.
                    continue;
                }
                try
                {
                    graphic.Rebuild();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, graphic);
                }
            }
        }
    }

    /// <summary>A graphic that masks (RectMask2D) can clip.</summary>
    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] private bool m_Maskable = true;
    }
}

// Stand-in for Unity's Renderer: what a drawn thing holds (materials, sorting, property block, bounds); nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        internal bool _enabled = true;
        internal Material[] _materials = Array.Empty<Material>();
        /// <summary>Which materials are this renderer's own copies; a clone starts owning none, as in Unity.</summary>
        [NonSerialized]
        internal bool[] _ownMaterials = Array.Empty<bool>();
        internal PropertySheet _block;
        private int _sortingOrder;
        private int _sortingLayerId;

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public bool forceRenderingOff { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>Sorting order, kept to the 16-bit range Unity stores it in.</summary>
        public int sortingOrder
        {
            get { return _sortingOrder; }
            set { _sortingOrder = Math.Clamp(value, short.MinValue, short.MaxValue); }
        }

        public int sortingLayerID
        {
            get { return _sortingLayerId; }
            set { _sortingLayerId = SortingLayer.IsValid(value) ? value : 0; }
        }

        public string sortingLayerName
        {
            get { return SortingLayer.IDToName(_sortingLayerId); }
            set { _sortingLayerId = SortingLayer.NameToID(value); }
        }

        /// <summary>Drawn by some camera this frame: enabled, active, with something to draw, and inside an enabled camera's view.</summary>
        public bool isVisible
        {
            get
            {
                if (!_enabled || forceRenderingOff || _gameObject is null || !_gameObject.activeInHierarchy || !HasContent)
                {
                    return false;
                }
                return Camera.SeesAny(bounds, _gameObject.layer);
            }
        }

        /// <summary>Whether the renderer has anything to draw (a sprite, a mesh, points ...).</summary>
        internal virtual bool HasContent
        {
            get { return true; }
        }

        /// <summary>The extent in the object's own space.</summary>
        internal virtual Bounds LocalExtent
        {
            get { return new Bounds(Vector3.zero, Vector3.zero); }
        }

        /// <summary>The world-space box around the local extent as the transform places it.</summary>
        public virtual Bounds bounds
        {
            get { return ToWorld(LocalExtent); }
            // Assignments are ignored in this stub, so the bounds always come from LocalExtent. In
            // Unity, assigning bounds overrides the computed ones until ResetBounds is called.
            set { }
        }

        internal Bounds ToWorld(Bounds local)
        {
            Transform t = transform;
            if (t is null)
            {
                return local;
            }
            Vector3 min = local.min;
            Vector3 max = local.max;
            Bounds world = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                world.Encapsulate(t.TransformPoint(corner));
            }
            return world;
        }

        // ---------------------------------------------------------------- materials

        /// <summary>The material a fresh renderer of this kind has (Unity's default sprite material for sprites).</summary>
        internal virtual Material DefaultMaterial
        {
            get { return null; }
        }

        private void EnsureDefault()
        {
            if (_materials.Length == 0)
            {
                Material stock = DefaultMaterial;
                if (stock is not null)
                {
                    _materials = new[] { stock };
                    _ownMaterials = new[] { false };
                }
            }
        }

        public Material sharedMaterial
        {
            get
            {
                EnsureDefault();
                return _materials.Length > 0 ? _materials[0] : null;
            }
            set
            {
                EnsureDefault();
                if (_materials.Length == 0)
                {
                    _materials = new Material[1];
                    _ownMaterials = new bool[1];
                }
                if (_ownMaterials == null || _ownMaterials.Length != _materials.Length)
                {
                    Array.Resize(ref _ownMaterials, _materials.Length);
                }
                _materials[0] = value;
                _ownMaterials[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get
            {
                EnsureDefault();
                return (Material[])_materials.Clone();
            }
            set
            {
                _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
                _ownMaterials = new bool[_materials.Length];
            }
        }

        /// <summary>This renderer's own copy of its first material, made from the shared one on first use.</summary>
        public Material material
        {
            get
            {
                EnsureDefault();
                if (_materials.Length == 0)
                {
                    return null;
                }
                return Own(0);
            }
            set
            {
                sharedMaterial = value;
                if (_ownMaterials.Length > 0)
                {
                    _ownMaterials[0] = value is not null;
                }
            }
        }

        public Material[] materials
        {
            get
            {
                EnsureDefault();
                var all = new Material[_materials.Length];
                for (int i = 0; i < all.Length; i++)
                {
                    all[i] = Own(i);
                }
                return all;
            }
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < _materials.Length; i++)
                {
                    _ownMaterials[i] = _materials[i] is not null;
                }
            }
        }

        private Material Own(int index)
        {
            if (_ownMaterials == null || _ownMaterials.Length != _materials.Length)
            {
                Array.Resize(ref _ownMaterials, _materials.Length);
            }
            Material shared = _materials[index];
            if (shared is null || shared._destroyed)
            {
                return null;
            }
            if (!_ownMaterials[index])
            {
                var copy = new Material(shared) { name = shared.name + " (Instance)" };
                _materials[index] = copy;
                _ownMaterials[index] = true;
            }
            return _materials[index];
        }

        // ---------------------------------------------------------------- property block

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty)
            {
                _block = null;
                return;
            }
            _block = new PropertySheet();
            _block.CopyFrom(properties._sheet);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            // This stub drops the material index, so one block serves all materials. Unity keeps a
            // separate block for each material index.
            SetPropertyBlock(properties);
        }

        /// <summary>Fills the block with the values set on this renderer (clearing what it held).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException(nameof(properties));
            }
            properties._sheet.CopyFrom(_block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            // This stub reads the one renderer-wide block whatever the index. In Unity, this reads
            // only the block set for that material index.
            GetPropertyBlock(properties);
        }

        public bool HasPropertyBlock()
        {
            return _block != null && !_block.IsEmpty;
        }
    }
}

// Stand-in for Unity's Sprite: a rectangle of a texture with a pivot and a pixels-per-unit scale; its mesh is the full rectangle.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        internal Texture2D _texture;
        internal Rect _rect;
        internal Vector2 _pivot;
        internal float _pixelsPerUnit = 100f;
        internal Vector4 _border;
        internal SpriteMeshType _meshType;
        internal SecondarySpriteTexture[] _secondary = Array.Empty<SecondarySpriteTexture>();
        internal Vector2[] _vertices;
        internal ushort[] _triangles;

        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false, null);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false, null);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero, false, null);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false, null);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false, null);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, generateFallbackPhysicsShape, null);
        }

        /// <summary>
        /// A sprite of <paramref name="rect"/> (pixels of the texture) whose pivot is given as a
        /// fraction of the rect; null, with an error logged, when the rect leaves the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape, SecondarySpriteTexture[] secondaryTextures)
        {
            if (texture is null || texture._destroyed)
            {
                throw new ArgumentNullException(nameof(texture), "Sprite.Create: the texture is null.");
            }
            if (pixelsPerUnit <= 0f)
            {
                Debug.LogError("Sprite.Create: pixelsPerUnit must be set to a positive non-zero value.");
                return null;
            }
            const float slack = 0.001f;
            if (rect.x < -slack || rect.y < -slack || rect.width < 0f || rect.height < 0f
                || rect.xMax > texture.width + slack || rect.yMax > texture.height + slack)
            {
                Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            var sprite = new Sprite
            {
                _texture = texture,
                _rect = rect,
                _pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                _pixelsPerUnit = pixelsPerUnit,
                _border = border,
                _meshType = meshType
            };
            // This stub ignores generateFallbackPhysicsShape and never creates a physics shape.
            // Unity builds a fallback physics shape for the sprite when it is true.
            if (secondaryTextures != null)
            {
                sprite._secondary = (SecondarySpriteTexture[])secondaryTextures.Clone();
            }
            sprite.BuildQuad();
            return sprite;
        }

        /// <summary>
        /// This stub always builds the plain quad of the whole rect, ignoring extrude and the mesh
        /// type. In Unity, the Tight mesh type trims the mesh to the sprite's non-transparent
        /// pixels.
        /// </summary>
        private void BuildQuad()
        {
            float left = -_pivot.x / _pixelsPerUnit;
            float bottom = -_pivot.y / _pixelsPerUnit;
            float right = (_rect.width - _pivot.x) / _pixelsPerUnit;
            float top = (_rect.height - _pivot.y) / _pixelsPerUnit;
            _vertices = new[] { new Vector2(left, top), new Vector2(right, top), new Vector2(left, bottom), new Vector2(right, bottom) };
            _triangles = new ushort[] { 0, 1, 2, 2, 1, 3 };
        }

        public Texture2D texture
        {
            get { return _texture; }
        }

        public Rect rect
        {
            get { return _rect; }
        }

        /// <summary>Where the sprite lies in its texture; the same as rect, as sprites here are never packed or trimmed.</summary>
        public Rect textureRect
        {
            get { return _rect; }
        }

        public Vector2 textureRectOffset
        {
            get { return Vector2.zero; }
        }

        /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot
        {
            get { return _pivot; }
        }

        public float pixelsPerUnit
        {
            get { return _pixelsPerUnit; }
        }

        public Vector4 border
        {
            get { return _border; }
        }

        public bool packed
        {
            get { return false; }
        }

        /// <summary>The sprite's extent in its own space (units), pivot at the origin.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = new Vector2(_rect.width, _rect.height) / _pixelsPerUnit;
                Vector2 centre = (new Vector2(_rect.width, _rect.height) * 0.5f - _pivot) / _pixelsPerUnit;
                return new Bounds(new Vector3(centre.x, centre.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }

        public Vector2[] vertices
        {
            get { return (Vector2[])_vertices.Clone(); }
        }

        public ushort[] triangles
        {
            get { return (ushort[])_triangles.Clone(); }
        }

        public Vector2[] uv
        {
            get
            {
                var uv = new Vector2[_vertices.Length];
                float w = Math.Max(1, _texture is null ? 1 : _texture.width);
                float h = Math.Max(1, _texture is null ? 1 : _texture.height);
                for (int i = 0; i < uv.Length; i++)
                {
                    Vector2 pixel = _vertices[i] * _pixelsPerUnit + _pivot;
                    uv[i] = new Vector2((_rect.x + pixel.x) / w, (_rect.y + pixel.y) / h);
                }
                return uv;
            }
        }

        public int GetSecondaryTextureCount()
        {
            return _secondary.Length;
        }

        public int GetSecondaryTextures(SecondarySpriteTexture[] secondaryTexture)
        {
            if (secondaryTexture == null)
            {
                return 0;
            }
            int count = Math.Min(secondaryTexture.Length, _secondary.Length);
            Array.Copy(_secondary, secondaryTexture, count);
            return count;
        }
    }

    /// <summary>A texture a sprite carries beside its main one (a normal or mask map), by the shader property's name.</summary>
    [Serializable]
    public struct SecondarySpriteTexture
    {
        public string name;
        public Texture2D texture;

        public override bool Equals(object obj)
        {
            return obj is SecondarySpriteTexture other && other.name == name && other.texture == texture;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(name, texture);
        }

        public static bool operator ==(SecondarySpriteTexture lhs, SecondarySpriteTexture rhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator !=(SecondarySpriteTexture lhs, SecondarySpriteTexture rhs)
        {
            return !lhs.Equals(rhs);
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public enum SpriteDrawMode
    {
        Simple = 0,
        Sliced = 1,
        Tiled = 2
    }

    public enum SpriteMaskInteraction
    {
        None = 0,
        VisibleInsideMask = 1,
        VisibleOutsideMask = 2
    }

    public enum SpriteSortPoint
    {
        Center = 0,
        Pivot = 1
    }
}

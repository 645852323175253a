// Stand-in for Unity's LineRenderer: the points, widths and colours of a drawn line; its bounds come from the points.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        private AnimationCurve _widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
        private Gradient _colorGradient = new Gradient();
        private Color _startColor = Color.white;
        private Color _endColor = Color.white;

        public int positionCount
        {
            get { return _positions.Length; }
            set { Array.Resize(ref _positions, Math.Max(0, value)); }
        }

        public bool useWorldSpace { get; set; } = true;

        public bool loop { get; set; }

        public float widthMultiplier { get; set; } = 1f;

        public int numCapVertices { get; set; }

        public int numCornerVertices { get; set; }

        public LineAlignment alignment { get; set; } = LineAlignment.View;

        public AnimationCurve widthCurve
        {
            get { return _widthCurve; }
            set { _widthCurve = value ?? AnimationCurve.Constant(0f, 1f, 1f); }
        }

        public float startWidth
        {
            get { return _widthCurve.Evaluate(0f) * widthMultiplier; }
            set { SetWidths(value, endWidth); }
        }

        public float endWidth
        {
            get { return _widthCurve.Evaluate(1f) * widthMultiplier; }
            set { SetWidths(startWidth, value); }
        }

        private void SetWidths(float start, float end)
        {
            float scale = widthMultiplier == 0f ? 1f : widthMultiplier;
            _widthCurve = AnimationCurve.Linear(0f, start / scale, 1f, end / scale);
        }

        public Gradient colorGradient
        {
            get { return _colorGradient; }
            set { _colorGradient = value ?? new Gradient(); }
        }

        public Color startColor
        {
            get { return _startColor; }
            set
            {
                _startColor = value;
                Blend();
            }
        }

        public Color endColor
        {
            get { return _endColor; }
            set
            {
                _endColor = value;
                Blend();
            }
        }

        private void Blend()
        {
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(_startColor, 0f), new GradientColorKey(_endColor, 1f) },
                new[] { new GradientAlphaKey(_startColor.a, 0f), new GradientAlphaKey(_endColor.a, 1f) });
            _colorGradient = gradient;
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "LineRenderer.SetPosition index " + index + " out of bounds (" + _positions.Length + ").");
            }
            _positions[index] = position;
        }

        /// <summary>Sets as many points as given, up to positionCount; the count itself is not changed.</summary>
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null)
            {
                throw new ArgumentNullException(nameof(positions));
            }
            Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
        }

        /// <summary>
        /// Leaves the points unchanged here, unlike Unity, which removes points that lie within
        /// tolerance of the simplified line.
        /// </summary>
        public void Simplify(float tolerance)
        {
        }

        internal override bool HasContent
        {
            get { return _positions.Length > 1; }
        }

        public override Bounds bounds
        {
            get
            {
                if (_positions.Length == 0)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Transform t = transform;
                Vector3 first = useWorldSpace ? _positions[0] : t.TransformPoint(_positions[0]);
                var box = new Bounds(first, Vector3.zero);
                for (int i = 1; i < _positions.Length; i++)
                {
                    box.Encapsulate(useWorldSpace ? _positions[i] : t.TransformPoint(_positions[i]));
                }
                float width = Math.Max(startWidth, endWidth);
                box.Expand(width);
                return box;
            }
            set { }
        }
    }

    /// <summary>
    /// Only View is defined here, while Unity also has TransformZ, so lines cannot be set to face
    /// along their transform's Z axis.
    /// </summary>
    public enum LineAlignment
    {
        View = 0
    }
}

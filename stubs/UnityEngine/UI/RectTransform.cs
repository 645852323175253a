// Stand-in for Unity's RectTransform: a transform with a rectangle placed by anchors in its parent's rectangle.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The rectangle is worked out from the parent's rectangle, the anchors, the size delta and the
    /// pivot. The anchored position is the one the object keeps: when the parent's rectangle or the
    /// anchors change, the local position follows it. When the game moves the transform itself
    /// (localPosition, position, SetParent keeping the world place), the anchored position is read
    /// back from where it was put.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum Edge
        {
            Left = 0,
            Right = 1,
            Top = 2,
            Bottom = 3
        }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _anchored;
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);

        /// <summary>The local position this rect last put itself at; anything else means the game moved it.</summary>
        private Vector3 _placed;

        /// <summary>The size the children were last placed in.</summary>
        private Vector2 _size = new Vector2(100f, 100f);

        private RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get { return _anchorMin; }
            set { Change(() => _anchorMin = value); }
        }

        public Vector2 anchorMax
        {
            get { return _anchorMax; }
            set { Change(() => _anchorMax = value); }
        }

        public Vector2 pivot
        {
            get { return _pivot; }
            set { Change(() => _pivot = value); }
        }

        public Vector2 sizeDelta
        {
            get { return _sizeDelta; }
            set { Change(() => _sizeDelta = value); }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Refresh();
                return _anchored;
            }
            set { Change(() => _anchored = value); }
        }

        /// <summary>The lower left corner relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get
            {
                Refresh();
                return _anchored - Vector2.Scale(_sizeDelta, _pivot);
            }
            set
            {
                Vector2 offset = value - offsetMin;
                Change(() =>
                {
                    _sizeDelta -= offset;
                    _anchored += Vector2.Scale(offset, Vector2.one - _pivot);
                });
            }
        }

        /// <summary>The upper right corner relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get
            {
                Refresh();
                return _anchored + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            }
            set
            {
                Vector2 offset = value - offsetMax;
                Change(() =>
                {
                    _sizeDelta += offset;
                    _anchored += Vector2.Scale(offset, _pivot);
                });
            }
        }

        /// <summary>The rectangle in the transform's own space: its pivot is at the origin.</summary>
        public Rect rect
        {
            get
            {
                Refresh();
                return LocalRect();
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parent = ParentSize();
            Change(() =>
            {
                Vector2 delta = _sizeDelta;
                delta[i] = size - parent[i] * (_anchorMax[i] - _anchorMin[i]);
                _sizeDelta = delta;
            });
        }

        /// <summary>The four corners in the transform's own space: lower left, upper left, upper right, lower right.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>The four corners in world space: lower left, upper left, upper right, lower right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        // ---------------------------------------------------------------- the working

        /// <summary>The size of the rect: the stretch of the anchors across the parent, plus the size delta.</summary>
        private Vector2 Size()
        {
            Vector2 parent = ParentSize();
            return new Vector2(
                parent.x * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x,
                parent.y * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
        }

        private Rect ParentRect()
        {
            return _parent is RectTransform parent ? parent.LocalRect() : default;
        }

        private Vector2 ParentSize()
        {
            return _parent is RectTransform parent ? parent.LocalRect().size : Vector2.zero;
        }

        /// <summary>The rect as it stands, without placing the transform: what children measure from.</summary>
        private Rect LocalRect()
        {
            Canvas.DriveRoot(this);
            Vector2 size = Size();
            return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
        }

        /// <summary>Where the anchored position is measured from, in the parent's space.</summary>
        private Vector2 Reference()
        {
            Rect parent = ParentRect();
            Vector2 anchor = new Vector2(
                Mathf.LerpUnclamped(_anchorMin.x, _anchorMax.x, _pivot.x),
                Mathf.LerpUnclamped(_anchorMin.y, _anchorMax.y, _pivot.y));
            return parent.position + Vector2.Scale(parent.size, anchor);
        }

        /// <summary>Brings the anchored position and the local position in line, whichever side moved last.</summary>
        internal void Refresh()
        {
            Canvas.DriveRoot(this);
            Vector3 local = localPosition;
            if (local.x != _placed.x || local.y != _placed.y || local.z != _placed.z)
            {
                // The game put the transform somewhere itself.
                Vector2 reference = Reference();
                _anchored = new Vector2(local.x - reference.x, local.y - reference.y);
                _placed = local;
                SizeSettled();
                return;
            }
            Place();
        }

        private void Place()
        {
            Vector2 reference = Reference();
            Vector3 local = localPosition;
            if (reference.x + _anchored.x != local.x || reference.y + _anchored.y != local.y)
            {
                localPosition = new Vector3(reference.x + _anchored.x, reference.y + _anchored.y, local.z);
            }
            _placed = localPosition;
            SizeSettled();
        }

        /// <summary>When the size is not what it was, the children are placed again in the new rect.</summary>
        private void SizeSettled()
        {
            Vector2 size = Size();
            if (size.x == _size.x && size.y == _size.y)
            {
                return;
            }
            _size = size;
            foreach (Transform child in _children.ToArray())
            {
                if (child is RectTransform rt && !rt._destroyed)
                {
                    rt.Refresh();
                }
            }
            if (!_gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (Component component in _gameObject._components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour._awoken && !behaviour._destroyed)
                {
                    Engine.Guard(() => Messages.Send(behaviour, "OnRectTransformDimensionsChange"), behaviour);
                }
            }
        }

        /// <summary>Makes a change to the rect's values, keeping the anchored position, then lets the children follow.</summary>
        private void Change(Action change)
        {
            Refresh();
            change();
            Place();
        }

        /// <summary>Values a driver (a fitter) sets, all at once.</summary>
        internal void Drive(Vector2 anchorMin, Vector2 anchorMax, Vector2 anchored, Vector2 sizeDelta, Vector2 pivot)
        {
            if (_anchorMin == anchorMin && _anchorMax == anchorMax && _anchored == anchored && _sizeDelta == sizeDelta && _pivot == pivot)
            {
                return;
            }
            Change(() =>
            {
                _anchorMin = anchorMin;
                _anchorMax = anchorMax;
                _anchored = anchored;
                _sizeDelta = sizeDelta;
                _pivot = pivot;
            });
        }

        /// <summary>A root canvas's rect is set straight, with its place and scale, as the screen asks.</summary>
        internal void DriveRoot(Vector2 size, Vector3 local, Vector3 scale)
        {
            _anchorMin = Vector2.zero;
            _anchorMax = Vector2.zero;
            _pivot = new Vector2(0.5f, 0.5f);
            _sizeDelta = size;
            _anchored = new Vector2(local.x, local.y);
            if (localPosition.x != local.x || localPosition.y != local.y || localPosition.z != local.z)
            {
                localPosition = local;
            }
            if (localScale.x != scale.x || localScale.y != scale.y || localScale.z != scale.z)
            {
                localScale = scale;
            }
            _placed = localPosition;
            SizeSettled();
        }
    }
}

// Stand-in for the 2D Animation package's SpriteSkin: the bones that would bend a sprite; no deformation is computed, so none is ever current.
using System;
using Unity.Collections;

namespace UnityEngine.U2D.Animation
{
    public sealed class SpriteSkin : Behaviour
    {
        private Transform[] _boneTransforms = Array.Empty<Transform>();

        public Transform[] boneTransforms
        {
            get { return _boneTransforms; }
            set { _boneTransforms = value ?? Array.Empty<Transform>(); }
        }

        /// <summary>False: the bent vertices are never worked out here.</summary>
        public bool HasCurrentDeformedVertices()
        {
            return false;
        }

        public NativeArray<Vector3> GetDeformedVertexPositionData()
        {
            throw new InvalidOperationException("The SpriteSkin has no deformed vertices (check HasCurrentDeformedVertices first).");
        }
    }
}

// Stand-in for Unity's MeshFilter and MeshRenderer: the mesh a game object shows and the renderer that would draw it.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        internal Mesh _mesh;
        [System.NonSerialized]
        internal bool _ownMesh;

        public Mesh sharedMesh
        {
            get { return _mesh; }
            set
            {
                _mesh = value;
                _ownMesh = false;
            }
        }

        /// <summary>This filter's own copy of its mesh, made from the shared one on first use (a new empty one when there is none).</summary>
        public Mesh mesh
        {
            get
            {
                if (_mesh is null || _mesh._destroyed)
                {
                    _mesh = new Mesh();
                    _ownMesh = true;
                }
                else if (!_ownMesh)
                {
                    _mesh = Instantiate(_mesh);
                    _ownMesh = true;
                }
                return _mesh;
            }
            set
            {
                _mesh = value;
                _ownMesh = value is not null;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {

        private Mesh Shown
        {
            get
            {
                MeshFilter filter = _gameObject?.GetComponent<MeshFilter>();
                return filter is null ? null : filter.sharedMesh;
            }
        }

        internal override bool HasContent
        {
            get
            {
                Mesh mesh = Shown;
                return mesh is not null && !mesh._destroyed;
            }
        }

        internal override Bounds LocalExtent
        {
            get
            {
                Mesh mesh = Shown;
                return mesh is null || mesh._destroyed ? new Bounds(Vector3.zero, Vector3.zero) : mesh.bounds;
            }
        }
    }
}

using UnityEngine;

namespace Showcase
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// A place and a look for the camera, dotted around the world for the pictures whose brief calls for it: a pond
    /// still in the evening, the inn at night, a market in the sun. Carries how it is taken too - a still or a clip,
    /// the hour, the weather, the camera's move and the frame.
    /// </summary>
    public class ShotPoint : MonoBehaviour
    {
        public enum Kind { Still, Clip }
        /// <summary>
        /// How the camera moves - or where, for a still. Hold is as put, for a still that wants nothing and a clip
        /// that only wants the ground and the people to be moving.
        /// </summary>
        public enum Move { Hold, PushIn, PullOut, PanAcross, Rise, Follow, ToPoint }

        [Tooltip("Written into the file names.")]
        public string label = "";

        public ShotPoint.Kind kind;

        /// <summary>
        /// Divides the camera's orthographic size. At 2, half the height of the world is in view.
        /// </summary>
        [Tooltip("How near the camera is: 1 is the game's own view, 2 twice as close.")]
        [Min(0.1f)] public float zoom = 1f;

        [Header("Clip")]
        public ShotPoint.Move move = Move.PushIn;

        [Tooltip("How far it moves: of the view's width for a pan or a rise, how much nearer for a push or a pull.")]
        [Range(0f, 1f)] public float moveAmount = 0.3f;

        [Tooltip("Who it follows, for Follow.")]
        public Transform follow;

        [Tooltip("How near it ends, for To Point.")]
        [Min(0.1f)] public float endZoom = 1f;

        [Tooltip("Where it ends, for To Point.")]
        public Transform moveTo;

        [Tooltip("A clip that loops: the wind in the grass and the water run round its length, so its end runs into its start.")]
        public bool loop;

        [Min(0.5f)] public float seconds = 6f;

        [Range(12, 60)] public int fps = 30;

        [Tooltip("People walking across the frame, from the auto capture's walkers.")]
        [Range(0, 8)] public int walkers;

        [Header("World")]
        [Tooltip("The hour shown, 0 to 24. Below 0 leaves it as it is.")]
        [Range(-1f, 24f)] public float hour = -1f;

        [Tooltip("A weather by its name in the weather system. Empty leaves it as it is.")]
        public string weather = "";

        [Tooltip("Seconds the world runs before it is taken - rain needs a few to fall.")]
        [Min(0f)] public float settle = 2f;

        [Tooltip("A still: time stopped for the moment it is taken.")]
        public bool freeze = true;

        public bool showPlayer;

        [Range(-1f, 1f)] public float brightness;

        [Header("Picture")]
        public ShotLook look = ShotLook.Autumn;

        [Range(0f, 1f)] public float vignette = 0.3f;

        [Range(0f, 1f)] public float grain = 0.1f;

        /// <summary>
        /// Used as an index into Photo.FrameAspects, so the order of ShotFrame has to match that
        /// list.
        /// </summary>
        public ShotFrame frame = ShotFrame.Cinema;

        [Tooltip("Whole pixels each screen pixel becomes, so pixel art stays sharp.")]
        [Range(1, 4)] public int scale = 2;

        private void OnDrawGizmos()
        {
            var cam = Camera.main;
            // With no main camera the gizmo assumes a size of 5 and a 16:9 screen.
            float tall = (cam != null ? cam.orthographicSize : 5f) / Mathf.Max(0.1f, zoom);
            float wide = cam != null ? cam.aspect : 16f / 9f;
            var half = new Vector2(tall * wide, tall);

            Vector3 at = transform.position;
            Gizmos.color = new Color(1f, 1f, 1f, 0.35f);
            Gizmos.DrawWireCube(at, half * 2f);

            float aspect = Photo.FrameAspects[(int)frame];
            Vector2 taken = half;
            if (aspect > 0f)
            {
                // The same rule as Photo.Cut, in world units. A 16:9 view of half-height 5 at
                // Cinema keeps a half-height of 8.89 / 2.39 ≈ 3.72.
                if (wide > aspect) { taken.x = half.y * aspect; } else { taken.y = half.x / aspect; }
            }
            Gizmos.color = new Color(1f, 0.8f, 0.3f, 0.9f);
            Gizmos.DrawWireCube(at, taken * 2f);

            if (kind == Kind.Clip && move == Move.ToPoint && moveTo != null)
            {
                Gizmos.DrawLine(at, moveTo.position);
            }
        }
    }
}

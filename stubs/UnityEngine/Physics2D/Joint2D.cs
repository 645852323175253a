// Stand-in for Unity's 2D joints: they hold what the game sets; nothing is simulated, so they pull on nothing.
namespace UnityEngine
{
    [RequireComponent(typeof(Rigidbody2D))]
    public class Joint2D : Behaviour
    {
        public Rigidbody2D connectedBody { get; set; }
    }

    public class AnchoredJoint2D : Joint2D
    {
        public Vector2 anchor { get; set; }

        public bool autoConfigureConnectedAnchor { get; set; } = true;
    }

    public sealed class HingeJoint2D : AnchoredJoint2D
    {
        public bool useLimits { get; set; }

        public JointAngleLimits2D limits { get; set; }
    }

    public struct JointAngleLimits2D
    {
        public float min { get; set; }

        public float max { get; set; }
    }
}

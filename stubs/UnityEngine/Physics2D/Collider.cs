// Stand-in for Unity's 3D Collider: the game only switches one on or off when it rebuilds saved parts; there is no 3D physics.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }
}

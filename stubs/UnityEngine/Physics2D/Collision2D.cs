// Stand-in for Unity's Collision2D and ContactPoint2D: what OnCollision*2D messages get. Nothing is simulated, so the engine sends none itself.
namespace UnityEngine
{
    public class Collision2D
    {
        private readonly ContactPoint2D[] _contacts;

        internal Collision2D(Collider2D collider, ContactPoint2D[] contacts)
        {
            this.collider = collider;
            _contacts = contacts ?? new ContactPoint2D[0];
        }

        /// <summary>The other collider met.</summary>
        public Collider2D collider { get; }

        public Rigidbody2D rigidbody
        {
            get { return collider != null ? collider.attachedRigidbody : null; }
        }

        public int contactCount
        {
            get { return _contacts.Length; }
        }

        public ContactPoint2D GetContact(int index)
        {
            return _contacts[index];
        }
    }

    public struct ContactPoint2D
    {
        internal ContactPoint2D(Vector2 point, Vector2 normal)
        {
            this.point = point;
            this.normal = normal;
        }

        public Vector2 point { get; }

        public Vector2 normal { get; }
    }
}

using System;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Items
{
    /// <summary>
    /// Local handling of replicated props: placing held ones, freezing them, and letting them go.
    /// </summary>
    public static class Copies
    {
        /// <summary>
        /// Moves a held prop to its interpolated pose. A Static body is made Kinematic so the
        /// written position and rotation take effect.
        /// </summary>
        public static void Place(GameObject go, in InterpSample s)
        {
            // Only x and y come from the sample. The prop keeps its own z.
            var pos = new Vector3(s.Pos.x, s.Pos.y, go.transform.position.z);
            var ang = Quaternion.Euler(0f, 0f, s.LookDegrees);
            // A prop that already sits at the wanted pose is left alone.
            if ((go.transform.position - pos).sqrMagnitude < 1e-8f &&
                Quaternion.Angle(go.transform.rotation, ang) < 0.5f)
                return;

            go.transform.SetPositionAndRotation(pos, ang);
            if (go.TryGetComponent<Rigidbody2D>(out var rb))
            {
                if (rb.bodyType == RigidbodyType2D.Static) rb.bodyType = RigidbodyType2D.Kinematic;

                // The body's pose is written as well as the transform's, so the body and the
                // transform agree on where the prop is.
                rb.position = pos;
                rb.rotation = ang.eulerAngles.z;
            }
        }

        /// <summary>
        /// Freezes a prop as a Static body with no velocity and no interpolation.
        /// </summary>
        public static void Hold(GameObject go)
        {
            if (go != null && go.TryGetComponent<Rigidbody2D>(out var rb))
            {
                // Velocity is cleared only while the body can still move. A body that is already
                // Static has none to clear.
                if (rb.bodyType != RigidbodyType2D.Static)
                {
                    rb.linearVelocity = Vector2.zero;
                    rb.angularVelocity = 0f;
                }
                rb.interpolation = RigidbodyInterpolation2D.None;
                rb.bodyType = RigidbodyType2D.Static;
            }
        }

        /// <summary>
        /// True when this peer shows the object as a stand-in, has claimed it, or a body holds it.
        /// </summary>
        public static bool Ours(GameObject go) =>
            go.GetComponent<StandIn>() != null || InteractNet.Claimed(go) || HeldByABody(go);

        /// <summary>
        /// Whether a body holds the object as its weapon, item or shield, or wears it.
        /// </summary>
        public static bool HeldByABody(GameObject go)
        {
            if (go == null) return false;

            if (go.TryGetComponent<WeaponPickup>(out var w)) return w.IsEquipped;
            if (go.TryGetComponent<ItemPickup>(out var i)) return i.IsEquipped;
            if (go.TryGetComponent<Shield>(out var s)) return s.Owner != null;
            // Anything else counts as held only when some parent carries an Outfit, that is, when
            // it is worn.
            return go.GetComponentInParent<Outfit>() != null;
        }

        /// <summary>
        /// Reason 2 is the default. Of the reasons, only 5 makes ItemBake draw the object before it
        /// is destroyed.
        /// </summary>
        public static void Let(GameObject go) => Let(go, 2);

        /// <summary>
        /// Gives up a claimed object; otherwise destroys one that is neither a stand-in nor held.
        /// </summary>
        public static void Let(GameObject go, byte reason)
        {
            if (go == null) return;

            // A claimed copy is handed back through InteractNet and is never destroyed here.
            if (InteractNet.Claimed(go))
            {
                InteractNet.Gone(go);
                return;
            }

            if (go.GetComponent<StandIn>() != null || HeldByABody(go)) return;
            if (reason == 5) ItemBake.Draw(go);
            UnityEngine.Object.Destroy(go);
        }
    }
}

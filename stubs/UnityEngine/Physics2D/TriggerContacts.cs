// Stand-in for the 2D physics engine's trigger contacts: OnTriggerEnter2D/Stay2D/Exit2D after each physics step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// After each step, finds the trigger colliders that overlap another collider and sends the
    /// trigger messages on both sides (to the collider's object and, when it differs, its body's).
    /// As in Unity, a pair counts only when their layers collide, neither excludes the other's
    /// layer, they are not on the same body, and one is on a dynamic body (or a kinematic one set to
    /// full kinematic contacts); a pair that stops overlapping, or whose collider leaves the world,
    /// gets OnTriggerExit2D.
    /// </summary>
    internal static class TriggerContacts
    {
        private struct Pair
        {
            public Collider2D A;
            public Collider2D B;
            public Rigidbody2D BodyA;
            public Rigidbody2D BodyB;
        }

        private static Dictionary<long, Pair> _touching = new Dictionary<long, Pair>();
        private static Dictionary<long, Pair> _now = new Dictionary<long, Pair>();
        private static readonly List<Collider2D> _triggers = new List<Collider2D>();

        internal static void Reset()
        {
            _touching.Clear();
            _now.Clear();
        }

        internal static void Step(List<Collider2D> colliders)
        {
            _now.Clear();
            _triggers.Clear();
            foreach (Collider2D collider in colliders)
            {
                if (collider.isTrigger)
                {
                    _triggers.Add(collider);
                }
            }
            foreach (Collider2D trigger in _triggers)
            {
                Shape2D shape = trigger.WorldShape;
                if (shape == null || shape.IsEmpty)
                {
                    continue;
                }
                foreach (Collider2D other in PhysicsWorld.Near(shape.Min, shape.Max))
                {
                    Consider(trigger, other);
                }
            }
            if (_now.Count == 0 && _touching.Count == 0)
            {
                return;
            }
            foreach (KeyValuePair<long, Pair> entry in _now)
            {
                string message = _touching.ContainsKey(entry.Key) ? "OnTriggerStay2D" : "OnTriggerEnter2D";
                SendBoth(entry.Value, message);
            }
            foreach (KeyValuePair<long, Pair> entry in _touching)
            {
                if (!_now.ContainsKey(entry.Key))
                {
                    SendBoth(entry.Value, "OnTriggerExit2D");
                }
            }
            (_touching, _now) = (_now, _touching);
            _now.Clear();
        }

        private static void Consider(Collider2D trigger, Collider2D other)
        {
            if (ReferenceEquals(trigger, other))
            {
                return;
            }
            int idA = trigger.GetInstanceID();
            int idB = other.GetInstanceID();
            // Two triggers meet once, from the one with the lower id.
            if (other.isTrigger && idA > idB)
            {
                return;
            }
            int layerA = trigger.gameObject.layer;
            int layerB = other.gameObject.layer;
            if ((PhysicsWorld.LayerMasks[layerA] & (1 << layerB)) == 0)
            {
                return;
            }
            if ((trigger.excludeLayers.value & (1 << layerB)) != 0 || (other.excludeLayers.value & (1 << layerA)) != 0)
            {
                return;
            }
            if (trigger._ignored != null && trigger._ignored.Contains(other))
            {
                return;
            }
            Rigidbody2D bodyA = Live(trigger.SyncedBody);
            Rigidbody2D bodyB = Live(other.SyncedBody);
            if (!BodiesMeet(bodyA, bodyB))
            {
                return;
            }
            Shape2D a = trigger.WorldShape;
            Shape2D b = other.WorldShape;
            if (a == null || b == null || !Shape2D.Overlaps(a, b))
            {
                return;
            }
            long key = idA < idB ? ((long)idA << 32) | (uint)idB : ((long)idB << 32) | (uint)idA;
            _now[key] = new Pair { A = trigger, B = other, BodyA = bodyA, BodyB = bodyB };
        }

        private static Rigidbody2D Live(Rigidbody2D body)
        {
            return body is null || body._destroyed ? null : body;
        }

        private static bool BodiesMeet(Rigidbody2D a, Rigidbody2D b)
        {
            if ((a is null && b is null) || ReferenceEquals(a, b))
            {
                return false;
            }
            if ((a is not null && !a.simulated) || (b is not null && !b.simulated))
            {
                return false;
            }
            if (IsType(a, RigidbodyType2D.Dynamic) || IsType(b, RigidbodyType2D.Dynamic))
            {
                return true;
            }
            return (IsType(a, RigidbodyType2D.Kinematic) && a.useFullKinematicContacts)
                || (IsType(b, RigidbodyType2D.Kinematic) && b.useFullKinematicContacts);
        }

        private static bool IsType(Rigidbody2D body, RigidbodyType2D type)
        {
            return body is not null && body.bodyType == type;
        }

        private static void SendBoth(Pair pair, string message)
        {
            Send(pair.A, pair.BodyA, pair.B, message);
            Send(pair.B, pair.BodyB, pair.A, message);
        }

        /// <summary>Sends to the scripts on the collider's object, then on its body's object when that is another.</summary>
        private static void Send(Collider2D self, Rigidbody2D body, Collider2D other, string message)
        {
            GameObject go = self._gameObject;
            SendTo(go, message, other);
            GameObject bodyObject = body?._gameObject;
            if (bodyObject is not null && !ReferenceEquals(bodyObject, go))
            {
                SendTo(bodyObject, message, other);
            }
        }

        private static void SendTo(GameObject go, string message, Collider2D other)
        {
            if (go is null || go._destroyed || !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component component in go._components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour._awoken && !behaviour._destroyed)
                {
                    Engine.Guard(() => Messages.Send(behaviour, message, other), behaviour);
                }
            }
        }
    }
}

using System.Collections.Generic;
using Net.Wire;
using UnityEngine;


namespace Net.Bodies
{
    public sealed class WallTest : IMoveWorld
    {
        /// <summary>
        /// Shared by every instance; a sweep sees at most eight hits, and any further ones are
        /// dropped.
        /// </summary>
        private static readonly RaycastHit2D[] Hits = new RaycastHit2D[8];
        private static readonly List<Collider2D> Own = new List<Collider2D>();
        private readonly Player.Character _body;
        private Collider2D _toldOf;
        private float _toldAt = -10f;

        /// <summary>True while vaulting, when a fence is low enough to step over.</summary>
        public bool Vaulting;

        /// <summary>True while the body may pass under the colliders that roof a platform.</summary>
        public bool Up;

        public WallTest(Player.Character body)
        {
            _body = body;
        }

        public bool Blocked(Vector2 from, Vector2 to, float radius)
        {
            Vector2 step = to - from;
            float distance = step.magnitude;
            // A move this short is never blocked, which also keeps the division by distance below
            // away from zero.
            if (distance < .001f || _body == null) return false;

            ContactFilter2D filter = new ContactFilter2D { useTriggers = false };
            // Only layers that the body's own layer collides with in the physics matrix can block.
            filter.SetLayerMask(Physics2D.GetLayerCollisionMask(_body.gameObject.layer));

            int count = Physics2D.CircleCast(from, Mathf.Max(.01f, radius), step / distance, filter,
                                             Hits, distance);
            for (int i = 0; i < count; i++)
            {
                Collider2D hit = Hits[i].collider;
                // Hits at near-zero distance are colliders the circle already overlaps at its
                // start; skipping them lets a body pressed against a wall move away from it.
                if (hit == null || Hits[i].distance <= .0001f) continue;

                Rigidbody2D body = hit.attachedRigidbody;
                // Only static colliders, or colliders with no rigidbody, block; dynamic and
                // kinematic bodies never do.
                if (body != null && body.bodyType != RigidbodyType2D.Static) continue;
                if (hit.transform.IsChildOf(_body.transform)) continue;
                if (hit.GetComponentInParent<Player.Character>() != null) continue;
                if (LetThrough(hit)) continue;
                if (Vaulting && Vaultable(hit)) continue;
                if (Up && Beneath(hit)) continue;

                Told(hit);
                return true;
            }

            return false;
        }

        /// <summary>Whether one of the body's own colliders is told to pass through the one it hit.</summary>
        private bool LetThrough(Collider2D hit)
        {
            Own.Clear();
            if (_body.rb != null) _body.rb.GetAttachedColliders(Own);
            foreach (Collider2D mine in Own)
                if (mine != null && !mine.isTrigger && Physics2D.GetIgnoreCollision(mine, hit)) return true;
            return false;
        }

        /// <summary>Whether the collider belongs to a fence low enough to be climbed while vaulting.
        /// A palisade is never low enough.</summary>
        private static bool Vaultable(Collider2D hit)
        {
            Environment.Fence fence = hit.GetComponentInParent<Environment.Fence>();
            return fence != null && fence.style != Environment.Fence.Style.Palisade;
        }

        /// <summary>Whether a platform lists this collider among its blocks, or has an area holding the
        /// collider's centre.</summary>
        private static bool Beneath(Collider2D hit)
        {
            // Only the bounds centre is tested, so a collider that pokes partly into an area is
            // not counted as inside it.
            Vector2 center = hit.bounds.center;
            foreach (Environment.Platform platform in Environment.Platform.All)
            {
                if (platform == null || (!platform.blocks.Contains(hit)
                                         && !(platform.HasArea && platform.Bounds.Contains(center)))) continue;
                return true;
            }
            return false;
        }

        /// <summary>Names the collider that stopped the body, at most once every two seconds for the same
        /// collider.</summary>
        private void Told(Collider2D hit)
        {
            // Unscaled time keeps the two-second spacing unchanged when the time scale is changed.
            if (hit == _toldOf && Time.unscaledTime - _toldAt < 2f) return;

            _toldOf = hit;
            _toldAt = Time.unscaledTime;
            Transform t = hit.transform;
            string path = t.parent != null ? t.parent.name + "/" + t.name : t.name;
            Debug.Log($"[Move] {_body.name} stopped by {path} ({hit.GetType().Name}) at {(Vector2)_body.transform.position}");
        }
    }
}

using System;
using System.Collections.Generic;
using Interaction;
using Net.Replication;
using Player;
using Saving;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A door in a fixed, shut place, made to an Interaction.Lock. While the lock holds, a wall edge
    /// is crossed over the doorway and the leaves are held shut; those who belong there are let
    /// through when they come near.
    /// </summary>
    [RequireComponent(typeof(Lock))]
    public class LockedDoor : MonoBehaviour
    {
        /// <summary>
        /// How near one who belongs there must stand to the doorway to be let through.
        /// </summary>
        const float KeyReach = 1.3f;

        Lock _lock;
        EdgeCollider2D _across;
        readonly List<SwingingGate> _leaves = new();
        Vector2 _middle, _inward;
        float _standsAt, _next;
        bool _keyed;

        /// <summary>
        /// Makes a locked door across the doorway from `a` to `b` at the given standing height: a
        /// trigger over it, a wall edge across it while the lock holds, and the leaves held shut.
        /// `unlocked` and `relocked` are called as the lock turns.
        /// </summary>
        public static Lock Make(Transform parent, Vector2 a, Vector2 b, float standsAt,
            List<SwingingGate> leaves, LockKind kind, int seed, Action unlocked, Action relocked = null,
            Vector2 inward = default)
        {
            // DontSave keeps Unity from writing it into the scene.
            var g = new GameObject("Door Lock") { hideFlags = HideFlags.DontSave };
            g.transform.SetParent(parent, false);
            g.transform.position = (a + b) * 0.5f;
            //a trigger over the doorway
            var near = g.AddComponent<CircleCollider2D>();
            near.isTrigger = true;
            // The radius is half the doorway, but at least 0.3: a doorway 2 wide gives radius 1.
            near.radius = Mathf.Max(0.3f, Vector2.Distance(a, b) * 0.5f);
            //and the wall crossed shut while the lock holds
            var across = g.AddComponent<EdgeCollider2D>();
            // Edge points are in this object's local space, so the ends are taken relative to its
            // middle.
            across.points = new[] { a - (Vector2)g.transform.position, b - (Vector2)g.transform.position };

            Lock l = g.AddComponent<Lock>();
            // Keyed by the middle on a 1/32 grid: a middle at (10.5, 3.25) gives (336, 104). Two
            // doors rounding to one cell share a key.
            l.NetKey = WorldKeys.Lock(new Vector2Int(Mathf.RoundToInt(g.transform.position.x * 32),
                Mathf.RoundToInt(g.transform.position.y * 32)));
            l.Roll(kind, seed);
            DoorKeys.Assign(l, (a + b) * 0.5f);

            var door = g.AddComponent<LockedDoor>();
            door._lock = l;
            door._across = across;
            door._middle = (a + b) * 0.5f;
            door._standsAt = standsAt;
            // Stays zero when no inward side is given, and then Inside never holds.
            door._inward = inward.normalized;
            door._leaves.AddRange(leaves);
            door.Hold(true);
            //a door with an inward side can be opened by hand from inside
            if (inward != Vector2.zero)
                l.byHand = door.Inside;

            l.Unlocked += _ => { door.Hold(false); unlocked?.Invoke(); };
            l.Relocked += _ => { door.Lock(); relocked?.Invoke(); };
            SaveWorld.Appeared(g);
            return l;
        }

        /// <summary>
        /// Whether this man stands on the doorway's inward side, at its standing height.
        /// </summary>
        public bool Inside(Character who)
        {
            return who != null && Mathf.Abs(who.standingHeight - _standsAt) < 0.5f
                && Vector2.Dot((Vector2)who.transform.position - _middle, _inward) > 0.05f;
        }

        /// <summary>The standing height this doorway is at.</summary>
        public float StandsAt => _standsAt;

        /// <summary>
        /// Shuts it again and crosses the wall shut.
        /// </summary>
        public void Lock()
        {
            // Cleared so the next check that finds someone near sees a change and opens again.
            _keyed = false;
            Hold(true);
        }

        /// <summary>
        /// Holds the leaves shut and the wall edge across while `shut`, and lets them go otherwise.
        /// </summary>
        void Hold(bool shut)
        {
            foreach (SwingingGate leaf in _leaves)
                if (leaf) leaf.held = shut;
            if (_across) _across.enabled = shut;
        }

        void Update()
        {
            // Checked only while locked, and at most every quarter second.
            if (!_lock || !_lock.locked || Time.time < _next) return;
            _next = Time.time + 0.25f;
            PlayerMovement me = PlayerMovement.Find();
            PrivateArea s = PrivateArea.At(_middle);
            bool keyed = false;
            foreach (Character who in Character.All)
            {
                // Those who belong: inside a private area, its owners and guests; elsewhere,
                // anyone but the local player and those Net.Roster.ByBody finds. Either way they
                // must be within 0.5 of the door's standing height.
                if (who == null || !who.IsAlive || !(s ? s.Owns(who) || Law.Justice.IsGuest(who, s) : who != me && Net.Roster.ByBody(who) == null) || Mathf.Abs(who.standingHeight - _standsAt) >= 0.5f)
                    continue;
                // Squared distances: within 1.3 means under 1.69.
                if (((Vector2)who.transform.position - _middle).sqrMagnitude < KeyReach * KeyReach) keyed = true;
            }
            // The leaves are touched only when whether anyone is near changes.
            if (keyed != _keyed)
            {
                _keyed = keyed;
                Hold(!keyed);
            }
        }
    }
}

using System.Collections.Generic;
using Net;
using Net.Bodies;
using Net.Wire;
using Player;
using UnityEngine;
using World;

namespace Modes.Rp
{
    /// <summary>Keeps every body on the play area's pitch.</summary>
    /// <remarks>
    /// Anyone driven by a follow driver who steps over the edge is put back where they last stood inside.
    /// Quiet on maps without a play area, and outside this mode.
    /// </remarks>
    public sealed class RpEdgeKeeper : MonoBehaviour
    {
        /// <summary>How often it looks.</summary>
        private const float EdgeEvery = 0.5f;

        /// <summary>How far a body has to be from its last place inside before it is put back.</summary>
        private const float EdgeSlack = 8f;

        /// <summary>
        /// This is the one keeper across scenes.
        /// </summary>
        private static RpEdgeKeeper _keeper;
        private float _next;
        private readonly Dictionary<PlayerMovement, Vector2> _lastIn = new();
        private readonly List<PlayerMovement> _gone = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // When domain reload is skipped, this would still point at the previous session's
            // destroyed keeper, and Make would then build nothing.
            _keeper = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Make()
        {
            if (_keeper != null) { return; }
            // It is hidden and kept across loads, so it exists in every mode. Update does the mode
            // check.
            var host = new GameObject("RP Edge") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(host);
            _keeper = host.AddComponent<RpEdgeKeeper>();
        }

        private void Update()
        {
            // Unscaled time keeps the checks running while the game is paused or slowed.
            if (Time.unscaledTime < _next) { return; }
            _next = Time.unscaledTime + EdgeEvery;
            // Clearing here means a position kept from an earlier run is never used to pull a body
            // back.
            if (GameModes.Current is not RpMode || !Authority.Decides) { _lastIn.Clear(); return; }
            KeepIn();
        }

        /// <summary>Puts anyone who has crossed the line back where they were standing.</summary>
        /// <remarks>
        /// Only bodies with a <see cref="FollowDriver"/> are moved, and acted bodies are skipped. Entries for
        /// bodies that are gone or dead are dropped.
        /// </remarks>
        private void KeepIn()
        {
            // A null answer for the origin is taken to mean the map has no play area.
            if (PlayArea.Holds(Vector2.zero) == null) { return; }
            IReadOnlyList<PlayerMovement> all = PlayerBodies.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerMovement body = all[i];
                if (body == null || !body.IsAlive || body.NetMode == Net.BodyMode.Puppet) { continue; }
                if (body.Driver is not FollowDriver driver) { continue; }
                var pos = (Vector2)body.transform.position;
                // An unknown answer counts as inside, so the body is left alone.
                bool inside = PlayArea.Holds(pos) ?? true;
                bool seenInside = _lastIn.TryGetValue(body, out Vector2 home);
                // A body never seen inside is never moved, whatever home holds.
                if (RpEdge.PutBack(inside, seenInside, pos, home, EdgeSlack))
                {
                    driver.Teleport(home, CorrectionReason.Bounds);
                }
                else if (inside)
                {
                    // Home is updated only while inside, so it stays at the last inside spot.
                    _lastIn[body] = pos;
                }
            }
            // Removals are collected first, since the dictionary cannot change while its keys are
            // walked.
            _gone.Clear();
            foreach (PlayerMovement body in _lastIn.Keys)
            {
                if (body == null || !body.IsAlive) { _gone.Add(body); }
            }
            foreach (PlayerMovement body in _gone) { _lastIn.Remove(body); }
        }
    }
}

using System.Collections.Generic;
using Core;
using Player;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>Hands the player bodies' positions to replication and to
    /// Core.Relevance each frame as foci. Missing
    /// bodies are not fed.
    ///
    /// Component rather than a call in gameplay code so the server owns
    /// when it runs.
    /// </summary>
    [DefaultExecutionOrder(-31800)]
    [DisallowMultipleComponent]
    public sealed class RelevanceFeed : MonoBehaviour
    {
        /// Initial capacity of the foci list.
        const int Reserve = 32;

        /// <summary>
        /// Reused every frame so it allocates nothing. The same list goes to both consumers and is
        /// cleared at the next Update.
        /// </summary>
        readonly List<Vector2> _foci = new(Reserve);

        void Update()
        {
            // While Relevance is off, the foci from the last fed frame stay as they were.
            if (!Relevance.Enabled) return;

            _foci.Clear();
            var bodies = PlayerBodies.All;
            for (int i = 0; i < bodies.Count; i++)
            {
                var body = bodies[i];
                // Unity's null check also skips destroyed bodies. Converting to Vector2 drops z.
                if (body != null) _foci.Add(body.transform.position);
            }

            ReplicationRuntime.Server?.Foci(_foci);
            Relevance.SetFoci(_foci);
        }

        /// <summary>
        /// Unfeeding on disable keeps the last positions from being used once feeding stops.
        /// </summary>
        void OnDisable() => Relevance.Unfeed();
    }
}

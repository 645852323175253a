/*
 * A story action that overrides the player-driven see-through of buildings. For each assigned
 * PlayerOpacity it calls Reveal, Conceal or ReleaseForce according to mode, skipping empty slots.
 */
using Environment;
using System;
using UnityEngine;

namespace Story
{
    // Building see-through is the player`s by default: walking in fades the detail up,
    // walking out fades it back. A reveal action takes that over.
    [Serializable]
    [StoryMenu("World/Reveal Building")]
    public class RevealAction : InstantAction
    {
        public enum Mode
        {
            [Tooltip("See inside as if the player had walked in.")]
            Reveal,
            [Tooltip("Keep it solid even with the player inside.")]
            Conceal,
            [Tooltip("Back to the player walking in and out deciding it.")]
            Release
        }

        public Mode mode;
        public PlayerOpacity[] buildings = new PlayerOpacity[0];

        protected override void Do(StoryContext ctx)
        {
            foreach (PlayerOpacity b in buildings)
            {
                if (b == null) continue;
                switch (mode)
                {
                    case Mode.Reveal: b.Reveal(); break;
                    case Mode.Conceal: b.Conceal(); break;
                    // Release, or any value not listed, hands the building back to the player's
                    // walking in and out.
                    default: b.ReleaseForce(); break;
                }
            }
        }

        public override string Describe() => $"{mode} {StoryTargets.Names(buildings)}";

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.yellow;
            foreach (var b in buildings) StoryTargets.GizmoLine(owner, b);
        }
    }
}

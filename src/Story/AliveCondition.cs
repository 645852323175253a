/*
 * Counts how many of the targets' health components are still alive, then compares that count with
 * the total or with a threshold, as chosen by state. In the editor, a red line is drawn from the
 * owner to each target.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Story
{
    /// <summary>Whether some of the targets of an event are still standing.</summary>
    [Serializable]
    [StoryMenu("Combat/Alive or Dead")]
    public class AliveCondition : StoryCondition
    {
        public enum Is
        {
            AllAlive,
            AnyAlive,
            AllDead,
            AnyDead,
            AtLeastAlive,
        }

        public GameObject[] targets = new GameObject[0];

        public Is state;

        [Tooltip("Used by AtLeastAlive.")]
        [Min(0)] public int count = 1;

        public override bool Check()
        {
            var health  = StoryTargets.HealthOf(targets);
            // A null entry counts as not alive, so it fails AllAlive and satisfies AnyDead.
            var alive   = health.Count(h => h != null && !h.IsDead);

            // An empty list passes AllAlive and AllDead but fails AnyAlive and AnyDead. With 3 of
            // 5 alive, AnyAlive and AnyDead pass, and so does AtLeastAlive with a count of 3.
            return state switch
            {
                Is.AllAlive    => alive == health.Count,
                Is.AnyAlive    => alive > 0,
                Is.AllDead     => alive == 0,
                Is.AnyDead     => alive < health.Count,
                _              => alive >= count,
            };
        }

        public override string Describe()
        {
            return state == Is.AtLeastAlive
                ? $"At least {count} of {StoryTargets.Names(targets)} alive"
                : $"{StoryTargets.Names(targets)}: {state}";
        }

        public override void DrawGizmos(Vector3 owner)
        {
            Gizmos.color = Color.red;
            foreach (var t in targets) StoryTargets.GizmoLine(owner, t);
        }
    }
}

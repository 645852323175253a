using System;
using static Core.Enums;
using UnityEngine;

namespace Story
{
    /// <summary>
    /// Kills something outright, whatever its health is - a boss dying to a scripted moment, or a body
    /// that has to be there and dead. NPCs and the player both.
    /// </summary>
    [Serializable]
    [StoryMenu("Combat/Kill")]
    public class KillAction : InstantAction
    {
        public GameObject[] targets = new GameObject[0];

        protected override void Do(StoryContext ctx)
        {
            // Kill ignores current health. Targets HealthOf yields nothing for are passed over.
            foreach (Damagable health in StoryTargets.HealthOf(targets)) health.Kill();
        }

        public override string Describe() => "Kill " + StoryTargets.Names(targets);
    }

    /// <summary>Hurts something by an amount, the way a hit would - poise too.</summary>
    [Serializable]
    [StoryMenu("Combat/Damage")]
    public class DamageAction : InstantAction
    {
        public GameObject[] targets = new GameObject[0];
        [Min(0f)]
        public float damage = 25f;
        [Tooltip("How much it wears down poise. Enough breaks their stance.")]
        [Min(0f)]
        public float poiseDamage;

        protected override void Do(StoryContext ctx)
        {
            foreach (Damagable health in StoryTargets.HealthOf(targets))
                health.Damage(damage, Vector2.zero, DamageType.True, poiseDamage);
        }

        public override string Describe() => $"Damage {StoryTargets.Names(targets)} by {damage}";
    }
}

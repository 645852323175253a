using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A stack of one thing, laid by its seed - dry timber, broken pots,
    /// washing, hay, a barrel: whatever the settings name.
    /// </summary>
    public class StackGenerator : PlaceGenerator
    {
        public StackSettings stack = new StackSettings();

        protected override void Lay(GenPlan into, GenRoll roll)
            => StackPlan.Lay(into, stack, roll, Vector2.zero, 0f, name);
    }

    /// <summary>
    /// What a stack is made of, and how it is laid.
    /// </summary>
    [System.Serializable]
    public class StackSettings
    {
        public StackKind kind;
        public StackShape shape;

        [Tooltip("The ground it takes, world units: across and back.")]
        public Vector2 size = new Vector2(2.5f, 0.9f);

        [Tooltip("How many layers high, at most.")]
        [Range(1, 4)] public int tiers = 2;

        [Tooltip("1 stacked square and straight; 0 thrown down anyhow.")]
        [Range(0f, 1f)] public float tidy = 0.7f;

        [Tooltip("A place by it to sit or work - the block to split on, a log to sit on.")]
        public bool workplace = true;
    }
}

using System;
using Camera;

namespace Story
{
    /// <summary>A quick shake, for an impact. Doesn't wait it out - it fades on its own.</summary>
    [Serializable]
    [StoryMenu("Camera/Shake")]
    public class CameraShakeAction : InstantAction
    {
        [UnityEngine.Min(0f)]
        public float duration = 0.4f;
        [UnityEngine.Min(0f)]
        public float strength = 0.4f;

        /// <summary>
        /// The action finishes at once while the shake runs out its duration.
        /// </summary>
        protected override void Do(StoryContext ctx) => CameraShaker.Shake(duration, strength);
        public override string Describe() => $"Shake {strength} for {duration}s";
    }
}

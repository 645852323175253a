/*
 * A named, serializable animation: its sprite frames, tagged frames, frame rate, and its loop and
 * unstoppable flags.
 */
namespace Animation
{
    [System.Serializable]
    public struct SpriteAnimation
    {
        public string animationName;
        public UnityEngine.Sprite[] frames;
        public FrameTag[] frameTags;
        public float frameRate;
        public bool loop;
        public bool unstoppable;
    }
}

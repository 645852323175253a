/*
 * Pairs a frame index with a string tag, serializable for the inspector.
 */
namespace Animation
{
    [System.Serializable]
    public struct FrameTag
    {
        public int index;
        public string tag;
    }
}

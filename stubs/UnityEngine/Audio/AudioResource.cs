// Stand-in for Unity's AudioResource: anything an AudioSource can play (a clip, a container).
namespace UnityEngine.Audio
{
    public class AudioResource : Object
    {
        /// <summary>How long one playing of it lasts, in seconds; 0 when it holds no sound.</summary>
        internal virtual double PlayLength
        {
            get { return 0.0; }
        }
    }
}

// Stand-in for Unity's VideoClip: a video's size, frame count and rate; it holds no pictures.
namespace UnityEngine.Video
{
    public sealed class VideoClip : Object
    {
        private VideoClip()
        {
        }

        /// <summary>For the asset loader: a clip of the given size and running time.</summary>
        internal VideoClip(string name, uint width, uint height, ulong frameCount, double frameRate)
        {
            this.name = name;
            this.width = width;
            this.height = height;
            this.frameCount = frameCount;
            this.frameRate = frameRate;
        }

        public uint width { get; private set; }

        public uint height { get; private set; }

        public ulong frameCount { get; private set; }

        public double frameRate { get; private set; } = 30.0;

        /// <summary>Seconds: the frame count over the frame rate.</summary>
        public double length
        {
            get { return frameRate > 0.0 ? frameCount / frameRate : 0.0; }
        }
    }
}

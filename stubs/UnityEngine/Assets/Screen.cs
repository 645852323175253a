// Stand-in for Unity's Screen and its display types: a window of a set size on a plain 1920x1080 display, holding what the game sets.
namespace UnityEngine
{
    /// <summary>The window's size and mode. Nothing is shown; a resize just changes the numbers read back.</summary>
    public static class Screen
    {
        private const int DisplayWidth = 1920;
        private const int DisplayHeight = 1080;
        private static readonly RefreshRate DisplayRate = new RefreshRate { numerator = 60, denominator = 1 };

        private static int _width = DisplayWidth;
        private static int _height = DisplayHeight;
        private static FullScreenMode _mode = FullScreenMode.FullScreenWindow;

        static Screen()
        {
            EngineHost.Resetting += () =>
            {
                _width = DisplayWidth;
                _height = DisplayHeight;
                _mode = FullScreenMode.FullScreenWindow;
            };
        }

        public static int width
        {
            get { return _width; }
        }

        public static int height
        {
            get { return _height; }
        }

        public static FullScreenMode fullScreenMode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        /// <summary>The display's own mode: the desktop's size and rate.</summary>
        public static Resolution currentResolution
        {
            get { return new Resolution { width = DisplayWidth, height = DisplayHeight, refreshRateRatio = DisplayRate }; }
        }

        /// <summary>The sizes the display offers, smallest first.</summary>
        public static Resolution[] resolutions
        {
            get
            {
                (int W, int H)[] sizes = { (1280, 720), (1366, 768), (1600, 900), (DisplayWidth, DisplayHeight) };
                var all = new Resolution[sizes.Length];
                for (int i = 0; i < sizes.Length; i++)
                {
                    all[i] = new Resolution { width = sizes[i].W, height = sizes[i].H, refreshRateRatio = DisplayRate };
                }
                return all;
            }
        }

        public static DisplayInfo mainWindowDisplayInfo
        {
            get
            {
                return new DisplayInfo { width = DisplayWidth, height = DisplayHeight };
            }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width <= 0 || height <= 0)
            {
                return;
            }
            _width = width;
            _height = height;
            _mode = fullscreenMode;
        }
    }

    /// <summary>How the window fills the display; the numbers are Unity's, as saved settings hold them.</summary>
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    /// <summary>A display mode: size and refresh rate.</summary>
    public struct Resolution
    {
        public int width;
        public int height;
        public RefreshRate refreshRateRatio;
    }

    /// <summary>A refresh rate as a ratio, as 60000/1001 for 59.94 Hz.</summary>
    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value
        {
            get { return denominator == 0 ? 0.0 : (double)numerator / denominator; }
        }
    }

    /// <summary>A display the window can be on.</summary>
    public struct DisplayInfo
    {
        public int width;
        public int height;
    }
}

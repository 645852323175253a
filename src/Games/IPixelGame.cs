using UI.Pixel;

namespace Games
{
    /// <summary>
    /// A game or board PixelGameHost shows on its dimmed overlay: a picture Width by Height game
    /// pixels, stepped each frame with the input read for it and painted afresh, until Done.
    /// </summary>
    public interface IPixelGame
    {
        int Width { get; }
        int Height { get; }
        bool Done { get; }
        /// <summary>True when the pointer is shown and freed while the game is up.</summary>
        bool UsesMouse { get; }
        void Step(float dt, in GameInput input);
        PixelPaint Paint();
    }

    /// <summary>A game that fills the screen at its own zoom instead of the host's.</summary>
    public interface IPixelFullScreen
    {
        /// <summary>Screen pixels per game pixel.</summary>
        int Zoom { get; }
    }
}

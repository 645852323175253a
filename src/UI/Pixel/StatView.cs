using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    ///     One number or one sentence, shown on a page of the book.
    /// </summary>
    public sealed class StatView
    {
        public string Name, Value;
        public float Fill = -1f;             // 0..1, negative to leave it out
        public int Sign;
        /// <summary>
        /// Page ink unless a caller sets another colour.
        /// </summary>
        public Color32 Colour = PixelUI.Ink;
        public string Note;
        public string Under;
    }
}

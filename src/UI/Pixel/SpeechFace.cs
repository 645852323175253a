using System.Collections.Generic;

namespace UI.Pixel
{
    /// <summary>
    /// The face speech is written in: the body face's letters at the body's weight, as a face of
    /// its own, so the accents composed for speech are shelved for it apart from the body's.
    /// </summary>
    public static class SpeechFace
    {
        /// <summary>Called once, by PixelArt.Speech, after Body is set.</summary>
        public static PixelFace Make()
        {
            PixelFace body = PixelArt.Body;
            var glyphs = new List<PixelGlyph>();
            // Every letter the body face has: ASCII, Latin-1 and Latin Extended-A, and the
            // dashes and quotes.
            for (int c = 32; c < 0x180; c++) if (body.Has((char)c)) glyphs.Add(body.Glyph((char)c));
            for (int c = 0x2010; c <= 0x2026; c++) if (body.Has((char)c)) glyphs.Add(body.Glyph((char)c));
            return new PixelFace(body.Stroke, body.Caps, body.Over, body.Under, body.Space, glyphs.ToArray());
        }
    }
}

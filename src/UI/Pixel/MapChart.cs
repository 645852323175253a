using UnityEngine;

namespace UI.Pixel
{
    /// <summary>Lettering on the map: a name written in ink with the parchment kept clear around it, so it reads over the ground.</summary>
    public static class MapChart
    {
        /// <summary>Writes <paramref name="text"/> at x, y with a one-pixel parchment halo in the four side directions.</summary>
        public static void Haloed(PixelPaint p, string text, PixelFace face, int x, int y, Color32 colour)
        {
            if (string.IsNullOrEmpty(text))
                return;
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                    if ((i == 0) ^ (j == 0))
                        PixelText.Draw(p, text, face, x + i, y + j, MapInk.Parchment);
            PixelText.Draw(p, text, face, x, y, colour);
        }
    }
}

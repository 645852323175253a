namespace UI.Pixel
{
    // The coin's pattern.
    public static partial class GameArt
    {
        // Coin rows, one string per pixel row; each letter names a CoinInk colour and '.' is
        // left clear.
        private static readonly string[] CoinRows =
        {
            "..kkkkk..", ".kLLLMMk.", "kLSLEMMDk", "kLMEEEMDk", "kMMMEMDDk", ".kRRRRRk.", "..kkkkk..",
        };
    }
}

using UI.Pixel;


namespace Games
{
    /// <summary>One ware up for discussion: its name, its look, its worth and a fault, if any.</summary>
    public sealed class HaggleWare
    { public string Name; public PixelPaint Look; public int Worth; public string Fault; public bool Long; }


    /// <summary>The trader in the bazaar haggle: a name, a trade, a mood and the numbers that drive the exchange.</summary>
    public sealed class Haggler
    {
        public float Mood;
        /// <summary>
        /// Name has a fallback; Trade starts empty rather than null.
        /// </summary>
        public string Name = "Merchant", Trade = "";
        /// <summary>
        /// All four traits start at the same 0.5 midpoint.
        /// </summary>
        public float Greed = 0.5f, Shrewd = 0.5f, Patience = 0.5f, Temper = 0.5f;
        public int Purse = 40000;
    }
}

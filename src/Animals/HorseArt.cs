using System.Globalization;

namespace Animals
{
    /// <summary>
    /// The names a horse's baked art is kept under, so the sheets laid down for a look are found again:
    /// the set by the horse's build, the body's look by its coat and markings, a layer for each marking
    /// the body sheet has no look for, and a layer for each piece of gear it wears.
    /// </summary>
    public static class HorseArt
    {
        /// <summary> The sizes sheets are baked at - the art's own horse. </summary>
        public static readonly float[] BakedSizes = { 0.87f };

        /// <summary> One piece of gear as a baked layer: optional pieces may be missing, tinted ones take the tint by name. </summary>
        public struct Piece
        {
            public string layer;
            public bool optional;
            public string tint;
        }

        /// <summary> The set a look's build is baked under: its size and shape. </summary>
        public static string KindOf(HorseLook look)
        {
            return string.Format(CultureInfo.InvariantCulture, "s{0:0.00} h{1:0.0} n{2:0.0} d{3:0.0} t{4:0.0} m{5:0.0}{6}",
                look.size, look.heavy, look.neck, look.head, look.tail, look.mane, look.maneLeft ? " l" : "");
        }

        /// <summary> The body's look: the coat alone when it has no markings, else the coat and every marking. </summary>
        public static string LookOf(HorseLook look)
        {
            string named = look.coat.ToString();
            bool marked = look.face != FaceMark.None;
            for (int leg = 0; leg < 4; leg++) marked |= look.Leg(leg) != LegMark.None;
            if (!marked) return named;

            named += "." + look.face;
            for (int leg = 0; leg < 4; leg++) named += "." + look.Leg(leg);
            return named;
        }

        /// <summary> The layers of the markings, face first then the legs in order, into `into` (five long); how many. </summary>
        public static int Marks(HorseLook look, string[] into)
        {
            int count = 0;
            if (look.face != FaceMark.None && count < into.Length) into[count++] = "face." + look.face;
            for (int leg = 0; leg < 4 && count < into.Length; leg++)
                if (look.Leg(leg) != LegMark.None) into[count++] = "leg" + leg + "." + look.Leg(leg);
            return count;
        }

        /// <summary> The layers of the gear the look wears, bottom up, into `into`; how many. </summary>
        public static int Pieces(HorseLook look, Piece[] into)
        {
            int count = 0;
            void Add(string layer, bool optional, string tint)
            {
                if (count < into.Length) into[count++] = new Piece { layer = layer, optional = optional, tint = tint };
            }

            if (look.tack)
            {
                Add("tack." + look.saddle, false, null);
                Add("cloth." + look.saddle, true, look.livery != Livery.Own ? look.livery.ToString() : null);
            }
            else if (look.halter) Add("halter", false, null);

            if (look.drape)
                Add("drape." + look.drapeSkin, false, look.drapeColour != Livery.Own ? look.drapeColour.ToString() : null);

            if (look.armour)
                Add("armour." + look.armourSkin + "." + look.armourFinish, false,
                    look.armourColour != Livery.Own ? look.armourColour.ToString() : null);

            return count;
        }
    }
}

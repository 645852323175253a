namespace UI.Pixel
{
    public sealed partial class Pen
    {
        /// <summary>The left edge of the area written in.</summary>
        public int X => Area.x;

        /// <summary>How wide the area written in is.</summary>
        public int Width => Area.width;

        /// <summary>The foot of the area written in.</summary>
        public int Bottom => Area.yMax;

        /// <summary>The id of the drop spot at, of those a page offered, or int.MinValue when it is on none.</summary>
        public static int DropAt(System.Collections.Generic.List<Hit> drops, UnityEngine.Vector2Int at)
        {
            if (drops == null) return int.MinValue;
            // The last offered is drawn on top, so it is asked first.
            for (int i = drops.Count - 1; i >= 0; i--)
                if (drops[i].Rect.Contains(at)) return drops[i].Id;
            return int.MinValue;
        }
    }
}

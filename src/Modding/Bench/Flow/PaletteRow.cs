namespace Modding.Bench.Flow
{
    /// <summary>One row of the palette's list: a category heading that folds, a group's title, or a node to add.</summary>
    public sealed class PaletteRow
    {
        public enum Kinds
        {
            Node,
            Group,
            Head,
        }

        public Kinds Kind;

        /// <summary>The node a Node row adds.</summary>
        public PaletteItem Item;

        /// <summary>What a heading or group row says.</summary>
        public string Text;

        /// <summary>The category a heading folds.</summary>
        public string Key;

        /// <summary>How many nodes sit under a heading.</summary>
        public int Count;

        /// <summary>Whether a heading is unfolded.</summary>
        public bool Open;

        /// <summary>Whether the row sits inside a heading, indented.</summary>
        public bool Inside;
    }
}

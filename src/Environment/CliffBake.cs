using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A cliff's baked data: the fields its drawing is taken from, stored up front as an asset.
    /// </summary>
    public class CliffBake : ScriptableObject
    {
        /// <summary>
        /// Fields are saved by name with the asset, so renaming one leaves already baked assets
        /// without its data until they are baked again.
        /// </summary>
        public Vector2 at, anchor;
        public Rect bounds;                   // world window the tables are over
        public int x0, y0, w, h;              // the window's corners, in the points the fields are over
        /// <summary>
        /// These and rawHash record the sheet this bake was taken from.
        /// </summary>
        public int cw, ch;                    // the sheet these fields were measured on
        public int rawHash;                   // the raw sheet's hash

        public float tall;                    // the tallest a column is, anywhere
        public float[] walk;                  // per point
        public float[] raw;                   // the raw's field, per point
        public int[] foot;                    // per point
        public int[] face;                    // per point
        public int[] shown;                   // which art range is drawn, per point
        public byte[] rock;                   // per point
        public Vector3[] rolled;
    }
}

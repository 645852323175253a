/*
 * Presents a region map and a scene map as one map, answering each query from one layer or by
 * merging both. Water and growth take the larger reading, roads come from the scene unless it
 * reports a negative value, built and rock readings come from the scene, and height, woods and the
 * outside test come from the region. Readiness and stretching are forwarded to whichever layers
 * support them.
 */
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// Two tiers of map read as one: the region first, then the scene overlaid
    /// on it.  Where both describe water the deeper reading is kept, and where
    /// the scene makes no road of its own the region shows through.
    /// </summary>
    public sealed class LayeredMap : IMapWorld, IMapLevels, IMapBuilt, IMapStretch
    {
        /// <summary>
        /// A layer that is not an IMapStretch counts as ready, and the scene is checked before the
        /// region.
        /// </summary>
        public bool Ready(Rect area)
        {
            var scene = _scene as IMapStretch;
            if (scene != null && !scene.Ready(area)) return false;
            var region = _region as IMapStretch;
            return region == null || region.Ready(area);
        }

        public void Over(Rect area)
        {
            (_scene as IMapStretch)?.Over(area);
            (_region as IMapStretch)?.Over(area);
        }

        /// <summary>
        /// Fills into row by row with w values per row, so into must hold at least w*h values. Rows
        /// step downward from topLeft and each cell is sampled at its centre: with cell 2 from
        /// (0,10), cell 0,0 is sampled at (1,9).
        /// </summary>
        public void BuiltIn(Vector2 topLeft, float cell, int w, int h, float[] into)
        {
            var scene = _scene as IMapBuilt;
            if (scene != null) { scene.BuiltIn(topLeft, cell, w, h, into); return; }
            for (int i = 0; i < h; i++)
                for (int j = 0; j < w; j++)
                    into[i * w + j] = _scene.Built(new Vector2(topLeft.x + (j + 0.5f) * cell,
                                                               topLeft.y - (i + 0.5f) * cell));
        }

        private readonly IMapWorld _region, _scene;
        public LayeredMap(IMapWorld region, IMapWorld scene) { _region = region; _scene = scene; }

        /// <summary>
        /// Only the region moves to the new level; the same scene is reused.
        /// </summary>
        public IMapWorld At(int detail, float widths)
        {
            var sharper = _region as IMapLevels;
            return new LayeredMap(sharper != null ? sharper.At(detail, widths) : _region, _scene);
        }
        public float Water(Vector2 at) => Mathf.Max(_region.Water(at), _scene.Water(at));
        public int Road(Vector2 at)
        {
            int s = _scene.Road(at);
            // A negative scene value means the scene has no road here, so the region's value is
            // used.
            return s >= 0 ? s : _region.Road(at);
        }
        public float Built(Vector2 at) => _scene.Built(at);
        public float Growth(Vector2 at) => Mathf.Max(_region.Growth(at), _scene.Growth(at));
        public float Rock(Vector2 at) => _scene.Rock(at);
        public float High(Vector2 at) => _region.High(at);
        public float Wooded(Vector2 at) => _region.Wooded(at);
        public bool Outside(Vector2 at) => _region.Outside(at);
    }
}

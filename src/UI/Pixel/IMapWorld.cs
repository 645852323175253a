using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// What the map is inked from, asked at a world point: how deep the water is (0 or less is
    /// dry), the kind of road there (below 0 for none), how built up, grown over, rocky, high and
    /// wooded it is, and whether it lies beyond the land.
    /// </summary>
    public interface IMapWorld
    {
        float Water(Vector2 at);
        int Road(Vector2 at);
        float Built(Vector2 at);
        float Growth(Vector2 at);
        float Rock(Vector2 at);
        float High(Vector2 at);
        float Wooded(Vector2 at);
        bool Outside(Vector2 at);
    }

    /// <summary>A map source that can give a version of itself drawn at a zoom tier, its lines as wide as that tier inks them.</summary>
    public interface IMapLevels
    {
        IMapWorld At(int detail, float widths);
    }

    /// <summary>A map source that fills a block of cells with how built up each is at once (rows running down from topLeft).</summary>
    public interface IMapBuilt
    {
        void BuiltIn(Vector2 topLeft, float cell, int w, int h, float[] into);
    }

    /// <summary>A map source that gathers what it reads for an area first, and can say when that area is ready to be read.</summary>
    public interface IMapStretch
    {
        bool Ready(Rect area);
        void Over(Rect area);
    }
}

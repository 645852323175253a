using UnityEngine;

/// <summary>
/// The rectangle a UI element covers in world space, from its four corners - for a screen-space overlay
/// canvas that is screen pixels, the same space pointer positions come in.
/// </summary>
public static class RectTransformExtensions
{
    private static readonly Vector3[] Corners = new Vector3[4];

    public static Rect GetWorldRect(this RectTransform transform)
    {
        transform.GetWorldCorners(Corners);
        // Corners run bottom-left, top-left, top-right, bottom-right; the min and max are taken so a
        // flipped or rotated element still gives a rectangle with positive size.
        Vector2 min = Corners[0], max = Corners[0];
        for (int i = 1; i < 4; i++)
        {
            min = Vector2.Min(min, Corners[i]);
            max = Vector2.Max(max, Corners[i]);
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }
}

using UnityEngine;
using UnityEngine.UI;

namespace UI.Pixel {

/// A face turning about a vertical hinge at `angle` off flat, drawn in perspective.
/// `back` shows once the face has turned past a right angle. The face is dimmed in
/// quarter steps the further it is turned.
public class Hinge : MaskableGraphic {
    /// Mesh columns across a face.
    const int Columns = 24;

    public Texture front, back;
    /// Position of the hinge line
    public Vector2 hinge;
    /// Native pixel size of each face
    public Vector2Int frontSize, backSize;
    /// Offset of each face's top from `hinge.y`
    public int frontTop, backTop;
    /// Radians, positive toward `back`
    public float angle;

    /// Which face is up.
    bool Back => angle > Mathf.PI * 0.5f;

    /// <summary>
    /// This uses the same right-angle test as the mesh, so texture and geometry switch together. A
    /// missing texture falls back to white, so the tinted face still draws.
    /// </summary>
    public override Texture mainTexture => (Back ? back : front) ?? Texture2D.whiteTexture;

    protected override void Awake() {
        base.Awake();
        raycastTarget = false;
        material = PixelUI.BookMaterial;
    }

    /// Rebuild everything the mesh is made from
    public void Show() {
        // Both are needed. A new angle changes only the vertices, but crossing the right angle
        // changes mainTexture, which reaches the renderer only through the material update.
        SetVerticesDirty();
        SetMaterialDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh) {
        vh.Clear();
        var back = Back;
        var size = back ? backSize : frontSize;
        var top = back ? backTop : frontTop;
        var cos = Mathf.Cos(angle);
        var sin = Mathf.Sin(angle);
        // Both faces share one viewing distance. With widths 40 and 30 this is 104, and the far
        // edge of a 40-wide face at sin 1 scales by 104 / 64 = 1.625. Because |sin| ≤ 1 and no
        // face is wider than the widest, the divisor below stays at or above 1.6 × that width.
        var perspective = 2.6f * Mathf.Max(frontSize.x, backSize.x);
        var mid = top + size.y * 0.5f;
        // Shade in quarter steps of the turn
        var narrow = 1f - Mathf.Round(Mathf.Abs(sin) * 4f) / 4f
                     * 0.3f;
        // With the rounding above, this gives 1, 0.925, 0.85, 0.775 or 0.7, darkest when the face
        // is edge-on. The result then multiplies the graphic's own colour, alpha included.
        var shade = (Color32)(new Color(narrow, narrow, narrow, 1f) * color);

        // Vertex pairs: top, bottom.
        for (var c = 0; c <= Columns; c++) {
            var t = c / (float)Columns;
            // The turned edge grows or shrinks with its depth
            var scale = perspective
                        / (perspective - t * size.x * sin);
            var x = hinge.x + t * size.x * cos * scale;
            var half = size.y * 0.5f * scale;
            // The back face's texture runs the other way
            var u = back ? 1f - t : t;
            // Unity UI's y axis points up, while hinge.y and the face tops count downward, so y is
            // negated. The top vertex of a column takes v = 1 and the bottom takes v = 0.
            vh.AddVert(new Vector3(x, -(hinge.y + mid - half)), shade, new Vector2(u, 1f));
            vh.AddVert(new Vector3(x, -(hinge.y + mid + half)), shade, new Vector2(u, 0f));
        }
        for (var c = 0; c < Columns; c++) {
            var a = c * 2;
            // Column c holds its top vertex at 2c and its bottom at 2c + 1. These two triangles
            // join columns c and c + 1, giving 48 triangles over 50 vertices.
            vh.AddTriangle(a, a + 2, a + 3);
            vh.AddTriangle(a, a + 3, a + 1);
        }
    }
}
}

// Stand-in for TextMesh Pro's TMP_FontAsset: a named font the text can point at; it holds no glyphs.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
    }
}

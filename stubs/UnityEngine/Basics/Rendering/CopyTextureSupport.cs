// Stand-in for Unity's CopyTextureSupport: which texture copies the graphics device can do.
using System;

namespace UnityEngine.Rendering
{
    [Flags]
    public enum CopyTextureSupport
    {
        None = 0,
        Basic = 1,
        RTToTexture = 16
    }
}

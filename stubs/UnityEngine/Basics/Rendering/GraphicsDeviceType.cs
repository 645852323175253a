// Stand-in for Unity's GraphicsDeviceType: the graphics API in use.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        /// <summary>No graphics device: nothing is drawn, as in a batch-mode player.</summary>
        Null = 4
    }
}

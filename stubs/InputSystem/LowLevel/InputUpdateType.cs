// Stand-in for the Input System's low-level namespace (Core/Pointer names it): the kinds of input update.
namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>When the devices are read; the stand-in reads them once a frame, before Update.</summary>
    public enum InputUpdateType
    {
        None = 0,
        Dynamic = 1,
        Fixed = 2
    }
}

// Stand-in for the Input System's low-level namespace (Core/Pointer names it): the kinds of input update.
namespace UnityEngine.InputSystem.LowLevel
{
    public enum InputUpdateType
    {
        None = 0,
        Dynamic = 1,
        Fixed = 2,
        BeforeRender = 4,
        Editor = 8,
        Manual = 16
    }
}

// Stand-in for the Input System's low-level namespace (Core/Pointer names it): the kinds of input update.
namespace UnityEngine.InputSystem.LowLevel
{
}

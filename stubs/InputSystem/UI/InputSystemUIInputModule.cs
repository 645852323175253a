// Stand-in for the Input System's UI input module (the namespace Hint.cs names): a component a scene may carry; nothing calls into it.
namespace UnityEngine.InputSystem.UI
{
}

// Stand-in for the Input System's UI input module (the namespace Hint.cs names): a component a scene may carry; nothing calls into it.
namespace UnityEngine.InputSystem.UI
{
    /// <summary>A scene's UI input module; the stand-in's UI reads the devices itself.</summary>
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}

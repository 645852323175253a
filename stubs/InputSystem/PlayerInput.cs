// Stand-in for the Input System's PlayerInput component: the bench names the type and calls nothing on it.
namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
    }
}

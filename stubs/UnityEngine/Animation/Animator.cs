// Stand-in for Unity's Animator: nothing animates; it can be switched on and off.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
    }
}

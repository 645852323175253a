// Stand-in for UI Toolkit's experimental namespace, which DocsView names: only the easing curves; nothing in the game starts an animation.
namespace UnityEngine.UIElements.Experimental
{
    public static class Easing
    {
        public static float Linear(float t)
        {
            return t;
        }
    }
}

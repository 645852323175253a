/*
 * Callbacks for an animation's start and end, each given the animation's name.
 */
namespace Animation
{
    public interface IAnimationListener
    {
        void OnAnimationEnd(string animation);
        void OnAnimationStart(string animation);
    }
}

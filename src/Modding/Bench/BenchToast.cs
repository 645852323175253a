using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    // A line that says what happened and goes by itself.
    public static class BenchToast
    {
        public static void Say(VisualElement root, string text)
        {
            // Only one toast is shown at a time, and a new one replaces any still up.
            root.Q(className: "b-toast")?.RemoveFromHierarchy();
            var t = BenchLook.Box("b-toast");
            // It tells you things; it is not a control that has to be clicked to be dismissed,
            // and while it is up it must not eat whatever is beneath it.
            t.pickingMode = PickingMode.Ignore;
            t.Add(BenchLook.Text(text));
            root.Add(t);
            // Removes itself 2.6 seconds later.
            t.schedule.Execute(() => t.RemoveFromHierarchy()).StartingIn(2600);
        }
    }
}

using System.Collections.Generic;

namespace Zenrilin
{
    /// <summary>
    /// The instrument's keys and mouse buttons as one list, written once, so every
    /// place that shows them uses the same words.
    /// </summary>
    public static class ZenrilinHelp
    {
        /// <summary>
        /// The method empties into and refills it. The movement keys are passed in so the list
        /// shows the bindings the caller has.
        /// </summary>
        public static void Lines(string zenrilinKey, string zenrilinPad, string up, string left, string down, string right,
                                 List<(string Key, string Action)> into)
        {
            into.Clear();

            // The pad binding is shown only when one is given; otherwise zenrilinKey stands alone.
            into.Add((string.IsNullOrEmpty(zenrilinPad) ? zenrilinKey : zenrilinKey + " / " + zenrilinPad, "Game master on and off"));
            into.Add((up + " " + left + " " + down + " " + right + " / Arrows", "Move the camera"));
            into.Add(("Shift", "Move it faster"));
            into.Add(("Wheel", "Zoom"));
            into.Add(("Middle or right drag", "Pan"));
            // Left, Right and Del are looked up through Core.Loc.In under "zenrilin". The other key
            // names are fixed text.
            into.Add((Core.Loc.In("zenrilin", "Left"), "Pick, or put down what is chosen"));
            into.Add(("Left drag", "Pick everyone in a box"));
            into.Add(("Shift + Left", "Add to the picked, or let one go"));
            into.Add(("Left drag on the picked", "Move them"));
            into.Add((Core.Loc.In("zenrilin", "Right"), "Order: go there, or go for them"));
            into.Add(("Alt + Right", "Order: guard that place"));
            into.Add(("Shift + Right", "Order: follow them"));
            into.Add(("Q / E", "Turn a group"));
            into.Add((Core.Loc.In("zenrilin", "Del"), "Take away the picked"));
            into.Add(("R", "Take over the picked"));
            into.Add(("Space", "Back to your body"));
            into.Add(("H", "Hide the sheets"));
            into.Add(("M", "Map"));
            into.Add(("Esc", "Let go of the picked"));
            into.Add(("F1", "These keys"));
        }
    }
}

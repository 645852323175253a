/*
 * Six sound-cue node kinds, numbered zero to five. Each Tooltip is the text the Unity inspector
 * shows for it. Wave is the only kind that plays a clip itself; the other five act on their
 * inputs.
 */
using UnityEngine;

namespace Audio
{
    public enum CueNodeType
    {
        [Tooltip("Plays a clip.")]
        Wave = 0,
        [Tooltip("Starts all its inputs together.")]
        Mixer = 1,
        [Tooltip("Plays one of its inputs, picked by weight. An empty input is a chance of nothing.")]
        Random = 2,
        [Tooltip("Waits, then starts its input.")]
        Delay = 3,
        [Tooltip("Plays its inputs one after another, each once everything the last one started has finished.")]
        Sequence = 4,
        [Tooltip("Starts its input over once everything it started has finished.")]
        Loop = 5,
    }
}

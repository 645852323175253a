/*
 * Data for a music cue: a flat node array that forms a graph through child indexes, with root
 * naming the start node, plus volume, timing notes and clip references that a player walks to
 * build its timeline.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Audio
{
    [Serializable]
    public class CueNode
    {
        public CueNodeType type;
        [Tooltip("Indexes into the cue's nodes; -1 is an empty input.")]
        public int[] children = Array.Empty<int>();
        [Tooltip("Mixer and Sequence: the volume of each input.")]
        public float[] volumes = Array.Empty<float>();
        [Tooltip("Random: how likely each input is.")]
        public float[] weights = Array.Empty<float>();
        [Tooltip("Random: no input again until all have played.")]
        public bool withoutReplacement;
        [Tooltip("Loop: for as long as the cue plays.")]
        public bool forever = true;
        [Tooltip("Loop: how many times when not forever.")]
        public int count = 1;
        public float delayMin;
        public float delayMax;
        public AudioClip clip;
        [Tooltip("Wave: starts the clip again every this many seconds while the cue " +
                 "plays on, over its own ringing tail. 0 = once.")]
        [Min(0f)] public float repeatEvery;

        /// <summary>
        /// Missing entries read as an empty input (-1) and full volume, so volumes may be shorter
        /// than children.
        /// </summary>
        public int Child(int index) => index < children.Length ? children[index] : -1;
        public float Volume(int index) => index < volumes.Length ? volumes[index] : 1f;
    }

    public class MusicCue : ScriptableObject
    {
        public CueNode[] nodes = Array.Empty<CueNode>();
        public int root;
        [Range(0f, 2f)] public float volume = 0.75f;
        [Tooltip("Seconds before the first section starts.")]
        public float intro;
        [Tooltip("Seconds of one section.")]
        public float loop;
        [TextArea] public string notes;
        [Tooltip("The cue it was made from.")]
        public string source;

        /// <summary>
        /// Appends each distinct non-null clip, skipping any already in the list.
        /// </summary>
        public void Clips(List<AudioClip> into)
        {
            foreach (var node in nodes)
                if (node != null && node.clip != null && !into.Contains(node.clip))
                    into.Add(node.clip);
        }
    }
}

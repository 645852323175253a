using System;
using JetBrains.Annotations;
using UnityEngine;

namespace Story
{
    /// <summary>
    ///     Marks a story piece field for the inspector's picker.
    /// </summary>
    public class PickAttribute : PropertyAttribute { }

    /// <summary>
    ///     Where a concrete type shows up on the editor's Create menu - '/' nests it:
    ///     [StoryMenu("Quests/Condition")].
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class StoryMenuAttribute : Attribute
    {
        public readonly string Path;

        /// <summary>
        /// NotNull is an annotation only; nothing checks it at run time.
        /// </summary>
        public StoryMenuAttribute([NotNull] string path)
        {
            Path = path;
        }
    }
}

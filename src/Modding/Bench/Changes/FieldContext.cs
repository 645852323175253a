using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Changes
{
    /// <summary>
    ///     What a form field can reach around it: the root element, the mod's folder, pictures by
    ///     name, a way to name a sprite, the names already given, a toast and a way to play a sound.
    ///     The defaults do nothing.
    /// </summary>
    public sealed class FieldContext
    {
        public VisualElement Root;
        public string ModFolder;
        /// <summary>
        /// These defaults make unset hooks do nothing.
        /// </summary>
        public System.Func<string, Texture2D> Picture = (_) => null;
        /// <summary>
        /// It has no default, so it is null unless set and must be checked before use.
        /// </summary>
        public Func<Sprite, string> DrawOut; //  its unique spelling, or null to refuse
        public Func<IEnumerable<string>> Drawn = () => System.Array.Empty<string>();
        public Action<string> Toast = (_) => { };
        public Action<AudioClip> Hear = (_) => { };
    }
}

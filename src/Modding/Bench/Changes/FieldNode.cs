using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Modding.Bench.Pick;

namespace Modding.Bench.Changes
{
    /// <summary>One row of a value taken apart, for the Changes list.</summary>
    public sealed class FieldNode
    {
        /// <summary>
        /// Key is always shown in the row's tooltip, under the game's tip where there is one.
        /// </summary>
        public string Key, Label;
        /// <summary>
        /// Number and Whole rows can drag; Whole keeps its values rounded to a long.
        /// </summary>
        public FieldKind Kind;
        public Type Type;
        /// <summary>A list's element type.</summary>
        public Type Element;
        /// <summary>The game's own value.</summary>
        public JToken Ours;
        /// <summary>As of now.</summary>
        public object Live;
        /// <summary>A drag bar's ends, where the game has them.</summary>
        public float? Least, Most;
        /// <summary>The game's tooltip for the field, when it has one.</summary>
        public string Tip;
        /// <summary>A Choice's names, as the game has them.</summary>
        public string[] Choices;
        /// <summary>What one of the game's strings names, where the game chooses between its values.</summary>
        public PickWant Pick;
        /// <summary>The rows under one of a kind which <see cref="Opens"/>.</summary>
        public List<FieldNode> Children;

        /// <summary>
        /// Only List and Class count as opening.
        /// </summary>
        public bool Opens { get { return Kind == FieldKind.List || Kind == FieldKind.Class; } }
    }
}

using System;

namespace Modding.Bench.Pick
{
    /// <summary>
    /// One thing a box can offer.
    /// </summary>
    public sealed class Pickable
    {
        /// <summary>The spelling the CODE uses - what gets saved.</summary>
        public string Value;
        public string Address;
        public string Title;
        public PickKind Kind;
        /// <summary>Who put it there.</summary>
        public string FromTitle;
        /// <summary>The folder it was found in, for search.</summary>
        public string Group;
        /// <summary>
        /// Anything not marked otherwise counts as one of ours, and gets OursPrefix when written.
        /// </summary>
        public PickFrom From = PickFrom.Ours;

        /// <summary>
        /// What it looks like, where the thing has a picture.
        /// Produces a Sprite or a Texture2D.
        /// </summary>
        public Func<object> Picture;

        /// <summary>
        /// The AudioClip a sound entry plays, for listening to it in the
        /// list.
        /// </summary>
        public Func<object> Sound;

        /// <summary>What the search matches against.</summary>
        internal string Lower;

        /// <summary>
        /// Title with the saved value, for logs.
        /// </summary>
        public override string ToString() => Title + " (" + Value + ")";
    }
}

namespace Player
{
    /// <summary>
    /// The wording of a readable item: the title and body it opens to, in English and optionally in Slovak.
    /// </summary>
    public sealed class ItemText
    {
        public string Title = "", Body = "";
        public string TitleSk = "", BodySk = "";

        /// <summary>The title on the locale's language, the English one when it owes none.</summary>
        public string TitleIn(bool slovak) => slovak && !string.IsNullOrEmpty(TitleSk) ? TitleSk : Title;

        /// <summary>The body on the locale's language, the English one when it owes none.</summary>
        public string BodyIn(bool slovak) => slovak && !string.IsNullOrEmpty(BodySk) ? BodySk : Body;
    }
}

namespace Modding
{
    /// <summary>
    /// Which of our content modders are shown: everything but the items and gear the studio's
    /// English pack lists as drafts it has not approved yet.
    /// </summary>
    public static class ModShown
    {
        public static bool Content(string id) => !Core.StudioText.IsDraft(id);
    }
}

using Net.Wire;

namespace Net.Bodies
{
    /// <summary>How a scene thing is named to the world process, the same naming on both ends: a stable mark
    /// in the scene is the name, so both sides agree which thing a message is about without sharing one id
    /// assignment.</summary>
    public static class SceneKeys
    {
        /// <summary>The key for the thing marked <paramref name="saveKey"/> or, failing that, known by
        /// <paramref name="saveId"/>. Null when neither is there. Each kind is prefixed, so a marker and an id
        /// can never collide.</summary>
        public static string Of(string saveKey, string saveId)
        {
            // The prefixes keep the two kinds apart: a mark "x" gives "k:x" and an id "x" gives
            // "s:x". When both are present the mark wins.
            if (!string.IsNullOrEmpty(saveKey)) return "k:" + saveKey;
            if (!string.IsNullOrEmpty(saveId)) return "s:" + saveId;
            return null;
        }
    }
}

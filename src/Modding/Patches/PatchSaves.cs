using System;
using System.Collections.Generic;

namespace Modding.Patches;

public static class PatchSaves
{
    // The paths that are in no way named by `changed`: `paths` less every path it lists
    // (case and slashes aside). `paths` comes back as it is when nothing was taken out.
    // (`held`: the paths that were taken out.)
    public static string[] Keep(string[] paths, ICollection<string> changed, List<string> held)
    {
        // With nothing to keep out, the same `paths` array comes back and `held` is not touched.
        if (paths == null || paths.Length == 0 || changed == null || changed.Count == 0) return paths;
        HashSet<string> owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string p in changed)
            if (!string.IsNullOrEmpty(p)) owned.Add(Clean(p));
        List<string> keep = new List<string>(paths.Length);
        foreach (string p in paths)
        {
            // A null path is never held, and `held` may be null when the caller doesn't need the
            // list.
            if (p != null && owned.Contains(Clean(p))) held?.Add(p);
            else keep.Add(p);
        }
        // The same instance comes back unless something was held, so a reference check tells
        // whether anything was taken out.
        return keep.Count == paths.Length ? paths : keep.ToArray();
    }

    /// <summary>
    /// Case is left to the set's comparer; only slashes and outer spaces are evened here, so
    /// "Saves\a.sav " and "saves/A.sav" match.
    /// </summary>
    static string Clean(string path) => path.Replace('\\', '/').Trim();
}

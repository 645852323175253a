using System;
using UnityEngine;

namespace Modding.Bench
{
    /// <summary>
    /// Hands a file of the mod to the program the system opens it with, and tells of what failed
    /// on the way.
    /// </summary>
    public static class BenchLaunch
    {
        public static void File(string path)
        {
            try { Application.OpenURL("file://" + path.Replace("\\", "/")); }
            catch (Exception e) { Fail(e.Message); }
        }

        public static void Fail(string why)
        {
            Debug.LogWarning("[Bench] " + why);
        }
    }
}

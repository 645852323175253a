// Stand-in for Unity UI's LayoutRebuilder: lays out a rect's subtree at once; the fitters in it size their rects.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        /// <summary>Runs the fitters under the rect, parents before children, so each sizes against a settled parent.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot is null)
            {
                return;
            }
            var fitters = new List<AspectRatioFitter>();
            layoutRoot.GetComponentsInChildren(false, fitters);
            foreach (AspectRatioFitter fitter in fitters)
            {
                fitter.Fit();
            }
        }

    }
}

using System;
using Modding;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// What the stump sheet holds, one stump for each tree picture, in the sheet's pixels (1024 by
    /// 548): the plain stump's rect and the one with shoots, the column of its foot in each, the row
    /// it stands on (low), its cut top and its half width. Read from Trees/StumpArt beside the sheet;
    /// with none, felled trees show no stump.
    /// </summary>
    public static class StumpArt
    {
        [Serializable]
        public struct Stump
        {
            public RectInt rect;
            public RectInt shoots;
            public int foot;
            public int shootsFoot;
            public int low;
            public int top;
            public int half;
        }

        [Serializable]
        private class Table
        {
            public Stump[] stumps = new Stump[0];
        }

        private static Stump[] _stumps;

        /// <summary>The stumps, in the order of the tree pictures.</summary>
        public static Stump[] Stumps
        {
            get
            {
                if (_stumps != null) return _stumps;
                var file = ModResources.Load<TextAsset>("Trees/StumpArt");
                _stumps = file != null ? JsonUtility.FromJson<Table>(file.text)?.stumps ?? new Stump[0] : new Stump[0];
                return _stumps;
            }
        }
    }
}

// Stand-in for Unity's SortingLayer: the project's sorting layers, in drawing order, by name, id and value.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// The layers the game names, back to front. Their ids are fixed numbers (Default's is 0, as
    /// in every Unity project); a name the project lacks gives id 0, as Unity's NameToID does.
    /// </summary>
    public struct SortingLayer
    {
        private static readonly string[] Names = { "GroundClutter", "Default", "Roof", "Effects", "UI" };
        private static readonly int[] Ids = { 1001, 0, 1002, 1003, 1004 };
        private static readonly Dictionary<string, int> _byName = new Dictionary<string, int>(StringComparer.Ordinal);

        private readonly int _index;

        private SortingLayer(int index)
        {
            _index = index;
        }

        static SortingLayer()
        {
            for (int i = 0; i < Names.Length; i++)
            {
                _byName[Names[i]] = i;
            }
        }

        public int id
        {
            get { return Ids[_index]; }
        }

        public string name
        {
            get { return Names[_index]; }
        }

        /// <summary>The layer's place in the drawing order, Default at 0.</summary>
        public int value
        {
            get { return _index - DefaultIndex; }
        }

        private static int DefaultIndex
        {
            get { return _byName["Default"]; }
        }

        public static SortingLayer[] layers
        {
            get
            {
                var all = new SortingLayer[Names.Length];
                for (int i = 0; i < all.Length; i++)
                {
                    all[i] = new SortingLayer(i);
                }
                return all;
            }
        }

        private static int IndexOfId(int id)
        {
            return Array.IndexOf(Ids, id);
        }

        public static int NameToID(string name)
        {
            return name != null && _byName.TryGetValue(name, out int index) ? Ids[index] : 0;
        }

        public static string IDToName(int id)
        {
            int index = IndexOfId(id);
            return index < 0 ? "<unknown layer>" : Names[index];
        }

        public static bool IsValid(int id)
        {
            return IndexOfId(id) >= 0;
        }

        public static int GetLayerValueFromID(int id)
        {
            int index = IndexOfId(id);
            return index < 0 ? 0 : index - DefaultIndex;
        }
    }
}

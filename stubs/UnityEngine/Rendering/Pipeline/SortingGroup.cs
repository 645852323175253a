// Stand-in for Unity's SortingGroup: sorts the renderers under it as one, by its own layer and order (held only).
using System;

namespace UnityEngine.Rendering
{
    public sealed class SortingGroup : Behaviour
    {
        private int _sortingOrder;
        private int _sortingLayerId;

        public int sortingOrder
        {
            get { return _sortingOrder; }
            set { _sortingOrder = Math.Clamp(value, short.MinValue, short.MaxValue); }
        }

        public int sortingLayerID
        {
            get { return _sortingLayerId; }
            set { _sortingLayerId = SortingLayer.IsValid(value) ? value : 0; }
        }

        public string sortingLayerName
        {
            get { return SortingLayer.IDToName(_sortingLayerId); }
            set { _sortingLayerId = SortingLayer.NameToID(value); }
        }
    }
}

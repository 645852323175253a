// Stand-in for Unity's LayerMask: a set of the 32 layers as bits, and the project's table of layer names.
namespace UnityEngine
{
    public struct LayerMask
    {
        /// <summary>The project's layers (Tags and Layers): Unity's built-in ones, then the ones the game asks for by name.</summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Hurtbox", "ArrowPassable",
            "", "", "", "", "", "", "", "",
            "", "", "", "", "", "", "", "",
            "", "", "", "", "", "", "", ""
        };

        private int _mask;

        public int value
        {
            get { return _mask; }
            set { _mask = value; }
        }

        public static implicit operator int(LayerMask mask)
        {
            return mask._mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            return new LayerMask { _mask = intVal };
        }

        /// <summary>The layer's index, or -1 when no layer has the name.</summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            for (int i = 0; i < Names.Length; i++)
            {
                if (Names[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>The bits of the named layers; names no layer has add nothing.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames != null)
            {
                foreach (string name in layerNames)
                {
                    int layer = NameToLayer(name);
                    if (layer >= 0)
                    {
                        mask |= 1 << layer;
                    }
                }
            }
            return mask;
        }

        public override string ToString()
        {
            return _mask.ToString();
        }
    }
}

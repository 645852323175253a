/*
 * Plain data holders: a named composition owns a list of pieces, each carrying string keys, small
 * numeric fields, a facing, an order and position offsets. A Ready flag sits on the composition.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zenrilin
{
    public sealed class ZenrilinPiece
    {
        public string Entry = "";
        public string Side = "";
        public string Faction = "";
        public string Arms = "";
        public string Kit = "";
        public byte Tier;
        public byte Count = 1;
        public float Facing = 270;
        public Vector2 Offset;
        public ZenrilinOrder Order;
        public Vector2 OrderOffset;
    }

    public sealed class ZenrilinComposition
    {
        public string Name = "";
        public readonly List<ZenrilinPiece> Pieces = new List<ZenrilinPiece>();
        public bool Ready;
    }
}

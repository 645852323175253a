/*
 * A value key naming one knot by a piece string, a line index and a knot index, with
 * field-by-field equality so it can be used in hashed sets and dictionaries.
 */
using System;

namespace Modding.Maps
{
    public readonly struct KnotRef : IEquatable<KnotRef>
    {
        public readonly string Piece;
        public readonly int Line;
        public readonly int Knot;

        public KnotRef(string piece, int line, int knot)
        {
            Piece = piece;
            Line = line;
            Knot = knot;
        }

        public bool Equals(KnotRef o)
            => Piece == o.Piece && Line == o.Line && Knot == o.Knot;

        public override bool Equals(object o)
            => o is KnotRef r && Equals(r);

        public override int GetHashCode()
            => (Piece != null ? Piece.GetHashCode() : 0) * 397 ^ Line * 31 ^ Knot;

        public override string ToString() => $"{Piece}:{Line}:{Knot}";
    }
}

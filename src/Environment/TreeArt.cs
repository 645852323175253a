using System;
using Modding;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// What the tree sheet holds, measured off it in its pixels: each tree picture (its kind, how tall
    /// and wide, where its trunk and crown are, and the run of pieces it is cut into) and each piece
    /// (where it is on the sheet, where it sits on the tree, and whether it is a limb (0), leaves (1)
    /// or a loose spray (2)). Read from Trees/TreeArt beside the sheet; with none, no tree grows.
    /// </summary>
    public static class TreeArt
    {
        [Serializable]
        public struct Tree
        {
            public int kind;
            public int height;
            public int width;
            public int trunk;
            public int under;
            public int crown;
            public int crownX;
            public int first;
            public int count;
        }

        [Serializable]
        public struct Piece
        {
            public RectInt rect;
            public int x;
            public int y;
            public int kind;
        }

        [Serializable]
        private class Table
        {
            public Tree[] trees = new Tree[0];
            public Piece[] pieces = new Piece[0];
        }

        private static Table _table;

        private static Table Loaded
        {
            get
            {
                if (_table != null) return _table;
                var file = ModResources.Load<TextAsset>("Trees/TreeArt");
                _table = file != null ? JsonUtility.FromJson<Table>(file.text) ?? new Table() : new Table();
                return _table;
            }
        }

        /// <summary>The tree pictures, in the order of the sheet.</summary>
        public static Tree[] Trees => Loaded.trees;

        /// <summary>Their pieces: a tree's run from first, count long.</summary>
        public static Piece[] Pieces => Loaded.pieces;
    }
}

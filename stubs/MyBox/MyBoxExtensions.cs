// Stand-in for the MyBox helper methods the game calls: vector and collection helpers.
using System.Collections.Generic;
using UnityEngine;

namespace MyBox
{
    public static class MyVectors
    {
        /// <summary>The vector mirrored left to right: x negated.</summary>
        public static Vector3 InvertX(this Vector3 vector) => new Vector3(-vector.x, vector.y, vector.z);

        public static Vector2 InvertX(this Vector2 vector) => new Vector2(-vector.x, vector.y);
    }

    public static class MyCollections
    {
        /// <summary>The index of the first element equal to <paramref name="item"/>, or -1.</summary>
        public static int IndexOfItem<T>(this IEnumerable<T> collection, T item)
        {
            var comparer = EqualityComparer<T>.Default;
            int index = 0;
            foreach (T element in collection)
            {
                if (comparer.Equals(element, item)) return index;
                index++;
            }
            return -1;
        }
    }
}

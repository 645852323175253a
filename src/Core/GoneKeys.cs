using System.Collections.Generic;
using UnityEngine;

namespace Core {
    // Drops the entries of a table whose key has been destroyed, which a
    // dictionary keyed by a MonoBehaviour otherwise holds forever.
    public static class GoneKeys {
        public static void Drop<TKey, TValue>(Dictionary<TKey, TValue> table)
            where TKey : Object {
            // The list is only allocated when a key is actually gone.
            List<TKey> gone = null;
            foreach (var key in table.Keys) {
                // Unity's == is true for a destroyed object. Keys are only collected here, because
                // removing while enumerating Keys throws.
                if (key == null) (gone ??= new List<TKey>()).Add(key);
            }
            if (gone == null) return;
            foreach (var key in gone) table.Remove(key);
        }
    }
}

using System;
using UnityEngine;
using Player;
using Story;
using Saving;

namespace Modding.Graphs
{
    // The Game's Objects
    // 
    // In the graph the game's objects travel as values all the same: an `Address`, "item/Squirrel", "thing/Mods/Fly/Fly".
    // A coin still in the world is the same just a "save id" away, holding a Value of its "thing/..." address
    //
    // Try to have everything behave the same to all the user. Just call Name() or Position() and it'll work on anything
    public static class Objects
    {
        // Still here, still there - a held destroyed object answers no to this
        public static bool Alive(object o) => o != null && (!(o is UnityEngine.Object u) || Exists(u));

        // Is anything still there
        static bool Exists(UnityEngine.Object u) => u != null;

        // The game object an object is and/or its most relevant Mono behaviour
        public static T As<T>(object o) where T : class
        {
            // An address is only text until it has been looked up, so it never answers as a
            // component or game object.
            if (o == null || o is Address) return null;                              // Nothing, or an address not yet resolved
            if (o is T hit) return hit;                                              // Already what they want
            if (!(o is UnityEngine.Object u)) return null;                           // That's not a game object

            return OnObject<T>(u);
        }

        // Find a game object on this one or above it
        static T OnObject<T>(UnityEngine.Object u) where T : class
        {
            // Item data is read from the pickup on the object first. If the object is an ItemData
            // itself, it is returned as it is.
            if (typeof(T) == typeof(ItemData))                                       // The one thing somebody asks for that they won't already be holding
                return (Holder(u)?.GetComponent<ItemPickup>()?.ItemData ?? u as ItemData) as T;  

            GameObject go = Holder(u);
            if (go == null) return null;                                             // There is no object there
            if (typeof(T) == typeof(GameObject)) return go as T;

            // A component on the object itself wins over one on a parent.
            if (go.TryGetComponent(typeof(T), out var hit))                          // The object sits here on it
                return hit as T;
            // Inactive parents are searched too, so a part under a switched-off object still finds
            // its owner.
            Component above = go.GetComponentInParent(typeof(T), true);              // On a parent, inactive ones included
            // Unity's null check makes a destroyed component come back as a plain null rather than
            // a dead reference.
            return above != null ? above as T : null;                                // It isn't one of them
        }

        // The game object this one or any part of it is
        static GameObject Holder(UnityEngine.Object u) =>
            u is GameObject go ? go
            : u is Component part ? part.gameObject
            : null;

        // Where it is
        public static Vector3 Position(object o) =>
            o is UnityEngine.Object u && Exists(u) ? PositionOf(u) : default;

        static Vector3 PositionOf(UnityEngine.Object u)
        {
            GameObject go = Holder(u);
            // Things with no game object, such as item data, sit at the zero vector.
            return go != null ? go.transform.position : default;
        }

        // Turns an item into a name we can use
        public static string Name(object o) =>
            o == null ? ""
            : o is Address address ? address.Text
            : o is UnityEngine.Object u ? NameOf(u)
            : o.ToString();

        static string NameOf(UnityEngine.Object u)
        {
            // A destroyed object gets an empty name instead of a stale one.
            if (!Exists(u)) return "";
            if (u is ItemData item) return item.ItemName;                            // The item's own name
            return Content.Bare(u.name);                                             // Something in the world's name with no internal id
        }

        // Are these the same thing
        public static bool Same(object a, object b)
        {
            if (a == b) return true;                                                 // The very one or neither at all
            if (!(a is UnityEngine.Object x) || !(b is UnityEngine.Object y)) return false;
            return SameObject(x, y);
        }

        static bool SameObject(UnityEngine.Object a, UnityEngine.Object b)
        {
            // Only plain assets such as ItemData have no holder. Those match by their content id.
            GameObject A = Holder(a), B = Holder(b);
            if (A == null || B == null)                                              // One of them has no object at all, which leaves an item
                return a is ItemData item && b is ItemData other
                    && Content.Id(item) == Content.Id(other);

            // Two components of one game object, or a component and its own object, count as the
            // same thing.
            if (A == B) return true;

            // Source from the original game? So, compare which world objects they are
            if (IsCatalog(A) || IsCatalog(B))
            {
                // A prefab and a world copy match only by registered id. Two separate world
                // objects with equal ids still count as different.
                string idA = ThingId(A);
                string idB = ThingId(B);
                // A missing id never matches, even against another missing id.
                return idA != null && idA == idB;
            }

            return false;
        }

        // The game's own table of prefabs, rather than the game "in the world" scene
        // Deactivated parts of prefabs, so we need to check if we're in the world
        public static bool IsCatalog(GameObject go)
        {
            if (go == null) return false;
            // Prefab assets belong to no loaded scene.
            if (!go.scene.IsValid()) return true;                                    // There is no world to be out of
            // Only the root decides, so every child of a prefab answers the same.
            Transform object_ = go.transform.root;
            string id = Content.ThingId(object_.gameObject);
            // && binds tighter than ||. Either the root is the registered prefab, or it is an
            // inactive root named "Mods".
            return id != null && Content.Prefab(id) == object_.gameObject            // They listed it and that's what's at that address 
                || !object_.gameObject.activeSelf && object_.name == "Mods";         // A prefab hasn't even been put in the world yet
        }

        // Check if an address is This Particular one, TM
        public static bool Is(object o, string address) =>
            !string.IsNullOrEmpty(address) && o is UnityEngine.Object u && Exists(u)
                ? IsObject(u, address)
                : false;

        static bool IsObject(UnityEngine.Object u, string address)
        {
            // Prefixes are case sensitive, so "Item/" is no address.
            if (address.StartsWith("item/", StringComparison.Ordinal))               // This is an item
            {
                ItemData asked = OnObject<ItemData>(u);
                return asked != null && Content.Id(asked) == address;
            }
            if (address.StartsWith("quest/", StringComparison.Ordinal))              // A quest
                return u is Quest quest && Content.Id(quest) == address;             // Any other "quest" isn't an answer

            if (address.StartsWith("thing/", StringComparison.Ordinal))              // Some object in the world
            {
                GameObject go = Holder(u);                                           // Kitty in a box, my coin, knocked-over gate, item pickup etc..
                return go != null && ThingId(go) == address;                         // That's its registered id
            }
            return false;
        }

        // Our id of the world object this is, by our keys
        static string ThingId(GameObject go)
        {
            // Starts on the object itself, so its own registered id beats any parent's.
            for (Transform b = go.transform; b != null; b = b.parent)                // Walk up to where the things are registered
            {
                string id = Content.ThingId(b.gameObject);
                if (id != null) return id;

                // The character's own id still counts, because it is checked first. Nothing above
                // a character is searched.
                if (b.TryGetComponent(out Character _)) return null;                    // The game's keys end at their character
            }
            return null;
        }
    }
}

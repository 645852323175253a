// Stand-in for Unity's prefab assets: builds a prefab from a plain JSON file of its objects, components and their fields.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// A prefab file is one object, its children nested the same way:
    /// <code>
    /// {
    ///   "active": true, "tag": "Player", "layer": 8,
    ///   "position": [0, 0, 0], "euler": [0, 0, 90], "scale": [1, 1, 1],
    ///   "components": [
    ///     { "type": "Player.Health", "enabled": true, "fields": { "max": 100, "onDied": { "calls": [ { "target": "#", "method": "Die" } ] } } },
    ///     { "type": "UnityEngine.SpriteRenderer", "fields": { "sprite": "Hair/Brown", "sortingOrder": 3 } }
    ///   ],
    ///   "children": [ { "name": "Body", "components": [] } ]
    /// }
    /// </code>
    /// The root takes the file's name; a child its "name". "rotation" may be given as a quaternion
    /// instead of "euler". A component type is a full name (nested types with + or .) or a plain
    /// one. Components a listed one requires are added too. Fields are read as asset JSON (see
    /// <see cref="ResourceStore"/>) once the whole tree exists, so "#Body/Arm:Health" can point
    /// anywhere in it. The result is a prefab asset: never active, gets no messages, and Instantiate
    /// makes live copies.
    /// </summary>
    internal static class PrefabFile
    {
        private sealed class Pending
        {
            public Component Component;
            public JsonElement Fields;
        }

        /// <summary>Builds the prefab; <paramref name="made"/> hears of the root before any field is read.</summary>
        internal static GameObject Build(JsonElement root, string name, Action<GameObject> made)
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("a prefab file holds one JSON object");
            }
            var pending = new List<Pending>();
            GameObject top = MakeNode(root, name, null, pending);
            made?.Invoke(top);
            var reader = new SerialReader(ResourceStore.AssetReference(top));
            ReadPlacement(top.transform, root, reader);
            foreach (Pending each in pending)
            {
                if (each.Fields.ValueKind == JsonValueKind.Object)
                {
                    reader.Fill(each.Component, each.Fields);
                }
                else
                {
                    SerialLayout.Notify(each.Component, false);
                }
            }
            return top;
        }

        private static GameObject MakeNode(JsonElement node, string name, Transform parent, List<Pending> pending)
        {
            var listed = new List<(Type Type, JsonElement Entry)>();
            Type transformType = typeof(Transform);
            if (node.TryGetProperty("components", out JsonElement components) && components.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement entry in components.EnumerateArray())
                {
                    string typeName = entry.ValueKind == JsonValueKind.String ? entry.GetString()
                        : entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("type", out JsonElement t) ? t.GetString() : null;
                    Type type = TypeFinder.Find(typeName);
                    if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                    {
                        Debug.LogWarning("Prefab " + name + ": no component kind " + typeName + "; it is left out.");
                        continue;
                    }
                    if (typeof(Transform).IsAssignableFrom(type))
                    {
                        transformType = type;
                    }
                    listed.Add((type, entry));
                }
            }

            GameObject go = GameObject.CreateBare(name, transformType, true);
            if (node.TryGetProperty("active", out JsonElement active) && active.ValueKind == JsonValueKind.False)
            {
                go._activeSelf = false;
            }
            if (node.TryGetProperty("tag", out JsonElement tag) && tag.ValueKind == JsonValueKind.String)
            {
                go.tag = tag.GetString();
            }
            if (node.TryGetProperty("layer", out JsonElement layer) && layer.TryGetInt32(out int layerNumber))
            {
                go.layer = layerNumber;
            }
            if (parent is not null)
            {
                parent.AddChildBare(go.transform);
            }

            foreach ((Type type, JsonElement entry) in listed)
            {
                Component component = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.AddComponentBare(type);
                if (entry.ValueKind == JsonValueKind.Object)
                {
                    if (entry.TryGetProperty("enabled", out JsonElement enabled) && enabled.ValueKind == JsonValueKind.False)
                    {
                        SetEnabled(component, false);
                    }
                    pending.Add(new Pending
                    {
                        Component = component,
                        Fields = entry.TryGetProperty("fields", out JsonElement fields) ? fields : default
                    });
                }
                else
                {
                    pending.Add(new Pending { Component = component });
                }
            }
            AddRequired(go);

            if (node.TryGetProperty("children", out JsonElement children) && children.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement child in children.EnumerateArray())
                {
                    if (child.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    string childName = child.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "GameObject";
                    MakeNode(child, childName, go.transform, pending);
                }
            }
            return go;
        }

        /// <summary>Position, rotation and scale of every node, read once the tree exists.</summary>
        private static void ReadPlacement(Transform transform, JsonElement node, SerialReader reader)
        {
            Vector3 position = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            Vector3 scale = Vector3.one;
            if (node.TryGetProperty("position", out JsonElement p))
            {
                position = (Vector3)reader.Read(p, typeof(Vector3), position, false);
            }
            if (node.TryGetProperty("euler", out JsonElement e))
            {
                rotation = Quaternion.Euler((Vector3)reader.Read(e, typeof(Vector3), Vector3.zero, false));
            }
            else if (node.TryGetProperty("rotation", out JsonElement r))
            {
                rotation = (Quaternion)reader.Read(r, typeof(Quaternion), rotation, false);
            }
            if (node.TryGetProperty("scale", out JsonElement s))
            {
                scale = (Vector3)reader.Read(s, typeof(Vector3), scale, false);
            }
            transform.SetLocalBare(position, rotation, scale);
            if (node.TryGetProperty("children", out JsonElement children) && children.ValueKind == JsonValueKind.Array)
            {
                int i = 0;
                foreach (JsonElement child in children.EnumerateArray())
                {
                    if (child.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    ReadPlacement(transform.GetChild(i), child, reader);
                    i++;
                }
            }
        }

        private static void SetEnabled(Component component, bool value)
        {
            if (component is Behaviour behaviour)
            {
                behaviour._enabled = value;
                return;
            }
            System.Reflection.PropertyInfo enabled = component.GetType().GetProperty("enabled");
            if (enabled != null && enabled.CanWrite && enabled.PropertyType == typeof(bool))
            {
                enabled.SetValue(component, value);
            }
        }

        /// <summary>Adds what [RequireComponent] asks for and the file left out.</summary>
        private static void AddRequired(GameObject go)
        {
            for (int i = 0; i < go._components.Count; i++)
            {
                foreach (Type required in Engine.RequiredComponents(go._components[i].GetType()))
                {
                    if (required != null && !required.IsAbstract && go.GetComponent(required) is null && !typeof(Transform).IsAssignableFrom(required))
                    {
                        go.AddComponentBare(required);
                    }
                }
            }
        }

        /// <summary>
        /// A place in the prefab: "" is the root, "Body/Arm" a path under it; ":Kind" after it names
        /// a component. Without one the field's own kind decides (the object, its transform or a component).
        /// </summary>
        internal static Object Find(GameObject root, string place, Type wanted)
        {
            string path = place;
            string componentName = null;
            int colon = place.LastIndexOf(':');
            if (colon >= 0)
            {
                path = place.Substring(0, colon);
                componentName = place.Substring(colon + 1);
            }
            path = path.Trim('/');
            Transform at = path.Length == 0 ? root.transform : root.transform.Find(path);
            if (at is null)
            {
                Debug.LogWarning("Prefab " + root.name + ": nothing at #" + place + ".");
                return null;
            }
            GameObject go = at.gameObject;
            if (!string.IsNullOrEmpty(componentName))
            {
                Type named = TypeFinder.Find(componentName);
                return named == null ? go.GetComponent(componentName) : go.GetComponent(named);
            }
            if (wanted == typeof(GameObject) || wanted == typeof(Object))
            {
                return go;
            }
            if (typeof(Component).IsAssignableFrom(wanted))
            {
                return go.GetComponent(wanted);
            }
            return null;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace Recording
{
  // Assets by their path, filled once from the RecordCatalog asset in
  // Resources. A GameObject entry also answers a request for one of its
  // components.
  public class RecordCatalog : ScriptableObject
  {
    public List<string> paths = new(), names = new();
    public List<Object> assets = new();

    /// <summary>
    /// Filled on the first Load and kept for the process.
    /// </summary>
    static Dictionary<string, Object> _byPath;

    public static T Load<T>(string path) where T : Object
    {
      if (_byPath == null)
      {
        _byPath = new();
        var self = Resources.Load<RecordCatalog>("RecordCatalog");
        if (self != null)
        {
          // Pairs by index. Entries past the shorter list are ignored, and a repeated path keeps
          // the last asset.
          for (int i = 0; i < self.paths.Count && i < self.assets.Count; i++)
          {
            _byPath[self.paths[i]] = self.assets[i];
          }
        }
      }

      // Backslash paths match too. A null or unknown path warns and returns null.
      var key = path?.Replace('\\', '/');
      if (key == null || !_byPath.TryGetValue(key, out var asset) ||
        asset == null)
      {
        Debug.LogWarning("[Record] not in the catalog: " + path);
        return null;
      }

      // For example, Load<Rigidbody2D> on a prefab's path gives that prefab's Rigidbody2D.
      return (asset as T) ??
        ((asset as GameObject) is {} g && typeof(Component)
          .IsAssignableFrom(typeof(T))
          ? g.GetComponent(typeof(T)) as T
          : null);
    }

    // True for a live object that is not part of a scene.
    public static bool IsAsset(Object o)
    {
      return o != null && (o is GameObject g ? !g.scene.IsValid() :
        o is Component c ? !c.gameObject.scene.IsValid() : true);
    }
  }
}

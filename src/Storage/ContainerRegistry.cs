using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Storage
{
  /// <summary>Every container's model by its key, and the saved contents of those not registered
  /// yet, handed to them when they are.</summary>
  public sealed class ContainerRegistry
  {
    /// <summary>
    /// Ordinal keys, so keys that differ only in case are different containers.
    /// </summary>
    readonly Dictionary<string, StorageModel> _models = new Dictionary<string, StorageModel>(StringComparer.Ordinal);
    readonly Dictionary<string, JToken> _pending = new Dictionary<string, JToken>(StringComparer.Ordinal);

    public int Count { get { return _models.Count; } }

    public IEnumerable<KeyValuePair<string, StorageModel>> All { get { return _models; } }

    /// <summary>The model under a key, null if none.</summary>
    public StorageModel Find(string key)
    {
      StorageModel model;
      return key != null && _models.TryGetValue(key, out model) ? model : null;
    }

    public StorageModel Register(string key, StorageModel model)
    {
      bool known;
      return Register(key, model, out known);
    }

    /// <summary>Registers a model under a key. A model already there with as many slots is kept and
    /// returned instead; otherwise the new one takes the key and gets any contents waiting for it.
    /// Known is true when either happened.</summary>
    public StorageModel Register(string key, StorageModel model, out bool known)
    {
      known = false;
      if (string.IsNullOrEmpty(key) || model == null) return model;

      StorageModel existing;
      // A model with the same slot count keeps its contents across a second registration; a
      // different count replaces it, and the old model's contents are lost.
      if (_models.TryGetValue(key, out existing) && existing != null && existing.Count == model.Count)
      {
        known = true;
        return existing;
      }

      _models[key] = model;
      JToken saved;
      if (_pending.TryGetValue(key, out saved))
      {
        // Removed before the restore, so saved contents are handed over only once.
        _pending.Remove(key);
        model.Restore(saved);
        known = true;
      }
      return model;
    }

    public void Forget(string key)
    {
      // A forgotten model's contents leave the next snapshot too.
      if (key != null) _models.Remove(key);
    }

    /// <summary>Every model's contents, and the waiting contents of those not registered yet.</summary>
    public JObject Snapshot()
    {
      var snapshot = new JObject();
      // Cloned, so changes to the snapshot do not reach the waiting data; a model under the same
      // key is written after it and wins.
      foreach (var waiting in _pending) snapshot[waiting.Key] = waiting.Value.DeepClone();
      foreach (var model in _models) snapshot[model.Key] = model.Value.Snapshot();
      return snapshot;
    }

    /// <summary>Fills the registered models from saved data and keeps the rest waiting for their models.</summary>
    public void Restore(JToken data)
    {
      // Old waiting contents are dropped even when the data is not an object.
      _pending.Clear();
      var saved = data as JObject;
      if (saved == null) return;

      foreach (var entry in saved)
      {
        StorageModel model;
        // Registered models missing from the data keep what they hold.
        if (_models.TryGetValue(entry.Key, out model) && model != null) model.Restore(entry.Value);
        else _pending[entry.Key] = entry.Value;
      }
    }

    public void Clear()
    {
      _models.Clear();
      _pending.Clear();
    }

    /// <summary>The one everything shares.</summary>
    public static readonly ContainerRegistry Shared = new ContainerRegistry();
  }
}

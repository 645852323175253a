using System;
using System.Collections.Generic;

namespace Storage
{
  /// <summary>Which key id and label stand behind each cut, taught as keys are registered, so a cut
  /// can be turned back into its id and the name shown for it.</summary>
  public sealed class KeyNames
  {
    readonly Dictionary<uint, (string Id, string Label)> _byCut = new Dictionary<uint, (string, string)>();
    /// <summary>A named key's cut taught its name.</summary>
    public event Action<uint> Named;

    /// <summary>How many pairs are taught.</summary>
    public int Count { get { return _byCut.Count; } }

    /// <summary>Teaches a key's id and label under its cut and returns the cut, 0 for no key. A cut
    /// already taught with a label keeps it; one taught without a label takes the new pair.</summary>
    public uint Register(string keyId, string label)
    {
      uint cut = KeyRules.Cut(keyId);
      // Blank ids teach nothing.
      if (cut == 0) return 0;

      string id = KeyRules.Normalize(keyId);
      // A null label counts as empty.
      label = label?.Trim() ?? "";

      // A labelled entry is never replaced, even by a different id with the same cut; an
      // unlabelled one is replaced, id and all.
      if (_byCut.TryGetValue(cut, out var known) && !string.IsNullOrEmpty(known.Label)) return cut;

      _byCut[cut] = (id, label);
      // Raised only when a non-empty label is taught.
      if (label.Length > 0) Named?.Invoke(cut);
      return cut;
    }

    /// <summary>The id taught for a cut, null if the cut is not taught.</summary>
    public string IdOf(uint cut) { return _byCut.TryGetValue(cut, out var pair) ? pair.Id : null; }

    /// <summary>A cut's label, empty if the cut is not taught or has none.</summary>
    public string LabelOf(uint cut) { return _byCut.TryGetValue(cut, out var pair) ? pair.Label ?? "" : ""; }

    /// <summary>Every taught pair.</summary>
    public IEnumerable<KeyValuePair<uint, (string Id, string Label)>> All { get { return _byCut; } }

    public void Clear() { _byCut.Clear(); }

    /// <summary>The one everything shares.</summary>
    public static readonly KeyNames Shared = new KeyNames();
  }
}

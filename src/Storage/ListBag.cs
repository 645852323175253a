using System;
using System.Collections.Generic;
using RP.Items;

namespace Storage
{
  /// <summary>A pocket: item rows in list order with a weight cap.</summary>
  public sealed class ListBag : IStoreSide
  {
    readonly IStoreCatalog _catalog;
    readonly List<ItemStack> _rows = new List<ItemStack>();
    int _version;

    /// <summary>A pocket with no items yet.</summary>
    /// <param name="catalog">Weight source.</param>
    /// <param name="maxKg">Weight cap.</param>
    public ListBag(IStoreCatalog catalog, float maxKg = 0f)
    {
      _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
      // A negative cap is clamped to 0.
      MaxKg = Math.Max(0f, maxKg);
    }

    public int Count { get { return _rows.Count; } }
    public bool Fixed { get { return false; } }
    /// <summary>
    /// Out of range gives an empty stack rather than throwing.
    /// </summary>
    public ItemStack this[int index] { get { return index < 0 || index >= _rows.Count ? default : _rows[index]; } }
    public float MaxKg { get; set; }
    public int Version { get { return _version; } }

    /// <summary>Total weight of the held items by the catalog's kg.</summary>
    public float Kg
    {
      get
      {
        float total = 0f;
        // Walks every row and asks the catalog on each read.
        foreach (var held in _rows) total += _catalog.Info(held.Id, held.Tag).Kg * held.Count;
        return total;
      }
    }

    /// <summary>Row index of the stack of an item, -1 if the pocket has none.</summary>
    public int IndexOf(string id, ItemTag tag = default)
    {
      // The tag is part of the identity; the default tag is the plain item.
      for (int row = 0; row < _rows.Count; row++) if (_rows[row].Id == id && _rows[row].Tag == tag) return row;
      return -1;
    }

    /// <summary>How many of an item the pocket holds - 0 counts for none.</summary>
    public int CountOf(string id, ItemTag tag = default)
    {
      int row = IndexOf(id, tag);
      return row >= 0 ? _rows[row].Count : 0;
    }

    /// <summary>A pocket has no fixed slots and no per-item rule, so every item fits whole; the
    /// weight cap is not checked here.</summary>
    public int Fits(string id, ItemTag tag, int n, int slot)
    {
      // Neither the slot nor the weight cap limits what fits.
      return string.IsNullOrEmpty(id) || n <= 0 ? 0 : n;
    }

    /// <summary>Puts the whole count in, onto the row of the same item and tag or a new row at the end.</summary>
    public int Put(string id, ItemTag tag, int n, int slot, string by)
    {
      if (string.IsNullOrEmpty(id) || n <= 0) return 0;

      int row = IndexOf(id, tag);
      // One row per id and tag: a repeat merges into the existing row.
      if (row < 0) _rows.Add(new ItemStack(id, n, tag));
      else _rows[row] = new ItemStack(id, _rows[row].Count + n, tag);

      // The version changes on every put and take, so views such as BagView know to rebuild.
      _version++;
      return n;
    }

    /// <summary>Fluent startup stocking; see <see cref="Put"/> for rules. Returns this.</summary>
    public ListBag Add(string id, int n, ItemTag tag = default)
    {
      Put(id, tag, n, -1, null);
      return this;
    }

    /// <summary>Takes items out of a row, or leaves the pocket as it was.</summary>
    public bool Take(int index, int n, string by, out int notTheirs)
    {
      notTheirs = 0;
      // Asking for more than the row holds takes nothing; n of 0 or less fails.
      if (index < 0 || index >= _rows.Count || n <= 0 || _rows[index].Count < n) return false;

      var row = _rows[index];
      // An emptied row is removed, and every row after it moves up one index.
      if (row.Count == n) _rows.RemoveAt(index);
      else _rows[index] = new ItemStack(row.Id, row.Count - n, row.Tag);

      _version++;
      return true;
    }

    /// <summary>A list has no slots to move rows between.</summary>
    public bool Shift(int from, int to, int n)
    {
      return false;
    }

    public override string ToString()
    {
      return string.Join(", ", _rows);
    }
  }
}

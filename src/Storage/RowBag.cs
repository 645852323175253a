using System;
using RP.Items;

namespace Storage
{
  /// <summary>A store side over a bag's rows handle: each row is one stack, puts and takes go
  /// through the handle, and the weight cap is the handle's limit.</summary>
  public sealed class RowBag<TRow> : IStoreSide
  {
    /// <summary>The handle and its rows.</summary>
    public readonly IBagRows<TRow> Rows;

    public RowBag(IBagRows<TRow> rows)
    {
      Rows = rows ?? throw new ArgumentNullException(nameof(rows));
    }

    public int Count { get { return Rows.Count; } }
    public bool Fixed { get { return false; } }

    public ItemStack this[int index]
    {
      // Out of range gives an empty stack rather than asking the handle.
      get { return index < 0 || index >= Rows.Count ? default : Rows.Stack(Rows.RowAt(index), Rows.CountAt(index)); }
    }

    public float Kg
    {
      get
      {
        float total = 0f;
        for (int row = 0; row < Rows.Count; row++) total += Rows.KgOf(Rows.RowAt(row)) * Rows.CountAt(row);
        return total;
      }
    }

    /// <summary>The handle's weight limit.</summary>
    public float MaxKg { get { return Rows.Limit; } }

    /// <summary>The rows and their counts mixed into one number, which changes when they do.</summary>
    public int Version
    {
      get
      {
        int count = Rows.Count;
        // Equal rows in equal order always give equal numbers; different contents usually differ
        // but can collide, and reordering rows changes the number.
        int version = count * 7919;
        for (int row = 0; row < count; row++)
        {
          var stack = this[row];
          version = version * 31 + (stack.Id != null ? stack.Id.GetHashCode() : 0) * 17
                    + stack.Tag.GetHashCode() * 13 + stack.Count;
        }
        return version;
      }
    }

    /// <summary>The whole count when the handle knows the item, else none.</summary>
    public int Fits(string id, ItemTag tag, int n, int slot)
    {
      // Unknown items fit none; the weight cap is not checked here.
      return n <= 0 || !Rows.Knows(id, tag) ? 0 : n;
    }

    /// <summary>Adds the whole count through the handle, or nothing when the handle does not know the
    /// item or refuses it. The slot is unused - a row has no cell to hold.</summary>
    public int Put(string id, ItemTag tag, int n, int slot, string by)
    {
      // Knows is checked before Add; a refused Add returns 0 with nothing added.
      if (n <= 0 || !Rows.Knows(id, tag) || !Rows.Add(id, tag, n)) return 0;
      return n;
    }

    /// <summary>Takes n from a row through the handle, or nothing.</summary>
    public bool Take(int index, int n, string by, out int notTheirs)
    {
      notTheirs = 0;
      // The count is checked here, so the handle is never asked for more than a row holds.
      if (index < 0 || index >= Rows.Count || n <= 0 || Rows.CountAt(index) < n) return false;
      // The handle removes by its row object, not by index.
      return Rows.Remove(Rows.RowAt(index), n);
    }

    /// <summary>Rows keep the handle's order; nothing moves.</summary>
    public bool Shift(int from, int to, int n) { return false; }
  }
}

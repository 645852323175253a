using System;
using System.Collections.Generic;
using RP.Items;

namespace Storage
{
  /// <summary>A held bag shown as cells that keep their place: each non-empty row of the bag gets one
  /// cell, remembered by its item and which of that item's rows it is, so a row that moves to another
  /// index still shows in the same cell. A row that has gone leaves its cell empty, and new rows get
  /// cells after the rest.</summary>
  public sealed class BagView : IStoreSide
  {
    readonly IStoreSide _bag;
    /// <summary>
    /// _synced stays false until the first Sync, so that Sync runs even when the bag's version
    /// equals the default 0.
    /// </summary>
    int _seen;
    bool _synced;

    readonly List<Cell> _cells = new List<Cell>();
    /// <summary>
    /// Parallel to _cells: the bag row each cell shows, or -1.
    /// </summary>
    readonly List<int> _rowOf = new List<int>();
    /// <summary>Scratch for the rebuild: how many rows of each item were seen so far, the bag row of
    /// each item's nth row, and the cells already placed.</summary>
    readonly Dictionary<(string Id, ItemTag Tag), int> _nth = new Dictionary<(string Id, ItemTag Tag), int>();
    readonly Dictionary<(string Id, ItemTag Tag, int Nth), int> _rows = new Dictionary<(string Id, ItemTag Tag, int Nth), int>();
    readonly HashSet<(string Id, ItemTag Tag, int Nth)> _placed = new HashSet<(string Id, ItemTag Tag, int Nth)>();

    /// <param name="bag">The held bag's side.</param>
    public BagView(IStoreSide bag)
    {
      _bag = bag ?? throw new ArgumentNullException(nameof(bag));
      Sync();
    }

    /// <summary>The bag's own store side.</summary>
    public IStoreSide Real { get { return _bag; } }

    public int Count { get { Sync(); return _cells.Count; } }
    public bool Fixed { get { return false; } }

    public ItemStack this[int index]
    {
      get
      {
        int row = RowOf(index);
        // A cell whose row has gone shows an empty stack.
        return row < 0 ? default : _bag[row];
      }
    }

    public float Kg { get { return _bag.Kg; } }
    public float MaxKg { get { return _bag.MaxKg; } }
    public int Version { get { return _bag.Version; } }

    /// <summary>The bag row a cell shows, -1 once it has left.</summary>
    public int RowOf(int index)
    {
      Sync();
      return index < 0 || index >= _rowOf.Count ? -1 : _rowOf[index];
    }

    /// <summary>The cell a bag row is shown in, -1 if none.</summary>
    public int CellOf(int row)
    {
      Sync();
      return row < 0 ? -1 : _rowOf.IndexOf(row);
    }

    /// <summary>The first cell that still shows a row of an item, -1 if none.</summary>
    public int CellOf(string id, ItemTag tag)
    {
      Sync();
      for (int cell = 0; cell < _cells.Count; cell++)
        if (_rowOf[cell] >= 0 && _cells[cell].Id == id && _cells[cell].Tag == tag) return cell;
      return -1;
    }

    /// <summary>
    /// The slot is ignored; cells are not bag slots, so the bag chooses where items go.
    /// </summary>
    public int Fits(string id, ItemTag tag, int n, int slot) { return _bag.Fits(id, tag, n, -1); }
    public int Put(string id, ItemTag tag, int n, int slot, string by) { return _bag.Put(id, tag, n, -1, by); }

    public bool Take(int index, int n, string by, out int notTheirs)
    {
      notTheirs = 0;
      int row = RowOf(index);
      return row >= 0 && _bag.Take(row, n, by, out notTheirs);
    }

    /// <summary>
    /// Refused, since cell order belongs to the view, not the bag.
    /// </summary>
    public bool Shift(int from, int to, int n) { return false; }

    /// <summary>Rebuilds the cell-to-row map when the bag's version has changed. Each cell is matched
    /// again to the row that is now its item's nth row; new rows get cells at the end.</summary>
    void Sync()
    {
      int version = _bag.Version;
      if (_synced && version == _seen) return;
      _synced = true;
      _seen = version;

      _nth.Clear();
      _rows.Clear();
      _placed.Clear();
      for (int row = 0; row < _bag.Count; row++)
      {
        ItemStack stack = _bag[row];
        // Empty rows get no nth and no cell.
        if (stack.Count <= 0) continue;

        _nth.TryGetValue((stack.Id, stack.Tag), out int nth);
        _nth[(stack.Id, stack.Tag)] = nth + 1;
        // Rows [apple, rope, apple] give apple 0 to row 0, rope 0 to row 1 and apple 1 to row 2;
        // after the first apple goes, apple 0 maps to row 1 and apple 1 to nothing.
        _rows[(stack.Id, stack.Tag, nth)] = row;
      }

      // The cells keep their place and the item they were on, and read the row of theirs that is
      // left; a cell whose row has gone reads -1.
      _rowOf.Clear();
      // Cells are never removed, so the list only grows, and a cell reading -1 shows its item
      // again once that item has an nth row again.
      foreach (var cell in _cells)
      {
        var key = (cell.Id, cell.Tag, cell.Nth);
        _rowOf.Add(_rows.TryGetValue(key, out int held) ? held : -1);
        _placed.Add(key);
      }

      // And the newcomers after them, in the order the bag has them in, so the cells that are
      // already there are not renumbered.
      _nth.Clear();
      for (int row = 0; row < _bag.Count; row++)
      {
        ItemStack stack = _bag[row];
        if (stack.Count <= 0) continue;

        _nth.TryGetValue((stack.Id, stack.Tag), out int nth);
        _nth[(stack.Id, stack.Tag)] = nth + 1;
        if (_placed.Contains((stack.Id, stack.Tag, nth))) continue;

        _cells.Add(new Cell { Id = stack.Id, Tag = stack.Tag, Nth = nth });
        _rowOf.Add(row);
      }
    }

    struct Cell
    {
      public string Id;
      public ItemTag Tag;
      /// <summary>Which of this item's rows in the bag the cell stands for.</summary>
      public int Nth;
    }
  }
}

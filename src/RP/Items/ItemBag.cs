using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Util;

namespace RP.Items
{
  /// Stackable item storage.
  public sealed class ItemBag : IItemStore
  {
    public int MaxSlots { get; set; }

    private readonly Func<string, int> _stackSize;
    private readonly List<ItemStack> _stacks = new List<ItemStack>();

    /// stackSize may be null (everything stacks without limit) or a function
    /// giving an id's stack size; the ItemDefs overload reads it from the
    /// definitions on each call.
    public ItemBag(Func<string, int> stackSize = null, int maxSlots = 0)
    {
      _stackSize = stackSize;
      MaxSlots = maxSlots;
    }

    public ItemBag(ItemDefs defs, int maxSlots = 0)
      : this(defs != null ? defs.MaxStack : (Func<string, int>)null, maxSlots) { }

    public IReadOnlyList<ItemStack> Stacks => _stacks;

    private int Cap(string id)
    {
      // A size function returning 0 or less still allows stacks of 1; without one a stack has no
      // limit.
      return _stackSize != null ? Math.Max(1, _stackSize(id)) : int.MaxValue;
    }

    public int Count(string id)
    {
      int n = 0;
      foreach (ItemStack s in _stacks)
      {
        if (s.Id == id) n += s.Count;
      }
      return n;
    }

    /// How many of an id carry the given tag.
    public int Count(string id, ItemTag tag)
    {
      int n = 0;
      foreach (ItemStack s in _stacks)
      {
        if (s.Id == id && s.Tag == tag) n += s.Count;
      }
      return n;
    }

    public bool HasTool(string id) => Count(id) > 0;

    /// Removes up to count; returns what was actually taken, with the tag each
    /// piece was held under. Untagged stacks go before tagged ones.
    public List<ItemStack> Take(string id, int count, ItemTag? only = null)
    {
      var taken = new List<ItemStack>();
      if (count <= 0) return taken;
      for (int pass = 0; pass < 2 && count > 0; pass++)
      {
        // Walking backward keeps RemoveAt from shifting stacks not yet visited, and takes from the
        // newest stacks first.
        for (int i = _stacks.Count - 1; i >= 0 && count > 0; i--)
        {
          ItemStack s = _stacks[i];
          if (s.Id != id) continue;
          // A specific tag asks for that piece only; anything else takes what
          // is there, the plain loot first unless asked for exactly.
          if (only.HasValue ? s.Tag != only.Value : pass == 0 != s.Tag.IsNone) continue;
          int n = Math.Min(count, s.Count);
          s.Count -= n;
          count -= n;
          // Pieces of one tag from several stacks merge into one entry, e.g. 3 and 4 taken give
          // one stack of 7.
          AddTo(taken, new ItemStack(id, n, s.Tag));
          if (s.Count <= 0) _stacks.RemoveAt(i);
          else _stacks[i] = s;
        }
        if (only.HasValue) break;
      }
      return taken;
    }

    private static void AddTo(List<ItemStack> list, ItemStack st)
    {
      for (int i = 0; i < list.Count; i++)
      {
        if (list[i].Id == st.Id && list[i].Tag == st.Tag)
        {
          ItemStack s = list[i];
          s.Count += st.Count;
          list[i] = s;
          return;
        }
      }
      list.Add(st);
    }

    /// Adds up to count; returns the overflow that didn't fit. A new stack costs
    /// a slot when MaxSlots > 0.
    public int Give(string id, int count, ItemTag tag = default)
    {
      if (string.IsNullOrEmpty(id) || count <= 0) return 0;
      int cap = Cap(id);
      // Existing stacks of the same id and tag fill first. With cap 10 and a stack of 7, giving 15
      // tops it to 10, then opens stacks of 10 and 2.
      for (int i = 0; i < _stacks.Count && count > 0; i++)
      {
        ItemStack s = _stacks[i];
        if (s.Id != id || s.Tag != tag || s.Count >= cap) continue;
        int add = Math.Min(count, cap - s.Count);
        s.Count += add;
        count -= add;
        _stacks[i] = s;
      }
      // MaxSlots of 0 or less means no slot limit; when slots run out, the rest is returned.
      while (count > 0 && (MaxSlots <= 0 || _stacks.Count < MaxSlots))
      {
        int add = Math.Min(count, cap);
        _stacks.Add(new ItemStack(id, add, tag));
        count -= add;
      }
      return count;
    }

    public int Give(ItemStack s) => Give(s.Id, s.Count, s.Tag);

    public void Clear() => _stacks.Clear();

    public float Weight(ItemDefs defs)
    {
      float w = 0;
      foreach (ItemStack s in _stacks) w += defs.WeightOf(s.Id) * s.Count;
      return w;
    }

    /// Snapshot form: an array of [id, count] or [id, count, tag] (embedded into
    /// callers' saves).
    public JArray Snapshot()
    {
      var arr = new JArray();
      foreach (ItemStack s in _stacks)
      {
        arr.Add(s.Tag.IsNone ? new JArray(s.Id, s.Count) : new JArray(s.Id, s.Count, s.Tag.ToString()));
      }
      return arr;
    }

    public void Restore(JToken data)
    {
      _stacks.Clear();
      if (!(data is JArray arr)) return;
      foreach (JToken t in arr)
      {
        if (!(t is JArray a) || a.Count < 2) continue;
        // Saved stacks come back as written, not merged or capped to the stack size; rows shorter
        // than two are skipped.
        _stacks.Add(new ItemStack((string)a[0], (int)a[1], a.Count > 2 ? ItemTag.Parse((string)a[2]) : ItemTag.None));
      }
    }

    /// Wire form: count, then (id, count, tag) per stack, ids through the given
    /// table.
    public void Write(ByteWriter w, IdTable ids)
    {
      w.VarU((ulong)_stacks.Count);
      foreach (ItemStack s in _stacks)
      {
        ids.Write(w, s.Id);
        w.VarU((ulong)s.Count);
        s.Tag.Write(w);
      }
    }

    public void Read(ByteReader r, IdTable ids)
    {
      _stacks.Clear();
      // Checked casts make counts beyond int range throw rather than wrap negative.
      int n = checked((int)r.VarU());
      for (int i = 0; i < n; i++)
      {
        string id = ids.Read(r);
        int count = checked((int)r.VarU());
        var tag = ItemTag.Read(r);
        _stacks.Add(new ItemStack(id, count, tag));
      }
    }
  }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modding.Bench.Flow
{
  /// <summary>
  /// Lays a graph out the Sugiyama way: make it acyclic, rank the nodes, order each rank to cross as few
  /// edges as possible, and place the ranks left to right. The widths and heights are the nodes' own,
  /// because they differ in this editor.
  /// </summary>
  public static class Tidy
  {
    /// <summary>
    /// The gap between neighbouring boxes in a rank.
    /// </summary>
    public const float NodeSep = 40f;

    /// <summary>
    /// The gap between the widest box of a rank and the next rank.
    /// </summary>
    public const float RankSep = 110f;

    /// <summary>
    /// Lays the boxes out and returns the top left corner of each, snapped to whole pixels; each edge is
    /// a <c>(From, To)</c> pair of indices into the boxes.
    /// </summary>
    public static Vector2[] Layout(IReadOnlyList<Rect> boxes, IReadOnlyList<(int, int)> edges, int sweeps = 12)
    {
      var n = boxes.Count;
      var positions = new Vector2[n];

      if (n == 0)
        return positions;

      var items = new List<Item>(n);

      for (int i = 0; i < n; i++)
        items.Add(new Item { Index = i, W = boxes[i].width, H = boxes[i].height });

      var seen = new HashSet<long>();
      var edge = new List<(int, int)>();

      foreach (var e in edges)
      {
        var (a, b) = e;

        // Keeps only edges between two distinct in-range boxes, once per ordered pair. The key a *
        // n + b is unique because both indices are below n, and it is a long so it cannot
        // overflow.
        if (a != b && a >= 0 && b >= 0 && a < n && b < n && seen.Add((long)a * n + b))
          edge.Add((a, b));
      }

      var state = new int[n];
      var outs = new List<int>[n];

      for (int i = 0; i < n; i++)
        outs[i] = new List<int>();

      foreach (var (a, b) in edge)
        outs[a].Add(b);

      var back = new HashSet<long>();

      // The cycle break, walked from the unfed nodes first and then top to bottom, so an input node
      // lands in the first rank the way most would expect.
      var order = new List<int>();
      var fed = new bool[n];

      foreach (var (_, b) in edge)
        fed[b] = true;

      for (int i = 0; i < n; i++)
        order.Add(i);

      // False sorts before true, so boxes with no incoming edge come first, then the rest by their
      // current y, highest on screen first.
      order.Sort((a, b) => fed[a] != fed[b] ? fed[a].CompareTo(fed[b]) : boxes[a].y.CompareTo(boxes[b].y));

      foreach (var r in order)
      {
        if (state[r] == 0)
          Visit(r);
      }

      // Depth-first walk where state 0 is unvisited, 1 is on the current path and 2 is finished.
      // An edge back to a node still on the path closes a cycle and is recorded for reversal.
      void Visit(int v)
      {
        state[v] = 1;

        foreach (var w in outs[v])
        {
          if (state[w] == 1)
            back.Add((long)v * n + w);
          else if (state[w] == 0)
            Visit(w);
        }

        state[v] = 2;
      }

      foreach (var (a, b) in edge)
      {
        // Back edges are turned around so the graph is acyclic. If a -> b and b -> a both exist,
        // one is reversed onto the other, and the Contains check keeps that from becoming a
        // duplicate link.
        var reversed = back.Contains((long)a * n + b);
        var from = items[reversed ? b : a];
        var to = items[reversed ? a : b];

        if (!from.Outs.Contains(to))
        {
          from.Outs.Add(to);
          to.Ins.Add(from);
        }
      }

      Rank(items);

      var layers = Layers(items);

      Order(layers, sweeps);
      Stack(layers);

      // Each rank's left edge, placed right of the widest box in the rank before.
      var rankX = 0f;
      var column = new Dictionary<int, float>();

      for (int i = 0; i < layers.Count; i++)
      {
        column[i] = rankX;

        var wide = 0f;

        foreach (var it in layers[i])
          wide = Math.Max(wide, it.W);

        rankX += wide + RankSep;
      }

      // Each box placed relative to the top left of the boxes as given, rounded to whole pixels.
      var top = float.MaxValue;

      // Dummies count here too, so a dummy above every box can set the top edge.
      foreach (var it in items)
        top = Math.Min(top, it.Y - it.H / 2);

      var origin = float.MaxValue;
      var baseline = float.MaxValue;

      foreach (var r in boxes)
      {
        origin = Math.Min(origin, r.x);
        baseline = Math.Min(baseline, r.y);
      }

      // The highest top edge lands on the smallest given y. With baseline 200, top -15 and a box
      // whose top is at 45, the box goes to 200 + 60 = 260.
      foreach (var it in items)
      {
        // Dummies have Index -1 and get no position.
        if (!it.Dummy)
          positions[it.Index] = new Vector2(
            Mathf.Round(origin + column[it.Rank]),
            Mathf.Round(baseline + it.Y - it.H / 2 - top));
      }

      return positions;
    }

    // Longest path from the sources, then each node pulled toward its successors where there is room,
    // which shortens long edges.
    static void Rank(List<Item> items)
    {
      var order = Topological(items);

      foreach (var it in order)
        it.Rank = 0;

      foreach (var it in order)
      {
        foreach (var src in it.Ins)
          it.Rank = Math.Max(it.Rank, src.Rank + 1);
      }

      for (int pass = 0; pass < 4; pass++)
      {
        var moved = false;

        // Runs from the end of the topological order, so every successor has already been moved in
        // this pass. A node only ever moves later, and never past one rank before its nearest
        // successor, so every edge still spans at least one rank. Sinks are skipped and stay where
        // the longest path put them.
        for (int i = order.Count - 1; i >= 0; i--)
        {
          var it = order[i];

          if (it.Outs.Count == 0)
            continue;

          var least = int.MaxValue;

          foreach (var dst in it.Outs)
            least = Math.Min(least, dst.Rank - 1);

          if (least > it.Rank)
          {
            it.Rank = least;
            moved = true;
          }
        }

        if (!moved)
          break;
      }
    }

    // Downstream order, root first; the graph has been made acyclic so this always reaches all of it.
    static List<Item> Topological(List<Item> items)
    {
      var waiting = new Dictionary<Item, int>();
      var queue = new Queue<Item>();
      var listed = new List<Item>(items.Count);

      foreach (var it in items)
      {
        waiting[it] = it.Ins.Count;

        if (it.Ins.Count == 0)
          queue.Enqueue(it);
      }

      while (queue.Count > 0)
      {
        var it = queue.Dequeue();

        listed.Add(it);

        foreach (var dst in it.Outs)
        {
          // The graph is acyclic, so every node's count of unlisted predecessors reaches zero
          // once, and the node is queued exactly once.
          if (--waiting[dst] == 0)
            queue.Enqueue(dst);
        }
      }

      return listed;
    }

    // The items sorted into ranks, each edge longer than one rank broken into a chain of dummies, one in
    // each rank in between.
    static List<List<Item>> Layers(List<Item> items)
    {
      var deepest = 0;

      foreach (var it in items)
        deepest = Math.Max(deepest, it.Rank);

      var layers = new List<List<Item>>();

      for (int i = 0; i <= deepest; i++)
        layers.Add(new List<Item>());

      // Both are copied because dummies are added to items and links are removed from Outs while
      // the loop runs. An edge from rank 1 to rank 4 becomes 1 -> dummy(2) -> dummy(3) -> 4.
      foreach (var it in items.ToArray())
      {
        foreach (var dst in it.Outs.ToArray())
        {
          if (dst.Rank - it.Rank <= 1)
            continue;

          it.Outs.Remove(dst);
          dst.Ins.Remove(it);

          var prior = it;

          for (int rank = it.Rank + 1; rank < dst.Rank; rank++)
          {
            var dummy = new Item { Index = -1, Dummy = true, Rank = rank, W = 0, H = 0 };

            prior.Outs.Add(dummy);
            dummy.Ins.Add(prior);
            items.Add(dummy);
            prior = dummy;
          }

          prior.Outs.Add(dst);
          dst.Ins.Add(prior);
        }
      }

      foreach (var it in items)
        layers[it.Rank].Add(it);

      foreach (var l in layers)
      {
        for (int i = 0; i < l.Count; i++)
          l[i].Order = i;
      }

      return layers;
    }

    // Barycentres down then up, the fewest crossings seen kept; the crossing count grows like the square
    // of the edges between two ranks.
    static void Order(List<List<Item>> layers, int sweeps)
    {
      var least = Crossings(layers);
      var kept = Snapshot(layers);

      // Stops early once no edge crosses. Downward passes sort ranks 1..last against their Ins,
      // and upward passes sort ranks last-1..0 against their Outs.
      for (int pass = 0; pass < sweeps && least > 0; pass++)
      {
        var downward = pass % 2 == 0;

        for (int r = 1; r < layers.Count; r++)
        {
          var rank = downward ? r : layers.Count - 1 - r;

          Barycentre(layers[rank], downward);
        }

        var count = Crossings(layers);

        if (count < least)
        {
          least = count;
          kept = Snapshot(layers);
        }
      }

      // The snapshot shares its items with the working layers, and the later sweeps have
      // overwritten Order, so Order is rebuilt from the kept positions.
      for (int i = 0; i < layers.Count; i++)
      {
        layers[i].Clear();
        layers[i].AddRange(kept[i]);

        for (int j = 0; j < layers[i].Count; j++)
          layers[i][j].Order = j;
      }

      // Measured toward the nodes the rank is drawn against.

      void Barycentre(List<Item> rank, bool towardIns)
      {
        foreach (var it in rank)
        {
          var refs = towardIns ? it.Ins : it.Outs;

          // A node with no neighbour on that side keeps its current index as its sort key.
          if (refs.Count == 0)
            continue;

          var sum = 0f;

          foreach (var r in refs)
            sum += r.Order;

          it.Order = sum / refs.Count;
        }

        rank.Sort((a, b) => a.Order.CompareTo(b.Order));

        for (int i = 0; i < rank.Count; i++)
          rank[i].Order = i;
      }
    }

    static List<List<Item>> Snapshot(List<List<Item>> layers)
    {
      var copy = new List<List<Item>>(layers.Count);

      foreach (var l in layers)
        copy.Add(new List<Item>(l));

      return copy;
    }

    static int Crossings(List<List<Item>> layers)
    {
      var count = 0;
      var pairs = new List<(float, float)>();

      for (int r = 0; r + 1 < layers.Count; r++)
      {
        pairs.Clear();

        foreach (var it in layers[r])
        {
          foreach (var dst in it.Outs)
            pairs.Add((it.Order, dst.Order));
        }

        for (int i = 0; i < pairs.Count; i++)
        {
          for (int j = i + 1; j < pairs.Count; j++)
          {
            // Two edges cross only when their ends are in opposite order. For (0, 1) and (1, 0)
            // the product is -1. Edges that share an end give 0 and are not counted.
            if ((pairs[i].Item1 - pairs[j].Item1) * (pairs[i].Item2 - pairs[j].Item2) < 0)
              count++;
          }
        }
      }

      return count;
    }

    // Each rank stacked in order, apart by the boxes' own heights; then eight passes pull each node
    // toward the mean of its neighbours without letting boxes overlap.
    static void Stack(List<List<Item>> layers)
    {
      foreach (var l in layers)
      {
        var y = 0f;

        // Heights 60 and 80 give centres 30 and 60 + 40 + 40 = 140.
        foreach (var it in l)
        {
          it.Y = y + it.H / 2;
          y += it.H + NodeSep;
        }
      }

      for (int pass = 0; pass < 8; pass++)
      {
        var downward = pass % 2 == 0;

        for (int r = 0; r < layers.Count; r++)
        {
          var l = layers[downward ? r : layers.Count - 1 - r];
          var mean = new float[l.Count];

          for (int i = 0; i < l.Count; i++)
          {
            var it = l[i];
            var sum = 0f;
            var refs = 0;

            foreach (var ref_ in it.Ins)
            {
              sum += ref_.Y;
              refs++;
            }

            foreach (var ref_ in it.Outs)
            {
              sum += ref_.Y;
              refs++;
            }

            mean[i] = refs > 0 ? sum / refs : it.Y;
          }

          var up = new float[l.Count];
          var down = new float[l.Count];

          // The gaps kept once from each end of the rank, and the two results averaged.

          for (int i = 0; i < l.Count; i++)
            up[i] = i == 0 ? mean[i] : Math.Max(mean[i], up[i - 1] + Gap(l[i - 1], l[i]));

          // The up pass keeps each box at least a gap below the one above it. The down pass keeps
          // each box at least a gap above the one below it.
          for (int i = l.Count - 1; i >= 0; i--)
            down[i] = i == l.Count - 1 ? mean[i] : Math.Min(mean[i], down[i + 1] - Gap(l[i], l[i + 1]));

          for (int i = 0; i < l.Count; i++)
            l[i].Y = (up[i] + down[i]) / 2;

          // The average can still let two boxes overlap, so they are pushed apart.

          for (int i = 1; i < l.Count; i++)
            l[i].Y = Math.Max(l[i].Y, l[i - 1].Y + Gap(l[i - 1], l[i]));
        }
      }
    }

    // Half of each height plus NodeSep; a dummy, where little is drawn, takes a smaller gap.
    static float Gap(Item a, Item b)
    {
      // Heights 60 and 80 give 30 + 40 + 40 = 110. A dummy (height 0) next to a box of height 80
      // gives 0 + 40 + 20 = 60.
      return a.H / 2 + b.H / 2 + (a.Dummy || b.Dummy ? 20f : NodeSep);
    }

    sealed class Item
    {
      public readonly List<Item> Ins = new List<Item>();
      public readonly List<Item> Outs = new List<Item>();
      public int Index;
      public float W, H;
      public int Rank;
      public float Order;
      public float Y;
      public bool Dummy;
    }
  }
}

using System;
using System.Collections.Generic;

namespace RP.Mining
{
  /// <summary>
  /// A miner that plays by itself: walk down the shaft, head out along the
  /// bottom, dig ore and tunnel ahead, prop the roof where needed, then walk
  /// back, climb out and leave — issuing the same commands a player would.
  /// </summary>
  public sealed class MineAutopilot
  {
    public readonly int Actor;
    public Phase Now { get; private set; }
    public int Dug { get; private set; }
    public int Cells = 24;          // cells dug before heading back
    public int FullPermille = 800;  // go up when carrying 80% of the load limit

    public MineAutopilot(int actor) { Actor = actor; }

    // send a move or dig command only when it differs from the last one sent
    int _moveX, _moveY = 99, _lastX = int.MinValue;
    int _digging = -1;
    int _still, _waited, _base = -1;
    /// <summary>
    /// _moveY starts at 99 so the first Move is always sent; _digging starts at -1 so no stop is
    /// sent before any dig.
    /// </summary>
    void Move(List<MineCommand> into, int x, int y)
    { if (x == _moveX && y == _moveY) return; _moveX = x; _moveY = y; into.Add(MineCommand.Move(Actor, x, y)); }
    void Dig(List<MineCommand> into, int cell)
    { if (cell == _digging) return; _digging = cell; into.Add(cell >= 0 ? MineCommand.Dig(Actor, cell) : MineCommand.StopDig(Actor)); }

    public void Step(MineSim sim, List<MineCommand> into)
    {
      var m = sim.Get(Actor);
      if (m == null) { Now = Phase.Done; return; }
      // The baseline is taken on the first step, so Dug counts only cells dug since this autopilot
      // started.
      if (_base < 0) _base = sim.DugToday(Actor);
      Dug = Math.Max(0, sim.DugToday(Actor) - _base);

      // Cells are 128 units wide; Floor keeps negative X in the right cell, e.g. -1 gives -1.
      int cell = 128;
      int tx = (int)Math.Floor(m.X / (double)cell);
      sim.Box(m.X, m.Y, out _, out int ty, out int fx, out int faceBottom);
      int footCell = ShaftFoot(sim);
      // Permille compare in integers: with a limit of 10000 g, carrying starts at 8000 g.
      bool carrying = m.Load.Grams * 1000 >= sim.LoadLimit(m) * FullPermille;

      switch (Now)
      {
        case Phase.Down:
          Dig(into, -1);
          Move(into, Toward(m.X, sim.MouthX * cell + cell / 2), 1);
          // Leaves the shaft once below the foot cell and standing or on a ladder.
          if (m.Y >= (footCell + 1) * cell && !InAir(m)) Now = Phase.Out;
          break;

        case Phase.Out:
          Dig(into, -1);
          Move(into, 1, 0);
          // walk until progress stalls for three steps, then work there
          if (m.X == _lastX) _still++; else _still = 0;
          _lastX = m.X;
          if (_still >= 3) { _still = 0; Now = carrying || Dug >= Cells ? Phase.Back : Phase.Dig; }
          break;

        case Phase.Dig:
          Move(into, 0, 0);
          int feet = sim.FeetCell(m);
          // A prop is placed when the feet cell is open, has bit 16 clear, is farther from support
          // than the roof holds, and the miner is grounded.
          if (Cell.Open(sim.RawCell(feet)) && (sim.RawCell(feet) & 16) == 0
            && sim.SupportDistance(feet) > sim.RoofHolds(feet) && m.Grounded)
          {
            if (m.Props <= 0) { Now = Phase.Back; break; }
            // Place goes out only when _waited was 0. On the next step _waited is 1, so it falls
            // through, is reset and digging goes on; a roof still unpropped is tried again on the
            // step after.
            if (_waited++ == 0) { into.Add(MineCommand.Place(Actor, feet, HandItem.Prop)); break; }
          }
          _waited = 0;
          if (carrying || Dug >= Cells) { Now = Phase.Back; break; }
          // ore first, tunnel ahead when there is none
          int oreUnder = sim.In(tx, ty - 1) ? sim.Index(tx, ty - 1) : -1;
          if (oreUnder >= 0 && Cell.IsOre(Cell.Kind(sim.MaskedCell(oreUnder))) && Cell.Kind(sim.MaskedCell(oreUnder)) != CellKind.ClayPocket)
          { Dig(into, oreUnder); break; }
          int next = -1;
          for (int row = ty; row <= faceBottom && next < 0; row++)
          {
            int c = sim.In(fx + 1, row) ? sim.Index(fx + 1, row) : -1;
            // This break only leaves the loop; the Phase check below sees Back and skips digging.
            if (c < 0 || Cell.Kind(sim.RawCell(c)) == CellKind.Bedrock) { Now = Phase.Back; break; }
            if (!Cell.Open(sim.RawCell(c))) next = c;
          }
          // With nothing solid ahead, walk out again.
          if (Now == Phase.Dig) { if (next >= 0) Dig(into, next); else { Dig(into, -1); Now = Phase.Out; } }
          break;

        case Phase.Back:
          Dig(into, -1);
          int mouthX = sim.MouthX * cell + cell / 2;
          // Within 8 units of the mouth centre, start climbing.
          if (Math.Abs(m.X - mouthX) <= 8) { Move(into, 0, -1); Now = Phase.Up; }
          else Move(into, Toward(m.X, mouthX), 0);
          break;

        case Phase.Up:
          Move(into, 0, -1);   // hold the ladder
          if (sim.AtMouth(m) && m.Grounded) { Move(into, 0, 0); Now = Phase.Leave; }
          break;

        case Phase.Leave:
          into.Add(MineCommand.Leave(Actor));
          Now = Phase.Done;
          break;
      }
    }

    // move sideways only when more than 8 units off — the deadband keeps a
    // downward ladder press from turning into a walk
    static int Toward(int from, int to) => Math.Abs(to - from) > 8 ? Math.Sign(to - from) : 0;
    static bool InAir(MineSim.Miner m) => !m.Grounded && !m.OnLadder;

    // step down from below the mouth while the cell beneath is still open
    static int ShaftFoot(MineSim sim)
    {
      int c = sim.MouthBottom + 1;
      while (sim.In(sim.MouthX, c + 1) && (sim.RawCell(sim.MouthX, c + 1) & 32) != 0) c++;
      return c;
    }

    public enum Phase { Down, Out, Dig, Back, Up, Leave, Done }
  }
}

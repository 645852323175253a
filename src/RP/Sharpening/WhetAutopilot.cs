using System;
using System.Collections.Generic;

namespace RP.Sharpening
{
  /// <summary>
  /// Plays the whetting minigame by producing a WhetHands each step; Flubs keys a deliberate
  /// mistake to the number of strokes made so far.
  /// </summary>
  public sealed class WhetAutopilot
  {
    Rng _rng;
    int _strokes;
    double _at; WhetFlub _flub;

    public float Jitter = 0.03f, Hands = 7f;
    public readonly Dictionary<int, WhetFlub> Flubs = new();
    float _aim = 3f; int _planned = -1;

    public WhetAutopilot(ulong seed = 7) { _rng = new(seed); }

    public WhetHands Step(WhetSim sim, float dt)
    {
      var have = new WhetHands();
      float want = float.IsNaN(sim.Target) ? sim.Tilt : sim.Target;
      var fl = Flubs.TryGetValue(_strokes, out var f) ? f : WhetFlub.None;
      if (fl == WhetFlub.Steep) want += 9.5f;
      else if (fl == WhetFlub.Flat) want -= 9.5f;
      // Frame-rate independent smoothing toward the wanted tilt: with Hands 7 and dt 0.1 about
      // half the gap closes per step.
      _aim += (want - _aim) * (1 - (float)Math.Exp(-Hands * dt));
      have.Aim = _aim;

      switch (sim.Phase)
      {
        case WhetPhase.AwaitFlip: have.Flip = sim.Clock - sim.PhaseAt > .5; _planned = -1; break;
        case WhetPhase.Done: have.Leave = sim.Clock - sim.PhaseAt > 1.4; _planned = -1; break;
        case WhetPhase.Strokes:
          int due = sim.NextBeat; if (due < 0) break;
          // The stroke time is fixed once per beat and kept until the stroke fires, so jitter is
          // drawn once, not every frame. A time already past at the last step was missed and is
          // drawn again.
          if (_planned < 0 || sim.Clock - dt >= _at)
          {
            _planned = due; _flub = fl;
            float off = fl switch
            {
              WhetFlub.Late => .20f,
              WhetFlub.Early => -.20f,
              WhetFlub.Skid => sim.Interval * .5f,
              _ => ((float)_rng.NextDouble() * 2f - 1f) * Jitter,
            };
            _at = sim.BeatTime(due) + off;
          }
          // Clearing _planned lets the next beat be planned on a later step.
          if (sim.Clock >= _at) { have.Stroke = true; _strokes++; _planned = -1; }
          break;
        default: _planned = -1; break;
      }
      return have;
    }
  }
}

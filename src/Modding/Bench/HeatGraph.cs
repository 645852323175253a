using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    // The rifle panel's picture of what it's doing to the barrel: a
    // curve over the next few seconds, with the red part where the
    // rifle shuts itself off. Playing with the rifle's knobs on top of
    // it is a better lesson than three paragraphs of text.
    //
    // It's its own small simulation, because what the curve shows is
    // the future and the real thing can't be asked one.

    public sealed class HeatGraph : VisualElement
    {
        public const float Step = 1f / 120f;
        private const float Longest = 30f;

        public struct Run
        {
            public List<float> Heat;
            public List<bool> Shut;
            public int Shots;
            public float LockAt;
            public float Locked;
            // How long it sits out once it's shut off (the whole duration
            // at 0% cooling).
            public float Cold;
            // How much of the graph's time this run needs - they differ
            // between runs, so the curve doesn't crush the short ones.
            public float Window;
        }

        private Run _run;
        private float _unlock;
        private readonly Label _time;

        public HeatGraph()
        {
            AddToClassList("b-heatgraph");
            generateVisualContent += Draw;
            _time = new Label();
            _time.AddToClassList("b-heat-time");
            _time.pickingMode = PickingMode.Ignore;
            Add(_time);
        }

        public void Show(Run run, float unlockAt)
        {
            _run = run;
            _unlock = unlockAt;
            // One decimal under ten seconds, so 6 s reads "6.0 s" and 11 s reads "11 s".
            _time.text = run.Window.ToString(run.Window < 10 ? "0.0" : "0") + " s";
            MarkDirtyRepaint();
        }

        // What the rifle does over `Longest`:
        //  - `perMinute` at 0 isn't fast fire, it's one shot a minute.
        //  - `unlockAt` is where the shut-off ends; `cooling` 0 is "the
        //    gun stays shut forever" (`Locked` goes to infinity), which
        //    the caller draws as a cut-off curve that never falls.
        public static Run Simulate(float perShot, float cooling, float coolDelay,
            float unlockAt, float ventBoost, float perMinute)
        {
            var run = new Run
            {
                Heat = new List<float>(),
                Shut = new List<bool>(),
                Shots = -1,
                LockAt = -1,
                Locked = float.PositiveInfinity,
            };
            // Clamped to at least one shot a minute, so zero or negative rates give a 60 s
            // interval; 600 per minute gives 0.1 s.
            float interval = 60f / Mathf.Max(1f, perMinute);
            float heat = 0f;
            float since = 99f;   // long since any shot
            float nextShot = 0f;
            float shutFrom = -1f;
            bool shut = false;
            int shots = 0;

            for (float t = 0f; t < Longest; t += Step)
            {
                if (!shut && t >= nextShot)
                {
                    shots++;
                    since = 0f;
                    nextShot = t + interval;
                    // Heat is capped at 1, and reaching 1 shuts the gun, so a perShot of 1 or more
                    // shuts it on the first shot.
                    heat = Mathf.Min(1f, heat + perShot);
                    if (heat >= 1f)
                    {
                        shut = true;
                        shutFrom = t;
                        // Shots and LockAt keep only the first shut-off; -1 means it never
                        // happened within the 30 s.
                        if (run.Shots < 0) { run.Shots = shots; run.LockAt = t; }
                    }
                }
                since += Step;
                // Cooling waits coolDelay after the last shot, and runs faster while shut: cooling
                // 0.5 with ventBoost 1 drains 1 per second.
                if (since >= coolDelay && heat > 0f)
                {
                    heat = Mathf.Max(0f, heat - cooling *
                        (shut ? 1f + ventBoost : 1f) * Step);
                }
                if (shut && heat <= unlockAt)
                {
                    shut = false;
                    // `max`, so the graph can't record a shot the gun
                    // only thinks it was ready for.
                    nextShot = Mathf.Max(nextShot, t);
                    // Only the first lockout's length is kept.
                    if (float.IsInfinity(run.Locked)) run.Locked = t - shutFrom;
                }

                // One sample per Step, so sample i sits at i/120 s, about 3600 samples in all.
                run.Heat.Add(heat);
                run.Shut.Add(shut);
            }

            // Lockout plus the time to drain from unlockAt to zero at the base rate: Locked 2,
            // unlockAt 0.4 and cooling 0.2 give 4 s.
            run.Cold = cooling > 0 && !float.IsInfinity(run.Locked)
                ? run.Locked + unlockAt / cooling
                : float.PositiveInfinity;
            // Everything worth seeing has happened by the time both
            // things have; a gun that's cool (or one that never shuts
            // off) doesn't need the whole window between, and
            // compressing it crushes the heat curve.
            run.Window = run.Shots < 0 ? 6f
                : float.IsInfinity(run.Locked) ? Mathf.Clamp(run.LockAt * 1.5f + 1f, 2f, Longest)
                : Mathf.Clamp((run.LockAt + run.Locked) * 2.2f, 2f, Longest);
            // Window examples: a gun that never shuts gets 6 s; one shut at 4 s that never unlocks
            // gets 7 s; one shut at 3 s for 2 s gets 11 s.
            return run;
        }

        private void Draw(MeshGenerationContext mgc)
        {
            // Nothing is drawn until Show has supplied a run; the default Run has no lists.
            if (_run.Heat == null || _run.Heat.Count == 0) return;
            var p = mgc.painter2D;
            var r = contentRect;
            float w = r.width - 8f;
            float h = r.height - 8f;
            // Only the window's share of the samples is drawn, so a 6 s window uses 720.
            int samples = Mathf.Min(_run.Heat.Count,
                Mathf.CeilToInt(_run.Window / Step));

            // Sample 0 sits on the left inset and the last shown sample on the right; Max guards
            // the division when only one sample is shown.
            float X(int o) { return 4f + o / (float)Mathf.Max(1, samples - 1) * w; }
            // Heat up, cold down - the axis reads the way the meter does.
            float Y(float heat) { return 4f + (1f - heat) * h; }

            // The red part: where the gun won't fire. A red rectangle
            // for every stretch of shut, not one drawn with the line -
            // the line staying put while the ground goes red is the
            // part that has to be readable.
            p.fillColor = new Color(0.85f, 0.25f, 0.2f, 0.18f);
            int i = 0;
            while (i < samples)
            {
                if (!_run.Shut[i]) { i++; continue; }
                int from = i;
                while (i < samples && _run.Shut[i]) i++;
                // The band spans from the first to the last shut sample of the stretch.
                float x0 = X(from), x1 = X(i - 1);
                p.BeginPath();
                p.MoveTo(new Vector2(x0, 4f));
                p.LineTo(new Vector2(x1, 4f));
                p.LineTo(new Vector2(x1, 4f + h));
                p.LineTo(new Vector2(x0, 4f + h));
                p.ClosePath();
                p.Fill();
            }

            // Seconds, and where the gun is cold again.
            p.lineWidth = 1f;
            p.strokeColor = new Color(0.55f, 0.58f, 0.62f, 0.35f);
            // A tick for each whole second inside the window, so a 6 s window gets ticks at 1 to
            // 5.
            for (int sec = 1; sec < _run.Window; sec++)
            {
                // Rounded and offset by half a pixel, so a 1px line lands on one pixel column
                // instead of smearing over two.
                float x = Mathf.Round(4f + sec / _run.Window * w) + 0.5f;
                p.BeginPath();
                p.MoveTo(new Vector2(x, r.height - 4f - 4f));
                p.LineTo(new Vector2(x, r.height - 4f));
                p.Stroke();
            }
            float coldY = Mathf.Round(Y(_unlock)) + 0.5f;
            p.strokeColor = new Color(0.71f, 0.64f, 0.49f, 0.7f);
            // The unlock level as a dashed line, 4px on and 4px off, with the last dash cut at the
            // right edge.
            for (float x = 4f; x < 4f + w; x += 8f)
            {
                p.BeginPath();
                p.MoveTo(new Vector2(x, coldY));
                p.LineTo(new Vector2(Mathf.Min(x + 4f, 4f + w), coldY));
                p.Stroke();
            }

            // The curve, with a fill under it.
            // Covers the curve to the *floor*, not to its own lowest
            // point: the orange never reaches the ground (heat bottoms
            // out just above it), so an area that tracked the curve left
            // a strip of grey graph showing through between the fill and
            // the axis.
            int step = Mathf.Max(1, Mathf.FloorToInt(samples / Mathf.Max(1f, w * 2f)));
            p.fillColor = new Color(1f, 0.5f, 0.18f, 0.16f);
            p.BeginPath();
            p.MoveTo(new Vector2(X(0), Y(0f)));
            for (int o = 0; o < samples; o += step)
                p.LineTo(new Vector2(X(o), Y(_run.Heat[o])));
            // The stride can step past the last sample, so it is added explicitly to reach the
            // right edge.
            p.LineTo(new Vector2(X(samples - 1), Y(_run.Heat[samples - 1])));
            p.LineTo(new Vector2(X(samples - 1), Y(0f)));
            p.ClosePath();
            p.Fill();

            p.lineWidth = 1.5f;
            p.lineJoin = LineJoin.Round;
            p.strokeColor = new Color(1f, 0.58f, 0.25f);
            p.BeginPath();
            p.MoveTo(new Vector2(X(0), Y(_run.Heat[0])));
            for (int o = step; o < samples; o += step)
                p.LineTo(new Vector2(X(o), Y(_run.Heat[o])));
            p.LineTo(new Vector2(X(samples - 1), Y(_run.Heat[samples - 1])));
            p.Stroke();
        }
    }
}

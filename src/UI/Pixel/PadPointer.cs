/*
 * Moves a float pointer inside a screen of the given size, either with an analog stick or by
 * jumping between target points. The stick Step turns tilt into speed through a power curve and a
 * full-tilt boost, slows near a target and, once the stick is released, eases onto a close one.
 * Follow puts the pointer on the real mouse instead, and Scroll reports how far the pointer
 * presses into each screen edge.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UI.Pixel
{
    public struct PadPointer
    {
        public Vector2 At;

        public PadPointer(Vector2 at)
        {
            At = at;
            _fullFor = 0f;
        }

        public Vector2Int Pixel => new(Mathf.RoundToInt(At.x), Mathf.RoundToInt(At.y));

        public const float Slow = 0.08f, Fast = 0.9f, Curve = 2.2f;
        public const float Boost = 1.6f, BoostAfter = 0.35f, BoostRamp = 0.4f, BoostTilt = 0.9f;
        public const float Sticky = 0.45f, StickyRadius = 6f, StickyTilt = 0.6f;
        public const float SnapRadius = 10f, SnapTime = 0.08f;
        public const float EdgeBand = 0.08f;
        public const float Across = 2.5f;

        /// <summary>
        /// Seconds the stick has stayed above the Fast tilt; any lower tilt, a release or Follow
        /// resets it.
        /// </summary>
        private float _fullFor;

        public void Step(Vector2 stick, float dt, Vector2Int size, IReadOnlyList<Vector2Int> targets)
        {
            float mag = Mathf.Min(1f, stick.magnitude);
            if (mag > 0f)
            {
                _fullFor = mag > Fast ? _fullFor + dt : 0f;
                float boost = 1f + StickyTilt * Mathf.Clamp01((_fullFor - BoostAfter) / BoostRamp);
                // Speed in pixels per second scales with screen height: full tilt on a 180-pixel
                // screen gives 180 × (0.08 + 0.82) = 162, and half tilt gives about 46 since
                // 0.5^2.2 ≈ 0.22. The factor above rises from 1 to 1.6 between 0.35 and 0.75
                // seconds of full tilt.
                float speed = size.y * (Slow + (Fast - Slow) * Mathf.Pow(mag, Curve)) * boost;
                // Light tilt within 6 pixels of a target cuts speed to 45 percent.
                if (mag < StickyTilt && Nearest(targets, StickyRadius, out _))
                    speed *= Sticky;
                At += new Vector2(stick.x, -stick.y) / stick.magnitude * speed * dt;
            }
            else
            {
                _fullFor = 0f;
                if (Nearest(targets, SnapRadius, out Vector2 near))
                    At = Vector2.MoveTowards(At, near, SnapRadius / SnapTime * dt);
            }
            At = Clamp(At, size);
        }

        public void Follow(Vector2Int mouse, Vector2Int size)
        {
            At = Clamp(mouse, size);
            _fullFor = 0f;
        }

        public bool Step(Vector2Int step, IReadOnlyList<Vector2Int> targets, bool wrap = true)
        {
            if (step == Vector2Int.zero || !Jump(targets, Pixel, step, wrap, out Vector2Int to))
                return false;
            At = to;
            return true;
        }

        public Vector2 Scroll(Vector2Int view)
            => new(Edge(At.x, view.x), Edge(At.y, view.y));

        private static float Edge(float at, int size)
        {
            // Push ramps from 0 at the band's inner edge to ±1 at the screen edge: on a 320-pixel
            // view the band is 25.6, so x = 12.8 gives -0.5.
            float band = Mathf.Max(1f, size * EdgeBand);
            if (at < band)
                return -Mathf.Clamp01((band - at) / band);
            if (at > size - 1 - band)
                return Mathf.Clamp01((at - (size - 1 - band)) / band);
            return 0f;
        }

        private static Vector2 Clamp(Vector2 at, Vector2Int size)
            => new(
                Mathf.Clamp(at.x, 0f, Mathf.Max(0, size.x - 1)),
                Mathf.Clamp(at.y, 0f, Mathf.Max(0, size.y - 1)));

        private bool Nearest(IReadOnlyList<Vector2Int> targets, float radius, out Vector2 best)
        {
            best = At;
            if (targets == null)
                return false;
            // The limit shrinks to each hit, so the closest target wins and an exact tie goes to
            // the later one.
            float limit = radius * radius;
            bool found = false;
            for (int i = 0; i < targets.Count; i++)
            {
                float d = ((Vector2)targets[i] - At).sqrMagnitude;
                if (d <= limit)
                {
                    limit = d;
                    best = targets[i];
                    found = true;
                }
            }
            return found;
        }

        public static bool Jump(IReadOnlyList<Vector2Int> targets, Vector2Int from, Vector2Int step,
            bool wrap, out Vector2Int to)
        {
            to = from;
            if (targets == null || step == Vector2Int.zero)
                return false;

            float score = float.MaxValue;
            bool found = false;
            for (int i = 0; i < targets.Count; i++)
            {
                Vector2Int d = targets[i] - from;
                // along is the distance in the step direction and across the sideways offset; only
                // targets strictly ahead count, scored along + 2.5 × across, so stepping right,
                // (10, 4) scores 20 and loses to (15, 0) at 15.
                int along = d.x * step.x + d.y * step.y;
                int across = Mathf.Abs(d.x * step.y) + Mathf.Abs(d.y * step.x);
                if (along <= 0)
                    continue;
                float s = along + across * Across;
                if (s < score)
                {
                    score = s;
                    to = targets[i];
                    found = true;
                }
            }
            if (found || !wrap)
                return found;

            // With nothing ahead and wrap on, the jump goes around: among targets behind, those
            // within 4 of the smallest sideways offset qualify, and the one farthest back wins.
            int nearest = int.MaxValue;
            for (int i = 0; i < targets.Count; i++)
            {
                Vector2Int d = targets[i] - from;
                int along = d.x * step.x + d.y * step.y;
                int across = Mathf.Abs(d.x * step.y) + Mathf.Abs(d.y * step.x);
                if (along < 0 && across < nearest)
                    nearest = across;
            }
            if (nearest == int.MaxValue)
                return false;

            int farScore = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                Vector2Int d = targets[i] - from;
                int along = d.x * step.x + d.y * step.y;
                int across = Mathf.Abs(d.x * step.y) + Mathf.Abs(d.y * step.x);
                if (along < 0 && across <= nearest + 4 && along < farScore)
                {
                    farScore = along;
                    to = targets[i];
                    found = true;
                }
            }
            return found;
        }
    }
}

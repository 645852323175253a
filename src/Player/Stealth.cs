using System.Collections.Generic;
using UnityEngine;
using World;
using Core;
using Firearms;
using Audio;
using WorldLight;

namespace Player
{
    /// How readable a body is to the eyes, and where those eyes are.
    ///
    /// Eye height is read from a character rather than handed in, so every caller reports the same eye line.
    public static class Stealth
    {
        const float Step = 0.3f;
        const float GrowthDensity = 1.6f; // how strongly grass above the line of sight dims it
        const float EndsLeft = 0.45f;     // grass this close to either end of a line is not counted

        /// Reused across every sight: `Clear`, `Seen`, `Open` and `Shade` run often, and a fresh list each
        /// time would allocate every call.
        static readonly List<HeightVolume> Near = new();

        /// The eye height of a body: its footing's, else crouched or standing, above its standing height.
        public static float EyeHeight(Character who)
        {
            // With no body, this is the standing eye height with no standing height added.
            if (who == null) return 0.85f;
            return (who.Footing != null ? who.Footing.EyesUp : who.IsCrouching ? 0.55f : 0.85f)
                 + Mathf.Max(0f, who.standingHeight);
        }

        /// How clearly `to` is seen from `from` with eyes `eye` up: 0 where something solid blocks both the
        /// line to its head and to its feet, 1 where both are clear. Grass above a line dims it, and gun smoke
        /// between the two dims the whole.
        public static float Clear(Vector2 from, float eye, Character to)
        {
            if (to == null) return 0f;
            var c = (Vector2)to.transform.position;
            var atEyes = EyeHeight(to) + 0.08f; // matches where the mark is drawn
            // The feet point sits 55% of the way from standing height up to the eyes, and at least
            // 0.2 up. On the ground that is 0.93 × 0.55 ≈ 0.51.
            var atFeet = Mathf.Max(0.2f, Mathf.Max(0f, to.standingHeight) + (atEyes - to.standingHeight) * 0.55f);
            var distance = Vector2.Distance(from, c);
            if (distance < Step) return 1f;
            // The volumes the segment can touch are gathered once for both rays below.
            HeightVolume.HittableNear((from + c) * 0.5f, distance * 0.5f + 0.5f, Near);
            HeightVolume.Along(Near, from, c);
            // A new sighting number makes the grass samples of the previous sighting stale. Both
            // rays of one sighting sample the same points, only at different heights, so sharing
            // samples by index holds.
            _look++;
            // The head weighs 0.6 and the feet 0.4, so a hidden head with clear feet gives 0.4.
            return (0.6f * Ray(from, eye, c, atEyes, distance) + 0.4f * Ray(from, eye, c, atFeet, distance))
                 * PowderSmoke.Through(from, c);
        }

        /// The whole decision, for a caller that turns it into a trigger level or a mark: whether `to` is shown to
        /// eyes at `from`, `eye` up, at `far`, with the sight `range`.
        public static bool Seen(Vector2 from, float eye, Character to, float far, float range)
        {
            // A null target gets a clear of 0, which Shows never reports as seen.
            if (to == null) return Shows(0f, far, range);
            var c = (Vector2)to.transform.position;
            var atEyes = EyeHeight(to) + 0.08f;
            var atFeet = Mathf.Max(0.2f, Mathf.Max(0f, to.standingHeight) + (atEyes - to.standingHeight) * 0.55f);
            var distance = Vector2.Distance(from, c);
            if (distance < Step) return Shows(1f, far, range);
            HeightVolume.HittableNear((from + c) * 0.5f, distance * 0.5f + 0.5f, Near);
            HeightVolume.Along(Near, from, c);
            _look++;
            var atHead = Ray(from, eye, c, atEyes, distance);
            var crossing = PowderSmoke.Through(from, c);
            if (crossing < 1f) return Shows(crossing * (0.6f * atHead + 0.4f * Ray(from, eye, c, atFeet, distance)), far, range);
            // The feet ray adds at most 0.4, so where the answer is the same with none of it and with all of it,
            // the feet ray cannot change it and is not cast.
            bool answer = Shows(0.6f * atHead, far, range);
            // Shows only grows with clear, so if it gives the same answer with no feet ray and
            // with the most that ray can add, casting it cannot change the result. 0.40001 sits
            // just above 0.4 so rounding in the real sum cannot land outside the range tested.
            if (answer == Shows(0.6f * atHead + 0.40001f, far, range)) return answer;
            return Shows(0.6f * atHead + 0.4f * Ray(from, eye, c, atFeet, distance), far, range);
        }

        /// Whether a body this clear is seen at `far`: sight reaches from a fraction of `range` when barely
        /// clear to all of it when fully clear, and a nearly hidden body is never seen.
        public static bool Shows(float clear, float far, float range)
        {
            // Example: range 10 and clear 0.5 give a reach of 10 × 0.65 = 6.5. Step also sets the
            // reach of a barely clear body, so changing it changes this too. A body at exactly
            // reach is seen.
            float reach = range * Mathf.Lerp(Step, 1f, clear);
            return !(far > reach) && !(clear < 0.05f);
        }

        /// The grass height at sample `i` of the current sighting, measured once per sighting.
        static float Growth(int i, Vector2 p)
        {
            // Grows to twice the requested index: index 64 gives 128 slots. New stamps are 0, and
            // _look is raised before any ray, so new slots are measured on first use.
            if (i >= _growth.Length)
            {
                System.Array.Resize(ref _growth, i * 2);
                System.Array.Resize(ref _grownFor, i * 2);
            }
            if (_grownFor[i] != _look)
            {
                _grownFor[i] = _look;
                _growth[i] = Environment.Grass.Thicket(p);
            }
            return _growth[i];
        }

        /// One line of sight from eyes `eye` up to `height` up at `to`: 0 if anything solid stands in it,
        /// otherwise dimmed by the grass that rises above it along the way.
        static float Ray(Vector2 from, float eye, Vector2 to, float height, float distance)
        {
            float grass = 0f;
            // Samples run from 1 to steps - 1, skipping both ends: 3 units gives 10 steps and 9
            // samples.
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / Step));
            for (int i = 1; i < steps; i++)
            {
                float t = (float)i / steps;
                float along = t * distance;
                var at = Vector2.Lerp(from, to, t);
                float level = Mathf.Lerp(eye, height, t);
                if (HeightVolume.SolidAmong(Near, at, level) != null) return 0f;
                // Grass is read only on every second sample and not within 0.45 of either end, so
                // grass at the viewer's or the target's own feet does not hide it.
                if (along > EndsLeft && distance - along > EndsLeft && (i & 1) == 0)
                {
                    float grown = Growth(i, at);
                    // Each sample adds up to 0.6, the full amount once grass stands 0.25 above the
                    // line. One full sample gives e^(-0.6 × 1.6) ≈ 0.38.
                    if (grown > level) grass += 0.6f * Mathf.Clamp01((grown - level) / 0.25f);
                }
            }
            return Mathf.Exp(-grass * GrowthDensity);
        }

        /// Whether nothing solid stands between eyes `eye` up at `from` and `height` up at `to`.
        public static bool Open(Vector2 from, float eye, Vector2 to, float height)
        {
            float distance = Vector2.Distance(from, to);
            if (distance < Step) return true;
            HeightVolume.HittableNear((from + to) * 0.5f, distance * 0.5f + 0.5f, Near);
            HeightVolume.Along(Near, from, to);
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / Step));
            for (int i = 1; i < steps; i++)
            {
                float t = (float)i / steps;
                if (HeightVolume.SolidAmong(Near, Vector2.Lerp(from, to, t), Mathf.Lerp(eye, height, t)) != null)
                    return false;
            }
            return true;
        }

        /// How shaded a point is, memoised per point until the frame, the volume set or the sun changes.
        public static float Shade(Vector2 at)
        {
            int frame = Time.frameCount;
            int changes = HeightVolume.Changes;
            int count = HeightVolume.All.Count;
            var lighting = WorldLighting.Instance;
            bool lit = lighting is not null;
            Vector2 sun = lit ? lighting.SunDirection : default;
            float rise = lit ? lighting.SunElevation : 0f;
            // A server without world lighting still casts sun shadows, taking the sun from the
            // world clock.
            if (!lit && Headless.Active) sun = ServerSun(out rise);
            // The memo lasts at most one frame and is keyed on the exact point, so it only saves
            // repeat queries within a frame.
            if (frame != _shadeFrame || changes != _shadeChanges || count != _shadeCount
                || sun.x != _shadeSun.x || sun.y != _shadeSun.y || rise != _shadeRise)
            {
                _shadeFrame = frame;
                _shadeChanges = changes;
                _shadeCount = count;
                _shadeSun = sun;
                _shadeRise = rise;
                Shaded.Clear();
            }
            if (Shaded.TryGetValue(at, out var shade)) return shade;
            shade = ShadeNow(at);
            Shaded[at] = shade;
            return shade;
        }

        /// The sun on a server with no world lighting, from the world clock (noon without one).
        static Vector2 ServerSun(out float elevation)
        {
            var clock = WorldClock.Instance;
            return SunModel.Place(clock != null ? clock.Hours : 12f, in SunModel.Settings, out elevation);
        }

        /// 1 indoors or under a roof, 0.8 in the shadow something casts away from the sun, otherwise half the
        /// shelter the spot has.
        internal static float ShadeNow(Vector2 at)
        {
            if (InteriorZone.Covers(at)) return 1f;
            var lighting = WorldLighting.Instance;
            bool lit = lighting != null;
            Vector2 sun = lit ? lighting.SunDirection : default;
            float rise = lit ? lighting.SunElevation : 0f;
            if (!lit && Headless.Active) sun = ServerSun(out rise);
            bool sunny = sun.sqrMagnitude > 0.01f;
            var toward = sunny ? sun.normalized : Vector2.zero;
            HeightVolume.HittableNear(at, 7f, Near);
            HeightVolume.Along(Near, at, sunny ? at + toward * 6.05f : at);
            // Anything solid from 1.2 to 4 up over the point itself counts as a roof.
            for (float h = 1.2f; h <= 4f; h += 0.4f)
                if (HeightVolume.SolidAmong(Near, at, h) != null) return 1f;
            float shade = 0f;
            if (sunny)
            {
                // The sun angle is clamped to 3..89° so the tangent stays finite. The test height
                // climbs as 0.5 + d × tan, reaching 2.5 up at 2 units under a 45° sun.
                float slope = Mathf.Tan(Mathf.Clamp(rise, 3f, 89f) * Mathf.Deg2Rad);
                for (float d = Step; d <= 6f; d += Step)
                {
                    if (HeightVolume.SolidAmong(Near, at + toward * d, 0.5f + d * slope) != null)
                    {
                        shade = 0.8f;
                        break;
                    }
                }
            }
            if (shade >= 0.5f) return shade;
            return Mathf.Max(shade, Environment.Shelter.At(at) * 0.5f);
        }

        // Memo for Shade, cleared when the frame, the volume set or the sun changes.
        static int _shadeFrame = -1, _shadeChanges, _shadeCount;

        static int _look;                   // which sighting each grass sample was last measured for
        static float[] _growth = new float[64];
        static int[] _grownFor = new int[64];
        static readonly Dictionary<Vector2, float> Shaded = new();

        static Vector2 _shadeSun;
        static float _shadeRise;
    }
}

using System;
using UnityEngine;

namespace Animals
{
    /// <summary>
    /// What one thing the rider is doing looks like, with time advanced by hand.
    /// A motion is asked for a pose each frame rather than being handed one:
    /// <code>
    /// while (!act.Done) { act.Pose(f, seated, pose, dt); ... }
    /// </code>
    /// where f is <see cref="RiderFrame"/>.
    /// </summary>
    public abstract class RiderAct
    {
        public readonly int side; // +1 = off side, -1 = near side (toward you)
        public float t;

        public abstract float Length { get; }
        /// <summary>Past this the rider is committed to the horse's feet — a fall from here, not a mount you can drop out of.</summary>
        public abstract float Commit { get; }
        public abstract void Pose(in RiderFrame f, RiderPose seated, RiderPose into, float dt);
        /// <summary>
        /// Any negative side becomes -1; anything else, including 0, becomes +1.
        /// </summary>
        protected RiderAct(int side) { this.side = side < 0 ? -1 : 1; }
        /// <summary>When the rider lets go and they would drop. They may still be touching a foot — say <see cref="Length"/> if they cannot be.</summary>
        public virtual float Release => Length;
        /// <summary>When the horse is yours again — feet back off the ground. <see cref="Length"/> unless overridden.</summary>
        public virtual float Control => Length;
        /// <summary>When seated: back in the saddle for good, so another motion may pose from here. -1 for any motion a seated rider cannot start.</summary>
        public virtual float SitAt => -1f;
        /// <summary>Feet or hands holding the horse up — hip, legs and balance taken over. 0–1.</summary>
        public virtual float Weight => 0f;
        /// <summary>What this motion makes that a player could hear, as (t, key, volume 0–1). t is play-time, like <see cref="t"/>.</summary>
        public virtual (float t, string key, float vol)[] Cues => null;
        /// <summary>
        /// Nothing here advances t; the caller does.
        /// </summary>
        public bool Done => t >= Length;

        /// <summary>
        /// Maps t to 0–1 across [a, b], clamped. For example, Seg(1.5, 1, 2) = 0.5. Needs b != a.
        /// </summary>
        protected static float Seg(float t, float a, float b) => Mathf.Clamp01((t - a) / (b - a));
        /// <summary>
        /// Smoothstep: S(0)=0, S(0.5)=0.5, S(1)=1, with zero slope at both ends. Input is not
        /// clamped, so pass 0–1.
        /// </summary>
        protected static float S(float x) => x * x * (3f - 2f * x);
        /// <summary>
        /// Ease-out: fast start, slow finish. For example, Out(0.5) = 0.75.
        /// </summary>
        protected static float Out(float x) => 1f - (1f - x) * (1f - x);
        protected static float In(float x) => x * x;
        /// <summary>
        /// 0 at both ends and 1 at u = 0.5. Input is clamped, so a Bump of a Seg is zero outside
        /// its window.
        /// </summary>
        protected static float Bump(float u) => Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI);
        protected static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, float u) => Vector3.Lerp(Vector3.Lerp(a, b, u), Vector3.Lerp(b, c, u), u);
        /// <summary>
        /// Cubic Bézier built from the quadratic one.
        /// </summary>
        protected static Vector3 Bez3(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u) => Bez(Vector3.Lerp(a, b, u), Vector3.Lerp(b, c, u), Vector3.Lerp(c, d, u), u);

        /// <summary>Catmull–Rom through four points, passing directly through each.</summary>
        protected static Vector3 Through(float u, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Out-of-range indices repeat the end points, so the first and last spans have a
            // neighbour to draw on.
            Vector3 At(int i) => i switch { <= 0 => a, 1 => b, 2 => c, _ => d };
            float x = Mathf.Clamp01(u) * 3f;
            // Capping at 2 makes u = 1 land at w = 1 on the last span, ending exactly on d. For
            // example, u = 0.5 gives x = 1.5, span b–c at w = 0.5.
            int i0 = Mathf.Min(2, (int)x);
            float w = x - i0;
            var p0 = At(i0 - 1); var p1 = At(i0); var p2 = At(i0 + 1); var p3 = At(i0 + 2);
            return 0.5f * (2f * p1 + (-p0 + p2) * w + (2f * p0 - 5f * p1 + 4f * p2 - p3) * w * w + (-p0 + 3f * p1 - 3f * p2 + p3) * w * w * w);
        }

        /// <summary>The five-point path, spaced so the foot moves evenly along it.</summary>
        protected static Vector3 ThroughEven(float u, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 e)
        {
            // One more entry than samples: len[i] is the path length up to sample i, and len[0] =
            // 0.
            Span<float> len = stackalloc float[49];
            Vector3 prev = a;
            len[0] = 0f;
            const int N = 48;
            for (int i = 1; i <= N; i++)
            {
                Vector3 p = Through(i / (float)N, a, b, c, d, e);
                len[i] = len[i - 1] + (p - prev).magnitude;
                prev = p;
            }
            float want = Mathf.Clamp01(u) * len[N];
            int i1 = 1;
            while (i1 < N && len[i1] < want) i1++;
            float seg = len[i1] - len[i1 - 1];
            // A zero-length span, such as when all five points are equal, gives the span start
            // instead of dividing by zero.
            float f = seg > 1e-6f ? (want - len[i1 - 1]) / seg : 0f;
            return Through((i1 - 1 + f) / N, a, b, c, d, e);
        }

        /// <summary>Catmull–Rom through five points.</summary>
        protected static Vector3 Through(float u, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 e)
        {
            Vector3 At(int i) => i switch { <= 0 => a, 1 => b, 2 => c, 3 => d, _ => e };
            float x = Mathf.Clamp01(u) * 4f;
            // Same cap as the four-point version, over four spans.
            int i0 = Mathf.Min(3, (int)x);
            float w = x - i0;
            var p0 = At(i0 - 1); var p1 = At(i0); var p2 = At(i0 + 1); var p3 = At(i0 + 2);
            return 0.5f * (2f * p1 + (-p0 + p2) * w + (2f * p0 - 5f * p1 + 4f * p2 - p3) * w * w + (-p0 + 3f * p1 - 3f * p2 + p3) * w * w * w);
        }

        // Where things are, whichever side you get on.
        /// <summary>Where the withers are on side s.</summary>
        protected static Vector3 Withers(in RiderFrame f, int s) => f.Tack(
            new Vector3(f.tops.pommel.x + 0.07f, f.tops.pommel.y + 0.01f, s * 0.07f));

        /// <summary>Where the pommel is on side s.</summary>
        protected static Vector3 Pommel(in RiderFrame f, int s) => f.Tack(
            new Vector3(f.tops.pommel.x - 0.01f, f.tops.pommel.y + 0.03f, s * 0.04f));

        // Which hand goes where.
        protected static void Hands(RiderPose p, bool headIsRight, Vector3 head, Vector3 rear)
        {
            // head is the hand toward the horse's head.
            if (headIsRight) { p.handR = head; p.handL = rear; }
            else { p.handL = head; p.handR = rear; }
        }
        /// <summary>
        /// For s &gt;= 0 the near foot is the left one, and SwingFoot is always the other. The ref
        /// return lets callers assign the foot directly.
        /// </summary>
        protected static ref Vector3 NearFoot(RiderPose p, int s)
            => ref (s >= 0 ? ref p.footL : ref p.footR);
        protected static ref Vector3 SwingFoot(RiderPose p, int s)
            => ref (s >= 0 ? ref p.footR : ref p.footL);
        protected static void Legs(RiderPose p, int s, float near, float swing)
        {
            if (s >= 0) { p.legL = near; p.legR = swing; }
            else { p.legR = near; p.legL = swing; }
        }
        protected static void Irons(RiderPose p, int s, bool near, bool swing)
        {
            if (s >= 0) { p.ironL = near; p.ironR = swing; }
            else { p.ironR = near; p.ironL = swing; }
        }
        protected static void Toes(RiderPose p, int s, float near, float swing)
        {
            if (s >= 0) { p.toeL = near; p.toeR = swing; }
            else { p.toeR = near; p.toeL = swing; }
        }
        protected static void Hints(RiderPose p, int s, Vector3 near, Vector3 swing)
        {
            if (s >= 0) { p.hintL = near; p.hintR = swing; }
            else { p.hintR = near; p.hintL = swing; }
        }
        /// <summary>
        /// Only the head-side hand holds a rein; the other is cleared.
        /// </summary>
        protected static void Reins(RiderPose p, bool headIsRight, bool held)
        { p.reinR = held && headIsRight; p.reinL = held && !headIsRight; }
        /// <summary>
        /// Only the swinging side's flag is set; the other is left as it was.
        /// </summary>
        protected static void Over(RiderPose p, int s, bool over)
        { if (s >= 0) p.overR = over; else p.overL = over; }
    }
}

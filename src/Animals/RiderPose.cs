using UnityEngine;

namespace Animals
{
    /// Only what a pose is graded on; the rest stays on its Animal.
    public sealed class RiderPose
    {
        public Vector3 hip;          // bondar-bone centre on the bounce; feet from here are feet from the horse
        public Vector3 up = Vector3.up;   // the body's vertical
        public Vector3 handR, handL;
        public Vector3 footR, footL;     // heels
        public Vector3 hintR, hintL;     // heel to toe, meaning which way the toe points
        public float face;
        public float look;               // where the eyes go, partway to `face`
        public float nod;                // down, from dropping the head
        public float give;               // sideways, along the ribs, of the body this frame
        public float toeR, toeL;
        public float legR, legL;
        public float seated;             // how much the body is in the saddle, 0..1
        public bool ironR, ironL;
        public bool reinR, reinL;        // brought back to her hands
        public bool ground;
        public bool overR, overL;        // goes behind rather than clipping the barrel

        /// <summary>
        /// Every field is copied. A new field has to be added here and in Lerp, or it will leak
        /// from whatever pose this object held before.
        /// </summary>
        public void Set(RiderPose from)
        {
            hip = from.hip; up = from.up; handR = from.handR; handL = from.handL;
            footR = from.footR; footL = from.footL; hintR = from.hintR; hintL = from.hintL;
            face = from.face; look = from.look; nod = from.nod; give = from.give;
            toeR = from.toeR; toeL = from.toeL; legR = from.legR; legL = from.legL;
            seated = from.seated;
            ironR = from.ironR; ironL = from.ironL; reinR = from.reinR; reinL = from.reinL;
            ground = from.ground; overR = from.overR; overL = from.overL;
        }

        /// <summary>
        /// Here into may be the same object as a or b. Each field is read before it is written, so
        /// the result is the same.
        /// </summary>
        public static void Lerp(RiderPose a, RiderPose b, float t, RiderPose into)
        {
            t = Mathf.Clamp01(t);
            // Discrete things take the nearer value rather than being blended.
            var k = t < 0.5f ? a : b;
            // The flags are copied out before any write, so they hold even when into is k.
            bool ir = k.ironR, il = k.ironL, rr = k.reinR, rl = k.reinL, g = k.ground;
            bool oR = k.overR, oL = k.overL;

            into.hip = Vector3.Lerp(a.hip, b.hip, t);
            // Blending unit vectors shortens them. For example, halfway from up to right gives a
            // length of about 0.707, so the result is renormalised.
            into.up = Vector3.Lerp(a.up, b.up, t).normalized;
            into.handR = Vector3.Lerp(a.handR, b.handR, t);
            into.handL = Vector3.Lerp(a.handL, b.handL, t);
            into.footR = Vector3.Lerp(a.footR, b.footR, t);
            into.footL = Vector3.Lerp(a.footL, b.footL, t);
            into.hintR = Vector3.Lerp(a.hintR, b.hintR, t);
            into.hintL = Vector3.Lerp(a.hintL, b.hintL, t);
            // LerpAngle blends across the 360 wrap by the shorter way.
            into.face = Mathf.LerpAngle(a.face, b.face, t);
            into.look = Mathf.LerpAngle(a.look, b.look, t);
            into.nod = Mathf.Lerp(a.nod, b.nod, t);
            into.give = Mathf.Lerp(a.give, b.give, t);
            into.toeR = Mathf.Lerp(a.toeR, b.toeR, t);
            into.toeL = Mathf.Lerp(a.toeL, b.toeL, t);
            into.legR = Mathf.Lerp(a.legR, b.legR, t);
            into.legL = Mathf.Lerp(a.legL, b.legL, t);
            into.seated = Mathf.Lerp(a.seated, b.seated, t);
            into.ironR = ir; into.ironL = il; into.reinR = rr; into.reinL = rl; into.ground = g;
            into.overR = oR; into.overL = oL;
        }
    }
}

using UnityEngine;

namespace Animals
{
    // How the horse's body pitches, rolls and arches with its gait, its turning
    // and its changes of pace.
    public sealed class HorseMotion
    {
        // The pose values the motion drives, in pose units.
        public float pitch;
        public float roll;
        public float arch;
        public float neck;
        public float bend;

        public float hunch;
        public float load;

        private float _pitchV, _rollV, _archV, _neckV, _bendV;
        private float _speed, _push;

        private float _time;
        private float _rock;

        // The most the turning and the change of pace lean the horse, in degrees.
        private const float MostLean = 12f;

        public void Still()
        {
            pitch = roll = arch = 0f;
            neck = 0f;
            bend = 0f;
            hunch = 0f;
            _pitchV = _rollV = _archV = _neckV = _bendV = _push = 0f;
        }

        // Critically damped approach of x to target over the given half-life.
        public static void Damp(ref float x, ref float v, float target,
            float halflife, float dt)
        {
            // A halflife of zero is floored to 0.0001 so it never divides by zero.
            float speed = 1.3862944f / Mathf.Max(halflife, 0.0001f);
            float gap = x - target;
            float tv = v + gap * speed;
            float e = Mathf.Exp(-speed * dt);
            x = e * (gap + tv * dt) + target;
            v = e * (v - tv * speed * dt);
        }

        // A shove from a hoof landing: fore and hind legs pitch opposite ways,
        // left and right roll opposite ways.
        public void Landed(int leg, float strength)
        {
            // Fore landings pitch one way and hind landings the other, with hind landings a little
            // weaker.
            _pitchV += (leg < 2 ? -3.0f : 2.4f) * strength;
            _rollV += (leg % 2 == 0 ? -0.25f : 0.25f) * strength;
        }

        // The roll in degrees.
        public float Lean => Mathf.Clamp(roll, -1f, 1f) * HorseModel.MostRoll;

        // Puts the motion onto a pose.
        public HorsePose On(HorsePose pose)
        {
            pose.pitch = Mathf.Clamp(pitch, -1f, 1f);
            pose.roll = Mathf.Clamp(roll, -1f, 1f);
            pose.arch = Mathf.Clamp(arch, -1f, 1f);
            pose.neck = Mathf.Clamp(pose.neck + neck, -1f, 1f);
            pose.bend = Mathf.Clamp(pose.bend + bend, -1f, 1f);
            return pose;
        }

        // One step of the motion.
        public void Step(float dt, HorseGait gait, float ground,
            float turning, float aim, float going)
        {
            // Returning here also keeps the division by dt below away from zero.
            if (dt <= 0f) return;
            _time += dt;

            // The push is how fast the speed is changing, smoothed.
            float speed = ground * gait.height;
            // The change is clamped to ±12 before smoothing. At dt = 0.02 each step moves about
            // 9.5% of the way.
            _push = Mathf.Lerp(_push,
                Mathf.Clamp((speed - _speed) / dt, -MostLean, MostLean),
                1f - Mathf.Exp(-5f * dt));
            _speed = speed;

            Blended(gait, gait.phase, gait.Blend,
                out float rock, out float sway, out float round,
                out float pump, out float swing);

            // Going scales the whole rhythm, so at 0 only the lean, pace and idle terms remain.
            rock *= going;
            sway *= going;
            round *= going;
            pump *= going;
            swing *= going;

            // The lean into a turn.
            float posture = 0.7f * turning + 0.3f * aim;
            // The lean grows with speed times turning over gravity. Tanh softens it so it never
            // reaches 12°; a tilt of 12° leans about 9.1°.
            float tilt = 0.85f * Mathf.Atan(speed * posture / 9.81f) * Mathf.Rad2Deg;
            float lean = MostLean * (float)System.Math.Tanh(
                (double)(tilt / MostLean));

            // Slowing down and speeding up.
            float slowing = Mathf.Clamp01(-_push / 3f);
            float quickening = Mathf.Clamp01(_push / 3f);
            rock += slowing * 6f + quickening * 3f;
            round += slowing * 0.6f;
            pump += slowing * 0.3f - quickening * 0.2f;

            // Idle shifting while standing or nearly so.
            if (going < 0.5f)
            {
                sway += (1f - going) * 1.2f * Mathf.Sin(_time * 0.37f)
                    * Mathf.Sin(_time * 0.13f);

                // Weight on one hind leg.
                if (gait.rested >= 2)
                {
                    // Rested 2 shifts weight one way; 3 and above shift it the other.
                    float dir = gait.rested == 2 ? -1f : 1f;
                    sway += dir * 3f;
                    rock -= 1f;
                }
            }

            round += hunch;

            // Only the pace part of the pitch is kept, in pose units: full slowing gives 0.6.
            // Ahead adds it to its own rhythm.
            _rock = (slowing * 6f + quickening * 3f) / HorseModel.MostPitch;

            // The targets are degrees divided by the most, so they are in pose units.
            Core.Spring.Step(ref pitch, ref _pitchV, rock / HorseModel.MostPitch,
                500f, 0.7f, dt);
            Core.Spring.Step(ref roll, ref _rollV, (lean + sway + load) / HorseModel.MostRoll,
                100f, 0.7f, dt);
            Core.Spring.Step(ref arch, ref _archV, round, 500f, 0.7f, dt);
            Core.Spring.Step(ref neck, ref _neckV, pump, 300f, 0.8f, dt);
            Core.Spring.Step(ref bend, ref _bendV, swing, 200f, 0.9f, dt);
        }

        // The pose a little ahead in the stride.
        public HorsePose Ahead(HorsePose pose, HorseGait gait, float going, float ahead)
        {
            // The phase wraps, so looking ahead past the stride's end comes round to its start.
            float p = Mathf.Repeat(gait.phase + ahead, 1f);
            Blended(gait, p, gait.BlendAt(ahead),
                out float rock, out float sway, out float round, out float pump, out float swing);
            pose.pitch = Mathf.Clamp(rock * going / HorseModel.MostPitch + _rock, -1f, 1f);
            pose.arch = Mathf.Clamp(round * going, -1f, 1f);
            pose.neck = Mathf.Clamp(pose.neck + pump * going, -1f, 1f);
            pose.bend = Mathf.Clamp(pose.bend + swing * going, -1f, 1f);
            pose.nod = Mathf.Clamp(gait.Nod(going, p), -1f, 1f);
            return pose;
        }

        // The rhythm of the current gait, blended from the previous one
        // during a change of gait.
        private static void Blended(HorseGait gait, float p, float blend,
            out float rock, out float sway, out float round, out float pump, out float swing)
        {
            Rhythm(gait.gait, gait.leftLead, p,
                out rock, out sway, out round, out pump, out swing);
            // Once the blend is complete, the old gait's rhythm is not worked out.
            if (blend >= 1f) return;
            Rhythm(gait.was, gait.leftLead, p,
                out float rock0, out float sway0, out float round0, out float pump0, out float swing0);
            float t = HorseGait.Smooth(blend);
            rock = Mathf.Lerp(rock0, rock, t);
            sway = Mathf.Lerp(sway0, sway, t);
            round = Mathf.Lerp(round0, round, t);
            pump = Mathf.Lerp(pump0, pump, t);
            swing = Mathf.Lerp(swing0, swing, t);
        }

        // Each gait's rhythm at a phase of the stride.
        private static void Rhythm(Gait gait, bool leftLead, float p,
            out float rock, out float sway, out float round, out float pump, out float swing)
        {
            rock = sway = round = pump = swing = 0f;
            switch (gait)
            {
                case Gait.Walk:
                    rock = 0.8f * Wave(p, 2f, 0.05f);
                    sway = 2.5f * Wave(p, 1f, 0.30f);
                    swing = -0.17f * Wave(p, 1f, 0.31f);
                    pump = 0.04f * Wave(p, 2f, 0.3f);
                    break;
                case Gait.Trot:
                    rock = 2f * Wave(p, 2f, 0.10f);
                    round = 0.35f * Wave(p, 2f, 0.20f);
                    sway = 3f * Wave(p, 1f, 0.20f);
                    swing = 0.1f * Wave(p, 1f, 0.2f);
                    pump = 0.10f * Wave(p, 2f, 0.35f);
                    break;
                case Gait.Canter:
                    rock = 6f * Wave(p, 1f, 0.85f);
                    round = 0.6f * Wave(p, 1f, 0.95f);
                    pump = 0.10f * Wave(p, 1f, 0.85f);
                    // The body leans toward the lead.
                    sway = leftLead ? 2.5f : -2.5f;
                    break;
                default:
                    rock = 5f * Wave(p, 1f, 0.8f);
                    round = Wave(p, 1f, 0.95f);
                    pump = 0.14f * Wave(p, 1f, 0.8f);
                    sway = leftLead ? 2f : -2f;
                    break;
            }
        }

        // A cosine wave, `times` per stride, highest at the given phase.
        private static float Wave(float phase, float times, float highest)
        {
            // With times 2 and highest 0.05, the wave peaks at 0.05 and 0.55 of the stride.
            return Mathf.Cos(2f * Mathf.PI * times * (phase - highest));
        }
    }
}

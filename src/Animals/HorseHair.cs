using System.Collections.Generic;
using UnityEngine;
using System.Threading.Tasks;
using Core;

namespace Animals
{
    /// <summary>
    /// Not cloth: short chains that lag the body, spring straight, and stop against it. The mane
    /// settles where it settled, so turning or a breath shakes it afresh. The tips hold what they
    /// are worth and call the body only while they are near.
    /// </summary>
    public sealed class HorseHair
    {
        public const int Mane = 0;
        public const int Forelock = 1;
        public const int Tail = 2;
        public const int Leather = 3;
        public const int Rein = 4;
        public const int Lead = 5;
        public const int Plume = 6;

        private sealed class Strand
        {
            public int kind;
            public Vector3[] at;
            public Vector3[] was;
            public float length;
            public float stiff;
            public float rootStiff;
            public float thick;         // at the root
            public float tip;
            public float give = 0.5f;   // how much of the end's force the leather's far joint takes
            public float keep = 0.93f;
            public float lag = 1f;      // how far the strand gives behind a moving body
            public float airy = 1f;     // how much of the wind the strand moves aside for
            public float tone;

            public Vector3 root, grows, carried, lifts, over;
            public bool held, anchored;
            public Vector3 end;
            public Vector3 forward;
            public float side;
            public float wants;
            public Vector3 hook;
            public float hookWants;
            public float[] gap;          // how close each joint was to the body last step
            public Vector3[] gapAt;      // and where it was, so it only asks while it has moved
            public int[] near = new int[64];   // the body's pieces nearest the strand this step
            public int nearCount = -1;         // and how many of them, -1 for the body whole
        }

        private readonly List<Strand> _strands = new List<Strand>();
        private readonly List<Vector3> _roots = new List<Vector3>();
        private float[] _rootsIn = new float[0];   // the mane's root positions asked over a band

        private const float Margin = .25f;   // the body asked a little further out than the strand reaches

        public float ears = .5f;   // pinned back below 0, pricked above
        private bool _tacked;
        private TackCut _cut;
        private bool _maneUnder, _forelockUnder;
        private bool _earCups;
        private bool _heldNear, _heldFar;               // taken at a stretch by the mount
        private bool _stoodNear, _stoodFar;             // with a foot to stand on, instead
        private Vector3 _handNear, _handFar;
        private Vector3 _eyeNear, _eyeFar;
        public HorseDrape drape;                        // what is over the neck right now

        private HorseShape _body;
        private HorseModel.HeadFrame _head;

        private Vector2 _ground, _groundWas;    // metres it has gone, and where it is now
        private Vector2 _going;                 // the way it is going right now, levelled out
        private Vector3 _moving, _movingWas;    // that, local to the horse, and in metres
        private float _yaw, _yawWas;            // radians
        private float _lift, _liftWas;          // metres, heightened because it stood up
        private float _rising, _risingWas;      // the way it is going up, a step before
        private bool _placed;
        private bool _forget;

        private const float Lags = .6f;         // how much of the body's way the hair is left behind by
        private const float TurnLags = .4f;     // how far the hair swings round with a turn
        private const float RiseLags = .7f;
        private const float Streams = 1.4f;     // the mane going back over the neck, a little past the wind
        private const int Dock = 3;
        private float _slack = 1.04f;           // the rein held a fraction longer than the way between
        private readonly List<Strand> _stepping = new List<Strand>();

        /// <summary>How far the hair has to go this tick, in meters per second, at its most moved joint.</summary>
        public float Stirring { get; private set; } = float.MaxValue;

        /// <summary>How far the tail has been lifted, 0 at rest and 1 held as high as it will go.</summary>
        public float carriage = 0f;

        /// <summary>How stiff it stands off the body, 0 laid in and 1 as far out as it will hold.</summary>
        public float raised = 0f;

        public HorseHair(HorseLook look)
        {
            for (int i = 0; i < 16; i++)
            {
                float t = i / 15f;
                // The longest hair is mid-neck. At either end the length is lerp(.08, .19, .25),
                // about 0.11, and mid-neck it is 0.19, both times look.mane.
                float half = Mathf.Lerp(.08f, .19f, Mathf.Sin(t * Mathf.PI) * .75f + .25f) * look.mane;
                _strands.Add(new Strand
                {
                    kind = Mane, length = half, stiff = .06f, rootStiff = Lags,
                    thick = 2.2f, tip = 1.1f, tone = i % 3 == 1 ? .07f : (i % 3 == 2 ? -.05f : 0),
                });
            }
            for (int i = 0; i < 3; i++)
                _strands.Add(new Strand
                {
                    kind = Forelock, length = .13f * look.mane, stiff = .06f, rootStiff = .55f,
                    thick = 1.6f, tip = .8f, tone = i == 1 ? .06f : -.03f,
                });

            for (int i = 0; i < 7; i++)
            {
                // This runs from -1 to 1. The outer tail strands are 7% of a metre shorter and
                // thinner.
                float t = (i - 3f) / 3f;
                _strands.Add(new Strand
                {
                    kind = Tail, length = (.5f - Mathf.Abs(t) * .07f) * look.tail,
                    stiff = .006f + ((i % 3) * .003f), rootStiff = .75f,
                    thick = 3.4f - Mathf.Abs(t) * .8f, tip = 1.2f, tone = i % 2 == 0 ? .06f : -.04f,
                });
            }

            Tack(look);
        }

        /// <summary>Builds the leather and iron over the horse's own hair, for once it is worn.</summary>
        public void Retack(HorseLook look)
        {
            // Plumes are rebuilt along with the tack. The horse's own hair keeps its joints and
            // motion.
            _strands.RemoveAll(s => s.kind >= Leather);
            Tack(look);
        }

        private void Tack(HorseLook look)
        {
            // The mane is hidden under a neck drape or armour that covers it. Covered strands are
            // neither stepped nor drawn.
            _maneUnder = (look.drape && DrapeMarks.Of(look).neck > 0f) || HorseArmour.CoversMane(look);
            _forelockUnder = HorseArmour.CoversForelock(look);
            _earCups = HorseArmour.EarCups(look);
            _tacked = look.tack;

            // Plumes are added before the tack check, so a horse without tack can still wear one.
            if (HorseArmour.Plume(look))
                for (int i = 0; i < 3; i++)
                    _strands.Add(new Strand
                    {
                        kind = Plume, side = i - 1,
                        length = i == 1 ? .19f : .15f,
                        stiff = .10f, rootStiff = .8f, thick = 2.8f, tip = 1.2f, keep = .92f, airy = 1.2f,
                        tone = i == 1 ? .05f : -.04f,
                    });

            if (!_tacked) return;
            _cut = HorseTack.Of(look.saddle);

            // The stirrups first, one either side.
            for (int side = -1; side <= 1 && _cut.stirrups; side += 2)
                _strands.Add(new Strand
                {
                    kind = Leather, side = side, length = _cut.leather,
                    stiff = .004f, rootStiff = .2f, thick = 2f, tip = 2f, give = .2f, keep = .975f, lag = 1.5f, airy = .15f,
                });

            for (int side = -1; side <= 1 && _cut.reins; side += 2)
                _strands.Add(new Strand
                {
                    kind = Rein, side = side, held = true, length = _cut.rein,
                    stiff = .010f, thick = 1f, tip = 1f, keep = .9f, airy = .3f,
                });

            if (_cut.lead > 0f)
                _strands.Add(new Strand
                {
                    kind = Lead, length = _cut.lead,
                    stiff = .02f, rootStiff = .3f, thick = 1f, tip = 1f, keep = .97f, airy = .3f,
                });
        }

        // at the root, at 0 and at 1, through a sine in between
        private static float Across(Strand strand, float u)
        {
            if (strand.kind == Tail)
                return Mathf.Lerp(strand.thick * Lags, strand.thick, Mathf.Sin(Mathf.Min(u * 1.6f, 1) * Mathf.PI * .5f))
                    * (1 - Mathf.Pow(u, 3) * .55f);
            return Mathf.Lerp(strand.thick, strand.tip, u);
        }

        private static int Joints(Strand strand)
        {
            return strand.kind == Rein ? 15 : strand.kind == Tail ? 9 : strand.kind == Lead ? 7 : strand.kind == Leather ? 5 : 4;
        }

        /// <summary>
        /// Hangs, for being shared out over a rest, and for telling the hair nothing reached it
        /// over one. Doesn't undo the tack, which a hand done with for the moment still has.
        /// </summary>
        public void Calm()
        {
            // The reset is left for the next Step, which then runs Forget.
            _forget = true;
        }

        public void Anchor(HorseShape body, HorseLook look, HorsePose pose)
        {
            _body = body;
            _head = HorseModel.HeadOf(look, pose);

            int manes = 0;
            foreach (var s in _strands) if (s.kind == Mane) manes++;
            // This reallocates only when the number of mane strands changes.
            if (_rootsIn.Length != manes) _rootsIn = new float[manes];
            HorseModel.ManeRoots(body, look, pose, _roots, manes, _tacked ? _cut.maneFrom : 0f, _rootsIn);
            float side = look.maneLeft ? 1f : -1f;

            int mane = 0, fore = 0, tail = 0;
            var tailbase = HorseModel.Tailhead(body, pose, out var tailline);
            var neck = HorseModel.NeckSide(look, pose);
            var across = Vector3.Cross(tailline, Vector3.up).normalized * -1;
            var headSide = _head.side;

            foreach (var strand in _strands)
            {
                strand.anchored = true;
                switch (strand.kind)
                {
                    case Mane:
                    {
                        Vector3 root = _roots[mane++];
                        strand.root = root;
                        // along the neck, poking out a little, instead of down the flank
                        strand.grows = ((neck * .85f * side) + Vector3.up * .15f).normalized;
                        break;
                    }
                    case Forelock:
                    {
                        float v = (fore - 1) * .02f;
                        fore++;
                        strand.root = _head.poll + _head.along * .02f + _head.front * .02f + headSide * v;
                        strand.grows = (_head.along * .8f + _head.front * Lags + headSide * (v * 6f)).normalized;
                        break;
                    }
                    case Leather:
                    {
                        // the girth's two ends, one either side of the horse's middle, out over the skin
                        Vector3 bar = HorseModel.Spine(pose, _cut.bar);
                        Vector3 s = (HorseModel.Spine(pose, _cut.bar + new Vector3(0, 0, strand.side)) - bar).normalized;
                        // The girth end is found by probing from 0.6 m out, back toward the body,
                        // then set 1.2 cm off the skin.
                        strand.root = HorseModel.Surface(body, bar + s * Lags, -s) + s * .012f;
                        strand.grows = (bar - HorseModel.Spine(pose, _cut.bar + Vector3.up * .1f)).normalized;
                        strand.forward = (HorseModel.Spine(pose, _cut.bar + Vector3.right * .1f) - bar).normalized;
                        if (StoodBy(strand)) Stood(strand);
                        break;
                    }
                    case Rein:
                    {
                        strand.root = _cut.curb ? HorseTack.Shank(_head, strand.side) : HorseTack.Ring(_head, strand.side);
                        strand.end = HorseModel.Spine(pose, _cut.hook + new Vector3(0, 0, strand.side * .025f));
                        Nearby(strand);
                        // Nearby must run first, because Around reads this strand's near pieces.
                        // The rein wants at least _cut.rein, or its way round the body plus 8%.
                        strand.wants = Mathf.Max(_cut.rein, Around(strand.root, strand.end, strand.side, strand) * 1.08f);
                        strand.grows = (strand.end - strand.root).normalized;
                        // The resting end and length are kept, so Hooked can put the rein back
                        // when the hands let go.
                        strand.hook = strand.end;
                        strand.hookWants = strand.wants;
                        if (HeldBy(strand)) Held(strand);
                        // The length is set only before the strand is hung, so a rein already
                        // moving keeps its length.
                        if (strand.at == null) strand.length = strand.wants;
                        break;
                    }
                    case Lead:
                        strand.root = HorseTack.Chin(_head);
                        strand.grows = Vector3.down;
                        break;
                    case Plume:
                    {
                        // between the ears, up, and leaning a little forward
                        strand.root = _head.poll + _head.along * .02f + _head.front * .09f + headSide * (strand.side * .012f);
                        strand.grows = (_head.front * .85f - _head.along * .45f + headSide * (strand.side * .25f)).normalized;
                        break;
                    }
                    default:
                    {
                        float v = (tail - 3f) / 3f;
                        tail++;
                        strand.root = tailbase + new Vector3(0, -Mathf.Abs(v) * .01f, 0) + across * (v * .02f);
                        strand.grows = (tailline * .8f + Vector3.down * .35f + across * (v * .2f)).normalized;
                        // where the rump comes up, when it does
                        strand.carried = (tailline * .9f + Vector3.up * .25f + across * (v * .15f)).normalized;
                        strand.lifts = (tailline * .35f + Vector3.up * .95f + across * (v * .1f)).normalized;
                        strand.over = (tailline * .85f + Vector3.down * .5f + across * (v * .2f)).normalized;
                        break;
                    }
                }

                // This runs again for reins, since Held may have moved their end.
                Nearby(strand);
                // The body has moved, so every stored gap is stale.
                Forget(strand);
            }
        }

        private float F(Strand strand, Vector3 p)
        {
            if (strand.nearCount < 0) return _body.Field(p);
            return _body.Field(p, strand.near, strand.nearCount);
        }

        // the body's pieces within reach of the strand, so each joint asks only those
        private void Nearby(Strand strand)
        {
            Vector3 centre;
            float reach;
            if (strand.held)
            {
                float span = (strand.end - strand.root).magnitude;
                centre = (strand.root + strand.end) * .5f;
                // The reach covers both ends: half of the longer length plus the span, padded by
                // 15% and then by 0.2 m.
                reach = (Mathf.Max(strand.length, strand.wants) + span) * .5f * 1.15f + .2f;
            }
            else
            {
                centre = strand.root;
                reach = strand.length * 1.15f + .05f;
            }
            // The array grows to fit the whole body.
            if (strand.near.Length < _body.Count) strand.near = new int[_body.Count];
            strand.nearCount = _body.Near(centre, reach + Margin, strand.near);
        }

        private static void Forget(Strand strand)
        {
            if (strand.gap == null) return;
            for (int i = 0; i < strand.gap.Length; i++) strand.gap[i] = -1f;
        }

        /// <summary>
        /// The way the body has gone, local to it this step: what the hair would be doing for the
        /// first time, so it hangs instead of flying out behind. In meters only.
        /// </summary>
        private Vector3 LocalWay(Vector3 world)
        {
            float a = Mathf.Cos(_yaw), s = Mathf.Sin(_yaw);
            return new Vector3(world.x * a + world.z * s, world.y, -world.x * s + world.z * a);
        }

        /// <summary>
        /// Gives the mane and the tail a shake, sideways, the way a horse resets it with a turn of the
        /// head; it settles somewhere new rather than back where it was.
        /// </summary>
        public void Swish(float side, float strength = 1f)
        {
            // Taking the push off was adds it to the speed. It grows with the joint's index, and
            // the root and first joint are left alone. For example, at strength 1 joint 8 gains
            // about 7 cm sideways per substep.
            Vector3 push = new Vector3(0, .15f, side) * (2.2f * strength);
            foreach (var strand in _strands)
                if (strand.kind == Tail && strand.at != null)
                    for (int i = 2; i < strand.at.Length; i++)
                        strand.was[i] -= push * (.004f * i);
        }

        private float _flickL, _flickR, _flickLV, _flickRV;

        /// <summary>Flicks an ear back, the way a horse does to put off a fly. Gone within half a second.</summary>
        public void FlickEar(bool left)
        {
            // This is a velocity kick of -9 to the ear spring, whose swing falls off as e^(-4.5t),
            // about a tenth of its size by 0.5 s.
            if (left) _flickLV -= 9f; else _flickRV -= 9f;
        }

        public void Step(float dt, Vector3 wind)
        {
            // Nothing moves until Place has run, a body has been anchored and dt is positive. A
            // long frame is cut to 0.05 s so it can't fling the hair, which also keeps steps at 5
            // or fewer.
            if (!_placed || _body == null || dt <= 0f) return;
            dt = Mathf.Min(dt, .05f);
            if (_forget) Forget();

            Vector2 moved = _ground - _groundWas;
            // DeltaAngle takes the short way round: going from 179° to -179° counts as 2°, not
            // -358°.
            float turned = Mathf.DeltaAngle(_yawWas * Mathf.Rad2Deg, _yaw * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            float rose = _lift - _liftWas;
            Vector3 local = LocalWay(new Vector3(moved.x, 0, moved.y));
            // This smoothing doesn't depend on frame rate. At dt 0.05 it moves 1 - e^-0.3, about
            // 26%, of the way.
            _going = Vector2.Lerp(_going, moved / Mathf.Max(dt, .0001f), 1 - Mathf.Exp(-6f * dt));
            // This is the air felt by the horse, in its own frame: its own going, reversed and
            // scaled by Streams, plus the wind.
            Vector3 air = LocalWay(new Vector3(-_going.x, 0, -_going.y)) * Streams + LocalWay(wind);

            float rate;
            switch (Detail.Life)
            {
                case 2: rate = 60f; break;
                case 3: rate = 90f; break;
                default: rate = 40f; break;
            }
            // There is always at least one substep, since dt is positive. For example, dt 0.05 at
            // rate 90 gives ceil(4.5) = 5 substeps of 0.01 s.
            int steps = Mathf.CeilToInt(dt * rate);
            float h = dt / steps;

            // The time constant is 0.06 s.
            float ease = 1 - Mathf.Exp(-dt / .06f);
            _moving = Vector3.Lerp(_moving, local / Mathf.Max(dt, .0001f), ease);
            _rising = Mathf.Lerp(_rising, rose / Mathf.Max(dt, .0001f), ease);
            // This is the change in the smoothed velocity, times the substep, so it is a distance
            // per substep. Only speeding up, slowing down or rising reaches the hair.
            Vector3 sped = (_moving - _movingWas) * h;
            float rising = (_rising - _risingWas) * h;
            // The previous values are stored only after use, so the next Step measures from here.
            _movingWas = _moving;
            _risingWas = _rising;
            _groundWas = _ground;
            _yawWas = _yaw;
            _liftWas = _lift;

            foreach (var strand in _strands)
                if (strand.at != null && !Covered(strand)) Lag(strand, sped, turned, rising);

            _stepping.Clear();
            foreach (var strand in _strands)
                if (strand.at != null && !Covered(strand)) _stepping.Add(strand);

            _body.Field(Vector3.zero);
            if (_stepping.Count >= 4)
            {
                // Move writes only to its own strand's arrays, so strands can be stepped side by
                // side. With fewer than four strands they run on this thread.
                Parallel.For(0, _stepping.Count, i =>
                {
                    var strand = _stepping[i];
                    for (int n = 0; n < steps; n++) Move(strand, h, air);
                });
            }
            else
            {
                foreach (var strand in _stepping)
                    for (int n = 0; n < steps; n++) Move(strand, h, air);
            }

            Spring(ref _flickL, ref _flickLV, dt);
            Spring(ref _flickR, ref _flickRV, dt);

            float most = 0;
            foreach (var strand in _stepping)
                most = Mathf.Max(most, (strand.at[strand.at.Length - 1] - strand.was[strand.at.Length - 1]).sqrMagnitude);
            // This is the tip's speed in the last substep, in m/s, plus the speeds of both ear
            // springs. Other joints are not checked.
            Stirring = Mathf.Sqrt(most) / h + Mathf.Abs(_flickLV) + Mathf.Abs(_flickRV);
        }

        // takes the body as standing still where it is, so nothing from before reaches the hair
        private void Forget()
        {
            _forget = false;
            // The previous values are set to the current ones, and at is copied into was, so every
            // joint stands still.
            _groundWas = _ground;
            _yawWas = _yaw;
            _liftWas = _lift;
            _going = Vector2.zero;
            _moving = _movingWas = Vector3.zero;
            _rising = _risingWas = 0f;
            _flickL = _flickR = _flickLV = _flickRV = 0f;
            foreach (var strand in _strands)
                if (strand.at != null) System.Array.Copy(strand.at, strand.was, strand.at.Length);
        }

        private static void Spring(ref float x, ref float v, float dt)
        {
            // This is a damped spring, stiffness 120 and damping 9: about 11 rad/s, damping ratio
            // about 0.41. The velocity is updated before the position.
            v += (-x * 120f - v * 9f) * dt;
            x += v * dt;
            x = Mathf.Clamp(x, -1.5f, 1.5f);
        }

        // swings the strand round with the turn and leaves it a little behind the body's way
        private void Lag(Strand strand, Vector3 sped, float turned, float rising)
        {
            var at = strand.at;
            var was = strand.was;
            int n = at.Length;
            // The turn is taken back by TurnLags of itself: a 0.1 rad turn swings the hair 0.04
            // rad against it.
            float cos = Mathf.Cos(-turned * TurnLags), sin = Mathf.Sin(-turned * TurnLags);
            Vector3 carry = (sped * Lags + Vector3.up * (rising * RiseLags)) * strand.lag;
            // A held strand's last joint belongs to the hand, so it is left out.
            int last = strand.held ? n - 1 : n;
            for (int i = 1; i < last; i++)
            {
                // Held strands swing most in the middle and not at their ends. Free strands swing
                // from 0.4 near the root to 1.0 at the tip.
                float w = strand.held ? Mathf.Sin(i / (n - 1f) * Mathf.PI) : TurnLags + Lags * i / (n - 1f);
                Vector3 p = at[i];
                Vector3 swing = (new Vector3(p.x * cos - p.z * sin, p.y, p.x * sin + p.z * cos) - p) * w;
                at[i] += swing;
                // The swing goes onto both at and was, so turning adds no speed. The carry goes
                // only onto was, which takes it off the velocity (at - was): the hair is pushed
                // against any change in the body's speed, while a steady gait adds nothing.
                was[i] += swing + carry * w;
            }
        }

        private void Move(Strand strand, float h, Vector3 air)
        {
            var at = strand.at;
            var was = strand.was;
            int n = at.Length;
            if (strand.held && strand.length != strand.wants)
                strand.length = Mathf.Lerp(strand.length, strand.wants, 1 - Mathf.Exp(-h / (strand.wants > strand.length ? .08f : .5f)));
            float seg = strand.length / (n - 1);

            // carry the strand with its ends, wherever they have gone since the last step
            Vector3 rootMoved = strand.root - at[0];
            Vector3 endMoved = strand.held ? strand.end - at[n - 1] : rootMoved;
            if (rootMoved.sqrMagnitude > 0 || endMoved.sqrMagnitude > 0)
                for (int i = 0; i < n; i++)
                {
                    Vector3 m = strand.held ? Vector3.Lerp(rootMoved, endMoved, i / (n - 1f)) : rootMoved;
                    // A rising root doesn't lift joints lying on the ground, so a strand draped
                    // there stays down.
                    if (i > 0 && m.y > 0 && at[i].y <= Floor(strand, i) + .002f) m.y = 0;
                    at[i] += m;
                    was[i] += m;
                }

            was[0] = at[0] = strand.root;
            if (strand.held) was[n - 1] = at[n - 1] = strand.end;

            for (int i = 1; i < n; i++)
            {
                Vector3 v = at[i] - was[i];
                was[i] = at[i];
                float t = i / (n - 1f);
                // This is Verlet integration: keep is the share of speed kept per substep. The
                // wind acts from 30% at the root up to the full amount at the tip, scaled by airy.
                at[i] += v * strand.keep + (Gravity + air * (strand.airy * (.3f + .7f * t))) * (h * h);
            }

            bool tail = strand.kind == Tail;
            Vector3 grows = tail ? Vector3.Lerp(strand.grows, strand.carried, carriage).normalized : strand.grows;
            float rootStiff = tail ? Mathf.Lerp(strand.rootStiff, .95f, carriage) : strand.rootStiff;
            float stiff = tail ? strand.stiff + carriage * .03f : strand.stiff;
            float up = tail ? raised : 0f;

            for (int pass = 0; pass < 6; pass++)
            {
                if (!strand.held) at[1] = Vector3.Lerp(at[1], at[0] + grows * seg, rootStiff * .5f);

                // the dock held up and over, as far as the tail is raised
                if (up > 0)
                {
                    Vector3 p = at[0];
                    for (int i = 1; i <= Dock; i++)
                    {
                        p += Vector3.Lerp(strand.lifts, strand.over, (i - 1f) / Dock).normalized * seg;
                        at[i] = Vector3.Lerp(at[i], p, up);
                    }
                }

                for (int i = 1; i < n; i++)
                {
                    if (i > 1 && stiff > 0)
                    {
                        Vector3 straight = at[i - 1] + (at[i - 1] - at[i - 2]).normalized * seg;
                        // The straightening is only applied above the floor, so bending stiffness
                        // can't lift grounded joints back into the air.
                        if (straight.y > Floor(strand, i) + .002f) at[i] = Vector3.Lerp(at[i], straight, stiff);
                    }
                    Vector3 d = at[i] - at[i - 1];
                    float len = d.magnitude;
                    if (len > 1e-6f)
                    {
                        Vector3 fix = d * ((len - seg) / len);
                        float lifted = i - 1 <= Dock ? up : 0f;
                        float share = strand.kind == Leather && i == n - 1 ? strand.give : .5f + .5f * lifted;
                        // The held end and the root are fixed, so their neighbour takes the whole
                        // correction. A leather's iron moves by give (0.2 means 20%). Joints
                        // within the raised dock push their share outward, up to all of it at
                        // raised 1, so the dock keeps its shape.
                        if (strand.held && i == n - 1) at[i - 1] += fix;
                        else if (i == 1) at[i] -= fix;
                        else
                        {
                            at[i] -= fix * share;
                            at[i - 1] += fix * (1 - share);
                        }
                    }
                }
                // The hand is pinned again, because the length pass may have moved the last joint.
                if (strand.held) at[n - 1] = strand.end;

                for (int i = 1; i < n; i++)
                {
                    float floor = Floor(strand, i);
                    if (at[i].y < floor)
                    {
                        at[i].y = floor;
                        was[i].y = Mathf.Max(was[i].y, floor);
                    }
                }

                // Leather is cleared on every pass and reins on passes 1, 3 and 5. With rub off
                // the push also moves was, so clearing adds no speed. The last clear, after the
                // passes, rubs instead.
                if (strand.kind == Leather || (strand.kind == Rein && pass % 2 == 1)) Clear(strand, false);
            }
            Clear(strand, true);
        }

        // keeps the joints off the body, out from under the drape and above the ground
        private void Clear(Strand strand, bool rub)
        {
            var at = strand.at;
            var was = strand.was;
            int n = at.Length;
            int last = strand.held ? n - 1 : n;
            for (int i = 1; i < last; i++)
            {
                float clear = strand.kind == Leather && i == n - 1 ? .03f : .012f;
                float f;
                // Half of how far the joint sat beyond the clearance at its last query. If it has
                // moved less than that since, it can't have reached the body, so the query is
                // skipped and nothing is pushed. For example, a gap of .052 and a clearance of
                // .012 leave 2 cm to move freely. A gap of -1, left by Forget, always asks.
                float still = (strand.gap[i] - clear) * .5f;
                if (still > 0 && (at[i] - strand.gapAt[i]).sqrMagnitude < still * still)
                    f = float.MaxValue;
                else
                {
                    f = F(strand, at[i]);
                    strand.gap[i] = f;
                    // The gap and position are stored only when the body is asked, so movement is
                    // always measured from the last real answer.
                    strand.gapAt[i] = at[i];
                }

                if (f < clear)
                {
                    Vector3 o = Out(strand, at[i], f);
                    if (o.sqrMagnitude > 0)
                    {
                        Vector3 push = o * (clear - f);
                        at[i] += push;
                        // When rubbing, was is drawn toward at, which takes most of the speed
                        // away: contact acts as friction, strongest for leather.
                        if (rub) was[i] = Vector3.Lerp(was[i], at[i], strand.kind == Leather ? .85f : .6f);
                        else was[i] += push;
                    }
                }

                if (drape != null && (strand.kind == Tail || strand.kind == Leather || strand.kind == Lead))
                {
                    Vector3 before = at[i];
                    drape.Push(ref at[i], strand.kind == Tail ? .02f : clear);
                    if (at[i] != before)
                        was[i] = rub ? Vector3.Lerp(was[i], at[i], .6f) : was[i] + (at[i] - before);
                }

                float floor = Floor(strand, i);
                if (at[i].y <= floor)
                {
                    at[i].y = floor;
                    was[i].y = Mathf.Max(was[i].y, floor);
                    if (rub)
                    {
                        was[i].x = Mathf.Lerp(was[i].x, at[i].x, .85f);
                        // Grounded joints lose 85% of their sideways slide while rubbing.
                        was[i].z = Mathf.Lerp(was[i].z, at[i].z, .85f);
                    }
                }
            }
        }

        private float Floor(Strand strand, int i) =>
            (strand.kind == Leather && i == strand.at.Length - 1 ? HorseTack.Tall(_cut.iron) : 0f) + .01f - _lift;

        private Vector3 Out(Strand strand, Vector3 p, float f)
        {
            // This is a forward difference over 4 mm. A flat field gives zero, and then nothing is
            // pushed.
            var g = new Vector3(
                F(strand, p + new Vector3(.004f, 0, 0)) - f,
                F(strand, p + new Vector3(0, .004f, 0)) - f,
                F(strand, p + new Vector3(0, 0, .004f)) - f);
            return g.sqrMagnitude > 1e-12f ? g.normalized : Vector3.zero;
        }

        private Vector3 Out(Vector3 p, float f)
        {
            var g = new Vector3(
                _body.Field(p + new Vector3(.004f, 0, 0)) - f,
                _body.Field(p + new Vector3(0, .004f, 0)) - f,
                _body.Field(p + new Vector3(0, 0, .004f)) - f);
            return g.sqrMagnitude > 1e-12f ? g.normalized : Vector3.zero;
        }

        private bool Covered(Strand strand) =>
            (_maneUnder && strand.kind == Mane) || (_forelockUnder && strand.kind == Forelock);

        public void Place(Vector2 ground, float yaw, float lift = 0f)
        {
            _ground = ground;
            _yaw = yaw;
            _lift = lift;

            if (_placed)
            {
                foreach (var strand in _strands)
                    if (strand.at == null && strand.anchored) Hang(strand);
                return;
            }

            _placed = true;
            _groundWas = ground;
            _yawWas = yaw;
            _liftWas = lift;
            foreach (var strand in _strands)
                if (strand.anchored) Hang(strand);
        }

        /// <summary>Holds the reins out to where the rider's hands are. Null hands let go.</summary>
        public void Hold(Vector3? near, Vector3? far, float slack)
        {
            _heldNear = near != null;
            _heldFar = far != null;
            // A released hand keeps its last position.
            _handNear = near ?? _handNear;
            _handFar = far ?? _handFar;
            _slack = slack;
            foreach (var s in _strands)
                if (s.kind == Rein && s.anchored && _body != null)
                {
                    if (HeldBy(s)) Held(s); else Hooked(s);
                }
        }

        /// <summary>Hangs the girth's two ends from where a foot stands; nulls let them hang.</summary>
        public void Stand(Vector3? near, Vector3? far)
        {
            _stoodNear = near != null;
            _stoodFar = far != null;
            _eyeNear = near ?? _eyeNear;
            _eyeFar = far ?? _eyeFar;
            foreach (var s in _strands)
                if (s.kind == Leather && s.anchored)
                {
                    if (StoodBy(s)) Stood(s); else Hung(s);
                }
        }

        public void Free()
        {
            if (!_heldNear && !_heldFar && !_stoodNear && !_stoodFar) return;
            _heldNear = _heldFar = _stoodNear = _stoodFar = false;
            foreach (var s in _strands)
            {
                if (s.kind == Leather) Hung(s);
                else if (s.kind == Rein && s.anchored) Hooked(s);
            }
        }

        // each end of the rein belongs to the hand on that side of the horse
        private bool HeldBy(Strand strand) => strand.side < 0 ? _heldNear : _heldFar;
        private bool StoodBy(Strand strand) => strand.side < 0 ? _stoodNear : _stoodFar;

        private static void Hooked(Strand strand)
        {
            strand.end = strand.hook;
            strand.wants = strand.hookWants;
            strand.grows = (strand.end - strand.root).normalized;
        }

        private void Hung(Strand strand)
        {
            strand.held = false;
            strand.length = _cut.leather;
        }

        private void Held(Strand strand)
        {
            strand.end = strand.side < 0 ? _handNear : _handFar;
            // This is the way round the body, made longer by slack (1.04 by default).
            strand.wants = Around(strand.root, strand.end, strand.side) * _slack;
            strand.grows = (strand.end - strand.root).normalized;
        }

        private void Stood(Strand strand)
        {
            // A foot stands in the stirrup, so the leather runs to it, no further than it reaches.
            strand.held = true;
            Vector3 eye = strand.side < 0 ? _eyeNear : _eyeFar;
            Vector3 far = eye - strand.root;
            // The leather runs to the foot but is never longer than 1.1 times its cut length. The
            // wanted length is at least 1 cm.
            float cap = _cut.leather * 1.1f;
            strand.end = far.sqrMagnitude > cap * cap ? strand.root + far.normalized * cap : eye;
            strand.wants = Mathf.Max((strand.end - strand.root).magnitude, .01f);
        }

        /// <summary>Where a foot's iron end sits, on that side of the horse, this step.</summary>
        public bool IronAt(float side, out Vector3 at) => EndOf(Leather, side, out at);

        /// <summary>Where a hand's reins end, on that side of the horse, this step.</summary>
        public bool ReinAt(float side, out Vector3 at) => EndOf(Rein, side, out at);

        private bool EndOf(int kind, float side, out Vector3 at)
        {
            foreach (var s in _strands)
                if (s.kind == kind && s.at != null && s.side < 0 == side < 0)
                { at = s.at[s.at.Length - 1]; return true; }
            at = default;
            return false;
        }

        private readonly Vector3[] _guide = new Vector3[9];

        /// <summary>
        /// Pulls a rope out between its two ends while keeping clear of the horse. Returns how far
        /// it works out once the tension is over it, which is the length it ought to keep.
        /// </summary>
        private float Around(Vector3 from, Vector3 to, float side) => Around(from, to, side, null);

        /// <summary>
        /// Pulls a rope out between its two ends. When a strand is given, the joints answer to the
        /// pieces of the body near that strand instead of all of them, which is most of the cost.
        /// </summary>
        private float Around(Vector3 from, Vector3 to, float side, Strand strand)
        {
            // Around writes into the shared _guide, so it must not run inside the parallel step.
            const int last = 8;
            for (int k = 0; k <= last; k++)
            {
                float p = k / (float)last;
                // Nine guide points bow 5 cm up and 15 cm out toward the given side at the middle.
                // Ten passes each smooth the points toward their neighbours and push them 1.2 cm
                // clear of the body. The result is the length of the path.
                _guide[k] = Vector3.Lerp(from, to, p) + new Vector3(0, .05f, side * .15f) * Mathf.Sin(p * Mathf.PI);
            }
            for (int iter = 0; iter < 10; iter++)
            {
                for (int k = 1; k < last; k++)
                {
                    _guide[k] = Vector3.Lerp(_guide[k], (_guide[k - 1] + _guide[k + 1]) * .5f, .5f);
                    float d = strand != null ? F(strand, _guide[k]) : _body.Field(_guide[k]);
                    if (d < .012f)
                        _guide[k] += (strand != null ? Out(strand, _guide[k], d) : Out(_guide[k], d)) * (.012f - d);
                }
            }
            float along = 0;
            for (int k = 1; k <= last; k++) along += (_guide[k] - _guide[k - 1]).magnitude;
            return along;
        }

        private static void Hang(Strand strand)
        {
            int n = Joints(strand);
            // A held strand takes its wanted length before the joints are laid out.
            if (strand.held && strand.wants > 0)
                strand.length = strand.wants;           // a rope out between the hands hangs shorter
            strand.at = new Vector3[n];
            strand.was = new Vector3[n];
            strand.gap = new float[n];
            strand.gapAt = new Vector3[n];
            Forget(strand);
            float seg = strand.length / (n - 1);
            var grow = strand.grows;
            var p = strand.root;

            for (int i = 0; i < n; i++)
            {
                float t = i / (n - 1f);
                if (strand.held)
                    p = Vector3.Lerp(strand.root, strand.end, t) + Vector3.down * (.12f * strand.length * Mathf.Sin(t * Mathf.PI));

                strand.was[i] = strand.at[i] = p;
                // A free strand bends halfway toward straight down at every joint, so even its
                // first segment is already drooping.
                grow = Vector3.Lerp(grow, Vector3.down, .5f);
                grow = grow.normalized;
                if (!strand.held) p += grow * seg;
            }
        }

        private static readonly Vector3 Gravity = new Vector3(0, -7f, 0);

        public void Draw(HorseLayer layer)
        {
            if (!_placed) return;

            foreach (var strand in _strands)
            {
                if (strand.at == null || Covered(strand)) continue;
                int count = strand.at.Length;
                bool plume = strand.kind == Plume;
                bool strap = strand.kind >= Leather && !plume;
                byte style = (byte)(strand.kind == Tail ? 2 : strand.kind == Leather ? (strand.side < 0 ? 5 : 6)
                    : plume ? 8 : strap ? 4 : 1);
                for (int i = 0; i < count - 1; i++)
                {
                    float u = i / (count - 1f), w = (i + 1) / (count - 1f);
                    Vector3 a = strand.at[i], b = strand.at[i + 1];
                    // Widths are halved, and the colour darkens by up to 0.08 toward the tip.
                    layer.Line(a, b, Across(strand, u) * .5f, Across(strand, w) * .5f,
                        strap ? 0 : strand.tone - u * .08f, strap ? Stuff.Strap : (plume ? Stuff.Plume : Stuff.Mane), default, Stuff.Coat, style);
                }
                if (strand.kind == Leather) Iron(layer, strand, style);
            }

            // The curb's mouthpiece, while there are reins. Its cable runs the bit, so a cable strand
            // is not here as well.
            if (_tacked && _cut.curb)
                for (int side = -1; side <= 1; side += 2)
                    layer.Line(HorseTack.Ring(_head, side), HorseTack.Shank(_head, side), .5f, .5f, 0f, (Stuff)10, default, Stuff.Coat, 7);

            Ears(layer);
        }

        /// <summary>The one strand drawn as something harder than a shaft, at whatever the foot reaches.</summary>
        private void Iron(HorseLayer layer, Strand strand, byte owner)
        {
            int n = strand.at.Length;
            Vector3 foot = strand.at[n - 1];
            Vector3 along = (strand.at[n - 1] - strand.at[0]);
            Vector3 fore = along.normalized;
            // This is forward with its part along the strap taken out. If the strap points along
            // forward, no iron is drawn.
            Vector3 out_ = strand.forward - fore * Vector3.Dot(strand.forward, fore);
            if (out_.sqrMagnitude < 1e-6f) return;
            out_.Normalize();
            var bars = HorseTack.Bars(_cut.iron, out var thick);
            // The size band's own bars, wherever the foot reaches.
            for (int i = 0; i < bars.Length; i++)
            {
                var b = bars[i];
                layer.Line(foot + out_ * b.x + fore * b.y, foot + out_ * b.z + fore * b.w, thick[i], thick[i], 0f, (Stuff)10, default, Stuff.Coat, owner);
            }
        }

        /// <summary>
        /// A pair of ears, long and close together on the poll: upright when pricked, pressed flat
        /// back when not.
        /// </summary>
        private void Ears(HorseLayer layer)
        {
            Vector3 poll = _head.poll, along = _head.along, front = _head.front, side = _head.side;
            for (int s = -1; s <= 1; s += 2)
            {
                float flick = s > 0 ? _flickL : _flickR;
                // Pinned back or pricked, the result is clamped to -1 to 1, so a flick kick of -9
                // presses the ear back.
                float t = Mathf.Clamp(ears + flick, -1f, 1f);
                var root = poll + side * (s * .045f) - along * .010f + front * .005f;
                Vector3 dir = t >= 0
                    ? -along + front * (.10f + .4f * t) + side * (s * (.45f - .30f * t))
                    : -along * (1 + t * .4f) - front * (.9f * -t) + side * (s * .55f);
                Vector3 end = root + dir.normalized * .135f;
                var mid = Vector3.Lerp(root, end, .45f) + side * (s * .004f);
                if (_earCups) layer.Line(root, mid, 1.45f, 1.25f, 0f, (Stuff)30, default, Stuff.Coat, 3);
                else layer.Line(root, mid, 1.15f, .95f, .05f, Stuff.Coat, front, Stuff.EarInside, 3);
                layer.Line(mid, end, .95f, .35f, .05f, Stuff.Coat, front, Stuff.EarInside, 3);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace Animals
{
    // Builds the horse's body as blobs and says where each part sits.
    public static class HorseModel
    {
        // The parts a blob can belong to.
        public const int Body = 0, Neck = 1, Head = 2, Eye = 3, Lower = 4,
            Tack = 5, Flanchard = 6, Crinet = 7, Chanfron = 8, Peytral = 9,
            Crupper = 10;

        public const float Pixels = 31f;

        public const float Lift = 0f;

        private static readonly Vector3 NeckRoot = new Vector3(0.4f, 0.84f, 0f);
        private const float NeckLength = 0.58f;

        private const float Cut = 0.5f;

        // The most the carriage turns, in degrees, for a pose value of one.
        public const float MostPitch = 10f;
        public const float MostRoll = 24f;
        public const float MostFall = 90f;
        public const float MostSit = 40f;

        private static readonly Vector3 Pivot = new Vector3(0.02f, 0f, 0f);
        private const float PivotX = 0.02f;
        private const float MostBend = 5f;
        private const float MostHinge = 12f;

        private static readonly Vector3 Rocks = new Vector3(0.02f, 0.72f, 0f);

        // How far each foot stands forward or back of its rest place.
        private static readonly float[] Stagger = { 0.03f, -0.02f, -0.02f, 0.03f };

        /// <summary>
        /// Each thread gets its own scratch buffer, starting null there. It grows only when a
        /// larger count is asked for and never shrinks, so concurrent ManeRoots calls never share
        /// it.
        /// </summary>
        [ThreadStatic]
        private static Vector3[] _rootsFound;

        // How wide the body is for this horse's build.
        public static float Width(HorseLook look)
        {
            // With heavy 0 this is 1.2, and with heavy 1 it is 1.45.
            return 1.2f + look.heavy * 0.25f;
        }

        // Where a foot stands on the ground: legs 0 and 1 are the fore legs.
        public static Vector3 FootAt(HorseLook look, HorsePose pose, int leg)
        {
            bool front = leg < 2;
            // Even legs go to negative z and odd legs to positive z. The fore gap is 0.09 and the
            // hind gap 0.085, scaled by Width/1.2, so heavy 0 keeps those figures exactly and
            // heavy 1 widens 0.09 to about 0.109.
            float z = (leg % 2 == 0 ? -1f : 1f) * (front ? 0.09f : 0.085f) * Width(look) / 1.2f;
            return Curved(pose, new Vector3(HorseLegs.RestX(front) + Stagger[leg], 0f, z));
        }

        // Where the tail leaves the body.
        public static Vector3 Dock(HorsePose pose)
        {
            return Spine(pose, new Vector3(-0.5f, 0.87f, 0f));
        }

        // A place on the body turned by the bend about the pivot.
        internal static Vector3 Curved(HorsePose pose, Vector3 p)
        {
            // With no bend the place comes back unchanged and no trig is done.
            return pose.bend == 0f ? p : Turned(p, Pivot, Swing(pose, p.x));
        }

        // A direction turned by the bend at the given place along the body.
        private static Vector3 CurvedWay(HorsePose pose, float x, Vector3 way)
        {
            return pose.bend == 0f ? way : Turned(way, Vector3.zero, Swing(pose, x));
        }

        public static Carriage CarriageOf(HorsePose pose)
        {
            // Pose values of one become radians here: arch 1 gives 5° and 12°, pitch 1 gives 10°,
            // roll 1 gives 24°, sit 1 gives 40° and fall 1 gives 90°.
            return new Carriage(pose.arch * MostBend * Mathf.Deg2Rad,
                pose.arch * MostHinge * Mathf.Deg2Rad,
                pose.pitch * MostPitch * Mathf.Deg2Rad,
                pose.roll * MostRoll * Mathf.Deg2Rad,
                Rocks, pose.sit * MostSit * Mathf.Deg2Rad,
                pose.fall * MostFall * Mathf.Deg2Rad, pose.lower);
        }

        // How far the bend turns a place along the body.
        private static float Swing(HorsePose pose, float x)
        {
            return SwingAt(pose.bend, x);
        }

        public static float SwingAt(float bend, float x)
        {
            // Ahead of the pivot, each unit of bend turns up to 14° over 0.45, capped at 1.3 times
            // that (18.2°). Behind it, the turn is 8° over 0.5, the other way, capped at -10.4°.
            // At bend 1, x = 0.47 gives 14° and x = -0.5 gives about -8.3°.
            return bend * (x > Pivot.x
                ? Mathf.Min((x - Pivot.x) / 0.45f, 1.3f) * 14f
                : Mathf.Max((x - Pivot.x) / 0.5f, -1.3f) * 8f) * Mathf.Deg2Rad;
        }

        // A place on the body, bent and then carried.
        public static Vector3 Spine(HorsePose pose, Vector3 p)
        {
            return CarriageOf(pose).To(Curved(pose, p));
        }

        // A place with the carriage undone.
        public static Vector3 Unspine(HorsePose pose, Vector3 p)
        {
            return CarriageOf(pose).From(p);
        }

        // The angle, in degrees, a place on the body is swung to.
        public static float Rock(HorsePose pose, float x)
        {
            // Bowed comes back in radians; the pitch and sit terms are added already in degrees.
            return CarriageOf(pose).Bowed(x) * Mathf.Rad2Deg
                + pose.pitch * MostPitch + pose.sit * MostSit;
        }

        // The lowest point of the body's ellipsoids under the carriage.
        public static float Lowest(HorseShape body, in Carriage carry)
        {
            // This stays float.MaxValue when there are no non-limb Body blobs.
            float lowest = float.MaxValue;
            foreach (var blob in body.blobs)
            {
                if (blob.limb || blob.part != HorseModel.Body) continue;
                Vector3 c = carry.To(blob.a);
                // A turned ellipsoid's half-height is the root of the summed squares of each
                // radius times its turned axis's y. An unturned ellipsoid with radius y 0.21
                // reaches 0.21 below its centre.
                float ex = blob.radii.x * carry.Way(blob.a, blob.ax).y;
                float ey = blob.radii.y * carry.Way(blob.a, blob.ay).y;
                float ez = blob.radii.z * carry.Way(blob.a, blob.az).y;
                lowest = Mathf.Min(lowest, c.y - Mathf.Sqrt(ex * ex + ey * ey + ez * ez));
            }
            return lowest;
        }

        private static Vector3 Posed(HorsePose pose, Vector3 p)
        {
            return CarriageOf(pose).To(p);
        }

        // Where a direction along the body points once the carriage is applied.
        private static Vector3 PosedWay(HorsePose pose, Vector3 at, Vector3 way)
        {
            return CarriageOf(pose).Way(at, way);
        }

        // The angle the neck rises at for the pose.
        private static float Rise(HorsePose pose)
        {
            // Neck 0 gives 47°, neck 1 gives 66° and neck -1 gives -50°. Lerp clamps its weight,
            // so neck values past ±1 stay at the ends.
            return Mathf.Lerp(47f, pose.neck >= 0f ? 66f : -50f,
                Mathf.Abs(pose.neck)) * Mathf.Deg2Rad;
        }

        // A place swung about the vertical through a point.
        private static Vector3 Turned(Vector3 p, Vector3 about, float angle)
        {
            Vector3 r = p - about;
            float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
            // Only x and z change; a positive angle carries +x toward +z.
            return about + new Vector3(r.x * c - r.z * s, r.y, r.x * s + r.z * c);
        }

        // The root, middle and top of the neck.
        private static void NeckLine(HorseLook look, HorsePose pose,
            out Vector3 root, out Vector3 bend, out Vector3 top)
        {
            // Only the places are kept; the run of the neck is thrown away.
            Vector3 along;
            root = NeckAt(look, pose, 0f, out along);
            bend = NeckAt(look, pose, 0.5f, out along);
            top = NeckAt(look, pose, 1f, out along);
        }

        // A place along the neck, from 0 at the root to 1 at the top, and the
        // way the neck runs there.
        private static Vector3 NeckAt(HorseLook look, HorsePose pose,
            float u, out Vector3 along)
        {
            float rise = Rise(pose) + pose.nod * 3f * Mathf.Deg2Rad;
            float turnAngle = pose.turn * 55f * Mathf.Deg2Rad;
            float swing = Swing(pose, NeckRoot.x);
            float length = NeckLength * (1f + look.neck * 0.06f);

            float across = Mathf.Cos(rise) * length;
            float angle = turnAngle * u;
            // The neck runs as an arc in plan whose heading turns from 0 to turnAngle. Near zero
            // turn, sin(a·u)/a tends to u and (1-cos)/a tends to 0, so the straight case is taken
            // to avoid dividing by almost nothing.
            float inX = Mathf.Abs(turnAngle) < 0.0001f ? u : Mathf.Sin(angle) / turnAngle;
            float outZ = Mathf.Abs(turnAngle) < 0.0001f ? 0f
                : (1f - Mathf.Cos(angle)) / turnAngle;
            Vector3 p = new Vector3(inX * across,
                Mathf.Sin(rise) * length * u + 0.03f * Mathf.Sin(Mathf.PI * u),
                outZ * across);

            // This is the derivative of p over u, divided by length. The 0.09424778 term is 0.03·π
            // from the hump, so it must change with that 0.03.
            along = new Vector3(
                Mathf.Cos(angle) * Mathf.Cos(rise),
                Mathf.Sin(rise) + 0.09424778f * Mathf.Cos(Mathf.PI * u) / length,
                Mathf.Sin(angle) * Mathf.Cos(rise));

            along = Turned(along, Vector3.zero, swing).normalized;
            // The offset is turned by the bend at the neck root, so the whole neck follows the
            // body's bend and must not be bent again.
            return Curved(pose, NeckRoot) + Turned(p, Vector3.zero, swing);
        }

        // How thick the neck is along it, before the horse's own thickness.
        private static float NeckRadius(float u)
        {
            // The radius is 0.165 at the root, 0.120 at the middle and 0.085 at the top.
            return u < 0.5f
                ? Mathf.Lerp(0.165f, 0.120f, u * 2f)
                : Mathf.Lerp(0.120f, 0.085f, (u - 0.5f) * 2f);
        }

        // How much thicker this horse's neck is.
        public static float NeckThickness(HorseLook look)
        {
            // With heavy 0 and neck 0 this is 1.06.
            return 1.06f + look.heavy * 0.20f + look.neck * 0.15f;
        }

        // Where the head's poll stands, the way it points, its front, its side
        // and its length.
        public struct HeadFrame
        {
            public Vector3 poll;
            public Vector3 along;
            public Vector3 front;
            public Vector3 side;
            public float length;
        }

        // The head frame with the carriage applied.
        public static HeadFrame HeadOf(HorseLook look, HorsePose pose)
        {
            HeadFrame f = HeadOnNeck(look, pose);
            // The unposed poll is kept because the directions must be turned at that place, not at
            // the posed one.
            Vector3 poll = f.poll;
            f.poll = Posed(pose, poll);
            f.along = PosedWay(pose, poll, f.along);
            f.front = PosedWay(pose, poll, f.front);
            f.side = PosedWay(pose, poll, f.side);
            return f;
        }

        private static HeadFrame HeadOnNeck(HorseLook look, HorsePose pose)
        {
            Vector3 root, bend0, top, top0;
            NeckLine(look, pose, out root, out bend0, out top);
            float turn = pose.turn * 55f * Mathf.Deg2Rad;
            // This is an angle below level: 52° at neck 0, 38° at neck 1 and 84° at neck -1, plus
            // 12° per unit of nod.
            float rise = (Mathf.Lerp(52f, pose.neck >= 0f ? 38f : 84f,
                Mathf.Abs(pose.neck)) + pose.nod * MostHinge) * Mathf.Deg2Rad;
            // The head turns 1.25 times the neck's turn, so it looks further round than the neck
            // top points.
            float swing = turn * 1.25f + Swing(pose, NeckRoot.x);
            top0 = new Vector3(Mathf.Cos(swing), 0f, Mathf.Sin(swing))
                * Mathf.Cos(rise) + Vector3.down * Mathf.Sin(rise);
            Vector3 along = top0.normalized;
            Vector3 out0 = new Vector3(-Mathf.Sin(swing), 0f, Mathf.Cos(swing));
            // The side is horizontal, so front is perpendicular to both it and along.
            top0 = Vector3.Cross(out0, along);
            Vector3 front = top0.normalized;
            // Head 0 gives 0.46.
            float length = 0.46f * (1f + look.head * 0.12f);
            return new HeadFrame
            {
                poll = top + front * 0.04f, along = along,
                front = front, side = out0, length = length,
            };
        }

        public static HorseShape Build(HorseLook look, HorsePose pose)
        {
            return Build(look, pose, null);
        }

        // Builds into a shape the caller already has, cleared first.
        public static HorseShape Build(HorseLook look, HorsePose pose,
            HorseShape into)
        {
            // A reused shape keeps nothing: blobs and spots are cleared, and its carriage and
            // marking are overwritten below.
            HorseShape shape = into ?? new HorseShape();
            shape.blobs.Clear();
            shape.spots.Clear();

            float width = Width(look);
            float heavy = look.heavy;
            Vector3 belt = new Vector3(0f, 0f, 0f);

            // The ribs and the belly swell a little with the breath.
            float b = 1f + pose.breathe * 0.03f;

            // body
            shape.Ellipsoid(new Vector3(0.02f, 0.73f, 0f) + belt,
                new Vector3(0.38f, (0.21f + heavy * 0.03f) * b, 0.19f * width * b), Stuff.Coat, 0.10f);
            shape.Ellipsoid(new Vector3(0f, 0.64f, 0f) + belt,
                new Vector3(0.27f, (0.10f + heavy * 0.02f) * b, 0.16f * width * b), Stuff.Coat, 0.10f);
            shape.Ellipsoid(new Vector3(0.32f, 0.76f, 0f) + belt,
                new Vector3(0.21f, 0.25f, 0.155f * width), Stuff.Coat, 0.10f);
            shape.Ellipsoid(new Vector3(0.24f, 0.93f, 0f) + belt,
                new Vector3(0.17f, 0.075f, 0.07f * width), Stuff.Coat, 0.08f);
            shape.Ellipsoid(new Vector3(-0.10f, 0.88f, 0f) + belt,
                new Vector3(0.22f, 0.09f, 0.14f * width), Stuff.Coat, 0.10f);
            shape.Ellipsoid(new Vector3(-0.30f, 0.85f, 0f) + belt,
                new Vector3(0.23f, 0.15f, 0.15f * width), Stuff.Coat, 0.10f);
            shape.Ellipsoid(new Vector3(0.47f, 0.66f, 0f) + belt,
                new Vector3(0.08f, 0.12f, 0.12f * width), Stuff.Coat, 0.08f);

            // shoulder and stifle on both sides.
            Vector3 right = HorseShape.Turn(Vector3.right, -56f);
            Vector3 up = HorseShape.Turn(Vector3.up, -56f);
            for (int s = -1; s <= 1; s += 2)
            {
                float f = s * width;
                shape.Ellipsoid(new Vector3(0.38f, 0.81f, 0.07f * f) + belt,
                    new Vector3(0.21f, 0.085f, 0.06f), right, up, Stuff.Coat, 0.07f);
                shape.Ellipsoid(new Vector3(-0.33f, 0.74f, 0.075f * f) + belt,
                    new Vector3(0.19f, 0.2f, 0.10f), Stuff.Coat, 0.08f);
            }

            // Only the trunk blobs are bent here. The neck and head already carry the bend through
            // NeckAt, so they are added after this point.
            if (pose.bend != 0f) Bent(shape, pose);

            // neck: pieces along the same curve the pose gives it.
            float thick = NeckThickness(look);
            float flat = 0.55f * Mathf.Sqrt(width);
            Vector3 at = NeckAt(look, pose, 0f, out var one);
            for (int u = 1; u <= NeckPieces; u++)
            {
                // With six pieces the first runs from u = 0 to 1/6 and the last from 5/6 to 1.
                float from = (u - 1f) / NeckPieces, to = u / (float)NeckPieces;
                Vector3 after = NeckAt(look, pose, to, out var two);
                shape.Limb(at, after, NeckRadius(from) * thick, NeckRadius(to) * thick,
                    Stuff.Coat, u == 1 ? 0.10f : 0.03f, flat * Mathf.Lerp(1f, 1.05f, from), part: Neck);
                // Each piece starts where the one before ended, so the neck has no gaps.
                at = after;
            }

            // head
            var frame = HeadOnNeck(look, pose);
            Vector3 poll = frame.poll;
            Vector3 along = frame.along, front = frame.front, side = frame.side;
            float length = frame.length;
            float nose = 1.25f;
            shape.Ellipsoid(poll + along * (0.08f * length) - front * 0.005f,
                new Vector3(0.09f, 0.08f, 0.075f * nose), along, front, Stuff.Coat, 0.05f, part: Head);
            shape.Ellipsoid(poll + along * (0.40f * length) - front * 0.06f,
                new Vector3(0.12f, 0.095f, 0.068f * nose), along, front, Stuff.Coat, 0.05f, part: Head);
            shape.Limb(poll + along * (0.28f * length) + front * 0.025f,
                poll + along * (0.86f * length), 0.062f, 0.05f, Stuff.Coat, 0.05f, 0.85f * nose, part: Head);
            // muzzle, then the eyes and nostrils.
            shape.Ellipsoid(poll + along * (0.92f * length) - front * 0.015f,
                new Vector3(0.055f, 0.068f, 0.055f * nose), along, front, Stuff.Muzzle, 0.04f, part: Head);
            shape.Ellipsoid(poll + along * (0.86f * length) - front * 0.06f,
                new Vector3(0.05f, 0.032f, 0.038f * nose), along, front, Stuff.Muzzle, 0.03f, part: Head);
            for (int s = -1; s <= 1; s += 2)
            {
                shape.Ellipsoid(poll + along * (0.27f * length) + front * 0.012f + side * (s * 0.072f * nose),
                    new Vector3(0.022f, 0.020f, 0.018f), along, front, Stuff.Coat, 0.01f, part: Eye);
                shape.Dot(poll + along * (0.97f * length) + side * (s * 0.035f * nose),
                    0.015f, Stuff.Nostril, side * s + along * 0.6f);
            }

            if (look.armour)
            {
                int from = shape.blobs.Count;
                HorseArmour.Trunk(shape, look);
                // Only the blobs Trunk just added are bent. Head armour follows the frame, which
                // is already bent.
                if (pose.bend != 0f) Bent(shape, pose, from);
                HorseArmour.Head(shape, look, frame);
            }

            // Tack goes on last, bent with the body.
            if (look.tack)
            {
                int from = shape.blobs.Count;
                HorseTack.Tree(shape, look);
                if (pose.bend != 0f) Bent(shape, pose, from);
                // The collar is built from NeckAt, which is already bent, so it is added after
                // Bent.
                if (look.saddle == Saddle.Harness) Collar(shape, look, pose, thick, flat);
                HorseTack.Spots(shape, pose, look, frame);
            }

            shape.carriage = CarriageOf(pose);

            // Where this horse's tack marks hang: none without tack.
            TackMarks saddle;
            saddle = look.tack ? HorseTack.Marks(look.saddle)
                : default(TackMarks);
            TackMarks marks = saddle;
            marks.bend = pose.bend;
            if (look.unseen != 0) HorseTack.Leave(ref marks, look.unseen);

            DrapeMarks drape = default(DrapeMarks);
            if (look.drape)
            {
                drape = DrapeMarks.Of(look);
                drape.bend = pose.bend;
                Vector3 neckRoot = NeckAt(look, pose, 0f, out var run);
                drape.neckFrom = neckRoot;
                // The floor of 0.01 keeps the division below finite.
                drape.neckLength = Mathf.Max((frame.poll - neckRoot).magnitude, 0.01f);
                drape.neckAlong = (frame.poll - neckRoot) / drape.neckLength;
                // Places along the neck, and the side across the way it runs at each.
                drape.neck0 = NeckAt(look, pose, 0f, out var run0);
                drape.neck1 = NeckAt(look, pose, 1f / 3f, out var run1);
                drape.neck2 = NeckAt(look, pose, 2f / 3f, out var run2);
                drape.neck3 = NeckAt(look, pose, 1f, out var run3);
                // Each left is the way the neck runs, turned 90° flat.
                drape.left0 = new Vector3(-run0.z, 0f, run0.x).normalized;
                drape.left1 = new Vector3(-run1.z, 0f, run1.x).normalized;
                drape.left2 = new Vector3(-run2.z, 0f, run2.x).normalized;
                drape.left3 = new Vector3(-run3.z, 0f, run3.x).normalized;
                if (look.tack) HorseDrape.Under(ref marks);
            }

            ArmourMarks armour = default(ArmourMarks);
            if (look.armour)
            {
                armour = HorseArmour.Of(look);
                armour.bend = pose.bend;
                var back = NeckAt(look, pose, 0f, out var aback);
                var mid = NeckAt(look, pose, 1f / 3f, out var amid);
                var neck = NeckAt(look, pose, 2f / 3f, out var aneck);
                var top = NeckAt(look, pose, 1f, out var atop);
                HorseArmour.Neck(ref armour, back, frame.poll, back, aback,
                    mid, amid, neck, aneck, top, atop);
                if (look.tack) HorseArmour.Over(ref marks, in armour);
            }

            // A packsaddle always comes with a halter.
            bool halter = look.halter
                || (look.tack && look.saddle == Saddle.Pack);
            shape.marking = new Marking
            {
                face = look.face, coat = look.coat, halter = halter, roan = look.Roan, dun = look.Dun,
                head = frame, tack = marks, drape = drape, armour = armour,
            };
            // Everything goes in before Pack.
            shape.Pack();
            return shape;
        }

        // How many pieces the neck is built in.
        private const int NeckPieces = 6;

        // A harness collar: a ring of links round the neck and two straps.
        private static void Collar(HorseShape shape, HorseLook look, HorsePose pose,
            float thick, float flat)
        {
            Vector3 neck = NeckAt(look, pose, 0.2f, out var way);
            Vector3 side = Vector3.Cross(Vector3.up, way).normalized;
            Vector3 out0 = Vector3.Cross(way, side).normalized;
            float across = NeckRadius(0.2f) * thick + 0.040f;
            float down = NeckRadius(0.2f) * thick * flat + 0.045f;
            for (int i = 0; i < 14; i++)
            {
                // The 14 links sit evenly, 2π/14 apart round the ring.
                float angle = i * Mathf.PI * 2f / 14f;
                // The front links hang a little proud of the ring.
                float hang = Mathf.Sin(angle) < 0f ? 1.25f : 1f;
                Vector3 link = neck + out0 * (Mathf.Sin(angle) * across * hang - 0.02f)
                    + side * (Mathf.Cos(angle) * down);
                shape.Ellipsoid(link, new Vector3(0.055f, 0.055f, 0.055f), Stuff.Hide,
                    0.02f, part: Tack);
            }
            for (int s = -1; s <= 1; s += 2)
            {
                shape.Limb(neck + out0 * (across + 0.05f) + side * (s * down * 0.45f)
                        + way * 0.04f,
                    neck - out0 * (across * 1.2f) + side * (s * down * 0.8f)
                        + way * 0.05f, 0.018f, 0.015f, Stuff.Wood, 0.004f, part: Tack);
            }
        }

        // Bends every blob from `from` on by its share of the bend: places and
        // ends turned, axes turned by the bend where the blob sits.
        private static void Bent(HorseShape shape, HorsePose pose, int from = 0)
        {
            for (int i = from; i < shape.blobs.Count; i++)
            {
                var b = shape.blobs[i];
                // A limb's axes turn by the bend at its middle, while each end is curved at its
                // own x.
                float x0 = b.limb ? b.middle.x : b.a.x;
                b.ax = CurvedWay(pose, x0, b.ax);
                b.ay = CurvedWay(pose, x0, b.ay);
                b.az = CurvedWay(pose, x0, b.az);
                b.a = Curved(pose, b.a);
                b.b = Curved(pose, b.b);
                // The middle is worked out again from the bent ends.
                b.middle = b.limb ? (b.a + b.b) * 0.5f : b.a;
                shape.blobs[i] = b;
            }
        }

        // Where the mane's roots sit on the surface of the body along the neck.
        public static void ManeRoots(HorseShape body, HorseLook look, HorsePose pose,
            List<Vector3> roots, int count, float from = 0f, float[] last = null)
        {
            roots.Clear();
            if (count <= 0) return;
            if (_rootsFound == null || _rootsFound.Length < count)
                _rootsFound = new Vector3[count];
            var found = _rootsFound;
            for (int i = 0; i < count; i++)
            {
                // The roots spread evenly from `from` to 1. With from 0.2 and count 5 they fall at
                // 0.2, 0.4, 0.6, 0.8 and 1.0; a count of 1 gives `from` alone.
                float u = from + (1f - from) * i / Mathf.Max(1f, count - 1f);
                Vector3 at = NeckAt(look, pose, u, out var along);
                Vector3 side = new Vector3(-along.z, 0f, along.x);
                Vector3 below = Vector3.Cross(side.normalized, along).normalized;
                // Flipped so its y is never negative. Each search starts 0.4 along it and marches
                // back toward the neck.
                if (below.y < 0f) below = -below;
                // Where `last` holds a slot for this root, the search starts from that root's
                // previous distance.
                found[i] = last != null && i < last.Length
                    ? Surface(body, Posed(pose, at + below * 0.4f),
                        -PosedWay(pose, at, below), ref last[i], true)
                    : Surface(body, Posed(pose, at + below * 0.4f),
                        -PosedWay(pose, at, below), true);
            }
            for (int i = 0; i < count; i++) roots.Add(found[i]);
        }

        // Where the tail leaves the body, and the way it points out of it.
        public static Vector3 Tailhead(HorseShape body, HorsePose pose, out Vector3 back)
        {
            back = PosedWay(pose, Curved(pose, new Vector3(-0.5f, 0.87f, 0f)),
                CurvedWay(pose, -0.5f, Vector3.left));
            // The search starts 0.4 out behind the dock and marches back in.
            return Surface(body, Dock(pose) + back * 0.4f, -back, true);
        }

        // The horizontal way straight off the side of the neck.
        public static Vector3 NeckSide(HorseLook look, HorsePose pose)
        {
            Vector3 at = NeckAt(look, pose, 0.5f, out var up);
            return PosedWay(pose, at, new Vector3(-up.z, 0f, up.x).normalized);
        }

        // Where a way from `from` meets the body's surface, marching in steps
        // of the field's own distance.
        public static Vector3 Surface(HorseShape body, Vector3 from, Vector3 way, bool flesh = false)
        {
            float travelled = 0f;
            return Surface(body, from, way, ref travelled, flesh);
        }

        public static Vector3 Surface(HorseShape body, Vector3 from, Vector3 way, ref float near, bool flesh = false)
        {
            way.Normalize();
            // Start a little short of the last distance found, if that is still outside.
            float travelled = 0f;
            // The start moves 0.03 short of the last distance only while that point is still
            // outside. Otherwise it goes back to zero, so a surface nearer than before is not
            // stepped past.
            if (near > 0.04f && body.Field(from + way * (near - 0.03f), flesh) > 0.002f)
                travelled = near - 0.03f;
            // There are at most 64 steps, each 0.8 of the field value and at least 0.002. The loop
            // stops once travel passes 1.5, and the place reached is returned even if no surface
            // was met.
            for (int step = 0; step < 64; step++)
            {
                float f = body.Field(from + way * travelled, flesh);
                if (f < 0.002f) break;
                travelled += Mathf.Max(f * 0.8f, 0.002f);
                if (travelled > 1.5f) break;
            }
            near = travelled;
            return from + way * travelled;
        }
    }
}

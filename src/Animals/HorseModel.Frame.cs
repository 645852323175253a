using UnityEngine;

namespace Animals
{
	// One horse's pose for one frame - its proportions, its stance, where it is - plus the way points
	// move between the world and its own drawn space, and how sizes convert between the two.
	public struct RiderFrame
	{
		public HorsePose pose;

		public float yaw, unit, scale, pace, spin;
		// How far the drawn ground sits below the horse's origin this beat.
		public float bob;
		public Vector2 at;
		public RiderSeat seat;
		public SaddleTops tops;
		public TackCut cut;
		public HorseShape shape;
		// The irons at this frame: where each one is now, and how far each is off its resting place.
		public Vector3 ironNowR, ironNowL, ironOffR, ironOffL;
		public bool ironKnownR, ironKnownL;
		// Whether each iron is taken by a foot this frame, and how long it has been taken.
		public bool ironTakenR, ironTakenL;
		public float ironSinceR, ironSinceL;

		public const float Ref = 31.744f;

		// The hook as a point in the drawn space, bent along the spine.
		public Vector3 Hook => Tack(cut.hook);
		// Where a foot goes for its iron: while the iron isn't taken, hanging where it is (or at its rest,
		// if it isn't known); once taken, easing from its offset onto its rest over a short beat.
		public Vector3 IronFoot(int side)
		{
			// A negative side is the right iron, which pairs with the near eye point in Eye.
			bool right = side < 0;
			if (!(right ? ironTakenR : ironTakenL))
			{
				if (!(right ? ironKnownR : ironKnownL)) return InIron(side);
				// A known but untaken iron hangs at its current spot, dropped by the same 0.55 of
				// the seat height that InIron uses.
				return (right ? ironNowR : ironNowL) + Vector3.down * (0.55f * seat.tall);
			}
			// t runs from 0 to 1 over 0.12 of ironSince. Smoothstep (3t² - 2t³) leaves the whole
			// offset at t = 0, half at t = 0.5, and none at t = 1.
			float t = Mathf.Clamp01((right ? ironSinceR : ironSinceL) / 0.12f);
			return InIron(side) + (right ? ironOffR : ironOffL) * (1f - t * t * (3f - 2f * t));
		}
		// A point in the drawn space bent along the spine.
		public Vector3 Tack(Vector3 straight) => HorseModel.Spine(pose, straight);

		// Drawn-space readers: Px turns pixels into drawn units, Own turns world units into them.
		public float Px(float px) => px / scale;
		/// <summary>
		/// Own(u) equals Px(u * Ref), so Ref counts pixels per world unit.
		/// </summary>
		public float Own(float units) => units * (Ref / scale);
		public Vector3 Own(Vector3 units) => units * (Ref / scale);
		public Vector3 ScreenRight => new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw)); // on screen, pointing right
		// The ground under the feet this beat, in the drawn space.
		public Vector3 Ground => Vector3.down * bob;
		// The drawn height of the hip of a person standing on the ground.
		public float Standing => 7.64f / scale;
		// The seat's eye points: the far one for a side of zero or more, the near one for a negative side.
		public Vector3 Eye(int side) => side >= 0 ? seat.eyeFarAt : seat.eyeNearAt;
		// An iron's resting place: below its eye point by part of the seat's height.
		public Vector3 InIron(int side) => Eye(side) + Vector3.down * (0.55f * seat.tall);

		// A world spot in the drawn space, off the frame's yaw, place and unit; depth on screen is
		// squashed to 0.4 of the width.
		public Vector3 ToDrawn(Vector2 world)
		{
			Vector2 was = world - at;
			// Dividing by 0.4 undoes the on-screen squash of depth, and ToWorld multiplies it
			// back. The result sits at y = -bob, on Ground.
			float right = was.x / unit, forward = was.y / 0.4f / unit;
			float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
			return new Vector3(right * cos + forward * sin, -bob, -right * sin + forward * cos);
		}
		public Vector2 ToWorld(Vector3 drawn)
		{
			float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
			// This is the inverse of the rotation in ToDrawn. Drawn y is dropped, so height never
			// moves the world point.
			float right = drawn.x * cos - drawn.z * sin, fore = drawn.x * sin + drawn.z * cos;
			return at + new Vector2(right, fore * 0.4f) * unit;
		}

		public static Vector3 Dir(float degrees) => new Vector3(Mathf.Cos(degrees * Mathf.Deg2Rad), 0f, Mathf.Sin(degrees * Mathf.Deg2Rad));
		public static Vector3 Lean(Vector3 way, float degrees)	// `degrees` off straight up toward the way
		{
			float fall = degrees * Mathf.Deg2Rad;
			Vector3 side = new Vector3(way.x, 0f, way.z);
			// A way with no horizontal part leans toward Vector3.right instead of normalizing a
			// zero vector.
			side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
			return (Vector3.up * Mathf.Cos(fall) + side * Mathf.Sin(fall)).normalized;
		}

		// A person on foot, walking or running in the horse's drawn space.
		public void OnFoot(Vector3 ground, Vector2 going, float face, float dt, ref float cycle, RiderPose into, float lean = 0f)
		{
			float pixels = going.magnitude * unit;
			// Quick rises from 0 at rest to 1 at 8.75. Live fades the whole cycle out below 1, so
			// someone barely moving doesn't step.
			float quick = Mathf.Clamp01(pixels / 8.75f);
			float live = Mathf.Clamp01(pixels);
			// The cycle turns 1.3 times per unit of dt when slow and 3.2 when quick is 1.
			cycle += dt * Mathf.PI * 2f * (1.3f + 1.9f * quick) * live;
			// She leans into her sideways movement on screen, plus any lean asked for.
			Vector3 way = going.sqrMagnitude > 1e-6f ? new Vector3(going.x, 0f, going.y).normalized : Dir(face);
			Vector3 right = ScreenRight, fore = way;
			// Screen-sideways speed tips her 12 degrees per 5, clamped to ±22 degrees before the
			// asked lean is added.
			float fall = (Mathf.Clamp(unit * (going.x * Mathf.Cos(yaw) - going.y * Mathf.Sin(yaw)) / 5f * 12f, -22f, 22f) + lean) * Mathf.Deg2Rad;
			// The stride grows with speed, counted in world units; the foot lift and the bob in pixels.
			float stride = Own(0.04f + 0.09f * quick) * live;
			float lift = Px(1f + 1.5f * quick) * live;
			// Abs(cos) bobs the hip twice per cycle, once for each foot's step.
			float bob = Px(1f) * quick * Mathf.Abs(Mathf.Cos(cycle));
			into.hip = ground + Vector3.up * (Standing + bob);
			into.up = (Vector3.up * Mathf.Cos(fall) + right * Mathf.Sin(fall)).normalized;
			into.face = into.look = face;
			into.nod = into.give = 0f;
			// The feet swing in opposite phase, and each lifts only during its own half of the
			// cycle.
			into.footR = ground + right * Px(1.9f) + fore * (stride * Mathf.Sin(cycle)) + Vector3.up * (lift * Mathf.Max(0f, Mathf.Cos(cycle)));
			into.footL = ground - right * Px(1.9f) - fore * (stride * Mathf.Sin(cycle)) + Vector3.up * (lift * Mathf.Max(0f, -Mathf.Cos(cycle)));
			int facing = RiderSeat.Facing(yaw * Mathf.Rad2Deg + face, -1, 8f); // which way she presents
			float reach = facing == 0 || facing == 1 ? 7f : 1.5f; // facings 0 and 1 hold the hands out wide; the rest at her sides
			Vector3 roll = fore * (stride * 0.8f * Mathf.Sin(cycle));
			into.handR = ground + right * Px(reach) + Vector3.up * Px(7.3f) - roll; // swinging against the step
			into.handL = ground - right * Px(reach) + Vector3.up * Px(7.3f) + roll;
			// Without a rein to her hands their hints just point the way she's facing.
			into.hintR = into.hintL = Dir(face);
			into.toeR = into.toeL = 0f; into.legR = into.legL = 0f;
			into.seated = 0f;
			into.ironR = into.ironL = into.reinR = into.reinL = false;
			into.overR = into.overL = false;
			into.ground = true;
		}
	}
}

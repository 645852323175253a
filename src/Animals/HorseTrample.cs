using System.Collections.Generic;
using UnityEngine;
using static Core.Enums;
using Player;
using Audio;
using Camera;

namespace Animals
{
	// Trampling: riding into someone on their feet at speed knocks them down and hurts them - a body's
	// worth of it, so a charge through a crowd spills it; at a walk it's nothing, so threading through
	// the town hurts no one. Whoever goes down takes it as coming from the rider.
	[RequireComponent(typeof(Horse))]
	[DisallowMultipleComponent]
	public sealed class HorseTrample : MonoBehaviour
	{
		// Closing at least this fast, it's a hit; at Full or faster, a hit at full strength.
		const float From = 2.6f, Full = 9f;
		// What a head-on hit at a full charge costs, at ordinary size.
		const float Most = 55f;
		// Once someone has been hit, the horse can't hit them again for this long.
		const float Again = 1f;
		// The weight is the size cubed, measured against an ordinary horse's.
		const float Usual = 0.87f;

		Horse _horse;
		readonly Dictionary<Character, float> _took = new Dictionary<Character, float>();
		readonly List<Character> _forget = new List<Character>();
		readonly List<Character> _near = new List<Character>();

		void Awake()
		{
			_horse = GetComponent<Horse>();
		}

		void FixedUpdate()
		{
			if (_horse == null || _horse.IsDown) return;
			Vector2 move = _horse.Velocity;
			float speed = move.magnitude;
			// Below this closing speed nothing is checked, which also keeps speed above zero for
			// the divide on the next line.
			if (speed < From) return;
			Vector2 way = move / speed;
			Character rider = _horse.RiddenBy;
			float unit = _horse.UnitSize;
			Vector2 front = _horse.ToWorld(new Vector2(0.5f, 0f));
			float reach = (_horse.HalfWidth + 0.2f) * unit; // the body from their middle, off their own size
			// Weight is (size / 0.87) cubed, with size floored at 0.3. Size 0.87 gives 1, and size
			// 1.0 gives about 1.52.
			float weight = Mathf.Pow(Mathf.Max(0.3f, _horse.look.size) / Usual, 3f);

			_near.Clear();
			// The loop walks this copy rather than Character.All itself while hits are dealt.
			_near.AddRange(Character.All); // everyone living - the ring below keeps it to the near ones
			foreach (Character body in _near)
			{
				if (body == null || body == rider || !body.IsAlive || body.IsDown || body.Mounted) continue;
				if (body.rb != null && !body.rb.simulated) continue; // not moved by physics right now
				Vector2 to = (Vector2)body.transform.position - front;
				float at = reach + body.Radius;
				// Skip anyone outside the ring around the front, or more than a quarter unit
				// behind it along the way of travel.
				if (to.sqrMagnitude > at * at || Vector2.Dot(to, way) < -0.25f * unit) continue;
				Vector2 theirs = body.rb != null ? body.rb.linearVelocity : Vector2.zero;
				float closing = Vector2.Dot(move - theirs, way);
				if (closing < From) continue;
				// The same body can be hit at most once per Again seconds, whatever the speed.
				if (_took.TryGetValue(body, out float last) && Time.time - last < Again) continue;
				_took[body] = Time.time;
				Take(body, rider, way, to, closing, weight);
			}
			// The record is only pruned once it holds more than 16 entries, not every step.
			if (_took.Count > 16) Forget();
		}

		void Take(Character body, Character rider, Vector2 way, Vector2 to, float closing, float weight)
		{
			// Force is 0 at a closing speed of 2.6 and 1 at 9 or more. A closing speed of 5.8
			// gives 0.5.
			float force = Mathf.Clamp01((closing - From) / (Full - From));
			// The horse's weight times a full charge's worth, falling off steeply below it; never less than a knock.
			float hit = Mathf.Max(3f, Most * weight * Mathf.Pow(force, 1.5f));
			Vector2 side = new Vector2(-way.y, way.x);
			// The push points mostly ahead, tilted toward whichever side of the horse's path the
			// body stands on.
			Vector2 push = (way * 0.7f + side * (Vector2.Dot(to, side) >= 0 ? 0.6f : -0.6f)).normalized;
			if (rider != null) NpcBrain.Weigh(body, rider, hit); // they ran into them - whoever's on the ground takes it as from them
			if (body.Health != null) body.Health.Damage(hit, push, DamageType.Physical, hit * 2f, rider, null, WoundKind.Blunt, null);
			if (rider != null) NpcBrain.Struck(body, rider, true, hit);
			// Often they go down from a hit like this - knocked off their feet for a moment.
			if (Random.value < Mathf.Clamp01(0.2f + 1.2f * force * Mathf.Sqrt(weight)))
			{
				var fall = body.OnBody<FallOver>(true);
				if (fall != null) fall.Fall(push, Random.Range(1.4f, 2.6f), -1f, false, null);
			}
			Vector2 at = body.transform.position;
			GameSounds.At("Combat/Hit/Dull", at, 0.6f + 0.4f * force, 14f, AudioBus.World);
			_horse.Jolt(Vector2.Dot(to, side) >= 0 ? 1f : -1f, 0.3f + 0.4f * force);
			CameraShaker.ShakeAt(CameraShaker.Kind.LandedHit, at, 8f, 0.4f + 0.5f * force);
		}

		void Forget()
		{
			_forget.Clear();
			foreach (var pair in _took)
				if (pair.Key == null || Time.time - pair.Value > Again) _forget.Add(pair.Key);
			foreach (Character body in _forget) _took.Remove(body);
		}
	}
}

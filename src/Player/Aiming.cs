using System.Collections.Generic;
using UnityEngine;
using static Player.Hurtbox;

namespace Player
{
	/// Where the cursor's shot lands, and what it hits.
	public static class Aiming
	{
		private const float Beyond = 3f;

		/// <summary>The thing the cursor's shot lands on — a body part on a live character — or false.</summary>
		/// <param name="self">Whose shot this is; you never target yourself.</param>
		/// <param name="assistRadius">
		/// How far off a part the cursor may sit and still count, in world units. Overlap always counts.
		/// </param>
		/// <param name="target">On true, the character hit; null otherwise.</param>
		/// <param name="point">The world point that target is judged at.</param>
		public static bool Pick(Character self, Vector2 cursor, float assistRadius, out Character target, out Vector2 point)
		{
			target = null;
			point = cursor;

			Hurtbox under = null;
			Hurtbox near = null;
			// Starting at assistRadius means only parts strictly closer than the radius qualify as
			// near.
			var nearDist = assistRadius;

			foreach (var hurtbox in Hurtbox.All)
			{
				// Cheap cull by pivot before any collider query; Beyond allows for a part's reach
				// past its pivot. With assistRadius 1, pivots over 4 units away are skipped (16 in
				// squared terms).
				if (hurtbox == null || ((Vector2)hurtbox.transform.position - cursor).sqrMagnitude > (Beyond + assistRadius) * (Beyond + assistRadius)) continue;
				if (!Aimable(hurtbox, self)) continue;

				if (hurtbox.Box.OverlapPoint(cursor))
				{
					if (under == null || Better(hurtbox, under)) under = hurtbox;
					continue;
				}
				var distance = Vector2.Distance(cursor, hurtbox.Box.ClosestPoint(cursor));
				if (distance < nearDist)
				{
					nearDist = distance;
					near = hurtbox;
				}
			}

			// Any overlap beats any near miss, however close the near miss is.
			if (under != null)
			{
				target = under.Owner;
				// Only a head hit aims at the part itself. Other parts aim at the owner's torso.
				point = under.region == Region.Head ? under.Center : CenterMass(target);
				return true;
			}

			if (near == null) return false;
			target = near.Owner;
			point = CenterMass(target);
			return true;
		}

		/// Where the physics body is judged from, when the aim needs somewhere to fall back: the torso
		/// centre, else a point over the body's feet.
		public static Vector2 CenterMass(Character character)
		{
			var torso = Find(character, Region.Torso);
			return torso != null ? torso.Center : character.Drawn + Vector2.up * 0.4f;
		}

		/// <summary>One character's body part — at most one of each per frame.</summary>
		/// <remarks>
		/// A frame's answers are the same whoever asks, so the first ask indexes them.
		/// </remarks>
		public static Hurtbox Find(Character character, Region region)
		{
			if (character == null) return null;
			if (_partsFrame != Time.frameCount) IndexParts();
			return Parts.TryGetValue(character, out var arr) ? arr[(int)region] : null;
		}

		private static void IndexParts()
		{
			_partsFrame = Time.frameCount;

			// Answered out the previous frame: back to the spare pile, the dictionary left clear.
			foreach (var arr in Parts.Values)
			{
				// Cleared before reuse so a popped array carries no previous owner's parts.
				System.Array.Clear(arr, 0, arr.Length);
				Spare.Push(arr);
			}
			Parts.Clear();

			foreach (var hurtbox in Hurtbox.All)
			{
				// Fallen parts go unindexed, so CenterMass falls back to the drawn position.
				if (hurtbox == null || hurtbox.Owner == null || hurtbox.Fallen) continue;
				if (!Parts.TryGetValue(hurtbox.Owner, out var arr))
				{
					arr = Spare.Count > 0 ? Spare.Pop() : new Hurtbox[4];
					Parts[hurtbox.Owner] = arr;
				}
				var slot = (int)hurtbox.region;
				// The first part found per region wins, and later duplicates are ignored.
				if (arr[slot] == null) arr[slot] = hurtbox;
			}
		}

		/// Live, standing, and fair game: someone else's, not a prone rag, not a dead man's gear.
		private static bool Aimable(Hurtbox hurtbox, Character self)
		{
			if (hurtbox == null || hurtbox.Box == null || !hurtbox.Box.isActiveAndEnabled) return false;
			var body = hurtbox.Box.attachedRigidbody;
			if (body != null && !body.simulated) return false;
			if (hurtbox.Owner == null || hurtbox.Owner == self || !hurtbox.Owner.IsAlive) return false;
			return !hurtbox.Fallen;
		}

		private static bool Better(Hurtbox candidate, Hurtbox current)
		{
			// Across characters, the lower GroundY wins. Within one character, the Rank order
			// decides, with the head first.
			if (candidate.Owner != current.Owner) return candidate.GroundY < current.GroundY;
			return Rank(candidate.region) < Rank(current.region);
		}

		private static int Rank(Region region) =>
			region switch
			{
				Region.Head => 0,
				Region.Torso => 1,
				Region.Arm => 2,
				_ => 3
			};

		// Indexed once per frame and reused, so neither dictionary nor its values reallocate.
		private static readonly Dictionary<Character, Hurtbox[]> Parts = new();
		private static readonly Stack<Hurtbox[]> Spare = new();
		/// <summary>
		/// Negative so the first Find always indexes.
		/// </summary>
		private static int _partsFrame = -1;
	}
}

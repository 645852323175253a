using Net.Items;
using UnityEngine;

namespace Player
{
	/// <summary>Tracks a torch taken up by an NPC. Once it has lain on the ground for
	/// <see cref="BurnsDown"/> seconds it is removed. When anyone other than an NPC holds it, the
	/// tracking stops.</summary>
	public sealed class NpcTorch : MonoBehaviour
	{
		/// <summary>Seconds a dropped torch lies before it is removed.</summary>
		public const float BurnsDown = 180f;

		/// <summary>The NPC the torch belongs to.</summary>
		public NpcBrain Owner;

		private WeaponPickup _pickup;
		private float _nextLook;

		private void Awake() => _pickup = GetComponent<WeaponPickup>();

		private void Update()
		{
			// Checked once a second, so removal comes within about a second of the limit.
			if (Time.time < _nextLook) return;
			_nextLook = Time.time + 1f;
			if (_pickup == null) { Destroy(this); return; }
			if (_pickup.IsEquipped)
			{
				_lyingSince = -1f;
				var holder = Character.Holding(transform);
				// A holder that is not an NPC ends the tracking; when no holder is found it
				// carries on.
				if (!ReferenceEquals(holder, null) && holder is not NpcBrain) Destroy(this);
				return;
			}
			// The first check on the ground only starts the clock.
			if (_lyingSince < 0f) { _lyingSince = Time.time; return; }
			if (Time.time - _lyingSince >= BurnsDown) Gone(_pickup);
		}

		/// <summary>The torch is out: removed from the world.</summary>
		public static void Gone(WeaponPickup torch)
		{
			if (torch == null) return;
			WorldThings.Taken(torch.gameObject);
			Destroy(torch.gameObject);
		}
		/// <summary>
		/// Below zero means not lying on the ground.
		/// </summary>
		private float _lyingSince = -1f;
	}
}

/*
 * Shows a lance lying in the world that the local player can pick up offline. On Start it lays a
 * drawn lance along angle and, if no collider exists, adds a trigger circle for interaction.
 * Interacting gives the player a new lance with this one's colours and war flag.
 */
using Interaction;
using UnityEngine;

namespace Player
{
	[DisallowMultipleComponent]
	public class LyingLance : MonoBehaviour, IInteractable
	{
		private void Start()
		{
			float radians = this.angle * Mathf.Deg2Rad;
			// The drawn lance is laid along the angle and parented to this object, keeping its
			// world placement.
			this._drawn = Lance.Lay(base.transform.position, new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)), this.paint, this.second, 3.6f);
			this._drawn.transform.SetParent(base.transform, true);
			Collider2D collider2D;
			if (base.TryGetComponent<Collider2D>(out collider2D))
			{
				return;
			}
			// A collider already on the object is used as it stands; otherwise a 0.8-unit trigger
			// on the Ignore Raycast layer is added.
			base.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
			CircleCollider2D circleCollider2D = base.gameObject.AddComponent<CircleCollider2D>();
			circleCollider2D.isTrigger = true;
			circleCollider2D.radius = 0.8f;
		}

		public bool Interactable
		{
			get
			{
				// Offered only offline; the setter ignores writes.
				return !Net.Authority.Online && LyingLance.Wants(PlayerMovement.Local);
			}
			set
			{
			}
		}

		public string InteractionText
		{
			get
			{
				return "Take the lance";
			}
		}

		private static bool Wants(PlayerMovement player)
		{
			Lance lance;
			// A player wants the lance when alive, not down and not scripted, and either has no
			// Lance or has one that is not Whole.
			return player != null && player.IsAlive && !player.IsDown && !player.IsScripted && (!player.TryGetComponent<Lance>(out lance) || !lance.Whole);
		}

		public void OnInteractionBegin()
		{
		}

		public void OnInteractionEnd()
		{
		}

		public void OnInteracted()
		{
			PlayerMovement local = PlayerMovement.Local;
			// The conditions are checked again at the moment of use.
			if (Net.Authority.Online || !LyingLance.Wants(local))
			{
				return;
			}
			Lance lance = Lance.Give(local, this.paint, this.second);
			lance.war = this.war;
			Audio.GameSounds.At("World/Wood/Fall", base.transform.position, 0.3f, 10f, Audio.AudioBus.World);
		}

		private GameObject _drawn;

		public Color32 paint = new Color32(150, 34, 30, byte.MaxValue);

		public Color32 second = new Color32(222, 212, 186, byte.MaxValue);

		[Tooltip("Ridden at someone in earnest: its hits hurt (Lance.war). Off, a tilting lance that only unhorses.")]
		public bool war = true;

		[Tooltip("The way it lies, degrees.")]
		public float angle = 8f;
	}
}

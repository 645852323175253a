using UnityEngine;

namespace Camera
{
	/// <summary>
	/// The collider is forced to be a trigger in Awake, since only trigger callbacks drive the
	/// zone.
	/// </summary>
	[RequireComponent (typeof (Collider2D))]
	public class CameraZone : MonoBehaviour
	{
		[Tooltip ("Where the camera looks. Empty = this object, plus the offset.")]
		public Transform viewPoint;
		public Vector2 offset;

		[Min (0.05f), Tooltip ("1 is the normal view, 2 is twice as close, 0.5 twice as far.")]
		public float zoom = 1f;
		[Range (0f, 1f), Tooltip ("0 holds the view still. Higher lets it drift after the player a little, so it does not feel frozen.")]
		public float lean;
		[Min (0.1f), Tooltip ("How quickly the camera moves to the view.")]
		public float moveSpeed = 4f;
		[Min (0.1f), Tooltip ("How quickly the zoom changes.")]
		public float zoomSpeed = 3f;

		[Min (0f), Tooltip ("Leaving, the camera starts back at this zone's speeds and eases into its normal ones over this many seconds, so a slow zone never drags on the way out.")]
		public float backToNormalWithin = 2f;
		[Tooltip ("Where zones overlap, the highest wins; the latest entered wins a tie.")]
		public int priority;

		[Header ("Preview")]
		public Color previewColor = new Color (0.3f, 0.8f, 1f, 0.9f);

		/// <summary>
		/// Zones are kept in order of entry. Re-entering moves a zone to the end, which is how the
		/// latest entered wins a priority tie.
		/// </summary>
		static readonly System.Collections.Generic.List<CameraZone> Occupied = new System.Collections.Generic.List<CameraZone> ();
		static CameraZone _applied;

		Transform _point, _player;
		int _overlaps;

		public static CameraZone Current
		{
			get
			{
				CameraZone current = null;

				// The >= lets a later entry take a tie, and destroyed zones still in the list are
				// skipped.
				foreach (CameraZone zone in Occupied)
					if (zone != null && (current == null || zone.priority >= current.priority))
						current = zone;

				return current;
			}
		}

		public Vector2 ViewPosition => (viewPoint != null ? (Vector2) viewPoint.position : (Vector2) transform.position) + offset;

		/// <summary>
		/// Statics are cleared at start-up, so with domain reload off no zone from a previous play
		/// session stays listed or applied.
		/// </summary>
		[RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics ()
		{
			Occupied.Clear ();
			_applied = null;
		}

		void Awake ()
		{
			GetComponent<Collider2D> ().isTrigger = true;

			_point = new GameObject (name + " Camera Point").transform;
			_point.position = ViewPosition;
		}

		void OnDestroy ()
		{
			if (_point != null)
				Destroy (_point.gameObject);
		}

		void OnDisable ()
		{
			// No exit arrives while disabled, so the count starts over. The camera is reapplied
			// only if this zone was in the list.
			_overlaps = 0;

			if (Occupied.Remove (this))
				ApplyCurrent ();
		}

		// Only the body with the Rigidbody counts, so a split captain's limb cannot
		// steal the camera; puppets never count.
		static bool OwnBody (Collider2D other)
		{
			Player.Character host = other.GetComponentInParent<Player.Character> ();
			Rigidbody2D body = host != null ? host.GetComponent<Rigidbody2D> () : null;

			return body == null || other.attachedRigidbody == body;
		}

		void OnTriggerEnter2D (Collider2D other)
		{
			// Trigger colliders, puppets and anything but a PlayerMovement's own Rigidbody body
			// are ignored.
			if (!enabled || other.isTrigger || other.GetComponentInParent<Player.Character> () is not Player.PlayerMovement player ||
			    Net.Authority.IsPuppet (player) || !OwnBody (other))
				return;

			// Lean follows whichever qualifying body entered last.
			_player = player.transform;

			// Counted per body, so two of a split captain's bodies do not look like one leaving.
			if (_overlaps++ > 0)
				return;

			Occupied.Remove (this);
			Occupied.Add (this); // Latest entered wins a priority tie.
			ApplyCurrent ();
		}

		void OnTriggerExit2D (Collider2D other)
		{
			if (other.isTrigger || !Player.PlayerMovement.Mine (other.GetComponentInParent<Player.Character> ()) || !OwnBody (other))
				return;

			// The count never drops below zero, so an exit arriving after OnDisable reset the
			// count is ignored.
			_overlaps = Mathf.Max (0, _overlaps - 1);

			if (_overlaps > 0)
				return;

			Occupied.Remove (this);
			ApplyCurrent ();
		}

		void LateUpdate ()
		{
			// Only the applied zone moves its point.
			if (_point == null || _applied != this)
				return;

			// The point, so the camera glides to it with the SmoothDamp already doing perfectly.
			Vector2 anchor = ViewPosition;
			// With lean 0.25, the anchor at (0,0) and the player at (8,0), the point sits at
			// (2,0).
			_point.position = _player != null && lean > 0f ? Vector2.Lerp (anchor, _player.position, lean) : (Vector3) anchor;
		}

		public static void ApplyCurrent ()
		{
			CameraMovement camera = CameraMovement.Active;
			CameraZone zone = Current;

			if (camera == null)
				return;

			if (zone == null)
			{
				if (_applied != null)
				{
					// Leaving, the camera eases back using the speeds of the zone that was
					// applied.
					camera.ClearFocus (_applied.moveSpeed, _applied.backToNormalWithin);
					camera.SetZoom (1f, _applied.zoomSpeed);
				}

				_applied = null;

				return;
			}

			_applied = zone;
			zone.LateUpdate (); // Place the point before the camera reads it.
			camera.SetFocus (zone._point, zone.moveSpeed);
			camera.SetZoom (zone.zoom, zone.zoomSpeed);
		}

		void OnDrawGizmos ()
		{
			Collider2D area = GetComponent<Collider2D> ();

			if (area == null)
				return;

			Gizmos.color = new Color (previewColor.r, previewColor.g, previewColor.b, 0.25f);
			Gizmos.DrawWireCube (area.bounds.center, area.bounds.size); // The zone itself.
		}

		void OnDrawGizmosSelected ()
		{
			UnityEngine.Camera main = UnityEngine.Camera.main;
			Vector2 view = ViewPosition;

			// Orthographic, so the frustum is a simple rectangle; its size is the base size
			// shown through zoom, which is what "zoom" means on screen.
			float size = 5f, aspect = 16f / 9f;

			if (main != null)
			{
				CameraMovement movement = main.GetComponent<CameraMovement> ();
				size = movement != null && Application.isPlaying ? movement.BaseSize : main.orthographicSize;
				aspect = main.aspect;
			}

			// A size of 5 at zoom 2 gives a height of 5 units and, at 16:9, a width of about 8.9.
			float height = size * 2f / Mathf.Max (0.05f, zoom);
			Vector3 frustum = new Vector3 (height * aspect, height, 0f);

			Gizmos.color = previewColor;
			Gizmos.DrawWireCube (view, frustum);
			Gizmos.DrawWireCube (view, frustum * 0.995f); // Heavier, so range reads at a glance.
			Gizmos.DrawLine (view + Vector2.left * 0.3f, view + Vector2.right * 0.3f); // The view point itself.
			Gizmos.DrawLine (view + Vector2.down * 0.3f, view + Vector2.up * 0.3f);

			Collider2D area = GetComponent<Collider2D> ();

			if (area != null)
				Gizmos.DrawLine (area.bounds.center, view); // Zone to view, so the pairing is unmistakable.
		}

		[ContextMenu ("Add View Point")]
		void AddViewPoint ()
		{
			if (viewPoint != null)
				return;

			// A child, so it moves with the zone, and its spot becomes the base.
			viewPoint = new GameObject ("View Point").transform;
			viewPoint.SetParent (transform, false);
			// The offset is folded into the new point, so ViewPosition stays where it was.
			viewPoint.position = (Vector2) transform.position + offset;
			offset = Vector2.zero;
		}
	}
}

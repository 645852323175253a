/*
 * Each LateUpdate walks every registered QuestMarker and keeps one edge-of-screen arrow per marker
 * that is shown but off screen. Arrows are created only when first wanted and faded through a
 * CanvasGroup; once their marker is destroyed or disabled, they are destroyed. Placement projects
 * the marker into screen pixels and pulls the point back to a padded rectangle around the screen
 * centre. It then converts that point into this RectTransform's local space.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Story
{
	using Camera = UnityEngine.Camera;
	/// <summary>Arrows, one per QuestMarker, that appear at the edge of the screen when the marker is off screen and point toward it. Needs a RectTransform parent under a canvas.</summary>
	[RequireComponent(typeof(RectTransform))]
	public class QuestMarkerHUD : MonoBehaviour
	{
		[Tooltip("One is made per marker. Drawn pointing right; it is turned toward the marker. A TMP text anywhere in it shows the distance.")]
		public RectTransform arrowPrefab;
		[Tooltip("How far in from the screen edge the arrows sit.")]
		public float edgePadding = 40f;
		[Tooltip("Shown after the distance, e.g. \"m\". Empty hides the distance.")]
		public string distanceUnit = "m";
		[Tooltip("Degrees to add if the arrow sprite does not point right.")]
		public float arrowAngleOffset;
		public float fadeSpeed = 6f;

		class Arrow
		{
			public RectTransform Rect;
			public CanvasGroup Group;
			public TMP_Text Distance;
		}

		readonly Dictionary<QuestMarker, Arrow> _arrows = new Dictionary<QuestMarker, Arrow>();
		readonly List<QuestMarker> _gone = new List<QuestMarker>();
		RectTransform _rect;
		Canvas _canvas;

		void Awake()
		{
			_rect = (RectTransform)transform;
			_canvas = GetComponentInParent<Canvas>();
		}

		void LateUpdate()
		{
			Camera view = Camera.main;
			if (view == null || arrowPrefab == null) return;

			foreach (QuestMarker marker in QuestMarker.All) Place(marker, view);

			_gone.Clear();
			// Dead markers are gathered first, because removing from the dictionary while
			// enumerating it would throw; the null test also catches destroyed markers through
			// Unity's overloaded equality.
			foreach (KeyValuePair<QuestMarker, Arrow> pair in _arrows) if (pair.Key == null || !pair.Key.isActiveAndEnabled) _gone.Add(pair.Key);
			foreach (QuestMarker marker in _gone)
			{
				if (_arrows[marker].Rect != null) Destroy(_arrows[marker].Rect.gameObject);
				_arrows.Remove(marker);
			}
		}

		void Place(QuestMarker marker, Camera view)
		{
			Vector3 screen = view.WorldToScreenPoint(marker.transform.position);
			bool behind = screen.z < 0f;
			if (behind) screen = new Vector3(Screen.width - screen.x, Screen.height - screen.y, 0f); // Behind the camera: mirror through the centre so the arrow still points the right way.
			bool onScreen = !behind && screen.x >= 0f && screen.x <= Screen.width && screen.y >= 0f && screen.y <= Screen.height;
			bool wanted = marker.IsShown && !onScreen;

			if (!_arrows.TryGetValue(marker, out Arrow arrow))
			{
				// No arrow is built for a marker that does not need one; an existing arrow is kept
				// and faded out instead of destroyed.
				if (!wanted) return;
				arrow = Make();
				_arrows[marker] = arrow;
			}
			arrow.Group.alpha = Mathf.MoveTowards(arrow.Group.alpha, wanted ? 1f : 0f, fadeSpeed * Time.deltaTime);
			// A fully faded arrow skips placement and the distance update.
			if (arrow.Group.alpha <= 0f) return;

			Vector2 centre = new Vector2(Screen.width, Screen.height) * 0.5f;
			Vector2 direction = (Vector2)screen - centre;
			if (direction.sqrMagnitude < 0.0001f) direction = Vector2.up;
			// The padding is in canvas units, so the scale factor turns it into screen pixels.
			float scale = _canvas != null ? _canvas.scaleFactor : 1f;
			// The floor of 1 keeps the limits positive when the padding exceeds half the screen.
			float limitX = Mathf.Max(1f, centre.x - edgePadding * scale);
			float limitY = Mathf.Max(1f, centre.y - edgePadding * scale);
			// Example on a 1920x1080 screen with 40 padding at scale 1: centre (960,540), limits
			// 920 and 500; a marker at (2400,540) gives direction (1440,0), reach 920/1440 ≈ 0.64,
			// so the arrow sits at x 1880.
			float reach = Mathf.Min(limitX / Mathf.Max(0.0001f, Mathf.Abs(direction.x)), limitY / Mathf.Max(0.0001f, Mathf.Abs(direction.y)));
			// A mirrored point may land inside the screen, so it always uses the full reach;
			// otherwise the cap of 1 keeps an arrow fading over an on-screen marker at the
			// marker's own point.
			Vector2 onEdge = centre + direction * (behind ? reach : Mathf.Min(1f, reach));

			// An overlay canvas needs a null camera for the conversion below.
			Camera overlay = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.worldCamera : null;
			if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, onEdge, overlay, out Vector2 local)) arrow.Rect.localPosition = new Vector3(local.x, local.y, 0f);
			float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + arrowAngleOffset;
			arrow.Rect.localRotation = Quaternion.Euler(0f, 0f, angle);
			if (arrow.Distance != null)
			{
				// Kept upright no matter which way the arrow points.
				arrow.Distance.transform.rotation = Quaternion.identity;
				if (string.IsNullOrEmpty(distanceUnit) || StoryTargets.Player == null) { arrow.Distance.text = ""; return; }
				// The conversion to Vector2 ignores depth, so only x and y count.
				float metres = Vector2.Distance(StoryTargets.Player.transform.position, marker.transform.position);
				arrow.Distance.text = Mathf.RoundToInt(metres) + distanceUnit;
			}
		}

		Arrow Make()
		{
			RectTransform clone = Instantiate(arrowPrefab, _rect);
			clone.anchorMin = clone.anchorMax = new Vector2(0.5f, 0.5f);
			if (!clone.TryGetComponent(out CanvasGroup group)) group = clone.gameObject.AddComponent<CanvasGroup>();
			group.alpha = 0f;
			// Arrows never catch clicks or input.
			group.blocksRaycasts = false;
			group.interactable = false;
			return new Arrow { Rect = clone, Group = group, Distance = clone.GetComponentInChildren<TMP_Text>(true) };
		}
	}
}

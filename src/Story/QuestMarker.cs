using System.Collections.Generic;
using UnityEngine;

namespace Story
{
	/// <summary>An icon that follows an objective wherever it is - a thing to collect, a place to deliver something to - drawn in the world itself.</summary>
	public class QuestMarker : MonoBehaviour
	{
		public Quest quest;
		[Tooltip("Shown while this objective is open. Empty = shown the whole time the quest is active.")]
		[QuestObjective("quest")] public string objective;
		[Tooltip("What shows in the world - a child with the marker sprite. Empty = only the screen-edge arrow.")]
		public GameObject icon;

		/// <summary>
		/// Holds only enabled markers: OnEnable adds each one and OnDisable removes it.
		/// </summary>
		static readonly List<QuestMarker> Registered = new List<QuestMarker>();
		public static IReadOnlyList<QuestMarker> All { get { return Registered; } }

		/// <summary>Are quest icons shown at all.</summary>
		public static bool Revealed { get; set; } = true;

		/// <summary>Puts the statics back at the start of a run.</summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			Revealed = true;
		}

		/// <summary>Colours every sprite under the icon.</summary>
		public void Tint(Color colour)
		{
			if (icon == null) return;
			foreach (SpriteRenderer sprite in icon.GetComponentsInChildren<SpriteRenderer>(true)) sprite.color = colour;
		}

		/// <summary>Whether the icon should be shown at all: its quest is underway, its objective has not been completed, and - if the objective names one - that stage is current.</summary>
		public bool IsShown
		{
			get
			{
				if (quest == null || !QuestLog.IsActive(quest)) return false;
				if (string.IsNullOrEmpty(objective)) return true;
				// An id not in the quest leaves the stage at -1, which Start and SetStage never
				// set, so the marker stays hidden.
				Quest.Objective found = quest.FindObjective(objective, out int stage);
				return stage == QuestLog.StageOf(quest) && !QuestLog.IsDone(quest, objective) && (found == null || found.Shown);
			}
		}

		[Header("Motion")]
		[Tooltip("How far the icon bobs up and down.")]
		public float bobHeight = 0.12f;
		public float bobSpeed = 2.5f;
		[Tooltip("How quickly it grows in and shrinks away.")]
		public float popSpeed = 8f;

		Vector3 _iconBase;
		Vector3 _iconScale = Vector3.one;
		float _shown;

		void Awake()
		{
			if (icon == null) return;
			// The rest pose is recorded before the icon is shrunk to zero and hidden, so it pops
			// in from nothing.
			_iconBase = icon.transform.localPosition;
			_iconScale = icon.transform.localScale;
			icon.transform.localScale = Vector3.zero;
			icon.SetActive(false);
		}

		void OnEnable() { Registered.Add(this); }
		void OnDisable() { Registered.Remove(this); }

		void Update()
		{
			if (icon == null) return;
			// Eases between 0 and 1 at popSpeed per second: at 8 a full pop takes 0.125 s.
			_shown = Mathf.MoveTowards(_shown, IsShown && Revealed ? 1f : 0f, popSpeed * Time.deltaTime);
			bool visible = _shown > 0.001f;
			if (icon.activeSelf != visible) icon.SetActive(visible);
			if (!visible) return;
			// One bob cycle lasts 2 / bobSpeed seconds, which is 0.8 s at the default 2.5.
			float bob = Mathf.Sin(Time.time * bobSpeed * Mathf.PI) * bobHeight;
			icon.transform.localPosition = _iconBase + Vector3.up * bob;
			// SmoothStep eases the growth at both ends.
			icon.transform.localScale = _iconScale * Mathf.SmoothStep(0f, 1f, _shown);
		}

		void OnDrawGizmos()
		{
			Gizmos.color = new Color(1f, 0.85f, 0.2f);
			Gizmos.DrawWireSphere(transform.position, 0.2f);
		}
	}
}

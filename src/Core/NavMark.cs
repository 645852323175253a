using System.Collections.Generic;
using UnityEngine;

namespace Core
{
/// <summary>
/// <para>
/// What is marked on the ground of a scene by this object's colliders: an NPC looking for a way through
/// it asks the actual colliders underneath, rather than reading a stored copy of the marks.
/// </para>
/// <para>
/// `Private` ground is walked through, but kept off when there is another way, and whoever lives there
/// minds a stranger in it.
/// </para>
/// </summary>
[DisallowMultipleComponent]
public class NavMark : MonoBehaviour
{
	/// <summary> How walking over one of these is taken to go. </summary>
	public enum Way
	{
		[Tooltip("Open ground - it says nothing.")]
		Open = 0,
		[Tooltip("Nobody walks through it.")]
		Blocked = 1,
		[Tooltip("Waded through: walked, but the long way round is taken when there is one.")]
		Wading = 3,
		[Tooltip("Somebody's own - a yard, a garden, a field kept: walked through, but kept off when there is another way, and whoever lives there minds a stranger in it.")]
		Private = 4,
	}

	[Tooltip("Left out of the way altogether, as if it were not there.")]
	[SerializeField] bool m_IgnoreFromBuild;

	[Tooltip("Off: open ground, whatever the area says.")]
	[SerializeField] bool m_OverrideArea = true;

	[Tooltip("What its colliders mean for the way.")]
	[SerializeField] Way m_Area = Way.Blocked;

	[SerializeField, HideInInspector]
	List<int> m_AffectedAgents = new List<int> { -1 };
	public IReadOnlyList<int> Agents => m_AffectedAgents;

	static readonly Collider2D[] Under = new Collider2D[16];
	static readonly List<Collider2D> Shapes = new List<Collider2D>();

	/// <summary>
	/// What walking over this is taken to be.
	/// </summary>
	public Way Means => m_OverrideArea && !m_IgnoreFromBuild ? m_Area : Way.Open;

	public Way Area
	{
		get => m_Area;
		set
		{
			m_Area = value;
			// Setting an area turns the override on, or the mark would still be read as Open.
			m_OverrideArea = true;
			Relaid();
		}
	}

	/// <summary>
	/// The private ground the point lies on - found by the colliders there right now, rather than a stored
	/// copy of who owns what, so there is nothing to fall out of sync. Where two overlap, the first one
	/// found counts.
	/// </summary>
	public static NavMark PrivateAt(Vector2 at)
	{
		ContactFilter2D filter = ContactFilter2D.noFilter;
		// Marks on trigger colliders count as well.
		filter.useTriggers = true;

		// Only the first 16 colliders at the point are looked at, in a buffer shared by every
		// call.
		int found = Physics2D.OverlapPoint(at, filter, Under);
		for (int i = 0; i < found; i++)
		{
			// Disabled or inactive marks say nothing.
			if (Under[i] == null || !Under[i].TryGetComponent(out NavMark mark) || !mark.isActiveAndEnabled) continue;
			if (mark.Means == Way.Private) return mark;
		}

		return null;
	}

	/// <summary>
	/// Whether the point lies anywhere on this mark's own enabled colliders.
	/// </summary>
	public bool Holds(Vector2 at)
	{
		GetComponents(Shapes);
		bool inside = false;
		for (int i = 0; i < Shapes.Count; i++)
		{
			Collider2D shape = Shapes[i];
			if (shape == null || !shape.enabled) continue;
			if (shape.OverlapPoint(at)) { inside = true; break; }
		}
		// Cleared so the shared list holds no colliders between calls.
		Shapes.Clear();
		return inside;
	}

	void OnEnable() => Relaid();

	void OnDisable()
	{
		Forget();
		// Only ground laid before is dirtied; a mark that never laid any leaves the grid alone.
		if (_laid.width > 0f || _laid.height > 0f) NavGrid.Dirty(_laid);
	}

	void OnValidate()
	{
		// Inspector edits on a disabled mark are not written into the grid.
		if (isActiveAndEnabled) Relaid();
	}

	/// <summary>
	/// Off the navigation's map altogether.
	/// </summary>
	void Forget()
	{
		foreach (Collider2D shape in GetComponents<Collider2D>()) NavGrid.Forget(shape);
	}

	/// <summary>
	/// The ground last written into the map: the bounds of all its colliders combined into one rectangle,
	/// so only that much of the grid is dirtied.
	/// </summary>
	Rect _laid;

	void Relaid()
	{
		// The colliders come off the map first, so old marks never linger beside the new ones.
		Forget();
		// The ground laid before is dirtied too, so cells the colliders have left do not keep old marks.
		if (_laid.width > 0f || _laid.height > 0f) NavGrid.Dirty(_laid);

		bool any = false;
		Bounds bounds = default;

		foreach (Collider2D shape in GetComponents<Collider2D>())
		{
			if (shape == null) continue;

			if (any) bounds.Encapsulate(shape.bounds);
			else bounds = shape.bounds;

			any = true;
		}

		// With no colliders nothing new is laid, and no rectangle is kept.
		if (!any) { _laid = default; return; }

		_laid = Rect.MinMaxRect(bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y);
		NavGrid.Dirty(_laid);
	}
}
}

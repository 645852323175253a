using System;
using System.Collections.Generic;
using UnityEngine;


namespace Environment
{

	/// <summary>
	/// Stumps shown where the fading has taken standing trees away.
	/// 
	/// Stumps are registered in a grid of cells and, each time the viewer changes, the cells in reach are
	/// walked and the stumps that the fading gives enough alpha are shown. Each shown stump borrows a sprite
	/// renderer from a pool of hidden, unsaved objects and returns it when it is no longer shown.
	/// 
	/// They draw on the Default sorting layer, sorted by their pivot.
	/// </summary>
	public static class FadeStumps
	{
		/// <summary>
		/// A registered stump.
		/// </summary>
		public sealed class Entry
		{
			internal Vector3 foot;
			internal float reach;
			internal float top;
			internal float scale;
			internal float alpha;
			internal int art;
			internal int layer;
			/// <summary>
			/// The pass that last showed it.
			/// </summary>
			internal int seenAt;
			internal bool mirrored;
			internal bool listed;
			internal long cell;
			internal SpriteRenderer shown;
			/// <summary>
			/// Its index in Shown, or -1 when not shown.
			/// </summary>
			internal int shownAt = -1;
		}

		/// <summary>
		/// Size of a registry cell, in world units.
		/// </summary>
		const float Cell = 4f;

		/// <summary>
		/// Past this many cells in view nothing is walked, and every stump is hidden. 1024 cells is
		/// 32 by 32, or 128 by 128 units.
		/// </summary>
		const int MostCells = 1024;

		static readonly Dictionary<long, List<Entry>> Cells = new Dictionary<long, List<Entry>>();
		static readonly Stack<List<Entry>> SpareCells = new Stack<List<Entry>>();

		/// <summary>
		/// The entries currently showing a sprite.
		/// </summary>
		static readonly List<Entry> Shown = new List<Entry>();
		static readonly Stack<SpriteRenderer> Spare = new Stack<SpriteRenderer>();

		static Transform _holder;
		static int _count;
		static int _look;
		static float _reachMost;
		static float _topMost;
		static bool _changed;
		static TreeFade.Viewer _last;

		/// <summary>
		/// How many stumps are on screen right now.
		/// </summary>
		public static int ShownCount => Shown.Count;

		/// <summary>
		/// Put a stump on the list, or move it if it is already there.
		/// </summary>
		public static void Put(Entry tree, Vector3 foot, float reach, float top, float scale, int art, bool mirrored, int layer)
		{
			// Ignored outside play, when headless, or for art outside the stump table.
			if (tree == null || !Application.isPlaying || Core.Headless.Active || art < 0 || art >= StumpArt.Stumps.Length)
				return;
			// Taking first lets a re-put move between cells without being counted twice.
			Take(tree);
			tree.foot = foot;
			tree.reach = reach;
			tree.top = top;
			tree.scale = scale;
			tree.art = art;
			tree.mirrored = mirrored;
			tree.layer = layer;
			tree.cell = Key(Mathf.FloorToInt(foot.x / Cell), Mathf.FloorToInt(foot.y / Cell));
			if (!Cells.TryGetValue(tree.cell, out List<Entry> list))
			{
				list = SpareCells.Count > 0 ? SpareCells.Pop() : new List<Entry>();
				Cells[tree.cell] = list;
			}
			list.Add(tree);
			tree.listed = true;
			_count++;
			// These only grow, even after Take. They widen the search so stumps whose reach enters
			// the view are found.
			_reachMost = Mathf.Max(_reachMost, reach);
			_topMost = Mathf.Max(_topMost, top);
			_changed = true;
		}

		/// <summary>
		/// Take a stump off the list, and its sprite with it.
		/// </summary>
		public static void Take(Entry tree)
		{
			if (tree == null || !tree.listed)
				return;
			Hide(tree);
			tree.listed = false;
			_count--;
			_changed = true;
			if (!Cells.TryGetValue(tree.cell, out List<Entry> list))
				return;
			int at = list.IndexOf(tree);
			if (at >= 0)
			{
				// Swap-remove, so order within a cell is not kept.
				list[at] = list[list.Count - 1];
				list.RemoveAt(list.Count - 1);
			}
			if (list.Count == 0)
			{
				Cells.Remove(tree.cell);
				// Emptied cell lists are recycled.
				SpareCells.Push(list);
			}
		}

		/// <summary>
		/// Say who is looking and draw the stumps that are showing. Does nothing when neither the viewer nor
		/// the list has changed since the last call.
		/// </summary>
		public static void Follow(in TreeFade.Viewer v)
		{
			if (!_changed && v.Equals(_last))
				return;
			_changed = false;
			_last = v;
			// Every stump reached this pass is stamped with this number.
			_look++;
			if (v.On && _count > 0)
			{
				TreeFade.Around(in v, _reachMost, _topMost, out float minX, out float minY, out float maxX, out float maxY);
				// Bounds beyond a million units skip the walk, which hides everything.
				if (minX > -1e6f && maxX < 1e6f && minY > -1e6f && maxY < 1e6f)
				{
					int minCol = Mathf.FloorToInt(minX / Cell);
					int maxCol = Mathf.FloorToInt(maxX / Cell);
					int minRow = Mathf.FloorToInt(minY / Cell);
					int maxRow = Mathf.FloorToInt(maxY / Cell);
					// Multiplied in long so a huge span cannot wrap.
					if ((long) (maxCol - minCol + 1) * (maxRow - minRow + 1) <= MostCells)
						for (int cx = minCol; cx <= maxCol; cx++)
							for (int cy = minRow; cy <= maxRow; cy++)
								if (Cells.TryGetValue(Key(cx, cy), out List<Entry> it))
									Look(it, in v);
				}
			}
			// A stump this pass did not reach is put away.
			for (int i = Shown.Count - 1; i >= 0; i--)
				if (Shown[i].seenAt != _look)
					Hide(Shown[i]);
		}

		static void Look(List<Entry> cell, in TreeFade.Viewer v)
		{
			for (int i = 0; i < cell.Count; i++)
			{
				Entry tree = cell[i];
				float alpha = TreeFade.Stump(TreeFade.Gives(in v, tree.foot.x, tree.foot.y, tree.reach, tree.top));
				// Alpha below one 8-bit step is not shown.
				if (alpha > 1f / 255f)
					Show(tree, alpha);
			}
		}

		static void Show(Entry tree, float alpha)
		{
			// A renderer destroyed from outside leaves the entry marked as shown; clear that first.
			if (tree.shownAt >= 0 && tree.shown == null)
				Hide(tree);
			if (tree.shownAt < 0)
			{
				Sprite sprite = TreeStumps.Of(tree.art, false);
				SpriteRenderer render = sprite != null ? Lend() : null;
				if (render == null)
					return;
				render.sprite = sprite;
				render.flipX = tree.mirrored;
				render.gameObject.layer = tree.layer;
				render.transform.SetPositionAndRotation(tree.foot + new Vector3(0f, -0.01f, 0f), Quaternion.identity);
				render.transform.localScale = new Vector3(tree.scale, tree.scale, 1f);
				render.color = new Color(1f, 1f, 1f, alpha);
				render.enabled = true;
				tree.shown = render;
				tree.alpha = alpha;
				tree.shownAt = Shown.Count;
				Shown.Add(tree);
			}
			else if (Mathf.Abs(alpha - tree.alpha) > 0.5f / 255f)
			{
				tree.alpha = alpha;
				tree.shown.color = new Color(1f, 1f, 1f, alpha);
			}
			tree.seenAt = _look;
		}

		static void Hide(Entry tree)
		{
			if (tree.shownAt < 0)
				return;
			SpriteRenderer render = tree.shown;
			if (render != null)
			{
				render.enabled = false;
				render.sprite = null;
				Spare.Push(render);
			}
			int at = tree.shownAt;
			// Only removes if the slot still holds this entry. The list may have been cleared
			// since.
			if (at < Shown.Count && ReferenceEquals(Shown[at], tree))
			{
				// Swap-remove. The moved entry gets its new index.
				Entry last = Shown[Shown.Count - 1];
				Shown[at] = last;
				last.shownAt = at;
				Shown.RemoveAt(Shown.Count - 1);
			}
			tree.shown = null;
			tree.shownAt = -1;
		}

		static SpriteRenderer Lend()
		{
			while (Spare.Count > 0)
			{
				SpriteRenderer render = Spare.Pop();
				if (render != null) // skip renderers destroyed elsewhere
					return render;
			}
			if (_holder == null)
			{
				var holder = new GameObject("Thinned Trees' Stumps") { hideFlags = HideFlags.HideAndDontSave };
				// The pool outlives scene loads. Reset only drops this reference.
				UnityEngine.Object.DontDestroyOnLoad(holder);
				_holder = holder.transform;
			}
			var object_ = new GameObject("Stump") { hideFlags = HideFlags.HideAndDontSave };
			object_.transform.SetParent(_holder, false);
			SpriteRenderer render2 = object_.AddComponent<SpriteRenderer>();
			render2.sortingLayerName = "Default";
			render2.spriteSortPoint = SpriteSortPoint.Pivot;
			render2.enabled = false;
			return render2;
		}

		/// <summary>
		/// X goes in the high half. Y is cast to uint so a negative y does not overwrite x, e.g.
		/// (1, -1) is 0x1_FFFFFFFF.
		/// </summary>
		static long Key(int x, int y) => ((long) x << 32) | (uint) y;

		/// <summary>
		/// Clears state carried over when the domain is not reloaded.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			Cells.Clear();
			SpareCells.Clear();
			Shown.Clear();
			Spare.Clear();
			_holder = null;
			_count = 0;
			_look = 0;
			_reachMost = 0f;
			_topMost = 0f;
			_changed = false;
			_last = default;
		}
	}
}

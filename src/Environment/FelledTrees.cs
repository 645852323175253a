using System;
using System.Collections.Generic;
using UnityEngine;


namespace Environment
{
	/// <summary>
	/// How a felled tree looks, worked out here once instead of in each script that has to ask.
	/// 
	/// Whether a felled tree still counts as a tree is the Growths' rule; this adds the pixel sizes a felled
	/// sapling's stump art is cut to.
	/// </summary>
	public readonly struct FelledLook
	{
		/// <summary>
		/// Pixels taken off an art's top to get a felled sapling's rise.
		/// </summary>
		public const int Tuck = 1;
		public readonly bool Tree;
		public readonly RP.Woodcutting.Growth As;
		public readonly bool Stump;
		public readonly bool Shoots;
		/// <summary>
		/// How many pixels are cut from the top of a felled sapling's stump art. Zero for every other stage.
		/// </summary>
		public readonly int Rise;
		/// <summary>
		/// How many pixels across a felled sapling's stump art is cut to. Zero for every other stage.
		/// </summary>
		public readonly int Across;
		/// <summary>
		/// Whether its foot is taken the way a felled tree's is.
		/// </summary>
		public readonly bool OldFoot;

		/// <summary>
		/// A tree that is not drawn as a stump.
		/// </summary>
		public bool ThinnedStump => Tree && !Stump;

		FelledLook(bool tree, RP.Woodcutting.Growth size, bool stump, bool shoots, int rise, int across, bool oldFoot)
		{
			Tree = tree;
			As = size;
			Stump = stump;
			Shoots = shoots;
			Rise = rise;
			Across = across;
			OldFoot = oldFoot;
		}

		/// <summary>
		/// How a felled tree looks: <paramref name="art"/> is the tile's stump art, which sets how a felled
		/// sapling is cut.
		/// </summary>
		public static FelledLook Of(RP.Woodcutting.TreeView v, int art)
		{
			// Standing: a tree drawn whole, not as a stump.
			if (v.Stage == RP.Woodcutting.TreeStage.Standing)
				return new FelledLook(true, RP.Woodcutting.Growth.Stump, false, false, 0, 0, false);
			// Not felled, or felled to a growth that no longer stands: only a stump. Shoots only
			// when felled as Shoots.
			if (v.Stage != RP.Woodcutting.TreeStage.Felled || !RP.Woodcutting.Growths.Stands(v.Growth))
				return new FelledLook(false, default, true, v.Stage == RP.Woodcutting.TreeStage.Felled && v.Growth == RP.Woodcutting.Growth.Shoots, 0, 0, true);
			// Felled sapling: still a tree, drawn as stump art cut to the sizes below.
			if (v.Growth == RP.Woodcutting.Growth.Sapling)
				return new FelledLook(true, RP.Woodcutting.Growth.Sapling, true, false,
					SaplingRise(art), SaplingAcross(art), true);
			// Any other felled growth that stands is drawn as young.
			return new FelledLook(true, RP.Woodcutting.Growth.Young, false, false, 0, 0, false);
		}

		/// <summary>
		/// How many pixels are cut from the top of a felled sapling's stump art: the art's top less the tuck.
		/// Zero for an unknown art.
		/// </summary>
		public static int SaplingRise(int art)
		{
			if (art < 0 || art >= StumpArt.Stumps.Length)
				return 0;
			// A top of 6 gives 5. A top of 0 gives 0, not -1.
			return Math.Max(0, StumpArt.Stumps[art].top - Tuck);
		}

		/// <summary>
		/// How many pixels across a felled sapling's stump art is cut to, from the art's half width, rounded.
		/// Zero for an unknown art.
		/// </summary>
		public static int SaplingAcross(int art)
		{
			if (art < 0 || art >= StumpArt.Stumps.Length)
				return 0;
			// Half 5 gives floor(3.0) = 3, and half 4 gives floor(2.5) = 2.
			return (int) Math.Floor(StumpArt.Stumps[art].half * 0.5f + 0.5f);
		}

		/// <summary>
		/// How far to scale a felled tree's sprite so it stands no taller than its stage allows, never below 0.15.
		/// </summary>
		public float Scale(float grown, float saplingTall, float youngTall)
		{
			// Stump looks and non-positive heights are left at full size.
			if (As == RP.Woodcutting.Growth.Stump || grown <= 0f)
				return 1f;
			float standing = As == RP.Woodcutting.Growth.Young ? youngTall : saplingTall;
			// Grown 8 with young height 5 gives 0.625. Grown 40 would give 0.125 and is held at
			// 0.15.
			return grown > standing ? Math.Max(0.15f, standing / grown) : 1f;
		}

		public override string ToString()
		{
			return (Tree ? "tree" + (As != RP.Woodcutting.Growth.Stump ? " as " + As : "") : "no tree") +
				(Stump ? (Shoots ? ", stump with shoots" : ", stump") : "") +
				(Rise != 0 || Across != 0 ? $", at {Across},{Rise} px" : "") +
				(OldFoot ? ", old foot" : "");
		}
	}

	/// <summary>
	/// Trees that have been felled this visit, kept per tile.
	/// 
	/// Each tile's view is recorded here and every change is announced through <see cref="Changed"/>.
	/// </summary>
	public static class FelledTrees
	{
		/// <summary>
		/// Whether the views here are to be believed — turned on by <see cref="Begin"/>, off by <see cref="End"/>.
		/// </summary>
		public static bool Active { get; private set; }

		/// <summary>
		/// Fires every time the view on a tile changes, with the view it had and the one it has now.
		/// </summary>
		public static event Action<RP.Woodcutting.TreeKey, RP.Woodcutting.TreeView, RP.Woodcutting.TreeView> Changed;

		/// <summary>
		/// Fires when a tree is struck, with the trunk that was hit.
		/// </summary>
		public static event Action<ProceduralTree, Breakable> Struck;

		/// <summary>
		/// Fires when a tree's sprite is shown or hidden.
		/// </summary>
		public static event Action<ProceduralTree, bool> Shown;

		/// <summary>How many tiles hold a view right now.</summary>
		public static int Count => Views.Count;

		/// <summary>
		/// This is the live dictionary, so changing a view while enumerating it throws.
		/// </summary>
		public static IEnumerable<KeyValuePair<RP.Woodcutting.TreeKey, RP.Woodcutting.TreeView>> All => Views;

		/// <summary>
		/// Start believing what <see cref="Set"/> is being handed.
		/// </summary>
		public static void Begin()
		{
			Active = true;
		}

		/// <summary>
		/// Stop believing it and drop every view, without a single <see cref="Changed"/>.
		/// </summary>
		public static void End()
		{
			// Listeners get no Changed here and must drop their own state.
			Active = false;
			Views.Clear();
		}

		/// <summary>
		/// What a tile holds, or the default view for a tile never touched.
		/// </summary>
		public static RP.Woodcutting.TreeView View(RP.Woodcutting.TreeKey key)
		{
			return Views.TryGetValue(key, out RP.Woodcutting.TreeView v) ? v : default;
		}

		/// <summary>
		/// What a tile holds, by where a tree stands.
		/// </summary>
		public static RP.Woodcutting.TreeView At(Vector2 foot)
		{
			return View(RP.Woodcutting.TreeKey.At(foot.x, foot.y));
		}

		/// <summary>
		/// Record a tile's view and fire <see cref="Changed"/> if it differs from what was there. Returns whether
		/// anything changed.
		/// </summary>
		public static bool Set(RP.Woodcutting.TreeKey key, RP.Woodcutting.TreeView view)
		{
			RP.Woodcutting.TreeView was = View(key);
			if (was.Equals(view))
				return false;
			// Default views are not stored, so Count only counts touched tiles.
			if (view.IsDefault)
				Views.Remove(key);
			else
				Views[key] = view;
			// Fires after the store, so handlers reading View see the new view.
			Changed?.Invoke(key, was, view);
			return true;
		}

		/// <summary>
		/// Take every view off the list at once, firing <see cref="Changed"/> for each one back to the default.
		/// </summary>
		public static void Clear()
		{
			if (Views.Count == 0)
				return;
			// Copied and cleared first, so handlers see an empty store and may call Set without
			// disturbing the loop.
			var was = new List<KeyValuePair<RP.Woodcutting.TreeKey, RP.Woodcutting.TreeView>>(Views);
			Views.Clear();
			foreach (KeyValuePair<RP.Woodcutting.TreeKey, RP.Woodcutting.TreeView> pair in was)
				Changed?.Invoke(pair.Key, pair.Value, default);
		}

		internal static void Strike(ProceduralTree tree, Breakable trunk)
		{
			Struck?.Invoke(tree, trunk);
		}

		internal static void Show(ProceduralTree tree, bool shown)
		{
			Shown?.Invoke(tree, shown);
		}

		[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			Active = false;
			Views.Clear();
			// Subscribers are dropped too, so none carry over between play sessions.
			Changed = null;
			Struck = null;
			Shown = null;
		}

		static readonly Dictionary<RP.Woodcutting.TreeKey, RP.Woodcutting.TreeView> Views =
			new Dictionary<RP.Woodcutting.TreeKey, RP.Woodcutting.TreeView>();

		/// <summary>
		/// How tall a felled sapling stands.
		/// </summary>
		public static float SaplingTall = 2f;

		/// <summary>
		/// How tall a felled young tree stands, for the same reason <see cref="SaplingTall"/> is.
		/// </summary>
		public static float YoungTall = 5f;

		/// <summary>
		/// How tall a felled stump is.
		/// </summary>
		public static float StumpHeight = 0.4f;
	}
}

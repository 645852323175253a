/*
 * Reads a folder's baked index once per folder and kind, keeping the result, null included, in a
 * static cache, so a missing index is not looked up again. Of must come first; Layer then reads
 * each listed layer file once, likewise caching null. Heading snaps a yaw in radians to one of the
 * baked headings, and GroupOf maps a heading to its group of perGroup consecutive headings.
 */
using System;
using System.Collections.Generic;
using Modding;
using UnityEngine;


namespace World {
	/// <summary>
	/// One baked thing: a model's wheel of <see cref="BakedLayer"/>s along with the
	/// geometry they were cut from.
	/// </summary>
	public sealed class BakedSet {

		public readonly string folder;
		/// <summary>The kind only names the folder; nothing else here hangs off it.</summary>
		public readonly string kind;
		public readonly string root;

		public readonly int ppu;
		public readonly int headings;
		public readonly int groups;
		public readonly int perGroup;
		public readonly Vector2Int cell;
		public readonly Vector2Int pivot;

		public IReadOnlyList<string> Layers => _names;


		BakedSet(string folder, string kind, Index index) {
			this.folder = folder;
			this.kind   = kind;
			root        = folder + "/" + kind + "/";
			ppu         = Mathf.Max(1, index.ppu);
			headings    = Mathf.Max(1, index.headings);
			// Groups are kept between 1 and the heading count; with 8 headings and 4 groups,
			// perGroup is 2.
			groups      = Mathf.Clamp(index.groups, 1, headings);
			perGroup    = Mathf.Max(1, headings / groups);
			// A cell or pivot array shorter than two falls back to one by one or to zero.
			cell        = index.cell  != null && index.cell.Length  > 1 ? new Vector2Int(index.cell[0],  index.cell[1])  : Vector2Int.one;
			pivot       = index.pivot != null && index.pivot.Length > 1 ? new Vector2Int(index.pivot[0], index.pivot[1]) : Vector2Int.zero;
			_names      = index.layers ?? Array.Empty<string>();
		}


		public static BakedSet Of(string folder, string kind) {
			string key = folder + "/" + kind;
			if(Loaded.TryGetValue(key, out BakedSet hit)) {
				return hit;
			}
			var asset = ModResources.Load<TextAsset>(key + "/index");
			var set = asset != null ? new BakedSet(folder, kind, JsonUtility.FromJson<Index>(asset.text)) : null;
			Loaded[key] = set;
			return set;
		}

		public bool Has(string layer) {
			return Array.IndexOf(_names, layer) >= 0;
		}

		/// <summary>The file is read once.</summary>
		public BakedLayer Layer(string name) {
			if(_layers.TryGetValue(name, out BakedLayer hit)) {
				return hit;
			}
			BakedLayer layer = null;
			// Names not listed in the index are never read from disk.
			if(Has(name)) {
				var asset = ModResources.Load<TextAsset>(root + name);
				if(asset != null) {
					layer = new BakedLayer(this, name, JsonUtility.FromJson<BakedLayer.Data>(asset.text));
				}
			}
			_layers[name] = layer;
			return layer;
		}


		/// <summary>Snapped: the bake only holds the headings it was told to.</summary>
		public int Heading(float yaw) {
			float step = Mathf.PI * 2f / headings;
			// With 8 headings a yaw of minus a quarter pi rounds to -1, which the double modulo
			// turns into heading 7.
			return ((Mathf.RoundToInt(yaw / step) % headings) + headings) % headings;
		}

		public int GroupOf(int heading) {
			// Heading 7 of 8 with perGroup 2 falls in group 3; negative headings wrap first.
			return (((heading % headings) + headings) % headings) / perGroup;
		}


		static readonly Dictionary<string, BakedSet> Loaded = new Dictionary<string, BakedSet>();

		readonly string[] _names;
		readonly Dictionary<string, BakedLayer> _layers = new Dictionary<string, BakedLayer>();

		[Serializable] class Index {
			public int    ppu;
			public int    headings;
			public int    groups;
			public int[]  cell;
			public int[]  pivot;
			public string[] layers;
		}
	}
}

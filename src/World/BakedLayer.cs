using System;
using System.Collections.Generic;
using Modding;
using UnityEngine;


namespace World {
	/// <summary>
	/// One baked layer: which clips it has, the frames they run over, and where its
	/// recorded <see cref="Data.points"/> end up on each frame.
	/// </summary>
	public sealed class BakedLayer {

		/// <summary>Field names are the file format.</summary>
		[Serializable] public class Data {
			public string[] looks;
			public bool     normals = true;
			public bool     readable;
			public Clip[]   clips;
			public int[]    frames;
			public Tint[]   tints;
			public float[]  points;
		}

		[Serializable] public class Clip {
			public string name;
			public int    start;
			public int    count;
			public float  fps;
			public bool   loop;
			public float  speed;
		}

		[Serializable] public class Tint {
			public string  name;
			public float[] rgb;
		}


		public readonly BakedSet   set;
		public readonly string     name;
		public readonly string[]   looks;
		public readonly Clip[]     clips;

		/// <summary>The raw file.</summary>
		internal readonly Data data;

		readonly Dictionary<string, Clip> _byName = new Dictionary<string, Clip>();


		internal BakedLayer(BakedSet set, string name, Data data) {
			this.set  = set;
			this.name = name;
			this.data = data;
			// A layer with no looks gets the single unnamed look, so look index 0 is always valid.
			looks     = data.looks != null && data.looks.Length > 0 ? data.looks : new[] { "" };
			clips     = data.clips ?? Array.Empty<Clip>();
			foreach(var clip in clips) {
				// If two clips share a name, Get finds the later one.
				_byName[clip.name] = clip;
			}
		}


		/// <summary>Null when the layer has no such clip.</summary>
		public Clip Get(string clip) {
			return clip != null && _byName.TryGetValue(clip, out Clip hit) ? hit : null;
		}

		public int ClipIndex(Clip clip) {
			return Array.IndexOf(clips, clip);
		}

		/// <summary>0 when the look was not baked.</summary>
		public int Look(string look) {
			int at = Array.IndexOf(looks, look ?? "");
			return at >= 0 ? at : 0;
		}

		public bool HasLook(string look) {
			return Array.IndexOf(looks, look ?? "") >= 0;
		}

		public Color TintOf(string tint) {
			foreach(var t in data.tints ?? Array.Empty<Tint>()) {
				// A tint with fewer than three channels is passed over. No match gives white.
				if(t.name == tint && t.rgb != null && t.rgb.Length >= 3) {
					return new Color(t.rgb[0], t.rgb[1], t.rgb[2]);
				}
			}
			return Color.white;
		}


		/// <summary>Where the layer's recorded point is on <paramref name="frame"/>
		/// of <paramref name="clip"/>, facing <paramref name="heading"/>. False when nothing
		/// was recorded.</summary>
		public bool PointOf(Clip clip, int frame, int heading, out Vector2 at) {
			at = default;
			if(data.points == null || clip == null) {
				return false;
			}
			int row  = Row(clip, frame);
			// Points are x,y pairs, one pair per heading, in rows of frames. With 8 headings, row
			// 3 and heading 5 read entries 58 and 59.
			int slot = (row * set.headings + Wrap(heading)) * 2;
			if(slot + 1 >= data.points.Length) {
				return false;
			}
			at = new Vector2(data.points[slot], data.points[slot + 1]);
			return true;
		}


		/// <summary>A looping clip wraps round; any other holds its first and last frames.</summary>
		internal int Row(Clip clip, int frame) {
			// A 6-frame clip asked for frame -1 or 9 gives 5 and 3 when looping, and 0 and 5
			// otherwise.
			int at = clip.loop ? ((frame % clip.count) + clip.count) % clip.count : Mathf.Clamp(frame, 0, clip.count - 1);
			return clip.start + at;
		}

		internal int Wrap(int heading) {
			return ((heading % set.headings) + set.headings) % set.headings;
		}

		/// <summary>Normal maps, and a layer whose only look is the unnamed one, carry no
		/// look suffix.</summary>
		internal string ChunkPath(int look, int clip, int group, bool normal) {
			// Every look of a clip and group thus reads the same normal map path, which lets
			// chunks share one normal map. Example paths are root + body-brown-walk-2, or
			// body-walk-2-n for its normals.
			string thing = normal || (looks.Length == 1 && looks[0] == "") ? "" : "-" + looks[look];
			return set.root + name + thing + "-" + clips[clip].name + "-" + group + (normal ? "-n" : "");
		}
	}
}

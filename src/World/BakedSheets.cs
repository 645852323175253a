using System;
using System.Collections.Generic;
using System.Diagnostics;
using Core;
using Modding;
using UnityEngine;
using Debug = UnityEngine.Debug;


namespace World {
	using Camera = UnityEngine.Camera;
	/// <summary>
	/// Gets baked clips onto the GPU when somebody wants to draw them and back off it when
	/// nobody is looking. The unit is one layer, one look, one clip, one group of headings.
	/// </summary>
	public static partial class BakedSheets {
		/// <summary>
		/// Loading also covers a chunk still waiting in line that has not been asked for yet.
		/// </summary>
		enum State { Loading, Ready, Missing }

		sealed class Chunk {
			public BakedLayer     layer;
			public int            look;
			public int            clip;
			public int            group;
			public State          state;
			public Texture2D      colour;
			public Texture2D      normal;
			public ResourceRequest colourAsk;
			public ResourceRequest normalAsk;
			public Sprite[]       sprites;
			public SecondarySpriteTexture[] extra;
			public float          used;
			public long           bytes;
			public string         normalPath;
			public bool           shown;
			public bool           queued;
			/// <summary>
			/// Set when the pump gives a hinted chunk up; the sweep then takes it out of Ordered.
			/// </summary>
			public bool           gone;

			/// <summary>When this chunk last hinted at what comes after it: at most once a second.</summary>
			public float hinted = -99f;
		}


		/// <summary>Megabytes, read once from the player preferences. Above it the sweep drops
		/// chunks that have not been used for a few seconds. <see cref="Resident"/> is the truth.</summary>
		public static float BudgetMB = 96;

		/// <summary>What the clips cost on the GPU.</summary>
		public static long Resident => _bytes;

		/// <summary>Whether some chunk that was drawn is still waiting for its textures.</summary>
		public static bool Busy {
			get {
				// Ticking here starts queued loads, so polling Busy makes progress even when
				// nothing is drawn.
				Tick(Time.unscaledTime);
				foreach(var chunk in Ordered) {
					if(chunk.shown && chunk.state == State.Loading) {
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>All chunks held, shown or not.</summary>
		public static int Loaded => Chunks.Count;


		/// <summary>The sprite to draw - null until its chunk has arrived. While it loads, a
		/// neighbouring heading's group, or else the layer's first clip, stands in.</summary>
		public static Sprite Frame(BakedLayer layer, string look, BakedLayer.Clip clip, int frame, int heading, bool hint = true) {
			if(layer == null || clip == null) {
				return null;
			}
			int lookAt = layer.Look(look);
			int clipAt = layer.ClipIndex(clip);
			// Wrapped before the group and row are worked out, so any integer heading works.
			heading = layer.Wrap(heading);
			int group = layer.set.GroupOf(heading);
			int row   = layer.Row(clip, frame);

			var chunk = Want(layer, lookAt, clipAt, group, hint);
			if(chunk.state == State.Ready) {
				return Cut(chunk, row, heading);
			}
			if(chunk.state == State.Missing) {
				return null;
			}

			if(Nearest(layer, lookAt, clipAt, heading, out Chunk other, out int angle)) {
				return Cut(other, row, angle);
			}

			var fallback = layer.clips.Length > 0 ? layer.clips[0] : null;
			// Last resort in play: the first clip's first frame at a nearby heading that is in.
			if(fallback != null && Nearest(layer, lookAt, 0, heading, out other, out angle)) {
				return Cut(other, fallback.start, angle);
			}

			if(Application.isPlaying) {
				return null;
			}
			// Outside play nothing loads in the background, so the chunk is read now, blocking.
			Now(chunk);
			return chunk.state == State.Ready ? Cut(chunk, row, heading) : null;
		}


		/// <summary>Picks the heading every layer can draw: the one asked for when all of its
		/// chunks are in, else the nearest heading whose group is in for all of them. Outside
		/// play the chunks are loaded on the spot.</summary>
		public static int Together(BakedLayer[] layers, int[] looks, BakedLayer.Clip[] clips, int count, int heading, bool hint = true) {
			if(count == 0 || layers[0] == null) {
				return heading;
			}
			var set = layers[0].set;
			heading = ((heading % set.headings) + set.headings) % set.headings;
			var        group = set.GroupOf(heading);
			var        ready = true;
			for(int at = 0; at < count; at++) {
				if(layers[at] == null || clips[at] == null) {
					continue;
				}
				var chunk = Want(layers[at], looks[at], layers[at].ClipIndex(clips[at]), group, hint);
				// A missing chunk counts as in, so it cannot hold the heading back for ever.
				ready &= chunk.state != State.Loading;
			}

			if(ready) {
				return heading;
			}
			// Searches outward, one step left then right, up to half the wheel. From heading 2 of
			// 8 it tries 1, 3, 0, 4, 7, 5, then 6.
			for(int steps = 1; steps <= set.headings / 2; steps++) {
				for(int sign = -1; sign <= 1; sign += 2) {
					int at = ((heading + sign * steps) + set.headings) % set.headings;
					// Unlike Want this only looks, so it queues nothing for the other headings.
					if(Has(layers, looks, clips, count, set.GroupOf(at))) {
						return at;
					}
				}
			}

			if(Application.isPlaying) {
				return heading;
			}
			for(int at = 0; at < count; at++) {
				if(layers[at] != null && clips[at] != null) {
					Now(Want(layers[at], looks[at], layers[at].ClipIndex(clips[at]), group, hint));
				}
			}
			return heading;
		}

		static bool Has(BakedLayer[] layers, int[] looks, BakedLayer.Clip[] clips, int count, int group) {
			for(int at = 0; at < count; at++) {
				if(layers[at] == null || clips[at] == null) {
					continue;
				}
				// A chunk nobody has asked for yet counts as not in.
				if(!Chunks.TryGetValue((layers[at], looks[at], layers[at].ClipIndex(clips[at]), group), out var chunk)
				        || chunk.state == State.Loading) {
					return false;
				}
			}
			return true;
		}


		/// <summary>Loads a clip, named, ahead of its being drawn.</summary>
		public static void Prefetch(BakedLayer layer, string look, string clip, int heading) {
			var hit = layer?.Get(clip);
			if(hit == null) {
				return;
			}
			float now = Time.unscaledTime;
			Tick(now);
			LoadAhead(layer, layer.Look(look), layer.ClipIndex(hit), layer.set.GroupOf(heading), now);
		}

		/// <summary>Whether a point could be on the screen this frame: <paramref name="seen"/>
		/// strictly, the result out to a wider margin. True without a camera, false when
		/// running headless.</summary>
		public static bool Drawn(Vector2 at, out bool seen) {
			if(Headless.Active) {
				seen = false;
				return false;
			}
			// The camera rectangle is worked out once a frame.
			if(_viewFrame != Time.frameCount) {
				_viewFrame = Time.frameCount;
				Look();
			}
			if(!_hasView) {
				seen = true;
				return true;
			}
			// Edge and Margin are world units beyond the view.
			seen = at.x > _view.xMin - Edge && at.x < _view.xMax + Edge && at.y > _view.yMin - Edge && at.y < _view.yMax + Edge;
			return seen || at.x > _view.xMin - Margin && at.x < _view.xMax + Margin && at.y > _view.yMin - Margin && at.y < _view.yMax + Margin;
		}

		static void Look() {
			var camera = Camera.main;
			_hasView = camera != null;
			if(!_hasView) {
				return;
			}
			// A perspective camera gets a fixed half-height of 20 units.
			float half = camera.orthographic ? camera.orthographicSize : 20f;
			var   size = new Vector2(half * camera.aspect, half) * 2f;
			_view = new Rect((Vector2) camera.transform.position - size * 0.5f, size);
		}

		const  float Margin =  6f;
		const  float Edge   =  2f;

		static bool _hasView;
		static Rect _view;


		// ***** The pool *****


		/// <summary>The chunk for a layer, look, clip and group, lined up to load if it is new.
		/// A ready chunk hints at what comes after it.</summary>
		static Chunk Want(BakedLayer layer, int look, int clip, int group, bool hint) {
			float now = Time.unscaledTime;
			Tick(now);
			var key = (layer, look, clip, group);
			if(!Chunks.TryGetValue(key, out Chunk chunk)) {
				chunk = new Chunk {layer = layer, look = look, clip = clip, group = group, used = now, shown = true};
				Chunks[key] = chunk;
				Ordered.Add(chunk);
				Line(chunk);
			} else if(chunk.queued && !chunk.shown) {
				chunk.shown = true;
				ToShow.Enqueue(chunk);
			}
			// Settles a chunk whose reads have finished, even before their completion callbacks
			// run.
			Done(chunk);
			chunk.used  = now;
			chunk.shown = true;
			// The second test restarts the one-second gap if the clock has gone back.
			if(hint && chunk.state == State.Ready && (now - chunk.hinted > 1f || now < chunk.hinted)) {
				chunk.hinted = now;
				Hint(chunk, now);
			}
			return chunk;
		}

		/// <summary>The neighbouring groups, and the clips that may follow this one - or the
		/// first clip when nothing is known to follow.</summary>
		static void Hint(Chunk chunk, float now) {
			var layer = chunk.layer;
			var set   = layer.set;
			if(set.groups > 1) {
				// With two groups both neighbours are the same group; the second call only renews
				// it.
				LoadAhead(layer, chunk.look, chunk.clip, (chunk.group + 1) % set.groups, now);
				LoadAhead(layer, chunk.look, chunk.clip, (chunk.group + set.groups - 1) % set.groups, now);
			}
			if(!Next.TryGetValue(layer.clips[chunk.clip].name, out string[] next)) {
				if(layer.clips.Length > 0) {
					LoadAhead(layer, chunk.look, 0, chunk.group, now);
				}
				return;
			}
			foreach(var name in next) {
				var clip = layer.Get(name);
				if(clip != null) {
					LoadAhead(layer, chunk.look, layer.ClipIndex(clip), chunk.group, now);
				}
			}
		}

		/// <summary>Held for <see cref="AheadFor"/> unless drawn; not started above four fifths
		/// of the budget, nor while the chunk is cooling.</summary>
		static void LoadAhead(BakedLayer layer, int look, int clip, int group, float now) {
			var   key  = (layer, look, clip, group);
			// Backdated so a hinted chunk ages out after AheadFor. It counts as used 50 seconds
			// ago, so it passes Forget after 10 more.
			float used = now - Forget + AheadFor;
			if(Chunks.TryGetValue(key, out Chunk chunk)) {
				// Max, so hinting never shortens the life of a chunk drawn more recently.
				chunk.used = Mathf.Max(chunk.used, used);
				return;
			}
			// Integer maths: four fifths of 96 MB is about 76.8 MB.
			if(_bytes > Budget / 5 * 4 || Cooling.TryGetValue(key, out float until) && Cools(until, now)) {
				return;
			}
			chunk = new Chunk {layer = layer, look = look, clip = clip, group = group, used = used};
			Chunks[key] = chunk;
			Ordered.Add(chunk);
			Line(chunk);
		}

		static bool Cools(float until, float now) {
			// The second test rejects a time more than Cooldown ahead, which only a clock that
			// went back can give.
			return now < until && until - now <= Cooldown;
		}

		static float Age(Chunk chunk, float now) {
			// A clock earlier than the last use makes the chunk older than any limit, so the sweep
			// drops it.
			return now >= chunk.used ? now - chunk.used : float.MaxValue;
		}

		/// <summary>Outside play the load starts at once; in play it waits its turn, drawn
		/// chunks first.</summary>
		static void Line(Chunk chunk) {
			chunk.state = State.Loading;
			if(!Application.isPlaying) {
				Ask(chunk);
				return;
			}
			chunk.queued = true;
			(chunk.shown ? ToShow : ToLoad).Enqueue(chunk);
		}

		static void Pump(float now) {
			// No cap on loads started while the build queue covers the screen.
			int left = Environment.BuildQueue.Covered ? int.MaxValue : AsksPerFrame;
			Pump(ToShow, ref left, now);
			Pump(ToLoad, ref left, now);
		}

		/// <summary>A hinted chunk that has gone stale, or would not fit, is given up unasked.</summary>
		static void Pump(Queue<Chunk> line, ref int left, float now) {
			while(left > 0 && line.Count > 0) {
				var chunk = line.Dequeue();
				// Entries already asked for, or already taken from the other queue, are stale and
				// cost nothing.
				if(!chunk.queued) {
					continue;
				}
				chunk.queued = false;
				if(!chunk.shown && (Age(chunk, now) > Forget || _bytes > Budget / 5 * 4)) {
					// Taken out of Chunks at once, so wanting it again makes a fresh chunk.
					Chunks.Remove((chunk.layer, chunk.look, chunk.clip, chunk.group));
					chunk.state = State.Missing;
					chunk.gone  = true;
					continue;
				}
				Ask(chunk);
				left--;
			}
		}

		/// <summary>Starts both reads; whichever finishes last settles the chunk.</summary>
		static void Ask(Chunk chunk) {
			ReadBudget();
			chunk.state = State.Loading;
			chunk.colourAsk = ModResources.LoadAsync<Texture2D>(chunk.layer.ChunkPath(chunk.look, chunk.clip, chunk.group, false));
			chunk.normalAsk = chunk.layer.data.normals
				? ModResources.LoadAsync<Texture2D>(chunk.layer.ChunkPath(chunk.look, chunk.clip, chunk.group, true))
				: null;
			// Both callbacks call Done. Whichever call first finds both reads finished settles the
			// chunk; after that the state is no longer Loading, so later calls do nothing.
			chunk.colourAsk.completed += _ => Done(chunk);
			if(chunk.normalAsk != null) {
				chunk.normalAsk.completed += _ => Done(chunk);
			}
		}

		static void Done(Chunk chunk) {
			if(chunk.state != State.Loading || chunk.colourAsk == null || !chunk.colourAsk.isDone) {
				return;
			}
			if(chunk.normalAsk == null || chunk.normalAsk.isDone) {
				Arrived(chunk);
			}
		}

		/// <summary>A blocking load, for outside play.</summary>
		static void Now(Chunk chunk) {
			if(chunk.state != State.Loading) {
				return;
			}
			// Taken out of line, so its queued entry is skipped when it comes up.
			chunk.queued = false;
			chunk.colour = ModResources.Load<Texture2D>(chunk.layer.ChunkPath(chunk.look, chunk.clip, chunk.group, false));
			chunk.normal = chunk.layer.data.normals
				? ModResources.Load<Texture2D>(chunk.layer.ChunkPath(chunk.look, chunk.clip, chunk.group, true))
				: null;
			Ready(chunk);
		}

		static void Arrived(Chunk chunk) {
			chunk.colour = ModResources.AssetOf(chunk.colourAsk) as Texture2D;
			chunk.normal = chunk.normalAsk != null ? ModResources.AssetOf(chunk.normalAsk) as Texture2D : null;
			Ready(chunk);
		}

		static void Ready(Chunk chunk) {
			// The requests are let go whether or not the colour arrived.
			chunk.colourAsk = chunk.normalAsk = null;
			if(chunk.colour == null) {
				// A missing chunk stays held, so it is not asked for again until the sweep ages it
				// out after Forget.
				chunk.state = State.Missing;
				return;
			}
			chunk.state = State.Ready;
			chunk.colour.filterMode = FilterMode.Point;
			if(chunk.normal != null) {
				chunk.normal.filterMode = FilterMode.Point;
			}
			var clip = chunk.layer.clips[chunk.clip];
			// One sprite slot per frame and heading in the group: 12 frames and 4 headings give
			// 48.
			chunk.sprites = new Sprite[clip.count * chunk.layer.set.perGroup];
			chunk.extra = chunk.normal != null
				? new[] { new SecondarySpriteTexture {name = "_NormalMap", texture = chunk.normal} }
				: Array.Empty<SecondarySpriteTexture>();
			chunk.bytes = Bytes(chunk.colour);
			// A normal map shared by several chunks is counted once, with a use count;
			// the last chunk to drop it gives it back.
			_bytes += chunk.bytes;
			if(chunk.normal != null) {
				chunk.normalPath = chunk.layer.ChunkPath(chunk.look, chunk.clip, chunk.group, true);
				if(Normals.TryGetValue(chunk.normalPath, out var seen)) {
					Normals[chunk.normalPath] = (seen.map, seen.uses + 1);
				} else {
					Normals[chunk.normalPath] = (chunk.normal, 1);
					_bytes += Bytes(chunk.normal);
				}
			}
		}

		static long Bytes(Texture2D texture) {
			// Four bytes a pixel, doubled when readable: 2048 by 2048 costs 16 MB, or 32 MB
			// readable.
			return texture == null ? 0 : (long) texture.width * texture.height * 4 * (texture.isReadable ? 2 : 1);
		}

		static bool Nearest(BakedLayer layer, int look, int clip, int heading, out Chunk best, out int at) {
			var set = layer.set;
			best = null;
			at   = heading;
			for(int steps = 1; steps <= set.headings / 2; steps++) {
				for(int sign = -1; sign <= 1; sign += 2) {
					int  other = ((heading + sign * steps) + set.headings) % set.headings;
					bool have  = Chunks.TryGetValue((layer, look, clip, set.GroupOf(other)), out var chunk);
					if(have && chunk.state == State.Ready) {
						best = chunk;
						at   = other;
						chunk.used = Time.unscaledTime;
						return true;
					}
				}
			}
			return false;
		}


		// ***** Keeping the GPU clear *****


		/// <summary>Seconds a chunk lives after it was last used.</summary>
		const float Forget       = 60;
		/// <summary>Over budget, a chunk unused this many seconds is dropped and left to cool.</summary>
		const float Spare        = 4;
		/// <summary>Seconds a hinted chunk lives unless it is drawn.</summary>
		const float AheadFor     = 10;
		/// <summary>Seconds a chunk dropped for the budget is not loaded ahead again.</summary>
		const float Cooldown     = 30;
		/// <summary>Loads started a frame, unless the build queue covers the screen.</summary>
		const int   AsksPerFrame = 4;
		/// <summary>A sweep in play yields after this many drops, or after <see cref="SweepMs"/>,
		/// unless it is a quarter over the budget.</summary>
		const int   DropsPerFrame = 8;
		const double SweepMs     = 0.5;

		static long Budget {
			get {
				ReadBudget();
				return (long) (BudgetMB * 1024f * 1024f);
			}
		}

		static void ReadBudget() {
			if(_read) {
				return;
			}
			_read    = true;
			// Read once: later changes to the preference are not seen, and the current BudgetMB is
			// the default.
			BudgetMB = PlayerPrefs.GetFloat("BakedSheetsMB", BudgetMB);
		}


		static void Tick(float now) {
			// Due once a second, or at once if the clock went back.
			bool due = now - _swept > 1f || now < _swept;
			if(!Application.isPlaying) {
				if(due) {
					Sweep(now);
				}
				return;
			}
			// In play, sweeping and pumping run at most once a frame, however many calls come in.
			if(_frame == Time.frameCount) {
				return;
			}
			_frame = Time.frameCount;
			// A sweep that yielded last frame carries on whether or not a second has passed.
			if(due || _sweepAt >= 0) {
				Sweep(now);
			}
			Pump(now);
		}

		/// <summary>Walks <see cref="Ordered"/> once a second, carrying on next frame where it
		/// yielded. Sorted oldest first when over budget.</summary>
		static void Sweep(float now) {
			long budget = Budget;
			// Sorting happens only when a pass starts, so the index carried across frames stays
			// valid.
			if(_sweepAt < 0) {
				_swept   = now;
				_sweepAt = 0;
				Uncool(now);
				if(_bytes > budget) {
					Ordered.Sort(Older);
				}
			}
			bool playing = Application.isPlaying;
			long start   = Stopwatch.GetTimestamp();
			long limit   = (long) (Stopwatch.Frequency * SweepMs / 1000d);
			int  at      = Mathf.Min(_sweepAt, Ordered.Count);
			int  kept    = at;
			int  dropped = 0;
			for(; at < Ordered.Count; at++) {
				var chunk = Ordered[at];
				if(chunk.gone) {
					continue;
				}
				// No yielding once a quarter over budget: with 96 MB, past 120 MB the pass runs to
				// the end.
				if(playing && _bytes <= budget + budget / 4 && (dropped >= DropsPerFrame || Stopwatch.GetTimestamp() - start > limit)) {
					break;
				}
				float age  = Age(chunk, now);
				// A chunk still loading is never dropped.
				bool  old  = chunk.state != State.Loading && age > Forget;
				// _bytes is read again after each drop. With the oldest first, budget drops stop
				// once back under.
				bool  over = chunk.state != State.Loading && !old && _bytes > budget && age > Spare;
				if(!old && !over) {
					// Kept chunks slide down over dropped ones. The gap between kept and at is
					// removed below, and the next frame resumes at kept, where the first unvisited
					// chunk then sits.
					Ordered[kept++] = chunk;
					continue;
				}
				Drop(chunk);
				dropped++;
				if(over) {
					// Only budget drops cool; a chunk dropped for age may be hinted again at once.
					Cooling[(chunk.layer, chunk.look, chunk.clip, chunk.group)] = now + Cooldown;
				}
			}
			bool finished = at >= Ordered.Count;
			Ordered.RemoveRange(kept, at - kept);
			_sweepAt = finished ? -1 : kept;
		}

		static void Uncool(float now) {
			if(Cooling.Count == 0) {
				return;
			}
			// Keys are gathered first, since a dictionary cannot be changed while it is being
			// walked.
			Cooled.Clear();
			foreach(var pair in Cooling) {
				if(!Cools(pair.Value, now)) {
					Cooled.Add(pair.Key);
				}
			}
			foreach(var key in Cooled) {
				Cooling.Remove(key);
			}
		}

		static void Drop(Chunk chunk) {
			Chunks.Remove((chunk.layer, chunk.look, chunk.clip, chunk.group));
			if(chunk.sprites != null) {
				foreach(var sprite in chunk.sprites) {
					if(sprite == null) {
						continue;
					}
					// Destroy cannot be used outside play.
					if(Application.isPlaying) {
						UnityEngine.Object.Destroy(sprite);
					} else {
						UnityEngine.Object.DestroyImmediate(sprite);
					}
				}
			}
			if(chunk.colour != null) {
				ModResources.Unload(chunk.colour);
			}
			if(chunk.normalPath != null && Normals.TryGetValue(chunk.normalPath, out var shared)) {
				if(shared.uses > 1) {
					Normals[chunk.normalPath] = (shared.map, shared.uses - 1);
				} else {
					Normals.Remove(chunk.normalPath);
					// A shared normal map's bytes leave the count only with its last user.
					_bytes -= Bytes(shared.map);
					if(shared.map != null) {
						ModResources.Unload(shared.map);
					}
				}
			}
			_bytes -= chunk.bytes;
			chunk.sprites = null;
			chunk.extra   = null;
			chunk.colour  = chunk.normal = null;
		}

		static int   _sweepAt = -1;
		static long  _bytes;
		static float _swept;

		static bool _read;

		static readonly Dictionary<string, (Texture2D map, int uses)> Normals
			= new Dictionary<string, (Texture2D, int)>();

		static readonly Dictionary<(BakedLayer, int, int, int), Chunk> Chunks
			= new Dictionary<(BakedLayer, int, int, int), Chunk>();

		/// <summary>Every chunk held, in the order the sweep walks them.</summary>
		static readonly List<Chunk> Ordered = new List<Chunk>();
		/// <summary>Chunks waiting to load that were drawn: these go first.</summary>
		static readonly Queue<Chunk> ToShow = new Queue<Chunk>();

		/// <summary>Chunks waiting to load that were only hinted.</summary>
		static readonly Queue<Chunk> ToLoad = new Queue<Chunk>();
		/// <summary>Dropped for the budget: when each may be loaded ahead again.</summary>
		static readonly Dictionary<(BakedLayer, int, int, int), float> Cooling
			= new Dictionary<(BakedLayer, int, int, int), float>();
		static readonly List<(BakedLayer, int, int, int)> Cooled
			= new List<(BakedLayer, int, int, int)>();

		static readonly System.Comparison<Chunk> Older = (a, b) => a.used.CompareTo(b.used);

		static int   _frame = -1;
		static int  _viewFrame = -1;

		/// <summary>The clips that may follow each clip, loaded ahead of them.</summary>
		static readonly Dictionary<string, string[]> Next = new Dictionary<string, string[]> {
			{"stand",     new[] {"walk", "graze", "swish", "turnLeft", "turnRight"}},
			{"idle",      new[] {"walk", "graze", "peck", "root", "rest"}},
			{"walk",      new[] {"stand", "idle", "trot", "turnLeft", "turnRight"}},
			{"trot",      new[] {"walk", "canter", "run"}},
			{"canter",    new[] {"trot", "gallop"}},
			{"gallop",    new[] {"canter"}},
			{"run",       new[] {"trot", "walk"}},
			{"graze",     new[] {"stand", "idle", "walk"}},
			{"rest",      new[] {"idle", "sleep"}},
			{"lie",       new[] {"idle", "sleep"}},
			{"turnLeft",  new[] {"stand", "walk", "turnRight"}},
			{"turnRight", new[] {"stand", "walk", "turnLeft"}},
			{"roll",      new[] {"parked", "stuck"}},
			{"parked",    new[] {"roll"}},
		};
	}
}

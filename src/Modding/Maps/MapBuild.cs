using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using MyBox;
using System;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Splines;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding.Maps {
    using Camera = UnityEngine.Camera;
/// Builds a map file into a scene, and brings an already built map up to
/// date with a later version of the file by remaking only what changed.
public static class MapBuild {
	// ---- top  ----

	/// Makes a living thing of a map. Set by the game; unset, no people are
	/// made.
	public static Func<MapBuilt, MapThing, GameObject> MakeLiving = null;
	public static MapBuilt Build(MapFile map, Mods.Mod mod, string prefix, Scene scene,
			bool people, bool items, List<string> problems) {
		var built = new MapBuilt {
			Mod = mod, Prefix = prefix, People = people, Items = items,
			Built = new MapFile(),
		};
		built.Root = new GameObject("Map " + prefix + "." + map.name);
		// A new GameObject lands in the active scene; it is moved only when a valid scene was
		// asked for.
		if (scene.IsValid() && built.Root.scene != scene) SceneManager.MoveGameObjectToScene(built.Root, scene);
		// Pieces and props are made under this inactive parent and moved to
		// the root only once they are set.
		var making = new GameObject("Making");
		// While the parent is inactive, Unity holds back Awake and OnEnable of the copies until
		// their settings are applied.
		making.SetActive(false);
		making.transform.SetParent(built.Root.transform, false);
		built.Making = making.transform;
		Apply(built, map, problems);
		return built;
	}

	/// Remake exactly what differs from the last build; only those. Returns
	/// what it did.
	public static MapDiff Apply(MapBuilt b, MapFile now, List<string> problems) {
		// The diff is taken against the file as last built, not against the scene, so hand changes
		// in the scene are not seen.
		var diff = MapDiff.Of(b.Built, now);
		// The ground is only redone when the map's scene settings changed
		if (diff.SceneChanged) Ground(b, now);
		// Removals run before makes, so an id that is removed and added again never has two
		// objects at once.
		foreach (var id in diff.Removed) Drop(b.Pieces, id);
		foreach (var id in diff.ThingsGone) Drop(b.Things, id);
		foreach (var id in diff.Remade) {
			Drop(b.Pieces, id);
			Make(b, now.Piece(id), problems);
		}
		foreach (var id in diff.Added) Make(b, now.Piece(id), problems);
		foreach (var id in diff.Reshaped) Reshape(b, now.Piece(id), problems);
		foreach (var id in diff.Moved) Reshape(b, now.Piece(id), problems);
		foreach (var id in diff.Things) {
			Drop(b.Things, id);
			MakeThing(b, now.Thing(id), problems);
		}
		// Kept as the baseline the next Apply diffs against, so later edits to the file are not
		// seen as already built.
		b.Built = now.Copy();
		return diff;
	}

	public static void Clear(MapBuilt b) {
		if (b == null) return;
		// Whatever "bare" hid comes back
		foreach (var o in b.Hidden) if (o != null) o.SetActive(true);
		b.Hidden.Clear();
		// Things outside the root would outlive it, so they go one by one
		foreach (var id in b.Things.Values)
			if (id != null && id.transform.parent != b.Root?.transform) UnityEngine.Object.Destroy(id);
		b.Pieces.Clear();
		b.Things.Clear();
		if (b.Root != null) UnityEngine.Object.Destroy(b.Root);
	}

	/// Forget one thing of the build, and the thing made of it.
	static void Drop(Dictionary<string, GameObject> made, string id) {
		// The id is forgotten even when its object is already gone, so the dictionary never holds
		// dead entries.
		if (made.TryGetValue(id, out var go) && go != null) UnityEngine.Object.Destroy(go);
		made.Remove(id);
	}

	/// Root objects that "bare" leaves standing.
	static readonly HashSet<string> Kept = new HashSet<string>(StringComparer.Ordinal) {
		"Grass",
		"PP", "Global Light 2D", "Player", "Managers",
		"Arena Backstop", "Bare Ground", "Main Camera", "EventSystem",
	};

	const float WALL = 1f;
	const float ARENA_MARGIN = 4f;

	/// Apply "bare" to the scene's root objects and fit the arena walls to the
	/// map's bounds.
	static void Ground(MapBuilt b, MapFile map) {
		var scene = b.Root.scene;
		// Bring back what this map hid before
		foreach (var o in b.Hidden) if (o != null) o.SetActive(true);
		b.Hidden.Clear();
		var roots = new List<GameObject>();
		scene.GetRootGameObjects(roots);
		var game = roots.Exists(r => r.name == "Siege" || r.name == "Siege Backstop");
		if (map.bare && game) b.Mod?.Problems.Add("a map over the siege keeps our Šášov: \"bare\" is left out");
		if (map.bare && !game)
			foreach (var o in roots) {
				// Roots that are already inactive are skipped so that Clear never turns on what
				// this map did not hide.
				if (o == b.Root || !o.activeSelf || Kept.Contains(o.name)
						// other maps' roots stay
						|| o.name.StartsWith("Map ", StringComparison.Ordinal)
						|| o.GetComponentInChildren<Camera>(true) != null) continue;
				o.SetActive(false);
				b.Hidden.Add(o);
			}
		// A zero or negative half size leaves the walls where the scene had them.
		if (map.halfW > 0 && map.halfH > 0)
			foreach (var o in roots)
				if (o.name == "Arena Backstop") Backstop(o, new Vector2(map.x, map.y), map.halfW, map.halfH);
	}

	static void Backstop(GameObject wall, Vector2 centre, float halfW, float halfH) {
		var sides = wall.GetComponents<BoxCollider2D>();
		// Sides are taken in component order: top, bottom, right, left.
		if (sides.Length < 4) return;
		wall.transform.position = centre;
		// Example: halfW 10, halfH 5 gives w 24 and h 14; the top side sits at y 6 and is 2 thick,
		// so its inner face is exactly at y 5.
		var w = halfW * 2 + ARENA_MARGIN;
		var h = halfH * 2 + ARENA_MARGIN;
		Side(sides[0], new Vector2(0, halfH + WALL),  new Vector2(w, WALL + WALL));
		Side(sides[1], new Vector2(0, -halfH - WALL), new Vector2(w, WALL + WALL));
		Side(sides[2], new Vector2(halfW + WALL, 0),  new Vector2(WALL + WALL, h));
		Side(sides[3], new Vector2(-halfW - WALL, 0), new Vector2(WALL + WALL, h));
	}

	static void Side(BoxCollider2D box, Vector2 offset, Vector2 size) {
		box.offset = offset;
		box.size = size;
	}

	/// Make one drawn piece: copy its kind, apply its properties, place it.
	static void Make(MapBuilt b, MapPiece p, List<string> problems) {
		if (p == null || p.off) return;
		var kind = MapKinds.Find(p.kind);
		var where = "piece \"" + p.id + "\"";
		if (kind == null) {
			problems.Add(where + ": no kind \"" + p.kind + "\"");
			return;
		}
		GameObject go;
		if (kind.Prefab != null) {
			var copy = MapKit.Loaded?.Find(kind.Prefab);
			if (copy == null) {
				problems.Add(where + ": this build has no " + kind.Title.ToLowerInvariant() + " (" + kind.Prefab + ")");
				return;
			}
			go = UnityEngine.Object.Instantiate(copy, b.Making, false);
		} else {
			go = new GameObject();
			go.transform.SetParent(b.Making, false);
			foreach (var name in kind.Adds) {
				var type = AddedType(name);
				if (type == null) {
					problems.Add(where + ": this build has no " + name);
					UnityEngine.Object.Destroy(go);
					return;
				}
				// A kind naming a component twice still gets only one.
				if (go.GetComponent(type) == null) go.AddComponent(type);
			}
		}
		go.name = b.Prefix + "." + p.id;
		go.transform.localPosition = new Vector3(p.x, p.y, 0);
		go.transform.localRotation = Quaternion.identity;
		go.transform.localScale = Vector3.one;
		// A prefab may already carry the tag; it is reused so there is never a second one.
		var tag = go.TryGetComponent<World.MapId>(out var t) ? t : go.AddComponent<World.MapId>();
		tag.id = go.name;
		try {
			var set = MapSets.Object(p.set);
			// The first line's knots are written to the kind's points field first
			if (kind.PointsField != null && p.lines.Count > 0) {
				var pick = new JArray();
				foreach (var k in p.lines[0].knots) {
					// Knot points are stored relative to the piece's place, rounded to four
					// decimals, e.g. 1.234567 becomes 1.2346.
					var rel = MapCurve.World(p, new Vector2(k.x, k.y)) - new Vector2(p.x, p.y);
					pick.Add(new JArray(Round(rel.x), Round(rel.y)));
				}
				SetOn(go, new JObject {
					[kind.PointsField]  = pick,
					[kind.PointsShape]  = kind.PointsShapeValue,
				}, b.Mod);
			}
			if (set.Count > 0) SetOn(go, set, b.Mod);
		} catch (ModProblem e) {
			problems.Add(where + ": " + e.Message);
			UnityEngine.Object.Destroy(go);
			return;
		}
		if (kind.Lines == MapLines.Spline) Lines(go.GetComponent<SplineContainer>() ?? go.AddComponent<SplineContainer>(), p);
		// Making sits at the root's origin, so keeping world pose keeps the same place under the
		// root.
		go.transform.SetParent(b.Root.transform, true);
		b.Pieces[p.id] = go;
	}

	/// Four decimals.
	static float Round(float v) => (float)System.Math.Round(v, 4);
	/// The component type a kind or thing says to add. The set is small and
	/// fixed - a wire name from elsewhere gets none, never a type it picks.
	static Type AddedType(string name) => name switch {
		"UnityEngine.Splines.SplineContainer" => typeof(SplineContainer),
		"Environment.PrivateArea"             => typeof(Environment.PrivateArea),
		"World.MapArea"                       => typeof(World.MapArea),
		_ => null,
	};

	/// Change a made piece IN PLACE: its curves, or its place.
	/// Anything not kept in place remakes instead.
	static void Reshape(MapBuilt b, MapPiece p, List<string> problems) {
		if (p == null || p.off) return;
		var kind = MapKinds.Find(p.kind);
		// Anything that is not a spline piece already made with a container is remade rather than
		// changed in place.
		if (kind == null || kind.Lines != MapLines.Spline || !b.Pieces.TryGetValue(p.id, out var id) || id == null || !id.TryGetComponent<SplineContainer>(out var spline)) {
			Drop(b.Pieces, p.id);
			Make(b, p, problems);
			return;
		}
		id.transform.localPosition = new Vector3(p.x, p.y, 0);
		Lines(spline, p);
	}

	public static Action<GameObject, JObject, Mods.Mod> SetOn = ModPatches.SetOn;

	/// One spline per line of the piece, each as the file has it.
	public static void Lines(SplineContainer c, MapPiece p) {
		var have = c.Splines;
		while (c.Splines.Count < p.lines.Count) SplineUtility.AddSpline(c);
		while (c.Splines.Count > p.lines.Count && c.Splines.Count > 0) SplineUtility.RemoveSplineAt(c, c.Splines.Count - 1);
		have = c.Splines;
		for (var i = 0; i < p.lines.Count; i++) Fill(have[i], p, p.lines[i]);
	}

	static void Fill(Spline s, MapPiece p, MapLine line) {
		var n = line.Count;
		// A spline of another length is rebuilt; one of the same length is
		// updated knot by knot
		if (s.Count != n) {
			s.Clear();
			for (var i = 0; i < n; i++) s.Add(Knot(p, line.knots[i]), Mode(line.knots[i]), 0.5f);
		} else for (var i = 0; i < n; i++) {
            var knot = Knot(p, line.knots[i]);
            var mode = Mode(line.knots[i]);
            // The mode is set before the knot so SetKnot works under the new mode.
            if (s.GetTangentMode(i) != mode)
                s.SetTangentMode(i, mode, BezierTangent.Out);
            var cur = s[i];
            // Auto and linear knots get their tangents from the spline, so only their position is
            // compared; Knot gives them zero tangents, which would never match.
            if (!cur.Position.Equals(knot.Position)
                || mode != TangentMode.AutoSmooth && mode != TangentMode.Linear
                    && (!cur.TangentIn.Equals(knot.TangentIn)
                        || !cur.TangentOut.Equals(knot.TangentOut)
                        || !cur.Rotation.Equals(knot.Rotation)))
                    s.SetKnot(i, knot, BezierTangent.Out);
		}
		if (s.Closed != line.closed) s.Closed = line.closed;
		// Keys are copied first because removing data while walking the spline's own keys would
		// change what is being walked.
		var old = new List<string>();
		old.AddRange(s.GetFloatDataKeys());
		foreach (var key in old) if (line.Data(key) == null) s.RemoveFloatData(key);
		foreach (var d in line.data) {
			var sp = s.GetOrCreateFloatData(d.key);
			sp.Clear();
			// The at values count knots, e.g. 1.5 is halfway from knot 1 to knot 2.
			sp.PathIndexUnit = PathIndexUnit.Knot;
			// Extra at or value entries beyond the shorter list are ignored.
			for (var i = 0; i < d.at.Count && i < d.values.Count; i++) sp.Add(new DataPoint<float>(d.at[i], d.values[i]));
		}
		if (n > 0) s.SetKnot(0, s[0], BezierTangent.Out);
	}

	static BezierKnot Knot(MapPiece p, MapKnot k) {
		var pos = MapCurve.World(p, new Vector2(k.x, k.y)) - new Vector2(p.x, p.y);
		if (k.IsAuto || k.IsLine) return new BezierKnot(new float3(pos.x, pos.y, 0));
		var outD = MapCurve.WorldDir(p, new Vector2(k.outX, k.outY));
		// A mirrored knot's in direction is always the out direction reversed; its stored in
		// direction is not read.
		var inD  = k.mode == "mirror" ? -outD : MapCurve.WorldDir(p, new Vector2(k.inX, k.inY));
		return new BezierKnot(new float3(pos.x, pos.y, 0), new float3(inD.x, inD.y, 0), new float3(outD.x, outD.y, 0), quaternion.identity);
	}

	static TangentMode Mode(MapKnot k)
		=> k.IsAuto ? TangentMode.AutoSmooth : k.IsLine ? TangentMode.Linear : k.mode == "mirror" ? TangentMode.Mirrored : TangentMode.Broken;

	// ---- help  ----

	/// A prop's prefab from the game's kit, by a "prop/<name>" catalogue name;
	/// null for any other name.
	public static GameObject PropOf(string thing) =>
		thing.StartsWith("prop/", StringComparison.Ordinal) ? Environment.GenKit.Loaded?.Find(thing.Substring(5)) : null;

	/// Make one fixed thing: a prop from the game's kit, an item or world
	/// thing spawned by the game, or else a living thing. An unknown one is a
	/// problem, never a null.
	static void MakeThing(MapBuilt b, MapThing t, List<string> problems) {
		if (t == null || t.off) return;
		var where = "thing \"" + t.id + "\"";
		GameObject go = null;
		var at = new Vector2(t.x, t.y);
		if (t.thing.StartsWith("prop/", StringComparison.Ordinal)) {
			var copy = PropOf(t.thing);
			if (copy == null) {
				problems.Add(where + ": no prop \"" + t.thing.Substring(5) + "\" in the game's kit");
				return;
			}
			go = UnityEngine.Object.Instantiate(copy, b.Making, false);
			go.name = b.Prefix + "." + t.id;
			go.transform.localPosition = at;
			go.transform.localRotation = UnityEngine.Quaternion.Euler(0, 0, t.turn);
			var had = problems.Count;
			Settings(b, go, t, problems);
			if (problems.Count > had) return;
			go.transform.SetParent(b.Root.transform, true);
		} else if (t.thing.StartsWith("item/", StringComparison.Ordinal) || t.thing.StartsWith("thing/", StringComparison.Ordinal)) {
			if (b.Items) {
				go = Spawned(t);
				if (go == null) { problems.Add(where + ": \"" + t.thing + "\" is not in the game, or can't be made here"); return; }
				// A zero turn keeps whatever rotation the spawn gave.
				if (t.turn != 0) go.transform.rotation = UnityEngine.Quaternion.Euler(0, 0, t.turn);
				// A spawned thing without a parent goes into the map's scene
				if (go.scene != b.Root.scene && go.transform.parent == null)
					SceneManager.MoveGameObjectToScene(go, b.Root.scene);
			}
		} else if (b.People) {
			go = MakeLiving?.Invoke(b, t);
		}
		// Things not made, such as items when Items is off, leave no entry.
		if (go != null) b.Things[t.id] = go;
	}

	/// An item stack ("item/<name>") or a world thing, spawned by the game at
	/// the thing's place. Only what the game's catalogue holds is made.
	static GameObject Spawned(MapThing t) {
		var at = new Vector2(t.x, t.y);
		if (t.thing.StartsWith("item/", StringComparison.Ordinal)) {
			if (ModPatches.Find(t.thing, typeof(Player.ItemData)) is not Player.ItemData d) return null;
			// A count of zero or less still makes a stack of one.
			return Net.Items.WorldItems.Spawn(d, Mathf.Max(1, t.count), at, default, default);
		}
		if (ModPatches.Find(t.thing, typeof(GameObject)) is not GameObject prefab) return null;
		return Net.Items.WorldItems.SpawnThing(prefab, at, default, null);
	}

	/// A thing's own settings, applied by SetOn. A bad setting is a problem,
	/// and the thing is destroyed.
	static void Settings(MapBuilt b, GameObject go, MapThing t, List<string> problems) {
		if (t.set.Count == 0) return;
		try {
			SetOn(go, MapSets.Object(t.set), b.Mod);
		} catch (ModProblem e) {
			problems.Add("thing \"" + t.id + "\": " + e.Message);
			UnityEngine.Object.Destroy(go);
		}
	}

}

}

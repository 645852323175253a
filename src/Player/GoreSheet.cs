using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    using Camera = UnityEngine.Camera;
/// <summary>
/// Sprites of ripped-out organs, meat and bone, picked from when a body is torn open.
/// </summary>
[CreateAssetMenu(menuName = "Gore/Gore Sheet", fileName = "GoreSheet")]
public class GoreSheet : ScriptableObject
{
	public Sprite[] brain;
	public Sprite[] heart;
	public Sprite[] lungs;
	public Sprite[] liver;
	public Sprite[] intestine;
		public Sprite[] windpipe;

	[Tooltip("Lumps of flesh, raw and bloody.")]
	public Sprite[] meat;

	[Tooltip("Flesh with bone in it - off a stump.")]
	public Sprite[] meatWithBone;

	[Tooltip("Bits of bone - a skull in pieces, a snapped end.")]
	public Sprite[] bone;

	static GoreSheet _loaded;
	static bool _looked;

	/// <summary>
	/// The GoreSheet asset, loaded through the mod resources the first time it is asked for.
	/// </summary>
	public static GoreSheet Loaded
	{
		get
		{
			// The flag, not a null check, marks the lookup as done, so a missing asset is looked
			// for only once and Loaded then stays null.
			if (!_looked)
			{
				_looked = true;
				_loaded = Modding.ModResources.Load<GoreSheet>("GoreSheet");
			}
			return _loaded;
		}
	}

	/// <summary>
	/// Returns null for a null or empty array. The integer Random.Range leaves out its upper bound,
	/// so every index can be picked.
	/// </summary>
	public static Sprite Any(Sprite[] from)
		=> from == null || from.Length == 0 ? null : from[Random.Range(0, from.Length)];
}

	/// <summary>
	/// A strand of guts pulled out after a blow that opens the trunk. The strand is a
	/// chain of points hanging from the wound, simulated with simple Verlet steps so it
	/// drapes, swings and settles on the ground, dripping blood, and drawn as pixels.
	/// </summary>
public class Guts : MonoBehaviour
	{

 void Start()
 {
				// On its own sorting group, drawn as pixel particles.
				_sorted = new GameObject("Drawn").transform;
				_sorted.SetParent(transform, false);
				_sorted.gameObject.AddComponent<UnityEngine.Rendering.SortingGroup>().sortingLayerName = "Default";
				_system = Environment.Fire.MakeSystem(_sorted, Environment.Fire.PixelMaterial(), 2000, "Default", 0);

				Vector3 root = Anchor();
 for (int i = 0; i < Links; i++) { _now[i] = root; _was[i] = root; }
 }

 Vector3 Anchor()
 {
				// On the body while it is there, wherever it is now.
				Vector2 target = _part != null ? (Vector2)_part.transform.TransformPoint(_anchor)
				: (Vector2)_now[0] + Vector2.up * _now[0].z;
				// The base is at the body's ground while the strand still hangs from
				// the living body it came out of. Once the body is gone it falls like
				// anything else.
				float floor = _owner != null && _owner.IsAlive && _part != null && _part.transform.IsChildOf(_owner.transform) ? _owner.GroundY
				: target.y - 0.05f;
				// x and y sit on the floor and z is the height above it. For example, target.y 1.2
				// with GroundY 1.0 gives (x, 1.0, 0.2). Without a living owner the height is
				// always 0.05.
				return new Vector3(target.x, floor, Mathf.Max(0f, target.y - floor));
	}

 void Update()
 {
	 using (Environment.BuildTimes.Timer _perf = Environment.BuildTimes.Time("Guts")) UpdateTimed();
	 }

 void UpdateTimed()
 {
 // The step is capped at 0.033 s so a long frame cannot fling the points. A paused game, with a
 // step of zero, skips the frame.
 float dt = Mathf.Min(Time.deltaTime, 0.033f);
 if (dt <= 0f) return;
 _age += dt;

	 // Once the body part is gone, the strand stops simulating and is removed a while later.
	 if (_part == null && _age > 5f) { Destroy(gameObject, 20f); enabled = false; return; }

 // Ragging between hits still grows the strand as the innards come out.
 float count = _out;
 // The strand grows 22 links a second, so all 26 are out after about 1.2 s.
 _out = Mathf.Min(Links, _out + dt * 22f);
 Vector3 anchor = Anchor();
 // Link 0 is pinned to the anchor, so new links start at 1. Each new link gets a previous position
 // set back along its throw. The Verlet step then reads that as an outward, slightly rising speed
 // of 1.2 to 2.2 units a second, plus some scatter.
 for (int i = Mathf.Max(1, (int)count); i < (int)_out; i++)
 {
 _now[i] = anchor;
 Vector3 throw_ = new Vector3(_outward.x, _outward.y, 0.3f) * Random.Range(1.2f, 2.2f) + (Vector3)(Random.insideUnitCircle * 0.5f);
 _was[i] = anchor - throw_ * dt;
 }

 // Two half steps keep the chain steadier than one full step.
 for (int pass = 0; pass < 2; pass++) Simulate(anchor, dt * 0.5f);
 Smear();
 }

 void Simulate(Vector3 root, float dt)
	 {
				int n = Mathf.Max(1, (int)_out);
				_now[0] = root;
				_was[0] = root;
				for (int i = 1; i < n; i++)
				{
					// This keeps 98.5% of the speed on each half step.
					Vector3 velocity = (_now[i] - _was[i]) * 0.985f;
					_was[i] = _now[i];
					// Gravity pulls only on z, the height. x and y lie on the ground plane.
					_now[i] += velocity + new Vector3(0f, 0f, -Gravity * dt * dt);
					if (_now[i].z < 0f)
					{
						_now[i].z = 0f;
						_was[i].z = 0f;
						// The floor takes out part of the sideways motion, so what
						// comes to rest stops sliding.
						_was[i].x = Mathf.Lerp(_was[i].x, _now[i].x, 0.35f);
						_was[i].y = Mathf.Lerp(_was[i].y, _now[i].y, 0.35f);
					}
				}
				// Eight passes bring links close to length Link. Link 0 is pinned again each pass,
				// and the first link takes the whole correction.
				for (int iter = 0; iter < 8; iter++)
				{
					_now[0] = root;
					for (int i = 0; i < n - 1; i++)
					{
						Vector3 d = _now[i + 1] - _now[i];
						float dist = d.magnitude;
						// Links that share a spot, such as ones just spawned at the anchor, are
						// skipped to avoid dividing by zero.
						if (dist < 1e-4f) continue;
						// If two points are 0.06 apart, they are pulled 0.015 closer along the
						// line between them.
						Vector3 corr = d * ((dist - Link) / dist);
						if (i == 0) _now[i + 1] -= corr;
						else { _now[i] += corr * 0.5f; _now[i + 1] -= corr * 0.5f; }
					}
				}
			}

 /// <summary>
 /// Where the strand lies on the ground it leaves blood, and its tip drips.
 /// </summary>
 void Smear()
 {
 if (Time.time < _nextSmear) return;
 // Painting and dripping happen at most every 0.12 s, about eight times a second.
 _nextSmear = Time.time + DripEvery;
			for (int i = 1; i < (int)_out; i++)
 {
 if (_now[i].z > 0.01f) continue;
 // Links that are moving always paint. Links at rest paint only 5% of the time, so a pool builds
 // slowly.
 if ((_now[i] - _was[i]).sqrMagnitude > 1e-5f || Random.value < 0.05f)
 BloodCanvas.OnGround(_now[i]).Paint(_now[i], Random.value < 0.5f ? Blood.Deep : Blood.Fresh);
 }

 // Drips from the tip, more often while the body is alive, and from a random
 // point along a longer strand of a living body.
 bool living = _owner != null && _owner.IsAlive;
 if ((int)_out > 2 && Random.value < (living ? 0.9f : 0.3f))
 {
 Vector3 tip = _now[(int)_out - 1];
 Blood.Drip(new Vector2(tip.x, tip.y), tip.z, Vector3.zero, _owner, living ? 2 : 1);
 }
 if (living && (int)_out > 4)
 {
 Vector3 p = _now[Random.Range(1, (int)_out)];
 Blood.Drip(new Vector2(p.x, p.y), p.z, Vector3.zero, _owner, 2);
 }
 }

 void LateUpdate()
 {
	 using (Environment.BuildTimes.Timer _perf = Environment.BuildTimes.Time("Guts")) LateUpdateTimed();
	 }

 void LateUpdateTimed()
 {
 // This stays null until Start has run.
 if (_system == null) return;
	 // The drawing follows the strand's root, and the tube is drawn in it, in pixels.
	 Vector3 origin = _now[0];
	 _sorted.position = new Vector3(origin.x, origin.y - 0.03f, 0f);

	 _drawn = 0;
			int drawLinks = Mathf.Max(1, (int)_out);
			for (int i = 0; i < drawLinks - 1; i++)
			{
				Vector2 a = Drawn(_now[i]);
				Vector2 b = Drawn(_now[i + 1]);
				// There is one dot per pixel of length, and at least one. A 0.045 link at 32
				// pixels per unit gives 2.
				int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) * Pixels));
				// The colour changes every two links: links 0 and 1 are Pink, 2 and 3 are Shade.
				Color segment = i / 2 % 2 == 0 ? Pink : Shade;
				for (int s = 0; s < steps; s++)
				{
					Vector2 at = Vector2.Lerp(a, b, (float)s / steps);
					Put(at, segment, 2f);
					// A wet highlight now and then, so the tubes read as glistening.
					if (s == steps / 2 && i % 2 == 0) Put(at + Vector2.up / Pixels, Shine, 1f);
				}
			}
 _system.SetParticles(_draw, _drawn);
 }

	// A point's height is drawn as an upward offset on screen.
	static Vector2 Drawn(Vector3 point) => new Vector2(point.x, point.y + point.z);

	/// <summary>
	/// Dots snap to the 32-per-unit grid and are centred on a size-pixel block. For example, x =
	/// 0.5 with size 2 gives (16 + 1) / 32.
	/// </summary>
	void Put(Vector2 at, Color colour, float size)
	{
		var piece = new ParticleSystem.Particle
		{
			position = new Vector3((Mathf.Floor(at.x * Pixels) + size * 0.5f) / Pixels,
				(Mathf.Floor(at.y * Pixels) + size * 0.5f) / Pixels, 0f),
			startSize = size / Pixels, startColor = colour, startLifetime = 1f, remainingLifetime = 1f
		};
		// The buffer doubles from 512 when a strand needs more dots.
		if (_drawn >= _draw.Length) System.Array.Resize(ref _draw, _draw.Length * 2);
		_draw[_drawn++] = piece;
	}

	void OnDestroy()
	{
		// This frees the hurtbox so a later blow can spill a new strand from it.
		if (_part != null) Spilled.Remove(_part);
	}

	static readonly HashSet<Hurtbox> Spilled = new();
	const int Links = 26;
	const float Link = 0.045f;
	const float Gravity = 9f;
	const float Pixels = 32f;
	const float DripEvery = 0.12f;
	static readonly Color Pink = new(0.86f, 0.5f, 0.56f), Shade = new(0.62f, 0.3f, 0.37f),
		Shine = new(0.97f, 0.72f, 0.76f);
	Hurtbox _part;
	Character _owner;
	Vector2 _anchor, _outward;
	float _out, _age, _nextSmear;
	readonly Vector3[] _now = new Vector3[Links];
	readonly Vector3[] _was = new Vector3[Links];
	ParticleSystem.Particle[] _draw = new ParticleSystem.Particle[512];
	ParticleSystem _system;
	Transform _sorted;
	int _drawn;

	/// <summary>
	/// A blow has opened a body's trunk: a strand is pulled out of it at the hit point.
	/// Happens at most once per hurtbox while its strand exists.
	/// </summary>
	public static void Spill(Hurtbox part, Vector2 at, Vector2 sweep)
	{
		// Add returns false for a hurtbox already in the set. This keeps it to one strand per
		// hurtbox.
		if (part == null || !Spilled.Add(part)) return;
		var strand = new GameObject("Guts").AddComponent<Guts>();
				strand._part = part;
				strand._owner = part.Owner;
				// The anchor is stored in the part's local space so it moves with the part.
				strand._anchor = (Vector2)part.transform.InverseTransformPoint(at);
				// The strand points across the sweep, and the direction is turned so it never
				// points up. With no sweep it goes straight down.
				Vector2 to = sweep.sqrMagnitude > 0.0001f ? new Vector2(-sweep.y, sweep.x).normalized : Vector2.down;
				if (to.y > 0f) to = -to;
				strand._outward = to;

		// Organs come out where the blow landed, no higher than the body's ground.
				Gore.Organs(at, Mathf.Min(part.GroundY, at.y), to);
 CombatSounds.Gore("Guts", at, 1f, 12f);

 // A living body is disembowelled and spurts blood for the blow.
 if (part.Owner != null && part.Owner.IsAlive)
 {
 if (part.Owner.Wounds != null) part.Owner.Wounds.Disembowel(part, at);
 Blood.Spurt(part.transform, part.Owner, to, 5f, 1f);
 }
 }
	}

	/// <summary>
	/// A part that keeps bleeding onto the ground for a while.
	/// </summary>
	public class Seeping : MonoBehaviour
	{
			float _left, _total, _next;
			Vector2 _smearedAt;
			FlyingPart _flight;


		public static void Start(Transform part, float seconds)
		{
			if (part == null || seconds <= 0f || Blood.Amount <= 0f) return;
			if (!part.TryGetComponent(out Seeping smear)) smear = part.gameObject.AddComponent<Seeping>();
			// A repeat call keeps the longer of the time left and the new time, and resets the
			// total, so bleeding starts strong again.
			smear._left = smear._total = Mathf.Max(smear._left, seconds);
			smear._smearedAt = part.position;
		}

				void Update()
		{
			// The lookup is repeated each frame until a FlyingPart is found.
			if (_flight == null) TryGetComponent(out _flight);
			_left -= Time.deltaTime;
			if (_left <= 0f) { Destroy(this); return; }

			Vector2 at = transform.position;
					// A part sliding over the ground smears blood along its way, not only
					// where it started.
					if (_flight != null && _flight.Moving && !_flight.Airborne)
			{
					// A new smear is made only after the part has moved more than one pixel, 1/32
					// unit.
					if ((at - _smearedAt).sqrMagnitude > (1f / 32f) * (1f / 32f))
					{
						BloodCanvas.OnGround(at).Paint(at + Random.insideUnitCircle / 32f * 1f,
							Random.value < 0.6f ? Blood.Fresh : Blood.Deep);
						_smearedAt = at;
					}
			}

			if (Time.time < _next) return;
			if (_flight != null && _flight.Airborne) return;
			float age = _left / _total;
			// Often at the start, then less as it dries up.
			_next = Time.time + Random.Range(0.1f, 0.35f) / Mathf.Max(0.15f, age);

			// Pooling only while the part lies still.
			if (_flight == null || !_flight.Moving)
			{
						// The spread grows from one to four pixels as the part dries.
						Vector2 spot = at + Random.insideUnitCircle * (Mathf.Lerp(1f, 4f, 1f - age) / 32f);
						BloodCanvas.OnGround(spot).Paint(spot, Random.value < 0.4f ? Blood.Fresh : Blood.Deep);
			}
		}
	}

	/// <summary>
	/// Helpers to spawn, wake, dress and freeze character bodies.
	/// </summary>
		public static class BodyKit
		{
			public struct Wear
			{
				public GameObject Prefab;
				public Outfit.Spot Spot;

				public Wear(GameObject prefab, Outfit.Spot spot = Outfit.Spot.Body)
				{
					Prefab = prefab;
					Spot = spot;
				}
			}

		/// <summary>
		/// Spawns a prefab at a spot as an inert body, under a parent that is
		/// switched off, so nothing of it runs before it is moved. Hand it to
		/// Wake to bring it alive.
		/// </summary>
		public static GameObject Make(GameObject prefab, Vector3 at)
		{
			var holder = new GameObject("(waking)");
			// The holder is inactive before Instantiate, so Awake and OnEnable of the copy do not
			// run yet.
			holder.SetActive(false);
			return Object.Instantiate(prefab, at, Quaternion.identity, holder.transform);
		}


			public static PlayerMovement SpawnPlayer(in BodySpec spec)
				=> Net.Bodies.BodySpawner.SpawnPlayer(in spec);

			public static Character SpawnNpc(in NpcSpec spec)
				=> Net.Bodies.BodySpawner.SpawnNpc(in spec);

		/// <summary>
		/// Takes a body made by Make out of its inactive holder and removes the holder.
		/// </summary>
		public static void Wake(GameObject body)
		{
			Transform waking = body.transform.parent;
			// The body keeps its world position. It is taken off before the holder is destroyed so
			// it is not destroyed along with it.
			body.transform.SetParent(null, true);
			if (waking != null) Object.Destroy(waking.gameObject);
		}

		/// <summary>
		/// Strips what the body already wears - pieces named like the new ones, any extra
		/// names and every armour piece - then puts each piece on the parts of its spot.
		/// </summary>
		public static void Dress(GameObject body, IReadOnlyList<Wear> wear, ICollection<string> alsoOff = null)
		{
			if (body == null) return;
			// Slots are found once per spot, before anything is removed.
			var parts = new Dictionary<Outfit.Spot, Transform[]>();
			foreach (Outfit.Spot spot in System.Enum.GetValues(typeof(Outfit.Spot)))
			{
				var names = BodySpots.PartsOf(spot);
				var found = new Transform[names.Count];
				for (int i = 0; i < names.Count; i++) found[i] = Find(body.transform, names[i]);
				parts[spot] = found;
			}

			var off = new HashSet<string>(System.StringComparer.Ordinal);
			if (alsoOff != null) off.UnionWith(alsoOff);
			if (wear != null)
				foreach (var item in wear)
					if (item.Prefab != null) off.Add(item.Prefab.name);

			var remove = new List<GameObject>();
			foreach (var child in body.GetComponentsInChildren<Transform>(true))
				if (child != body.transform && off.Contains(child.name)) remove.Add(child.gameObject);
			foreach (var worn in body.GetComponentsInChildren<ArmorPiece>(true)) remove.Add(worn.gameObject);
			foreach (var gone in remove)
				if (gone != null) Object.DestroyImmediate(gone);
			GirthStretch.Redressed(body);
			if (wear == null || wear.Count == 0) return;

			var pieces = new List<ArmorPiece>();
			foreach (var item in wear)
			{
				var piece = item.Prefab != null ? item.Prefab.GetComponent<ArmorPiece>() : null;
				if (piece != null) pieces.Add(piece);
			}
			var settled = Outfit.Settle(pieces);
			foreach (var item in wear)
			{
				if (item.Prefab == null) continue;
				var piece = item.Prefab.GetComponent<ArmorPiece>();
				// Only armour that Settle keeps goes on. Prefabs without ArmorPiece always go on
				// and map with the default layer.
				if (piece != null && !settled.Contains(piece)) continue;
				var layer = piece != null ? piece.layer : default(ArmorLayer);
				foreach (var slot in parts[BodySpots.SpotOf(layer, item.Spot)])
				{
					if (slot == null) continue;
					var put = Object.Instantiate(item.Prefab, slot);
					put.name = item.Prefab.name;
					put.transform.localPosition = Vector3.zero;
					put.transform.localRotation = Quaternion.identity;
					// Worn, as Outfit.Wear leaves a piece: its pickup is no loose thing to take.
					if (put.TryGetComponent(out ItemPickup pickup)) pickup.Equip(slot);
				}
			}
			Outfit.Arrange(body.transform);
		}

			/// <summary>
			/// Turns a body into a still picture of itself facing one way: hair and drawings follow the
			/// facing, cameras, sound and scripts are removed, joints, physics and colliders switched off.
			/// </summary>
			public static void Still(GameObject root, Core.Enums.Dir facing = Core.Enums.Dir.Down)
			{
				foreach (var hair in root.GetComponentsInChildren<HairVisibility>(true))
				{
					if (hair._hairs == null) continue;
					foreach (var style in hair._hairs)
					{
						if (style == null || style.obj == null) continue;
						if (style.obj.TryGetComponent<SpriteRenderer>(out var hairRenderer))
							hairRenderer.enabled = style.showDirection == facing;
					}
				}
				// A drawing's sprite follows the facing the same way a hair style does.
				foreach (var flip in root.GetComponentsInChildren<DirectionFlipper>(true))
				{
					var picture = facing == Core.Enums.Dir.Up ? flip.up : facing == Core.Enums.Dir.Left ? flip.left
						: facing == Core.Enums.Dir.Right ? flip.right : flip.down;
					if (picture != null && flip.TryGetComponent<SpriteRenderer>(out var renderer)) renderer.sprite = picture;
				}
				foreach (var camera in root.GetComponentsInChildren<Camera>(true))
					if (camera.gameObject != root) Object.DestroyImmediate(camera.gameObject);
				foreach (var listener in root.GetComponentsInChildren<AudioListener>(true)) Object.DestroyImmediate(listener);
				foreach (var source in root.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(source);
				// Scripts another script requires are kept; removing one can free others, so
				// this repeats until nothing more is removed.
				for (int pass = 0; pass < 10; pass++)
				{
					var behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
					var needed = new HashSet<System.Type>();
					foreach (var behaviour in behaviours)
					{
						if (behaviour == null) continue;
						foreach (RequireComponent requirement in behaviour.GetType().GetCustomAttributes(typeof(RequireComponent), true))
						{
							if (requirement.m_Type0 != null) needed.Add(requirement.m_Type0);
							if (requirement.m_Type1 != null) needed.Add(requirement.m_Type1);
							if (requirement.m_Type2 != null) needed.Add(requirement.m_Type2);
						}
					}
					bool removed = false;
					foreach (var behaviour in behaviours)
					{
						// DirectionFlipper is always kept.
						if (behaviour == null || behaviour is DirectionFlipper || Needed(behaviour.GetType(), needed)) continue;
						Object.DestroyImmediate(behaviour);
						removed = true;
					}
					if (!removed) break;
				}
				foreach (var joint in root.GetComponentsInChildren<Joint2D>(true)) joint.enabled = false;
				foreach (var body in root.GetComponentsInChildren<Rigidbody2D>(true)) body.simulated = false;
				foreach (var collider in root.GetComponentsInChildren<Collider2D>(true)) collider.enabled = false;
			}


			/// <summary>
			/// Whether a type is one that some remaining behaviour requires.
			/// </summary>
			static bool Needed(System.Type type, HashSet<System.Type> needed)
			{
				foreach (var requirement in needed)
					if (requirement.IsAssignableFrom(type)) return true;
				return false;
			}

		/// <summary>
		/// Depth-first search by name: the slots share names across rigs that nest differently.
		/// </summary>
		public static Transform Find(Transform root, string name)
		{
			// The root is checked first, and the first match in depth-first order wins.
			if (root.name == name) return root;
			foreach (Transform child in root)
			{
				var found = Find(child, name);
				if (found != null) return found;
			}
			return null;
		}
	}
}

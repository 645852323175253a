using System.Collections;
using System.Collections.Generic;
using MyBox;
using UnityEngine;
using UnityEngine.SceneManagement;
using static Player.Blood;
using HeightVolume = WorldLight.HeightVolume;

namespace Player {

	/// <summary>
	/// A nozzle of blood at a height above the ground under this object, throwing its drops the way the red axis points.
	/// It comes two ways.
	///
	/// Baked: the stain lies there already and belongs to this object - switch it off and it goes, take the object out and
	/// it is gone. It is seen in the editor just as in the game.
	///
	/// Flies: the drops are thrown live when it goes off, through Blood.Drip, and from then on they are the world's to keep.
	/// </summary>
	[ExecuteAlways]
	public class BloodBurst : MonoBehaviour
	{
		public enum Kind { Baked, Flies }

		[Tooltip(
			"Baked: lies here already and belongs to this object - switch it off and the blood goes, delete it and it is gone. Seen "
			+ "in the editor just as in the game. "
			+ "Flies: thrown live when it goes off, into the world like any wound's, and there to stay.")]
		public Kind kind;

		[HeaderAttribute("Going Off - Flies")]
		[Tooltip(
			"Start: once, when the scene starts. "
			+ "Enable: every time this object is switched on - leave it off in the scene and switch it on to set it off. "
			+ "Manual: only when Play is called.")]
		public When goesOff = When.Enable;
		public enum When { Start, Enable, Manual }
		[Tooltip("Only ever goes off the first time.")] public bool once = true;
		[Tooltip("Seconds the drops leave over. 0 = all at once, like a blow; longer is a gush.")][MinAttribute(0f)]
		public float duration = 0.15f;

		[HeaderAttribute("Burst")]
		[MinAttribute(1f)] public int drops = 80;
		[Tooltip("How high the nozzle is above the ground under this object.")][MinAttribute(0f)]
		public float height = 0.6f;
		[Tooltip("How fast the drops leave, across the ground, the way the red axis points.")][MinAttribute(0f)]
		public float speed = 5f;
		[Tooltip("How much each drop's speed varies, as a fraction either way.")][RangeAttribute(0f, 1f)]
		public float speedJitter = 0.45f;
		[Tooltip("How far off the aim a drop can go, degrees either way. 180 = all round.")][RangeAttribute(0f, 180f)]
		public float spread = 25f;
		[Tooltip("How fast the drops are thrown upward as they leave - an arc. Negative throws them down.")]
		public float lift = 1f;
		[Tooltip("How much the lift varies either way.")][MinAttribute(0f)] public float liftJitter = 0.8f;
		[Tooltip("Pixels across each drop - 1 fine spray, 2 heavier.")][RangeAttribute(1, 2)]
		public int dropSize = 1;
		[Tooltip("Mix in some drops of the other size.")] public bool mixSizes = true;

		[HeaderAttribute("Pattern")]
		[Tooltip("Which pattern it throws. The same number always lands the same way.")]
		public int seed = 1;

		[Tooltip("Baked: how dry it is already - 0 fresh and red, 1 long dried brown. It goes on drying in the game either way.")]
		[RangeAttribute(0f, 1f)] public float age;

		[Tooltip("A new pattern each time it goes off, instead of the one shown.")]
		public bool newPatternEachTime;
		[Tooltip("Show where it lands in the Scene view, while it is not there to see - flying, or baked and switched off. Selected, it shows the drops' paths too.")]
		public bool preview = true;

		bool _done;                                    // Flies that have already gone off
		readonly List<GameObject> _layers = new List<GameObject>();
		int _bakedKey;                                 // the pattern's key when this last baked
		bool _started;

		void Start()
		{
			// OnEnable runs before Start, so the first bake is left to Start. After that, OnEnable
			// rebakes.
			_started = true;
			if (kind == Kind.Baked) { Bake(); return; }
			if (Application.isPlaying && goesOff == When.Start) { Play(); }
		}

		void OnEnable()
		{
			if (kind == Kind.Flies) { if (goesOff == When.Enable) { Play(); } }
			else if (_started) { Bake(); }             // switched back on: it was taken away, so it comes back
		}

		void OnDisable()
		{
			Unbake();                                  // and it goes again
		}

		/// <summary>Throws the drops live, once per going off unless it may go off again.</summary>
		[ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
		public void Play()
		{
			if (!Application.isPlaying || kind != Kind.Flies || !isActiveAndEnabled) { return; }
			if (once && _done) { return; }
			// This is set before the drops are thrown, so a second Play in the waiting frame is
			// refused when once is on.
			_done = true;
			StartCoroutine(Go(newPatternEachTime ? Random.Range(int.MinValue, int.MaxValue) : seed));
		}

		IEnumerator Go(int pattern)
		{
			// Nothing is thrown on the frame Play is called.
			yield return null;                         // the next frame, after everything else has run
			System.Random shots = new System.Random(pattern);
			Vector2 ground = transform.position;
			float started = Time.time;
			for (int i = 0; i < drops; i++)
			{
				Shot shot = MakeShot(shots);
				// The shot is drawn before the wait, so the drops come from the same sequence
				// whatever the frame timing. Drop i waits until duration * i / drops has passed:
				// 80 drops over 0.15 s puts drop 40 at 0.075 s. With duration 0 there is no wait.
				while (Time.time - started < duration * i / drops) { yield return null; }
				Blood.Drip(ground, height, shot.velocity, null, shot.size);
			}
		}

		/// <summary>Paints the pattern onto canvases owned by this object: one on the ground, one per wall face it reaches.
		/// Whatever was baked before is taken away first.</summary>
		[ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
		public void Bake()
		{
			if (kind != Kind.Baked || !isActiveAndEnabled) { return; }
			// Whatever was baked before is cleared first, so baking again never stacks a second
			// stain.
			Unbake();
			_bakedKey = PatternKey;
			if (Amount <= 0f) { return; }
			List<StainPixel> stain = new List<StainPixel>();
			Pattern(seed, stain, null);
			bool hasGround = false;
			Vector2 low = new Vector2(float.MaxValue, float.MaxValue), high = new Vector2(float.MinValue, float.MinValue);
			// Only ground pixels set the ground canvas bounds, and no ground canvas is made if
			// every pixel lands on a wall.
			foreach (StainPixel spot in stain) { if (spot.wall != null) { continue; } hasGround = true; low = Vector2.Min(low, spot.at); high = Vector2.Max(high, spot.at); }
			BloodCanvas ground = hasGround ? BloodCanvas.OwnedOnGround(low, high) : null;
			// There is one canvas per wall face, keyed by volume, top and inside.
			Dictionary<(HeightVolume wall, bool top, bool inside), BloodCanvas> onWalls = new Dictionary<(HeightVolume, bool, bool), BloodCanvas>();
			foreach (StainPixel spot in stain)
			{
				BloodCanvas canvas = ground;
				if (spot.wall != null && !onWalls.TryGetValue((spot.wall, spot.top, spot.inside), out canvas))
				{ onWalls[(spot.wall, spot.top, spot.inside)] = canvas = BloodCanvas.OwnedOnVolume(spot.wall, spot.top, spot.inside); }
				canvas.Paint(spot.at, spot.colour);
			}
			if (ground != null) { Own(ground); }
			foreach (BloodCanvas canvas in onWalls.Values) { Own(canvas); }
		}

		/// <summary>Ages and flushes a baked canvas, moves its layer into this object's scene, hides it and keeps it from
		/// being saved, and remembers it so it can be taken away again.</summary>
		void Own(BloodCanvas canvas)
		{
			canvas.Age(age);
			canvas.Flush();
			GameObject layer = canvas.transform.root.gameObject;
			// Moved into this object's scene, so it unloads with it. Skipped when this object has
			// no valid scene.
			if (gameObject.scene.IsValid() && layer.scene != gameObject.scene) { SceneManager.MoveGameObjectToScene(layer, gameObject.scene); }
			// Hidden and never saved: the stain is baked again at Start instead of being stored in
			// the scene.
			foreach (Transform part in layer.GetComponentsInChildren<Transform>(true)) { part.gameObject.hideFlags = HideFlags.HideAndDontSave; }
			_layers.Add(layer);
		}

		void Unbake()
		{
			foreach (GameObject layer in _layers)
			{
				// A layer may already be destroyed along with its scene.
				if (layer == null) { continue; }
				// Destroy cannot be used in edit mode, so DestroyImmediate takes its place there.
				if (Application.isPlaying) { Destroy(layer); }
				else { DestroyImmediate(layer); }
			}
			_layers.Clear();
		}

		void Pattern(int pattern, List<StainPixel> stain, List<Vector3[]> paths)
		{
			System.Random shots = new System.Random(pattern);
			// Stain rolls use their own stream, so they never shift the shots. The shots stay the
			// same as those Go throws live for the same seed.
			System.Random rolls = new System.Random(pattern + 1);
			Vector2 ground = transform.position;
			List<Vector3> path = paths != null ? new List<Vector3>() : null;
			// Only volumes within the furthest throw at top speed, plus a half-unit margin, are
			// collected: speed 5 with jitter 0.45 gives FurthestThrow(7.25) + 0.5.
			HeightVolume.HittableNear(ground, Blood.FurthestThrow(speed * (1f + speedJitter)) + 0.5f, Near);
			for (int i = 0; i < drops; i++)
			{
				Shot shot = MakeShot(shots);
				path?.Clear();
				Blood.StainOf(Blood.Trace(ground, height, shot.velocity, shot.size, path, Near), shot.size, rolls, stain);
				// The path list is reused for every drop, so a copy is stored.
				paths?.Add(path.ToArray());
			}
		}

		/// <summary>Where one drop goes: its velocity and size, drawn from the pattern's random numbers.</summary>
		Shot MakeShot(System.Random rng)
		{
			// The draw order is heading, speed, lift, then size. Changing it changes every pattern
			// for every seed.
			float heading = Range(rng, -spread, spread);
			Vector2 planar = ((Vector2)(Quaternion.Euler(0f, 0f, heading) * transform.right)) * (speed * Range(rng, 1f - speedJitter, 1f + speedJitter));
			float up = lift + Range(rng, -liftJitter, liftJitter);
			// The size roll is drawn only when mixSizes is on, so toggling it changes every later
			// shot in the pattern. 3 - dropSize swaps 1 and 2, for about 30% of drops.
			int size = mixSizes && rng.NextDouble() < 0.3 ? (3 - dropSize) : dropSize;
			return new Shot { velocity = new Vector3(planar.x, planar.y, up), size = size };
		}

		static float Range(System.Random rng, float min, float max)
		{
			// NextDouble is below 1, so max itself is never returned.
			return min + (max - min) * (float)rng.NextDouble();
		}

		struct Shot
		{
			public Vector3 velocity;
			public int size;
		}

		// The volumes near the burst that a drop's trace can hit, within the furthest it can throw a drop.
		static readonly List<HeightVolume> Near = new List<HeightVolume>();
		int PatternKey => System.HashCode.Combine(transform.position, transform.rotation, HeightVolume.All.Count, _settings);
		int _settings;
	}
}

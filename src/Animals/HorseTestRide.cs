using UnityEngine;
using UnityEngine.InputSystem;
using Player;

namespace Animals
{
	// A horse to be seen and ridden around in: WASD or the arrows drive it, Shift and Ctrl ask a
	// faster or slower gait, and the camera eases after it over a plain grass ground. K kills it,
	// J knocks it down, G gets it up; T, Y and U work the saddle and its cloth, I and O the drape,
	// N, M and , the armour. With a rider able to mount, the rider drives it instead.
	public class HorseTestRide : MonoBehaviour
	{
		// The speed asked for at each gait - walk, trot, canter, gallop - in world units a second.
		[Tooltip("World units a second asked for at each gait - walk, trot, canter, gallop - for a horse of the height they were set for; each goes them as fast as its legs carry it.")]
		public float[] paces = { 1.5f, 3.6f, 6f, 9f };
		[Tooltip("The horse ridden - the one on this object, or the first found, if none.")]
		public Horse horse;
		[Tooltip("The camera kept on the horse - the main one, if none.")]
		public UnityEngine.Camera follow;
		// How quickly the camera catches up with the horse - set it lower, and it lags behind and
		// settles after it.
		[Tooltip("How quickly the camera catches up with the horse.")]
		[Min(0.1f)]
		public float cameraEase = 6f;
		[Tooltip("Lays a plain grass ground under it.")]
		public bool ground = true;
		[Tooltip("Sits the rider on it.")]
		public bool seated = true;
		[Tooltip("Someone sat on it, as they look - the player in the scene, or the player's prefab, if none.")]
		public GameObject rider;

		static readonly string[] Names = { "walk", "trot", "canter", "gallop" };

		int _gait;
		GameObject _ground;
		Texture2D _grass;
		Sprite _grassSprite;

		void Start()
		{
			// Falls back to a horse on this object, then to any horse in the scene.
			if (horse == null) horse = GetComponent<Horse>();
			if (horse == null) horse = FindAnyObjectByType<Horse>();
			if (follow == null) follow = UnityEngine.Camera.main;
			if (ground) LayGround();
			if (seated && horse != null) Seat();
			// Start the camera on the horse where it is, so it doesn't have to ease in from elsewhere.
			if (follow != null && horse != null)
			{
				Vector3 sits = horse.transform.position;
				// Only x and y follow the horse. The camera keeps its own z.
				follow.transform.position = new Vector3(sits.x, sits.y, follow.transform.position.z);
			}
		}

		// The horse can be mounted and there is a local player to ride it.
		bool Mountable => horse != null && horse.GetComponent<HorseMount>() != null && PlayerMovement.Local != null;

		// The test's own rider on it, unless it can be mounted - the set rider, else the player in the scene.
		void Seat()
		{
			// A mountable horse is left empty for the local player to get on.
			if (Mountable) return;
			GameObject who = rider;
			if (who == null) { PlayerMovement p = PlayerMovement.Find(); if (p != null) who = p.gameObject; }
			if (who != null) HorseRider.Seat(horse, who);
		}

		void OnDestroy()
		{
			Destroy(_ground);
			Destroy(_grassSprite);
			Destroy(_grass);
		}

		void Update()
		{
			var key = Keyboard.current;
			if (key == null || horse == null) return;
			// The gait up and down.
			if (key.leftShiftKey.wasPressedThisFrame || key.rightShiftKey.wasPressedThisFrame) _gait = Mathf.Min(_gait + 1, paces.Length - 1);
			if (key.leftCtrlKey.wasPressedThisFrame || key.rightCtrlKey.wasPressedThisFrame) _gait = Mathf.Max(_gait - 1, 0);
			// Kill or knock down, to put it on the ground and watch it come back up.
			if (key.kKey.wasPressedThisFrame) Strike(true);
			if (key.jKey.wasPressedThisFrame) Strike(false);
			if (key.gKey.wasPressedThisFrame) horse.GetUp();
			// The tack - the saddle and its cloth, the drape, and the armour.
			if (key.tKey.wasPressedThisFrame) Saddling(1, 0, 0);
			if (key.yKey.wasPressedThisFrame) Saddling(0, 1, 0);
			if (key.uKey.wasPressedThisFrame) Saddling(0, 0, 1);
			if (key.iKey.wasPressedThisFrame) Draping(1, 0);
			if (key.oKey.wasPressedThisFrame) Draping(0, 1);
			if (key.nKey.wasPressedThisFrame) Arming(1, 0, 0);
			if (key.mKey.wasPressedThisFrame) Arming(0, 1, 0);
			if (key.commaKey.wasPressedThisFrame) Arming(0, 0, 1);
			// A rider able to mount drives it themselves.
			if (Mountable) return;
			// Opposite keys cancel to 0. Each axis is -1, 0 or 1, and a diagonal passes (1, 1) as
			// it stands.
			float x = (key.dKey.isPressed || key.rightArrowKey.isPressed ? 1f : 0f) - (key.aKey.isPressed || key.leftArrowKey.isPressed ? 1f : 0f);
			float z = (key.wKey.isPressed || key.upArrowKey.isPressed ? 1f : 0f) - (key.sKey.isPressed || key.downArrowKey.isPressed ? 1f : 0f);
			horse.Drive(new Vector2(x, z), paces.Length > 0 ? horse.Paced(paces[_gait]) : 0f);
		}

		// The tack toggled on or off, or the next saddle or cloth put on - changing a piece also puts the tack on.
		void Saddling(int toggle, int kind, int cloth)
		{
			var look = horse.look;
			int more = System.Enum.GetValues(typeof(Saddle)).Length, cloths = System.Enum.GetValues(typeof(Livery)).Length;
			// The toggle flips the tack. Otherwise it stays as it was, but is switched on whenever
			// a piece changes.
			bool on = toggle > 0 ? !look.tack : look.tack || kind > 0 || cloth > 0;
			// Adding one and taking the remainder cycles through the enum, so the last value wraps
			// to the first. This only covers every value if they run from 0 without gaps.
			horse.Tack(on, (Saddle)(((int)look.saddle + kind) % more), (Livery)(((int)look.livery + cloth) % cloths));
		}

		void Draping(int toggle, int kind)
		{
			var look = horse.look;
			int more = System.Enum.GetValues(typeof(DrapeSkin)).Length;
			bool on = toggle > 0 ? !look.drape : look.drape || kind > 0;
			horse.Drape(on, (DrapeSkin)(((int)look.drapeSkin + kind) % more));
		}

		void Arming(int toggle, int kind, int finish)
		{
			var look = horse.look;
			int more = System.Enum.GetValues(typeof(ArmourSkin)).Length, satins = System.Enum.GetValues(typeof(ArmourFinish)).Length;
			bool on = toggle > 0 ? !look.armour : look.armour || kind > 0 || finish > 0;
			horse.Armour(on, (ArmourSkin)(((int)look.armourSkin + kind) % more), (ArmourFinish)(((int)look.armourFinish + finish) % satins));
		}

		// A blow from a random spot two units off to one side of it.
		void Strike(bool kill)
		{
			// The normalized direction puts the blow on a circle of radius 2 around the horse.
			Vector2 from = (Vector2)horse.transform.position + Random.insideUnitCircle.normalized * 2f;
			if (kill) horse.Kill(from);
			else horse.KnockDown(from);
		}

		// Ease the camera toward a point over the horse rather than locking onto it - that way it
		// lags behind and settles after it. Exponential easing: the gap closes by a fixed fraction
		// of itself per unit of time, whatever the frame rate.
		void LateUpdate()
		{
			if (follow == null || horse == null) return;
			Vector3 sits = horse.transform.position;
			Vector3 target = new Vector3(sits.x, sits.y, follow.transform.position.z);
			// The fraction is 1 - e^(-ease * dt). At ease 6 and 60 frames a second about 9.5% of
			// the gap closes per frame, and after one second about 0.25% of it is left.
			follow.transform.position = Vector3.Lerp(follow.transform.position, target, 1f - Mathf.Exp(-cameraEase * Time.deltaTime));
		}

		void OnGUI()
		{
			if (horse == null) return;
			// Any gait without a listed name is shown by its number.
			string gait = _gait < Names.Length ? Names[_gait] : _gait.ToString();
			GUI.Label(new Rect(12f, 10f, 640f, 22f), "WASD / arrows: go    Shift: faster    Ctrl: slower");
			GUI.Label(new Rect(12f, 30f, 640f, 22f), $"asked: {gait}    going: {horse.Gait.ToString().ToLowerInvariant()} at {horse.Speed:0.0}");
			if (GUI.Button(new Rect(12f, 56f, 110f, 24f), "Drop dung")) horse.DropDung();
			if (GUI.Button(new Rect(128f, 56f, 80f, 24f), "Kill (K)")) Strike(true);
			if (GUI.Button(new Rect(214f, 56f, 120f, 24f), "Knock down (J)")) Strike(false);
			if (GUI.Button(new Rect(340f, 56f, 100f, 24f), "Get up (G)")) horse.GetUp();
			var look = horse.look;
			if (GUI.Button(new Rect(12f, 86f, 130f, 24f), look.tack ? "Untack (T)" : "Saddle up (T)")) Saddling(1, 0, 0);
			if (GUI.Button(new Rect(148f, 86f, 170f, 24f), $"Saddle: {look.saddle} (Y)")) Saddling(0, 1, 0);
			if (GUI.Button(new Rect(324f, 86f, 150f, 24f), $"Cloth: {look.livery} (U)")) Saddling(0, 0, 1);
			if (GUI.Button(new Rect(12f, 116f, 130f, 24f), look.drape ? "Undrape (I)" : "Drape (I)")) Draping(1, 0);
			if (GUI.Button(new Rect(148f, 116f, 170f, 24f), $"Drape: {look.drapeSkin} (O)")) Draping(0, 1);
			if (GUI.Button(new Rect(12f, 146f, 130f, 24f), look.armour ? "Unarm (N)" : "Arm (N)")) Arming(1, 0, 0);
			if (GUI.Button(new Rect(148f, 146f, 170f, 24f), $"Armour: {look.armourSkin} (M)")) Arming(0, 1, 0);
			if (GUI.Button(new Rect(324f, 146f, 150f, 24f), $"Steel: {look.armourFinish} (,)")) Arming(0, 0, 1);
		}

		// A plain tiled grass ground, 400 units square, for contrast under the horse rather than scenery.
		void LayGround()
		{
			// Point filtering keeps the pixels sharp, and repeat wrapping lets the tile repeat.
			// DontSave keeps it out of the saved scene.
			_grass = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Test Grass", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.DontSave };
			var dark = new Color32(88, 100, 66, 255); // clover
			var light = new Color32(120, 132, 88, 255); // dry blades
			var pixels = new Color32[32 * 32];
			var tuft = new Color32(104, 116, 78, 255); // grass
			// A fixed seed gives the same pattern every run.
			var rng = new System.Random(7);
			for (int i = 0; i < pixels.Length; i++)
			{
				int pick = rng.Next(100);
				// Roughly 8% of the pixels are dark, 5% light, and the rest tuft.
				pixels[i] = pick < 8 ? dark : pick < 13 ? light : tuft;
			}
			for (int strands = 0; strands < 10; strands++) // a few longer blades to break the field
			{
				// py stops at 30 so that the pixel at py + 1 stays inside the 32 rows.
				int px = rng.Next(32), py = rng.Next(31);
				pixels[py * 32 + px] = dark;
				pixels[(py + 1) * 32 + px] = light;
			}
			_grass.SetPixels32(pixels);
			_grass.Apply(false);
			// At 24 pixels per unit each 32-pixel tile spans about 1.33 units, so the 400-unit
			// ground repeats it about 300 times each way.
			_grassSprite = Sprite.Create(_grass, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 24f, 0, SpriteMeshType.FullRect);
			_grassSprite.hideFlags = HideFlags.DontSave;
			_ground = new GameObject("Test Ground") { hideFlags = HideFlags.DontSave };
			_ground.transform.position = horse != null ? horse.transform.position : transform.position;
			var view = _ground.AddComponent<SpriteRenderer>();
			view.sprite = _grassSprite;
			view.drawMode = SpriteDrawMode.Tiled;
			view.size = new Vector2(400f, 400f);
			// The far-negative order draws the ground behind the horse and everything else on the
			// default order.
			view.sortingOrder = -1000;
		}
	}
}

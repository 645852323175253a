using UnityEngine;

namespace Core
{
    using Camera = UnityEngine.Camera;
/// <summary>
/// <para>
/// A picture of `NavGrid`: what it believes about the world and - while playing - every NPC's current
/// route.
/// </para>
/// <para>
/// What it is for is seeing, not controlling. The grid is an acceleration structure an answer can be
/// slow or wrong from; the game is only any good if you can tell, at a glance, *which* unfair it is. So a
/// map is worth as much as a number here. Ground, what it costs, how much room there is, and the fields
/// shared to save making a query per NPC - each shown as a picture laid over the ground round the camera.
/// Every path drawn in the scene window, coloured by whether it is a proper route or the single straight
/// line it fell back to.
///
/// Attach to anything in a scene; a disposable object with a `SpriteRenderer` and shader is made and
/// given the `Effects` sorting layer with a high order, so it is drawn over the ground. Nothing is saved.
/// </para>
/// </summary>
[ExecuteAlways]
public class NavGridView : MonoBehaviour
{
	/// <summary> What is shown. </summary>
	public enum Showing
	{
		[Tooltip("Road, open ground, wading water, deep water or a ledge, and what stands.")]
		Ground,
		[Tooltip("How dear each cell is to cross right now - yards, crops, danger, the crowd, the dark at night; worn paths and roads cheaper.")]
		Cost,
		[Tooltip("How much room there is round each cell - where a horse can go.")]
		Room,
		[Tooltip("How far it is down the fields shared by NPCs all making for the same spot.")]
		Fields,
	}

	[Tooltip("What is shown.")]
	public Showing showing;

	[Tooltip("How far round the camera, world units.")]
	[Range(8f, 64f)]
	public float reach = 28f;

	[Tooltip("How strongly it is laid over the world.")]
	[Range(0.1f, 1f)]
	public float opacity = 0.55f;

	[Tooltip("Every NPC's route drawn too, while playing (Gizmos on in the game view to see it there).")]
	public bool routes = true;

	[Tooltip("Seconds between redraws while playing.")]
	[Range(0.05f, 2f)]
	public float every = 0.25f;

	SpriteRenderer _shown;
	Texture2D _texture;
	Color32[] _pixels;
	Sprite _sprite;

	float _next;
	Vector2Int _lastLow;
	Showing _lastShowing;

	static readonly Color32 RoadColour = new Color32(214, 170, 92, 255);
	static readonly Color32 FreeColour = new Color32(90, 190, 90, 70);
	static readonly Color32 WadeColour = new Color32(90, 170, 240, 255);
	static readonly Color32 DeepColour = new Color32(30, 60, 170, 255);
	static readonly Color32 SolidColour = new Color32(200, 40, 40, 255);

	void OnEnable()
	{
		// Zero makes the first playing Update due at once.
		_next = 0f;
		// A low corner no camera can give, so the first edit-time Update always counts as moved
		// and paints.
		_lastLow = new Vector2Int(int.MinValue, 0);
	}

	void OnDisable()
	{
		// Everything made here is HideAndDontSave, so nothing else destroys it; left alive it
		// would outlast the component.
		if (_shown != null) DestroyImmediate(_shown.gameObject);
		if (_sprite != null) DestroyImmediate(_sprite);
		if (_texture != null) DestroyImmediate(_texture);

		_shown = null;
		_sprite = null;
		_texture = null;

		// Routes are only switched on while playing, so only then are they switched off.
		if (Application.isPlaying) Routes(false);
	}

	void Update()
	{
		if (!Middle(out Vector2 middle)) return;

		// Square, and the same size whatever the camera.
		int cells = Mathf.CeilToInt(reach * 2f / 0.25f);
		// Bottom-left cell of the square. At four cells a unit, reach 28 gives 224 cells a side.
		Vector2Int low = NavGrid.CellOf(middle - Vector2.one * reach);

		// Playing, costs change under a still camera, so it redraws on a timer. In the editor it
		// redraws only when the square shifts by a cell or the showing changes.
		bool due = Application.isPlaying ? Time.unscaledTime >= _next : low != _lastLow || showing != _lastShowing;
		if (!due && _shown != null) return;

		// Unscaled time, so the overlay keeps redrawing while the game is paused.
		_next = Time.unscaledTime + every;
		_lastLow = low;
		_lastShowing = showing;

		Paint(low, cells);

		if (Application.isPlaying) Routes(routes);
	}

	/// <summary> Where the picture is centred - the camera. </summary>
	static bool Middle(out Vector2 middle)
	{
		middle = Vector2.zero;
		Camera camera = Camera.main;
		if (camera == null) return false;

		middle = camera.transform.position;
		return true;
	}

	/// <summary> Repaint the picture, or build it the first time. </summary>
	void Paint(Vector2Int low, int cells)
	{
		// A new reach changes the cell count. The sprite is made from the texture and so is remade
		// with it.
		if (_texture == null || _texture.width != cells)
		{
			if (_texture != null) DestroyImmediate(_texture);
			if (_sprite != null) DestroyImmediate(_sprite);

			_texture = new Texture2D(cells, cells, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Point,
				hideFlags = HideFlags.HideAndDontSave,
				name = "Nav Grid View",
			};
			_pixels = new Color32[cells * cells];

			// Bottom-left pivot and four pixels per unit give one pixel per cell, so placing it at
			// the low cell's corner lines the two up.
			_sprite = Sprite.Create(_texture, new Rect(0, 0, cells, cells), Vector2.zero, 4f);
			_sprite.hideFlags = HideFlags.HideAndDontSave;
		}

		byte alpha = (byte) (opacity * 255f);

		for (int row = 0; row < cells; row++)
			for (int column = 0; column < cells; column++)
			{
				Color32 colour = Colour(new Vector2Int(low.x + column, low.y + row));
				// Opacity scales each colour's own alpha. At 0.55 alpha is 140, so a solid 255
				// becomes 140 and FreeColour's 70 becomes 38.
				colour.a = (byte) (colour.a * alpha / 255);
				// Rows run bottom up, the order SetPixels32 fills from.
				_pixels[row * cells + column] = colour;
			}

		_texture.SetPixels32(_pixels);
		_texture.Apply(false);

		if (_shown == null)
		{
			GameObject gameObject = new GameObject("Nav Grid View")
			{
				hideFlags = HideFlags.HideAndDontSave,
			};

			_shown = gameObject.AddComponent<SpriteRenderer>();

			// The URP 2D sprite shader first, then the built-in one; with neither the renderer
			// keeps its default material.
			Shader shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
			if (shader == null) shader = Shader.Find("Sprites/Default");
			if (shader != null) _shown.sharedMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };

			_shown.sortingLayerName = "Effects";
			// Near the top of the signed 16-bit sorting range, so it sits over whatever else is on
			// Effects.
			_shown.sortingOrder = 30000;
		}

		_shown.sprite = _sprite;
		_shown.transform.position = new Vector3(low.x * 0.25f, low.y * 0.25f, 0f);
	}

	/// <summary> One cell's colour, by the showing's own rules. </summary>
	Color32 Colour(Vector2Int cell)
	{
		switch (showing)
		{
			case Showing.Fields:
			{
				// What is shown is what a field is *for* - how far it is down one - because that is
				// the only thing anyone debugging the crowding wants to see.
				if (NavGrid.At(cell) > NavGrid.Wading) return new Color32(200, 40, 40, 120);

				float distance = NavGrid.FieldDistance(NavGrid.Middle(cell));
				// A negative distance means no field covers the cell, so it is left clear.
				if (distance < 0f) return new Color32(0, 0, 0, 0);

				// Bands across it rather than a gradient alone, so the distance can be read off.
				float shade = Mathf.Repeat(distance, 2f) < 1f ? 1f : 0.8f;

				// The shade alternates each unit, and the colour is fully far at 20. Distance 3.5:
				// Repeat gives 1.5, so shade 0.8, blended 0.175 of the way.
				Color32 near = new Color32(250, 250, 120, 230);
				Color32 far = new Color32(120, 40, 200, 160);
				Color32 colour = Color32.Lerp(near, far, Mathf.Clamp01(distance / 20f));
				return new Color32((byte) (colour.r * shade), (byte) (colour.g * shade), (byte) (colour.b * shade), colour.a);
			}

			case Showing.Room:
			{
				if (NavGrid.At(cell) > NavGrid.Wading) return SolidColour;

				// How deep the open ground is - what a horse (or any wide body) is made of.
				float depth = NavGrid.RoomAt(cell) / 4f;
				// Color32.Lerp clamps, so room 4 and over reads fully open; room 2 is halfway.
				return Color32.Lerp(
					new Color32(240, 120, 30, 220),
					new Color32(60, 200, 230, 60),
					depth);
			}

			case Showing.Cost:
			{
				float cost = NavGrid.CostAt(cell);

				// A negative cost is impassable.
				if (cost < 0f) return SolidColour;

				// Cheap ground - a road, a worn path - reads as the clear; the shade rises from there,
				// and heat is for ground that is actually something crossed: yards, crops, danger,
				// the crowd, the dark.
				if (cost < 1f) return Color32.Lerp(
					new Color32(40, 220, 90, 200),
					new Color32(120, 200, 120, 60),
					Mathf.InverseLerp(0.5f, 1f, cost));

				// Under 1, a cost of 0.5 or less is full green. Above 1, cost 6 is full red, and
				// anything under about 1.1 is left clear so plain ground adds no tint.
				float heat = Mathf.Clamp01((cost - 1f) / 5f);
				if (heat < 0.02f) return new Color32(0, 0, 0, 0);
				return Color32.Lerp(new Color32(250, 230, 60, 150), new Color32(240, 30, 30, 255), heat);
			}

			default:
			{
				switch (NavGrid.At(cell))
				{
					case NavGrid.Road: return RoadColour;
					case NavGrid.Wading: return WadeColour;
					case NavGrid.Deep: return DeepColour;
					case NavGrid.Solid: return SolidColour;
					// Anything else, open ground, is a faint green.
					default: return FreeColour;
				}
			}
		}
	}

	/// <summary> Every NPC's route, on or off. </summary>
	static void Routes(bool on)
	{
		// Set on every redraw, so an NPC made since the last one picks it up too.
		foreach (var character in Player.Character.All)
			if (character is Player.NpcBrain brain) brain.debugDraw = on;
	}
}
}

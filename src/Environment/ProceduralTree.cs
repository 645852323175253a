using System.Collections.Generic;
using RP.Woodcutting;
using UnityEngine;
using WorldLight;

namespace Environment
{
/// One tree, grown from a sheet of tree parts.
///
/// Which of the allowed trees it is comes from the seed you give it, or, with none, from where it
/// stands, so moving it grows another and putting it back grows the same one again. None of it
/// is saved: the pieces it builds are grown again whenever it wakes up or is moved.
[ExecuteAlways]
[DefaultExecutionOrder(-50)]
public class ProceduralTree : MonoBehaviour
{
	/// The sheet the trees are on, and its bump map.
	[Tooltip("The sheet the grown trees' parts are on, and its bump map.")]
	public Texture2D sheet;
	public Texture2D bumps;

	/// The kinds of tree this may be.
	[Tooltip("The kinds of tree this may be.")]
	public Kinds kinds = Kinds.Green | Kinds.Pale;

	/// How tall it may be, world units - the shortest and the tallest.
	[Tooltip("How tall it may be, world units - the shortest and the tallest.")]
	public Vector2 tall = new Vector2(0f, 12f);

	/// Which of the trees allowed it is. 0: whichever falls to where it stands - move it and it is
	/// another.
	[Tooltip("Which of the trees allowed it is. 0: whichever falls to where it stands - move it " +
		"and it is another.")]
	public int seed;

	/// It may be the other way round from how it was grown.
	[Tooltip("It may be the other way round from how it was grown.")]
	public bool mayMirror = true;

	/// A blow shakes it and brings leaves down, and a blade may stick in it.
	[Tooltip("A blow shakes it and brings leaves down, and a blade may stick in it.")]
	public bool takesCuts = true;

	/// <summary>
	/// One sheet pixel is 1/32 of a world unit.
	/// </summary>
	const float Pixel = 0.03125f;

	private Vector3 _stoodAt;
	private bool _stale;
	private readonly List<GameObject> _pieces = new List<GameObject>();
	private MeshRenderer _look;
	private Mesh _mesh;
	private MeshRenderer _ownLook;
	private CircleCollider2D _ownFoot;
	private float _scale = 1f;

	// What was grown, as the world sees it.
	private TreeArt.Tree _picked;
	private bool _mirrored;
	private float _crown, _under, _top, _trunk;
	private Vector2 _middle;
	private int _art = -1;
	private int _index = -1;
	private MaterialPropertyBlock _block;
	private TreeView _felled;
	private bool _stump;
	private bool _bare;
	private Vector2 _standsOn;
	private SpriteRenderer _stumpLook;
	private FadeStumps.Entry _thinned;
	private int _box;
	/// How many trees are looked over each frame while playing.
	private const int LookedAtOnce = 96;
	private static int _lookAt;
	private static readonly List<ProceduralTree> Standing = new List<ProceduralTree>();
	private static double _nextEditorLook;

	/// Which kind of tree it is, or -1 until it has grown.
	public int Kind => _look != null ? _picked.kind : -1;

	/// How wide its canopy is, and about how tall it grew.
	public float CrownWidth => _look != null ? _crown : 0f;
	public float GrownTall => _look != null ? _picked.height * Pixel : 0f;

	/// Whether its object is marked not to be saved in the editor.
	public bool Planted => (gameObject.hideFlags & HideFlags.DontSaveInEditor) != 0;

	/// What was grown - its picture on the sheet and whether it was hung back to front.
	public TreeArt.Tree Picked => _picked;
	public bool Mirrored => _mirrored;

	/// Whether it is a stump.
	public bool IsStump => _look != null && _stump;

	/// That stump's picture - null when none was drawn.
	public UnityEngine.SpriteRenderer StumpLook => _stumpLook;

	/// Which picture it drew off the sheet: -1 until it has grown.
	public int Art => _look != null ? _art : -1;

	/// A new tree: grown again at once under the sheets, the seed and the kinds you give it.
	public void Plant(Texture2D sheet, Texture2D bumps, Kinds kinds, Vector2 tall, int seed)
	{
		this.sheet = sheet;
		this.bumps = bumps;
		this.kinds = kinds;
		this.tall = tall;
		this.seed = seed;
		// Cleared here because it grows at once.
		_stale = false;
		Grow();
	}

	/// Grows again now, or, while it is disabled, marks it to grow again when next looked over.
	public void Regrow()
	{
		if (isActiveAndEnabled) Grow();
		else _stale = true;
	}

	/// Shakes it and brings leaves down as a blow would.
	public void Shake(float damage, Vector2 way) => Struck(damage, way);

	/// <summary>
	/// It grows on waking. OnEnable grows again only if it has no pieces.
	/// </summary>
	void Awake() => Grow();

	void OnEnable()
	{
		using var _t = BuildTimes.Time("ProceduralTree.OnEnable");
		Stand();
		Watcher.Make();
		// One with its pieces gone grows there and then.
		if (_pieces.Count == 0) Grow();
		if (FelledTrees.Active && Application.isPlaying)
			FelledTrees.Show(this, true);
	}

	void OnDisable()
	{
		if (FelledTrees.Active && Application.isPlaying)
			FelledTrees.Show(this, false);
		Unstand();
		// Its pieces are destroyed when it is disabled and grown again when it is enabled.
		Clear();
	}

	/// Only marks it: it is grown again the next time it is looked over, not in the middle of the
	/// editor's own callback.
	void OnValidate() => _stale = true;

	/// Every tree standing.
	public static IReadOnlyList<ProceduralTree> All => Standing;

	/// Each tree rolls from where it stands, so the standing ones are kept in a list and looked
	/// over for having moved.
	void Stand() { if (_index > -1 && _index < Standing.Count && Standing[_index] == this) return; _index = Standing.Count; Standing.Add(this); }

	void Unstand()
	{
		// The cached index is trusted only if it still points here, else the list is searched.
		int i = _index > -1 && _index < Standing.Count && Standing[_index] == this
			? _index : Standing.IndexOf(this);
		_index = -1;
		if (i < 0) return;
		// Out by moving the last one into the hole, since there is no need for them in order.
		int last = Standing.Count - 1;
		// Swap-remove: the last tree fills the hole and its cached index is moved with it, or its
		// own fast lookup would miss.
		if (i != last) { ProceduralTree other = Standing[last]; Standing[i] = other; if (other != null) other._index = i; }
		Standing.RemoveAt(last);
	}
	void Watched()
	{
		// A move of more than 0.01 units (squared 0.0001) counts as moved and grows it again.
		if ((transform.position - _stoodAt).sqrMagnitude > 0.0001f) _stale = true;
		if (!_stale) return;
		_stale = false;
		Grow();
	}

	/// In the editor every standing tree is looked over each frame; playing, at most LookedAtOnce
	/// of them, each in turn.
	static void LookOver()
	{
		if (Standing.Count == 0) return;
		if (!Application.isPlaying)
		{
			// It walks from the end and checks the count again, since growing a tree may take
			// trees out of the list mid-walk.
			for (int i = Standing.Count - 1; i >= 0; i--)
				if (i < Standing.Count && Standing[i] != null) Standing[i].Watched();
			return;
		}
		for (int n = 0; n < Mathf.Min(LookedAtOnce, Standing.Count); n++)
		{
			// The cursor moves on before use and wraps with the count, so it stays in range when
			// trees leave. With 300 standing, each is looked over about once every 3 frames (300 /
			// 96).
			_lookAt = (_lookAt + 1) % Standing.Count;
			ProceduralTree t = Standing[_lookAt];
			if (t != null) t.Watched();
		}
	}

	/// Destroys at once outside play mode.
	static void Kill(Object thing)
	{
		if (thing == null) return;
		// Destroy waits until the end of the frame while playing.
		if (Application.isPlaying) Destroy(thing);
		else DestroyImmediate(thing);
	}

	void Clear()
	{
		for (int i = transform.childCount - 1; i >= 0; i--)
		{
			GameObject child = transform.GetChild(i).gameObject;
			// Any child named "Tree …" that is not one of this grow's pieces is taken as left over
			// and destroyed, so children of your own must not carry that name.
			if (!IsPiece(child) && child.name.StartsWith("Tree ", System.StringComparison.Ordinal))
				Kill(child);
		}
		foreach (GameObject p in _pieces) Kill(p);
		_pieces.Clear();
		// A box id of 0 means none is held.
		if (_box != 0) Core.NavGrid.RemoveBox(_box);
		_box = 0;
		Kill(_mesh);
		_mesh = null;
		_look = null;
		_stumpLook = null;
		FadeStumps.Take(_thinned);
		// The renderer and collider on the object itself are switched off, not destroyed.
		if (_ownLook != null) { if (_ownLook.HasPropertyBlock()) _ownLook.SetPropertyBlock(null); _ownLook.enabled = false; }
		if (_ownFoot != null) _ownFoot.enabled = false;

	}
	bool IsPiece(GameObject child)
	{
		foreach (GameObject p in _pieces) if (p == child) return true;
		return false;
	}

	/// Whether its object, marked not to be saved in the editor, carries nothing but what a lone
	/// tree has - then the look and the foot go on the object itself.
	bool Alone()
	{
		// Only an object not saved in the editor may carry the look itself. Anything beyond
		// transform, mesh, renderer and circle collider sends the look to a child.
		if ((gameObject.hideFlags & HideFlags.DontSaveInEditor) == 0) return false;
		GetComponents(Carried);
		bool alone = true;
		foreach (Component c in Carried)
			if (!(c is Transform) && c != this && !(c is MeshFilter) && !(c is MeshRenderer) &&
				!(c is CircleCollider2D)) { alone = false; break; }
		Carried.Clear();
		return alone;
	}
	static T Part<T>(GameObject on) where T : Component
		=> on.TryGetComponent(out T found) ? found : on.AddComponent<T>();

	/// One of its pieces: named, parented and placed, and never saved.
	GameObject Piece(string name, Vector2 at)
	{
		// The pieces carry DontSave, so none is written into the scene.
		var piece = new GameObject("Tree " + name)
			{ hideFlags = HideFlags.DontSave, layer = gameObject.layer };
		piece.transform.SetParent(transform, false);
		piece.transform.localPosition = at;
		_pieces.Add(piece);
		return piece;
	}

	static readonly Dictionary<Texture2D, Material> Drawn = new Dictionary<Texture2D, Material>();
	static readonly List<int> Allowed = new List<int>();
	static readonly int ShockId = Shader.PropertyToID("_Shock");
	static readonly List<Component> Carried = new List<Component>();
	static readonly Vector2[] Corners4 = new Vector2[4];
	static readonly List<Vector3> Points = new List<Vector3>();
	static readonly List<Vector3> Normals = new List<Vector3>();
	static readonly List<Vector4> Tangents = new List<Vector4>();
	static readonly List<Vector2> Coords = new List<Vector2>();
	static readonly List<Vector4> Limbs = new List<Vector4>();
	static readonly List<Vector4> Trees = new List<Vector4>();
	static readonly List<Color> Colours = new List<Color>();
	static readonly List<int> Corners = new List<int>();
	static readonly Color32[] LeafColours =
	{
		new Color32(74, 98, 52, 255), new Color32(128, 138, 72, 255), new Color32(112, 106, 62, 255),
		new Color32(204, 124, 52, 255), new Color32(196, 88, 66, 255), new Color32(86, 108, 58, 255),
		new Color32(96, 78, 60, 255), new Color32(44, 70, 46, 255), new Color32(44, 70, 46, 255),
		new Color32(44, 70, 46, 255), new Color32(168, 100, 46, 255), new Color32(124, 104, 48, 255),
		new Color32(176, 150, 60, 255), new Color32(212, 182, 52, 255), new Color32(206, 100, 38, 255),
		new Color32(178, 166, 58, 255), new Color32(138, 146, 66, 255), new Color32(204, 162, 56, 255),
		new Color32(190, 104, 44, 255), new Color32(142, 140, 84, 255), new Color32(176, 150, 60, 255),
		new Color32(124, 104, 48, 255), new Color32(96, 82, 70, 255),
	};

	static uint Hash(uint n)
	{
		n ^= n >> 16; n *= 0x7feb352du; n ^= n >> 15; n *= 0x846ca68bu; n ^= n >> 16;
		return n;
	}

	Material Look()
	{
		// There is one material per sheet, shared by all. The first tree to draw a sheet sets its
		// bump map for every tree on that sheet. A destroyed material is made again.
		if (Drawn.TryGetValue(sheet, out Material cached) && cached != null) return cached;
		Shader shader = Resources.Load<Shader>("Tree");
		// Without the Tree shader in Resources nothing is drawn, and Kind stays -1.
		if (shader == null) return null;
		cached = new Material(shader) { name = "Grown Trees", hideFlags = HideFlags.HideAndDontSave };
		cached.SetTexture("_MainTex", sheet);
		if (bumps != null) cached.SetTexture("_NormalMap", bumps);
		Drawn[sheet] = cached;
		return cached;
	}

	void Grow()
	{
		using var _t = BuildTimes.Time("ProceduralTree.Grow");
		Clear();
		_stoodAt = transform.position;
		_look = null;
		// What was felled where it stands - outside play there is none.
		_felled = Application.isPlaying && FelledTrees.Active
			? FelledTrees.At(transform.position) : default;
		if (sheet == null || TreeArt.Trees.Length == 0) return;

		Allowed.Clear();
		// Height only narrows the choice: if no allowed kind fits the range, the second pass takes
		// every allowed kind at any height. With no kind allowed at all, nothing grows and Kind
		// stays -1.
		for (int pass = 0; pass < 2 && Allowed.Count == 0; pass++)
			for (int k = 0; k < TreeArt.Trees.Length; k++)
			{
				TreeArt.Tree t = TreeArt.Trees[k];
				float height = t.height * Pixel;
				if ((kinds & (Kinds)(1 << t.kind)) == 0) continue;
				// The first pass keeps to the heights allowed, the second does not.
				if (pass == 0 && (height < tall.x || height > tall.y)) continue;
				Allowed.Add(k);
			}
		if (Allowed.Count == 0) return;

		Vector2 where = transform.position;
		// Seed 0 rolls from the position rounded to eighths of a unit, so a shift that stays
		// within the same eighth keeps the same tree. For example, x = 1.30 and x = 1.32 both
		// round to 10, but x = 1.33 rounds to 11.
		uint roll = seed != 0 ? Hash((uint) (seed * unchecked((int) 0x9e3779b1u)))
			: Hash((uint) (Mathf.RoundToInt(where.x * 8f) * 73856093 ^ Mathf.RoundToInt(where.y * 8f) * 19349663));
		// The roll picks one of the allowed pictures. For example, with 5 allowed and a roll of
		// 12, 12 % 5 = 2, so the third is taken.
		_art = Allowed[(int) (roll % (uint) Allowed.Count)];
		_picked = TreeArt.Trees[_art];
		// Mirroring comes from a second hash of the same roll, so a given seed or spot always
		// faces the same way.
		_mirrored = mayMirror && (Hash(roll + 7) & 1u) == 1u;
		FelledLook lie = FelledLook.Of(_felled, _art);
		_stump = !lie.Tree;
		// Stump pictures are only drawn while playing.
		Sprite stump = lie.Stump && Application.isPlaying ? TreeStumps.Of(_art, lie.Shoots) : null;
		_bare = _stump && stump != null;
		_scale = lie.Scale(_picked.height * Pixel, FelledTrees.SaplingTall, FelledTrees.YoungTall);
		// A young tree growing beside its stump stands off from it.
		_standsOn = lie.Tree && stump != null
			? new Vector2(lie.Across * (_mirrored ? -1f : 1f), lie.Rise) * Pixel : Vector2.zero;
		// The trunk is at least 0.08 units scaled. For example, 4 sheet pixels × 0.03125 = 0.125.
		_trunk = Mathf.Max(0.08f * _scale, _picked.trunk * Pixel * _scale);
		_under = Mathf.Max(0.4f * _scale, _picked.under * Pixel * _scale);
		_top = _picked.height * Pixel * _scale;
		_crown = _picked.crown * Pixel * _scale;
		if (_stump)
		{
			_top = Mathf.Min(_top, FelledTrees.StumpHeight);
			_under = _top;
			_crown = 0f;
		}
		_middle = new Vector2(_picked.crownX * (_mirrored ? -1f : 1f) * Pixel * _scale, (_under + _top) * 0.5f);
		// Fir and larch.
		bool barrel = _picked.kind == 7 || _picked.kind == 17;
		Material shown = Look();
		if (shown == null) return;

		// The look and the foot collider go on the object itself when nothing else rides along.
		bool lone = Alone() && _standsOn == Vector2.zero;
		Vector2 stand = _standsOn;
		GameObject at = lone ? gameObject : Piece("Look", stand);
		// Nothing headless gets a mesh.
		_mesh = Application.isPlaying && Core.Headless.Active ? null : Build(roll, (Vector2) transform.position + stand);
		Part<MeshFilter>(at).sharedMesh = _mesh;
		_look = Part<MeshRenderer>(at);
		_look.enabled = true;
		_look.sharedMaterial = shown;
		// Casts no shadow and receives none.
		_look.sortingLayerName = "Default";
		_look.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		_look.receiveShadows = false;
		if (stump != null)
		{
			_stumpLook = Piece("Stump", new Vector2(0f, -0.01f)).AddComponent<SpriteRenderer>();
			_stumpLook.sprite = stump;
			_stumpLook.flipX = _mirrored;
			_stumpLook.sortingLayerName = "Default";
			_stumpLook.spriteSortPoint = SpriteSortPoint.Pivot;
		}
		// A stump thins the grass around it, only while playing.
		if (lie.ThinnedStump && Application.isPlaying && !Core.Headless.Active)
			FadeStumps.Put(_thinned ??= new FadeStumps.Entry(), transform.position + (Vector3) stand,
				Reach, _top, _scale, _art, _mirrored, gameObject.layer);

		// The foot on the ground plane, following the trunk's width.
		var foot = Part<CircleCollider2D>(lone ? gameObject : Piece("Foot", Vector2.zero));
		foot.enabled = true;
		if (lone) { _ownLook = _look; _ownFoot = foot; }
		// The radius is 1.1 times the trunk, at least 0.12. For example, a trunk of 0.2 gives
		// 0.22. The offset lifts the circle by 0.6 of its radius.
		foot.radius = Mathf.Max(0.12f, (lie.OldFoot
			? Mathf.Max(_trunk, _picked.trunk * Pixel) : _trunk) * 1.1f);
		foot.offset = new Vector2(0f, foot.radius * 0.6f);
		Vector2 centre = new Vector2(0f, foot.radius * 0.5f);
		// Playing, a box in the nav grid around the foot; in the editor a carving NavBlock.
		if (Application.isPlaying) 
		{
			// The box is 2.2 radii wide and 1.6 radii tall around the centre, in world space.
			Corners4[0] = transform.TransformPoint(centre + new Vector2(-foot.radius * 1.1f, -foot.radius * 0.8f));
			Corners4[1] = transform.TransformPoint(centre + new Vector2(foot.radius * 1.1f, -foot.radius * 0.8f));
			Corners4[2] = transform.TransformPoint(centre + new Vector2(foot.radius * 1.1f, foot.radius * 0.8f));
			Corners4[3] = transform.TransformPoint(centre + new Vector2(-foot.radius * 1.1f, foot.radius * 0.8f));
			_box = Core.NavGrid.AddBox(Corners4, 4);
		} 
		else 
		{
			var block = Piece("Block", centre);
			block.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
			var nb = block.AddComponent<Core.NavBlock>();
			nb.shape = Core.NavBlock.Shape.Box;
			nb.center = Vector3.zero;
			nb.size = new Vector3(foot.radius * 2f * 1.1f, 2f, foot.radius * 0.8f * 2f);
			nb.carving = true;
			nb.carveOnlyStationary = true;
		}

		// The shapes the lighting sees: the trunk's, and the crown's over the top of it.
		Vector2 beams = stand + new Vector2(0f, 0.05f);
		var trunk = Piece("Trunk Shape", beams).AddComponent<HeightVolume>();
		trunk.shape = HeightVolume.Shape.Barrel;
		trunk.radius = _trunk;
		trunk.depth = 0.6f;
		trunk.baseHeight = 0f;
		trunk.height = _under;
		trunk.roof = HeightVolume.RoofShape.Peak;
		// With a crown the peak rises half of the crown's span, else 0.9 of it, and never less
		// than 0.3. For example, under 2 and top 6 with a crown gives 2.
		trunk.roofRise = Mathf.Max(0.3f, (_top - _under) * (_crown > 0.1f ? 0.5f : 0.9f));
		trunk.selfShadow = false;
		trunk.seenAs = HeightVolume.SeenAs.Shape;
		if (_bare)
		{
			trunk.seenAs = HeightVolume.SeenAs.Sprites;
			trunk.sprites.Add(_stumpLook);
		}
		else
		{
			trunk.seenAs = HeightVolume.SeenAs.Sprites;
			trunk.covers = _look;
		}
		trunk.MarkChanged();
		if (_crown > 0.1f)
		{
			var crown = Piece("Crown Shape", stand + new Vector2(_middle.x, 0.2f)).AddComponent<HeightVolume>();
			crown.radius = _crown;
			crown.depth = 0.6f;
			// Stood on the trunk's head.
			crown.baseHeight = _under;
			if (barrel)
			{
				crown.shape = HeightVolume.Shape.Barrel;
				crown.height = _under + .1f;
				crown.roof = HeightVolume.RoofShape.Peak;
				crown.roofRise = Mathf.Max(0.5f, _top - _under - 0.1f);
			}
			else
			{
				crown.shape = HeightVolume.Shape.Sphere;
				crown.height = .75f;
				// Tallest where the tree is tallest.
				crown.stretch = new Vector3(1f, 1f, Mathf.Max(0.4f, (_top - _under) * 0.5f / _crown));
			}
			crown.selfShadow = false;
			crown.ignoredByHits = true;
			crown.seenAs = HeightVolume.SeenAs.Sprites;
			crown.covers = _look;
			// Under a crown, the crown covers the look and lights the trunk.
			trunk.covers = null;
			trunk.lightHost = crown;
			trunk.MarkChanged();
			crown.MarkChanged();
		}

		if (!takesCuts || _stump) return;
		// A trigger on the bole that blows can strike.
		GameObject body = Piece("Body", stand);
		// The struck bar reaches no higher than 1.7 units.
		float barH = Mathf.Min(_under, 1.7f);
		var col = body.AddComponent<BoxCollider2D>();
		col.isTrigger = true;
		col.size = new Vector2(_trunk * 2f + 0.12f, barH);
		col.offset = new Vector2(0f, barH * 0.5f);
		var breakable = body.AddComponent<Breakable>();
		// Health is set so high that ordinary blows never use it up. A blow only raises Struck.
		breakable.health = 1e9f;
		breakable.material = Core.Enums.HitMaterial.Wood;
		breakable.ground = (Vector2) transform.position + stand;
		breakable.tall = barH;
		breakable.grips = 1f;
		breakable.Struck += (Breakable hit, float damage, Vector2 way) =>
		{
			Struck(damage, way);
			if (FelledTrees.Active) FelledTrees.Strike(this, hit);
		};
	}

	/// How far it reaches: its crown, or a share of its picture's width with none.
	float Reach => _crown > 0.1f ? _crown : _picked.width * Pixel * 0.3f * _scale;

	Mesh Build(uint roll, Vector2 foot)
	{
		Points.Clear(); Normals.Clear(); Tangents.Clear(); Coords.Clear();
		Limbs.Clear(); Trees.Clear(); Colours.Clear(); Corners.Clear();
		// UVs divide by these, so they must match the sheet's size in pixels.
		const float texW = 2048f, texH = 3144f;
		// How much the trunk may sway - more the thinner it is.
		float wT = 1f - Mathf.InverseLerp(0.1f, 0.5f, _trunk);
		// The phase is the roll's low 10 bits mapped onto 0 to 2π.
		Vector4 form = new Vector4(foot.x, foot.y, (roll & 1023u) / 1023f * 6.2831f, wT);
		float mirror = _mirrored ? -1f : 1f;

		// A stump keeps only the limb pieces, cut off at its height.
		int coverAt = _stump ? Mathf.Max(3, Mathf.RoundToInt(_top / Pixel)) : int.MaxValue;
		float reach = Reach;
		Bounds box;
		float h;
		for (int i = 0; i < (_bare ? 0 : _picked.count); i++)
		{
			TreeArt.Piece piece = TreeArt.Pieces[_picked.first + i];
			RectInt at = piece.rect;
			bool limb = piece.kind == 0;
			if (_stump && (!limb || piece.y >= coverAt)) continue;
			int rise = _stump ? Mathf.Min(at.height, coverAt - piece.y) : at.height;
			// Where the piece sits and how big it is, in its grown size.
			float left = piece.x * Pixel * _scale;
			float up = piece.y * Pixel * _scale;
			float wide = at.width * Pixel * _scale;
			float high = rise * Pixel * _scale;
			// A random phase of its own for each piece.
			float wiggle = (Hash(roll + (uint) (i * 97)) & 1023u) / 1023f;
			// Split into a grid so the piece can bend.
			int folds = Mathf.Max(1, Mathf.CeilToInt(rise / (limb ? 10f : 8f)));
			// A limb is one column wide, so it bends only along its height.
			int across = limb ? 1 : Mathf.Max(1, Mathf.CeilToInt(at.width / 8f));
			var lift = new Color(wiggle, piece.kind == 1 ? 1f : piece.kind == 2 ? 0.45f : 0f, 0f, 1f);
			int first = Points.Count;
			for (int r = 0; r <= folds; r++)
				for (int c = 0; c <= across; c++)
				{
					float fw = (float) c / across;
					float fh = (float) r / folds;
					Points.Add(new Vector3((left + wide * fw) * mirror, up + high * fh));
					Normals.Add(Vector3.back);
					Tangents.Add(new Vector4(mirror, 0f, 0f, 1f));
					Coords.Add(new Vector2((at.x + at.width * fw) / texW, (at.y + rise * fh) / texH));
					Limbs.Add(new Vector4(_under, reach, _top, piece.kind));
					Trees.Add(form);
					Colours.Add(lift);
				}
			for (int r = 0; r < folds; r++)
				for (int c = 0; c < across; c++)
				{
					// Points go row by row, each row across + 1 wide. A cell's corners are a, a +
					// 1, a + across + 1 and a + across + 2, making two triangles per cell.
					int a = first + r * (across + 1) + c;
					Corners.Add(a); Corners.Add(a + 1); Corners.Add(a + across + 2);
					Corners.Add(a); Corners.Add(a + across + 2); Corners.Add(a + across + 1);
				}
		}
		Mesh made = new Mesh { name = "Grown Tree", hideFlags = HideFlags.DontSave };
		made.SetVertices(Points);
		made.SetNormals(Normals);
		made.SetTangents(Tangents);
		made.SetUVs(0, Coords);
		made.SetUVs(1, Limbs);
		made.SetUVs(2, Trees);
		made.SetColors(Colours);
		// Meshes over 65000 points need 32-bit indices.
		made.indexFormat = Points.Count > 65000
			? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
		made.SetTriangles(Corners, 0);
		box = made.bounds;
		box.Expand(0.6f);
		// The bounds are padded by 0.6 and centred on y = 0, reaching as far below as the farthest
		// point above. For example, y from -0.6 to 8.6 gives a height of 17.2.
		h = Mathf.Max(Mathf.Abs(box.max.y), Mathf.Abs(box.min.y));
		made.bounds = new Bounds(new Vector3(box.center.x, 0f, box.center.z), new Vector3(box.size.x, h * 2f, box.size.z));
		// No longer readable once uploaded.
		made.UploadMeshData(true);
		return made;
	}

	void Struck(float damage, Vector2 way)
	{
		if (_look == null) return;
		// A thin trunk shakes harder than a thick one.
		float wT = Mathf.InverseLerp(0.1f, 0.5f, _trunk);
		_block ??= new MaterialPropertyBlock();
		// The block is read first so anything else set on it is kept.
		_look.GetPropertyBlock(_block);
		// Strength is damage / 12, clamped to 0.4 to 3, times 1.6 for a thin trunk down to 0.5 for
		// a thick one. For example, damage 24 and trunk 0.3 give 2 × 1.05 = 2.1.
		_block.SetVector(ShockId, new Vector4(way.x, way.y, Time.timeSinceLevelLoad, Mathf.Clamp(damage / 12f, 0.4f, 3f) * Mathf.Lerp(1.6f, 0.5f, wT)));
		_look.SetPropertyBlock(_block);
		// Leaves in its kind's colour come down from the canopy.
		Color32 paint = LeafColours[Mathf.Clamp(_picked.kind, 0, LeafColours.Length - 1)];
		Vector2 eye = transform.position;
		float canopy = _crown > 0.1f ? _crown : _picked.width * Pixel * 0.3f * _scale;
		// One leaf per 5 damage, from 2 to 9. For example, damage 30 drops 6.
		int count = Mathf.Clamp(Mathf.RoundToInt(damage / 5f), 2, 9);
		for (int i = 0; i < count; i++)
		{
			Vector2 spot = Random.insideUnitCircle;
			GroundClutter.Clipping(eye + new Vector2(_middle.x + spot.x * canopy * 0.9f, spot.y * canopy * 0.35f),
				Mathf.Lerp(_under, _top, Random.value * 0.8f), paint,
				way * Random.Range(0.1f, 0.6f) + Random.insideUnitCircle * 0.3f, 0f);
		}
	}

	/// The kinds of tree it may be grown as, one bit each.
	[System.Flags]
	public enum Kinds
	{
		Green = 1 << 0,
		Pale = 1 << 1,
		Olive = 1 << 2,
		Autumn = 1 << 3,
		Red = 1 << 4,
		[Tooltip("Bare branches with rounds of leaves out along them.")]
		Sparse = 1 << 5,
		Bare = 1 << 6,
		Fir = 1 << 7,
		[Tooltip("Black alder: a dark oval crown, often on a few stems - the brooks and wet banks.")]
		Alder = 1 << 8,
		[Tooltip("White and crack willow: a broad grey-green crown on low-forking boughs - the river's own.")]
		Willow = 1 << 9,
		[Tooltip("Beech: a tall dome on a smooth grey bole, copper in October - golden lower down.")]
		Beech = 1 << 10,
		[Tooltip("Sessile and Turkey oak: broad and knotted, a dull olive-brown, late to turn.")]
		Oak = 1 << 11,
		[Tooltip("Hornbeam: smaller and rounded on a grey fluted stem, yellow-brown.")]
		Hornbeam = 1 << 12,
		[Tooltip("Birch: a light crown on a white stem, clear yellow.")]
		Birch = 1 << 13,
		[Tooltip("Norway and field maple: round and dense, orange going red.")]
		Maple = 1 << 14,
		[Tooltip("Lime: a tall dome, yellow-green going yellow.")]
		Lime = 1 << 15,
		[Tooltip("Ash: tall and open, its leaves still greenish.")]
		Ash = 1 << 16,
		[Tooltip("Larch: a conifer gone gold.")]
		Larch = 1 << 17,
		[Tooltip("Wild pear: the lone tree of the fields, red and orange.")]
		Pear = 1 << 18,
		[Tooltip("Pollard willow: a short thick bole cut at head height, a bushy head of rods.")]
		Pollard = 1 << 19,
		[Tooltip("Coppice stool: many poles from one stool, cut every few winters.")]
		Coppice = 1 << 20,
		[Tooltip("Veteran oak: centuries old, an enormous low crown.")]
		Veteran = 1 << 21,
		[Tooltip("Snag: a dead tree broken off, standing grey.")]
		Snag = 1 << 22,
	}

	/// How many kinds there are - one bit each.
	public const int KindCount = 23;

	/// Looks the standing trees over for having moved, once every frame.
	[ExecuteAlways]
	private sealed class Watcher : MonoBehaviour
	{
		private static Watcher _made;
		public static void Make()
		{
			// Only one watcher is ever made. It is hidden and kept across scene loads.
			if (_made != null) return;
			var go = new GameObject("Tree Watcher") { hideFlags = HideFlags.HideAndDontSave };
			if (Application.isPlaying) Object.DontDestroyOnLoad(go);
			_made = go.AddComponent<Watcher>();
		}
		void LateUpdate() => ProceduralTree.LookOver();
	}
}
}

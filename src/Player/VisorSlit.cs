using Net.Bodies;
using UnityEngine;
using UnityEngine.Rendering;

namespace Player {
/// <summary>
/// Draws the visor: one panel round the player, pinned to the camera. The "Hidden/VisorSlit" shader
/// renders it as darkness everywhere outside the slit the player can see through. In growth or in
/// powder smoke, the clear part closes in round the player.
/// </summary>
  public class VisorSlit : MonoBehaviour {
    [Tooltip("How black it is past the edge of the slit.")] [Range(0f, 1f)] public float darkness = 1f;
    public Color tint = new Color(0.010f, 0.010f, 0.015f);

    /// <summary>The slit fades out between these distances too - 0 sees all the way.</summary>
    [Tooltip("The slit fades out between these distances too - 0 sees all the way.")] public float reach, reachFade;
    /// <summary>Degrees inside the slit's edge it starts to go.</summary>
    [Tooltip("Degrees inside the slit's edge it starts to go.")] [Range(0f, 90f)] public float innerFade = 25f;
    /// <summary>Degrees past the slit's edge it is black.</summary>
    [Tooltip("Degrees past the slit's edge it is black.")] [Range(1f, 120f)] public float outerFade = 25f;
    /// <summary>How far the edge wavers, degrees.</summary>
    [Tooltip("How far the edge wavers, degrees.")] [Range(0f, 20f)] public float waver = 3f;
    /// <summary>Clear all round out to this far - what is right up against you is felt, not seen.</summary>
    [Tooltip("Clear all round out to this far - what is right up against you is felt, not seen.")] public float near = 0.6f;
    [Tooltip("And dark from this far.")] public float nearFade = 1.3f;
    /// <summary>How far the edges smear, pixels.</summary>
    [Tooltip("How far the edges smear, pixels.")] [Range(0f, 12f)] public float blur = 6f;
    /// <summary>How much colour is gone toward the edges.</summary>
    [Tooltip("How much colour is gone toward the edges.")] [Range(0f, 1f)] public float grey = 0.8f;

    [Header("In Growth")]
    /// <summary>Down in a crop, a bush, long grass: how dark it is past what can be seen through it.</summary>
    [Tooltip("Down in a crop, a bush, long grass: how dark it is past what can be seen through it.")]
    [Range(0f, 1f)] public float grownDarkness = 0.85f;
    public Color grownTint = new Color(0.012f, 0.016f, 0.008f);
    /// <summary>How far past the clear part the view is quite lost in it, world units.</summary>
    [Tooltip("How far past the clear part the view is quite lost in it, world units.")] public float grownFade = 2.2f;
    /// <summary>How quickly the view closes in going into it, and opens coming out.</summary>
    [Tooltip("How quickly the view closes in going into it, and opens coming out.")] public float grownSettle = 2.5f;

    [Header("In Powder Smoke")]
    /// <summary>Inside the cloud a gun leaves: how pale it is past what can be seen through it.</summary>
    [Tooltip("Inside the cloud a gun leaves: how pale it is past what can be seen through it.")]
    [Range(0f, 1f)] public float smokeDarkness = 0.8f;
    public Color smokeTint = new Color(0.80f, 0.81f, 0.83f);
    /// <summary>How far the view reaches at the edge of the smoke, and in the thick of it.</summary>
    [Tooltip("How far the view reaches at the edge of the smoke, and in the thick of it.")]
    public Vector2 viewInSmoke = new Vector2(4f, 1.1f);

    /// <summary>xy: the player's middle, world units; zw: which way he is looking.</summary>
    static readonly int EyeId = Shader.PropertyToID("_Eye");
    static readonly int ConeId = Shader.PropertyToID("_Cone");
    /// <summary>Global flag: 0 while the visor draws nothing.</summary>
    static readonly int OnId = Shader.PropertyToID("_VisorOn");
    static readonly int NearId = Shader.PropertyToID("_Near");
    static readonly int LookId = Shader.PropertyToID("_Look");
    static readonly int TintId = Shader.PropertyToID("_Tint");
    static readonly int PatternId = Shader.PropertyToID("_Pattern");
    static readonly int MaskId = Shader.PropertyToID("_Mask");
    static readonly int GrownId = Shader.PropertyToID("_Grown");
    static readonly int GrownTintId = Shader.PropertyToID("_GrownTint");

    /// <summary>Puts one in the scene by itself, once it has loaded, unless one is there already.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Make() {
      // A headless run has no screen, so no visor is made.
      if (Core.Headless.Active) return;
      if (FindAnyObjectByType<VisorSlit>() == null) new GameObject("Visor Slit").AddComponent<VisorSlit>();
    }

    void Awake() {
      DontDestroyOnLoad(gameObject);
      var shader = Shader.Find("Hidden/VisorSlit");
      // Without its shader the component turns itself off and LateUpdate never runs, so nothing
      // further is set up.
      if (shader == null) { enabled = false; return; }
      var mesh = new Mesh { name = "Visor Slit", hideFlags = HideFlags.HideAndDontSave };
      // A unit quad centred on the object, so its local scale is its size in world units.
      mesh.SetVertices(new[] { new Vector3(-.5f, -.5f), new Vector3(.5f, -.5f), new Vector3(-.5f, .5f), new Vector3(.5f, .5f) });
      mesh.SetTriangles(new[] { 0, 2, 1, 2, 3, 1 }, 0);
      mesh.RecalculateBounds();
      _material = new Material(shader) { name = "Visor Slit", hideFlags = HideFlags.HideAndDontSave };
      gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
      _renderer = gameObject.AddComponent<MeshRenderer>();
      _renderer.sharedMaterial = _material;
      _renderer.shadowCastingMode = ShadowCastingMode.Off;
      _renderer.receiveShadows = false;
      // On top of everything in the scene - specifically the parts of the player - without sitting
      // in any camera's own stack, which would mean it was only there while that camera was.
      _renderer.sortingLayerName = "UI";
      _renderer.sortingOrder = 0;
      // Hidden until LateUpdate has both a player and a camera.
      _renderer.enabled = false;
    }

    /// <summary>How far into growth or smoke the player is, eased.</summary>
    float _grown;
    /// <summary>
    /// Only eased while in growth or smoke, so on leaving, the last reach holds while the darkening
    /// fades.
    /// </summary>
    float _grownReach = 7f;
    /// <summary>How much it is the smoke's say rather than the growth's, 0 to 1, eased.</summary>
    float _smoky;

    MeshRenderer _renderer;
    Material _material;
    PlayerMovement _player;
    UnityEngine.Camera _camera;
    int _localSeen;

    readonly System.Collections.Generic.Dictionary<Visor.Pattern, Texture2D> _patterns = new();

    /// <summary>The pattern's strip texture, made once per kind and kept.</summary>
    Texture2D Made(Visor.Pattern kind) {
      // A texture destroyed by Unity compares equal to null, so it is built again.
      if (_patterns.TryGetValue(kind, out var made) && made != null) return made;
      made = new Texture2D(256, 1, TextureFormat.R8, false) { name = "Visor " + kind, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
      // Sampled at pixel centres: pixel 0 reads Open at 0.5/256.
      for (var i = 0; i < 256; i++) made.SetPixel(i, 0, Color.white * Mathf.Clamp01(Open(kind, (i + .5f) / 256f)));
      made.Apply();
      _patterns[kind] = made;
      return made;
    }

    /// <summary>How open one of them is at this point across it, 0 to 1.</summary>
    static float Open(Visor.Pattern kind, float across) {
      // Distance from the middle, 0 to 0.5, so every pattern is symmetric.
      var d = Mathf.Abs(across - .5f);
      switch (kind) {
        case Visor.Pattern.EyeHoles: {
          // At the very middle this is 0.7 open.
          return 1f - Bump(d, .035f) * .3f;
        }
        case Visor.Pattern.GreatHelm: {
          // A bar 0.25 open at the middle; past 0.46 from it the sides stay 0.45 open.
          return 1f - Mathf.Max(Bump(d, .06f) * .75f, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.28f, .46f, d)) * .55f);
        }
        case Visor.Pattern.FrogMouth: {
          return 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.2f, .45f, d)) * .4f;
        }
        case Visor.Pattern.Barred: {
          var b = 0f;
          // Five bars, at 1/6 to 5/6 across.
          for (var k = 0; k < 5; k++) b = Mathf.Max(b, Bump(Mathf.Abs(across - (k + 1f) / 6f), .022f));
          return 1f - b * .65f;
        }
        case Visor.Pattern.Pierced: {
          var p = 0f;
          // Eleven holes centred at (k + 0.5) / 11; between them it is 0.35 open.
          for (var k = 0; k < 11; k++) p = Mathf.Max(p, Bump(Mathf.Abs(across - (k + .5f) / 11f), .03f));
          return .35f + p * .65f;
        }
        case Visor.Pattern.Mesh: {
          // 28 ripples across, open between 0.6 and 0.9.
          return 1f - (.5f + .5f * Mathf.Cos(across * Mathf.PI * 2f * 28f)) * .3f - .1f;
        }
        default: return 1f;
      }
    }

    /// <summary>1 at the middle, easing smoothly to 0 at the half width.</summary>
    static float Bump(float distance, float halfWidth) {
      var k = Mathf.Clamp01(1f - distance / halfWidth);
      // Smoothstep: k = 0.5 gives 0.5, k = 0.25 gives about 0.16.
      return k * k * (3f - 2f * k);
    }

    void LateUpdate() {
      // The local player may have changed: look both up again.
      if (LocalBinding.Changed(ref _localSeen)) { _player = null; _camera = null; }
      if (_player == null) _player = PlayerMovement.Find();
      if (_camera == null) _camera = UnityEngine.Camera.main;

      Visor.Unheard();
      // A cone of 359 degrees or more counts as no slit, so only growth or smoke can turn the
      // visor on.
      var cone = Visor.PlayerCone >= 359f ? 0f : Visor.PlayerShut;

      // The reach.
      var footing = _player != null && _player.IsAlive ? _player.Footing : null;
      var grown = footing != null ? footing.Overgrown : 0f;
      var predicament = _player != null && _player.IsAlive ? Firearms.PowderSmoke.At(Aiming.CenterMass(_player)) : 0f;
      // Whichever is stronger picks the tint; a tie goes to the growth.
      var inTheSmoke = predicament > grown;
      // Eased, so tint and darkness blend across rather than jump.
      _smoky = Core.Smooth.Damp(_smoky, inTheSmoke ? 1f : 0f, grownSettle, Time.deltaTime);
      var target = Mathf.Max(grown, predicament);

      _grown = Core.Smooth.Damp(_grown, target, grownSettle, Time.deltaTime);
      // Here footing is never null: out of the smoke, target above 0 means grown above 0, which
      // needs a footing.
      if (target > 0f) _grownReach = Core.Smooth.Damp(_grownReach, inTheSmoke ? Mathf.Lerp(viewInSmoke.x, viewInSmoke.y, predicament) : footing.ViewReach, grownSettle, Time.deltaTime);

      // The eased amount only nears zero, hence the small thresholds; the global flag goes to 0
      // along with the renderer.
      if (_player == null || _camera == null || (cone <= .001f && _grown <= .005f)) { _renderer.enabled = false; Shader.SetGlobalFloat(OnId, 0f); return; }
      Shader.SetGlobalFloat(OnId, 1f);

      // The panel scaled up to the camera, so it covers the whole screen.
      var size = _camera.orthographicSize * 2f * Mathf.Max(_camera.aspect, 1f) * 1.5f;
      var p = _camera.transform.position;
      // Only the camera's x and y are followed; the panel is never rotated.
      transform.SetPositionAndRotation(new Vector3(p.x, p.y, 0f), Quaternion.identity);
      transform.localScale = new Vector3(size, size, 1f);

      var eye = Aiming.CenterMass(_player);
      var gaze = Visor.PlayerGaze;
      _material.SetVector(EyeId, new Vector4(eye.x, eye.y, gaze.x, gaze.y));
      var feel = Visor.PlayerFeel;
      _material.SetVector(ConeId, new Vector4(Visor.PlayerCone * .5f, innerFade * feel.Smear, outerFade * feel.Smear, waver));
      // Each fade ends at least 0.01 past its start so the span is never zero; a reach of 0 sends
      // 0 for both.
      _material.SetVector(NearId, new Vector4(near, Mathf.Max(near + .01f, nearFade), reach, reach > 0f ? Mathf.Max(reach + .01f, reachFade) : 0f));
      // Darkness is never scaled below half, whatever the feel.
      _material.SetVector(LookId, new Vector4(cone, blur * feel.Smear, Mathf.Clamp01(grey * feel.Grey), Mathf.Clamp01(darkness * Mathf.Max(feel.Dark, .5f))));
      _material.SetColor(TintId, tint);
      var pattern = Visor.PlayerPattern;
      // A pattern texture from Visor wins; otherwise the built strip for its kind.
      _material.SetTexture(PatternId, pattern != null ? pattern : Made(Visor.PlayerKind));
      _material.SetVector(MaskId, new Vector4(Visor.PlayerPatternStrength, 0f, 0f, 0f));
      // Eased amount times 1.5, so full strength comes at two thirds of the way in.
      _material.SetVector(GrownId, new Vector4(_grownReach, _grownReach + grownFade, Mathf.Clamp01(_grown * 1.5f), Mathf.Lerp(grownDarkness, smokeDarkness, _smoky)));
      _material.SetColor(GrownTintId, Color.Lerp(grownTint, smokeTint, _smoky));
      _renderer.enabled = true;
    }
  }
}

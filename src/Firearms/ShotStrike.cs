using UnityEngine;

namespace Firearms {
  // What a shot does where it lands: a little burst of light that dies in under half a second, a few
  // sparks, and on the ground a scorch mark that stays a while.
  public class ShotStrike : MonoBehaviour {
    /// <summary>
    /// Every spark lasts between 0.18 seconds and this, so all of them have ended by the time the
    /// strike destroys itself at this age.
    /// </summary>
    const float Life = 0.45f;
    /// <summary>
    /// Over this time the burst grows from 0.6 to 1.3 of its size and fades out. At 0.07 seconds it
    /// is 0.95 of its size at half alpha.
    /// </summary>
    const float BurstTime = 0.14f;
    const float Gravity = 9f;
    // A scorch stays this long, then fades.
    const int ScorchStays = 8;
    /// <summary>
    /// Seconds of fading after ScorchStays, so a scorch is gone 11 seconds after it lands.
    /// </summary>
    const int ScorchFades = 3;

    struct Spark {
      public SpriteRenderer Drawn;
      public Vector2 At;
      public Vector2 Velocity;
      public float Lasts;
    }

    static Sprite _pixel;
    static Sprite _burst;
    static Sprite _scorch;

    SpriteRenderer _burstDrawn;
    Spark[] _sparks;
    Color _colour;
    Color _core;
    float _size;
    float _age;

    // A headless server's shots land as well as anyone's, but nothing it builds is ever looked at.
    public static void At(ShotLook look, Vector2 point, Vector2 back, bool onGround) {
      if (look == null || Core.Headless.Active) return;

      if (look.scorch && onGround) Scorch(point);
      // The scorch is laid first, so a look with no burst and no sparks still marks the ground.
      if (look.burst <= 0f && look.sparks <= 0) return;

      var burst = new GameObject("Shot strike");
      burst.transform.position = new Vector3(point.x, point.y, 0f);
      ShotStrike strike = burst.AddComponent<ShotStrike>();
      // A back shorter than 0.01 gives no usable direction, so the sparks fan around straight up
      // instead.
      strike.Begin(look, back.sqrMagnitude > 0.0001f ? back.normalized : Vector2.up);
    }

    void Begin(ShotLook look, Vector2 back) {
      _colour = look.colour;
      _core = look.core;
      _size = look.burst;

      if (_size > 0f) {
        _burstDrawn = Part("Burst", BurstSprite(), 32002, look.glow);
        // Starts at 0.6, the same scale Update lerps from at age zero, so the first frame doesn't
        // jump.
        _burstDrawn.transform.localScale = Vector3.one * (_size * 0.6f);
      }

      // A negative count would throw on the array, and the cap keeps any look to 32 renderers.
      int many = Mathf.Clamp(look.sparks, 0, 32);
      _sparks = new Spark[many];
      for (int i = 0; i < many; i++) {
        // A fan of directions a little each side of back, with a kick upward before gravity
        // takes them.
        Vector2 direction = (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(-70f, 70f)) *
          (Vector3)back);
        _sparks[i] = new Spark {
          Drawn = Part("Spark", Pixel(), 32002, look.glow),
          Velocity = direction * Random.Range(1.5f, 4.5f) + Vector2.up * Random.Range(0.5f, 2f),
          Lasts = Random.Range(0.18f, Life)
        };
      }
    }

    SpriteRenderer Part(string name, Sprite sprite, int order, bool glow) {
      var part = new GameObject(name);
      part.transform.SetParent(transform, false);
      var drawn = part.AddComponent<SpriteRenderer>();
      drawn.sprite = sprite;
      if (glow) {
        drawn.sharedMaterial = ShotLook.Unlit;
        drawn.sortingLayerName = "Effects";
      }
      drawn.sortingOrder = order;
      return drawn;
    }

    void Update() {
      float delta = Time.deltaTime;
      _age += delta;

      // The burst starts as the core and cools into the surface colour as it goes out.
      if (_burstDrawn != null) {
        float alive = Mathf.Clamp01(_age / BurstTime);
        _burstDrawn.transform.localScale = Vector3.one * (_size * Mathf.Lerp(0.6f, 1.3f, alive));
        Color colour = Color.Lerp(_core, _colour, alive);
        colour.a = 1f - alive;
        _burstDrawn.color = colour;
        _burstDrawn.enabled = alive < 1f;
      }

      for (int i = 0; i < _sparks.Length; i++) {
        ref Spark spark = ref _sparks[i];
        // Velocity takes gravity before it moves the spark. At starts at zero, which is the
        // strike's own position.
        spark.Velocity += Vector2.down * (Gravity * delta);
        spark.At += spark.Velocity * delta;
        float alive = Mathf.Clamp01(_age / spark.Lasts);
        // 40 steps a unit matches the 40 pixels per unit of these sprites. For example, 0.337
        // becomes 13.48, rounds to 13, and ends at 0.325.
        spark.Drawn.transform.localPosition = new Vector3(Snap(spark.At.x), Snap(spark.At.y), 0f);
        // White hot for a fraction of its life, then the metal's own colour, cooling away.
        Color colour = Color.Lerp(_core, _colour, alive * 1.5f);
        // Squared, so a spark stays bright early on: at half its life the alpha is still 0.75.
        colour.a = 1f - alive * alive;
        spark.Drawn.color = colour;
        spark.Drawn.enabled = alive < 1f;
      }

      // Only the strike and its children go; a scorch lives on its own object.
      if (_age >= Life) Destroy(gameObject);
    }

    // Moving by whole pixels is what keeps a spark from smearing into the wall around it.
    static float Snap(float v) => Mathf.Round(v * 40f) / 40f;

    // A scorch on an object of its own, so destroying the strike doesn't take it: it stays, then
    // fades and goes.
    internal static void Scorch(Vector2 point) {
      var scorch = new GameObject("Scorch");
      scorch.transform.position = new Vector3(point.x, point.y, 0f);
      var drawn = scorch.AddComponent<SpriteRenderer>();
      drawn.sprite = ScorchSprite();
      drawn.sortingLayerName = "GroundClutter";
      drawn.sortingOrder = -50;
      drawn.flipX = Random.value < 0.5f;

      var cooling = scorch.AddComponent<ShotScorch>();
      // The whole seconds become float seconds in ShotScorch.
      cooling.Begin(drawn, ScorchStays, ScorchFades);
    }

    // One white pixel, shared by every spark and tinted per spark. Hidden, so no scene saves or
    // destroys it.
    static Sprite Pixel() {
      if (_pixel != null) return _pixel;
      var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) {
        filterMode = FilterMode.Point,
        hideFlags = HideFlags.HideAndDontSave
      };
      texture.SetPixel(0, 0, Color.white);
      // No longer readable once applied, so this pixel can't be painted again.
      texture.Apply(false, true);
      // 40 pixels per unit, the same scale Snap rounds to.
      _pixel = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 40f);
      _pixel.hideFlags = HideFlags.HideAndDontSave;
      return _pixel;
    }

    // The burst, drawn as pixel art: a star with a white-hot centre.
    public static Sprite BurstSprite() {
      if (_burst != null) return _burst;
      Texture2D texture = BurstPixels();
      texture.hideFlags = HideFlags.HideAndDontSave;
      _burst = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
        new Vector2(0.5f, 0.5f), 40f);
      _burst.hideFlags = HideFlags.HideAndDontSave;
      return _burst;
    }

    // The burst's pixels on their own.
    public static Texture2D BurstPixels() => Paint(new[] {
      "....#....",
      ".#..#..#.",
      "..#.#.#..",
      "...###...",
      "####@####",
      "...###...",
      "..#.#.#..",
      ".#..#..#.",
      "....#...."
    }, c => c == '@' ? Color.white :
      c == '#' ? new Color(1f, 1f, 1f, 0.85f) : Color.clear);

    // The scorch mark: a ragged roundish hole with the blackest part in its middle.
    public static Sprite ScorchSprite() {
      if (_scorch != null) return _scorch;
      Texture2D texture = ScorchPixels();
      texture.hideFlags = HideFlags.HideAndDontSave;
      _scorch = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
        new Vector2(0.5f, 0.5f), 40f);
      _scorch.hideFlags = HideFlags.HideAndDontSave;
      return _scorch;
    }

    public static Texture2D ScorchPixels() => Paint(new[] {
      "...o.oo....",
      ".ooOOOOoo..",
      "oOO@@@@OOo.",
      ".oOO@@OOOoo",
      "..ooOOoo.o."
    }, c => c switch {
      '@' => new Color(0.07f, 0.05f, 0.04f, 0.85f),
      'O' => new Color(0.12f, 0.09f, 0.07f, 0.7f),
      'o' => new Color(0.18f, 0.14f, 0.1f, 0.45f),
      _ => Color.clear
    });

    // The first row is the top of the picture, which is not where Unity says a texture starts:
    // hence the flip.
    static Texture2D Paint(string[] art, System.Func<char, Color> colour) {
      // Every row must be as long as the first, or indexing the row throws.
      int width = art[0].Length;
      int height = art.Length;
      var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) {
        filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
      };
      for (int y = 0; y < height; y++) {
        for (int x = 0; x < width; x++) {
          // With 9 rows, row 0 of the art lands on texture row 8.
          texture.SetPixel(x, height - 1 - y, colour(art[y][x]));
        }
      }
      // Left readable. Each call builds a new texture, and whoever calls owns it.
      texture.Apply(false);
      return texture;
    }
  }

  // The mark a strike leaves: visible at once, left alone a while, then faded out and gone.
  public class ShotScorch : MonoBehaviour {
    SpriteRenderer _drawn;
    float _stays;
    float _fades;
    float _age;
    Color _was;

    public void Begin(SpriteRenderer drawn, float stays, float fades) {
      _drawn = drawn;
      _stays = stays;
      _fades = fades;
      _was = drawn.color;
    }

    void Update() {
      _age += Time.deltaTime;
      // Before then the colour is left exactly as it started.
      if (_age < _stays) return;

      // With 8 to stay and 3 to fade, at 9.5 seconds alive is 0.5 and the alpha is half its start.
      float alive = (_age - _stays) / _fades;
      if (alive >= 1f) {
        Destroy(gameObject);
        return;
      }
      Color colour = _was;
      // Scales the starting alpha rather than replacing it, so a mark that starts faint fades from
      // faint.
      colour.a *= 1f - alive;
      _drawn.color = colour;
    }
  }
}

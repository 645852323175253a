using UnityEngine;


namespace World {
  using Camera = UnityEngine.Camera;
  /// <summary>
  /// The snow on and around the camera, and nothing else.
  /// </summary>
  /// <remarks>
  /// One particle layer: a box emitter over the view, cast down and across so that, falling and
  /// meandering, a flake moves diagonally over the screen. The amount comes from conditions and
  /// falls to zero as they stop.
  /// </remarks>
  class SnowFall {
    const float PixelsPerUnit = 32f;

    readonly WeatherSystem _settings;
    readonly ParticleSystem _flakes;


    public SnowFall(WeatherSystem settings, Transform parent) {
      _settings = settings;

      var holder = new GameObject("Snowflakes");
      holder.transform.SetParent(parent, false);
      _flakes = holder.AddComponent<ParticleSystem>();

      SetUp(holder);
    }

      
    void SetUp(GameObject holder) {
      // A new particle system starts playing on its own, so it is stopped and emptied while it is
      // set up, and started again at the end.
      _flakes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

      var main                = _flakes.main;
      main.loop               = true;
      // Flakes start still, and all their motion comes from the drift and the noise set below.
      main.startSpeed         = 0f;
      main.startLifetime      = new ParticleSystem.MinMaxCurve(3f, 5f);
      // A flake is one to two pixels.
      main.startSize          = new ParticleSystem.MinMaxCurve(1f / PixelsPerUnit, 2f / PixelsPerUnit);
      main.startColor         = _settings.snowColor;
      // Past this many live flakes, no more are made until some die.
      main.maxParticles       = 4000;
      // In world space, so the flakes do not move along with the camera.
      main.simulationSpace    = ParticleSystemSimulationSpace.World;

      var shape               = _flakes.shape;
      shape.enabled           = true;
      shape.shapeType         = ParticleSystemShapeType.Box;

      var drift                    = _flakes.velocityOverLifetime;
      drift.enabled                = true;
      drift.space                  = ParticleSystemSimulationSpace.World;

      var noise               = _flakes.noise;
      noise.enabled           = true;
      noise.strength          = 0.35f;
      noise.frequency         = 0.6f;
      noise.scrollSpeed       = 0.3f;

      // Fade in at the start and out at the end, so a flake comes and goes rather than popping.
      var fade                     = _flakes.colorOverLifetime;
      fade.enabled                 = true;
      var g                        = new Gradient();
      g.SetKeys(new[] {
        new GradientColorKey(Color.white, 0f),
        new GradientColorKey(Color.white, 1f),
      },
      new[] {
        new GradientAlphaKey(0f, 0f),
        new GradientAlphaKey(1f, 0.1f),
        new GradientAlphaKey(1f, 0.85f),
        new GradientAlphaKey(0f, 1f),
      });
      fade.color                   = g;

      // A single white pixel, drawn as the flake.
      var pixel                    = new Texture2D(1, 1, TextureFormat.RGBA32, false) {
        filterMode                 = FilterMode.Point,
        hideFlags                  = HideFlags.HideAndDontSave,
      };
      pixel.SetPixel(0, 0, Color.white);
      pixel.Apply();

      // Uses the built-in sprite shader where the 2D one is not found.
      var shader                  = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default") ?? Shader.Find("Sprites/Default");
      var renderer                = holder.GetComponent<ParticleSystemRenderer>();
      renderer.sharedMaterial     = new Material(shader) { name = "Snowflake", mainTexture = pixel };
      renderer.renderMode         = ParticleSystemRenderMode.Billboard;
      renderer.sortingLayerName   = _settings.rainSortingLayer;
      renderer.sortingOrder       = _settings.rainSortingOrder;

      _flakes.Play(false);
    }
      

    /// <summary>Puts the flakes over the camera and sets how many there are and how they go.</summary>
    public void Tick(Camera view, float falling, float wind, float shown) {
      // The particle system may have been destroyed along with its holder.
      if (_flakes == null || view == null) return;

      var half      = view.orthographicSize;
      var across    = half * view.aspect;
      var centre    = view.transform.position;

      var push      = wind * _settings.snowWindPush;

      // Shifted up and against the wind, so the flakes drift across the view as they fall.
      _flakes.transform.position    = new Vector3(centre.x - push * 4f * 0.5f, centre.y + _settings.snowFallSpeed * 4f * 0.5f, 0f);

      // A little past where the camera can see, so a flake does not pop in at its edge.
      var shape                     = _flakes.shape;
      // At orthographicSize 5 and aspect 16:9, the box is about 21.8 by 14 units.
      shape.scale                   = new Vector3(across * 2f + 4f, half * 2f + 4f, 1f);

      var drift                     = _flakes.velocityOverLifetime;
      drift.x                       = new ParticleSystem.MinMaxCurve(push);
      drift.y                       = new ParticleSystem.MinMaxCurve(-_settings.snowFallSpeed);
      drift.z                       = new ParticleSystem.MinMaxCurve(0f);

      // The rate scales with the area of the view, so the density stays the same at any zoom.
      var spawn                     = _flakes.emission;
      // Where across times half is 56, the rate is maxSnow times falling times shown. At size 5
      // and 16:9 that product is 44.4, so the rate is about 0.79 of it. Zero falling or shown
      // stops new flakes.
      spawn.rateOverTime              = _settings.maxSnow * falling * shown * (across * half / 56f);
    }
  }

}

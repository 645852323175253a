using UnityEngine;

namespace World
{
    using Camera = UnityEngine.Camera;
    /// Falling rain around the camera, with rings and droplets splashing out
    /// where the drops end. A splash that turns out to be behind a wall is
    /// removed the first time it is looked at, and a ring that lands on a roof
    /// top is laid along the slope of that top.
    internal class RainEffect
    {
        private readonly WeatherSystem _settings;
        private ParticleSystem _drops;
        private ParticleSystem _rings;
        private ParticleSystem _droplets;

        // Rain rate is set per square unit so a wider view carries proportionally more.
        private const float ReferenceArea = 56f;

        // How many new particles one frame may test against the height volumes.
        // Particles past this are removed rather than tested.
        private const int LooksPerFrame = 48;
        /// <summary>
        /// Counts the tests made in the frame named by _lookFrame. Both Cull calls share it, so
        /// rings, culled first, can use the whole budget and leave droplets none.
        /// </summary>
        private int _looks;
        private int _lookFrame;

        /// <summary>
        /// Shared by Cull and Fade. It grows to the next power of two when a system holds more
        /// particles, and never shrinks.
        /// </summary>
        private ParticleSystem.Particle[] _buffer = new ParticleSystem.Particle[256];

        // How much of the effect the fade asked for, so a repeat can be skipped.
        private float _shown = 1f;

        // One look is enough for each particle.
        private readonly System.Collections.Generic.HashSet<uint> _looked = new System.Collections.Generic.HashSet<uint>();

        public RainEffect(WeatherSystem settings, Transform parent)
        {
            _settings = settings;

            Material drop = MakeMaterial(DropTexture(), settings.rainLit, "Rain Drop", false);
            Material ring = MakeMaterial(RingTexture(), settings.rainLit, "Rain Ring", true);
            Material splash = MakeMaterial(DotTexture(), settings.rainLit, "Rain Droplet", true);

            _drops = MakeSystem("Rain", parent, drop, settings.rainSortingLayer, settings.rainSortingOrder);
            // Parented under the drops' object, so destroying it in Destroy takes the splashes
            // too. One step lower in sorting order, so splashes draw beneath the falling drops.
            _rings = MakeSystem("Rain Splash Rings", _drops.transform, ring, settings.rainSortingLayer, settings.rainSortingOrder - 1);
            _droplets = MakeSystem("Rain Splash Droplets", _drops.transform, splash, settings.rainSortingLayer, settings.rainSortingOrder - 1);

            // This must follow creating _rings and _droplets, because SetUpDrops hands them to the
            // drops as death sub-emitters.
            SetUpDrops();
            SetUpRings();
            SetUpDroplets();
            // Only the drops play. Rings and droplets emit through those sub-emitters when a drop
            // dies.
            _drops.Play(false);
        }

        /// <summary>Move the effect to follow the camera and set how hard it rains.</summary>
        public void Tick(Camera view, float rain, float wind, float shown)
        {
            if (_drops == null || view == null)
            {
                return;
            }

            float tall = view.orthographicSize;
            float wide = tall * view.aspect;
            Vector3 around = view.transform.position;

            // Upwind and above the view by as far as a drop travels in an average
            // lifetime, so the drops end up over what is seen.
            float held = (_settings.rainFallTime.x + _settings.rainFallTime.y) * 0.5f;
            float push = wind * _settings.rainWindPush;
            // For example, a fall time of 0.6 to 1.0 gives held 0.8. With wind 1, rainWindPush 2
            // and rainFallSpeed 10, the emitter sits 1.6 left of and 8 above the camera.
            _drops.transform.position = new Vector3(around.x - push * held, around.y + _settings.rainFallSpeed * held, 0f);

            // The region covers the view with a margin.
            var region = _drops.shape;
            // With orthographicSize 5 and aspect 1.6 the box is 19 by 13, a 1.5 margin past each
            // edge of the 16 by 10 view.
            region.scale = new Vector3(wide * 2f + 3f, tall * 2f + 3f, 1f);

            // Falling, and pushed sideways by the wind.
            var driven = _drops.velocityOverLifetime;
            driven.x = new ParticleSystem.MinMaxCurve(push);
            driven.y = new ParticleSystem.MinMaxCurve(-_settings.rainFallSpeed);
            driven.z = new ParticleSystem.MinMaxCurve(0f);

            var count = _drops.emission;
            // wide * tall is a quarter of the view's area, so a 16 by 10 view gives 8 * 5 / 56,
            // about 0.71 of maxRain. Zero rain or shown stops new drops.
            count.rateOverTime = _settings.maxRain * rain * shown * (wide * tall / ReferenceArea);

            // Show runs before the culls so that, when it clears the effect, they find nothing
            // left to test.
            Show(shown);

            // Splashes behind walls go; rings on roof tops are laid along them.
            Cull(_rings, true);
            Cull(_droplets, false);
        }

        /// <summary>Lay a ring along the slope of the top it landed on</summary>
        private static void Lay(ref ParticleSystem.Particle ring, Vector2 slope)
        {
            // A slope shorter than 0.02 leaves the ring flat as emitted.
            if (slope.sqrMagnitude < 0.0004f)
            {
                return;
            }

            Vector3 size = ring.startSize3D;
            float across = Mathf.Max(0.0001f, size.x);
            // thin is the ring's height over its width. across is floored so a zero width cannot
            // divide by zero.
            float thin = size.y / across;

            // The ring's axes once tilted by the slope: the square roots of the
            // eigenvalues of the symmetric matrix [a c; c b] give its size across
            // and down.
            float sx = 1f, sy = slope.x, sz = thin + slope.y;
            // The tilt sends the ring's across axis to (1, slope.x) and its down axis to (0, thin
            // + slope.y); [a c; c b] is that map times its transpose. For example, thin 0.6 and
            // slope (0.5, 0) give a 1, c 0.5, b 0.61 and d about 1.073, so across2d is about
            // 1.158, down2d about 0.518 and turn about 34.3 degrees.
            float a = sx * sx, c = sx * sy;
            float b = sy * sy + sz * sz;
            float d = Mathf.Sqrt((a - b) * (a - b) + 4f * c * c);
            // Max(0) keeps rounding from passing a slightly negative value to Sqrt.
            float across2d = Mathf.Sqrt(Mathf.Max(0f, (a + b + d) * 0.5f));
            float down2d = Mathf.Sqrt(Mathf.Max(0f, (a + b - d) * 0.5f));

            // The angle of the long axis from straight across.
            float turn = 0.5f * Mathf.Atan2(2f * c, a - b) * Mathf.Rad2Deg;

            // Both axes are scaled back by the original width. The height stays at least 0.05 of
            // it, so a steep top does not flatten a ring to nothing.
            ring.startSize3D = new Vector3(across * across2d, across * Mathf.Max(down2d, 0.05f), size.z);
            ring.rotation = -turn;
        }

        /// <summary>
        /// Remove the new particles in a system that are seen against the side
        /// of a height volume. `lay` tilts one landing on a top to the top's surface.
        /// </summary>
        private void Cull(ParticleSystem system, bool lay)
        {
            // Bounds the set. Clearing can let a seed be looked at again, but only while its
            // particle is still inside the age window below.
            if (_looked.Count > 4096)
            {
                _looked.Clear();
            }

            // The budget resets once per frame, not once per call.
            if (_lookFrame != Time.frameCount)
            {
                _lookFrame = Time.frameCount;
                _looks = 0;
            }

            int count = system.particleCount;
            if (count == 0)
            {
                return;
            }

            if (_buffer.Length < count)
            {
                _buffer = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(count)];
            }

            count = system.GetParticles(_buffer);

            // Only particles born within the last few frames are tested.
            float moved = Mathf.Min(Time.deltaTime * 2.5f, 0.1f) + 0.001f;
            // moved is about 0.043 s at 60 frames a second (0.0167 * 2.5 + 0.001), and 0.101 s at
            // 25 frames a second or fewer, where the cap takes over. spent records whether any
            // particle must be written back.
            bool spent = false;
            for (int i = 0; i < count; i++)
            {
                // This is a struct copy, so changes count only once stored back in _buffer and
                // passed to SetParticles. The age test runs before Add, so older particles never
                // enter _looked.
                ParticleSystem.Particle particle = _buffer[i];

                // Older particles and ones already tested are left as they are.
                if (particle.startLifetime - particle.remainingLifetime > moved || !_looked.Add(particle.randomSeed))
                {
                    continue;
                }

                // Past the budget a particle is removed rather than tested.
                if (_looks++ >= LooksPerFrame)
                {
                    // _looks counts from zero, so the first 48 new particles in a frame are tested
                    // and the rest are removed. Zero lifetime ends the particle, and zero size
                    // hides it too.
                    particle.remainingLifetime = 0f;
                    particle.startSize = 0f;
                    _buffer[i] = particle;
                    spent = true;
                    continue;
                }

                // Seen against a side it is behind a wall and goes; on a top it
                // may be laid along the slope.
                var reach = WorldLight.HeightVolume.SeenAt(particle.position, out WorldLight.HeightVolume top, out Vector2 local);
                // top and local are read only when the particle is seen on a top.
                if (reach == WorldLight.HeightVolume.Seen.Side)
                {
                    particle.remainingLifetime = 0f;
                    particle.startSize = 0f;
                    _buffer[i] = particle;
                    spent = true;
                    continue;
                }

                // Only rings are laid; droplets are only culled.
                if (lay && reach == WorldLight.HeightVolume.Seen.Top && top != null)
                {
                    Lay(ref particle, top.SlopeAt(local));
                    _buffer[i] = particle;
                    spent = true;
                }
            }

            // Nothing is written back when no particle changed.
            if (spent)
            {
                system.SetParticles(_buffer, count);
            }
        }

        /// <summary>Remove the rain entirely</summary>
        public void Destroy()
        {
            if (_drops != null)
            {
                Object.Destroy(_drops.gameObject);
            }
        }

        /// <summary>Clear when it has faded out, and keep the colours faded in step with it</summary>
        private void Show(float shown)
        {
            // The comparison is with the last applied value, so a slow fade still applies once it
            // has drifted 0.001 from it.
            if (Mathf.Abs(shown - _shown) < 0.001f)
            {
                return;
            }

            _shown = shown;
            if (shown <= 0.001f)
            {
                // Off is off: clear the effect rather than waiting for the
                // particles it already had to run out of their lifetime.
                _drops.Clear(true);
                // Clear(true) also clears the rings and droplets beneath the drops. At this level
                // of shown, the emission rate set in Tick is already near zero.
                return;
            }

            Fade(_drops, _settings.rainColor, shown);
            Fade(_rings, _settings.splashColor, shown);
            Fade(_droplets, _settings.splashColor, shown);
        }

        /// <summary>Scale every particle in a system's colour, so the fade is felt at once</summary>
        private void Fade(ParticleSystem system, Color color, float shown)
        {
            color.a *= shown;
            var main = system.main;
            // color is a copy, so the settings are unchanged. startColor covers particles yet to
            // be born, and the loop below covers the live ones.
            main.startColor = color;

            int count = system.particleCount;
            if (count == 0)
            {
                return;
            }

            if (_buffer.Length < count)
            {
                _buffer = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(count)];
            }

            count = system.GetParticles(_buffer);
            Color32 tint = color;
            for (int i = 0; i < count; i++)
            {
                // This replaces each live particle's colour. The colour-over-lifetime alpha still
                // multiplies on top.
                _buffer[i].startColor = tint;
            }

            system.SetParticles(_buffer, count);
        }

        private void SetUpDrops()
        {
            var main = _drops.main;
            main.loop = true;
            // Tick averages these same two ends to place the emitter.
            main.startLifetime = new ParticleSystem.MinMaxCurve(_settings.rainFallTime.x, _settings.rainFallTime.y);

            // A little spread in size so the rain is not a uniform sheet.
            main.startSize = new ParticleSystem.MinMaxCurve(_settings.rainDropSize * 0.8f, _settings.rainDropSize * 1.2f);

            main.startColor = _settings.rainColor;
            // Past this cap no drops are emitted, however high the rate.
            main.maxParticles = 5000;

            var shape = _drops.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;

            // Falling - the speeds are set every frame in Tick.
            var drops = _drops.velocityOverLifetime;
            drops.enabled = true;
            drops.space = ParticleSystemSimulationSpace.World;

            // Fades in over the start of its life, so a drop does not pop in.
            // Keys are the lifetime at which each alpha is reached.
            var drops2 = _drops.colorOverLifetime;
            drops2.enabled = true;
            // Alpha is 0 at birth, full by 15% of the lifetime, and held until death.
            drops2.color = Fading(new float[] { 0f, 0.15f, 1f }, new float[] { 0f, 1f, 1f });

            var renderer = _drops.GetComponent<ParticleSystemRenderer>();
            // Stretch draws each drop along its velocity, so the wind slants the streaks. For the
            // scale below, a streak of 0.6 at fall speed 12 gives 0.05, and a fall speed under 1
            // counts as 1.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 1.5f;

            // Relative to the fall speed, so a streak comes out the set length.
            renderer.velocityScale = _settings.rainStreakLength / Mathf.Max(1f, _settings.rainFallSpeed);

            var splash = _drops.subEmitters;
            splash.enabled = true;
            // Each drop's death starts a ring with chance splashChance and droplets with 0.6 of
            // that. At 0.5, half the drops ring and 30% throw droplets.
            splash.AddSubEmitter(_rings, ParticleSystemSubEmitterType.Death, ParticleSystemSubEmitterProperties.InheritNothing, _settings.splashChance);
            splash.AddSubEmitter(_droplets, ParticleSystemSubEmitterType.Death, ParticleSystemSubEmitterProperties.InheritNothing, _settings.splashChance * 0.6f);
        }

        private void SetUpRings()
        {
            float max = _settings.splashSize;

            var main = _rings.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.4f);

            // Wider than tall, so a ring reads as lying on the ground.
            main.startSize3D = true;
            // Lay reads these back through startSize3D. Height over width here runs from 0.375 to
            // about 1.07 before any tilt.
            main.startSizeX = new ParticleSystem.MinMaxCurve(max * 0.7f, max * 1.2f);
            main.startSizeY = new ParticleSystem.MinMaxCurve(max * 0.45f, max * 0.75f);
            main.startSizeZ = 1f;

            main.startColor = _settings.splashColor;
            main.maxParticles = 2000;
            var source = _rings.emission;
            // One ring per trigger; this burst is the only way the system emits.
            source.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });

            // A ring starts small, grows quickly and then slows.
            var stretch = _rings.sizeOverLifetime;
            stretch.enabled = true;
            // A ring starts at 15% of its start size with slope 3 and eases to full size with
            // slope 0.
            stretch.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.15f, 3f, 3f),
                new Keyframe(1f, 1f, 0f, 0f)));

            // And fades out as it grows.
            var fade = _rings.colorOverLifetime;
            fade.enabled = true;
            // Alpha goes from 1 to 0.7 over the first 30%, then down to 0 at death.
            fade.color = Fading(new float[] { 0f, 0.3f, 1f }, new float[] { 1f, 0.7f, 0f });
        }

        /// <summary>The small blobs that splash out from a landing.</summary>
        private void SetUpDroplets()
        {
            float max = _settings.splashSize;

            var main = _droplets.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(max * 0.1f, max * 0.16f);
            main.startColor = _settings.splashColor;

            // Under gravity, so a blob rises with the speed it is given and comes
            // back down.
            main.gravityModifier = 1f;
            main.maxParticles = 3000;

            var burst = _droplets.emission;
            // Two to four droplets per landing.
            burst.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)2, 4) });

            var splash = _droplets.velocityOverLifetime;
            splash.enabled = true;
            splash.space = ParticleSystemSimulationSpace.World;

            // Out and up, so each blob reads as a splash from where it landed.
            splash.x = new ParticleSystem.MinMaxCurve(-1.4f, 1.4f);
            splash.y = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
            splash.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var shrink = _droplets.sizeOverLifetime;
            shrink.enabled = true;
            // A droplet shrinks linearly to 40% of its start size.
            shrink.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.4f));
        }

        /// <summary>A stopped particle system on a new child of the parent, simulated in world space</summary>
        private ParticleSystem MakeSystem(string name, Transform parent, Material material, string layer, int order)
        {
            GameObject gameObject = new GameObject(name);
            // false keeps the local pose, so the child sits at the parent's origin.
            gameObject.transform.SetParent(parent, false);

            var system = gameObject.AddComponent<ParticleSystem>();

            // A new system starts playing on its own; stop and clear it before it
            // is set up.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var settings = system.main;
            // Without looping or a rate, a system emits only through bursts. The drops turn loop
            // back on and get their rate in Tick.
            settings.loop = false;
            settings.playOnAwake = false;
            settings.startSpeed = 0f;
            settings.simulationSpace = ParticleSystemSimulationSpace.World;

            var burst = system.emission;
            burst.rateOverTime = 0f;

            var shape = system.shape;
            // With no shape, sub-emitted particles start at the dying drop. The drops enable a box
            // again.
            shape.enabled = false;

            var renderer = gameObject.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            renderer.sortingLayerName = layer;
            renderer.sortingOrder = order;
            return system;
        }

        /// <summary>A colour that is only its alpha, fading at the given lifetimes</summary>
        private static ParticleSystem.MinMaxGradient Fading(float[] times, float[] alphas)
        {
            // alphas needs at least as many entries as times.
            var alpha = new GradientAlphaKey[times.Length];
            for (int i = 0; i < times.Length; i++)
            {
                alpha[i] = new GradientAlphaKey(alphas[i], times[i]);
            }

            var gradient = new Gradient();
            // White at both ends, so only the alpha changes a particle's colour.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alpha);
            return new ParticleSystem.MinMaxGradient(gradient);
        }

        /// <summary>A material for one part of the rain</summary>
        /// <remarks>
        /// Uses WorldLight's own rain shader when it is there, telling it whether
        /// this is a splash; otherwise a 2D sprite shader, lit or unlit as asked.
        /// </remarks>
        private static Material MakeMaterial(Texture2D texture, bool lit, string name, bool splash)
        {
            // Shader.Find finds only shaders that are part of the build. A null result falls
            // through to the sprite shaders.
            Shader light = Shader.Find("Hidden/WorldLight/Rain");
            if (light != null)
            {
                var myMaterial = new Material(light) { name = name, mainTexture = texture };
                // _RainPart is 1 for rings and droplets and 0 for the falling drops.
                myMaterial.SetFloat("_RainPart", splash ? 1f : 0f);
                return myMaterial;
            }

            // Without it, fall back to a sprite shader.
            var pipeline = Shader.Find(lit
                ? "Universal Render Pipeline/2D/Sprite-Lit-Default"
                : "Universal Render Pipeline/2D/Sprite-Unlit-Default");
            if (pipeline == null)
            {
                // The last resort when the URP 2D shaders are not found.
                pipeline = Shader.Find("Sprites/Default");
            }

            return new Material(pipeline) { name = name, mainTexture = texture };
        }

        /// <summary>A 4x4 faded square, so a drop is a soft point rather than a hard one</summary>
        /// <remarks>The edge rows and columns are darker and the middle two are bright, so each drop has a soft head.</remarks>
        private static Texture2D DropTexture()
        {
            var tex = NewTexture(4, FilterMode.Bilinear);
            // Alpha is the product of the row and column weights: 1 in the middle four texels, 0.2
            // along the edges and 0.04 in the corners.
            float[] weight = { 0.2f, 1f, 1f, 0.2f };
            for (int x = 0; x < 4; x++)
            {
                for (int y = 0; y < 4; y++)
                {
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, weight[x] * weight[y]));
                }
            }

            tex.Apply();
            return tex;
        }

        /// <summary>A ring, transparent in the middle, so the rings expand rather than filling</summary>
        private static Texture2D RingTexture()
        {
            const int n = 16;
            var tex = NewTexture(n, FilterMode.Point);
            // The center is 7.5, between the middle two texels.
            Vector2 center = new Vector2((n - 1) * 0.5f, (n - 1) * 0.5f);
            for (int x = 0; x < n; x++)
            {
                for (int y = 0; y < n; y++)
                {
                    float radius = Vector2.Distance(new Vector2(x, y), center);

                    // A band inside the texture's edge, clear of its corners.
                    float on = Mathf.Abs(radius - 6.3f) < 0.9f ? 1f : 0f;
                    // on is 1 for texels 5.4 to 7.2 from the center. That band lies inside the 7.5
                    // to the edge and well short of the corners, about 10.6 away.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, on));
                }
            }

            tex.Apply();
            return tex;
        }

        private static Texture2D DotTexture()
        {
            var tex = NewTexture(2, FilterMode.Point);
            for (int x = 0; x < 2; x++)
            {
                for (int y = 0; y < 2; y++)
                {
                    tex.SetPixel(x, y, Color.white);
                }
            }

            tex.Apply();
            return tex;
        }

        private static Texture2D NewTexture(int size, FilterMode filter)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = filter;
            // Clamp keeps bilinear filtering at one edge from blending in the opposite edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }
    }
}

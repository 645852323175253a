// Stand-in for Unity's ParticleSystem: its modules' settings, and a plain simulation of its particles (emission, ageing, gravity, drag, velocity); nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Particles live for real: Emit and the emission rate and bursts make them from the start
    /// settings, each frame (after LateUpdate) they age, fall by gravityModifier, slow by the
    /// limit module's drag and move by their velocity plus the velocity module's, and die when their
    /// life runs out. Get/SetParticles read and replace them. Shapes place new particles within
    /// their circle or box; noise, sub-emitters and the renderer are held only.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        private static readonly List<ParticleSystem> _systems = new List<ParticleSystem>();

        internal MainState _main = new MainState();
        internal EmissionState _emission = new EmissionState();
        internal ShapeState _shape = new ShapeState();
        internal OverLifetimeState _colorOverLifetime = new OverLifetimeState();
        internal OverLifetimeState _sizeOverLifetime = new OverLifetimeState();
        internal VelocityState _velocityOverLifetime = new VelocityState();
        internal LimitState _limitVelocity = new LimitState();
        internal NoiseState _noise = new NoiseState();
        internal SubEmitterState _subEmitters = new SubEmitterState();
        internal List<Particle> _particles = new List<Particle>();
        private bool _playing;
        private bool _emitting;
        private bool _paused;
        private float _time;
        private float _rateCarry;
        private System.Random _random = new System.Random();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public bool isPlaying
        {
            get { return _playing && !_paused; }
        }

        public bool isPaused
        {
            get { return _paused; }
        }

        public int particleCount
        {
            get { return _particles.Count; }
        }

        public float time
        {
            get { return _time; }
            set { _time = Math.Max(0f, value); }
        }

        public uint randomSeed { get; set; }

        public bool useAutoRandomSeed { get; set; } = true;

        internal override void EngineAwake()
        {
            lock (_systems)
            {
                if (!_systems.Contains(this))
                {
                    _systems.Add(this);
                }
            }
            if (_main.PlayOnAwake)
            {
                Play(false);
            }
        }

        internal override void EngineDestroy()
        {
            lock (_systems)
            {
                _systems.Remove(this);
            }
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            if (!_playing)
            {
                _time = 0f;
                _rateCarry = 0f;
                _emission.NextBurst = 0;
                if (!useAutoRandomSeed)
                {
                    _random = new System.Random((int)randomSeed);
                }
            }
            _playing = true;
            _emitting = true;
            _paused = false;
            if (withChildren)
            {
                ForChildren(s => s.Play(false));
            }
        }

        public void Stop()
        {
            Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren)
        {
            Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>Stops emitting; with StopEmittingAndClear the living particles go too. The system stops once none are left.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _emitting = false;
            _paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                _particles.Clear();
            }
            if (_particles.Count == 0)
            {
                _playing = false;
            }
            if (withChildren)
            {
                ForChildren(s => s.Stop(false, stopBehavior));
            }
        }

        public void Pause()
        {
            Pause(true);
        }

        public void Pause(bool withChildren)
        {
            _paused = true;
            if (withChildren)
            {
                ForChildren(s => s.Pause(false));
            }
        }

        public void Clear()
        {
            Clear(true);
        }

        public void Clear(bool withChildren)
        {
            _particles.Clear();
            if (withChildren)
            {
                ForChildren(s => s.Clear(false));
            }
        }

        public bool IsAlive()
        {
            return IsAlive(true);
        }

        public bool IsAlive(bool withChildren)
        {
            // The withChildren argument is ignored here, so only this system's own state counts;
            // in Unity, IsAlive(true) also reports true while any child system is alive.
            return _playing || _particles.Count > 0;
        }

        public void Simulate(float t)
        {
            Simulate(t, true, true, true);
        }

        /// <summary>
        /// Only this system is stepped, once by the whole of t, because withChildren and
        /// fixedTimeStep are ignored here; Unity also simulates child systems when withChildren is
        /// true.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart = true, bool fixedTimeStep = true)
        {
            if (restart)
            {
                _particles.Clear();
                _time = 0f;
                _playing = true;
                _emitting = true;
            }
            Step(t);
            _paused = true;
        }

        private void ForChildren(Action<ParticleSystem> action)
        {
            if (_gameObject is null)
            {
                return;
            }
            foreach (ParticleSystem child in _gameObject.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ReferenceEquals(child, this))
                {
                    action(child);
                }
            }
        }

        // ---------------------------------------------------------------- emitting

        public void Emit(int count)
        {
            for (int i = 0; i < count && _particles.Count < _main.MaxParticles; i++)
            {
                _particles.Add(Made(null));
            }
        }

        /// <summary>Emits particles with the given settings over the start settings; the system need not be playing.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && _particles.Count < _main.MaxParticles; i++)
            {
                _particles.Add(Made(emitParams));
            }
        }

        private float Next()
        {
            return (float)_random.NextDouble();
        }

        private Particle Made(EmitParams? given)
        {
            float progress = _main.Duration > 0f ? Mathf.Repeat(_time, _main.Duration) / _main.Duration : 0f;
            float lifetime = _main.StartLifetime.Evaluate(progress, Next());
            float size = _main.StartSize.Evaluate(progress, Next());
            float speed = _main.StartSpeed.Evaluate(progress, Next());
            Vector3 local = Vector3.zero;
            // With the shape module disabled, particles here start at the origin and move along
            // local +Y; Unity emits them from a point along the system's local +Z axis.
            Vector3 direction = Vector3.up;
            if (_shape.Enabled)
            {
                PlaceInShape(out local, out direction);
            }
            var particle = new Particle
            {
                position = local,
                velocity = direction * speed,
                startLifetime = lifetime,
                remainingLifetime = lifetime,
                startSize = size,
                startColor = _main.StartColor.Evaluate(progress, Next()),
                rotation = _main.StartRotation.Evaluate(progress, Next()) * Mathf.Rad2Deg,
                randomSeed = (uint)_random.Next()
            };
            if (_main.StartSize3D)
            {
                particle.startSize3D = new Vector3(_main.StartSizeX.Evaluate(progress, Next()), _main.StartSizeY.Evaluate(progress, Next()), _main.StartSizeZ.Evaluate(progress, Next()));
            }
            if (given.HasValue)
            {
                EmitParams p = given.Value;
                if (!p.applyShapeToPosition)
                {
                    particle.position = Vector3.zero;
                }
                if (p._positionSet)
                {
                    particle.position = p.applyShapeToPosition ? particle.position + p.position : p.position;
                }
                if (p._velocitySet) particle.velocity = p.velocity;
                if (p._startLifetimeSet)
                {
                    particle.startLifetime = p.startLifetime;
                    particle.remainingLifetime = p.startLifetime;
                }
                if (p._startSizeSet) particle.startSize = p.startSize;
                if (p._startSize3DSet) particle.startSize3D = p.startSize3D;
                if (p._startColorSet) particle.startColor = p.startColor;
                if (p._rotationSet) particle.rotation = p.rotation;
                if (p._angularVelocitySet) particle.angularVelocity = p.angularVelocity;
                if (p._randomSeedSet) particle.randomSeed = p.randomSeed;
                if (p._positionSet && !p.applyShapeToPosition)
                {
                    // A given position is where the particle is, in the simulation's space.
                    return particle;
                }
            }
            // Custom simulation space is treated like Local here, so positions stay untransformed;
            // Unity simulates Custom space relative to the customSimulationSpace transform.
            if (_main.SimulationSpace == ParticleSystemSimulationSpace.World && transform is not null)
            {
                particle.position = transform.TransformPoint(particle.position);
                particle.velocity = transform.TransformDirection(particle.velocity);
            }
            return particle;
        }

        private void PlaceInShape(out Vector3 position, out Vector3 direction)
        {
            float angle = Next() * Mathf.PI * 2f;
            Vector3 around = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            switch (_shape.ShapeType)
            {
                case ParticleSystemShapeType.Circle:
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                case ParticleSystemShapeType.Cone:
                {
                    // Sphere and Hemisphere place particles in a flat circle in the XY plane with
                    // directions in that plane; Unity spreads them through a 3D volume with
                    // directions in all three dimensions.
                    float reach = _shape.Radius * Mathf.Lerp(1f - _shape.RadiusThickness, 1f, Mathf.Sqrt(Next()));
                    position = Vector3.Scale(around * reach, _shape.Scale) + _shape.Position;
                    direction = _shape.ShapeType == ParticleSystemShapeType.Cone ? Vector3.up : around;
                    break;
                }
                case ParticleSystemShapeType.Box:
                case ParticleSystemShapeType.Rectangle:
                    position = Vector3.Scale(new Vector3(Next() - 0.5f, Next() - 0.5f, 0f), _shape.Scale) + _shape.Position;
                    direction = Vector3.up;
                    break;
                case ParticleSystemShapeType.SingleSidedEdge:
                    position = new Vector3((Next() * 2f - 1f) * _shape.Radius * _shape.Scale.x, 0f, 0f) + _shape.Position;
                    direction = Vector3.up;
                    break;
                default:
                    position = _shape.Position;
                    direction = around;
                    break;
            }
            if (_shape.RandomDirectionAmount > 0f)
            {
                direction = Vector3.Slerp(direction, around, _shape.RandomDirectionAmount).normalized;
            }
        }

        // ---------------------------------------------------------------- simulating

        /// <summary>Steps every live system by the frame's time (the engine's drawing calls this).</summary>
        internal static void StepAll(float deltaTime)
        {
            ParticleSystem[] systems;
            lock (_systems)
            {
                _systems.RemoveAll(s => s._destroyed);
                systems = _systems.ToArray();
            }
            foreach (ParticleSystem system in systems)
            {
                if (system._gameObject is null || !system._gameObject.activeInHierarchy || system._paused)
                {
                    continue;
                }
                try
                {
                    system.Step(system._main.UseUnscaledTime ? Time.unscaledDeltaTime : deltaTime);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void ResetAll()
        {
            lock (_systems)
            {
                _systems.Clear();
            }
        }

        private void Step(float dt)
        {
            dt *= _main.SimulationSpeed;
            if (dt <= 0f || (!_playing && _particles.Count == 0))
            {
                return;
            }
            if (_playing && _emitting)
            {
                EmitOverTime(dt);
            }
            // Gravity is fixed at 9.81 straight down on Y here, and the modifier is read once at
            // time 0 with a mid random value; Unity scales Physics.gravity, whatever its
            // direction, by the gravity modifier.
            float gravity = -9.81f * _main.GravityModifier.Evaluate(0f, 0.5f);
            float drag = _limitVelocity.Enabled ? _limitVelocity.Drag.Evaluate(0f, 0.5f) : 0f;
            // These curves are sampled once per step at time 0, so every particle gets the same
            // added velocity whatever its age; Unity evaluates velocity over lifetime along each
            // particle's normalized age.
            Vector3 extra = _velocityOverLifetime.Enabled
                ? new Vector3(_velocityOverLifetime.X.Evaluate(0f, 0.5f), _velocityOverLifetime.Y.Evaluate(0f, 0.5f), _velocityOverLifetime.Z.Evaluate(0f, 0.5f))
                : Vector3.zero;
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                Particle p = _particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f)
                {
                    _particles.RemoveAt(i);
                    continue;
                }
                p.velocity += new Vector3(0f, gravity * dt, 0f);
                if (drag > 0f)
                {
                    p.velocity *= Math.Max(0f, 1f - drag * dt);
                }
                p.position += (p.velocity + extra) * dt;
                p.rotation += p.angularVelocity * dt;
                _particles[i] = p;
            }
            _time += dt;
            if (!_main.Loop && _time >= _main.Duration)
            {
                _emitting = false;
            }
            if (!_emitting && _particles.Count == 0)
            {
                _playing = false;
            }
        }

        private void EmitOverTime(float dt)
        {
            float duration = Math.Max(0.0001f, _main.Duration);
            float progress = Mathf.Repeat(_time, duration) / duration;
            _rateCarry += _emission.Enabled ? _emission.RateOverTime.Evaluate(progress, Next()) * dt : 0f;
            int count = (int)_rateCarry;
            _rateCarry -= count;
            Emit(count);
            if (!_emission.Enabled || _emission.Bursts.Count == 0)
            {
                return;
            }
            float before = _time % duration;
            float after = before + dt;
            foreach (Burst burst in _emission.Bursts)
            {
                bool due = burst.time >= before && burst.time < after;
                if (!due && after >= duration && _main.Loop)
                {
                    due = burst.time < after - duration;
                }
                if (due && Next() <= burst.probability)
                {
                    Emit((int)burst.count.Evaluate(0f, Next()));
                }
            }
        }

        // ---------------------------------------------------------------- particles

        public int GetParticles(Particle[] particles)
        {
            return GetParticles(particles, particles?.Length ?? 0, 0);
        }

        public int GetParticles(Particle[] particles, int size)
        {
            return GetParticles(particles, size, 0);
        }

        public int GetParticles(Particle[] particles, int size, int offset)
        {
            if (particles == null)
            {
                throw new ArgumentNullException(nameof(particles));
            }
            int count = Math.Max(0, Math.Min(Math.Min(size, particles.Length), _particles.Count - offset));
            _particles.CopyTo(offset, particles, 0, count);
            return count;
        }

        public void SetParticles(Particle[] particles)
        {
            SetParticles(particles, particles?.Length ?? 0, 0);
        }

        public void SetParticles(Particle[] particles, int size)
        {
            SetParticles(particles, size, 0);
        }

        /// <summary>Replaces the living particles with the first <paramref name="size"/> given (those with no life left are dropped).</summary>
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            if (particles == null)
            {
                throw new ArgumentNullException(nameof(particles));
            }
            size = Math.Min(Math.Min(size, particles.Length), _main.MaxParticles);
            if (offset > 0)
            {
                _particles.RemoveRange(Math.Min(offset, _particles.Count), Math.Max(0, _particles.Count - offset));
            }
            else
            {
                _particles.Clear();
            }
            for (int i = 0; i < size; i++)
            {
                if (particles[i].remainingLifetime > 0f)
                {
                    _particles.Add(particles[i]);
                }
            }
            if (_particles.Count > 0 && !_playing)
            {
                _playing = true;
            }
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        Rectangle = 18,
        Sprite = 19,
        SpriteRenderer = 20
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }

    public enum ParticleSystemSubEmitterType
    {
        Birth = 0,
        Collision = 1,
        Death = 2,
        Trigger = 3,
        Manual = 4
    }

    [Flags]
    public enum ParticleSystemSubEmitterProperties
    {
        /// <summary>
        /// InheritNothing is the only flag defined here; Unity's enum also has flags for inheriting
        /// color, size, rotation, lifetime and duration.
        /// </summary>
        InheritNothing = 0
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        Mesh = 4,
        None = 5
    }

    public enum ParticleSystemSortMode
    {
        None = 0,
        Distance = 1
    }

    /// <summary>Stand-in for the particle renderer: how the particles would be drawn (held only).</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        private static Material _defaultMaterial;

        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;

        public ParticleSystemSortMode sortMode { get; set; } = ParticleSystemSortMode.None;

        public float lengthScale { get; set; } = 2f;

        public float velocityScale { get; set; }

        public Vector3 pivot { get; set; }

        public Mesh mesh { get; set; }

        public SpriteMaskInteraction maskInteraction { get; set; } = SpriteMaskInteraction.None;

        internal override Material DefaultMaterial
        {
            get
            {
                if (_defaultMaterial is null || _defaultMaterial._destroyed)
                {
                    _defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")) { name = "ParticlesUnlit" };
                }
                return _defaultMaterial;
            }
        }

        internal override bool HasContent
        {
            get
            {
                ParticleSystem system = _gameObject?.GetComponent<ParticleSystem>();
                return system is not null && system.particleCount > 0;
            }
        }

        public override Bounds bounds
        {
            get
            {
                ParticleSystem system = _gameObject?.GetComponent<ParticleSystem>();
                if (system is null || system._particles.Count == 0)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                bool world = system._main.SimulationSpace == ParticleSystemSimulationSpace.World;
                Bounds box = default;
                for (int i = 0; i < system._particles.Count; i++)
                {
                    Vector3 at = world ? system._particles[i].position : transform.TransformPoint(system._particles[i].position);
                    var one = new Bounds(at, Vector3.one * system._particles[i].startSize);
                    if (i == 0)
                    {
                        box = one;
                    }
                    else
                    {
                        box.Encapsulate(one);
                    }
                }
                return box;
            }
            // The assigned value is discarded, so bounds are always recomputed from the particles;
            // in Unity, setting Renderer.bounds overrides the computed bounds.
            set { }
        }
    }
}

// Stand-in for the ParticleSystem's modules and value types: module views over the system's settings, curves and gradients that evaluate, particles and emit settings.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        internal sealed class MainState
        {
            internal float Duration = 5f;
            internal bool Loop = true;
            internal bool Prewarm;
            internal MinMaxCurve StartDelay = 0f;
            internal MinMaxCurve StartLifetime = 5f;
            internal MinMaxCurve StartSpeed = 5f;
            internal MinMaxCurve StartSize = 1f;
            internal bool StartSize3D;
            internal MinMaxCurve StartSizeX = 1f;
            internal MinMaxCurve StartSizeY = 1f;
            internal MinMaxCurve StartSizeZ = 1f;
            internal MinMaxCurve StartRotation = 0f;
            internal MinMaxGradient StartColor = Color.white;
            internal MinMaxCurve GravityModifier = 0f;
            internal ParticleSystemSimulationSpace SimulationSpace = ParticleSystemSimulationSpace.Local;
            internal float SimulationSpeed = 1f;
            internal ParticleSystemScalingMode ScalingMode = ParticleSystemScalingMode.Local;
            internal bool PlayOnAwake = true;
            internal int MaxParticles = 1000;
            internal bool UseUnscaledTime;
            internal ParticleSystemStopAction StopAction = ParticleSystemStopAction.None;
            internal float FlipRotation;
        }

        internal sealed class EmissionState
        {
            internal bool Enabled = true;
            internal MinMaxCurve RateOverTime = 10f;
            internal MinMaxCurve RateOverDistance = 0f;
            internal List<Burst> Bursts = new List<Burst>();
            internal int NextBurst;
        }

        internal sealed class ShapeState
        {
            internal bool Enabled = true;
            internal ParticleSystemShapeType ShapeType = ParticleSystemShapeType.Cone;
            internal float Radius = 1f;
            internal float RadiusThickness = 1f;
            internal float Angle = 25f;
            internal float Arc = 360f;
            internal Vector3 Position;
            internal Vector3 Rotation;
            internal Vector3 Scale = Vector3.one;
            internal float RandomDirectionAmount;
            internal float SphericalDirectionAmount;
            internal bool AlignToDirection;
            internal Sprite Sprite;
            internal SpriteRenderer SpriteRenderer;
        }

        internal sealed class OverLifetimeState
        {
            internal bool Enabled;
            internal MinMaxGradient Color = UnityEngine.Color.white;
            internal MinMaxCurve Size = 1f;
            internal bool SeparateAxes;
            internal MinMaxCurve X = 1f;
            internal MinMaxCurve Y = 1f;
            internal MinMaxCurve Z = 1f;
        }

        internal sealed class VelocityState
        {
            internal bool Enabled;
            internal MinMaxCurve X = 0f;
            internal MinMaxCurve Y = 0f;
            internal MinMaxCurve Z = 0f;
            internal MinMaxCurve SpeedModifier = 1f;
            internal ParticleSystemSimulationSpace Space = ParticleSystemSimulationSpace.Local;
        }

        internal sealed class LimitState
        {
            internal bool Enabled;
            internal MinMaxCurve Limit = 1f;
            internal MinMaxCurve Drag = 0f;
            internal float Dampen = 1f;
            internal bool MultiplyDragByParticleSize = true;
            internal bool MultiplyDragByParticleVelocity;
        }

        internal sealed class NoiseState
        {
            internal bool Enabled;
            internal MinMaxCurve Strength = 1f;
            internal float Frequency = 0.5f;
            internal MinMaxCurve ScrollSpeed = 0f;
            internal bool Damping = true;
            internal int OctaveCount = 1;
            internal ParticleSystemNoiseQuality Quality = ParticleSystemNoiseQuality.High;
        }

        internal sealed class SubEmitterState
        {
            internal bool Enabled;
            internal List<(ParticleSystem System, ParticleSystemSubEmitterType Type, ParticleSystemSubEmitterProperties Properties, float Probability)> Entries
                = new List<(ParticleSystem, ParticleSystemSubEmitterType, ParticleSystemSubEmitterProperties, float)>();
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            private MainState S => _system._main;

            public float duration { get => S.Duration; set => S.Duration = Math.Max(0.05f, value); }
            public bool loop { get => S.Loop; set => S.Loop = value; }
            public MinMaxCurve startDelay { get => S.StartDelay; set => S.StartDelay = value; }
            public MinMaxCurve startLifetime { get => S.StartLifetime; set => S.StartLifetime = value; }
            public MinMaxCurve startSpeed { get => S.StartSpeed; set => S.StartSpeed = value; }
            public MinMaxCurve startSize { get => S.StartSize; set => S.StartSize = value; }
            public bool startSize3D { get => S.StartSize3D; set => S.StartSize3D = value; }
            public MinMaxCurve startSizeX { get => S.StartSizeX; set => S.StartSizeX = value; }
            public MinMaxCurve startSizeY { get => S.StartSizeY; set => S.StartSizeY = value; }
            public MinMaxCurve startSizeZ { get => S.StartSizeZ; set => S.StartSizeZ = value; }
            public MinMaxGradient startColor { get => S.StartColor; set => S.StartColor = value; }
            public MinMaxCurve gravityModifier { get => S.GravityModifier; set => S.GravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.SimulationSpace; set => S.SimulationSpace = value; }
            public bool playOnAwake { get => S.PlayOnAwake; set => S.PlayOnAwake = value; }
            public int maxParticles { get => S.MaxParticles; set => S.MaxParticles = Math.Max(0, value); }
            public bool useUnscaledTime { get => S.UseUnscaledTime; set => S.UseUnscaledTime = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system)
            {
                _system = system;
            }

            private EmissionState S => _system._emission;

            public bool enabled { get => S.Enabled; set => S.Enabled = value; }
            public MinMaxCurve rateOverTime { get => S.RateOverTime; set => S.RateOverTime = value; }

            private void Resize(int count)
            {
                while (S.Bursts.Count < count)
                {
                    S.Bursts.Add(new Burst(0f, 30));
                }
                if (S.Bursts.Count > count)
                {
                    S.Bursts.RemoveRange(count, S.Bursts.Count - count);
                }
            }

            public void SetBursts(Burst[] bursts)
            {
                SetBursts(bursts, bursts?.Length ?? 0);
            }

            public void SetBursts(Burst[] bursts, int size)
            {
                S.Bursts.Clear();
                for (int i = 0; i < size && bursts != null && i < bursts.Length; i++)
                {
                    S.Bursts.Add(bursts[i]);
                }
            }

            public void SetBurst(int index, Burst burst)
            {
                S.Bursts[index] = burst;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _system;

            internal ShapeModule(ParticleSystem system)
            {
                _system = system;
            }

            private ShapeState S => _system._shape;

            public bool enabled { get => S.Enabled; set => S.Enabled = value; }
            public ParticleSystemShapeType shapeType { get => S.ShapeType; set => S.ShapeType = value; }
            public float radius { get => S.Radius; set => S.Radius = Math.Max(0f, value); }
            public float angle { get => S.Angle; set => S.Angle = value; }
            public float arc { get => S.Arc; set => S.Arc = value; }
            public Vector3 position { get => S.Position; set => S.Position = value; }
            public Vector3 rotation { get => S.Rotation; set => S.Rotation = value; }
            public Vector3 scale { get => S.Scale; set => S.Scale = value; }
            public Sprite sprite { get => S.Sprite; set => S.Sprite = value; }
            public SpriteRenderer spriteRenderer { get => S.SpriteRenderer; set => S.SpriteRenderer = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled { get => _system._colorOverLifetime.Enabled; set => _system._colorOverLifetime.Enabled = value; }
            public MinMaxGradient color { get => _system._colorOverLifetime.Color; set => _system._colorOverLifetime.Color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal SizeOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            private OverLifetimeState S => _system._sizeOverLifetime;

            public bool enabled { get => S.Enabled; set => S.Enabled = value; }
            public MinMaxCurve size { get => S.Size; set => S.Size = value; }
            public MinMaxCurve x { get => S.X; set => S.X = value; }
            public MinMaxCurve y { get => S.Y; set => S.Y = value; }
            public MinMaxCurve z { get => S.Z; set => S.Z = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal VelocityOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            private VelocityState S => _system._velocityOverLifetime;

            public bool enabled { get => S.Enabled; set => S.Enabled = value; }
            public MinMaxCurve x { get => S.X; set => S.X = value; }
            public MinMaxCurve y { get => S.Y; set => S.Y = value; }
            public MinMaxCurve z { get => S.Z; set => S.Z = value; }
            public float xMultiplier { get => S.X.curveMultiplier; set => S.X.curveMultiplier = value; }
            public float yMultiplier { get => S.Y.curveMultiplier; set => S.Y.curveMultiplier = value; }
            public ParticleSystemSimulationSpace space { get => S.Space; set => S.Space = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal LimitVelocityOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            private LimitState S => _system._limitVelocity;

            public bool enabled { get => S.Enabled; set => S.Enabled = value; }
            public MinMaxCurve limit { get => S.Limit; set => S.Limit = value; }
            public MinMaxCurve drag { get => S.Drag; set => S.Drag = value; }
            public float dampen { get => S.Dampen; set => S.Dampen = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _system;

            internal NoiseModule(ParticleSystem system)
            {
                _system = system;
            }

            private NoiseState S => _system._noise;

            public bool enabled { get => S.Enabled; set => S.Enabled = value; }
            public MinMaxCurve strength { get => S.Strength; set => S.Strength = value; }
            public float frequency { get => S.Frequency; set => S.Frequency = value; }
            public MinMaxCurve scrollSpeed { get => S.ScrollSpeed; set => S.ScrollSpeed = value; }
            public bool damping { get => S.Damping; set => S.Damping = value; }
            public ParticleSystemNoiseQuality quality { get => S.Quality; set => S.Quality = value; }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem _system;

            internal SubEmittersModule(ParticleSystem system)
            {
                _system = system;
            }

            private SubEmitterState S => _system._subEmitters;

            public bool enabled { get => S.Enabled; set => S.Enabled = value; }

            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties)
            {
                AddSubEmitter(subEmitter, type, properties, 1f);
            }

            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties, float emitProbability)
            {
                S.Entries.Add((subEmitter, type, properties, emitProbability));
            }
        }

        /// <summary>A number, a random one between two, or a curve (or two) over the system's time or a particle's life.</summary>
        [Serializable]
        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode _mode;
            private float _constantMin;
            private float _constantMax;
            private float _multiplier;
            private AnimationCurve _curveMin;
            private AnimationCurve _curveMax;

            public MinMaxCurve(float constant)
            {
                _mode = ParticleSystemCurveMode.Constant;
                _constantMin = constant;
                _constantMax = constant;
                _multiplier = 1f;
                _curveMin = null;
                _curveMax = null;
            }

            public MinMaxCurve(float min, float max)
            {
                _mode = ParticleSystemCurveMode.TwoConstants;
                _constantMin = min;
                _constantMax = max;
                _multiplier = 1f;
                _curveMin = null;
                _curveMax = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                _mode = ParticleSystemCurveMode.Curve;
                _constantMin = 0f;
                _constantMax = 0f;
                _multiplier = multiplier;
                _curveMin = null;
                _curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max)
            {
                _mode = ParticleSystemCurveMode.TwoCurves;
                _constantMin = 0f;
                _constantMax = 0f;
                _multiplier = multiplier;
                _curveMin = min;
                _curveMax = max;
            }

            public ParticleSystemCurveMode mode { get => _mode; set => _mode = value; }
            public float constant { get => _constantMax; set => _constantMax = value; }
            public float constantMin { get => _constantMin; set => _constantMin = value; }
            public float constantMax { get => _constantMax; set => _constantMax = value; }
            public AnimationCurve curve { get => _curveMax; set => _curveMax = value; }

            /// <summary>Scales the curves; for constants it is the constant itself, as in Unity.</summary>
            public float curveMultiplier
            {
                get { return _mode == ParticleSystemCurveMode.Constant || _mode == ParticleSystemCurveMode.TwoConstants ? _constantMax : _multiplier; }
                set
                {
                    if (_mode == ParticleSystemCurveMode.Constant)
                    {
                        _constantMin = value;
                        _constantMax = value;
                    }
                    else if (_mode == ParticleSystemCurveMode.TwoConstants)
                    {
                        _constantMax = value;
                    }
                    else
                    {
                        _multiplier = value;
                    }
                }
            }

            public float Evaluate(float time)
            {
                return Evaluate(time, 1f);
            }

            public float Evaluate(float time, float lerpFactor)
            {
                switch (_mode)
                {
                    case ParticleSystemCurveMode.Constant:
                        return _constantMax;
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(_constantMin, _constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                        // This stub evaluates a null curve as 0. Unity's MinMaxCurve calls
                        // Evaluate on the curve directly, so a curve mode with no curve throws
                        // there.
                        return (_curveMax?.Evaluate(time) ?? 0f) * _multiplier;
                    default:
                        // This stub also counts a missing min or max curve as 0 in the lerp, where
                        // Unity would throw.
                        return Mathf.Lerp(_curveMin?.Evaluate(time) ?? 0f, _curveMax?.Evaluate(time) ?? 0f, lerpFactor) * _multiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        /// <summary>A colour, a random one between two, or a gradient (or two) over the system's time or a particle's life.</summary>
        [Serializable]
        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode _mode;
            private Color _colorMin;
            private Color _colorMax;
            private Gradient _gradientMin;
            private Gradient _gradientMax;

            public MinMaxGradient(Color color)
            {
                _mode = ParticleSystemGradientMode.Color;
                _colorMin = color;
                _colorMax = color;
                _gradientMin = null;
                _gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                _mode = ParticleSystemGradientMode.Gradient;
                _colorMin = Color.black;
                _colorMax = Color.black;
                _gradientMin = null;
                _gradientMax = gradient;
            }

            public MinMaxGradient(Color min, Color max)
            {
                _mode = ParticleSystemGradientMode.TwoColors;
                _colorMin = min;
                _colorMax = max;
                _gradientMin = null;
                _gradientMax = null;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                _mode = ParticleSystemGradientMode.TwoGradients;
                _colorMin = Color.black;
                _colorMax = Color.black;
                _gradientMin = min;
                _gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get => _mode; set => _mode = value; }
            public Color color { get => _colorMax; set => _colorMax = value; }
            public Gradient gradient { get => _gradientMax; set => _gradientMax = value; }

            public Color Evaluate(float time)
            {
                return Evaluate(time, 1f);
            }

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (_mode)
                {
                    case ParticleSystemGradientMode.Color:
                        return _colorMax;
                    case ParticleSystemGradientMode.TwoColors:
                        return Color.Lerp(_colorMin, _colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                        // In this stub a missing gradient gives white, here and in the two cases
                        // below. Unity's MinMaxGradient would throw when it evaluates a null
                        // gradient.
                        return _gradientMax?.Evaluate(time) ?? Color.white;
                    case ParticleSystemGradientMode.RandomColor:
                        return _gradientMax?.Evaluate(lerpFactor) ?? Color.white;
                    default:
                        return Color.Lerp(_gradientMin?.Evaluate(time) ?? Color.white, _gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        /// <summary>One particle's state, as Get/SetParticles hand it over; rotation is in degrees.</summary>
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }

            private float _startSize;
            private Vector3 _startSize3D;

            public float startSize
            {
                get { return _startSize; }
                set
                {
                    _startSize = value;
                    _startSize3D = new Vector3(value, value, value);
                }
            }

            public Vector3 startSize3D
            {
                get { return _startSize3D; }
                set
                {
                    _startSize3D = value;
                    _startSize = value.x;
                }
            }
        }

        /// <summary>Settings for Emit: each one set replaces the start setting of the same name.</summary>
        public struct EmitParams
        {
            internal bool _positionSet, _velocitySet, _startLifetimeSet, _startSizeSet, _startSize3DSet, _startColorSet, _rotationSet, _angularVelocitySet, _randomSeedSet;
            private Vector3 _position, _velocity, _startSize3D, _rotation3D, _axisOfRotation;
            private float _startLifetime, _startSize, _rotation, _angularVelocity;
            private Color32 _startColor;
            private uint _randomSeed;
            /// <summary>
            /// The flag is stored inverted, so a default EmitParams applies the shape offset to a
            /// set position. In Unity, applyShapeToPosition starts false, so a set position is used
            /// as given unless the flag is turned on.
            /// </summary>
            private bool _shapeOff;

            public Vector3 position { get => _position; set { _position = value; _positionSet = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; _velocitySet = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; _startLifetimeSet = true; } }
            public float startSize { get => _startSize; set { _startSize = value; _startSizeSet = true; } }
            public Vector3 startSize3D { get => _startSize3D; set { _startSize3D = value; _startSize3DSet = true; } }
            public Color32 startColor { get => _startColor; set { _startColor = value; _startColorSet = true; } }
            public float rotation { get => _rotation; set { _rotation = value; _rotationSet = true; } }
            public float angularVelocity { get => _angularVelocity; set { _angularVelocity = value; _angularVelocitySet = true; } }
            public uint randomSeed { get => _randomSeed; set { _randomSeed = value; _randomSeedSet = true; } }

            /// <summary>Whether a set position is offset by the shape module's placement (true by default).</summary>
            public bool applyShapeToPosition { get => !_shapeOff; set => _shapeOff = !value; }

        }

        /// <summary>A number of particles emitted at a time in the system's cycle.</summary>
        [Serializable]
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public short minCount { get => (short)count.constantMin; set => count = new MinMaxCurve(value, maxCount); }
            public short maxCount { get => (short)count.constantMax; set => count = new MinMaxCurve(minCount, value); }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }

            public Burst(float _time, short _count)
                : this(_time, new MinMaxCurve(_count), 1, 0.01f)
            {
            }

            public Burst(float _time, short _minCount, short _maxCount)
                : this(_time, new MinMaxCurve(_minCount, _maxCount), 1, 0.01f)
            {
            }

            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval)
                : this(_time, new MinMaxCurve(_minCount, _maxCount), _cycleCount, _repeatInterval)
            {
            }

            public Burst(float _time, MinMaxCurve _count)
                : this(_time, _count, 1, 0.01f)
            {
            }

            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval)
            {
                time = _time;
                count = _count;
                cycleCount = _cycleCount;
                repeatInterval = _repeatInterval;
                probability = 1f;
            }
        }
    }

    public enum ParticleSystemStopAction
    {
        None = 0,
        Disable = 1,
        Destroy = 2,
        Callback = 3
    }

    public enum ParticleSystemNoiseQuality
    {
        Low = 0,
        Medium = 1,
        High = 2
    }
}

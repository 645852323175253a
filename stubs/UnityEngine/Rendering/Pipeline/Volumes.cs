// Stand-in for the scriptable pipeline's volume system: volumes, their profiles, the components a profile holds and the parameters those carry.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    /// <summary>A place post effects come from; global or by distance, blended by priority and weight (here only held).</summary>
    public class Volume : Behaviour
    {
        private VolumeProfile _profile;
        private VolumeProfile _instance;

        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;

        /// <summary>
        /// Assigning a shared profile here drops the volume's own copy, so the next profile read
        /// copies the new one; in Unity, sharedProfile is a plain field and setting it leaves an
        /// existing instance in place.
        /// </summary>
        public VolumeProfile sharedProfile
        {
            get { return _profile; }
            set
            {
                _profile = value;
                _instance = null;
            }
        }

        /// <summary>This volume's own copy of its profile, made from the shared one on first use (a new empty one when there is none).</summary>
        public VolumeProfile profile
        {
            get
            {
                if (_instance is null || _instance._destroyed)
                {
                    _instance = _profile is null || _profile._destroyed ? ScriptableObject.CreateInstance<VolumeProfile>() : _profile.Copy();
                    _instance.name = (_profile is null ? "New Volume" : _profile.name) + " (Instance)";
                }
                return _instance;
            }
            set { _instance = value; }
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool isDirty { get; set; }

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            return (T)Add(typeof(T), overrides);
        }

        /// <summary>Adds a component of the kind; a profile holds one of each kind.</summary>
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type))
            {
                throw new InvalidOperationException("Component already exists in the volume");
            }
            var component = (VolumeComponent)CreateInstance(type);
            component.name = type.Name;
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            isDirty = true;
            return component;
        }

        public void Remove<T>() where T : VolumeComponent
        {
            Remove(typeof(T));
        }

        public void Remove(Type type)
        {
            components.RemoveAll(c => c is not null && c.GetType() == type);
            isDirty = true;
        }

        public bool Has<T>() where T : VolumeComponent
        {
            return Has(typeof(T));
        }

        public bool Has(Type type)
        {
            return components.Exists(c => c is not null && c.GetType() == type);
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            return TryGet(typeof(T), out component);
        }

        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent candidate in components)
            {
                if (candidate is not null && candidate.GetType() == type)
                {
                    component = (T)candidate;
                    return true;
                }
            }
            component = null;
            return false;
        }

        public void Reset()
        {
            components.Clear();
        }

        /// <summary>A copy with copies of its components (what a volume's own profile starts as).</summary>
        internal VolumeProfile Copy()
        {
            var copy = CreateInstance<VolumeProfile>();
            foreach (VolumeComponent component in components)
            {
                if (component is not null)
                {
                    copy.components.Add(Instantiate(component));
                }
            }
            return copy;
        }
    }

    /// <summary>One post effect's settings in a profile: a set of parameters, each overriding or not.</summary>
    public class VolumeComponent : ScriptableObject
    {
        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        public bool active = true;

        public string displayName { get; protected set; } = string.Empty;

        /// <summary>The component's parameters, in the order its fields are declared.</summary>
        public IReadOnlyList<VolumeParameter> parameters
        {
            get
            {
                var all = new List<VolumeParameter>();
                foreach (FieldInfo field in FieldsOf(GetType()))
                {
                    if (field.GetValue(this) is VolumeParameter parameter)
                    {
                        all.Add(parameter);
                    }
                }
                return all;
            }
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (_fields)
            {
                if (!_fields.TryGetValue(type, out FieldInfo[] fields))
                {
                    var list = new List<FieldInfo>();
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (typeof(VolumeParameter).IsAssignableFrom(field.FieldType))
                        {
                            list.Add(field);
                        }
                    }
                    list.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                    fields = list.ToArray();
                    _fields[type] = fields;
                }
                return fields;
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter parameter in parameters)
            {
                parameter.overrideState = state;
            }
        }

        /// <summary>
        /// Does nothing here, unlike Unity, whose base version blends each overriding parameter of
        /// this component into the matching parameter of state by interpFactor, so a subclass that
        /// calls base gets no blending here.
        /// </summary>
        public virtual void Override(VolumeComponent state, float interpFactor)
        {
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }

        public void SetValue(VolumeParameter parameter)
        {
            SetFrom(parameter);
        }

        internal abstract void SetFrom(VolumeParameter parameter);
    }

    /// <summary>A value a volume component carries; it takes effect only with overrideState on (Override sets both).</summary>
    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter()
        {
        }

        protected VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public virtual void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public virtual void Interp(T from, T to, float t)
        {
            m_Value = t > 0f ? to : from;
        }

        internal override void SetFrom(VolumeParameter parameter)
        {
            if (parameter is VolumeParameter<T> other)
            {
                value = other.value;
            }
        }

        public override string ToString()
        {
            return value + " (" + overrideState + ")";
        }

        public static explicit operator T(VolumeParameter<T> prop)
        {
            return prop.m_Value;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    /// <summary>
    /// No Interp override here, so an int parameter steps from from to to as soon as t is above 0,
    /// unlike Unity, which interpolates linearly and truncates to int.
    /// </summary>
    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class ClampedIntParameter : IntParameter
    {
        public int min;
        public int max;

        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(Math.Clamp(value, min, max), overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override int value
        {
            get { return m_Value; }
            set { m_Value = Math.Clamp(value, min, max); }
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }

        public override void Interp(float from, float to, float t)
        {
            m_Value = from + (to - from) * t;
        }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(Math.Max(value, min), overrideState)
        {
            this.min = min;
        }

        public override float value
        {
            get { return m_Value; }
            set { m_Value = Math.Max(value, min); }
        }
    }

    public class MaxFloatParameter : FloatParameter
    {
        public float max;

        public MaxFloatParameter(float value, float max, bool overrideState = false) : base(Math.Min(value, max), overrideState)
        {
            this.max = max;
        }

        public override float value
        {
            get { return m_Value; }
            set { m_Value = Math.Min(value, max); }
        }
    }

    /// <summary>A float kept within [min, max]: a value set outside is clamped, as the inspector's slider would.</summary>
    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(Math.Clamp(value, min, max), overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value
        {
            get { return m_Value; }
            set { m_Value = Math.Clamp(value, min, max); }
        }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr;
        public bool showAlpha = true;
        public bool showEyeDropper = true;

        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState)
        {
        }

        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState)
        {
            this.hdr = hdr;
            this.showAlpha = showAlpha;
            this.showEyeDropper = showEyeDropper;
        }

        public override void Interp(Color from, Color to, float t)
        {
            m_Value = Color.Lerp(from, to, t);
        }
    }

    /// <summary>
    /// No Interp override here, so the value jumps to to for any t above 0, unlike Unity, which
    /// interpolates each component linearly.
    /// </summary>
    public class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class TextureCurveParameter : VolumeParameter<TextureCurve>
    {
        public TextureCurveParameter(TextureCurve value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    /// <summary>A curve the post effects sample as a texture; here its keys are kept and it evaluates on the CPU.</summary>
    public class TextureCurve : IDisposable
    {
        private Keyframe[] _keys;
        private AnimationCurve _curve;
        private readonly float _zeroValue;
        private readonly bool _loop;
        private readonly Vector2 _range;

        public TextureCurve(AnimationCurve baseCurve, float zeroValue, bool loop, in Vector2 bounds)
            : this(baseCurve?.keys ?? Array.Empty<Keyframe>(), zeroValue, loop, bounds)
        {
        }

        public TextureCurve(Keyframe[] keys, float zeroValue, bool loop, in Vector2 bounds)
        {
            _keys = keys == null ? Array.Empty<Keyframe>() : (Keyframe[])keys.Clone();
            Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
            _curve = new AnimationCurve(_keys);
            _zeroValue = zeroValue;
            _loop = loop;
            _range = bounds;
        }

        public int length
        {
            get { return _keys.Length; }
        }

        public Keyframe this[int index]
        {
            get { return _keys[index]; }
        }

        /// <summary>The curve at <paramref name="time"/> (wrapped into the range when it loops); with no keys, the zero value.</summary>
        public float Evaluate(float time)
        {
            if (_keys.Length == 0)
            {
                return _zeroValue;
            }
            if (_loop && _range.y > _range.x)
            {
                float span = _range.y - _range.x;
                time = _range.x + (((time - _range.x) % span) + span) % span;
            }
            return _curve.Evaluate(time);
        }

        /// <summary>
        /// Frees nothing because no texture is ever baked here, unlike Unity, where Release
        /// destroys the texture the curve was baked into.
        /// </summary>
        public void Release()
        {
        }

        public void Dispose()
        {
            Release();
        }
    }
}

/*
 * Turns an Audio Random Container resource into a plain Data snapshot without compiling against
 * its type. The container and element types and their properties are looked up once, when the
 * class initializes. Read checks IsSupported and the resource's type, then returns a cached
 * snapshot if there is one; otherwise ReadUncached pulls each property through Get and the To
 * converters. A missing property or a value of another type becomes a default rather than an
 * error, and a throw during reading is logged and yields null. The cache is emptied at subsystem
 * registration.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace Audio
{
    /// <summary>
    /// Reads an Audio Random Container resource into plain data.
    ///
    /// The Random Container is internal to the Audio module, and the API to read
    /// one is private, undocumented, and able to rename itself between one Unity
    /// release and the next. So every member is found through reflection, and a
    /// missing member leaves IsSupported false rather than breaking.
    /// </summary>
    public static class AudioContainerReader
    {
        /// <summary>
        /// A snapshot taken on first read; any field whose property was not found or held another
        /// type stays at its zero default.
        /// </summary>
        public sealed class Data
        {
            /// <summary>Random, Sequential or Shuffle.</summary>
            public string PlaybackMode = "Random";
            public int AvoidRepeatingLast;

            public float VolumeDb;
            public bool VolumeRandomization;
            public Vector2 VolumeRange;

            public float PitchCents;
            public bool PitchRandomization;
            public Vector2 PitchRange;

            /// <summary>
            /// Never null: stays empty when the element list cannot be read.
            /// </summary>
            public Element[] Elements = Array.Empty<Element>();
        }

        public sealed class Element
        {
            public AudioClip Clip;
            /// <summary>
            /// Decibels, 0 when the element has no readable volume.
            /// </summary>
            public float VolumeDb;
        }

        /// <summary>
        /// Instance members only, public or not; a static property of the same name is not found.
        /// </summary>
        private const System.Reflection.BindingFlags Flags =
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Instance;

        /// <summary>
        /// Null when the type is absent, and every Prop call on it then yields null too.
        /// </summary>
        private static readonly Type ContainerType =
            Type.GetType("UnityEngine.Audio.AudioRandomContainer, UnityEngine.AudioModule");

        private static readonly Type ElementType =
            Type.GetType("UnityEngine.Audio.AudioContainerElement, UnityEngine.AudioModule");

        /// <summary>
        /// Static initializers run in declaration order, so these must stay below ContainerType and
        /// ElementType or Prop would see null types.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo PElements = Prop(ContainerType, "elements");
        private static readonly System.Reflection.PropertyInfo PPlaybackMode = Prop(ContainerType, "playbackMode");
        private static readonly System.Reflection.PropertyInfo PAvoidRepeat = Prop(ContainerType, "avoidRepeatingLast");
        private static readonly System.Reflection.PropertyInfo PVolume = Prop(ContainerType, "volume");
        private static readonly System.Reflection.PropertyInfo PVolumeRandom = Prop(ContainerType, "volumeRandomizationEnabled");
        private static readonly System.Reflection.PropertyInfo PVolumeRange = Prop(ContainerType, "volumeRandomizationRange");
        private static readonly System.Reflection.PropertyInfo PPitch = Prop(ContainerType, "pitch");
        private static readonly System.Reflection.PropertyInfo PPitchRandom = Prop(ContainerType, "pitchRandomizationEnabled");
        private static readonly System.Reflection.PropertyInfo PPitchRange = Prop(ContainerType, "pitchRandomizationRange");

        private static readonly System.Reflection.PropertyInfo EClip = Prop(ElementType, "audioClip");
        private static readonly System.Reflection.PropertyInfo EVolume = Prop(ElementType, "volume");
        private static readonly System.Reflection.PropertyInfo EEnabled = Prop(ElementType, "enabled");

        /// <summary>
        /// Keyed by resource; an entry is returned until the statics are reset, so later edits to
        /// that container are not seen.
        /// </summary>
        private static readonly Dictionary<AudioResource, Data> Cache = new();

        /// <summary>
        /// Whether the members this reader depends on were found. False means every
        /// read returns null and the resource is handed to the source as it is.
        /// </summary>
        public static bool IsSupported =>
            ContainerType != null && ElementType != null &&
            PElements != null && EClip != null;

        // Static state must not survive a domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Cache.Clear();

        /// <summary>
        /// Whether the resource is a Random Container.
        /// </summary>
        public static bool IsContainer(AudioResource resource) =>
            resource != null && ContainerType != null && ContainerType.IsInstanceOfType(resource);

        public static Data Read(AudioResource container)
        {
            if (!IsSupported || !IsContainer(container))
                return null;
            if (Cache.TryGetValue(container, out var cached))
                return cached;

            Data data;
            try
            {
                data = ReadUncached(container);
            }
            catch (Exception e)
            {
                // A failed read is not cached, so the next call tries again and logs again.
                Debug.LogWarning($"AudioContainerReader: could not read '{container.name}' ({e.GetType().Name}).", container);
                return null;
            }

            Cache[container] = data;
            return data;
        }

        private static Data ReadUncached(AudioResource container)
        {
            // Get yields null for a missing property, which the converters map to 0, false or
            // Vector2.zero; PlaybackMode is the enum value's name.
            var data = new Data
            {
                PlaybackMode     = Get(PPlaybackMode, container)?.ToString() ?? "Random",
                AvoidRepeatingLast = ToInt(Get(PAvoidRepeat, container)),
                VolumeDb         = ToFloat(Get(PVolume, container)),
                VolumeRandomization = ToBool(Get(PVolumeRandom, container)),
                VolumeRange      = ToVector2(Get(PVolumeRange, container)),
                PitchCents       = ToFloat(Get(PPitch, container)),
                PitchRandomization  = ToBool(Get(PPitchRandom, container)),
                PitchRange       = ToVector2(Get(PPitchRange, container)),
            };

            // No list, or one that is not an array, leaves Elements empty.
            if (Get(PElements, container) is not Array raw)
                return data;

            var elements = new List<Element>(raw.Length);
            foreach (var item in raw)
            {
                if (item == null)
                    continue;
                // Without an enabled property every element counts as enabled; with one, anything
                // but a boxed true skips it.
                if (EEnabled != null && !ToBool(Get(EEnabled, item)))
                    continue;
                // Skipped elements are dropped, so an index into Elements need not match the
                // container's own indices.
                if (Get(EClip, item) is not AudioClip clip)
                    continue;

                elements.Add(new Element
                {
                    Clip = clip,
                    VolumeDb = ToFloat(Get(EVolume, item)),
                });
            }

            data.Elements = elements.ToArray();
            return data;
        }

        // ------------------------------------------------------------------ reflection

        private static System.Reflection.PropertyInfo Prop(Type type, string name) =>
            type?.GetProperty(name, Flags);

        /// <summary>
        /// A throw from GetValue is not caught here; it reaches the catch in Read.
        /// </summary>
        private static object Get(System.Reflection.PropertyInfo property, object target) =>
            property != null && target != null ? property.GetValue(target) : null;

        private static float ToFloat(object value)
        {
            // Matches a boxed float only: a boxed int 3 or double 3.0 gives 0.
            return value is float f ? f : 0f;
        }

        private static bool ToBool(object value)
        {
            return value is bool b && b;
        }

        private static int ToInt(object value)
        {
            return value is int i ? i : 0;
        }

        private static Vector2 ToVector2(object value)
        {
            return value is Vector2 v ? v : Vector2.zero;
        }
    }
}

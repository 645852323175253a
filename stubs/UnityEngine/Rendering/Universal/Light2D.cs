// Stand-in for URP's Light2D: a 2D light's settings, and the pipeline's list of the lights that are on; it lights nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public sealed class Light2D : Behaviour
    {
        /// <summary>
        /// Freeform is missing here; URP's LightType also has Freeform (1) and the obsolete
        /// Parametric (0).
        /// </summary>
        public enum LightType
        {
            Sprite = 2,
            Point = 3,
            Global = 4
        }

        private int[] _targetSortingLayers;

        public LightType lightType { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float falloffIntensity { get; set; } = 0.5f;

        public float pointLightInnerRadius { get; set; }

        public float pointLightOuterRadius { get; set; } = 1f;

        public float pointLightInnerAngle { get; set; } = 360f;

        public float pointLightOuterAngle { get; set; } = 360f;

        public bool shadowsEnabled { get; set; }

        public float shadowIntensity { get; set; } = 0.75f;

        /// <summary>The sorting layers the light reaches: every layer unless set.</summary>
        public int[] targetSortingLayers
        {
            get
            {
                if (_targetSortingLayers == null)
                {
                    SortingLayer[] layers = SortingLayer.layers;
                    _targetSortingLayers = new int[layers.Length];
                    for (int i = 0; i < layers.Length; i++)
                    {
                        _targetSortingLayers[i] = layers[i].id;
                    }
                }
                return _targetSortingLayers;
            }
            set { _targetSortingLayers = value == null ? null : (int[])value.Clone(); }
        }

        internal override void EngineEnable()
        {
            Light2DManager.Register(this);
        }

        internal override void EngineDisable()
        {
            Light2DManager.Unregister(this);
        }
    }

    /// <summary>The pipeline's live list of enabled 2D lights, in the order they were turned on.</summary>
    internal static class Light2DManager
    {
        private static List<Light2D> s_Lights = new List<Light2D>();

        internal static List<Light2D> lights
        {
            get { return s_Lights; }
        }

        internal static void Register(Light2D light)
        {
            if (!s_Lights.Contains(light))
            {
                s_Lights.Add(light);
            }
        }

        internal static void Unregister(Light2D light)
        {
            s_Lights.Remove(light);
        }

        internal static void ResetAll()
        {
            s_Lights.Clear();
        }
    }
}

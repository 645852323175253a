/*
 * Keeps the per-lamp shadow cache, the GPU light list, the scene's 2D lights and the full-screen
 * light overlays in step with world edits and the time of day. DirtyLamps and LampsReached flag
 * lamps whose area was touched by terrain changes or by a moved light window. ForgetLamps drops
 * lamps that were not marked seen since its last call. LampShadows then redraws the queued lamps
 * into a shared atlas. HoldLights overrides Light2D colours and intensities, and ReleaseLights
 * puts them back from parallel lists, so the two must run as a pair. UpdateSun, Up and SunLight
 * turn the current hour into a sun or moon strength, and PlaceOverlay stretches the composite and
 * haze quads over the lit region.
 */
using System.Collections.Generic;
using Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using World;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace WorldLight
{
    using Camera = UnityEngine.Camera;
    public partial class WorldLighting
    {
        /// <summary>
        /// Flags a ready lamp that is not already dirty when any changed rect overlaps its area.
        /// When _changesTold is false, every such lamp is flagged without a test. It returns at
        /// once when there are no lamps, or when changes were told but the list is empty.
        /// </summary>
        private void DirtyLamps()
        {
            if (_lamps.Count == 0 || (_changesTold && _changed.Count == 0))
                return;

            // The union starts from the first change, not from a default rect at the origin, which
            // would stretch it to include (0,0). The union is not used when _changesTold is false.
            Rect bounds = _changesTold ? _changed[0] : default;
            if (_changesTold)
            {
                foreach (Rect change in _changed)
                {
                    // Example: changes (0,0,10,10) and (20,5,5,5) widen the union to min (0,0),
                    // max (25,10).
                    bounds = Rect.MinMaxRect(
                        Mathf.Min(bounds.xMin, change.xMin),
                        Mathf.Min(bounds.yMin, change.yMin),
                        Mathf.Max(bounds.xMax, change.xMax),
                        Mathf.Max(bounds.yMax, change.yMax));
                }
            }

            foreach (Lamp lamp in _lamps.Values)
            {
                if (lamp.dirty || !lamp.ready)
                    continue;

                if (!_changesTold)
                {
                    lamp.dirty = true;
                    continue;
                }

                Rect area = LampRect(lamp);
                // This cheap test skips lamps that are far from every change. The union can still
                // overlap a lamp that no single change touches, so the loop below checks each
                // change.
                if (!bounds.Overlaps(area))
                    continue;

                foreach (Rect change in _changed)
                {
                    if (change.Overlaps(area))
                    {
                        lamp.dirty = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Flags a lamp when the part of its area inside the old window differs from the part
        /// inside the new one. Passing all flags every eligible lamp. Lamps whose traced value
        /// equals _renders are skipped.
        /// </summary>
        private void LampsReached(Rect was, Rect now, bool all)
        {
            foreach (Lamp lamp in _lamps.Values)
            {
                if (lamp.dirty || !lamp.ready || lamp.traced == _renders)
                    continue;

                Rect area = LampRect(lamp);
                // Example: lamp (0,0,16,16), was from x 8, now from x 4. The clips give
                // (8,0)-(16,16) and (4,0)-(16,16), so the lamp is dirtied. A lamp fully inside
                // both windows clips to itself both times and stays clean.
                if (all || Clip(area, was) != Clip(area, now))
                    lamp.dirty = true;
            }
        }

        private static Rect LampRect(Lamp lamp)
        {
            // The side is 128 divided by tile.z, so z = 2 gives 64. The clamp keeps z = 0 or a
            // negative z from dividing by zero and turns it into a very large rect instead.
            float size = 128f / Mathf.Max(lamp.tile.z, 0.0001f);
            return new Rect(lamp.tile.x, lamp.tile.y, size, size);
        }

        /// <summary>
        /// Returns the overlap of the two rects, or Rect.zero when they only touch or miss. The
        /// negated tests also return zero if any edge is NaN.
        /// </summary>
        private static Rect Clip(Rect a, Rect b)
        {
            float xMin = Mathf.Max(a.xMin, b.xMin);
            float yMin = Mathf.Max(a.yMin, b.yMin);
            float xMax = Mathf.Min(a.xMax, b.xMax);
            float yMax = Mathf.Min(a.yMax, b.yMax);
            if (!(xMax > xMin) || !(yMax > yMin))
                return Rect.zero;
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        /// <summary>
        /// Lamps whose seen value is not the current _lampFrame are removed and their atlas slot is
        /// pushed back for reuse. Keys go into _lampsGone first because removing from a dictionary
        /// while enumerating it throws. After the increment, each lamp must be marked with the new
        /// frame before the next call or it is dropped.
        /// </summary>
        private void ForgetLamps()
        {
            _lampsGone.Clear();
            foreach (KeyValuePair<Light2D, Lamp> pair in _lamps)
            {
                if (pair.Value.seen != _lampFrame)
                    _lampsGone.Add(pair.Key);
            }

            foreach (Light2D gone in _lampsGone)
            {
                _freeLampSlots.Push(_lamps[gone].slot);
                _lamps.Remove(gone);
            }

            _lampFrame++;
        }

        private void LampShadows(ComputeShader cs)
        {
            // The atlas is made once, on first use. Random write is enabled so the compute kernel
            // can write into it.
            if (_lampAtlas == null)
            {
                _lampAtlas = new RenderTexture(1024, 1024, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                {
                    name = "World Light Lamp Shadows",
                    enableRandomWrite = true,
                    filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _lampAtlas.Create();
            }

            bool plain = LightPlain;
            // The cache flag and the atlas binding on the read kernels are set whether or not
            // LightPlain holds.
            cs.SetInt(LampCacheId, plain ? 1 : 0);
            foreach (int kernel in _readKernels)
                cs.SetTexture(kernel, LampAtlasId, _lampAtlas);

            // Shadows are traced only in plain mode and only when there are GPU lights.
            if (plain && _gpuLights.Count > 0)
            {
                cs.SetBuffer(_lampShadow, LightsId, _lights);
                cs.SetTexture(_lampShadow, LampAtlasOutId, _lampAtlas);
                // The kept shadow and flag buffers are bound only in play mode.
                if (Application.isPlaying)
                {
                    cs.SetBuffer(_lampShadow, ShadowBufferId, _keptShadow);
                    cs.SetBuffer(_lampShadow, FlagsBufferId, _keptFlags);
                }

                cs.SetInt(LampRaysId, lampRays);
                // Each entry holds the lamp index in x and its pixel size in y. Groups is called
                // with that size and 8 for both the X and Y group counts.
                foreach (Vector2Int toDo in _lampsToDo)
                {
                    cs.SetInt(LampIndexId, toDo.x);
                    cs.Dispatch(_lampShadow, Groups(toDo.y, 8), Groups(toDo.y, 8), 1);
                }
            }

            // The queue is cleared even when nothing was dispatched, so lamps queued outside plain
            // mode are dropped.
            _lampsToDo.Clear();
        }

        private static bool Shines(Light2D light, Camera view)
        {
            // A light counts only if it is live, on a layer the camera culls in, and aimed at one
            // or more sorting layers.
            if (light == null || !light.isActiveAndEnabled)
                return false;
            if ((view.cullingMask & (1 << light.gameObject.layer)) == 0)
                return false;
            int[] layers = light.targetSortingLayers;
            return layers != null && layers.Length != 0;
        }

        /// <summary>
        /// When a live list is given, only that list is searched. A non-null empty list returns
        /// false without falling back to _globalLights.
        /// </summary>
        private bool AnyGlobalLight(List<Light2D> live)
        {
            if (live != null)
            {
                for (int i = 0; i < live.Count; i++)
                {
                    Light2D light = live[i];
                    if (light != null && light.lightType == Light2D.LightType.Global && light.isActiveAndEnabled)
                        return true;
                }
                return false;
            }

            foreach (Light2D light in _globalLights)
            {
                if (light != null && light.isActiveAndEnabled)
                    return true;
            }
            return false;
        }

        private static float FalloffPower(float falloff)
        {
            // Falloff 0..1 maps edge onto 0.25..0.746, and the result is the power p where edge^p
            // = 1 - edge. For falloff 0 the result is about 0.21, for 0.5 about 1.0, and for 1
            // about 4.68.
            float edge = (64f + 127f * Mathf.Clamp01(falloff)) / 256f;
            return Mathf.Log(1f - edge) / Mathf.Log(edge);
        }

        private void SettleLights(ComputeShader cs)
        {
            // Returns early on an empty list, so there is no zero-length upload or dispatch.
            if (_gpuLights.Count == 0)
                return;

            // The whole list is copied to _lights before the settle kernel runs over it in groups
            // of 64.
            _lights.SetData(_gpuLights, 0, 0, _gpuLights.Count);
            cs.SetBuffer(_settle, LightsId, _lights);
            cs.SetInt(LightCountId, _gpuLights.Count);
            cs.Dispatch(_settle, Groups(_gpuLights.Count, 64), 1, 1);
        }

        private void HoldLights(ScriptableRenderContext context, Camera camera)
        {
            List<Light2D> live = LiveLights();
            // The _held.Count check stops a second hold, which would save already-overridden
            // values as the originals. Nothing is held unless the overlay is built and active and
            // a global light is on.
            if (!drive2DLights || _held.Count > 0 || _overlay == null || !_overlay.activeSelf || !AnyGlobalLight(live))
                return;

            if (live != null)
            {
                for (int i = 0; i < live.Count; i++)
                {
                    Light2D light = live[i];
                    if (light == null)
                        continue;
                    // Point lights keep their colour but get intensity 0. Global lights become
                    // white at intensity 1.
                    if (light.lightType == Light2D.LightType.Point)
                        Hold(light, light.color, 0f);
                    else if (light.lightType == Light2D.LightType.Global)
                        Hold(light, Color.white, 1f);
                }
                return;
            }

            // A null point light is passed with Color.clear because its colour cannot be read.
            // Hold then skips it.
            foreach (Light2D light in _pointLights)
                Hold(light, light != null ? light.color : Color.clear, 0f);
            foreach (Light2D light in _globalLights)
                Hold(light, Color.white, 1f);
        }

        /// <summary>
        /// Saves the light's current colour and intensity at the same index in the three parallel
        /// lists, then applies the override.
        /// </summary>
        private void Hold(Light2D light, Color color, float intensity)
        {
            if (light == null)
                return;

            _held.Add(light);
            _heldColors.Add(light.color);
            _heldIntensities.Add(light.intensity);
            light.color = color;
            light.intensity = intensity;
        }

        private void ReleaseLights(ScriptableRenderContext context, Camera camera)
        {
            // Restores each light by index and skips lights destroyed in the meantime. Clearing
            // the lists afterwards lets the next HoldLights run.
            for (int i = 0; i < _held.Count; i++)
            {
                if (_held[i] == null)
                    continue;
                _held[i].color = _heldColors[i];
                _held[i].intensity = _heldIntensities[i];
            }

            _held.Clear();
            _heldColors.Clear();
            _heldIntensities.Clear();
        }

        private void UpdateSun()
        {
            WorldClock clock = WorldClock.Instance;
            // Uses the clock only in play mode when one exists, and previewHour otherwise.
            Hour = Application.isPlaying && clock != null ? clock.Hours : previewHour;
            // Settings is set before Place, which reads it by in-reference.
            SunModel.Settings = Sky;
            SunDirection = SunModel.Place(Hour, in SunModel.Settings, out float elevation);
            SunElevation = elevation;
        }

        /// <summary>
        /// A fresh value is built from the serialized fields on every read.
        /// </summary>
        public SunSettings Sky =>
            new SunSettings
            {
                sunrise = sunrise,
                sunset = sunset,
                noonDirection = noonDirection,
                noonElevation = noonElevation,
                lowestElevation = lowestElevation,
                moonElevation = moonElevation
            };

        public DayNightLighting DayNightSource()
        {
            if (!useDayNight)
                return null;

            // With no assigned source, the scene search runs at most once per second of real time.
            // Its result is cached in _foundDayNight.
            if (dayNight == null && Time.realtimeSinceStartup >= _nextDayNightLookup)
            {
                _nextDayNightLookup = Time.realtimeSinceStartup + 1f;
                _foundDayNight = Object.FindAnyObjectByType<DayNightLighting>();
            }

            // An assigned dayNight wins over the found one. An inactive or missing source yields
            // null.
            DayNightLighting source = dayNight != null ? dayNight : _foundDayNight;
            if (source == null || !source.isActiveAndEnabled)
                return null;
            return source;
        }

        public float SunUp
        {
            get
            {
                // The day length is clamped to 0.1 hours. For sunrise 6 and sunset 18, hour 6.2
                // gives sin(0.052)/0.12 = 0.436, and SmoothStep turns that into about 0.40. By
                // hour 7 the ratio is past 1, so the result is 1. The negated tests return 0 for a
                // NaN hour.
                float day = Mathf.Max(0.1f, sunset - sunrise);
                float hour = Hour;
                if (!(hour >= sunrise) || !(hour <= sunset))
                    return 0f;
                return Mathf.SmoothStep(0f, 1f, Mathf.Sin((hour - sunrise) / day * Mathf.PI) / 0.12f);
            }
        }

        private Color CooledShade(Color shade)
        {
            // Warmth is how far red exceeds blue relative to red, so it is 0 for grey or bluish
            // shades. The luminance uses Rec. 709 weights.
            float warmth = Mathf.Clamp01((shade.r - shade.b) / Mathf.Max(shade.r, 0.001f));
            float luminance = shade.r * 0.2126f + shade.g * 0.7152f + shade.b * 0.0722f;
            Color sky = new Color(0.78f, 0.9f, 1.25f);
            float skyLuminance = sky.r * 0.2126f + sky.g * 0.7152f + sky.b * 0.0722f;
            // The sky tint is rescaled to the shade's luminance. Example: shade (1,0.5,0) has
            // warmth 1 and luminance 0.570, and the sky luminance is 0.900, which gives about
            // (0.49,0.57,0.79).
            Color cooled = sky * (luminance / skyLuminance);
            return Color.Lerp(shade, cooled, warmth * warmShadeCooling);
        }

        /// <summary>
        /// Same curve as SunUp in daytime. At night, Repeat wraps the hours since sunset past
        /// midnight. With sunrise 6 and sunset 18, hour 2 gives 8/12 of the night, and sin/0.15 is
        /// far above 1, so the result is 1.
        /// </summary>
        private float Up()
        {
            float day = Mathf.Max(0.1f, sunset - sunrise);
            float hour = Hour;
            if (hour >= sunrise && hour <= sunset)
                return Mathf.SmoothStep(0f, 1f, Mathf.Sin((hour - sunrise) / day * Mathf.PI) / 0.12f);

            float night = 24f - day;
            float t = Mathf.Repeat(hour - sunset, 24f) / Mathf.Max(0.1f, night);
            return Mathf.SmoothStep(0f, 1f, Mathf.Sin(t * Mathf.PI) / 0.15f);
        }

        private Color SunLight()
        {
            float day = Mathf.Max(0.1f, sunset - sunrise);
            float hour = Hour;
            if (hour >= sunrise && hour <= sunset)
            {
                // t runs 0 at sunrise to 1 at sunset and picks the colour from the sunColor
                // gradient.
                float t = (hour - sunrise) / day;
                float up = Mathf.SmoothStep(0f, 1f, Mathf.Sin(t * Mathf.PI) / 0.12f);
                return sunColor.Evaluate(t) * sunIntensity * up;
            }

            float night = 24f - day;
            float n = Mathf.Repeat(hour - sunset, 24f) / Mathf.Max(0.1f, night);
            float moonUp = Mathf.SmoothStep(0f, 1f, Mathf.Sin(n * Mathf.PI) / 0.15f);
            return moonColor * moonIntensity * moonUp;
        }

        private void PlaceOverlay(Vector2 lightMin, Vector2 lightExtent, Vector2Int lightSize)
        {
            // The overlay is built on demand. If the build fails because no shader is found,
            // placement stops here.
            if (_overlay == null)
                BuildOverlay();
            if (_overlay == null)
                return;

            _overlay.transform.SetPositionAndRotation(new Vector3(lightMin.x, lightMin.y, 0f), Quaternion.identity);
            // The quad spans 0..1, so its scale equals the world extent of the lit region.
            _overlay.transform.localScale = new Vector3(lightExtent.x, lightExtent.y, 1f);

            // Maps the used part of _light into UV space. Example: a 480x270 region in a 512x512
            // texture gives (0.9375, 0.527).
            Vector4 scale = new Vector4((float)lightSize.x / _light.width, (float)lightSize.y / _light.height, 0f, 0f);
            _material.SetTexture(LightTexId, _light);
            _material.SetVector(LightScaleId, scale);
            _material.SetVector(SwayToLightId, new Vector4(scale.x / lightExtent.x, scale.y / lightExtent.y, 0f, 0f));
            // Dividing by the extent turns world-space offsets into light-texture UV.
            Shader.SetGlobalVector(WorldSwayId, new Vector4(_swayScale.x / lightExtent.x, _swayScale.y / lightExtent.y, scale.x / lightExtent.x, scale.y / lightExtent.y));

            if (_overlayRenderer == null)
                _overlayRenderer = _overlay.GetComponent<MeshRenderer>();
            MeshRenderer overlayRenderer = _overlayRenderer;
            overlayRenderer.sortingLayerName = sortingLayer;
            overlayRenderer.sortingOrder = sortingOrder;

            Shader.SetGlobalTexture(WorldLightTexId, _light);
            Shader.SetGlobalVector(WorldLightTexelId, new Vector4(1f / _light.width, 1f / _light.height, 0f, 0f));
            Shader.SetGlobalTexture(WorldRainTexId, _rain);
            Shader.SetGlobalVector(WorldLightRectId, new Vector4(lightMin.x, lightMin.y, scale.x / lightExtent.x, scale.y / lightExtent.y));
            Shader.SetGlobalFloat(WorldLightOnId, 1f);

            // The haze quad copies the main overlay's placement.
            _hazeOverlay.transform.SetPositionAndRotation(_overlay.transform.position, Quaternion.identity);
            _hazeOverlay.transform.localScale = _overlay.transform.localScale;
            _hazeMaterial.SetTexture(LightTexId, _haze);
            // The haze texture is read at half the light region's size.
            _hazeMaterial.SetVector(LightScaleId, new Vector4(lightSize.x * 0.5f / _haze.width, lightSize.y * 0.5f / _haze.height, 0f, 0f));
            _hazeMaterial.SetFloat(DustId, dust);
            _hazeMaterial.SetFloat(DustSpacingId, dustSpacing);

            if (_hazeRenderer == null)
                _hazeRenderer = _hazeOverlay.GetComponent<MeshRenderer>();
            MeshRenderer hazeRenderer = _hazeRenderer;
            hazeRenderer.sortingLayerName = sortingLayer;
            // Haze sorts one above the light overlay, so it draws after it.
            hazeRenderer.sortingOrder = sortingOrder + 1;

            ShowOverlay(true);
        }

        private void BuildOverlay()
        {
            // With no shader at all nothing is built and the old objects are kept.
            Shader shader = compositeShader != null ? compositeShader : Shader.Find("Hidden/WorldLight/Composite");
            if (shader == null)
                return;

            // Old objects are passed to Kill before their replacements are assigned.
            Kill(_material);
            Kill(_quad);
            Kill(_hazeMaterial);
            Kill(_hazeOverlay);

            _material = new Material(shader) { name = "World Light", hideFlags = HideFlags.HideAndDontSave };
            // With DstColor/SrcColor the blend gives src*dst + dst*src, a doubling multiply where
            // 0.5 leaves the scene unchanged. This holds when the shader uses these floats as its
            // blend factors.
            _material.SetFloat(SrcBlendId, (float)BlendMode.DstColor);
            _material.SetFloat(DstBlendId, (float)BlendMode.SrcColor);
            _material.SetFloat(AddId, 0f);

            _hazeMaterial = new Material(shader) { name = "World Light Haze", hideFlags = HideFlags.HideAndDontSave };
            // One/One adds the haze onto the scene.
            _hazeMaterial.SetFloat(SrcBlendId, (float)BlendMode.One);
            _hazeMaterial.SetFloat(DstBlendId, (float)BlendMode.One);
            _hazeMaterial.SetFloat(AddId, 1f);

            _quad = new Mesh { name = "World Light", hideFlags = HideFlags.HideAndDontSave };
            _quad.SetVertices(new[] { new Vector3(0f, 0f), new Vector3(1f, 0f), new Vector3(0f, 1f), new Vector3(1f, 1f) });
            _quad.SetUVs(0, new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
            // Two triangles, 0-2-1 and 2-3-1, cover the unit square.
            _quad.SetTriangles(new[] { 0, 2, 1, 2, 3, 1 }, 0);
            _quad.RecalculateBounds();

            _overlay = MakeOverlay("World Light Overlay", _material);
            _hazeOverlay = MakeOverlay("World Light Haze Overlay", _hazeMaterial);
            _overlayRenderer = _overlay.GetComponent<MeshRenderer>();
            _hazeRenderer = _hazeOverlay.GetComponent<MeshRenderer>();
        }

        /// <summary>
        /// Both overlays share _quad, so it must exist before this is called.
        /// </summary>
        private GameObject MakeOverlay(string label, Material material)
        {
            GameObject overlay = new GameObject(label) { hideFlags = HideFlags.HideAndDontSave };
            overlay.AddComponent<MeshFilter>().sharedMesh = _quad;
            MeshRenderer meshRenderer = overlay.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.lightProbeUsage = LightProbeUsage.Off;
            meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return overlay;
        }

        private void ShowOverlay(bool show)
        {
            // Only hiding clears the global flag. PlaceOverlay sets it back to 1 when showing.
            if (!show)
                Shader.SetGlobalFloat(WorldLightOnId, 0f);

            if (_overlay != null && _overlay.activeSelf != show)
                _overlay.SetActive(show);

            // Haze shows only in plain mode, and only when there is haze or both wetness and
            // sheen.
            bool showHaze = show && (haze > 0f || (Wetness > 0f && sheen > 0f)) && LightPlain;
            if (_hazeOverlay != null && _hazeOverlay.activeSelf != showHaze)
                _hazeOverlay.SetActive(showHaze);
        }

        private void HideIfPainted(SpriteRenderer renderer)
        {
            // Renderers that are already invisible are left alone, so they are never added to the
            // restore list.
            if (!renderer.gameObject.activeInHierarchy || renderer.forceRenderingOff || !renderer.enabled)
                return;

            Sprite sprite = renderer.sprite;
            if (sprite == null)
                return;

            Texture2D texture = sprite.texture;
            if (texture == null)
                return;

            // The per-texture cache is wiped once it grows past MaxCells, which keeps it bounded.
            if (_paintedShadow.Count > MaxCells)
                _paintedShadow.Clear();

            if (!_paintedShadow.TryGetValue(texture, out bool painted))
                _paintedShadow[texture] = painted = PaintedShadow(texture.name);

            if (!painted)
                return;

            // Matching renderers are forced off and recorded so ShowPaintedShadows can turn them
            // back on.
            renderer.forceRenderingOff = true;
            _hiddenShadows.Add(renderer);
        }

        private bool PaintedShadow(string texture)
        {
            foreach (string part in paintedShadowTextures)
            {
                // Empty entries are skipped because IndexOf with an empty string returns 0 and
                // would match every texture. The match ignores case.
                if (!string.IsNullOrEmpty(part) && texture.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private void ShowPaintedShadows()
        {
            foreach (SpriteRenderer hidden in _hiddenShadows)
            {
                if (hidden != null)
                    hidden.forceRenderingOff = false;
            }

            // Clears _shadowLooked as well as the hidden list.
            _hiddenShadows.Clear();
            _shadowLooked.Clear();
        }

        private static Gradient DefaultSunColor()
        {
            Gradient gradient = new Gradient();
            // Keys span 0..1 to match the sunrise-to-sunset fraction t used in SunLight. The
            // colour is warm at both ends and near white at 0.5, and alpha stays 1.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.55f, 0.3f), 0f),
                    new GradientColorKey(new Color(1f, 0.88f, 0.7f), 0.15f),
                    new GradientColorKey(new Color(1f, 0.98f, 0.92f), 0.5f),
                    new GradientColorKey(new Color(1f, 0.85f, 0.62f), 0.85f),
                    new GradientColorKey(new Color(1f, 0.45f, 0.25f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f)
                });
            return gradient;
        }

        private static Gradient DefaultAmbient()
        {
            Gradient gradient = new Gradient();
            // Bluish keys sit at both ends and from 0.86 onward, with brighter, warmer keys
            // between 0.26 and 0.79. Alpha stays 1.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.2f, 0.24f, 0.4f), 0f),
                    new GradientColorKey(new Color(0.22f, 0.26f, 0.42f), 0.2f),
                    new GradientColorKey(new Color(0.6f, 0.52f, 0.55f), 0.26f),
                    new GradientColorKey(new Color(0.68f, 0.7f, 0.8f), 0.5f),
                    new GradientColorKey(new Color(0.62f, 0.5f, 0.5f), 0.79f),
                    new GradientColorKey(new Color(0.22f, 0.26f, 0.42f), 0.86f),
                    new GradientColorKey(new Color(0.2f, 0.24f, 0.4f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f)
                });
            return gradient;
        }
    }
}

/*
 * Prepares the inputs for the compute-shader lighting pass and runs its dispatches. It renders a
 * sprite cover mask through a command buffer, packs merged wall outline ranges into a buffer, and
 * sets relief, sky, weather, cloud and lightning uniforms before dispatching lamp shadows, probes,
 * the light kernel, optional haze and separable blurs. GatherLights fills _gpuLights and
 * _lampsToDo, and LampSquare reserves shadow tiles in a 64-slot pool. DrawLight reads
 * _gpuLights.Count, so gathering has to run before it in a frame. Soak and Atmosphere carry
 * wetness and cloud drift across frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using World;

namespace WorldLight {
    using Camera = UnityEngine.Camera;
    public partial class WorldLighting : MonoBehaviour {
    
        /// <summary>
        /// Binds a cover texture to every sprite kernel. When there is no wetness or sheen, or
        /// LightPlain is false, a cleared 1x1 texture is bound instead, so the kernels always have
        /// something to read.
        /// </summary>
        void DrawCover(Vector2 lightMin, Vector2 lightExtent, Vector2Int lightSize) {
            if (Wetness <= 0 || sheen <= 0 || !LightPlain) {
                // The 1x1 placeholder is rebuilt and cleared only when it is missing or its GPU
                // resource was lost. Otherwise it is reused as it is.
                if (_noCover == null || !_noCover.IsCreated()) {
                    KillTexture(ref _noCover);
                    _noCover = new RenderTexture(1, 1, 0, RenderTextureFormat.RFloat) {
                        name = "World Light No Sprite Cover", filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave
                    };
                    _noCover.Create();
                    // The command buffer is created lazily and shared with the full cover path
                    // below.
                    if (_coverCommands == null) _coverCommands = new CommandBuffer { name = "World Light Sprite Cover" };
                    _coverCommands.Clear();
                    _coverCommands.SetRenderTarget(_noCover);
                    _coverCommands.ClearRenderTarget(false, true, Color.clear);
                    Graphics.ExecuteCommandBuffer(_coverCommands);
                }
                foreach (int id in _spriteKernels) compute.SetTexture(id, SpriteCoverId, _noCover);
                return;
            }
            // The cover runs at twice the light grid's resolution, so a 100x60 light grid gives a
            // 200x120 cover.
            Vector2Int coverSize = lightSize * 2;
            // The texture only ever grows, rounded up to multiples of 64 (200x120 allocates
            // 256x128). The viewport below limits drawing to the used corner.
            if (_cover == null || _cover.width < coverSize.x || _cover.height < coverSize.y) {
                KillTexture(ref _cover);
                _cover = new RenderTexture(Mathf.CeilToInt(coverSize.x / 64f) * 64, Mathf.CeilToInt(coverSize.y / 64f) * 64, 0, RenderTextureFormat.RFloat) {
                    name = "World Light Sprite Cover", filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave
                };
                _cover.Create();
            }
            if (_coverCommands == null) _coverCommands = new CommandBuffer { name = "World Light Sprite Cover" };
            _coverCommands.Clear();
            _coverCommands.SetRenderTarget(_cover);
            _coverCommands.ClearRenderTarget(false, true, Color.clear);
            _coverCommands.SetViewport(new Rect(0, 0, coverSize.x, coverSize.y));
            // The view matrix flips z and the ortho projection maps the light rectangle in world
            // units onto the viewport. A depth range of ±1000 keeps sprites at any z inside it.
            _coverCommands.SetViewProjectionMatrices(Matrix4x4.Scale(new Vector3(1, 1, -1)), Matrix4x4.Ortho(lightMin.x, lightMin.x + lightExtent.x, lightMin.y, lightMin.y + lightExtent.y, -1000, 1000));
            _coverCommands.SetGlobalFloat(MaskId, 1);
            // Without a mask material nothing is drawn, and the cleared cover is still bound.
            if (_maskMaterial != null) {
                Rect view = new Rect(lightMin, lightExtent);
                // Sprites are drawn into the mask only when they are showing and their world
                // bounds overlap the light rectangle.
                foreach (Seen s in Nearby(view)) {
                    SpriteRenderer sprite = s.sprite;
                    if (!Showing(sprite)) continue;
                    Bounds b = sprite.bounds;
                    if (view.Overlaps(new Rect(b.min, b.size))) _coverCommands.DrawRenderer(sprite, _maskMaterial);
                }
                // Moving height volumes seen as sprites add their own sprites, skipping nulls and
                // any already in _once.
                foreach (HeightVolume v in HeightVolume.Movers) {
                    if (v == null || !v.mover || v.seenAs != HeightVolume.SeenAs.Sprites) continue;
                    foreach (SpriteRenderer sprite in v.SeenSprites()) {
                        if (sprite == null || _once.Contains(sprite) || !Showing(sprite)) continue;
                        Bounds b = sprite.bounds;
                        if (view.Overlaps(new Rect(b.min, b.size))) _coverCommands.DrawRenderer(sprite, _maskMaterial);
                    }
                }
                
                // A volume standing below the view still counts if the tallest volume's height
                // plus one unit could reach into it. It also gets a 6-unit side margin and 1 unit
                // above the view.
                float maxLift = HeightVolume.Tallest + 1;
                for (int i = 0; i < _drawn.Count; i++) {
                    HeightVolume volume = _drawn[i];
                    if (volume == null || volume.covers == null) continue;
                    Vector2 p = volume.StoodAt;
                    if (p.x < view.xMin - 6 || p.x > view.xMax + 6 || p.y + maxLift < view.yMin || p.y > view.yMax + 1) continue;
                    // Example: with view.yMin 10, p.y 5 and ArtTop 4.5, the check 5 + 4.5 + 1 =
                    // 10.5 ≥ 10 passes, so the covers are drawn.
                    if (p.y + 1 >= view.yMin || p.y + ArtTop(i, volume) + 1 >= view.yMin) Covers(_coverCommands, volume.covers, 1);
                }
                _coverCommands.SetGlobalFloat(MaskId, 1);
            }
            // The buffer runs immediately rather than with a camera, so the cover is filled before
            // later dispatches in the same frame read it.
            Graphics.ExecuteCommandBuffer(_coverCommands);
            foreach (int id in _spriteKernels) compute.SetTexture(id, SpriteCoverId, _cover);
        }
        
        /// <summary>
        /// Counts as showing only if enabled, active, not force-hidden, with a sprite set and alpha
        /// at least 0.5, so faded sprites do not cover.
        /// </summary>
        static bool Showing(SpriteRenderer sprite) {
            return sprite != null && sprite.enabled && sprite.gameObject.activeInHierarchy && !sprite.forceRenderingOff && sprite.sprite != null && sprite.color.a >= 0.5f;
        }

        /// <summary>
        /// Builds, for each volume, a list of (start, count) point ranges in _allPoints for the
        /// merging volumes it merges with. _otherStarts[i] is where volume i's list begins in
        /// _otherRanges, and a volume that does not merge gets an empty span.
        /// </summary>
        void MergedOutlines(ComputeShader cs, List<HeightVolume> volumes) {
            _otherRanges.Clear();
            _otherStarts.Clear();
            _merging.Clear();
            for (int i = 0; i < volumes.Count; i++) if (volumes[i].mergeWalls) _merging.Add(i);
            for (int i = 0; i < volumes.Count; i++) {
                _otherStarts.Add(_otherRanges.Count);
                if (!volumes[i].mergeWalls) continue;
                foreach (int j in _merging) {
                    if (!volumes[i].MergesWith(volumes[j])) continue;
                    // A range's length is the next start minus this one, or the point total for
                    // the last volume. With _starts [0,4,9] and 12 points, volume 2 has 3 points.
                    int n = (j + 1 < _starts.Count ? _starts[j + 1] : _allPoints.Count) - _starts[j];
                    // Outlines with fewer than 3 points enclose nothing and are skipped.
                    if (n >= 3) _otherRanges.Add(new Vector2Int(_starts[j], n));
                }
            }
            // The buffer only grows, to a power of two no smaller than SoftWords. Max(1, …) keeps
            // a buffer bound even with no ranges. The stride of 8 fits one Vector2Int.
            if (_others == null || _otherCapacity < Mathf.Max(1, _otherRanges.Count)) {
                _others?.Release();
                _otherCapacity = Mathf.NextPowerOfTwo(Mathf.Max(SoftWords, _otherRanges.Count));
                _others = new ComputeBuffer(_otherCapacity, 8);
            }
            if (_otherRanges.Count > 0) _others.SetData(_otherRanges);
            cs.SetBuffer(_volume, OthersId, _others);
        }

        /// <summary>
        /// Widens an opening so it spans the wall it is cut into. It finds the outline edge nearest
        /// the opening's centre, with the last point wrapping to the first.
        /// </summary>
        Vector2 ThroughWall(HeightVolume volume, HeightVolume.Opening opening, List<Vector2> outline) {
            Vector2 ask = opening.size;
            if (outline.Count < 2) return ask;
            float best = float.MaxValue;
            Vector2 edge = Vector2.right;
            for (int i = 0; i < outline.Count; i++) {
                Vector2 a = outline[i], edgeWay = outline[(i + 1) % outline.Count] - a;
                // Projects the centre onto the segment, with t clamped to its ends. The
                // squared-length floor avoids dividing by zero on repeated points.
                float t = Mathf.Clamp01(Vector2.Dot(opening.center - a, edgeWay) / Mathf.Max(edgeWay.sqrMagnitude, 0.0001f));
                float d = Vector2.Distance(opening.center, a + edgeWay * t);
                if (d < best) { best = d; edge = edgeWay; }
            }
            float cell = Mathf.Max(volume.wallThickness, 1f / cellsPerUnit);
            // Example: best 0.2, wallThickness 0.5 and cellsPerUnit 10 give cell 0.5 and need
            // (0.7)*2 + 0.2 = 1.6.
            float need = (best + cell) * 2 + 2f / cellsPerUnit;
            // A mostly horizontal edge widens the opening in y, across the wall. A mostly vertical
            // edge widens it in x. The requested size is never shrunk.
            if (Mathf.Abs(edge.x) >= Mathf.Abs(edge.y)) ask.y = Mathf.Max(ask.y, need);
            else ask.x = Mathf.Max(ask.x, need);
            return ask;
        }

        /// <summary>
        /// Returns true if any point in the volume's range has a nonzero rise. The range must lie
        /// within _allRises.
        /// </summary>
        bool Uneven(int volume, int count) {
            for (int i = _starts[volume]; i < _starts[volume] + count; i++) if (_allRises[i] != 0) return true;
            return false;
        }

        /// <summary>
        /// Uses the sign of the shoelace sum: -1 for clockwise, and 1 for counter-clockwise,
        /// degenerate or empty ranges.
        /// </summary>
        static float Winding(List<Vector2> points, int start, int count) {
            float sum = 0;
            for (int j = 0; j < count; j++) {
                Vector2 a = points[start + j], b = points[start + (j + 1) % count];
                sum += a.x * b.y - b.x * a.y;
            }
            return sum < 0 ? -1 : 1;
        }

        /// <summary>
        /// Reads points[start] before the loop, so count must be at least 1.
        /// </summary>
        static Rect Bounds(List<Vector2> points, int start, int count) {
            Vector2 mn = points[start], mx = points[start];
            for (int j = start + 1; j < start + count; j++) {
                mn = Vector2.Min(mn, points[j]);
                mx = Vector2.Max(mx, points[j]);
            }
            return Rect.MinMaxRect(mn.x, mn.y, mx.x, mx.y);
        }

        /// <summary>
        /// Converts a world rectangle to a cell rectangle relative to origin. Flooring the minimum
        /// and ceiling the maximum keep partly covered cells. The result is clamped to the grid
        /// and, when clipping is on, to the clip window.
        /// </summary>
        bool Area(Rect bounds, Rect grid, Vector2 origin, Vector2Int gridSize, out Vector2Int min, out Vector2Int size) {
            min = size = Vector2Int.zero;
            if (!bounds.Overlaps(grid)) return false;
            // Example: origin 0, cellsPerUnit 4 and bounds (1.1,0.3)-(2.2,0.9) give a (4,1), b
            // (9,4) and size (5,3).
            Vector2Int a = Vector2Int.FloorToInt((bounds.min - origin) * cellsPerUnit);
            Vector2Int b = Vector2Int.CeilToInt((bounds.max - origin) * cellsPerUnit);
            a = Vector2Int.Max(a, Vector2Int.zero);
            b = Vector2Int.Min(b, gridSize);
            if (_clipping) {
                a = Vector2Int.Max(a, _clipMin);
                b = Vector2Int.Min(b, _clipMax);
            }
            size = b - a;
            min = a;
            return size.x > 0 && size.y > 0;
        }

        /// <summary>
        /// Finds the greatest height reached by volumes whose outline bounds overlap the grid. It
        /// returns 0 while _starts is out of step with _drawn.
        /// </summary>
        float TallestIn(Rect grid) {
            float tallest = 0;
            List<HeightVolume> volumes = _drawn;
            if (_starts.Count != volumes.Count) return 0;
            bool playing = Application.isPlaying;
            for (int i = 0; i < volumes.Count; i++) {
                HeightVolume volume = volumes[i];
                // In edit mode inactive volumes are skipped. Volumes that are OnBody never count.
                if (volume == null || (!playing && !volume.isActiveAndEnabled) || volume.OnBody) continue;
                int point = (i + 1 < _starts.Count ? _starts[i + 1] : _allPoints.Count) - _starts[i];
                if (point <= 0 || !_pointBounds[i].Overlaps(grid)) continue;
                // Height is TopHeight scaled by the absolute world y scale, plus Lift and
                // lightRaise.
                tallest = Mathf.Max(tallest, volume.TopHeight * Mathf.Abs(volume.transform.lossyScale.y) + volume.Lift + volume.lightRaise);
            }
            return tallest;
        }

        /// <summary>Hands the compute shader the image that grooves the walls, or switches the grooving off.</summary>
        void SetRelief(ComputeShader cs) {
            Texture2D map = Environment.Relief.On ? Environment.Relief.Texture : null;
            // Without a relief texture a black texture and zero shade are bound, so grooving has
            // no effect. The step count is still set.
            cs.SetTexture(_lightKernel, ReliefId, map != null ? map : Texture2D.blackTexture);
            cs.SetFloat(ReliefShadeId, map != null ? reliefShade : 0);
            cs.SetInt(ReliefStepsId, Core.Detail.Lit.reliefSteps);
            if (map == null) return;
            Rect bounds = Environment.Relief.Bounds;
            // The rectangle is packed as its minimum corner and reciprocal size, so world
            // positions map to texture coordinates with a multiply.
            cs.SetVector(ReliefRectId, new Vector4(bounds.xMin, bounds.yMin, 1f / bounds.width, 1f / bounds.height));
            cs.SetFloat(ReliefCellId, Environment.Relief.Cell);
            cs.SetFloat(ReliefScaleId, Environment.Relief.TextureMetres / 1.45f);
        }

        /// <summary>
        /// Sets every light-kernel uniform, then dispatches lamp shadows, probes and the light
        /// kernel. After that it optionally runs haze and separable blurs.
        /// </summary>
        void DrawLight(ComputeShader cs, Vector2 lightMin, Vector2Int lightSize, float maxHeight, float topHeight, float flash, Vector3 strike) {
            // t is the fraction of the day, so hour 18 gives 0.75.
            float t = Mathf.Repeat(Hour / 24f, 1f);
            float storm = 1f;
            World.WeatherSystem weather = World.WeatherSystem.Instance;
            // Example: weatherInfluence 1, SweepSpread 0.2 and weather.Light 0.6 give InverseLerp
            // 0.5, so storm is 0.5.
            if (weather != null && weatherInfluence > 0) storm = Mathf.Lerp(1f, Mathf.InverseLerp(SweepSpread, 1f, weather.Light), weatherInfluence);
            World.DayNightLighting day = DayNightSource();
            bool daylight = Hour >= sunrise && Hour <= sunset;
            // lit scales the night floor below and drops as Up() grows during the day.
            float lit = daylight ? 1 - Up() : 1;
            Color shade, sun;
            Vector2Int mistSize;
            bool mist;
            int soft;
            // Example: a share of 0.6 gives 60% of the sky colour as sun, and the other 40% is
            // cooled and tinted into shade.
            if (day != null) {  // the lights run the same sky as the light around them, so the two fade in step
                Color sky = day.SkyAt(t);
                float share = (daylight ? directShare : moonShare) * Up() * storm;
                sun = sky * share;
                shade = CooledShade(sky * (1 - share)) * shadeTint;
            } else {
                shade = ambient.Evaluate(t);
                sun = SunLight() * storm;
                if (weather != null && weatherInfluence > 0) shade *= Color.Lerp(Color.white, weather.Tint * Mathf.Lerp(0.8f, 1f, weather.Light), weatherInfluence);
            }
            // lightningFill splits the flash. With a fill of 0.3, 30% goes into ambient everywhere
            // and 70% stays on the strike point.
            Color strikeColor = lightningColor * (lightningStrength * flash);
            shade += strikeColor * lightningFill;
            strikeColor *= 1 - lightningFill;
            cs.SetVector(FlashPointId, strike);
            cs.SetVector(FlashColorId, flash > 0 ? new Vector4(strikeColor.r, strikeColor.g, strikeColor.b, 0) : Vector4.zero);
            cs.SetBuffer(_lightKernel, LightsId, _lights);
            cs.SetInt(LightCountId, _gpuLights.Count);
            cs.SetFloat(SkyOcclusionId, skyOcclusion);
            SetRelief(cs);
            cs.SetFloat(IndoorLightId, indoorLight);
            cs.SetFloat(LightShadowStrengthId, lightShadowStrength);
            cs.SetFloat(LightUprightId, lightUpright);
            // The fade end is kept at least 0.01 past its start, so the range is never empty or
            // inverted.
            cs.SetVector(LightShadowFadeId, new Vector2(lightShadowFade.x, Mathf.Max(lightShadowFade.y, lightShadowFade.x + 0.01f)));
            cs.SetTexture(_lightKernel, LightId, _light);
            cs.SetTexture(_lightKernel, RainOutId, _rain);
            cs.SetFloat(HazeStrengthId, haze);
            cs.SetInt(HazeStepsId, hazeSteps);
            cs.SetFloat(HazeReachId, hazeReach);
            cs.SetFloat(HazeLightsId, hazeLights);
            cs.SetFloat(HazeDensityId, hazeDensity);
            cs.SetFloat(HazeForwardId, hazeForward);
            cs.SetFloat(HazeShaftsId, hazeShafts);
            SetInts(cs, LightSizeId, lightSize.x, lightSize.y);
            cs.SetVector(ViewMinId, lightMin);
            // The view size in world units is the light texel count divided by lightPerUnit.
            cs.SetVector(ViewSizeId, (Vector2)lightSize / lightPerUnit);
            cs.SetVector(SunDirId, SunDirection);
            cs.SetFloat(SunElevationId, SunElevation * Mathf.Deg2Rad);
            cs.SetVector(SunColorId, new Vector4(sun.r, sun.g, sun.b, 0));
            cs.SetVector(AmbientId, new Vector4(shade.r, shade.g, shade.b, 0));
            // The unfloored sky light is published globally before the night floor is derived from
            // it.
            SkyLight = shade + sun;
            Shader.SetGlobalVector(WorldSkyLightId, SkyLight);
            Color floor = SkyLight * (nightShadeFloor * lit);
            cs.SetVector(NightFloorId, new Vector4(floor.r, floor.g, floor.b, 0));
            cs.SetFloat(ShadowStrengthId, shadowStrength);
            // Debug views apply only when LightPlain is false.
            cs.SetInt(DebugId, (int)(LightPlain ? DebugView.None : debugView));
            cs.SetFloat(MaxHeightId, maxHeight);
            cs.SetFloat(TopHeightId, topHeight);
            Atmosphere(cs, weather);
            using (Core.GpuSpan _ = Core.GpuSpan.Of("Light Lamps")) LampShadows(cs);
            using (Core.GpuSpan _ = Core.GpuSpan.Of("Light Probes")) Probes(cs, lightMin, lightSize);
            using (Core.GpuSpan _ = Core.GpuSpan.Of("Light Kernel")) cs.Dispatch(_lightKernel, Groups(lightSize.x, 8), Groups(lightSize.y, 8), 1);
            mistSize = HazeSize(lightSize);
            // Mist runs only in LightPlain, when there is haze or when wet sheen is on and
            // Core.Detail.Effects is set.
            mist = (haze > 0 || (Wetness > 0 && sheen > 0 && Core.Detail.Effects)) && LightPlain;
            if (mist) {
                SetInts(cs, HazeSizeId, mistSize.x, mistSize.y);
                cs.SetBuffer(_mist, LightsId, _lights);
                cs.SetTexture(_mist, HazeOutId, _haze);
                using (Core.GpuSpan _ = Core.GpuSpan.Of("Light Haze")) cs.Dispatch(_mist, Groups(mistSize.x, 8), Groups(mistSize.y, 8), 1);
            }

            // The blur radius is smoothing in light texels, clamped to 0..8. Smoothing 0.5 at 6
            // per unit gives 3.
            soft = Mathf.Clamp(Mathf.RoundToInt(smoothing * lightPerUnit), 0, 8);
            if (soft > 0 && LightPlain) {
                cs.SetInt(BlurRadiusId, soft);
                cs.SetFloat(BlurEdgeId, keepEdges);
                // The horizontal pass writes into _blurred and the vertical pass writes back, so
                // the result ends in _light.
                BlurPass(cs, _light, _blurred, new Vector2Int(1, 0), lightSize);
                BlurPass(cs, _blurred, _light, new Vector2Int(0, 1), lightSize);
                if (mist) {  // a softened light edge takes the mist's with it
                    // Mist uses half the radius, but at least 1, so a radius of 3 becomes 1.
                    cs.SetInt(BlurRadiusId, Mathf.Max(1, soft / 2));
                    BlurPass(cs, _haze, _blurred, new Vector2Int(1, 0), mistSize);
                    BlurPass(cs, _blurred, _haze, new Vector2Int(0, 1), mistSize);
                }
            }
        }

        /// <summary>
        /// Without a weather system there is no wind or overcast, and drift runs to the right.
        /// </summary>
        void Atmosphere(ComputeShader cs, World.WeatherSystem weather) {
            float wind = weather != null ? weather.Wind : 0, overcast = weather != null ? 1 - weather.Light : 0;
            Vector2 across = weather != null && weather.windDirection.sqrMagnitude > 0.0001f ? weather.windDirection.normalized : Vector2.right;
            if (Application.isPlaying) {  // drift the clouds the way the wind goes
                float step = Time.deltaTime;
                // Speed lerps from cloudSpeed.x to cloudSpeed.y by wind strength. Drift only
                // advances in play mode.
                _cloudOffset -= across * (Mathf.Lerp(cloudSpeed.x, cloudSpeed.y, wind) * step);
                // Wrapping at 4096 keeps the offset bounded so float precision does not degrade
                // over long sessions.
                _cloudOffset = Wrap(_cloudOffset, 4096f);
            }
            cs.SetFloat(AOId, occlusion);
            cs.SetFloat(AODirectId, occlusionDirect);
            cs.SetFloat(CloudShadowId, cloudShadows);
            cs.SetFloat(CloudCoverId, Mathf.Lerp(clouds, 1, overcast));  // a sky already grey casts barely any darker for them
            cs.SetFloat(CloudScaleId, cloudSize);
            cs.SetFloat(CloudHeightId, cloudHeight);
            cs.SetVector(CloudOffsetId, _cloudOffset);
            cs.SetFloat(WetId, Wetness);
            cs.SetFloat(WetDarkenId, wetDarken);
            cs.SetFloat(SheenId, sheen);
        }

        /// <summary>
        /// Moves wetness toward 1 while rain exceeds 0.05, and toward 0 otherwise. With rain 0.5, 1
        /// minute and soakMinutes 10, each call adds 0.05.
        /// </summary>
        void Soak() {
            if (!Application.isPlaying) return;
            World.WeatherSystem weather = World.WeatherSystem.Instance;
            // Without a world clock, Time.deltaTime is used as the minute count.
            float rain = weather != null ? weather.Rain : 0, minutes = World.WorldClock.Instance != null ? World.WorldClock.Instance.DeltaMinutes : Time.deltaTime;
            _wetness = rain > 0.05f ? Mathf.MoveTowards(_wetness, 1, rain * minutes / soakMinutes) : Mathf.MoveTowards(_wetness, 0, minutes / dryMinutes);
        }

        /// <summary>
        /// Mathf.Repeat keeps each axis in [0,size), so -1 wraps to 4095.
        /// </summary>
        static Vector2 Wrap(Vector2 v, float size) {
            return new Vector2(Mathf.Repeat(v.x, size), Mathf.Repeat(v.y, size));
        }
        
        /// <summary>
        /// Runs one direction of a separable blur: step (1,0) is horizontal and (0,1) is vertical.
        /// </summary>
        void BlurPass(ComputeShader cs, RenderTexture from, RenderTexture to, Vector2Int step, Vector2Int size) {
            SetInts(cs, BlurStepId, step.x, step.y);
            SetInts(cs, BlurSizeId, size.x, size.y);
            cs.SetTexture(_blur, BlurInId, from);
            cs.SetTexture(_blur, BlurOutId, to);
            cs.Dispatch(_blur, Groups(size.x, 8), Groups(size.y, 8), 1);
        }

        /// <summary>
        /// Reads the 2D light manager's internal static list by reflection. The lookup happens
        /// once, and its result, even null, is cached in static fields from then on.
        /// </summary>
        static List<Light2D> LiveLights() {
            if (_liveLooked) return _liveLights;
            _liveLooked = true;
            try {
                System.Reflection.FieldInfo field = typeof(Light2D).Assembly.GetType("UnityEngine.Rendering.Universal.Light2DManager")?.GetField("s_Lights", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                _liveLights = field?.GetValue(null) as List<Light2D>;
            } catch (System.Exception) { _liveLights = null; }
            return _liveLights;
        }

        /// <summary>Sorts the pipeline's 2D lights into point and global lists. Without the pipeline's own list the scene is rescanned at most twice a second.</summary>
        void ScanLights() {
            List<Light2D> live = LiveLights();
            if (live != null) {
                // With the live list, both lists are rebuilt on every call and destroyed lights
                // are skipped.
                _pointLights.Clear();
                _globalLights.Clear();
                for (int i = 0; i < live.Count; i++) {
                    Light2D light = live[i];
                    if (light == null) continue;
                    if (light.lightType == Light2D.LightType.Point) _pointLights.Add(light);
                    else if (light.lightType == Light2D.LightType.Global) _globalLights.Add(light);
                }
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (now < _nextLightScan) return;
            _nextLightScan = now + 0.5f;
            _pointLights.Clear();
            _globalLights.Clear();
            // The fallback includes inactive objects.
            foreach (Light2D light in FindObjectsByType<Light2D>(FindObjectsInactive.Include)) {
                if (light.lightType == Light2D.LightType.Point) _pointLights.Add(light);
                else if (light.lightType == Light2D.LightType.Global) _globalLights.Add(light);
            }
        }

        /// <summary>Gathers the point lights that can reach the view and packs each into the form the compute shaders read, queueing shadow tiles for those that cast. Returns the largest reach rounded up, capped at 16.</summary>
        float GatherLights(Camera view, Vector2 viewMin, Vector2 viewMax, float maxHeight) {
            _gpuLights.Clear();
            _lampsToDo.Clear();
            // With 2D lights off, no lights or shadow tiles are produced and ForgetLamps is not
            // reached.
            if (!drive2DLights) return 0;
            ScanLights();
            float bulge = 0;
            // Past 64 lights, the nearest to the camera are sorted first so the 64-light cap keeps
            // them. _nearFrom is set before the sort.
            if (_pointLights.Count > 64) {
                _nearFrom = view.transform.position;
                _pointLights.Sort(NearerFirst);
            }
            foreach (Light2D light in _pointLights) {
                if (_gpuLights.Count >= 64) break;
                if (!Shines(light, view)) continue;
                float strength = light.intensity * light.color.a * lightStrength;
                float reach = light.pointLightOuterRadius;
                if (strength <= 0.001f || reach <= 0.01f) continue;
                // When Core.Detail.Far is set, lights reaching under 3 units are dropped.
                if (Core.Detail.Far && reach < 3) continue;
                LightHeight height;
                light.TryGetComponent(out height);
                float lifted = height != null ? height.height : lightHeight;
                // A light at (5,4) lifted 1.5 has its ground point at (5,2.5).
                Vector2 ground = (Vector2)light.transform.position - new Vector2(0, lifted);
                // The cull box is extended by maxHeight below the view, so lights under it still
                // count.
                if (ground.x + reach < viewMin.x || ground.x - reach > viewMax.x || ground.y + reach + maxHeight < viewMin.y || ground.y - reach > viewMax.y) continue;
                float angle = light.pointLightOuterAngle;
                Vector2 facing = ((Vector2)light.transform.up).normalized;
                float casts = height != null ? (height.castShadows ? 1f : 0f) : (light.shadowsEnabled ? light.shadowIntensity : 0f);
                Color lit = light.color * strength;
                // LampSquare runs inside the initializer before Add, so _gpuLights.Count is this
                // light's index when queued. The colour's alpha carries the inner radius capped at
                // 90% of reach. A cone of -2 marks a full circle, below any cosine.
                _gpuLights.Add(new GpuLight {
                    tile = LampSquare(light, ground, lifted, reach, height != null ? height.size : lightSize, casts), position = new Vector4(ground.x, ground.y, lifted, reach),
                    color = new Vector4(lit.r, lit.g, lit.b, Mathf.Min(light.pointLightInnerRadius, reach * 0.9f)),
                    cone = new Vector4(facing.x, facing.y, angle >= 359.9f ? -2 : Mathf.Cos(angle * 0.5f * Mathf.Deg2Rad), Mathf.Cos(Mathf.Min(light.pointLightInnerAngle, angle) * 0.5f * Mathf.Deg2Rad)),
                    extra = new Vector4(FalloffPower(light.falloffIntensity), height != null ? height.size : lightSize, casts, 0)
                });
                bulge = Mathf.Max(bulge, reach);
            }
            ForgetLamps();
            // Reach 7.3 returns 8. The result never exceeds 16.
            return Mathf.Min(Mathf.Ceil(bulge), 16f);
        }

        /// <summary>The shadow tile a light draws into, claimed from the free slots and queued for a redraw when its key changes. A w of -1 means the light has no tile.</summary>
        Vector4 LampSquare(Light2D light, Vector2 ground, float height, float radius, float size, float shadows) {
            // Lights that cast no shadow get no tile.
            if (shadows <= 0) return new Vector4(0, 0, 0, -1);
            // All 64 slots are pushed in descending order when the pool is empty and unused, so 0
            // is popped first.
            if (_freeLampSlots.Count == 0 && _lamps.Count == 0) for (int i = 63; i >= 0; i--) _freeLampSlots.Push(i);
            if (!_lamps.TryGetValue(light, out Lamp lamp)) {
                if (_freeLampSlots.Count == 0) return new Vector4(0, 0, 0, -1);  // more lamps at the same moment than tiles for them: the ones left over light with no shadow of their own
                lamp = new Lamp { slot = _freeLampSlots.Pop() };
                _lamps[light] = lamp;
            }
            // The seen stamp is refreshed each gather before ForgetLamps runs.
            lamp.seen = _lampFrame;
            // Reach has hysteresis: radius 5 sets reach 6, which holds until the radius exceeds 6
            // or drops under 3.6.
            if (radius > lamp.reach || radius < lamp.reach * 0.6f) lamp.reach = Mathf.Ceil(radius * 1.15f);
            // Fits 128 cells across the diameter, capped at 1.5 times lightPerUnit. Reach 6 gives
            // 10.67, or 6 at 4 per unit.
            float cells = Mathf.Min(128f / (lamp.reach * 2), lightPerUnit * 1.5f);
            int tile = Mathf.Min(LampTile, Mathf.CeilToInt(lamp.reach * 2 * cells) + 1);
            // The key is quantised to 1/32 unit, so motion below that does not trigger a redraw.
            Vector4 key = new Vector4(Mathf.Round(ground.x * 32f), Mathf.Round(ground.y * 32f), Mathf.Round(height * 32f), Mathf.Round((lamp.reach + size * 7f + cells) * 32f));
            // At most 8 redraws are queued per gather. Lights past that keep their last tile and
            // retry on later gathers.
            if ((!lamp.ready || lamp.key != key || lamp.dirty) && _lampsToDo.Count < 8) {
                // The tile origin is snapped to the tile's own cell grid.
                Vector2 lo = new Vector2(Mathf.Floor((ground.x - lamp.reach) * cells), Mathf.Floor((ground.y - lamp.reach) * cells)) / cells;
                lamp.tile = new Vector4(lo.x, lo.y, cells, lamp.slot);
                lamp.key = key;
                lamp.dirty = false;
                lamp.traced = _renders;
                lamp.ready = true;
                // Queues the light's index and its tile size in pixels.
                _lampsToDo.Add(new Vector2Int(_gpuLights.Count, tile));
            }
            return lamp.ready ? lamp.tile : new Vector4(0, 0, 0, -1);
        }
    }
}

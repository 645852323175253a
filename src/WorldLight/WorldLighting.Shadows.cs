/*
 * Builds the GPU lighting inputs on the WorldLighting component: it sizes compute buffers and
 * textures, sweeps sun and lightning visibility over the cell grid, updates light probes and nook
 * occlusion, and rasterises character and horse sprites into body-shadow textures. Allocate must
 * run first, because the sweeps use its `_sunVisCapacity` as their slot stride and the kernels
 * bind its buffers. SweepSun keeps two sun banks and crossfades between them, and each bank caches
 * a hash of the map state so an unchanged bank is not swept again. Sweep widens the shared
 * `_softBand` through Soften, which tells SweepSun which rows the soft-shadow kernel must redo.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;
using Animals;
using Player;

namespace WorldLight
{
    public partial class WorldLighting : MonoBehaviour
    {
        /// <summary>
        /// Grows GPU storage and never shrinks it, rounding capacities up to powers of two so small
        /// map changes don't reallocate every frame. It returns true when the cell or coarse
        /// buffers were rebuilt, because their old contents are lost and the caller must refill
        /// them.
        /// </summary>
        bool Allocate(Vector2Int gridSize, Vector2Int lightSize)
        {
            int needed = gridSize.x * gridSize.y;
            var remakeTiles = false;
            // All six cell buffers are rebuilt together. They share one capacity, and each holds
            // two entries per cell.
            if (_shadow == null || _cellCapacity < needed)
            {
                remakeTiles = true;
                _shadow?.Release();
                _view?.Release();
                _flags?.Release();
                _keptShadow?.Release();
                _keptView?.Release();
                _keptFlags?.Release();
                // For example, a 100x60 grid needs 6000 cells, which rounds up to a capacity of
                // 8192, so each buffer holds 16384 ints.
                _cellCapacity = Mathf.NextPowerOfTwo(needed);
                _shadow = new ComputeBuffer(_cellCapacity * 2, 4);
                _view = new ComputeBuffer(_cellCapacity * 2, 4);
                _flags = new ComputeBuffer(_cellCapacity * 2, 4);
                _keptShadow = new ComputeBuffer(_cellCapacity * 2, 4);
                _keptView = new ComputeBuffer(_cellCapacity * 2, 4);
                _keptFlags = new ComputeBuffer(_cellCapacity * 2, 4);
            }
            // The sun visibility buffer has nine slots, each `_sunVisCapacity * 2` entries long:
            // four ray slots for each of the two banks (`bank * 4 + i`), plus the lightning slot
            // at index 8 that SweepFlash writes.
            if (_sunVis == null || _sunVisCapacity < _cellCapacity)
            {
                _sunVis?.Release();
                _sunVisCapacity = _cellCapacity;
                _sunVis = new ComputeBuffer(_sunVisCapacity * 2 * 9, 4);
                _sweepTemp?.Release();
                _sweepTemp = new ComputeBuffer(_sunVisCapacity * 2, 4);
                _sunSoft?.Release();
                _sunSoft = new ComputeBuffer(_sunVisCapacity * SoftWords, 4);
                // The new buffers hold nothing yet, so the cached hashes are set to -1 and the
                // next SweepSun and SweepFlash run their sweeps again.
                _bankSwept[0] = _bankSwept[1] = -1;
                _flashSwept = -1;
            }
            var coarseSize = CoarseSize(gridSize);
            if (_coarse == null || _coarseCapacity < coarseSize.x * coarseSize.y)
            {
                remakeTiles = true;
                _coarse?.Release();
                _coarseCapacity = Mathf.NextPowerOfTwo(coarseSize.x * coarseSize.y);
                _coarse = new ComputeBuffer(_coarseCapacity, 4);
            }
            if (_lights == null)
            {
                // The compute buffer is exactly the shader's struct, 20 floats.
                _lights = new ComputeBuffer(64, 4 * 20);
            }
            // The light, blur, rain and haze textures are remade together whenever the light area
            // outgrows them, so they always share one size class. The haze texture is half size.
            if (_light == null || _light.width < lightSize.x || _light.height < lightSize.y)
            {
                KillTexture(ref _light);
                KillTexture(ref _blurred);
                KillTexture(ref _haze);
                KillTexture(ref _rain);
                _rain = MakeTexture("World Light Rain", lightSize);
                _light = MakeTexture("World Light", lightSize);
                _blurred = MakeTexture("World Light Blur", lightSize);
                _haze = MakeTexture("World Light Haze", HazeSize(lightSize));
            }
            return remakeTiles;
        }

        /// <summary>
        /// Sweeps sun shadows into two banks and crossfades between them. The bank being written
        /// (`_bankNow`) holds the newest sun angle, and the other bank keeps the previous result
        /// until `_bankBlend` reaches 1. After sweeping, it passes both bank offsets and the blend
        /// to the kernels that read them.
        /// </summary>
        void SweepSun(ComputeShader cs, Vector2Int gridSize)
        {
            // The sweep offset table and the four slots per bank allow at most four jittered rays.
            var rays = Mathf.Clamp(this.rays, 1, 4);
            // The stride comes from the allocated capacity, not the grid size, so slot offsets
            // stay fixed while the grid fits in the buffers.
            var count = _sunVisCapacity * 2;
            cs.SetInt(SunSweepsId, rays);
            cs.SetInt(SweepStrideId, count);
            cs.SetInt(SweepStillId, Application.isPlaying ? 1 : 0);
            cs.SetBuffer(_sunSweep, SunVisId, _sunVis);
            cs.SetBuffer(_sunSweep, SweepTempId, _sweepTemp);
            foreach (var kernel in _readKernels)
            {
                cs.SetBuffer(kernel, SunVisInId, _sunVis);
                cs.SetBuffer(kernel, SunSoftInId, _sunSoft);
            }
            cs.SetBuffer(_sunSoftKernel, SunVisInId, _sunVis);
            cs.SetBuffer(_sunSoftKernel, SunSoftId, _sunSoft);

            // The key is the sun angle in degrees and its elevation, both rounded to half a
            // degree. For example, an angle of 37.3 gives 74.6, which rounds to 75 and halves to
            // 37.5. Small drifts therefore don't trigger a new sweep.
            var ray = SunDirection.sqrMagnitude > 1e-6f ? SunDirection.normalized : Vector2.down;
            var wanted = new Vector2(Mathf.Round(Mathf.Atan2(ray.y, ray.x) * Mathf.Rad2Deg * 2f) / 2f,
                                     Mathf.Round(SunElevation * 2f) / 2f);
            if (_bankSun[_bankNow] != wanted)
            {
                // Banks flip only after a finished blend. If the sun moves again mid-fade, the
                // bank being faded in is overwritten instead, and the fade restarts from the older
                // bank.
                if (_bankBlend >= 1f && !SnapSun) _bankNow = 1 - _bankNow;
                _bankSun[_bankNow] = wanted;
                _bankSwept[_bankNow] = -1;
                // The fade starts from 0 only when the other bank holds a valid sweep. Otherwise
                // there is nothing to fade from, and the new bank shows at full weight.
                _bankBlend = _bankSwept[1 - _bankNow] >= 0 && !SnapSun ? 0f : 1f;
            }
            // In play mode the blend takes 1.5 seconds of unscaled time. In the editor, and when
            // SnapSun is set, it jumps straight to 1.
            _bankBlend = SnapSun ? 1f : Mathf.MoveTowards(_bankBlend, 1f,
                Application.isPlaying ? Time.unscaledDeltaTime / 1.5f : 1f);

            // This hash is the bank's up-to-date marker. It changes with the map origin, grid
            // size, map signature, `_stillSwept` and the ray count.
            var hash = HashCode(_mapOrigin, gridSize, _mapSignature, _stillSwept, rays);
            for (var bank = 0; bank < 2; bank++)
            {
                // Once the blend is complete, only the current bank is ever read, so the other
                // bank is left stale.
                if (bank != _bankNow && _bankBlend >= 1f) continue;
                // Outside play mode the hash check is skipped, so the editor sweeps every call.
                if (Application.isPlaying && _bankSwept[bank] == hash) continue;
                if (_bankSun[bank].y <= -900f) continue;
                // A partial sweep is allowed only when the bank was last swept at exactly the
                // `_sweepFrom` state. Then only the lines crossing `_dirtyCells` can have changed.
                var @partial = _sweepPartial && _bankSwept[bank] == HashCode(_mapOrigin, gridSize, _mapSignature, _sweepFrom, rays);
                _bankSwept[bank] = hash;
                _softAny = false;
                SweepBank(cs, gridSize, bank, rays, count, @partial);
                // If a partial sweep touched no lines, Soften was never called and the soft pass
                // has nothing to redo.
                if (@partial && !_softAny) continue;
                var band = @partial ? _softBand : new RectInt(0, 0, gridSize.x, gridSize.y);
                cs.SetInt(SoftBankId, bank);
                // Offset of this bank's first ray slot. For example, bank 1 starts at 4 strides.
                cs.SetInt(SoftBankBaseId, bank * 4 * count);
                SetInts(cs, SoftMinId, band.x, band.y);
                cs.Dispatch(_sunSoftKernel, Groups(band.width, 64), band.height, 1);
            }

            // Bank A is the one fading out and bank B the one fading in, so blend 0 shows the old
            // sun and blend 1 the new one.
            cs.SetInt(SweepBankAId, (1 - _bankNow) * 4 * count);
            cs.SetInt(SweepBankBId, _bankNow * 4 * count);
            cs.SetFloat(SweepBlendId, _bankBlend);
            cs.SetInt(SoftWasId, (1 - _bankNow) * 4);
            cs.SetInt(SoftNowId, _bankNow * 4);
            // The lightning slot sits after both banks' eight ray slots.
            cs.SetInt(FlashBaseId, 4 * 2 * count);
        }

        /// <summary>
        /// Sweeps one shadow pass, cast from a lightning strike, into the ninth slot of the sun
        /// visibility buffer. It returns at once when there is no flash or, in play mode, when the
        /// same strike over the same map was already swept.
        /// </summary>
        void SweepFlash(ComputeShader cs, Vector2Int gridSize, Vector2 middle, float flash, Vector3 strike)
        {
            if (flash <= 0f) return;
            // The ray points from the grid middle toward the strike. Dividing by `reach` gives a
            // unit vector, except for strikes within one unit of the middle, where the vector
            // stays shorter than 1.
            var from = (Vector2)strike - middle;
            var reach = Mathf.Max(from.magnitude, 1f);
            // The strike is passed as a Vector2, so only its x and y, quantised to 1/64 unit,
            // enter the hash.
            var hash = HashCode(_mapOrigin, gridSize, _mapSignature, _stillSwept, 1) * 31
                     + HashCode(strike, Vector2Int.zero, 0, 0, 0);
            if (Application.isPlaying && _flashSwept == hash) return;
            _flashSwept = hash;
            // The rise is the strike height over its horizontal distance, floored at 0.02. For
            // example, a strike 20 units away at height 8 gives 0.4.
            Sweep(cs, gridSize, from / reach, Mathf.Max(strike.z / reach, 0.02f), 4 * 2 * _sunVisCapacity * 2);
        }

        /// <summary>
        /// Combines the values with a multiply-by-31 chain. The origin is quantised to 1/64 unit,
        /// so (1.5, -0.25) contributes 96 and -16. Int arithmetic wraps on overflow, and different
        /// states can share a hash.
        /// </summary>
        static int HashCode(Vector2 origin, Vector2Int size, int signature, int still, int count)
            => (((((Mathf.RoundToInt(origin.x * 64f) * 31 + Mathf.RoundToInt(origin.y * 64f)) * 31
                + size.x) * 31 + size.y) * 31 + signature) * 31 + still) * 31 + count;

        /// <summary>
        /// `count` is the ray count and `stride` the slot length. The bank's `x` is the sun
        /// direction angle in degrees and `y` its elevation. Each ray is the centre direction
        /// rotated by its table offset, and its elevation is shifted the same way. Both offsets are
        /// scaled by `softness * SweepSpread`, and the rays together form the soft penumbra.
        /// </summary>
        void SweepBank(ComputeShader cs, Vector2Int gridSize, int bank,
                       int count, int stride, bool partial)
        {
            var elevation = _bankSun[bank].x * Mathf.Deg2Rad;
            var centre = new Vector2(Mathf.Cos(elevation), Mathf.Sin(elevation));
            var offsets = SweepFrom[count - 1];
            for (var i = 0; i < count; i++)
            {
                var direction = (Vector2)(Quaternion.Euler(0f, 0f, offsets[i].x * softness * SweepSpread) * centre);
                // Elevation is kept within 1 to 89 degrees so the tangent stays finite and
                // positive.
                var rise = Mathf.Clamp(_bankSun[bank].y + offsets[i].y * softness * SweepSpread, 1f, 89f);
                Sweep(cs, gridSize, direction, Mathf.Tan(rise * Mathf.Deg2Rad), (bank * 4 + i) * stride, partial);
            }
        }

        /// <summary>
        /// Grows `_softBand` to the bounding rectangle of every band reported since `_softAny` was
        /// cleared. The first call replaces whatever band was left from earlier.
        /// </summary>
        void Soften(RectInt cells)
        {
            if (!_softAny)
            {
                _softBand = cells;
                _softAny = true;
                return;
            }
            var lo = Vector2Int.Min(_softBand.min, cells.min);
            var hi = Vector2Int.Max(_softBand.max, cells.max);
            _softBand = new RectInt(lo, hi - lo);
        }

        /// <summary>
        /// Sets up one directional shadow sweep and dispatches it, one GPU thread per line. Lines
        /// run parallel to the ray, stepping one cell along the major axis at a time. `at` is the
        /// slot offset in the visibility buffer. A partial sweep dispatches only the lines that
        /// cross dirty cells.
        /// </summary>
        void Sweep(ComputeShader cs, Vector2Int gridSize, Vector2 direction,
                   float rise, int at, bool partial = false)
        {
            var cell = 1f / cellsPerUnit;
            rise = Mathf.Max(rise, 0.02f);
            var gridMin = new Vector2Int(Mathf.RoundToInt(_mapOrigin.x * cellsPerUnit),
                                         Mathf.RoundToInt(_mapOrigin.y * cellsPerUnit));

            // The major axis is whichever axis the direction leans on more, so each step along a
            // line moves one whole cell on that axis and at most one cell on the other.
            var xMajor = Mathf.Abs(direction.x) >= Mathf.Abs(direction.y);
            var major = xMajor ? gridSize.x : gridSize.y;
            var minor = xMajor ? gridSize.y : gridSize.x;
            var m = Mathf.Max(Mathf.Abs(xMajor ? direction.x : direction.y), 0.0001f);
            // Slope is the minor-axis shift per major step, negated. The floor of 0.0001 on the
            // divisor keeps it finite.
            var slope = -(xMajor ? direction.y : direction.x) / m;
            // When the direction points toward higher major coordinates, columns are numbered
            // negated, so the sweep runs from the far end.
            var fromEnd = (xMajor ? direction.x : direction.y) > 0;
            var majorLow = xMajor ? gridMin.x : gridMin.y;
            var minorLow = xMajor ? gridMin.y : gridMin.x;
            // World length of one step along the line. For example, with 4 cells per unit and
            // slope 0.5 it is 0.25 × √1.25 ≈ 0.28.
            var segment = cell * Mathf.Sqrt(1f + slope * slope);

            // First and last column numbers in the sweep's coordinates, which are negated when
            // sweeping from the end.
            var majorColumn = fromEnd ? -(majorLow + major - 1) : majorLow;
            var majorColumnEnd = majorColumn + major - 1;
            // A cell at a given column lies on line `minor - floor(column * slope)`. The floor is
            // monotonic across columns, so its extremes are at the two end columns. For example,
            // with columns 0 to 9 and slope 0.5 the extremes are 0 and 4.
            var along = Mathf.Min(Mathf.FloorToInt(majorColumn * slope), Mathf.FloorToInt(majorColumnEnd * slope));
            var along2 = Mathf.Max(Mathf.FloorToInt(majorColumn * slope), Mathf.FloorToInt(majorColumnEnd * slope));
            // The line range that covers every cell. Continuing the example, with `minorLow` 0 and
            // 8 rows the lines run from -4 to 7, which is 12 lines.
            var lineMin = minorLow - along2;
            var lineMax = minorLow + minor - 1 - along;

            cs.SetInt(SweepBaseId, at);
            cs.SetInt(SweepMajorXId, xMajor ? 1 : 0);
            cs.SetInt(SweepFromEndId, fromEnd ? 1 : 0);
            cs.SetFloat(SweepSlopeId, slope);
            // Height lost per step, in slice units.
            cs.SetFloat(SweepDropId, segment * rise / sliceHeight);
            // Number of steps needed to reach `maxShadowLength`, at least 1. For example, 10 units
            // at a step of 0.28 gives 36.
            cs.SetInt(SweepWindowId, Mathf.Max(1, Mathf.CeilToInt(maxShadowLength / segment)));
            SetInts(cs, SweepOriginId, majorLow, minorLow);
            var lineSpan = lineMax - lineMin + 1;

            // This branch either dispatches only the dirty runs and returns, or falls through to a
            // full sweep.
            if (partial)
            {
                // Only the lines the edit actually crossed: those are the only lines
                // whose shadow can have moved.
                _lineRuns.Clear();
                foreach (var rect in _dirtyCells)
                {
                    // Dirty rectangles are in grid-local cells with exclusive max edges, so 1 is
                    // taken off the max to get the last cell.
                    var majorLo = xMajor ? rect.xMin : rect.yMin;
                    var majorHi = (xMajor ? rect.xMax : rect.yMax) - 1;
                    var minorLo = xMajor ? rect.yMin : rect.xMin;
                    var minorHi = (xMajor ? rect.yMax : rect.xMax) - 1;
                    // Column numbers of the rectangle's two major edges, numbered the same way as
                    // `majorColumn` above.
                    var byLo = fromEnd ? -(majorLow + majorHi) : majorLow + majorLo;
                    var byHi = fromEnd ? -(majorLow + majorLo) : majorLow + majorHi;
                    var drift = Mathf.FloorToInt(byLo * slope);
                    var drift2 = Mathf.FloorToInt(byHi * slope);
                    // One extra line on each side covers rounding of the floor. The run is clamped
                    // to the lines that exist.
                    var spanLo = Mathf.Max(lineMin, minorLow + minorLo - Mathf.Max(drift, drift2) - 1);
                    var spanHi = Mathf.Min(lineMax, minorLow + minorHi - Mathf.Min(drift, drift2) + 1);
                    if (spanHi >= spanLo) _lineRuns.Add(new Vector2Int(spanLo, spanHi));
                }
                // Runs are sorted by start line, then merged in place when they overlap or touch.
                // For example, 3–7 and 8–10 become 3–10. The surplus entries are then trimmed off.
                _lineRuns.Sort(ByLineStart);
                var runs = 0;
                var covered = 0;
                for (var i = 0; i < _lineRuns.Count; i++)
                {
                    if (runs > 0 && _lineRuns[i].x <= _lineRuns[runs - 1].y + 1)
                    {
                        _lineRuns[runs - 1] = new Vector2Int(_lineRuns[runs - 1].x,
                            Mathf.Max(_lineRuns[runs - 1].y, _lineRuns[i].y));
                        continue;
                    }
                    _lineRuns[runs++] = _lineRuns[i];
                }
                _lineRuns.RemoveRange(runs, _lineRuns.Count - runs);
                // `covered` counts the distinct lines to resweep.
                foreach (var run in _lineRuns) covered += run.y - run.x + 1;
                // Past most of the column a partial sweep is all cost and no saving.
                if (covered * 4 < lineSpan * 3)
                {
                    foreach (var run in _lineRuns)
                    {
                        cs.SetInt(SweepLineMinId, run.x);
                        cs.SetInt(SweepLineCountId, run.y - run.x + 1);
                        cs.Dispatch(_sunSweep, Groups(run.y - run.x + 1, 64), 1, 1);
                        // Minor-axis rows these lines can reach, with one row of margin. Soft
                        // shadows are redone across the full major extent of those rows.
                        var alongLo = Mathf.Max(0, run.x + along - minorLow - 1);
                        var alongHi = Mathf.Min(minor - 1, run.y + along2 - minorLow + 1);
                        if (alongHi < alongLo) continue;
                        Soften(xMajor ? new RectInt(0, alongLo, gridSize.x, alongHi - alongLo + 1)
                                      : new RectInt(alongLo, 0, alongHi - alongLo + 1, gridSize.y));
                    }
                    return;
                }
                // The dirty lines cover three quarters or more of the range, so the whole grid is
                // softened and the full sweep below runs instead. For example, with 100 lines, 70
                // covered stays partial, since 280 < 300, while 80 covered goes full.
                Soften(new RectInt(0, 0, gridSize.x, gridSize.y));
            }

            cs.SetInt(SweepLineMinId, lineMin);
            cs.SetInt(SweepLineCountId, lineSpan);
            cs.Dispatch(_sunSweep, Groups(lineSpan, 64), 1, 1);
        }

        /// <summary>
        /// Binds the probe grid and nook occlusion for the light kernel. When LightPlain is set, it
        /// also updates the probes and rebuilds the nook buffer.
        /// </summary>
        void Probes(ComputeShader cs, Vector2 lightMin, Vector2Int lightSize)
        {
            var plain = LightPlain;
            // The probe grid covers the light area plus one unit on each side, plus one extra
            // probe. For example, an extent of 10 at spacing 2 gives ceil(12/2) + 1 = 7 probes.
            var spacing = Mathf.Max(probeSpacing, 0.1f);
            var lightExtent = (Vector2)lightSize / lightPerUnit;
            var floor = new Vector2Int(Mathf.FloorToInt((lightMin.x - 1f) / spacing),
                                       Mathf.FloorToInt((lightMin.y - 1f) / spacing));
            var size = new Vector2Int(Mathf.CeilToInt((lightExtent.x + 2f) / spacing) + 1,
                                      Mathf.CeilToInt((lightExtent.y + 2f) / spacing) + 1);
            if (_probes == null || _probeDims.x < size.x || _probeDims.y < size.y)
            {
                _probes?.Release();
                _probesWas?.Release();
                // Storage is rounded up per axis, and each probe position holds 3 height layers of
                // 6 entries.
                _probeDims = new Vector2Int(Mathf.NextPowerOfTwo(size.x), Mathf.NextPowerOfTwo(size.y));
                var count = _probeDims.x * _probeDims.y * 3 * 6;
                var target = GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource
                           | GraphicsBuffer.Target.CopyDestination;
                _probes = new GraphicsBuffer(target, count, SoftWords);
                // Only `_probes` is zero-filled. `_probesWas` is filled later by copying from
                // `_probes` before each update reads it.
                _probes.SetData(new Vector4[count]);
                _probesWas = new GraphicsBuffer(target, count, SoftWords);
            }
            // Each nook cell covers a 4x4 patch of map cells.
            var probeBlocks = new Vector2Int((_mapSize.x + 3) / 4, (_mapSize.y + 3) / 4);
            if (_nookBuffer == null || _nookCapacity < probeBlocks.x * probeBlocks.y)
            {
                _nookLowBuffer?.Release();
                _nookBuffer?.Release();
                // One nook entry per 4x4 block, rounded up. For example, a 37x20 map gives 10x5
                // blocks, and those 50 round up to a capacity of 64.
                _nookCapacity = Mathf.NextPowerOfTwo(Mathf.Max(probeBlocks.x * probeBlocks.y, 1));
                _nookLowBuffer = new ComputeBuffer(_nookCapacity, 4);
                _nookBuffer = new ComputeBuffer(_nookCapacity, 4);
            }

            cs.SetInts(ProbeDimsId, _probeDims.x, _probeDims.y, 3);
            cs.SetFloat(ProbeSpacingId, spacing);
            cs.SetVector(ProbeHeightsId, new Vector4(probeHeights.x, probeHeights.y, probeHeights.z));
            SetInts(cs, ProbeMinId, floor.x, floor.y);
            SetInts(cs, ProbeSizeId, size.x, size.y);
            SetInts(cs, NookSizeId, probeBlocks.x, probeBlocks.y);
            // Occlusion reach converted to blocks, rounded up, at least 1.
            cs.SetInt(NookRadiusId, Mathf.Max(1,
                Mathf.CeilToInt(occlusionReach * cellsPerUnit / 4f)));
            cs.SetBuffer(_lightKernel, ProbesInId, _probes);
            cs.SetBuffer(_lightKernel, NookInId, _nookBuffer);

            // Without LightPlain, the probes and nook buffer keep whatever they held last.
            if (!plain) return;
            var every = Mathf.Max(1, probeEvery);
            cs.SetInt(ProbeRaysId, probeRays);
            cs.SetInt(ProbeEveryId, every);
            // The phase cycles through 0 to `every - 1` frame by frame.
            cs.SetInt(ProbePhaseId, _probeFrame++ % every);
            cs.SetFloat(ProbeKeepId, probeKeep);
            // The turn advances by the golden angle (about 2.4 radians) each frame, and the shift
            // by the golden-ratio fraction. Successive offsets spread evenly without repeating.
            cs.SetFloat(ProbeTurnId, _probeFrame * 2.3999631f % (2f * Mathf.PI));
            cs.SetFloat(ProbeShiftId, (_probeFrame * 0.618034f) % 1f);
            cs.SetFloat(ProbeAlbedoId, probeAlbedo);
            cs.SetBuffer(_probeUpdate, ProbesId, _probes);
            cs.SetBuffer(_probeUpdate, ProbesInId, _probesWas);
            cs.SetBuffer(_probeUpdate, LightsId, _lights);
            // The copy must come before the dispatch, so the update reads last frame's probes
            // while writing new ones.
            Graphics.CopyBuffer(_probes, _probesWas);
            cs.Dispatch(_probeUpdate, Groups(size.x * size.y * 3, 64), 1, 1);

            cs.SetBuffer(_nookLow, NookLowId, _nookLowBuffer);
            // The nook pass runs in two steps: the low pass writes `_nookLowBuffer`, then the blur
            // reads it into `_nookBuffer`, which the light kernel samples.
            cs.Dispatch(_nookLow, Groups(probeBlocks.x, 8), Groups(probeBlocks.y, 8), 1);
            cs.SetBuffer(_nookBlur, NookLowId, _nookLowBuffer);
            cs.SetBuffer(_nookBlur, NookId, _nookBuffer);
            cs.Dispatch(_nookBlur, Groups(probeBlocks.x, 8), Groups(probeBlocks.y, 8), 1);
        }

        /// <summary>
        /// Records one command buffer that clears both body targets, then, when enabled, draws
        /// three passes. The first throws each body's sprites along the sun. The second draws the
        /// bodies in place into the other channels. The third projects bodies from each nearby lamp
        /// into that lamp's tile of an 8x8 atlas.
        /// </summary>
        void DrawBodyShadows(Vector2 lightMin, Vector2 lightExtent, Vector2Int lightSize)
        {
            // Body shadows are drawn at twice the light texture resolution, rounded up to
            // multiples of 64.
            var length = lightSize * 2;
            if (_moverShade == null || _moverShade.width < length.x || _moverShade.height < length.y)
            {
                KillTexture(ref _moverShade);
                _moverShade = new RenderTexture(Mathf.CeilToInt(length.x / 64f) * 64,
                    Mathf.CeilToInt(length.y / 64f) * 64, 0, RenderTextureFormat.ARGBHalf)
                {
                    name = "World Light Body Shadows",
                    filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                _moverShade.Create();
            }
            if (_lampBodies == null)
            {
                // 8x8 tiles, one per lamp tile index.
                _lampBodies = new RenderTexture(LampTile * 8, LampTile * 8, 0, RenderTextureFormat.RHalf)
                {
                    name = "World Light Lamp Bodies",
                    filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                _lampBodies.Create();
            }

            if (_bodyMaterial == null)
            {
                var shader = Shader.Find("Hidden/WorldLight/BodyShadow");
                if (shader != null)
                    _bodyMaterial = new Material(shader) { name = "World Light Body Shadow", hideFlags = HideFlags.HideAndDontSave };
            }
            // If the shader is missing, the material stays null and body shadows stay off.
            var onWindow = Application.isPlaying && LightPlain && _bodyMaterial != null && !Core.Detail.Far;
            compute.SetInt(MoverShadeOnId, onWindow ? 1 : 0);
            compute.SetTexture(_lightKernel, MoverShadeId, _moverShade);
            foreach (var kernel in _readKernels)
                compute.SetTexture(kernel, LampBodiesId, _lampBodies);

            if (_moverCommands == null)
                _moverCommands = new CommandBuffer { name = "World Light Body Shadows" };
            // Both targets are cleared every call, even when drawing is off, so the kernels never
            // read stale shadows.
            _moverCommands.Clear();
            _moverCommands.SetRenderTarget(_lampBodies);
            _moverCommands.ClearRenderTarget(false, true, Color.clear);
            _moverCommands.SetRenderTarget(_moverShade);
            _moverCommands.ClearRenderTarget(false, true, Color.clear);
            if (!onWindow) { Graphics.ExecuteCommandBuffer(_moverCommands); return; }
            // Gathers bodies within six units beyond the light area, so shadows cast from just
            // outside the area still fall inside it.
            GatherBodies(new Rect(lightMin - Vector2.one * 6f, lightExtent + Vector2.one * 12f));
            _moverCommands.SetViewport(new Rect(0f, 0f, length.x, length.y));
            _moverCommands.SetGlobalMatrix(BodyProjectId, GL.GetGPUProjectionMatrix(
                Matrix4x4.Ortho(lightMin.x, lightMin.x + lightExtent.x,
                                lightMin.y, lightMin.y + lightExtent.y, -1000f, 1000f), true));
            // The sun pass has no height cap.
            _moverCommands.SetGlobalFloat(BodyTopId, 1e6f);
            _moverCommands.SetGlobalVector(BodyWriteId, new Vector4(1f, 1f, 0f, 0f));
            var axis = SunDirection.sqrMagnitude > 1e-6f ? SunDirection.normalized : Vector2.down;
            // The tangent of the sun's elevation is floored at `3 / maxShadowLength`, so a
            // unit-tall body throws at most a third of the maximum shadow length. For example, 12
            // caps it at 4 units.
            var ground = Mathf.Max(Mathf.Tan(Mathf.Clamp(SunElevation, 1f, 89f) * Mathf.Deg2Rad),
                3f / Mathf.Max(maxShadowLength, 1f));
            // Ground offset per unit of sprite height above the foot, pointing away from the sun.
            var rayRate = -axis / ground;
            var plumb = new Vector2(-axis.y, axis.x) * (0.06f * Mathf.Abs(axis.x));
            // At side-lit angles, five copies are drawn at -2 to +2 times `plumb` across the ray
            // to widen the shadow. For example, with axis (1,0) the copies shift y by -0.12 to
            // 0.12.
            var striped = Mathf.Abs(axis.x) > 0.3f && Core.Detail.LightLevel > 0 ? 5 : 1;
            for (var i = 0; i < _bodiesNow.Count; i++)
            {
                var body = _bodiesNow[i];
                var foot = body.ground.y;
                _moverCommands.SetGlobalFloat(BodyFootId, foot);
                for (var stripe = 0; stripe < striped; stripe++)
                {
                    var step = striped > 1 ? plumb * (stripe - 2) : Vector2.zero;
                    // Maps each sprite point at height h above the foot to x + rayRate.x·h, foot +
                    // rayRate.y·h. For example, with axis (0,-1) and ground 0.5, a point 2 units
                    // up lands 4 units above the foot.
                    var throws = Matrix4x4.identity;
                    throws.m01 = rayRate.x;
                    throws.m03 = -rayRate.x * foot + step.x;
                    throws.m11 = rayRate.y;
                    throws.m13 = foot - rayRate.y * foot + step.y;
                    _moverCommands.SetGlobalMatrix(BodyThrowId, throws);
                    DrawBody(body);
                }
            }
            // The second pass writes only the z and w channels, with no throw, which records where
            // the bodies themselves stand.
            _moverCommands.SetGlobalVector(BodyWriteId, new Vector4(0f, 0f, 1f, 1f));
            _moverCommands.SetGlobalMatrix(BodyThrowId, Matrix4x4.identity);
            for (var i = 0; i < _bodiesNow.Count; i++)
            {
                var body = _bodiesNow[i];
                _moverCommands.SetGlobalFloat(BodyFootId, body.ground.y);
                DrawBody(body);
            }
            // The write mask goes back to x and y for the lamp pass.
            _moverCommands.SetGlobalVector(BodyWriteId, new Vector4(1f, 1f, 0f, 0f));
            _moverCommands.SetRenderTarget(_lampBodies);
            for (var i = 0; i < _gpuLights.Count; i++)
            {
                var light = _gpuLights[i];
                // Lights without an atlas tile or with a non-positive strength are skipped.
                // `position.w` is the reach that bodies must be within.
                if (light.tile.w < 0 || light.extra.z <= 0f) continue;
                var toward = (Vector2)light.position;
                var lampHeight = light.position.z;
                var cap = light.position.w;
                var first = false;
                for (var j = 0; j < _bodiesNow.Count; j++)
                {
                    var body = _bodiesNow[j];
                    if ((body.ground - toward).sqrMagnitude > (cap + 1.5f) * (cap + 1.5f)) continue;
                    if (!first)
                    {
                        first = true;
                        // The viewport and projection are set once per lamp, only when a body is
                        // in range. Tile index t maps to atlas column t % 8 and row t / 8.
                        var tile = (int)light.tile.w;
                        var edge = 128f / light.tile.z;
                        _moverCommands.SetViewport(new Rect(tile % 8 * LampTile, (tile / 8) * LampTile,
                            LampTile, LampTile));
                        _moverCommands.SetGlobalMatrix(BodyProjectId, GL.GetGPUProjectionMatrix(
                            Matrix4x4.Ortho(light.tile.x, light.tile.x + edge, light.tile.y, light.tile.y + edge,
                                -1000f, 1000f), true));
                        _moverCommands.SetGlobalFloat(BodyTopId, lampHeight - 0.05f);
                    }
                    var foot = body.ground.y;
                    // Projects a point at height h from the lamp at (toward, L): x becomes
                    // toward.x + L·(x − toward.x)/(L − h), and y is pushed out from the foot in
                    // the same way. For example, with L = 3 and the lamp at the origin, a point at
                    // x = 1, h = 1 lands at x = 1.5. The height cap below keeps h under L.
                    var transformed = Matrix4x4.zero;
                    transformed.m00 = lampHeight;
                    transformed.m01 = -toward.x;
                    transformed.m03 = toward.x * foot;
                    transformed.m11 = -toward.y;
                    transformed.m13 = foot * (lampHeight + toward.y);
                    transformed.m31 = -1f;
                    transformed.m33 = lampHeight + foot;
                    _moverCommands.SetGlobalFloat(BodyFootId, foot);
                    _moverCommands.SetGlobalMatrix(BodyThrowId, transformed);
                    DrawBody(body);
                }
            }
            // The command buffer runs right away, so the targets are ready before the lighting
            // kernels dispatch.
            Graphics.ExecuteCommandBuffer(_moverCommands);
        }

        /// <summary>
        /// Sprites that are null, disabled, empty, inactive, more than 70% transparent or of kind
        /// below -1 are skipped. Each remaining sprite draws with shader pass 0.
        /// </summary>
        void DrawBody(Body body)
        {
            foreach (var sprite in body.sprites)
            {
                if (sprite == null) continue;
                if (!sprite.enabled) continue;
                if (sprite.sprite == null) continue;
                if (sprite.color.a < 0.3f) continue;
                if (!sprite.gameObject.activeInHierarchy) continue;
                if (_spriteKinds.TryGetValue(sprite, out var kind) && kind < -1) continue;
                _moverCommands.DrawRenderer(sprite, _bodyMaterial, 0, 0);
            }
        }

        /// <summary>
        /// The bodies standing in the given area this frame; bodies not seen for a
        /// while are dropped every 120 frames.
        /// </summary>
        void GatherBodies(Rect area)
        {
            // Each body is keyed by its root transform. Several mover volumes can share a root,
            // and the `seen` check adds each body only once per frame, with the first volume's
            // foot.
            _bodiesNow.Clear();
            _bodyFrame++;
            foreach (var volume in HeightVolume.Movers)
            {
                if (volume == null || !volume.mover) continue;
                var feet = volume.StoodAt;
                if (!area.Contains(feet)) continue;
                if (!_bodyOf.TryGetValue(volume, out var root) || root == null)
                    _bodyOf[volume] = root = BodyRoot(volume.transform);
                if (!_bodies.TryGetValue(root, out var body))
                    _bodies[root] = body = new Body();
                if (body.seen == _bodyFrame) continue;
                body.seen = _bodyFrame;
                body.ground = feet;
                // Sprite lists are refreshed at most about every half second. The random delay of
                // up to 0.1 s staggers the refreshes so bodies don't all refresh in the same
                // frame.
                if (Time.unscaledTime - body.lookedAt > 0.5f)
                {
                    body.lookedAt = Time.unscaledTime + UnityEngine.Random.value * 0.1f;
                    root.GetComponentsInChildren(false, body.sprites);
                }
                _bodiesNow.Add(body);
            }
            // A body is dropped when its root is destroyed or it hasn't been seen for 600 gathered
            // frames.
            if (_bodyFrame % 120 == 0)
            {
                _bodiesGone.Clear();
                foreach (var pair in _bodies)
                    if (pair.Key == null || _bodyFrame - pair.Value.seen > 600)
                        _bodiesGone.Add(pair.Key);
                foreach (var root in _bodiesGone) _bodies.Remove(root);
                _bodyOf.Clear();
            }
        }

        /// <summary>
        /// The outermost transform carrying a character or horse script.
        /// </summary>
        static Transform BodyRoot(Transform from)
        {
            // Keeps climbing past a match, so the topmost match wins. If no ancestor matches,
            // `from` itself is returned.
            var root = from;
            for (var t = from; t != null; t = t.parent)
                if (t.GetComponent<Character>() != null || t.GetComponent<Horse>() != null)
                    root = t;
            return root;
        }

        void OnGUI()
        {
            // Shows the debug view name for two seconds after `_switchedAt`, in play mode only.
            if (!Application.isPlaying || Time.unscaledTime - _switchedAt > 2f) return;
            GUI.Label(new Rect(12f, 12f, 500f, 24f), "Light: " + debugView.ToString());
        }

        /// <summary>
        /// Half size, rounded up. For example, 101 gives 51.
        /// </summary>
        static Vector2Int HazeSize(Vector2Int lightSize)
            => new Vector2Int((lightSize.x + 1) / 2, (lightSize.y + 1) / 2);

        static RenderTexture MakeTexture(string label, Vector2Int size)
        {
            // Each side is rounded up to a multiple of 64, so 100 becomes 128. Random write is
            // enabled so compute kernels can write to the texture.
            var texture = new RenderTexture(Mathf.CeilToInt(size.x / 64f) * 64,
                Mathf.CeilToInt(size.y / 64f) * 64, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                name = label,
                enableRandomWrite = true,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            texture.Create();
            return texture;
        }

        /// <summary>
        /// Ceiling division, at least one group. For example, 130 items at 64 per group gives 3
        /// groups, and 0 items gives 1.
        /// </summary>
        static int Groups(int count, int size) => Mathf.Max(1, (count + size - 1) / size);
    }
}

/*
 * Builds a grid map of height volumes on the GPU through compute kernels, and can shift and partly
 * redraw a map it built before. GatherStill flattens the outline points, scaled rises and rim
 * flags of every volume near the grid into shared lists and compute buffers, and gives each volume
 * an offset, a light id and an index. DrawPieces then draws each volume with the _volume kernel
 * and carves holes and openings with _carve. ShiftStill moves an older map by whole cells, maps
 * its old ids to new ones, and redraws only the strips it uncovers and the rectangles the caller
 * marks as changed. DrawMovers and DrawVolume read the tables from the last gather, and DrawMovers
 * returns early when their counts no longer match _drawn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldLight
{
    public partial class WorldLighting
    {
        /// <summary>
        /// Writes x and y into the one shared _int2 array, so passing a cell pair to the shader
        /// allocates no new array.
        /// </summary>
        private void SetInts(ComputeShader cs, int id, int x, int y)
        {
            _int2[0] = x;
            _int2[1] = y;
            cs.SetInts(id, _int2);
        }

        /// <summary>
        /// Reports whether the current map can be reused for a grid at origin with gridSize cells.
        /// The new area must lie inside the old one, and the old map may hold at most MapReuseWaste
        /// times as many cells. A zero or negative map size always fails.
        /// </summary>
        private bool Holds(Vector2 origin, Vector2Int gridSize)
        {
            if (_mapSize.x <= 0 || _mapSize.y <= 0) return false;
            Vector2 became = origin + (Vector2)gridSize / cellsPerUnit;
            Vector2 from = _mapOrigin + (Vector2)_mapSize / cellsPerUnit;
            if (origin.x < _mapOrigin.x || origin.y < _mapOrigin.y || became.x > from.x || became.y > from.y)
                return false;
            // With a 100x100 grid (10000 cells), an old map of up to 13500 cells passes, so
            // 120x110 is kept and 120x120 is not.
            return (float)_mapSize.x * _mapSize.y <= MapReuseWaste * gridSize.x * gridSize.y;
        }

        /// <summary>
        /// Reuses the old map after the view moves. It returns false, and does nothing on the GPU,
        /// when the old and new grids do not overlap or when the gather tables are out of step with
        /// _drawn.
        /// </summary>
        private bool ShiftStill(ComputeShader cs, Rect grid, Vector2 origin, Vector2Int gridSize,
                                Vector2 wasOrigin, Vector2Int wasSize, List<RectInt> changed)
        {
            // New cell p holds what old cell p + shift held. For example, moving the origin 1.5
            // units right at 4 cells per unit gives a shift of 6 on x.
            Vector2Int shift = Vector2Int.RoundToInt((origin - wasOrigin) * cellsPerUnit);
            // [min, max) is the part of the new grid that the old map covers. Old cell p + shift
            // must lie in [0, wasSize).
            Vector2Int min = Vector2Int.Max(Vector2Int.zero, -shift);
            Vector2Int max = Vector2Int.Min(gridSize, wasSize - shift);
            if (max.x <= min.x || max.y <= min.y || _starts.Count != _drawn.Count) return false;
            // Stores each old volume's shape id before GatherStill replaces _drawn and _lightIds,
            // so that old ids in the map can be translated afterwards.
            _shapeWas.Clear();
            _drawnWas.Clear();
            int marks = 1;
            for (int v = 0; v < _drawn.Count; v++)
                if (_drawn[v] != null)
                {
                    _shapeWas[_drawn[v]] = ShapeOf(v);
                    _drawnWas.Add(_drawn[v]);
                    // marks is one more than the largest old shape id, and at least 1. It sizes
                    // the id table.
                    marks = Mathf.Max(marks, ShapeOf(v) + 1);
                }
            bool reach = GatherStill(cs, grid);
            // Entry k holds the new id plus one for the volume that had old id k. It stays 0 when
            // that volume was not gathered again, using the same +1 form that VolumeFlags writes.
            _idMap.Clear();
            for (int i = 0; i < marks; i++) _idMap.Add(0);
            foreach (HeightVolume had in _drawnWas)
                if (had != null && _indexOf.TryGetValue(had, out int now))
                    _idMap[_shapeWas[had]] = (uint)(ShapeOf(now) + 1);
            if (_idMapBuffer == null || _idMapBuffer.count < _idMap.Count)
            {
                _idMapBuffer?.Release();
                // Grows the buffer to a power of two, at least 64, and only when the table
                // outgrows it. A smaller table reuses the buffer.
                _idMapBuffer = new ComputeBuffer(Mathf.NextPowerOfTwo(Mathf.Max(64, _idMap.Count)), 4);
            }
            _idMapBuffer.SetData(_idMap);
            cs.SetBuffer(_shift, IdMapId, _idMapBuffer);
            cs.SetInt(IdMapCountId, _idMap.Count);
            SetInts(cs, ShiftById, shift.x, shift.y);
            SetInts(cs, OldGridSizeId, wasSize.x, wasSize.y);
            // Runs the shift kernel over every cell of the new grid, with the id table, the shift
            // and the old size.
            cs.Dispatch(_shift, Groups(gridSize.x, 8), Groups(gridSize.y, 8), 1);
            // While _clipping is set, ReachesClip limits the carve pass in DrawPieces to volumes
            // near the current strip.
            _clipping = true;
            if (reach)
            {
                // The four strips together cover every new cell outside the old overlap:
                // full-width bands above min.y and below max.y, then left and right columns
                // between them.
                DrawStrip(cs, grid, origin, gridSize, new Vector2Int(0, 0), new Vector2Int(gridSize.x, min.y));
                DrawStrip(cs, grid, origin, gridSize, new Vector2Int(0, max.y), gridSize);
                DrawStrip(cs, grid, origin, gridSize, new Vector2Int(0, min.y), new Vector2Int(min.x, max.y));
                DrawStrip(cs, grid, origin, gridSize, new Vector2Int(max.x, min.y), new Vector2Int(gridSize.x, max.y));
            }
            if (changed != null)
                foreach (RectInt piece in changed)
                {
                    SetInts(cs, CutMinId, piece.x, piece.y);
                    SetInts(cs, CutSizeId, piece.width, piece.height);
                    cs.Dispatch(_clearArea, Groups(piece.width, 8), Groups(piece.height, 8), 1);
                    if (reach) DrawStrip(cs, grid, origin, gridSize, piece.min, piece.max);
                }
            // Clipping is switched off again, so later DrawPieces calls carve without the strip
            // test.
            _clipping = false;
            return true;
        }

        /// <summary>
        /// The largest ratio of old map cells to new grid cells that Holds accepts.
        /// </summary>
        private const float MapReuseWaste = 1.35f;

        /// <summary>
        /// Decides whether volume v's carve pass can touch the current clip rectangle. It is always
        /// true when clipping is off or v has no start entry, and false when v has no points.
        /// </summary>
        private bool ReachesClip(int v, Vector2 origin)
        {
            if (!_clipping || v + 1 > _starts.Count) return true;
            int end = v + 1 < _starts.Count ? _starts[v + 1] : _allPoints.Count;
            if (end - _starts[v] <= 0) return false;
            Rect b = _pointBounds[v];
            // The point bounds are widened by one world unit on each side, then turned into cells
            // from origin, rounding outward with floor and ceil.
            Vector2Int lo = Vector2Int.FloorToInt((b.min - Vector2.one - origin) * cellsPerUnit);
            Vector2Int hi = Vector2Int.CeilToInt((b.max + Vector2.one - origin) * cellsPerUnit);
            return lo.x < _clipMax.x && lo.y < _clipMax.y && hi.x > _clipMin.x && hi.y > _clipMin.y;
        }

        private void DrawStrip(ComputeShader cs, Rect grid, Vector2 origin, Vector2Int gridSize,
                               Vector2Int min, Vector2Int max)
        {
            // An empty or inverted rectangle draws nothing, which lets ShiftStill pass zero-width
            // strips when the shift is zero on an axis.
            if (max.x <= min.x || max.y <= min.y) return;
            _clipMin = min;
            _clipMax = max;
            DrawPieces(cs, grid, origin, gridSize);
        }

        private void DrawStill(ComputeShader cs, Rect grid, Vector2 origin, Vector2Int gridSize)
        {
            // Draws only when the gather produced at least one point.
            if (GatherStill(cs, grid)) DrawPieces(cs, grid, origin, gridSize);
        }

        /// <summary>
        /// Collects the volumes touching the grid, widened by two units, and rebuilds all
        /// per-volume tables and point buffers. It returns false when no volume or no point was
        /// found, so nothing is drawn.
        /// </summary>
        private bool GatherStill(ComputeShader cs, Rect grid)
        {
            HeightVolume.Gather(grid.min - Vector2.one * 2f, grid.max + Vector2.one * 2f, _drawn);
            List<HeightVolume> drawn = _drawn;
            _gathered++;
            _maskOrder.Clear();
            _starts.Clear();
            _indexOf.Clear();
            _lightIds.Clear();
            if (drawn.Count == 0) return false;
            for (int v = 0; v < drawn.Count; v++) _maskOrder.Add(v);
            // Orders volumes by StoodAt.y from highest to lowest. Ties keep gather order, so the
            // order stays the same from frame to frame.
            _maskOrder.Sort((a, b) =>
            {
                int order = drawn[b].StoodAt.y.CompareTo(drawn[a].StoodAt.y);
                return order != 0 ? order : a.CompareTo(b);
            });

            _allPoints.Clear();
            _allRises.Clear();
            _allRims.Clear();
            _groups.Clear();
            // Grows the bounds array to a power of two whenever more volumes are gathered. It is
            // never shrunk.
            if (_pointBounds.Length < drawn.Count)
                _pointBounds = new Rect[Mathf.NextPowerOfTwo(drawn.Count)];
            foreach (HeightVolume volume in drawn)
            {
                // _starts.Count is the index of the current volume. A volume's light id is its own
                // index, unless it has a nonzero lightGroup, in which case it gets the index of
                // the first group member gathered.
                int shape = _starts.Count;
                if (volume.lightGroup != 0 && !_groups.TryGetValue(volume.lightGroup, out shape))
                    _groups[volume.lightGroup] = shape = _starts.Count;
                _lightIds.Add(shape);
                _indexOf[volume] = _starts.Count;
                _starts.Add(_allPoints.Count);
                volume.WorldPoints(_scratch);
                _allPoints.AddRange(_scratch);
                if (_scratch.Count > 0)
                    _pointBounds[_starts.Count - 1] = Bounds(_scratch, 0, _scratch.Count);
                // Rises are stored in world height, multiplied by the absolute y scale. A scale of
                // -2 doubles them.
                float scale = Mathf.Abs(volume.transform.lossyScale.y);
                for (int i = 0; i < _scratch.Count; i++)
                {
                    _allRises.Add(volume.PointRise(i) * scale);
                    _allRims.Add(volume.RimAlong(i) ? 1 : 0);
                }
            }
            // A gathered lightHost passes its light id to the volume. A host that was not gathered
            // is ignored.
            for (int v = 0; v < drawn.Count; v++)
            {
                HeightVolume host = drawn[v].lightHost;
                if (host != null && _indexOf.TryGetValue(host, out int h)) _lightIds[v] = _lightIds[h];
            }
            if (_allPoints.Count == 0) return false;
            // Each buffer is replaced only when it is too small, and then at a power of two of at
            // least 64. Points use 8 bytes each and rises and rims 4 bytes each.
            if (_points == null || _pointCapacity < _allPoints.Count)
            {
                _points?.Release();
                _pointCapacity = Mathf.NextPowerOfTwo(Mathf.Max(64, _allPoints.Count));
                _points = new ComputeBuffer(_pointCapacity, 8);
            }
            _points.SetData(_allPoints);
            cs.SetBuffer(_volume, PointsId, _points);
            if (_rises == null || _riseCapacity < _allRises.Count)
            {
                _rises?.Release();
                _riseCapacity = Mathf.NextPowerOfTwo(Mathf.Max(64, _allRises.Count));
                _rises = new ComputeBuffer(_riseCapacity, 4);
            }
            _rises.SetData(_allRises);
            cs.SetBuffer(_volume, PointRisesId, _rises);
            if (_rims == null || _rimCapacity < _allRims.Count)
            {
                _rims?.Release();
                _rimCapacity = Mathf.NextPowerOfTwo(Mathf.Max(64, _allRims.Count));
                _rims = new ComputeBuffer(_rimCapacity, 4);
            }
            _rims.SetData(_allRims);
            cs.SetBuffer(_volume, PointRimsId, _rims);
            MergedOutlines(cs, drawn);
            return true;
        }

        /// <summary>
        /// Draws the gathered volumes in three passes. Plain volumes come first, then holes and
        /// openings are carved, and volumes marked inDoorway are drawn last, after the carve
        /// dispatches. Volumes on a body are skipped in all three.
        /// </summary>
        private void DrawPieces(ComputeShader cs, Rect grid, Vector2 origin, Vector2Int gridSize)
        {
            List<HeightVolume> drawn = _drawn;
            for (int v = 0; v < drawn.Count; v++)
                if (!drawn[v].OnBody && !drawn[v].inDoorway) DrawVolume(cs, v, grid, origin, gridSize);
            for (int v = 0; v < drawn.Count; v++)
            {
                HeightVolume on = drawn[v];
                if (on.lightHoles == null && (on.openings == null || on.openings.Count == 0)) continue;
                // Carving also skips volumes outside the current clip strip while ShiftStill is
                // redrawing.
                if (!on.isActiveAndEnabled || on.OnBody || !ReachesClip(v, origin)) continue;
                Transform tr = on.transform;
                Vector3 s = tr.lossyScale;
                float sy = Mathf.Abs(s.y);
                Vector2 scale = Abs(s);
                Vector2 fwd = ((Vector2)tr.right).normalized;
                // A volume with lightHoles uses only those. Its openings are then skipped by the
                // continue below.
                if (on.lightHoles != null)
                {
                    foreach (HeightVolume.LightHole raw in on.lightHoles)
                    {
                        HeightVolume.LightHole h = raw;
                        // side is inward turned a quarter turn clockwise. It is used as the box's
                        // long axis.
                        Vector2 side = new Vector2(h.inward.y, -h.inward.x);
                        Vector2 center = h.at + h.inward * (h.deep * 0.5f);
                        // Radius of the circle around the box. Half width 1 and depth 1.5 give
                        // sqrt(1 + 0.5625) = 1.25, so the kernel runs over a 2.5-unit square.
                        float radius = new Vector2(h.half, h.deep * 0.5f).magnitude;
                        Rect area = new Rect(center - Vector2.one * radius, Vector2.one * radius * 2);
                        if (!Area(area, grid, origin, gridSize, out Vector2Int a, out Vector2Int n)) continue;
                        SetInts(cs, AreaMinId, a.x, a.y);
                        SetInts(cs, AreaSizeId, n.x, n.y);
                        cs.SetVector(BoxCenterId, (Vector4)center);
                        cs.SetVector(BoxAxisId, (Vector4)side);
                        cs.SetVector(BoxHalfId, (Vector4)new Vector2(h.half, h.deep * 0.5f));
                        cs.SetFloat(BoxBottomId, h.bottom);
                        cs.SetFloat(BoxTopId, h.top);
                        cs.SetFloat(BoxArchId, h.arch);
                        cs.Dispatch(_carve, Groups(n.x, 8), Groups(n.y, 8), 1);
                    }
                    continue;
                }
                // Resets the arch, which the shader otherwise keeps from the last light hole of an
                // earlier volume.
                cs.SetFloat(BoxArchId, 0);
                on.LocalOutline(_scratch);
                foreach (HeightVolume.Opening raw in on.openings)
                {
                    HeightVolume.Opening o = raw;
                    Vector2 where = tr.TransformPoint(o.center);
                    // The opening's half extent is half the size found by ThroughWall, scaled by
                    // the transform's absolute x and y scale.
                    Vector2 hold = Vector2.Scale(ThroughWall(on, o, _scratch) * 0.5f, scale);
                    float radius = hold.magnitude;
                    Rect area = new Rect(where - Vector2.one * radius, Vector2.one * radius * 2);
                    if (!Area(area, grid, origin, gridSize, out Vector2Int a, out Vector2Int n)) continue;
                    SetInts(cs, AreaMinId, a.x, a.y);
                    SetInts(cs, AreaSizeId, n.x, n.y);
                    cs.SetVector(BoxCenterId, (Vector4)where);
                    cs.SetVector(BoxAxisId, (Vector4)fwd);
                    cs.SetVector(BoxHalfId, (Vector4)hold);
                    cs.SetFloat(BoxBottomId, o.bottom * sy);
                    cs.SetFloat(BoxTopId, o.top * sy);
                    cs.Dispatch(_carve, Groups(n.x, 8), Groups(n.y, 8), 1);
                }
            }
            for (int v = 0; v < drawn.Count; v++)
                if (!drawn[v].OnBody && drawn[v].inDoorway) DrawVolume(cs, v, grid, origin, gridSize);
        }

        /// <summary>
        /// Updates the points of moving volumes in place and redraws them without a full gather. It
        /// also records in _moversTop the highest top among movers that overlap the grid.
        /// </summary>
        private void DrawMovers(ComputeShader cs, Rect grid, Vector2 origin, Vector2Int gridSize)
        {
            List<HeightVolume> drawn = _drawn;
            _moversTop = 0;
            // Returns early, with _moversTop at 0, when buffers are missing or the gather tables
            // no longer match _drawn.
            if (_points == null || _rises == null || _rims == null || _others == null || _starts.Count != drawn.Count)
                return;
            cs.SetBuffer(_volume, PointsId, _points);
            cs.SetBuffer(_volume, PointRisesId, _rises);
            cs.SetBuffer(_volume, PointRimsId, _rims);
            cs.SetBuffer(_volume, OthersId, _others);
            _moved.Clear();
            _movedOver.Clear();
            bool casterMoved = false;
            foreach (HeightVolume volume in HeightVolume.Movers)
            {
                if (volume == null || !_indexOf.TryGetValue(volume, out int v)) continue;
                int start = _starts[v];
                int count = (v + 1 < _starts.Count ? _starts[v + 1] : _allPoints.Count) - start;
                volume.WorldPoints(_scratch);
                // A mover whose point count changed cannot be patched in its fixed slot. It sets
                // _mapDirty and is not redrawn here.
                if (_scratch.Count != count)
                {
                    _mapDirty = true;
                    continue;
                }
                for (int i = 0; i < count; i++) _allPoints[start + i] = _scratch[i];
                if (count > 0) _pointBounds[v] = Bounds(_allPoints, start, count);
                _moved.Add(v);
                _movedOver.Add(count > 0 ? _pointBounds[v].Overlaps(grid) : Bounds(_allPoints, start, count).Overlaps(grid));
                // casterMoved is set when a moved volume has at least three points and a non-empty
                // range in the others table.
                if (count >= 3 && ((v + 1 < _otherStarts.Count ? _otherStarts[v + 1] : _otherRanges.Count) > _otherStarts[v]))
                    casterMoved = true;
            }
            if (!casterMoved)
            {
                // Uploads moved points in merged runs. With ranges [0,4), [4,8) and [12,16), this
                // makes two uploads, [0,8) and [12,16), instead of three.
                _movedRuns.Clear();
                _movedRuns.AddRange(_moved);
                _movedRuns.Sort();
                int runStart = 0;
                int runEnd = 0;
                foreach (int v in _movedRuns)
                {
                    int begin = _starts[v];
                    int finish = v + 1 < _starts.Count ? _starts[v + 1] : _allPoints.Count;
                    if (finish <= begin) continue;
                    if (runEnd > runStart && begin <= runEnd) { runEnd = Mathf.Max(runEnd, finish); continue; }
                    if (runEnd > runStart) _points.SetData(_allPoints, runStart, runStart, runEnd - runStart);
                    runStart = begin;
                    runEnd = finish;
                }
                if (runEnd > runStart) _points.SetData(_allPoints, runStart, runStart, runEnd - runStart);
            }
            for (int i = 0; i < _moved.Count; i++)
            {
                int v = _moved[i];
                HeightVolume on = drawn[v];
                // When a caster moved, the merged upload above is skipped, and each moved volume's
                // range is uploaded just before it is drawn.
                if (casterMoved)
                {
                    int start = _starts[v];
                    _points.SetData(_allPoints, start, start,
                        (v + 1 < _starts.Count ? _starts[v + 1] : _allPoints.Count) - start);
                }
                DrawVolume(cs, v, grid, origin, gridSize);
                if (_movedOver[i])
                    _moversTop = Mathf.Max(_moversTop, on.TopHeight * Mathf.Abs(on.transform.lossyScale.y) + on.Lift);
            }
        }

        /// <summary>
        /// Sets every per-volume parameter of the _volume kernel and dispatches it over the cells
        /// of the volume's bounds. Volumes with fewer than three points and inactive volumes are
        /// skipped.
        /// </summary>
        private void DrawVolume(ComputeShader cs, int v, Rect grid, Vector2 origin, Vector2Int gridSize)
        {
            HeightVolume volume = _drawn[v];
            int count = (v + 1 < _starts.Count ? _starts[v + 1] : _allPoints.Count) - _starts[v];
            if (count < 3 || !volume.isActiveAndEnabled) return;
            bool ballooned = volume.HasOverhang;
            Vector3 scale = ballooned ? volume.transform.lossyScale : Vector3.one;
            Rect b = _pointBounds[v];
            if (ballooned)
            {
                // Overhangs widen the bounds by the largest overhang times the larger absolute
                // scale. MaxOverhang 0.5 at scale (2,1) adds 1 unit on every side.
                float spread = volume.MaxOverhang * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
                b = new Rect(b.min - Vector2.one * spread, b.size + Vector2.one * spread * 2);
            }
            if (!Area(b, grid, origin, gridSize, out Vector2Int lo, out Vector2Int size)) return;
            Transform offTr = volume.transform;
            // From here on, scale is the real lossy scale in both cases. Only the bounds step
            // above used the unit scale.
            if (!ballooned) scale = offTr.lossyScale;
            float sy = Mathf.Abs(scale.y);
            Rect loc = volume.LocalBounds();
            cs.SetInt(PointStartId, _starts[v]);
            cs.SetInt(PointCountId, count);
            SetInts(cs, AreaMinId, lo.x, lo.y);
            SetInts(cs, AreaSizeId, size.x, size.y);
            int shape = volume.shape == HeightVolume.Shape.Barrel ? 1 : volume.shape == HeightVolume.Shape.Sphere ? 2 : 0;
            Vector2 absScale = Abs(scale);
            Vector4 balloon = volume.HasOverhang
                ? new Vector4(volume.overhangLeft * absScale.x, volume.overhangRight * absScale.x,
                              volume.overhangFront * absScale.y, volume.overhangBack * absScale.y)
                : Vector4.zero;
            float lift = volume.Lift;
            Vector2 offset = new Vector2(0, volume.Raised);
            cs.SetInt(ShapeId, shape);
            cs.SetVector(CenterId, (Vector2)offTr.position - offset);
            Vector3 axes = volume.shape == HeightVolume.Shape.Sphere ? volume.SphereAxes
                : new Vector3(volume.radius, volume.radius * volume.depth, 0);
            float radius = axes.x * absScale.x;
            cs.SetFloat(RadiusId, radius);
            // Depth is sent as a ratio to the scaled radius. The floor of 0.0001 avoids dividing
            // by a zero radius.
            cs.SetFloat(DepthId, axes.y * absScale.y / Mathf.Max(radius, 0.0001f));
            cs.SetFloat(UpId, axes.z * sy);
            cs.SetVector(OverhangsId, balloon);
            cs.SetFloat(WindingId, Winding(_allPoints, _starts[v], count));
            cs.SetInt(OtherStartId, _otherStarts[v]);
            cs.SetInt(OtherCountId, (v + 1 < _otherStarts.Count ? _otherStarts[v + 1] : _otherRanges.Count) - _otherStarts[v]);
            cs.SetVector(RoofPeakId, volume.roofPeak);
            cs.SetFloat(RoofThicknessId, volume.roofThickness * sy);
            cs.SetInt(IsBoxId, volume.shape == HeightVolume.Shape.Box ? 1 : 0);
            cs.SetFloat(BaseId, volume.baseHeight * sy + lift);
            // The wall top is the height, capped by cutHeight when that is zero or more, then
            // scaled and raised. Height 3, cutHeight 2, sy 2, lift 0.5 and lightRaise 0 give 4.5.
            cs.SetFloat(WallTopId, (volume.cutHeight >= 0 ? Mathf.Min(volume.height, volume.cutHeight) : volume.height) * sy + lift + volume.lightRaise);
            cs.SetFloat(SillId, volume.lightFoot);
            cs.SetFloat(FloorId, volume.lightFloor);
            cs.SetInt(UnevenId, Uneven(v, count) ? 1 : 0);
            cs.SetFloat(RoofRiseId, volume.HasRoof ? volume.roofRise * sy : 0);
            cs.SetFloat(WallThicknessId, volume.wallThickness * Mathf.Abs(scale.x));
            cs.SetFloat(FrontStubId, volume.frontStub * sy);
            cs.SetFloat(RimInId, volume.rimIn * absScale.x);
            cs.SetFloat(RimOutId, volume.rimOut * absScale.x);
            cs.SetFloat(RimHighId, volume.cutHeight >= 0 ? 0 : volume.rimHigh * sy);
            cs.SetInt(RoofTypeId, volume.HasRoof ? (int)volume.roof : 0);
            cs.SetInt(HollowId, volume.hollow && volume.HasWalls ? 1 : 0);
            Texture2D plan = volume.PlanTexture;
            RectInt rect = volume.PlanFrame;
            cs.SetInt(HasPlanId, plan != null ? 1 : 0);
            // The kernel always gets a texture. Volumes without a plan use the shared one-pixel
            // NoPlan texture.
            cs.SetTexture(_volume, PlanId, plan != null ? plan : NoPlan());
            _int4[0] = rect.x; _int4[1] = rect.y; _int4[2] = rect.width; _int4[3] = rect.height;
            cs.SetInts(PlanFrameId, _int4);
            cs.SetFloat(PlanPixelsId, 32f);
            // Flags come from the light host when one was gathered, combined with this volume's
            // light id.
            cs.SetInt(VolumeFlagsId, (int)VolumeFlags(LitAs(v), ShapeOf(v)));
            cs.SetInt(RoofInViewId, volume.Revealed ? 0 : 1);
            cs.SetVector(RoofCenterId, (Vector2)offTr.TransformPoint(loc.center) - offset);
            cs.SetVector(RoofAxisId, ((Vector2)offTr.right).normalized);
            cs.SetVector(RoofHalfId, (Vector4)Vector2.Scale(loc.size * 0.5f, absScale));
            cs.Dispatch(_volume, Groups(size.x, 8), Groups(size.y, 8), 1);
        }

        private static Vector2 Abs(Vector3 v) => new Vector2(Mathf.Abs(v.x), Mathf.Abs(v.y));

        /// <summary>
        /// Lazily creates one shared 1x1 float texture holding -1. It is hidden from the scene and
        /// not saved.
        /// </summary>
        private static Texture2D NoPlan()
        {
            if (_noPlan != null) return _noPlan;
            _noPlan = new Texture2D(1, 1, TextureFormat.RFloat, false, true)
            {
                name = "No Light Plan",
                hideFlags = HideFlags.HideAndDontSave
            };
            _noPlan.SetPixelData(new[] { -1f }, 0);
            _noPlan.Apply(false);
            return _noPlan;
        }

        /// <summary>
        /// Falls back to the volume's own index when no light id was recorded for it.
        /// </summary>
        private int ShapeOf(int v) => v < _lightIds.Count ? _lightIds[v] : v;

        private HeightVolume LitAs(int v)
        {
            HeightVolume over = _drawn[v];
            HeightVolume host = over.lightHost;
            return host != null && _indexOf.ContainsKey(host) ? host : over;
        }

        /// <summary>
        /// Packs a volume's draw settings into one word. The low bits hold index + 1, masked by
        /// IndexMask, and bits 25 to 31 hold one flag each. A self-shadowing, shape-seen volume
        /// with none of the other settings returns KeepsNothing instead.
        /// </summary>
        private static uint VolumeFlags(HeightVolume volume, int index)
        {
            // A base above 0.01 or ignoredByHits counts as kept and sets bit 28.
            bool kept = volume.baseHeight > 0.01f || volume.ignoredByHits;
            if (volume.selfShadow && volume.seenAs == HeightVolume.SeenAs.Shape && !kept
                && !volume.shadesFrontOnly && !volume.HasPlan && !volume.OnBody) return KeepsNothing;
            uint flags = (uint)((index + 1) & WorldLighting.IndexMask);
            if (volume.OnBody) flags |= 1u << 25;
            if (kept) flags |= 1u << 28;
            if (!volume.selfShadow) flags |= 1u << 31;
            if (volume.seenAs == HeightVolume.SeenAs.Sprites) flags |= 1u << 30;
            if (volume.seenAs == HeightVolume.SeenAs.Nothing) flags |= 1u << 29;
            if (volume.shadesFrontOnly) flags |= 1u << 27;
            if (volume.HasPlan) flags |= 1u << 26;
            return flags;
        }
    }
}

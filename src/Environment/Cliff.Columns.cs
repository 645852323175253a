using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    public partial class Cliff : MonoBehaviour
    {
        /// <summary>Marks every cell joined to the start, side by side, that holds the same value
        /// in the grid and is not marked yet, with the mark given; the cells are listed into the
        /// list where there is one.</summary>
        private void Flood(int start, int value, int[] grid, int[] marks, int mark, List<int> into)
        {
            var open = new Stack<int>();
            marks[start] = mark;
            open.Push(start);
            while (open.Count > 0)
            {
                int i = open.Pop();
                into?.Add(i);
                int x = i % _w, y = i / _w;
                if (x > 0) Spread(i - 1);
                if (x < _w - 1) Spread(i + 1);
                if (y > 0) Spread(i - _w);
                if (y < _h - 1) Spread(i + _w);
            }

            void Spread(int j)
            {
                if (grid[j] != value || marks[j] != 0) return;
                marks[j] = mark;
                open.Push(j);
            }
        }

        /// <summary>How far the face lies back at a share of its height up from its foot, from 1
        /// where it runs out flat to 0 where it stands sheer. Its flare sets how much of it is
        /// slope: none at 0, half of it at 1, most of it at 4 and more.</summary>
        private float Lean(float along)
        {
            if (flare <= 0.001f) return 0f;
            float share = flare / (1f + flare);
            return 1f - Smooth(along / share);
        }

        /// <summary>Whether a pixel of the face lying back this far is drawn as the loose stone of
        /// its slope rather than as rock: the further it lies back the more of it, broken up.</summary>
        private bool OnSlope(int wx, int wy, float lean)
        {
            if (lean <= 0f) return false;
            return lean > 0.25f + (Noise(wx / 5f, wy / 3f, seed + 57) - 0.5f) * 0.4f;
        }

        /// <summary>The colour of the slope at a pixel: the top's stone strewn down it, lighter the
        /// flatter it lies, darker where it is damp.</summary>
        private Color32 Slope(int wx, int wy, float lean, float damp, Cut cap, int shift)
        {
            Color32 stone = Tile(cap, wx + shift, wy * 2 + shift);
            float light = Mathf.Lerp(0.86f, 1.06f, lean) * (0.92f + Noise(wx / 2f, wy / 2f, seed + 61) * 0.16f);
            stone = Shade(stone, light);
            return damp > 0f ? Mix(stone, Seep, Mathf.Min(0.4f, damp * 0.4f)) : stone;
        }

        /// <summary>Splits the rock into columns: every cell inside goes to the nearest of the
        /// jittered seeds round it, and each seed's cells are one label. Label 0 is no rock.</summary>
        private void Columns()
        {
            _keys.Clear();
            _keys.Add(new Vector2Int(int.MinValue, int.MinValue));
            var labels = new Dictionary<Vector2Int, int>();
            float across = columns / Pixel;
            float down = across * 0.62f;
            for (int i = 0; i < _inside.Length; i++)
            {
                _label[i] = 0;
                if (!_inside[i]) continue;
                var at = new Vector2(_x0 + i % _w + 0.5f, _y0 + i / _w + 0.5f);
                int ci = Mathf.FloorToInt(at.x / across), cj = Mathf.FloorToInt(at.y / down);
                Vector2Int key = default;
                float best = float.MaxValue;
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++)
                    {
                        float away = (SeedPoint(ci + di, cj + dj) - at).sqrMagnitude;
                        if (away < best) { best = away; key = new Vector2Int(ci + di, cj + dj); }
                    }
                if (!labels.TryGetValue(key, out int label))
                {
                    label = _keys.Count;
                    labels[key] = label;
                    _keys.Add(key);
                }
                _label[i] = label;
            }
        }

        /// <summary>The heights that shape this rock and reach into the area, each as where it stands,
        /// how high and how far it reaches, kept here so the work off the main thread reads no
        /// transforms.</summary>
        private void Heights(Rect area)
        {
            _heights.Clear();
            foreach (var point in CliffHeight.All)
            {
                if (point == null || !point.Shapes(this)) continue;
                Vector2 at = point.transform.position;
                float reach = Mathf.Max(0.01f, point.reach);
                if (!new Rect(at.x - reach, at.y - reach, reach * 2f, reach * 2f).Overlaps(area)) continue;
                _heights.Add((at, point.height, reach));
            }
        }

        /// <summary>Brings the rock round each height kept by Heights to it, softer the further out
        /// it stands, as CliffHeight.Weight weighs it; where several reach, their heights are
        /// averaged by weight and the nearest-felt one decides how far the rock is brought.</summary>
        private void Heighted()
        {
            if (_heights.Count == 0) return;
            for (int i = 0; i < _high.Length; i++)
            {
                if (_label[i] == 0) continue;
                Vector2 at = this.World(_x0 + i % _w + 0.5f, _y0 + i / _w + 0.5f);
                float sum = 0f, weighed = 0f, most = 0f;
                foreach (var (point, high, reach) in _heights)
                {
                    float weight = Mathf.Clamp01(1f - Vector2.Distance(at, point) / reach);
                    if (weight <= 0f) continue;
                    sum += weight;
                    weighed += weight * high;
                    most = Mathf.Max(most, weight);
                }
                if (sum <= 0f) continue;
                // A rock cell keeps at least a pixel, so it is still rock where a height brings it down.
                _high[i] = Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(_high[i], weighed / sum / Pixel, most)));
            }
        }

        /// <summary>How high each column stands, in pixels: a step up for every ledge's depth it
        /// stands in from the edge, up to its shelves and the full height at the last, higher and
        /// lower along its length by vary and each against the next by rough.</summary>
        private void Heights()
        {
            int count = _keys.Count;
            var deep = new float[count];
            var cells = new int[count];
            float deepest = 0f;
            for (int i = 0; i < _label.Length; i++)
            {
                int label = _label[i];
                if (label == 0) continue;
                deep[label] += _deep[i];
                cells[label]++;
                deepest = Mathf.Max(deepest, _deep[i]);
            }
            // Each step is narrower where the rock is too thin for them all, so its top is still reached.
            float tread = Mathf.Max(0.1f, Mathf.Min(ledge, deepest * Pixel / shelves));
            _tall.Clear();
            _flat.Clear();
            _tall.Add(0);
            _flat.Add(false);
            for (int label = 1; label < count; label++)
            {
                Vector2Int key = _keys[label];
                float inward = cells[label] > 0 ? deep[label] / cells[label] * Pixel : 0f;
                int step = Mathf.Clamp(1 + Mathf.FloorToInt(inward / tread), 1, shelves);
                float high = height * step / shelves;
                high *= 1f + (Noise(key.x * 0.35f, 0.5f, seed + 5) - 0.5f) * 2f * vary;
                high *= 1f + (Roll(key.x, key.y, seed + 3) - 0.5f) * 0.5f * rough;
                _tall.Add(Mathf.Max(2, Mathf.RoundToInt(high / Pixel)));
                _flat.Add(false);
            }
        }
    }
}

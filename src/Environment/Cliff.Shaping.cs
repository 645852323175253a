using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    public partial class Cliff : MonoBehaviour
    {
        /// <summary>Gives every piece of a label that is cut off from the rest of it a label of its
        /// own, with the height and flatness of the label it came from.</summary>
        private void Split()
        {
            var marks = new int[_label.Length];
            var cells = new List<int>();
            var seen = new HashSet<int>();
            for (int i = 0; i < _label.Length; i++)
            {
                int label = _label[i];
                if (label == 0 || marks[i] != 0) continue;
                cells.Clear();
                Flood(i, label, _label, marks, 1, cells);
                // The first piece found keeps the label; each later one gets a new label.
                if (seen.Add(label)) continue;
                int fresh = _keys.Count;
                _keys.Add(_keys[label]);
                _tall.Add(_tall[label]);
                _flat.Add(_flat[label]);
                foreach (int j in cells) _label[j] = fresh;
            }
        }

        /// <summary>Picks the small pieces at the rock's edge as boulders, as many as boulders asks
        /// for, and keeps each one's centre and radius, in cells, to block them off.</summary>
        private void Strew()
        {
            _boulders.Clear();
            _rolled.Clear();
            if (boulders <= 0f) return;
            int count = _keys.Count;
            var sums = new Vector2[count];
            var cells = new int[count];
            var deepest = new float[count];
            for (int i = 0; i < _label.Length; i++)
            {
                int label = _label[i];
                if (label == 0) continue;
                sums[label] += new Vector2(_x0 + i % _w + 0.5f, _y0 + i / _w + 0.5f);
                cells[label]++;
                deepest[label] = Mathf.Max(deepest[label], _deep[i]);
            }
            float across = columns / Pixel;
            for (int label = 1; label < count; label++)
            {
                if (cells[label] == 0) continue;
                // Only a piece no deeper than a column's half, lying at the edge, can be a boulder.
                if (deepest[label] > across * 0.5f) continue;
                Vector2Int key = _keys[label];
                if (Roll(key.x + label, key.y, seed + 11) > boulders) continue;
                _boulders.Add(label);
                Vector2 centre = sums[label] / cells[label];
                float round = Mathf.Sqrt(cells[label] / Mathf.PI);
                _rolled[label] = new Vector3(centre.x, centre.y, round);
                _tall[label] = Mathf.Max(2, Mathf.RoundToInt(round * 1.2f));
            }
        }

        /// <summary>Whether a cell lies on a boulder, and if so that boulder's centre and radius.</summary>
        private bool Boulder(int x, int y, out Vector2 centre, out float round)
        {
            foreach (var rolled in _rolled.Values)
            {
                float dx = x + 0.5f - rolled.x, dy = y + 0.5f - rolled.y;
                if (dx * dx + dy * dy > rolled.z * rolled.z) continue;
                centre = new Vector2(rolled.x, rolled.y);
                round = rolled.z;
                return true;
            }
            centre = default;
            round = 0f;
            return false;
        }

        /// <summary>For a drawn face: each column's outer edge stands a pixel lower than its
        /// middle, so the skyline shows the columns apart.</summary>
        private void Silhouetted()
        {
            for (int i = 0; i < _high.Length; i++)
            {
                if (_label[i] == 0 || _boulders.Contains(_label[i])) continue;
                int x = i % _w, y = i / _w;
                bool edge = x == 0 || x == _w - 1 || y == 0 || y == _h - 1
                    || _label[i - 1] != _label[i] || _label[i + 1] != _label[i]
                    || _label[i - _w] != _label[i] || _label[i + _w] != _label[i];
                if (edge) _high[i] = Mathf.Max(1, _high[i] - 1);
            }
        }

        /// <summary>For a ledge without a drawn face: the rock rises from its edge over the flare's
        /// share of its height instead of standing sheer.</summary>
        private void Flared()
        {
            if (flare <= 0.001f) return;
            float run = height * flare / Pixel;
            if (run <= 0f) return;
            for (int i = 0; i < _high.Length; i++)
            {
                if (_label[i] == 0 || _boulders.Contains(_label[i])) continue;
                float along = Mathf.Clamp01(_deep[i] / run);
                _high[i] = Mathf.Max(1, Mathf.RoundToInt(_high[i] * (1f - Lean(along) * 0.5f)));
            }
        }

        /// <summary>For a face on its line: some columns break off short, by jagged, so the skyline
        /// dips here and there.</summary>
        private void Jagged()
        {
            if (jagged <= 0f) return;
            var cut = new float[_keys.Count];
            for (int label = 1; label < _keys.Count; label++)
            {
                Vector2Int key = _keys[label];
                float roll = Roll(key.x, key.y + label, seed + 23);
                cut[label] = roll < jagged * 0.5f ? 0.5f + roll : 1f;
            }
            for (int i = 0; i < _high.Length; i++)
            {
                int label = _label[i];
                if (label == 0 || _boulders.Contains(label)) continue;
                _high[i] = Mathf.Max(1, Mathf.RoundToInt(_high[i] * cut[label]));
            }
        }

        /// <summary>Loose stone spilled from a ledge's face onto the soil at its foot: the few
        /// soil pixels under each rock pixel darken, less the further down.</summary>
        private void Spilled()
        {
            int w = _pw;
            for (int i = w; i < _pixels.Length; i++)
            {
                if (_kind[i] == Soil || _kind[i - w] != Soil) continue;
                int x = i % w, y = i / w;
                int reach = 1 + Mathf.FloorToInt(Noise((_x0 + x) / 3f, 0.5f, seed + 31) * 4f);
                for (int d = 1; d <= reach && y - d >= 0; d++)
                {
                    int j = i - d * w;
                    if (_kind[j] != Soil || !_drawn[j]) break;
                    _pixels[j] = Shade(_pixels[j], 0.8f + 0.2f * d / (reach + 1f));
                }
            }
        }
    }
}

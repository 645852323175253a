using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// The valley's land: the wood it grows and the fields in it, settled as the view moves and
    /// asked by villagers for a stretch of field to work.
    /// </summary>
    public class ValleyLand
    {
        static readonly List<FoliageArea> Near = new List<FoliageArea>();

        readonly Transform _root;
        readonly ForestArea _wood;
        bool _cleared;

        public ValleyLand(Transform root, ForestArea wood)
        {
            _root = root;
            _wood = wood;
        }

        /// <summary>Whether the land still has work left: its wood still growing.</summary>
        public bool Busy => !_cleared && _wood != null && _wood.Pending;

        /// <summary>Lets go of the land; it settles nothing more.</summary>
        public void Clear()
        {
            _cleared = true;
        }

        /// <summary>Keeps the wood under the valley, so it moves with it.</summary>
        public void Settle()
        {
            if (_cleared || _wood == null || _root == null) return;
            if (_wood.transform.parent != _root) _wood.transform.SetParent(_root, true);
        }

        /// <summary>Forgets the fields looked up last, for when the valley is made again.</summary>
        public static void Forget()
        {
            Near.Clear();
        }

        /// <summary>The nearest field within reach whose crop is wanted, with a spot on it picked by
        /// the seed, the way its rows lie, and its crop.</summary>
        public static bool FieldNear(Vector2 near, float reach, Func<FoliageArea.CropKind, bool> wanted, int seed,
            out Vector2 ground, out Vector2 lie, out FoliageArea.CropKind crop)
        {
            ground = default;
            lie = Vector2.right;
            crop = FoliageArea.CropKind.None;
            Near.Clear();
            FoliageArea.Over(new Rect(near - Vector2.one * reach, Vector2.one * reach * 2f), Near);
            FoliageArea best = null;
            float bestAway = reach;
            foreach (var area in Near)
            {
                if (area == null || area.crop == FoliageArea.CropKind.None || !wanted(area.crop)) continue;
                Rect rect = area.Area;
                Vector2 closest = new Vector2(Mathf.Clamp(near.x, rect.xMin, rect.xMax), Mathf.Clamp(near.y, rect.yMin, rect.yMax));
                float away = Vector2.Distance(near, closest);
                if (away > bestAway) continue;
                bestAway = away;
                best = area;
            }
            Near.Clear();
            if (best == null) return false;
            var roll = new System.Random(seed);
            Rect field = best.Area;
            ground = new Vector2(field.xMin + (float)roll.NextDouble() * field.width, field.yMin + (float)roll.NextDouble() * field.height);
            float angle = best.rowAngle * Mathf.Deg2Rad;
            lie = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            crop = best.crop;
            return true;
        }
    }
}

/*
 * Simulates a trail of smoke puffs that are spawned at a muzzle and drift upward, drawn as one
 * LineRenderer polyline. Make builds the object and its renderer, and the caller then calls Step
 * every frame with the muzzle position and firing strength. Step ages, moves, culls and spawns
 * puffs, then Draw rebuilds the line's points, width and colour. The eased strength they share
 * decides both spawning and whether the line is anchored at the muzzle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Firearms
{
    /// <summary>A ribbon of powder smoke rising out of the muzzle while the weapon is firing.</summary>
    public class BarrelSmoke : MonoBehaviour
    {
        /// <summary>
        /// Used both as the spawn interval in seconds and as the sideways drift amplitude.
        /// </summary>
        private const float Gap = 0.04f;
        /// <summary>
        /// With a 0.04 s gap and a 2.4 s lifetime, about 60 puffs are alive at once, so this cap
        /// rarely trims.
        /// </summary>
        private const int MostPoints = 64;

        /// <summary>
        /// One material shared by every instance, created on the first Make.
        /// </summary>
        private static Material _material;

        private readonly List<Bit> _bits = new List<Bit>();
        /// <summary>
        /// Draw can need one more slot than MostPoints while firing, so it grows this array once.
        /// </summary>
        private Vector3[] _drawn = new Vector3[MostPoints];

        [System.NonSerialized] public float rise = 0.3f;
        [System.NonSerialized] public float sway = 0.035f;
        [System.NonSerialized] public float lifetime = 2.4f;
        [System.NonSerialized] public float width = 0.026f;
        [System.NonSerialized] public Color colour = new Color(0.9f, 0.89f, 0.87f, 0.75f);

        private LineRenderer _line;
        private float _sinceFed;
        private float _phase;
        private float _strength;

        public static BarrelSmoke Make(int sortingLayer, int sortingOrder)
        {
            if (_material == null)
            {
                _material = new Material(Shader.Find("Sprites/Default")) { hideFlags = HideFlags.HideAndDontSave };
            }

            GameObject go = new GameObject("Barrel Smoke");
            BarrelSmoke b = go.AddComponent<BarrelSmoke>();
            // A random phase keeps several trails from swaying in step.
            b._phase = Random.Range(0f, 6.28f);

            b._line = go.AddComponent<LineRenderer>();
            b._line.sharedMaterial = _material;
            b._line.useWorldSpace = true;
            b._line.positionCount = 0;
            b._line.numCapVertices = 2;
            b._line.numCornerVertices = 2;
            b._line.shadowCastingMode = ShadowCastingMode.Off;
            b._line.receiveShadows = false;
            b._line.sortingLayerID = sortingLayer;
            b._line.sortingOrder = sortingOrder;

            return b;
        }

        /// <summary>strength is 0..1: how hard the weapon is pouring smoke.</summary>
        public void Step(Vector2 muzzle, float strength, float dt)
        {
            // Eases toward the target at 3 per second, so going from 0 to 1 takes about a third of
            // a second.
            _strength = Mathf.MoveTowards(_strength, Mathf.Clamp01(strength), dt * 3f);

            for (int i = 0; i < _bits.Count; i++)
            {
                Bit b = _bits[i];
                b.age += dt;
                b.at += new Vector2(Mathf.Sin(_phase + b.age * 1.7f) * Gap, rise) * dt;
                // Bit is a struct, so the changed copy must be written back.
                _bits[i] = b;
            }

            _bits.RemoveAll(b => b.age >= lifetime);

            _sinceFed += dt;
            if (_strength > 0.02f && _sinceFed >= Gap)
            {
                _sinceFed = 0f;
                _bits.Add(new Bit { at = muzzle });

                if (_bits.Count > MostPoints)
                {
                    // New puffs are appended, so index 0 is the oldest.
                    _bits.RemoveAt(0);
                }
            }

            Draw(muzzle);
        }

        private void Draw(Vector2 muzzle)
        {
            bool firing = _strength > 0.02f;
            // While firing, an extra point ties the line to the muzzle.
            int count = _bits.Count + (firing ? 1 : 0);

            if (count < 2)
            {
                _line.positionCount = 0;
                return;
            }

            if (_drawn.Length < count)
            {
                _drawn = new Vector3[count];
            }

            int p = 0;
            if (firing)
            {
                _drawn[p++] = new Vector3(muzzle.x, muzzle.y, 0f);
            }

            // Walks from newest to oldest so the line runs outward from the muzzle.
            for (int i = _bits.Count - 1; i >= 0; i--)
            {
                Bit b = _bits[i];
                // Wander grows with age, so older smoke spreads wider, and it is applied only when
                // drawing.
                float wander = Mathf.Sin(_phase + b.age * 3f + i * 0.35f) * sway * b.age;
                _drawn[p++] = new Vector3(b.at.x + wander, b.at.y, 0f);
            }

            _line.positionCount = count;
            _line.SetPositions(_drawn);

            _line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(1f, 1.8f));
            _line.widthMultiplier = width;

            Color c = colour;
            // The 0.35 floor keeps a fading trail visible after firing stops.
            c.a *= Mathf.Max(_strength, 0.35f);

            Gradient g = new Gradient();
            // The start alpha is softened while firing and zero otherwise, so a detached trail
            // fades at both ends.
            g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(firing ? c.a * 0.4f : 0f, 0f), new GradientAlphaKey(c.a, 0.15f), new GradientAlphaKey(0f, 1f) });
            _line.colorGradient = g;
        }

        private struct Bit
        {
            public Vector2 at;
            public float age;
        }
    }
}

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Core;
using UnityEngine;

namespace Player
{
    /// <summary>Swells a dressed man's torso sprites by his build without touching the art: each of the body's own torso sprite renderers still on Unity's stock Sprite-Lit-Default gets a shared material per girth step with `_Stretch` set. Skinned sprites are left alone.
    ///
    /// Reapplied only when dirty, when the stretch changed, or when the body has been re-dressed since the last apply.</summary>
    public sealed class GirthStretch
    {
        private const string Stock = "Universal Render Pipeline/2D/Sprite-Lit-Default";
        private static Shader _shader;
        private static readonly Dictionary<int, Material> Made = new Dictionary<int, Material>();
        /// <summary>How many times each body has been re-dressed, read back by Apply. Weak, so an entry goes with its body.</summary>
        private static ConditionalWeakTable<Transform, Count> _dressed = new ConditionalWeakTable<Transform, Count>();
        /// <summary>
        /// Starts at 0, the same as a body that was never re-dressed, so the first apply relies on
        /// Dirty.
        /// </summary>
        private int _seen;         // the last count this man's stretch was applied against

        /// <summary>Clears the statics when play mode starts without a domain reload.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _shader = null;
            Made.Clear();
            _dressed = new ConditionalWeakTable<Transform, Count>();
        }

        /// <summary>Called by whatever rebuilds this body's outfit, so the next Apply redoes the stretch.</summary>
        public static void Redressed(GameObject body)
        {
            // Keyed by the root, so any child of the body bumps the same count.
            if (body != null) _dressed.GetOrCreateValue(body.transform.root).Value++;
        }

        private readonly Dictionary<SpriteRenderer, Material> _own = new Dictionary<SpriteRenderer, Material>(); // the stock material each was found wearing, remembered so stretch 1 hands it straight back
        private readonly List<SpriteRenderer> _gone = new List<SpriteRenderer>();
        private float _shown = 1f;
        public bool Dirty = true;

        public void Apply(Transform body, float stretch)
        {
            if (body == null || Headless.Active) return;
            int certain = _dressed.TryGetValue(body.root, out Count n) ? n.Value : 0;
            if (!Dirty && certain == _seen && Mathf.Approximately(stretch, _shown))
                return;
            Dirty = false;
            _seen = certain;
            _shown = stretch;
            // Destroyed renderers are collected first and removed afterwards, because the
            // dictionary can't change while its keys are enumerated.
            _gone.Clear();
            foreach (SpriteRenderer r in _own.Keys)
                if (r == null) _gone.Add(r);
            foreach (SpriteRenderer r in _gone)
                _own.Remove(r);

            // Inactive children are included, so hidden pieces are already stretched when they
            // show.
            foreach (SpriteRenderer r in body.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (!OnTorso(r.transform, body) || r.TryGetComponent<UnityEngine.U2D.Animation.SpriteSkin>(out _)) continue;
                // Only the first sighting checks the shader. Once remembered, a renderer keeps its
                // stock material even while it wears a stretch material.
                if (!_own.TryGetValue(r, out Material plain))
                {
                    plain = r.sharedMaterial;
                    // Renderers not on the stock shader are not remembered, so they are checked
                    // again on every apply.
                    if (plain == null || plain.shader == null || plain.shader.name != Stock) continue;
                    _own[r] = plain;
                }
                // Stretch up to 1.001 hands back the stock material. If the stretch shader can't
                // be made, the stock material is kept as well.
                r.sharedMaterial = stretch > 1.001f ? For(stretch) ?? plain : plain;
            }
        }

        /// <summary>A renderer is this body's own torso art only if it reaches the body root without passing an armour piece of another spot, the head or the hand and weapon holders.</summary>
        public static bool OnTorso(Transform t, Transform body)
        {
            for (; t != null; t = t.parent)
            {
                if (t == body) return true;
                // An armour piece on layer 0 is passed through like a plain transform. Any other
                // layer decides at once.
                if (t.TryGetComponent<ArmorPiece>(out ArmorPiece p) && p.layer != 0)
                    return Outfit.SpotOf(p.layer) == Outfit.Spot.Body;
                string n = t.name;
                if (n == "HeadHolder" || n == "Head" || n == "HandL" || n == "HandR" || n == "WeaponHolder")
                    return false;
            }
            // The walk reached the scene root without meeting the body.
            return false;
        }

        /// <summary>One shared material per girth step, made once with `_Stretch` set to that step.</summary>
        private static Material For(float stretch)
        {
            // Steps are in thousandths: 1.2504 and 1.2496 both key to 1250 and share the first
            // one's _Stretch.
            int step = Mathf.RoundToInt(stretch * 1000);
            // A destroyed cached material is made again.
            if (Made.TryGetValue(step, out Material m) && m != null) return m;
            if (_shader == null) _shader = Resources.Load<Shader>("Shaders/SpriteStretch");
            // A missing shader is not cached, so the load is tried again on the next call.
            if (_shader == null) return null;
            m = new Material(_shader) { name = "Sprite-Lit-Stretch " + stretch.ToString("0.000") };
            m.SetFloat("_Stretch", stretch);
            Made[step] = m;
            return m;
        }

        private sealed class Count { public int Value; }
    }
}

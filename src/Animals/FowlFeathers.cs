using System.Collections.Generic;
using UnityEngine;

namespace Animals
{
    // Feathers puffed out of a bird, drifting down to lie on the ground a while and fade.
    // Plain sprites on one shared holder, snapped to whole pixels.
    public static class FowlFeathers
    {
        // One world pixel, at 32 to the unit.
        private const float Pixel = 1f / 32f;

        private sealed class Feather
        {
            public Transform root;
            public SpriteRenderer drawn;
            public Vector2 ground;
            public Vector2 velocity;
            public float height, rise, sway, phase, lying, life;
        }

        private static readonly List<Feather> Live = new List<Feather> ();
        private static readonly Stack<Feather> Spare = new Stack<Feather> ();
        private const int Most = 160;

        private static Sprite[] _shapes;
        private static Transform _holder;

        // From where a bird stands, into the air, a few at a time. way is which way the bird was
        // going, so they stream off that way as well as to the sides.
        public static void Puff (Vector2 feet, float high, List<Color32> colours, Vector2 way,
                                 int count)
        {
            // No plumage means no feathers, and nothing is made.
            if (colours == null || colours.Count == 0) return;
            Make ();
            var land = Animals.Fowl.Ground (feet);
            // Which way the bird was heading, projected onto the ground.
            var heading = way.sqrMagnitude > 1e-6f ? Animals.Fowl.Ground (way).normalized : Vector2.zero;
            // Stops at the cap; the rest of count is dropped, not queued.
            for (var k = 0; k < count && Live.Count < Most; k++)
            {
                // Reuse before making new. New parents under the holder, so Make has to come
                // first.
                var f = Spare.Count > 0 ? Spare.Pop () : New ();
                f.root.gameObject.SetActive (true);
                // Off to a random side, plus a push the way it was walking.
                var roam = Random.value * Mathf.PI * 2f;
                var push = new Vector2 (Mathf.Cos (roam), Mathf.Sin (roam)) * Random.Range (0.4f, 1.8f) +
                           heading * Random.Range (0.3f, 1.4f);
                f.ground = land + Random.insideUnitCircle * 0.06f;
                f.velocity = push;
                f.height = high * Random.Range (0.6f, 1.3f);
                f.rise = Random.Range (0.6f, 2.2f);
                f.sway = Random.Range (0.6f, 1.6f);
                f.phase = Random.value * 10f;
                // Below zero means still in the air; from landing it counts seconds on the ground.
                f.lying = -1f;
                f.life = Random.Range (18f, 30f);
                var colour = colours[Random.Range (0, colours.Count)];
                // A pale one now and then, in any plumage, so they don't all read alike.
                if (Random.value < 0.25f) colour = Color32.Lerp (colour, new Color32 (226, 220, 206, 255), 0.5f);
                f.drawn.color = colour;
                f.drawn.sprite = _shapes[Random.Range (0, _shapes.Length)];
                Live.Add (f);
            }
        }

        private static void Make ()
        {
            if (_holder != null) return;
            var holder = new GameObject ("Feathers");
            // Made once, and shared by every scene.
            Object.DontDestroyOnLoad (holder);
            holder.AddComponent<Runner> ();
            _holder = holder.transform;
            if (_shapes != null) return;
            _shapes = new[] {Shape (1, 1), Shape (2, 1), Shape (1, 2), Shape (3, 1)};
        }

        // A plain white block, so the renderer can tint it whatever colour it should be.
        private static Sprite Shape (int w, int h)
        {
            var tex = new Texture2D (w, h, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Point, hideFlags = HideFlags.DontSave
            };
            var pixels = new Color32[w * h];
            for (var k = 0; k < pixels.Length; k++) pixels[k] = new Color32 (255, 255, 255, 255);
            tex.SetPixelData (pixels, 0);
            tex.Apply (false);
            // 32 to the unit, as Pixel. The pivot sits mid first pixel at the bottom edge: for a
            // 3-wide block, 0.5/3 of its width.
            return Sprite.Create (tex, new Rect (0, 0, w, h), new Vector2 (0.5f / w, 0f), 32f);
        }

        private static Feather New ()
        {
            var go = new GameObject ("Feather");
            go.transform.SetParent (_holder, false);
            var drawn = go.AddComponent<SpriteRenderer> ();
            return new Feather {root = go.transform, drawn = drawn};
        }

        private static void Step (float dt)
        {
            // Walked backwards so removing one doesn't skip the next.
            for (var k = Live.Count - 1; k >= 0; k--)
            {
                var f = Live[k];
                if (f.lying < 0f)
                {
                    // Drag that doesn't depend on frame rate: after one second, e^-3.2 of the push
                    // is left, about 4 percent.
                    f.velocity *= Mathf.Exp (-3.2f * dt);
                    // Climb slows by 6 a second and bottoms out at a slow fall. A rise of 2.2
                    // turns to falling after about 0.37 seconds.
                    f.rise = Mathf.Max (f.rise - 6f * dt, -0.32f);
                    var side = Mathf.Sin (Time.time * 3.4f * f.sway + f.phase);
                    f.ground += (f.velocity + new Vector2 (side * 0.35f, 0f)) * dt;
                    f.height += f.rise * dt;
                    if (f.height <= 0f) { f.height = 0f; f.lying = 0f; }
                }
                else
                {
                    f.lying += dt;
                    if (f.lying > f.life)
                    {
                        f.root.gameObject.SetActive (false);
                        Live.RemoveAt (k);
                        Spare.Push (f);
                        continue;
                    }
                    var tint = f.drawn.color;
                    // Full strength until the last three seconds, then it fades to nothing. With a
                    // life of 20, it is half clear at 18.5 seconds down.
                    tint.a = Mathf.Clamp01 ((f.life - f.lying) / 3f);
                    f.drawn.color = tint;
                }
                // Height is added after projection, so it lifts only the drawn position. Both axes
                // then snap to whole pixels.
                Vector3 at = Animals.Fowl.Screen (f.ground);
                at.x = Mathf.Round (at.x / Pixel) * Pixel;
                at.y = Mathf.Round ((at.y + f.height) / Pixel) * Pixel;
                f.root.position = at;
                // Lying on the ground goes behind the bird; in the air it's above it.
                f.drawn.sortingOrder = f.lying < 0f ? 2 : -2;
            }
        }

        // A small behaviour on the holder that steps the feathers every frame.
        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Capped so a long frame can't carry a feather far in one step.
            /// </summary>
            private void Update ()
                => Step (Mathf.Min (Time.deltaTime, 0.05f));
        }
    }
}

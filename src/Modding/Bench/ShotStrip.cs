/*
 * Draws a looping 1.3-second shot preview as a stack of absolutely placed layers inside a UI
 * Toolkit element. A Step scheduled every 16 ms takes the time since _from modulo Fly + Strike +
 * Rest and places the post, bolt, halo, light, burst, scorch and sparks from that one value. Bolt
 * sets the projectile picture with its halo, light, burst, spark count and scorch, while Tracer
 * swaps in a gradient line and turns all of those off. Clicking resets _from and the spark flag
 * and raises Fired. A texture handed to Bolt with made = true is destroyed through Own when it is
 * replaced or when the element leaves its panel.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using static Modding.Bench.BenchLook;

namespace Modding.Bench
{
    /// A looping preview of a shot: a bolt or tracer flies across the strip to a post,
    /// where a burst, sparks and a scorch mark appear. Clicking restarts the cycle.
    public sealed class ShotStrip : VisualElement
    {
        /// <summary>
        /// Screen size of one picture pixel: bolt pictures are scaled by it and spark positions are
        /// snapped to it.
        /// </summary>
        const float Px = 3f;
        /// <summary>
        /// Pixels per world unit, used to turn halo sizes, tracer length and width, and spark
        /// speeds into pixels.
        /// </summary>
        const float Unit = 120f;
        /// <summary>
        /// The three phases add up to the 1.30 s loop; Strike is also reused in Step as a height
        /// fraction, putting the shot line at 45% of the strip height.
        /// </summary>
        const float Fly = 0.30f;      // bolt/tracer in flight
        const float Strike = 0.45f;   // burst and sparks
        const float Rest = 0.55f;

        VisualElement _post;
        VisualElement _scorch;
        VisualElement _light;
        VisualElement _halo, _bolt, _burst;
        /// <summary>
        /// The bolt stays drawn until Fly + Fade = 0.44 s into the cycle.
        /// </summary>
        const float Fade = 0.14f;        // the bolt's fade after it lands
        const float BurstTime = 0.14f;

        Texture2D _made, _line;          // ours, to give back when it leaves the panel
        float _w, _h, _from, _burstSize; // _burstSize = 0 is the tracer: it leaves nothing
        int _sparkCount;
        /// <summary>
        /// _thrown makes sparks launch once per strike; it is cleared outside the burst window and
        /// on click.
        /// </summary>
        bool _bolted, _scorched, _thrown;
        Color _colour = Color.white, _core = Color.white;

        const float Gravity = 1080f;
        const int MostSparks = 32;
        /// <summary>
        /// A fixed pool of spark elements; only the first _sparkCount are shown.
        /// </summary>
        readonly VisualElement[] _sparks = new VisualElement[MostSparks];
        readonly Vector2[] _sparkAt = new Vector2[MostSparks], _sparkVelocity = new Vector2[MostSparks];
        readonly float[] _sparkLasts = new float[MostSparks];

        public event Action Fired;

        /// <summary>The sound the shot fires with, played when the strip is clicked.</summary>
        public AudioClip Clip;

        public ShotStrip()
        {
            AddToClassList("b-shotstrip");
            // Tiles a 96-px dirt texture behind everything and darkens it with the tint.
            style.backgroundImage = new StyleBackground(Background.FromTexture2D(BenchPreview.Dirt()));
            style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.Repeat, Repeat.Repeat));
            style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(96, 96));
            style.unityBackgroundImageTintColor = new StyleColor(new Color(0.3f, 0.32f, 0.40f));

            // Children draw in the order they are added, so later layers sit on top: post, scorch,
            // light, halo, bolt, burst, then the sparks.
            _post = Layer(null);
            _post.AddToClassList("b-shotpost");
            _scorch = Layer(Point(Firearms.ShotStrike.ScorchPixels()));
            _light = Layer(Firearms.ShotLook.Halo().texture);
            _halo = Layer(Firearms.ShotLook.Halo().texture);
            _bolt = Layer(null);
            _burst = Layer(Point(Firearms.ShotStrike.BurstPixels()));
            for (int i = 0; i < MostSparks; i++)
            {
                _sparks[i] = Layer(null);
                // At 3 px, each spark is one picture pixel at the Px scale.
                _sparks[i].style.width = 3;
                _sparks[i].style.height = 3;
            }
            _from = Time.unscaledTime;

            // The spark motion in Step assumes about 16 ms between calls.
            schedule.Execute(Step).Every(16);
            RegisterCallback<ClickEvent>(_ =>
            {
                // restarts the cycle from the top
                _from = Time.unscaledTime;
                _thrown = false;
                Fired?.Invoke();
            });

            // Frees any texture the strip owns when it leaves the panel.
            RegisterCallback<DetachFromPanelEvent>(_ => Own(null));
        }

        /// <summary>
        /// Point filtering keeps the pixel art sharp; HideAndDontSave keeps the generated texture
        /// hidden and out of saved scenes.
        /// </summary>
        static Texture2D Point(Texture2D t) { t.filterMode = FilterMode.Point; t.hideFlags = HideFlags.HideAndDontSave; return t; }

        VisualElement Layer(Texture2D texture)
        {
            // Ignoring picking lets clicks reach the strip's own ClickEvent handler.
            var v = new VisualElement { pickingMode = PickingMode.Ignore };
            v.style.position = Position.Absolute;
            v.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
            if (texture != null) v.style.backgroundImage = new StyleBackground(Background.FromTexture2D(texture));
            Add(v);
            return v;
        }

        // Destroys the texture we made before, unless it is the one taken over now.
        void Own(Texture2D made)
        {
            // Passing the texture already owned keeps it alive; passing null frees the old one and
            // owns nothing.
            if (_made != null && _made != made) UnityEngine.Object.Destroy(_made);
            _made = made;
        }

        /// The bolt: its picture, halo, light, burst and sparks.
        public void Bolt(Texture2D picture, bool made, Color colour, Color core,
                         bool glow, float light, float burst, int sparks, bool scorch)
        {
            // With made false the caller keeps the texture and the strip never destroys it.
            Own(made ? picture : null);
            _bolted = true;
            _colour = colour; _core = core;
            picture.filterMode = FilterMode.Point;
            _bolt.style.backgroundImage = new StyleBackground(Background.FromTexture2D(picture));
            _w = picture.width * Px; _h = picture.height * Px;

            // For a 40×8 picture, capsX = 1 and capsY = 0.2, so the halo is 1.65 × 120 = 198 px
            // wide and max(0.5, 2.4) × 120 = 288 px tall.
            float capsX = picture.width / 40f, capsY = picture.height / 40f;
            _halo.style.display = glow ? DisplayStyle.Flex : DisplayStyle.None;
            _halo.style.width = (capsX * 1.5f + 0.15f) * Unit;
            _halo.style.height = Mathf.Max(0.5f, capsY * 12f) * Unit;
            _halo.style.unityBackgroundImageTintColor = new StyleColor(new Color(colour.r, colour.g, colour.b, 0.35f));

            _light.style.display = light > 0f ? DisplayStyle.Flex : DisplayStyle.None;
            // A light of 2 gives a 140 px wide, 84 px tall glow; values below about 0.57 still get
            // the 40 px minimum.
            float diameter = Mathf.Clamp(light * 70f, 40f, 260f);
            _light.style.width = diameter; _light.style.height = diameter * 0.6f;
            _light.style.unityBackgroundImageTintColor = new StyleColor(new Color(colour.r, colour.g, colour.b, 0.22f));

            _burstSize = burst;
            _sparkCount = Mathf.Clamp(sparks, 0, MostSparks);
            _scorched = scorch;
            _thrown = false;
        }

        /// The tracer: a gradient line from tail to head, with no halo, burst or sparks.
        public void Tracer(Color head, Color tail, float length, float width)
        {
            Own(null);
            _bolted = false;
            // The line texture is created once and then only repainted.
            if (_line == null)
            {
                _line = new Texture2D(16, 1, TextureFormat.RGBA32, false);
                _line.filterMode = FilterMode.Bilinear;
                _line.wrapMode = TextureWrapMode.Clamp;
            }
            // Pixel 0 is the tail and pixel 15 the head; the shot flies left to right, so the head
            // colour leads.
            for (int i = 0; i < 16; i++)
                _line.SetPixel(i, 0, Color.Lerp(tail, head, i / 15f));
            _line.Apply(false);

            _bolt.style.backgroundImage = new StyleBackground(Background.FromTexture2D(_line));
            // Floors keep the tracer at least 1 px long and 3 px thick.
            _w = Mathf.Max(1, length * Unit);
            _h = Mathf.Max(3, width * Unit);
            _halo.style.display = DisplayStyle.None;
            _light.style.display = DisplayStyle.None;
            // With _bolted false, Step also hides the burst, scorch and sparks whatever these
            // hold.
            _burstSize = 0f; _sparkCount = 0; _scorched = false;
        }

        void Step()
        {
            float w = resolvedStyle.width, h = resolvedStyle.height;
            // Before layout the width is NaN, so nothing is placed until the strip has a real
            // size.
            if (float.IsNaN(w) || w <= 0) return;

            // the target's x and the line the shot travels along
            float tx = Mathf.Round(w * 0.84f), groundY = Mathf.Round(h * Strike);

            // Phase within the 1.30 s loop, counted from the last click or construction.
            float t = (Time.unscaledTime - _from) % (Fly + Strike + Rest);

            _post.style.left = Mathf.Round(tx);
            _post.style.top = 0;
            _post.style.width = 14; _post.style.height = h;

            // At t = 0.37 the bolt has landed and is half faded: boltA = 1 − 0.07 / 0.14 = 0.5.
            bool inFlight = t < Fly + Fade;
            float boltA = t < Fly ? 1f : 1f - (t - Fly) / Fade;
            float boltHead = t < Fly ? Mathf.Lerp(10f, tx, t / Fly) : tx;
            // Clamping the tail at 10 makes the bolt grow out of its start point instead of
            // entering from off the left edge.
            float boltTail = Mathf.Max(10f, boltHead - _w);

            _bolt.visible = inFlight;
            _bolt.style.left = Mathf.Round(boltTail);
            _bolt.style.width = Mathf.Max(1, Mathf.Round(boltHead - boltTail));
            _bolt.style.top = Mathf.Round(groundY - _h * 0.5f);
            _bolt.style.height = _h;
            _bolt.style.opacity = boltA;

            float hw = _halo.resolvedStyle.width, hh = _halo.resolvedStyle.height;
            _halo.visible = inFlight;
            // The halo and light sizes resolve one layout pass after they are set, so they are
            // skipped while still NaN.
            if (!float.IsNaN(hw))
            {
                _halo.style.left = (boltHead + boltTail) * 0.5f - hw * 0.5f;
                _halo.style.top = groundY - hh * 0.5f;
                _halo.style.opacity = boltA;
            }

            float lw = _light.resolvedStyle.width, lh = _light.resolvedStyle.height;
            _light.visible = inFlight;
            if (!float.IsNaN(lw))
            {
                // After landing, the light fades more slowly than the bolt: at boltA 0.5 it is 0.9
                // and swells to 1.2× scale.
                float lightA = t < Fly ? 1f : 1.8f * boltA;
                _light.style.left = boltHead - lw * 0.5f;
                _light.style.top = groundY - lh * 0.5f + h * 0.15f;
                _light.style.opacity = Mathf.Clamp01(lightA);
                _light.style.scale = new Scale(Vector3.one * (t < Fly ? 1f : 1f + 0.4f * (1f - boltA)));
            }

            // the strike: the burst at the target
            float burstT = t - Fly;
            // Only bolts strike; a tracer never gets a burst, scorch or sparks.
            bool inBurst = _bolted && burstT >= 0f && burstT < Strike;
            float bp = Mathf.Clamp01(burstT / BurstTime);
            // The burst plays only in the first BurstTime (0.14 s) of the strike.
            _burst.visible = inBurst && _burstSize > 0f && bp < 1f;
            if (_burst.visible)
            {
                // With burst 1 the diameter grows from 16.2 to 35.1 px while its tint shifts from
                // core to colour and fades out.
                float d = 27f * _burstSize * Mathf.Lerp(0.6f, 1.3f, bp);
                _burst.style.width = d; _burst.style.height = d;
                _burst.style.left = tx - d * 0.5f; _burst.style.top = groundY - d * 0.5f;
                Color c = Color.Lerp(_core, _colour, bp);
                c.a = 1f - bp;
                _burst.style.unityBackgroundImageTintColor = c;
            }

            // the scorch mark where the bolt lands
            _scorch.visible = _bolted && _scorched && burstT >= 0f;
            _scorch.style.width = 33; _scorch.style.height = 15;
            _scorch.style.left = tx - 33f * 0.5f + 4f; _scorch.style.top = groundY - 15f * 0.5f;
            // Full opacity until burstT 0.78, then a fade over 0.22 s ending as the loop wraps; at
            // burstT 0.89 it is 0.5.
            _scorch.style.opacity = burstT < Strike + 0.33f ? 1f : Mathf.Clamp01(1f - (burstT - Strike - 0.33f) / (Rest - 0.33f));

            // sparks thrown once per strike, then falling under gravity
            if (inBurst && !_thrown)
            {
                // Sparks get new random directions, speeds and lifetimes on every strike.
                _thrown = true;
                for (int i = 0; i < _sparkCount; i++)
                {
                    var spread = (Vector2)(Quaternion.Euler(0, 0, UnityEngine.Random.Range(-70f, 70f)) * Vector2.left);
                    _sparkAt[i] = new Vector2(tx, groundY);
                    // Directions lie within ±70° of straight left, at 180–540 px/s, plus an extra
                    // 60–240 px/s of upward kick on screen.
                    _sparkVelocity[i] = new Vector2(spread.x, -spread.y)      // UI y down, physics y up
                        * UnityEngine.Random.Range(1.5f, 4.5f) * Unit
                        + Vector2.down * UnityEngine.Random.Range(0.5f, 2f) * Unit;
                    // Each spark dies between 0.18 s and the end of the strike window.
                    _sparkLasts[i] = UnityEngine.Random.Range(0.18f, Strike);
                }
            }
            else if (!inBurst) _thrown = false;

            for (int i = 0; i < MostSparks; i++)
            {
                var s = _sparks[i];
                bool alive = inBurst && i < _sparkCount && burstT < _sparkLasts[i];
                s.visible = alive;
                if (!alive) continue;

                // Integrates with a fixed step instead of measured frame time; gravity adds 1080
                // px/s² downward on screen.
                const float dt = 0.016f;
                _sparkVelocity[i] += Vector2.up * (Gravity * dt);
                _sparkAt[i] += _sparkVelocity[i] * dt;
                // age runs 0 to 1 over the spark's life; its colour reaches _colour at two thirds,
                // and alpha falls as 1 − age².
                float age = burstT / _sparkLasts[i];
                Color c = Color.Lerp(_core, _colour, age * 1.5f);
                c.a = 1f - age * age;
                s.style.backgroundColor = c;
                s.style.left = Mathf.Round(_sparkAt[i].x / Px) * Px;   // snapped to the pixel grid
                s.style.top = Mathf.Round(_sparkAt[i].y / Px) * Px;
            }
        }
    }
}

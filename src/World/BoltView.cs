using System.Collections.Generic;
using Camera;
using Environment;
using Firearms;
using Player;
using UnityEngine;

namespace World
{
    // One lightning bolt, painted once when it is shown and aged frame by frame: the leader
    // walking down, the strokes and their glow, the flash, the scar and the thrown bits.

    public sealed class BoltView : MonoBehaviour
    {
        // The number of bands the glow is cut into.
        const float Bands = 6f;

        /// <summary>
        /// Pixels per world unit, for every sprite here and for the bits' snapping.
        /// </summary>
        public const float Ppu = 24f;

        // Metres to a world unit, for the thunder's delay at 343 m a second.
        const float Metres = 1.45f;

        // How long the leader takes to walk down to the ground.
        public const float Leader = 0.12f;

        // The channel and its glow are shown no longer than this.
        const float BoltLife = 1.1f;

        // How fast each stroke's heat falls off, and the least gap between strokes.
        const float StrokeFade = 0.05f;

        // What of it is left the instant the dwell is over, and how long that left-over heat
        // dies away.
        const float AfterGlow = 0.2f;
        const float AfterFade = 0.3f;

        // How long the thrown soil lies, and how long it takes to fade.
        const float SoilLies = 6f;
        const float SoilFades = 1.2f;

        // The bolt texture's width, and the scar's size, in pixels.
        const int Width = 240;
        const int ScarSize = 168;

        // How far the channel's and the branches' glow reaches, and how strong it is.
        const float GlowReach = 7f;
        const float BranchGlowReach = 2.5f;
        const float GlowStrength = 0.6f;

        // The soft wide halo around the channel.
        const float HaloReach = 16f;
        const float HaloStrength = 0.16f;
        static readonly Color32 LeaderInk = new Color32(196, 188, 255, 255);
        static readonly Color32 CoreInk = new Color32(255, 255, 255, 255);
        static readonly Color32 EdgeInk = new Color32(212, 222, 255, 255);
        static readonly Color32 BranchInk = new Color32(205, 214, 255, 255);
        static readonly Color GlowInk = new Color(0.56f, 0.6f, 1f);
        static readonly Color CoolInk = new Color(0.72f, 0.68f, 1f);

        static readonly int FootId = Shader.PropertyToID("_BoltFoot");

        static Sprite _burstSprite;
        static Sprite _pixelSprite;
        static Sprite _whiteSprite;
        // The bolt shader twice, one added over the scene and one laid on it, made once and
        // shared by every bolt like the sprites.
        static Material _added;
        static Material _laid;
        MaterialPropertyBlock _foot;

        readonly List<Texture2D> _made = new List<Texture2D>();
        readonly List<Sprite> _sprites = new List<Sprite>();
        readonly List<Bit> _bits = new List<Bit>();

        UnityEngine.Camera _view;
        Vector2 _at;
        int _seed;
        float _age;
        float _near;
        int _strokesShown;
        /// <summary>
        /// -1 while no clap is pending.
        /// </summary>
        float _soundAt = -1f;
        bool _struck;
        BoltShape _shape;

        // The time of the last stroke shown.
        float _strokeSeen = -1f;

        // The stroke being drawn, one pixel at a time as the leader walks, with the channel
        // beside it.
        SpriteRenderer _leader;
        Texture2D _leaderTex;
        Color32[] _leaderPixels;
        SpriteRenderer _core;
        SpriteRenderer _glow;
        SpriteRenderer _branches;
        SpriteRenderer _burst;
        SpriteRenderer _screen;
        int _leaderDone;
        float[] _strokeAt;
        float[] _strokeHard;

        // Starts a bolt striking the ground at `at`.
        public static void Show(Vector2 at, int seed)
        {
            // There is nothing to draw on a headless build.
            if (Core.Headless.Active)
            {
                return;
            }
            var wire = new GameObject("Thunderbolt");
            wire.transform.position = new Vector3(at.x, at.y, 0f);
            // Begin runs before the first Update, so every field is set when aging starts.
            wire.AddComponent<BoltView>().Begin(at, seed);
        }

        void Begin(Vector2 at, int seed)
        {
            _at = at;
            _seed = seed;
            var rng = new System.Random(seed);

            // The viewer's camera, for the sky's height, the distance and the screen flash.
            var view = _view = UnityEngine.Camera.main;

            // The sky is no higher above the ground than is drawn in: the top of the camera's
            // view, or twelve above the strike without one, kept between 10 and 45.
            float reach = view != null && view.orthographic ? view.transform.position.y + view.orthographicSize : at.y + 12f;
            // Three more than the view's top, so the channel starts above the edge. With the
            // view's top 18 above the strike, the height is 21, or 504 pixels.
            float height = Mathf.Clamp(reach - at.y + 3f, 10f, 45f);
            _shape = BoltShape.Make(seed, Width, Mathf.RoundToInt(height * Ppu));

            // How near the viewer is, out to 40 units.
            Vector2 ear = view != null ? (Vector2)view.transform.position : at;
            // 10 units away gives 0.75; 40 or more gives 0.
            _near = Mathf.Clamp01(1f - Vector2.Distance(ear, at) / 40f);

            int strokes = 1 + rng.Next(3);
            // One entry more than the re-strokes. Index 0 is the strike itself, at full strength,
            // at the end of the leader's walk.
            _strokeAt = new float[strokes + 1];
            _strokeHard = new float[strokes + 1];
            _strokeAt[0] = Leader;
            _strokeHard[0] = 1f;
            for (int k = 1; k <= strokes; k++)
            {
                // Each stroke comes 0.05 to 0.1 s after the last. With the first at 0.12, the
                // second lands between 0.17 and 0.22.
                _strokeAt[k] = _strokeAt[k - 1] + StrokeFade + (float)rng.NextDouble() * StrokeFade;
                // Each stroke is 62 to 87 per cent of the one before, but never under 0.3. After a
                // first stroke of 1, the second falls between 0.62 and 0.87.
                _strokeHard[k] = Mathf.Max(AfterFade, _strokeHard[k - 1] * (0.62f + (float)rng.NextDouble() * 0.25f));
            }
            Paint();

            float miles = Vector2.Distance(Listener(), at) * Metres;
            // Always above zero, because Time.time is never negative and Leader is added. That
            // keeps a pending clap apart from the -1 set once it has played. For example, 100
            // units away is 145 m, so the clap comes about 0.42 s after the leader lands.
            _soundAt = Time.time + Leader + miles / 343f;
        }

        static Vector2 Listener()
        {
            var ear = Object.FindAnyObjectByType<AudioListener>();
            // Without a listener, the thunder is timed from the world's origin.
            return ear != null ? (Vector2)ear.transform.position : Vector2.zero;
        }

        // ---------------------------------------------------------------------------------
        // The picture, painted once; after this only colours, sizes and visibility change.
        // ---------------------------------------------------------------------------------

        void Paint()
        {
            int w = _shape.Width, h = _shape.Height;
            // The pivot sits at the centre of the ground column on the bottom edge, so the
            // channel's foot lands on the strike point.
            Vector2 foot = new Vector2((_shape.GroundX + 0.5f) / w, 0f);

            var core = new Color32[w * h];
            var glow = new float[w * h];
            var halo = new float[w * h];
            var branch = new Color32[w * h];
            var branchGlow = new float[w * h];
            foreach (BoltShape.Dot d in _shape.Dots)
            {
                if (d.Rank == 0)
                {
                    core[d.Y * w + d.X] = CoreInk;

                    // An edge light to the right of each channel dot, and the glow around it.
                    if (d.X + 1 < w && core[d.Y * w + d.X + 1].a == 0)
                    {
                        // Set only on an empty pixel, so an edge light never covers a channel dot
                        // already painted.
                        core[d.Y * w + d.X + 1] = EdgeInk;
                    }
                    Spread(glow, w, h, d.X, d.Y, GlowReach);

                    // The halo from every other row only.
                    if ((d.Y & 1) == 0)
                    {
                        // This widest spread touches 33 by 33 pixels per dot, so skipping odd rows
                        // halves its cost.
                        Spread(halo, w, h, d.X, d.Y, HaloReach);
                    }
                }
                else if (d.Arrive <= 1f)
                {
                    // Branch dots due after the end of the walk are left out. The leader never
                    // paints them either, since its eased time stays under 1.
                    Color32 ink = BranchInk;
                    ink.a = d.Rank == 1 ? (byte)235 : (byte)160;
                    branch[d.Y * w + d.X] = ink;
                    Spread(branchGlow, w, h, d.X, d.Y, BranchGlowReach);
                }
            }

            // The glow and the halo as one lightness, cut into bands; the branches' glow
            // likewise wherever no branch is drawn.
            for (int i = 0; i < glow.Length; i++)
            {
                // The larger of the two, not their sum, so where glow and halo overlap a pixel is
                // no brighter than either. A channel dot's own pixel comes to 0.6.
                glow[i] = Mathf.Max(glow[i] * GlowStrength, halo[i] * HaloStrength);
            }
            var channel = new Color32[w * h];
            Banded(glow, channel, 1f);
            for (int i = 0; i < branch.Length; i++)
            {
                if (branch[i].a <= 0)
                {
                    // The branches' glow peaks at 0.48, so it never rises above two bands of six.
                    float band = Band(branchGlow[i] * GlowStrength * 0.8f);
                    if (band > 0f)
                    {
                        branch[i] = new Color32(160, 172, 255, (byte)(band * 255f));
                    }
                }
            }

            // The glow and the branches are added over the scene, the channel is laid on it.
            Material add, lay;
            Materials(out add, out lay);
            _foot = new MaterialPropertyBlock();
            _foot.SetFloat(FootId, _at.y);
            // The sorting orders stack the parts in this sequence: leader at the bottom, then
            // glow, branches, channel and burst. Sparks sit at 32014, and the screen flash far
            // above at 32050.
            _glow = Part("Glow", Texture(channel, w, h), foot, add, 32010);
            _branches = Part("Branches", Texture(branch, w, h), foot, add, 32011);
            _core = Part("Channel", Texture(core, w, h), foot, lay, 32012);

            // The stroke, drawn one pixel at a time as the leader walks: a texture that grows
            // a little each frame until it is all there.
            _leaderPixels = new Color32[w * h];
            _leaderTex = Texture(_leaderPixels, w, h);
            _leader = Part("Leader", _leaderTex, foot, lay, 32009);
            // Until the strike, only the leader is shown.
            _glow.enabled = _core.enabled = _branches.enabled = false;

            _burst = Part("Burst", BurstSprite(), add, 32013);
            _burst.enabled = false;
            foreach (SpriteRenderer r in new[] { _glow, _branches, _core, _leader, _burst })
            {
                r.SetPropertyBlock(_foot);
            }

            // A white sprite that covers the view for the flash.
            _screen = Part("Screen Flash", WhiteSprite(), Lightsaber.GlowMaterial(), 32050);
            _screen.enabled = false;
        }

        // The bolt shader twice, added and laid, or the lightsaber's glow and the unlit shot
        // material when the shader is not there. Made once and shared by every bolt.
        static void Materials(out Material added, out Material laid)
        {
            // Both materials are set together, so checking one is enough. They are hidden, never
            // saved, and outlive every bolt.
            if (_added == null)
            {
                var shader = Resources.Load<Shader>("Bolt/Bolt");
                if (shader != null)
                {
                    _added = new Material(shader) { name = "Bolt Glow", hideFlags = HideFlags.HideAndDontSave };
                    // Source alpha onto one adds the glow to what is beneath. Source alpha onto
                    // one minus source alpha lays the channel over it.
                    _added.SetFloat("_Src", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    _added.SetFloat("_Dst", (float)UnityEngine.Rendering.BlendMode.One);
                    _laid = new Material(shader) { name = "Bolt Channel", hideFlags = HideFlags.HideAndDontSave };
                    _laid.SetFloat("_Src", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    _laid.SetFloat("_Dst", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                }
                else
                {
                    _added = Lightsaber.GlowMaterial();
                    _laid = ShotLook.Unlit;
                }
            }
            added = _added;
            laid = _laid;
        }

        // Each dot's own light, falling off with the square of the distance out to `reach`,
        // keeping the brightest at each pixel.
        static void Spread(float[] into, int w, int h, int x, int y, float reach)
        {
            int span = Mathf.CeilToInt(reach);
            for (int dy = -span; dy <= span; dy++)
            {
                int py = y + dy;
                if (py < 0 || py >= h)
                {
                    continue;
                }
                for (int dx = -span; dx <= span; dx++)
                {
                    int px = x + dx;
                    if (px < 0 || px >= w)
                    {
                        continue;
                    }
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Squared fall-off: with a reach of 7, a pixel 3.5 away gets 0.25. Kept as the
                    // brightest rather than summed, so crowded dots never add up past the
                    // strongest single one.
                    float light = 1f - d / reach;
                    if (light <= 0f)
                    {
                        continue;
                    }
                    into[py * w + px] = Mathf.Max(into[py * w + px], light * light);
                }
            }
        }

        // Cut down to a few bands, so the glow keeps a pixel look.
        static void Banded(float[] from, Color32[] into, float strength)
        {
            Color32 v = GlowInk;
            for (int i = 0; i < from.Length; i++)
            {
                float band = Band(from[i] * strength);
                if (band > 0f)
                {
                    into[i] = new Color32(v.r, v.g, v.b, (byte)(band * 255f));
                }
            }
        }

        /// <summary>
        /// Six steps, rounding down. 0.5 stays 0.5, 0.3 becomes 1/6, and anything under 1/6 becomes
        /// nothing.
        /// </summary>
        static float Band(float a) => Mathf.Floor(Mathf.Clamp01(a) * Bands) / Bands;

        Texture2D Texture(Color32[] pixels, int w, int h)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            t.SetPixels32(pixels);
            t.Apply(false);
            // Not saved with the scene; kept here so OnDestroy frees it.
            _made.Add(t);
            return t;
        }

        SpriteRenderer Part(string name, Texture2D t, Vector2 pivot, Material material, int order)
        {
            var sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), pivot, Ppu);
            sprite.hideFlags = HideFlags.DontSave;
            _sprites.Add(sprite);
            return Part(name, sprite, material, order);
        }

        SpriteRenderer Part(string name, Sprite sprite, Material material, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sharedMaterial = material;
            r.sortingLayerName = "Effects";
            r.sortingOrder = order;
            return r;
        }

        // ---------------------------------------------------------------------------------
        // Time. The leader's walk is 120 ms; the strokes follow from there.
        // ---------------------------------------------------------------------------------

        // How hot the channel is at `t`: each stroke's heat once it has come, falling off
        // fast, and the after-glow from the strike on.
        float Channel(float t)
        {
            float heat = 0f;
            for (int k = 0; k < _strokeAt.Length; k++)
            {
                if (t >= _strokeAt[k])
                {
                    heat += _strokeHard[k] * Mathf.Exp(-(t - _strokeAt[k]) / StrokeFade);
                }
            }
            // At the strike, t equals Leader, so the heat is the first stroke's 1 plus the
            // after-glow's 0.2, or 1.2.
            return heat + AfterGlow * Mathf.Exp(-(t - Leader) / AfterFade);
        }

        // The branches' light, fading fast after the strike.
        float Branches(float t) => Mathf.Exp(-(t - Leader) / 0.04f);

        // ---------------------------------------------------------------------------------
        // Per frame.
        // ---------------------------------------------------------------------------------

        void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;

            // The leader first: nothing else happens until it reaches the ground.
            if (_age < Leader)
            {
                GrowLeader(_age / Leader);
            }
            else if (!_struck)
            {
                Struck();
            }

            // After the strike: the channel, the branches, the burst and the flash.
            if (_struck)
            {
                Glowing();
            }

            // The thunder comes later than the light, by the distance to the listener.
            if (_soundAt > 0f && Time.time >= _soundAt)
            {
                _soundAt = -1f;
                Crack();
            }

            Bits(dt);

            // 8.3 s is the soil's 7.1 s lying plus its 1.2 s fade, so every bit has faded out when
            // the bolt and its children are destroyed. The scar lives on as its own object.
            if (_age >= 8.3f)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// The stroke so far: every dot whose time has come, and then the one texture, but
        /// only when there was one.
        /// </summary>
        void GrowLeader(float k)
        {
            List<BoltShape.Dot> dots = _shape.Dots;

            // Eased, so the tip starts quicker than it ends.
            float arrived = Mathf.Pow(k, 0.85f);
            int done = _leaderDone;
            // The dots must come ordered by Arrive, since the walk stops at the first dot not yet
            // due and _leaderDone picks up from there next frame. With the easing, halfway through
            // the walk is about 0.55 of the way.
            while (_leaderDone < dots.Count && dots[_leaderDone].Arrive <= arrived)
            {
                BoltShape.Dot d = dots[_leaderDone++];
                Color32 v = LeaderInk;
                v.a = d.Rank == 2 ? (byte)110 : d.Rank == 1 ? (byte)150 : (byte)185;
                _leaderPixels[d.Y * _shape.Width + d.X] = v;
            }
            // Upload only when a dot was added, since SetPixels32 and Apply send the whole texture
            // each time.
            if (_leaderDone == done)
            {
                return;
            }
            _leaderTex.SetPixels32(_leaderPixels);
            _leaderTex.Apply(false);
        }

        void Struck()
        {
            _struck = true;
            _glow.enabled = _core.enabled = _branches.enabled = true;
            _burst.enabled = true;

            Foot();
            Scar();

            // The sparks and the flung earth, from a seed of the bolt's own.
            var rng = new System.Random(_seed ^ 1779033703);
            // A seed apart from the one in Begin, so the bits do not reuse the stroke timing's
            // numbers.
            for (int i = 0; i < 40; i++)
            {
                _bits.Add(Thrown(rng, spark: true));
            }
            for (int i = 0; i < 30; i++)
            {
                _bits.Add(Thrown(rng, spark: false));
            }
        }

        void Glowing()
        {
            float t = _age;
            float field = Channel(t);
            float branch = Branches(t);
            bool live = t < BoltLife;
            while (_strokesShown < _strokeAt.Length && t >= _strokeAt[_strokesShown])
            {
                // The weather system is told once per stroke, in order, with that stroke's
                // strength. A single long frame may pass several strokes.
                _strokesShown++;
                _strokeSeen = _strokeAt[_strokesShown - 1];
                WeatherSystem.Instance?.Bolt(_at, _strokeHard[_strokesShown - 1]);
            }
            // Never shown past 1.1 s, even while the after-glow is still above the cut.
            _core.enabled = _glow.enabled = live && field > 0.02f;
            // The branches fall off over 0.04 s. 0.1 s after the strike their light is about 0.08,
            // and it drops below this cut about 0.16 s after.
            _branches.enabled = live && branch > 0.02f;
            // The leader fades out over the 60 ms after the strike.
            _leader.enabled = t < Leader + 0.06f;
            if (_leader.enabled)
            {
                _leader.color = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - (t - Leader) / 0.06f));
            }

            // The channel: near white while it is lit, going cool through lavender as its
            // own heat falls.
            float heat = Mathf.Clamp01(field);
            Color c = Color.Lerp(CoolInk, Color.white, heat);
            // Half heat gives 0.7 alpha, and the channel is fully opaque from about 0.71.
            c.a = Mathf.Clamp01(field * 1.4f);
            _core.color = c;
            _glow.color = new Color(1f, 1f, 1f, Mathf.Clamp01(field * BoltLife));
            _branches.color = new Color(1f, 1f, 1f, Mathf.Clamp01(branch));

            // The burst at the foot: growing and fading over a quarter second after the strike.
            float b = (t - Leader) / 0.25f;
            // b runs from 0 at the strike to 1 a quarter second later. At a b of 0.25, the burst
            // is 1.25 times its size at about 0.56 alpha.
            _burst.enabled = b < 1f;
            if (_burst.enabled)
            {
                _burst.transform.localScale = Vector3.one * Mathf.Lerp(0.8f, 1.7f, Mathf.Sqrt(b));
                Color bd = Color.Lerp(Color.white, new Color(1f, 0.84f, 0.6f), b);
                bd.a = (1f - b) * (1f - b);
                _burst.color = bd;
            }

            // The screen flash: a short flash for each stroke that has come, scaled by how
            // near the viewer is, and following the camera so it covers the view.
            float scrim = 0f;
            for (int i = 0; i < _strokeAt.Length; i++)
            {
                if (t >= _strokeAt[i])
                {
                    scrim += _strokeHard[i] * Mathf.Exp(-(t - _strokeAt[i]) / 0.035f);
                }
            }
            // A stroke of 1 right over the viewer gives a flash of 0.25 alpha; at 40 units or more
            // there is none.
            scrim *= 0.25f * _near;
            _screen.enabled = scrim > 0.01f;
            if (_screen.enabled)
            {
                UnityEngine.Camera view = _view;
                if (view != null)
                {
                    // 2.4 times the half-height is 1.2 times the view's height, so the one-unit
                    // sprite overreaches every edge.
                    float span = view.orthographicSize * 2.4f;
                    _screen.transform.position = new Vector3(view.transform.position.x, view.transform.position.y, 0f);
                    _screen.transform.localScale = new Vector3(span * view.aspect, span, 1f);
                    _screen.color = new Color(0.85f, 0.88f, 1f, Mathf.Clamp01(scrim));
                }
            }
        }

        /// <summary>
        /// What the foot of a strike does: smoke, a blast shake of the camera, and a flinch
        /// for the local player when near.
        /// </summary>
        void Foot()
        {
            PowderSmoke.Fire(_at, Vector2.up, _at, 0.8f, SortingLayer.NameToID("Default"), true);
            CameraShaker.ShakeAt(CameraShaker.Kind.Blast, _at, 30f, 2.2f);
            PlayerMovement me = PlayerMovement.Local;
            if (me != null)
            {
                float near = Vector2.Distance(me.transform.position, _at);
                // The flinch is 1 at the strike and falls to 0 at 12 units.
                if (near < 12f)
                {
                    PostEffects.Flinch(1f - near / 12f);
                }
            }
        }

        // The thunder: the clap at the strike, the ears ringing, and a shake by how near.
        void Crack()
        {
            AudioClip clap = Audio.SoundSets.Pick("Weather/Thunder/Near");
            if (clap != null)
            {
                Audio.AudioManager.SpawnSound(clap, new Vector3(_at.x, _at.y, 0f), true, 120f, 1f, true, 0.94f, 1.04f, 1f, false, true, null, 14f, Audio.AudioBus.Ambience, false, false);
            }
            Audio.EarRinging.Blast(_at, 1f);
            // At least 0.3, however far away the viewer is.
            Camera.CameraShaker.Shake(CameraShaker.Kind.Thunder, Mathf.Max(AfterFade, _near));
        }

        // ---------------------------------------------------------------------------------
        // The after: the scar left on the ground, and the grass scorched around it.
        // ---------------------------------------------------------------------------------

        void Scar()
        {
            List<BoltShape.Dot> stroke = BoltShape.Scar(_seed, ScarSize);
            const int S = ScarSize;
            var pixels = new Color32[S * S];
            const float centre = S / 2f;

            foreach (BoltShape.Dot d in stroke)
            {
                // Later dots are fainter and lighter: Arrive 0 gives about 229 alpha, Arrive 1
                // about 114.
                float weight = Mathf.Lerp(0.9f, 0.45f, d.Arrive);
                var cinder = new Color32((byte)Mathf.Lerp(30, 70, d.Arrive), (byte)Mathf.Lerp(24, 50, d.Arrive), (byte)Mathf.Lerp(20, 34, d.Arrive), (byte)(weight * 255f));
                Put(pixels, d.X, d.Y, cinder);
                if (d.Rank == 0)
                {
                    Put(pixels, d.X + 1, d.Y, cinder);
                    Put(pixels, d.X, d.Y + 1, new Color32(64, 46, 30, (byte)(weight * 180f)));
                }

                // Scorch the grass under some of the stroke's dots.
                if (d.Rank < 2 && (d.X * 7 + d.Y * 13) % 9 == 0)
                {
                    // About one dot in nine is picked, the same ones for the same seed. Pixel
                    // offsets from the scar's centre become world units through Ppu.
                    Grass.Scorch(_at + new Vector2(d.X - centre, d.Y - centre) / Ppu);
                }
            }

            // A ragged dark circle of earth at the centre.
            var rng = new System.Random(_seed ^ unchecked((int)1013904242));
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float d = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre));
                    // The reach is rolled again for every pixel, between 7 and 9.5, which makes
                    // the edge ragged. The part more than 2 pixels inside it is darker.
                    float reach = 7f + (float)rng.NextDouble() * 2.5f;
                    if (d < reach)
                    {
                        // Written over whatever the stroke left here, not through Put.
                        pixels[y * S + x] = new Color32(22, 18, 16, (byte)(d < reach - 2f ? 235 : 170));
                    }
                }
            }

            Grass.Scorch(_at);

            var go = new GameObject("Lightning Scar") { transform = { position = new Vector3(_at.x, _at.y, 0f) } };
            var scar = go.AddComponent<SpriteRenderer>();
            Texture2D tex = Texture(pixels, S, S);
            // Taken off the list OnDestroy frees. The scar object is not a child of the bolt, and
            // ScarTexture keeps this texture after the bolt is gone.
            _made.Remove(tex); // The scar outlives the bolt.
            scar.sprite = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), Ppu);
            scar.sprite.hideFlags = HideFlags.DontSave;
            scar.sortingLayerName = "GroundClutter";
            scar.sortingOrder = -50;

            // Faded and reaped like a shot's scorch; ScarTexture holds the texture and sprite.
            ShotScorch fade = go.AddComponent<ShotScorch>();
            fade.Begin(scar, 240f, 40f);
            ScarTexture dress = go.AddComponent<ScarTexture>();
            dress.Texture = tex;
            dress.Sprite = scar.sprite;
        }

        static void Put(Color32[] pixels, int x, int y, Color32 ink)
        {
            // Points off the texture are dropped, and a pixel keeps the more opaque of two inks.
            if (x < 0 || y < 0 || x >= ScarSize || y >= ScarSize)
            {
                return;
            }
            if (pixels[y * ScarSize + x].a < ink.a)
            {
                pixels[y * ScarSize + x] = ink;
            }
        }

        // ---------------------------------------------------------------------------------
        // The bits: each a small square thrown up and over and falling, drawn by its own age.
        // ---------------------------------------------------------------------------------

        Bit Thrown(System.Random roll, bool spark)
        {
            float bearing = (float)(roll.NextDouble() * Mathf.PI * 2.0);
            // Sparks fly out at 2 to 8 units a second, soil at 1 to 4.5.
            float run = spark ? 2f + (float)roll.NextDouble() * 6f : 1f + (float)roll.NextDouble() * 3.5f;
            var bit = new Bit
            {
                Ground = _at,
                Way = new Vector2(Mathf.Cos(bearing), Mathf.Sin(bearing)) * run,
                High = 0.05f,
                Up = spark ? 1.5f + (float)roll.NextDouble() * 5f : 2f + (float)roll.NextDouble() * 3f,
                Lasts = spark ? 0.25f + (float)roll.NextDouble() * 0.6f : 7.1f,
                Spark = spark,
            };

            var go = new GameObject(spark ? "Spark" : "Soil");
            go.transform.SetParent(transform, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = PixelSprite();
            r.sharedMaterial = spark ? Lightsaber.GlowMaterial() : ShotLook.Unlit;
            r.sortingLayerName = spark ? "Effects" : "Default";
            r.sortingOrder = spark ? 32014 : 0;
            int size = spark ? 1 + roll.Next(2) : 1 + roll.Next(3);
            go.transform.localScale = Vector3.one * size;
            r.color = spark
                ? Color.white
                : (Color)(roll.NextDouble() < 0.5 ? new Color32(74, 56, 40, 255) : new Color32(98, 76, 52, 255));
            bit.Drawn = r;
            return bit;
        }

        void Bits(float dt)
        {
            float soilGone = 7.1f;
            for (int i = 0; i < _bits.Count; i++)
            {
                Bit bit = _bits[i];
                if (bit.Drawn == null)
                {
                    continue;
                }
                // Measured from the strike, when the bits were made.
                float age = _age - Leader;
                if (!bit.Landed)
                {
                    // Gravity is 9 units a second squared. The sideways speed dies away too,
                    // faster for sparks than for soil.
                    bit.Up -= 9f * dt;
                    bit.High += bit.Up * dt;
                    bit.Ground += bit.Way * dt;
                    bit.Way *= Mathf.Exp(-(bit.Spark ? 1.2f : 0.6f) * dt);
                    if (bit.High <= 0f)
                    {
                        bit.High = 0f;
                        if (bit.Spark)
                        {
                            // A spark bounces back with 30 per cent of its speed; soil stops where
                            // it lands.
                            bit.Up = -bit.Up * 0.3f;
                        }
                        else
                        {
                            bit.Landed = true;
                        }
                    }
                }
                Vector2 at = bit.Ground + new Vector2(0f, bit.High);
                // Snapped to the 1/24 unit pixel grid, so the bits move in whole pixels.
                bit.Drawn.transform.position = new Vector3(Snap(at.x), Snap(at.y), 0f);
                if (bit.Spark)
                {
                    float u = Mathf.Clamp01(age / bit.Lasts);
                    Color c = u < 0.4f
                        ? Color.Lerp(Color.white, new Color(1f, 0.85f, 0.5f), u / 0.4f)
                        : Color.Lerp(new Color(1f, 0.85f, 0.5f), new Color(1f, 0.35f, 0.1f), (u - 0.4f) / 0.6f);
                    c.a = 1f - u * u;
                    bit.Drawn.color = c;
                    bit.Drawn.enabled = u < 1f;
                }
                else if (_age > soilGone)
                {
                    Color c = bit.Drawn.color;
                    // The soil fades over 1.2 s and is fully clear at 8.3 s.
                    c.a = Mathf.Clamp01(1f - (_age - soilGone) / SoilFades);
                    bit.Drawn.color = c;
                }
                // Bit is a struct, so the changed copy has to be written back or this frame's move
                // is lost.
                _bits[i] = bit;
            }
        }

        static float Snap(float v) => Mathf.Round(v * Ppu) / Ppu;

        // ---------------------------------------------------------------------------------

        // The burst at the foot: a disc of glow brightest at its centre, cut into bands,
        // painted once and scaled as it goes.
        static Sprite BurstSprite()
        {
            if (_burstSprite != null)
            {
                return _burstSprite;
            }
            const int S = 72, R = 36;
            var pixels = new Color32[S * S];
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // The distance from the disc's centre to this pixel's centre, as a share of
                    // the radius. The 1.3 lets the middle reach full strength before the clamp.
                    float r = Mathf.Sqrt((x + 0.5f - R) * (x + 0.5f - R) + (y + 0.5f - R) * (y + 0.5f - R)) / R;
                    float a = Band((1f - r) * (1f - r) * 1.3f);
                    if (a > 0f)
                    {
                        pixels[y * S + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                    }
                }
            }
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels32(pixels);
            t.Apply(false);
            _burstSprite = Sprite.Create(t, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), Ppu);
            _burstSprite.hideFlags = HideFlags.HideAndDontSave;
            return _burstSprite;
        }

        static Sprite PixelSprite()
        {
            if (_pixelSprite != null)
            {
                return _pixelSprite;
            }
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, Color.white);
            t.Apply(false);
            // One pixel at 24 per unit is one game pixel; the bits scale it from 1 to 3.
            _pixelSprite = Sprite.Create(t, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), Ppu);
            _pixelSprite.hideFlags = HideFlags.HideAndDontSave;
            return _pixelSprite;
        }
        static Sprite WhiteSprite()
        {
            if (_whiteSprite != null)
            {
                return _whiteSprite;
            }
            const int S = 4;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
            var pixels = new Color32[S * S];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(255, 255, 255, 255);
            }
            t.SetPixels32(pixels);
            t.Apply(false);
            // Four pixels at four per unit make a one-unit square, so the flash's localScale is
            // its size in world units.
            _whiteSprite = Sprite.Create(t, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 4f);
            _whiteSprite.hideFlags = HideFlags.HideAndDontSave;
            return _whiteSprite;
        }

        void OnDestroy()
        {
            // Frees only this bolt's own sprites and textures; the shared statics stay for the
            // next bolt.
            foreach (Sprite s in _sprites)
            {
                if (s != null)
                {
                    Destroy(s);
                }
            }
            foreach (Texture2D t in _made)
            {
                if (t != null)
                {
                    Destroy(t);
                }
            }
            _sprites.Clear();
            _made.Clear();
        }

        struct Bit
        {
            public SpriteRenderer Drawn;
            public Vector2 Ground;
            public Vector2 Way;
            public float High;
            public float Up;
            public float Lasts;
            public bool Spark;
            public bool Landed;
        }
    }
}

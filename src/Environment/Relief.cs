using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// ## The Ground's Shape
    ///
    /// The map's elevation as a grid of 16-bit heights, read from
    /// `Relief/Valley` (or from the asset handed to `Use`) and sampled
    /// bilinearly, so you get the height under every bootstep.
    /// </summary>
    public static class Relief
    {
        const string Path = "Relief/Valley";
        public const float MetresPerUnit = 1.45f;

        // Cached for the session; Reload clears it.
        static bool _read;
        static TextAsset _own;
        static ushort[] _h; static int _w, _hgt; static Vector2 _origin;
        static float _cell, _step, _highest;

        static Texture2D _texture;
        public static event Action Changed;
        /// <summary>
        /// Whether a relief could be read.
        /// </summary>
        public static bool Has
        {
            get
            {
                Read();
                return _h != null;
            }
        }

        /// <summary>
        /// Whether a relief component is active and a relief is loaded.
        /// </summary>
        public static bool On => ValleyRelief.Active != null && Has;

        public static Rect Bounds
        {
            get
            {
                Read();
                if (_h == null)
                {
                    return Rect.zero;
                }

                return new Rect(_origin, new Vector2(_w * _cell, _hgt * _cell));
            }
        }

        public static float Highest
        {
            get
            {
                Read();
                return _highest;
            }
        }

        public static float Cell
        {
            get
            {
                Read();
                return _cell;
            }
        }

        /// <summary>
        /// The height in metres that the full range of the 16-bit `Texture`
        /// stands for.
        /// </summary>
        public static float TextureMetres
        {
            get
            {
                Read();
                // The R16 texture spans 0 to 65535 height steps; with a step of 0.01 that is
                // 655.35 metres.
                return _step * 65535f;
            }
        }

        static Texture2D _grass;

        // The background build of the grass texture; Reload clears it.
        static Task<Color32[]> _grassWork;

        public static Texture2D GrassTexture
        {
            get
            {
                Read();
                if (_h == null || _grass != null)
                {
                    return _grass;
                }

                double took = BuildTimes.Now;
                Grassed(GrassPixels(_h, _w, _hgt, _step, _cell, _highest));
                BuildTimes.Took("Relief grass", BuildTimes.Now - took);
                return _grass;
            }
        }

        /// <summary>
        /// The same texture, built on a Task while playing.
        /// `null` means it is not ready yet; ask again later.
        /// </summary>
        public static Texture2D GrassTextureSoon
        {
            get
            {
                Read();
                if (_h == null || _grass != null)
                {
                    return _grass;
                }

                // Outside play mode the texture is built synchronously instead.
                if (!Application.isPlaying)
                {
                    return GrassTexture;
                }

                if (_grassWork == null)
                {
                    // Fields are copied into locals so the task works on the arrays and sizes of
                    // this load even if Reload replaces them meanwhile.
                    ushort[] heights = _h;
                    int w = _w; int hgt = _hgt; float step = _step; float cell = _cell;
                    float highest = _highest;
                    _grassWork = Task.Run(() =>
                    {
                        double took = BuildTimes.Now;

                        Color32[] pixels = GrassPixels(heights, w, hgt, step, cell, highest);
                        BuildTimes.Took(
                            "Relief grass (thread)", BuildTimes.Now - took);
                        return pixels;
                    });
                }

                if (!_grassWork.IsCompleted)
                {
                    return null;
                }

                // The task is cleared before its result is used, so a fault is logged only once
                // and a later call after Reload starts a fresh build.
                Task<Color32[]> srcWork = _grassWork;
                _grassWork = null;
                if (srcWork.IsFaulted)
                {
                    // A failed build is logged once and the texture is built here instead.
                    Debug.LogException(srcWork.Exception);
                    return GrassTexture;
                }

                // Grassed creates a Texture2D, which runs here on the calling thread rather than
                // inside the task.
                using (BuildTimes.Step("Relief grass upload"))
                {
                    Grassed(srcWork.Result);
                }

                return _grass;
            }
        }

        static void Grassed(Color32[] pixels)
        {
            _grass = new Texture2D(_w, _hgt, TextureFormat.RGBA32, false, true)
            {
                name = "Relief Grass"
            };
            _grass.wrapMode = TextureWrapMode.Clamp;
            _grass.filterMode = FilterMode.Bilinear;
            _grass.hideFlags = HideFlags.HideAndDontSave;
            _grass.SetPixels32(pixels);
            _grass.Apply(false, true);
        }

        static Color32[] GrassPixels(
            ushort[] heights, int w, int hgt, float step, float cell, float highestAt)
        {
            Color32[] pixels = new Color32[w * hgt];

            // How far the central difference reaches, in cells, each way.
            const float reach = 2f;
            // At least 1 so a flat or all-zero map does not divide by zero.
            float exaggerated = Mathf.Max(highestAt, 1f);
            for (int y = 0; y < hgt; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int here = y * w + x;
                    float h = heights[here] * step;

                    // Slope in heights per metre: the central difference over
                    // what it spans, which uses both ends instead of one.
                    float gx = (heights[y * w + Mathf.Min(x + 2, w - 1)]
                                - heights[y * w + Mathf.Max(x - 2, 0)]) * step
                               / (2f * reach * cell * MetresPerUnit);
                    float gy = (heights[Mathf.Min(y + 2, hgt - 1) * w + x]
                                - heights[Mathf.Max(y - 2, 0) * w + x]) * step
                               / (2f * reach * cell * MetresPerUnit);
                    float slope = Mathf.Sqrt(gx * gx + gy * gy);

                    // Red: height relative to the tallest point, low ground
                    // darkened, plus the slope's share along y.
                    float height = Mathf.Clamp01(h / exaggerated);
                    float shade = Smooth(0.08f, 0.55f, height) * 1.1f
                                  - (1f - Smooth(0f, 0.1f, height)) * 0.7f;
                    // Below a slope of 0.001 the direction term is dropped to avoid dividing by a
                    // near-zero length.
                    shade += (slope > 0.001f ? gy / slope : 0f)
                             * Smooth(0.03f, 0.25f, slope) * 0.6f;

                    // Green: steepness.
                    float steep = Smooth(0.2f, 0.42f, slope);

                    // Shade in -1..1 maps onto 0..255, so a shade of 0 stores 127.
                    pixels[here] = new Color32(
                        (byte)(Mathf.Clamp01(Mathf.Clamp(shade, -1f, 1f) * 0.5f + 0.5f) * 255f),
                        (byte)(steep * 255f),
                        0,
                        255);
                }
            }

            return pixels;
        }

        static float Smooth(float a, float b, float x)
        {
            // Smoothstep between a and b; a must differ from b. Smooth(0, 0.1, 0.05) is 0.5.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        public static Texture2D Texture
        {
            get
            {
                Read();
                if (_h == null || _texture != null)
                {
                    return _texture;
                }

                using (BuildTimes.Step("Relief texture"))
                {
                    _texture = new Texture2D(_w, _hgt, TextureFormat.R16, false, true)
                    {
                        name = "Relief"
                    };
                    _texture.wrapMode = TextureWrapMode.Clamp;
                    _texture.filterMode = FilterMode.Bilinear;
                    _texture.hideFlags = HideFlags.HideAndDontSave;
                    // Two bytes per height, copied as they lie in memory, so rows keep the file's
                    // order.
                    byte[] bytes = new byte[_h.Length * 2];
                    System.Buffer.BlockCopy(_h, 0, bytes, 0, bytes.Length);
                    _texture.LoadRawTextureData(bytes);
                    _texture.Apply(false, true);
                    return _texture;
                }
            }
        }

        /// <summary>
        /// **SURFACE HEIGHT AT A WORLD POSITION**, bilinear over the cells
        /// rather than stepping through them. Zero when no relief is active
        /// or loaded.
        /// </summary>
        public static float HeightAt(Vector2 world)
        {
            if (ValleyRelief.Active == null)
            {
                return 0f;
            }

            Read();
            if (_h == null)
            {
                return 0f;
            }

            // The 0.5 shift puts each height at its cell's centre. With origin 0 and cell 2, world
            // x 5 gives gridX 2.0, exactly sample 2.
            float gridX = (world.x - _origin.x) / _cell - 0.5f;
            float gridY = (world.y - _origin.y) / _cell - 0.5f;
            // Clamping to width-2 keeps index+1 and index+_w+1 inside the array; outside the grid,
            // tx and ty clamp so the edge value holds.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(gridX), 0, _w - 2);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(gridY), 0, _hgt - 2);
            float tx = Mathf.Clamp01(gridX - x0), ty = Mathf.Clamp01(gridY - y0);
            int index = y0 * _w + x0;
            float height = Mathf.Lerp(_h[index], _h[index + 1], tx);
            float height2 = Mathf.Lerp(_h[index + _w], _h[index + _w + 1], tx);
            return Mathf.Lerp(height, height2, ty) * _step;
        }

        /// <summary>
        /// The surface's slope at a world position, as a central difference
        /// of `HeightAt` one cell each way along each axis.
        /// </summary>
        public static Vector2 GradientAt(Vector2 world)
        {
            if (ValleyRelief.Active == null)
            {
                return Vector2.zero;
            }

            Read();
            if (_h == null)
            {
                return Vector2.zero;
            }

            // One cell each way, so the difference spans two cells.
            float r = _cell;
            float dx = HeightAt(world + new Vector2(r, 0f))
                     - HeightAt(world - new Vector2(r, 0f));
            float dy = HeightAt(world + new Vector2(0f, r))
                     - HeightAt(world - new Vector2(0f, r));
            return new Vector2(dx, dy) / (2f * r);
        }

        /// <summary>
        /// The slope's magnitude, converted using `MetresPerUnit`.
        /// </summary>
        public static float GradeAt(Vector2 world)
        {
            return GradientAt(world).magnitude / MetresPerUnit;
        }

        /// <summary>
        /// Grade along a travel direction, in metres of rise per metre of
        /// forward travel. Positive = walking uphill, negative = downhill.
        /// </summary>
        public static float GradeAlong(Vector2 world, Vector2 going)
        {
            // A zero direction cannot be normalised, so standing still has no grade.
            if (going.sqrMagnitude < 1e-8f)
            {
                return 0f;
            }

            return Vector2.Dot(GradientAt(world), going.normalized)
                   / MetresPerUnit;
        }

        /// <summary>
        /// Uses the given asset as the relief and reloads when it differs
        /// from the current one.
        /// </summary>
        public static bool Use(TextAsset own)
        {
            // Handing in the current asset again does nothing and returns false; handing in null
            // switches back to loading from Path.
            if (own == _own)
            {
                return false;
            }

            _own = own;
            Reload();
            return true;
        }

        public static void Reload()
        {
            _read = false;
            _h = null;
            // A build still running is dropped; its result is never uploaded.
            _grassWork = null;
            // Textures flagged HideAndDontSave are not freed by scene changes, so they are
            // destroyed here.
            if (_texture != null)
            {
                UnityEngine.Object.DestroyImmediate(_texture);
            }
            if (_grass != null)
            {
                UnityEngine.Object.DestroyImmediate(_grass);
            }

            _texture = null;
            _grass = null;
            // Fired after every cache is cleared, so listeners that read Texture or GrassTexture
            // get the new relief.
            Changed?.Invoke();
        }

        static void Read()
        {
            if (_read)
            {
                return;
            }

            // _read is set before anything can fail, so a missing, foreign or short file is not
            // retried on every access; _h stays null, Has is false and samplers return zero until
            // Reload.
            _read = true;

            double took = BuildTimes.Now;

            TextAsset file =
                _own != null ? _own : Modding.ModResources.Load<TextAsset>(Path);
            if (file == null)
            {
                return;
            }

            byte[] b = file.bytes;

            // The asset handed to `Use` is not released.
            if (file != _own)
            {
                Modding.ModResources.Unload(file);
            }
            BuildTimes.Took("Relief read", BuildTimes.Now - took);

            // Header is 28 bytes: "RLF1", origin x and y, cell size, width, height and height
            // step, then width*height 16-bit heights, row by row.
            if (b.Length < 28 || b[0] != (byte)'R' || b[1] != (byte)'L'
                || b[2] != (byte)'F' || b[3] != (byte)'1')
            {
                Debug.LogWarning("Relief: Valley.bytes is not a relief.");
                return;
            }

            _origin = new Vector2(
                System.BitConverter.ToSingle(b, 4), System.BitConverter.ToSingle(b, 8));
            _cell = System.BitConverter.ToSingle(b, 12);
            _w = System.BitConverter.ToInt32(b, 16);
            _hgt = System.BitConverter.ToInt32(b, 20);
            _step = System.BitConverter.ToSingle(b, 24);
            // At least 2x2 is needed because HeightAt reads the cell to the right and the row
            // above.
            if (_w < 2 || _hgt < 2 || b.Length < 28 + _w * _hgt * 2)
            {
                Debug.LogWarning("Relief: Valley.bytes is cut short.");
                return;
            }

            _h = new ushort[_w * _hgt];
            System.Buffer.BlockCopy(b, 28, _h, 0, _h.Length * 2);
            ushort highest = 0;
            // An all-zero map leaves highest at 0.
            foreach (ushort h in _h)
            {
                highest = h > highest ? h : highest;
            }
            _highest = highest * _step;
        }
    }
}

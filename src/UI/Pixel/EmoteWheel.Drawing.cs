using UnityEngine;

namespace UI.Pixel
{
    public partial class EmoteWheel
    {
        /// <summary>
        /// The rose at the wheel's middle: a gilt disc with eight points, one toward each slot,
        /// growing with the open spring; the point toward the lit slot is long and red.
        /// </summary>
        private static void Rosette(PixelPaint p, float open, int lit)
        {
            float t = Mathf.Clamp01(open);
            if (t < 0.05f) return;
            int cx = Centre.x, cy = Centre.y;
            float disc = 5f * t;
            int count = Player.Emotes.Wheel.Length;
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                float reach = (i == lit ? 18f : 10f) * t;
                Color32 c = i == lit ? PopupArt.Rubric : PopupArt.GiltDark;
                Vector2 way = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
                for (float d = disc - 1f; d <= reach; d += 0.5f)
                {
                    // The point narrows from two pixels to one toward its tip.
                    int x = Mathf.RoundToInt(cx + way.x * d), y = Mathf.RoundToInt(cy + way.y * d);
                    p.Blend(x + 1, y + 2, HudArt.Shade);
                    p.Set(x, y, c);
                    if (d < reach * 0.6f) p.Set(x + Mathf.RoundToInt(way.y), y - Mathf.RoundToInt(way.x), c);
                }
            }
            int r = Mathf.CeilToInt(disc);
            for (int y = -r; y <= r; y++)
            {
                for (int x = -r; x <= r; x++)
                {
                    float d = Mathf.Sqrt(x * x + y * y);
                    if (d > disc) continue;
                    p.Set(cx + x, cy + y, d > disc - 1.2f ? PixelUI.Black : y < 0 ? PopupArt.GiltLight : PopupArt.Gilt);
                }
            }
        }

        /// <summary>
        /// Where slot i's slip lies: out from the middle along the slot's direction (clockwise
        /// from straight up, 45 degrees a slot) by the ring as far as the wheel is open, further
        /// while pushed. Slips to the right start at that point, slips to the left end at it, and
        /// the top and bottom ones are centred on it.
        /// </summary>
        private static RectInt SlipRect(int i, float open, float push, int width)
        {
            int count = Player.Emotes.Wheel.Length;
            float a = i * Mathf.PI * 2f / count;
            float reach = Ring * Mathf.Clamp01(open) + push * 6f;
            float px = Centre.x + Mathf.Sin(a) * reach * 1.35f;
            float py = Centre.y - Mathf.Cos(a) * reach;
            int x;
            if (px > Centre.x + 1f) x = Mathf.RoundToInt(px) - 8;
            else if (px < Centre.x - 1f) x = Mathf.RoundToInt(px) - width + 8;
            else x = Mathf.RoundToInt(px) - width / 2;
            int y = Mathf.RoundToInt(py) - SlipH / 2;
            x = Mathf.Clamp(x, 0, W - width);
            y = Mathf.Clamp(y, 0, H - SlipH);
            return new RectInt(x, y, width, SlipH);
        }

        /// <summary>
        /// Each frame while wanted or fading: the wheel closes itself when Show stops coming, the
        /// springs are stepped, and the picture is painted (only every few frames once it has
        /// stayed the same a while), sent to its texture and laid centred on the player.
        /// </summary>
        private void LateUpdate()
        {
            if (_wanted && Time.frameCount - _told > 1) Hide(-1);
            if (!_wanted && _gone < 0f)
            {
                if (_image != null && _image.enabled) _image.enabled = false;
                return;
            }
            float dt = Time.unscaledDeltaTime;
            _open.Step(_wanted ? 1f : 0f, dt, 3f, 0.62f);
            for (int i = 0; i < _push.Length; i++)
                _push[i].Step((_wanted ? _hover : _chosen) == i ? 1f : 0f, dt, 6f, 0.5f);
            if (_gone >= 0f)
            {
                _gone += dt;
                if (_gone >= 0.4f)
                {
                    _gone = -1f;
                    _image.enabled = false;
                    return;
                }
            }

            if (_same < SettledAfter || Time.frameCount - _paintedAt >= SettledEvery)
            {
                PixelPaint p = Paint();
                _paintedAt = Time.frameCount;
                ulong hash = PixelPaint.HashOf(p.Px);
                _same = hash == _last ? _same + 1 : 0;
                _last = hash;
                if (_texture == null || _w != p.W || _h != p.H)
                {
                    if (_texture != null) Destroy(_texture);
                    _texture = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    _flipped = new Color32[p.Px.Length];
                    _image.texture = _texture;
                    _w = p.W;
                    _h = p.H;
                }
                PixelPaint.Upload(p, _texture, _flipped);
            }

            // Centred on where the player stands on screen.
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            Vector3 screen = cam != null ? cam.WorldToScreenPoint(_at) : new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            int x = Mathf.RoundToInt(screen.x / PixelUI.Scale) - _w / 2;
            int y = PixelUI.Size.y - Mathf.RoundToInt(screen.y / PixelUI.Scale) - _h / 2;
            PixelUI.Place(_image.rectTransform, x, y, _w, _h);
            _image.color = new Color(1f, 1f, 1f, _gone >= 0f ? 1f - _gone / 0.4f : 1f);
            _image.enabled = true;
        }
    }
}
